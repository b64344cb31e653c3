/*
 * Plain data carriers the director hands out: queued events, sorted snapshots of suspects and
 * officers, and the outcome of one officer's attempt to fire.
 */
namespace ItsThePolice.Core
{
    public sealed class PoliceEvent
    {
        public PoliceEventType Type;
        public string DayToken;
        public ulong Player;
        public int Wave;
        public double ExpiresAt;
        public ClearReason Reason;
        /// <summary>
        /// Starts as an empty array, so events that carry no officers can be iterated without a
        /// null check.
        /// </summary>
        public int[] OfficerIds = new int[0];
    }

    public sealed class SuspectSnapshot
    {
        public ulong Player;
        public int Incident;
        public bool Warning;
        public int Wave;
        public int LivingOfficers;
        public double WarningEndsAt;
        public double ArrivalGraceEndsAt;
        public double EvasionEndsAt;
        public int InjuryStage;
    }

    public sealed class OfficerSnapshot
    {
        public int Id;
        public ulong Player;
        public int Wave;
        public double NextShotAt;
        public double ArrivalGraceEndsAt;
    }

    public sealed class OfficerShotResult
    {
        public bool Fired;
        public bool Hit;
        public int OfficerId;
        public ulong Player;
        public DamageZone Zone;
    }
}
