/*
 * BepInEx entry point that binds the general and default settings, runs marked initializers,
 * applies the Harmony patches in this assembly and loads the ransom HUD prefab from an asset
 * bundle beside the DLL. The nested patches then hook the game: a hidden network prefab carrying
 * RansomNetworkManager is built when the NetworkManager singleton is set and is spawned by the
 * server at round start, which is also when per-moon configs are built. Scene loads other than
 * SampleSceneRelay roll whether RansomHandler is enabled. While RansomHandler reports a game or
 * attack, item-slot choice and entrance use are overridden, and the ship teleporter refuses hacked
 * players.
 */
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using BepInEx.Configuration;
using System.IO;

namespace RansomLC
{
    [BepInPlugin(GUID, NAME, VER)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID is both the Harmony owner id and the string hashed into the network prefab's id, so
        /// changing it changes the id every peer must agree on.
        /// </summary>
        const string GUID = "VelmeLin.ransomLC";
        const string NAME = "RansomLC";
        const string VER = "1.0.0";

        /// <summary>
        /// Set in Awake; until then RegisterMoonConfig only logs and returns.
        /// </summary>
        public static ConfigFile config;
        public static ManualLogSource logger;
        public static Dictionary<string, MethodInfo> methodsToAdd = new();
        /// <summary>
        /// RansomHUD is the prefab loaded in Awake, and currentRansomHUD is the copy that
        /// HUDManager.Start creates under the game HUD.
        /// </summary>
        public static GameObject RansomHUD, currentRansomHUD;
        /// <summary>
        /// The template built in RegisterPrefab; it stays null until the NetworkManager singleton
        /// is set, and the server instantiates it at round start.
        /// </summary>
        public static GameObject netManager;

        #region Configs
        /// <summary>
        /// Fallback values in the Default section, with the same ranges as the per-moon entries.
        /// </summary>
        public static ConfigEntry<int> defaultRarity;
        public static ConfigEntry<int> defaultCooldownMin;
        public static ConfigEntry<int> defaultCooldownMax;
        public static ConfigEntry<float> defaultGoldMultiplier;

        public static ConfigEntry<bool> killsPlayer;
        public static ConfigEntry<bool> scanNodes;
        public static ConfigEntry<int> damageAmount;
        #endregion

        /// <summary>
        /// Adds one MoonConfig keyed by planet name; Dictionary.Add throws if that name is already
        /// in MoonConfigs, and RansomNetworkManager.Instance must already exist.
        /// </summary>
        public static void RegisterMoonConfig(SelectableLevel level)
        {
            if (config == null)
            {
                logger.LogInfo("Something went wrong during config creation");
                return;
            }

            RansomNetworkManager.Instance.MoonConfigs.Add(level.PlanetName, new MoonConfig(config, level));
        }

        private void Awake()
        {
            // Stored statically so that the nested patch classes and RegisterMoonConfig can reach
            // the config and logger without a Plugin instance.
            config = Config;
            logger = Logger;

            killsPlayer = config.Bind("General", "Kill Player", true, new ConfigDescription("Should ransom kill the player after the attack?"));
            scanNodes = config.Bind("General", "ScanNodes", false, new ConfigDescription("Should the gold spawned by ransom be scannable?"));
            damageAmount = config.Bind("General", "Damage amount", 90, new ConfigDescription("What should be the damage after the ransom attack\n (Ignored if 'Kill player' is disabled)"));

            defaultRarity = config.Bind("Default", "Rarity", 1,
                new ConfigDescription("Default spawn rarity.\n1: Always spawns;\nBigger than 0: Chance 1/Value", new AcceptableValueRange<int>(1, 100)));

            defaultCooldownMin = config.Bind("Default", "Cooldown minimum", 100,
                new ConfigDescription("Default cooldown minimum.\nMinimum time for ransom to attack player\n (Specified in seconds)", new AcceptableValueRange<int>(0, 540)));

            defaultCooldownMax = config.Bind("Default", "Cooldown maximum", 150,
                new ConfigDescription("Default cooldown maximum.\nMaximum time for ransom to attack player\n (Specified in seconds)", new AcceptableValueRange<int>(0, 540)));

            defaultGoldMultiplier = config.Bind("Default", "Gold multiplier", 1f,
                new ConfigDescription("Default Gold multiplier.\nGold amount multiplier"));

            #region Runtime Methods
            // Scans every type in this assembly for non-public methods marked
            // RuntimeInitializeOnLoadMethod and invokes each one with no target and no arguments,
            // before Harmony patching begins.
            var types = Assembly.GetExecutingAssembly().GetTypes();
            foreach (var type in types)
            {
                var methods = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                foreach (var method in methods)
                {
                    var attributes = method.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
            #endregion

            // PatchAll applies every HarmonyPatch class in this assembly, including the nested
            // ones below, under GUID as owner id.
            Harmony harmony = new(GUID);
            harmony.PatchAll();

            // The bundle file ransomassets must sit in the same folder as this DLL; the HUD prefab
            // is taken by its full asset path and kept in RansomHUD for HUDManager_Patch.
            string assetBundlePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ransomassets");
            AssetBundle MainAssetBundle = AssetBundle.LoadFromFile(assetBundlePath);
            RansomHUD = MainAssetBundle.LoadAsset<GameObject>("Assets/LethalCompany/Mods/Ransom/RansomUI.prefab");

            Logger.LogInfo($"{RansomHUD.name} Loaded!");
            Logger.LogInfo("Loaded succesfuly");
        }

        /// <summary>
        /// A postfix on SetSingleton builds the prefab as soon as a NetworkManager exists, ahead of
        /// any spawning in a session.
        /// </summary>
        [HarmonyPatch(typeof(NetworkManager))]
        internal static class NetworkPrefabPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch(nameof(NetworkManager.SetSingleton))]
            static void RegisterPrefab()
            {
                GameObject prefab = new GameObject($"{GUID} Prefab");
                // The flag keeps the template hidden from the hierarchy and out of saving, so only
                // spawned copies take part in play.
                prefab.hideFlags |= HideFlags.HideAndDontSave;
                prefab.AddComponent<RansomNetworkManager>();
                var networkObj = prefab.AddComponent<NetworkObject>();
                // GlobalObjectIdHash is a private field, so reflection sets it to GetHash(GUID),
                // giving host and clients the same id for this prefab.
                var hash = typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic);
                hash.SetValue(networkObj, GetHash(GUID));
                NetworkManager.Singleton.PrefabHandler.AddNetworkPrefab(prefab);
                netManager = prefab;
            }
            /// <summary>
            /// Starts at 17 and, for each character, multiplies by 31 and then XORs the char code,
            /// because * binds tighter than ^; int overflow wraps in the default unchecked context
            /// before the cast to uint, and null gives 0. For "ab": 17*31=527, 527^97=622,
            /// 622*31=19282, 19282^98=19248.
            /// </summary>
            internal static uint GetHash(string value)
            {
                return value is null ? 0 : (uint)value.Aggregate(17, (int current, char c) => current * 31 ^ c);
            }
        }

