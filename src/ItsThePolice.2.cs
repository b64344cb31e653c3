/*
 * Defines the synced police state that other code reads, a pure screen layout routine, a
 * volume-settings reader and a retry helper. Arrange places three panels in a fixed order: first
 * the wanted warning, then the toast, then the choice panel. Each panel it places is added to the
 * blocker list, so later panels steer around earlier ones. Both audio gain properties share one
 * cache of slider levels, which is refreshed at most every 0.25 s of unscaled time.
 * PoliceChoiceLeaseRecovery keeps calling its callback each frame and removes itself once the
 * callback reports success.
 */
using BepInEx;
using Cosmos;
using GameLogic;
using GameLogic.Items;
using GameLogicEntities.MarbleArenaV2;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UI.MarbleV2;
using UnityEngine;
using UnityEngine.UI;
using NetworkSounds = GameLogic.NetworkSoundManager;

namespace ItsThePolice
{
    /// <summary>
    /// Snapshot of the whole police state; array and string fields start non-null, so a freshly
    /// constructed view can be iterated without null checks.
    /// </summary>
    [System.Serializable]
    internal sealed class PoliceView
    {
        public bool Ready;
        public bool Enabled;
        public bool Panic;
        public bool ApparelShopLayoutReady;
        public uint ApparelShopRootNetId;
        public string Status;
        public WantedView[] Wanted = Array.Empty<WantedView>();
        public GuardView[] Guards = Array.Empty<GuardView>();
        public string CorpseScope = "";
        public CorpseView[] Corpses = Array.Empty<CorpseView>();
        public int[] PurchasedCosmetics = Array.Empty<int>();
        public ulong RecentClearPlayer;
        public float RecentClearSeconds;
        public string RecentClearReason = "";
        public RecentClearView[] RecentClears = Array.Empty<RecentClearView>();
        public PoliceAtmView Atm = new PoliceAtmView();
        public string[] UsedAtms = Array.Empty<string>();
    }

    /// <summary>
    /// One entry of PoliceView.RecentClears, with the same three values as the single
    /// RecentClearPlayer/Seconds/Reason fields.
    /// </summary>
    internal sealed class RecentClearView
    {
        public ulong Player;
        public float Seconds;
        public string Reason = "";
    }

    [System.Serializable]
    internal sealed class WantedView
    {
        public ulong Player;
        public string Name;
        public bool Warning, SpawnWaiting, CanSurrender, CanBribe, BribeUsed, BribeFailed;
        public float Arrival, ArrivalGrace, Evasion;
        public int Wave;
        public string ActionQuote = "";
        public string SurrenderCost = "";
        public string BribeCost = "";
        public string SurrenderUnavailable = "";
        public string BribeUnavailable = "";
        /// <summary>
        /// Defaults to 10 when the snapshot does not set it.
        /// </summary>
        public int SurrenderPercent = 10;
        public long ActionFeedbackSequence;
        public string ActionFeedback = "";
    }

    [System.Serializable]
    internal sealed class GuardView
    {
        public int Id;
        public uint NetId;
        public ulong Target;
        public bool Dead;
        public float Yaw;
    }

    [System.Serializable]
    internal sealed class CorpseView
    {
        public uint NetId;
        public float SecondsRemaining;
    }

    internal static class PoliceHudLayout
    {
        /// <summary>
        /// Sizes in pixels at scale 1; Arrange multiplies them by the clamped scale, and
        /// non-expanded warnings use 360×76 instead of WarningWidth×WarningHeight.
        /// </summary>
        internal const double WarningWidth = 420.0, WarningHeight = 160.0,
            CompactWarningHeight = 88.0, ChoiceWidth = 520.0, MinimumChoiceHeight = 420.0;

