/*
 * Builds and animates private material copies for bonus cosmetics, gates server-side merchant
 * purchases of catalog items, and loads NPC meshes and materials from a game resource prefab.
 * BonusCosmeticMaterials clones source materials into lists it owns, registers the animated ones,
 * and Tick rewrites their colours or emission at most ten times a second until Dispose destroys
 * everything it created. BonusNpcCosmeticAssets scans the "npc dynamic" prefab once and indexes
 * usable meshes and materials by name, which BlueLettering relies on. BonusCosmeticShop patches
 * the merchant button and gacha sphere to refuse unvalidated catalog purchases, close any apparel
 * purchase begun, record unlocks and prepare shop display models.
 */
using System;
using System.Collections.Generic;
using Mirror;
using HarmonyLib;
using UnityEngine;

namespace ItsThePolice
{
    /// <summary>
    /// Owns every material it clones and every texture it generates, so whoever creates it must
    /// call Dispose to free them; materials handed out stay valid only until then.
    /// </summary>
    internal sealed class BonusCosmeticMaterials : IDisposable
    {
        /// <summary>
        /// Every cloned material, destroyed in Dispose.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();
        /// <summary>
        /// Generated camouflage textures, destroyed in Dispose.
        /// </summary>
        private readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Materials whose colour or emission Tick rewrites, with the values captured at
        /// registration.
        /// </summary>
        private readonly List<Animated> animated = new List<Animated>();
        /// <summary>
        /// Unscaled time before which Tick skips work unless the reduced-motion flag changed.
        /// </summary>
        private float nextUpdate;
        /// <summary>
        /// Reduced-motion flag seen by the last Tick that did work, so a toggle forces an immediate
        /// update.
        /// </summary>
        private bool lastReduced;

        /// <summary>
        /// Clones the source and turns it into a flat colour: textures are cleared so only the
        /// colour shows, and moving lights, emission, scrolling and triplanar mapping are switched
        /// off. Throws when the source or its shader is missing.
        /// </summary>
        internal Material Tint(Material source, Color color, string name)
        {
            if (source == null || source.shader == null) throw new InvalidOperationException("Missing cosmetic shader.");
            Material material = new Material(source) { name = name };
            owned.Add(material);
            Colorize(material, color);
            foreach (string texture in new[] { "_MainTex", "_BaseMap", "_EmissionMap" })
                if (material.HasProperty(texture)) material.SetTexture(texture, null);
            foreach (string property in new[] { "_MovingLights", "_EmissionIntensity", "_Scrolling_Speed" })
                if (material.HasProperty(property)) material.SetFloat(property, 0);
            material.DisableKeyword("_MOVINGLIGHTS_ON");
            material.DisableKeyword("_TRIPLANAR_ON");
            if (material.HasProperty("_Triplanar")) material.SetFloat("_Triplanar", 0);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            return material;
        }

        /// <summary>
        /// Returns primary, accent and dark tinted copies. Only the primary is passed to Animate,
        /// which ignores it for the Normal and BlueLetterPulse effects.
        /// </summary>
        internal Material[] Palette(Material source, BonusCosmeticEntry entry)
        {
            Material[] materials = new Material[3];
            materials[0] = Tint(source, ColorOf(entry.BaseColor), entry.Name + " primary");
            materials[1] = Tint(source, ColorOf(entry.AccentColor), entry.Name + " accent");
            materials[2] = Tint(source, ColorOf(entry.DarkColor), entry.Name + " dark");
            Animate(materials[0], entry.Effect, false);
            return materials;
        }

        /// <summary>
        /// Returns one material per source slot in the same order, so submesh assignment is kept.
        /// The two neon materials, matched by exact name, are plain clones that keep their textures
        /// and emission and are animated as native lights; every other slot becomes a flat
        /// base-colour tint.
        /// </summary>
        internal Material[] Native(Material[] sources, BonusCosmeticEntry entry)
        {
            Material[] result = new Material[sources.Length];
            for (int index = 0; index < sources.Length; index++)
            {
                Material source = sources[index];
                bool lettering = source.name == "Moving_Lights_Neon_1_M" || source.name == "Moving_Lights_Neon_2_M";
                if (lettering)
                {
                    result[index] = new Material(source) { name = entry.Name + " native neon" };
                    owned.Add(result[index]);
                    Animate(result[index], entry.Effect, true);
                }
                else
                {
                    result[index] = Tint(source, ColorOf(entry.BaseColor), entry.Name + " NPC variant");
                    Animate(result[index], entry.Effect, false);
                }
            }
            return result;
        }

