/*
 * Drives the apparel shop in the home scene, polled by Tick every half second. It finds the
 * cosmetic shop through a merchant buy button and moves four native podiums and their floor stamps
 * into an eight-slot grid, adding four cloned podiums. On the host it then binds native capsules
 * to saved stock, spawns capsules for the four added slots and spawns a networked reroll stand.
 * Reroll, the BeginPurchase/NativeUnlockReceipt/EndPurchase trio and the
 * BeforeNativeSave/AfterNativeSave pair are entry points for callers, and all stock changes are
 * checkpointed by forcing a native save that those save hooks journal and verify. A scene change
 * runs ClearScene, which restores every moved transform and resets per-scene state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ItsThePolice
{
    /// <summary>
    /// Only one instance can exist at a time: the constructor refuses to run while Active is set,
    /// and only Dispose clears Active.
    /// </summary>
    public sealed class PoliceApparelShop : IDisposable
    {
        /// <summary>
        /// Native pillar objects looked up by exact name under the shop root. Index i pairs with
        /// FloorStampNames[i], and index 0 is also the source for cloned podiums and for the
        /// stand's material.
        /// </summary>
        private static readonly string[] PodiumNames = new string[]
        {
            "SM_Prop_Front_Desk_01_Pillar_01 (11)", "SM_Prop_Front_Desk_01_Pillar_01 (9)",
            "SM_Prop_Front_Desk_01_Pillar_01 (12)", "SM_Prop_Front_Desk_01_Pillar_01 (10)"
        };
        /// <summary>
        /// Floor stamps under the shop's "ItemStamps" child. Each one moves with its paired podium,
        /// and native stock entries are keyed "native/" plus the stamp name.
        /// </summary>
        private static readonly string[] FloorStampNames = new string[] { "ItemStamp (13)", "ItemStamp (24)", "ItemStamp (20)", "ItemStamp (16)" };
        /// <summary>
        /// Asset ID under which the stand template is registered with Mirror so clients can spawn
        /// it. EnsureRegistered refuses the ID if any other prefab or a custom spawn handler
        /// already holds it.
        /// </summary>
        public const uint ButtonAssetId = 1229996370u;
        /// <summary>
        /// Set only after the constructor fully succeeds and cleared first thing in Dispose.
        /// </summary>
        internal static PoliceApparelShop Active;
        /// <summary>
        /// Reflection handles into private game members. If any of them resolves to null,
        /// NativeApiAvailable fails and the constructor throws before any state is created.
        /// </summary>
        private static readonly FieldInfo GameInstance = AccessTools.Field(typeof(GameManager), "_instance");
        private static readonly FieldInfo MoneyInstance = AccessTools.Field(typeof(MoneyManager), "_instance");
        private static readonly FieldInfo SaveInstance = AccessTools.Field(typeof(SaveManager), "_instance");
        private static readonly FieldInfo StampInstance = AccessTools.Field(typeof(ItemStampManager), "_instance");
        private static readonly FieldInfo Transitioning = AccessTools.Field(typeof(GameManager), "_isTransitioning");
        private static readonly FieldInfo SceneReady = AccessTools.Field(typeof(GameManager), "_scenePlayReady");
        private static readonly FieldInfo ExpectedPlayers = AccessTools.Field(typeof(GameManager), "_expectedScenePlayers");
        private static readonly FieldInfo InteractLocked = AccessTools.Field(typeof(PlayerInteract), "_isLocked");
        private static readonly FieldInfo RandomOnStart = AccessTools.Field(typeof(GachaSphere), "randomCosmeticIdOnStart");
        private static readonly FieldInfo NativeSaveData = AccessTools.Field(typeof(SaveManager), "currentSaveData");
        private static readonly PropertyInfo SaveDirectory = AccessTools.Property(typeof(SaveManager), "SaveDirectoryPath");
        private static readonly FieldInfo NativeBuyZone = AccessTools.Field(typeof(MerchantBuyButton), "buyZone");
        private static readonly MethodInfo NativeCost = AccessTools.Method(typeof(MerchantBuyButton), "CalculateTotalCost", new[] { typeof(List<ConsumableItem>) });
        private static readonly MethodInfo NativeBuyFail = AccessTools.Method(typeof(MerchantBuyButton), "RpcPlayFailFeedback", Type.EmptyTypes);
        private static readonly MethodInfo NativeBuyTooltip = AccessTools.Method(typeof(MerchantBuyButton), "RpcUpdateTooltip", new[] { typeof(string) });
        private static readonly FieldInfo SpawnHandlers = AccessTools.Field(typeof(NetworkClient), "spawnHandlers");
        private static readonly FieldInfo UnspawnHandlers = AccessTools.Field(typeof(NetworkClient), "unspawnHandlers");

        /// <summary>
        /// Compatibility switch read through Enabled, which turns any exception it throws into
        /// false.
        /// </summary>
        private readonly Func<bool> canUse;
        private readonly Action<string> log;
        /// <summary>
        /// Called with true just before a reroll debit and with false afterwards, but only when
        /// committedShopSpend is null.
        /// </summary>
        private readonly Action<bool> merchantScope;
        /// <summary>
        /// Called with 2 only after a reroll's save has been verified; its exceptions are reported
        /// and do not undo the reroll.
        /// </summary>
        private readonly Action<long> committedShopSpend;
        /// <summary>
        /// Client-side signal that the host has laid out its shop; fed into ClientLayoutReady.
        /// </summary>
        private readonly Func<bool> hostLayoutReady;
        /// <summary>
        /// Admits one reroll request at a time, timed by unscaled time. Reroll always exits it in a
        /// finally block, and ClearScene resets it.
        /// </summary>
        private readonly ApparelRerollGate requestGate = new ApparelRerollGate();
        /// <summary>
        /// De-duplicates log keys. Report stops adding keys once 16 are stored, and PlacementWait's
        /// reasons count toward that limit.
        /// </summary>
        private readonly HashSet<string> reported = new HashSet<string>();
        /// <summary>
        /// Keys are "native/&lt;stamp name&gt;" or "added/0" to "added/3". Ordinal comparison
        /// matches the sort order used in Eligible.
        /// </summary>
        private readonly Dictionary<string, Stock> stock = new Dictionary<string, Stock>(StringComparer.Ordinal);
        /// <summary>
        /// Cloned podiums, destroyed by RestoreLayout.
        /// </summary>
        private readonly List<Transform> addedPodiums = new List<Transform>();
        /// <summary>
        /// Original local positions of moved podiums and stamps, in move order, so RestoreLayout
        /// can put each one back.
        /// </summary>
        private readonly List<Moved> moved = new List<Moved>();
        private readonly PoliceApparelLedger ledger;
        /// <summary>
        /// Shared non-allocating query buffers. Every caller treats a completely full buffer as a
        /// failure, because further hits may have been dropped.
        /// </summary>
        private readonly RaycastHit[] rayHits = new RaycastHit[32];
        private readonly Collider[] overlap = new Collider[64];
        /// <summary>
        /// -1 means no scene has been seen yet, so the first Tick always runs ClearScene and
        /// records the handle.
        /// </summary>
        private int sceneHandle = -1;
        /// <summary>
        /// Client-only confirmation from NotifyHostLayout: the scene handle and shop root netId
        /// that the host reported as laid out.
        /// </summary>
        private int confirmedScene = -1;
        private Transform shopRoot;
        private Transform wardrobe;
        private MerchantBuyButton merchant;
        private MerchantBuyZone buyZone;
        private GameObject buttonTemplate;
        private GameObject button;
        private GameObject capsulePrefab;
        private InteractableEventTrigger buttonInteract;
        private BoxCollider buttonCollider;
        /// <summary>
        /// Companion record for the current scope. Its Stock entries are the same objects
        /// referenced by each Stock.Record, so edits through stock reach the saved record.
        /// </summary>
        private ApparelSaveRecord state;
        private string scope;
        private uint confirmedRoot;
        /// <summary>
        /// nextPlacement is shared by the layout retry and the stand spawn retry, each spaced two
        /// seconds apart.
        /// </summary>
        private float nextTick, nextPlacement;
        /// <summary>
        /// busy covers a reroll in progress; saving covers a forced save; saveVerified is set only
        /// by AfterNativeSave during that save.
        /// </summary>
        private bool disposed, layoutReady, stockReady, busy, saving, saveVerified;
        private Purchase purchase;
        private readonly ApparelPersistenceState persistence = new ApparelPersistenceState();
        /// <summary>
        /// Assigning true puts persistence into its unknown hold; assigning false has no effect
        /// here.
        /// </summary>
        private bool storageHeld
        {
            get { return persistence.Held; }
            set { if (value) persistence.HoldUnknown(); }
        }

        /// <summary>
        /// Runs in a fixed order: check arguments and reflection, build the stand template,
        /// register it, and only then publish Active. If any step throws, the template is destroyed
        /// and the exception rethrown, so Active stays unset.
        /// </summary>
        public PoliceApparelShop(Func<bool> enabled, Action<string> logger, string storagePath,
            Action<bool> shopSpendScope = null, Action<long> confirmedShopSpend = null,
            Func<bool> readyHostLayout = null)
        {
            if (enabled == null) throw new ArgumentNullException("enabled");
            if (Active != null || !NativeApiAvailable()) throw new InvalidOperationException("Reviewed apparel shop API is unavailable or already active.");
            canUse = enabled; log = logger; merchantScope = shopSpendScope; committedShopSpend = confirmedShopSpend; hostLayoutReady = readyHostLayout; ledger = new PoliceApparelLedger(storagePath);
            try
            {
                buttonTemplate = MakeButton();
                if (!EnsureRegistered()) throw new InvalidOperationException("Apparel button prefab registration is unavailable.");
                Active = this;
            }
            catch { if (buttonTemplate != null) UnityEngine.Object.Destroy(buttonTemplate); throw; }
        }

        /// <summary>
        /// Returns at once if called again within half a second. Layout runs on every peer, but
        /// clients wait for host confirmation; stock setup, purchase retries and the stand are
        /// host-only. Any exception is reported and the next tick tries again.
        /// </summary>
        public void Tick()
        {
            if (disposed || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + .5f;
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                // Resetting nextPlacement to 0 lets the first layout attempt in a new scene happen
                // on this same tick.
                if (sceneHandle != scene.handle) { ClearScene(); sceneHandle = scene.handle; nextPlacement = 0; }
                if (!scene.IsValid() || !scene.isLoaded || scene.name != "HomeScene" || !Enabled()) return;
                if (!layoutReady)
                {
                    // The host lays out only once every player has loaded, so podiums are not
                    // moved under players who are still joining.
                    if (NetworkServer.active && !HomeReady()) return;
                    if (Time.unscaledTime < nextPlacement) return;
                    nextPlacement = Time.unscaledTime + 2;
                    if (!FindShop(scene)) return;
                    if (!NetworkServer.active)
                    {
                        NetworkIdentity hostShop = shopRoot.GetComponent<NetworkIdentity>();
                        // A client moves its podiums only when the host has reported readiness for
                        // this scene handle and for the same shop root netId; 0 stands in for a
                        // root with no identity.
                        if (!PoliceApparelPolicy.ClientLayoutReady(
                                hostLayoutReady != null && hostLayoutReady(), confirmedScene == scene.handle,
                                scene.name == "HomeScene", hostShop == null ? 0 : hostShop.netId, confirmedRoot)) return;
                    }
                    if (!ApplyLayout()) return;
                    layoutReady = true;
                }
                DressButtons();
                if (!NetworkServer.active) return;
                if (!HomeReady()) return;
                RetryKnownPurchase();
                if (!stockReady)
                {
                    // Order matters: LoadState supplies the state that CaptureNativeStock needs,
                    // and FindCapsulePrefab supplies the prefab that CreateAddedStock spawns. Any
                    // false retries the whole chain on the next tick.
                    if (!LoadState() || !FindCapsulePrefab() || !CaptureNativeStock() || !CreateAddedStock()) return;
                    stockReady = true;
                    Write("Apparel shop ready: eight native podium displays; four added displays use mod apparel only. Reroll costs 2 tickets.");
                }
                // Runs again on later ticks so that native capsules respawned by the game get
                // bound to their stamp's saved record.
                CaptureNativeStock();
                if (button == null && Time.unscaledTime >= nextPlacement) { nextPlacement = Time.unscaledTime + 2; SpawnButton(scene); }
            }
            catch (Exception ex) { Report("apparel shop lifecycle", ex); }
        }

        /// <summary>
        /// Returns true only when the asset ID maps to this exact template and no custom handler
        /// exists. An ID held by another prefab returns false. A handler without a prefab throws
        /// inside the try, which is reported and returns false. Registration is checked again by
        /// reading it back.
        /// </summary>
        public bool EnsureRegistered()
        {
            if (disposed || buttonTemplate == null) return false;
            try
            {
                GameObject registered;
                if (NetworkClient.prefabs.TryGetValue(ButtonAssetId, out registered))
                    return ReferenceEquals(registered, buttonTemplate) && !HasHandler(ButtonAssetId);
                if (HasHandler(ButtonAssetId)) throw new InvalidOperationException("Apparel reroll asset ID conflicts with an existing handler.");
                NetworkClient.RegisterPrefab(buttonTemplate, ButtonAssetId);
                return NetworkClient.prefabs.TryGetValue(ButtonAssetId, out registered) && ReferenceEquals(registered, buttonTemplate);
            }
            catch (Exception ex) { Report("apparel button registration", ex); return false; }
        }

        /// <summary>
        /// Host-side readiness that clients check against. It also requires the shop root to still
        /// be in the active scene, so a stale root from an earlier scene reads as not ready.
        /// </summary>
        internal bool HostLayoutReady
        {
            get { return !disposed && NetworkServer.active && layoutReady && shopRoot != null && shopRoot.gameObject.scene.handle == SceneManager.GetActiveScene().handle; }
        }

        /// <summary>
        /// Returns 0 whenever the layout is not ready; NotifyHostLayout on clients treats 0 as not
        /// ready.
        /// </summary>
        internal uint HostLayoutRootId
        {
            get { var root = HostLayoutReady ? shopRoot.GetComponent<NetworkIdentity>() : null; return root == null ? 0 : root.netId; }
        }

        /// <summary>
        /// Client-only. The confirmation is cleared before any check, so every failing check leaves
        /// the client unconfirmed. It is set only when the local shop root's netId equals the
        /// host's value.
        /// </summary>
        internal void NotifyHostLayout(bool ready, uint rootNetId)
        {
            if (disposed || NetworkServer.active) return;
            Scene scene = SceneManager.GetActiveScene();
            if (sceneHandle != scene.handle) { ClearScene(); sceneHandle = scene.handle; nextPlacement = 0; }
            confirmedScene = -1; confirmedRoot = 0;
            if (!ready || scene.name != "HomeScene" || rootNetId == 0 || !FindShop(scene)) return;
            NetworkIdentity root = shopRoot.GetComponent<NetworkIdentity>();
            if (root == null || root.netId != rootNetId) return;
            confirmedScene = scene.handle;
            confirmedRoot = rootNetId;
        }

        /// <summary>
        /// For each merchant button in this scene, walks at most 16 ancestors looking for
        /// "SM_CosmeticShop" that has both ItemStamps and Self_Checkout children. The first match
        /// decides the result: a match without a wardrobe returns false without trying other
        /// merchants. The root, wardrobe and merchant fields are assigned before the buy-zone
        /// check, so they can be set even when the method returns false.
        /// </summary>
        private bool FindShop(Scene scene)
        {
            MerchantBuyButton[] allMerchants = UnityEngine.Object.FindObjectsByType<MerchantBuyButton>(FindObjectsSortMode.None);
            for (int m = 0; m < allMerchants.Length; m++)
            {
                MerchantBuyButton candidateMerchant = allMerchants[m];
                if (candidateMerchant == null || candidateMerchant.gameObject.scene.handle != scene.handle) continue;
                Transform current = candidateMerchant.transform;
                for (int i = 0; current != null && i < 16; i++, current = current.parent)
                {
                    if (current.name != "SM_CosmeticShop" || current.Find("ItemStamps") == null || current.Find("Self_Checkout") == null) continue;
                    Transform candidateWardrobe = current.Find("CosmeticWardrobeStamp");
                    if (candidateWardrobe == null) return false;
                    shopRoot = current; wardrobe = candidateWardrobe; merchant = candidateMerchant;
                    buyZone = NativeBuyZone.GetValue(candidateMerchant) as MerchantBuyZone;
                    return buyZone != null;
                }
            }
            return false;
        }

        /// <summary>
        /// Every check runs before anything moves. Each podium must be script-free and within 1.13
        /// m on x and z, all eight slots must pass the placement policy at 0.56, and on the host
        /// the grid must be physically clear. The four podiums then move to slots 0–3 and four
        /// clones fill slots 4–7. If cloning throws, RestoreLayout also undoes the moves already
        /// made.
        /// </summary>
        private bool ApplyLayout()
        {
            if (shopRoot == null || wardrobe == null) return false;
            Transform pile = shopRoot.Find("ItemStamps"); Transform[] podiums = new Transform[4], floorStamps = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                podiums[i] = shopRoot.Find(PodiumNames[i]); floorStamps[i] = pile.Find(FloorStampNames[i]);
                if (podiums[i] == null || floorStamps[i] == null || !StaticPodium(podiums[i])) return false;
                // Mesh-space bounds scaled by local scale. For example, a mesh 1.0 wide at scale
                // 1.2 gives 1.2, which exceeds 1.13, so the layout is rejected.
                Bounds shape = podiums[i].GetComponent<MeshFilter>().sharedMesh.bounds;
                Vector3 size = Vector3.Scale(shape.size, podiums[i].localScale);
                if (Mathf.Abs(size.x) > 1.13f || Mathf.Abs(size.z) > 1.13f) return false;
            }
            for (int i = 0; i < PoliceApparelPolicy.TotalFloorDisplays; i++) if (!PoliceApparelPolicy.PlacementValid(i, PoliceApparelPolicy.PodiumRadius)) return false;
            if (NetworkServer.active && !GridClear(podiums)) return false;
            for (int i = 0; i < 4; i++)
            {
                // Keeps the podium's height and takes x and z from the policy grid.
                Vector3 from = podiums[i].localPosition, to = new Vector3(PoliceApparelPolicy.Column(i), from.y, PoliceApparelPolicy.Row(i));
                moved.Add(new Moved { Transform = podiums[i], Position = from });
                // The local offset is converted through the root's rotation and scale into a world
                // offset. The stamp is moved in world space by that same offset so it stays on its
                // podium.
                Vector3 delta = shopRoot.TransformVector(to - from);
                moved.Add(new Moved { Transform = floorStamps[i], Position = floorStamps[i].localPosition });
                podiums[i].localPosition = to; floorStamps[i].position += delta;
                // A world-space stamp moving without its owning capsule is a paid display mismatch.
                if (NetworkServer.active)
                {
                    // Host only, because ServerTeleport is a server call. Free capsules resting on
                    // this stamp move with it; held, pocketed or checkout capsules are left where
                    // they are.
                    ItemStamp floorStamp = floorStamps[i].GetComponent<ItemStamp>();
                    GachaSphere[] allSpheres = UnityEngine.Object.FindObjectsByType<GachaSphere>(FindObjectsSortMode.None);
                    for (int sr = 0; sr < allSpheres.Length; sr++)
                    {
                        GachaSphere s = allSpheres[sr];
                        if (s != null && s.gameObject.scene.handle == sceneHandle &&
                            GetStamp(s) == floorStamp && s.NetworkHolder == null && !s.isInPocket && !s.GetIsBeingHeld() && !InCheckout(s))
                            s.ServerTeleport(s.transform.position + delta);
                    }
                }
            }
            try
            {
                for (int i = 4; i < 8; i++)
                {
                    // Clones podium 0 after it has moved, parented to the shop root, at podium 0's
                    // height.
                    GameObject clone = UnityEngine.Object.Instantiate(podiums[0].gameObject, shopRoot);
                    clone.name = "Police added apparel podium " + (i - 3);
                    clone.transform.localPosition = new Vector3(PoliceApparelPolicy.Column(i), podiums[0].localPosition.y, PoliceApparelPolicy.Row(i));
                    addedPodiums.Add(clone.transform);
                    AddPodiumLabel(clone.transform, "MOD APPAREL");
                }
            }
            catch { RestoreLayout(); throw; }
            return true;
        }

        /// <summary>
        /// Requires no network identity and no scripts anywhere under the podium, so moving or
        /// cloning it separately on each peer changes no networked state. The mesh filter is also
        /// needed for the bounds check in ApplyLayout.
        /// </summary>
        private static bool StaticPodium(Transform podium)
        {
            return podium.GetComponentsInChildren<NetworkIdentity>(true).Length == 0 &&
                podium.GetComponentsInChildren<MonoBehaviour>(true).Length == 0 &&
                podium.GetComponent<MeshFilter>() != null && podium.GetComponent<MeshRenderer>() != null &&
                podium.GetComponent<MeshCollider>() != null;
        }

        /// <summary>
        /// Skipped when there is no default font. The inverse of the parent's rotation keeps the
        /// label aligned with the shop rather than the podium, and 1 divided by the parent's y
        /// scale cancels vertical stretch.
        /// </summary>
        private static void AddPodiumLabel(Transform parent, string label)
        {
            if (TMP_Settings.defaultFontAsset == null) return;
            GameObject item = new GameObject("Apparel category"); item.transform.SetParent(parent, false);
            item.transform.localPosition = (Quaternion.Inverse(parent.localRotation)) * new Vector3(0, .7f, -.565f);
            item.transform.localRotation = Quaternion.Inverse(parent.localRotation);
            item.transform.localScale = new Vector3(1, 1 / parent.localScale.y, 1);
            TextMeshPro text = item.AddComponent<TextMeshPro>(); text.font = TMP_Settings.defaultFontAsset; text.text = label;
            text.richText = false; text.fontSize = 1.5f; text.color = Color.white; text.alignment = TextAlignmentOptions.Center;
            text.rectTransform.sizeDelta = new Vector2(.95f, .18f);
        }

        /// <summary>
        /// Host only. The scope is a hash of save name, seed, day and quota. The ledger is read
        /// only when the native file's day and quota match the live game; otherwise a fresh
        /// revision-0 record is used. Any saved ID not found in the catalog throws, which leaves
        /// stock setup unfinished for Tick to retry. Clearing stock makes entries rebind to the new
        /// record.
        /// </summary>
        private bool LoadState()
        {
            SaveManager manager = Manager(SaveInstance) as SaveManager; SaveData data = manager == null ? null : NativeSaveData.GetValue(manager) as SaveData; GameManager game = Manager(GameInstance) as GameManager;
            if (manager == null || !manager.isServer || data == null || game == null || string.IsNullOrEmpty(manager.CurrentSaveName)) return false;
            string currentScope = Scope(data.saveName, data.seed, game.daysPassed, game.successfulQuota);
            // Same scope already loaded: no file is read, and readiness depends only on whether
            // storage is held.
            if (scope == currentScope && state != null) return !storageHeld;
            string file = SavePath(manager, data); if (!File.Exists(file)) return false;
            string nativeText; string nativeHash = ReadNativeSnapshot(file, out nativeText); string dataScope = Scope(data.saveName, data.seed, data.daysPassed, data.successfulQuota);
            ApparelSaveRecord record = currentScope == dataScope ? ledger.Recover(currentScope, nativeHash, LogicalHash(nativeText)) : null;
            record = record ?? new ApparelSaveRecord { Scope = currentScope, Revision = 0, NativeHash = "", LogicalHash = LogicalHash(nativeText) };
            int[] cosmeticIds = CosmeticDataManager.GetValidCosmeticIdsSorted();
            // Array.BinarySearch relies on the catalog array being sorted ascending; a negative
            // result means the ID is absent.
            foreach (ApparelStockRecord r in record.Stock) if (Array.BinarySearch(cosmeticIds, r.CosmeticId) < 0) throw new InvalidDataException("Saved apparel is unavailable in the native and mod catalog.");
            scope = currentScope; persistence.Reset(scope); state = record; stock.Clear(); return true;
        }

        /// <summary>
        /// Searches Mirror's registered prefabs for a GachaSphere prefab named
        /// "CosmeticItemCapsule". The cached result is still rechecked with NativePrefab on every
        /// call.
        /// </summary>
        private bool FindCapsulePrefab()
        {
            if (capsulePrefab != null) return NativePrefab(capsulePrefab);
            foreach (GameObject candidate in NetworkClient.prefabs.Values)
                if (candidate != null && candidate.name == "CosmeticItemCapsule" && candidate.GetComponent<GachaSphere>() != null && NativePrefab(candidate)) { capsulePrefab = candidate; return true; }
            return false;
        }

        /// <summary>
        /// Accepts only a prefab that has a nonzero asset ID, is not a scene object, and is
        /// registered under its own asset ID as this exact object.
        /// </summary>
        private static bool NativePrefab(GameObject prefab)
        {
            if (prefab == null) return false; NetworkIdentity id = prefab.GetComponent<NetworkIdentity>(); GameObject registered;
            return id != null && id.assetId != 0 && id.sceneId == 0 && NetworkClient.prefabs.TryGetValue(id.assetId, out registered) && ReferenceEquals(registered, prefab);
        }

        /// <summary>
        /// Binds each spawned capsule sitting on a stamp under the shop root to the key
        /// "native/&lt;stamp&gt;". The saved record is applied once per binding: a purchased slot's
        /// capsule is despawned, and an unpurchased one takes the saved ID. A capsule that is held,
        /// pocketed or in checkout stays unapplied and is retried on later calls. Returns true only
        /// when all four floor stamps are accounted for.
        /// </summary>
        private bool CaptureNativeStock()
        {
            if (state == null || shopRoot == null) return false;
            int physical = 0; GachaSphere[] allSpheres = UnityEngine.Object.FindObjectsByType<GachaSphere>(FindObjectsSortMode.None);
            for (int cs = 0; cs < allSpheres.Length; cs++)
            {
                GachaSphere sphere = allSpheres[cs]; if (sphere == null || sphere.gameObject.scene.handle != sceneHandle || !Spawned(sphere.netIdentity)) continue;
                ItemStamp floorStamp = GetStamp(sphere); if (floorStamp == null || !floorStamp.transform.IsChildOf(shopRoot)) continue;
                string key = "native/" + floorStamp.name; Stock value;
                if (!stock.TryGetValue(key, out value))
                {
                    // Caps tracked entries at 64; going past that throws.
                    if (stock.Count >= PoliceApparelPolicy.MaximumStock) throw new InvalidOperationException("Unexpected native apparel stock count.");
                    value = new Stock { Key = key, Stamp = floorStamp, Sphere = sphere, Record = FindRecord(key, sphere.CosmeticId), ModOnly = false };
                    stock.Add(key, value);
                }
                else if (value.Sphere == null) { value.Sphere = sphere; value.Applied = false; if (!value.Record.Purchased) value.Record.CosmeticId = sphere.CosmeticId; }
                if (!value.Applied && !sphere.GetIsBeingHeld() && sphere.NetworkHolder == null && !sphere.isInPocket && !InCheckout(sphere))
                {
                    if (value.Record.Purchased) DestroySpawn(sphere.gameObject); else if (sphere.CosmeticId != value.Record.CosmeticId) sphere.SetCosmeticId(value.Record.CosmeticId);
                    value.Applied = true;
                }
            }
            // A stamp counts if it has a live entry or only a saved record. For example, three
            // bound capsules plus a purchased slot whose capsule is gone still gives 4.
            foreach (string name in FloorStampNames) { Stock value; if (stock.TryGetValue("native/" + name, out value) || RecordExists("native/" + name)) physical++; }
            return physical == 4;
        }

        /// <summary>
        /// Needs the mod cosmetics and a verified capsule prefab, plus at least two mod-only IDs.
        /// The Random is seeded from the scope, and a fallback is drawn for every slot even when a
        /// saved record wins, so slot i gets the same fallback every time for the same save scope.
        /// A purchased slot gets an entry with no capsule.
        /// </summary>
        private bool CreateAddedStock()
        {
            PoliceCosmetics cosmetics = PoliceCosmetics.Active; if (cosmetics == null || !NativePrefab(capsulePrefab)) return false;
            int[] all = CosmeticDataManager.GetValidCosmeticIdsSorted();
            int[] pool = PoliceApparelPolicy.Pool(all, cosmetics.IsCatalogId, true); if (pool.Length < 2) return false;
            System.Random random = new System.Random(Seed(scope));
            for (int i = 0; i < PoliceApparelPolicy.AddedDisplays; i++)
            {
                string key = "added/" + i; int fallback = pool[random.Next(pool.Length)];
                Stock value;
                if (!stock.TryGetValue(key, out value))
                {
                    ApparelStockRecord record = FindRecord(key, fallback); if (!cosmetics.IsCatalogId(record.CosmeticId)) throw new InvalidDataException("Added display contains an apparel ID outside the mod catalog.");
                    value = new Stock { Key = key, Record = record, ModOnly = true, Applied = true }; stock.Add(key, value);
                    if (!record.Purchased)
                    {
                        // Added slots use grid columns 4 to 7.
                        int column = i + 4; Vector3 localPosition = new Vector3(PoliceApparelPolicy.Column(column), .798f, PoliceApparelPolicy.Row(column));
                        GameObject obj = UnityEngine.Object.Instantiate(capsulePrefab, shopRoot.TransformPoint(localPosition), shopRoot.rotation);
                        try
                        {
                            // Random ID on start is turned off and the ID is set before Spawn, so
                            // the spawn message carries the chosen ID. The ID is then read back to
                            // verify it.
                            RandomOnStart.SetValue(obj.GetComponent<GachaSphere>(), false);
                            SceneManager.MoveGameObjectToScene(obj, SceneManager.GetActiveScene());
                            obj.GetComponent<GachaSphere>().SetCosmeticId(record.CosmeticId);
                            NetworkServer.Spawn(obj, null);
                            GachaSphere spawned = obj.GetComponent<GachaSphere>();
                            if (!Spawned(spawned.netIdentity) || spawned.CosmeticId != record.CosmeticId) throw new InvalidOperationException("Native apparel capsule spawn or SyncVar verification failed.");
                            value.Sphere = spawned;
                        }
                        catch { stock.Remove(key); DestroySpawn(obj); throw; }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// An existing record for the slot wins regardless of id. Otherwise id must be positive,
        /// and the new record is appended to state.Stock so the next checkpoint saves it.
        /// </summary>
        private ApparelStockRecord FindRecord(string key, int id)
        {
            foreach (ApparelStockRecord r in state.Stock) if (r.Slot == key) return r;
            if (id <= 0) throw new InvalidOperationException("Native apparel identity is not ready.");
            ApparelStockRecord created = new ApparelStockRecord { Slot = key, CosmeticId = id }; state.Stock.Add(created); return created;
        }

        private bool RecordExists(string key)
        {
            if (state == null) return false;
            foreach (ApparelStockRecord r in state.Stock) if (r.Slot == key) return true;
            return false;
        }

        /// <summary>
        /// Requires a registered template, a found wardrobe and a spawned merchant. The template is
        /// inactive, so the instance is activated only after moving it into the scene. It takes
        /// podium 0's material on every non-text renderer. If the spawn cannot be verified, the
        /// instance is destroyed and the error rethrown.
        /// </summary>
        private void SpawnButton(Scene scene)
        {
            if (!EnsureRegistered() || wardrobe == null || merchant == null || !Spawned(merchant.netIdentity)) return;
            Vector3 position; Quaternion rotation; string reason;
            if (!FindButtonPose(out position, out rotation, out reason)) { PlacementWait(reason); return; }
            GameObject instance = UnityEngine.Object.Instantiate(buttonTemplate, position, rotation);
            try
            {
                instance.name = "Apparel reroll - 2 tickets"; SceneManager.MoveGameObjectToScene(instance, scene); instance.SetActive(true);
                Renderer source = shopRoot.Find(PodiumNames[0]).GetComponent<Renderer>();
                foreach (MeshRenderer r in instance.GetComponentsInChildren<MeshRenderer>(true)) if (r.GetComponent<TextMeshPro>() == null) r.sharedMaterial = source.sharedMaterial;
                NetworkServer.Spawn(instance, null);
                if (!Spawned(instance.GetComponent<NetworkIdentity>())) throw new InvalidOperationException("Apparel button native spawn verification failed.");
                button = instance; buttonInteract = instance.GetComponent<InteractableEventTrigger>(); buttonCollider = instance.GetComponent<BoxCollider>();
                Write("Apparel reroll stand spawned beside the wardrobe at " + position + ": 2 tickets.");
            }
            catch { DestroySpawn(instance); throw; }
        }

        /// <summary>
        /// Requires the shop to be upright within about 2.6 degrees (dot product at least 0.999).
        /// Tries four depths from the farthest, each on two sides, and returns the first pose whose
        /// footprint, clearance and approach all pass. If none passes, reason holds the last
        /// failure seen.
        /// </summary>
        private bool FindButtonPose(out Vector3 position, out Quaternion rotation, out string reason)
        {
            position = Vector3.zero; rotation = shopRoot.rotation; reason = "no clear supported position beside the wardrobe";
            if (Vector3.Dot(shopRoot.up, Vector3.up) < .999f) return false;
            float[] distances = new[] { 16.45f, 15.7f, 15.15f, 14.75f };
            for (int d = 0; d < distances.Length; d++)
            {
                for (int side = 0; side < 2; side++)
                {
                    Vector3 anchor = shopRoot.TransformPoint(new Vector3(side == 0 ? -6.8f : -3, .37f, distances[d]));
                    Vector3 towardAisle = shopRoot.right * (side == 0 ? 1 : -1);
                    // The stand's forward points away from the aisle side it is checked against.
                    Quaternion candidate = Quaternion.LookRotation(-towardAisle, Vector3.up);
                    if (!SupportedButtonFloor(anchor, candidate, out position)) { reason = "the adjacent wardrobe floor is not supported"; continue; }
                    BoxCollider shape = buttonTemplate.GetComponent<BoxCollider>();
                    // Uses the template's own box collider, rotated to the candidate pose,
                    // ignoring triggers.
                    int count = Physics.OverlapBoxNonAlloc(position + candidate * shape.center, shape.size * .5f, overlap, candidate, ~0, QueryTriggerInteraction.Ignore);
                    if (count == overlap.Length) { reason = "the wardrobe area has too many nearby colliders"; continue; }
                    bool blocked = false;
                    // Colliders whose top is no more than 3.5 cm above the placement height are
                    // ignored, which lets the floor itself through.
                    for (int i = 0; i < count; i++) if (overlap[i] != null && overlap[i].enabled) { Bounds bounds = overlap[i].bounds; if (bounds.max.y > position.y + .035f) { reason = "the wardrobe position " + shopRoot.InverseTransformPoint(position) + " is occupied by " + overlap[i].name + " at " + overlap[i].bounds.center + " with size " + overlap[i].bounds.size; blocked = true; break; } }
                    if (!blocked)
                    {
                        if (!ButtonApproachClear(position, towardAisle)) reason = "a clear interaction approach beside the wardrobe is not available";
                        else { rotation = candidate; return true; }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Samples the centre and four corners at ±0.31 by ±0.18, matching the 0.62 by 0.36
        /// collider footprint; bit 0 of c picks the x sign and bit 1 the z sign. Every sample must
        /// hit floor, the heights may differ by at most 4 cm, and the stand is placed 2.5 cm above
        /// the highest one.
        /// </summary>
        private bool SupportedButtonFloor(Vector3 anchor, Quaternion rotation, out Vector3 position)
        {
            position = Vector3.zero;
            float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
            for (int i = 0; i < 5; i++)
            {
                Vector3 point = anchor;
                if (i > 0)
                {
                    int c = i - 1;
                    point += rotation * new Vector3((c & 1) == 0 ? -.31f : .31f, 0, (c & 2) == 0 ? -.18f : .18f);
                }
                float height;
                if (!ButtonFloor(point, out height)) return false;
                lowest = Mathf.Min(lowest, height); highest = Mathf.Max(highest, height);
            }
            if (highest - lowest > .04f) return false;
            position = new Vector3(anchor.x, highest + .025f, anchor.z);
            return true;
        }

        /// <summary>
        /// Casts down from 1.5 m above for 2 m, reaching 0.5 m below the anchor, and looks only at
        /// the first hit. It accepts nearly flat surfaces (normal y at least 0.995), within 0.2 m
        /// below to 0.6 m above the anchor, with no rigidbody and not part of a player or
        /// consumable.
        /// </summary>
        private bool ButtonFloor(Vector3 anchor, out float height)
        {
            height = 0;
            RaycastHit hit;
            if (!Physics.Raycast(anchor + Vector3.up * 1.5f, Vector3.down, out hit, 2, ~0, QueryTriggerInteraction.Ignore)) return false;
            if (hit.normal.y < .995f || hit.point.y < anchor.y - .2f || hit.point.y > anchor.y + .6f || hit.collider == null || hit.collider.attachedRigidbody != null || hit.collider.GetComponentInParent<PlayerController>() != null || hit.collider.GetComponentInParent<ConsumableItem>() != null) return false;
            height = hit.point.y; return true;
        }

        /// <summary>
        /// Checks a fixed entry point and a point 1.05 m out from the stand toward the aisle. Both
        /// floors must lie within 8 cm of the stand and of each other. A player-sized capsule
        /// (radius 0.35, from 0.4 to 1.45 m) must be empty at both points and sweep between them
        /// unhit. A ray from 1.45 m height to the stand's centre at 0.68 m must hit nothing; the
        /// stand does not exist yet, so any hit fails.
        /// </summary>
        private bool ButtonApproachClear(Vector3 position, Vector3 towardAisle)
        {
            Vector3 interactionPoint = position + towardAisle * 1.05f;
            Vector3 entry = shopRoot.TransformPoint(new Vector3(-4.880834f, .37f, 14.75f));
            float interactionFloor, entryFloor;
            if (!ButtonFloor(interactionPoint, out interactionFloor) || !ButtonFloor(entry, out entryFloor) ||
                Mathf.Abs(interactionFloor - position.y) > .08f || Mathf.Abs(entryFloor - interactionFloor) > .08f) return false;
            interactionPoint.y = interactionFloor; entry.y = entryFloor;
            Vector3 start = entry + Vector3.up * .4f, end = entry + Vector3.up * 1.45f;
            if (Physics.OverlapCapsuleNonAlloc(start, end, .35f, overlap, ~0, QueryTriggerInteraction.Ignore) != 0) return false;
            Vector3 delta = interactionPoint - entry;
            if (delta.sqrMagnitude > .001f && Physics.CapsuleCastNonAlloc(start, end, .35f, delta.normalized, rayHits, delta.magnitude, ~0, QueryTriggerInteraction.Ignore) != 0) return false;
            if (Physics.OverlapCapsuleNonAlloc(interactionPoint + Vector3.up * .4f, interactionPoint + Vector3.up * 1.45f, .35f, overlap, ~0, QueryTriggerInteraction.Ignore) != 0) return false;
            Vector3 rayStart = interactionPoint + Vector3.up * 1.45f, rayEnd = position + Vector3.up * .68f; delta = rayEnd - rayStart;
            return delta.sqrMagnitude > .001f && Physics.RaycastNonAlloc(rayStart, delta.normalized, rayHits, delta.magnitude, ~0, QueryTriggerInteraction.Ignore) == 0;
        }

        /// <summary>
        /// Logs each distinct reason once per key.
        /// </summary>
        private void PlacementWait(string reason)
        {
            if (reported.Add("reroll-placement:" + reason)) Write("Apparel reroll stand waiting: " + reason + ".");
        }

        /// <summary>
        /// Identity match with the spawned stand's trigger; a matching type alone is not enough.
        /// </summary>
        internal bool OwnButton(NetworkBehaviour target)
        {
            return !disposed && buttonInteract != null && ReferenceEquals(target, buttonInteract);
        }

        /// <summary>
        /// Claims commands for this stand and for any merchant buy button.
        /// </summary>
        internal bool CaptureCommand(NetworkBehaviour target)
        {
            return !disposed && (OwnButton(target) || target is MerchantBuyButton);
        }

        /// <summary>
        /// Valid only when the current command context targets this exact merchant and its sender
        /// owns the acting player.
        /// </summary>
        internal bool ValidMerchantCommand(MerchantBuyButton target, PlayerInteract actor)
        {
            ApparelCommandContext ctx = ApparelCommandContext.Current; return ctx != null && ReferenceEquals(ctx.Target, target) && SenderOwned(ctx.Sender, actor);
        }

        /// <summary>
        /// Layered admission: no reroll or purchase in progress, host only, our stand, a matching
        /// command sender, then the request gate. The gap is measured from a point 1.3 m above the
        /// player's position to the nearest point on the stand collider, and is infinite without a
        /// collider, leaving the policy to decide. Stock is captured again before eligibility is
        /// judged. Exceptions are reported, and the gate is always exited.
        /// </summary>
        internal void Reroll(InteractableEventTrigger target, PlayerInteract actor)
        {
            if (disposed || busy || purchase != null || !NetworkServer.active || !OwnButton(target)) return;
            ApparelCommandContext ctx = ApparelCommandContext.Current; if (ctx == null || ctx.Target != target || !SenderOwned(ctx.Sender, actor)) return;
            if (!requestGate.TryEnter(Time.unscaledTime)) return;
            try
            {
                float now = Time.unscaledTime;
                PlayerController controller = actor.GetComponent<PlayerController>();
                MoneyManager money = Manager(MoneyInstance) as MoneyManager;
                Vector3 eye = actor.transform.position + Vector3.up * 1.3f;
                double gap = buttonCollider == null ? double.PositiveInfinity : Vector3.Distance(eye, buttonCollider.ClosestPoint(eye));
                CaptureNativeStock();
                List<Stock> current = Eligible();
                bool unlocked = controller != null && !controller.IsLocked && !(bool)InteractLocked.GetValue(actor);
                bool admitted = PoliceApparelPolicy.CanReroll(Enabled() && stockReady && !storageHeld, true, HomeReady(), true, unlocked, busy, money == null ? 0 : money.ticketBalance, current.Count, gap, now, now);
                // Checks that need live objects come after the policy check: a server money
                // manager, a spawned stand in this scene, and a clear line of sight.
                if (!admitted || money == null || !money.isServer || !Spawned(target.netIdentity) || target.gameObject.scene.handle != sceneHandle || !LineOfSight(actor, eye)) return;
                busy = true;
                try { ChangeStock(current, money); }
                finally { busy = false; }
            }
            catch (Exception ex) { Report("apparel reroll", ex); }
            finally { requestGate.Exit(); }
        }

        /// <summary>
        /// Entries without a capsule, such as purchased added slots, are skipped. Sorting by key
        /// gives the random draws a stable slot order; ordinal order puts "added/…" before
        /// "native/…".
        /// </summary>
        private List<Stock> Eligible()
        {
            List<Stock> result = new List<Stock>();
            foreach (Stock candidate in stock.Values)
            {
                GachaSphere s = candidate.Sphere;
                if (s == null) continue;
                if (!PoliceApparelPolicy.IsEligible(true, Spawned(s.netIdentity), s.IsInteractable, s.NetworkHolder != null || s.GetIsBeingHeld(), s.isInPocket, InCheckout(s), candidate.Record.Purchased)) continue;
                result.Add(candidate);
            }
            result.Sort(delegate (Stock a, Stock b) { return string.CompareOrdinal(a.Key, b.Key); });
            return result;
        }

        /// <summary>
        /// Steps in order: pick new IDs, write them to capsules and records, debit two tickets,
        /// bump the revision, then force a verified save. If it does not reach commit, every
        /// display and record returns to its old ID. A debit that landed is refunded and then
        /// checkpointed. A refund the money manager rejects, or a failed re-save, holds storage.
        /// </summary>
        private void ChangeStock(List<Stock> eligible, MoneyManager money)
        {
            PoliceCosmetics cosmetics = PoliceCosmetics.Active; if (cosmetics == null) return;
            int[] all = CosmeticDataManager.GetValidCosmeticIdsSorted();
            int[] generalPool = PoliceApparelPolicy.Pool(all, cosmetics.IsCatalogId, false), addedPool = PoliceApparelPolicy.Pool(all, cosmetics.IsCatalogId, true);
            if (generalPool.Length < 2 || addedPool.Length < 2) return;
            // A fresh Guid seeds this Random, so reroll results differ between calls, unlike the
            // scope-seeded draws in CreateAddedStock.
            int[] before = new int[eligible.Count], after = new int[eligible.Count]; System.Random random = new System.Random(Guid.NewGuid().GetHashCode());
            // Mod-only slots draw from the mod-only pool and the rest from the general pool; Pick
            // is also given the current ID.
            for (int i = 0; i < eligible.Count; i++) { before[i] = eligible[i].Sphere.CosmeticId; after[i] = PoliceApparelPolicy.Pick(eligible[i].ModOnly ? addedPool : generalPool, before[i], random); }
            long beforeMoney = money.ticketBalance; int beforeRevision = state.Revision; bool debited = false, debitAttempted = false, committed = false, notified = false;
            try
            {
                for (int i = 0; i < eligible.Count; i++)
                {
                    // Reads the ID back after setting it, so a capsule that ignored the change
                    // aborts before any tickets are taken.
                    eligible[i].Sphere.SetCosmeticId(after[i]); if (eligible[i].Sphere.CosmeticId != after[i]) throw new InvalidOperationException("Native apparel SyncVar did not update.");
                    eligible[i].Record.CosmeticId = after[i];
                }
                if (committedShopSpend == null && merchantScope != null) { notified = true; merchantScope(true); }
                // Once the exact debit may have committed, every checkpoint or compensation failure keeps service closed.
                debitAttempted = true;
                // A rejected debit returns here; the finally block still restores every display,
                // and no refund is attempted.
                if (!money.TryChangeTicketBalance(-2)) return;
                // Compares the balance before the debit with the current one. The exception text
                // reads a false result as the debit not being exactly two.
                debited = PoliceApparelPolicy.ExactCharge(beforeMoney, money.ticketBalance);
                if (!debited) throw new InvalidOperationException("Apparel reroll ticket debit was not exactly two.");
                // Overflow throws and goes through the same rollback as a failed save.
                state.Revision = checked(beforeRevision + 1);
                if (!SaveAndVerify()) throw new IOException("Native save and apparel companion were not verified.");
                committed = true;
                if (committedShopSpend != null) { try { committedShopSpend(PoliceApparelPolicy.RerollPrice); } catch (Exception ex) { Report("committed apparel shop bookkeeping", ex); } }
                Write("Apparel refreshed: " + eligible.Count + " unpurchased items, exactly 2 tickets. Held, pocketed and checkout items retained.");
            }
            finally
            {
                // Closes the merchant scope opened above, even when an exception is in flight.
                if (notified) { notified = false; merchantScope(false); }
                // A rejected native debit is authoritative enough to restore retained displays.
                if (!committed)
                {
                    // Catches a debit that landed even though a later step threw before debited
                    // was set.
                    debited = debited || (debitAttempted && PoliceApparelPolicy.ExactCharge(beforeMoney, money.ticketBalance));
                    // Keeps any revision that BeforeNativeSave advanced during a failed save, so
                    // the revision is never lowered.
                    state.Revision = Math.Max(state.Revision, beforeRevision);
                    for (int i = 0; i < eligible.Count; i++) { if (eligible[i].Sphere != null) eligible[i].Sphere.SetCosmeticId(before[i]); eligible[i].Record.CosmeticId = before[i]; }
                    if (debited && PoliceApparelPolicy.ExactCharge(beforeMoney, money.ticketBalance))
                    {
                        // Example: if the save fails after the balance went from 5 to 3, two
                        // tickets are added back and the balance must read 5 again, otherwise
                        // storage is held and the error rethrown.
                        if (!money.TryChangeTicketBalance(2) || money.ticketBalance != beforeMoney) { storageHeld = true; throw new InvalidOperationException("Exact apparel debit compensation was rejected."); }
                    }
                    if (debited && !SaveAndVerify()) storageHeld = true;
                }
            }
        }

        /// <summary>
        /// Returning true lets the native purchase continue; false blocks it. Carts with no tracked
        /// shop capsule pass through with a null context. Otherwise each tracked capsule gets a
        /// receipt with its ID at this moment. The native cost is computed now and the balance
        /// noted, and purchase is set, which blocks rerolls and other shop purchases until
        /// EndPurchase.
        /// </summary>
        internal bool BeginPurchase(MerchantBuyButton target, PlayerInteract actor, List<ConsumableItem> items, out Purchase context)
        {
            context = null;
            if (!NetworkServer.active || target == null || items == null) return true;
            if (state != null && shopRoot != null) CaptureNativeStock();
            List<StockReceipt> receipts = new List<StockReceipt>();
            foreach (ConsumableItem item in items) foreach (Stock value in stock.Values)
            if (value.Sphere != null && item == value.Sphere) receipts.Add(new StockReceipt { Key = value.Key, Id = value.Sphere.CosmeticId });
            if (receipts.Count == 0) return true;
            if (!ValidMerchantCommand(target, actor)) return false;
            if (!stockReady || busy || purchase != null || storageHeld || !Enabled() || !HomeReady())
            {
                // The message shown depends on why the shop is closed: an unknown hold, a pending
                // known purchase, players still loading, or simply busy.
                string reason = persistence.UnknownHeld ? "Apparel shop unavailable. Ask the host to check the log."
                    : (persistence.KnownPurchasePending ? "Finishing your last apparel purchase. Try again shortly." : (!HomeReady() ? "Wait for everyone to load the house." : "Apparel shop busy. Try again shortly."));
                DenyPurchase(target, reason); return false;
            }
            MoneyManager money = Manager(MoneyInstance) as MoneyManager;
            if (money == null || !money.isServer) { DenyPurchase(target, "Tickets are not ready yet. Try again shortly."); return false; }
            // Calls the merchant's own private cost method, so the expected balance matches the
            // native charge.
            context = new Purchase { Before = money.ticketBalance, Cost = Convert.ToInt64(NativeCost.Invoke(target, new object[] { items })) };
            context.Items.AddRange(receipts);
            purchase = context; return true;
        }

        /// <summary>
        /// Acts only once the balance is exactly Before minus Cost: for example, Before 10 and Cost
        /// 3 require 7. Each call marks at most one receipt, the first not yet unlocked with this
        /// ID. It also tells the stamp manager the instance was purchased.
        /// </summary>
        internal void NativeUnlockReceipt(int cosmeticId)
        {
            if (purchase == null || !NetworkServer.active) return;
            try
            {
                MoneyManager money = Manager(MoneyInstance) as MoneyManager; if (money == null || purchase.Cost < 0 || purchase.Before < purchase.Cost || money.ticketBalance != purchase.Before - purchase.Cost) return;
                foreach (StockReceipt receipt in purchase.Items)
                {
                    if (receipt.Unlocked || receipt.Id != cosmeticId) continue;
                    receipt.Unlocked = true;
                    ItemStampManager manager = Manager(StampInstance) as ItemStampManager; Stock value;
                    if (stock.TryGetValue(receipt.Key, out value) && value.Sphere != null && value.Stamp != null && manager != null) manager.MarkInstancePurchased(value.Sphere.gameObject);
                    return;
                }
            }
            catch (Exception ex) { Report("apparel paid stamp receipt", ex); }
        }

        /// <summary>
        /// Only the active context can end, and only once. Unlocked receipts mark their records
        /// purchased. The revision bump and forced save then follow, and a failed save leaves the
        /// known purchase pending for RetryKnownPurchase. purchase is always cleared.
        /// </summary>
        internal void EndPurchase(Purchase context)
        {
            if (context == null || context.Ended || !ReferenceEquals(context, purchase)) return;
            context.Ended = true;
            try
            {
                bool changed = false;
                foreach (StockReceipt receipt in context.Items) { Stock value; if (receipt.Unlocked && stock.TryGetValue(receipt.Key, out value)) { value.Record.Purchased = true; changed = true; } }
                if (changed)
                {
                    persistence.MarkKnownPurchase(scope);
                    state.Revision = checked(state.Revision + 1);
                    if (!SaveAndVerify()) Write("Paid apparel remains consumed; its save checkpoint will retry safely without another charge or unlock.");
                }
            }
            catch (Exception ex) { if (!persistence.KnownPurchasePending) storageHeld = true; Report("apparel purchase persistence", ex); }
            finally { purchase = null; }
        }

        /// <summary>
        /// Calls the merchant's private fail-feedback and tooltip RPCs by reflection, so the player
        /// sees the reason, and logs it.
        /// </summary>
        private void DenyPurchase(MerchantBuyButton target, string reason)
        {
            NativeBuyFail.Invoke(target, null); NativeBuyTooltip.Invoke(target, new object[] { reason }); Write("Apparel purchase unavailable: " + reason);
        }

        /// <summary>
        /// Retries the checkpoint only for a pending known purchase with no unknown hold, nothing
        /// else in progress, and the live game still in the same scope. BeginRetry decides, by
        /// scope and time, whether this tick may try.
        /// </summary>
        private void RetryKnownPurchase()
        {
            if (state == null || busy || purchase != null || saving || !persistence.KnownPurchasePending || persistence.UnknownHeld) return;
            SaveManager manager = Manager(SaveInstance) as SaveManager; GameManager game = Manager(GameInstance) as GameManager; SaveData data = manager == null ? null : NativeSaveData.GetValue(manager) as SaveData;
            if (data == null || game == null || Scope(data.saveName, data.seed, game.daysPassed, game.successfulQuota) != scope) return;
            if (!persistence.BeginRetry(scope, Time.unscaledTime)) return;
            if (SaveAndVerify()) Write("Paid apparel checkpoint verified. The shop is available again.");
        }

        /// <summary>
        /// Result comes only from saveVerified, which is cleared here and set by AfterNativeSave. A
        /// SaveGame call that never reaches that hook therefore reads as unverified. The old value
        /// of saving is restored afterwards rather than cleared.
        /// </summary>
        private bool SaveAndVerify()
        {
            SaveManager manager = Manager(SaveInstance) as SaveManager; if (manager == null || !manager.isServer || state == null || string.IsNullOrEmpty(manager.CurrentSaveName)) return false;
            bool wasSaving = saving; saving = true; saveVerified = false;
            try { manager.SaveGame(); return saveVerified; }
            catch (Exception ex) { Report("apparel save", ex); return false; }
            finally { saving = wasSaving; }
        }

        /// <summary>
        /// Always allows saves outside the loaded scope, or with no state, and creates no attempt
        /// for them. For our scope it journals a copy (second argument true) with an empty native
        /// hash, the next revision, and a hash of the data about to be saved, then advances
        /// state.Revision. If the journal fails, a save forced by this class is blocked, while a
        /// save the game started itself goes ahead.
        /// </summary>
        internal bool BeforeNativeSave(SaveManager manager, SaveData data, out SaveAttempt attempt)
        {
            attempt = null;
            if (disposed || !NetworkServer.active || state == null || data == null || Scope(data.saveName, data.seed, data.daysPassed, data.successfulQuota) != scope) return true;
            try
            {
                ApparelSaveRecord record = CopyState(); record.NativeHash = ""; record.Revision = checked(state.Revision + 1);
                record.LogicalHash = LogicalHash(JsonUtility.ToJson(data, true));
                ledger.Write(record, true); state.Revision = record.Revision;
                attempt = new SaveAttempt { Record = record, Path = SavePath(manager, data) }; return true;
            }
            catch (Exception ex) { Report("apparel save journal", ex); if (!persistence.KnownPurchasePending) storageHeld = true; return !saving; }
        }

        /// <summary>
        /// Reads the file back and compares its hash, ignoring the save time, with the journaled
        /// one. On a match it writes the final record (second argument false) with the file's byte
        /// hash, updates state and sets saveVerified. A mismatch is reported and saveVerified stays
        /// false.
        /// </summary>
        internal void AfterNativeSave(SaveAttempt attempt)
        {
            if (attempt == null) return;
            try
            {
                string text; string hash = ReadNativeSnapshot(attempt.Path, out text);
                if (LogicalHash(text) != attempt.Record.LogicalHash) throw new IOException("Native save-file readback differs from the apparel checkpoint.");
                attempt.Record.NativeHash = hash; ledger.Write(attempt.Record, false);
                state.NativeHash = attempt.Record.NativeHash; state.LogicalHash = attempt.Record.LogicalHash; saveVerified = true; persistence.Verified(scope);
            }
            catch (Exception ex) { Report("apparel save readback", ex); }
        }

        /// <summary>
        /// First copies live capsule IDs into unpurchased records, skipping IDs of 0 or less, then
        /// deep-copies each record so the journal cannot be changed through stock.
        /// </summary>
        private ApparelSaveRecord CopyState()
        {
            foreach (Stock value in stock.Values)
                if (value.Sphere != null && !value.Record.Purchased && value.Sphere.CosmeticId > 0) value.Record.CosmeticId = value.Sphere.CosmeticId;
            ApparelSaveRecord copied = new ApparelSaveRecord { Scope = scope, Revision = state.Revision, NativeHash = state.NativeHash, LogicalHash = state.LogicalHash };
            foreach (ApparelStockRecord record in state.Stock) copied.Stock.Add(record.Copy()); return copied;
        }

        /// <summary>
        /// Drops the top-level "saveTime" and re-serializes compactly, so texts that differ only in
        /// timestamp or whitespace hash the same.
        /// </summary>
        private static string LogicalHash(string json)
        {
            JObject full = JObject.Parse(json); full.Remove("saveTime");
            return PoliceApparelLedger.Hash(full.ToString(Formatting.None));
        }

        /// <summary>
        /// One read supplies both the raw byte hash and the decoded text (UTF-8, with byte-order
        /// mark detection), so both describe the same file contents.
        /// </summary>
        private static string ReadNativeSnapshot(string file, out string text)
        {
            byte[] bytes = File.ReadAllBytes(file);
            using (MemoryStream stream = new MemoryStream(bytes, false)) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) text = reader.ReadToEnd();
            return PoliceApparelLedger.HashBytes(bytes);
        }

        /// <summary>
        /// Newline-separated fields, with a null name treated as empty; a change to the day or
        /// quota gives a new scope.
        /// </summary>
        private static string Scope(string name, int seed, int day, int quota) { return PoliceApparelLedger.Hash((name ?? "") + "\n" + seed + "\n" + day + "\n" + quota); }
        /// <summary>
        /// Parses the first eight hex characters of the hash. Values above int.MaxValue wrap to
        /// negative under an unchecked cast, for example "ffffffff" gives -1.
        /// </summary>
        private static int Seed(string value) { return (int)Convert.ToUInt32(PoliceApparelLedger.Hash(value).Substring(0, 8), 16); }
        /// <summary>
        /// Rejects any save name whose resolved path is not inside the save directory, for example
        /// a name that climbs with "..". The comparison ignores case.
        /// </summary>
        private static string SavePath(SaveManager manager, SaveData data)
        {
            string directory = (string)SaveDirectory.GetValue(manager, null); string full = Path.GetFullPath(Path.Combine(directory, data.saveName + ".json"));
            if (!full.StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Native save name escaped its native save directory.");
            return full;
        }

        /// <summary>
        /// Returns true when it cannot tell (no capsule, not the server, no buy zone), so callers
        /// treat such a capsule as off limits.
        /// </summary>
        private bool InCheckout(GachaSphere sphere)
        {
            if (sphere == null || !NetworkServer.active || buyZone == null) return true;
            List<ConsumableItem> items = buyZone.GetItemsInZone(); return items != null && items.Contains(sphere);
        }

        /// <summary>
        /// For each of the eight slots: a box above the slot must hold nothing taller than 5 cm
        /// over slot height, except the podiums being moved and their resting capsules. Five
        /// downward rays (centre plus corners at ±0.56) must each find a flat, static surface
        /// within 8 cm of slot height. For each ray the highest such hit counts, and the spread of
        /// those hits may be at most 4 cm.
        /// </summary>
        private bool GridClear(Transform[] originals)
        {
            if (Vector3.Dot(shopRoot.up, Vector3.up) < .999f) return false;
            for (int i = 0; i < PoliceApparelPolicy.TotalFloorDisplays; i++)
            {
                Vector3 local = new Vector3(PoliceApparelPolicy.Column(i), .358f, PoliceApparelPolicy.Row(i));
                Vector3 center = shopRoot.TransformPoint(local);
                int count = Physics.OverlapBoxNonAlloc(center + shopRoot.up * .235f, new Vector3(.56f, .2f, .56f), overlap, shopRoot.rotation, ~0, QueryTriggerInteraction.Ignore);
                if (count == overlap.Length) return false;
                for (int j = 0; j < count; j++)
                    if (overlap[j] != null && !MovingNativeDisplay(overlap[j], originals) && overlap[j].bounds.max.y > center.y + .05f) return false;
                float lowest = float.PositiveInfinity, highest = float.NegativeInfinity;
                for (int p = 0; p < 5; p++)
                {
                    Vector3 sample = center;
                    if (p > 0) { int c = p - 1; sample += shopRoot.TransformVector(new Vector3((c & 1) == 0 ? -.56f : .56f, 0, (c & 2) == 0 ? -.56f : .56f)); }
                    int seen = Physics.RaycastNonAlloc(sample + Vector3.up * 1.3f, Vector3.down, rayHits, 1.6f, ~0, QueryTriggerInteraction.Ignore);
                    if (seen == rayHits.Length) return false;
                    bool any = false; float point = float.NegativeInfinity;
                    for (int r = 0; r < seen; r++)
                    {
                        Collider collider = rayHits[r].collider;
                        if (collider == null || MovingNativeDisplay(collider, originals) || collider.attachedRigidbody != null ||
                            collider.GetComponentInParent<PlayerController>() != null || collider.GetComponentInParent<ConsumableItem>() != null ||
                            rayHits[r].normal.y < .995f || Mathf.Abs(rayHits[r].point.y - center.y) > .08f || rayHits[r].point.y <= point) continue;
                        point = rayHits[r].point.y; any = true;
                    }
                    if (!any) return false;
                    lowest = Mathf.Min(lowest, point); highest = Mathf.Max(highest, point);
                }
                if (highest - lowest > .04f) return false;
            }
            return true;
        }

        /// <summary>
        /// True for colliders on one of the four podiums being moved, or on a free capsule resting
        /// on one of the four floor stamps.
        /// </summary>
        private bool MovingNativeDisplay(Collider collider, Transform[] originals)
        {
            foreach (Transform original in originals) if (collider.transform == original || collider.transform.IsChildOf(original)) return true;
            GachaSphere sphere = collider.GetComponentInParent<GachaSphere>(); if (sphere == null || sphere.NetworkHolder != null || sphere.isInPocket || sphere.GetIsBeingHeld()) return false;
            ItemStamp stamp = GetStamp(sphere);
            return stamp != null && shopRoot != null && stamp.transform.IsChildOf(shopRoot) && Array.IndexOf(FloorStampNames, stamp.name) >= 0;
        }

        private static ItemStamp GetStamp(GachaSphere sphere)
        {
            ItemStampManager manager = Manager(StampInstance) as ItemStampManager;
            return manager == null || sphere == null ? null : manager.GetStampFromInstance(sphere.gameObject);
        }

        private bool Enabled() { try { return !disposed && canUse(); } catch (Exception ex) { Report("apparel compatibility guard", ex); return false; } }
        /// <summary>
        /// Host only, in HomeScene during the day, not transitioning, with at least one expected
        /// player and 1 to 32 connections. Every connection must be authenticated, ready, own its
        /// spawned player identity, and be listed in the game's scene-ready set.
        /// </summary>
        private bool HomeReady()
        {
            GameManager game = Manager(GameInstance) as GameManager;
            if (!NetworkServer.active || NetworkServer.localConnection == null || game == null || !game.isServer || game.state != GameState.DuringDay ||
                SceneManager.GetActiveScene().name != "HomeScene" || (bool)Transitioning.GetValue(game) || (int)ExpectedPlayers.GetValue(game) <= 0 ||
                NetworkServer.connections.Count < 1 || NetworkServer.connections.Count > 32) return false;
            HashSet<int> ready = SceneReady.GetValue(game) as HashSet<int>; if (ready == null) return false;
            foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
                if (c == null || !c.isAuthenticated || !c.isReady || c.identity == null || c.identity.connectionToClient != c || !Spawned(c.identity) || !ready.Contains(c.connectionId)) return false;
            return true;
        }

        /// <summary>
        /// The sender must still be the live connection registered under its ID, and the actor must
        /// be that connection's own PlayerInteract on a spawned identity.
        /// </summary>
        private static bool SenderOwned(NetworkConnectionToClient sender, PlayerInteract actor)
        {
            NetworkConnectionToClient current;
            return sender != null && sender.isAuthenticated && sender.isReady && sender.identity != null && NetworkServer.connections.TryGetValue(sender.connectionId, out current) && ReferenceEquals(current, sender) && actor != null && actor.isServer && actor.netIdentity == sender.identity && sender.identity.connectionToClient == sender && sender.identity.GetComponent<PlayerInteract>() == actor && Spawned(sender.identity);
        }

        /// <summary>
        /// Casts against the actor's own interaction layers. Hits on the actor or the stand are
        /// ignored, and any other hit blocks; a near-zero distance passes.
        /// </summary>
        private bool LineOfSight(PlayerInteract actor, Vector3 origin)
        {
            if (buttonCollider == null) return false; Vector3 direction = buttonCollider.bounds.center - origin;
            if (direction.sqrMagnitude < .01f) return true;
            int count = Physics.RaycastNonAlloc(origin, direction.normalized, rayHits, direction.magnitude, actor.raycastLayer, QueryTriggerInteraction.Ignore);
            if (count == rayHits.Length) return false;
            for (int i = 0; i < count; i++) if (rayHits[i].collider != null && !rayHits[i].transform.IsChildOf(actor.transform) && !rayHits[i].transform.IsChildOf(button.transform)) return false;
            return true;
        }

        private static object Manager(FieldInfo instance) { return instance == null ? null : instance.GetValue(null); }
        private static bool Spawned(NetworkIdentity identity) { NetworkIdentity current; return identity != null && identity.isServer && identity.netId != 0 && NetworkServer.spawned.TryGetValue(identity.netId, out current) && ReferenceEquals(current, identity); }
        /// <summary>
        /// Treats handler tables that cannot be read as a conflict.
        /// </summary>
        private static bool HasHandler(uint id) { IDictionary spawn = SpawnHandlers.GetValue(null) as IDictionary, unspawn = UnspawnHandlers.GetValue(null) as IDictionary; return spawn == null || unspawn == null || spawn.Contains(id) || unspawn.Contains(id); }

        /// <summary>
        /// Builds an inactive template kept across scene loads, on the Interactable layer when one
        /// exists. One solid box collider, spanning 0.03 to 1.33 m in height, covers the whole
        /// stand, and the visual cubes lose their own colliders.
        /// </summary>
        private static GameObject MakeButton()
        {
            GameObject obj = new GameObject("Apparel reroll native interaction prefab");
            obj.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(obj);
            int layer = LayerMask.NameToLayer("Interactable"); if (layer >= 0) obj.layer = layer;
            obj.AddComponent<NetworkIdentity>(); obj.AddComponent<PoliceApparelButtonMarker>();
            InteractableEventTrigger trigger = obj.AddComponent<InteractableEventTrigger>();
            trigger.InteractableName = "Reroll shop apparel: 2 tickets";
            trigger.TooltipMessage = "Press [E] to refresh unpurchased apparel for 2 tickets. Items held, pocketed or in checkout stay the same.";
            trigger.HoldInteract = false; trigger.IsInteractable = true; trigger.MeetRequirements = true;
            BoxCollider hit = obj.AddComponent<BoxCollider>(); hit.center = new Vector3(0, .68f, 0); hit.size = new Vector3(.62f, 1.3f, .36f);
            hit.isTrigger = false;
            Piece(obj.transform, "Base", new Vector3(0, .035f, 0), new Vector3(.58f, .07f, .32f));
            Piece(obj.transform, "Stem", new Vector3(0, .5f, 0), new Vector3(.1f, .95f, .1f));
            Piece(obj.transform, "Apparel reroll sign", new Vector3(0, 1.02f, 0), new Vector3(.62f, .55f, .075f));
            if (TMP_Settings.defaultFontAsset != null)
            {
                GameObject text = new GameObject("Plain price label"); text.transform.SetParent(obj.transform, false); text.layer = obj.layer; text.transform.localPosition = new Vector3(0, 1.02f, -.043f);
                TextMeshPro label = text.AddComponent<TextMeshPro>(); label.font = TMP_Settings.defaultFontAsset; label.richText = false; label.text = "REROLL APPAREL\n2 TICKETS\nUnpurchased shop items"; label.fontSize = 1.7f; label.alignment = TextAlignmentOptions.Center; label.color = Color.white; label.rectTransform.sizeDelta = new Vector2(.58f, .48f);
            }
            return obj;
        }

        /// <summary>
        /// DestroyImmediate removes the cube's collider at once, so it is gone before the template
        /// is registered.
        /// </summary>
        private static void Piece(Transform parent, string name, Vector3 position, Vector3 scale)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube); part.name = name; part.transform.SetParent(parent, false); part.layer = parent.gameObject.layer;
            part.transform.localPosition = position; part.transform.localScale = scale; UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
        }

        /// <summary>
        /// Runs on every peer, including clients whose stand arrives with default materials. It
        /// recolours the stand to match podium 0 and updates its label and requirement from the
        /// local ticket balance, so it is unusable below two tickets.
        /// </summary>
        private void DressButtons()
        {
            Transform source = shopRoot == null ? null : shopRoot.Find(PodiumNames[0]); Renderer sourceRenderer = source == null ? null : source.GetComponent<Renderer>(); if (sourceRenderer == null) return;
            MoneyManager money = Manager(MoneyInstance) as MoneyManager;
            PoliceApparelButtonMarker[] buttons = UnityEngine.Object.FindObjectsByType<PoliceApparelButtonMarker>(FindObjectsSortMode.None);
            for (int i = 0; i < buttons.Length; i++)
            {
                PoliceApparelButtonMarker marked = buttons[i];
                if (marked == null || marked.gameObject.scene.handle != sceneHandle) continue;
                foreach (MeshRenderer part in marked.GetComponentsInChildren<MeshRenderer>(true)) if (part.GetComponent<TextMeshPro>() == null) part.sharedMaterial = sourceRenderer.sharedMaterial;
                InteractableEventTrigger trigger = marked.GetComponent<InteractableEventTrigger>(); if (trigger == null) continue;
                bool affordable = money != null && money.ticketBalance >= PoliceApparelPolicy.RerollPrice;
                trigger.InteractableName = affordable ? "Reroll shop apparel: 2 tickets" : "Reroll shop apparel: need 2 tickets";
                trigger.MeetRequirements = affordable;
            }
        }

        /// <summary>
        /// Despawns across the network when the object is a spawned server object; otherwise
        /// destroys it locally.
        /// </summary>
        private static void DestroySpawn(GameObject obj)
        {
            if (obj == null) return;
            if (NetworkServer.active && Spawned(obj.GetComponent<NetworkIdentity>())) NetworkServer.Destroy(obj);
            else UnityEngine.Object.Destroy(obj);
        }

        /// <summary>
        /// Clones are destroyed first. For each stamp, on the host, free unpurchased capsules are
        /// moved back by the stamp's offset, computed before the stamp itself is reset.
        /// </summary>
        private void RestoreLayout()
        {
            foreach (Transform podium in addedPodiums) if (podium != null) UnityEngine.Object.Destroy(podium.gameObject);
            addedPodiums.Clear();
            foreach (Moved item in moved)
            {
                if (item.Transform == null) continue;
                ItemStamp floorStamp = item.Transform.GetComponent<ItemStamp>();
                if (floorStamp != null && NetworkServer.active && item.Transform.gameObject.scene.handle == SceneManager.GetActiveScene().handle)
                {
                    Vector3 delta = item.Transform.parent.TransformVector(item.Position - item.Transform.localPosition);
                    foreach (Stock value in stock.Values) if (value.Stamp == floorStamp && value.Sphere != null && !value.Record.Purchased && value.Sphere.NetworkHolder == null && !value.Sphere.GetIsBeingHeld() && !value.Sphere.isInPocket && !InCheckout(value.Sphere)) value.Sphere.ServerTeleport(value.Sphere.transform.position + delta);
                }
                item.Transform.localPosition = item.Position;
            }
            moved.Clear();
        }

        /// <summary>
        /// Native capsules are left in place. Added capsules are despawned only when free, so held
        /// ones remain in the world. Every per-scene field, flag and confirmation is reset, so the
        /// next Tick starts layout from scratch.
        /// </summary>
        private void ClearScene()
        {
            if (button != null) DestroySpawn(button);
            button = null; buttonInteract = null; buttonCollider = null;
            if (NetworkServer.active)
                foreach (Stock value in stock.Values) if (value.ModOnly && value.Sphere != null && value.Sphere.NetworkHolder == null && !value.Sphere.GetIsBeingHeld() && !value.Sphere.isInPocket && !InCheckout(value.Sphere)) DestroySpawn(value.Sphere.gameObject);
            RestoreLayout(); shopRoot = null; wardrobe = null; merchant = null; buyZone = null; stock.Clear(); layoutReady = false; stockReady = false; requestGate.Reset(); purchase = null; confirmedScene = -1; confirmedRoot = 0;
        }

        /// <summary>
        /// Logger exceptions are swallowed.
        /// </summary>
        private void Write(string text) { if (log != null) try { log(text); } catch { } }
        /// <summary>
        /// Logs each operation name once, and not at all once 16 keys are stored.
        /// </summary>
        private void Report(string operation, Exception error) { if (reported.Count < 16 && reported.Add(operation)) Write(operation + " held: " + error.GetBaseException().Message); }

        /// <summary>
        /// Besides null checks, it verifies the types of two fields and that SetCosmeticId and the
        /// interaction command method exist.
        /// </summary>
        private static bool NativeApiAvailable()
        {
            return GameInstance != null && MoneyInstance != null && SaveInstance != null && StampInstance != null && Transitioning != null && SceneReady != null && ExpectedPlayers != null && InteractLocked != null && RandomOnStart != null && RandomOnStart.FieldType == typeof(bool) && NativeSaveData != null && NativeSaveData.FieldType == typeof(SaveData) && SaveDirectory != null && NativeBuyZone != null && NativeCost != null && SpawnHandlers != null && UnspawnHandlers != null && NativeBuyFail != null && NativeBuyTooltip != null && AccessTools.Method(typeof(GachaSphere), "SetCosmeticId", new[] { typeof(int) }) != null && AccessTools.Method(typeof(InteractableBase), "InvokeUserCode_CmdOnInteract__PlayerInteract") != null;
        }

        /// <summary>
        /// Can be called more than once. Active is cleared before ClearScene runs. The template is
        /// unregistered only if it is still registered as this exact object.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; if (Active == this) Active = null; disposed = true; ClearScene();
            GameObject registered; if (buttonTemplate != null && NetworkClient.prefabs.TryGetValue(ButtonAssetId, out registered) && ReferenceEquals(registered, buttonTemplate))
            {
                // Never remove foreign handlers that may have taken the reviewed ID concurrently.
                if (!HasHandler(ButtonAssetId)) NetworkClient.UnregisterPrefab(buttonTemplate); else NetworkClient.prefabs.Remove(ButtonAssetId);
            }
            if (buttonTemplate != null) UnityEngine.Object.Destroy(buttonTemplate); buttonTemplate = null;
        }

        /// <summary>
        /// Before and Cost come from BeginPurchase; Ended stops EndPurchase from running twice for
        /// the same context.
        /// </summary>
        internal sealed class Purchase
        {
            public long Before, Cost;
            public bool Ended;
            public readonly List<StockReceipt> Items = new List<StockReceipt>();
        }

        /// <summary>
        /// Id is the capsule's ID when the purchase began; Unlocked is set by NativeUnlockReceipt.
        /// </summary>
        internal sealed class StockReceipt { public string Key; public int Id; public bool Unlocked; }
        /// <summary>
        /// Record is the journaled copy; Path is the native save file that AfterNativeSave reads
        /// back.
        /// </summary>
        internal sealed class SaveAttempt { public ApparelSaveRecord Record; public string Path; }
        /// <summary>
        /// Position is the local position before the layout moved it.
        /// </summary>
        private sealed class Moved { public Transform Transform; public Vector3 Position; }

        /// <summary>
        /// Sphere is null for purchased added slots or once the capsule is gone. Applied means the
        /// saved record has been applied to the current capsule, and ModOnly selects the mod-only
        /// reroll pool.
        /// </summary>
        private sealed class Stock { public string Key; public GachaSphere Sphere; public ItemStamp Stamp; public ApparelStockRecord Record; public bool ModOnly, Applied; }
    }
}
