/*
 * Checks what loading the plug-in and starting a lobby set up: the written .cfg, the Harmony
 * patches, the RansomUI prefab, the network prefab hash, the spawned RansomNetworkManager with a
 * config per timed moon, the config sync RPCs, the landing roll and where the HUD copy goes.
 * Settings come from a fresh file, since Host deletes it before loading, or from a user .cfg
 * passed to Host.BuildWithConfig.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using RansomLC;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void Loading_writes_the_settings_applies_the_patches_and_loads_the_prefab()
    {
        Host.Build();
        var cfg = File.ReadAllText(Host.ConfigPath);
        Assert.Contains("[General]", cfg);
        Assert.Contains("Kill Player = True", cfg);
        Assert.Contains("Damage amount = 90", cfg);
        Assert.Contains("[Default]", cfg);
        Assert.Contains("Cooldown maximum = 150", cfg);
        Assert.True(Harmony.HasAnyPatches("VelmeLin.ransomLC"));
        Assert.Equal("RansomUI", Plugin.RansomHUD.name);
    }

    [Fact]
    public void SetSingleton_registers_the_network_prefab_under_the_hash_of_the_GUID()
    {
        var world = Host.Build();
        // A fixed result for a short input pins the hash; the prefab is then looked up under the
        // hash of the plug-in GUID.
        Assert.Equal(19248u, Plugin.NetworkPrefabPatch.GetHash("ab"));
        var prefab = world.network.PrefabHandler.prefabs[Plugin.NetworkPrefabPatch.GetHash("VelmeLin.ransomLC")];
        Assert.Same(Plugin.netManager, prefab);
        Assert.NotNull(prefab.GetComponent<RansomNetworkManager>());
    }

    [Fact]
    public void Lobby_start_spawns_the_manager_and_gives_each_timed_moon_its_config()
    {
        Host.Build();
        Assert.True(Host.Net.GetComponent<NetworkObject>().IsSpawned);
        // Only Ridge and Quarry get entries, in that order; level 2, which has no day clock, gets
        // none.
        Assert.Equal(new[] { "Ridge", "Quarry" }, Host.Net.moonUsables.Keys);
        Assert.Equal(new[] { "Ridge", "Quarry" }, Host.Net.MoonConfigs.Keys);
        var quarry = Host.Net.moonUsables["Quarry"];
        Assert.Equal((1, 50, 100, 2f), (quarry.rarity, quarry.cooldownMin, quarry.cooldownMax, quarry.goldMultiplier));
        Assert.Contains("[Quarry]", File.ReadAllText(Host.ConfigPath));

        // In the user file Rarity 0 is not taken, leaving 1, while Cooldown minimum 7 is; Cooldown
        // maximum keeps its default of 100.
        Host.BuildWithConfig("[Ridge]\nRarity = 0\nCooldown minimum = 7\n");
        var ridge = Host.Net.moonUsables["Ridge"];
        Assert.Equal((1, 7, 100), (ridge.rarity, ridge.cooldownMin, ridge.cooldownMax));
    }

    [Fact]
    public void Config_sync_applies_the_valid_entries_and_skips_the_rest()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes 1.5 as 1,5, so this checks that both the .cfg value and the synced
        // strings are read with a dot.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Host.BuildWithConfig("[Ridge]\nGold multiplier = 1.5\n");
            Assert.Equal(1.5f, Host.Net.moonUsables["Ridge"].goldMultiplier);
            // Arguments: defaults as rarity|min|max|multiplier, then ';'-separated moon entries
            // name|rarity|min|max|multiplier, then killsPlayer, scanNodes and damageAmount. Only
            // the Ridge entry is applied; the Quarry entries with two fields or a non-number are
            // skipped, and Depot, with no config, is not added.
            Host.Net.SendConfigsRpc("3|10|20|1.5", "Ridge|4|5|6|1.5;Quarry|2|3;Quarry|x|1|1|1;Quarry|2|3|4|x;Depot|9|9|9|9", false, true, 40);
            var ridge = Host.Net.moonUsables["Ridge"];
            var quarry = Host.Net.moonUsables["Quarry"];
            Assert.Equal((4, 5, 6, 1.5f), (ridge.rarity, ridge.cooldownMin, ridge.cooldownMax, ridge.goldMultiplier));
            Assert.Equal((1, 50, 100, 2f), (quarry.rarity, quarry.cooldownMin, quarry.cooldownMax, quarry.goldMultiplier));
            Assert.False(Host.Net.moonUsables.ContainsKey("Depot"));
            Assert.Equal((3, 10, 20, 1.5f), (Host.Net.defaultRarity, Host.Net.defaultCooldownMin, Host.Net.defaultCooldownMax, Host.Net.defaultGoldMultiplier));
            Assert.Equal((false, true, 40), (Host.Net.killsPlayer, Host.Net.scanNodes, Host.Net.damageAmount));

            // Asking the host again brings Ridge back to the .cfg values, with 1.5 from the user
            // file; killsPlayer keeps the synced false.
            Host.Net.RequestConfigsRpc();
            Assert.Equal((1, 50, 100, 1.5f), (ridge.rarity, ridge.cooldownMin, ridge.cooldownMax, ridge.goldMultiplier));
            Assert.Equal(1.5f, Host.Net.defaultGoldMultiplier);
            Assert.False(Host.Net.killsPlayer);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Landing_roll_enables_the_ransom_with_chance_one_in_rarity()
    {
        var world = Host.Build();
        // Rarity 1 is a chance of one in one, so this landing enables the ransom.
        world.Land(0);
        Assert.True(Host.Handler.isEnabled);

        Host.Net.moonUsables["Ridge"].rarity = 4;
        Random.InitState(7);
        // With rarity 4 about a quarter of 400 landings, near 100, should enable it; seed 7 fixes
        // the rolls and 70 to 130 allows for the spread.
        int enabled = Enumerable.Range(0, 400).Count(_ => { world.Land(0); return Host.Handler.isEnabled; });
        Assert.InRange(enabled, 70, 130);

        Host.Handler.isEnabled = false;
        world.round.currentLevel = world.round.levels[2];
        // Loading this scene with level 2, which has no config, leaves the ransom off.
        world.round.SceneManager_OnLoadComplete1("SampleSceneRelay");
        Assert.False(Host.Handler.isEnabled);
    }

    [Fact]
    public void Landing_roll_uses_the_rarity_synced_from_the_host()
    {
        var world = Host.BuildWithConfig("[Ridge]\nRarity = 100\n");
        // The local file says rarity 100 but the host sends 1; a roll at one in one always enables
        // the ransom, while one in 100 would rarely.
        Host.Net.SendConfigsRpc("1|100|150|1", "Ridge|1|50|100|1", true, false, 90);
        Random.InitState(1);
        world.Land(0);
        Assert.True(Host.Handler.isEnabled);
    }

    [Fact]
    public void HUD_start_puts_the_RansomUI_beside_the_HUD_container()
    {
        var world = Host.Build();
        var ui = Plugin.currentRansomHUD;
        // currentRansomHUD is a copy made for this HUD, not the loaded prefab, placed as a sibling
        // of HUDContainer.
        Assert.NotSame(Plugin.RansomHUD, ui);
        Assert.Same(world.hud.HUDContainer.transform.parent, ui.transform.parent);
        Assert.Same(ui.GetComponent<RansomHandler>(), Host.Handler);
    }
}
