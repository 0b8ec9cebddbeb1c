// The host example: does the mod loader's and the game's part on the stand-ins, and prints what a
// player would see. Its settings are in BepInEx/config/VelmeLin.ransomLC.cfg; edit them between runs.
using System;
using System.Linq;
using RansomLC;
using UnityEngine;
using UnityEngine.InputSystem;

// The plug-in is loaded first because Build begins with Engine.Reset, which destroys every root
// object but those flagged HideAndDontSave, as the loader's object is.
World.LoadPlugin();
var world = World.Build();
var handler = RansomHandler.Instance;

// Stamps each line with the simulated clock, which moves only when Engine.Tick runs, seven wide
// with two decimals, as in [   2.05s].
void Say(string text) => Console.WriteLine($"[{Time.realtimeSinceStartup,7:0.00}s] {text}");
API.OnRansomAttack.AddListener(() => Say("API event: OnRansomAttack"));
API.OnRansomHack.AddListener(() => Say("API event: OnRansomHack"));
API.OnRansomPaid.AddListener(() => Say("API event: OnRansomPaid"));
API.OnRansomNotPaid.AddListener(() => Say("API event: OnRansomNotPaid"));

void ShowLights() => Say($"Lights: {world.map.allPoweredLights[0].color} at {world.map.allPoweredLights[0].colorTemperature} K");

void ShowGame()
{
    // One frame runs first, since Run(FrameTime) is a single Tick.
    World.Run(World.FrameTime);
    var coins = world.Coins();
    Say($"{coins.Length} coins spawned, worth {coins.Sum(c => c.value)} in all, {coins.Count(c => c.scan.gameObject.activeInHierarchy)} with a scan node shown; "
        + $"{handler.collectedText.text} to pay, {handler.timeLeft.text} left");
    ShowLights();
}

void ShowPlayer()
{
    ShowLights();
    Say("Items left: " + string.Join(", ", world.player.ItemSlots.Select((item, slot) => $"slot {slot}: {(item != null ? item.name : "empty")}")));
    Say(world.player.isPlayerDead ? "The player is dead" : $"The player is alive with {world.player.health} health");
}

world.Land(0);
Say($"Landed on {world.round.currentLevel.PlanetName}: the ransom is {(handler.isEnabled ? "enabled" : "not enabled")}");
if (!handler.isEnabled) return;
Say("The player goes inside the factory");

Console.WriteLine("\n== First attack: the player gives no input");
// Waits for an attack to begin, then to end; RunUntil gives up after 600 simulated seconds.
World.RunUntil(() => handler.isDuringAttack);
World.RunUntil(() => !handler.isDuringAttack);
Say(handler.isDuringGame ? "The game started" : "No input: the attack is called off, and another is scheduled");

Console.WriteLine("\n== Second attack: a key is held, and the player pays");
// The key stays held for the rest of the run; only World.Round clears it.
Keyboard.current.anyKey.isPressed = true;
World.RunUntil(() => handler.isDuringGame);
ShowGame();
Say("The player tries the ship teleporter and an entrance");
world.teleporter.PressTeleportButtonOnLocalClient();
world.entrance.TeleportPlayer();
// The coins are listed once; the loop ends as soon as the game does, leaving any later coins
// unpicked.
foreach (var coin in world.Coins())
{
    if (!handler.isDuringGame) break;
    // Two simulated seconds, about 40 frames, pass before each pickup.
    World.Run(2);
    coin.OnPickup();
    Say($"Picked up {coin.value}: {handler.collectedText.text} left to pay, {handler.timeLeft.text} on the clock");
}
Say($"Coins left in the level: {world.Coins().Length}; item switching {(InputSystem.actions.FindAction("SwitchItem").enabled ? "on" : "off")}");
ShowPlayer();

Console.WriteLine("\n== Third attack: the player doesn't pay");
World.RunUntil(() => handler.isDuringGame);
ShowGame();
while (handler.isDuringGame)
{
    Say($"Countdown: {handler.timeLeft.text}");
    // Ten simulated seconds, about 200 frames, between printouts.
    World.Run(10);
}
ShowPlayer();
