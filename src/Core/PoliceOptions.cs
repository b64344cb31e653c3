/*
 * Holds the tunable police settings, each a time in seconds or a probability, and gives the
 * director a bounds-checked copy. Later edits to the caller's object do not reach a director that
 * stored the copy.
 */
using System;

namespace ItsThePolice.Core
{
    public sealed class PoliceOptions
    {
        public double WarningSeconds = 8;
        public double EvasionSeconds = 30;
        public bool EvasionEnabled = true;
        public bool AllowSurrender = true;
        public bool AllowBribe = true;
        public double PanicSeconds = 30;
        public double ArrivalGraceSeconds = 4;
        public double ShotIntervalSeconds = 2;
        /// <summary>
        /// A probability compared against a uniform roll in [0, 1), so .35 means roughly 35 of
        /// every 100 shots that fire will hit.
        /// </summary>
        public double ShotAccuracy = .35d;
        public double ReinforcementChance = .75d;
        /// <summary>
        /// Validation caps this at 6, the same as the most players the director accepts in one
        /// roster.
        /// </summary>
        public int MaximumSuspects = 6;
        public int MaximumWavesPerIncident = 128;

        /// <summary>
        /// Rejects the whole set if any value is out of range rather than clamping it: a
        /// ShotIntervalSeconds of 0.05 throws. On success it returns a fresh instance.
        /// </summary>
        internal PoliceOptions CopyValidated()
        {
            if (!FiniteRange(WarningSeconds, 0, 60) ||
                !FiniteRange(EvasionSeconds, 1, 600) ||
                !FiniteRange(PanicSeconds, 1, 600) ||
                !FiniteRange(ArrivalGraceSeconds, 0, 60) ||
                !FiniteRange(ShotIntervalSeconds, .1d, 60) ||
                !FiniteRange(ShotAccuracy, 0, 1) ||
                !FiniteRange(ReinforcementChance, 0, 1) ||
                MaximumSuspects < 1 || MaximumSuspects > 6 ||
                MaximumWavesPerIncident < 1 || MaximumWavesPerIncident > 128)
                throw new ArgumentOutOfRangeException("options", "Police options exceed safe bounds.");
            return new PoliceOptions {
                WarningSeconds = WarningSeconds,
                EvasionSeconds = EvasionSeconds,
                EvasionEnabled = EvasionEnabled,
                AllowSurrender = AllowSurrender,
                AllowBribe = AllowBribe,
                PanicSeconds = PanicSeconds,
                ArrivalGraceSeconds = ArrivalGraceSeconds,
                ShotIntervalSeconds = ShotIntervalSeconds,
                ShotAccuracy = ShotAccuracy,
                ReinforcementChance = ReinforcementChance,
                MaximumSuspects = MaximumSuspects,
                MaximumWavesPerIncident = MaximumWavesPerIncident
            };
        }

        /// <summary>
        /// Both bounds are inclusive, and NaN or an infinity always fails.
        /// </summary>
        private static bool FiniteRange(double value, double min, double max)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max;
        }
    }
}
