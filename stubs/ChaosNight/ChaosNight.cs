// Stand-in for the base add-on Chaos Night: the plug-in object with the private members that
// src/ChaosBridge.cs looks up by name, its day state, session identities and NPC combat record.
using System;
using System.Collections.Generic;
using BepInEx;
using Mirror;
using UnityEngine;

namespace ChaosNight.Core
{
    public sealed class RunState { public string RunId = ""; public int Day; }
    public sealed class Engine { public RunState State = new RunState(); }
    public sealed class SessionPlayerIdentity { public ulong Player; }
    public static class SessionIdentity
    {
        public static bool TryResolve(SessionPlayerIdentity identity, out ulong player) { player = identity?.Player ?? 0; return player != 0; }
    }
}

namespace ChaosNight
{
    [BepInPlugin("co.quasaza.gwyf.chaosnight", "Chaos Night", "0.6.4")]
    public sealed class Plugin : BaseUnityPlugin
    {
        Core.Engine engine = new Core.Engine();
        /// <summary>Stand-in state the host sets: whether native features are allowed and a day runs.</summary>
        public bool Allowed = true, DayActive;
        public readonly Dictionary<NetworkConnectionToClient, ulong> Players = new Dictionary<NetworkConnectionToClient, ulong>();
        public long Tickets; public int MerchantDepth; public string BailQuote = "";
        public readonly List<string> Bails = new List<string>();
        public SaveData LastCheckpoint;
        public Core.Engine Engine => engine;
        bool NativeFeaturesAllowed() => Allowed;
        bool CurrentNpcDayActive() => DayActive;
        string CurrentNpcDayToken() => DayActive ? engine.State.RunId + ":" + engine.State.Day : "";
        List<NetworkConnectionToClient> ReadyNativeParty() => new List<NetworkConnectionToClient>(Players.Keys);
        Core.SessionPlayerIdentity SessionPlayerProof(NetworkConnectionToClient connection) => connection != null && Players.TryGetValue(connection, out var p) ? new Core.SessionPlayerIdentity { Player = p } : null;
        void EnterMerchant() => MerchantDepth++;
        void LeaveMerchant() => MerchantDepth--;
        void TicketSpent(long delta, bool merchant) => Tickets += delta;
        void SaveCheckpoint(SaveData data) => LastCheckpoint = data;
        string PoliceBailQuote(ulong player) => BailQuote;
        bool QueuePoliceBail(ulong player, int incident, string reason) { Bails.Add(player + ":" + incident + ":" + reason); return true; }
        bool PoliceBailBlocksInput => false;
        bool BlockEscape => false;
    }

    public static class ChaosGunReload
    {
        public static bool NativeShotAllowed(QuotaGun gun) => gun != null;
    }

    public static class ChaosGunTargeting
    {
        public static bool TryValidateNpcShot(QuotaGun gun, NetworkConnectionToClient connection, NPC npc, Vector3 direction, Vector3 point, ref RaycastHit hit)
            => gun != null && connection != null && npc != null;
        static readonly HashSet<NPC> panicking = new HashSet<NPC>();
        public static event Action<NPC> NpcPanicTakingControl;
        public static bool NpcPanicControls(NPC npc) => npc != null && panicking.Contains(npc);
        public static bool NpcConfirmedDead(NPC npc) => ChaosNpcCombat.IsCorpse(npc);
        /// <summary>Stand-in only: the base add-on's own panic takes a civilian over.</summary>
        public static void TakePanicControl(NPC npc) { if (panicking.Add(npc)) NpcPanicTakingControl?.Invoke(npc); }
    }

    /// <summary>The night's civilian combat: corpses keyed by NPC, each with its kill key.</summary>
    internal sealed class ChaosNpcCombat
    {
        static ChaosNpcCombat current;
        readonly Dictionary<NPC, string> corpses = new Dictionary<NPC, string>();
        sealed class KillAttempt { internal NetworkConnectionToClient Connection; internal NPC Npc; internal string Key; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Complete(KillAttempt attempt) { attempt.Npc.State = NPC.NPCState.Dead; corpses[attempt.Npc] = attempt.Key; }
        internal static bool IsCorpse(NPC npc) => npc != null && current != null && current.corpses.ContainsKey(npc);
        /// <summary>Stand-in only: the host kills a civilian during the night as Chaos Night would.</summary>
        public static void Kill(NetworkConnectionToClient connection, NPC npc, string key)
        {
            current ??= new ChaosNpcCombat();
            current.Complete(new KillAttempt { Connection = connection, Npc = npc, Key = key });
        }
    }
}
