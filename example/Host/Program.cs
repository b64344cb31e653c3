// Example host: does BepInEx's and the game's part on the stand-ins. It writes the stand-ins'
// hashes into the plug-in's config, registers the Chaos Night stand-in in the chainloader, loads
// PolicePlugin (Awake), then runs frames and plays the game's part from typed commands.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ItsThePolice;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    /// <summary>
    /// Hashes the whole file that the type's assembly was loaded from and returns the SHA-256 as 64
    /// lowercase hex characters, so each value written into the config depends on the assembly file
    /// that defines the type.
    /// </summary>
    static string Hash(Type type) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(type.Assembly.Location))).ToLowerInvariant();

    /// <summary>
    /// Each call makes a new GameObject with the given name and one component of type T, so no two
    /// calls share an object.
    /// </summary>
    static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    /// <summary>
    /// Order matters: the run folder and config come first, then the world, the save, the floor and
    /// ATM, hosting and the host player, and only then the two plug-ins. Every scene object and
    /// config value already exists when PolicePlugin is added. The console loop then runs one
    /// command at a time.
    /// </summary>
    static void Main()
    {
        // The whole previous run folder is deleted, so the files that Report lists were all
        // written by this run.
        string root = Path.Combine(Environment.CurrentDirectory, "host-run");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        // The config path is redirected before any plug-in is added, so the plug-in's config file
        // is created under host-run.
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        // Redirecting persistentDataPath makes SaveGame below write its files under host-run/save.
        Application.persistentDataPath = Path.Combine(root, "save");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The file is named after PolicePlugin.Guid and holds one [Host] section with both hashes.
        // It is written before PolicePlugin is added, so it already exists when the plug-in
        // starts.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, PolicePlugin.Guid + ".cfg"),
            "[Host]\nNativeGameHash = " + Hash(typeof(NPC)) + "\nChaosNightHash = " + Hash(typeof(ChaosNight.Plugin)) + "\n");
        // Every log source is copied to the console with its level and source name.
        ManualLogSource.Logged += (level, source, text) => Console.WriteLine($"[{level}:{source}] {text}");

        // The game's world: managers, a sound settings asset and the host's own player.
        var sound = ScriptableObject.CreateInstance<SoundSettings>(); Resources.Add("SoundSettings", sound);
        // One GameObject per manager type, named after the type; later FindFirstObjectByType calls
        // for SaveManager, NPCSpawner, OrganManager, ItemStampManager and GameManager depend on
        // these.
        foreach (var type in new[] { typeof(GameManager), typeof(SaveManager), typeof(NPCSpawner), typeof(NPCController), typeof(OrganManager), typeof(CosmeticsUnlockManager), typeof(CursorManager), typeof(ItemStampManager) })
            new GameObject(type.Name).AddComponent(type);
        // The game's cosmetics: the audited ids for their categories, one more per other category, and the two native sources.
        var audited = new System.Collections.Generic.Dictionary<CosmeticType, int> { [CosmeticType.Hat] = 11, [CosmeticType.Glasses] = 68, [CosmeticType.FacialHair] = 128, [CosmeticType.Clothing] = 203, [CosmeticType.Headwear] = 175, [CosmeticType.Masks] = 183, [CosmeticType.Tie] = 67 };
        // Every CosmeticType gets one entry: its audited id for the seven listed types, otherwise
        // 300 plus its numeric value, so a type with value 4 that is not in the table gets 304.
        // Then Facewear 86 and Clothing 210 are added, so Clothing has both 203 and 210.
        foreach (var (type, id) in Enum.GetValues<CosmeticType>().Select(type => (type, audited.TryGetValue(type, out int id) ? id : 300 + (int)type))
            .Concat(new[] { (CosmeticType.Facewear, 86), (CosmeticType.Clothing, 210) }))
        {
            // Each catalog item gets its own cube primitive as its model, and the cube's mesh is
            // named below.
            var data = ScriptableObject.CreateInstance<CosmeticData>(); var model = GameObject.CreatePrimitive(PrimitiveType.Cube); var mesh = model.GetComponent<MeshFilter>().sharedMesh;
            // The mesh name is picked by id: 86 and 210 get their fixed names, and every other id
            // becomes "Cosmetic_" plus the id.
            data.cosmeticId = id; data.cosmeticType = type; data.cosmeticName = type + " " + id; data.cosmeticModel = model; mesh.name = id == 86 ? "Unicorn_Horn" : id == 210 ? "NPC_Floor1_Shirt_8" : "Cosmetic_" + id;
            // Only item 210 has its mesh rebuilt by Shirt. Every item gets a Standard material and
            // is appended to CosmeticDataManager.Catalog.
            if (id == 210) Shirt(mesh); data.cosmeticMaterial = new Material(Shader.Find("Standard")); CosmeticDataManager.Catalog.Add(data);
        }
        // Registered under Resources as "npc dynamic"; its children are the parts built below.
        var npcAsset = new GameObject("npc dynamic"); Resources.Add("npc dynamic", npcAsset);
        // Each of the sixteen names becomes one child cube of the npc asset, whose mesh carries
        // that name.
        foreach (var mesh in new[] { "Beret_1", "CasinoBoss_Hair", "Cowboy_1", "Cowboy_2", "Glasses_Fancy", "Hairstyle_9", "Jewelry_2", "Jewelry_9", "Monocle_1", "Mustache_1", "Mustache_5", "NPC_Floor3_Glasses", "NPC_SketchyGuy_Hair", "SecurityHat", "TopHat_1", "beard_6" })
        {
            // Passing false keeps the cube at its local origin under the asset instead of
            // preserving its world pose.
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube); part.transform.SetParent(npcAsset.transform, false); part.GetComponent<MeshFilter>().sharedMesh.name = mesh;
            // Jewelry_9 and Jewelry_2 get the two neon material names, and every other part gets
            // its mesh name plus "_M".
            var material = new Material(Shader.Find("01_GWYF/GlobalShader")) { name = mesh == "Jewelry_9" ? "Moving_Lights_Neon_2_M" : mesh == "Jewelry_2" ? "Moving_Lights_Neon_1_M" : mesh + "_M" };
            // Each part's material starts with moving lights at 0, black emission, zero intensity
            // and no emission map.
            part.GetComponent<MeshRenderer>().sharedMaterial = material; material.SetFloat("_MovingLights", 0); material.SetColor("_EmissionColor", Color.black); material.SetFloat("_EmissionIntensity", 0); material.SetTexture("_EmissionMap", null);
        }
        // The private currentSaveData is set directly to slot1 with 5000 money and then saved
        // under persistentDataPath. This matches the MoneyManager balance of 5000 set further
        // down.
        var save = UnityEngine.Object.FindFirstObjectByType<SaveManager>(); save.CurrentSaveName = "slot1"; Set(save, "currentSaveData", new SaveData { saveName = "slot1", money = 5000 }); save.SaveGame();
        // The ground floor and its elevator: spawn point, door frame with two doors, check collider.
        var floor = Add<CasinoFloor>("Casino floor 0"); var elevator = Add<ElevatorManager>("Elevator"); elevator.transform.position = new Vector3(0, 0, -10);
        // The spawn point sits at the elevator's origin, which is (0, 0, -10) in world space.
        elevator.playerSpawnPosition = new GameObject("Spawn").transform; elevator.playerSpawnPosition.SetParent(elevator.transform, false);
        // The door frame sits 2 m ahead of the elevator along its local z axis.
        var frame = new GameObject("Door frame").transform; frame.SetParent(elevator.transform, false); frame.localPosition = new Vector3(0, 0, 2);
        // The doors are private fields and are written by reflection. Each Set must name a field
        // declared on ElevatorManager itself.
        Set(elevator, "leftDoor", new GameObject("Left door").transform); Set(elevator, "rightDoor", new GameObject("Right door").transform);
        // The value read back is cast to Transform, which holds because both fields were just set
        // to Transforms.
        foreach (var door in new[] { "leftDoor", "rightDoor" }) ((Transform)Get(elevator, door)).SetParent(frame, false);
        // The floor is appended to the private allFloors list, which must already be non-null when
        // Get returns it.
        Set(elevator, "checkCollider", elevator.gameObject.AddComponent<BoxCollider>()); ((System.Collections.Generic.List<CasinoFloor>)Get(elevator, "allFloors")).Add(floor);
        // The prefab lives under an inactive "Prefabs" object, so it stays inactive in the scene
        // while the spawner uses it as its template.
        var npcPrefab = new GameObject("NPC", typeof(NetworkIdentity), typeof(UnityEngine.AI.NavMeshAgent), typeof(NPC)); var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false); npcPrefab.transform.SetParent(prefabs.transform, false); UnityEngine.Object.FindFirstObjectByType<NPCSpawner>().npcPrefab = npcPrefab;
        // A native ATM on the ground floor, inside its bank machine, 1.5 m in front of the host.
        var bank = Add<DebtBagMachine>("Debt bag machine"); bank.transform.SetParent(floor.transform, false);
        // The ATM is placed in world coordinates at (0, 1, 1.5), which is 1.5 m ahead of the host
        // player spawned at the origin.
        var atm = new GameObject("SM_Prop_ATM_01", typeof(MeshFilter), typeof(MeshCollider)); atm.transform.SetParent(bank.transform, false); atm.transform.position = new Vector3(0, 1, 1.5f);
        // The render mesh and the collider mesh are separate objects with different names.
        atm.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "SM_Prop_ATM_01" }; atm.GetComponent<MeshCollider>().sharedMesh = new Mesh { name = "SM_Prop_ATM_01_Convex" };
        // The balance of 5000 matches the saved slot1 money; Report prints both balances after
        // each command.
        var money = Add<MoneyManager>("MoneyManager"); money.balance = 5000; money.ticketBalance = 100;
        // Hosting starts before anything is spawned, because the NetworkServer.Spawn calls that
        // follow need a running server and its localConnection.
        NetworkServer.StartHost(); CursorManager.Instance.LockCursor(true); InputEvents.ActiveLayer = InputLayer.Game;
        var player = Player("Host", 76561198000000001, NetworkServer.localConnection);
        // The head sits 1.1 m above the player root and is stored in PlayerController.head.
        var head = player.GetComponent<PlayerController>().head = new GameObject("Head").transform; head.SetParent(player.transform, false); head.localPosition = new Vector3(0, 1.1f, 0);
        // The gun is spawned with the host's connection as owner.
        var gun = new GameObject("Quota gun", typeof(NetworkIdentity), typeof(QuotaGun)).GetComponent<QuotaGun>(); NetworkServer.Spawn(gun.gameObject, NetworkServer.localConnection);
        // The gun's holder and the inventory's held item point at each other. Setting localPlayer
        // marks this player as the local one.
        gun.NetworkHolder = player.GetComponent<PlayerInventory>(); gun.NetworkHolder.holdingItem = gun; NetworkClient.localPlayer = player.GetComponent<NetworkIdentity>();

        // BepInEx's part: the base add-on first, then this plug-in.
        var chaos = Add<ChaosNight.Plugin>("Chaos Night"); Chainloader.PluginInfos[chaos.Info.Metadata.GUID] = chaos.Info;
        var police = Add<PolicePlugin>("It's the police!"); Chainloader.PluginInfos[PolicePlugin.Guid] = police.Info;
        // The first report shows the state before any command runs.
        Report(root, money);

        Console.WriteLine("Commands: wait <seconds> | hold/release/press <key> | layer <input layer> | day | kill | shoot | interact | go <x> <z> | home | casino | buy <n> | reroll | join | money | quit");
        // A guest runs the same add-on, whose hello reaches the host every 2 seconds.
        NetworkConnectionToClient guest = null; float nextHello = 0; string lastStatus = null;
        // The type is looked up by its full name in the plug-in's assembly; the result is null if
        // no such type exists.
        var hello = typeof(PolicePlugin).Assembly.GetType("ItsThePolice.PoliceHello");
        // Each call advances the loop by 0.1 s and prints the police status when it changes. Once
        // a guest has joined, it also builds a PoliceHello every 2 s of unscaled time, holding the
        // plug-in's version and Chaos Night's version, and feeds it through the guest connection's
        // Receive as if the guest had sent it.
        void Frame()
        {
            PlayerLoop.Frame(.1f);
            // Runtime is read as a private field on the plug-in and Status as a private field on
            // that runtime. lastStatus is updated inside the print, so each distinct status prints
            // once.
            var status = (string)Get(Get(police, "Runtime"), "Status"); if (status != lastStatus) Console.WriteLine("  police: " + (lastStatus = status));
            if (guest == null || Time.unscaledTime < nextHello) return;
            nextHello = Time.unscaledTime + 2; object message = Activator.CreateInstance(hello);
            hello.GetField("Version").SetValue(message, PolicePlugin.Version); hello.GetField("BaseVersion").SetValue(message, chaos.Info.Metadata.Version.ToString());
            // Receive is generic, so it is closed over the hello type at run time before it is
            // invoked.
            typeof(NetworkConnectionToClient).GetMethod("Receive").MakeGenericMethod(hello).Invoke(guest, new[] { message });
        }
        // civilians numbers the killed NPCs, and bails counts how many Chaos Night bails have
        // already been printed.
        int civilians = 0, bails = 0; MerchantBuyButton merchant = null; var game = UnityEngine.Object.FindFirstObjectByType<GameManager>();
        string line;
        // The loop ends at end of input or on "quit".
        while ((line = Console.ReadLine()) != null)
        {
            // Splitting with RemoveEmptyEntries collapses repeated spaces, so "go  3   4" still
            // gives three words.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
                // Runs seconds times 10 frames, truncated toward zero: "wait 2" runs 20 frames and
                // "wait 0.25" runs 2.
                case "wait": for (int i = 0, n = (int)(float.Parse(words[1]) * 10); i < n; i++) Frame(); break;
                case "hold": Keyboard.current.Set(Enum.Parse<Key>(words[1]), true); break;
                // The key is held for one frame and released for the next, so input code sees a
                // press on the first frame and a release on the second.
                case "press": Keyboard.current.Set(Enum.Parse<Key>(words[1]), true); Frame(); Keyboard.current.Set(Enum.Parse<Key>(words[1]), false); Frame(); break;
                case "release": Keyboard.current.Set(Enum.Parse<Key>(words[1]), false); break;
                // Starts a casino day: the quota is 20000, the state is DuringDay, and the bail
                // quote is a tenth of the balance by integer division (5000 gives "$500"). The run
                // id is set, the day is counted up, and the host's steamId is registered with
                // Chaos Night.
                case "day": chaos.DayActive = true; game.currentQuota = 20000; game.state = GameState.DuringDay; chaos.BailQuote = "$" + money.balance / 10; chaos.Engine.State.RunId = "run-1"; chaos.Engine.State.Day++; chaos.Players[NetworkServer.localConnection] = player.GetComponent<PlayerProfile>().steamId; Console.WriteLine("  casino day " + chaos.Engine.State.Day + " started"); break;
                case "kill":
                    // The counter is raised before the name is built, so the first civilian is
                    // "Civilian 1".
                    var civilian = new GameObject("Civilian " + ++civilians, typeof(NetworkIdentity), typeof(UnityEngine.AI.NavMeshAgent), typeof(NPC)); NetworkServer.Spawn(civilian);
                    // Calls ChaosNight.ChaosNpcCombat.Kill by reflection with the host connection,
                    // the NPC and the id "civilian-N".
                    typeof(ChaosNight.Plugin).Assembly.GetType("ChaosNight.ChaosNpcCombat").GetMethod("Kill").Invoke(null, new object[] { NetworkServer.localConnection, civilian.GetComponent<NPC>(), "civilian-" + civilians }); Console.WriteLine("  civilian killed by Host"); break;
                case "shoot":
                    // Takes the first NPC whose name contains "Officer" and that is not dead. The
                    // search is unsorted, so with several officers the pick is not fixed.
                    var officer = UnityEngine.Object.FindObjectsByType<NPC>(FindObjectsSortMode.None).FirstOrDefault(npc => npc.name.Contains("Officer") && npc.State != NPC.NPCState.EntityDead);
                    if (officer == null) { Console.WriteLine("  no officer in sight"); continue; }
                    // Writes the command's arguments in its parameter order: the NPC as its netId,
                    // the unit direction from the player to the officer, and the officer's
                    // position as the hit point.
                    var shot = new NetworkWriter(); shot.WriteUInt(officer.netId); shot.WriteVector3((officer.transform.position - player.transform.position).normalized); shot.WriteVector3(officer.transform.position);
                    // Calls Mirror's static command handler directly, so the server runs
                    // CmdShootNpc as if the host's client had sent it.
                    typeof(QuotaGun).GetMethod("InvokeUserCode_CmdShootNpc__NPC__Vector3__Vector3", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { gun, new NetworkReader(shot.ToArray()), NetworkServer.localConnection });
                    Console.WriteLine("  Host shot " + officer.name + ": " + officer.State); break;
                case "interact":
                    // Calls the private interact handler with true, as if the interact input had
                    // just fired.
                    typeof(PlayerInteract).GetMethod("OnInteractEvent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(player.GetComponent<PlayerInteract>(), new object[] { true });
                    Console.WriteLine("  Host pressed interact"); break;
                case "layer": InputEvents.ActiveLayer = Enum.Parse<InputLayer>(words[1]); Console.WriteLine("  input layer " + InputEvents.ActiveLayer); break;
                case "home":
                    // Activates HomeScene as scene handle 2 and builds the shop only on the first
                    // visit. The host's connection id is added to GameManager's private
                    // _scenePlayReady set.
                    UnityEngine.SceneManagement.SceneManager.SetActiveScene("HomeScene", 2); merchant ??= BuildShop(prefabs); ((System.Collections.Generic.HashSet<int>)Get(game, "_scenePlayReady")).Add(NetworkServer.localConnection.connectionId);
                    // y = 0.358 is the top of the home floor collider: centre 0.258 plus half of
                    // its 0.2 height.
                    player.transform.position = new Vector3(-5, .358f, 7); Console.WriteLine("  the crew is in the house"); break;
                // Moves the host to the given x and z at height 0.
                case "go": player.transform.position = new Vector3(float.Parse(words[1]), 0, float.Parse(words[2])); Console.WriteLine("  Host moved to " + player.transform.position); break;
                // The casino is scene handle 1, and the host returns to the origin.
                case "casino": UnityEngine.SceneManagement.SceneManager.SetActiveScene("CasinoScene", 1); player.transform.position = Vector3.zero; Console.WriteLine("  the crew is in the casino"); break;
                case "buy": // carry the n-th shop capsule to the self checkout and press its buy button
                    // The number counts from 1 in Shop's order, so "buy 1" is the first capsule,
                    // and ElementAtOrDefault returns null past the end. merchant stays null until
                    // "home" has run once.
                    var item = Shop().ElementAtOrDefault(int.Parse(words[1]) - 1); if (merchant == null || item == null) { Console.WriteLine("  no such capsule"); continue; }
                    // The capsule lands 1 m above the checkout, (-5, 1, 3) with the shop at the
                    // origin, which is the centre of the buy zone's trigger. Then the buy button
                    // is pressed.
                    item.ServerTeleport(merchant.transform.parent.position + Vector3.up); Interact(merchant, player);
                    // If the item is not unlocked, the buy button's tooltip is printed as the
                    // reason.
                    Console.WriteLine("  bought " + Name(item.CosmeticId) + ": " + (CosmeticsUnlockManager.Instance.IsCosmeticUnlocked(item.CosmeticId) ? "unlocked" : "not unlocked " + merchant.TooltipMessage)); break;
                case "reroll":
                    // Takes the first event trigger whose name starts with "Apparel reroll", in
                    // unsorted order.
                    var stand = UnityEngine.Object.FindObjectsByType<InteractableEventTrigger>(FindObjectsSortMode.None).FirstOrDefault(t => t.name.StartsWith("Apparel reroll"));
                    if (stand == null) { Console.WriteLine("  no reroll stand"); continue; }
                    // The player is placed 1.05 m on the side opposite the stand's forward
                    // direction before it is interacted with.
                    player.transform.position = stand.transform.position + stand.transform.forward * -1.05f; Interact(stand, player); Console.WriteLine("  pressed the apparel reroll stand"); break;
                case "join":
                    // The new guest connection is registered in NetworkServer.connections under
                    // its own id.
                    guest = new NetworkConnectionToClient(); NetworkServer.connections[guest.connectionId] = guest;
                    // The guest's player gets its own steamId, and Chaos Night maps the guest
                    // connection to that id.
                    Player("Guest", 76561198000000002, guest); chaos.Players[guest] = 76561198000000002;
                    ((System.Collections.Generic.HashSet<int>)Get(game, "_scenePlayReady")).Add(guest.connectionId); Console.WriteLine("  Guest joined on connection " + guest.connectionId); break;
                // Does nothing itself; it only falls through to the report below.
                case "money": break;
                case "quit": return;
                // Unknown commands use continue, which skips the report.
                default: Console.WriteLine("Unknown command: " + words[0]); continue;
            }
            // Runs after every known command except "quit" and the early continue cases.
            Report(root, money);
            // Each bail in chaos.Bails is printed once, because bails remembers how many were
            // printed.
            for (; bails < chaos.Bails.Count; bails++) Console.WriteLine("  Chaos Night bail queued: " + chaos.Bails[bails]);
            if (guest != null) Console.WriteLine("  guest received " + guest.Inbox.Count + " police messages");
        }
    }

    // A player as the game spawns one: its profile, a body collider that sight rays can hit, and its organ record.
    static GameObject Player(string name, ulong steamId, NetworkConnectionToClient connection)
    {
        // Builds one player object with every component the game's player code reads.
        var player = new GameObject(name, typeof(NetworkIdentity), typeof(PlayerProfile), typeof(PlayerController), typeof(PlayerInteract), typeof(PlayerOrgans), typeof(PlayerInventory), typeof(CapsuleCollider));
        // The capsule collider's centre is moved 1 m up, so it spans the body above the root
        // rather than around it.
        player.GetComponent<PlayerProfile>().steamId = steamId; player.GetComponent<PlayerProfile>().playerName = name; player.GetComponent<CapsuleCollider>().center = Vector3.up;
        // Spawning with the connection gives that connection ownership. connection.identity is set
        // so the connection knows its player.
        NetworkServer.Spawn(player, connection); connection.identity = player.GetComponent<NetworkIdentity>();
        // The organ record is keyed by connection id; Report looks up the host's entry by that id.
        UnityEngine.Object.FindFirstObjectByType<OrganManager>().OrganData[connection.connectionId] = new PlayerOrganData { organsReference = player.GetComponent<PlayerOrgans>() };
        return player;
    }

    // Blank shirt art in the shape the audit expects: a 2 x 59 strip (118 vertices, 168 triangles) inside the body UV window.
    static void Shirt(Mesh mesh)
    {
        // i / 2 is the column (0 to 58) and i % 2 is the row, so x runs from -0.3 to 0.28 in 0.01
        // steps and y is 0 or 0.5.
        var v = Enumerable.Range(0, 118).Select(i => new Vector3(i / 2 * .01f - .3f, i % 2 * .5f, 0)).ToArray();
        // One triangle per consecutive vertex triple, with the winding flipped on odd i so that
        // all 116 face the same way. The highest index used is 115 + 2 = 117.
        var t = Enumerable.Range(0, 116).SelectMany(i => i % 2 == 0 ? new[] { i, i + 1, i + 2 } : new[] { i + 1, i, i + 2 }).ToList();
        // The first 156 indices (52 triangles) are appended in reverse, which reverses each
        // triangle's winding. This gives 116 + 52 = 168 triangles.
        t.AddRange(t.Take(156).Reverse().ToList());
        // Every vertex gets the same back-facing normal and the same UV point. Bounds are
        // recalculated after the new vertices are set.
        mesh.vertices = v; mesh.normals = v.Select(_ => Vector3.back).ToArray(); mesh.uv = v.Select(_ => new Vector2(.75f, .075f)).ToArray(); mesh.triangles = t.ToArray(); mesh.RecalculateBounds();
    }

    // The house's cosmetic shop: four podiums with their floor stamps and native capsules, the self checkout with its
    // buy zone, the wardrobe stamp, and the capsule prefab the game registers; all on a flat floor level with the shop's grid.
    static MerchantBuyButton BuildShop(GameObject prefabs)
    {
        // The floor box spans x from -15 to 5 and z from 0 to 20, with its top at 0.258 + 0.1 =
        // 0.358.
        var ground = new GameObject("Home floor").AddComponent<BoxCollider>(); ground.center = new Vector3(-5, .258f, 10); ground.size = new Vector3(20, .2f, 20);
        // The shop root stays at the origin, so local positions under it equal world positions.
        var shop = new GameObject("SM_CosmeticShop", typeof(NetworkIdentity)).transform; NetworkServer.Spawn(shop.gameObject); var stamps = new GameObject("ItemStamps").transform; stamps.SetParent(shop, false);
        new GameObject("CosmeticWardrobeStamp").transform.SetParent(shop, false);
        // The checkout stands at (-5, 0, 3).
        var checkout = new GameObject("Self_Checkout").transform; checkout.SetParent(shop, false); checkout.localPosition = new Vector3(-5, 0, 3);
        // The trigger's centre is 1 m above the checkout, where "buy" drops the capsule.
        var zone = new GameObject("Buy zone", typeof(BoxCollider), typeof(MerchantBuyZone)); zone.transform.SetParent(checkout, false); zone.GetComponent<BoxCollider>().isTrigger = true; zone.GetComponent<BoxCollider>().center = Vector3.up;
        var merchant = new GameObject("Buy button", typeof(NetworkIdentity), typeof(MerchantBuyButton)).GetComponent<MerchantBuyButton>(); merchant.transform.SetParent(checkout, false);
        // The private buyZone is set before the button is spawned.
        Set(merchant, "buyZone", zone.GetComponent<MerchantBuyZone>()); NetworkServer.Spawn(merchant.gameObject);
        // The capsule prefab sits under the inactive Prefabs object and is registered with the
        // client, so spawned copies of it can be resolved.
        var capsule = new GameObject("CosmeticItemCapsule", typeof(NetworkIdentity), typeof(GachaSphere)); capsule.transform.SetParent(prefabs.transform, false); NetworkClient.RegisterPrefab(capsule);
        // The two arrays run in parallel: podium i gets floor stamp i.
        string[] podiums = { "SM_Prop_Front_Desk_01_Pillar_01 (11)", "SM_Prop_Front_Desk_01_Pillar_01 (9)", "SM_Prop_Front_Desk_01_Pillar_01 (12)", "SM_Prop_Front_Desk_01_Pillar_01 (10)" }, floorStamps = { "ItemStamp (13)", "ItemStamp (24)", "ItemStamp (20)", "ItemStamp (16)" };
        for (int i = 0; i < 4; i++)
        {
            var podium = new GameObject(podiums[i], typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider)); podium.transform.SetParent(shop, false);
            // x alternates between -6.6 and -3.2; integer i / 2 moves the second pair back 1.8 m,
            // giving z = 13.6, 13.6, 11.8, 11.8.
            podium.transform.localPosition = new Vector3(i % 2 == 0 ? -6.6f : -3.2f, .708f, 13.6f - i / 2 * 1.8f); podium.transform.localScale = new Vector3(1, .7f, 1);
            // The cube's mesh is used for both rendering and collision.
            podium.GetComponent<MeshFilter>().sharedMesh = podium.GetComponent<MeshCollider>().sharedMesh = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
            // Each stamp sits 0.45 m above its podium's centre.
            var stamp = new GameObject(floorStamps[i], typeof(ItemStamp)).GetComponent<ItemStamp>(); stamp.transform.SetParent(stamps, false); stamp.transform.position = podium.transform.position + Vector3.up * .45f;
            // The four capsules hold the audited Hat, Glasses, Headwear and Masks ids, in podium
            // order.
            var sphere = UnityEngine.Object.Instantiate(capsule, stamp.transform.position, Quaternion.identity).GetComponent<GachaSphere>(); sphere.SetCosmeticId(new[] { 11, 68, 175, 183 }[i]); NetworkServer.Spawn(sphere.gameObject);
            UnityEngine.Object.FindFirstObjectByType<ItemStampManager>().Register(sphere.gameObject, stamp);
        }
        // Returned so that "buy" can find the checkout through the button's parent.
        return merchant;
    }

    /// <summary>
    /// Lists capsules in scene handle 2 (the one "home" activates), back row first, then left to
    /// right. With the podiums built here, "buy 1" is the capsule with id 11.
    /// </summary>
    static System.Collections.Generic.IEnumerable<GachaSphere> Shop() => UnityEngine.Object.FindObjectsByType<GachaSphere>(FindObjectsSortMode.None)
        .Where(sphere => sphere.gameObject.scene.handle == 2).OrderBy(sphere => -sphere.transform.position.z).ThenBy(sphere => sphere.transform.position.x);
    /// <summary>
    /// Drives the FetchName enumerator to its end on the spot, so the callback has run (if it runs
    /// at all) before name is read; otherwise name stays empty.
    /// </summary>
    static string Name(int id) { string name = ""; var step = CosmeticLocalization.FetchName(id, text => name = text); while (step.MoveNext()) { } return name + " (" + id + ")"; }

    // A client's interact command as Mirror delivers it on the server.
    static void Interact(InteractableBase target, GameObject player)
    {
        // The only argument is the calling PlayerInteract, written as its player's netId.
        var command = new NetworkWriter(); command.WriteUInt(player.GetComponent<NetworkIdentity>().netId);
        typeof(InteractableBase).GetMethod("InvokeUserCode_CmdOnInteract__PlayerInteract", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { target, new NetworkReader(command.ToArray()), NetworkServer.localConnection });
    }

    /// <summary>
    /// Finds only non-public instance fields declared on the target's own runtime type; a
    /// misspelled or missing name makes GetField return null and the call throw.
    /// </summary>
    static object Get(object target, string field) => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(target);
    static void Set(object target, string field, object value) => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// Holds the last printed HUD, so an unchanged HUD is not printed again.
    /// </summary>
    static string lastHud = "";
    static void Report(string root, MoneyManager money)
    {
        var body = UnityEngine.Object.FindFirstObjectByType<OrganManager>().OrganData[NetworkServer.localConnection.connectionId];
        // Lists only the organ parts that are set, in a fixed order: eyes, mouth, body.
        var parts = new[] { body.leftEye ? "left eye" : null, body.rightEye ? "right eye" : null, body.mouth ? "mouth" : null, body.body ? "body" : null }.Where(part => part != null);
        Console.WriteLine($"  money {money.balance}, tickets {money.ticketBalance}, Host body parts: {(parts.Any() ? string.Join(", ", parts) : "none")}");
        // Collects every active, non-empty UI Text and flattens its line breaks so that each fits
        // on one console line.
        var shown = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Text>(FindObjectsSortMode.None).Where(t => t.isActiveAndEnabled && t.text.Length > 0).Select(t => "  HUD: " + t.text.Replace('\n', ' ')).ToList();
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "HomeScene") shown.Add("  shop: " + string.Join(" | ", Shop().Select((sphere, i) => i + 1 + ". " + Name(sphere.CosmeticId))));
        var hud = string.Join("\n", shown);
        // An empty HUD prints "(none)" only after something was shown; the first report prints
        // nothing when the HUD starts empty.
        if (hud != lastHud) Console.WriteLine((lastHud = hud).Length > 0 ? hud : "  HUD: (none)");
        // Lists every file under the run folder, including the config and save files, relative to
        // the working directory.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            Console.WriteLine("  file: " + Path.GetRelativePath(Environment.CurrentDirectory, file));
    }
}
