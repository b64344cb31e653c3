/*
 * Picks, for a wave of officer ids and a wanted player, one NavMesh position per officer just
 * outside the casino elevator's doorway on its single active floor. TryResolve checks the target
 * and the wave, then reads the elevator's private door, collider and floor fields by reflection.
 * It finds the unique active floor and its NPC holder and takes the outward direction from the
 * player spawn point toward the door frame. It then searches a fixed grid of depths and lanes for
 * points that stay inside the entrance box, keep apart from earlier picks and have a complete path
 * to the player. Any failed check returns false through Wait with a reason and leaves entry null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ItsThePolice
{
    // Deterministic, fail-closed elevator entry. This class never opens doors,
    // invokes native animations, or moves players.
    internal static class PoliceElevatorSpawn
    {
        /// <summary>
        /// Entrance box measured from the door frame: up to 3.6 outward along the facing direction,
        /// 2.4 to either side, and 1.25 vertically; WithinEntrance enforces it.
        /// </summary>
        internal const float MaximumOutward = 3.6f, MaximumSideways = 2.4f,
            MaximumHeightDifference = 1.25f;
        /// <summary>
        /// SampleRadius limits how far a candidate may snap to the NavMesh and also lets a hit sit
        /// that far behind the doorway; separation is compared squared (1.18² ≈ 1.39).
        /// </summary>
        private const float SampleRadius = 0.55f, MinimumOfficerSeparation = 1.18f;
        /// <summary>
        /// Depths are tried nearest first; the last, 3.59, keeps the unsnapped candidate just
        /// inside MaximumOutward.
        /// </summary>
        private static readonly float[] Depths = { 0f, .6f, 1.2f, 1.8f, 2.4f, 3f, 3.59f };
        /// <summary>
        /// Inner lanes come before outer lanes, alternating sides; the outer ±1.8 stays within
        /// MaximumSideways 2.4.
        /// </summary>
        private static readonly float[] Lanes = { -.6f, .6f, -1.8f, 1.8f };
        /// <summary>
        /// Reaches public and private instance fields; a field that cannot be found gives a null
        /// FieldInfo, and TryResolve then holds the entry.
        /// </summary>
        private const BindingFlags NativeFieldFlags = BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly FieldInfo LeftDoorField =
            typeof(ElevatorManager).GetField("leftDoor", NativeFieldFlags);
        private static readonly FieldInfo RightDoorField =
            typeof(ElevatorManager).GetField("rightDoor", NativeFieldFlags);
        private static readonly FieldInfo CheckColliderField =
            typeof(ElevatorManager).GetField("checkCollider", NativeFieldFlags);
        private static readonly FieldInfo FloorsField =
            typeof(ElevatorManager).GetField("allFloors", NativeFieldFlags);

        /// <summary>
        /// Returns true only when every officer in the wave gets a position; on success reason
        /// stays empty.
        /// </summary>
        internal static bool TryResolve(PlayerController target, int[] officerIds,
            out PoliceElevatorEntry entry, out string reason)
        {
            entry = null;
            reason = "";
            // Waves of 1 to 12 officers are accepted.
            if (target == null || !target.gameObject.activeInHierarchy ||
                !Finite(target.transform.position) || officerIds == null ||
                officerIds.Length == 0 || officerIds.Length > 12)
                return Wait(out reason,
                    "the wanted player or wave is unavailable.");
            // Ids must be positive and distinct, so {3, 3} fails on the second Add; positive ids
            // also keep id % 4 non-negative for the lane rotation.
            var ids = new HashSet<int>();
            foreach (var id in officerIds)
                if (id <= 0 || !ids.Add(id))
                    return Wait(out reason, "the officer wave is invalid.");

            // The elevator manager is read from a static field, so GetValue takes null.
            var manager = ChaosBridge.ElevatorField == null ? null :
                ChaosBridge.ElevatorField.GetValue(null) as ElevatorManager;
            if (SceneManager.GetActiveScene().name != "CasinoScene" || manager == null ||
                !manager.gameObject.activeInHierarchy ||
                manager.gameObject.scene != SceneManager.GetActiveScene())
                return Wait(out reason, "the current casino elevator is unavailable.");
            if (manager.isTeleporting)
                return Wait(out reason, "the elevator is changing floors.");

            if (LeftDoorField == null || RightDoorField == null ||
                CheckColliderField == null || FloorsField == null)
                return Wait(out reason, "the native elevator entrance fields are unavailable.");
            var leftDoor = LeftDoorField.GetValue(manager) as Transform;
            var rightDoor = RightDoorField.GetValue(manager) as Transform;
            var collider = CheckColliderField.GetValue(manager) as Collider;
            var floors = FloorsField.GetValue(manager) as List<CasinoFloor>;
            // Every reference must belong to this manager's hierarchy, and the check collider must
            // sit on the manager's own transform.
            if (manager.playerSpawnPosition == null || leftDoor == null ||
                rightDoor == null || collider == null || !collider.enabled ||
                !manager.playerSpawnPosition.IsChildOf(manager.transform) ||
                !leftDoor.IsChildOf(manager.transform) || !rightDoor.IsChildOf(manager.transform) ||
                collider.transform != manager.transform)
                return Wait(out reason, "the native elevator entrance references are incomplete.");
            if (floors == null || floors.Count == 0 || floors.Count > 16)
                return Wait(out reason, "the elevator's casino floor list is unavailable.");
            CasinoFloor floor = null;
            // Fails as soon as a second active floor appears or an active floor belongs to another
            // scene, so exactly one active floor survives.
            foreach (var candidate in floors)
            {
                if (candidate != null && candidate.gameObject.activeInHierarchy)
                {
                    if (candidate.gameObject.scene != manager.gameObject.scene ||
                        floor != null)
                        return Wait(out reason, "the active casino floor is ambiguous.");
                    floor = candidate;
                }
            }
            if (floor == null)
                return Wait(out reason, "the elevator has no active casino floor.");
            // Inactive holders are included, so a lone inactive holder fails the first branch and
            // cannot fall back to the floor itself.
            var holders = floor.GetComponentsInChildren<NPCHolder>(true);
            Transform holder;
            if (holders != null && holders.Length == 1 && holders[0] != null &&
                holders[0].gameObject.activeInHierarchy) holder = holders[0].transform;
            // The ground floor uses the casino itself as its native NPC holder when no
            // separate floor-owned holder exists. Elsewhere the holder must be explicit.
            else if (floor.floorIndex == 0 && holders != null && holders.Length == 0)
                holder = floor.transform;
            else
                return Wait(out reason, "the active casino floor has no unique native NPC holder.");

            // The door frame is the shared parent of both doors, and its position becomes the
            // doorway origin.
            var frame = leftDoor.parent;
            if (frame == null || frame != rightDoor.parent || !frame.IsChildOf(manager.transform))
                return Wait(out reason, "the elevator door frame cannot be identified.");
            var doorway = frame.position;
            var spawnSource = manager.playerSpawnPosition.position;
            // Horizontal vector from the player spawn point out to the frame, accepted for lengths
            // 0.5 to 15. Example: spawn (0,0,0) and frame (0,0,2) give outward (0,0,1) and
            // sideways Cross(up, outward) = (1,0,0).
            var outward = doorway - spawnSource; outward.y = 0f;
            if (!Finite(doorway) || !Finite(spawnSource) || !Finite(outward) ||
                outward.sqrMagnitude < 0.25f || outward.sqrMagnitude > 225f)
                return Wait(out reason, "the native elevator doorway geometry is invalid.");
            outward.Normalize();
            var sideways = Vector3.Cross(Vector3.up, outward).normalized;

            var spawner = ChaosBridge.Spawner;
            var agentPrefab = spawner == null || spawner.npcPrefab == null ? null :
                spawner.npcPrefab.GetComponent<NavMeshAgent>();
            if (agentPrefab == null)
                return Wait(out reason, "the native officer navigation type is unavailable.");
            // The filter uses the NPC prefab's agent type so snapping and paths match the officer
            // agents; area mask -1 allows every area.
            var filter = new NavMeshQueryFilter { agentTypeID = agentPrefab.agentTypeID, areaMask = -1 };
            NavMeshHit targetHit;
            // The player must snap within 1.5 units and lie within the height tolerance of both
            // itself and the doorway, which ties the player to the elevator's floor.
            if (!NavMesh.SamplePosition(target.transform.position, out targetHit, 1.5f, filter) ||
                !Finite(targetHit.position) || Math.Abs(targetHit.position.y - target.transform.position.y) >
                MaximumHeightDifference || Math.Abs(targetHit.position.y - doorway.y) >
                MaximumHeightDifference)
                return Wait(out reason, "the wanted player has no reachable navigation on the elevator's active floor.");

            // Positions fill in wave order, and Separated checks only indices 0..k-1.
            var selected = new Vector3[officerIds.Length];
            var path = new NavMeshPath();
            for (int k = 0; k < officerIds.Length; k++)
            {
                bool found = false;
                for (int depthIndex = 0; depthIndex < Depths.Length && !found; depthIndex++)
                {
                    // Example of the rotation: id 6 gives 6 % 4 = 2, so lanes are tried in the
                    // order 2, 3, 0, 1, that is -1.8, 1.8, -0.6, 0.6.
                    for (int laneIndex = 0; laneIndex < Lanes.Length && !found; laneIndex++)
                    {
                        // The officer id picks the starting lane; trying every lane keeps a
                        // blocked first slot from rejecting an otherwise valid entry.
                        int lane = (laneIndex + officerIds[k] % Lanes.Length) % Lanes.Length;
                        var desired = doorway + outward * Depths[depthIndex] + sideways * Lanes[lane];
                        NavMeshHit hit;
                        // A candidate is kept only if it snaps, stays in the box, keeps its
                        // spacing and has a complete path to the player; the path object is reused
                        // across tries.
                        if (NavMesh.SamplePosition(desired, out hit, SampleRadius, filter) &&
                            WithinEntrance(hit.position, doorway, outward, sideways) &&
                            Separated(hit.position, selected, k) &&
                            NavMesh.CalculatePath(hit.position, targetHit.position, filter, path) &&
                            path.status == NavMeshPathStatus.PathComplete)
                        { selected[k] = hit.position; found = true; }
                    }
                }
                // One officer without a spot rejects the whole wave; no partial entry is returned.
                if (!found) return Wait(out reason,
                    "the elevator doorway has no complete, reachable entry for the whole officer wave.");
            }
            entry = new PoliceElevatorEntry
            {
                Holder = holder,
                FloorIndex = floor.floorIndex,
                Positions = selected,
                Rotation = Quaternion.LookRotation(outward)
            };
            return true;
        }
        /// <summary>
        /// Projects the offset onto the outward and sideways axes. Example: a point 0.3 behind the
        /// doorway has depth -0.3 and passes, while -0.6 fails.
        /// </summary>
        internal static bool WithinEntrance(Vector3 position, Vector3 doorway, Vector3 outward, Vector3 sideways)
        {
            if (!Finite(position)) return false;
            var delta = position - doorway;
            var depth = Vector3.Dot(delta, outward);
            return depth >= -SampleRadius && depth <= MaximumOutward &&
                Math.Abs(Vector3.Dot(delta, sideways)) <= MaximumSideways &&
                Math.Abs(delta.y) <= MaximumHeightDifference;
        }
        private static bool Separated(Vector3 position, Vector3[] positions, int count)
        {
            for (int k = 0; k < count; k++)
            {
                var difference = position - positions[k];
                if (difference.sqrMagnitude < MinimumOfficerSeparation * MinimumOfficerSeparation)
                    return false;
            }
            return true;
        }
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
        /// <summary>
        /// Always returns false, so callers can return Wait(...) directly.
        /// </summary>
        private static bool Wait(out string reason, string detail)
        {
            reason = "Police entry held: " + detail;
            return false;
        }
    }
}
