// Stand-in for the game's own assembly (Assembly-CSharp): plain classes holding the state src/
// reads, with the members src/ calls or looks up by name.
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public enum CosmeticType { Hat, Headwear, Glasses, Sunglasses, TacticalGoggles, Masks, Mustache, FacialHair, Tie, Clothing, PoliceCap }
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
    public void ServerKnockback(Vector3 force, Vector3 torque) { LastKnockback = force; }
}
public class PlayerInteract : NetworkBehaviour { Camera _cam; bool _isLocked; float raycastDistance = 3; public LayerMask raycastLayer = -1; float raycastRadius = .1f; void OnInteractEvent(bool pressed) { } }
public class PlayerController : NetworkBehaviour { public bool IsLocked, hasBody = true; public Transform head; }
public class PlayerCustomization : NetworkBehaviour { }
public class PlayerOrganData : NetworkBehaviour { public bool leftEye = true, rightEye = true, mouth = true, body = true; public PlayerOrganData organsReference; }
public class PlayerInventory : NetworkBehaviour { public NetworkBehaviour holdingItem; }
public class QuotaGun : NetworkBehaviour { public PlayerInventory NetworkHolder; public bool isInPocket; public Transform modelTransform; }
public enum GameState { BeforeDay, Playing, DuringDay, AfterDay }
public class GameManager : NetworkBehaviour { static GameManager _instance; public BigNumber currentQuota; public GameState state; public int daysPassed, successfulQuota; }
public class MoneyManager : NetworkBehaviour
{
    static MoneyManager _instance;
    public static MoneyManager Instance => _instance;
    public BigNumber balance; public int ticketBalance;
    public bool TryChangeTicketBalance(int delta) { if (ticketBalance + delta < 0) return false; ticketBalance += delta; return true; }
}
public class SaveData { public string saveName = ""; public int seed, daysPassed, successfulQuota; public BigNumber money; public BigNumber GetMoney() => money; }
public class SaveManager : NetworkBehaviour { static SaveManager _instance; SaveData currentSaveData; public string CurrentSaveName = ""; public int Saves; public void SaveGame() => Saves++; }
public class CasinoFloor : MonoBehaviour { public int floorIndex; }
public class DebtBagMachine : NetworkBehaviour { }
public class ElevatorManager : NetworkBehaviour { static ElevatorManager _instance; public bool isTeleporting; public Transform playerSpawnPosition; }
public class NPCSpawner : NetworkBehaviour { static NPCSpawner _instance; SyncList<NPC> NPCs = new SyncList<NPC>(); public GameObject npcPrefab; }
public class NPCController : MonoBehaviour { static NPCController _instance; }
public class NPCCosmeticSelector : MonoBehaviour { }
public class NPCEyes : MonoBehaviour { }
public class NavMeshManager : NetworkBehaviour { static NavMeshManager _instance; }
public class OrganManager : NetworkBehaviour { static OrganManager _instance; }
public class CosmeticData : ScriptableObjectBase { }
public class ScriptableObjectBase : UnityEngine.Object { }
public class CosmeticLocalization { }
public class CosmeticWardrobe : MonoBehaviour { }
public class CosmeticDataManager : MonoBehaviour { }
public class CursorManager : MonoBehaviour
{
    public static CursorManager Instance { get; set; }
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
public class UICursorSimple : MonoBehaviour { }
public class InteractableBase : NetworkBehaviour { public bool HoldInteract, IsInteractable = true, MeetRequirements = true; public string InteractableName = "", TooltipMessage = ""; }
public class InteractableEventTrigger : InteractableBase { }
public class MerchantBuyButton : InteractableBase { }
public class MerchantBuyZone : MonoBehaviour { }
public class GachaSphere : InteractableBase { public int CosmeticId; public bool isInPocket, IsInteractable = true; public PlayerInventory NetworkHolder; public bool GetIsBeingHeld() => NetworkHolder != null; public void SetCosmeticId(int id) => CosmeticId = id; }
public class ItemStamp : MonoBehaviour { }
public class ItemStampManager : MonoBehaviour { static ItemStampManager _instance; }
public class EscapeMenu : MonoBehaviour { bool _isOpen; }
public class CustomNetworkManager : NetworkManager { }
public class ConsumableItem : UnityEngine.Object { }
public class SoundSettings : UnityEngine.Object { }
public class SliderSettingItem : MonoBehaviour { }

namespace GameLogic { public class NetworkSoundManager : NetworkBehaviour { } }
namespace GameLogic.Items { internal static class Placeholder { } }
namespace Cosmos { internal static class Placeholder { } }
namespace GameLogicEntities.MarbleArenaV2 { internal static class Placeholder { } }
namespace UI.MarbleV2 { internal static class Placeholder { } }
