/*
 * Gives dead NPCs crossed-out eyes. Each eye gets a generated curved X mesh; its native dark child
 * renderers, and one specific glasses renderer if present, are disabled, and the NPCEyes component
 * is switched off. Observe is the entry point. It maintains a complete entry, retries an
 * incomplete one up to three attempts spaced at least half a second apart, or starts a new one,
 * with new entries capped at 768. A PoliceDeadEyeOwner on the NPC reapplies the look every
 * LateUpdate and triggers Remove when disabled or destroyed. Release undoes every change, and a
 * single shared material serves all marks until Dispose.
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
    /// Owns X marks that replace the native dark eye renderers of dead NPCs
    /// and restores the native eyes when the marks are removed.
    /// </summary>
    internal static class PoliceDeadEyes
    {
        /// <summary>
        /// Per-NPC record of the original values needed to undo the changes, plus the created
        /// objects, renderers and meshes to destroy. An Objects count of 2, one X per eye, marks a
        /// complete entry.
        /// </summary>
        private sealed class Visual
        {
            /// <summary>
            /// NetId and Parent identify the body this entry was built for; if either differs on a
            /// later Observe, the entry is thrown away and rebuilt.
            /// </summary>
            internal uint NetId;
            internal Transform Parent;
            internal PoliceDeadEyeOwner Owner;
            internal NPCEyes Eyes;
            internal bool EyesEnabled;
            internal Transform LeftEye;
            internal Transform RightEye;
            internal Quaternion LeftRotation;
            internal Quaternion RightRotation;
            /// <summary>
            /// Attempts counts build tries, and RetryAt is the unscaled time before which no new
            /// try is made.
            /// </summary>
            internal int Attempts;
            internal float RetryAt;
            internal readonly List<GameObject> Objects = new List<GameObject>(2);
            internal readonly List<Renderer> Marks = new List<Renderer>(2);
            internal readonly List<Mesh> Meshes = new List<Mesh>(2);
            /// <summary>
            /// Each hidden renderer mapped to its enabled flag at capture, which Release writes
            /// back.
            /// </summary>
            internal readonly Dictionary<Renderer, bool> Pupils =
                new Dictionary<Renderer, bool>();
        }

        /// <summary>
        /// Failed or incomplete entries stay in the map with their attempt counts and still count
        /// toward MaximumBodies.
        /// </summary>
        private static readonly Dictionary<NPC, Visual> visuals =
            new Dictionary<NPC, Visual>();

        internal const int MaximumBodies = 768;
        /// <summary>
        /// An eye with more children than this is rejected as not the expected native eye.
        /// </summary>
        private const int MaximumEyeChildren = 16;
        private static readonly FieldInfo Left = AccessTools.Field(typeof(NPCEyes),
            "eyeLeft");
        private static readonly FieldInfo Right = AccessTools.Field(typeof(NPCEyes),
            "eyeRight");
        private static readonly FieldInfo Head = AccessTools.Field(typeof(NPCEyes),
            "headTransform");
        /// <summary>
        /// Created lazily from the first proven native material and shared by every mark; only
        /// Dispose destroys it.
        /// </summary>
        private static Material crossMaterial;

        internal static void Observe(NPC npc, bool dead)
        {
            // A true null reference is ignored, while a destroyed Unity object, which compares
            // equal to null without being a null reference, still reaches Remove so its entry is
            // dropped.
            if (ReferenceEquals(npc, null))
                return;
            if (npc == null || !dead || !npc.gameObject.activeInHierarchy)
            {
                Remove(npc);
                return;
            }

            Visual existing;
            if (visuals.TryGetValue(npc, out existing))
            {
                // Same NetId and parent means the same body. A complete entry is only maintained;
                // an incomplete one is retried only below three attempts and once RetryAt has
                // passed.
                if (existing.NetId == npc.netId && existing.Parent == npc.transform.parent)
                {
                    if (existing.Objects.Count == 2)
                    {
                        Maintain(npc);
                        return;
                    }
                    if (existing.Attempts >= 3 ||
                        Time.unscaledTime < existing.RetryAt)
                        return;
                }
                else
                {
                    Remove(npc);
                    existing = null;
                }
            }

            // Without the reflected private fields no eye can be found, so nothing is built.
            if (Left == null || Right == null || Head == null)
                return;

            if (existing == null)
            {
                // The cap applies only to new entries; an existing entry may still retry when the
                // map is full.
                if (visuals.Count >= MaximumBodies)
                    return;
                existing = new Visual
                {
                    NetId = npc.netId,
                    Parent = npc.transform.parent
                };
                visuals.Add(npc, existing);
            }

            // The attempt is counted before any check, so early returns and exceptions each use
            // one up. A first try at time t allows a second no earlier than t+0.5 and a third no
            // earlier than t+1.0, then none.
            existing.Attempts++;
            existing.RetryAt = Time.unscaledTime + 0.5f;
            try
            {
                var eyes = npc.GetComponentInChildren<NPCEyes>(true);
                var head = eyes == null ? null : Head.GetValue(eyes) as Transform;
                var left = eyes == null ? null : Left.GetValue(eyes) as Transform;
                var right = eyes == null ? null : Right.GetValue(eyes) as Transform;
                // The head must belong to this NPC, and the two eyes must be distinct and each
                // pass ValidEye; a failure leaves the entry incomplete for a later retry.
                if (head == null || !head.IsChildOf(npc.transform) ||
                    left == right || !ValidEye(left, head) ||
                    !ValidEye(right, head))
                    return;

                // If the right eye fails after the left one succeeded, Release destroys the left
                // mark and re-enables its hidden renderers.
                if (!AttachEye(left, existing) || !AttachEye(right, existing))
                {
                    Release(existing);
                    return;
                }
                // Originals are captured only after both eyes attach, so Release restores eye
                // state and rotation only for builds that got this far.
                existing.Eyes = eyes;
                existing.EyesEnabled = eyes.enabled;
                existing.LeftEye = left;
                existing.RightEye = right;
                existing.LeftRotation = left.localRotation;
                existing.RightRotation = right.localRotation;

                // The glasses renderer is hidden only when path, mesh name and material all match,
                // and it joins Pupils so Release restores it.
                var glasses = head.Find("Cosmetics/Floor3/NPC_Floor3_Glasses");
                var glassesMesh = glasses == null ? null :
                    glasses.GetComponent<MeshFilter>();
                var renderer = glasses == null ? null :
                    glasses.GetComponent<Renderer>();
                if (glassesMesh != null && glassesMesh.sharedMesh != null &&
                    glassesMesh.sharedMesh.name == "NPC_Floor3_Glasses" &&
                    renderer != null && NativeMaterial(renderer.sharedMaterial,
                        "Casino_MasterTexture"))
                {
                    existing.Pupils.Add(renderer, renderer.enabled);
                    renderer.enabled = false;
                }

                // The owner component is added last, so its per-frame and teardown hooks only
                // exist for a fully built entry.
                existing.Owner = npc.gameObject.AddComponent<PoliceDeadEyeOwner>();
                existing.Owner.Npc = npc;
                Maintain(npc);
            }
            catch
            {
                // Any exception undoes the partial work but keeps the entry and its attempt count.
                Release(existing);
            }
        }

        /// <summary>
        /// Accepts an eye only if it sits under the head, has at most 16 children, and carries a
        /// Sphere mesh with an M_White material and bounds that CrossMesh accepts.
        /// </summary>
        private static bool ValidEye(Transform eye, Transform head)
        {
            if (eye == null || !eye.IsChildOf(head) ||
                eye.childCount > MaximumEyeChildren)
                return false;
            var mesh = eye.GetComponent<MeshFilter>();
            var renderer = eye.GetComponent<Renderer>();
            return mesh != null && mesh.sharedMesh != null &&
                mesh.sharedMesh.name == "Sphere" &&
                renderer != null && renderer.sharedMaterial != null &&
                NativeMaterial(renderer.sharedMaterial, "M_White") &&
                Usable(mesh.sharedMesh.bounds);
        }

        /// <summary>
        /// Compares a material name after stripping up to four trailing " (Instance)" or " (Clone)"
        /// suffixes. For example, "M_Black (Instance) (Clone)" becomes "M_Black (Instance)", then
        /// "M_Black", and matches; any other ending fails at once.
        /// </summary>
        private static bool NativeMaterial(Material material, string name)
        {
            if (material == null)
                return false;
            string candidate = material.name;
            for (int i = 0; i < 4 && candidate != null; i++)
            {
                if (candidate == name)
                    return true;
                string suffix = candidate.EndsWith(" (Instance)",
                        StringComparison.Ordinal) ? " (Instance)" :
                    candidate.EndsWith(" (Clone)", StringComparison.Ordinal) ? " (Clone)" : null;
                if (suffix == null)
                    return false;
                candidate = candidate.Substring(0,
                    candidate.Length - suffix.Length);
            }
            return candidate == name;
        }

        /// <summary>
        /// Scans the eye's direct children for EyeBall (Head mesh, M_BlackSec) and EyeBall (1) or
        /// (2) (Sphere mesh, M_Black); every match is hidden later. It needs at least one EyeBall
        /// and no more than three matches, otherwise it returns false before changing anything.
        /// </summary>
        private static bool AttachEye(Transform eye, Visual visual)
        {
            Material proven = null;
            bool found = false;
            var pupils = new List<Renderer>(3);
            for (int i = 0; i < eye.childCount; i++)
            {
                var child = eye.GetChild(i);
                bool sclera = child.name == "EyeBall";
                bool pupil = child.name == "EyeBall (1)" || child.name == "EyeBall (2)";
                if (!sclera && !pupil)
                    continue;
                var mesh = child.GetComponent<MeshFilter>();
                var renderer = child.GetComponent<Renderer>();
                if (mesh == null || mesh.sharedMesh == null ||
                    renderer == null || renderer.sharedMaterial == null ||
                    sclera && mesh.sharedMesh.name != "Head" ||
                    sclera && !NativeMaterial(renderer.sharedMaterial, "M_BlackSec") ||
                    pupil && mesh.sharedMesh.name != "Sphere" ||
                    pupil && !NativeMaterial(renderer.sharedMaterial, "M_Black"))
                    continue;
                pupils.Add(renderer);
                if (sclera)
                    found = true;
                // A pupil's material overrides the sclera's, so the copied mark material comes
                // from M_Black whenever a pupil matched.
                if (proven == null || pupil)
                    proven = renderer.sharedMaterial;
            }
            if (!found || proven == null || pupils.Count > 3)
                return false;
            // ValidEye already checked this mesh and its bounds, so CrossMesh does not throw here.
            var eyeMesh = eye.GetComponent<MeshFilter>().sharedMesh;
            var mark = CrossMesh(eyeMesh.bounds);
            // The mesh and object are recorded before further setup, so Release can destroy them
            // if a later step throws.
            visual.Meshes.Add(mark);

            var markObject = new GameObject("ItsThePolice dead-eye X");
            visual.Objects.Add(markObject);
            // Same layer here and the same rendering layer mask below as the eye, so the mark is
            // culled and rendered like the eye.
            markObject.layer = eye.gameObject.layer;
            markObject.transform.SetParent(eye, false);
            markObject.AddComponent<MeshFilter>().sharedMesh = mark;
            var markRenderer = markObject.AddComponent<MeshRenderer>();
            visual.Marks.Add(markRenderer);
            if (crossMaterial == null)
            {
                // Copy of the native material, recoloured near-black with outline, wobble and
                // normal offset zeroed wherever the shader has those properties.
                var material = new Material(proven);
                material.name = "ItsThePolice opaque dead-eye black";
                crossMaterial = material;
                if (crossMaterial.HasProperty("_Color"))
                    crossMaterial.SetColor("_Color", new Color(.015f, .015f, .015f, 1f));
                if (crossMaterial.HasProperty("_BaseColor"))
                    crossMaterial.SetColor("_BaseColor", new Color(.015f, .015f, .015f, 1f));
                foreach (string name in new[] {"_EnableOutline", "_EnableWobble", "_NormalOffset"})
                    if (crossMaterial.HasProperty(name))
                        crossMaterial.SetFloat(name, 0f);
            }
            markRenderer.sharedMaterial = crossMaterial;
            markRenderer.renderingLayerMask = eye.GetComponent<Renderer>().renderingLayerMask;
            markRenderer.shadowCastingMode = ShadowCastingMode.Off;
            markRenderer.receiveShadows = false;
            // Pupils are hidden only once the mark exists, and each one's prior enabled state is
            // recorded first.
            foreach (var pupil in pupils)
            {
                visual.Pupils.Add(pupil, pupil.enabled);
                pupil.enabled = false;
            }
            return true;
        }

        /// <summary>
        /// Reapplies the dead look every LateUpdate, overriding whatever the game set that frame:
        /// NPCEyes stays disabled, eyes face forward locally, hidden renderers stay off, and marks
        /// stay active and enabled. Incomplete entries are skipped.
        /// </summary>
        internal static void Maintain(NPC npc)
        {
            Visual visual;
            if (npc == null || !visuals.TryGetValue(npc, out visual) ||
                visual.Objects.Count != 2)
                return;
            if (visual.Eyes != null && visual.Eyes.enabled)
                visual.Eyes.enabled = false;
            if (visual.LeftEye != null)
                visual.LeftEye.localRotation = Quaternion.identity;
            if (visual.RightEye != null)
                visual.RightEye.localRotation = Quaternion.identity;
            foreach (var pupil in visual.Pupils.Keys)
                if (pupil != null && pupil.enabled)
                    pupil.enabled = false;
            foreach (var markObject in visual.Objects)
                if (markObject != null && !markObject.activeSelf)
                    markObject.SetActive(true);
            foreach (var mark in visual.Marks)
                if (mark != null && !mark.enabled)
                    mark.enabled = true;
            PoliceAppearance.SetDeadEyes(npc, true);
        }

        /// <summary>
        /// Builds two crossing strips over the front of the ellipsoid that fits the bounds. For
        /// each diagonal, 17 samples t run from -0.6 to 0.6 in steps of 0.075. Each sample gives
        /// two vertices offset by ±0.085 across the strip, 68 vertices in total.
        /// </summary>
        internal static Mesh CrossMesh(Bounds bounds)
        {
            if (!Usable(bounds))
                throw new ArgumentException("Unsupported native eye bounds.");
            var extents = bounds.extents;
            var vertices = new List<Vector3>(68);
            var normals = new List<Vector3>(68);
            var triangles = new List<int>(384);

            for (int strip = 0; strip < 2; strip++)
            {
                int stripStart = vertices.Count;
                float verticalSign = strip == 0 ? 1f : -1f;
                for (int i = 0; i <= 16; i++)
                {
                    float t = -0.6f + i * 0.075f;
                    for (int edge = 0; edge < 2; edge++)
                    {
                        float offset = edge == 0 ? -0.085f : 0.085f;
                        float w = t + offset;
                        float v = verticalSign * (t - offset);
                        // Depth follows the unit sphere and is then scaled by the extents and
                        // pushed out by 3.5% of extents.z so the X sits just above the surface. At
                        // t=0 on the first edge, w=-0.085, v=0.085 and z≈0.9928.
                        float z = Mathf.Sqrt(Mathf.Max(0f, 1f - w * w - v * v));
                        vertices.Add(bounds.center + new Vector3(w * extents.x,
                            v * extents.y, z * extents.z + extents.z * 0.035f));
                        // Ellipsoid normal at that point: the gradient (w/ex, v/ey, z/ez),
                        // normalised.
                        normals.Add(new Vector3(w / extents.x, v / extents.y,
                            z / extents.z).normalized);
                    }
                    if (i > 0)
                    {
                        // Each pair of neighbouring samples forms a quad written as two triangles
                        // in both windings, so the strip shows from either side: 16 quads × 2
                        // strips × 12 indices = 384.
                        int q = stripStart + (i - 1) * 2;
                        triangles.AddRange(new[] {q, q + 1, q + 2,
                            q + 1, q + 3, q + 2, q + 2, q + 1, q,
                            q + 2, q + 3, q + 1});
                    }
                }
            }
            var mesh = new Mesh { name = "ItsThePolice curved dead-eye X" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetNormals(normals);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Every size component must be finite and strictly between 0.01 and 4, and the centre must
        /// be finite.
        /// </summary>
        private static bool Usable(Bounds bounds)
        {
            var size = bounds.size;
            var center = bounds.center;
            return Finite(size.x) && Finite(size.y) && Finite(size.z) &&
                Finite(center.x) && Finite(center.y) && Finite(center.z) &&
                size.x > .01f && size.y > .01f && size.z > .01f &&
                size.x < 4f && size.y < 4f && size.z < 4f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static void Remove(NPC npc)
        {
            if (ReferenceEquals(npc, null))
                return;
            Visual visual;
            if (!visuals.TryGetValue(npc, out visual))
                return;
            // The entry is removed from the map first, so any call back into Remove during
            // teardown finds nothing.
            visuals.Remove(npc);
            Release(visual);
            // SetDeadEyes is skipped for an NPC that has already been destroyed.
            if (npc != null)
                PoliceAppearance.SetDeadEyes(npc, false);
        }

        private static void Release(Visual visual)
        {
            // Only things still disabled are put back, so a renderer the game re-enabled meanwhile
            // stays enabled.
            if (visual.Eyes != null && !visual.Eyes.enabled)
                visual.Eyes.enabled = visual.EyesEnabled;
            if (visual.LeftEye != null)
                visual.LeftEye.localRotation = visual.LeftRotation;
            if (visual.RightEye != null)
                visual.RightEye.localRotation = visual.RightRotation;
            visual.Eyes = null;
            visual.LeftEye = null;
            visual.RightEye = null;
            foreach (var pupil in visual.Pupils)
                if (pupil.Key != null && !pupil.Key.enabled)
                    pupil.Key.enabled = pupil.Value;
            visual.Pupils.Clear();
            if (visual.Owner != null)
            {
                // Npc is cleared first, so the owner's OnDisable and OnDestroy do not call Remove
                // again.
                visual.Owner.Npc = null;
                UnityEngine.Object.Destroy(visual.Owner);
            }
            visual.Owner = null;
            foreach (var markObject in visual.Objects)
                if (markObject != null)
                {
                    // Deactivated at once because Destroy only takes effect at the end of the
                    // frame.
                    markObject.SetActive(false);
                    UnityEngine.Object.Destroy(markObject);
                }
            foreach (var generated in visual.Meshes)
                if (generated != null)
                    UnityEngine.Object.Destroy(generated);
            // Empty lists make the entry incomplete, so Maintain ignores it and Observe may
            // rebuild it.
            visual.Objects.Clear();
            visual.Marks.Clear();
            visual.Meshes.Clear();
        }

        internal static void Dispose()
        {
            // Iterates over a copy of the keys because Remove edits the dictionary.
            foreach (var npc in new List<NPC>(visuals.Keys))
                Remove(npc);
            visuals.Clear();
            if (crossMaterial != null)
                UnityEngine.Object.Destroy(crossMaterial);
            crossMaterial = null;
        }
    }

    /// <summary>
    /// Lives on the NPC's GameObject, so the NPC's lifecycle drives cleanup: disabling or
    /// destroying it removes the marks and restores the eyes.
    /// </summary>
    internal sealed class PoliceDeadEyeOwner : MonoBehaviour
    {
        internal NPC Npc;

        private void LateUpdate()
        {
            if (Npc != null)
                PoliceDeadEyes.Maintain(Npc);
        }

        private void OnDisable()
        {
            if (!ReferenceEquals(Npc, null))
                PoliceDeadEyes.Remove(Npc);
        }

        private void OnDestroy()
        {
            if (!ReferenceEquals(Npc, null))
                PoliceDeadEyes.Remove(Npc);
        }
    }

    internal sealed class PoliceElevatorEntry
    {
        internal Transform Holder;
        internal int FloorIndex;
        internal Vector3[] Positions;
        internal Quaternion Rotation;
    }
}