        /// <summary>
        /// Fills every submesh slot with the same primary material; palette must hold at least one
        /// entry, and zero submeshes yields an empty array.
        /// </summary>
        internal Material[] Clothing(Material[] palette, int submeshes)
        {
            Material[] result = new Material[submeshes];
            for (int index = 0; index < result.Length; index++) result[index] = palette[0];
            return result;
        }


        /// <summary>
        /// Requires the cached neon 2 material with the named global shader and all five listed
        /// properties, throwing otherwise. One black clone is shared by every slot and registered
        /// as native traveling letters, so Tick keeps its moving lights and scroll speed running
        /// and blanks its emission under reduced motion.
        /// </summary>
        internal Material[] BlueLettering(int submeshes)
        {
            if (!BonusNpcCosmeticAssets.TryFindMaterial("Moving_Lights_Neon_2_M", out Material native)
                || native.shader == null || native.shader.name != "01_GWYF/GlobalShader")
                throw new InvalidOperationException("The audited native blue necklace material is unavailable.");
            foreach (string property in new[] { "_MovingLights", "_EmissionColor", "_EmissionIntensity", "_EmissionMap", "_MainTex" })
                if (!native.HasProperty(property)) throw new InvalidOperationException("Native blue pulse property is unavailable: " + property);
            Material black = new Material(native) { name = "DFAC black lettering with native traveling blue pulse" };
            owned.Add(black);
            Colorize(black, Color.black);
            Animate(black, BonusCosmeticEffect.Normal, true, true);
            Material[] materials = new Material[submeshes];
            for (int index = 0; index < materials.Length; index++) materials[index] = black;
            return materials;
        }

