/*
 * Dresses a non-player officer by hanging generated accessories on its head and laying a recolored
 * copy of its native body mesh over the original, with insignia and a sidearm mount fitted to the
 * body's front. Each GameObject activation and renderer toggle it makes is logged so the originals
 * can be put back. Attach builds one Outfit per NPC in a static dictionary. SetDeadEyes,
 * SidearmAnchor and BloodPatch only act on NPCs that already have an entry, and Remove or Dispose
 * tear entries down. Surface keeps a validated copy of a readable mesh for front-height and
 * nearest-point queries, and a Harmony postfix hides preset clothing again whenever the game
 * reapplies a preset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItsThePolice
{
    /// <summary>
    /// Dresses a native officer with a cap, sunglasses and mustache, a uniform body with
    /// front-fitted insignia, and a sidearm mount. Native clothing changes are restored on removal.
    /// </summary>
    public static class PoliceAppearance
    {
        /// <summary>
        /// Keyed by NPC. A destroyed NPC still sits here as a key that compares equal to null
        /// through Unity's overloaded ==, and Attach sweeps such keys out before doing anything
        /// else.
        /// </summary>
        private static readonly Dictionary<NPC, Outfit> outfits = new Dictionary<NPC, Outfit>();
        /// <summary>
        /// Reflected private field, which is null when the field cannot be found. SuppressPreset
        /// checks for that before reading it.
        /// </summary>
        private static readonly FieldInfo Presets = AccessTools.Field(
            typeof(NPCCosmeticSelector), "presets");
        /// <summary>
        /// Reflected head transform field, null-checked in FindHead before use.
        /// </summary>
        private static readonly FieldInfo Head = AccessTools.Field(
            typeof(NPCEyes), "headTransform");

        /// <summary>
        /// Per-officer state holding everything needed to answer later queries and to undo the
        /// dressing.
        /// </summary>
        private sealed class Outfit
        {
            public NPC Npc;
            /// <summary>
            /// Captured at attach time, so Remove can clear this officer's blood by id even after
            /// the NPC reference is gone.
            /// </summary>
            public uint OfficerNetId;
            public GameObject Root;
            /// <summary>
            /// Every generated part is tagged with this transform. Parts parented under the head or
            /// body rather than Root are found and destroyed by matching it.
            /// </summary>
            public Transform Owner;
            public Transform Head, Body, Eyes, Mouth, Sidearm;
            public GameObject Sunglasses;
            /// <summary>
            /// DeadEyes marks that SetDeadEyes hid the sunglasses. SunglassesBeforeDeath is their
            /// visibility just before the first death call.
            /// </summary>
            public bool DeadEyes, SunglassesBeforeDeath;
            public MeshFilter HeadSurface;
            public Surface HeadMesh, BodyMesh;
            /// <summary>
            /// Original keeps the first state ever seen for each object and Applied the last state
            /// this class set. Restore reverts an object only while its current state still equals
            /// Applied, so later changes by the game survive.
            /// </summary>
            public readonly Dictionary<GameObject, bool> Original = new Dictionary<GameObject, bool>();
            public readonly Dictionary<GameObject, bool> Applied = new Dictionary<GameObject, bool>();
            public readonly Dictionary<Renderer, bool> OriginalRenderers = new Dictionary<Renderer, bool>();
            public readonly Dictionary<Renderer, bool> AppliedRenderers = new Dictionary<Renderer, bool>();
        }

        /// <summary>
        /// Read-only copy of one mesh in the local space of Frame, used for height and distance
        /// queries.
        /// </summary>
        private sealed class Surface
        {
            internal Transform Frame;
            private Vector3[] vertices;
            private int[] triangles;
            private Bounds bounds;

            /// <summary>
            /// Returns null for meshes that are unreadable, have over 1024 vertices or over 6144
            /// indices (2048 triangles), have non-finite positions or out-of-range indices. This
            /// keeps every later loop bounded and lets it index without checks.
            /// </summary>
            internal static Surface Read(MeshFilter source)
            {
                Mesh mesh = source.sharedMesh;
                if (!mesh.isReadable || mesh.vertexCount > 1024) return null;
                Vector3[] positions = mesh.vertices;
                int[] indices = mesh.triangles;
                if (positions.Length < 3 || indices.Length < 3 || indices.Length > 6144 || indices.Length % 3 != 0) return null;
                foreach (Vector3 p in positions) if (!Finite(p.x) || !Finite(p.y) || !Finite(p.z)) return null;
                foreach (int i in indices) if (i < 0 || i >= positions.Length) return null;
                return new Surface { Frame = source.transform, vertices = positions, triangles = indices, bounds = mesh.bounds };
            }

            /// <summary>
            /// Projects each triangle onto the local xy plane and, for triangles that contain (x,
            /// y) under a small tolerance, interpolates z with barycentric weights. It keeps the
            /// largest z, meaning the frontmost layer. Example: a=(0,0,1), b=(1,0,1), c=(0,1,2) at
            /// (.25,.25) gives den=1, u=.5, v=.25, and z=.5+.25+.5=1.25.
            /// </summary>
            internal float Front(float x, float y, float fallback)
            {
                float best = float.MinValue;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                    float den = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                    // Triangles seen edge-on in xy have no usable weights and are skipped.
                    if (Mathf.Abs(den) < .000001f) continue;
                    float u = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / den;
                    float v = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / den;
                    if (u >= -.0001f && v >= -.0001f && u + v <= 1.0001f)
                        best = Mathf.Max(best, u * a.z + v * b.z + (1f - u - v) * c.z);
                }
                // Returns the fallback when no triangle covers the point.
                return best == float.MinValue ? fallback : best;
            }

            /// <summary>
            /// Moves only the vertices used by submesh 1 of details, with shared vertices moved
            /// once. The details mesh must share this surface's local frame.
            /// </summary>
            internal void FitFront(Mesh details, float gap)
            {
                Vector3[] vertices = details.vertices;
                bool[] done = new bool[vertices.Length];
                float surfaceFront = bounds.max.z + .012f;
                foreach (int i in details.GetTriangles(1))
                {
                    if (done[i]) continue;
                    done[i] = true;
                    Vector3 v = vertices[i];
                    // The shift is the surface front plus gap, minus bounds.max.z plus .012, so a
                    // vertex at that height lands gap in front of the surface. Example: max.z=.2,
                    // front .15, gap .006 gives a shift of -.056. A miss falls back to max.z,
                    // giving a shift of gap-.012.
                    v.z += Front(v.x, v.y, bounds.max.z) + gap - surfaceFront;
                    vertices[i] = v;
                }
                details.vertices = vertices;
                details.RecalculateBounds();
                details.RecalculateNormals();
            }

            /// <summary>
            /// Finds the mesh point nearest a world position by testing every triangle. It compares
            /// squared distances in world space so the Frame's scale counts, returns that squared
            /// distance, and outputs the point in local space.
            /// </summary>
            internal float Nearest(Vector3 world, out Vector3 local)
            {
                local = Vector3.zero;
                Vector3 query = Frame.InverseTransformPoint(world);
                float best = float.MaxValue;
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    Vector3 point = Closest(query, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]]);
                    float distance = (Frame.TransformPoint(point) - world).sqrMagnitude;
                    if (distance < best) { best = distance; local = point; }
                }
                return best;
            }

            /// <summary>
            /// Copies every triangle whose nearest point to local lies within worldRadius, measured
            /// in world units, of that point. Each copy is pushed outward along its face normal by
            /// gap in local units. Triangles get separate vertices, and the loop stops once 1536
            /// vertices (512 triangles) are collected.
            /// </summary>
            internal Mesh Patch(Vector3 local, float worldRadius, float gap)
            {
                List<Vector3> patchVertices = new List<Vector3>();
                List<int> patchTriangles = new List<int>();
                Vector3 center = Frame.TransformPoint(local);
                for (int i = 0; i < triangles.Length && patchVertices.Count < 1536; i += 3)
                {
                    Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                    Vector3 point = Closest(local, a, b, c);
                    if ((Frame.TransformPoint(point) - center).sqrMagnitude > worldRadius * worldRadius) continue;
                    Vector3 outward = Vector3.Cross(b - a, c - a).normalized;
                    // A degenerate triangle normalizes to a zero vector, so this drops it.
                    if (outward.sqrMagnitude < .5f) continue;
                    int start = patchVertices.Count;
                    patchVertices.Add(a + outward * gap); patchVertices.Add(b + outward * gap); patchVertices.Add(c + outward * gap);
                    patchTriangles.Add(start); patchTriangles.Add(start + 1); patchTriangles.Add(start + 2);
                }
                // Null when nothing lies within the radius. BloodPatch then makes no patch.
                if (patchVertices.Count == 0) return null;
                Mesh mesh = new Mesh { name = "Blood fitted to native officer triangles" };
                mesh.SetVertices(patchVertices);
                mesh.SetTriangles(patchTriangles, 0);
                mesh.RecalculateBounds();
                mesh.RecalculateNormals();
                return mesh;
            }

            /// <summary>
            /// Closest point on triangle abc to p, found by region tests. It checks the three
            /// vertex regions first, then the edges ab, ac and bc, and otherwise projects into the
            /// interior with barycentric weights.
            /// </summary>
            private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 ab = b - a, ac = c - a, ap = p - a;
                float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
                if (d1 <= 0 && d2 <= 0) return a;
                Vector3 bp = p - b;
                float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
                if (d3 >= 0 && d4 <= d3) return b;
                float vc = d1 * d4 - d3 * d2;
                if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
                Vector3 cp = p - c;
                float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
                if (d6 >= 0 && d5 <= d6) return c;
                float vb = d5 * d2 - d1 * d6;
                if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
                float va = d3 * d6 - d5 * d4;
                if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
                float total = va + vb + vc;
                // Guards the interior division. A near-zero total means a collapsed triangle, so
                // it returns a.
                if (Mathf.Abs(total) < 0.00000001f) return a;
                return a + ab * (vb / total) + ac * (vc / total);
            }
        }

        /// <summary>
        /// Returns the existing Root when the NPC is already dressed. Otherwise it builds a new
        /// outfit and returns its Root, or returns null when a precondition fails. Any exception
        /// during building is undone and then rethrown.
        /// </summary>
        public static GameObject Attach(NPC npc)
        {
            if (npc == null) return null;
            // Iterates over a copy because Remove changes the dictionary.
            foreach (NPC key in new List<NPC>(outfits.Keys))
                if (key == null) Remove(key);
            Outfit found;
            if (outfits.TryGetValue(npc, out found))
            {
                if (found.Root != null) return found.Root;
                // An entry whose Root was destroyed is removed and rebuilt.
                Remove(npc);
            }
            // Caps tracking at 256 officers, and requires an active cosmetics set because its
            // palette colors every part.
            if (outfits.Count >= 256 || PoliceCosmetics.Active == null) return null;

            Transform head = FindHead(npc);
            if (head == null) return null;
            MeshFilter surface = FindHeadSurface(head);
            MeshFilter nativeBody = FindNativeBody(npc);
            if (surface == null || nativeBody == null) return null;

            // The netId is captured here for blood cleanup in Remove.
            Outfit state = new Outfit { Npc = npc, OfficerNetId = npc.netId };
            state.Root = new GameObject("ItsThePolice Uniform");
            state.Root.transform.SetParent(npc.transform, false);
            state.Owner = state.Root.transform;
            state.Head = head;
            state.Body = nativeBody == null ? null : nativeBody.transform;
            state.HeadSurface = surface;
            state.Eyes = FindExactChild(head, "Eyes");
            state.Mouth = FindExactChild(head, "Mouth");
            try
            {
                // Corners of the head mesh's bounds expressed in the head's frame, the frame the
                // accessories are parented to.
                Bounds bounds = TransformBounds(surface, head);
                if (!Usable(bounds) || !Usable(nativeBody.sharedMesh.bounds))
                    throw new InvalidOperationException("Unsupported native officer mesh bounds.");
                Bounds face = VisibleBounds(state.Eyes, head, bounds);
                // Either surface may be null when the mesh fails Read. Fitting, the sidearm depth
                // and blood then use fallbacks or are skipped.
                state.HeadMesh = Surface.Read(surface);
                state.BodyMesh = Surface.Read(nativeBody);
                AddAccessory(state, CosmeticType.Hat, "Police cap", bounds, face);
                AddAccessory(state, CosmeticType.Sunglasses, "Police sunglasses", bounds, face);
                AddAccessory(state, CosmeticType.Mustache, "Police mustache", bounds, face);
                DressNativeBody(npc, nativeBody, state);
                SuppressPreset(npc.GetComponentInChildren<NPCCosmeticSelector>(true), state);
                // Registered only after every step succeeds, so a failure leaves no entry behind.
                outfits.Add(npc, state);
                return state.Root;
            }
            catch
            {
                // Reverts toggles and destroys tagged parts, including ones under the head or body
                // that destroying Root alone would miss.
                Restore(state);
                foreach (PoliceAppearancePart part in npc.GetComponentsInChildren<PoliceAppearancePart>(true))
                    if (part != null && part.Owner == state.Owner) UnityEngine.Object.Destroy(part.gameObject);
                UnityEngine.Object.Destroy(state.Root);
                throw;
            }
        }

        /// <summary>
        /// Builds the accessory from the head and eye bounds and parents it to the head at local
        /// identity, so its head-frame geometry lines up. The sunglasses object is kept for
        /// SetDeadEyes.
        /// </summary>
        private static void AddAccessory(Outfit outfit, CosmeticType type, string name, Bounds headBounds, Bounds eyesBounds)
        {
            Mesh mesh = PoliceGeometry.OfficerAccessory(type, headBounds, eyesBounds);
            GameObject item = PoliceGeometry.RenderObject(name, mesh, PoliceCosmetics.Active.Palette);
            item.transform.SetParent(outfit.Head, false);
            item.AddComponent<PoliceOwnedMesh>().Mesh = mesh;
            item.AddComponent<PoliceAppearancePart>().Owner = outfit.Owner;
            if (type == CosmeticType.Sunglasses) outfit.Sunglasses = item;
        }

        /// <summary>
        /// The first dead call records whether the sunglasses were visible, and repeated dead calls
        /// keep that record. Revival restores that visibility only if the sunglasses are still
        /// hidden; if something showed them meanwhile, they are left as they are.
        /// </summary>
        internal static void SetDeadEyes(NPC npc, bool dead)
        {
            Outfit outfit;
            if (npc == null || !outfits.TryGetValue(npc, out outfit) || outfit.Sunglasses == null) return;
            if (dead)
            {
                if (!outfit.DeadEyes) outfit.SunglassesBeforeDeath = outfit.Sunglasses.activeSelf;
                outfit.DeadEyes = true;
                if (outfit.Sunglasses.activeSelf) outfit.Sunglasses.SetActive(false);
            }
            else if (outfit.DeadEyes)
            {
                outfit.DeadEyes = false;
                if (!outfit.Sunglasses.activeSelf) outfit.Sunglasses.SetActive(outfit.SunglassesBeforeDeath);
            }
        }

        /// <summary>
        /// ReferenceEquals lets an NPC that Unity has already destroyed still be found and cleaned
        /// up. Its blood is cleared by net id and its toggles restored. Tagged parts are searched
        /// only while the NPC is alive, and Root is destroyed if still present.
        /// </summary>
        public static void Remove(NPC npc)
        {
            if (ReferenceEquals(npc, null)) return;
            Outfit outfit;
            if (!outfits.TryGetValue(npc, out outfit)) return;
            outfits.Remove(npc);
            PoliceBlood.RemoveOfficer(outfit.OfficerNetId);
            Restore(outfit);
            if (npc != null)
                foreach (PoliceAppearancePart part in npc.GetComponentsInChildren<PoliceAppearancePart>(true))
                    if (part != null && part.Owner == outfit.Owner) UnityEngine.Object.Destroy(part.gameObject);
            if (outfit.Root != null) UnityEngine.Object.Destroy(outfit.Root);
        }

        /// <summary>
        /// Removes every outfit, then stops and destroys all panic pose components in the scene,
        /// including ones on NPCs without an outfit.
        /// </summary>
        public static void Dispose()
        {
            foreach (NPC key in new List<NPC>(outfits.Keys)) Remove(key);
            outfits.Clear();
            foreach (PolicePanicPose pose in UnityEngine.Object.FindObjectsByType<PolicePanicPose>(FindObjectsSortMode.None))
                if (pose != null) { pose.StopPose(); UnityEngine.Object.Destroy(pose); }
        }

        /// <summary>
        /// Works without an outfit. Panic adds a single pose component once, and calm stops and
        /// destroys it.
        /// </summary>
        public static void SetPanic(NPC npc, bool panicking)
        {
            if (npc == null) return;
            PolicePanicPose pose = npc.GetComponent<PolicePanicPose>();
            if (!panicking)
            {
                if (pose != null)
                {
                    pose.StopPose();
                    UnityEngine.Object.Destroy(pose);
                }
                return;
            }
            // Never pose an inactive role actor.
            if (npc.State == NPC.NPCState.INACTIVE) return;
            if (pose == null)
            {
                pose = npc.gameObject.AddComponent<PolicePanicPose>();
                pose.Begin(npc, FindHead(npc));
            }
        }

        /// <summary>
        /// Example: a preset hat was active (Original true) and was hidden (Applied false). If it
        /// is still hidden it is reactivated, but if the game already showed it again it is left
        /// alone. Renderers follow the same rule.
        /// </summary>
        private static void Restore(Outfit outfit)
        {
            foreach (KeyValuePair<GameObject, bool> item in outfit.Original)
            {
                bool ours;
                if (item.Key != null && outfit.Applied.TryGetValue(item.Key, out ours) &&
                    item.Key.activeSelf == ours) item.Key.SetActive(item.Value);
            }
            foreach (KeyValuePair<Renderer, bool> item in outfit.OriginalRenderers)
            {
                bool ours;
                if (item.Key != null && outfit.AppliedRenderers.TryGetValue(item.Key, out ours) &&
                    item.Key.enabled == ours) item.Key.enabled = item.Value;
            }
        }

        /// <summary>
        /// PreserveCore runs first so the core objects record their real original states and are
        /// switched on. Clothing is then hidden, and PreserveCore runs again to restore anything
        /// hidden along the way. Because originals are recorded only once, the repeated postfix
        /// calls never overwrite them.
        /// </summary>
        private static void SuppressPreset(NPCCosmeticSelector selector, Outfit outfit)
        {
            PreserveCore(outfit);

            if (selector == null || Presets == null) return;
            Array all = Presets.GetValue(selector) as Array;
            // Skips selectors with more than 64 presets, and each preset's list is capped at 64
            // items.
            if (all == null || all.Length > 64) return;
            foreach (object preset in all)
            {
                if (preset == null) continue;
                FieldInfo clothesField = AccessTools.Field(preset.GetType(), "enabledCosmetics");
                GameObject[] clothes = clothesField == null ? null : clothesField.GetValue(preset) as GameObject[];
                if (clothes == null || clothes.Length > 64) continue;
                foreach (GameObject item in clothes)
                {
                    // Only descendants of the NPC are hidden. Anything that is a core object,
                    // holds one beneath it, or sits under one is kept.
                    if (item == null || item.transform == outfit.Npc.transform ||
                        !item.transform.IsChildOf(outfit.Npc.transform) ||
                        Protected(item.transform, outfit.HeadSurface.transform) || Protected(item.transform, outfit.Eyes) ||
                        Protected(item.transform, outfit.Mouth) || Protected(item.transform, outfit.Body)) continue;
                    ApplyActive(outfit, item, false);
                }
            }
            PreserveCore(outfit);
        }

        private static bool Protected(Transform candidate, Transform core)
        {
            // Hiding an ancestor of a core object would hide the core as well, so ancestors count
            // as protected in both directions.
            return core != null && (candidate == core || core.IsChildOf(candidate) || candidate.IsChildOf(core));
        }

        /// <summary>
        /// Only the first observed activeSelf is stored as the original, while Applied always takes
        /// the newest value.
        /// </summary>
        private static void ApplyActive(Outfit outfit, GameObject item, bool active)
        {
            if (item == null) return;
            if (!outfit.Original.ContainsKey(item)) outfit.Original.Add(item, item.activeSelf);
            outfit.Applied[item] = active;
            item.SetActive(active);
        }

        private static void ApplyRenderer(Outfit outfit, Renderer item, bool enabled)
        {
            if (item == null) return;
            if (!outfit.OriginalRenderers.ContainsKey(item)) outfit.OriginalRenderers.Add(item, item.enabled);
            outfit.AppliedRenderers[item] = enabled;
            item.enabled = enabled;
        }

        /// <summary>
        /// Activates the object and each ancestor up to, but not including, the NPC root, for at
        /// most 24 levels. A null object does nothing.
        /// </summary>
        private static void PreservePath(Outfit outfit, Transform item)
        {
            for (int safety = 0; item != null && item != outfit.Npc.transform && safety < 24; ++safety, item = item.parent)
                ApplyActive(outfit, item.gameObject, true);
        }

        private static void PreserveCore(Outfit outfit)
        {
            PreservePath(outfit, outfit.HeadSurface.transform);
            PreservePath(outfit, outfit.Eyes);
            PreservePath(outfit, outfit.Mouth);
            PreservePath(outfit, outfit.Body);
            ApplyRenderer(outfit, outfit.HeadSurface.GetComponent<Renderer>(), true);
            // The head renderer is forced on and the native body renderer off, since the uniform
            // copy draws over the body instead.
            ApplyRenderer(outfit, outfit.Body.GetComponent<Renderer>(), false);
        }

        /// <summary>
        /// Returns the first MeshFilter named NpcBody whose mesh is named Body, both compared
        /// case-insensitively, that also has a MeshRenderer.
        /// </summary>
        private static MeshFilter FindNativeBody(NPC npc)
        {
            foreach (MeshFilter item in npc.GetComponentsInChildren<MeshFilter>(true))
                if (item != null && item.sharedMesh != null && item.name.Equals("NpcBody", StringComparison.OrdinalIgnoreCase)
                    && item.sharedMesh.name.Equals("Body", StringComparison.OrdinalIgnoreCase)
                    && item.GetComponent<MeshRenderer>() != null) return item;
            return null;
        }

        /// <summary>
        /// The uniform shares the native mesh with palette slot 0 on every submesh and sits at
        /// local identity under it, so it covers the body exactly. The insignia is a child of the
        /// uniform, which puts it in the body mesh's frame as FitFront needs.
        /// </summary>
        private static void DressNativeBody(NPC npc, MeshFilter source, Outfit outfit)
        {
            Material[] materials = new Material[Mathf.Max(1, source.sharedMesh.subMeshCount)];
            for (int i = 0; i < materials.Length; i++) materials[i] = PoliceCosmetics.Active.Palette[0];
            GameObject uniform = PoliceGeometry.RenderObject("Native police uniform body", source.sharedMesh, materials);
            uniform.transform.SetParent(source.transform, false);
            uniform.AddComponent<PoliceAppearancePart>().Owner = outfit.Owner;

            Mesh details = PoliceGeometry.UniformInsignia(source.sharedMesh.bounds);
            if (outfit.BodyMesh != null) outfit.BodyMesh.FitFront(details, .006f);
            GameObject insignia = PoliceGeometry.RenderObject("Police uniform insignia", details, PoliceCosmetics.Active.Palette);
            insignia.transform.SetParent(uniform.transform, false);
            insignia.AddComponent<PoliceOwnedMesh>().Mesh = details;
            insignia.AddComponent<PoliceAppearancePart>().Owner = outfit.Owner;

            // Hide the native torso renderer beneath the uniform.
            Renderer nativeRenderer = source.GetComponent<Renderer>();
            ApplyRenderer(outfit, nativeRenderer, false);

            GameObject mount = new GameObject("Native-frame police sidearm mount");
            outfit.Sidearm = mount.transform;
            outfit.Sidearm.SetParent(source.transform, false);
            Bounds bounds = source.sharedMesh.bounds;
            // The sidearm mount sits 35% of the body width right of center and 15% of the height
            // above it. Example: center (0,1,0), size (.5,1,.3) gives x=.175 and y=1.15. With a
            // front of .12, z becomes .12+.027=.147.
            Vector3 right = new Vector3(
                bounds.center.x + bounds.size.x * 0.35f,
                bounds.center.y + bounds.size.y * 0.15f,
                bounds.center.z);
            if (outfit.BodyMesh != null)
                right.z = outfit.BodyMesh.Front(right.x, right.y, bounds.center.z) + bounds.size.z * .09f;
            outfit.Sidearm.localPosition = right;
            outfit.Sidearm.gameObject.AddComponent<PoliceAppearancePart>().Owner = outfit.Owner;

            Mesh sleeve = PoliceGeometry.SidearmSleeve(bounds, right);
            // The palette is cloned so the shared array is untouched, and slot 1 takes the head's
            // skin material so the hand matches the face.
            Material[] sleeveMaterials = (Material[])PoliceCosmetics.Active.Palette.Clone();
            Renderer nativeSkin = outfit.HeadSurface.GetComponent<Renderer>();
            if (nativeSkin != null && nativeSkin.sharedMaterial != null)
                sleeveMaterials[1] = nativeSkin.sharedMaterial;
            GameObject hand = PoliceGeometry.RenderObject("Uniform sleeve and native skin hand", sleeve, sleeveMaterials);
            hand.transform.SetParent(source.transform, false);
            hand.AddComponent<PoliceOwnedMesh>().Mesh = sleeve;
            hand.AddComponent<PoliceAppearancePart>().Owner = outfit.Owner;
        }

        /// <summary>
        /// Null for NPCs without an outfit.
        /// </summary>
        public static Transform SidearmAnchor(NPC npc)
        {
            Outfit outfit;
            return npc != null && outfits.TryGetValue(npc, out outfit) ? outfit.Sidearm : null;
        }

        /// <summary>
        /// Picks whichever of the head and body surfaces is nearer. It gives up beyond 0.8 world
        /// units, compared as squared distances. The patch covers a 0.31 world-unit radius, 0.008
        /// local units proud of the mesh, and is parented to the surface frame at identity so its
        /// local vertices line up.
        /// </summary>
        internal static GameObject BloodPatch(NPC npc, Vector3 worldPoint, Material material)
        {
            Outfit outfit;
            if (npc == null || material == null || !outfits.TryGetValue(npc, out outfit)) return null;
            Surface target = null;
            Vector3 local = Vector3.zero;
            float best = float.MaxValue;
            foreach (Surface candidate in new[] { outfit.HeadMesh, outfit.BodyMesh })
            {
                Vector3 point;
                if (candidate == null || candidate.Frame == null) continue;
                float distance = candidate.Nearest(worldPoint, out point);
                if (distance < best) { best = distance; target = candidate; local = point; }
            }
            if (target == null || best > 0.8f * 0.8f) return null;
            Mesh mesh = target.Patch(local, 0.31f, 0.008f);
            if (mesh == null) return null;
            GameObject patch = PoliceGeometry.RenderObject("Blood on native officer",
                mesh, new[] { material });
            patch.transform.SetParent(target.Frame, false);
            patch.AddComponent<PoliceOwnedMesh>().Mesh = mesh;
            patch.AddComponent<PoliceAppearancePart>().Owner = outfit.Owner;
            Renderer renderer = patch.GetComponent<Renderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return patch;
        }

        /// <summary>
        /// Tries, in order: the reflected head transform if it lies under the NPC, a child named
        /// HeadModel, a humanoid Animator's head bone, and then a child named head, which is also
        /// tried when the bone lookup returns null.
        /// </summary>
        private static Transform FindHead(NPC npc)
        {
            NPCEyes eyes = npc.GetComponentInChildren<NPCEyes>(true);
            Transform head = eyes == null || Head == null ? null : Head.GetValue(eyes) as Transform;
            if (head != null && head.IsChildOf(npc.transform)) return head;
            foreach (Transform item in npc.GetComponentsInChildren<Transform>(true))
                if (item.name.Equals("HeadModel", StringComparison.OrdinalIgnoreCase)) return item;
            Animator animator = npc.GetComponentInChildren<Animator>(true);
            Transform bone = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            if (bone != null) return bone;
            foreach (Transform item in npc.GetComponentsInChildren<Transform>(true))
                if (item.name.Equals("head", StringComparison.OrdinalIgnoreCase)) return item;
            return null;
        }

        /// <summary>
        /// Searches the whole subtree, the parent included, case-insensitively, and returns the
        /// first match.
        /// </summary>
        private static Transform FindExactChild(Transform parent, string name)
        {
            foreach (Transform item in parent.GetComponentsInChildren<Transform>(true))
                if (item.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return item;
            return null;
        }

        /// <summary>
        /// Skips generated parts and meshes without renderers. An active, enabled colorhead or
        /// bluehead is returned at once. Otherwise the last colorhead wins as fallback, and head,
        /// headmesh or bluehead are used only while no fallback is set.
        /// </summary>
        private static MeshFilter FindHeadSurface(Transform head)
        {
            MeshFilter fallback = null;
            foreach (MeshFilter item in head.GetComponentsInChildren<MeshFilter>(true))
            {
                if (item == null || item.sharedMesh == null || item.GetComponent<PoliceAppearancePart>() != null) continue;
                Renderer renderer = item.GetComponent<Renderer>();
                if (renderer == null) continue;
                string name = item.name.ToLowerInvariant();
                if ((name == "colorhead" || name == "bluehead") && item.gameObject.activeSelf && renderer.enabled) return item;
                if (name == "colorhead") fallback = item;
                if (fallback == null && (name == "head" || name == "headmesh" || name == "bluehead")) fallback = item;
            }
            return fallback;
        }

        /// <summary>
        /// Maps the eight corners of the local bounds into the frame and encloses them. Bits 0, 1
        /// and 2 of i pick the x, y and z signs, so i=5 gives (+x, -y, +z).
        /// </summary>
        private static Bounds TransformBounds(MeshFilter source, Transform frame)
        {
            Bounds result = new Bounds();
            Bounds local = source.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 point = frame.InverseTransformPoint(source.transform.TransformPoint(corner));
                if (i == 0) result = new Bounds(point, Vector3.zero);
                else result.Encapsulate(point);
            }
            return result;
        }

        /// <summary>
        /// Encloses the visible eye meshes in the head's frame. Without them it estimates a box
        /// pushed forward 48% of the head depth. Example: a head of size .3 centered at 0 gives
        /// center z .144 and size (.24,.111,.048).
        /// </summary>
        private static Bounds VisibleBounds(Transform eyes, Transform head, Bounds fallback)
        {
            bool found = false;
            Bounds result = new Bounds();
            if (eyes != null)
            {
                foreach (MeshFilter item in eyes.GetComponentsInChildren<MeshFilter>(true))
                {
                    Renderer renderer = item.GetComponent<Renderer>();
                    if (item.sharedMesh == null || !item.gameObject.activeInHierarchy || renderer == null || !renderer.enabled) continue;
                    Bounds child = TransformBounds(item, head);
                    if (!found) { result = child; found = true; } else { result.Encapsulate(child.min); result.Encapsulate(child.max); }
                }
            }
            if (!found || !Usable(result))
                return new Bounds(fallback.center + new Vector3(0, 0, fallback.size.z * .48f),
                    new Vector3(fallback.size.x * .8f, fallback.size.y * .37f, fallback.size.z * .16f));
            return result;
        }

        /// <summary>
        /// Requires finite values and every size strictly between 0.01 and 8.
        /// </summary>
        private static bool Usable(Bounds bounds)
        {
            return Finite(bounds.center.x) && Finite(bounds.center.y) && Finite(bounds.center.z) &&
                Finite(bounds.size.x) && Finite(bounds.size.y) && Finite(bounds.size.z) &&
                bounds.size.x > 0.01f && bounds.size.y > 0.01f && bounds.size.z > 0.01f &&
                bounds.size.x < 8f && bounds.size.y < 8f && bounds.size.z < 8f;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Runs after the game applies a preset and, for dressed NPCs, hides the preset's clothing
        /// again.
        /// </summary>
        [HarmonyPatch(typeof(NPCCosmeticSelector), "ApplySelectedPreset")]
        private static class KeepGuardUniform
        {
            private static void Postfix(NPCCosmeticSelector __instance)
            {
                NPC npc = __instance == null ? null : __instance.GetComponentInParent<NPC>();
                Outfit outfit;
                if (npc != null && outfits.TryGetValue(npc, out outfit)) SuppressPreset(__instance, outfit);
            }
        }
    }
}