        /// <summary>
        /// Rounds up to whole seconds, with negative elapsed treated as 0: remaining 12.3 and
        /// elapsed 2 give ceil(10.3) = "11s", and remaining 5 with elapsed 5 gives "ARRIVING"; NaN
        /// or infinite input also yields "ARRIVING".
        /// </summary>
        internal static string Countdown(double remaining, double elapsed)
        {
            if (!Finite(remaining) || !Finite(elapsed)) return "ARRIVING";
            double seconds = Math.Max(0.0, Math.Ceiling(remaining - Math.Max(0.0, elapsed)));
            return seconds <= 0.0 ? "ARRIVING" :
                seconds.ToString("0", CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>
        /// Screen rectangle whose Y grows downward from the top edge, as Arrange assumes when it
        /// puts the warning at "top" and a blocker at height - nativeHeight.
        /// </summary>
        internal struct Box
        {
            internal double X, Y, Width, Height;
            internal Box(double x, double y, double width, double height)
            {
                X = x; Y = y; Width = width; Height = height;
            }
        }

        /// <summary>
        /// Box values only matter when the matching Visible flag is true; Choices stays all-zero
        /// and ChoiceScale stays 0 when no choice space is found.
        /// </summary>
        internal sealed class Result
        {
            internal double Scale, ChoiceScale;
            internal Box Wanted, Choices, Toast;
            internal bool ChoicesVisible, WantedVisible, ToastVisible,
                CompactWarning;
        }

        /// <summary>
        /// Strict comparisons mean boxes that only share an edge do not overlap: (0,0,10,10) and
        /// (10,0,10,10) return false.
        /// </summary>
        internal static bool Overlaps(Box a, Box b) =>
            a.X < b.X + b.Width && a.X + a.Width > b.X &&
            a.Y < b.Y + b.Height && a.Y + a.Height > b.Y;

        /// <summary>
        /// Returns null for a non-finite or non-positive screen size; otherwise it always returns a
        /// Result, with panels that do not fit marked invisible rather than clipped.
        /// </summary>
        internal static Result Arrange(double width, double height, Box safe,
            double requestedScale, double choiceHeight, double nativeTopBottom,
            bool wantedVisible, Box[] foreign,
            bool expandedWarning = false, bool toastVisible = false,
            double toastHeight = 80.0)
        {
            if (!Finite(width) || !Finite(height) || width <= 0.0 || height <= 0.0)
                return null;
            // Clamps the scale to 0.85–1.25, so a request of 2.0 becomes 1.25, and NaN falls back
            // to 1.0.
            double scale = Finite(requestedScale) ?
                Math.Max(0.85, Math.Min(1.25, requestedScale)) : 1.0;
            // An invalid safe area is replaced by the full screen; the next four lines then clamp
            // the safe area inside the screen.
            if (!Finite(safe.X) || !Finite(safe.Y) || !Finite(safe.Width) ||
                !Finite(safe.Height) || safe.Width <= 0.0 || safe.Height <= 0.0)
                safe = new Box(0.0, 0.0, width, height);
            safe.X = Math.Max(0.0, Math.Min(width, safe.X));
            safe.Y = Math.Max(0.0, Math.Min(height, safe.Y));
            safe.Width = Math.Min(safe.Width, width - safe.X);
            safe.Height = Math.Min(safe.Height, height - safe.Y);
            // Factor relative to 1920×1080 using the tighter axis: 2560×1080 gives min(1.333, 1) =
            // 1.
            double relativeScale = Math.Min(width / 1920.0, height / 1080.0);
            // A negative or non-finite bottom edge for the game's top display falls back to 120 px
            // scaled.
            double nativeBottom = Finite(nativeTopBottom) && nativeTopBottom >= 0.0 ?
                nativeTopBottom : 120.0 * relativeScale;
            // The first panel row sits 12 px below whichever is lower, the safe-area top or that
            // display's bottom.
            double top = Math.Max(safe.Y + 12.0, nativeBottom + 12.0);
            var result = new Result { Scale = scale };
            double nativeHeight = 168.0 * relativeScale;
            // Fixed regions kept free: a 220-wide bottom-right block, a 360×210 top-right block, a
            // left band from 1.1% to 17.8% of the width, and the crosshair.
            var blockers = new List<Box> {
                new Box(width - 220.0 * relativeScale,
                    height - nativeHeight, 220.0 * relativeScale, nativeHeight),
                new Box(width - 360.0 * relativeScale, 0,
                    360.0 * relativeScale, 210.0 * relativeScale),
                new Box(width * 0.011, height * 0.304, width * 0.167,
                    height * 0.464),
                // The Unity crosshair is centered at 960×540 in its 1920×1080
                // canvas and is fixed at 56×56, independent of aspect ratio.
                new Box(width / 2.0 - 28.0, height / 2.0 - 28.0, 56.0, 56.0),
            };
            // Foreign boxes with zero or negative size are ignored.
            if (foreign != null)
                foreach (Box box in foreign)
                    if (box.Width > 0.0 && box.Height > 0.0) blockers.Add(box);
            double warningWidth = (expandedWarning ?
                PoliceHudLayout.WarningWidth : 360.0) * scale;
            double warningHeight = (expandedWarning ?
                PoliceHudLayout.WarningHeight : 76.0) * scale;
            // The warning starts centred horizontally in the safe area on the top row.
            var desired = new Box(safe.X + (safe.Width - warningWidth) / 2.0,
                top, warningWidth, warningHeight);
            result.Wanted = desired;
            result.WantedVisible = wantedVisible;
            if (result.WantedVisible) {
                // Tries the centred spot first, then spots just left and right of each blocker it
                // hits; the first clear candidate wins.
                var candidates = StatusCandidates(desired, blockers, safe);
                result.WantedVisible = Pick(candidates, blockers, safe, out desired);
                // A full-size warning is preferred inside the safe area. Never
                // clip it, and only fall back to the compact variant when row
                // placement itself cannot fit.
                if (!result.WantedVisible && expandedWarning) {
                    // result.Wanted still holds the centred box here, so the compact retry starts
                    // from the centre; CompactWarning is set even if this retry also fails.
                    desired = new Box(result.Wanted.X, top, warningWidth,
                        CompactWarningHeight * scale);
                    result.WantedVisible = Pick(StatusCandidates(desired,
                        blockers, safe), blockers, safe, out desired);
                    result.CompactWarning = true;
                }
                // The placed warning becomes a blocker so the toast avoids it.
                if (result.WantedVisible) {
                    result.Wanted = desired;
                    blockers.Add(desired);
                }
            }
            // Toast height is at least 64 before scaling (50 at scale 1 becomes 64); NaN falls
            // back to 80.
            double toast = Math.Max(64.0,
                Finite(toastHeight) ? toastHeight : 80.0) * scale;
            double toastWidth = Math.Min(ChoiceWidth * scale, safe.Width - 32.0);
            // Goes 8×scale below the warning if that is shown, otherwise at least 32% of the way
            // down the safe area.
            var toastBase = new Box(safe.X + (safe.Width - toastWidth) / 2.0,
                result.WantedVisible ? top + result.Wanted.Height + 8.0 * scale :
                    Math.Max(top, safe.Y + safe.Height * 0.32),
                toastWidth, toast);
            result.Toast = toastBase;
            result.ToastVisible = toastVisible;
            if (result.ToastVisible) {
                var candidates = StatusCandidates(toastBase, blockers, safe);
                // Adds extra toast positions hugging the left and right safe edges on the top row.
                candidates.Add(new Box(safe.X + 8.0, top,
                    toastBase.Width, toastBase.Height));
                candidates.Add(new Box(safe.X + safe.Width - 8.0 - toastBase.Width,
                    top, toastBase.Width, toastBase.Height));
                result.ToastVisible = Pick(candidates, blockers, safe,
                    out toastBase);
                if (result.ToastVisible) {
                    result.Toast = toastBase;
                    blockers.Add(toastBase);
                }
            }
            // The choice panel is never sized for less than 420 px of height before scaling.
            double choiceBase = Math.Max(MinimumChoiceHeight,
                Finite(choiceHeight) ? choiceHeight : MinimumChoiceHeight);
            double bottom = Math.Min(safe.Y + safe.Height - 12.0,
                height - nativeHeight - 12.0);
            double right = safe.X + safe.Width - 12.0;
            // The choice panel stays 40 px right of the screen centre and clear of the left band
            // (0.011 + 0.167 = 0.178) plus any shown warning or toast width.
            double left = Math.Max(safe.X + 12.0, width / 2.0 + 40.0);
            if (result.WantedVisible)
                left = Math.Max(left, width * 0.178 + result.Wanted.Width + 24.0);
            if (result.ToastVisible)
                left = Math.Max(left, width * 0.178 + result.Toast.Width + 24.0);
            // Blockers wholly left of this x or right of the right margin cannot touch the panel
            // and are skipped.
            double available = Math.Max(left, right - ChoiceWidth * scale);
            // Start from the largest clear vertical allocation, then split
            // around every existing HUD component.
            double fitTop = Math.Max(safe.Y + 12.0, 210.0 * relativeScale + 12.0),
                fitBottom = bottom;
            // Only Y and Height of these segments are used; X and Width stay 0.
            var clear = new List<Box> { new Box(0.0, fitTop, 0.0, fitBottom - fitTop) };
            foreach (Box blocker in blockers) {
                // The placed warning and toast are left out here; overlaps with them are resolved
                // afterwards by moving them.
                if (result.WantedVisible && Same(blocker, result.Wanted)) continue;
                if (result.ToastVisible && Same(blocker, result.Toast)) continue;
                if (blocker.X + blocker.Width <= available ||
                    blocker.X >= right) continue;
                var split = new List<Box>();
                foreach (Box segment in clear) {
                    double end = segment.Y + segment.Height;
                    // Each blocker cuts a segment with 10 px margins: segment 200–900 and blocker
                    // 400–500 leave 200–390 and 510–900.
                    if (blocker.Y >= end || blocker.Y + blocker.Height <= segment.Y) {
                        split.Add(segment);
                        continue;
                    }
                    if (blocker.Y - 10.0 > segment.Y)
                        split.Add(new Box(0.0, segment.Y, 0.0,
                            blocker.Y - 10.0 - segment.Y));
                    if (blocker.Y + blocker.Height + 10.0 < end)
                        split.Add(new Box(0.0, blocker.Y + blocker.Height + 10.0,
                            0.0, end - blocker.Y - blocker.Height - 10.0));
                }
                clear = split;
            }
            // Keeps the tallest segment; on a tie the earlier one wins.
            double best = 0.0;
            foreach (Box segment in clear)
                if (segment.Height > best) {
                    best = segment.Height;
                    fitTop = segment.Y;
                    fitBottom = segment.Y + segment.Height;
                }
            // No free height means the choices stay hidden.
            if (best <= 0.0) return result;
            double fitVertical = fitBottom - fitTop;
            // Scale is the smallest of the base scale, the width fit and the height fit. For
            // example, right - left = 400 gives 0.769, and 600 free rows against a base of 420
            // give 1.43, so 0.769 wins: the panel is 400×323, right-aligned and centred vertically
            // in the segment.
            if (fitVertical > 32.0 && right - left > 32.0) {
                result.ChoiceScale = Math.Min(scale,
                    Math.Min((right - left) / ChoiceWidth,
                        fitVertical / choiceBase));
                double choiceWidth = ChoiceWidth * result.ChoiceScale;
                double choiceAllocation = choiceBase * result.ChoiceScale;
                double choiceY = fitTop +
                    (fitVertical - choiceAllocation) * 0.5;
                result.Choices = new Box(right - choiceWidth, choiceY,
                    choiceWidth, choiceAllocation);
                result.ChoicesVisible = true;
                // The warning moves to the left of the choices on the same row; if that spot is
                // blocked, the choices are hidden instead.
                if (result.WantedVisible && Overlaps(result.Choices, result.Wanted)) {
                    var moved = new Box(result.Choices.X - result.Wanted.Width - 12.0,
                        result.Wanted.Y, result.Wanted.Width, result.Wanted.Height);
                    if (ClearMoved(moved, blockers, safe, result.Wanted))
                        result.Wanted = moved;
                    else
                        result.ChoicesVisible = false;
                }
                if (result.ToastVisible && Overlaps(result.Choices, result.Toast)) {
                    var moved = new Box(result.Choices.X - result.Toast.Width - 12.0,
                        result.Toast.Y, result.Toast.Width, result.Toast.Height);
                    // The toast tries its own row first and then y = height / 2 + 40; if both
                    // fail, the choices are hidden.
                    if (!ClearMoved(moved, blockers, safe, result.Toast))
                        moved.Y = height / 2.0 + 40.0;
                    if (ClearMoved(moved, blockers, safe, result.Toast))
                        result.Toast = moved;
                    else
                        result.ChoicesVisible = false;
                }
            }
            return result;
        }


        /// <summary>
        /// Candidates keep the desired Y and follow blocker order, left side before right side;
        /// duplicate boxes are possible.
        /// </summary>
        private static List<Box> StatusCandidates(Box desired, List<Box> blockers,
            Box safe)
        {
            var candidates = new List<Box> { desired };
            foreach (Box blocker in blockers)
                if (Overlaps(desired, blocker)) {
                    candidates.Add(new Box(blocker.X - 12.0 - desired.Width,
                        desired.Y, desired.Width, desired.Height));
                    candidates.Add(new Box(blocker.X + blocker.Width + 12.0,
                        desired.Y, desired.Width, desired.Height));
                }
            return candidates;
        }

        /// <summary>
        /// Picks the first clear candidate in list order; on failure, chosen is an all-zero box.
        /// </summary>
        private static bool Pick(List<Box> candidates, List<Box> blockers, Box safe,
            out Box chosen)
        {
            foreach (Box candidate in candidates)
                if (Clear(candidate, blockers, safe)) { chosen = candidate; return true; }
            chosen = new Box(); return false;
        }

        /// <summary>
        /// Needs an 8 px inset from every safe edge; any overlap rejects the box, including a box
        /// identical to an existing blocker.
        /// </summary>
        private static bool Clear(Box candidate, List<Box> blockers, Box safe)
        {
            if (candidate.X < safe.X + 8.0 || candidate.Y < safe.Y + 8.0 ||
                candidate.X + candidate.Width > safe.X + safe.Width - 8.0 ||
                candidate.Y + candidate.Height > safe.Y + safe.Height - 8.0)
                return false;
            foreach (Box blocker in blockers)
                if (Overlaps(candidate, blocker)) return false;
            return true;
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        private static bool Same(Box a, Box b) =>
            a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

        /// <summary>
        /// Same test as Clear, but it skips blockers equal to the original, since the panel being
        /// moved is itself in the blocker list.
        /// </summary>
        private static bool ClearMoved(Box moved, List<Box> blockers, Box safe,
            Box original)
        {
            if (moved.X < safe.X + 8.0 || moved.Y < safe.Y + 8.0 ||
                moved.X + moved.Width > safe.X + safe.Width - 8.0 ||
                moved.Y + moved.Height > safe.Y + safe.Height - 8.0)
                return false;
            foreach (Box blocker in blockers)
                if (!Same(blocker, original) && Overlaps(moved, blocker))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Turns the game's master, music and effects slider values into gains for the add-on's own
    /// sounds.
    /// </summary>
    internal static class PoliceNativeAudio
    {
        /// <summary>
        /// Cached once a load succeeds; a null result is retried on each later read.
        /// </summary>
        private static SoundSettings settings;
        private static float nextRead;
        private static float master, music, effects;
        internal static float MusicGain {
            get { Read(); return PoliceAudioGain.Combined(master, music, 1f); }
        }
        internal static float EffectsGain {
            get { Read(); return PoliceAudioGain.Combined(master, effects, 1f); }
        }
        private static void Read()
        {
            // Unscaled time keeps the 0.25 s refresh running even when the game's time scale is 0.
            float now = Time.unscaledTime;
            if (now < nextRead) return;
            nextRead = now + 0.25f;
            try {
                if (settings == null)
                    settings = Resources.Load<SoundSettings>("SoundSettings");
                // A missing settings asset turns every gain level to 0.
                master = settings == null ? 0f : Slider(settings.masterVol);
                music = settings == null ? 0f : Slider(settings.musicVol);
                effects = settings == null ? 0f : Slider(settings.sFXVol);
            } catch { master = music = effects = 0f; }
        }
        private static float Slider(SliderSettingItem slider)
        {
            if (slider == null) return 0f;
            // A range with a negative minimum and a maximum at or below zero, such as -80 to 0, is
            // read as decibels; any other range is normalised.
            return slider.min < 0f && slider.max <= 0f ?
                PoliceAudioGain.Decibels(slider.value, slider.min,
                    slider.max) :
                PoliceAudioGain.Normalize(slider.value, slider.min,
                    slider.max);
        }
        /// <summary>
        /// Clears the cache so the next gain read reloads the settings right away.
        /// </summary>
        internal static void Reset()
        {
            settings = null; nextRead = 0f;
            master = music = effects = 0f;
        }
    }

    /// <summary>
    /// Each frame it calls TryRelease and destroys its own GameObject once the callback returns
    /// true or when no callback is set.
    /// </summary>
    internal sealed class PoliceChoiceLeaseRecovery : MonoBehaviour
    {
        internal Func<bool> TryRelease;
        private void Update()
        {
            if (TryRelease == null || TryRelease())
                UnityEngine.Object.Destroy(gameObject);
        }
    }
}
