/*
 * Keeps one cabinet pose per casino floor index, each with a matching generated fixture, and
 * mirrors those poses on clients. On the host, Tick tracks the active scene handle and finds the
 * single active floor. It derives a NavMesh entrance point outside the elevator doors. It then
 * keeps an existing pose while its fixture passes the wall, clearance, path and sight checks,
 * builds nothing while a native binding is reachable, and otherwise searches the walkable
 * perimeter for a new pose. On clients, Apply rebuilds fixtures from received poses. Reset runs on
 * scene changes and on Dispose, destroying fixtures and the materials this instance created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ItsThePolice.Core;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ItsThePolice
{
    /// <summary>
    /// Owns the GameObjects and materials it creates, so Reset, through Dispose or a scene change,
    /// is what destroys them.
    /// </summary>
    internal sealed class PoliceAtmPlacement : IDisposable
    {
        /// <summary>
        /// Private door fields are read by reflection; if either field is missing, Entrance sees no
        /// doors and keeps waiting.
        /// </summary>
        private static readonly FieldInfo Left = AccessTools.Field(typeof(ElevatorManager), "leftDoor");
        private static readonly FieldInfo Right = AccessTools.Field(typeof(ElevatorManager), "rightDoor");

        /// <summary>
        /// Floor-local pose per floor index. On the host it is filled only from Choose results; on
        /// clients it is filled from the received view.
        /// </summary>
        private readonly Dictionary<int, PoliceAtmPlacementView> poses = new Dictionary<int, PoliceAtmPlacementView>();
        /// <summary>
        /// Generated fixture per floor index, which Ensure keeps matched to the pose of the same
        /// index.
        /// </summary>
        private readonly Dictionary<int, PoliceAtmFixture> fixtures = new Dictionary<int, PoliceAtmFixture>();
        /// <summary>
        /// Keys already warned about, so each waiting reason logs once until its key is removed; -1
        /// is the key for the no-active-floor case.
        /// </summary>
        private readonly HashSet<int> reported = new HashSet<int>();
        /// <summary>
        /// Every material made by Material is kept here so Reset can destroy it along with the
        /// fixtures.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly Action<string> log;
        /// <summary>
        /// -1 means no scene is tracked, so the first Tick in a loaded casino scene resets and, on
        /// the host, creates a scope.
        /// </summary>
        private int sceneHandle = -1;
        /// <summary>
        /// On the host this is a fresh GUID in "N" format for each scene handle. Clients copy
        /// LayoutScope from the view, and any mismatch makes Apply discard its state.
        /// </summary>
        private string scope = "";

        internal PoliceAtmPlacement(Action<string> logger)
        {
            log = logger;
        }

        internal string Scope { get { return scope; } }

        /// <summary>
        /// Lists poses sorted by floor index, but only for floors whose fixture is ready with an
        /// enabled body, so a pose waiting for regeneration is not published. Example: with poses
        /// for floors 3 and 1 and only floor 3 ready, the result has one entry.
        /// </summary>
        internal PoliceAtmPlacementView[] Poses
        {
            get
            {
                var floors = new List<int>(poses.Keys);
                floors.Sort();
                var result = new List<PoliceAtmPlacementView>();
                foreach (var floor in floors)
                {
                    PoliceAtmFixture fixture;
                    if (fixtures.TryGetValue(floor, out fixture) && fixture != null &&
                        fixture.Ready && fixture.Body != null && fixture.Body.enabled)
                        result.Add(poses[floor]);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Passing ensure as false still performs the scene bookkeeping (reset on leaving, new
        /// scope on a new handle) but skips placement.
        /// </summary>
        internal void Tick(IEnumerable<PoliceAtmBinding> native, bool ensure = true)
        {
            Scene scene = SceneManager.GetActiveScene();
            // Leaving or not yet loading the casino scene drops every fixture, pose and warning.
            if (scene.name != "CasinoScene" || !scene.isLoaded)
            {
                Reset();
                return;
            }
            if (sceneHandle != scene.handle)
            {
                Reset();
                sceneHandle = scene.handle;
                // Clients leave scope empty here; Apply supplies it from the host's view.
                if (NetworkServer.active) scope = Guid.NewGuid().ToString("N");
            }
            if (!NetworkServer.active || !ensure) return;

            GameManager game = ChaosBridge.Manager;
            if (game == null || ChaosBridge.ElevatorBusy) return;
            // Null when no floor is active or when more than one is, so placement waits in both
            // cases.
            CasinoFloor floor = ActiveFloor(scene);
            if (floor == null)
            {
                Warn(-1, "waiting for one active native casino floor after the elevator transition");
                return;
            }
            // Clears the floorless warning so it can be logged again the next time the wait
            // recurs.
            reported.Remove(-1);
            Vector3 entrance;
            NavMeshQueryFilter agent;
            if (!Entrance(out entrance, out agent))
            {
                // Without an entrance, the existing fixture is disabled, which also drops it from
                // Poses; its pose is kept for the next tick.
                PoliceAtmFixture waiting;
                if (fixtures.TryGetValue(floor.floorIndex, out waiting) && waiting != null)
                    SetFixtureReady(waiting, false);
                Warn(floor.floorIndex, "waiting for native entrance navigation");
                return;
            }

            PoliceAtmPlacementView pose;
            // A floor with a stored pose is revalidated on every tick instead of being searched
            // again.
            if (poses.TryGetValue(floor.floorIndex, out pose))
            {
                // Recreates the fixture if it is missing or bound to a different floor object;
                // otherwise it only reapplies the local transform.
                Ensure(floor, pose);
                PoliceAtmFixture fixture = fixtures[floor.floorIndex];
                if (FixtureUsable(fixture, entrance, agent))
                {
                    SetFixtureReady(fixture, true);
                    reported.Remove(floor.floorIndex);
                    return;
                }
                // Disabling first removes the old cabinet's collider and carve from the queries
                // that Choose runs, so the same spot can be picked again.
                SetFixtureReady(fixture, false);
                PoliceAtmPlacementView regenerated;
                bool changed = Choose(floor, entrance, agent, out regenerated);
                // On failure, the old pose stays stored but its fixture stays disabled until a
                // later tick succeeds.
                if (!changed)
                {
                    Warn(floor.floorIndex, "regenerated layout is waiting for reachable cabinet space");
                    return;
                }
                poses[floor.floorIndex] = regenerated;
                Ensure(floor, regenerated);
                SetFixtureReady(fixtures[floor.floorIndex], true);
                reported.Remove(floor.floorIndex);
                return;
            }

            // A native machine that is enabled, active, on this floor and passes Usable means no
            // cabinet is built. No pose is stored, so this check runs again on every tick.
            foreach (var atm in native)
                if (atm != null && atm.Floor == floor && atm.Collider != null && atm.Collider.enabled &&
                    atm.Transform != null && atm.Transform.gameObject.activeInHierarchy &&
                    Usable(atm, entrance, agent))
                {
                    reported.Remove(floor.floorIndex);
                    return;
                }

            PoliceAtmPlacementView fallback;
            if (!Choose(floor, entrance, agent, out fallback))
            {
                Warn(floor.floorIndex, "no grounded, clear and reachable cabinet/interaction space yet");
                return;
            }

            // Add is correct here because this branch runs only when no pose exists for the floor.
            poses.Add(floor.floorIndex, fallback);
            Ensure(floor, fallback);
            SetFixtureReady(fixtures[floor.floorIndex], true);
            reported.Remove(floor.floorIndex);
            if (log != null)
                log("ATM ensured on casino floor " + floor.floorIndex + " using a host-verified reachable placement.");
        }

        /// <summary>
        /// Client-side counterpart of Tick: the host returns at once, and a null view clears
        /// everything.
        /// </summary>
        internal void Apply(PoliceAtmView view)
        {
            if (NetworkServer.active) return;
            if (view == null) { Reset(); return; }
            Scene scene = SceneManager.GetActiveScene();
            if (scene.name != "CasinoScene" || !scene.isLoaded) { Reset(); return; }
            // A new scene handle or a different host scope discards all fixtures before the view's
            // scope is adopted.
            if (sceneHandle != scene.handle || scope != view.LayoutScope) { Reset(); sceneHandle = scene.handle; scope = view.LayoutScope; }
            foreach (var pose in view.Placements)
            {
                poses[pose.Floor] = pose;
                // Null when the index is missing or ambiguous; the pose is still stored, but no
                // fixture is built for it.
                CasinoFloor floor = FindFloor(scene, pose.Floor);
                if (floor != null)
                {
                    Ensure(floor, pose);
                    SetFixtureReady(fixtures[floor.floorIndex], true);
                }
            }
            // Keys are copied because Remove changes the dictionary. Fixtures for floors absent
            // from the view are destroyed together with their poses.
            foreach (var floor in new List<int>(fixtures.Keys))
                if (!Contains(view.Placements, floor)) { Remove(floor); poses.Remove(floor); }
        }

        internal IEnumerable<PoliceAtmFixture> Fixtures { get { return fixtures.Values; } }

        private static bool Contains(PoliceAtmPlacementView[] values, int floor)
        {
            foreach (var view in values) if (view.Floor == floor) return true;
            return false;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects, so an inactive floor can
        /// be found. A second floor with the same index returns null rather than picking one.
        /// </summary>
        private static CasinoFloor FindFloor(Scene scene, int index)
        {
            CasinoFloor result = null;
            foreach (var floor in Resources.FindObjectsOfTypeAll<CasinoFloor>())
                if (floor != null && floor.gameObject.scene == scene && floor.floorIndex == index)
                {
                    if (result != null) return null;
                    result = floor;
                }
            return result;
        }

        /// <summary>
        /// Returns the one active floor in the scene, or null when there are none or several.
        /// </summary>
        internal static CasinoFloor ActiveFloor(Scene scene)
        {
            CasinoFloor result = null;
            foreach (var floor in Resources.FindObjectsOfTypeAll<CasinoFloor>())
                if (floor != null && floor.gameObject.scene == scene && floor.gameObject.activeInHierarchy)
                {
                    if (result != null) return null;
                    result = floor;
                }
            return result;
        }

        /// <summary>
        /// Produces a NavMesh point just outside the elevator doors, plus a filter built from the
        /// NPC prefab's agent type with all areas, so later path checks follow NPC walkability. It
        /// fails when the elevator is teleporting or any required piece is missing.
        /// </summary>
        private static bool Entrance(out Vector3 position, out NavMeshQueryFilter filter)
        {
            position = Vector3.zero;
            filter = default(NavMeshQueryFilter);
            ElevatorManager elevator = ChaosBridge.ElevatorField.GetValue(null) as ElevatorManager;
            NPCSpawner spawner = ChaosBridge.Spawner;
            NavMeshAgent agent = spawner == null || spawner.npcPrefab == null
                ? null : spawner.npcPrefab.GetComponent<NavMeshAgent>();
            Transform left = Left == null || elevator == null ? null : Left.GetValue(elevator) as Transform;
            Transform right = Right == null || elevator == null ? null : Right.GetValue(elevator) as Transform;
            if (elevator == null || elevator.isTeleporting || elevator.playerSpawnPosition == null ||
                left == null || right == null || left.parent == null || left.parent != right.parent ||
                agent == null) return false;

            // Example: the doors' parent at (0,0,5) and the spawn at (0,1,3) give (0,-1,2),
            // flattened to (0,0,2) and normalized to (0,0,1). The sampled probe is then (0,0,6.5),
            // snapped within 2 units.
            Vector3 outside = left.parent.position - elevator.playerSpawnPosition.position;
            outside.y = 0f;
            // A horizontal offset under 0.5 units (0.25 squared) gives no usable direction, so the
            // method waits.
            if (outside.sqrMagnitude < 0.25f) return false;
            outside.Normalize();
            filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = ~0 };
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(left.parent.position + outside * 1.5f, out hit, 2f, filter)) return false;
            position = hit.position;
            return true;
        }

        /// <summary>
        /// Tries 12 outward directions at 30° steps. Each probe stands 1.1 units beyond the
        /// collider's larger horizontal half-extent, at entrance height. Example: extents x 0.4 and
        /// z 0.6 give a 1.7 radius. The first spot that is reachable and has a clear view of the
        /// machine succeeds.
        /// </summary>
        private static bool Usable(PoliceAtmBinding atm, Vector3 entrance, NavMeshQueryFilter filter)
        {
            Bounds bounds = atm.Collider.bounds;
            for (int i = 0; i < 12; i++)
            {
                Vector3 outward = Quaternion.Euler(0f, i * 30f, 0f) * Vector3.forward;
                Vector3 probe = bounds.center + outward * (Mathf.Max(bounds.extents.x, bounds.extents.z) + 1.1f);
                probe.y = entrance.y;
                NavMeshHit spot;
                // Spots more than 0.5 units off the NavMesh, or more than 1.25 units above or
                // below the entrance, belong to another level and are skipped.
                if (!NavMesh.SamplePosition(probe, out spot, 0.5f, filter) || Math.Abs(spot.position.y - entrance.y) > 1.25f) continue;
                NavMeshPath path = new NavMeshPath();
                if (!NavMesh.CalculatePath(entrance, spot.position, filter, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                // From eye height, the first thing the ray hits must be the machine or one of its
                // children. The extra 0.1 lets the ray reach the surface.
                Vector3 eye = spot.position + Vector3.up * 1.35f;
                Vector3 interactable = atm.Collider.ClosestPoint(eye);
                RaycastHit ray;
                if (Physics.Raycast(eye, (interactable - eye).normalized, out ray,
                    Vector3.Distance(eye, interactable) + 0.1f, ~0, QueryTriggerInteraction.Collide) &&
                    (ray.collider == atm.Collider || ray.collider.transform.IsChildOf(atm.Transform))) return true;
            }
            return false;
        }

        /// <summary>
        /// Scans the four edges of the walkable bounds in 2-unit steps, inset 1.25 from the
        /// corners. Example: z from 0 to 10 gives a = 1.25, 3.25, 5.25 and 7.25. The first
        /// candidate that passes the wall, ground, stand-point, clearance, sight and path checks
        /// becomes the pose, subject to PoliceAtmPlacementView.Valid.
        /// </summary>
        private static bool Choose(CasinoFloor floor, Vector3 entrance, NavMeshQueryFilter filter, out PoliceAtmPlacementView result)
        {
            result = null;
            Bounds navigation;
            if (!WalkableBounds(entrance.y, out navigation)) return false;
            for (int side = 0; side < 4; side++)
            {
                // Sides 0 and 1 walk along z on the +x and -x edges; sides 2 and 3 walk along x on
                // the +z and -z edges.
                Vector3 outward = side == 0 ? Vector3.right : side == 1 ? Vector3.left : side == 2 ? Vector3.forward : Vector3.back;
                float start = side < 2 ? navigation.min.z : navigation.min.x;
                float end = side < 2 ? navigation.max.z : navigation.max.x;
                for (float a = start + 1.25f; a <= end - 1.25f; a += 2f)
                {
                    Vector3 edge = side < 2
                        ? new Vector3(side == 0 ? navigation.max.x : navigation.min.x, entrance.y, a)
                        : new Vector3(a, entrance.y, side == 2 ? navigation.max.z : navigation.min.z);
                    RaycastHit wallHit;
                    // Casts outward from 3.5 units inside the edge and 1 unit up, reaching up to 8
                    // units, so walls a little inside or outside the NavMesh edge are found.
                    if (!WallHit(floor, edge - outward * 3.5f + Vector3.up, outward, 8f, out wallHit)) continue;
                    // The wall normal points back toward the floor; the cabinet stands 0.5 units
                    // off the wall and faces along it.
                    Vector3 outside = wallHit.normal;
                    outside.y = 0f;
                    outside.Normalize();
                    Vector3 center = wallHit.point + outside * 0.5f;
                    center.y = entrance.y;
                    RaycastHit floorHit;
                    // Casts from 0.8 units above down to 0.8 units below. It rejects slopes with
                    // normal.y under 0.85 and ground belonging to another floor.
                    if (!Physics.Raycast(center + Vector3.up * 0.8f, Vector3.down, out floorHit, 1.6f, ~0,
                        QueryTriggerInteraction.Collide) || floorHit.normal.y < 0.85f ||
                        floorHit.collider.GetComponentInParent<CasinoFloor>() != floor) continue;
                    // A lift of 0.02 keeps the cabinet base just above the ground hit.
                    center.y = floorHit.point.y + 0.02f;
                    NavMeshHit support;
                    // The standing point is 1.4 units in front of the cabinet and must lie within
                    // 1.25 units of the entrance height.
                    if (!NavMesh.SamplePosition(center + outside * 1.4f, out support, 0.5f, filter) ||
                        Math.Abs(support.position.y - entrance.y) > 1.25f) continue;
                    Quaternion rotation = Quaternion.LookRotation(outside);
                    // The first box is a margin around the cabinet. Centered 0.5 units from the
                    // wall, its 0.42 half-depth stops 0.08 units short of the wall, so the wall
                    // itself does not count. The second box checks room for a person at the
                    // standing point.
                    if (Blocked(center + Vector3.up * 1f, new Vector3(0.62f, 0.94f, 0.42f), rotation) ||
                        Blocked(support.position + Vector3.up * 0.9f, new Vector3(0.45f, 0.8f, 0.45f), Quaternion.identity)) continue;
                    Vector3 eye = support.position + Vector3.up * 1.35f;
                    Vector3 target = center + Vector3.up * 1.35f;
                    // Any collider between the eye point and the cabinet face, triggers included,
                    // rejects the spot.
                    if (Physics.Linecast(eye, target, ~0, QueryTriggerInteraction.Collide)) continue;
                    NavMeshPath path = new NavMeshPath();
                    if (!NavMesh.CalculatePath(entrance, support.position, filter, path) || path.status != NavMeshPathStatus.PathComplete) continue;

                    // Stored relative to the floor transform, so clients place the cabinet against
                    // their own copy of the floor.
                    Vector3 local = floor.transform.InverseTransformPoint(center);
                    float yaw = (Quaternion.Inverse(floor.transform.rotation) * rotation).eulerAngles.y;
                    result = new PoliceAtmPlacementView
                    {
                        Key = PoliceAtmPlacementPolicy.Key(floor.floorIndex), Floor = floor.floorIndex,
                        X = local.x, Y = local.y, Z = local.z, Yaw = yaw
                    };
                    return PoliceAtmPlacementView.Valid(result);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the axis-aligned box of NavMesh vertices lying within 1.25 units of the given
        /// height. Any non-finite vertex fails the whole call. So do fewer than 3 qualifying
        /// vertices, or a span under 3 or over 84 units on x or z.
        /// </summary>
        private static bool WalkableBounds(float height, out Bounds bounds)
        {
            bounds = default(Bounds);
            Vector3[] points = NavMesh.CalculateTriangulation().vertices;
            // The triangulation covers the whole NavMesh, and more than 100000 vertices are
            // refused outright.
            if (points == null || points.Length == 0 || points.Length > 100000) return false;
            int count = 0;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (Vector3 point in points)
            {
                if (!FinitePoint(point)) return false;
                if (Math.Abs(point.y - height) > 1.25f) continue;
                // The first qualifying vertex seeds both min and max; later ones widen them.
                if (count++ == 0) { min = max = point; }
                else { min = Vector3.Min(min, point); max = Vector3.Max(max, point); }
            }
            if (count < 3 || max.x - min.x < 3f || max.z - min.z < 3f ||
                max.x - min.x > 84f || max.z - min.z > 84f) return false;
            bounds.SetMinMax(min, max);
            return true;
        }

        /// <summary>
        /// Accepts only enabled, active, non-trigger colliders under this floor whose names match
        /// fixed per-floor patterns. Floor indexes outside 0 to 4 are rejected.
        /// </summary>
        private static bool NativePerimeterWall(Collider body, CasinoFloor floor)
        {
            if (floor == null || floor.floorIndex < 0 || floor.floorIndex > 4 ||
                body == null || !body.enabled || body.isTrigger || !body.gameObject.activeInHierarchy ||
                body.GetComponentInParent<CasinoFloor>() != floor) return false;
            string name = body.name;
            // Box colliders count only when they sit directly under a "Colliders" child of the
            // floor.
            if (body is BoxCollider && body.transform.parent != null && body.transform.parent.name == "Colliders" &&
                body.transform.parent.parent == floor.transform)
            {
                // Substring(6, length - 7) takes the text between "Wall (" and ")". Example: "Wall
                // (12)" has length 9, giving Substring(6, 2) = "12", which lies in 1 to 32.
                if (floor.floorIndex > 0)
                    return name == "Wall" || (name.StartsWith("Wall (", StringComparison.Ordinal) && name.EndsWith(")", StringComparison.Ordinal) &&
                        int.TryParse(name.Substring(6, name.Length - 7), out int index) && index > 0 && index <= 32);
                // Floor 0 uses different names: Back, Front, and Left or Right followed by
                // nothing, "Front" or a number from 1 to 32.
                if (name == "Back" || name == "Front") return true;
                foreach (string side in new[] { "Left", "Right" })
                    if (name.StartsWith(side, StringComparison.Ordinal))
                    {
                        string suffix = name.Substring(side.Length);
                        return suffix == "" || suffix == "Front" ||
                            (int.TryParse(suffix, out int index) && index > 0 && index <= 32);
                    }
                return false;
            }
            MeshCollider mesh = body as MeshCollider;
            if (mesh == null || mesh.sharedMesh == null) return false;
            // Other colliders must be mesh colliders, matched either by collider name or, on
            // floors 1 and 3, by mesh name with a "Walls-Outer" ancestor below the floor.
            if ((floor.floorIndex == 0 && name == "SM_LobbyCasinoWalls") ||
                (floor.floorIndex == 2 && name == "SM_Walls_F2") ||
                (floor.floorIndex == 4 && name == "SM_Walls_4thFloor")) return true;
            string meshName = mesh.sharedMesh.name;
            if ((floor.floorIndex == 1 && (meshName == "SM_Buildings_Wall_5x3_01" || meshName == "SM_Buildings_WallDoorDouble_5x3_01")) ||
                (floor.floorIndex == 3 && (meshName == "SM_Buildings_WallDoorDouble_5x3_01__1_" || meshName == "SM_3rdFloor_Door")))
                for (Transform parent = body.transform.parent; parent != null && parent != floor.transform;
                     parent = parent.parent) if (parent.name == "Walls-Outer") return true;
            return false;
        }

        /// <summary>
        /// Takes the nearest hit, skipping NPCs, players and the ignored subtree. That nearest hit
        /// must itself be a perimeter wall, so anything else in front blocks the result. It also
        /// needs a near-vertical normal (|y| under 0.15) facing back against the cast, with a dot
        /// product over 0.35.
        /// </summary>
        private static bool WallHit(CasinoFloor floor, Vector3 origin, Vector3 outward, float distance, out RaycastHit wall, Transform ignore = null)
        {
            wall = default(RaycastHit);
            float nearest = float.PositiveInfinity;
            foreach (var hit in Physics.RaycastAll(origin, outward, distance, ~0, QueryTriggerInteraction.Collide))
            {
                if (hit.collider == null || (ignore != null && hit.collider.transform.IsChildOf(ignore))) continue;
                if (hit.collider.GetComponentInParent<NPC>() != null || hit.collider.GetComponentInParent<PlayerController>() != null) continue;
                if (hit.distance < nearest) { wall = hit; nearest = hit.distance; }
            }
            // With no hits, nearest stays infinite and this comparison fails.
            return nearest <= distance && NativePerimeterWall(wall.collider, floor) &&
                FinitePoint(wall.point) && FinitePoint(wall.normal) &&
                Math.Abs(wall.normal.y) < 0.15f && Vector3.Dot(wall.normal, -outward) > 0.35f;
        }

        private static bool FinitePoint(Vector3 point)
        {
            return !float.IsNaN(point.x) && !float.IsInfinity(point.x) && !float.IsNaN(point.y) &&
                !float.IsInfinity(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Revalidates a standing cabinet with the same checks Choose applies. These are a
        /// perimeter wall within 0.8 units behind it, with its normal within about 32° of forward
        /// (dot 0.85), clearance around the cabinet, and a stand point 1.4 units in front within
        /// 0.55. There must also be a complete path from the entrance and a clear sight line. The
        /// cabinet's own parts are ignored throughout.
        /// </summary>
        private static bool FixtureUsable(PoliceAtmFixture fixture, Vector3 entrance, NavMeshQueryFilter filter)
        {
            if (fixture == null || fixture.Body == null || !fixture.gameObject.activeInHierarchy) return false;
            Transform tf = fixture.transform;
            RaycastHit wall;
            if (!WallHit(fixture.Floor, tf.position + Vector3.up, -tf.forward, 0.8f, out wall, tf) ||
                Vector3.Dot(wall.normal, tf.forward) < 0.85f) return false;
            if (Blocked(tf.position + Vector3.up, new Vector3(0.62f, 0.94f, 0.42f), tf.rotation, tf)) return false;
            Vector3 probe = tf.position + tf.forward * 1.4f;
            NavMeshHit spot;
            if (!NavMesh.SamplePosition(probe, out spot, 0.55f, filter) || Math.Abs(spot.position.y - tf.position.y) > 1.25f) return false;
            NavMeshPath path = new NavMeshPath();
            if (!NavMesh.CalculatePath(entrance, spot.position, filter, path) || path.status != NavMeshPathStatus.PathComplete) return false;
            Vector3 eye = spot.position + Vector3.up * 1.35f;
            Vector3 target = tf.position + Vector3.up * 1.35f;
            // RaycastAll is used instead of a linecast so the cabinet's own parts, NPCs and
            // players can be skipped; any other hit fails.
            RaycastHit[] sight = Physics.RaycastAll(eye, (target - eye).normalized, Vector3.Distance(eye, target), ~0, QueryTriggerInteraction.Collide);
            foreach (var hit in sight)
                if (hit.collider != null && !hit.collider.transform.IsChildOf(tf) &&
                    hit.collider.GetComponentInParent<NPC>() == null && hit.collider.GetComponentInParent<PlayerController>() == null) return false;
            return true;
        }

        /// <summary>
        /// True when any collider other than the ignored subtree, NPCs or players overlaps the box;
        /// triggers count.
        /// </summary>
        private static bool Blocked(Vector3 point, Vector3 half, Quaternion rotation, Transform ignore = null)
        {
            foreach (var body in Physics.OverlapBox(point, half, rotation, ~0, QueryTriggerInteraction.Collide))
                if (body != null && (ignore == null || !body.transform.IsChildOf(ignore)) &&
                    body.GetComponentInParent<NPC>() == null && body.GetComponentInParent<PlayerController>() == null) return true;
            return false;
        }

        /// <summary>
        /// Ready, the body collider and the NavMesh obstacle are switched together.
        /// Physics.SyncTransforms runs only when one of them actually changed.
        /// </summary>
        private static void SetFixtureReady(PoliceAtmFixture fixture, bool ready)
        {
            bool changed = fixture.Ready != ready || fixture.Body.enabled != ready;
            fixture.Ready = ready; fixture.Body.enabled = ready;
            NavMeshObstacle obstacle = fixture.GetComponent<NavMeshObstacle>();
            if (obstacle != null) { changed = changed || obstacle.enabled != ready; obstacle.enabled = ready; }
            if (changed) Physics.SyncTransforms();
        }

        /// <summary>
        /// Reuses a fixture bound to the same floor object, touching its transform only when the
        /// pose differs. Otherwise it rebuilds from scratch with the collider and obstacle
        /// disabled, leaving the caller to enable them through SetFixtureReady.
        /// </summary>
        private void Ensure(CasinoFloor floor, PoliceAtmPlacementView pose)
        {
            PoliceAtmFixture fixture;
            if (fixtures.TryGetValue(floor.floorIndex, out fixture) && fixture != null && fixture.Floor == floor)
            {
                Vector3 local = new Vector3(pose.X, pose.Y, pose.Z);
                Quaternion rotation = Quaternion.Euler(0f, pose.Yaw, 0f);
                if (fixture.transform.localPosition != local || fixture.transform.localRotation != rotation)
                {
                    fixture.transform.localPosition = local; fixture.transform.localRotation = rotation;
                    Physics.SyncTransforms();
                }
                return;
            }
            // Clears any stale or destroyed entry for this index before building.
            Remove(floor.floorIndex);
            GameObject root = new GameObject("Police supplemental ATM floor " + floor.floorIndex);
            root.transform.SetParent(floor.transform, false);
            root.transform.localPosition = new Vector3(pose.X, pose.Y, pose.Z);
            root.transform.localRotation = Quaternion.Euler(0f, pose.Yaw, 0f);
            PoliceAtmFixture created = root.AddComponent<PoliceAtmFixture>();
            created.Key = pose.Key; created.Floor = floor;
            created.Body = root.AddComponent<BoxCollider>();
            created.Body.center = new Vector3(0f, 1f, 0f);
            created.Body.size = new Vector3(1.05f, 2f, 0.7f);
            created.Body.enabled = false;

            Material black = Material(new Color(0.07f, 0.11f, 0.17f));
            Material glow = Material(new Color(0.2f, 0.75f, 0.86f));
            Material grey = Material(new Color(0.35f, 0.4f, 0.45f));
            Part(root.transform, "ATM cabinet", new Vector3(0f, 1f, 0f), new Vector3(1.05f, 2f, 0.7f), black);
            Part(root.transform, "ATM screen", new Vector3(0f, 1.45f, 0.36f), new Vector3(0.74f, 0.47f, 0.025f), glow);
            Part(root.transform, "ATM keypad", new Vector3(0f, 0.91f, 0.4f), new Vector3(0.58f, 0.18f, 0.16f), grey);
            Part(root.transform, "ATM cash slot", new Vector3(0f, 0.56f, 0.36f), new Vector3(0.64f, 0.075f, 0.03f), glow);

            // The carve matches the body box, and carveOnlyStationary applies it only while the
            // cabinet does not move.
            NavMeshObstacle carve = root.AddComponent<NavMeshObstacle>();
            carve.shape = NavMeshObstacleShape.Box; carve.center = created.Body.center;
            carve.size = created.Body.size; carve.carving = true; carve.carveOnlyStationary = true;
            carve.enabled = false;
            fixtures[floor.floorIndex] = created;
        }

        /// <summary>
        /// Falls back through three shaders and throws if none is found. Each call makes a new
        /// material, so every rebuild adds three entries until Reset.
        /// </summary>
        private Material Material(Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Color");
            if (shader == null) throw new InvalidOperationException("ATM cabinet shader is unavailable.");
            Material result = new Material(shader) { color = color };
            materials.Add(result);
            return result;
        }

        private static void Part(Transform root, string name, Vector3 point, Vector3 size, Material material)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = name; cube.transform.SetParent(root, false);
            cube.transform.localPosition = point; cube.transform.localScale = size;
            cube.GetComponent<Renderer>().sharedMaterial = material;
            Collider collider = cube.GetComponent<Collider>();
            // Destroy is deferred, so the collider is disabled first to keep it out of physics
            // queries for the rest of the frame.
            if (collider != null) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
        }

        /// <summary>
        /// Logs a reason only the first time its key is added; floor -1 uses the floorless message.
        /// </summary>
        private void Warn(int floor, string reason)
        {
            if (!reported.Add(floor)) return;
            if (log != null) log((floor < 0 ? "ATM placement waiting: " : "ATM placement waiting on casino floor " + floor + ": ") + reason + ".");
        }

        private void Remove(int floor)
        {
            PoliceAtmFixture fixture;
            // Deactivates first because Destroy takes effect later, so the fixture stops affecting
            // anything immediately.
            if (fixtures.TryGetValue(floor, out fixture) && fixture != null) { fixture.gameObject.SetActive(false); UnityEngine.Object.Destroy(fixture.gameObject); }
            fixtures.Remove(floor);
        }

        private void Reset()
        {
            // Keys are copied because Remove changes the dictionary; sceneHandle -1 makes the next
            // casino Tick start fresh.
            foreach (int floor in new List<int>(fixtures.Keys)) Remove(floor);
            poses.Clear(); reported.Clear(); scope = ""; sceneHandle = -1;
            foreach (var material in materials) if (material != null) UnityEngine.Object.Destroy(material);
            materials.Clear();
        }

        public void Dispose() { Reset(); }
    }
}

/*
 * Just before the ground-floor walking-map build runs, widens the manager's NavMesh surface to a
 * box around the two lift-side cash machines and adds layer 0 to its mask, then puts the old
 * settings back when the build ends, even if it throws. Prepare checks the scene, game state,
 * network and surface setup and returns null to leave the build unchanged. Otherwise it measures
 * the box with GroundVolume, applies it and returns a Lease holding original and applied values.
 * Restore reverts each setting only while it still holds the applied value. PoliceAtmBinding
 * groups one cash machine's key, transform, floor, collider and bank.
 */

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
        private static void Prefix(NavMeshManager __instance, out Lease __state) { __state = PrepareLease(__instance); }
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

        internal static Lease PrepareLease(NavMeshManager manager)
        {
            Scene scene = SceneManager.GetActiveScene();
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
            LayerMask combined = original | 1;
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
