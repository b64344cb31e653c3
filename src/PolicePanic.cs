/*
 * Runs bystander panic: on the host, Tick paces itself to every 0.6 seconds, takes each eligible
 * civilian off the controller, records its original agent values and sends it faster to random
 * reachable spots on its own floor. Guests only mirror the look and speed through SetGuest.
 * Set(false), Dispose and the handoff event all hand civilians back through RestoreOne. The
 * tracked dictionary is the shared state: an entry means this instance has taken that civilian.
 * Constructing claims the static Active slot and subscribes to the handoff event, and Dispose
 * undoes both.
 */
using System;
using System.Collections.Generic;
using ChaosNight;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

// Panic takes civilians off the controller and makes them wander their own NavMesh at speed. Restore gives
// them back their original speed, stopping distance and place in the controller.
namespace ItsThePolice {
    internal sealed class PolicePanic : IDisposable {
        /// <summary>
        /// The most recently constructed instance; Controlled reads through it, and Dispose clears
        /// it only while it still points to the disposing instance.
        /// </summary>
        internal static PolicePanic Active;

        bool panic;
        /// <summary>
        /// Time.time in seconds before which Tick returns at once.
        /// </summary>
        double nextMove;
        /// <summary>
        /// Pre-panic agent values per civilian taken; Restore hands back exactly these entries, and
        /// Controlled reports a civilian as owned only when it has one.
        /// </summary>
        readonly Dictionary<NPC, Motion> tracked = new Dictionary<NPC, Motion>();

        internal PolicePanic() {
            Active = this;
            ChaosGunTargeting.NpcPanicTakingControl += Handoff;
        }

        // Motion belongs to one controller at a time. If Cops & Robbers takes the wheel, its panic owns it:
        // the restore can no more push the agent afterwards than this loop may have before the handoff.
        internal static bool Controlled(NPC npc) {
            // Because a tracked entry is required, a civilian that Tick skipped (off the NavMesh,
            // agent disabled) reports false even while panic is on.
            return Active != null && Active.panic && npc != null && !PoliceRuntime.IsGuard(npc)
                   && !ChaosGunTargeting.NpcPanicControls(npc) && Active.tracked.ContainsKey(npc);
        }

        internal void Set(bool enabled) {
            // Enabling again without disabling keeps tracked, so civilians already taken keep
            // their first recorded values.
            if (!enabled) Restore();
            panic = enabled;
        }

        // GUEST SIDE: there is no NetworkServer here and nothing to move. Civilians are networked and the
        // host carries them, so only the panic look and the agent's speed are mirrored locally.
        internal void SetGuest(bool enabled) {
            // Restore runs only on an on-to-off change; a repeated false call skips it.
            if (panic != enabled && !enabled) Restore();
            panic = enabled;
            var civilians = ChaosBridge.Civilians;
            // With more than 512 civilians every call returns here, so the panic look is shown on
            // no one.
            if (civilians == null || civilians.Count > Core.CorpseClock.MaximumCivilians) return;
            foreach (var npc in civilians) {
                if (npc == null || PoliceRuntime.IsGuard(npc) || !npc.gameObject.activeInHierarchy) continue;
                if (ChaosGunTargeting.NpcPanicControls(npc) || ChaosGunTargeting.NpcConfirmedDead(npc)) continue;
                bool shown = enabled && npc.State != NPC.NPCState.Ragdoll;
                PoliceAppearance.SetPanic(npc, shown);
                var agent = npc.Agent;
                if (shown && agent != null && agent.enabled && agent.isOnNavMesh) {
                    // Values are recorded once, so a later call never mistakes the raised speed
                    // for the original.
                    if (!tracked.ContainsKey(npc)) {
                        tracked[npc] = new Motion { Speed = agent.speed, Stop = agent.stoppingDistance,
                            FloorY = npc.transform.position.y };
                    }
                    // A faster civilian keeps its own speed: a recorded 5.0 stays 5.0, while 2.0
                    // becomes 4.4 and Restore later gives back 2.0.
                    agent.speed = Math.Max(tracked[npc].Speed, 4.4f);
                    agent.stoppingDistance = 0.1f;
                }
            }
        }

