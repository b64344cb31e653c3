/*
 * Attaches a sidearm model to each police NPC, keeps it pointed along the NPC's facing or the
 * latest shot, and plays tracer, muzzle-flash and sound effects for reported shots. Attach
 * registers a Weapon under both its NPC and its network id, and a per-root component calls
 * AimAfterAnimation every late frame. Shot looks up the firing weapon by id, turns it toward the
 * target, and borrows a pooled effect that Tick hides once its time runs out. Tick also calls
 * Cleanup every half second, which drops entries whose NPC or root is gone and re-indexes NPCs
 * whose id changed. Dispose destroys everything and resets the one-time asset lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ItsThePolice
{
    /// <summary>
    /// Client-only visuals for police sidearms and shots. It borrows the base
    /// game's QuotaGun model, shot sound and trail material where available,
    /// but never adds damage.
    /// </summary>
    public static class PoliceWeaponVisual
    {
        public const int MaximumWeapons = 256;
        public const int MaximumTracers = 32;
        public const float TracerSeconds = 0.08f;
        public const float FlashSeconds = 0.035f;
        /// <summary>
        /// Primary registry; at most MaximumWeapons entries, checked in Attach.
        /// </summary>
        static readonly Dictionary<NPC, Weapon> weapons = new();
        /// <summary>
        /// Secondary index used by Shot; holds only weapons with a nonzero network id, kept in step
        /// by Cleanup and Remove.
        /// </summary>
        static readonly Dictionary<uint, Weapon> byId = new();
        /// <summary>
        /// Pool of shot effects that only grows, up to MaximumTracers, and is emptied by Dispose.
        /// </summary>
        static readonly List<ShotEffect> effects = new();
        /// <summary>
        /// Scratch list reused by Cleanup so the dictionary is not changed while it is enumerated.
        /// </summary>
        static readonly List<NPC> expired = new();
        /// <summary>
        /// These reflection handles stay null when the field is absent; every use checks for that.
        /// </summary>
        static readonly System.Reflection.FieldInfo GunSound = HarmonyLib.AccessTools.Field(typeof(QuotaGun), "shootSfx");
        static readonly System.Reflection.FieldInfo GunMuzzle = HarmonyLib.AccessTools.Field(typeof(QuotaGun), "muzzleVFX");
        static readonly System.Reflection.FieldInfo GunLine = HarmonyLib.AccessTools.Field(typeof(QuotaGun), "lineRenderer");
        static readonly Color TracerColor = new(1f, 0.76f, 0.3f, 0.88f);
        static QuotaGun nativeGun;
        static bool lookedUpAssets;
        /// <summary>
        /// Set once any step of sound lookup or playback fails, after which Shot stops trying to
        /// play sound.
        /// </summary>
        static bool soundUnavailable;
        static object shootSound;
        static System.Reflection.MethodInfo playSound;
        static Mesh fallbackMesh;
        static Mesh flashMesh;
        static Material effectMaterial;
        static float nextCleanup;

        sealed class Weapon
        {
            /// <summary>
            /// NetId is copied at attach time and can start as 0; Cleanup updates it once the NPC
            /// gets an id.
            /// </summary>
            public NPC Npc;
            public uint NetId;
            public GameObject Root;
            public Transform Muzzle;
            public Vector3 Aim;
            /// <summary>
            /// Unscaled time until which Aim overrides the NPC's forward direction.
            /// </summary>
            public float AimUntil;
        }
        sealed class ShotEffect
        {
            public GameObject Root;
            public LineRenderer Line;
            public Transform Flash;
            /// <summary>
            /// Until ends the tracer and the whole effect; FlashUntil ends the flash earlier.
            /// </summary>
            public float Until;
            public float FlashUntil;
        }
        /// <summary>
        /// Returns the sidearm root for the NPC, making it on first call; later calls for the same
        /// NPC return the existing root. Returns null for a null NPC, when 256 weapons already
        /// exist, when no palette is active, or when no anchor transform is found.
        /// </summary>
        public static GameObject Attach(NPC npc)
        {
            if (npc == null) return null;
            if (weapons.TryGetValue(npc, out Weapon existing)) return existing.Root;
            // Runs before the capacity check so entries for destroyed NPCs free their slots first.
            Cleanup();
            if (weapons.Count >= MaximumWeapons || PoliceCosmetics.Active == null ||
                PoliceCosmetics.Active.Palette == null) return null;
            FindNativeAssets();
            Transform hand = RightHand(npc);
            Transform parent = hand == null ? PoliceAppearance.SidearmAnchor(npc) : hand;
            if (parent == null) return null;
            GameObject root = new("Police sidearm visual");
            root.transform.SetParent(parent, false);
            // The grip offset applies only to a hand bone; the fallback anchor keeps the origin.
            root.transform.localPosition = hand == null ? Vector3.zero : new Vector3(0f, -0.035f, 0.035f);
            try
            {
                Transform model = CopyNativeModel(root.transform);
                if (model == null)
                {
                    if (fallbackMesh == null) fallbackMesh = BuildPistol();
                    // The fallback mesh has two submeshes, so submesh 0 takes Palette[2] and
                    // submesh 1 takes Palette[1].
                    model = PoliceGeometry.RenderObject("Low-poly police pistol", fallbackMesh,
                        new[] { PoliceCosmetics.Active.Palette[2], PoliceCosmetics.Active.Palette[1] }).transform;
                    model.SetParent(root.transform, false);
                }
                Transform muzzle = new GameObject("Visual muzzle").transform;
                muzzle.SetParent(root.transform, false);
                // Matches the fallback pistol's front box, which ends at z 0.3175, and the scaled
                // native model, whose muzzle is turned toward +Z.
                muzzle.localPosition = new Vector3(0f, 0.045f, 0.28f);
                Weapon weapon = new Weapon {
                    Npc = npc, NetId = npc.netId, Root = root, Muzzle = muzzle,
                    Aim = npc.transform.forward
                };
                weapons.Add(npc, weapon);
                // An NPC without an id yet is left out of the index until Cleanup sees a nonzero
                // id.
                if (weapon.NetId != 0) byId[weapon.NetId] = weapon;
                // This component runs late in the frame, after the NPC's
                // animation has written its transforms.
                root.AddComponent<PoliceWeaponAim>().Npc = npc;
                root.transform.rotation = Quaternion.LookRotation(npc.transform.forward, Vector3.up);
                PoliceSpeech.Attach(npc);
                return root;
            }
            catch
            {
                // Destroys the partly built root so no orphan object stays under the hand, then
                // rethrows.
                Object.Destroy(root);
                throw;
            }
        }
        /// <summary>
        /// Prefers the humanoid rig's right-hand bone. Otherwise it matches child names after
        /// lowercasing and stripping underscores and spaces, so "Right_Hand" becomes "righthand";
        /// dots stay, so only "hand.r" matches that spelling.
        /// </summary>
        static Transform RightHand(NPC npc)
        {
            Animator animator = npc.GetComponentInChildren<Animator>(true);
            if (animator != null && animator.isHuman)
            {
                Transform bone = animator.GetBoneTransform(HumanBodyBones.RightHand);
                if (bone != null) return bone;
            }
            foreach (Transform transform in npc.GetComponentsInChildren<Transform>(true))
            {
                string name = transform.name.ToLowerInvariant().Replace("_", "").Replace(" ", "");
                if (name == "righthand" || name == "handr" || name == "hand.r") return transform;
            }
            return null;
        }
        static void FindNativeAssets()
        {
            // Runs once until Dispose clears the flag, so a failed lookup is not retried on every
            // shot.
            if (lookedUpAssets) return;
            lookedUpAssets = true;
            SpawnableSettings settings = Resources.Load<SpawnableSettings>("SpawnableSettings");
            // Takes the first spawnable prefab that has a QuotaGun; more than 4096 entries skips
            // the search entirely.
            if (settings != null && settings.spawnables != null && settings.spawnables.Count <= 4096)
            {
                foreach (SpawnableSO spawnable in settings.spawnables)
                {
                    if (spawnable == null || spawnable.prefab == null) continue;
                    QuotaGun gun = spawnable.prefab.GetComponent<QuotaGun>();
                    if (gun != null) { nativeGun = gun; break; }
                }
            }
            if (nativeGun == null || GunSound == null)
            {
                soundUnavailable = true;
                return;
            }
            try
            {
                shootSound = GunSound.GetValue(nativeGun);
                Type runtimeType = GunSound.FieldType;
                // Rejects a sound field whose value reports IsNull, or whose type has no such
                // property.
                var nullProperty = runtimeType.GetProperty("IsNull",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (shootSound == null || nullProperty == null || (bool)nullProperty.GetValue(shootSound, null))
                {
                    soundUnavailable = true;
                    return;
                }
                // Finds FMOD's RuntimeManager.PlayOneShot overload that takes the field's type and
                // a position, looking in the assembly that defines that type.
                Type manager = runtimeType.Assembly.GetType("FMODUnity.RuntimeManager", false);
                playSound = manager == null ? null : manager.GetMethod("PlayOneShot",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                    null, new[] { runtimeType, typeof(Vector3) }, null);
                if (playSound == null) soundUnavailable = true;
            }
            catch { soundUnavailable = true; }
        }
        /// <summary>
        /// Rebuilds the native gun's render meshes under a new root, keeping each part's pose
        /// relative to the model source. It then scales, turns and shifts that root so the gun
        /// reads at pistol size, muzzle toward +Z. Returns null if there is no native gun, no
        /// usable mesh, or more than MaximumTracers (32) mesh filters.
        /// </summary>
        static Transform CopyNativeModel(Transform parent)
        {
            if (nativeGun == null) return null;
            Transform source = nativeGun.modelTransform == null ? nativeGun.transform : nativeGun.modelTransform;
            MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
            if (filters.Length == 0 || filters.Length > MaximumTracers) return null;
            GameObject root = new("Native QuotaGun render meshes");
            root.transform.SetParent(parent, false);
            bool found = false; Bounds bounds = new Bounds();
            foreach (MeshFilter filter in filters)
            {
                MeshRenderer renderer = filter == null ? null : filter.GetComponent<MeshRenderer>();
                if (filter == null || filter.sharedMesh == null || renderer == null ||
                    renderer.sharedMaterials.Length == 0) continue;
                GameObject part = PoliceGeometry.RenderObject(filter.name + " render mesh",
                    filter.sharedMesh, renderer.sharedMaterials);
                part.transform.SetParent(root.transform, false);
                // Position and rotation are expressed in the source's space, so the copy keeps its
                // layout whatever the source prefab's world pose is.
                part.transform.localPosition = source.InverseTransformPoint(filter.transform.position);
                part.transform.localRotation = Quaternion.Inverse(source.rotation) * filter.transform.rotation;
                Vector3 sourceScale = source.lossyScale, partScale = filter.transform.lossyScale;
                // Nonzero turns a near-zero source scale into 1 so the division stays finite.
                part.transform.localScale = new Vector3(partScale.x / Nonzero(sourceScale.x),
                    partScale.y / Nonzero(sourceScale.y), partScale.z / Nonzero(sourceScale.z));
                Bounds mesh = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Each bit of corner picks a side: bit 0 for x, bit 1 for y, bit 2 for z. For
                    // example, corner 5 (binary 101) gives +x, -y, +z.
                    Vector3 sourcePoint = mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    // Corners are measured in the new root's space, so the bounds cover all copied
                    // parts as arranged.
                    Vector3 point = root.transform.InverseTransformPoint(part.transform.TransformPoint(sourcePoint));
                    if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                    else bounds.Encapsulate(point);
                }
            }
            if (!found) { Object.Destroy(root); return null; }
            ParticleSystem muzzle = GunMuzzle == null ? null : GunMuzzle.GetValue(nativeGun) as ParticleSystem;
            // Without a muzzle particle system, the longer horizontal extent, x or z, is taken as
            // the barrel direction.
            Vector3 nativeAim = muzzle == null ? (bounds.size.x > bounds.size.z ? Vector3.right : Vector3.forward) :
                source.InverseTransformDirection(muzzle.transform.forward);
            if (!Finite(nativeAim) || nativeAim.sqrMagnitude < 0.001f) nativeAim = Vector3.forward;
            float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // Preserve the recognizable QuotaGun silhouette at a readable
            // police-pistol scale, with its muzzle toward +Z.
            float scale = 0.30f / Mathf.Max(0.01f, largest);
            // For example, a model whose largest extent is 1.5 gets scale 0.2, so its largest side
            // becomes 0.30 units.
            root.transform.localScale = Vector3.one * scale;
            root.transform.localRotation = Quaternion.FromToRotation(nativeAim.normalized, Vector3.forward);
            // Subtracting the rotated, scaled bounds center places the model's middle at (0,
            // 0.055, 0.115) on the sidearm root.
            root.transform.localPosition = new Vector3(0f, 0.055f, 0.115f) -
                root.transform.localRotation * bounds.center * scale;
            return root.transform;
        }
        /// <summary>
        /// Drops shots with non-finite ends or a length under 0.001 or over 100 units. If netId
        /// names a live, attached officer, the weapon snaps to the shot direction for 0.3 seconds,
        /// and the tracer and flash start at its muzzle instead of the reported start.
        /// </summary>
        public static void Shot(uint netId, Vector3 start, Vector3 end)
        {
            if (!Finite(start) || !Finite(end)) return;
            Vector3 direction = end - start;
            // Comparing squared lengths avoids a square root: 0.000001 is 0.001 squared and
            // 100*100 is 100 squared.
            if (direction.sqrMagnitude < 0.000001f || direction.sqrMagnitude > 100f * 100f) return;
            FindNativeAssets();
            if (byId.TryGetValue(netId, out Weapon weapon) && weapon.Root != null &&
                weapon.Npc != null && weapon.Npc.State != NPC.NPCState.Dead)
            {
                weapon.Aim = direction.normalized;
                weapon.AimUntil = Time.unscaledTime + 0.3f;
                weapon.Root.transform.rotation = Quaternion.LookRotation(weapon.Aim, Vector3.up);
                if (weapon.Muzzle != null) start = weapon.Muzzle.position;
            }
            // Can return null when no effect material could be made; the tracer is then skipped
            // but sound still plays.
            ShotEffect effect = TakeEffect();
            if (effect != null)
            {
                float now = Time.unscaledTime;
                effect.Until = now + TracerSeconds;
                effect.FlashUntil = now + FlashSeconds;
                effect.Root.SetActive(true);
                effect.Line.enabled = true;
                effect.Line.SetPosition(0, start);
                effect.Line.SetPosition(1, end);
                effect.Flash.gameObject.SetActive(true);
                effect.Flash.position = start;
                effect.Flash.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            }
            if (!soundUnavailable && playSound != null && shootSound != null)
            {
                try { playSound.Invoke(null, new[] { shootSound, (object)start }); }
                catch { soundUnavailable = true; }
            }
        }
        /// <summary>
        /// Returns a free pooled effect if one has expired. At the 32-effect cap, it reuses the one
        /// whose tracer ends soonest, cutting it short. Otherwise it builds a new inactive effect
        /// kept across scene loads.
        /// </summary>
        static ShotEffect TakeEffect()
        {
            float now = Time.unscaledTime;
            foreach (ShotEffect effect in effects) if (effect.Until <= now) return effect;
            if (effects.Count >= MaximumTracers)
            {
                ShotEffect oldest = effects[0];
                foreach (ShotEffect effect in effects) if (effect.Until < oldest.Until) oldest = effect;
                return oldest;
            }
            // Material and flash mesh are built lazily and shared by every pooled effect.
            if (effectMaterial == null && !CreateEffectMaterial()) return null;
            if (flashMesh == null) flashMesh = BuildFlash();
            GameObject root = new("Police pooled shot effect");
            root.SetActive(false);
            Object.DontDestroyOnLoad(root);
            LineRenderer line = root.AddComponent<LineRenderer>();
            line.sharedMaterial = effectMaterial;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.012f;
            line.endWidth = 0.006f;
            line.startColor = TracerColor;
            line.endColor = new Color(1f, 0.58f, 0.13f, 0.35f);
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            GameObject flash = PoliceGeometry.RenderObject("Police muzzle flash", flashMesh, new[] { effectMaterial });
            flash.transform.SetParent(root.transform, false);
            flash.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            flash.GetComponent<Renderer>().receiveShadows = false;
            ShotEffect pooled = new ShotEffect { Root = root, Line = line, Flash = flash.transform };
            effects.Add(pooled);
            return pooled;
        }
        /// <summary>
        /// Prefers a copy of the native gun's line material, then an unlit shader, then a copy of
        /// Palette[1]. Whichever it gets is tinted with TracerColor, loses its base texture and
        /// gets warm emission where the shader has those properties. Returns false only when none
        /// of these is available.
        /// </summary>
        static bool CreateEffectMaterial()
        {
            LineRenderer nativeLine = nativeGun == null || GunLine == null ? null : GunLine.GetValue(nativeGun) as LineRenderer;
            if (nativeLine != null && nativeLine.sharedMaterial != null) effectMaterial = new Material(nativeLine.sharedMaterial);
            else
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");
                if (shader != null) effectMaterial = new Material(shader);
                else if (PoliceCosmetics.Active != null && PoliceCosmetics.Active.Palette != null)
                    effectMaterial = new Material(PoliceCosmetics.Active.Palette[1]);
            }
            if (effectMaterial == null) return false;
            effectMaterial.name = "Police warm shot trail";
            if (effectMaterial.HasProperty("_BaseColor")) effectMaterial.SetColor("_BaseColor", TracerColor);
            if (effectMaterial.HasProperty("_Color")) effectMaterial.SetColor("_Color", TracerColor);
            if (effectMaterial.HasProperty("_BaseMap")) effectMaterial.SetTexture("_BaseMap", null);
            if (effectMaterial.HasProperty("_MainTex")) effectMaterial.SetTexture("_MainTex", null);
            if (effectMaterial.HasProperty("_EmissionColor"))
            {
                effectMaterial.SetColor("_EmissionColor", new Color(1.4f, 0.8f, 0.2f));
                effectMaterial.EnableKeyword("_EMISSION");
            }
            return true;
        }
        /// <summary>
        /// Hides the whole effect once its tracer time ends and only the flash once its shorter
        /// flash time ends, so the flash lasts 0.035 s inside the 0.08 s tracer.
        /// </summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            foreach (ShotEffect effect in effects)
            {
                if (effect.Root == null) continue;
                if (effect.Until <= now)
                {
                    if (effect.Root.activeSelf) effect.Root.SetActive(false);
                }
                else if (effect.FlashUntil <= now && effect.Flash.gameObject.activeSelf)
                    effect.Flash.gameObject.SetActive(false);
            }
            if (now >= nextCleanup) { nextCleanup = now + 0.5f; Cleanup(); }
        }
        /// <summary>
        /// Uses the last shot direction while AimUntil has not passed, then the NPC's facing. Dead
        /// or unregistered NPCs are left alone.
        /// </summary>
        internal static void AimAfterAnimation(NPC npc)
        {
            if (npc == null || npc.State == NPC.NPCState.Dead ||
                !weapons.TryGetValue(npc, out Weapon weapon) || weapon.Root == null) return;
            Vector3 aim = Time.unscaledTime <= weapon.AimUntil ? weapon.Aim : npc.transform.forward;
            if (Finite(aim) && aim.sqrMagnitude > 0.001f)
                weapon.Root.transform.rotation = Quaternion.LookRotation(aim, Vector3.up);
        }
        /// <summary>
        /// Collects entries whose NPC or root is destroyed and removes them after the loop. It also
        /// moves an NPC's byId entry to its new id when that id changed or was assigned after
        /// Attach.
        /// </summary>
        static void Cleanup()
        {
            expired.Clear();
            foreach (KeyValuePair<NPC, Weapon> pair in weapons)
            {
                // Unity's == treats destroyed objects as null, so destroyed keys are still
                // collected here and removed by reference.
                if (pair.Key == null || pair.Value.Root == null) { expired.Add(pair.Key); continue; }
                uint id = pair.Key.netId;
                if (id != 0 && id != pair.Value.NetId)
                {
                    if (pair.Value.NetId != 0) byId.Remove(pair.Value.NetId);
                    pair.Value.NetId = id;
                    byId[id] = pair.Value;
                }
            }
            foreach (NPC npc in expired) Remove(npc);
            expired.Clear();
        }
        /// <summary>
        /// Checks with ReferenceEquals so an NPC that is already destroyed can still be
        /// unregistered. Speech is detached even when no weapon is registered.
        /// </summary>
        public static void Remove(NPC npc)
        {
            if (ReferenceEquals(npc, null)) return;
            PoliceSpeech.Remove(npc);
            if (!weapons.TryGetValue(npc, out Weapon weapon)) return;
            weapons.Remove(npc);
            // Removes the id entry only if it still points to this weapon, since another weapon
            // may have taken the same id in Cleanup.
            if (weapon.NetId != 0 && byId.TryGetValue(weapon.NetId, out Weapon indexed) && ReferenceEquals(indexed, weapon))
                byId.Remove(weapon.NetId);
            if (weapon.Root != null) Object.Destroy(weapon.Root);
        }
        public static void Dispose()
        {
            PoliceSpeech.Dispose();
            PoliceBlood.Dispose();
            PoliceVoice.Dispose();
            // Removes from a copy of the keys because Remove changes the dictionary.
            foreach (NPC npc in new List<NPC>(weapons.Keys)) Remove(npc);
            weapons.Clear(); byId.Clear(); expired.Clear();
            foreach (ShotEffect effect in effects) if (effect.Root != null) Object.Destroy(effect.Root);
            effects.Clear();
            if (fallbackMesh != null) Object.Destroy(fallbackMesh);
            if (flashMesh != null) Object.Destroy(flashMesh);
            if (effectMaterial != null) Object.Destroy(effectMaterial);
            fallbackMesh = null; flashMesh = null; effectMaterial = null;
            // Clearing lookedUpAssets makes the next Attach or Shot repeat the native asset
            // search.
            nativeGun = null; shootSound = null; playSound = null; lookedUpAssets = false;
            soundUnavailable = false; nextCleanup = 0f;
        }
        static float Nonzero(float value) => Mathf.Abs(value) < 0.0001f ? 1f : value;
        static bool Finite(Vector3 value) => !(float.IsNaN(value.x) || float.IsInfinity(value.x) ||
            float.IsNaN(value.y) || float.IsInfinity(value.y) || float.IsNaN(value.z) || float.IsInfinity(value.z));
        static Mesh BuildPistol()
        {
            // Two submeshes: index 0 for the body boxes, index 1 for the single thin box.
            MeshBuilder builder = new MeshBuilder(2);
            builder.Box(new Vector3(0f, 0.045f, 0.14f), new Vector3(0.065f, 0.075f, 0.27f), 0);
            builder.Box(new Vector3(0f, 0.045f, 0.285f), new Vector3(0.055f, 0.06f, 0.065f), 0);
            builder.Box(new Vector3(0f, -0.058f, 0.025f), new Vector3(0.07f, 0.17f, 0.08f), 0);
            builder.Box(new Vector3(0f, -0.03f, 0.103f), new Vector3(0.012f, 0.013f, 0.09f), 1);
            builder.Box(new Vector3(0f, -0.071f, 0.108f), new Vector3(0.055f, 0.012f, 0.085f), 0);
            builder.Box(new Vector3(0f, -0.04f, 0.153f), new Vector3(0.055f, 0.067f, 0.012f), 0);
            builder.Box(new Vector3(0f, 0.092f, 0.25f), new Vector3(0.015f, 0.017f, 0.025f), 0);
            return builder.Finish("Low-poly police sidearm fallback");
        }
        static Mesh BuildFlash()
        {
            // Two thin boxes crossed at right angles make an X-shaped flash that extends forward
            // along +Z from the muzzle.
            MeshBuilder builder = new MeshBuilder(1);
            builder.Box(new Vector3(0f, 0f, 0.022f), new Vector3(0.075f, 0.014f, 0.09f), 0);
            builder.Box(new Vector3(0f, 0f, 0.022f), new Vector3(0.014f, 0.075f, 0.09f), 0);
            return builder.Finish("Small police muzzle flash");
        }
        sealed class MeshBuilder
        {
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int>[] triangles;
            public MeshBuilder(int materials)
            {
                triangles = new List<int>[materials];
                for (int index = 0; index < materials; index++) triangles[index] = new List<int>();
            }
            /// <summary>
            /// Corners use the same bit layout as the bounds loop in CopyNativeModel, with
            /// half-size offsets. Each face gets its own four vertices, so recalculated normals
            /// stay flat per face.
            /// </summary>
            public void Box(Vector3 center, Vector3 size, int material)
            {
                Vector3[] c = new Vector3[8];
                for (int index = 0; index < 8; index++)
                    c[index] = center + Vector3.Scale(size, new Vector3((index & 1) == 0 ? -.5f : .5f,
                        (index & 2) == 0 ? -.5f : .5f, (index & 4) == 0 ? -.5f : .5f));
                Quad(c[4], c[5], c[7], c[6], material); Quad(c[1], c[0], c[2], c[3], material);
                Quad(c[0], c[4], c[6], c[2], material); Quad(c[5], c[1], c[3], c[7], material);
                Quad(c[6], c[7], c[3], c[2], material); Quad(c[0], c[1], c[5], c[4], material);
            }
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int material)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.one); uv.Add(Vector2.up);
                // Splits the quad into triangles a-b-c and a-c-d, added to the triangle list of
                // the chosen submesh.
                triangles[material].AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            public Mesh Finish(string name)
            {
                Mesh mesh = new Mesh { name = name };
                // The submesh count must be set before SetTriangles writes each submesh index.
                mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.subMeshCount = triangles.Length;
                for (int index = 0; index < triangles.Length; index++) mesh.SetTriangles(triangles[index], index);
                mesh.RecalculateBounds(); mesh.RecalculateNormals(); mesh.RecalculateTangents();
                return mesh;
            }
        }
    }
    /// <summary>
    /// Order 11000 places this LateUpdate after scripts with lower execution order, including the
    /// default 0.
    /// </summary>
    [DefaultExecutionOrder(11000)]
    public sealed class PoliceWeaponAim : MonoBehaviour
    {
        public NPC Npc;
        /// <summary>
        /// Npc is assigned right after AddComponent in Attach; a null or dead NPC makes this a
        /// no-op.
        /// </summary>
        void LateUpdate() => PoliceWeaponVisual.AimAfterAnimation(Npc);
    }
}
