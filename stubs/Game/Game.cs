// Stand-in for the game's own assembly (Assembly-CSharp): plain classes holding the state src/
// reads, with the members src/ calls or looks up by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

public enum CosmeticType { Hat, Headwear, Hair, Glasses, Sunglasses, TacticalGoggles, Facewear, Masks, Mustache, Beard, FacialHair, Tie, Neckwear, Clothing, PoliceCap }
public enum CosmeticRarity { Common, Rare, Epic }
public enum InputLayer { NONE, Game, Gameplay, UI, Popup, PauseMenu }

public struct BigNumber : IComparable<BigNumber>
{
    public double Mantissa; public long Exponent;
    public BigNumber(double value) { Mantissa = value; Exponent = 0; Normalize(ref Mantissa, ref Exponent); }
    static void Normalize(ref double m, ref long e) { if (m == 0 || double.IsNaN(m) || double.IsInfinity(m)) { if (m == 0) e = 0; return; } while (Math.Abs(m) >= 10) { m /= 10; e++; } while (Math.Abs(m) < 1) { m *= 10; e--; } }
    public static BigNumber Zero => new BigNumber(0);
    public static BigNumber MaxValue => new BigNumber { Mantissa = 9.999999, Exponent = long.MaxValue / 2 };
    public double ToDouble() => Mantissa * Math.Pow(10, Exponent);
    public static implicit operator BigNumber(double value) => new BigNumber(value);
    static BigNumber Add(BigNumber a, BigNumber b)
    {
        if (a.Mantissa == 0) return b; if (b.Mantissa == 0) return a;
        if (a.Exponent < b.Exponent) { var t = a; a = b; b = t; }
        long gap = a.Exponent - b.Exponent; if (gap > 17) return a;
        var r = new BigNumber { Mantissa = a.Mantissa + b.Mantissa / Math.Pow(10, gap), Exponent = a.Exponent }; Normalize(ref r.Mantissa, ref r.Exponent); return r;
    }
    public static BigNumber operator +(BigNumber a, BigNumber b) => Add(a, b);
    public static BigNumber operator -(BigNumber a, BigNumber b) => Add(a, new BigNumber { Mantissa = -b.Mantissa, Exponent = b.Exponent });
    public static BigNumber operator -(BigNumber a) => new BigNumber { Mantissa = -a.Mantissa, Exponent = a.Exponent };
    public static BigNumber operator /(BigNumber a, int d) => a * (1.0 / d);
    public static BigNumber operator *(BigNumber a, double f) { var r = new BigNumber { Mantissa = a.Mantissa * f, Exponent = a.Exponent }; Normalize(ref r.Mantissa, ref r.Exponent); return r; }
    public int CompareTo(BigNumber o) { var d = (this - o).Mantissa; return d > 0 ? 1 : d < 0 ? -1 : 0; }
    public static bool operator <(BigNumber a, BigNumber b) => a.CompareTo(b) < 0;
    public static bool operator >(BigNumber a, BigNumber b) => a.CompareTo(b) > 0;
    public static bool operator <=(BigNumber a, BigNumber b) => a.CompareTo(b) <= 0;
    public static bool operator >=(BigNumber a, BigNumber b) => a.CompareTo(b) >= 0;
    public override string ToString() => Exponent < 15 ? Math.Round(ToDouble()).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : Mantissa.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "e" + Exponent;
}

