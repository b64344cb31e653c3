/*
 * Generates small three-submesh meshes from boxes, cylinders, rings and stars. Each public factory
 * creates a Builder and adds primitives tagged with material index 0, 1 or 2. It then calls
 * Builder.Mesh, which writes one submesh per index, can rescale every vertex to fit a target
 * Bounds, and recomputes normals and tangents. Accessory builds from fixed constants and then fits
 * the result; the other factories place shapes directly from supplied head, eye, body or hand
 * positions. RenderObject wraps a finished mesh in a shadow-casting GameObject whose material
 * array is indexed by those submeshes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItsThePolice
{
    /// <summary>
    /// Builds the small low-poly police gear forms.
    /// </summary>
    internal static class PoliceGeometry
    {
        /// <summary>
        /// Accumulates unshared vertices, so after RecalculateNormals every face gets its own flat
        /// normal. Each primitive's material argument selects one of three triangle lists, so it
        /// must be 0, 1 or 2.
        /// </summary>
        sealed class Builder
        {
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>() };
            public void Box(Vector3 center, Vector3 size, int material) { Box(center, size, material, Quaternion.identity); }
            public void Box(Vector3 center, Vector3 size, int material, Quaternion rotation)
            {
                Vector3[] p = new Vector3[8];
                // Bits of i pick the corner's sign per axis (bit 0 for x, bit 1 for y, bit 2 for
                // z): i = 5, binary 101, gives (+0.5, -0.5, +0.5) scaled by size, then rotated
                // about center.
                for (int i = 0; i < 8; i++)
                    p[i] = center + rotation * Vector3.Scale(size, new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -.5f : .5f, (i & 4) == 0 ? -.5f : .5f));
                // Faces are wound clockwise as seen from outside, the front-face order Unity uses,
                // so every face points out of the box.
                Quad(p[4], p[5], p[7], p[6], material); Quad(p[1], p[0], p[2], p[3], material);
                Quad(p[0], p[4], p[6], p[2], material); Quad(p[5], p[1], p[3], p[7], material);
                Quad(p[6], p[7], p[3], p[2], material); Quad(p[0], p[1], p[5], p[4], material);
            }
            public void Cylinder(Vector3 center, Vector3 size, int count, int material) { Cylinder(center, size, count, material, Quaternion.identity); }
            /// <summary>
            /// Like Cylinder but without rotation, and the bottom ring's radii are multiplied by
            /// baseScale: with 0.86 the base is 86% of the top's width, so the shape widens upward.
            /// </summary>
            public void FlaredCylinder(Vector3 center, Vector3 size, float baseScale, int count, int material)
            {
                for (int i = 0; i < count; i++)
                {
                    float a = i * Mathf.PI * 2f / count, b = (i + 1) * Mathf.PI * 2f / count;
                    Vector3 bl = center + new Vector3(Mathf.Cos(a) * size.x * baseScale, -size.y / 2f, Mathf.Sin(a) * size.z * baseScale);
                    Vector3 br = center + new Vector3(Mathf.Cos(b) * size.x * baseScale, -size.y / 2f, Mathf.Sin(b) * size.z * baseScale);
                    Vector3 tl = center + new Vector3(Mathf.Cos(a) * size.x, size.y / 2f, Mathf.Sin(a) * size.z);
                    Vector3 tr = center + new Vector3(Mathf.Cos(b) * size.x, size.y / 2f, Mathf.Sin(b) * size.z);
                    Quad(br, bl, tl, tr, material);
                    Triangle(center + Vector3.up * size.y / 2f, tr, tl, material);
                    Triangle(center - Vector3.up * size.y / 2f, bl, br, material);
                }
            }
            /// <summary>
            /// Builds a flat washer of count segments whose x and z outer radii come from size and
            /// whose inner radii are thickness smaller; size.y is its height.
            /// </summary>
            public void Ring(Vector3 center, Vector3 size, float thickness, int count, int material)
            {
                // Inner radii are clamped to 0.001, so a thickness at or above the radius still
                // leaves a thin inner wall rather than a negative radius.
                float innerX = Mathf.Max(.001f, size.x - thickness), innerZ = Mathf.Max(.001f, size.z - thickness);
                for (int i = 0; i < count; i++)
                {
                    float a = i * Mathf.PI * 2f / count, b = (i + 1) * Mathf.PI * 2f / count;
                    Vector3 o0 = center + new Vector3(Mathf.Cos(a) * size.x, -size.y / 2f, Mathf.Sin(a) * size.z);
                    Vector3 o1 = center + new Vector3(Mathf.Cos(b) * size.x, -size.y / 2f, Mathf.Sin(b) * size.z);
                    Vector3 i0 = center + new Vector3(Mathf.Cos(a) * innerX, -size.y / 2f, Mathf.Sin(a) * innerZ);
                    Vector3 i1 = center + new Vector3(Mathf.Cos(b) * innerX, -size.y / 2f, Mathf.Sin(b) * innerZ);
                    // The offset is the full height, so each segment spans from size.y/2 below
                    // center to size.y/2 above it.
                    Vector3 top = Vector3.up * size.y;
                    // Each segment adds four quads: outer wall, inner wall, top face and bottom
                    // face.
                    Quad(o1, o0, o0 + top, o1 + top, material); Quad(i0, i1, i1 + top, i0 + top, material);
                    Quad(o0 + top, i0 + top, i1 + top, o1 + top, material); Quad(o1, i1, i0, o0, material);
                }
            }
            public void Star(Vector3 center, Vector3 size, int material)
            {
                Vector3[] f = new Vector3[10], b = new Vector3[10];
                for (int i = 0; i < 10; i++)
                {
                    // Ten rim points start straight up at 90 degrees and step 36 degrees; even
                    // indices sit at half the size and odd ones at 0.22 of it, which gives five
                    // tips.
                    float a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                    float r = ((i & 1) == 0) ? .5f : .22f;
                    Vector3 point = center + new Vector3(Mathf.Cos(a) * size.x * r, Mathf.Sin(a) * size.y * r, 0f);
                    f[i] = point + new Vector3(0f, 0f, size.z / 2f);
                    b[i] = point - new Vector3(0f, 0f, size.z / 2f);
                }
                for (int i = 0; i < 10; i++)
                {
                    int n = (i + 1) % 10;
                    // Front and back faces are fans around the centre at plus and minus size.z/2,
                    // and a quad joins each rim edge between them.
                    Triangle(center + new Vector3(0f, 0f, size.z / 2f), f[i], f[n], material);
                    Triangle(center - new Vector3(0f, 0f, size.z / 2f), b[n], b[i], material);
                    Quad(f[n], f[i], b[i], b[n], material);
                }
            }
            /// <summary>
            /// size.x and size.z are radii and size.y the full height along the rotated axis.
            /// Quaternion.Euler(90, 0, 0) turns that axis from up to forward, so size.x then spans
            /// sideways and size.z spans vertically.
            /// </summary>
            public void Cylinder(Vector3 center, Vector3 size, int count, int material, Quaternion rotation)
            {
                for (int i = 0; i < count; i++)
                {
                    float a = i * Mathf.PI * 2f / count, b = (i + 1) * Mathf.PI * 2f / count;
                    Vector3 bl = center + rotation * new Vector3(Mathf.Cos(a) * size.x, -size.y / 2f, Mathf.Sin(a) * size.z);
                    Vector3 br = center + rotation * new Vector3(Mathf.Cos(b) * size.x, -size.y / 2f, Mathf.Sin(b) * size.z);
                    Vector3 tl = bl + rotation * Vector3.up * size.y, tr = br + rotation * Vector3.up * size.y;
                    Quad(br, bl, tl, tr, material);
                    Triangle(center + rotation * Vector3.up * size.y / 2f, tr, tl, material);
                    Triangle(center - rotation * Vector3.up * size.y / 2f, bl, br, material);
                }
            }
            /// <summary>
            /// Adds four fresh vertices with fixed UV corners and splits the quad along its a–c
            /// diagonal into two triangles of the chosen submesh.
            /// </summary>
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int material)
            {
                int s = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.one); uv.Add(Vector2.up);
                triangles[material].AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            void Triangle(Vector3 a, Vector3 b, Vector3 c, int material)
            {
                int s = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                uv.Add(Vector2.zero); uv.Add(Vector2.right); uv.Add(Vector2.up);
                triangles[material].AddRange(new[] { s, s + 1, s + 2 });
            }
            /// <summary>
            /// Every mesh gets three submeshes even when a triangle list is empty, so three-entry
            /// material arrays always line up.
            /// </summary>
            public Mesh Mesh(string name, Bounds? fit)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(vertices); mesh.SetUVs(0, uv);
                mesh.subMeshCount = triangles.Length;
                for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
                mesh.RecalculateBounds();
                // Fitting scales each axis separately so the built bounds map onto the target. The
                // cap from Accessory spans 0.84 in x, so a 0.42-wide target gives an x factor of
                // 0.5 around the new centre.
                if (fit.HasValue)
                {
                    Bounds from = mesh.bounds, to = fit.Value;
                    Vector3 factor = new Vector3(
                        to.size.x / Mathf.Max(.001f, from.size.x),
                        to.size.y / Mathf.Max(.001f, from.size.y),
                        to.size.z / Mathf.Max(.001f, from.size.z));
                    for (int i = 0; i < vertices.Count; i++)
                        vertices[i] = to.center + Vector3.Scale(vertices[i] - from.center, factor);
                    mesh.SetVertices(vertices);
                    mesh.RecalculateBounds();
                }
                // Normals and tangents are computed only after fitting, so they match the scaled
                // shape.
                mesh.RecalculateNormals(); mesh.RecalculateTangents();
                return mesh;
            }
        }

        /// <summary>
        /// The caller's material array is assigned as given; entry i is used for submesh i.
        /// </summary>
        public static GameObject RenderObject(string name, Mesh mesh, Material[] materials)
        {
            var gameObject = new GameObject(name);
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            return gameObject;
        }

        /// <summary>Small native-space kepi and glasses forms.</summary>
        public static Mesh Accessory(CosmeticType type, Bounds nativeBounds)
        {
            Builder b = new Builder();
            if (type == CosmeticType.PoliceCap)
            {
                b.FlaredCylinder(new Vector3(0f, .03f, 0f), new Vector3(.42f, .18f, .37f), .86f, 12, 0);
                b.Cylinder(new Vector3(0f, -.065f, 0f), new Vector3(.37f, .035f, .33f), 12, 2);
                b.Box(new Vector3(0f, -.075f, .29f), new Vector3(.65f, .035f, .35f), 2);
                b.Star(new Vector3(0f, .025f, .355f), new Vector3(.105f, .105f, .025f), 1);
                b.Box(new Vector3(0f, -.047f, .375f), new Vector3(.34f, .018f, .018f), 1);
            }
            else if (type == CosmeticType.TacticalGoggles)
            {
                b.Cylinder(new Vector3(-.18f, 0f, 0f), new Vector3(.145f, .03f, .115f), 8, 2, Quaternion.Euler(90, 0, 0));
                b.Cylinder(new Vector3(.18f, 0f, 0f), new Vector3(.145f, .03f, .115f), 8, 2, Quaternion.Euler(90, 0, 0));
                b.Box(Vector3.zero, new Vector3(.12f, .022f, .028f), 1);
                b.Box(new Vector3(-.32f, .035f, -.16f), new Vector3(.025f, .025f, .32f), 2);
                b.Box(new Vector3(.32f, .035f, -.16f), new Vector3(.025f, .025f, .32f), 2);
                b.Box(new Vector3(-.18f, .105f, .022f), new Vector3(.25f, .02f, .025f), 1);
                b.Box(new Vector3(.18f, .105f, .022f), new Vector3(.25f, .02f, .025f), 1);
            }
            else
            {
                b.Box(new Vector3(-.16f, 0f, 0f), new Vector3(.29f, .11f, .075f), 2, Quaternion.Euler(0, 0, -10));
                b.Box(new Vector3(.16f, 0f, 0f), new Vector3(.29f, .11f, .075f), 2, Quaternion.Euler(0, 0, 10));
                b.Box(new Vector3(-.285f, -.025f, -.01f), new Vector3(.10f, .075f, .06f), 2, Quaternion.Euler(0, 0, -25));
                b.Box(new Vector3(.285f, -.025f, -.01f), new Vector3(.10f, .075f, .06f), 2, Quaternion.Euler(0, 0, 25));
            }
            // The mesh name uses the enum value's name, for example "PoliceCap Police Mesh".
            return b.Mesh(type + " Police Mesh", nativeBounds);
        }

        /// <summary>Native head and eye dimensions for wearable officer gear.</summary>
        public static Mesh OfficerAccessory(CosmeticType type, Bounds head, Bounds eyes)
        {
            Builder b = new Builder();
            Vector3 center = head.center;
            float width = head.size.x, height = head.size.y, depth = head.size.z;
            if (type == CosmeticType.PoliceCap)
            {
                b.FlaredCylinder(center + new Vector3(0f, height * .48f, 0f), new Vector3(width * .53f, height * .22f, depth * .48f), .87f, 12, 0);
                b.Cylinder(center + new Vector3(0f, height * .37f, 0f), new Vector3(width * .46f, height * .035f, depth * .42f), 12, 2);
                // The flat box sits forward of the head centre by 0.42 of the depth, so it
                // projects in front as a peak.
                b.Box(center + new Vector3(0f, height * .353f, depth * .42f), new Vector3(width * .85f, height * .03f, depth * .49f), 2);
                b.Star(center + new Vector3(0f, height * .46f, depth * .484f), new Vector3(width * .13f, height * .13f, depth * .022f), 1);
                b.Box(center + new Vector3(0f, height * .393f, depth * .425f), new Vector3(width * .47f, height * .018f, depth * .025f), 1);
            }
            else if (type == CosmeticType.TacticalGoggles)
            {
                // Size the visor from the eye bounds, but large enough to read
                // at gameplay scale.
                float visorWidth = Mathf.Max(width * .35f, eyes.size.x * .515f);
                float visorHeight = Mathf.Max(height * .29f, eyes.size.y * 1.03f);
                float lensOffsetX = eyes.size.x * .255f;
                float lensY = eyes.center.y;
                // Lenses sit just in front of the eye bounds; straps run from there back to a
                // point slightly in front of the head centre.
                float frontZ = eyes.max.z + depth * .015f;
                float rearZ = center.z + depth * .11f;
                float sideX = width * .46f;
                // side takes only -1 and +1, mirroring each part across the head centre.
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 lens = new Vector3(center.x + side * lensOffsetX, lensY, frontZ);
                    b.Cylinder(lens, new Vector3(visorWidth * .535f, depth * .023f, visorHeight * .535f), 12, 1, Quaternion.Euler(90, 0, 0));
                    b.Cylinder(lens + new Vector3(0f, 0f, depth * .014f), new Vector3(visorWidth * .5f, depth * .025f, visorHeight * .5f), 12, 2, Quaternion.Euler(90, 0, 0));
                    b.Box(new Vector3(center.x + side * sideX, lensY + visorHeight * .38f, (frontZ + rearZ) * .5f), new Vector3(width * .03f, height * .03f, frontZ - rearZ), 2);
                }
                b.Box(new Vector3(center.x, lensY + visorHeight * .18f, frontZ), new Vector3(width * .15f, height * .035f, depth * .035f), 1);
            }
            else
            {
                // The remaining types get two tilted pairs of boxes a quarter of the head height
                // below centre, placed toward the front of the head.
                float baseY = center.y - height * .25f;
                for (int side = -1; side <= 1; side += 2)
                {
                    float sideOffset = width * .125f;
                    // The expression is constant: 0.5 × sqrt(1 − 0.5625) ≈ 0.331 of the depth, so
                    // a 0.3-deep head puts the boxes about 0.099 ahead of centre.
                    float sleeveOffset = depth * .5f * Mathf.Sqrt(Mathf.Max(.01f, 1f - .75f * .75f));
                    b.Box(new Vector3(center.x + side * sideOffset, baseY, center.z + sleeveOffset), new Vector3(width * .28f, height * .095f, depth * .07f), 2, Quaternion.Euler(0, side * 18, side * 8));
                    b.Box(new Vector3(center.x + side * width * .25f, baseY - height * .022f, center.z + depth * .345f), new Vector3(width * .11f, height * .075f, depth * .065f), 2, Quaternion.Euler(0, side * 32, side * 22));
                }
            }
            return b.Mesh("Native-fitted officer " + type, null);
        }

        /// <summary>Compact police body armor/uniform for the helper visual mesh.</summary>
        public static Mesh UniformVest(float width, float height)
        {
            Builder b = new Builder();
            b.Box(Vector3.zero, new Vector3(width, height, width * .46f), 0);
            b.Box(new Vector3(0f, -height * .38f, width * .005f), new Vector3(width * 1.02f, height * .075f, width * .48f), 2);
            b.Box(new Vector3(-width * .22f, height * .18f, width * .24f), new Vector3(width * .11f, height * .15f, .014f), 1);
            b.Box(new Vector3(width * .2f, height * .12f, width * .24f), new Vector3(width * .24f, height * .11f, .014f), 0);
            b.Box(new Vector3(width * .2f, height * .2f, width * .25f), new Vector3(width * .23f, height * .025f, .014f), 1);
            b.Box(new Vector3(-width * .4f, height * .44f, 0f), new Vector3(width * .16f, height * .055f, width * .48f), 1);
            b.Box(new Vector3(width * .4f, height * .44f, 0f), new Vector3(width * .16f, height * .055f, width * .48f), 1);
            // Three buttons at 0.28, 0.11 and −0.06 of the height, down the front centre line.
            for (int i = 0; i < 3; i++)
                b.Box(new Vector3(0, height * (.28f - i * .17f), width * .24f), new Vector3(.018f, .018f, .014f), 1);
            return b.Mesh("Low-poly police uniform", null);
        }

        /// <summary>Give the pistol-wrist sleeve and hand native arm form.</summary>
        public static Mesh SidearmSleeve(Bounds body, Vector3 hand)
        {
            Builder b = new Builder();
            float width = body.size.x, height = body.size.y;
            // The outer point's z is taken from the hand, set back by 0.07 of the body depth, so
            // the forearm stays behind the hand.
            Vector3 outer = new Vector3(body.center.x + width * .31f, body.center.y + height * .26f, hand.z - body.size.z * .07f);
            // Keep the native-scale forearm behind the hand so the wrist reads
            // as a sleeve rather than as a detached loop around the weapon.
            b.Box((outer + hand) * .5f, new Vector3(width * .17f, height * .2f, body.size.z * .19f), 0, Quaternion.Euler(-18f, 0f, -8f));
            b.Box(hand + new Vector3(0f, height * .025f, body.size.z * .028f), new Vector3(width * .145f, height * .11f, body.size.z * .16f), 1);
            return b.Mesh("Native-frame police sleeve and hand", null);
        }

        /// <summary>Simple raised arms for the plain rigid-body fallback.</summary>
        public static Mesh PanicArms(float width, float height)
        {
            Builder b = new Builder();
            b.Box(new Vector3(-width * .55f, height * .25f, 0), new Vector3(.11f, height, .11f), 0, Quaternion.Euler(0, 0, -18));
            b.Box(new Vector3(width * .55f, height * .25f, 0), new Vector3(.11f, height, .11f), 0, Quaternion.Euler(0, 0, 18));
            b.Box(new Vector3(-width * .7f, height * .83f, 0), new Vector3(.14f, .18f, .07f), 1);
            b.Box(new Vector3(width * .7f, height * .83f, 0), new Vector3(.14f, .18f, .07f), 1);
            return b.Mesh("Low-poly raised arms and hands", null);
        }

        /// <summary>Tiny star, badge, button and belt details on the officer body.</summary>
        public static Mesh UniformInsignia(Bounds bounds)
        {
            Builder b = new Builder();
            float width = bounds.size.x, height = bounds.size.y, front = bounds.max.z + .012f;
            b.Star(new Vector3(bounds.center.x - width * .2f, bounds.center.y + height * .21f, front), new Vector3(width * .13f, height * .09f, .018f), 1);
            b.Box(new Vector3(bounds.center.x + width * .19f, bounds.center.y + height * .21f, front), new Vector3(width * .19f, height * .025f, .016f), 1);
            // Buttons sit at 0.23, 0.12 and 0.01 of the height above the bounds centre.
            for (int i = 0; i < 3; i++)
                b.Box(new Vector3(bounds.center.x, bounds.center.y + height * (.23f - i * .11f), front), new Vector3(.018f, .018f, .012f), 1);
            // The ring's outer radius is 0.485 of each horizontal size, just inside the
            // half-extent of 0.5, and 0.018 thick. It is centred on the bounds in z, so it wraps
            // the body rather than sitting on the front.
            b.Ring(new Vector3(bounds.center.x, bounds.center.y - height * .17f, bounds.center.z), new Vector3(width * .485f, height * .045f, bounds.size.z * .485f), .018f, 12, 2);
            return b.Mesh("Police badge buttons and belt", null);
        }
    }
}
