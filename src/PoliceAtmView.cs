/*
 * The synced ATM-robbery state inside PoliceView, and one supplemental cash machine's pose on a
 * casino floor. Both are plain data sent as JSON; Valid is the schema both sides enforce.
 */
using System;
using ItsThePolice.Core;

namespace ItsThePolice
{
    /// <summary>
    /// A fresh view is the idle one: no session, no owner, three unwired sockets.
    /// </summary>
    [Serializable]
    internal sealed class PoliceAtmView
    {
        public long Session, Revision;
        public ulong Owner;
        public string AtmKey = "";
        public int Floor;
        public AtmRobberyPhase Phase;
        public bool Active, CanCashout, CanBank;
        public float Seconds;
        public int OfficerCount, ConnectedMask;
        public int[] SocketLabels = new int[0], ConnectedSockets = new int[0];
        public string Payout15 = "", Payout25 = "", Status = "", LayoutScope = "";
        public PoliceAtmPlacementView[] Placements = new PoliceAtmPlacementView[0];

        /// <summary>
        /// An active view needs an owner, a session and a 64-character key; sockets hold -1 to 2;
        /// Seconds stays within the 60-second defense; at most one pose per floor index.
        /// </summary>
        internal static bool Valid(PoliceAtmView view)
        {
            if (view == null || view.AtmKey == null || view.Payout15 == null || view.Payout25 == null || view.Status == null
                || view.LayoutScope == null || view.SocketLabels == null || view.ConnectedSockets == null || view.Placements == null
                || view.SocketLabels.Length > AtmRobberyDirector.WireCount || view.ConnectedSockets.Length > AtmRobberyDirector.WireCount
                || float.IsNaN(view.Seconds) || float.IsInfinity(view.Seconds) || view.Seconds < 0 || view.Seconds > AtmRobberyDirector.TotalDefenseSeconds
                || view.Placements.Length > 1025 || view.ConnectedMask < 0 || view.ConnectedMask > 7
                || view.OfficerCount < 0 || view.OfficerCount > AtmRobberyDirector.HighHeatOfficers) return false;
            if (view.Active && (view.Owner == 0 || view.Session <= 0 || view.AtmKey.Length != 64)) return false;
            foreach (int socket in view.SocketLabels) if (socket < 0 || socket >= AtmRobberyDirector.WireCount) return false;
            foreach (int socket in view.ConnectedSockets) if (socket < -1 || socket >= AtmRobberyDirector.WireCount) return false;
            foreach (var pose in view.Placements) if (!PoliceAtmPlacementView.Valid(pose)) return false;
            return true;
        }
    }

    /// <summary>
    /// A cabinet's place relative to its floor's transform, with the floor's derived key.
    /// </summary>
    [Serializable]
    internal sealed class PoliceAtmPlacementView
    {
        public string Key = "";
        public int Floor;
        public float X, Y, Z, Yaw;

        internal static bool Valid(PoliceAtmPlacementView pose)
        {
            return pose != null && !string.IsNullOrEmpty(pose.Key) && pose.Key == PoliceAtmPlacementPolicy.Key(pose.Floor)
                && PoliceAtmPlacementPolicy.Finite(pose.X, pose.Y, pose.Z, pose.Yaw);
        }
    }
}
