/*
 * Shows short-lived blood when an NPC is hit. Show and ShowCivilianDeath check the hit first. Show
 * holds hits on officers not yet known in a pending queue, which Tick retries. Present then plays
 * a throttled hit sound, attaches a wound, lays floor and wall stains, and fires a particle spray.
 * Each kind of effect sits in its own capped list with an expiry time, and Prune removes expired
 * entries on every Present and Tick. Assets, the cloned blood material, the stain mesh and the
 * sound hook are resolved lazily once and kept in static fields until Dispose clears them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ItsThePolice
{
    /// <summary>
    /// Owns every piece of short-lived officer blood: a native-particle impact
    /// at the hit point, a pooled floor stain where there is usable floor, and
    /// an attached on-body wound. All three lifetimes are explicit and finite
    /// and are pruned on each tick, so nothing outlives its own burst.
    /// </summary>
    public static class PoliceBlood
    {
        /// <summary>
        /// At most 8 live sprays, 24 stains, 48 wounds overall and 3 wounds per NPC. Each spray
        /// emits 192 particles from at most 2 emitters, so a full set of sprays holds at most 8 × 2
        /// × 192 = 3072 particles.
        /// </summary>
        public const int MaximumBursts = 8, MaximumStains = 24, MaximumWounds = 48,
            MaximumOfficerWounds = 3, ParticlesPerEmitter = 192, MaximumEmitters = 2;
        /// <summary>
        /// Lifetimes are in unscaled seconds. The spray's 2 s outlasts its longest particle
        /// lifetime of 1.65 s, so particles finish before the root is destroyed.
        /// </summary>
        public const float BurstSeconds = 2.0f, StainSeconds = 28.0f, WoundSeconds = 45.0f;
        /// <summary>
        /// The loaded blood prefab, kept only when SafeParticles accepts it; null means Burst
        /// builds its own emitter.
        /// </summary>
        private static GameObject nativeBlood;
        private static Material bloodMaterial;
        private static Mesh stainMesh;
        /// <summary>
        /// Set before the first read is attempted, so a failed read is not retried until Dispose.
        /// </summary>
        private static bool assetsRead;
        /// <summary>
        /// Once true, PlayImpact stays silent until Dispose resets it.
        /// </summary>
        private static bool soundUnavailable;
        /// <summary>
        /// The event value read from the first gun found; it is passed to playSound unless
        /// nativeHurtVoice is set.
        /// </summary>
        private static object hitSound;
        /// <summary>
        /// A static one-shot player found by reflection, taking either a (string, Vector3) or an
        /// (event type, Vector3) argument pair.
        /// </summary>
        private static MethodInfo playSound;
        /// <summary>
        /// A reflected gun field; it is null when the field does not exist, which ReadAssets treats
        /// as no sound.
        /// </summary>
        private static readonly FieldInfo HitSound = AccessTools.Field(typeof(QuotaGun), "hitPlayerSfx");
        /// <summary>
        /// True when playSound takes a string event path rather than the gun's event value.
        /// </summary>
        private static bool nativeHurtVoice;
        /// <summary>
        /// Unscaled time before which further hit sounds are skipped.
        /// </summary>
        private static float nextSound;
        /// <summary>
        /// The reduced-motion choice used for civilian deaths, which arrive without their own flag.
        /// </summary>
        private static bool reducedMotionSetting;
        public static void SetReducedMotion(bool value) { reducedMotionSetting = value; }

        internal static void ShowCivilianDeath(NPC npc)
        {
            // Presentation only. Blood is shown only for a spawned, active NPC
            // that is not one of our officers and whose native life has reached zero.
            if (npc == null || npc.netId == 0 || !npc.gameObject.activeInHierarchy ||
                PoliceRuntime.IsGuard(npc) || !ChaosBridge.IsCivilianDead(npc)) return;
            // The hit point is 0.65 above the NPC's pivot, and the spray is aimed along the NPC's
            // facing.
            Vector3 point = npc.transform.position + Vector3.up * 0.65f;
            Vector3 direction = npc.transform.forward;
            // A squared length between 0.81 and 1.21 means a length between 0.9 and 1.1, so only a
            // near-unit direction is accepted before normalizing.
            if (!Finite(point) || !Finite(direction) || direction.sqrMagnitude < 0.81f ||
                direction.sqrMagnitude > 1.21f) return;
            Present(npc.netId, point, direction.normalized, reducedMotionSetting);
        }

        /// <summary>
        /// Entry point for an officer hit: it rejects id 0 and non-finite or non-unit directions,
        /// then either presents the hit now or queues it.
        /// </summary>
        public static void Show(uint officer, Vector3 point, Vector3 direction, bool reducedMotion)
        {
            if (officer == 0 || !Finite(point) || !Finite(direction) ||
                direction.sqrMagnitude < .81f || direction.sqrMagnitude > 1.21f) return;
            // Hit notices commonly arrive before the victim is known locally.
            // Keep a small queue of one-second entries; do not decorate an
            // unknown NetworkIdentity on speculation.
            if (!Known(officer))
            {
                // The queue is capped at 8 like the sprays; the oldest waiting hit is dropped to
                // make room.
                if (pending.Count >= MaximumBursts) pending.RemoveAt(0);
                // The scene handle is kept so Tick can discard the hit after a scene change, and
                // Until gives it one unscaled second to become known.
                pending.Add(new Pending {
                    Officer = officer, Point = point, Direction = direction.normalized,
                    ReducedMotion = reducedMotion, Until = Time.unscaledTime + 1.0f,
                    Scene = (int)SceneManager.GetActiveScene().handle });
                return;
            }
            Present(officer, point, direction.normalized, reducedMotion);
        }

        /// <summary>
        /// A hit can be presented only when its id is spawned on the active client or server and
        /// the speech module also knows it as an officer; the client table is tried first.
        /// </summary>
        private static bool Known(uint officer)
        {
            NetworkIdentity identity;
            bool known = NetworkClient.active && NetworkClient.spawned.TryGetValue(officer, out identity);
            if (!known && NetworkServer.active) known = NetworkServer.spawned.TryGetValue(officer, out identity);
            return known && PoliceSpeech.KnownOfficer(officer);
        }

        /// <summary>
        /// Assets load once, then expired effects are dropped so the caps count only live ones,
        /// then come the sound, wound and stain. Reduced motion suppresses only the spray; the
        /// wound and stains still appear. When eight sprays are live, the new spray is skipped
        /// rather than evicting one.
        /// </summary>
        private static void Present(uint officer, Vector3 point, Vector3 direction, bool reducedMotion)
        {
            ReadAssets();
            Prune(bursts); Prune(stains); Prune(wounds);
            PlayImpact(point);
            Wound(point, officer);
            Stain(point, officer, direction);
            if (reducedMotion || bursts.Count >= MaximumBursts) return;
            Burst(point, direction);
        }

        private static void ReadAssets()
        {
            if (assetsRead) return;
            assetsRead = true;
            // Read the native blood asset once, defensively. Refuse anything
            // networked, physical, script-driven beyond its own VFX trigger, or
            // unbounded rather than letting a changed build drag gameplay into the effect.
            GameObject effect = Resources.Load<GameObject>("blood");
            // A rejected prefab leaves nativeBlood null, so Burst falls back to its generated
            // spray.
            if (SafeParticles(effect)) nativeBlood = effect;
            try
            {
                // Refuses a missing spawnable list or one over 4096 entries, and gives up on sound
                // without the reflected field.
                SpawnableSettings settings = Resources.Load<SpawnableSettings>("SpawnableSettings");
                if (settings == null || settings.spawnables == null || settings.spawnables.Count > 4096 ||
                    HitSound == null) { soundUnavailable = true; return; }
                // Only the first spawnable carrying the gun component is examined, since every
                // path below ends with break.
                foreach (SpawnableSO candidate in settings.spawnables)
                {
                    QuotaGun gun = candidate == null || candidate.prefab == null ? null :
                        candidate.prefab.GetComponent<QuotaGun>();
                    if (gun == null) continue;
                    hitSound = HitSound.GetValue(gun);
                    Type eventType = HitSound.FieldType;
                    // Prefer the native NPC hit event, played as a one-shot at the hit point.
                    Type runtime = eventType.Assembly.GetType("FMODUnity.RuntimeManager", false);
                    // The FMOD runtime type is looked up in the assembly that defines the event
                    // field's type.
                    playSound = runtime == null ? null : runtime.GetMethod("PlayOneShot",
                        BindingFlags.Public | BindingFlags.Static,
                        null, new Type[] { typeof(string), typeof(Vector3) }, null);
                    // A (string, Vector3) overload means PlayImpact passes the event path string.
                    if (playSound != null) { nativeHurtVoice = true; break; }
                    // Otherwise the gun's own event reference is used, only when it is not null.
                    PropertyInfo isNull = eventType.GetProperty("IsNull", BindingFlags.Public | BindingFlags.Instance);
                    // Gives up when the reflected IsNull property is missing or reports an empty
                    // event.
                    if (hitSound == null || isNull == null || (bool)isNull.GetValue(hitSound, null)) break;
                    // The fallback player is looked up in the game's assembly and must take the
                    // gun's event type.
                    Type sfx = typeof(NPC).Assembly.GetType("SFXManager", false);
                    playSound = sfx == null ? null : sfx.GetMethod("SFXOneShot",
                        BindingFlags.Public | BindingFlags.Static,
                        null, new Type[] { eventType, typeof(Vector3) }, null);
                    break;
                }
                // Sound stays off unless both an event value and a player were found, and any
                // reflection exception turns it off the same way.
                if (hitSound == null || playSound == null) soundUnavailable = true;
            }
            catch { soundUnavailable = true; }
        }

        /// <summary>
        /// Accepts the prefab only if it has no network identity, rigidbody or collider anywhere in
        /// it, and no script other than the VFX trigger; a missing script also rejects it. It must
        /// also have one to four particle systems, though Burst emits from only the first two.
        /// </summary>
        private static bool SafeParticles(GameObject prefab)
        {
            if (prefab == null || prefab.GetComponentInChildren<NetworkIdentity>(true) != null ||
                prefab.GetComponentInChildren<Rigidbody>(true) != null || prefab.GetComponentInChildren<Collider>(true) != null)
                return false;
            foreach (MonoBehaviour behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour == null || behaviour.GetType() != typeof(PlayVfxOnEnable)) return false;
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            return systems.Length > 0 && systems.Length <= MaximumEmitters + 2;
        }

        private static void PlayImpact(Vector3 point)
        {
            // Skipped while sound is off or within 0.15 s of the last sound.
            if (soundUnavailable || playSound == null || hitSound == null ||
                Time.unscaledTime < nextSound) return;
            Camera camera = PoliceSpeech.LocalCamera();
            // Hits more than 30 units from the local camera, or with no camera, are silent and do
            // not start the throttle.
            if (camera == null || Vector3.Distance(camera.transform.position, point) > 30.0f) return;
            nextSound = Time.unscaledTime + .15f;
            // Any exception from the reflected call turns sound off until Dispose.
            try { playSound.Invoke(null, new object[] { nativeHurtVoice ? "event:/NPC/NPCHIT" : hitSound, point }); }
            catch { soundUnavailable = true; }
        }

        private static void Burst(Vector3 point, Vector3 direction)
        {
            GameObject root;
            if (nativeBlood != null)
            {
                // Points the prefab's forward against the hit direction, tipped upward by 0.35, so
                // the spray leaves back along the shot and slightly up.
                root = UnityEngine.Object.Instantiate(nativeBlood, point,
                    Quaternion.LookRotation(-direction + Vector3.up * .35f));
            }
            else
            {
                // Without the cloned material no spray is shown.
                if (!EnsureMaterial()) return;
                root = new GameObject("Police blood spray");
                root.SetActive(false);
                root.transform.position = point;
                root.AddComponent<ParticleSystem>();
                ParticleSystemRenderer fresh = root.GetComponent<ParticleSystemRenderer>();
                fresh.sharedMaterial = bloodMaterial;
                fresh.renderMode = ParticleSystemRenderMode.Billboard;
                root.SetActive(true);
            }
            // Disable and destroy every script component before any emitter may play.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            { behaviour.enabled = false; UnityEngine.Object.Destroy(behaviour); }
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            // A lone system gets a child sibling with the same material, so every spray uses two
            // emitters.
            if (systems.Length == 1)
            {
                GameObject second = new GameObject("Police blood spray second emitter");
                second.transform.SetParent(root.transform, false);
                second.AddComponent<ParticleSystem>();
                ParticleSystemRenderer first = systems[0].GetComponent<ParticleSystemRenderer>();
                ParticleSystemRenderer added = second.GetComponent<ParticleSystemRenderer>();
                if (first != null && added != null) added.sharedMaterial = first.sharedMaterial;
                // Re-read so the loop below sees the added emitter.
                systems = root.GetComponentsInChildren<ParticleSystem>(true);
            }
            int emitted = 0;
            foreach (ParticleSystem emitter in systems)
            {
                // Clears anything the prefab may already have started before reconfiguring it.
                emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = emitter.main;
                // One-shot: no looping and no auto-play, and emission is disabled below, so the
                // only particles come from the single Emit call.
                main.loop = false; main.playOnAwake = false;
                main.maxParticles = ParticlesPerEmitter;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.8f, 1.65f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(3.2f, 7.0f);
                main.startSize = new ParticleSystem.MinMaxCurve(.10f, .23f);
                main.gravityModifier = 1.45f;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(.75f, .012f, .035f, .98f));
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.stopAction = ParticleSystemStopAction.None;
                ParticleSystem.EmissionModule emission = emitter.emission; emission.enabled = false;
                ParticleSystem.ShapeModule shape = emitter.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .10f;
                // Collision, trigger, sub-emitter, light and trail modules are turned off, so
                // particles touch nothing and spawn nothing else.
                ParticleSystem.CollisionModule collision = emitter.collision; collision.enabled = false;
                ParticleSystem.TriggerModule trigger = emitter.trigger; trigger.enabled = false;
                ParticleSystem.SubEmittersModule subEmitters = emitter.subEmitters; subEmitters.enabled = false;
                ParticleSystem.LightsModule lights = emitter.lights; lights.enabled = false;
                ParticleSystem.TrailModule trails = emitter.trails; trails.enabled = false;
                ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) { renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; }
                // Every system is stopped and configured, but only the first two are activated and
                // emitted; a third or fourth from the prefab stays silent.
                if (emitted++ >= MaximumEmitters) continue;
                emitter.gameObject.SetActive(true); emitter.Emit(ParticlesPerEmitter);
            }
            // Tracked for Prune, which destroys the root after 2 s.
            bursts.Add(new Effect { Root = root, Until = Time.unscaledTime + BurstSeconds });
        }

        /// <summary>
        /// Lays up to two stains. A floor pool is found by a 6-unit downward ray from 0.3 above the
        /// hit. A smaller splash goes where a 4-unit ray along the shot meets a wall facing back
        /// toward it.
        /// </summary>
        private static void Stain(Vector3 point, uint officer, Vector3 direction)
        {
            if (!EnsureMaterial()) return;
            // Layer 2, Unity's Ignore Raycast layer, is masked out and trigger colliders are
            // ignored.
            int count = Physics.RaycastNonAlloc(point + Vector3.up * .30f, Vector3.down, groundHits, 6.0f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // A full 16-hit buffer may have dropped the nearest hit, so no stain is placed.
            if (count == groundHits.Length) return;
            RaycastHit floor = new RaycastHit(); float best = float.MaxValue; bool found = false;
            // Hits come back unordered, so the nearest acceptable one is kept. A floor needs a
            // normal within about 57° of up (dot of at least 0.55) and must not belong to an NPC
            // or player.
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = groundHits[i];
                if (hit.collider == null || hit.distance >= best || Vector3.Dot(hit.normal, Vector3.up) < .55f ||
                    hit.collider.GetComponentInParent<NPC>() != null || hit.collider.GetComponentInParent<PlayerController>() != null) continue;
                floor = hit; best = hit.distance; found = true;
            }
            // The radius varies with the id: officer 7 gives 7 % 5 = 2 and 1.1 + 2 × 0.065 = 1.23,
            // in a range of 1.1 to 1.36.
            if (found) AddStain(floor, officer, 1.1f + (officer % 5) * .065f);
            // Starts 0.06 along the shot so the ray begins just past the hit point.
            count = Physics.RaycastNonAlloc(point + direction * .06f, direction, groundHits, 4.0f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            if (count == groundHits.Length) return;
            best = float.MaxValue; found = false;
            // A wall needs a steep normal (dot with up of at most 0.55) that faces back toward the
            // shot, with a dot against the direction of at most -0.25.
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = groundHits[i];
                if (hit.collider == null || hit.distance >= best || Vector3.Dot(hit.normal, Vector3.up) > .55f ||
                    Vector3.Dot(hit.normal, direction) > -.25f ||
                    hit.collider.GetComponentInParent<NPC>() != null || hit.collider.GetComponentInParent<PlayerController>() != null) continue;
                floor = hit; best = hit.distance; found = true;
            }
            // Adding 37 to the id only changes the spin angle in AddStain. The radius runs from
            // 0.65 to 0.83; for example, officer 6 gives 6 % 4 = 2 and 0.77.
            if (found) AddStain(floor, officer + 37, .65f + (officer % 4) * .06f);
        }

        private static void AddStain(RaycastHit floor, uint officer, float radius)
        {
            // At 24 stains the oldest, which is first in the list, is destroyed before adding.
            if (stains.Count >= MaximumStains)
            {
                UnityEngine.Object.Destroy(stains[0].Root); stains.RemoveAt(0);
            }
            // The mesh is built once and shared by every stain.
            if (stainMesh == null) stainMesh = BuildStain();
            GameObject pool = PoliceGeometry.RenderObject("Police blood pool", stainMesh, new[] { bloodMaterial });
            // Raised 0.008 along the surface normal so the pool sits just off the surface instead
            // of fighting it for depth.
            pool.transform.position = floor.point + floor.normal * .008f;
            // Tilts the flat mesh onto the surface, then spins it by the id in degrees; for
            // example, an id of 400 turns it 40°.
            pool.transform.rotation = Quaternion.FromToRotation(Vector3.up, floor.normal) * Quaternion.Euler(0, officer % 360, 0);
            // Only x and z are scaled, because the mesh is flat in y.
            pool.transform.localScale = new Vector3(radius, 1.0f, radius);
            Renderer renderer = pool.GetComponent<Renderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            stains.Add(new Effect { Root = pool, Until = Time.unscaledTime + StainSeconds });
        }

        /// <summary>
        /// Attaches a patch to the spawned NPC behind the id. Nothing happens without the material,
        /// a spawned NPC, or a patch from PoliceAppearance.
        /// </summary>
        private static void Wound(Vector3 point, uint officer)
        {
            if (!EnsureMaterial()) return;
            NetworkIdentity identity = null;
            bool found = NetworkClient.active && NetworkClient.spawned.TryGetValue(officer, out identity);
            if (!found && NetworkServer.active) found = NetworkServer.spawned.TryGetValue(officer, out identity);
            NPC npc = found && identity != null ? identity.GetComponent<NPC>() : null;
            if (npc == null) return;
            GameObject blood = PoliceAppearance.BloodPatch(npc, point, bloodMaterial);
            if (blood == null) return;
            // Entries are appended, so the first match is that NPC's oldest wound, and a fourth
            // wound on one NPC removes its first.
            int ownWounds = 0;
            for (int i = 0; i < wounds.Count; i++) if (wounds[i].Officer == officer) ownWounds++;
            if (ownWounds >= MaximumOfficerWounds)
                for (int i = 0; i < wounds.Count; i++)
                    if (wounds[i].Officer == officer) { Drop(wounds, i); break; }
            // Then the overall cap of 48 removes the oldest wound of all.
            if (wounds.Count >= MaximumWounds) Drop(wounds, 0);
            wounds.Add(new Effect { Root = blood, Officer = officer, Until = Time.unscaledTime + WoundSeconds });
        }

        /// <summary>
        /// Removes one officer's wounds and pending hits when the officer leaves.
        /// Floor stains are independent and age out on their own.
        /// </summary>
        public static void RemoveOfficer(uint officer)
        {
            // The loops run backward so RemoveAt does not skip entries.
            for (int i = wounds.Count - 1; i >= 0; i--)
                if (wounds[i].Officer == officer) Drop(wounds, i);
            for (int i = pending.Count - 1; i >= 0; i--)
                if (pending[i].Officer == officer) pending.RemoveAt(i);
        }

        private static void Drop(List<Effect> list, int index)
        {
            if (list[index].Root != null) UnityEngine.Object.Destroy(list[index].Root);
            list.RemoveAt(index);
        }

        /// <summary>
        /// Returns false until the cosmetics palette exists, so wounds, stains and the generated
        /// spray wait for it. Once made, the material is reused until Dispose.
        /// </summary>
        private static bool EnsureMaterial()
        {
            if (bloodMaterial != null) return true;
            if (PoliceCosmetics.Active == null || PoliceCosmetics.Active.Palette == null) return false;
            // Clone before correcting the tint so no original officer material changes.
            bloodMaterial = new Material(PoliceCosmetics.Active.Palette[0]);
            bloodMaterial.name = "Police blood red";
            Color red = new Color(.67f, .012f, .028f, 1.0f);
            if (bloodMaterial.HasProperty("_BaseColor")) bloodMaterial.SetColor("_BaseColor", red);
            if (bloodMaterial.HasProperty("_Color")) bloodMaterial.SetColor("_Color", red);
            // Textures are cleared so the red shows as a flat colour.
            if (bloodMaterial.HasProperty("_BaseMap")) bloodMaterial.SetTexture("_BaseMap", null);
            if (bloodMaterial.HasProperty("_MainTex")) bloodMaterial.SetTexture("_MainTex", null);
            foreach (string property in new[] { "_EnableOutline", "_EnableWobble", "_NormalOffset" })
                if (bloodMaterial.HasProperty(property)) bloodMaterial.SetFloat(property, 0);
            return true;
        }

        /// <summary>
        /// Builds a flat pool in the XZ plane. It is a 16-sided fan whose rim radius cycles through
        /// 0.75, 0.87 and 0.99, plus 8 hexagonal droplets around it.
        /// </summary>
        private static Mesh BuildStain()
        {
            List<Vector3> v = new List<Vector3>(); v.Add(Vector3.zero);
            List<int> triangles = new List<int>();
            for (int i = 0; i < 16; i++) { float a = i * Mathf.PI * 2 / 16, r = .75f + (i % 3) * .12f; v.Add(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r)); }
            // The winding of centre, next rim point, current rim point runs clockwise when seen
            // from above, which Unity treats as the front, so the fan faces up.
            for (int i = 0; i < 16; i++) { triangles.Add(0); triangles.Add((i + 1) % 16 + 1); triangles.Add(i + 1); }
            for (int i = 0; i < 8; i++) // real droplets, not just a larger oval
            {
                // Droplets sit 1.04, 1.22 or 1.40 out, beyond the rim, offset 0.18 rad from the
                // fan's spokes, with radii of 0.08, 0.125 or 0.17.
                float angle = i * Mathf.PI * 2 / 8 + .18f, distance = 1.04f + (i % 3) * .18f;
                Vector3 center = new Vector3(Mathf.Cos(angle) * distance, 0, Mathf.Sin(angle) * distance);
                // first is the droplet centre's index, and its six ring vertices follow it.
                int first = v.Count; v.Add(center);
                for (int j = 0; j < 6; j++) { float a = j * Mathf.PI * 2 / 6; float r = .080f + (i % 3) * .045f; v.Add(center + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r)); }
                for (int j = 0; j < 6; j++) { triangles.Add(first); triangles.Add(first + (j + 1) % 6 + 1); triangles.Add(first + j + 1); }
            }
            Mesh mesh = new Mesh { name = "Original low-poly blood pool" };
            mesh.SetVertices(v); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Per-frame upkeep: expires effects, then walks pending hits backward. It drops any hit
        /// from another scene or older than a second, and presents any whose officer has become
        /// known. Each entry is removed before Present so it is shown once.
        /// </summary>
        public static void Tick()
        {
            Prune(bursts); Prune(stains); Prune(wounds);
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                if ((SceneHandle)p.Scene != SceneManager.GetActiveScene().handle || Time.unscaledTime >= p.Until) pending.RemoveAt(i);
                else if (Known(p.Officer)) { pending.RemoveAt(i); Present(p.Officer, p.Point, p.Direction, p.ReducedMotion); }
            }
        }

        /// <summary>
        /// A Root that compares equal to null has already been destroyed elsewhere and is dropped
        /// without another Destroy.
        /// </summary>
        private static void Prune(List<Effect> list)
        {
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Root == null || Time.unscaledTime >= list[i].Until) { if (list[i].Root != null) UnityEngine.Object.Destroy(list[i].Root); list.RemoveAt(i); }
        }

        /// <summary>
        /// Officer stays 0 for bursts and stains; only wounds set it.
        /// </summary>
        private sealed class Effect { internal GameObject Root; internal float Until; internal uint Officer; }
        private sealed class Pending { internal uint Officer; internal Vector3 Point, Direction; internal bool ReducedMotion; internal float Until; internal int Scene; }
        private static readonly List<Effect> bursts = new List<Effect>(), stains = new List<Effect>(), wounds = new List<Effect>();
        private static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// A shared buffer for both stain rays; the second ray reuses it after the first has been
        /// read.
        /// </summary>
        private static readonly RaycastHit[] groundHits = new RaycastHit[16];
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Destroys every live effect along with the owned mesh and material. It resets every
        /// cached asset, the sound flags and the reduced-motion choice, so the next Present reads
        /// assets afresh.
        /// </summary>
        public static void Dispose()
        {
            foreach (Effect effect in bursts) if (effect.Root != null) UnityEngine.Object.Destroy(effect.Root);
            foreach (Effect effect in stains) if (effect.Root != null) UnityEngine.Object.Destroy(effect.Root);
            foreach (Effect effect in wounds) if (effect.Root != null) UnityEngine.Object.Destroy(effect.Root);
            bursts.Clear(); stains.Clear(); wounds.Clear(); pending.Clear();
            if (stainMesh != null) UnityEngine.Object.Destroy(stainMesh);
            if (bloodMaterial != null) UnityEngine.Object.Destroy(bloodMaterial);
            stainMesh = null; bloodMaterial = null; nativeBlood = null; assetsRead = false;
            hitSound = null; playSound = null; soundUnavailable = false; nativeHurtVoice = false;
            nextSound = 0; reducedMotionSetting = false;
        }
    }
}