        internal void Tick(System.Random random) {
            if (!panic || !NetworkServer.active || Time.time < nextMove) return;
            // Set before the null and size checks, so even a failed pass waits 0.6 seconds before
            // retrying.
            nextMove = Time.time + 0.6;
            var controller = ChaosBridge.Controller;
            var civilians = ChaosBridge.Civilians;
            if (controller == null || civilians == null || civilians.Count > Core.CorpseClock.MaximumCivilians) return;
            foreach (var npc in civilians) {
                if (npc == null || PoliceRuntime.IsGuard(npc) || !npc.gameObject.activeInHierarchy) continue;
                if (ChaosGunTargeting.NpcPanicControls(npc) || ChaosGunTargeting.NpcConfirmedDead(npc)) continue;
                // A ragdolled civilian keeps its tracked entry and raised speed and resumes on a
                // later tick once it is up.
                if (npc.State == NPC.NPCState.Ragdoll) { PoliceAppearance.SetPanic(npc, false); continue; }
                var agent = npc.Agent;
                if (agent == null || !agent.enabled || !agent.isOnNavMesh) continue;
                Motion original;
                if (!tracked.TryGetValue(npc, out original)) {
                    original = new Motion { Speed = agent.speed, Stop = agent.stoppingDistance,
                        FloorY = npc.transform.position.y };
                    // The civilian is removed from the controller's eligible set (taking the seat with it),
                    // so its tick will stop overwriting this agent while it panics; Restore puts it back.
                    var state = controller.GetNPCState(npc);
                    if (state != null && state.currentSocket != null) {
                        // OnExit runs only if the seat was actually entered; a seat that was only
                        // reserved is just released.
                        if (state.hasEnteredSocket && state.currentSocket.Action != null)
                            state.currentSocket.Action.OnExit(npc, state.currentSocket);
                        state.currentSocket.Release();
                        state.currentSocket = null;
                        state.hasEnteredSocket = false;
                    }
                    controller.UnregisterNPC(npc);
                    tracked[npc] = original;
                    agent.speed = Math.Max(original.Speed, 4.4f);
                    agent.stoppingDistance = 0.1f;
                }
                PoliceAppearance.SetPanic(npc, true);
                // A new destination is picked only when no path is pending and the current one is
                // within 1.5 units of done, so running civilians keep their target across ticks.
                if (agent.pathPending || (agent.hasPath && agent.remainingDistance > 1.5f)) continue;
                // If all 8 tries fail, the civilian keeps its current path and is tried again on
                // the next pass.
                for (int attempt = 0; attempt < 8; attempt++) {
                    double heading = random.NextDouble() * Math.PI * 2;
                    // Distance ranges from 3 to 15 units; NextDouble 0.5 gives 9.
                    float distance = 3f + (float)random.NextDouble() * 12f;
                    var target = npc.transform.position + new Vector3((float)Math.Cos(heading), 0f,
                        (float)Math.Sin(heading)) * distance;
                    // The sampled point must lie within 2 units of the target and within 2 units
                    // in height of the recorded floor: floor 0 with a hit at 2.5 is rejected.
                    if (!NavMesh.SamplePosition(target, out var hit, 2f, NavMesh.AllAreas)
                        || Mathf.Abs(hit.position.y - original.FloorY) >= 2f) continue;
                    var path = new NavMeshPath();
                    if (NavMesh.CalculatePath(npc.transform.position, hit.position, NavMesh.AllAreas, path)
                        && path.status == NavMeshPathStatus.PathComplete) {
                        npc.SetDestination(hit.position);
                        break;
                    }
                }
            }
        }

        void Restore() {
            panic = false;
            var controller = ChaosBridge.Controller;
            foreach (var pair in tracked) {
                var npc = pair.Key;
                // Civilians now driven by Cops & Robbers panic are skipped here, and Clear then
                // forgets them.
                if (npc == null || ChaosGunTargeting.NpcPanicControls(npc)) continue;
                RestoreOne(npc, pair.Value, controller);
            }
            tracked.Clear();
        }

        // A survivor was taken: it is letting Cops & Robbers' cop drive it now, and that loop owns its agent.
        void Handoff(NPC npc) {
            Motion original;
            if (npc == null || !tracked.TryGetValue(npc, out original)) return;
            // Removed first, so Restore and Controlled no longer treat it as owned.
            tracked.Remove(npc);
            RestoreOne(npc, original, ChaosBridge.Controller);
        }

        // Used both when we stop owning a survivor and when it stops owning itself: return the agent and put
        // the controller's book straight, rather than waiting a tick for it to notice the seat is empty.
        static void RestoreOne(NPC npc, Motion original, NPCController controller) {
            // Guards and confirmed-dead civilians are left as they are, with their recorded values
            // not reapplied.
            if (npc == null || PoliceRuntime.IsGuard(npc) || ChaosGunTargeting.NpcConfirmedDead(npc)) return;
            PoliceAppearance.SetPanic(npc, false);
            // Only the server re-registers; guests never unregistered anyone.
            if (NetworkServer.active && controller != null) controller.RegisterNPC(npc);
            var agent = npc.Agent;
            if (agent != null) {
                // Speed and stopping distance are restored even when the agent is disabled or off
                // the NavMesh.
                agent.speed = original.Speed;
                agent.stoppingDistance = original.Stop;
            }
            if (agent != null && agent.enabled && agent.isOnNavMesh) {
                // On the host a standing civilian is stopped by routing it to its own position;
                // otherwise the path is only cleared.
                if (NetworkServer.active && npc.State != NPC.NPCState.Ragdoll)
                    npc.SetDestination(npc.transform.position);
                else agent.ResetPath();
            }
        }

        public void Dispose() {
            ChaosGunTargeting.NpcPanicTakingControl -= Handoff;
            Restore();
            if (ReferenceEquals(Active, this)) Active = null;
        }

        /// <summary>
        /// Agent values captured before panic; FloorY is the height that Tick checks destinations
        /// against.
        /// </summary>
        sealed class Motion {
            public float Speed;
            public float Stop;
            public float FloorY;
        }
    }
}
