// Stand-in for the game's own classes: the fields and methods that the plug-in and the host use.
// Methods that the plug-in patches are real, non-inlined methods that do the game's part; what the
// game shows a person is printed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public class SelectableLevel
{
    public string PlanetName, sceneName;
    public bool planetHasTime;
    public float factorySizeMultiplier = 1f;
}

public class ManualCameraRenderer
{
    public PlayerControllerB targetedPlayer;
}

public enum ScreenShakeType { Small, Strong, VeryStrong }

public enum CauseOfDeath { Unknown }

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public bool inShipPhase;
    public ManualCameraRenderer mapScreen = new();

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Console.WriteLine($"[Game] Ship ready, {levels.Length} moons to route to");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SceneManager_OnLoadComplete1(string sceneName) => Console.WriteLine($"[Game] Scene {sceneName} loaded");
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public GameObject HUDContainer;
    public Image[] itemSlotIcons;
    public Image itemOnlySlotIcon;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Console.WriteLine("[Game] HUD ready");

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "")
        => Console.WriteLine($"[Tip] {headerText}: {bodyText}");

    public void ChangeControlTipMultiple(string[] allLines) => Console.WriteLine($"[Control tips] {string.Join(" | ", allLines)}");

    public void ClearControlTips() => Console.WriteLine("[Control tips] cleared");

    /// <summary>
    /// Does nothing here, where the game shakes the player's camera.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) { }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<Light> allPoweredLights = new();
    public GameObject mapPropsContainer;
    public System.Random AnomalyRandom = new();

    void Awake() => Instance = this;

    /// <summary>
    /// Does nothing here, where the game flickers the powered lights.
    /// </summary>
    public void FlickerLights(bool flickerFlashlights = false, bool disableFlashlights = false) { }

    /// <summary>A point within the radius of pos, drawn from randomSeed.</summary>
    public Vector3 GetRandomNavMeshPositionInBoxPredictable(Vector3 pos, float radius, NavMeshHit navHit, System.Random randomSeed)
    {
        // navHit is ignored and no nav mesh is sampled: the point lies on a flat disc around pos,
        // where the game's lands on the nav mesh.
        double angle = randomSeed.NextDouble() * 2 * Math.PI, distance = randomSeed.NextDouble() * radius;
        return pos + new Vector3((float)(Math.Cos(angle) * distance), 0, (float)(Math.Sin(angle) * distance));
    }
}

public class GrabbableObject : MonoBehaviour { }

public class ScanNodeProperties : MonoBehaviour
{
    public int scrapValue;
    public string subText;
}

public class ShipTeleporter : MonoBehaviour
{
    /// <summary>Beams the player that the map screen targets up to the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PressTeleportButtonOnLocalClient()
    {
        var player = StartOfRound.Instance.mapScreen.targetedPlayer;
        player.isInsideFactory = false;
        Console.WriteLine($"[Game] Player {player.playerClientId} teleported to the ship");
    }
}

public class EntranceTeleport : MonoBehaviour
{
    /// <summary>Takes the local player through the entrance, in or out of the factory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        player.isInsideFactory = !player.isInsideFactory;
        Console.WriteLine($"[Game] Player {player.playerClientId} went {(player.isInsideFactory ? "into" : "out of")} the factory");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartOpeningEntrance() => Console.WriteLine("[Game] Opening the entrance");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishOpeningEntrance() => Console.WriteLine("[Game] Entrance open");
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public int currentItemSlot, health = 100;
        public bool isPlayerDead, isInsideFactory;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int NextItemSlot(bool forward) => (currentItemSlot + (forward ? 1 : ItemSlots.Length - 1)) % ItemSlots.Length;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int FirstEmptyItemSlot() => Array.FindIndex(ItemSlots, item => item == null);

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            isPlayerDead = true;
            health = 0;
            Console.WriteLine($"[Game] Player {playerClientId} died (cause: {causeOfDeath})");
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRpc = false, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            health -= damageNumber;
            Console.WriteLine($"[Game] Player {playerClientId} took {damageNumber} damage, {health} health left");
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }
    }
}
