/*
 * Just before the ground-floor walking-map build runs, widens the manager's NavMesh surface to a
 * box around the two lift-side cash machines and adds layer 0 to its mask, then puts the old
 * settings back when the build ends, even if it throws. Prepare checks the scene, game state,
 * network and surface setup and returns null to leave the build unchanged. Otherwise it measures
 * the box with GroundVolume, applies it and returns a Lease holding original and applied values.
 * Restore reverts each setting only while it still holds the applied value. PoliceAtmBinding
 * groups one cash machine's key, transform, floor, collider and bank.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using ChaosNight;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using ItsThePolice.Core;

namespace ItsThePolice
{
    internal sealed class PoliceAtmBinding
    {
        internal string Key, LegacyKey;
        internal Transform Transform;
        internal CasinoFloor Floor;
        internal Collider Collider;
        internal DebtBagMachine Bank;
        /// <summary>
        /// Centred on the collider's bounds in x and z, and 0.38 units above their top;
        /// Vector3.zero when there is no collider.
        /// </summary>
        internal Vector3 LabelPoint { get { return Collider == null ? Vector3.zero : new Vector3(Collider.bounds.center.x, Collider.bounds.max.y + 0.38f, Collider.bounds.center.z); } }
    }

    [HarmonyPatch]
    internal static class PoliceGroundAtmNavigation
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(NavMeshManager), "UserCode_RpcInitializeNavMesh"); }
        /// <summary>
        /// Harmony passes the returned Lease through __state to Finalizer; a null lease means
        /// nothing was changed.
        /// </summary>
        private static void Prefix(NavMeshManager __instance, out Lease __state) { __state = Prepare(__instance); }
        /// <summary>
        /// Runs whether or not the build threw, and returns the exception unchanged, so the restore
        /// never swallows an error.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Lease __state) { Restore(__state); return __exception; }
        /// <summary>
        /// Looked up by name, so every surface property below is null when the type cannot be
        /// found, and Prepare then gives up.
        /// </summary>
        private static readonly Type SurfaceType = AccessTools.TypeByName("Unity.AI.Navigation.NavMeshSurface");
        private static readonly FieldInfo ManagerInstance = AccessTools.Field(typeof(NavMeshManager), "_instance");
        private static readonly PropertyInfo Mask = SurfaceType == null ? null : AccessTools.Property(SurfaceType, "layerMask");
        private static readonly PropertyInfo Collection = SurfaceType == null ? null : AccessTools.Property(SurfaceType, "collectObjects");
        private static readonly PropertyInfo Size = SurfaceType == null ? null : AccessTools.Property(SurfaceType, "size");
        private static readonly PropertyInfo Center = SurfaceType == null ? null : AccessTools.Property(SurfaceType, "center");
        private static readonly PropertyInfo Agent = SurfaceType == null ? null : AccessTools.Property(SurfaceType, "agentTypeID");
        private static readonly PropertyInfo Geometry = SurfaceType == null ? null : AccessTools.Property(SurfaceType, "useGeometry");
        private static readonly FieldInfo LeftDoor = AccessTools.Field(typeof(ElevatorManager), "leftDoor");
        private static readonly FieldInfo RightDoor = AccessTools.Field(typeof(ElevatorManager), "rightDoor");

        internal static Lease Prepare(NavMeshManager manager)
        {
            Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            GameManager game = ChaosBridge.Manager;
            // Acts only for the registered singleton manager, while a server or client is active,
            // in a loaded CasinoScene during play, and only if every reflected member was found.
            if (manager == null || !manager.gameObject.activeInHierarchy || ManagerInstance == null ||
                !object.ReferenceEquals(ManagerInstance.GetValue(null), manager) ||
                (!NetworkServer.active && !NetworkClient.active) || scene.name != "CasinoScene" ||
                !scene.isLoaded || game == null || game.state != GameState.Playing || SurfaceType == null ||
                Mask == null || Collection == null || Size == null || Center == null || Agent == null || Geometry == null) return null;
            CasinoFloor floor = PoliceAtmPlacement.ActiveFloor(scene);
            if (floor == null || floor.floorIndex != 0) return null;
            var surface = manager.GetComponent(SurfaceType);
            var spawner = ChaosBridge.Spawner;
            NavMeshAgent prefab = spawner == null || spawner.npcPrefab == null ? null : spawner.npcPrefab.GetComponent<NavMeshAgent>();
            // Requires unit world scale, so local box sizes equal world sizes, and the surface's
            // agent type must match the NPC prefab's. It must also build from physics colliders
            // with collectObjects at 0, the value this patch replaces.
            if (surface == null || surface.transform.lossyScale != Vector3.one || prefab == null ||
                (int)Agent.GetValue(surface, null) != prefab.agentTypeID ||
                (NavMeshCollectGeometry)Geometry.GetValue(surface, null) != NavMeshCollectGeometry.PhysicsColliders ||
                Convert.ToInt32(Collection.GetValue(surface, null)) != 0) return null;

            Bounds measured;
            if (!GroundVolume(floor, out measured)) return null;
            LayerMask original = (LayerMask)Mask.GetValue(surface, null);
            // Setting bit 0 adds layer 0, where the Ground collider must sit, to whatever layers
            // were already collected.
            LayerMask combined = (LayerMask)(((int)original) | 1);
            Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, so the eight values visit
            // every corner; for example i = 5 (binary 101) gives max.x, min.y, max.z. The
            // local-space box enclosing them covers the world box even if the surface is rotated.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) == 0 ? measured.min.x : measured.max.x,
                    (i & 2) == 0 ? measured.min.y : measured.max.y, (i & 4) == 0 ? measured.min.z : measured.max.z);
                Vector3 point = surface.transform.InverseTransformPoint(corner);
                min = Vector3.Min(min, point); max = Vector3.Max(max, point);
            }
            Vector3 size = max - min, center = (min + max) * 0.5f;
            // Caps the box at 64 by 16 by 64 units; an empty, non-finite or larger box leaves the
            // build untouched.
            if (!Finite(size) || !Finite(center) || size.x <= 0f || size.y <= 0f || size.z <= 0f ||
                size.x > 64f || size.y > 16f || size.z > 64f) return null;
            // Value 1 for collectObjects is the package's Volume mode, so only objects inside the
            // new size and center box are collected.
            Lease lease = new Lease { Surface = surface, OriginalMask = original, AppliedMask = combined,
                OriginalCollection = Collection.GetValue(surface, null), AppliedCollection = Enum.ToObject(Collection.PropertyType, 1),
                OriginalSize = (Vector3)Size.GetValue(surface, null), OriginalCenter = (Vector3)Center.GetValue(surface, null),
                AppliedSize = size, AppliedCenter = center };
            // If any setter throws, Restore reverts those already applied before the exception
            // goes on.
            try { Mask.SetValue(surface, combined, null); Size.SetValue(surface, size, null); Center.SetValue(surface, center, null); Collection.SetValue(surface, lease.AppliedCollection, null); return lease; }
            catch { Restore(lease); throw; }
        }

        /// <summary>
        /// Succeeds only if all of these hold: both lift doors share one parent under the elevator,
        /// there is exactly one active layer-0 Ground box under a Colliders parent, and exactly two
        /// cash-machine mesh colliders lie within 40 units of the door parent.
        /// </summary>
        private static bool GroundVolume(CasinoFloor floor, out Bounds volume)
        {
            volume = default(Bounds);
            var elevator = ChaosBridge.ElevatorField.GetValue(null) as ElevatorManager;
            Transform left = LeftDoor == null || elevator == null ? null : LeftDoor.GetValue(elevator) as Transform,
                right = RightDoor == null || elevator == null ? null : RightDoor.GetValue(elevator) as Transform;
            if (elevator == null || elevator.gameObject.scene != floor.gameObject.scene || elevator.playerSpawnPosition == null ||
                left == null || right == null || left.parent == null || left.parent != right.parent ||
                !left.IsChildOf(elevator.transform) || !right.IsChildOf(elevator.transform)) return false;
            Vector3 reference = left.parent.position;
            if (!Finite(reference)) return false;
            BoxCollider sentinel = null;
            foreach (var candidate in floor.GetComponentsInChildren<BoxCollider>(false))
            {
                if (candidate == null || !candidate.enabled || candidate.isTrigger || candidate.gameObject.layer != 0 ||
                    candidate.name != "Ground" || candidate.transform.parent == null || candidate.transform.parent.name != "Colliders") continue;
                // A second matching Ground collider makes the match ambiguous, so the whole
                // measure fails.
                if (sentinel != null) return false;
                sentinel = candidate;
            }
            // The Ground top must lie within 1.25 units of the doors' height, tying that collider
            // to the lift's floor.
            if (sentinel == null || Math.Abs(sentinel.bounds.max.y - reference.y) > 1.25f) return false;
            // Starting at the door parent with zero size makes the box include the lift as well as
            // both machines.
            volume = new Bounds(reference, Vector3.zero);
            int accepted = 0;
            foreach (var collider in floor.GetComponentsInChildren<MeshCollider>(false))
            {
                if (collider == null || !collider.enabled || collider.isTrigger || collider.sharedMesh == null ||
                    collider.sharedMesh.name != "SM_Prop_ATM_01_Convex" || (collider.name != "SM_Prop_ATM_01" && !collider.name.StartsWith("SM_Prop_ATM_01 (", StringComparison.Ordinal))) continue;
                if (!Finite(collider.bounds.center) || Vector3.Distance(collider.bounds.center, reference) > 40f) return false;
                volume.Encapsulate(collider.bounds); accepted++;
            }
            // Exactly two machines must be found; one or three fails.
            if (accepted != 2) return false;
            Vector3 minimum = volume.min, maximum = volume.max;
            // Pads 8 units on each side in x and z. For example, machines from x = 10 to 14 with
            // the doors at x = 12 give x = 2 to 22, a width of 20.
            minimum.x -= 8f; minimum.z -= 8f; maximum.x += 8f; maximum.z += 8f;
            // Height is set from the Ground top alone, 2 below to 6 above, a total of 8 that stays
            // under the 16-unit cap.
            minimum.y = sentinel.bounds.max.y - 2f; maximum.y = sentinel.bounds.max.y + 6f;
            volume.SetMinMax(minimum, maximum);
            return Finite(volume.center) && Finite(volume.size) && volume.size.x <= 64f && volume.size.z <= 64f;
        }

        internal static void Restore(Lease lease)
        {
            if (lease == null || lease.Surface == null) return;
            var surface = lease.Surface;
            RestoreSetting(Mask, surface, lease.AppliedMask, lease.OriginalMask);
            RestoreSetting(Collection, surface, lease.AppliedCollection, lease.OriginalCollection);
            RestoreSetting(Size, surface, lease.AppliedSize, lease.OriginalSize);
            RestoreSetting(Center, surface, lease.AppliedCenter, lease.OriginalCenter);
        }
        private static void RestoreSetting(PropertyInfo property, Component surface, object applied, object original)
        {
            // A value changed by other code during the build is left alone, and a failure here is
            // ignored so the other settings are still restored.
            try { if (Equals(property.GetValue(surface, null), applied)) property.SetValue(surface, original, null); }
            catch { }
        }
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Holds the surface and each setting's value before and after Prepare changed it, so
        /// Restore can compare and revert.
        /// </summary>
        internal sealed class Lease { internal Component Surface; internal object OriginalCollection, AppliedCollection; internal LayerMask OriginalMask, AppliedMask; internal Vector3 OriginalSize, OriginalCenter, AppliedSize, AppliedCenter; }
    }
}
