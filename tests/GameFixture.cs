using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using ValheimCuisine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimCuisine.Tests;

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

/// <summary>
/// Starts the plug-in once for the whole run, as the example does: BepInEx folders, the plug-in's
/// component (Awake), then the game waking up with the content the game and the plug-in's bundle
/// would hold. Each area adds its wake-time content in its own Content* part.
/// </summary>
public sealed partial class GameFixture
{
    public static string ConfigDir;
    public static string ConfigPath => Path.Combine(ConfigDir, "BrariTo.ValheimCuisine.cfg");
    public static ValheimCuisinePlugin Plugin;
    public static Player Player;
    static GameObject s_prefabs;
    static readonly List<GameObject> s_content = new List<GameObject>();

    public GameFixture()
    {
        ConfigDir = Path.Combine(Path.GetTempPath(), "vc-tests-" + Guid.NewGuid().ToString("N"), "BepInEx", "config");
        Directory.CreateDirectory(ConfigDir);
        Paths.ConfigPath = ConfigDir;
        // A player's own settings, read by the plug-in as it binds: one line of it is broken.
        File.WriteAllText(ConfigPath, "[Conversions - Oven]\nConversions = CarrotSeeds:Carrot:20;Broken;Flax:NoSuchItem:10;Flax:LinothThread:abc;Flax:LinothThread:10\n");
        UnityEngine.Random.InitState(1);

        // The plug-in's asset bundle holds its (placeholder) content before the plug-in starts and reads it.
        BundleB();
        BundleC();
        BundleD();
        BundleE();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<ValheimCuisinePlugin>();
        // Settings the tests change stay in memory, so the file watcher only sees edits a test makes on disk.
        Plugin.Config.SaveOnConfigSet = false;

        s_prefabs = new GameObject("_Prefabs");
        s_prefabs.SetActive(false);
        ContentA();
        ContentB();
        ContentC();
        ContentD();
        ContentE();

        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<ZNet>();
        main.AddComponent<Game>();
        main.AddComponent<ObjectDB>().m_items.AddRange(s_content.Where(go => go.GetComponent<ItemDrop>() != null));
        main.GetComponent<ObjectDB>().m_StatusEffects.AddRange(s_effects);
        main.AddComponent<ZNetScene>().m_prefabs.AddRange(s_content);
        main.SetActive(true);
        Player = Game.instance.SpawnPlayer(Vector3.zero);
        StubHost.Step();
    }

    static partial void BundleB();
    static partial void BundleC();
    static partial void BundleD();
    static partial void BundleE();
    static partial void ContentB();
    static partial void ContentC();
    static partial void ContentD();
    static partial void ContentE();

    static void ContentA()
    {
        foreach (string item in new[] { "CarrotSeeds", "Carrot", "Flax", "LinothThread", "RawMeat", "CookedMeat" }) Item(item);
        Prefab("piece_oven").AddComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion
        {
            m_from = GetItem("RawMeat"), m_to = GetItem("CookedMeat"), m_cookTime = 25f
        });
    }

    /// <summary>A prefab under an inactive holder, placed into ZNetScene as the game's content; the plug-in's own (VC_…) go into its bundle (Bundle* parts).</summary>
    public static GameObject Prefab(string name)
    {
        if (name.StartsWith("VC_")) return BundlePrefab(name);
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_prefabs.transform);
        s_content.Add(go);
        return go;
    }

    /// <summary>A prefab of the plug-in's asset bundle "valheimcuisine" (under an inactive holder), for the Bundle* parts.</summary>
    public static GameObject BundlePrefab(string name)
    {
        if (s_bundle == null) { s_bundle = new GameObject("_Bundle"); s_bundle.SetActive(false); }
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_bundle.transform);
        AssetBundle.ForName("valheimcuisine").Add(go);
        return go;
    }
    static GameObject s_bundle;

    /// <summary>A status effect placed into ObjectDB as it wakes; found by the hash of its name.</summary>
    public static T Effect<T>(string name) where T : StatusEffect
    {
        T se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        s_effects.Add(se);
        return se;
    }
    static readonly List<StatusEffect> s_effects = new List<StatusEffect>();

    /// <summary>An item prefab as the game defines one: "$item_" + lower-case name.</summary>
    public static ItemDrop Item(string name)
    {
        ItemDrop drop = Prefab(name).AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return drop;
    }

    public static ItemDrop GetItem(string name) =>
        (s_content.FirstOrDefault(go => go.name == name) ?? AssetBundle.ForName("valheimcuisine").LoadAsset<GameObject>(name)).GetComponent<ItemDrop>();

    /// <summary>Advances the host's time by whole frames.</summary>
    public static void Run(float seconds, float dt = 0.05f)
    {
        for (float t = 0; t < seconds; t += dt) StubHost.Step(dt);
    }
}
