/*
 * Connects this add-on to the base add-on it depends on, entirely through reflection. The
 * constructor finds the base plugin in the BepInEx chainloader and requires its exact version and
 * the SHA-256 digest of its assembly file. It then resolves every private member used later and
 * throws if any is missing or has the wrong type. After that, instance members forward calls to
 * the base plugin object, while static members read game singletons and the base add-on's combat
 * state directly.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace ItsThePolice
{
    internal sealed class ChaosBridge
    {
        /// <summary>
        /// Chainloader key of the base plugin. The constructor rejects any version other than
        /// BaseVersion and any assembly whose lowercase hex SHA-256 differs from the configured hash, BaseHash by default.
        /// </summary>
        internal const string BaseGuid = "co.quasaza.gwyf.chaosnight";
        internal const string BaseVersion = "0.6.4";
        internal const string BaseHash =
            "ac5eaef7484574d551599719e146afea86e95f12f0a57c804b33b95b6980e492";
        /// <summary>
        /// Target object for every reflected instance call made by the wrappers below.
        /// </summary>
        readonly object plugin;
        readonly MethodInfo allowed, dayActive, dayToken, party, proof, enterMerchant, leaveMerchant, ticketSpent, saveCheckpoint;
        readonly MethodInfo bailQuote, queueBail;
        readonly FieldInfo engine;
        readonly PropertyInfo bailBlocksInput, overlayBlocksInput;
        static readonly FieldInfo SaveInstance = AccessTools.Field(typeof(SaveManager), "_instance");
        static readonly FieldInfo NativeSaveData = AccessTools.Field(typeof(SaveManager), "currentSaveData");
        internal static readonly FieldInfo ManagerField
            = AccessTools.Field(typeof(GameManager), "_instance");
        internal static readonly FieldInfo SpawnerField
            = AccessTools.Field(typeof(NPCSpawner), "_instance");
        internal static readonly FieldInfo ControllerField
            = AccessTools.Field(typeof(NPCController), "_instance");
        internal static readonly FieldInfo ElevatorField
            = AccessTools.Field(typeof(ElevatorManager), "_instance");
        internal static readonly FieldInfo OrganField
            = AccessTools.Field(typeof(OrganManager), "_instance");
        internal static readonly FieldInfo NpcsField
            = AccessTools.Field(typeof(NPCSpawner), "NPCs");
        internal static readonly FieldInfo RagdollField
            = AccessTools.Field(typeof(NPC), "_ragdollRoutine");
        /// <summary>
        /// The combat type inside the base assembly is looked up by name. Each dependent handle
        /// stays null when its parent type is missing, so static initialization does not throw.
        /// </summary>
        static readonly Type CombatType = typeof(ChaosNight.Plugin).Assembly.GetType(
            "ChaosNight.ChaosNpcCombat");
        static readonly FieldInfo CurrentCombat = CombatType == null
            ? null : AccessTools.Field(CombatType, "current");
        static readonly FieldInfo CombatCorpses = CombatType == null
            ? null : AccessTools.Field(CombatType, "corpses");
        static readonly Type AttemptType = CombatType == null ? null
            : CombatType.GetNestedType("KillAttempt",
                BindingFlags.NonPublic);
        static readonly FieldInfo AttemptConnection = AttemptType == null
            ? null : AccessTools.Field(AttemptType, "Connection");
        static readonly FieldInfo AttemptNpc = AttemptType == null
            ? null : AccessTools.Field(AttemptType, "Npc");
        static readonly FieldInfo AttemptKey = AttemptType == null
            ? null : AccessTools.Field(AttemptType, "Key");
        /// <summary>
        /// Re-resolved on each access: the Complete overload taking one KillAttempt, or null when
        /// either type is missing.
        /// </summary>
        internal static MethodBase ConfirmedMurderMethod
            => CombatType == null || AttemptType == null ? null
                : AccessTools.Method(CombatType, "Complete",
                    new[] { AttemptType });
        internal ChaosBridge(string baseHash = BaseHash)
        {
            // The lookup, a non-null instance and the exact version string must all hold before
            // any hashing or reflection is attempted.
            if (!Chainloader.PluginInfos.TryGetValue(BaseGuid, out var info)
                || info.Instance == null || info.Metadata.Version.ToString() != BaseVersion)
                throw new InvalidOperationException("This add-on requires the verified Chaos Night 0.6.4 base.");
            plugin = info.Instance;
            // BitConverter yields dash-separated uppercase hex, so the dashes are stripped and the
            // text is lowercased to match BaseHash's form.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = System.IO.File.OpenRead(plugin.GetType().Assembly.Location))
            {
                var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (actual != baseHash)
                    throw new InvalidOperationException("The installed Chaos Night 0.6.4 differs from the reviewed dependency.");
            }
            var t = plugin.GetType();
            engine = AccessTools.Field(t, "engine");
            allowed = AccessTools.Method(t, "NativeFeaturesAllowed");
            dayActive = AccessTools.Method(t, "CurrentNpcDayActive");
            dayToken = AccessTools.Method(t, "CurrentNpcDayToken");
            party = AccessTools.Method(t, "ReadyNativeParty");
            proof = AccessTools.Method(t, "SessionPlayerProof");
            enterMerchant = AccessTools.Method(t, "EnterMerchant");
            leaveMerchant = AccessTools.Method(t, "LeaveMerchant");
            ticketSpent = AccessTools.Method(t, "TicketSpent", new[] { typeof(long), typeof(bool) });
            saveCheckpoint = AccessTools.Method(t, "SaveCheckpoint", new[] { typeof(SaveData) });
            bailQuote = AccessTools.Method(t, "PoliceBailQuote", new[] { typeof(ulong) });
            queueBail = AccessTools.Method(t, "QueuePoliceBail",
                new[] { typeof(ulong), typeof(int), typeof(string) });
            bailBlocksInput = AccessTools.Property(t, "PoliceBailBlocksInput");
            overlayBlocksInput = AccessTools.Property(t, "BlockEscape");
            // Every handle the wrappers dereference is checked here. The bail members are also
            // checked by return or property type, so the unboxing casts in QueueBail and the two
            // input properties match their declared types.
            if (engine == null || allowed == null || dayActive == null || dayToken == null || party == null || proof == null || enterMerchant == null || leaveMerchant == null
                || ticketSpent == null || saveCheckpoint == null || SaveInstance == null || NativeSaveData == null
                || ManagerField == null || SpawnerField == null || ControllerField == null || OrganField == null
                || ElevatorField == null || NpcsField == null || RagdollField == null
                || CurrentCombat == null || CombatCorpses == null || AttemptConnection == null
                || AttemptNpc == null || AttemptKey == null || ConfirmedMurderMethod == null
                || bailQuote == null || bailQuote.ReturnType != typeof(string)
                || queueBail == null || queueBail.ReturnType != typeof(bool)
                || bailBlocksInput == null || bailBlocksInput.PropertyType != typeof(bool)
                || overlayBlocksInput == null || overlayBlocksInput.PropertyType != typeof(bool))
                throw new InvalidOperationException("The verified Chaos/native integration API is unavailable.");
        }
        internal bool Allowed => (bool)allowed.Invoke(plugin, null);
        internal bool DayActive => (bool)dayActive.Invoke(plugin, null);
        internal string DayToken => (string)dayToken.Invoke(plugin, null);
        internal string BailQuote(ulong player) =>
            bailQuote.Invoke(plugin, new object[] { player }) as string ?? "";
        internal bool QueueBail(ulong player, int incident, string reason) =>
            (bool)queueBail.Invoke(plugin, new object[] { player, incident, reason });
        internal bool BailBlocksInput => bailBlocksInput != null
            && (bool)bailBlocksInput.GetValue(plugin, null);
        internal bool OverlayBlocksInput => overlayBlocksInput != null
            && (bool)overlayBlocksInput.GetValue(plugin, null);
        /// <summary>
        /// Key for the current run and day: RunId "r1" with Day 3 gives "r1/3". InvariantCulture
        /// keeps the digits locale-independent. The result is empty when there is no state, the run
        /// id is empty or the day is below 1.
        /// </summary>
        internal string FinancialDayKey
        {
            get
            {
                var state = (engine.GetValue(plugin) as ChaosNight.Core.Engine)?.State;
                return state != null && !string.IsNullOrEmpty(state.RunId) && state.Day >= 1
                    ? state.RunId + "/" + state.Day.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    : "";
            }
        }
        internal void EnterMerchant() => enterMerchant.Invoke(plugin, null);
        internal void LeaveMerchant() => leaveMerchant.Invoke(plugin, null);
        /// <summary>
        /// Accepts only the reroll price and throws on any other amount before anything changes.
        /// The spend goes to the base plugin as a negative delta between EnterMerchant and
        /// LeaveMerchant, and finally guarantees LeaveMerchant even if the spend throws; in that
        /// case no checkpoint is written. The checkpoint runs only when a save manager and its data
        /// both exist.
        /// </summary>
        internal void RecordApparelSpend(long amount)
        {
            if (amount != PoliceApparelPolicy.RerollPrice) throw new ArgumentOutOfRangeException("amount");
            EnterMerchant();
            try
            {
                ticketSpent.Invoke(plugin, new object[] { -amount, true });
            }
            finally
            {
                LeaveMerchant();
            }
            var manager = SaveInstance.GetValue(null) as SaveManager;
            var data = manager == null ? null : NativeSaveData.GetValue(manager) as SaveData;
            if (data != null) saveCheckpoint.Invoke(plugin, new object[] { data });
        }
        internal System.Collections.Generic.List<NetworkConnectionToClient> Party()
            => party.Invoke(plugin, null) as System.Collections.Generic.List<NetworkConnectionToClient>;
        /// <summary>
        /// Maps a server connection to a player id through the base plugin's session proof. It
        /// returns false with player 0 when the server is inactive, the connection is null or the
        /// proof does not resolve.
        /// </summary>
        internal bool Player(NetworkConnectionToClient connection, out ulong player)
        {
            player = 0;
            return NetworkServer.active && connection != null
                && ChaosNight.Core.SessionIdentity.TryResolve(proof.Invoke(plugin, new object[] { connection })
                    as ChaosNight.Core.SessionPlayerIdentity, out player);
        }
        /// <summary>
        /// Reverse lookup by linear scan of all server connections, each resolved through Player.
        /// Player 0 means none, and the method returns null when nothing matches.
        /// </summary>
        internal NetworkConnectionToClient Connection(ulong player)
        {
            if (!NetworkServer.active || player == 0) return null;
            foreach (var entry in NetworkServer.connections.Values)
            {
                if (Player(entry, out var id) && id == player) return entry;
            }
            return null;
        }
        /// <summary>
        /// Returns 0 when there is no local player or it has no PlayerProfile.
        /// </summary>
        internal static ulong LocalPlayer()
        {
            var profile = NetworkClient.localPlayer == null
                ? null : NetworkClient.localPlayer.GetComponent<PlayerProfile>();
            return profile == null ? 0UL : profile.steamId;
        }
        internal static GameManager Manager => ManagerField.GetValue(null) as GameManager;
        internal static SaveManager NativeSaveManager => SaveInstance.GetValue(null) as SaveManager;
        /// <summary>
        /// The pattern binds the manager, and Unity's overloaded null comparison then also rejects
        /// a destroyed manager, which the pattern alone accepts.
        /// </summary>
        internal static SaveData CurrentNativeSaveData
            => NativeSaveManager is SaveManager manager && manager != null
                ? NativeSaveData.GetValue(manager) as SaveData : null;
        internal static NPCSpawner Spawner => SpawnerField.GetValue(null) as NPCSpawner;
        internal static NPCController Controller => ControllerField.GetValue(null) as NPCController;
        internal static bool ElevatorBusy
        {
            get
            {
                var manager = ElevatorField == null
                    ? null : ElevatorField.GetValue(null) as ElevatorManager;
                return manager != null && manager.isTeleporting;
            }
        }
        internal static OrganManager Organs => OrganField.GetValue(null) as OrganManager;
        internal static SyncList<NPC> Civilians
            => Spawner == null ? null : NpcsField.GetValue(Spawner) as SyncList<NPC>;
        /// <summary>
        /// Stops a running ragdoll recovery coroutine and clears the stored handle so the NPC no
        /// longer holds a stopped routine. It does nothing for a null NPC or when no routine is
        /// stored.
        /// </summary>
        internal static void StopRecovery(NPC npc)
        {
            if (npc == null) return;
            var routine = RagdollField.GetValue(npc) as Coroutine;
            if (routine != null)
            {
                npc.StopCoroutine(routine);
                RagdollField.SetValue(npc, null);
            }
        }
        /// <summary>
        /// An NPC counts as dead when it is a key in the active combat's corpse dictionary. The
        /// result is false without an active combat.
        /// </summary>
        internal static bool IsCivilianDead(NPC npc)
        {
            if (npc == null || CurrentCombat == null || CombatCorpses == null) return false;
            var combat = CurrentCombat.GetValue(null);
            return combat != null && CombatCorpses.GetValue(combat)
                is System.Collections.IDictionary corpses && corpses.Contains(npc);
        }
        /// <summary>
        /// Both out values are reset first, so every early exit leaves them null.
        /// </summary>
        internal static bool ConfirmedCivilian(object combat, object attempt,
            out NetworkConnectionToClient sender, out string key)
        {
            sender = null;
            key = null;
            // The combat must be the currently active instance and the attempt exactly the nested
            // attempt type, so stale combats and other objects are rejected before any field is
            // read.
            if (!NetworkServer.active || combat == null || attempt == null
                || !object.ReferenceEquals(CurrentCombat.GetValue(null), combat)
                || attempt.GetType() != AttemptType)
                return false;
            var victim = AttemptNpc.GetValue(attempt) as NPC;
            var corpses = CombatCorpses.GetValue(combat) as System.Collections.IDictionary;
            // key and sender are assigned even when the checks below fail, so they are meaningful
            // only on a true result.
            key = AttemptKey.GetValue(attempt) as string;
            sender = AttemptConnection.GetValue(attempt) as NetworkConnectionToClient;
            // Confirmed only for a non-guard server NPC in the Dead state whose corpse entry
            // carries the same key, compared ordinally, with a sending connection present.
            return victim != null && !PoliceRuntime.IsGuard(victim)
                && victim.isServer && victim.State == NPC.NPCState.Dead
                && key != null && corpses != null && corpses.Contains(victim)
                && string.Equals(corpses[victim] as string, key, StringComparison.Ordinal)
                && sender != null;
        }
    }
}
