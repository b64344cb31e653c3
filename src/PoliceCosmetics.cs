/*
 * Adds a fixed catalog of custom cosmetics to the game's static cosmetic cache, builds their
 * meshes, materials and hidden template objects, and removes them again on Dispose. Register runs
 * once after construction: it checks for ID collisions, picks a native reference cosmetic for each
 * category, builds every entry and rebuilds the native sorted ID list, and it rolls everything
 * back if any step throws. On the host, shop unlocks are recorded against the current host
 * connection and re-applied once a second from Tick. Harmony patches send name lookups, equip,
 * clear and wardrobe display calls to the single Active instance. That instance keeps each
 * player's replaced materials in wears so they can be put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace ItsThePolice
{
    /// <summary>
    /// Only one instance can exist at a time: the constructor throws while Active is set, and
    /// Dispose releases it.
    /// </summary>
    public sealed class PoliceCosmetics : IDisposable
    {
        /// <summary>
        /// The four police IDs are consecutive, so IsPoliceId is a range check. CatalogCapacity is
        /// the exact entry count Register must reach: four police items plus the bonus catalog,
        /// which makes CatalogCapacity - 4 = 62 custom looks.
        /// </summary>
        public const int CapId = 740001, GlassesId = 740002, MustacheId = 740003, UniformId = 740004, CatalogCapacity = 66;

        /// <summary>
        /// Both reflection handles are null if the native members are absent, and the constructor
        /// refuses to run in that case.
        /// </summary>
        static readonly System.Reflection.FieldInfo CacheField = AccessTools.Field(typeof(CosmeticDataManager), "_cosmeticCache");
        static readonly System.Reflection.MethodInfo Rebuild = AccessTools.Method(typeof(CosmeticDataManager), "RebuildSortedCosmeticIds");

        /// <summary>
        /// Every Harmony patch below checks this before doing anything, so the patches do nothing
        /// once Dispose has cleared it.
        /// </summary>
        public static PoliceCosmetics Active { get; private set; }
        public static bool IsPoliceId(int id) { return id >= CapId && id <= UniformId; }
        /// <summary>
        /// Used by the wardrobe display patch, which must recognise both police and bonus IDs.
        /// </summary>
        public bool IsCatalogId(int id) { return IsPoliceId(id) || BonusCosmeticCatalog.IsBonusId(id); }

        readonly Action<string> log;
        /// <summary>
        /// Holds only the CosmeticData objects this instance created. Membership here is the test
        /// every method uses for "one of ours".
        /// </summary>
        readonly Dictionary<int, CosmeticData> entries = new Dictionary<int, CosmeticData>();
        /// <summary>
        /// Maps each ID to its full material array. Materials() falls back to the shared palette
        /// for an ID that is not found.
        /// </summary>
        readonly Dictionary<int, Material[]> materialSets = new Dictionary<int, Material[]>();
        /// <summary>
        /// Only IDs with extra overlay geometry appear in these two maps. That covers the uniform
        /// insignia, unicorn base, shirt lettering and bonus clothing details.
        /// </summary>
        readonly Dictionary<int, Mesh> detailMeshes = new Dictionary<int, Mesh>();
        readonly Dictionary<int, Material[]> detailMaterials = new Dictionary<int, Material[]>();
        /// <summary>
        /// Collects every mesh that passes through Own, so that DestroyAssets can free them all.
        /// </summary>
        readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// Host-side receipts for the current session. purchasedIds is the sorted array snapshot of
        /// this set.
        /// </summary>
        readonly HashSet<int> purchasedThisRoom = new HashSet<int>();
        /// <summary>
        /// Per player and per slot, the native mesh and materials that were in place before custom
        /// gear was applied.
        /// </summary>
        readonly Dictionary<PlayerCustomization, Dictionary<CosmeticType, Wear>> wears = new Dictionary<PlayerCustomization, Dictionary<CosmeticType, Wear>>();
        readonly BonusCosmeticMaterials styles = new BonusCosmeticMaterials();
        GameObject templates; int[] purchasedIds = new int[0]; bool disposed; float nextTick;
        /// <summary>
        /// receiptHost is the connection the current receipts belong to. It is null while no server
        /// is running.
        /// </summary>
        Material[] palette; NetworkConnectionToClient receiptHost;
        /// <summary>
        /// Rebinds first, so that receipts from an earlier host session are dropped before the
        /// array is returned.
        /// </summary>
        public int[] PurchasedIds { get { BindReceiptOwner(); return purchasedIds; } }
        public Material[] Materials(int id) { Material[] result; return materialSets.TryGetValue(id, out result) ? result : palette; }
        public Material[] Palette { get { return palette; } }

        public PoliceCosmetics(Action<int> unusedLegacyPurchase, Action<string> logger)
        {
            // All checks run before Active is set and the event is subscribed, so a failed
            // construction leaves no owner and no handler behind.
            if (Active != null) throw new InvalidOperationException("Cosmetics already have an owner.");
            if (CacheField == null || Rebuild == null) throw new InvalidOperationException("The reviewed native cosmetic catalog API is unavailable.");
            BonusCosmeticShop.ValidateNative();
            log = logger; Active = this;
            CosmeticsUnlockManager.OnCosmeticUnlocked += OnUnlocked;
        }
        public PoliceCosmetics(Action<int> unusedLegacyPurchase, Action<string> logger,
            int unusedAccessoryPrice, int unusedUniformPrice) : this(unusedLegacyPurchase, logger) {}

        /// <summary>
        /// Register can be called repeatedly: once all entries exist it returns at once. After a
        /// rolled-back attempt, entries is empty, so the next call builds everything again.
        /// </summary>
        public void Register()
        {
            if (disposed) throw new ObjectDisposedException("PoliceCosmetics");
            if (entries.Count == CatalogCapacity) return;
            // The cache must be populated before it is read through reflection.
            CosmeticDataManager.Initialize();
            var cache = CacheField.GetValue(null) as Dictionary<int, CosmeticData>;
            if (cache == null) throw new InvalidOperationException("Native cosmetic cache was not initialized.");
            // Every ID is checked before anything is added, so a clash throws and leaves the
            // native cache untouched.
            for (int id = CapId; id <= UniformId; id++) Collision(cache, id);
            foreach (var item in BonusCosmeticCatalog.All) Collision(cache, item.Id);
            try
            {
                templates = new GameObject("ItsThePolice Cosmetic Templates");
                // The root stays inactive and survives scene loads, so template render objects
                // never show in the world but remain available to the cosmetic system.
                templates.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(templates);
                var references = new Dictionary<CosmeticType, CosmeticData>();
                // Categories with no usable native entry are left out of the map. A later lookup
                // for a missing category throws KeyNotFoundException, and the catch below rolls
                // back.
                foreach (CosmeticType category in Enum.GetValues(typeof(CosmeticType)))
                {
                    var reference = Reference(category);
                    if (reference != null) references[category] = reference;
                }
                var uniformReference = references[CosmeticType.Clothing];
                var source = ReferenceMaterial(uniformReference);
                if (source == null) throw new InvalidOperationException("No native cosmetic material was found.");
                // The palette has three materials in the order navy, brass, black. Accessories use
                // it directly, so Add rejects any accessory mesh that does not have exactly three
                // submeshes.
                palette = new[] { styles.Tint(source, new Color(.013f,.025f,.06f), "Police navy"),
                    styles.Tint(source, new Color(.88f,.68f,.26f), "Police brass"),
                    styles.Tint(source, new Color(.018f,.024f,.028f), "Police black") };
                AddPolice(cache, CapId, "Police Cap", CosmeticType.Hat, references[CosmeticType.Hat]);
                AddPolice(cache, GlassesId, "Police Sunglasses", CosmeticType.Glasses, references[CosmeticType.Glasses]);
                AddPolice(cache, MustacheId, "Police Mustache", CosmeticType.FacialHair, references[CosmeticType.FacialHair]);
                AddPolice(cache, UniformId, "Police Uniform", CosmeticType.Clothing, uniformReference);
                foreach (var item in BonusCosmeticCatalog.All)
                {
                    // Maps the catalog slot to CosmeticType by exact, case-sensitive name.
                    // Enum.Parse throws if no member has that name.
                    var category = (CosmeticType)Enum.Parse(typeof(CosmeticType), item.Slot.ToString(), false);
                    AddBonus(cache, item, category, references[category], source);
                }
                // Catches a catalog whose size differs from CatalogCapacity before the native list
                // is rebuilt with a partial set.
                if (entries.Count != CatalogCapacity) throw new InvalidOperationException("Incomplete cosmetic catalog.");
                // The native sorted ID list is rebuilt from the cache, so the new IDs only reach
                // the shop after this call.
                Rebuild.Invoke(null, null);
                Write(CatalogCapacity + " cosmetics registered in the normal random cosmetic shop, including "
                    + (CatalogCapacity - 4) + " custom looks. Native ticket pricing and party unlocks are retained.");
            }
            catch
            {
                // Rollback runs in order: remove our cache entries, rebuild the sorted list
                // without them, free the built assets, then rethrow the original exception.
                RemoveOwnedEntries(cache); Rebuild.Invoke(null, null); DestroyAssets(); throw;
            }
        }
        static void Collision(Dictionary<int, CosmeticData> cache, int id)
        {
            if (cache.ContainsKey(id)) throw new InvalidOperationException("Cosmetic ID collision; no native entry replaced: " + id);
        }
        Mesh Own(Mesh mesh) { if (mesh == null) throw new InvalidOperationException("Empty cosmetic mesh."); ownedMeshes.Add(mesh); return mesh; }
        /// <summary>
        /// Clothing copies the reference shirt mesh so it keeps the body's shape and submeshes, and
        /// it gets an insignia overlay. Other categories build new geometry sized from the
        /// reference mesh's bounds.
        /// </summary>
        void AddPolice(Dictionary<int, CosmeticData> cache, int id, string name, CosmeticType category, CosmeticData reference)
        {
            var sourceMesh = reference.cosmeticModel.GetComponent<MeshFilter>().sharedMesh;
            var mesh = Own(category == CosmeticType.Clothing ? UnityEngine.Object.Instantiate(sourceMesh)
                : PoliceGeometry.Accessory(category, sourceMesh.bounds));
            var materials = category == CosmeticType.Clothing ? styles.Clothing(palette, mesh.subMeshCount) : palette;
            if (category == CosmeticType.Clothing)
                AddDetails(id, Own(PoliceGeometry.UniformInsignia(sourceMesh.bounds)), palette);
            Add(cache, id, name, category, CosmeticRarity.Common, mesh, materials);
        }

        void AddBonus(Dictionary<int, CosmeticData> cache, BonusCosmeticEntry entry, CosmeticType category,
            CosmeticData reference, Material source)
        {
            var sourceMesh = reference.cosmeticModel.GetComponent<MeshFilter>().sharedMesh;
            Mesh mesh; Material[] materials;
            // There are three sources: a native cosmetic restyled by shape, a bundled NPC mesh, or
            // procedural geometry built from the category reference.
            if (entry.NativeCosmeticId != 0)
            {
                var origin = CosmeticDataManager.GetCosmeticById(entry.NativeCosmeticId);
                var originFilter = origin == null || origin.cosmeticModel == null ? null : origin.cosmeticModel.GetComponent<MeshFilter>();
                // The native source must exist, be in the same category and carry a mesh.
                // Otherwise Register fails and rolls back.
                if (origin == null || origin.cosmeticType != category || originFilter == null || originFilter.sharedMesh == null)
                    throw new InvalidOperationException("Audited native cosmetic source is unavailable: " + entry.NativeCosmeticId);
                sourceMesh = originFilter.sharedMesh;
                var nativePalette = styles.Palette(ReferenceMaterial(origin), entry);
                if (entry.Shape == BonusCosmeticShape.RedUnicornFacewear)
                {
                    // Both the ID and the mesh name must match exactly before the mesh is copied.
                    if (entry.NativeCosmeticId != 86 || sourceMesh.name != "Unicorn_Horn")
                        throw new InvalidOperationException("Native unicorn source differs from its asset audit.");
                    mesh = Own(UnityEngine.Object.Instantiate(sourceMesh));
                    materials = styles.Clothing(nativePalette, mesh.subMeshCount);
                    AddDetails(entry.Id, Own(BonusCosmeticGeometry.BuildUnicornBaseDetails()), nativePalette);
                }
                else if (entry.Shape == BonusCosmeticShape.DfacShirt)
                {
                    if (entry.NativeCosmeticId != 210 || sourceMesh.name != "NPC_Floor1_Shirt_8")
                        throw new InvalidOperationException("Native slogan shirt source differs from its asset audit.");
                    // The lettering mesh is built from the new shirt body rather than the native
                    // mesh, so it follows the modified shape. It gets its own blue materials,
                    // sized to its submesh count.
                    mesh = Own(BonusCosmeticGeometry.BuildNativeShirtBody(sourceMesh));
                    materials = styles.Clothing(nativePalette, mesh.subMeshCount);
                    var lettering = Own(BonusCosmeticGeometry.BuildShirtLettering(mesh));
                    AddDetails(entry.Id, lettering, styles.BlueLettering(lettering.subMeshCount));
                }
                else throw new InvalidOperationException("Unsupported native cosmetic variant.");
            }
            else if (!string.IsNullOrEmpty(entry.NpcMeshName))
            {
                Mesh bundled; Material[] bundledMaterials;
                if (!BonusNpcCosmeticAssets.TryFind(entry.NpcMeshName, out bundled, out bundledMaterials))
                    throw new InvalidOperationException("Audited NPC cosmetic asset is unavailable: " + entry.NpcMeshName);
                mesh = Own(UnityEngine.Object.Instantiate(bundled));
                // Bundled materials are restyled per entry. Add then checks that their count
                // matches the copied mesh.
                materials = styles.Native(bundledMaterials, entry);
            }
            else
            {
                var palette = styles.Palette(source, entry);
                // Only these four shapes get the camouflage treatment, and only on the first
                // palette material.
                if (entry.Shape == BonusCosmeticShape.OcpUniform || entry.Shape == BonusCosmeticShape.PatrolCap
                    || entry.Shape == BonusCosmeticShape.CombatHelmet || entry.Shape == BonusCosmeticShape.NeckGaiter)
                        styles.Camouflage(palette[0]);
                mesh = Own(category == CosmeticType.Clothing ? UnityEngine.Object.Instantiate(sourceMesh)
                    : BonusCosmeticGeometry.Build(entry, sourceMesh.bounds));
                materials = category == CosmeticType.Clothing ? styles.Clothing(palette, mesh.subMeshCount) : palette;
                if (category == CosmeticType.Clothing)
                    AddDetails(entry.Id, Own(BonusCosmeticGeometry.BuildDetails(entry, sourceMesh.bounds)), palette);
            }
            // Ticket price selects the rarity. For example, a price of 3 gives Epic, 2 gives Rare,
            // and any other value, including 1, gives Common.
            var rarity = entry.TicketPrice == 3 ? CosmeticRarity.Epic
                : entry.TicketPrice == 2 ? CosmeticRarity.Rare : CosmeticRarity.Common;
            Add(cache, entry.Id, entry.Name, category, rarity, mesh, materials);
        }

        void AddDetails(int id, Mesh mesh, Material[] materials)
        {
            // Dictionary.Add throws on a repeated ID, so each cosmetic has at most one detail set.
            detailMeshes.Add(id, mesh); detailMaterials.Add(id, materials);
        }

        /// <summary>
        /// Builds the template render object under the inactive root, attaches any detail overlay
        /// to it, then creates the CosmeticData and records it in all three maps and the native
        /// cache.
        /// </summary>
        void Add(Dictionary<int, CosmeticData> cache, int id, string name, CosmeticType category,
            CosmeticRarity rarity, Mesh mesh, Material[] materials)
        {
            // Unity pairs materials with submeshes by index. For example, a copied shirt with two
            // submeshes needs exactly two materials.
            if (materials.Length != mesh.subMeshCount) throw new InvalidOperationException("Cosmetic submesh/material count differs: " + name);
            mesh.name = name + " Mesh";
            var render = PoliceGeometry.RenderObject(name + " Cosmetic", mesh, materials);
            render.transform.SetParent(templates.transform, false);
            AddDisplayDetails(render, id);
            var data = ScriptableObject.CreateInstance<CosmeticData>();
            data.name = name; data.cosmeticId = id; data.cosmeticName = name;
            data.description = "Find this cosmetic in the random cosmetic shop. Buy through the normal ticket checkout to unlock it for the party; equip it in the wardrobe.";
            // The cosmetic's single material field receives the first material. The full set is
            // kept in materialSets and applied by the equip and display hooks.
            data.cosmeticType = category; data.rarity = rarity; data.cosmeticModel = render; data.cosmeticMaterial = materials[0];
            entries.Add(id, data); materialSets.Add(id, materials); cache.Add(id, data);
        }

        /// <summary>
        /// Picks the native cosmetic whose mesh and attachment serve as the base for a category,
        /// skipping this catalog's own IDs and entries without a mesh. A category with a preferred
        /// ID returns that entry or throws. Any other category falls back to a candidate from the
        /// loop, chosen mainly by lowest ID. It returns null if no candidate qualifies.
        /// </summary>
        static CosmeticData Reference(CosmeticType category)
        {
            CosmeticData best = null;
            var preferred = category == CosmeticType.Hat ? 11 : category == CosmeticType.Glasses ? 68 : category == CosmeticType.FacialHair ? 128 : category == CosmeticType.Clothing ? 203 : category == CosmeticType.Headwear ? 175 : category == CosmeticType.Masks ? 183 : category == CosmeticType.Tie ? 67 : 0;
            var preferredShirt = category == CosmeticType.Clothing && CosmeticsUnlockManager.Instance != null
                ? CosmeticsUnlockManager.Instance.GetDefaultClothingCosmeticId() : 0;
            foreach (var data in CosmeticDataManager.GetAllCosmetics())
            {
                if (data == null || data.cosmeticType != category || IsPoliceId(data.cosmeticId) || BonusCosmeticCatalog.IsBonusId(data.cosmeticId) || data.cosmeticModel == null) continue;
                var filter = data.cosmeticModel.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                if (preferred != 0 && data.cosmeticId == preferred) return data;
                if (preferred == 0 && data.cosmeticId == preferredShirt) return data;
                if (best == null || data.cosmeticId < best.cosmeticId) best = data;
                var name = (data.cosmeticName ?? "").ToLowerInvariant();
                if ((category == CosmeticType.Clothing && (name.Contains("default") || name.Contains("shirt"))) ||
                    (category == CosmeticType.Glasses && (name.Contains("sunglass") || name.Contains("glass"))) ||
                    (category == CosmeticType.Hat && name.Contains("cap"))) best = data;
            }
            if (preferred != 0) throw new InvalidOperationException("Audited native cosmetic attachment is unavailable: " + category + " / " + preferred);
            return best;
        }
        /// <summary>
        /// Prefers the data's own material. Otherwise it takes the first MeshRenderer under the
        /// model, including inactive children, and returns null if there is none.
        /// </summary>
        static Material ReferenceMaterial(CosmeticData data)
        {
            if (data.cosmeticMaterial != null) return data.cosmeticMaterial;
            var renderer = data.cosmeticModel.GetComponentInChildren<MeshRenderer>(true);
            return renderer == null ? null : renderer.sharedMaterial;
        }

        // Police gear is deliberately not a transferable network cosmetic.
        public bool ServerBuy(NetworkConnectionToClient unusedSender, int unusedId) { return false; }
        /// <summary>
        /// The owner key is the host's local connection while a server runs, and null otherwise.
        /// Receipts are wiped whenever that key changes, as in a new host session or a host that
        /// stopped. They are also wiped when no server runs but receipts remain.
        /// </summary>
        void BindReceiptOwner()
        {
            var host = NetworkServer.active ? NetworkServer.localConnection : null;
            if (!ReferenceEquals(receiptHost, host) || (!NetworkServer.active && purchasedThisRoom.Count > 0))
            {
                purchasedThisRoom.Clear(); purchasedIds = new int[0]; receiptHost = host;
            }
        }
        public void RecordShopUnlock(int id)
        {
            BindReceiptOwner();
            // Only the host records receipts, and only for this catalog's IDs. A repeated purchase
            // is ignored.
            if (disposed || !NetworkServer.active || !entries.ContainsKey(id) || purchasedThisRoom.Contains(id)) return;
            if (purchasedThisRoom.Count >= CatalogCapacity) return;
            // A fresh sorted array is built on each change, so an array handed out earlier is
            // never modified.
            purchasedThisRoom.Add(id); purchasedIds = new List<int>(purchasedThisRoom).ToArray(); Array.Sort(purchasedIds);
        }
        /// <summary>
        /// UnlockCosmetic is only called while the ID is still locked, so the once-a-second
        /// re-apply from Tick does not unlock the same item twice.
        /// </summary>
        public void ApplyUnlock(int id)
        {
            if (disposed || !entries.ContainsKey(id)) return;
            var unlocks = CosmeticsUnlockManager.Instance;
            if (unlocks != null && !unlocks.IsCosmeticUnlocked(id)) unlocks.UnlockCosmetic(id);
        }
        void OnUnlocked(int id)
        {
            if (disposed || !entries.ContainsKey(id)) return;
            // Each wardrobe is refreshed separately, and a failure is logged instead of thrown.
            // One failing page does not stop the others or propagate into the unlock event.
            foreach (var wardrobe in UnityEngine.Object.FindObjectsByType<CosmeticWardrobe>(FindObjectsSortMode.None))
                if (wardrobe != null)
                {
                    try { wardrobe.RefreshPage(); }
                    catch (Exception exception) { Write("Cosmetic wardrobe refresh deferred: " + exception.GetBaseException().Message); }
                }
        }
        /// <summary>
        /// Style animation and receipt rebinding run every frame. The rest runs at most once per
        /// second of unscaled time, so it continues while the game's time scale is changed. For
        /// example, a tick at 10.2s sets the next one to 11.2s.
        /// </summary>
        public void Tick(bool reducedMotion)
        {
            if (disposed) return;
            styles.Tick(reducedMotion);
            BindReceiptOwner();
            if (Time.unscaledTime < nextTick) return; nextTick = Time.unscaledTime + 1f;
            if (!NetworkServer.active && purchasedThisRoom.Count > 0) { purchasedThisRoom.Clear(); purchasedIds = new int[0]; }
            else if (NetworkServer.active)
                foreach (var id in purchasedThisRoom)
                    try { ApplyUnlock(id); }
                    catch (Exception exception) { Write("Cosmetic host unlock deferred: " + exception.GetBaseException().Message); }
            // The keys are copied before removal. Unity's null comparison finds players whose
            // objects were destroyed, and their entries are pruned.
            foreach (var player in new List<PlayerCustomization>(wears.Keys))
                if (player == null) wears.Remove(player);
        }

        /// <summary>
        /// The game's name lookup expects a coroutine. This one calls back with the stored name on
        /// its first step and then ends.
        /// </summary>
        static IEnumerator ImmediateName(Action<string> callback, string value)
        {
            if (callback != null) callback(value);
            yield break;
        }

        /// <summary>
        /// Runs before the native equip. It starts tracking a player only when one of our items is
        /// applied, and it captures the slot's native mesh and materials before they are
        /// overwritten.
        /// </summary>
        void BeforeApply(PlayerCustomization player, int id)
        {
            var data = CosmeticDataManager.GetCosmeticById(id);
            if (player == null || data == null) return;
            Dictionary<CosmeticType, Wear> byType;
            if (!wears.TryGetValue(player, out byType))
            {
                // Do not invent custom gear locally for clients that never applied it.
                if (!entries.ContainsKey(id) || wears.Count >= 128) return;
                byType = new Dictionary<CosmeticType, Wear>(); wears.Add(player, byType);
            }
            Wear wear;
            if (byType.TryGetValue(data.cosmeticType, out wear))
            {
                // Overlays from the previously worn custom item are removed whatever is applied
                // next. AfterApply adds new ones if needed.
                if (wear.Details != null) UnityEngine.Object.Destroy(wear.Details);
                wear.Details = null;
                if (!entries.ContainsKey(id)) // Restore native equipment replacing our temporary gear.
                {
                    // Only materials are put back here.
                    if (wear.Filter != null && wear.Filter.GetComponent<Renderer>() != null) wear.Filter.GetComponent<Renderer>().sharedMaterials = wear.PreviousMaterials;
                    byType.Remove(data.cosmeticType);
                }
                // When one custom item replaces another, the existing Wear is kept, so
                // PreviousMaterials still holds the original native look.
                return;
            }
            if (!entries.ContainsKey(id)) return;
            var filter = Slot(player, data.cosmeticType); var renderer = filter == null ? null : filter.GetComponent<Renderer>();
            if (filter != null && renderer != null)
                byType.Add(data.cosmeticType, new Wear { Filter = filter, PreviousMesh = filter.sharedMesh, PreviousMaterials = renderer.sharedMaterials });
        }
        /// <summary>
        /// Runs after the native equip has filled the slot. It swaps in our full material set and,
        /// for a tracked slot, attaches the detail overlay under the slot's object.
        /// </summary>
        void AfterApply(PlayerCustomization player, int id)
        {
            CosmeticData data;
            if (player == null || !entries.TryGetValue(id, out data)) return;
            var filter = Slot(player, data.cosmeticType); if (filter == null) return;
            var renderer = filter.GetComponent<Renderer>(); if (renderer != null) renderer.sharedMaterials = Materials(id);
            Dictionary<CosmeticType, Wear> byType; Wear wear;
            if (wears.TryGetValue(player, out byType) && byType.TryGetValue(data.cosmeticType, out wear))
                wear.Details = AddDisplayDetails(filter.gameObject, id);
        }

        /// <summary>
        /// Returns null for IDs without a detail mesh. The overlay is parented without keeping
        /// world position, so it follows its parent's transform.
        /// </summary>
        GameObject AddDisplayDetails(GameObject parent, int id)
        {
            Mesh mesh; if (!detailMeshes.TryGetValue(id, out mesh)) return null;
            var render = PoliceGeometry.RenderObject("ItsThePolice cosmetic details", mesh, detailMaterials[id]);
            render.transform.SetParent(parent.transform, false); return render;
        }
        /// <summary>
        /// Wardrobe previews are copies of the template. Renderers are matched by shared mesh
        /// identity against the template mesh and the detail mesh. Any other renderer is left
        /// alone.
        /// </summary>
        public void PrepareDisplay(GameObject model, int id)
        {
            CosmeticData data; if (model == null || !entries.TryGetValue(id, out data)) return;
            var sourceMesh = data.cosmeticModel.GetComponent<MeshFilter>().sharedMesh;
            Mesh detailMesh; detailMeshes.TryGetValue(id, out detailMesh);
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>(); if (filter == null) continue;
                if (filter.sharedMesh == sourceMesh) renderer.sharedMaterials = Materials(id);
                else if (detailMesh != null && filter.sharedMesh == detailMesh) renderer.sharedMaterials = detailMaterials[id];
            }
        }
        static MeshFilter Slot(PlayerCustomization player, CosmeticType category)
        {
            // The slot field is found by the lowercased category name, so CosmeticType.Hat looks
            // up a field named hat. It returns null if there is no such field or it does not hold
            // a MeshFilter.
            var field = AccessTools.Field(typeof(PlayerCustomization), category.ToString().ToLowerInvariant());
            return field == null ? null : field.GetValue(player) as MeshFilter;
        }

        /// <summary>
        /// A null category clears every tracked slot. Each cleared slot gets its native materials
        /// back, loses its overlay, and stops being tracked.
        /// </summary>
        void ClearWear(PlayerCustomization player, CosmeticType? category)
        {
            Dictionary<CosmeticType, Wear> byType; if (player == null || !wears.TryGetValue(player, out byType)) return;
            foreach (var type in new List<CosmeticType>(byType.Keys))
            {
                if (category.HasValue && category.Value != type) continue;
                var wear = byType[type];
                if (wear.Filter != null) { var r = wear.Filter.GetComponent<Renderer>(); if (r != null) r.sharedMaterials = wear.PreviousMaterials; }
                if (wear.Details != null) UnityEngine.Object.Destroy(wear.Details);
                byType.Remove(type);
            }
        }

        void RemoveOwnedEntries(Dictionary<int, CosmeticData> cache)
        {
            // A cache entry is removed only while it still refers to our object, so an entry that
            // has been replaced under the same ID is left in place.
            if (cache == null) return;
            foreach (var pair in entries)
            {
                CosmeticData current;
                if (cache.TryGetValue(pair.Key, out current) && ReferenceEquals(current, pair.Value)) cache.Remove(pair.Key);
            }
        }
        /// <summary>
        /// Dispose runs in order: unsubscribe, dispose PoliceAppearance, restore all worn slots,
        /// remove cache entries and rebuild the native list, free assets, clear receipts. Active is
        /// released only if it still refers to this instance.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true;
            CosmeticsUnlockManager.OnCosmeticUnlocked -= OnUnlocked;
            PoliceAppearance.Dispose();
            foreach (var byType in wears.Values) foreach (var wear in byType.Values)
            {
                // Unlike ClearWear, this also puts back the mesh, because our meshes are about to
                // be destroyed.
                if (wear.Filter != null) { wear.Filter.sharedMesh = wear.PreviousMesh; var r = wear.Filter.GetComponent<Renderer>(); if (r != null) r.sharedMaterials = wear.PreviousMaterials; }
                if (wear.Details != null) UnityEngine.Object.Destroy(wear.Details);
            }
            wears.Clear();
            var cache = CacheField.GetValue(null) as Dictionary<int, CosmeticData>; RemoveOwnedEntries(cache);
            if (cache != null) Rebuild.Invoke(null, null);
            DestroyAssets(); purchasedThisRoom.Clear(); purchasedIds = new int[0];
            if (ReferenceEquals(Active, this)) Active = null;
        }
        /// <summary>
        /// Frees the CosmeticData objects, the template root with its render children, every owned
        /// mesh and the style materials. Register's rollback uses it as well.
        /// </summary>
        void DestroyAssets()
        {
            foreach (var data in entries.Values) if (data != null) UnityEngine.Object.Destroy(data);
            entries.Clear(); materialSets.Clear(); detailMeshes.Clear(); detailMaterials.Clear();
            if (templates != null) UnityEngine.Object.Destroy(templates); templates = null;
            foreach (var mesh in ownedMeshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            ownedMeshes.Clear(); styles.Dispose(); palette = null;
        }
        void Write(string message) { if (log != null) log(message); }

        /// <summary>
        /// Records one worn slot: the filter it changed, the native mesh and materials to restore,
        /// and the overlay object it added.
        /// </summary>
        sealed class Wear { public MeshFilter Filter; public Mesh PreviousMesh; public Material[] PreviousMaterials; public GameObject Details; }

        [HarmonyPatch(typeof(CosmeticLocalization), "FetchName")]
        static class PoliceNames
        {
            /// <summary>
            /// Returning false skips the native FetchName for our IDs and supplies the name
            /// directly. Every other ID reaches the native lookup unchanged.
            /// </summary>
            static bool Prefix(int __0, Action<string> __1, ref IEnumerator __result)
            {
                CosmeticData data;
                if (Active == null || !Active.entries.TryGetValue(__0, out data)) return true;
                __result = ImmediateName(__1, data.cosmeticName); return false;
            }
        }
        [HarmonyPatch(typeof(PlayerCustomization), "ApplyCosmetic")]
        static class NativePoliceEquipment
        {
            /// <summary>
            /// The prefix captures state before the native equip, and the postfix restyles the slot
            /// after it.
            /// </summary>
            static void Prefix(PlayerCustomization __instance, int __0) { if (Active != null) Active.BeforeApply(__instance, __0); }
            static void Postfix(PlayerCustomization __instance, int __0) { if (Active != null) Active.AfterApply(__instance, __0); }
        }

        [HarmonyPatch(typeof(PlayerCustomization), "UserCode_RpcClearCategory__CosmeticType")]
        static class NativeClearCategory
        {
            /// <summary>
            /// Runs before the category-clear RPC body, so our materials and overlays are removed
            /// from the slot first.
            /// </summary>
            static void Prefix(PlayerCustomization __instance, CosmeticType __0)
            { if (Active != null) Active.ClearWear(__instance, __0); }
        }
        [HarmonyPatch(typeof(PlayerCustomization), "ClearAllCosmetics")]
        static class NativeClearAll
        {
            static void Prefix(PlayerCustomization __instance) { if (Active != null) Active.ClearWear(__instance, null); }
        }
        [HarmonyPatch(typeof(CosmeticWardrobe), "SpawnCosmetic")]
        static class NativePoliceDisplay
        {
            static void Postfix(CosmeticData __0, Transform __1)
            {
                var cosmetics = Active;
                // Wardrobe previews are only restyled for unlocked catalog items. Locked previews
                // keep the plain template appearance.
                if (cosmetics == null || __0 == null || __1 == null || !cosmetics.IsCatalogId(__0.cosmeticId)) return;
                var manager = CosmeticsUnlockManager.Instance;
                if (manager == null || !manager.IsCosmeticUnlocked(__0.cosmeticId)) return;
                cosmetics.PrepareDisplay(__1.gameObject, __0.cosmeticId);
            }
        }
    }
}
