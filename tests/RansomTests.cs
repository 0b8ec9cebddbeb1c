/*
 * Drives the ransom flow through frames of a scene built by Host: an attack fires a set time after
 * landing, a key press turns it into the gold game, and paying, not paying, dying or the ship
 * phase each end it. Tests tune Host.Net's synced settings between building and landing, then
 * advance time with World.Run or World.RunUntil and read Host.Handler's state. Host.Counter
 * listeners on the API events check that each event fires the expected number of times.
 */
using System;
using System.IO;
using System.Linq;
using RansomLC;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

public class RansomTests
{
    /// <summary>
    /// Looks up a HUD image by a slash-separated path below HUDContainer, such as
    /// "Inventory/Slot1", so the asserts can read the colour or sprite the plug-in set.
    /// </summary>
    static Image Slot(World world, string path) => world.hud.HUDContainer.transform.Find(path).GetComponent<Image>();

    /// <summary>
    /// The second case has a minimum above the maximum; the upper bound Math.Max(min, max) + 0.1
    /// then accepts an attack 30 s after landing, with 0.1 s of slack.
    /// </summary>
    [Theory]
    [InlineData(20, 30)]
    [InlineData(30, 10)]
    public void Attack_comes_within_the_cooldown_and_is_called_off_without_input(int min, int max)
    {
        var world = Host.Build();
        var attacks = Host.Counter(API.OnRansomAttack);
        // The cooldowns are changed after Build and before Land, so the timer started on landing
        // uses them; Land(0) lands on Ridge here.
        var cfg = Host.Net.moonUsables["Ridge"];
        (cfg.cooldownMin, cfg.cooldownMax) = (min, max);
        world.Land(0);
        float landed = Time.realtimeSinceStartup;
        Assert.True(World.RunUntil(() => Host.Handler.isDuringAttack));
        Assert.InRange(Time.realtimeSinceStartup - landed, min, Math.Max(min, max) + 0.1f);
        Assert.Equal(1, attacks());
        Assert.Contains(world.player.playerClientId, Host.Net.clientsWithRansom);

        // No key press is made in this test, so the attack runs out: the game never starts, the
        // player leaves clientsWithRansom, and the next attack follows, making the count 2.
        Assert.True(World.RunUntil(() => !Host.Handler.isDuringAttack));
        Assert.False(Host.Handler.isDuringGame);
        Assert.Empty(Host.Net.clientsWithRansom);
        Assert.True(World.RunUntil(() => Host.Handler.isDuringAttack));
        Assert.Equal(2, attacks());
    }

    [Fact]
    public void Ransom_game_spawns_gold_turns_the_lights_red_and_marks_the_HUD()
    {
        var hacks = Host.Counter(API.OnRansomHack);
        // Moon 1 is Quarry, whose gold multiplier is 2 by default, as StartTests checks.
        var world = Host.Game(moon: 1);
        Assert.Equal(1, hacks());
        var coins = world.Coins();
        Assert.True(coins.Sum(c => c.value) >= 1238);
        var nodes = GameObject.FindGameObjectsWithTag("AINode").Select(n => n.transform.position).ToList();
        // Distance compares only x and z, so each coin must lie within 35 units of some AI node on
        // the ground plane, whatever its height.
        Assert.All(coins, c => Assert.Contains(nodes, n => Distance(n, c.transform.position) <= 35));
        Assert.All(world.map.allPoweredLights, l => Assert.Equal((Color.red, 1500f), (l.color, l.colorTemperature)));
        Assert.Same(Host.Handler.hackedSprintmeter, Slot(world, "TopLeftCorner/SprintMeter").sprite);
        // Slot 0 is the held slot (Game sets currentItemSlot to 0) and stays white, as does
        // "Slot4Items (1)"; the other item slots and the bottom-left image turn red.
        Assert.Equal(Color.white, Slot(world, "Inventory/Slot0").color);
        Assert.Equal(Color.white, Slot(world, "Inventory/Slot4Items (1)").color);
        Assert.All(new[] { "Inventory/Slot1", "Inventory/Slot2", "Inventory/Slot3", "BottomLeftCorner/Image" }, s => Assert.Equal(Color.red, Slot(world, s).color));
        Assert.NotNull(world.hud.HUDContainer.transform.Find("Inventory/Slot1/HackedSlot"));
        // With SwitchItem disabled for the game, the player cannot change the held slot.
        Assert.False(InputSystem.actions.FindAction("SwitchItem").enabled);

        // One frame after the game starts the timer reads 01:18, the 78 s that ReturnTime formats
        // in RuleTests; ten more seconds give 01:09.
        World.Run(World.FrameTime);
        Assert.Equal("01:18", Host.Handler.timeLeft.text);
        World.Run(10);
        Assert.Equal("01:09", Host.Handler.timeLeft.text);
    }

