// Blank placeholder for RansomUI.prefab in the asset bundle "ransomassets", which was made in the
// engine's editor and is missing. Built in code with the children, texts, clips, sprites and coin
// prefabs that RansomHandler looks up, all blank: no art, no animation. Compiled with the host,
// where the plug-in's types are visible; the host stores it in the stand-in bundle.
using System.Collections.Generic;
using System.Linq;
using RansomLC;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class RansomAssets
{
    public const string PrefabName = "Assets/LethalCompany/Mods/Ransom/RansomUI.prefab";

    public static void Store() => AssetBundle.Store("ransomassets", PrefabName, BuildRansomUI());

    static GameObject BuildRansomUI()
    {
        var root = Panel("RansomUI", null, 1920, 1080);
        var handler = root.AddComponent<RansomHandler>();
        handler.ransomAnim = root.AddComponent<Animator>();
        handler.audioSource = root.AddComponent<AudioSource>();
        Panel("Ransom", root, 400, 400);
        var windows = Panel("Windows", root, 1920, 1080);
        handler.windowTypes = Enumerable.Range(1, 3).Select(i =>
        {
            var popup = Panel($"Popup{i}", windows, 480, 270);
            return new WindowType
            {
                mainRect = popup.GetComponent<RectTransform>(),
                image = popup.AddComponent<Image>(),
                spriteTypes = new List<Sprite> { new() { name = $"Popup{i}a" }, new() { name = $"Popup{i}b" } }
            };
        }).ToList();
        var mainWindow = Panel("MainWindow", root, 800, 450);
        handler.collectedText = Panel("Collected", mainWindow, 200, 60).AddComponent<TMP_Text>();
        handler.timeLeft = Panel("TimeLeft", mainWindow, 200, 60).AddComponent<TMP_Text>();
        Panel("Downloading", root, 600, 80);
        Panel("RedVignette", root, 1920, 1080);
        foreach (Transform child in root.transform) child.gameObject.SetActive(false);

        handler.audioClips = Enumerable.Range(0, 8).Select(i => new AudioClip { name = $"RansomClip{i}" }).ToList();
        handler.hackedSprintmeter = new Sprite { name = "HackedSprintMeter" };
        handler.inventoryObject = Panel("HackedSlot", null, 60, 60);
        handler.inventoryObject.AddComponent<Image>().color = Color.red;
        handler.goldCollectables = new List<GoldCollectable> { Coin("GoldCoin", 50, 3), Coin("GoldBar", 150, 1) };
        return root;
    }

    static GoldCollectable Coin(string name, int value, int rarity)
    {
        var coin = new GameObject(name, asset: true);
        var scanNode = new GameObject("ScanNode");
        scanNode.transform.parent = coin.transform;
        scanNode.SetActive(false);
        var controller = coin.AddComponent<CoinController>();
        controller.value = value;
        controller.scan = scanNode.AddComponent<ScanNodeProperties>();
        return new GoldCollectable { prefab = coin, rarity = rarity };
    }

    static GameObject Panel(string name, GameObject parent, float width, float height)
    {
        var ui = new GameObject(name, asset: parent == null);
        if (parent != null) ui.transform.parent = parent.transform;
        ui.AddComponent<RectTransform>().rect = new Rect { width = width, height = height };
        return ui;
    }
}
