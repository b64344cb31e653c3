/*
 * Turns cosmetic entries into Unity meshes by two routes. Procedural items are assembled by
 * Builder from boxes, bars, cylinders, rings, spheres and extruded outlines, sorted into three
 * material lists, then placed by Fit into a slot's bounds and converted by ToMesh into a Mesh with
 * three submeshes. Native shirt meshes are read back into the same MeshDefinition form and checked
 * by ValidateSurface. They are then either cut down to the triangles inside a fixed UV window, or
 * overlaid with block-letter text that SurfacePrint clips from the shirt's own triangles and lifts
 * just off the surface. Limits are enforced by throwing: outputs above 16384 vertices, empty
 * geometry, non-finite bounds or shirt data, and shapes or glyph characters without a recipe all
 * raise exceptions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ItsThePolice
{
    public static class BonusCosmeticGeometry
    {
        /// <summary>
        /// Each horn-base sphere has this radius and sits this far from X = 0, so the pair touch at
        /// the centre plane. The Y and Z constants give their shared centre height and depth.
        /// </summary>
        public const double UnicornSphereRadius = 0.095700072;
        public const double UnicornSphereY = 0.218289916;
        public const double UnicornSphereZ = 0.534036339;

        /// <summary>
        /// Uses Fit with details off, so the shape gets the per-slot uniform scale and anchoring.
        /// The mesh name is the entry name plus a fixed suffix.
        /// </summary>
        public static Mesh Build(BonusCosmeticEntry entry, Bounds bounds)
        {
            return ToMesh(entry.Name + " Cosmetic Mesh", Fit(Definition(entry), entry.Slot, bounds.center.x, bounds.center.y, bounds.center.z, bounds.size.x, bounds.size.y, bounds.size.z, false));
        }

        /// <summary>
        /// Uses Fit with details on, which always takes the per-axis mapping (source coordinate
        /// times bounds size plus centre). Build for a Clothing entry takes the same mapping, so
        /// with the same bounds the trim lines up with the coat mesh. DetailsDefinition throws for
        /// any entry whose slot is not Clothing.
        /// </summary>
        public static Mesh BuildDetails(BonusCosmeticEntry entry, Bounds bounds)
        {
            return ToMesh(entry.Name + " Uniform Details", Fit(DetailsDefinition(entry), entry.Slot, bounds.center.x, bounds.center.y, bounds.center.z, bounds.size.x, bounds.size.y, bounds.size.z, true));
        }

        /// <summary>
        /// Order matters here. NativeDefinition first checks readability and array sizes, then
        /// NativeShirtBodyDefinition validates the data and extracts the UV-window triangles. The
        /// result carries the native normals, so ToMesh sets them instead of recalculating.
        /// </summary>
        public static Mesh BuildNativeShirtBody(Mesh source)
        {
            return ToMesh("DFAC exact native Shirt 8 body and collar", NativeShirtBodyDefinition(NativeDefinition(source)));
        }

        /// <summary>
        /// The lettering is cut from the triangles of body itself, so body must be readable. The
        /// output is a separate overlay mesh, and body is not modified.
        /// </summary>
        public static Mesh BuildShirtLettering(Mesh body)
        {
            return ToMesh("DFAC lettering on native shirt surface", ShirtLetteringDefinition(NativeDefinition(body)));
        }

        /// <summary>
        /// Built in fixed coordinates; no Fit step or bounds are applied to these spheres.
        /// </summary>
        public static Mesh BuildUnicornBaseDetails()
        {
            return ToMesh("Red unicorn horn-base spheres", UnicornBaseDetailsDefinition());
        }

        /// <summary>
        /// Copies a Unity mesh into MeshDefinition form, putting every triangle under material 0.
        /// Unity's triangles property concatenates all submeshes, so submesh boundaries are lost
        /// here. Throws if the mesh is not CPU-readable, has fewer than 3 or more than 16384
        /// vertices, or lacks exactly one normal and one UV per vertex.
        /// </summary>
        private static MeshDefinition NativeDefinition(Mesh source)
        {
            if (source == null || !source.isReadable || source.vertexCount < 3 || source.vertexCount > 16384)
            {
                throw new InvalidOperationException("The audited native cosmetic mesh is unreadable or outside its budget.");
            }
            var vertices = source.vertices;
            var normalsIn = source.normals;
            var uvIn = source.uv;
            if (normalsIn.Length != vertices.Length || uvIn.Length != vertices.Length)
            {
                throw new InvalidOperationException("Native cosmetic surface data is incomplete.");
            }
            // These are parallel arrays indexed by vertex. Each UV is a two-element float array,
            // matching the layout Builder produces.
            var pointArray = new Point[vertices.Length];
            var normalArray = new Point[vertices.Length];
            var uvArray = new float[vertices.Length][];
            for (int i = 0; i < vertices.Length; i++)
            {
                pointArray[i] = new Point(vertices[i].x, vertices[i].y, vertices[i].z);
                normalArray[i] = new Point(normalsIn[i].x, normalsIn[i].y, normalsIn[i].z);
                uvArray[i] = new float[] { uvIn[i].x, uvIn[i].y };
            }
            // The two empty index arrays keep the three-material layout that ToMesh expects.
            return new MeshDefinition(pointArray, new[] { source.triangles, new int[0], new int[0] }, uvArray, normalArray);
        }

        /// <summary>
        /// Builds a Unity Mesh with exactly three submeshes, one per material index; empty
        /// submeshes are allowed. When Normals is null, as for Builder and Fit output, Unity
        /// computes them. Each Builder face owns its vertices, so computed normals come out flat
        /// per face. Tangents are computed last because they derive from the normals and UVs
        /// already set.
        /// </summary>
        private static Mesh ToMesh(string name, MeshDefinition geometry)
        {
            var mesh = new Mesh { name = name };
            var positions = new List<Vector3>(geometry.Vertices.Length);
            var uvs = new List<Vector2>(geometry.Vertices.Length);
            for (int i = 0; i < geometry.Vertices.Length; i++)
            {
                var point = geometry.Vertices[i];
                positions.Add(new Vector3(point.X, point.Y, point.Z));
                uvs.Add(new Vector2(geometry.UVs[i][0], geometry.UVs[i][1]));
            }
            mesh.SetVertices(positions);
            mesh.SetUVs(0, uvs);
            // subMeshCount has to be raised to three before SetTriangles can address submeshes 1
            // and 2.
            mesh.subMeshCount = 3;
            for (int material = 0; material < 3; material++)
            {
                mesh.SetTriangles(geometry.Triangles[material], material);
            }
            mesh.RecalculateBounds();
            if (geometry.Normals == null)
            {
                mesh.RecalculateNormals();
            }
            else
            {
                var normals = new List<Vector3>(geometry.Normals.Length);
                foreach (var normal in geometry.Normals)
                {
                    normals.Add(new Vector3(normal.X, normal.Y, normal.Z));
                }
                mesh.SetNormals(normals);
            }
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// Places a shape into a target box given by its centre (cx, cy, cz) and size. Throws on
        /// empty geometry, non-finite values or non-positive sizes. Clothing and detail meshes use
        /// a per-axis mapping that treats source coordinates as fractions of the box size. Every
        /// other slot uses one uniform scale with slot-specific anchors. Only positions change: the
        /// result reuses the source's triangle and UV arrays and has no normals, so ToMesh
        /// recalculates them.
        /// </summary>
        public static MeshDefinition Fit(MeshDefinition source, BonusCosmeticSlot slot, double cx, double cy, double cz, double width, double height, double depth, bool details)
        {
            if (source == null || source.Vertices.Length == 0)
            {
                throw new ArgumentException("Geometry is empty.");
            }
            foreach (var value in new[] { cx, cy, cz, width, height, depth })
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    throw new ArgumentException("Native bounds must be finite.");
                }
            }
            if (width <= 0 || height <= 0 || depth <= 0)
            {
                throw new ArgumentException("Native bounds must have positive dimensions.");
            }
            // These are the axis-aligned bounds of the source, used both to pick the scale and to
            // anchor shapes.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (var point in source.Vertices)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                minZ = Math.Min(minZ, point.Z);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
                maxZ = Math.Max(maxZ, point.Z);
            }
            var output = new Point[source.Vertices.Length];
            // The default uniform scale maps the source X span onto the target width. Spans are
            // floored at 0.001 so flat shapes never divide by zero. Example: width 0.5 over a
            // source span of 0.78 gives a scale of 0.641.
            double scale = width / Math.Max(0.001, maxX - minX);
            // Hair instead matches its source Z span to the target depth.
            if (slot == BonusCosmeticSlot.Hair)
            {
                scale = depth / Math.Max(0.001, maxZ - minZ);
            }
            else if (slot == BonusCosmeticSlot.Facewear)
            {
                // Facewear ignores its own span and divides the width by a fixed 0.775, so every
                // facewear shape gets the same scale for a given target. For example, width 0.31
                // gives a scale of 0.4.
                scale = width / 0.775;
            }
            // Per-axis mapping. A source X of 0.5 lands on the box's right face (cx + width/2),
            // and likewise for Y and Z. As a result, Coat's 0.47-radius body lands just inside the
            // box sides.
            if (slot == BonusCosmeticSlot.Clothing || details)
            {
                for (int i = 0; i < output.Length; i++)
                {
                    var point = source.Vertices[i];
                    output[i] = new Point(cx + point.X * width, cy + point.Y * height, cz + point.Z * depth);
                }
            }
            else
            {
                // These are the source centres on each axis, used by slots that centre a shape
                // rather than anchor it by its bottom.
                double sourceCy = (minY + maxY) * 0.5, sourceCx = (minX + maxX) * 0.5, sourceCz = (minZ + maxZ) * 0.5;
                // Hat and Hair rest their lowest vertex on baseY, while other slots centre Y on
                // cy. Among the branches below, only Hat and the final fallback read targetY.
                bool centerByY = slot == BonusCosmeticSlot.Hat || slot == BonusCosmeticSlot.Hair;
                // Facewear may be flattened in Z: its Z scale is the smaller of the uniform scale
                // and the scale that fits the Z span into max(depth, 8% of width). Example: width
                // 0.2, depth 0.05 and a Z span of 0.3 give a scale of 0.258 and a fit of max(0.05,
                // 0.016)/0.3 = 0.167. Z therefore uses 0.167. Every other slot scales Z like X and
                // Y.
                double localScale = slot == BonusCosmeticSlot.Facewear ? Math.Min(scale, Math.Max(depth, width * 0.08) / Math.Max(0.001, maxZ - minZ)) : scale;
                for (int i = 0; i < output.Length; i++)
                {
                    var point = source.Vertices[i];
                    // Hats start one tenth of the box height above its centre. Example: with cy
                    // 1.0 and height 0.4, the lowest source vertex lands at 1.04, and higher
                    // vertices rise by (Y - minY) * scale.
                    double baseY = slot == BonusCosmeticSlot.Hat ? cy + height * 0.1 : cy;
                    double targetY = centerByY ? baseY + (point.Y - minY) * scale : cy + (point.Y - sourceCy) * scale;
                    if (slot == BonusCosmeticSlot.Hat)
                    {
                        output[i] = new Point(cx + point.X * scale, targetY, cz + point.Z * localScale);
                    }
                    else if (slot == BonusCosmeticSlot.Facewear)
                    {
                        output[i] = new Point(cx + point.X * scale, cy + point.Y * scale, cz + depth * 0.42 + point.Z * localScale);
                    }
                    else if (slot == BonusCosmeticSlot.Mustache)
                    {
                        output[i] = new Point(cx + point.X * scale, cy + point.Y * scale, cz + point.Z * localScale);
                    }
                    else if (slot == BonusCosmeticSlot.Beard)
                    {
                        output[i] = new Point(cx + point.X * scale, cy - height * 0.25 + point.Y * scale, cz + depth * 0.18 + point.Z * localScale);
                    }
                    else if (slot == BonusCosmeticSlot.Neckwear)
                    {
                        output[i] = new Point(cx + point.X * scale, cy + height * 0.25 + point.Y * scale, cz + point.Z * localScale);
                    }
                    else
                    {
                        output[i] = new Point(cx + (point.X - sourceCx) * scale, targetY, cz + (point.Z - sourceCz) * localScale);
                    }
                }
            }
            // The triangle and UV arrays are passed by reference, not copied, so editing them in
            // the result also edits the source.
            return new MeshDefinition(output, source.Triangles, source.UVs);
        }
        /// <summary>
        /// Runs the construction routine for the entry's shape on a fresh Builder and returns
        /// geometry in the shape's own unit coordinates, ready for Fit to place. A null entry
        /// throws before anything is built. The native-mesh shapes throw, and a shape value without
        /// a case throws ArgumentOutOfRangeException.
        /// </summary>
        public static MeshDefinition Definition(BonusCosmeticEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException("entry");
            }
            var builder = new Builder();
            // Cases that share a routine differ only in the flag or type number they pass to it.
            switch (entry.Shape)
            {
                case BonusCosmeticShape.FirefighterCoat:
                    Coat(builder, true);
                    break;
                case BonusCosmeticShape.OcpUniform:
                    Coat(builder, false);
                    break;
                case BonusCosmeticShape.FireHelmet:
                    FireHelmet(builder, false);
                    break;
                case BonusCosmeticShape.FireCaptainHelmet:
                    FireHelmet(builder, true);
                    break;
                case BonusCosmeticShape.FireGoggles:
                    Goggles(builder, true);
                    break;
                case BonusCosmeticShape.FireRespirator:
                    Respirator(builder);
                    break;
                case BonusCosmeticShape.FireNeckerchief:
                    Scarf(builder, true);
                    break;
                case BonusCosmeticShape.PatrolCap:
                    PatrolCap(builder);
                    break;
                case BonusCosmeticShape.CombatHelmet:
                    CombatHelmet(builder);
                    break;
                case BonusCosmeticShape.MilitaryGlasses:
                    Goggles(builder, false);
                    break;
                case BonusCosmeticShape.NeckGaiter:
                    Scarf(builder, false);
                    break;
                case BonusCosmeticShape.DogTags:
                    DogTags(builder);
                    break;
                case BonusCosmeticShape.TrafficCone:
                    ConeHat(builder);
                    break;
                case BonusCosmeticShape.BeerHelmet:
                    BeerHelmet(builder);
                    break;
                case BonusCosmeticShape.RubberDuck:
                    Duck(builder);
                    break;
                case BonusCosmeticShape.Ufo:
                    Ufo(builder);
                    break;
                case BonusCosmeticShape.PancakeStack:
                    Pancakes(builder);
                    break;
                case BonusCosmeticShape.DiscoBall:
                    Disco(builder);
                    break;
                case BonusCosmeticShape.Propeller:
                    Propeller(builder);
                    break;
                case BonusCosmeticShape.PirateTricorn:
                    Tricorn(builder);
                    break;
                case BonusCosmeticShape.VikingHelmet:
                    Viking(builder);
                    break;
                case BonusCosmeticShape.WizardHat:
                    Wizard(builder);
                    break;
                case BonusCosmeticShape.Crown:
                    Crown(builder);
                    break;
                case BonusCosmeticShape.Banana:
                    Banana(builder);
                    break;
                case BonusCosmeticShape.BunnyEars:
                    Ears(builder, true);
                    break;
                case BonusCosmeticShape.CatEars:
                    Ears(builder, false);
                    break;
                case BonusCosmeticShape.SharkFin:
                    Shark(builder);
                    break;
                case BonusCosmeticShape.PizzaSlice:
                    Pizza(builder);
                    break;
                case BonusCosmeticShape.Antennae:
                    Antennae(builder);
                    break;
                case BonusCosmeticShape.PixelGlasses:
                    PixelGlasses(builder);
                    break;
                case BonusCosmeticShape.HeartGlasses:
                    FancyGlasses(builder, 0);
                    break;
                case BonusCosmeticShape.StarGlasses:
                    FancyGlasses(builder, 1);
                    break;
                case BonusCosmeticShape.CyclopsVisor:
                    Visor(builder);
                    break;
                case BonusCosmeticShape.SpiralGlasses:
                    SpiralGlasses(builder);
                    break;
                case BonusCosmeticShape.Monocle:
                    Monocle(builder);
                    break;
                case BonusCosmeticShape.ClownGlasses:
                    Clown(builder);
                    break;
                case BonusCosmeticShape.Handlebar:
                    Mustache(builder, 0);
                    break;
                case BonusCosmeticShape.LightningMustache:
                    Mustache(builder, 1);
                    break;
                case BonusCosmeticShape.RainbowMustache:
                    Mustache(builder, 2);
                    break;
                case BonusCosmeticShape.PirateBeard:
                    Beard(builder, false);
                    break;
                case BonusCosmeticShape.CandyBeard:
                    Beard(builder, true);
                    break;
                case BonusCosmeticShape.FlameMohawk:
                    Mohawk(builder);
                    break;
                case BonusCosmeticShape.RadioactiveMedallion:
                    Medallion(builder);
                    break;
                case BonusCosmeticShape.BowTie:
                    BowTie(builder);
                    break;
                case BonusCosmeticShape.NativeNpc:
                case BonusCosmeticShape.RedUnicornFacewear:
                case BonusCosmeticShape.DfacShirt:
                    // These three shapes have no procedural recipe, so requesting one throws
                    // instead of returning a substitute.
                    throw new InvalidOperationException("An audited native mesh must be resolved; procedural substitution is not permitted.");
                default:
                    throw new ArgumentOutOfRangeException("entry.Shape");
            }
            // Finish throws if the routine added no vertices or more than 16384.
            return builder.Finish();
        }

        /// <summary>
        /// Builds the trim layer for a uniform in the same unit space as Coat, so Fit's per-axis
        /// mapping keeps the two aligned. The firefighter coat gets the first layout; every other
        /// Clothing shape gets the second. The last integer on each call picks which of the three
        /// submeshes the piece lands in.
        /// </summary>
        public static MeshDefinition DetailsDefinition(BonusCosmeticEntry entry)
        {
            if (entry == null || entry.Slot != BonusCosmeticSlot.Clothing)
            {
                throw new ArgumentException("Uniform details require clothing.");
            }
            var builder = new Builder();
            if (entry.Shape == BonusCosmeticShape.FirefighterCoat)
            {
                builder.Ring(0, -0.13, 0, 0.475, 0.475, 0.065, 0.02, 16, 1, false);
                builder.Ring(0, -0.3, 0, 0.41, 0.41, 0.055, 0.02, 16, 1, false);
                builder.Box(-0.205, 0.16, 0.451, 0.055, 0.28, 0.022, 1, 0);
                builder.Box(0.205, 0.16, 0.451, 0.055, 0.28, 0.022, 1, 0);
                builder.Box(0, 0.22, 0.488, 0.028, 0.13, 0.018, 2, 0);
                builder.Box(-0.24, 0.04, 0.45, 0.15, 0.07, 0.028, 0, 0);
                builder.Box(0.24, 0.04, 0.45, 0.15, 0.07, 0.028, 0, 0);
                builder.Star(-0.205, 0.3, 0.446, 0.095, 0.095, 0.018, 1);
                // Three front boxes step down 0.095 from y 0.11, landing at 0.11, 0.015 and -0.08.
                for (int row = 0; row < 3; row++)
                {
                    builder.Box(0, 0.11 - row * 0.095, 0.5, 0.035, 0.045, 0.02, 1, 0);
                }
            }
            else
            {
                builder.Box(-0.19, 0.18, 0.454, 0.19, 0.18, 0.026, 0, 0);
                builder.Box(0.19, 0.18, 0.454, 0.19, 0.18, 0.026, 0, 0);
                builder.Box(-0.19, 0.28, 0.45, 0.2, 0.032, 0.036, 1, 0);
                builder.Box(0.19, 0.28, 0.45, 0.2, 0.032, 0.036, 1, 0);
                builder.Box(-0.19, 0.35, 0.41, 0.21, 0.028, 0.024, 1, 0);
                builder.Box(0.19, 0.35, 0.41, 0.21, 0.028, 0.024, 1, 0);
                builder.Box(0, 0.18, 0.495, 0.028, 0.33, 0.018, 2, 0);
                builder.Ring(0, -0.18, 0, 0.466, 0.466, 0.05, 0.016, 16, 2, false);
                // Three small boxes run down x = 0 at y 0.28, 0.185 and 0.09.
                for (int row = 0; row < 3; row++)
                {
                    builder.Box(0, 0.28 - row * 0.095, 0.51, 0.016, 0.016, 0.01, 1, 0);
                }
            }
            return builder.Finish();
        }

        /// <summary>
        /// Keeps only the triangles whose three corners all have UVs strictly inside u 0.74–0.76
        /// and v 0.05–0.1. A triangle with any corner outside that window is dropped whole. Kept
        /// vertices are copied once each and renumbered in first-use order. The result must have
        /// exactly 118 vertices and 504 indices (168 triangles), otherwise the call throws. All
        /// output triangles sit under material 0 and keep the native normals.
        /// </summary>
        public static MeshDefinition NativeShirtBodyDefinition(MeshDefinition source)
        {
            ValidateSurface(source);
            var remap = new Dictionary<int, int>();
            var points = new List<Point>();
            var normals = new List<Point>();
            var uv = new List<float[]>();
            var tris = new List<int>();
            foreach (var indices in source.Triangles)
            {
                for (int offset = 0; offset < indices.Length; offset += 3)
                {
                    bool selected = true;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int vi = indices[offset + corner];
                        if (vi < 0 || vi >= source.Vertices.Length)
                        {
                            throw new ArgumentException("Native shirt triangle index is invalid.");
                        }
                        var coordinate = source.UVs[vi];
                        if (coordinate == null || coordinate.Length != 2 || coordinate[0] <= 0.74f || coordinate[0] >= 0.76f || coordinate[1] <= 0.05f || coordinate[1] >= 0.1f)
                        {
                            selected = false;
                        }
                    }
                    if (!selected)
                    {
                        continue;
                    }
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int vi = indices[offset + corner];
                        // remap maps each source vertex index to its new index, so corners shared
                        // between kept triangles stay shared. Example: source triangles (40, 41,
                        // 42) and (41, 42, 43) become (0, 1, 2) and (1, 2, 3), with four copied
                        // vertices.
                        if (!remap.TryGetValue(vi, out int ni))
                        {
                            ni = points.Count;
                            remap.Add(vi, ni);
                            points.Add(source.Vertices[vi]);
                            normals.Add(source.Normals[vi]);
                            // The UV arrays are cloned, so the result does not share them with the
                            // source.
                            uv.Add((float[])source.UVs[vi].Clone());
                        }
                        tris.Add(ni);
                    }
                }
            }
            if (points.Count != 118 || tris.Count != 504)
            {
                throw new InvalidOperationException("Native Shirt 8 body/collar differs from its audited 118 vertices and 168 triangles.");
            }
            return new MeshDefinition(points.ToArray(), new[] { tris.ToArray(), new int[0], new int[0] }, uv.ToArray(), normals.ToArray());
        }

        /// <summary>
        /// Places two spheres of equal radius r centred at X = -r and X = +r, so they touch at X =
        /// 0. Each has 20 segments by 10 rings, all under material 0.
        /// </summary>
        public static MeshDefinition UnicornBaseDetailsDefinition()
        {
            var builder = new Builder();
            foreach (int side in new[] { -1, 1 })
            {
                builder.Ellipsoid(side * UnicornSphereRadius, UnicornSphereY, UnicornSphereZ, UnicornSphereRadius, UnicornSphereRadius, UnicornSphereRadius, 20, 10, 0);
            }
            return builder.Finish();
        }

        /// <summary>
        /// Prints the word DFAC on the shirt front and each string of BonusCosmeticCatalog.DfacBack
        /// on the back, one row per string. Positions and letter sizes are fractions of the body's
        /// XY bounds. Each filled glyph cell becomes pieces of the shirt's own triangles, lifted
        /// along their normals. Throws if the body fails validation, is flat in X or Y, uses an
        /// unsupported character, or yields no lettering triangles.
        /// </summary>
        public static MeshDefinition ShirtLetteringDefinition(MeshDefinition body)
        {
            ValidateSurface(body);
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var point in body.Vertices)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
            double width = maxX - minX;
            double height = maxY - minY;
            double cx = (minX + maxX) * 0.5;
            double cy = (minY + maxY) * 0.5;
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Native shirt has invalid bounds.");
            }
            // The lift is 0.09% of the body height; for a body 0.8 tall, the text sits 0.00072 off
            // the surface.
            var surface = new SurfacePrint(body, height * 0.0009);
            // The cell size makes a four-letter word span 62% of the width, since four letters
            // take 4*6-1 = 23 cells. With width 0.6, each cell is 0.6*0.62/23 ≈ 0.0162 and the
            // word is about 0.372 wide, centred 15% of the height above cy.
            surface.Word("DFAC", cx, cy + height * 0.15, width * 0.62 / 23.0, true);
            var lines = BonusCosmeticCatalog.DfacBack;
            for (int row = 0; row < lines.Length; row++)
            {
                // Back rows step down 12% of the height from cy + 24%: row 0 sits at +0.24, row 1
                // at +0.12 and row 2 at cy. The cell size is chosen so nine characters (9*6-1 = 53
                // cells) fill 66% of the width. Shorter lines therefore come out narrower and
                // longer ones wider, not resized.
                surface.Word(lines[row], cx, cy + height * (0.24 - row * 0.12), width * 0.66 / 53.0, false);
            }
            return surface.Finish();
        }

        /// <summary>
        /// Throws unless the definition has 3 to 16384 vertices with exactly one normal and one
        /// two-value UV each. Positions, normals and UVs must be finite, and each normal needs a
        /// squared length of at least 0.01 (length 0.1). Triangle arrays must have lengths that are
        /// multiples of three and indices in range. Stamp indexes these arrays without checking
        /// them again.
        /// </summary>
        private static void ValidateSurface(MeshDefinition source)
        {
            if (source == null || source.Vertices == null || source.Vertices.Length < 3 || source.Vertices.Length > 16384 || source.Normals == null || source.Vertices.Length != source.Normals.Length || source.UVs == null || source.Vertices.Length != source.UVs.Length || source.Triangles == null)
            {
                throw new ArgumentException("Native shirt surface data is incomplete.");
            }
            for (int i = 0; i < source.Vertices.Length; i++)
            {
                var v = source.Vertices[i];
                var n = source.Normals[i];
                var uv = source.UVs[i];
                if (uv == null || uv.Length != 2)
                {
                    throw new ArgumentException("Native shirt UV data is incomplete.");
                }
                foreach (float value in new[] { v.X, v.Y, v.Z, n.X, n.Y, n.Z, uv[0], uv[1] })
                {
                    if (float.IsNaN(value) || float.IsInfinity(value))
                    {
                        throw new ArgumentException("Native shirt surface must be finite.");
                    }
                }
                if (n.X * n.X + n.Y * n.Y + n.Z * n.Z < 0.01f)
                {
                    throw new ArgumentException("Native shirt surface normal is invalid.");
                }
            }
            foreach (var indices in source.Triangles)
            {
                if (indices == null || indices.Length % 3 != 0)
                {
                    throw new ArgumentException("Native shirt triangle data is incomplete.");
                }
                foreach (int index in indices)
                {
                    if (index < 0 || index >= source.Vertices.Length)
                    {
                        throw new ArgumentException("Native shirt triangle index is invalid.");
                    }
                }
            }
        }
        /// <summary>
        /// The coat body is a 0.94-tall cylinder whose top narrows to 82% of the base radius. The
        /// fire coat gives its band material 1 and the other coat material 2. Both add two chest
        /// boxes and a centre strip.
        /// </summary>
        private static void Coat(Builder b, bool fire)
        {
            b.Cylinder(0, 0, 0, 0.47, 0.48, 0.94, 16, 0, false, 0.82);
            b.Ring(0, -0.17, 0, 0.469, 0.478, 0.06, 0.025, 16, fire ? 1 : 2, false);
            b.Box(-0.21, 0.17, 0.46, 0.18, 0.13, 0.03, 1, 0);
            b.Box(0.21, 0.17, 0.46, 0.18, 0.13, 0.03, 1, 0);
            b.Box(0, 0.12, 0.49, 0.025, 0.4, 0.025, 2, 0);
        }

        /// <summary>
        /// Builds a brim disc, a dome, a front-to-back ridge, a raised front shield with a star,
        /// and a rear box at z -0.37. The captain helmet moves the star to material 0 and adds
        /// three small boxes below it, at x -0.043, 0 and 0.043.
        /// </summary>
        private static void FireHelmet(Builder b, bool captain)
        {
            b.Cylinder(0, 0, 0, 0.48, 0.44, 0.055, 16, 0, false, 1);
            b.Dome(0, 0.04, 0, 0.34, 0.29, 0.34, 16, 6, 0);
            b.Box(0, 0.19, 0, 0.05, 0.16, 0.63, 1, 0);
            b.Polygon(new[] { P(-0.105, 0.08, 0.324), P(0.105, 0.08, 0.324), P(0.09, 0.3, 0.292), P(-0.09, 0.3, 0.292) }, 0.018, 1);
            b.Star(0, 0.19, 0.345, 0.105, 0.105, 0.026, captain ? 0 : 2);
            b.Box(0, -0.005, -0.37, 0.5, 0.06, 0.25, 0, 0);
            if (captain)
            {
                for (int x = -1; x <= 1; x++)
                {
                    b.Box(x * 0.043, 0.1, 0.352, 0.024, 0.025, 0.016, 1, 0);
                }
            }
        }

        /// <summary>
        /// The crown tapers to 94% at the top. The peak is a flat box pushed forward to z 0.29, the
        /// badge sits on the front, and the band ring circles the base.
        /// </summary>
        private static void PatrolCap(Builder b)
        {
            b.Cylinder(0, 0.1, 0, 0.36, 0.33, 0.21, 12, 0, false, 0.94);
            b.Box(0, 0, 0.29, 0.57, 0.036, 0.33, 0, 0);
            b.Box(0, 0.11, 0.331, 0.1, 0.053, 0.025, 1, 0);
            b.Ring(0, 0.005, 0, 0.367, 0.337, 0.036, 0.015, 12, 2, false);
        }

        /// <summary>
        /// Builds a dome shell with a rim ring and a front plate. The loop runs side through -1 and
        /// +1 only, giving one box each at x ±0.36.
        /// </summary>
        private static void CombatHelmet(Builder b)
        {
            b.Dome(0, 0, 0, 0.43, 0.34, 0.4, 16, 6, 0);
            b.Ring(0, 0.015, 0, 0.435, 0.405, 0.046, 0.018, 16, 1, false);
            b.Box(0, 0.125, 0.381, 0.105, 0.1, 0.03, 2, 0);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(side * 0.36, 0.19, 0.05, 0.035, 0.12, 0.12, 1, 0);
            }
        }

        /// <summary>
        /// Builds a mirrored pair of frames at x ±0.19, with lenses just in front and arms running
        /// back along Z. fire swaps the frame and lens materials (1 and 0 against 0 and 2) and adds
        /// a 0.7-wide strap across the top.
        /// </summary>
        private static void Goggles(Builder b, bool fire)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                double x = side * 0.19;
                b.Box(x, 0, 0, 0.34, 0.23, 0.05, fire ? 1 : 0, 0);
                b.Box(x, 0, 0.029, 0.285, 0.175, 0.027, fire ? 0 : 2, 0);
                b.Box(side * 0.375, 0.02, -0.11, 0.025, 0.036, 0.26, 2, 0);
            }
            b.Box(0, 0.01, 0, 0.09, 0.036, 0.052, 1, 0);
            if (fire)
            {
                b.Box(0, 0.105, 0, 0.7, 0.022, 0.057, 2, 0);
            }
        }

        /// <summary>
        /// Starts from the fire goggles and adds a mask ellipsoid, a front filter and two side
        /// canisters. face set to true turns the cylinders to point along Z.
        /// </summary>
        private static void Respirator(Builder b)
        {
            Goggles(b, true);
            b.Ellipsoid(0, -0.21, 0.02, 0.18, 0.18, 0.11, 12, 6, 0);
            b.Cylinder(0, -0.22, 0.12, 0.1, 0.1, 0.11, 12, 2, true, 1);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Cylinder(side * 0.18, -0.19, 0.09, 0.075, 0.085, 0.05, 10, 1, true, 1);
            }
        }

        /// <summary>
        /// With knot, builds a short 0.14 band with a knot and two hanging tails. Otherwise builds
        /// a 0.3-tall tube with three thin stripes at y -0.1, -0.01 and 0.08.
        /// </summary>
        private static void Scarf(Builder b, bool knot)
        {
            b.Ring(0, 0, 0, 0.36, 0.31, knot ? 0.14 : 0.3, 0.048, 16, 0, false);
            if (knot)
            {
                b.Ellipsoid(0, -0.08, 0.33, 0.075, 0.07, 0.055, 8, 4, 1);
                b.Polygon(new[] { P(-0.06, -0.08, 0.3), P(0.02, -0.08, 0.3), P(-0.07, -0.36, 0.28), P(-0.12, -0.2, 0.29) }, 0.035, 0);
                b.Polygon(new[] { P(0.02, -0.08, 0.33), P(0.09, -0.08, 0.33), P(0.14, -0.3, 0.29), P(0.05, -0.39, 0.29) }, 0.035, 0);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    b.Ring(0, -0.1 + i * 0.09, 0, 0.365, 0.315, 0.02, 0.013, 16, 1, false);
                }
            }
        }

        /// <summary>
        /// The chain is a closed ellipse swept from 0 to 2π in 24 links, with two links down to the
        /// tags. The tags are tilted -12° and +10° about Z, and the three stripes share the left
        /// tag's -12° tilt so they stay parallel to it.
        /// </summary>
        private static void DogTags(Builder b)
        {
            b.Arc(0, 0.05, 0, 0.35, 0.31, 0.0, Math.PI * 2.0, 24, 0.017, 1, false);
            b.Link(P(0, 0, 0.31), P(-0.055, -0.24, 0.36), 0.014, 1);
            b.Link(P(0.035, 0, 0.31), P(0.075, -0.21, 0.37), 0.014, 1);
            b.Box(-0.07, -0.29, 0.36, 0.12, 0.2, 0.035, 0, -12);
            b.Box(0.08, -0.26, 0.38, 0.12, 0.2, 0.035, 0, 10);
            for (int i = 0; i < 3; i++)
            {
                b.Box(-0.075, -0.25 - i * 0.045, 0.382, 0.064, 0.011, 0.008, 1, -12);
            }
        }

        /// <summary>
        /// Builds a 0.74 square base and a near-cone whose top radius is 3% of its base. The two
        /// band tapers keep the bands close to that slope: at y 0.24 the cone radius is about 0.209
        /// against the band's 0.214.
        /// </summary>
        private static void ConeHat(Builder b)
        {
            b.Box(0, 0, 0, 0.74, 0.06, 0.74, 0, 0);
            b.Cylinder(0, 0.33, 0, 0.32, 0.32, 0.63, 12, 0, false, 0.03);
            b.Cylinder(0, 0.29, 0, 0.214, 0.214, 0.1, 12, 1, false, 0.77);
            b.Cylinder(0, 0.47, 0, 0.121, 0.121, 0.08, 12, 1, false, 0.68);
        }

        /// <summary>
        /// Builds a dome with a can at x ±0.39 on each side, each with a lid and a label box. A
        /// two-link tube runs from the top of each can over to the front, ending at y -0.08, z
        /// 0.38.
        /// </summary>
        private static void BeerHelmet(Builder b)
        {
            b.Dome(0, 0, 0, 0.36, 0.22, 0.34, 12, 5, 0);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Cylinder(side * 0.39, 0.17, 0, 0.087, 0.087, 0.31, 12, 1, false, 1);
                b.Cylinder(side * 0.39, 0.326, 0, 0.083, 0.083, 0.014, 12, 2, false, 1);
                b.Box(side * 0.39, 0.18, 0.086, 0.065, 0.13, 0.012, 0, 0);
                b.Link(P(side * 0.39, 0.33, 0), P(side * 0.21, 0.34, 0.15), 0.017, 2);
                b.Link(P(side * 0.21, 0.34, 0.15), P(side * 0.19, -0.08, 0.38), 0.017, 2);
            }
        }

        /// <summary>
        /// Builds a body, a raised head, a bill box, two small eyes under material 2 and a tail
        /// polygon angled up behind.
        /// </summary>
        private static void Duck(Builder b)
        {
            b.Ellipsoid(0, 0.16, 0, 0.32, 0.2, 0.27, 12, 6, 0);
            b.Ellipsoid(0, 0.39, 0.12, 0.19, 0.19, 0.19, 12, 6, 0);
            b.Box(0, 0.37, 0.31, 0.19, 0.07, 0.13, 1, 0);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Ellipsoid(side * 0.1, 0.43, 0.277, 0.023, 0.023, 0.018, 8, 4, 2);
            }
            b.Polygon(new[] { P(-0.08, 0.12, -0.2), P(0.08, 0.12, -0.2), P(0.06, 0.27, -0.37), P(-0.06, 0.27, -0.37) }, 0.04, 0);
        }

        /// <summary>
        /// Stacks two discs (the lower tapers to 75% and the upper flares to 120%) under a dome.
        /// Eight lights sit every 45° on a circle of radius 0.39.
        /// </summary>
        private static void Ufo(Builder b)
        {
            b.Cylinder(0, 0.08, 0, 0.46, 0.46, 0.1, 16, 0, false, 0.75);
            b.Cylinder(0, 0.16, 0, 0.37, 0.37, 0.07, 16, 0, false, 1.2);
            b.Dome(0, 0.2, 0, 0.22, 0.18, 0.22, 12, 5, 1);
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4.0;
                b.Ellipsoid(Math.Cos(angle) * 0.39, 0.15, Math.Sin(angle) * 0.39, 0.033, 0.025, 0.033, 6, 3, 1);
            }
        }

        /// <summary>
        /// Builds four layers 0.085 apart, each narrower than the one below (the bottom radius
        /// drops by 0.016 per layer). A thin ring sits just above each layer's top, and two boxes
        /// are placed on the top layer.
        /// </summary>
        private static void Pancakes(Builder b)
        {
            for (int i = 0; i < 4; i++)
            {
                b.Cylinder(0, 0.06 + i * 0.085, 0, 0.33 - i * 0.016, 0.31 - i * 0.013, 0.07, 16, 0, false, 1);
                b.Ring(0, 0.097 + i * 0.085, 0, 0.316 - i * 0.016, 0.296 - i * 0.013, 0.012, 0.023, 16, 1, false);
            }
            b.Box(0, 0.385, 0, 0.13, 0.055, 0.12, 1, 0);
            b.Box(0.12, 0.37, 0.1, 0.1, 0.01, 0.16, 2, 0);
        }

        /// <summary>
        /// Tiles are placed on the surface of the ball (radius 0.3, centre y 0.28) using r =
        /// sqrt(0.09 - (y - 0.28)^2). Example: the y 0.04 row gives sqrt(0.0324) = 0.18, and the y
        /// 0.26 row gives about 0.299. Each row turns 0.07 rad further so the tiles stagger. The
        /// 0.001 floor keeps the root defined if a row passes the ball's top.
        /// </summary>
        private static void Disco(Builder b)
        {
            b.Ellipsoid(0, 0.28, 0, 0.3, 0.3, 0.3, 16, 8, 0);
            b.Box(0, 0, 0, 0.2, 0.055, 0.2, 2, 0);
            for (int ring = 0; ring < 5; ring++)
            {
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4.0 + ring * 0.07;
                    double y = 0.04 + ring * 0.11;
                    double radius = Math.Sqrt(Math.Max(0.001, 0.09 - (y - 0.28) * (y - 0.28)));
                    b.Box(Math.Cos(a) * radius, y, Math.Sin(a) * radius, 0.038, 0.03, 0.038, 1, 0);
                }
            }
        }

        /// <summary>
        /// Builds a beanie dome and a peak, a shaft up to y 0.25, two crossed blades at y 0.315 and
        /// a hub ellipsoid on top.
        /// </summary>
        private static void Propeller(Builder b)
        {
            b.Dome(0, 0, 0, 0.36, 0.19, 0.34, 12, 5, 0);
            b.Box(0, 0, 0.28, 0.56, 0.03, 0.28, 1, 0);
            b.Cylinder(0, 0.25, 0, 0.018, 0.018, 0.11, 8, 2, false, 1);
            b.Box(0, 0.315, 0, 0.73, 0.026, 0.1, 1, 0);
            b.Box(0, 0.315, 0, 0.1, 0.026, 0.64, 0, 0);
            b.Ellipsoid(0, 0.34, 0, 0.042, 0.028, 0.042, 8, 3, 2);
        }

        /// <summary>
        /// The brim is a flat triangle. The links trace its three edges, and (i + 1) % 3 wraps the
        /// last corner back to the first.
        /// </summary>
        private static void Tricorn(Builder b)
        {
            b.Dome(0, 0.05, 0, 0.31, 0.24, 0.29, 12, 5, 0);
            var brim = new[] { P(0, 0.08, 0.44), P(-0.44, 0.08, -0.22), P(0.44, 0.08, -0.22) };
            b.Polygon(brim, 0.055, 0);
            for (int i = 0; i < 3; i++)
            {
                b.Link(brim[i], brim[(i + 1) % 3], 0.025, 1);
            }
            b.Star(0, 0.22, 0.286, 0.11, 0.11, 0.018, 1);
        }

        /// <summary>
        /// Each horn is three links running outward, then up, then inward, thinning from 0.082 to
        /// 0.05 to 0.022.
        /// </summary>
        private static void Viking(Builder b)
        {
            b.Dome(0, 0, 0, 0.34, 0.26, 0.34, 12, 5, 0);
            b.Ring(0, 0.015, 0, 0.347, 0.347, 0.045, 0.018, 12, 2, false);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Link(P(side * 0.28, 0.16, 0), P(side * 0.48, 0.3, 0), 0.082, 1);
                b.Link(P(side * 0.48, 0.3, 0), P(side * 0.48, 0.48, 0), 0.05, 1);
                b.Link(P(side * 0.48, 0.48, 0), P(side * 0.38, 0.6, 0), 0.022, 1);
            }
            b.Box(0, 0.15, 0.327, 0.026, 0.23, 0.02, 1, 0);
        }

        /// <summary>
        /// Builds a brim disc and a 0.66-tall cone whose top radius is 1.5% of the base. Two stars
        /// sit on the front slope, and a band ring circles the cone's base.
        /// </summary>
        private static void Wizard(Builder b)
        {
            b.Cylinder(0, 0, 0, 0.46, 0.43, 0.046, 16, 0, false, 1);
            b.Cylinder(0, 0.33, 0, 0.28, 0.26, 0.66, 12, 0, false, 0.015);
            b.Star(-0.09, 0.23, 0.191, 0.11, 0.11, 0.018, 1);
            b.Star(0.075, 0.39, 0.126, 0.075, 0.075, 0.018, 1);
            b.Ring(0, 0.045, 0, 0.282, 0.264, 0.037, 0.015, 12, 1, false);
        }

        /// <summary>
        /// Cylinder with count 4 and topScale 0.02 makes a four-sided pyramid, so the band gets
        /// eight spikes at 45° steps on a 0.32 by 0.31 ellipse. Each spike carries a ball at its
        /// tip, and a gem sits on the front.
        /// </summary>
        private static void Crown(Builder b)
        {
            b.Ring(0, 0.06, 0, 0.35, 0.34, 0.13, 0.055, 12, 0, false);
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4.0;
                double x = Math.Cos(angle) * 0.32, z = Math.Sin(angle) * 0.31;
                b.Cylinder(x, 0.195, z, 0.064, 0.064, 0.23, 4, 0, false, 0.02);
                b.Ellipsoid(x, 0.31, z, 0.037, 0.037, 0.037, 8, 4, 1);
            }
            b.Ellipsoid(0, 0.09, 0.349, 0.048, 0.055, 0.014, 8, 4, 1);
        }

        /// <summary>
        /// yOffset is used as the X position of five boxes spaced 0.145 apart, each raised by 0.11
        /// + (0.25 - |x|) * 0.52 and tilted (i - 2) * 18°. Example: the middle box sits at 0.24
        /// untilted, while the end boxes sit at about 0.089 tilted ±36°. Two end caps and two stem
        /// links follow.
        /// </summary>
        private static void Banana(Builder b)
        {
            for (int i = 0; i < 5; i++)
            {
                var yOffset = -0.29 + i * 0.145;
                var height = 0.11 + (0.25 - Math.Abs(yOffset)) * 0.52;
                b.Box(yOffset, height, 0, 0.2, 0.105, 0.14, 0, (i - 2) * 18);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(side * 0.34, 0.04, 0, 0.035, 0.045, 0.12, 1, side * 35);
            }
            b.Link(P(0.01, 0.21, 0.025), P(0.11, 0.45, 0.025), 0.047, 0);
            b.Link(P(0.01, 0.21, -0.025), P(-0.14, 0.43, -0.025), 0.045, 0);
        }

        /// <summary>
        /// The headband arc sweeps 0 to π in the XZ plane, so it covers only the z &gt;= 0 half.
        /// bunny adds tall ellipsoid ears with flat inner ellipsoids. Otherwise the ears are
        /// triangular prisms with thin inner triangles placed 0.045 forward.
        /// </summary>
        private static void Ears(Builder b, bool bunny)
        {
            b.Arc(0, -0.03, 0, 0.35, 0.25, 0.0, Math.PI, 16, 0.03, 2, false);
            for (int side = -1; side <= 1; side += 2)
            {
                if (bunny)
                {
                    b.Ellipsoid(side * 0.21, 0.31, 0, 0.11, 0.3, 0.06, 10, 6, 0);
                    b.Ellipsoid(side * 0.21, 0.32, 0.052, 0.064, 0.23, 0.014, 10, 5, 1);
                }
                else
                {
                    b.Polygon(new[] { P(side * 0.1, 0.04, 0), P(side * 0.34, 0.02, 0), P(side * 0.29, 0.34, 0) }, 0.075, 0);
                    b.Polygon(new[] { P(side * 0.15, 0.075, 0.045), P(side * 0.3, 0.07, 0.045), P(side * 0.275, 0.26, 0.045) }, 0.012, 1);
                }
            }
        }

        /// <summary>
        /// Builds a base disc and a four-point fin outline extruded 0.11 thick.
        /// </summary>
        private static void Shark(Builder b)
        {
            b.Cylinder(0, 0.025, 0, 0.3, 0.31, 0.05, 12, 1, false, 1);
            b.Polygon(new[] { P(-0.08, 0.03, -0.25), P(0.07, 0.03, -0.25), P(0.03, 0.62, 0.055), P(-0.035, 0.32, 0.16) }, 0.11, 0);
        }

        /// <summary>
        /// Builds a flat triangular slice, a crust bar along its back edge, and four topping discs
        /// at fixed positions.
        /// </summary>
        private static void Pizza(Builder b)
        {
            b.Polygon(new[] { P(-0.39, 0.025, -0.23), P(0.39, 0.025, -0.23), P(0, 0.025, 0.43) }, 0.045, 0);
            b.Link(P(-0.39, 0.07, -0.23), P(0.39, 0.07, -0.23), 0.072, 2);
            var px = new[] { -0.15, 0.13, 0.0, 0.07 };
            var pz = new[] { -0.12, -0.09, 0.19, 0.04 };
            for (int i = 0; i < px.Length; i++)
            {
                b.Cylinder(px[i], 0.063, pz[i], 0.065, 0.065, 0.015, 10, 1, false, 1);
            }
        }

        /// <summary>
        /// A half headband spans the front half. Each stalk is three links zig-zagging up to a ball
        /// at x ±0.29, y 0.48.
        /// </summary>
        private static void Antennae(Builder b)
        {
            b.Arc(0, -0.025, 0, 0.34, 0.27, 0.0, Math.PI, 16, 0.025, 2, false);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Link(P(side * 0.2, 0.02, 0), P(side * 0.26, 0.18, 0), 0.018, 0);
                b.Link(P(side * 0.26, 0.18, 0), P(side * 0.22, 0.31, 0), 0.018, 0);
                b.Link(P(side * 0.22, 0.31, 0), P(side * 0.29, 0.43, 0), 0.018, 0);
                b.Ellipsoid(side * 0.29, 0.48, 0, 0.08, 0.08, 0.08, 10, 5, 1);
            }
        }

        /// <summary>
        /// Supplies the nose bridge and the two arms at x ±0.355 running back along Z, used by the
        /// pixel, fancy and spiral glasses.
        /// </summary>
        private static void GlassBridge(Builder b)
        {
            b.Box(0, 0.025, 0, 0.09, 0.029, 0.035, 0, 0);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(side * 0.355, 0.035, -0.13, 0.025, 0.03, 0.29, 0, 0);
            }
        }

        /// <summary>
        /// Each lens is three stacked boxes narrowing downward (0.31, 0.21, 0.12 wide), with two
        /// small material-1 boxes on the front face.
        /// </summary>
        private static void PixelGlasses(Builder b)
        {
            GlassBridge(b);
            for (int side = -1; side <= 1; side += 2)
            {
                double x = side * 0.19;
                b.Box(x, 0.04, 0, 0.31, 0.155, 0.05, 0, 0);
                b.Box(x, -0.047, 0, 0.21, 0.05, 0.05, 0, 0);
                b.Box(x, -0.08, 0, 0.12, 0.022, 0.05, 0, 0);
                b.Box(x - 0.065, 0.08, 0.031, 0.04, 0.027, 0.016, 1, 0);
                b.Box(x, 0.055, 0.031, 0.04, 0.027, 0.016, 1, 0);
            }
        }

        /// <summary>
        /// type 1 builds star lenses (an outer frame and a thinner inner star in front); any other
        /// type builds heart lenses.
        /// </summary>
        private static void FancyGlasses(Builder b, int type)
        {
            GlassBridge(b);
            for (int side = -1; side <= 1; side += 2)
            {
                double center = side * 0.19;
                if (type == 1)
                {
                    b.Star(center, 0, 0, 0.33, 0.31, 0.046, 0);
                    b.Star(center, 0, 0.027, 0.24, 0.22, 0.014, 1);
                }
                else
                {
                    var heartPoints = new List<Point>();
                    for (int i = 0; i < 20; i++)
                    {
                        double angle = i * Math.PI * 2 / 20;
                        double px = 16 * Math.Pow(Math.Sin(angle), 3);
                        // Uses the parametric heart curve, scaled by 0.0095 around the lens
                        // centre. Example: angle 0 gives py = 13 - 5 - 2 - 1 = 5 (0.0475 up);
                        // angle π gives py = -13 - 5 + 2 - 1 = -17 (0.1615 down).
                        double py = 13 * Math.Cos(angle) - 5 * Math.Cos(2 * angle) - 2 * Math.Cos(3 * angle) - Math.Cos(4 * angle);
                        heartPoints.Add(P(center + px * 0.0095, py * 0.0095, 0));
                    }
                    b.Polygon(heartPoints.ToArray(), 0.04, 0);
                    for (int i = 0; i < heartPoints.Count; i++)
                    {
                        // Each outline link joins one point to the next, and the modulo closes the
                        // last point back to the first.
                        b.Link(P(heartPoints[i].X, heartPoints[i].Y, 0.028), P(heartPoints[(i + 1) % heartPoints.Count].X, heartPoints[(i + 1) % heartPoints.Count].Y, 0.028), 0.013, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one wide frame with a lens plate in front, five thin vertical bars at x -0.21 to
        /// 0.21 in 0.105 steps, and two arms.
        /// </summary>
        private static void Visor(Builder b)
        {
            b.Box(0, 0, 0, 0.7, 0.22, 0.055, 1, 0);
            b.Box(0, 0, 0.032, 0.635, 0.145, 0.024, 0, 0);
            for (int i = -2; i <= 2; i++)
            {
                b.Box(i * 0.105, 0, 0.048, 0.012, 0.143, 0.01, 1, 0);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(side * 0.355, 0.025, -0.12, 0.03, 0.055, 0.28, 1, 0);
            }
        }

        /// <summary>
        /// Each spiral is 32 links starting at the lens centre, turning 0.36 rad per step as the
        /// radius grows linearly to 0.145. The full turn is 11.52 rad, about 1.83 turns.
        /// </summary>
        private static void SpiralGlasses(Builder b)
        {
            GlassBridge(b);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Cylinder(side * 0.19, 0, 0, 0.17, 0.17, 0.032, 16, 0, true, 1);
                var prev = P(side * 0.19, 0, 0.026);
                for (int i = 1; i <= 32; i++)
                {
                    double angle = i * 0.36;
                    double r = 0.145 * i / 32.0;
                    var point = P(side * 0.19 + Math.Cos(angle) * r, Math.Sin(angle) * r, 0.026);
                    b.Link(prev, point, 0.011, 1);
                    prev = point;
                }
            }
        }

        /// <summary>
        /// Builds a frame ring facing Z at x 0.19 and a lens disc inside it. A chain of five small
        /// rings steps down 0.07 each at x 0.34.
        /// </summary>
        private static void Monocle(Builder b)
        {
            b.Ring(0.19, 0, 0, 0.18, 0.18, 0.03, 0.02, 16, 0, true);
            b.Cylinder(0.19, 0, 0.003, 0.157, 0.157, 0.008, 16, 1, true, 1);
            for (int i = 0; i < 5; i++)
            {
                b.Ring(0.34, -0.08 - i * 0.07, 0, 0.024, 0.032, 0.012, 0.008, 8, 0, true);
            }
        }

        /// <summary>
        /// Starts from the military goggles and adds a nose ball plus two brow boxes tilted ±12° in
        /// opposite directions.
        /// </summary>
        private static void Clown(Builder b)
        {
            Goggles(b, false);
            b.Ellipsoid(0, -0.1, 0.08, 0.105, 0.105, 0.105, 12, 6, 1);
            for (int side = -1; side <= 1; side += 2)
            {
                b.Box(side * 0.19, 0.15, 0.025, 0.3, 0.045, 0.055, 0, side * 12);
            }
        }

        /// <summary>
        /// type 1 builds a jagged seven-point outline per side. Types 0 and 2 share an ellipsoid
        /// base: type 0 adds curls, and type 2 adds four boxes that alternate materials 0 and 1
        /// through square % 2.
        /// </summary>
        private static void Mustache(Builder b, int type)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                if (type == 1)
                {
                    b.Polygon(new[] { P(0, 0.04, 0), P(side * 0.19, 0.14, 0), P(side * 0.15, 0.015, 0), P(side * 0.37, 0.08, 0), P(side * 0.24, -0.13, 0), P(side * 0.25, -0.01, 0), P(side * 0.05, -0.08, 0) }, 0.065, 0);
                    continue;
                }
                b.Ellipsoid(side * 0.14, 0, 0, 0.19, 0.075, 0.046, 12, 4, 0);
                if (type == 0)
                {
                    // Both curls sweep 1.6π (288°) and start at the inner point of their circle, x
                    // ±0.2. The left side runs from 0 to 1.6π and the right side from π to 2.6π.
                    b.Arc(side * 0.3, 0.04, 0, 0.1, 0.1, side < 0 ? 0.0 : Math.PI, side < 0 ? Math.PI + Math.PI * 0.6 : Math.PI + Math.PI * 1.6, 12, 0.035, 0, true);
                }
                else
                {
                    for (int square = 0; square < 4; square++)
                    {
                        b.Box(side * (0.055 + square * 0.076), 0.018 - square * 0.01, 0.043, 0.039, 0.086, 0.015, square % 2, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Below a cheek ellipsoid, each side hangs five ellipsoids 0.077 apart, narrowing by 0.006
        /// each, with a small ring at the tip. candy alternates their material and adds three
        /// stripes tilted 15°.
        /// </summary>
        private static void Beard(Builder b, bool candy)
        {
            b.Ellipsoid(0, -0.015, 0, 0.25, 0.16, 0.08, 12, 5, 0);
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 5; i++)
                {
                    b.Ellipsoid(side * 0.1, -0.1 - i * 0.077, 0, 0.063 - i * 0.006, 0.07, 0.049, 10, 4, candy ? i % 2 : 0);
                }
                b.Ring(side * 0.1, -0.36, 0, 0.04, 0.03, 0.028, 0.01, 10, 1, false);
            }
            if (candy)
            {
                for (int i = 0; i < 3; i++)
                {
                    b.Box(-0.1 + i * 0.1, 0.025, 0.071, 0.04, 0.21, 0.015, 1, 15);
                }
            }
        }

        /// <summary>
        /// Seven triangular spikes run from z -0.27 to 0.27 with heights 0.19 + 0.23 * sin((i +
        /// 1)π/8). Example: i = 3 gives the tallest, 0.42, and i = 0 gives about 0.278. Materials
        /// alternate 0 and 1.
        /// </summary>
        private static void Mohawk(Builder b)
        {
            for (int i = 0; i < 7; i++)
            {
                double z = -0.27 + i * 0.09;
                double height = 0.19 + 0.23 * Math.Sin((i + 1) * Math.PI / 8.0);
                b.Polygon(new[] { P(-0.06, 0.02, z), P(0.06, 0.02, z), P(0.015, height, z + 0.015) }, 0.07, i % 2);
            }
            b.Box(0, 0.015, 0, 0.11, 0.026, 0.66, 2, 0);
        }

        /// <summary>
        /// Three flat blades at 0°, 120° and 240° sit on the disc (centre y -0.28). Each spans
        /// ±0.26 rad between radius 0.058 and 0.112, placed just in front of the disc face at z
        /// 0.318.
        /// </summary>
        private static void Medallion(Builder b)
        {
            b.Arc(0, 0.03, 0, 0.31, 0.25, 0.0, Math.PI * 2.0, 20, 0.02, 0, false);
            b.Link(P(0, 0, 0.25), P(0, -0.21, 0.29), 0.02, 0);
            b.Cylinder(0, -0.28, 0.28, 0.135, 0.135, 0.038, 16, 0, true, 1);
            b.Cylinder(0, -0.28, 0.305, 0.028, 0.028, 0.018, 8, 1, true, 1);
            for (int i = 0; i < 3; i++)
            {
                double a = i * Math.PI * 2 / 3;
                b.Polygon(new[] { P(Math.Cos(a + 0.26) * 0.058, -0.28 + Math.Sin(a + 0.26) * 0.058, 0.318), P(Math.Cos(a - 0.26) * 0.058, -0.28 + Math.Sin(a - 0.26) * 0.058, 0.318), P(Math.Cos(a - 0.26) * 0.112, -0.28 + Math.Sin(a - 0.26) * 0.112, 0.318), P(Math.Cos(a + 0.26) * 0.112, -0.28 + Math.Sin(a + 0.26) * 0.112, 0.318) }, 0.007, 1);
            }
        }

        /// <summary>
        /// Two four-point wings lie at z 0.25, with a knot ellipsoid between them and a collar ring
        /// around the neck.
        /// </summary>
        private static void BowTie(Builder b)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                b.Polygon(new[] { P(side * 0.035, 0.025, 0.25), P(side * 0.3, 0.17, 0.25), P(side * 0.3, -0.14, 0.25), P(side * 0.035, -0.02, 0.25) }, 0.065, 0);
            }
            b.Ellipsoid(0, 0.015, 0.25, 0.07, 0.07, 0.055, 8, 4, 1);
            b.Ring(0, 0.02, 0, 0.31, 0.26, 0.055, 0.024, 16, 2, false);
        }

        private static Point P(double x, double y, double z)
        {
            return new Point(x, y, z);
        }

        /// <summary>
        /// Holds an immutable float triple. The constructor takes doubles and narrows each to
        /// float, so all builder arithmetic done in double is rounded when stored.
        /// </summary>
        public struct Point
        {
            public readonly float X;
            public readonly float Y;
            public readonly float Z;

            public Point(double x, double y, double z)
            {
                X = (float)x;
                Y = (float)y;
                Z = (float)z;
            }
        }

        /// <summary>
        /// Stores geometry as parallel arrays: Vertices, UVs (two floats each) and the optional
        /// Normals share one index, and Triangles holds one index array per material, three in
        /// every output here. The constructor stores the arrays as given without copying. A null
        /// Normals tells ToMesh to let Unity compute them.
        /// </summary>
        public sealed class MeshDefinition
        {
            public readonly Point[] Vertices;
            public readonly int[][] Triangles;
            public readonly float[][] UVs;
            public readonly Point[] Normals;

            internal MeshDefinition(Point[] vertices, int[][] triangles, float[][] uv, Point[] normals = null)
            {
                Vertices = vertices;
                Triangles = triangles;
                UVs = uv;
                Normals = normals;
            }
        }

        /// <summary>
        /// Accumulates lettering geometry cut from one body's triangles. Word may be called any
        /// number of times before a single Finish.
        /// </summary>
        private sealed class SurfacePrint
        {
            private readonly MeshDefinition body;
            private readonly double offset;
            private readonly List<Point> points = new List<Point>();
            private readonly List<Point> normals = new List<Point>();
            private readonly List<float[]> uv = new List<float[]>();
            private readonly List<int> triangles = new List<int>();

            public SurfacePrint(MeshDefinition nativeBody, double surfaceOffset)
            {
                body = nativeBody;
                offset = surfaceOffset;
            }

            /// <summary>
            /// Lays out one string on a grid of square cells of side cell, centred horizontally on
            /// cx and vertically on cy. front selects front-facing triangles and mirrors the layout
            /// in X. Each horizontal run of filled cells in a glyph row becomes one Stamp
            /// rectangle.
            /// </summary>
            public void Word(string word, double cx, double cy, double cell, bool front)
            {
                // Each glyph is 5 cells wide with one blank cell after it, so n letters span 6n -
                // 1 cells, and left centres that span on 0. Example: 4 letters give left = -11.5
                // cells.
                double left = -(word.Length * 6 - 1) * cell * 0.5;
                // Glyphs are 7 cells tall, so starting 3.5 cells below cy centres them vertically.
                double bottom = cy - 7 * cell * 0.5;
                for (int index = 0; index < word.Length; index++)
                {
                    var pattern = Glyph(word[index]);
                    for (int row = 0; row < 7; row++)
                    {
                        for (int column = 0; column < 5; column++)
                        {
                            if (pattern[row][column] != '1')
                            {
                                continue;
                            }
                            // Extends end across the run of filled cells so one rectangle covers
                            // the whole run. Example: a row 01110 yields a single stamp over
                            // columns 1 to 3.
                            int end = column;
                            for (; end < 4 && pattern[row][end + 1] == '1'; end++)
                            {
                            }
                            double sourceLeft = left + (index * 6 + column) * cell;
                            double sourceRight = left + (index * 6 + end + 1) * cell;
                            // For front text the span is reflected about cx, so a source offset of
                            // +d lands at cx - d. Back text keeps the source offsets.
                            double visibleLeft = cx + (front ? -sourceRight : sourceLeft);
                            double visibleRight = cx + (front ? -sourceLeft : sourceRight);
                            // Row 0 is the top glyph row, whose cell starts 6 cells above bottom,
                            // and row 6 sits on bottom. The variable holds the cell's lower edge,
                            // and top + cell is its upper edge.
                            double top = bottom + (6 - row) * cell;
                            Stamp(visibleLeft, top, visibleRight, top + cell, front);
                            // Skips the columns this stamp already covered; the loop increment
                            // then moves past end.
                            column = end;
                        }
                    }
                }
            }

            /// <summary>
            /// Prints one axis-aligned XY rectangle onto the body. Each body triangle facing the
            /// right way is clipped to the rectangle in XY, then its pieces are rebuilt on the
            /// surface with interpolated depth and normals and pushed out by offset. Output
            /// vertices are new and never shared between pieces.
            /// </summary>
            private void Stamp(double left, double bottom, double right, double top, bool front)
            {
                foreach (var triangle in body.Triangles)
                {
                    for (int index = 0; index < triangle.Length; index += 3)
                    {
                        var a = body.Vertices[triangle[index]];
                        var b = body.Vertices[triangle[index + 1]];
                        var c = body.Vertices[triangle[index + 2]];
                        double edge1x = b.X - a.X, edge1y = b.Y - a.Y, edge1z = b.Z - a.Z;
                        double edge2x = c.X - a.X, edge2y = c.Y - a.Y, edge2z = c.Z - a.Z;
                        double crossX = edge1y * edge2z - edge1z * edge2y;
                        double crossY = edge1z * edge2x - edge1x * edge2z;
                        double crossZ = edge1x * edge2y - edge1y * edge2x;
                        double crossLength = Math.Sqrt(crossX * crossX + crossY * crossY + crossZ * crossZ);
                        // Skips degenerate triangles and any whose unit face normal has a Z below
                        // 0.2 (front) or above -0.2 (back). Side-facing and opposite-facing parts
                        // of the shirt therefore get no lettering.
                        if (crossLength < 1e-10 || ((front ? crossZ : -crossZ) / crossLength) < 0.2)
                        {
                            continue;
                        }
                        // Quickly rejects a triangle whose XY extent misses the rectangle.
                        if (Math.Max(a.X, Math.Max(b.X, c.X)) < left || Math.Min(a.X, Math.Min(b.X, c.X)) > right || Math.Max(a.Y, Math.Max(b.Y, c.Y)) < bottom || Math.Min(a.Y, Math.Min(b.Y, c.Y)) > top)
                        {
                            continue;
                        }
                        // The four passes keep x >= left, x <= right, y >= bottom and y <= top, in
                        // that order.
                        var polygon = new List<Point> { a, b, c };
                        polygon = Clip(polygon, true, left, true);
                        polygon = Clip(polygon, true, right, false);
                        polygon = Clip(polygon, false, bottom, true);
                        polygon = Clip(polygon, false, top, false);
                        if (polygon.Count < 3)
                        {
                            continue;
                        }
                        // This is twice the signed XY area of the source triangle. Near zero means
                        // the triangle is edge-on in XY, so barycentric weights cannot be solved.
                        double areaXY = edge1x * edge2y - edge1y * edge2x;
                        if (Math.Abs(areaXY) < 1e-10)
                        {
                            continue;
                        }
                        int start = points.Count;
                        foreach (var source in polygon)
                        {
                            // u and v are the barycentric weights of b and c for the clipped
                            // point's XY position. Example: a point at b gives u = 1 and v = 0,
                            // and a point at a gives 0 for both.
                            double px = source.X - a.X, py = source.Y - a.Y;
                            double u = (px * edge2y - py * edge2x) / areaXY;
                            double v = (edge1x * py - edge1y * px) / areaXY;
                            var na = body.Normals[triangle[index]];
                            var nb = body.Normals[triangle[index + 1]];
                            var nc = body.Normals[triangle[index + 2]];
                            double nx = na.X + u * (nb.X - na.X) + v * (nc.X - na.X);
                            double ny = na.Y + u * (nb.Y - na.Y) + v * (nc.Y - na.Y);
                            double nz = na.Z + u * (nb.Z - na.Z) + v * (nc.Z - na.Z);
                            double normalLength = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                            // If the interpolated corner normals nearly cancel (length under 0.1),
                            // the face normal is used instead.
                            if (normalLength < 1e-1)
                            {
                                nx = crossX / crossLength;
                                ny = crossY / crossLength;
                                nz = crossZ / crossLength;
                            }
                            else
                            {
                                nx /= normalLength;
                                ny /= normalLength;
                                nz /= normalLength;
                            }
                            // X and Y come from the clipped point, while Z is re-interpolated
                            // across the triangle from u and v. The point is then moved offset
                            // along the normal so the text sits above the body surface instead of
                            // fighting it for depth.
                            points.Add(new Point(source.X + nx * offset, source.Y + ny * offset, a.Z + u * edge1z + v * edge2z + nz * offset));
                            normals.Add(new Point(nx, ny, nz));
                            // The UV is the planar XY position, with X mirrored for the front,
                            // shifted by 0.5 and 1.5.
                            uv.Add(new[] { (float)((front ? -source.X : source.X) + 0.5), (float)(source.Y + 1.5) });
                        }
                        // Clipping a triangle by half-planes leaves a convex polygon, so it is
                        // fanned from its first point. Fans with |area| at or below 1e-12 are
                        // dropped, though their vertices stay in the lists.
                        for (int corner = 1; corner < polygon.Count - 1; corner++)
                        {
                            var p0 = polygon[0];
                            var p1 = polygon[corner];
                            var p2 = polygon[corner + 1];
                            double sideArea = (p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X);
                            if (Math.Abs(sideArea) > 1e-12)
                            {
                                triangles.AddRange(new[] { start, start + corner, start + corner + 1 });
                            }
                        }
                        // The budget is checked after each clipped triangle, so oversized text
                        // fails part-way instead of after all stamps.
                        if (points.Count > 16384)
                        {
                            throw new InvalidOperationException("Surface lettering exceeds its cached geometry budget.");
                        }
                    }
                }
            }

            /// <summary>
            /// Runs one Sutherland–Hodgman pass: it keeps the part of the polygon on the inside of
            /// a single axis-aligned line. greater means inside is value &gt;= boundary, otherwise
            /// value &lt;= boundary. Each edge crossing adds an interpolated point, and each inside
            /// vertex is kept. An empty input returns empty.
            /// </summary>
            private static List<Point> Clip(List<Point> source, bool xAxis, double boundary, bool greater)
            {
                var result = new List<Point>();
                if (source.Count == 0)
                {
                    return result;
                }
                var previous = source[source.Count - 1];
                double previousValue = xAxis ? previous.X : previous.Y;
                bool previousInside = greater ? previousValue >= boundary : previousValue <= boundary;
                foreach (var current in source)
                {
                    double currentValue = xAxis ? current.X : current.Y;
                    bool currentInside = greater ? currentValue >= boundary : currentValue <= boundary;
                    if (currentInside != previousInside)
                    {
                        // t is the fraction along previous to current where the axis value equals
                        // boundary. Example: previous x 0, current x 2 and boundary 1 give t =
                        // 0.5. The two values always differ when their sides differ, so the
                        // division never hits zero.
                        double t = (boundary - previousValue) / (currentValue - previousValue);
                        result.Add(new Point(previous.X + t * (current.X - previous.X), previous.Y + t * (current.Y - previous.Y), previous.Z + t * (current.Z - previous.Z)));
                    }
                    if (currentInside)
                    {
                        result.Add(current);
                    }
                    previous = current;
                    previousValue = currentValue;
                    previousInside = currentInside;
                }
                return result;
            }

            /// <summary>
            /// Throws if every stamp missed the printable faces and no triangle was produced. All
            /// lettering triangles sit under material 0.
            /// </summary>
            public MeshDefinition Finish()
            {
                if (triangles.Count == 0 || points.Count > 16384)
                {
                    throw new InvalidOperationException("The native shirt has no usable lettering surface.");
                }
                return new MeshDefinition(points.ToArray(), new[] { triangles.ToArray(), new int[0], new int[0] }, uv.ToArray(), normals.ToArray());
            }

            /// <summary>
            /// Returns seven rows of five characters, with '1' marking a filled cell. Only the
            /// listed capital letters are supported; anything else, spaces and lowercase included,
            /// throws.
            /// </summary>
            private static string[] Glyph(char letter)
            {
                string pattern;
                switch (letter)
                {
                    case 'A':
                        pattern = "01110/11011/11011/11111/11011/11011/11011"; break;
                    case 'C':
                        pattern = "01111/11000/11000/11000/11000/11000/01111"; break;
                    case 'D':
                        pattern = "11110/11011/11011/11011/11011/11011/11110"; break;
                    case 'E':
                        pattern = "11111/11000/11000/11110/11000/11000/11111"; break;
                    case 'F':
                        pattern = "11111/11000/11000/11110/11000/11000/11000"; break;
                    case 'G':
                        pattern = "01111/11000/11000/11011/11011/11011/01110"; break;
                    case 'I':
                        pattern = "11111/00100/00100/00100/00100/00100/11111"; break;
                    case 'L':
                        pattern = "11000/11000/11000/11000/11000/11000/11111"; break;
                    case 'M':
                        pattern = "11011/11111/11111/11011/11011/11011/11011"; break;
                    case 'N':
                        pattern = "11001/11001/11101/11111/11011/11011/11011"; break;
                    case 'Q':
                        pattern = "01110/11011/11011/11011/11011/11010/01101"; break;
                    case 'R':
                        pattern = "11110/11011/11011/11110/11100/11010/11011"; break;
                    case 'S':
                        pattern = "01111/11000/11000/01110/00011/00011/11110"; break;
                    case 'U':
                        pattern = "11011/11011/11011/11011/11011/11011/01110"; break;
                    case 'Y':
                        pattern = "11011/11011/01110/00100/00100/00100/00100"; break;
                    default:
                        throw new ArgumentException("Unsupported shirt lettering character.");
                }
                return pattern.Split('/');
            }
        }

        /// <summary>
        /// Collects primitives as unshared vertices with fixed corner UVs, sorting their triangles
        /// into three material lists. The material argument must be 0, 1 or 2, or the array index
        /// throws.
        /// </summary>
        private sealed class Builder
        {
            private readonly List<Point> vertices = new List<Point>();
            private readonly List<float[]> uv = new List<float[]>();
            private readonly List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>() };

            private static Point Add(Point a, Point b)
            {
                return P(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            }

            private static Point Scale(Point a, double value)
            {
                return P(a.X * value, a.Y * value, a.Z * value);
            }

            /// <summary>
            /// Rotates about the Z axis by the given degrees. Box applies it to the corner offsets
            /// before adding the centre, so rz turns a box about its own centre.
            /// </summary>
            private static Point Rotate(Point a, double degrees)
            {
                double r = degrees * Math.PI / 180.0;
                double c = Math.Cos(r), s = Math.Sin(r);
                return P(a.X * c - a.Y * s, a.X * s + a.Y * c, a.Z);
            }

            /// <summary>
            /// Corner i takes minus or plus half the size on X, Y and Z from bits 0, 1 and 2 of i.
            /// Example: corner 5 (binary 101) is +X, -Y, +Z. The six quads then list each face's
            /// four corners.
            /// </summary>
            public void Box(double x, double y, double z, double sx, double sy, double sz, int material, double rz)
            {
                var p = new Point[8];
                for (int i = 0; i < 8; i++)
                {
                    p[i] = Add(P(x, y, z), Rotate(P((i & 1) == 0 ? -sx * 0.5 : sx * 0.5, (i & 2) == 0 ? -sy * 0.5 : sy * 0.5, (i & 4) == 0 ? -sz * 0.5 : sz * 0.5), rz));
                }
                Quad(p[4], p[5], p[7], p[6], material);
                Quad(p[1], p[0], p[2], p[3], material);
                Quad(p[0], p[4], p[6], p[2], material);
                Quad(p[5], p[1], p[3], p[7], material);
                Quad(p[6], p[7], p[3], p[2], material);
                Quad(p[0], p[1], p[5], p[4], material);
            }

            /// <summary>
            /// Builds a square bar of side thickness from a to b, and a zero-length link adds
            /// nothing. The helper axis is world up unless the bar is within about 26° of vertical
            /// (|axis.Y| &gt;= 0.9), in which case world X is used so the cross product never
            /// collapses. Both side vectors are scaled to half the thickness.
            /// </summary>
            public void Link(Point a, Point b, double thickness, int material)
            {
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double dz = b.Z - a.Z;
                double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (length < 0.000001)
                {
                    return;
                }
                var axis = P(dx / length, dy / length, dz / length);
                var side = Math.Abs(axis.Y) < 0.9 ? P(0, 1, 0) : P(1, 0, 0);
                var right = Cross(axis, side);
                double rl = Length(right);
                right = Scale(right, thickness * 0.5 / rl);
                var up = Cross(axis, right);
                rl = Length(up);
                up = Scale(up, thickness * 0.5 / rl);
                var p = new Point[8];
                for (int i = 0; i < 8; i++)
                {
                    // Corners follow Box's bit layout: bit 2 picks the end point, and bits 0 and 1
                    // pick the side offsets.
                    p[i] = Add((i & 4) == 0 ? a : b, Add(Scale(right, (i & 1) == 0 ? -1 : 1), Scale(up, (i & 2) == 0 ? -1 : 1)));
                }
                Quad(p[4], p[5], p[7], p[6], material);
                Quad(p[1], p[0], p[2], p[3], material);
                Quad(p[0], p[4], p[6], p[2], material);
                Quad(p[5], p[1], p[3], p[7], material);
                Quad(p[6], p[7], p[3], p[2], material);
                Quad(p[0], p[1], p[5], p[4], material);
            }

            private static Point Cross(Point a, Point b)
            {
                return P(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            }

            private static double Length(Point a)
            {
                return Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
            }

            /// <summary>
            /// Returns the point at angle a on an ellipse. With face false the ellipse lies in XZ
            /// and axial moves along Y. With face true it lies in XY, Y falling as sin a grows, and
            /// axial moves along Z.
            /// </summary>
            private static Point At(double x, double y, double z, double a, double radiusX, double radiusZ, double axial, bool face)
            {
                if (!face)
                {
                    return P(x + Math.Cos(a) * radiusX, y + axial, z + Math.Sin(a) * radiusZ);
                }
                return P(x + Math.Cos(a) * radiusX, y - Math.Sin(a) * radiusZ, z + axial);
            }

            /// <summary>
            /// Each of count segments adds one side quad plus one cap triangle at each end, fanned
            /// from that end's centre. topScale multiplies the radii at the +axial end: 1 gives a
            /// straight side, values near 0 a cone, and values above 1 a flare.
            /// </summary>
            public void Cylinder(double x, double y, double z, double rx, double rz, double h, int count, int material, bool face, double topScale)
            {
                for (int i = 0; i < count; i++)
                {
                    double a = i * Math.PI * 2 / count;
                    double b = (i + 1) * Math.PI * 2 / count;
                    var p0 = At(x, y, z, a, rx, rz, -h * 0.5, face);
                    var p1 = At(x, y, z, b, rx, rz, -h * 0.5, face);
                    var p2 = At(x, y, z, a, rx * topScale, rz * topScale, h * 0.5, face);
                    var p3 = At(x, y, z, b, rx * topScale, rz * topScale, h * 0.5, face);
                    Quad(p1, p0, p2, p3, material);
                    var centerTop = face ? P(x, y, z + h * 0.5) : P(x, y + h * 0.5, z);
                    var centerBottom = face ? P(x, y, z - h * 0.5) : P(x, y - h * 0.5, z);
                    Triangle(centerTop, p3, p2, material);
                    Triangle(centerBottom, p0, p1, material);
                }
            }

            /// <summary>
            /// Builds a flat annulus extruded by h, with outer radii rx and rz and inner radii
            /// reduced by t. Each segment adds outer wall, inner wall, top and bottom quads.
            /// Example: rx 0.35 with t 0.055 gives an inner radius of 0.295.
            /// </summary>
            public void Ring(double x, double y, double z, double rx, double rz, double h, double t, int count, int material, bool face)
            {
                for (int i = 0; i < count; i++)
                {
                    double a = i * Math.PI * 2 / count;
                    double b = (i + 1) * Math.PI * 2 / count;
                    var o0 = At(x, y, z, a, rx, rz, -h * 0.5, face);
                    var o1 = At(x, y, z, b, rx, rz, -h * 0.5, face);
                    var i0 = At(x, y, z, a, rx - t, rz - t, -h * 0.5, face);
                    var i1 = At(x, y, z, b, rx - t, rz - t, -h * 0.5, face);
                    var depth = face ? P(0, 0, h) : P(0, h, 0);
                    Quad(o1, o0, Add(o0, depth), Add(o1, depth), material);
                    Quad(i0, i1, Add(i1, depth), Add(i0, depth), material);
                    Quad(Add(o0, depth), Add(i0, depth), Add(i1, depth), Add(o1, depth), material);
                    Quad(o1, i1, i0, o0, material);
                }
            }

            /// <summary>
            /// Chains count Links along an ellipse from start to end radians, in XY when face is
            /// true and otherwise in XZ. An end of start + 2π closes the loop.
            /// </summary>
            public void Arc(double x, double y, double z, double rx, double ry, double start, double end, int count, double thickness, int material, bool face)
            {
                Point prev = face ? P(x + Math.Cos(start) * rx, y + Math.Sin(start) * ry, z) : P(x + Math.Cos(start) * rx, y, z + Math.Sin(start) * ry);
                for (int i = 1; i <= count; i++)
                {
                    double a = start + (end - start) * i / count;
                    Point next = face ? P(x + Math.Cos(a) * rx, y + Math.Sin(a) * ry, z) : P(x + Math.Cos(a) * rx, y, z + Math.Sin(a) * ry);
                    Link(prev, next, thickness, material);
                    prev = next;
                }
            }

            /// <summary>
            /// Covers only the upper half: latitude runs from 0, the open equator, to π/2, the top
            /// pole.
            /// </summary>
            public void Dome(double x, double y, double z, double rx, double ry, double rz, int count, int rings, int material)
            {
                Sphere(x, y, z, rx, ry, rz, count, rings, material, 0.0, Math.PI * 0.5);
            }

            public void Ellipsoid(double x, double y, double z, double rx, double ry, double rz, int count, int rings, int material)
            {
                Sphere(x, y, z, rx, ry, rz, count, rings, material, -Math.PI * 0.5, Math.PI * 0.5);
            }

            /// <summary>
            /// Each latitude band spans b1 to b2. A band touching a pole, where cos is about 0,
            /// collapses one edge to a single point, so a triangle replaces the quad there.
            /// </summary>
            private void Sphere(double x, double y, double z, double rx, double ry, double rz, int count, int rings, int material, double begin, double end)
            {
                for (int ring = 0; ring < rings; ring++)
                {
                    for (int i = 0; i < count; i++)
                    {
                        double a1 = i * Math.PI * 2 / count;
                        double a2 = (i + 1) * Math.PI * 2 / count;
                        double b1 = begin + (end - begin) * ring / rings;
                        double b2 = begin + (end - begin) * (ring + 1) / rings;
                        var p00 = Spherical(x, y, z, rx, ry, rz, a1, b1);
                        var p10 = Spherical(x, y, z, rx, ry, rz, a2, b1);
                        var p01 = Spherical(x, y, z, rx, ry, rz, a1, b2);
                        var p11 = Spherical(x, y, z, rx, ry, rz, a2, b2);
                        if (Math.Abs(Math.Cos(b1)) < 0.00001)
                        {
                            Triangle(p10, p01, p11, material);
                        }
                        else if (Math.Abs(Math.Cos(b2)) < 0.00001)
                        {
                            Triangle(p10, p00, p01, material);
                        }
                        else
                        {
                            Quad(p10, p00, p01, p11, material);
                        }
                    }
                }
            }

            /// <summary>
            /// a is the longitude around Y and p the latitude, so p = π/2 gives the top pole (x, y
            /// + ry, z).
            /// </summary>
            private static Point Spherical(double x, double y, double z, double rx, double ry, double rz, double a, double p)
            {
                return P(x + Math.Cos(a) * Math.Cos(p) * rx, y + Math.Sin(p) * ry, z + Math.Sin(a) * Math.Cos(p) * rz);
            }

            /// <summary>
            /// Builds ten outline points alternating between an outer radius of 0.5 and an inner
            /// radius of 0.22 of width and height. They start straight up at π/2 and step 36°, then
            /// Polygon extrudes the outline.
            /// </summary>
            public void Star(double x, double y, double z, double width, double height, double thickness, int material)
            {
                var p = new Point[10];
                for (int i = 0; i < 10; i++)
                {
                    double a = Math.PI * 0.5 + i * Math.PI / 5.0;
                    double r = (i & 1) == 0 ? 0.5 : 0.22;
                    p[i] = P(x + Math.Cos(a) * width * r, y + Math.Sin(a) * height * r, z);
                }
                Polygon(p, thickness, material);
            }

            /// <summary>
            /// Extrudes an outline by fanning triangles from its centroid on both faces and adding
            /// a side quad per edge. The result is correct for outlines that are star-shaped around
            /// the centroid. The face normal comes from the first three points only, so those three
            /// must not be collinear even if the rest of the outline has area. Half the thickness
            /// goes to each side.
            /// </summary>
            public void Polygon(Point[] points, double thickness, int material)
            {
                if (points == null || points.Length < 3)
                {
                    throw new ArgumentException("Polygon needs at least three points.");
                }
                Point center = P(0, 0, 0);
                foreach (var p in points)
                {
                    center = Add(center, p);
                }
                center = Scale(center, 1.0 / points.Length);
                var ab = P(points[1].X - points[0].X, points[1].Y - points[0].Y, points[1].Z - points[0].Z);
                var ac = P(points[2].X - points[0].X, points[2].Y - points[0].Y, points[2].Z - points[0].Z);
                var normal = Cross(ab, ac);
                double length = Length(normal);
                if (length < 0.0000001)
                {
                    throw new ArgumentException("Polygon's first face has no area.");
                }
                var on = Scale(normal, thickness * 0.5 / length);
                var off = Scale(on, -1);
                for (int i = 0; i < points.Length; i++)
                {
                    var a = points[i];
                    var b = points[(i + 1) % points.Length];
                    Triangle(Add(center, on), Add(a, on), Add(b, on), material);
                    Triangle(Add(center, off), Add(b, off), Add(a, off), material);
                    Quad(Add(b, on), Add(a, on), Add(a, off), Add(b, off), material);
                }
            }

            /// <summary>
            /// Adds four new vertices and two triangles, (p0, p1, p2) and (p0, p2, p3). The UVs map
            /// the corners to the unit square in order.
            /// </summary>
            private void Quad(Point p0, Point p1, Point p2, Point p3, int material)
            {
                int b = vertices.Count;
                vertices.AddRange(new[] { p0, p1, p2, p3 });
                uv.AddRange(new[] { new[] { 0f, 0f }, new[] { 1f, 0f }, new[] { 1f, 1f }, new[] { 0f, 1f } });
                triangles[material].AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }

            private void Triangle(Point p0, Point p1, Point p2, int material)
            {
                int b = vertices.Count;
                vertices.AddRange(new[] { p0, p1, p2 });
                uv.AddRange(new[] { new[] { 0f, 0f }, new[] { 1f, 0f }, new[] { 0f, 1f } });
                triangles[material].AddRange(new[] { b, b + 1, b + 2 });
            }

            /// <summary>
            /// Throws when nothing was added or the vertex count exceeds 16384. Normals are left
            /// null so ToMesh computes flat ones.
            /// </summary>
            public MeshDefinition Finish()
            {
                if (vertices.Count == 0 || vertices.Count > 16384)
                {
                    throw new InvalidOperationException("Cosmetic geometry must stay inside its bounded budget.");
                }
                return new MeshDefinition(vertices.ToArray(), new[] { triangles[0].ToArray(), triangles[1].ToArray(), triangles[2].ToArray() }, uv.ToArray(), null);
            }
        }
    }
}
