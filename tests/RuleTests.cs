/*
 * Checks single rules of RansomHandler by calling its methods directly on a built scene: the mm:ss
 * timer text, how gold is picked and placed, and the 500 payment threshold.
 */
using System.Collections.Generic;
using System.Linq;
using RansomLC;
using UnityEngine;
using Xunit;

public class RuleTests
{
    [Fact]
    public void ReturnTime_formats_seconds_as_mm_ss()
    {
        Host.Build();
        Assert.Equal("01:18", Host.Handler.ReturnTime(78));
        Assert.Equal("00:05", Host.Handler.ReturnTime(5));
    }

    [Fact]
    public void Gold_pick_ignores_weightless_entries_stops_at_the_target_and_needs_AI_nodes()
    {
        var world = Host.Build();
        var coin = Host.Handler.goldCollectables.Single(g => g.prefab.name == "GoldCoin").prefab;
        var bar = Host.Handler.goldCollectables.Single(g => g.prefab.name == "GoldBar").prefab;
        Host.Handler.goldCollectables = new List<GoldCollectable>
        {
            new() { prefab = bar, rarity = 0 },
            new() { prefab = coin, rarity = 2 },
            new() { prefab = null, rarity = 5 },
        };
        // The bar has weight 0 and the null prefab is skipped, so only coins worth 50 come: 50,
        // 100, then 150 reaches 120 and spawning stops.
        Host.Handler.HandleSpawningGold(120);
        Assert.Equal(new[] { 50, 50, 50 }, world.Coins().Select(c => c.value));

        foreach (var node in GameObject.FindGameObjectsWithTag("AINode")) Object.Destroy(node);
        // With no AI nodes left nothing more spawns, even for 500, so the three coins from before
        // remain.
        Host.Handler.HandleSpawningGold(500);
        Assert.Equal(3, world.Coins().Length);
    }

    [Fact]
    public void DepositGold_pays_the_ransom_at_500()
    {
        Host.Game();
        // 499 leaves 1 due, shown as "1"; one more reaches 500 and ends the game.
        Host.Handler.DepositGold(499);
        Assert.True(Host.Handler.isDuringGame);
        Assert.Equal("1", Host.Handler.collectedText.text);
        Host.Handler.DepositGold(1);
        Assert.False(Host.Handler.isDuringGame);
    }
}