        /// <summary>
        /// Changes the given material in place rather than cloning it; only the new texture is
        /// owned here.
        /// </summary>
        internal void Camouflage(Material material)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.name = "OCP inspired camouflage";
            texture.wrapMode = TextureWrapMode.Repeat;
            // Point filtering keeps hard block edges, and Repeat lets the 2 by 2 tiling below
            // wrap.
            texture.filterMode = FilterMode.Point;
            Color[] colors = new[] { new Color(.65f, .6f, .43f), new Color(.4f, .43f, .28f), new Color(.3f, .34f, .23f), new Color(.44f, .36f, .24f), new Color(.23f, .24f, .17f) };
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Mixes 5-wide columns, 4-tall rows and 7-step diagonals into a value from 0
                    // to 16. For x=10, y=4: 2*19 + 1*31 + 2*11 = 91, and 91 % 17 = 6, which picks
                    // colors[1].
                    int value = (x / 5 * 19 + y / 4 * 31 + (x + y) / 7 * 11) % 17;
                    // Values 0 to 5 map to colour 0, 6 to 9 to colour 1, 10 to 12 to colour 2, 13
                    // to 15 to colour 3 and 16 to colour 4, so the first colour covers the largest
                    // share.
                    pixels[y * 64 + x] = colors[value < 6 ? 0 : value < 10 ? 1 : value < 13 ? 2 : value < 16 ? 3 : 4];
                }
            texture.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture no longer readable from script.
            texture.Apply(false, true);
            textures.Add(texture);
            // White keeps the texture colours unscaled.
            Colorize(material, Color.white);
            if (material.HasProperty("_Triplanar"))
            {
                material.SetFloat("_Triplanar", 1f);
                material.EnableKeyword("_TRIPLANAR_ON");
            }
            if (material.HasProperty("_Tiling")) material.SetVector("_Tiling", new Vector4(2f, 2f, 0f, 0f));
            foreach (string property in new[] { "_MainTex", "_BaseMap" })
                if (material.HasProperty(property)) material.SetTexture(property, texture);
        }

        /// <summary>
        /// Registers a material for Tick. Non-native materials with Normal or BlueLetterPulse are
        /// not registered. It snapshots the current colour (_Color_Base first, then _Color, else
        /// white), emission colour (default white), intensity (default 1) and scroll speed (default
        /// 0); for a Tint result these are already black and zero.
        /// </summary>
        private void Animate(Material material, BonusCosmeticEffect effect, bool native, bool travelingLetters = false)
        {
            if (effect == BonusCosmeticEffect.Normal && !native) return;
            if (effect == BonusCosmeticEffect.BlueLetterPulse && !native) return;
            Color original = material.HasProperty("_Color_Base") ? material.GetColor("_Color_Base")
                : material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            animated.Add(new Animated
            {
                Material = material,
                Original = original,
                Effect = effect,
                NativeLights = native,
                Emission = material.HasProperty("_EmissionColor") ? material.GetColor("_EmissionColor") : Color.white,
                Intensity = material.HasProperty("_EmissionIntensity") ? material.GetFloat("_EmissionIntensity") : 1f,
                TravelingLetters = travelingLetters,
                ScrollSpeed = material.HasProperty("_Scrolling_Speed") ? material.GetFloat("_Scrolling_Speed") : 0f
            });
        }

        /// <summary>
        /// Throttled to one pass per 0.1 s of unscaled time, except that a change in reducedMotion
        /// runs at once so the switch is not delayed.
        /// </summary>
        internal void Tick(bool reducedMotion)
        {
            float now = Time.unscaledTime;
            if (now < nextUpdate && lastReduced == reducedMotion) return;
            nextUpdate = now + 0.1f;
            lastReduced = reducedMotion;
            foreach (Animated entry in animated)
            {
                // Materials destroyed elsewhere compare equal to null and are skipped.
                if (entry.Material == null) continue;
                if (entry.NativeLights)
                {
                    // Light flags and keywords are written only the first time and when reduced
                    // mode flips; emission below is written every pass.
                    if (!entry.LightStateSet || entry.Reduced != reducedMotion)
                    {
                        if (entry.Material.HasProperty("_MovingLights"))
                            entry.Material.SetFloat("_MovingLights", reducedMotion ? 0f : 1f);
                        if (reducedMotion) entry.Material.DisableKeyword("_MOVINGLIGHTS_ON");
                        else entry.Material.EnableKeyword("_MOVINGLIGHTS_ON");
                        if (entry.TravelingLetters && entry.Material.HasProperty("_Scrolling_Speed"))
                            entry.Material.SetFloat("_Scrolling_Speed", reducedMotion ? 0f : entry.ScrollSpeed);
                        entry.LightStateSet = true;
                        entry.Reduced = reducedMotion;
                    }
                    // HueCycle sweeps the whole hue circle every 10 s; at now = 2.5 the hue is
                    // 0.25. Other effects, and reduced motion, restore the captured emission.
                    if (entry.Material.HasProperty("_EmissionColor")) entry.Material.SetColor("_EmissionColor",
                        !reducedMotion && entry.Effect == BonusCosmeticEffect.HueCycle ? Color.HSVToRGB(now * .1f % 1f, .8f, .95f) : entry.Emission);
                    // Reduced motion darkens traveling letters to zero. Pulse swings between 65%
                    // and 100% of the captured intensity, with a period of pi seconds from
                    // sin(2t).
                    if (entry.Material.HasProperty("_EmissionIntensity"))
                        entry.Material.SetFloat("_EmissionIntensity", reducedMotion && entry.TravelingLetters ? 0f
                            : !reducedMotion && entry.Effect == BonusCosmeticEffect.Pulse ? entry.Intensity * (.65f + .35f * (Mathf.Sin(now * 2f) + 1f) * .5f) : entry.Intensity);
                    continue;
                }
                // Reduced motion or a non-animating effect rewrites the captured colour each pass,
                // which also undoes any earlier cycling.
                Color color = entry.Original;
                if (!reducedMotion && entry.Effect == BonusCosmeticEffect.HueCycle) color = Color.HSVToRGB(now * .1f % 1f, .8f, .95f);
                else if (!reducedMotion && entry.Effect == BonusCosmeticEffect.Pulse)
                {
                    // Lerping from 65% to full brightness also scales alpha, so the original alpha
                    // is put back.
                    color = Color.Lerp(entry.Original * .65f, entry.Original, (Mathf.Sin(now * 2f) + 1f) * .5f);
                    color.a = entry.Original.a;
                }
                Colorize(entry.Material, color);
            }
        }

        /// <summary>
        /// Alpha is always forced to 1.
        /// </summary>
        private static Color ColorOf(BonusCosmeticColor color)
        {
            return new Color(color.R, color.G, color.B, 1f);
        }

        /// <summary>
        /// Writes the colour to whichever of these four property names the shader has, so the same
        /// call works across shaders with different naming.
        /// </summary>
        private static void Colorize(Material material, Color color)
        {
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Color_Base")) material.SetColor("_Color_Base", color);
            if (material.HasProperty("_Base_Color")) material.SetColor("_Base_Color", color);
        }

        /// <summary>
        /// Clearing the animated list stops Tick from touching destroyed materials; the instance
        /// can be filled again afterwards.
        /// </summary>
        public void Dispose()
        {
            foreach (Material material in owned) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (Texture2D texture in textures) if (texture != null) UnityEngine.Object.Destroy(texture);
            owned.Clear();
            textures.Clear();
            animated.Clear();
        }

        /// <summary>
        /// Per-material snapshot; LightStateSet and Reduced record the light state last written by
        /// Tick.
        /// </summary>
        private sealed class Animated
        {
            internal Material Material;
            internal Color Original;
            internal BonusCosmeticEffect Effect;
            internal bool NativeLights;
            internal Color Emission;
            internal float Intensity;
            internal bool LightStateSet;
            internal bool Reduced;
            internal bool TravelingLetters;
            internal float ScrollSpeed;
        }
    }

    [HarmonyPatch]
    internal static class BonusCosmeticShop
    {
        /// <summary>
        /// Reflection handles on private game fields; each is null when the field does not exist.
        /// </summary>
        private static readonly System.Reflection.FieldInfo BuyZone = AccessTools.Field(typeof(MerchantBuyButton), "buyZone");
        private static readonly System.Reflection.FieldInfo SpawnedModel = AccessTools.Field(typeof(GachaSphere), "_spawnedCosmeticModel");

        /// <summary>
        /// Throws unless both private fields exist with the expected types.
        /// </summary>
        internal static void ValidateNative()
        {
            if (BuyZone == null || BuyZone.FieldType != typeof(MerchantBuyZone)
                || SpawnedModel == null || SpawnedModel.FieldType != typeof(GameObject))
                throw new InvalidOperationException("The reviewed native cosmetic merchant/display API is unavailable.");
        }

        /// <summary>
        /// Returns true, leaving the game's own logic in charge, when the catalog is inactive, the
        /// zone cannot be read or no item in the zone is a catalog gacha. For catalog items it also
        /// requires an active server, plugin permission, the apparel shop's command check if
        /// present, and an authenticated, ready connection.
        /// </summary>
        private static bool MayBuy(MerchantBuyButton merchant, PlayerInteract interactor)
        {
            PoliceCosmetics catalog = PoliceCosmetics.Active;
            if (catalog == null || merchant == null) return true;
            MerchantBuyZone zone = BuyZone == null ? null : BuyZone.GetValue(merchant) as MerchantBuyZone;
            if (zone == null) return true;
            List<ConsumableItem> items = zone.GetItemsInZone();
            if (items == null || items.Count == 0) return true;
            bool bonus = false;
            foreach (ConsumableItem item in items)
            {
                if (item == null) continue;
                GachaSphere gacha = item.GetComponent<GachaSphere>();
                if (gacha != null && catalog.IsCatalogId(gacha.CosmeticId)) { bonus = true; break; }
            }
            if (!bonus) return true;
            PolicePlugin plugin = PolicePlugin.Active;
            if (!(NetworkServer.active && merchant.isServer && plugin != null && plugin.CosmeticPurchasesAllowed
                && interactor != null && interactor.netIdentity != null)) return false;
            PoliceApparelShop apparel = PoliceApparelShop.Active;
            if (apparel != null && !apparel.ValidMerchantCommand(merchant, interactor)) return false;
            NetworkIdentity identity = interactor.netIdentity;
            NetworkConnectionToClient connection = identity.connectionToClient;
            // The reference checks require the interactor to be the exact identity owned by its
            // connection, that connection to be the one registered under its id, and the identity
            // to be the one spawned under its netId.
            return connection != null && connection.isAuthenticated && connection.isReady && connection.identity != null
                && ReferenceEquals(connection.identity, identity) && NetworkServer.connections.TryGetValue(connection.connectionId, out NetworkConnectionToClient registered)
                && ReferenceEquals(registered, connection) && NetworkServer.spawned.TryGetValue(identity.netId, out NetworkIdentity spawned)
                && ReferenceEquals(spawned, identity);
        }

        [HarmonyPatch(typeof(MerchantBuyButton), "ServerOnInteract")]
        private static class PurchaseGate
        {
            /// <summary>
            /// Returning false skips the game's ServerOnInteract. __state starts null so the
            /// finalizer gets null when no purchase began; when the apparel shop is active and the
            /// zone is readable, BeginPurchase decides whether the original runs.
            /// </summary>
            private static bool Prefix(MerchantBuyButton __instance, PlayerInteract __0, out PoliceApparelShop.Purchase __state)
            {
                __state = null;
                if (!MayBuy(__instance, __0)) return false;
                PoliceApparelShop apparel = PoliceApparelShop.Active;
                if (apparel == null || !NetworkServer.active || BuyZone == null) return true;
                MerchantBuyZone zone = BuyZone.GetValue(__instance) as MerchantBuyZone;
                return zone == null || apparel.BeginPurchase(__instance, __0, zone.GetItemsInZone(), out __state);
            }

            /// <summary>
            /// Runs whether or not the original ran or threw, so EndPurchase always sees the state,
            /// possibly null; returning the exception unchanged lets it propagate.
            /// </summary>
            private static Exception Finalizer(Exception __exception, PoliceApparelShop.Purchase __state)
            {
                if (PoliceApparelShop.Active != null) PoliceApparelShop.Active.EndPurchase(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(MerchantBuyButton), "RpcUnlockCosmetic")]
        private static class PaidReceipt
        {
            /// <summary>
            /// __0 is the cosmetic id. The apparel shop is told on every call, but unlocks are
            /// recorded only on the server and only for catalog ids.
            /// </summary>
            private static void Prefix(int __0)
            {
                if (PoliceApparelShop.Active != null) PoliceApparelShop.Active.NativeUnlockReceipt(__0);
                PoliceCosmetics catalog = PoliceCosmetics.Active;
                if (NetworkServer.active && catalog != null && catalog.IsCatalogId(__0)) catalog.RecordShopUnlock(__0);
            }
        }

        [HarmonyPatch(typeof(GachaSphere), "SpawnCosmeticModel")]
        private static class ShopDisplay
        {
            /// <summary>
            /// Runs after the game spawns its display model, then reads that model from the private
            /// field and lets the catalog prepare it for catalog ids only.
            /// </summary>
            private static void Postfix(GachaSphere __instance)
            {
                PoliceCosmetics catalog = PoliceCosmetics.Active;
                if (catalog == null || __instance == null || !catalog.IsCatalogId(__instance.CosmeticId) || SpawnedModel == null) return;
                GameObject model = SpawnedModel.GetValue(__instance) as GameObject;
                if (model != null) catalog.PrepareDisplay(model, __instance.CosmeticId);
            }
        }
    }

    /// <summary>
    /// Process-wide cache of the NPC prefab's meshes and materials, filled on first lookup and
    /// never cleared.
    /// </summary>
    internal static class BonusNpcCosmeticAssets
    {
        internal const string NativeNpcResourcePath = "npc dynamic";
        /// <summary>
        /// A prefab with more mesh filters than this is rejected outright.
        /// </summary>
        internal const int MaximumSourceFilters = 256;
        private static readonly Dictionary<string, RenderAsset> meshes = new Dictionary<string, RenderAsset>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps the prefab referenced; if it is destroyed, later lookups fail.
        /// </summary>
        private static GameObject assetRoot;
        private static bool loaded;

        /// <summary>
        /// Names that are empty or longer than 128 characters fail. The mesh is shared, but the
        /// material array is cloned so callers can replace slots without altering the cache.
        /// </summary>
        internal static bool TryFind(string meshName, out Mesh mesh, out Material[] materialSet)
        {
            mesh = null; materialSet = null;
            if (string.IsNullOrEmpty(meshName) || meshName.Length > 128 || !EnsureLoaded()) return false;
            if (!meshes.TryGetValue(meshName, out RenderAsset asset) || asset.Mesh == null) return false;
            mesh = asset.Mesh;
            materialSet = (Material[])asset.Materials.Clone();
            return true;
        }

        internal static bool TryFindMaterial(string materialName, out Material material)
        {
            material = null;
            return !string.IsNullOrEmpty(materialName) && materialName.Length <= 128
                && EnsureLoaded() && materials.TryGetValue(materialName, out material) && material != null;
        }

        private static bool EnsureLoaded()
        {
            // After one success, later calls reuse the cache. A failed load leaves loaded false,
            // so the next lookup retries Resources.Load.
            if (loaded) return assetRoot != null && meshes.Count > 0;
            GameObject prefab = Resources.Load<GameObject>(NativeNpcResourcePath);
            if (prefab == null) return false;
            MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
            if (filters == null || filters.Length == 0 || filters.Length > MaximumSourceFilters) return false;
            // Results are staged locally and copied into the static caches only once at least one
            // mesh qualifies.
            Dictionary<string, RenderAsset> foundMeshes = new Dictionary<string, RenderAsset>(StringComparer.Ordinal);
            Dictionary<string, Material> foundMaterials = new Dictionary<string, Material>(StringComparer.Ordinal);
            foreach (MeshFilter filter in filters)
            {
                if (filter == null || filter.sharedMesh == null) continue;
                Mesh mesh = filter.sharedMesh;
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !Usable(mesh)) continue;
                Material[] localMaterials = renderer.sharedMaterials;
                // Each material slot must match a submesh, with between 1 and 8 slots.
                if (localMaterials == null || localMaterials.Length != mesh.subMeshCount || localMaterials.Length == 0 || localMaterials.Length > 8) continue;
                bool validMaterials = true;
                bool movingLights = false;
                foreach (Material material in localMaterials)
                {
                    if (material == null || material.shader == null) { validMaterials = false; break; }
                    if (material.name == "Moving_Lights_Neon_1_M" || material.name == "Moving_Lights_Neon_2_M") movingLights = true;
                }
                if (!validMaterials || string.IsNullOrEmpty(mesh.name) || mesh.name.Length > 128) continue;
                // The first mesh seen under a name wins, unless a later one carries a neon
                // material and the stored one does not. Two filters sharing mesh "Body", the first
                // plain and the second neon, keep the second.
                if (!foundMeshes.TryGetValue(mesh.name, out RenderAsset existing) || (!existing.MovingLights && movingLights))
                    foundMeshes[mesh.name] = new RenderAsset { Mesh = mesh, Materials = (Material[])localMaterials.Clone(), MovingLights = movingLights };
                // Materials are indexed by first-seen name across every accepted filter.
                foreach (Material material in localMaterials)
                    if (!string.IsNullOrEmpty(material.name) && material.name.Length <= 128 && !foundMaterials.ContainsKey(material.name))
                        foundMaterials.Add(material.name, material);
            }
            if (foundMeshes.Count == 0) return false;
            foreach (KeyValuePair<string, RenderAsset> entry in foundMeshes) meshes.Add(entry.Key, entry.Value);
            foreach (KeyValuePair<string, Material> entry in foundMaterials) materials.Add(entry.Key, entry.Value);
            assetRoot = prefab; loaded = true;
            return true;
        }

        /// <summary>
        /// Accepts 3 to 32768 vertices, 1 to 8 submeshes, and finite bounds whose size on each axis
        /// is above 0 and at most 32, so a perfectly flat mesh is rejected.
        /// </summary>
        private static bool Usable(Mesh mesh)
        {
            if (mesh.vertexCount < 3 || mesh.vertexCount > 32768 || mesh.subMeshCount < 1 || mesh.subMeshCount > 8) return false;
            Bounds bounds = mesh.bounds;
            Vector3 size = bounds.size;
            Vector3 center = bounds.center;
            return Finite(center.x) && Finite(center.y) && Finite(center.z) && Finite(size.x) && Finite(size.y) && Finite(size.z)
                && size.x > 0f && size.y > 0f && size.z > 0f && size.x <= 32f
                && size.y <= 32f && size.z <= 32f;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        private sealed class RenderAsset
        {
            internal Mesh Mesh; internal Material[] Materials; internal bool MovingLights;
        }
    }
}