    static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

    [Fact]
    public void Paying_500_ends_the_game_and_restores_everything()
    {
        var paid = Host.Counter(API.OnRansomPaid);
        var world = Host.Game();
        var sprint = Slot(world, "TopLeftCorner/SprintMeter");
        // TakeWhile stops picking up once the ransom is paid, so coins past the 500 mark stay for
        // the cleanup checked below.
        foreach (var coin in world.Coins().TakeWhile(_ => Host.Handler.isDuringGame))
        {
            // collectedText shows what is still due, so each pickup must lower it by that coin's
            // value, e.g. 500 becomes 450 after a coin worth 50.
            int left = int.Parse(Host.Handler.collectedText.text);
            coin.OnPickup();
            Assert.Equal(left - coin.value, int.Parse(Host.Handler.collectedText.text));
        }
        Assert.Equal(1, paid());
        Assert.False(Host.Handler.isDuringGame);
        Assert.All(world.map.allPoweredLights, l => Assert.Equal((Color.white, 6500f), (l.color, l.colorTemperature)));
        Assert.All(new[] { "Inventory/Slot1", "BottomLeftCorner/Image" }, s => Assert.Equal(Color.white, Slot(world, s).color));
        // The sprint meter gets back a sprite named "SprintMeter" in place of the hacked one, and
        // Slot1's Animator runs again.
        Assert.True(Slot(world, "Inventory/Slot1").GetComponent<Animator>().enabled);
        Assert.Equal("SprintMeter", sprint.sprite.name);
        Assert.True(InputSystem.actions.FindAction("SwitchItem").enabled);
        Assert.Empty(world.Coins());
        Assert.Empty(Host.Net.clientsWithRansom);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 50)]
    public void Not_paying_despawns_all_but_the_held_item_and_kills_or_damages_the_player(bool kills, int held)
    {
        // With held set to 50 the item kept is the one in ItemOnlySlot; with 0 it is the one in
        // item slot 0.
        var notPaid = Host.Counter(API.OnRansomNotPaid);
        var world = Host.Game(held: held);
        var ladder = new GameObject("Ladder");
        // The ladder is a spawned NetworkObject, like the other items the unpaid ransom removes.
        ladder.AddComponent<NetworkObject>().Spawn();
        world.player.ItemOnlySlot = ladder.AddComponent<GrabbableObject>();
        Host.Net.killsPlayer = kills;
        Host.Net.damageAmount = 30;
        // 90 is the RunUntil limit; it outlasts the 01:18 timer, so the game must end by running
        // out.
        Assert.True(World.RunUntil(() => !Host.Handler.isDuringGame, 90));
        Assert.Equal(1, notPaid());
        Assert.Equal((held == 0, held == 50), (world.player.ItemSlots[0] != null, world.player.ItemOnlySlot != null));
        Assert.True(world.player.ItemSlots[1] == null);
        Assert.True(world.player.ItemSlots[3] == null);
        Assert.All(new[] { 1, 3 }, i => Assert.Equal((null, false), (world.hud.itemSlotIcons[i].sprite, world.hud.itemSlotIcons[i].enabled)));
        // With killsPlayer off, damageAmount 30 leaves health at 70 (100 − 30); with it on, the
        // player is dead at 0.
        Assert.Equal((kills, kills ? 0 : 70), (world.player.isPlayerDead, world.player.health));
    }

    [Fact]
    public void A_moon_without_a_day_clock_uses_the_default_settings()
    {
        var world = Host.Build();
        Host.Net.defaultCooldownMin = Host.Net.defaultCooldownMax = 1;
        Host.Net.defaultGoldMultiplier = 2f;
        // Moon 2 has no entry in moonUsables, so the defaults set above rule: cooldown 1 lets the
        // game start within the limit of 5, and multiplier 2 gives the same minimum total as
        // Quarry.
        world.Land(2);
        Assert.True(Host.Handler.isEnabled);
        Keyboard.current.anyKey.isPressed = true;
        Assert.True(World.RunUntil(() => Host.Handler.isDuringGame, 5));
        Assert.True(world.Coins().Sum(c => c.value) >= 1238);
    }

    [Fact]
    public void Hacked_systems_refuse_the_teleporter_and_entrances_and_keep_the_held_slot()
    {
        var world = Host.Build();
        var cfg = Host.Net.moonUsables["Ridge"];
        cfg.cooldownMin = cfg.cooldownMax = 1;
        world.Land(0);
        Assert.Equal(2, world.player.FirstEmptyItemSlot());
        Assert.True(World.RunUntil(() => Host.Handler.isDuringAttack));
        // During the attack alone the entrance still works and puts the player inside the factory.
        world.entrance.TeleportPlayer();
        Assert.True(world.player.isInsideFactory);

        Keyboard.current.anyKey.isPressed = true;
        Assert.True(World.RunUntil(() => Host.Handler.isDuringGame));
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured so the tips from the refused teleporter and locked door can
        // be read; the finally block puts the real writer back for later tests.
        Console.SetOut(output);
        try
        {
            world.teleporter.PressTeleportButtonOnLocalClient();
            world.entrance.TeleportPlayer();
        }
        finally { Console.SetOut(console); }
        // Still inside: the locked entrance did not move the player.
        Assert.True(world.player.isInsideFactory);
        Assert.Contains("[Tip] Ship teleporter: The player you want to teleport seems to be hijacked...", output.ToString());
        Assert.Contains("[Tip] Ransom: DOOR HAS BEEN LOCKED", output.ToString());
        // Before the attack FirstEmptyItemSlot gave 2; during the game it gives 0.
        Assert.Equal(0, world.player.FirstEmptyItemSlot());
    }

    [Fact]
    public void Scan_nodes_show_each_coins_value_when_turned_on()
    {
        var world = Host.Build();
        Host.Net.scanNodes = true;
        // Gold is spawned directly, with no attack or game running, after scanNodes was turned on.
        Host.Handler.HandleSpawningGold(100);
        World.Run(World.FrameTime);
        var coin = world.Coins()[0];
        Assert.True(coin.scan.gameObject.activeInHierarchy);
        Assert.Equal((coin.value, $"Value: {coin.value}"), (coin.scan.scrapValue, coin.scan.subText));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Dying_or_the_ship_phase_during_the_game_or_attack_resets_everything(bool dies)
    {
        var world = Host.Game();
        // Either flag alone ends the game within one frame, despawning the coins and restoring the
        // lights and the SwitchItem action.
        if (dies) world.player.isPlayerDead = true;
        else world.round.inShipPhase = true;
        World.Run(World.FrameTime);
        Assert.False(Host.Handler.isDuringGame);
        Assert.Empty(world.Coins());
        Assert.Empty(Host.Net.clientsWithRansom);
        Assert.Equal(Color.white, world.map.allPoweredLights[0].color);
        Assert.True(InputSystem.actions.FindAction("SwitchItem").enabled);

        (world.player.isPlayerDead, world.round.inShipPhase) = (false, false);
        world.Land(0);
        Assert.True(World.RunUntil(() => Host.Handler.isDuringAttack));
        if (dies) world.player.isPlayerDead = true;
        else world.round.inShipPhase = true;
        World.Run(World.FrameTime);
        // After that reset the entrance works again and leaves the player outside the factory.
        world.entrance.TeleportPlayer();
        Assert.False(world.player.isInsideFactory);
    }
}
