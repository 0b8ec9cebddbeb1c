// The host's scene: what the mod loader and the game set up around the plug-in, kept in one place
// for the example and the tests.
using System;
using System.Linq;
using GameNetcodeStuff;
using RansomLC;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class World
{
    /// <summary>
    /// One frame is a twentieth of a second, so Run(2) is about 40 ticks and RunUntil's default
    /// limit of 600 seconds about 12000.
    /// </summary>
    public const float FrameTime = 0.05f;
    public NetworkManager network;
    public StartOfRound round;
    public HUDManager hud;
    public RoundManager map;
    public PlayerControllerB player;
    public ShipTeleporter teleporter;
    public EntranceTeleport entrance;

    /// <summary>The loader: fills the placeholder bundle, then adds Plugin to a new GameObject, as BepInEx does.</summary>
    public static Plugin LoadPlugin()
    {
        // The bundle is filled first, since AddComponent runs Awake at once on an object that is
        // in the scene and active, as this one is.
        RansomAssets.Store();
        // HideAndDontSave lets this object, and the plug-in on it, outlive the Engine.Reset that
        // each Build starts with.
        var loader = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
        return loader.AddComponent<Plugin>();
    }

    /// <summary>The game's network, lobby, HUD and round, in that order, on a fresh scene.</summary>
    public static World Build(int seed = 1)
    {
        Engine.Reset();
        var world = new World();
        // The network singleton is up before the lobby and the config request, and the HUD exists
        // before Round writes item icons into it.
        world.StartNetwork();
        world.Lobby();
        RansomNetworkManager.Instance.RequestConfigsRpc();
        world.Hud();
        world.Round(seed);
        return world;
    }

    public void StartNetwork()
    {
        network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.SetSingleton();
        network.StartHost();
    }

    public void Lobby()
    {
        round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // Ridge and Quarry have time, Depot has none; Quarry has a doubled factory size.
        round.levels = new[] { Moon("Ridge", true, 1), Moon("Quarry", true, 2), Moon("Depot", false, 1) };
        round.inShipPhase = true;
        Engine.Tick(0);
    }

    static SelectableLevel Moon(string name, bool hasTime, float factorySize)
        => new() { PlanetName = name, sceneName = name + "Level", planetHasTime = hasTime, factorySizeMultiplier = factorySize };

    public void Hud()
    {
        // The names build paths under Systems such as HUDContainer/Inventory/Slot0, which
        // Transform.Find resolves child by child.
        var container = Child("HUDContainer", new GameObject("Systems"));
        Child("SprintMeter", Child("TopLeftCorner", container)).AddComponent<Image>().sprite = new Sprite { name = "SprintMeter" };
        var inventory = Child("Inventory", container);
        var slots = new[] { "Slot0", "Slot1", "Slot2", "Slot3", "Slot4Items (1)" }.Select(name => Slot(Child(name, inventory))).ToArray();
        Slot(Child("Image", Child("BottomLeftCorner", container)));
        hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        hud.HUDContainer = container;
        // The first four slots' icons become itemSlotIcons, one per ItemSlots entry; the fifth
        // slot's icon is itemOnlySlotIcon.
        hud.itemSlotIcons = slots[..4].Select(slot => Child("Icon", slot).AddComponent<Image>()).ToArray();
        hud.itemOnlySlotIcon = Child("Icon", slots[4]).AddComponent<Image>();
        Engine.Tick(0);
    }

    static GameObject Slot(GameObject slot)
    {
        slot.AddComponent<Image>();
        slot.AddComponent<Animator>();
        return slot;
    }

    static GameObject Child(string name, GameObject parent)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    public void Round(int seed)
    {
        // Unity's Random and AnomalyRandom are both seeded from seed, so they draw the same
        // numbers for the same seed.
        UnityEngine.Random.InitState(seed);
        map = new GameObject("RoundManager").AddComponent<RoundManager>();
        map.AnomalyRandom = new System.Random(seed);
        map.mapPropsContainer = new GameObject("MapPropsContainer");
        for (int i = 0; i < 3; i++) map.allPoweredLights.Add(new GameObject($"Light{i}").AddComponent<Light>());
        // Four AI nodes on the x axis at 0, 40, 80 and 120, which FindGameObjectsWithTag("AINode")
        // returns while they are live and active.
        for (int i = 0; i < 4; i++) new GameObject($"AINode{i}") { tag = "AINode" }.transform.position = new Vector3(40 * i, 0, 0);

        player = new GameObject("Player").AddComponent<PlayerControllerB>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = player;
        // Slot 2 stays empty; each item is spawned and its HUD icon gets a sprite named after it,
        // such as KeyIcon.
        foreach (var (name, slot) in new[] { ("Shovel", 0), ("Flashlight", 1), ("Key", 3) })
        {
            var item = new GameObject(name);
            item.AddComponent<NetworkObject>().Spawn();
            player.ItemSlots[slot] = item.AddComponent<GrabbableObject>();
            hud.itemSlotIcons[slot].sprite = new Sprite { name = name + "Icon" };
        }
        round.mapScreen.targetedPlayer = player;
        teleporter = new GameObject("ShipTeleporter").AddComponent<ShipTeleporter>();
        entrance = new GameObject("EntranceTeleport").AddComponent<EntranceTeleport>();

        InputSystem.actions = new InputActionAsset();
        InputSystem.actions.AddAction("SwitchItem");
        // Input is cleared so a key held in an earlier run does not carry over.
        Keyboard.current.anyKey.isPressed = false;
        Mouse.current.delta.value = default;
    }

    /// <summary>Lands on a moon: its scene loads, and the player goes inside the factory.</summary>
    public void Land(int moon)
    {
        round.currentLevel = round.levels[moon];
        round.inShipPhase = false;
        // The scene-load callback is called by hand, and only after it is the player put inside
        // the factory.
        round.SceneManager_OnLoadComplete1(round.currentLevel.sceneName);
        player.isInsideFactory = true;
    }

    /// <summary>
    /// Only direct children of the props container with a CoinController count; a destroyed object
    /// is unparented, so it drops out.
    /// </summary>
    public CoinController[] Coins()
        => map.mapPropsContainer.transform.Cast<Transform>().Select(t => t.GetComponent<CoinController>()).Where(c => c != null).ToArray();

    public static void Run(float seconds)
    {
        // Ticks while the running sum is below seconds: Run(FrameTime) is one tick and Run(0)
        // none.
        for (float t = 0; t < seconds; t += FrameTime) Engine.Tick(FrameTime);
    }

    /// <summary>Runs frames until done holds; false if it doesn't within the limit.</summary>
    public static bool RunUntil(Func<bool> done, float limit = 600)
    {
        // done is checked before every tick, so a condition that already holds costs no frames.
        for (float t = 0; !done(); t += FrameTime)
        {
            if (t > limit) return false;
            Engine.Tick(FrameTime);
        }
        return true;
    }
}
