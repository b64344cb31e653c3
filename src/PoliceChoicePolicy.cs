/*
 * Tracks whether the choice prompt shows, using a small state fed by Observe. The prompt shows
 * while wanted unless Fight dismissed it. Static helpers pick how a held screen lease is given
 * back and shape the feedback fade and slide.
 */
using System;

namespace ItsThePolice
{
    /// <summary>
    /// Decides whether the choice prompt is visible. Choosing to fight dismisses
    /// it until the wanted state ends or its scope changes.
    /// </summary>
    internal sealed class PoliceChoicePolicy
    {
        /// <summary>
        /// Only a lease this mod itself is still holding, while our own layer still
        /// owns the screen, is ever returned. If the layer is gone the lease is
        /// abandoned rather than returned on top of something else.
        /// </summary>
        internal enum LeaseRelease { None, Defer, Abandon, LayerOnly, LayerAndCursor }

        /// <summary>
        /// Checks in order: nothing held, layer lost, native screen taking over, then whether the
        /// cursor may be restored too.
        /// </summary>
        internal static LeaseRelease Release(bool owned, bool layerStillUi, bool nativeTakeover, bool sameCursor, bool leasedCursorState)
        {
            if (!owned) return LeaseRelease.None;
            if (!layerStillUi) return LeaseRelease.Abandon;
            if (nativeTakeover) return LeaseRelease.Defer;
            if (!sameCursor || !leasedCursorState) return LeaseRelease.LayerOnly;
            return LeaseRelease.LayerAndCursor;
        }

        private bool wanted;
        private string scope = "";
        private bool dismissed;
        internal bool Visible { get { return wanted && !dismissed; } }
        internal void Observe(bool currentWanted, string currentScope)
        {
            currentScope = currentScope ?? "";
            // A dismissal clears when wanted ends, when wanted has just begun, or when the scope
            // differs; a null scope counts as empty.
            if (!currentWanted || !wanted || scope != currentScope) dismissed = false;
            wanted = currentWanted;
            scope = currentScope;
        }
        internal void Fight() { if (wanted) dismissed = true; }
        /// <summary>
        /// Fades in over 0.16 s and out over the last 0.30 s. With duration 2, elapsed 0.08 gives
        /// 0.5 and elapsed 1.85 gives 0.15 / 0.30 = 0.5.
        /// </summary>
        internal static float FeedbackAlpha(double elapsed, double duration, bool reducedMotion)
        {
            if (double.IsNaN(elapsed) || double.IsInfinity(elapsed) || duration <= 0 || elapsed < 0 || elapsed >= duration) return 0;
            if (reducedMotion) return 1;
            return (float)Math.Min(1, Math.Min(elapsed / .16, (duration - elapsed) / .30));
        }

        /// <summary>
        /// Slides from 8 to 0 with a cubic ease-out over 0.2 s: elapsed 0.1 gives 8 × 0.5³ = 1, and
        /// negative elapsed clamps to 8.
        /// </summary>
        internal static float FeedbackOffset(double elapsed, bool reducedMotion)
        {
            if (reducedMotion || double.IsNaN(elapsed) || double.IsInfinity(elapsed)) return 0;
            double progress = Math.Max(0, Math.Min(1, elapsed / .20));
            return (float)(8 * Math.Pow(1 - progress, 3));
        }
    }
}
