/*
 * Tracks removal deadlines for corpses by numeric id in a table capped at the constructor's
 * capacity. Each deadline lies at most Lifetime seconds after the time it was reported. Callers
 * report bodies with Observe or with an explicit remaining time, poll Due, and pass the ids still
 * present to Retain, so bodies that are gone free their slots.
 */
using System;
using System.Collections.Generic;

namespace ItsThePolice.Core
{
    /// <summary>Identity-based corpse timing with bounded residency.</summary>
    public sealed class CorpseClock
    {
        public const double Lifetime = 20;
        public const int MaximumCivilians = 512;
        public const int MaximumGuards = 256;
        private readonly int maximum;
        private readonly Dictionary<uint, double> deadlines = new Dictionary<uint, double>();
        /// <summary>
        /// Capacity must be between 1 and 512.
        /// </summary>
        public CorpseClock(int capacity)
        {
            if (capacity < 1 || capacity > MaximumCivilians) throw new ArgumentOutOfRangeException("capacity");
            maximum = capacity;
        }
        public bool Observe(uint id, double now) { return Receive(id, Lifetime, now); }
        /// <summary>
        /// Zero ids, non-finite or negative times, and remaining times above Lifetime are refused.
        /// A repeat report keeps the earlier deadline, so it never extends a body's life. With 30
        /// stored, Receive(id, 20, 15) gives 35 and 30 stays. A new id is refused when the table is
        /// full.
        /// </summary>
        public bool Receive(uint id, double remaining, double now)
        {
            if (id == 0 || !Finite(now) || now < 0 || !Finite(remaining) || remaining < 0 || remaining > Lifetime) return false;
            double deadline = now + remaining;
            if (!Finite(deadline)) return false;
            double existing;
            if (deadlines.TryGetValue(id, out existing)) deadlines[id] = Math.Min(existing, deadline);
            else if (deadlines.Count < maximum) deadlines.Add(id, deadline); else return false;
            return true;
        }
        public bool Contains(uint id) { return deadlines.ContainsKey(id); }
        /// <summary>
        /// An unknown id or an invalid time reports the full Lifetime. Otherwise the result is
        /// clamped to between 0 and Lifetime.
        /// </summary>
        public double Remaining(uint id, double now)
        {
            double deadline;
            return !Finite(now) || now < 0 || !deadlines.TryGetValue(id, out deadline)
                ? Lifetime : Math.Max(0, Math.Min(Lifetime, deadline - now));
        }
        public bool Due(uint id, double now) { return Contains(id) && Remaining(id, now) <= 0; }
        public void Remove(uint id) { deadlines.Remove(id); }
        /// <summary>
        /// Collects the stale ids first, because the dictionary cannot be changed while its keys
        /// are being enumerated.
        /// </summary>
        public void Retain(ISet<uint> identities)
        {
            if (identities == null) throw new ArgumentNullException("identities");
            List<uint> stale = new List<uint>();
            foreach (uint id in deadlines.Keys) if (!identities.Contains(id)) stale.Add(id);
            foreach (uint id in stale) deadlines.Remove(id);
        }
        public void Clear() { deadlines.Clear(); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
