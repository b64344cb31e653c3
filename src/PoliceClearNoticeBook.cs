/*
 * Keeps at most six recent police resolutions, one per player, each lasting four seconds of the
 * caller's clock. Add and View prune expired entries first, and View copies the survivors with
 * their remaining seconds.
 */
using System;
using System.Collections.Generic;

namespace ItsThePolice
{
    /// <summary>
    /// Retains a short, bounded visual aftermath for a police resolution without keeping
    /// the full game result surface alive.
    /// </summary>
    internal sealed class PoliceClearNoticeBook
    {
        internal const int Maximum = 6;
        internal const float Lifetime = 4.0f;
        internal static bool IsReason(string reason)
        {
            return reason == "ESCAPED" || reason == "ARRESTED" || reason == "SURRENDERED" ||
                   reason == "BRIBE ACCEPTED" || reason == "POLICE DEFEATED";
        }

        internal void Add(ulong player, string reason, double now)
        {
            // Ignores player 0, any reason not in the list, and a non-finite time.
            if (player == 0 || !IsReason(reason) || double.IsNaN(now) || double.IsInfinity(now)) return;
            Prune(now);
            // A new notice replaces the player's earlier one; if the book is still full, the
            // oldest is dropped.
            for (int i = entries.Count - 1; i >= 0; i--)
                if (entries[i].Player == player) entries.RemoveAt(i);
            if (entries.Count >= Maximum) entries.RemoveAt(0);
            entries.Add(new Entry { Player = player, Reason = reason, Until = now + Lifetime });
        }

        internal RecentClearView[] View(double now)
        {
            if (double.IsNaN(now) || double.IsInfinity(now)) return new RecentClearView[0];
            Prune(now);
            RecentClearView[] result = new RecentClearView[entries.Count];
            // Remaining seconds are clamped to 0–4; for example, Until 12.0 at now 9.5 gives 2.5.
            for (int i = 0; i < entries.Count; i++)
                result[i] = new RecentClearView {
                    Player = entries[i].Player,
                    Reason = entries[i].Reason,
                    Seconds = (float)Math.Min(Lifetime, Math.Max(0, entries[i].Until - now))
                };
            return result;
        }

        private sealed class Entry { internal ulong Player; internal string Reason; internal double Until; }
        private void Prune(double now)
        {
            // An entry expires at exactly its Until time.
            for (int i = entries.Count - 1; i >= 0; i--) if (entries[i].Until <= now) entries.RemoveAt(i);
        }

        internal void Reset() { entries.Clear(); }
        private readonly List<Entry> entries = new List<Entry>(Maximum);
    }
}