        [HarmonyPatch(typeof(StartOfRound))]
        class StartOfRound_Patch
        {
            [HarmonyPostfix]
            [HarmonyPatch(nameof(StartOfRound.Start))]
            public static void Start_Post()
            {
                // Only the server spawns a copy, and Netcode replicates it to clients; the null
                // check covers a round that starts before RegisterPrefab has run.
                if (NetworkManager.Singleton.IsServer && netManager != null)
                    Instantiate(netManager).GetComponent<NetworkObject>().Spawn();

                foreach (var level in StartOfRound.Instance.levels)
                {
                    // Moons without planetHasTime are skipped, so they get no MoonConfig and use
                    // the default rarity when loaded.
                    if (!level.planetHasTime) continue;
                    RegisterMoonConfig(level);
                }

                // Each registered config becomes a MoonInstance in moonUsables; the indexer
                // replaces any entry with the same name instead of throwing.
                foreach (var item in RansomNetworkManager.Instance.MoonConfigs)
                {
                    RansomNetworkManager.Instance.moonUsables[item.Key] = new MoonInstance(item.Value);
                }

                // Clients then ask the server for its configs through RequestConfigsRpc.
                if (!NetworkManager.Singleton.IsServer) RansomNetworkManager.Instance.RequestConfigsRpc();
            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(StartOfRound.SceneManager_OnLoadComplete1))]
            public static void SceneManager_OnLoadComplete1_Post(StartOfRound __instance, ref string sceneName)
            {
                // Loading SampleSceneRelay leaves isEnabled as it was.
                if (sceneName == "SampleSceneRelay") return;

                // A planet that was never registered gives null, so the default rarity is rolled.
                var config = RansomNetworkManager.Instance.moonUsables.GetValueOrDefault(__instance.currentLevel.PlanetName);

                if (config != null)
                {
                    // Rarity 1 enables ransom without a roll. Otherwise the integer Random.Range
                    // excludes its upper bound, so Range(1, rarity + 1) picks 1 to rarity and only
                    // 1 enables; rarity 4 draws from 1 to 4, a one in four chance.
                    if (config.rarity == 1)
                    {
                        RansomHandler.Instance.isEnabled = true;
                        return;
                    }
                    else
                    {
                        if (Random.Range(1, config.rarity + 1) == 1) RansomHandler.Instance.isEnabled = true;
                        else RansomHandler.Instance.isEnabled = false;
                        return;
                    }
                }
                else
                {
                    // The same roll, made against the default rarity held by RansomNetworkManager.
                    if (RansomNetworkManager.Instance.defaultRarity == 1)
                    {
                        RansomHandler.Instance.isEnabled = true;
                        return;
                    }
                    else
                    {
                        if (Random.Range(1, RansomNetworkManager.Instance.defaultRarity + 1) == 1) RansomHandler.Instance.isEnabled = true;
                        else RansomHandler.Instance.isEnabled = false;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// When these prefixes return false, Harmony skips the game's method and the caller
        /// receives __result instead.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB))]
        class PlayerControllerB_Patch
        {
            [HarmonyPrefix]
            [HarmonyPatch(nameof(PlayerControllerB.NextItemSlot))]
            public static bool NextItemSlot_Pre(ref int __result, PlayerControllerB __instance)
            {
                // When the current slot is 50 during a game, the next slot becomes slotOnStart
                // rather than advancing.
                if (__instance.currentItemSlot == 50 && RansomHandler.Instance.isDuringGame)
                {
                    __result = RansomHandler.Instance.slotOnStart;
                    return false;
                }
                return true;
            }

            [HarmonyPrefix]
            [HarmonyPatch(nameof(PlayerControllerB.FirstEmptyItemSlot))]
            public static bool FirstEmptyItemSlot_Pre(ref int __result)
            {
                // During a game or an attack, every request for an empty slot answers slotOnStart.
                if (RansomHandler.Instance.isDuringGame || RansomHandler.Instance.isDuringAttack)
                {
                    __result = RansomHandler.Instance.slotOnStart;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(HUDManager))]
        class HUDManager_Patch
        {
            [HarmonyPostfix]
            [HarmonyPatch(nameof(HUDManager.Start))]
            public static void Start_Post(HUDManager __instance)
            {
                // The copy is parented to the HUDContainer's parent, which makes it a sibling of
                // the game's HUD container; it depends on RansomHUD having loaded in Awake.
                currentRansomHUD = Instantiate(RansomHUD, __instance.HUDContainer.transform.parent);
            }
        }

        #region Hacked Systems
        [HarmonyPatch(typeof(ShipTeleporter))]
        class ShipTeleporter_Patch
        {
            /// <summary>
            /// The player checked is the one targeted on the ship's map screen, compared by
            /// playerClientId against the ids in clientsWithRansom.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(nameof(ShipTeleporter.PressTeleportButtonOnLocalClient))]
            public static bool PressTeleportButtonOnLocalClient_Pre()
            {
                // If the targeted player is hacked, disable ship teleporter
                if(RansomNetworkManager.Instance.clientsWithRansom.Any(c => c == 
                    StartOfRound.Instance.mapScreen.targetedPlayer.playerClientId))
                {
                    // Returning false after the tip cancels the button press, and this runs only
                    // on the local client that pressed it.
                    HUDManager.Instance.DisplayTip("Ship teleporter", "The player you want to teleport seems to be hijacked...", true, false, "LC_Tip1");
                    return false;
                }
                return true;
            }
        }
        [HarmonyPatch(typeof(EntranceTeleport))]
        class EntranceTeleport_Patch
        {
            [HarmonyPrefix]
            [HarmonyPatch(nameof(EntranceTeleport.TeleportPlayer))]
            public static bool TeleportPlayer_Pre()
            {
                // This prefix checks no player: while a game or an attack runs, every teleport
                // through this method is refused and the lock tip is shown.
                if (RansomHandler.Instance.isDuringGame || RansomHandler.Instance.isDuringAttack)
                {
                    HUDManager.Instance.DisplayTip("Ransom", "DOOR HAS BEEN LOCKED", true, false, "LC_Tip1");
                    return false;
                }
                return true;
            }
            [HarmonyPrefix]
            [HarmonyPatch(nameof(EntranceTeleport.FinishOpeningEntrance))]
            public static bool FinishOpeningEntrance_Pre(PlayerControllerB __instance)
            {
                // Both entrance-opening prefixes block only while a game or attack is running and
                // the passed player is the local player controller.
                if ((RansomHandler.Instance.isDuringGame || RansomHandler.Instance.isDuringAttack) &&
                __instance == GameNetworkManager.Instance.localPlayerController)
                {
                    return false;
                }
                return true;
            }
            [HarmonyPrefix]
            [HarmonyPatch(nameof(EntranceTeleport.StartOpeningEntrance))]
            public static bool StartOpeningEntrance_Pre(PlayerControllerB __instance)
            {
                if ((RansomHandler.Instance.isDuringGame || RansomHandler.Instance.isDuringAttack) &&
                __instance == GameNetworkManager.Instance.localPlayerController)
                {
                    return false;
                }
                return true;
            }
        }
        #endregion
    }
}
