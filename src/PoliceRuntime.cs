/*
 * Runs police pursuits on the Mirror host and mirrors their results on guests. On the host, Tick
 * rebinds the day and passes the player roster and officer line of sight to the director. It then
 * turns the director's drained events into pending elevator waves, native NPC officers, panic and
 * clear banners. Officers chase, shoot body parts through the native organ manager and can trigger
 * bail arrests. Kill, gunshot and payment entry points go through similar readiness checks, and
 * most of them end in ProcessEvents, which also retries waiting spawns. On guests, Tick only
 * applies the last received view to NPCs and corpses that are already present.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using ItsThePolice.Core;

namespace ItsThePolice
{
    /// <summary>
    /// Officer state is keyed by the director's int officer id and pursuit state by the ulong
    /// player id; guards, guardMotion and guardCorpseDeadlines are kept in step by RemoveGuard.
    /// </summary>
    sealed class PoliceRuntime : IDisposable
    {
        static readonly FieldInfo GunRange = AccessTools.Field(typeof(QuotaGun), "raycastDistance"),
                                  GunMask = AccessTools.Field(typeof(QuotaGun), "rayMask"),
                                  GunCooldown = AccessTools.Field(typeof(QuotaGun), "shootCooldown");
        /// <summary>
        /// A wave the director has ordered that has not spawned yet; Reason feeds the status line
        /// and is replaced on each retry with the elevator's current blocking phrase.
        /// </summary>
        sealed class PendingWave { internal PoliceEvent Event; internal string Reason; }
        /// <summary>
        /// Per-player feedback for a refused payment action; Sequence echoes the client's request
        /// number and Until is in unscaled seconds.
        /// </summary>
        sealed class ActionNotice { internal long Sequence; internal string Text; internal double Until; }
        /// <summary>
        /// Per-officer path throttle: NextMove limits repathing to every 0.5 s and Stopped keeps
        /// the stop order from being reissued each tick.
        /// </summary>
        sealed class Motion { internal double NextMove; internal bool Stopped; }
        readonly ChaosBridge bridge; readonly PoliceDirector director; readonly PoliceNetwork network;
        readonly Dictionary<int, NPC> guards = new Dictionary<int, NPC>();
        /// <summary>
        /// Removal times in Time.unscaledTime for dead officers; SweepGuardCorpses destroys each
        /// one 20 seconds after death.
        /// </summary>
        readonly Dictionary<int, double> guardCorpseDeadlines = new Dictionary<int, double>();
        readonly PoliceCorpses civilianCorpses = new PoliceCorpses();
        /// <summary>
        /// Keyed by player, so a newer SpawnWave for the same player replaces an older one that has
        /// not spawned.
        /// </summary>
        readonly Dictionary<ulong, PendingWave> pendingWaves = new Dictionary<ulong, PendingWave>();
        readonly Dictionary<int, Motion> guardMotion = new Dictionary<int, Motion>();
        readonly Dictionary<ulong, ActionNotice> actionNotices = new Dictionary<ulong, ActionNotice>();
        /// <summary>
        /// Incident ids whose bail could not be queued; used only to log the waiting message once
        /// per incident.
        /// </summary>
        readonly HashSet<int> arrestHolds = new HashSet<int>();
        /// <summary>
        /// guardShots throttles hits on officers and allShots throttles plain gunshots. Both are
        /// keyed by the gun's instance id and use the gun's own cooldown, so each path is limited
        /// on its own.
        /// </summary>
        readonly NpcShotGate guardShots = new NpcShotGate(), allShots = new NpcShotGate();
        readonly PolicePanic panic = new PolicePanic();
        readonly Action<string> log;
        readonly PoliceFinance finance;
        /// <summary>
        /// The fixed seed gives the panic scatter the same random sequence on each run.
        /// </summary>
        readonly System.Random scatter = new System.Random(902173);
        /// <summary>
        /// nextTick is in unscaled seconds; once Hold sets held, Tick returns before any day work.
        /// </summary>
        double nextTick; bool disposed, held, hostEnabled = true;
        /// <summary>
        /// The single latest clear banner, timed with Time.time; clearNotices keeps the per-player
        /// book alongside it.
        /// </summary>
        ulong recentClearPlayer; double recentClearExpires; string recentClearReason = "";
        readonly PoliceClearNoticeBook clearNotices = new PoliceClearNoticeBook();
        /// <summary>
        /// corpseScope is the day token the civilian corpses belong to. guardScope is the day token
        /// the current officers were spawned for, and it decides whether dead officers survive a
        /// reset.
        /// </summary>
        string corpseScope = "", guardScope = "";
        internal PoliceView GuestView;
        internal PoliceAtmRobbery Atm;
        internal string Status = "Waiting for a compatible casino day.";
        internal PoliceRuntime(ChaosBridge source, PoliceDirector core, PoliceNetwork net, PoliceFinance payments, Action<string> logger) { bridge = source; director = core; network = net; finance = payments; log = logger; }
        /// <summary>
        /// True only while the host is enabled, not held or disposed, the server and the network
        /// agree, the bridge reports an allowed active day with the elevator idle, and the director
        /// has begun a day.
        /// </summary>
        internal bool Running { get { return !disposed && !held && hostEnabled && NetworkServer.active && network.Ready && bridge.Allowed && bridge.DayActive && !ChaosBridge.ElevatorBusy && director.Active; } }
        /// <summary>
        /// Officers differ from ordinary NPCs only by the PoliceMarker added when they spawn here
        /// or are first seen on a guest.
        /// </summary>
        internal static bool IsGuard(NPC npc) { return npc != null && npc.GetComponent<PoliceMarker>() != null; }

        internal void Tick(bool enabled, bool taunts, bool radio)
        {
            // Stored before the throttle so Running and CivilianKilled see a host disable at once.
            hostEnabled = enabled;
            // Limits all work to one pass per 0.1 s of real time, whatever the time scale.
            if (disposed || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.1;
            // Runs before the server check, but returns at once on guests.
            SweepGuardCorpses();
            if (!NetworkServer.active) { PresentGuest(); return; }
            // The day token is used only in the casino scene; elsewhere scope stays empty and
            // nothing below is scoped to a day.
            bool casino = SceneManager.GetActiveScene().name == "CasinoScene";
            string scope = casino ? bridge.DayToken : "";
            // Civilian corpses are tracked whenever a day token exists, even while police are
            // disabled.
            if (!string.IsNullOrEmpty(scope)) { civilianCorpses.SetScope(scope); corpseScope = scope; civilianCorpses.ObserveHost(ChaosBridge.Civilians, Time.unscaledTime); }
            bool should = enabled && network.Ready && bridge.Allowed && bridge.DayActive && !ChaosBridge.ElevatorBusy && casino;
            string scopedToday = should ? scope : "";
            if (!should)
            {
                if (Atm != null) Atm.EndDay();
                actionNotices.Clear();
                if (director.Active) director.EndDay(Time.time);
                // Dead officers are kept for their sweep only while the casino day is still the
                // one they spawned for; otherwise every officer goes. ProcessEvents drains
                // whatever EndDay queued.
                CleanupGuards(!string.IsNullOrEmpty(scope) && guardScope == scope); panic.Set(false); ProcessEvents();
                // Picks the first failing reason: host disable, then version mismatch, otherwise
                // waiting for an active day.
                Status = !enabled ? "Police encounters are disabled by the host." : (network.Ready ? "Police encounters begin on an active Chaos casino day." : "Police held: every player needs the same add-on version.");
                return;
            }
            // After Hold, the host stops here on every tick.
            if (held) return;
            // Either a new day token or a new financial key starts a fresh director day. For
            // example, the same day token with a different financial key still clears all wanted
            // players.
            if (director.DayToken != scopedToday || director.FinancialDayKey != bridge.FinancialDayKey)
            {
                actionNotices.Clear(); clearNotices.Reset(); CleanupGuards(guardScope == scopedToday); panic.Set(false);
                director.BeginDay(scopedToday, Time.time, bridge.FinancialDayKey);
                guardScope = scopedToday;
            }
            finance.BindDay();
            if (Atm != null) Atm.HostTick();
            // A null party aborts this pass before the director is touched.
            var connections = bridge.Party(); if (connections == null) return;
            // If any connection cannot be mapped to a verified player, the whole pass is skipped
            // rather than ticking the director with a partial roster.
            var players = new List<ulong>(); foreach (NetworkConnectionToClient connection in connections) { ulong player; if (!bridge.Player(connection, out player)) return; players.Add(player); }
            List<ulong> noticeKeys = new List<ulong>(actionNotices.Keys);
            // Copying the keys first lets expired notices, and those of players who have left, be
            // removed during the loop.
            foreach (ulong key in noticeKeys) if (actionNotices[key].Until <= Time.unscaledTime || !players.Contains(key)) actionNotices.Remove(key);
            // Each tick that a wave is still waiting, the director is told to defer that player's
            // arrival.
            foreach (ulong player in pendingWaves.Keys) director.DeferWaveArrival(player, Time.time);

            HashSet<ulong> visible = new HashSet<ulong>();
            foreach (var officer in director.GetOfficers())
            {
                NetworkConnectionToClient connection = bridge.Connection(officer.Player); NPC npc;
                // Officers of an unspawned wave have no NPC yet, so they are skipped rather than
                // treated as lost.
                if (pendingWaves.ContainsKey(officer.Player)) continue;
                // An officer the director still tracks whose NPC is missing or destroyed holds the
                // whole integration.
                if (!guards.TryGetValue(officer.Id, out npc) || npc == null) { Hold("An officer's native spawn disappeared unexpectedly."); return; }
                // A player counts as visible when at least one officer assigned to them has sight;
                // the set removes duplicates before it is sent.
                if (connection != null && HasSight(npc, connection.identity.GetComponent<PlayerController>())) visible.Add(officer.Player);
            }
            // The director gets scaled Time.time even though this loop is throttled on unscaled
            // time.
            director.Tick(Time.time, players.ToArray(), new List<ulong>(visible).ToArray()); ProcessEvents();
            if (director.Held) { Hold("The police event limit was reached."); return; }
            // Officers whose NPC has not spawned return early inside MoveAndShoot.
            foreach (var officer in director.GetOfficers()) MoveAndShoot(officer);
            // A hold or an arrest's bail suspension inside MoveAndShoot ends this pass.
            if (held || !director.Active) return;
            {
                List<NPC> active = new List<NPC>();
                foreach (var officer in director.GetOfficers()) {
                    NPC officerNpc;
                    if (guards.TryGetValue(officer.Id, out officerNpc) && officerNpc != null) active.Add(officerNpc);
                }
                // Each suspect is taunted only by live officers whose marker targets that player.
                if (taunts) foreach (var suspect in director.GetSuspects()) {
                    List<NPC> targeted = new List<NPC>();
                    foreach (var candidate in active) if (candidate.GetComponent<PoliceMarker>().Target == suspect.Player) targeted.Add(candidate);
                    PoliceSpeech.TryTaunt(suspect.Player, targeted, network.Taunt);
                }
                if (radio) PoliceSpeech.TryRadio(active, network.Radio);
                // Retries pending waves and drains any events queued since the first drain.
                ProcessEvents();
                panic.Set(director.PanicActive); panic.Tick(scatter);
                // A waiting wave's reason takes precedence over the wanted count in the status
                // line.
                Status = PendingStatus() ?? (director.WantedCount == 0 ? "No wanted players." : "Police are pursuing " + director.WantedCount + " wanted player(s).");
            }
        }

        /// <summary>
        /// Unlike Running, this does not require director.Active, because it begins the day itself
        /// when the director's tokens are stale.
        /// </summary>
        internal void CivilianKilled(NetworkConnectionToClient connection, string key)
        {
            if (!NetworkServer.active || !hostEnabled || !network.Ready || !bridge.Allowed || !bridge.DayActive || ChaosBridge.ElevatorBusy || held) { if (log != null) log("Confirmed civilian death held: police room/day readiness is unavailable."); return; }
            // The same rebind as in Tick, keyed on the bridge's day token directly rather than on
            // the scene-scoped one.
            if (director.DayToken != bridge.DayToken || director.FinancialDayKey != bridge.FinancialDayKey) { clearNotices.Reset(); CleanupGuards(guardScope == bridge.DayToken); director.BeginDay(bridge.DayToken, Time.time, bridge.FinancialDayKey); guardScope = bridge.DayToken; }
            finance.BindDay();
            ulong player;
            if (bridge.Player(connection, out player))
            {
                bool accepted = director.OnNpcKilled(player, key, Time.time);
                if (accepted && log != null) log("Police pursuit accepted: " + (ReferenceEquals(connection, NetworkServer.localConnection) ? "host" : "guest") + " connection " + connection.connectionId + ", player " + player + "; warning then native elevator officers.");
                // Events are drained and state broadcast whether or not the director accepted the
                // kill.
                ProcessEvents(); network.Broadcast();
            }
            else if (log != null) log("Confirmed civilian death held: sender is not the current verified native player.");
        }

        /// <summary>
        /// Reports a player's gunshot to the director at most once per gun cooldown, and only for a
        /// gun that connection is actually holding.
        /// </summary>
        internal void PlayerShot(QuotaGun gun, NetworkConnectionToClient connection)
        {
            if (!Running) return;
            ulong player;
            if (!HeldGun(gun, connection, out player)) return;
            // Example: with a 0.5 s cooldown, two calls for the same gun 0.2 s apart count once.
            if (!allShots.TryAccept(gun.GetInstanceID(), Time.time, (float)GunCooldown.GetValue(gun))) return;
            director.OnPlayerGunshot(player, Time.time); ProcessEvents();
        }

        /// <summary>
        /// The gun must be a live server object that the sender holds in hand, not in a pocket, and
        /// Mirror's spawned table must map its netId back to this same identity.
        /// </summary>
        bool HeldGun(QuotaGun gun, NetworkConnectionToClient connection, out ulong player)
        {
            player = 0;
            if (gun == null || gun.netId == 0 || !gun.isServer || !bridge.Player(connection, out player)) return false;
            PlayerInventory inventory = gun.NetworkHolder;
            NetworkIdentity spawned;
            return inventory != null && connection.identity != null && ReferenceEquals(inventory.netIdentity, connection.identity) && inventory.holdingItem == gun && !gun.isInPocket && NetworkServer.spawned.TryGetValue(gun.netId, out spawned) && ReferenceEquals(spawned, gun.netIdentity);
        }

        // This is the only path accepted for a native-NPC gunshot. It never
        // receives or trusts a claimed damage amount from the network.
        internal bool ShootGuard(QuotaGun gun, NPC npc, Vector3 direction, Vector3 point, NetworkConnectionToClient connection)
        {
            // Non-police NPCs return true and every police case returns false, including a fatal
            // hit, so the caller can tell the two apart.
            if (!IsGuard(npc)) return true;
            ulong player;
            NPC expected;
            PoliceMarker marker = npc.GetComponent<PoliceMarker>();
            NetworkIdentity spawned;
            // The direction must be close to unit length: a squared magnitude of 0.81 to 1.21
            // means a length between 0.9 and 1.1.
            if (!Running || marker.Dead || !HeldGun(gun, connection, out player) || !guards.TryGetValue(marker.Id, out expected) || !ReferenceEquals(expected, npc) || !NetworkServer.spawned.TryGetValue(npc.netId, out spawned) || !ReferenceEquals(spawned, npc.netIdentity) || !PoliceNetwork.Finite(direction) || !PoliceNetwork.Finite(point) || direction.sqrMagnitude < 0.81f || direction.sqrMagnitude > 1.21f) return false;
            RaycastHit hit = default(RaycastHit);
            // The shot counts only if the server's own targeting check confirms it; the damage
            // comes only from the knockback below.
            if (!ChaosNight.ChaosGunTargeting.TryValidateNpcShot(gun, connection, npc, direction, point, ref hit) || !guardShots.TryAccept(gun.GetInstanceID(), Time.time, (float)GunCooldown.GetValue(gun))) return false;
            director.OnPlayerGunshot(player, Time.time);
            // Knockback is 8 along the shot plus 3 upward, with a sideways torque from the cross
            // product. Death is read back from NPC.State, not computed here.
            npc.ServerKnockback(direction.normalized * 8f + Vector3.up * 3f, Vector3.Cross(direction, Vector3.up) * 4f);
            if (npc.State != NPC.NPCState.EntityDead) return false;
            marker.Dead = true; ChaosBridge.StopRecovery(npc);
            PoliceDeadEyes.Observe(npc, true);
            // The corpse stays for 20 real seconds before the sweep removes it, which also frees
            // spawn capacity.
            guardCorpseDeadlines[marker.Id] = Time.unscaledTime + CorpseClock.Lifetime;
            director.OnOfficerKilled(marker.Id, Time.time);
            if (Atm != null) Atm.OfficerKilled(marker.Target, marker.Id);
            // Hurt carries the hit point from the server-side validation.
            network.Hurt(npc.netId, hit.point, direction.normalized); ProcessEvents(); network.Broadcast();
            return false;
        }

        /// <summary>
        /// Turns drained director events into local state; DrainEvents empties the queue, so each
        /// event is handled once.
        /// </summary>
        void ProcessEvents()
        {
            foreach (var item in director.DrainEvents()) {
                switch (item.Type) {
                case PoliceEventType.SpawnWave:
                    // A SpawnWave for another day, or for a player no longer wanted, is dropped;
                    // otherwise it replaces any wave already pending for that player.
                    if (item.DayToken == director.DayToken && director.HasWanted(item.Player)) pendingWaves[item.Player] = new PendingWave { Event = item, Reason = "Police are waiting at the casino elevator." };
                    break;
                case PoliceEventType.DespawnWave:
                    // Removes the pending wave and every listed officer, dead or alive, at once.
                    pendingWaves.Remove(item.Player); foreach (int id in item.OfficerIds) RemoveGuard(id);
                    break;
                case PoliceEventType.PanicStarted: panic.Set(true); break;
                case PoliceEventType.PanicEnded: panic.Set(false); break;
                case PoliceEventType.WantedCleared:
                    // Player 0 gets no banner. A clear also drops the player's pending wave and
                    // feedback. The banner lasts 4 scaled seconds, and any reason not listed shows
                    // as a generic end.
                    if (item.Player != 0) { pendingWaves.Remove(item.Player); actionNotices.Remove(item.Player); recentClearPlayer = item.Player; recentClearExpires = Time.time + 4.0; recentClearReason = item.Reason == ClearReason.Arrested ? "ARRESTED" : item.Reason == ClearReason.Escaped ? "ESCAPED" : item.Reason == ClearReason.Surrendered ? "SURRENDERED" : item.Reason == ClearReason.Bribed ? "BRIBE ACCEPTED" : item.Reason == ClearReason.WaveResolved ? "POLICE DEFEATED" : "PURSUIT ENDED"; clearNotices.Add(item.Player, recentClearReason, Time.time); }
                    break;
                }
            }
            // Runs even when no events were drained, so each call retries the waiting waves.
            TryPendingWaves();
        }

        /// <summary>
        /// Spawns waiting waves in ascending player order, so when several wait, the lowest id
        /// claims capacity first.
        /// </summary>
        void TryPendingWaves()
        {
            if (!Running || pendingWaves.Count == 0) return;
            var players = new List<ulong>(pendingWaves.Keys); players.Sort();
            foreach (ulong player in players) {
                var pending = pendingWaves[player]; var item = pending.Event;
                if (!director.HasWanted(player) || item.DayToken != director.DayToken) { pendingWaves.Remove(player); continue; }
                director.DeferWaveArrival(player, Time.time);
                // ATM incidents allow up to 7 officers and ordinary pursuits up to 3; an empty or
                // oversized id list holds the integration.
                int maxSquad = director.IsExternalIncident(player) ? AtmRobberyDirector.HighHeatOfficers : PoliceDirector.OfficersPerWave;
                if (item.OfficerIds == null || item.OfficerIds.Length == 0 || item.OfficerIds.Length > maxSquad) { Hold("The pending police wave is invalid."); return; }
                // Caps tracked officers, corpses included, at 256. With 254 tracked and a wave of
                // 3, 254 > 253, so the wave waits for a sweep.
                if (guards.Count > CorpseClock.MaximumGuards - item.OfficerIds.Length) { pending.Reason = "Police are waiting at the elevator until the 20-second corpse cleanup frees officer capacity."; continue; }
                NetworkConnectionToClient connection = bridge.Connection(player);
                PlayerController target = connection == null || connection.identity == null ? null : connection.identity.GetComponent<PlayerController>();
                PoliceElevatorEntry entry;
                string reason;
                if (!PoliceElevatorSpawn.TryResolve(target, item.OfficerIds, out entry, out reason))
                {
                    // Logs only when the blocking reason changes, so a wave stuck for many ticks
                    // logs once per reason.
                    if (pending.Reason != reason && log != null) log("Police wave waiting for player " + player + ": " + reason);
                    pending.Reason = reason; continue;
                }
                var spawned = new List<int>();
                // entry.Positions is indexed in step with OfficerIds, one position per officer. If
                // any spawn throws, the officers already spawned for this wave are removed before
                // the hold, so no partial wave remains.
                try { for (int i = 0; i < item.OfficerIds.Length; i++) { Spawn(item.OfficerIds[i], player, entry.Holder, entry.Positions[i], entry.Rotation); spawned.Add(item.OfficerIds[i]); } }
                catch (Exception e) { foreach (int id in spawned) RemoveGuard(id); Hold("Police spawn held: " + e.GetBaseException().Message); return; }
                pendingWaves.Remove(player);
                if (log != null) log("Police wave spawned for player " + player + ": " + spawned.Count + " native officers.");
                if (director.IsExternalIncident(player) && Atm != null) Atm.WaveSpawned(player, item.OfficerIds);
                NPC first;
                // Arrival is announced at the first officer, with the suspect's remaining arrival
                // grace clamped at zero.
                if (guards.TryGetValue(item.OfficerIds[0], out first) && first != null) {
                    float grace = 0f; foreach (var suspect in director.GetSuspects()) {
                        if (suspect.Player == player) { grace = (float)Math.Max(0.0, suspect.ArrivalGraceEndsAt - Time.time); break; }
                    }
                    network.Arrival(first.netId, first.transform.position, grace);
                }
            }
        }

        /// <summary>
        /// Shows the reason of the lowest waiting player id, matching the spawn order.
        /// </summary>
        string PendingStatus()
        {
            if (pendingWaves.Count == 0) return null;
            List<ulong> keys = new List<ulong>(pendingWaves.Keys);
            keys.Sort();
            return pendingWaves[keys[0]].Reason;
        }

        /// <summary>
        /// Creates one native NPC as an officer. On any failure it undoes its own registrations and
        /// object and rethrows, so the caller's rollback only covers earlier officers.
        /// </summary>
        void Spawn(int id, ulong player, Transform holder, Vector3 position, Quaternion rotation)
        {
            NPCSpawner spawner = ChaosBridge.Spawner; NetworkConnectionToClient connection = bridge.Connection(player);
            if (spawner == null || spawner.npcPrefab == null || connection == null || holder == null) throw new InvalidOperationException("The preflighted native elevator entry is unavailable.");
            GameObject instance = UnityEngine.Object.Instantiate(spawner.npcPrefab, position, rotation);
            try {
                instance.name = "It's the police! Officer " + id;
                NPC npc = instance.GetComponent<NPC>(); if (npc == null || npc.netIdentity == null) throw new InvalidOperationException("Native NPC prefab has no network identity.");
                PoliceMarker marker = instance.AddComponent<PoliceMarker>(); marker.Id = id; marker.Target = player;
                // SetParent keeps the world position while attaching the officer to the elevator
                // holder.
                instance.transform.SetParent(holder, true);
                // Registered before NetworkServer.Spawn so the catch block can undo both
                // dictionaries in one place.
                guards.Add(id, npc); guardMotion.Add(id, new Motion());
                NetworkServer.Spawn(instance);
                // A zero netId after Spawn means Mirror did not register the object.
                if (npc.netId == 0) throw new InvalidOperationException("Police was not registered by the native server.");
                npc.Initialize(3.4f, 4f); npc.Warp(position);
                // An officer without an agent on the NavMesh could not chase, so it is rejected at
                // once.
                if (npc.Agent == null || !npc.Agent.enabled || !npc.Agent.isOnNavMesh) throw new InvalidOperationException("Police has no usable floor navigation.");
                PoliceAppearance.Attach(npc);
                PoliceWeaponVisual.Attach(npc);
            } catch { guards.Remove(id); guardMotion.Remove(id); if (instance != null) { NPC remove = instance.GetComponent<NPC>(); PoliceDeadEyes.Remove(remove); PoliceWeaponVisual.Remove(remove); PoliceAppearance.Remove(remove); NetworkIdentity identity = instance.GetComponent<NetworkIdentity>(); if (identity != null && identity.netId != 0) NetworkServer.Destroy(instance); else UnityEngine.Object.Destroy(instance); } throw; }
        }

        /// <summary>
        /// Moves one officer toward its target, then fires only when it has sight and both organ
        /// tables agree.
        /// </summary>
        void MoveAndShoot(OfficerSnapshot officer)
        {
            // Officers of an ATM incident stay idle unless the ATM robbery reports a fight.
            if (director.IsExternalIncident(officer.Player)) { if (Atm == null || !Atm.Fighting) return; }
            NPC npc; NetworkConnectionToClient connection = bridge.Connection(officer.Player);
            if (!guards.TryGetValue(officer.Id, out npc) || npc == null || connection == null) return;
            PlayerController player = connection.identity.GetComponent<PlayerController>(); PlayerOrgans organs = connection.identity.GetComponent<PlayerOrgans>(); OrganManager manager = ChaosBridge.Organs;
            if (player == null || organs == null || manager == null || !organs.isServer) return;
            // Movement needs a live NavMesh agent; the shooting below does not.
            if (npc.Agent != null && npc.Agent.enabled && npc.Agent.isOnNavMesh) {
                Motion motion = guardMotion[officer.Id];
                // Beyond 5 m the officer chases, repathing at most every 0.5 s.
                if (Vector3.Distance(npc.transform.position, player.transform.position) > 5f) {
                    if (Time.time >= motion.NextMove) {
                        // The destination is the player's position snapped to the NavMesh within
                        // 1.5 m, kept only if it is under 2 m off vertically and a complete path
                        // exists; a failed attempt still waits 0.5 s.
                        NavMeshPath path = new NavMeshPath(); NavMeshHit hit;
                        // Do not pull them onto a different floor.
                        if (NavMesh.SamplePosition(player.transform.position, out hit, 1.5f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - player.transform.position.y) < 2f && NavMesh.CalculatePath(npc.transform.position, hit.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete) { npc.SetDestination(hit.position); motion.Stopped = false; }
                        motion.NextMove = Time.time + 0.5;
                    }
                } else {
                    // Within 5 m the stop is issued once and the officer turns on the horizontal
                    // plane only; the 0.01 check keeps LookRotation off a near-zero vector.
                    if (!motion.Stopped) { npc.SetDestination(npc.transform.position); motion.Stopped = true; }
                    Vector3 toward = player.transform.position - npc.transform.position; toward.y = 0;
                    if (toward.sqrMagnitude > 0.01f) npc.transform.rotation = Quaternion.LookRotation(toward);
                }
            }
            bool sighted = HasSight(npc, player); if (!sighted) return;
            PlayerOrganData host, remote; Dictionary<ulong, PlayerOrganData> all = manager.GetAllOrganDataBySteamId();
            // One table is keyed by connection id and the other by player id. Both must point at
            // the same PlayerOrgans and agree on parts, or the officer holds fire this tick.
            if (manager.OrganData == null || !manager.OrganData.TryGetValue(connection.connectionId, out host) || all == null || !all.TryGetValue(officer.Player, out remote) || host == null || remote == null || host.organsReference != organs || remote.organsReference != organs || Parts(host) != Parts(remote)) return;
            BodyParts before = Parts(host);
            // A player with no parts left is arrested without another shot.
            if (before == BodyParts.None) { Arrest(officer.Player); return; }
            OfficerShotResult result = director.TryOfficerFire(officer.Id, Time.time, true, before); if (!result.Fired) return;
            Vector3 from = npc.transform.position + Vector3.up * 1.35f, to = player.head != null ? player.head.transform.position : player.transform.position + Vector3.up; Vector3 impact = to;
            // A miss is shown only when a miss endpoint can be found; otherwise nothing is sent.
            if (!result.Hit && !PoliceShotPolicy.TryMissEndpoint(player, from, to, officer.Id, out impact)) return;
            network.Shot(npc.netId, from, impact);
            // Misses and hits without a zone stop after network.Shot.
            if (!result.Hit || result.Zone == DamageZone.None) return;
            // Any zone other than LeftEye, Mouth and Body removes the right eye.
            OrganType organ = result.Zone == DamageZone.LeftEye ? OrganType.LeftEye : result.Zone == DamageZone.Mouth ? OrganType.Mouth : result.Zone == DamageZone.Body ? OrganType.Chest : OrganType.RightEye;
            manager.ServerToggleOrgan(organs, organ, false);
            // Authoritative readback of the native body-part change.
            PlayerOrganData after, afterRemote;
            // Both tables are read again after the toggle. If they disagree, or the hit part is
            // still present, the integration holds instead of continuing on uncertain state.
            if (!manager.OrganData.TryGetValue(connection.connectionId, out after) || !all.TryGetValue(officer.Player, out afterRemote) || after == null || afterRemote == null || after.organsReference != organs || afterRemote.organsReference != organs || Parts(after) != Parts(afterRemote) || Present(after, result.Zone)) { Hold("A police hit could not confirm its native body-part change."); return; }
            if (Parts(after) == BodyParts.None) Arrest(officer.Player);
        }

        /// <summary>
        /// Bail is tied to the suspect's incident; a player with no incident above zero is left
        /// alone.
        /// </summary>
        void Arrest(ulong player)
        {
            int incident = 0;
            foreach (var suspect in director.GetSuspects()) if (suspect.Player == player) { incident = suspect.Incident; break; }
            if (incident <= 0) return;
            if (!bridge.QueueBail(player, incident, "Arrest")) {
                if (arrestHolds.Add(incident) && log != null) log("Arrest bail waiting for player " + player + ": the original starting-cash restart is unavailable. No extra fee charged.");
                Status = "Arrest bail is waiting for the host's original day snapshot."; return;
            }
            // The director records the arrest only after bail is queued, and then the whole day is
            // suspended.
            director.OnArrested(player, Time.time); ProcessEvents(); SuspendForBail();
        }

        /// <summary>
        /// Ends the ATM and director day and removes every officer, corpses included, unlike the
        /// day-change resets that may keep them.
        /// </summary>
        void SuspendForBail()
        {
            if (Atm != null) Atm.EndDay();
            if (director.Active) director.EndDay(Time.time);
            CleanupGuards(false); panic.Set(false); ProcessEvents();
            Status = "Bail accepted. The crew returns to bed with 90% of original starting cash.";
        }

        /// <summary>
        /// Example: leftEye and mouth true, body and rightEye false gives LeftEye | Mouth.
        /// </summary>
        static BodyParts Parts(PlayerOrganData data) { return (data.leftEye ? BodyParts.LeftEye : BodyParts.None) | (data.mouth ? BodyParts.Mouth : BodyParts.None) | (data.body ? BodyParts.Body : BodyParts.None) | (data.rightEye ? BodyParts.RightEye : BodyParts.None); }
        /// <summary>
        /// Any unlisted zone, None included, is checked against the right eye, which matches the
        /// organ mapping in MoveAndShoot.
        /// </summary>
        static bool Present(PlayerOrganData data, DamageZone zone) { switch (zone) { case DamageZone.Body: return data.body; case DamageZone.Mouth: return data.mouth; case DamageZone.LeftEye: return data.leftEye; default: return data.rightEye; } }
        /// <summary>
        /// Sight runs from 1.35 m above the officer's feet to the player's head, or to 1 m above
        /// the player's feet without a head, and counts only between 0.1 and 30 m.
        /// </summary>
        static bool HasSight(NPC npc, PlayerController player)
        {
            if (npc == null || player == null || !player.gameObject.activeInHierarchy || npc.State == NPC.NPCState.EntityDead) return false;
            Vector3 from = npc.transform.position + Vector3.up * 1.35f, to = player.head != null ? player.head.transform.position : player.transform.position + Vector3.up;
            float d = Vector3.Distance(from, to); if (d < 0.1f || d > 30f) return false;
            // Casts on all layers and ignores triggers; the extra 0.3 m lets the ray reach the
            // player's own collider past the target point.
            RaycastHit[] hits = Physics.RaycastAll(from, (to - from).normalized, d + 0.3f, ~0, QueryTriggerInteraction.Ignore);
            // More than 64 hits counts as blocked.
            if (hits.Length > 64) return false;
            // RaycastAll returns hits in no set order, so they are sorted to find the nearest.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // The officer's own colliders are skipped. The first other hit decides, and anything
            // that is not part of that player, such as a wall or another NPC, blocks sight.
            foreach (RaycastHit hit in hits) { if (hit.collider.GetComponentInParent<NPC>() == npc) continue; PlayerController track = hit.collider.GetComponentInParent<PlayerController>(); return track == player; }
            return false;
        }

        /// <summary>
        /// Builds the snapshot sent to guests. Timers go out as remaining seconds clamped at zero:
        /// corpses in unscaled time, pursuit timers in scaled time.
        /// </summary>
        internal PoliceView View()
        {
            PoliceView view = new PoliceView { Ready = network.Ready, Enabled = !held, Panic = director.PanicActive, Status = PoliceNetwork.CleanUiText(Status, 240) };
            view.CorpseScope = corpseScope; view.Corpses = civilianCorpses.View(Time.unscaledTime);
            view.RecentClearPlayer = recentClearPlayer; view.RecentClearReason = recentClearReason; view.RecentClearSeconds = (float)Math.Max(0.0, recentClearExpires - Time.time); view.RecentClears = clearNotices.View(Time.time);
            List<WantedView> wanted = new List<WantedView>();
            foreach (var suspect in director.GetSuspects()) {
                NetworkConnectionToClient connection = bridge.Connection(suspect.Player); PlayerProfile profile = connection == null || connection.identity == null ? null : connection.identity.GetComponent<PlayerProfile>();
                // Falls back to "Player" when the profile is missing, the name is empty, or
                // cleaning leaves nothing.
                string name = profile == null ? "Player" : profile.playerName; if (string.IsNullOrEmpty(name)) name = "Player"; name = PoliceNetwork.CleanUiText(name, 64); if (string.IsNullOrEmpty(name)) name = "Player";
                WantedView item = new WantedView { Player = suspect.Player, Name = name, Warning = suspect.Warning, Wave = suspect.Wave, SpawnWaiting = pendingWaves.ContainsKey(suspect.Player), Arrival = (float)Math.Max(0.0, suspect.WarningEndsAt - Time.time), ArrivalGrace = (float)Math.Max(0.0, suspect.ArrivalGraceEndsAt - Time.time), Evasion = (float)Math.Max(0.0, suspect.EvasionEndsAt - Time.time) };
                finance.Quote(suspect.Player, item);
                ActionNotice notice;
                // Feedback is included only until it expires, even if Tick has not yet pruned it.
                if (actionNotices.TryGetValue(suspect.Player, out notice) && Time.unscaledTime < notice.Until) { item.ActionFeedback = notice.Text; item.ActionFeedbackSequence = notice.Sequence; }
                wanted.Add(item);
            }
            view.Wanted = wanted.ToArray();
            List<GuardView> views = new List<GuardView>();
            // Guards without a netId are left out, since guests look them up by netId.
            foreach (var pair in guards) if (pair.Value != null && pair.Value.netId != 0) { PoliceMarker marker = pair.Value.GetComponent<PoliceMarker>(); views.Add(new GuardView { Id = pair.Key, NetId = pair.Value.netId, Target = marker.Target, Dead = marker.Dead, Yaw = pair.Value.transform.eulerAngles.y }); }
            view.Guards = views.ToArray(); return view;
        }

        /// <summary>
        /// Starts an ATM-driven incident only while running, then drains events so any queued wave
        /// becomes pending.
        /// </summary>
        internal bool BeginAtmIncident(ulong player)
        {
            if (!Running || !director.BeginExternalIncident(player, Time.time)) return false;
            ProcessEvents();
            return true;
        }

        /// <summary>
        /// Returns an empty array when not running. Otherwise it returns the director's officer
        /// ids, whose SpawnWave ProcessEvents turns into a pending wave and tries at once.
        /// </summary>
        internal int[] RequestAtmWave(ulong player, int count)
        {
            if (!Running) return new int[0];
            int[] ids = director.QueueExternalWave(player, count, Time.time);
            ProcessEvents();
            return ids;
        }

        /// <summary>
        /// Unlike the other ATM calls, this skips the Running check, so an incident can be cleared
        /// after the day stops.
        /// </summary>
        internal void ClearAtmIncident(ulong player)
        {
            director.ClearExternalIncident(player, Time.time);
            ProcessEvents();
            network.Broadcast();
        }

        /// <summary>
        /// Applies the last received view to NPCs this client has spawned; a netId not present yet
        /// is skipped until a later tick.
        /// </summary>
        void PresentGuest()
        {
            if (GuestView == null) { panic.SetGuest(false); return; }
            civilianCorpses.PresentGuest(GuestView.Corpses, Time.unscaledTime);
            foreach (var item in GuestView.Guards)
            {
                NetworkIdentity spawned; NPC npc;
                if (!NetworkClient.spawned.TryGetValue(item.NetId, out spawned) || spawned == null) continue;
                npc = spawned.GetComponent<NPC>(); if (npc == null) continue;
                PoliceMarker marker = npc.GetComponent<PoliceMarker>();
                // The first time a police NPC is seen on this client, a marker is added and the
                // NPC is initialized with the host's arguments.
                if (marker == null) { marker = npc.gameObject.AddComponent<PoliceMarker>(); npc.Initialize(3.4f, 4f); }
                marker.Id = item.Id; marker.Target = item.Target; marker.Dead = item.Dead;
                // The host's yaw is applied only to a living officer whose agent is idle or within
                // 0.25 m past its stopping distance, so it does not fight steering.
                if (!item.Dead && npc.Agent != null && npc.Agent.enabled && npc.Agent.isOnNavMesh && !npc.Agent.pathPending && (!npc.Agent.hasPath || npc.Agent.remainingDistance <= npc.Agent.stoppingDistance + 0.25f)) npc.transform.rotation = Quaternion.Euler(0f, item.Yaw, 0f);
                if (item.Dead) ChaosBridge.StopRecovery(npc);
                PoliceAppearance.Attach(npc);
                PoliceWeaponVisual.Attach(npc);
                PoliceDeadEyes.Observe(npc, item.Dead);
            }
            // Panic shows only when the local network is ready and the host's view reports ready,
            // enabled and panic.
            panic.SetGuest(network.Ready && GuestView.Ready && GuestView.Enabled && GuestView.Panic);
        }
        /// <summary>
        /// Guest only; a state without a corpse scope is ignored, so the current corpses are kept.
        /// </summary>
        internal void ReceiveCorpseState(PoliceView state) { if (disposed || NetworkServer.active || state == null || string.IsNullOrEmpty(state.CorpseScope)) return; civilianCorpses.Receive(state.CorpseScope, state.Corpses, Time.unscaledTime); corpseScope = state.CorpseScope; }
        /// <summary>
        /// Keys are copied because RemoveGuard removes entries from the deadline dictionary during
        /// the loop.
        /// </summary>
        void SweepGuardCorpses() { if (!NetworkServer.active || guardCorpseDeadlines.Count == 0) return; foreach (int id in new List<int>(guardCorpseDeadlines.Keys)) if (Time.unscaledTime >= guardCorpseDeadlines[id]) RemoveGuard(id); }
        /// <summary>
        /// The dictionary entries go even when the Unity object is already destroyed; a networked
        /// object is destroyed only on the server.
        /// </summary>
        void RemoveGuard(int id)
        {
            guardCorpseDeadlines.Remove(id); NPC npc;
            if (!guards.TryGetValue(id, out npc)) return;
            guards.Remove(id); guardMotion.Remove(id); PoliceDeadEyes.Remove(npc);
            if (npc == null) return;
            PoliceWeaponVisual.Remove(npc);
            PoliceAppearance.Remove(npc);
            if (NetworkServer.active && npc.netId != 0) NetworkServer.Destroy(npc.gameObject);
        }
        /// <summary>
        /// With preserveCorpses, officers that have a corpse deadline survive to be swept later;
        /// pending waves and motion state are cleared either way.
        /// </summary>
        void CleanupGuards(bool preserveCorpses = false)
        {
            foreach (int id in new List<int>(guards.Keys)) if (!preserveCorpses || !guardCorpseDeadlines.ContainsKey(id)) RemoveGuard(id);
            guardMotion.Clear(); pendingWaves.Clear(); if (!preserveCorpses) guardCorpseDeadlines.Clear();
        }

        /// <summary>
        /// Handles a client's payment or surrender request. When finance.Resolve returns false, its
        /// failure hint is kept for 6 s, capped at 64 players unless that player already has a
        /// notice; a request number of 0 or less gets no notice.
        /// </summary>
        internal void Resolve(NetworkConnectionToClient sender, PoliceActionKind kind, long request, string quote)
        {
            ulong player;
            if (!Running || !bridge.Player(sender, out player)) return;
            bool success; string paid;
            if (!finance.Resolve(sender, kind, request, quote, out success, out paid)) { if (request > 0 && (actionNotices.Count < 64 || actionNotices.ContainsKey(player))) actionNotices[player] = new ActionNotice { Sequence = request, Text = finance.FailureHint, Until = Time.unscaledTime + 6.0 }; network.Broadcast(); return; }
            actionNotices.Remove(player);
            // A surrender suspends the day for bail, just as an arrest does.
            if (kind == PoliceActionKind.Surrender) SuspendForBail();
            ProcessEvents();
            // The receipt carries finance's success flag and paid amount back to the player.
            network.Receipt(player, kind, request, success, paid); network.Broadcast();
        }

        /// <summary>
        /// A full reset: besides ending the day and removing every officer, it forgets both scopes,
        /// the civilian corpses and both shot gates.
        /// </summary>
        internal void NativeNpcsClearing()
        {
            if (disposed || !NetworkServer.active) return;
            if (Atm != null) Atm.EndDay();
            actionNotices.Clear(); clearNotices.Reset();
            if (director.Active) director.EndDay(Time.time);
            CleanupGuards(false); panic.Set(false); ProcessEvents();
            civilianCorpses.SetScope(""); corpseScope = ""; guardScope = "";
            guardShots.Clear(); allShots.Clear();
            network.Broadcast();
        }

        internal void Hold(string reason)
        {
            if (Atm != null) Atm.EndDay();
            // The stored status is cut to 240 characters, while the log receives the full reason.
            held = true; Status = string.IsNullOrEmpty(reason) ? "Police integration held." : (reason.Length <= 240 ? reason : reason.Substring(0, 240));
            clearNotices.Reset();
            // Dead officers are kept for their sweep, and the director's remaining events are
            // drained and discarded so none of them is acted on.
            CleanupGuards(true); panic.Set(false); director.EndDay(Time.time); director.DrainEvents();
            if (log != null) log(reason);
        }
        /// <summary>
        /// A second call returns at once; the first removes every officer, corpses included.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; clearNotices.Reset(); CleanupGuards(); civilianCorpses.Dispose(); PoliceDeadEyes.Dispose(); panic.Dispose(); }
    }
}
