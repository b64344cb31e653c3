/*
 * Hides dead civilians after a timed display and puts them back when they stop being dead. On the
 * server, ObserveHost scans the civilian pool, feeds each dead body's id to the shared clock and
 * hides the body once the clock reports it due. View then packs the tracked bodies into a snapshot
 * sorted by id for clients. A client passes that snapshot to Receive, which rebuilds its clock for
 * the scope, and then calls PresentGuest to apply it to its locally spawned copies. Bind,
 * Reconcile and Prune keep the body map, the hidden-state snapshots and the clock entries in step,
 * and a scope change restores every hidden body and clears them all.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace ItsThePolice
{
    /// <summary>
    /// Shows a dead civilian as fallen for a limited time, then hides the body. The server
    /// tracks bodies per world scope, while every client resolves the replicated civilian
    /// identities locally and restores hidden bodies that are no longer dead.
    /// </summary>
    internal sealed class PoliceCorpses : IDisposable
    {
        /// <summary>
        /// Holds per-id timing for every tracked body; its capacity matches the 512-entry limit
        /// that every public entry point checks before doing any work.
        /// </summary>
        private readonly Core.CorpseClock clock =
            new Core.CorpseClock(Core.CorpseClock.MaximumCivilians);
        /// <summary>
        /// Maps a network id to the NPC instance last seen under it, so a reused id or a respawned
        /// object can be told apart by reference.
        /// </summary>
        private readonly Dictionary<uint, NPC> bodies = new Dictionary<uint, NPC>();
        /// <summary>
        /// Component states captured when a body is first hidden, keyed by the NPC object, so
        /// Restore can put back exactly what was switched off.
        /// </summary>
        private readonly Dictionary<NPC, HiddenBody> hidden = new Dictionary<NPC, HiddenBody>();
        /// <summary>
        /// Scratch list reused by Reconcile and Prune, so ids can be removed from bodies after the
        /// dictionary has been enumerated rather than during it.
        /// </summary>
        private readonly List<uint> stale = new List<uint>();
        /// <summary>
        /// Client-side ids of bodies that appeared during the current world and have not yet shown
        /// their death effect; each id is consumed once in PresentGuest.
        /// </summary>
        private readonly HashSet<uint> fresh = new HashSet<uint>();
        private string scope;
        private bool disposed;
        /// <summary>
        /// Stays false until the first full pass after a clear, so bodies already dead when
        /// tracking starts do not replay the death effect.
        /// </summary>
        private bool primed;

        internal void SetScope(string value)
        {
            // Re-sending the same scope is a no-op; any other value, including null, restores all
            // hidden bodies and drops all timing before the new scope is stored.
            if (value == scope)
                return;
            Clear();
            scope = value;
        }

        internal void ObserveHost(SyncList<NPC> pool, double now)
        {
            // A malformed call does nothing: an inactive server, a missing or oversized pool, or a
            // time that is NaN, infinite or negative all return early.
            if (disposed || !NetworkServer.active || pool == null || pool.Count > Core.CorpseClock.MaximumCivilians ||
                double.IsNaN(now) || double.IsInfinity(now) || now < 0)
                return;
            // Prunes first so stale entries from destroyed or re-identified NPCs are restored
            // before this pass binds new ones under the same ids.
            Prune();
            HashSet<uint> current = new HashSet<uint>();
            foreach (NPC npc in pool)
            {
                // Guards and unspawned NPCs (netId 0) are left out of current, so Reconcile below
                // drops any tracking they had.
                if (npc == null || npc.netId == 0 || PoliceRuntime.IsGuard(npc))
                    continue;
                current.Add(npc.netId);
                if (ChaosBridge.IsCivilianDead(npc))
                {
                    Bind(npc.netId, npc, true);
                    // Read before Observe, because Observe may add the id, and the death effect
                    // should fire only for a body the clock had not seen.
                    bool isNew = !clock.Contains(npc.netId);
                    if (clock.Observe(npc.netId, now))
                    {
                        // For example, on the first pass after a world change primed is false, so
                        // a civilian already dead is tracked and timed but shows no death effect.
                        if (primed && isNew)
                            PoliceBlood.ShowCivilianDeath(npc);
                        Present(npc, clock.Due(npc.netId, now));
                    }
                }
                else
                {
                    // A civilian that is alive again loses its timer and its map entry, and its
                    // body is shown again if it had been hidden.
                    clock.Remove(npc.netId);
                    bodies.Remove(npc.netId);
                    Restore(npc);
                    PoliceDeadEyes.Observe(npc, false);
                }
            }
            // Anything tracked but missing from this pool is restored and forgotten, and the clock
            // keeps only ids still present.
            Reconcile(current);
            clock.Retain(current);
            primed = true;
            Prune();
        }

        /// <summary>
        /// Builds the replicated snapshot from bodies, skipping destroyed entries and entries whose
        /// NPC now carries a different id; the remaining time comes from the host clock at now.
        /// </summary>
        internal CorpseView[] View(double now)
        {
            List<CorpseView> views = new List<CorpseView>();
            foreach (KeyValuePair<uint, NPC> pair in bodies)
            {
                if (pair.Value != null && pair.Value.netId == pair.Key)
                    views.Add(new CorpseView
                    {
                        NetId = pair.Key,
                        SecondsRemaining = (float)clock.Remaining(pair.Key, now)
                    });
            }
            // Sorting by id gives the same order for the same set of bodies, whatever the
            // dictionary's enumeration order.
            views.Sort(delegate(CorpseView a, CorpseView b) { return a.NetId.CompareTo(b.NetId); });
            return views.ToArray();
        }

        internal void Receive(string value, CorpseView[] corpses, double now)
        {
            // The whole message is rejected, not trimmed: one null, zero, duplicate or
            // out-of-range entry, or any time outside 0 to 20 seconds, discards every entry.
            if (disposed || value == null || corpses == null || corpses.Length > Core.CorpseClock.MaximumCivilians)
                return;
            HashSet<uint> current = new HashSet<uint>();
            foreach (CorpseView corpse in corpses)
            {
                if (corpse == null || corpse.NetId == 0 || !current.Add(corpse.NetId) ||
                    float.IsNaN(corpse.SecondsRemaining) || float.IsInfinity(corpse.SecondsRemaining) ||
                    corpse.SecondsRemaining < 0 || corpse.SecondsRemaining > Core.CorpseClock.Lifetime)
                    return;
            }
            if (double.IsNaN(now) || double.IsInfinity(now) || now < 0)
                return;
            // Taken before SetScope, since a scope change resets primed; a new world therefore
            // marks no body as fresh and plays no effects for bodies that were already dead.
            bool sameWorld = value == scope && primed;
            SetScope(value);
            Prune();
            Reconcile(current);
            clock.Retain(current);
            // Drops fresh ids for bodies the host no longer reports, so a stale id cannot trigger
            // an effect later.
            fresh.IntersectWith(current);
            foreach (CorpseView corpse in corpses)
            {
                // Only an id the clock does not yet hold, arriving in an already primed world with
                // time left, counts as a new death worth an effect.
                if (sameWorld && !clock.Contains(corpse.NetId) &&
                    corpse.SecondsRemaining > 0)
                    fresh.Add(corpse.NetId);
                clock.Receive(corpse.NetId, corpse.SecondsRemaining, now);
            }
            primed = true;
        }

        /// <summary>
        /// Applies the received timing to the client's own spawned copies; ids with no clock entry,
        /// no local object, a guard, or a civilian not dead locally are skipped this frame.
        /// </summary>
        internal void PresentGuest(CorpseView[] corpses, double now)
        {
            if (disposed || corpses == null || corpses.Length > Core.CorpseClock.MaximumCivilians ||
                double.IsNaN(now) || double.IsInfinity(now) || now < 0)
                return;
            Prune();
            foreach (CorpseView view in corpses)
            {
                if (view == null || !clock.Contains(view.NetId))
                    continue;
                NetworkIdentity identity;
                if (!NetworkClient.spawned.TryGetValue(view.NetId, out identity) || identity == null)
                    continue;
                NPC npc = identity.GetComponent<NPC>();
                if (npc == null || PoliceRuntime.IsGuard(npc) || !ChaosBridge.IsCivilianDead(npc))
                    continue;
                // The client passes false so a changed object under the same id does not wipe
                // timing that came from the host.
                Bind(view.NetId, npc, false);
                bool gone = clock.Due(view.NetId, now);
                // Remove returns true only once per id, so the effect plays on the first frame a
                // fresh body is both resolvable and still visible; a body that is already due is
                // hidden without it.
                if (fresh.Remove(view.NetId) && !gone)
                    PoliceBlood.ShowCivilianDeath(npc);
                Present(npc, gone);
            }
            Prune();
        }

        private void Present(NPC npc, bool gone)
        {
            // A body still on show only keeps its dead-eye state; the rest of the method hides it.
            if (!gone)
            {
                PoliceDeadEyes.Observe(npc, true);
                return;
            }

            HiddenBody saved;
            // The snapshot is taken only on the first hide, so later calls, which find components
            // already off, do not overwrite the original states.
            if (!hidden.TryGetValue(npc, out saved))
            {
                PoliceAppearance.SetPanic(npc, false);
                PoliceDeadEyes.Remove(npc);
                PoliceBlood.RemoveOfficer(npc.netId);
                saved = new HiddenBody
                {
                    NetId = npc.netId,
                    Parent = npc.transform.parent,
                    Renderers = npc.GetComponentsInChildren<Renderer>(true),
                    Colliders = npc.GetComponentsInChildren<Collider>(true),
                    Physics = npc.GetComponentsInChildren<Rigidbody>(true),
                    Lights = npc.GetComponentsInChildren<Light>(true),
                    Animators = npc.GetComponentsInChildren<Animator>(true),
                    Particles = npc.GetComponentsInChildren<ParticleSystem>(true),
                    Agent = npc.Agent
                };
                // Each bool array has the same length as its component array, and index i records
                // the state of component i.
                saved.Visible = new bool[saved.Renderers.Length];
                saved.Solid = new bool[saved.Colliders.Length];
                saved.Kinematic = new bool[saved.Physics.Length];
                saved.Collisions = new bool[saved.Physics.Length];
                saved.Lit = new bool[saved.Lights.Length];
                saved.Animated = new bool[saved.Animators.Length];
                saved.Playing = new bool[saved.Particles.Length];
                saved.Paused = new bool[saved.Particles.Length];
                for (int i = 0; i < saved.Renderers.Length; i++)
                    saved.Visible[i] = saved.Renderers[i].enabled;
                for (int i = 0; i < saved.Colliders.Length; i++)
                    saved.Solid[i] = saved.Colliders[i].enabled;
                for (int i = 0; i < saved.Physics.Length; i++)
                {
                    saved.Kinematic[i] = saved.Physics[i].isKinematic;
                    saved.Collisions[i] = saved.Physics[i].detectCollisions;
                }
                for (int i = 0; i < saved.Lights.Length; i++)
                    saved.Lit[i] = saved.Lights[i].enabled;
                for (int i = 0; i < saved.Animators.Length; i++)
                    saved.Animated[i] = saved.Animators[i].enabled;
                for (int i = 0; i < saved.Particles.Length; i++)
                {
                    saved.Playing[i] = saved.Particles[i].isPlaying;
                    saved.Paused[i] = saved.Particles[i].isPaused;
                }
                saved.AgentEnabled = saved.Agent != null && saved.Agent.enabled;
                hidden.Add(npc, saved);
            }
            // Hiding is re-applied on every call, but each write is guarded by a check, so a body
            // already hidden sees no changes.
            ChaosBridge.StopRecovery(npc);
            if (saved.Agent != null && saved.Agent.enabled)
                saved.Agent.enabled = false;
            foreach (Renderer renderer in saved.Renderers)
            {
                if (renderer != null && renderer.enabled)
                    renderer.enabled = false;
            }
            foreach (Collider collider in saved.Colliders)
            {
                if (collider != null && collider.enabled)
                    collider.enabled = false;
            }
            foreach (Light light in saved.Lights)
            {
                if (light != null && light.enabled)
                    light.enabled = false;
            }
            foreach (Animator animator in saved.Animators)
            {
                if (animator != null && animator.enabled)
                    animator.enabled = false;
            }
            foreach (ParticleSystem particle in saved.Particles)
            {
                if (particle != null && !particle.isStopped)
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (Rigidbody body in saved.Physics)
            {
                if (body == null)
                    continue;
                // Velocities are cleared and the body is put to sleep while it is still
                // non-kinematic, and only then is it made kinematic, so it settles where it lies.
                if (!body.isKinematic)
                {
                    if (body.linearVelocity != Vector3.zero)
                        body.linearVelocity = Vector3.zero;
                    if (body.angularVelocity != Vector3.zero)
                        body.angularVelocity = Vector3.zero;
                    if (!body.IsSleeping())
                        body.Sleep();
                    body.isKinematic = true;
                }
                if (body.detectCollisions)
                    body.detectCollisions = false;
            }
        }

        private void Restore(NPC npc)
        {
            HiddenBody saved;
            if (!hidden.TryGetValue(npc, out saved))
                return;
            // The entry is dropped before the null check, so a destroyed NPC still leaves the map,
            // but only live ones get components back.
            hidden.Remove(npc);
            if (npc == null)
                return;
            // A component is re-enabled only if it was on at snapshot time and is off now;
            // anything that was already off stays off.
            for (int i = 0; i < saved.Renderers.Length; i++)
            {
                if (saved.Renderers[i] != null && !saved.Renderers[i].enabled && saved.Visible[i])
                    saved.Renderers[i].enabled = true;
            }
            for (int i = 0; i < saved.Colliders.Length; i++)
            {
                if (saved.Colliders[i] != null && !saved.Colliders[i].enabled && saved.Solid[i])
                    saved.Colliders[i].enabled = true;
            }
            for (int i = 0; i < saved.Lights.Length; i++)
            {
                if (saved.Lights[i] != null && !saved.Lights[i].enabled && saved.Lit[i])
                    saved.Lights[i].enabled = true;
            }
            for (int i = 0; i < saved.Animators.Length; i++)
            {
                if (saved.Animators[i] != null && !saved.Animators[i].enabled && saved.Animated[i])
                    saved.Animators[i].enabled = true;
            }
            for (int i = 0; i < saved.Physics.Length; i++)
            {
                if (saved.Physics[i] == null)
                    continue;
                if (saved.Physics[i].isKinematic && !saved.Kinematic[i])
                    saved.Physics[i].isKinematic = false;
                if (!saved.Physics[i].detectCollisions && saved.Collisions[i])
                    saved.Physics[i].detectCollisions = true;
            }
            for (int i = 0; i < saved.Particles.Length; i++)
            {
                if (saved.Particles[i] != null && saved.Particles[i].isStopped &&
                    (saved.Playing[i] || saved.Paused[i]))
                {
                    // Play restarts a stopped system, and Pause then returns one that had been
                    // paused to that state.
                    saved.Particles[i].Play(false);
                    if (saved.Paused[i])
                        saved.Particles[i].Pause(false);
                }
            }
            if (saved.Agent != null && !saved.Agent.enabled && saved.AgentEnabled)
                saved.Agent.enabled = true;
        }

        private void Bind(uint id, NPC npc, bool host)
        {
            NPC previous;
            // A different object under the same id means the id was reused, so the old object is
            // restored and, on the host only, its timing restarts for the new one.
            if (bodies.TryGetValue(id, out previous) && !object.ReferenceEquals(previous, npc))
            {
                Restore(previous);
                PoliceDeadEyes.Remove(previous);
                if (host)
                    clock.Remove(id);
            }
            bodies[id] = npc;
        }

        /// <summary>
        /// Forgets every tracked id absent from current, restoring its body and clearing its clock
        /// and fresh entries too.
        /// </summary>
        private void Reconcile(ISet<uint> current)
        {
            stale.Clear();
            foreach (uint id in bodies.Keys)
            {
                if (!current.Contains(id))
                    stale.Add(id);
            }
            foreach (uint id in stale)
            {
                NPC npc = bodies[id];
                Restore(npc);
                PoliceDeadEyes.Remove(npc);
                bodies.Remove(id);
                clock.Remove(id);
                fresh.Remove(id);
            }
        }

        private void Prune()
        {
            stale.Clear();
            foreach (KeyValuePair<uint, NPC> pair in bodies)
            {
                // Unity's overloaded null check also catches destroyed objects, and a changed
                // netId means the id no longer names this object.
                if (pair.Value == null || pair.Value.netId != pair.Key)
                    stale.Add(pair.Key);
            }
            foreach (uint id in stale)
            {
                NPC npc = bodies[id];
                Restore(npc);
                PoliceDeadEyes.Remove(npc);
                bodies.Remove(id);
                clock.Remove(id);
                fresh.Remove(id);
            }

            // Iterates a copy because Restore removes from hidden during the loop.
            foreach (NPC npc in new List<NPC>(hidden.Keys))
            {
                HiddenBody saved = hidden[npc];
                if (npc == null)
                    hidden.Remove(npc);
                else if (npc.netId != saved.NetId || npc.transform.parent != saved.Parent)
                {
                    Restore(npc);
                    PoliceDeadEyes.Remove(npc);
                    if (npc.netId != saved.NetId)
                    {
                        bodies.Remove(saved.NetId);
                        clock.Remove(saved.NetId);
                        fresh.Remove(saved.NetId);
                    }
                }
            }
        }

        /// <summary>
        /// Restores every hidden body before dropping state, and resets primed so the next pass
        /// treats all dead bodies as already present.
        /// </summary>
        private void Clear()
        {
            foreach (NPC npc in new List<NPC>(hidden.Keys))
                Restore(npc);
            foreach (NPC npc in bodies.Values)
                PoliceDeadEyes.Remove(npc);
            bodies.Clear();
            clock.Clear();
            fresh.Clear();
            primed = false;
        }

        public void Dispose()
        {
            // Repeated calls do nothing, and after the first one the observe, receive and present
            // methods all return early.
            if (disposed)
                return;
            disposed = true;
            Clear();
            scope = null;
        }

        /// <summary>
        /// Per-body snapshot of component arrays and their states at the first hide, along with the
        /// id and parent used to detect re-identification or reparenting.
        /// </summary>
        private sealed class HiddenBody
        {
            internal uint NetId;
            internal Transform Parent;
            internal Renderer[] Renderers;
            internal bool[] Visible;
            internal Collider[] Colliders;
            internal bool[] Solid;
            internal Rigidbody[] Physics;
            internal bool[] Kinematic;
            internal bool[] Collisions;
            internal Light[] Lights;
            internal bool[] Lit;
            internal Animator[] Animators;
            internal bool[] Animated;
            internal ParticleSystem[] Particles;
            internal bool[] Playing;
            internal bool[] Paused;
            internal NavMeshAgent Agent;
            internal bool AgentEnabled;
        }
    }
}