public class NPC : NetworkBehaviour
{
    public enum NPCState { INACTIVE, Idle, Walking, Arrested, Ragdoll, DEAD, Dead, EntityDead }
    NPCState state;
    public NPCState State { get => state; set => state = value; }
    Coroutine _ragdollRoutine;
    public UnityEngine.AI.NavMeshAgent Agent => GetComponent<UnityEngine.AI.NavMeshAgent>();
    public Vector3 LastKnockback;
    public void Initialize(float speed, float acceleration) { if (Agent != null) Agent.speed = speed; state = NPCState.Idle; }
    public void Warp(Vector3 position) { if (Agent != null) Agent.Warp(position); else transform.position = position; }
    public void SetDestination(Vector3 target) { if (Agent != null) Agent.SetDestination(target); }
    /// <summary>Stand-in: a gun's knockback fells the NPC.</summary>
    public void ServerKnockback(Vector3 force, Vector3 torque) { LastKnockback = force; State = NPCState.EntityDead; }
}
public class PlayerInteract : NetworkBehaviour { Camera _cam; bool _isLocked; float raycastDistance = 3; public LayerMask raycastLayer = -1; float raycastRadius = .1f; void OnInteractEvent(bool pressed) { } }
public class PlayerController : NetworkBehaviour { public bool IsLocked, hasBody = true; public Transform head; }
public class PlayerCustomization : NetworkBehaviour { public readonly List<int> Equipped = new List<int>(); public void ApplyCosmetic(int id) => Equipped.Add(id); public void ClearAllCosmetics() => Equipped.Clear(); void UserCode_RpcClearCategory__CosmeticType(CosmeticType type) => Equipped.RemoveAll(id => CosmeticDataManager.GetCosmeticById(id)?.cosmeticType == type); }
public class PlayerOrgans : NetworkBehaviour { }
public class PlayerProfile : NetworkBehaviour { public ulong steamId; public string playerName = ""; }
public class PlayerOrganData { public bool leftEye = true, rightEye = true, mouth = true, body = true; public PlayerOrgans organsReference; }
public enum OrganType { LeftEye, RightEye, Mouth, Chest }
public class PlayerInventory : NetworkBehaviour { public NetworkBehaviour holdingItem; }
public class QuotaGun : NetworkBehaviour
{
    public PlayerInventory NetworkHolder; public bool isInPocket; public Transform modelTransform;
    float raycastDistance = 100, shootCooldown = .25f; LayerMask rayMask = -1; ParticleSystem muzzleVFX; LineRenderer lineRenderer; FMODUnity.EventReference shootSfx, hitPlayerSfx;
    void UserCode_CmdShootNpc__NPC__Vector3__Vector3(NPC npc, Vector3 direction, Vector3 point) { if (npc != null) npc.ServerKnockback(direction, Vector3.zero); }
    void UserCode_CmdPlayShootEffects__Vector3(Vector3 point) { }
    protected static void InvokeUserCode_CmdShootNpc__NPC__Vector3__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { NetworkServer.spawned.TryGetValue(reader.ReadUInt(), out var id); ((QuotaGun)obj).UserCode_CmdShootNpc__NPC__Vector3__Vector3(id == null ? null : id.GetComponent<NPC>(), reader.ReadVector3(), reader.ReadVector3()); }
    protected static void InvokeUserCode_CmdPlayShootEffects__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { ((QuotaGun)obj).UserCode_CmdPlayShootEffects__Vector3(reader.ReadVector3()); }
}
public enum GameState { BeforeDay, Playing, DuringDay, AfterDay }
public class GameManager : NetworkBehaviour { static GameManager _instance; public BigNumber currentQuota; public GameState state; public int daysPassed, successfulQuota; bool _isTransitioning; int _expectedScenePlayers = 1; HashSet<int> _scenePlayReady = new HashSet<int>(); void Awake() => _instance = this; }
public class MoneyManager : NetworkBehaviour
{
    static MoneyManager _instance;
    public static MoneyManager Instance => _instance;
    void Awake() => _instance = this;
    public BigNumber balance; public int ticketBalance;
    public bool TryChangeBalance(BigNumber delta, PlayerProfile profile, ChangeType type) { if (balance + delta < BigNumber.Zero) return false; balance = balance + delta; return true; }
    public bool TryChangeTicketBalance(int delta) { if (ticketBalance + delta < 0) return false; ticketBalance += delta; return true; }
}
public class SaveData { public string saveName = ""; public int seed, daysPassed, successfulQuota; public BigNumber money; public BigNumber GetMoney() => money; }
public enum ChangeType { Buying, Gambling }
public static class MoneyFormatter { public static string FormatWithDollar(BigNumber value, bool compact) => "$" + value; }
public class SaveManager : NetworkBehaviour
{
    static SaveManager _instance; SaveData currentSaveData; public string CurrentSaveName = ""; public int Saves;
    void Awake() => _instance = this;
    string SaveDirectoryPath => Path.Combine(Application.persistentDataPath, "Saves");
    public void SaveGame() { Saves++; if (currentSaveData == null) return; if (MoneyManager.Instance != null) currentSaveData.money = MoneyManager.Instance.balance; SaveGameDataToFile(currentSaveData); }
    void SaveGameDataToFile(SaveData data) { Directory.CreateDirectory(SaveDirectoryPath); File.WriteAllText(Path.Combine(SaveDirectoryPath, data.saveName + ".json"), JsonUtility.ToJson(data, true)); }
}
public class CasinoFloor : MonoBehaviour { public int floorIndex; }
public class DebtBagMachine : InteractableBase { public int Deposits; public override void ServerOnInteract(PlayerInteract player) => Deposits++; }
public class ElevatorManager : NetworkBehaviour { static ElevatorManager _instance; public bool isTeleporting; public Transform playerSpawnPosition; Transform leftDoor, rightDoor; Collider checkCollider; List<CasinoFloor> allFloors = new List<CasinoFloor>(); void Awake() => _instance = this; }
public class NPCSpawner : NetworkBehaviour { static NPCSpawner _instance; SyncList<NPC> NPCs = new SyncList<NPC>(); public GameObject npcPrefab; void Awake() => _instance = this; public void DestroyAllNPCs() { foreach (var npc in NPCs.ToArray()) if (npc != null) NetworkServer.Destroy(npc.gameObject); NPCs.Clear(); } }
public class NPCSocketAction { public virtual void OnExit(NPC npc, NPCSocket socket) { } }
public class NPCSocket { public NPCSocketAction Action; public NPC Occupant; public void Release() => Occupant = null; }
public class NPCControllerState { public NPCSocket currentSocket; public bool hasEnteredSocket; }
public class NPCController : MonoBehaviour
{
    static NPCController _instance; readonly Dictionary<NPC, NPCControllerState> states = new Dictionary<NPC, NPCControllerState>();
    void Awake() => _instance = this;
    public NPCControllerState GetNPCState(NPC npc) => npc != null && states.TryGetValue(npc, out var state) ? state : null;
    public void RegisterNPC(NPC npc) { if (npc != null && !states.ContainsKey(npc)) states[npc] = new NPCControllerState(); }
    public void UnregisterNPC(NPC npc) { if (npc != null) states.Remove(npc); }
}
public class NPCHolder : MonoBehaviour { }
public class PlayVfxOnEnable : MonoBehaviour { }
public class SpawnableSO : ScriptableObject { public GameObject prefab; }
public class SpawnableSettings : ScriptableObject { public List<SpawnableSO> spawnables = new List<SpawnableSO>(); }
public class NPCCosmeticSelector : MonoBehaviour { public void ApplySelectedPreset() { } }
public class NPCEyes : MonoBehaviour { Transform eyeLeft, eyeRight, headTransform; }
public class NavMeshManager : NetworkBehaviour { static NavMeshManager _instance; void Awake() => _instance = this; void UserCode_RpcInitializeNavMesh() { } }
public class OrganManager : NetworkBehaviour
{
    static OrganManager _instance;
    void Awake() => _instance = this;
    public Dictionary<int, PlayerOrganData> OrganData = new Dictionary<int, PlayerOrganData>();
    public Dictionary<ulong, PlayerOrganData> GetAllOrganDataBySteamId()
    {
        var all = new Dictionary<ulong, PlayerOrganData>();
        foreach (var data in OrganData.Values) { var profile = data.organsReference == null ? null : data.organsReference.GetComponent<PlayerProfile>(); if (profile != null) all[profile.steamId] = data; }
        return all;
    }
    public void ServerToggleOrgan(PlayerOrgans organs, OrganType organ, bool present)
    {
        foreach (var data in OrganData.Values) if (data.organsReference == organs)
            switch (organ) { case OrganType.LeftEye: data.leftEye = present; break; case OrganType.RightEye: data.rightEye = present; break; case OrganType.Mouth: data.mouth = present; break; default: data.body = present; break; }
    }
}
public class CosmeticData : ScriptableObject { public int cosmeticId; public string cosmeticName = "", description = ""; public CosmeticRarity rarity; public CosmeticType cosmeticType; public GameObject cosmeticModel; public Material cosmeticMaterial; }
public class CosmeticLocalization { public static IEnumerator FetchName(int id, Action<string> onName) { var data = CosmeticDataManager.GetCosmeticById(id); onName?.Invoke(data == null ? "" : data.cosmeticName); yield break; } }
public class CosmeticWardrobe : MonoBehaviour { public int Refreshes; public void RefreshPage() => Refreshes++; void SpawnCosmetic(CosmeticData data, Transform parent) { } }
public class CosmeticDataManager : MonoBehaviour
{
    /// <summary>Stand-in only: the game's cosmetic assets, added by the host.</summary>
    public static readonly List<CosmeticData> Catalog = new List<CosmeticData>();
    static Dictionary<int, CosmeticData> _cosmeticCache; static int[] sortedIds = new int[0];
    public static void Initialize() { if (_cosmeticCache != null) return; _cosmeticCache = Catalog.ToDictionary(data => data.cosmeticId); RebuildSortedCosmeticIds(); }
    static void RebuildSortedCosmeticIds() => sortedIds = _cosmeticCache.Keys.OrderBy(id => id).ToArray();
    public static IEnumerable<CosmeticData> GetAllCosmetics() { Initialize(); return _cosmeticCache.Values.ToList(); }
    public static CosmeticData GetCosmeticById(int id) { Initialize(); return _cosmeticCache.TryGetValue(id, out var data) ? data : null; }
    public static int[] GetValidCosmeticIdsSorted() { Initialize(); return (int[])sortedIds.Clone(); }
}
public class CosmeticsUnlockManager : MonoBehaviour
{
    public static CosmeticsUnlockManager Instance { get; private set; }
    public static event Action<int> OnCosmeticUnlocked;
    readonly HashSet<int> unlocked = new HashSet<int>(); public int defaultClothingCosmeticId;
    void Awake() => Instance = this;
    public int GetDefaultClothingCosmeticId() => defaultClothingCosmeticId;
    public bool IsCosmeticUnlocked(int id) => unlocked.Contains(id);
    public void UnlockCosmetic(int id) { if (unlocked.Add(id)) OnCosmeticUnlocked?.Invoke(id); }
}
public class CursorManager : MonoBehaviour
{
    public static CursorManager Instance { get; set; }
    void Awake() => Instance = this;
    public bool IsCursorLocked => Cursor.lockState == CursorLockMode.Locked;
    public bool IsCursorVisible => Cursor.visible;
    public void LockCursor(bool locked) => Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
    public void ShowCursor(bool visible) => Cursor.visible = visible;
}
public static class InputEvents
{
    public static InputLayer ActiveLayer;
    public static Action<Vector2> OnMoveEvent, OnAimEvent;
    public static bool IsCrouchPressed, IsEmoteWheelPressed, IsInteractPressed, IsJumpPressed, IsSprintPressed, IsThrowItemPressed, IsUseItemPressed, IsZoomPressed;
    public static void UpdateCrouch(bool pressed) => IsCrouchPressed = pressed;
    public static void UpdateEmoteWheel(bool pressed) => IsEmoteWheelPressed = pressed;
    public static void UpdateInteract(bool pressed) => IsInteractPressed = pressed;
    public static void UpdateJump(bool pressed) => IsJumpPressed = pressed;
    public static void UpdateSprint(bool pressed) => IsSprintPressed = pressed;
    public static void UpdateThrowItem(bool pressed) => IsThrowItemPressed = pressed;
    public static void UpdateUseItem(bool pressed) => IsUseItemPressed = pressed;
    public static void UpdateZoom(bool pressed) => IsZoomPressed = pressed;
}
public class BaseCursor : MonoBehaviour { Image uiCursorImage; bool useUiCursor; }
public class UICursorSimple : BaseCursor { static UICursorSimple _instance; bool _cursorShouldBeVisible; void Awake() => _instance = this; void Update() => Cursor.visible = _cursorShouldBeVisible; }
public class InteractableBase : NetworkBehaviour
{
    public bool HoldInteract, IsInteractable = true, MeetRequirements = true; public string InteractableName = "", TooltipMessage = "";
    public virtual void ServerOnInteract(PlayerInteract player) { }
    protected static void InvokeUserCode_CmdOnInteract__PlayerInteract(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    { NetworkServer.spawned.TryGetValue(reader.ReadUInt(), out var id); ((InteractableBase)obj).ServerOnInteract(id == null ? null : id.GetComponent<PlayerInteract>()); }
}
public class InteractableEventTrigger : InteractableBase { public UnityEngine.Events.UnityEvent OnInteract = new UnityEngine.Events.UnityEvent(); public override void ServerOnInteract(PlayerInteract player) => OnInteract.Invoke(); }
public class MerchantBuyButton : InteractableBase
{
    MerchantBuyZone buyZone; public string LastFeedback = "";
    long CalculateTotalCost(List<ConsumableItem> items) => items.Sum(item => (long)item.price);
    void RpcPlayFailFeedback() => LastFeedback = "fail";
    void RpcUpdateTooltip(string text) => TooltipMessage = text;
    void RpcUnlockCosmetic(int id) { if (CosmeticsUnlockManager.Instance != null) CosmeticsUnlockManager.Instance.UnlockCosmetic(id); }
    public override void ServerOnInteract(PlayerInteract player)
    {
        var items = buyZone == null ? null : buyZone.GetItemsInZone();
        if (items == null || items.Count == 0) return;
        var money = MoneyManager.Instance; long cost = CalculateTotalCost(items);
        if (money == null || !money.TryChangeTicketBalance((int)-cost)) { RpcPlayFailFeedback(); RpcUpdateTooltip("Not enough tickets"); return; }
        foreach (var item in items) { var gacha = item.GetComponent<GachaSphere>(); if (gacha != null) RpcUnlockCosmetic(gacha.CosmeticId); }
        LastFeedback = "bought";
    }
}
public class MerchantBuyZone : MonoBehaviour
{
    public List<ConsumableItem> GetItemsInZone() { var zone = GetComponent<Collider>(); return UnityEngine.Object.FindObjectsByType<ConsumableItem>(FindObjectsSortMode.None).Where(item => zone != null && zone.bounds.Contains(item.transform.position)).ToList(); }
}
public class Item : InteractableBase { }
public class ConsumableItem : Item { public int price = 10; }
public class GachaSphere : ConsumableItem
{
    public int CosmeticId; public bool isInPocket; public PlayerInventory NetworkHolder; bool randomCosmeticIdOnStart = true; GameObject _spawnedCosmeticModel;
    public bool GetIsBeingHeld() => NetworkHolder != null;
    public void SetCosmeticId(int id) { CosmeticId = id; SpawnCosmeticModel(); }
    void SpawnCosmeticModel() { if (_spawnedCosmeticModel != null) UnityEngine.Object.Destroy(_spawnedCosmeticModel); _spawnedCosmeticModel = new GameObject("Cosmetic " + CosmeticId); _spawnedCosmeticModel.transform.SetParent(transform, false); }
    public void ServerTeleport(Vector3 position) => transform.position = position;
}
public class ItemStamp : MonoBehaviour { }
public class ItemStampManager : MonoBehaviour
{
    static ItemStampManager _instance; readonly Dictionary<GameObject, ItemStamp> instances = new Dictionary<GameObject, ItemStamp>(); public readonly HashSet<GameObject> Purchased = new HashSet<GameObject>();
    void Awake() => _instance = this;
    /// <summary>Stand-in only: records which floor stamp spawned an item instance.</summary>
    public void Register(GameObject instance, ItemStamp stamp) => instances[instance] = stamp;
    public ItemStamp GetStampFromInstance(GameObject instance) => instance != null && instances.TryGetValue(instance, out var stamp) ? stamp : null;
    public void MarkInstancePurchased(GameObject instance) => Purchased.Add(instance);
}
public class EscapeMenu : MonoBehaviour { bool _isOpen; }
public class CustomNetworkManager : NetworkManager { public override void OnClientConnect() => base.OnClientConnect(); }
public class SliderSettingItem { public float min, max = 1, value = 1; }
public class SoundSettings : ScriptableObject { public SliderSettingItem masterVol = new SliderSettingItem(), musicVol = new SliderSettingItem(), sFXVol = new SliderSettingItem(); }

namespace Extensions
{
    /// <summary>The live instance of T in the scene.</summary>
    public static class MonoSingleton<T> where T : MonoBehaviour { public static T Instance => UnityEngine.Object.FindFirstObjectByType<T>(); }
    public static class NetworkSingleton<T> where T : NetworkBehaviour { public static T Instance => UnityEngine.Object.FindFirstObjectByType<T>(); }
}
