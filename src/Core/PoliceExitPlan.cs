/*
 * Records one planned exit as an immutable value. Every field is readonly and set once by the
 * internal constructor, so only code in the same assembly can create a plan.
 */
namespace ItsThePolice.Core
{
    /// <summary>
    /// One planned police exit for a player. It carries the incident generation
    /// it was granted for, alongside its day token and financial day.
    /// </summary>
    public sealed class PoliceExitPlan
    {
        public readonly long Id;
        public readonly ulong Player;
        public readonly PoliceActionKind Action;
        public readonly string DayToken;
        public readonly string FinancialDayKey;
        public readonly double CostFraction;
        public readonly bool Success;
        /// <summary>
        /// Internal, so only this assembly's own logic can read the incident generation.
        /// </summary>
        internal readonly int Incident;
        internal PoliceExitPlan(long id, ulong player, PoliceActionKind action, string dayToken, string financialDayKey, double costFraction, bool success, int incident)
        { Id = id; Player = player; Action = action; DayToken = dayToken; FinancialDayKey = financialDayKey; CostFraction = costFraction; Success = success; Incident = incident; }
    }
}
