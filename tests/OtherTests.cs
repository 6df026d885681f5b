/*
 * Adds bundle content and game content to the shared fixture, then tests several smaller plug-in
 * features. These are Ran's Embrace serpent spawning around a drinker at sea, bat and wraith
 * repellents, the quern's turning top, routing of bundle audio to the SFX mixer group, scene
 * registration of a bundle location's network objects, and keyboard shortcuts. BundleE runs before
 * the plug-in component is added, so its prefabs are already in the bundle the plug-in reads.
 * ContentE runs afterwards and adds game prefabs and status effects that ObjectDB and ZNetScene
 * take in as they wake. Settings restores every config value a test changes, and Sea builds and
 * removes a sea scene around the shared player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimCuisine.Tests;

public sealed partial class GameFixture
{
    /// <summary>
    /// Kept so the location test can check that the game's own chest is still what ZNetScene
    /// returns, even though the bundle holds an object of the same name.
    /// </summary>
    internal static GameObject GameChest;

    // The bundle's quern station (its top under a model part), a sound effect, and a location with network objects.
    static partial void BundleE()
    {
        // The quern's in-use object starts inactive, and its top sits under a Model child turned
        // 90° about x, the rest pose the quern test measures angles from.
        GameObject quern = BundlePrefab("VC_Quern");
        quern.AddComponent<Piece>();
        CraftingStation station = quern.AddComponent<CraftingStation>();
        station.m_inUseObject = ChildE(quern, "InUse", false);
        ChildE(ChildE(quern, "Model", true), "QuernTop", true).transform.localRotation = Quaternion.Euler(90f, 0f, 0f);

        // The audio source sits on an inactive child, so the audio test finds it with
        // includeInactive set to true.
        ChildE(BundlePrefab("sfx_vc_grind"), "Audio", false).AddComponent<AudioSource>();

        // VC_LocChest is nested under an inactive Interior child, and TreasureChest_meadows has
        // the same name as the game chest added in ContentE.
        GameObject location = BundlePrefab("VC_Loc_FreydisGrove");
        location.AddComponent<Location>();
        ChildE(ChildE(location, "Interior", false), "VC_LocChest", true).AddComponent<ZNetView>();
        ChildE(location, "TreasureChest_meadows", true).AddComponent<ZNetView>();
    }

    /// <summary>
    /// Creates a named child with the given active state, used to build the nested bundle prefabs.
    /// </summary>
    static GameObject ChildE(GameObject parent, string name, bool active)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.SetActive(active);
        return go;
    }

    static partial void ContentE()
    {
        // A zone system is created only when none exists yet, so the world keeps a single
        // instance.
        if (ZoneSystem.instance == null) new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        // Each creature prefab gets a network view, a Character and a MonsterAI, so spawners and
        // Instantiate produce creatures the tests can find and query.
        foreach (string creature in new[] { "Serpent", "BonemawSerpent", "Bat", "Wraith" })
        {
            GameObject prefab = Prefab(creature);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Character>();
            prefab.AddComponent<MonsterAI>();
        }
        GameChest = Prefab("TreasureChest_meadows");
        GameChest.AddComponent<ZNetView>();
        // These effects are registered with ObjectDB by name, and the tests add them to the player
        // by the name's stable hash.
        Effect<StatusEffect>("VC_RanEmbraceEffect");
        Effect<SE_Stats>("VC_BatRepellent");
        Effect<SE_Stats>("VC_WraithRepellent");
    }
}

[Collection("Game")]
public class OtherTests
{
    const string Serpents = "Rans Embrace - Serpents", Bonemaws = "Rans Embrace - Bonemaw Serpents";
    static Player Player => GameFixture.Player;

    /// <summary>Sets config values for a test and puts the old ones back.</summary>
    sealed class Settings : IDisposable
    {
        /// <summary>
        /// Each entry's value is recorded only before its first change, so setting the same key
        /// twice still restores the value from before the test.
        /// </summary>
        readonly List<(ConfigEntryBase entry, object value)> _old = new List<(ConfigEntryBase, object)>();
        public Settings Set<T>(string section, string key, T value)
        {
            // Bind returns the plug-in's existing entry for this section and key; the assertion
            // also requires every key a test touches to carry a description.
            ConfigEntry<T> entry = GameFixture.Plugin.Config.Bind(section, key, value);
            Assert.NotEqual("", entry.Description.Description);
            if (_old.All(o => o.entry != entry)) _old.Add((entry, entry.BoxedValue));
            entry.Value = value;
            return this;
        }
        /// <summary>
        /// Writes the recorded values back through BoxedValue, so entries of any type are restored.
        /// </summary>
        public void Dispose() { foreach (var (entry, value) in _old) entry.BoxedValue = value; }
    }

    /// <summary>A drinker of Ran's Embrace far out on a sea of the given biome, with a spawner holding the entries.</summary>
    sealed class Sea : IDisposable
    {
        /// <summary>
        /// The drinker, the ground and the spawner share one point far from the origin, where other
        /// tests place their objects.
        /// </summary>
        static readonly Vector3 Far = new Vector3(5000f, 0f, 5000f);
        readonly GameObject _ground, _list, _spawner;

        public Sea(Heightmap.Biome biome, params SpawnSystem.SpawnData[] entries)
        {
            _ground = new GameObject("_Sea");
            _ground.transform.position = Far;
            Heightmap map = _ground.AddComponent<Heightmap>();
            map.m_width = 400;
            // Giving all four corners the same biome makes the whole map read as that biome.
            map.m_cornerBiomes = new[] { biome, biome, biome, biome };
            Player.transform.position = Far;
            // The player has Ran's Embrace for the sea's lifetime; Dispose removes it and moves
            // the player back to the origin.
            Player.GetSEMan().AddStatusEffect("VC_RanEmbraceEffect".GetStableHashCode());
            _list = new GameObject("_SpawnList");
            _list.AddComponent<SpawnSystemList>().m_spawners.AddRange(entries);
            _spawner = new GameObject("_Spawner");
            _spawner.transform.position = Far;
            _spawner.AddComponent<ZNetView>();
            // The spawner reads the caller's entry objects through its list, so a test can check
            // those same objects afterwards to see whether their fields were put back.
            _spawner.AddComponent<SpawnSystem>().m_spawnLists.Add(_list.GetComponent<SpawnSystemList>());
        }

        public static List<Character> Creatures(string prefab) =>
            Character.GetAllCharacters().Where(c => c != null && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

        public void Dispose()
        {
            // Destroys both serpent kinds through ZNetScene, so no serpents carry into the next
            // test.
            foreach (Character c in Creatures("Serpent").Concat(Creatures("BonemawSerpent"))) ZNetScene.instance.Destroy(c.gameObject);
            Object.Destroy(_spawner);
            Object.Destroy(_list);
            Object.Destroy(_ground);
            Player.GetSEMan().RemoveStatusEffect("VC_RanEmbraceEffect".GetStableHashCode());
            Player.transform.position = Vector3.zero;
        }
    }

    /// <summary>
    /// Vanilla spawning never fires on its own with these values (chance 0, a 1000 s interval, at
    /// most one), so any serpent that appears comes from the plug-in.
    /// </summary>
    static SpawnSystem.SpawnData Entry(string prefab, Heightmap.Biome biome = Heightmap.Biome.Ocean) => new SpawnSystem.SpawnData
    {
        m_name = prefab, m_prefab = ZNetScene.instance.GetPrefab(prefab), m_biome = biome,
        m_maxSpawned = 1, m_spawnInterval = 1000f, m_spawnChance = 0f, m_spawnDistance = 0f
    };

    /// <summary>
    /// Extra serpents carry this ZDO flag, which is how the tests tell them apart from vanilla
    /// spawns.
    /// </summary>
    static bool IsExtra(Character c) => c.m_nview.GetZDO().GetBool("VC_RanExtraSerpent");

    // ---------------------------------------------------------------- Ran's Embrace

    [Fact]
    public void RansEmbrace_BoostsTheSerpentEntryForThatPassOnly_AndGivesItsSpawnsTheStars()
    {
        // The minimum of 2 stars above a maximum of 1 means 2 stars, which GetLevel reports as
        // level 3.
        using var settings = new Settings().Set(Serpents, "Vanilla Spawn Chance (%)", 100f)
            .Set(Serpents, "Minimum Stars", 2).Set(Serpents, "Maximum Stars", 1);
        SpawnSystem.SpawnData entry = Entry("Serpent");
        entry.m_requiredGlobalKey = "defeated_bonemass";
        using var sea = new Sea(Heightmap.Biome.Ocean, entry);

        // The first spawner pass happens at 10 s, so 10.1 s allows exactly one pass.
        GameFixture.Run(10.1f);

        // Chance 0 -> 100, the world key relaxed, max 1 -> 3; a maximum below the minimum means the minimum: 2 stars.
        List<Character> serpents = Sea.Creatures("Serpent");
        Assert.Equal(3, serpents.Count);
        Assert.All(serpents, s => Assert.Equal(3, s.GetLevel()));
        Assert.All(serpents, s => Assert.True(s.GetComponent<BaseAI>().m_huntPlayer));
        // After the pass the entry is back to chance 0, max 1, interval 1000, levels 1, no hunting
        // and its original key, so the boost lasted for that pass only.
        Assert.Equal((0f, 1, 1000f, 1, 1, false, "defeated_bonemass"), (entry.m_spawnChance, entry.m_maxSpawned, entry.m_spawnInterval,
            entry.m_minLevel, entry.m_maxLevel, entry.m_huntPlayer, entry.m_requiredGlobalKey));
    }

    [Fact]
    public void RansEmbrace_PlacesAnExtraSerpentNearTheDrinker_KeptOutOfTheVanillaCount()
    {
        // Vanilla spawning is off, while extras come at once, always, with 1 fixed star, which
        // reads as level 2.
        using var settings = new Settings().Set(Serpents, "Vanilla Spawn Chance (%)", 0f).Set(Serpents, "Vanilla Max Serpents", 0)
            .Set(Serpents, "Extra Spawn Delay (s)", 0f).Set(Serpents, "Extra Spawn Chance (%)", 100f).Set(Serpents, "Fixed Stars", 1);
        SpawnSystem.SpawnData entry = Entry("Serpent");
        // A 1 s interval lets the vanilla spawner act within the later 4 s run once its chance is
        // raised.
        entry.m_spawnInterval = 1f;
        using var sea = new Sea(Heightmap.Biome.Ocean, entry);

        GameFixture.Run(10.1f);
        Character extra = Assert.Single(Sea.Creatures("Serpent"));
        Assert.True(IsExtra(extra));
        Assert.Equal(2, extra.GetLevel());
        // The extra serpent is placed between 40 and 81 m from the drinker.
        Assert.InRange(Vector3.Distance(extra.transform.position, Player.transform.position), 40f, 81f);

        // The vanilla spawner (max 1) still places its own serpent next to the extra one.
        settings.Set(Serpents, "Vanilla Spawn Chance (%)", 100f);
        GameFixture.Run(4f);
        List<Character> serpents = Sea.Creatures("Serpent");
        // Two serpents with only one extra means the extra did not count toward the vanilla
        // maximum of 1.
        Assert.Equal(2, serpents.Count);
        Assert.Single(serpents, IsExtra);
    }

    [Fact]
    public void RansEmbrace_ExtraAttempts_WaitForTheDelayThenTheInterval_UpToTheCap()
    {
        using var settings = new Settings().Set(Serpents, "Vanilla Spawn Chance (%)", 0f).Set(Serpents, "Extra Spawn Delay (s)", 5f)
            .Set(Serpents, "Extra Spawn Interval (s)", 10f).Set(Serpents, "Extra Spawn Chance (%)", 100f)
            .Set(Serpents, "Max Extra Serpents Around Drinker", 2);
        using var sea = new Sea(Heightmap.Biome.Ocean, Entry("Serpent"));

        // Samples are taken at 10.1, 14.1 … 42.1 s. The first attempt, due at 15 s, lands on the
        // 18 s pass (1 serpent at 18.1). The next is due 10 s later at 28 s and lands on the 30 s
        // pass (2 at 30.1). The cap of 2 then holds.
        int[] counts = new int[9];
        // Spawner passes at 10, 14, 18, ... s: first seen at 10, first attempt due at 15, then every 10 s; two at most.
        GameFixture.Run(10.1f);
        for (int i = 0; i < counts.Length; i++) { counts[i] = Sea.Creatures("Serpent").Count; GameFixture.Run(4f); }
        Assert.Equal(new[] { 0, 0, 1, 1, 1, 2, 2, 2, 2 }, counts);
        Assert.All(Sea.Creatures("Serpent"), s => Assert.True(IsExtra(s)));
    }

    [Theory]
    [InlineData(Heightmap.Biome.Ocean, "Serpent", "BonemawSerpent")]
    [InlineData(Heightmap.Biome.AshLands, "BonemawSerpent", "Serpent")]
    public void RansEmbrace_TheDrinkersBiomeChoosesTheKind(Heightmap.Biome biome, string boosted, string left)
    {
        // Both kinds are boosted to 100% and both entries allow Ocean and AshLands, so only the
        // drinker's biome decides which kind spawns.
        using var settings = new Settings().Set(Serpents, "Vanilla Spawn Chance (%)", 100f).Set(Bonemaws, "Vanilla Spawn Chance (%)", 100f);
        using var sea = new Sea(biome, Entry("Serpent", Heightmap.Biome.Ocean | Heightmap.Biome.AshLands),
            Entry("BonemawSerpent", Heightmap.Biome.Ocean | Heightmap.Biome.AshLands));

        GameFixture.Run(10.1f);

        Assert.NotEmpty(Sea.Creatures(boosted));
        Assert.Empty(Sea.Creatures(left));
    }

    [Fact]
    public void RansEmbrace_EntriesAreRestored_WhenTheSpawnPassThrows()
    {
        using var settings = new Settings().Set(Serpents, "Vanilla Spawn Chance (%)", 100f);
        SpawnSystem.SpawnData entry = Entry("Serpent");
        entry.m_requiredGlobalKey = "defeated_bonemass";
        using var sea = new Sea(Heightmap.Biome.Ocean, entry);
        // The zone system is kept so the finally block can put it back even if the pass throws.
        ZoneSystem zones = ZoneSystem.instance;
        // Stopping at 9.9 s puts the first pass, due at 10 s, inside the following 0.2 s run,
        // while no zone system is set.
        GameFixture.Run(9.9f);
        try
        {
            ZoneSystem.instance = null; // the spawn point search of the pass fails
            GameFixture.Run(0.2f);
        }
        finally { ZoneSystem.instance = zones; }

        Assert.Empty(Sea.Creatures("Serpent"));
        // Even though the pass threw, the entry's chance, maximum and key are back to their
        // original values.
        Assert.Equal((0f, 1, "defeated_bonemass"), (entry.m_spawnChance, entry.m_maxSpawned, entry.m_requiredGlobalKey));
    }

    [Fact]
    public void RansEmbrace_TheLocalDrinkersStateIsPublishedOnItsNetworkObject()
    {
        ZDO zdo = Player.m_nview.GetZDO();
        int effect = "VC_RanEmbraceEffect".GetStableHashCode();
        // The flag starts false, becomes true about a second after the effect is added, and false
        // again after removal.
        GameFixture.Run(1.1f);
        Assert.False(zdo.GetBool("VC_RanEmbrace"));
        try
        {
            Player.GetSEMan().AddStatusEffect(effect);
            GameFixture.Run(1.1f);
            Assert.True(zdo.GetBool("VC_RanEmbrace"));
        }
        finally { Player.GetSEMan().RemoveStatusEffect(effect); }
        GameFixture.Run(1.1f);
        // With a default of true, reading false shows the flag was written as false rather than
        // left unset.
        Assert.False(zdo.GetBool("VC_RanEmbrace", true));
    }

    // ---------------------------------------------------------------- Repellents

    [Fact]
    public void Repellents_MakeBatsAndWraithsFleeFromTheWearer()
    {
        // Live instances are made from the prefabs and destroyed in the finally block.
        BaseAI bat = Object.Instantiate(ZNetScene.instance.GetPrefab("Bat")).GetComponent<BaseAI>();
        BaseAI wraith = Object.Instantiate(ZNetScene.instance.GetPrefab("Wraith")).GetComponent<BaseAI>();
        SEMan seman = Player.GetSEMan();
        try
        {
            Assert.False(bat.ShouldFleeFrom(Player));
            seman.AddStatusEffect("VC_BatRepellent".GetStableHashCode());
            // Each repellent makes only its own creature flee.
            Assert.Equal((true, false), (bat.ShouldFleeFrom(Player), wraith.ShouldFleeFrom(Player)));
            seman.RemoveStatusEffect("VC_BatRepellent".GetStableHashCode());
            seman.AddStatusEffect("VC_WraithRepellent".GetStableHashCode());
            Assert.Equal((false, true), (bat.ShouldFleeFrom(Player), wraith.ShouldFleeFrom(Player)));
        }
        finally
        {
            seman.RemoveStatusEffect("VC_BatRepellent".GetStableHashCode());
            seman.RemoveStatusEffect("VC_WraithRepellent".GetStableHashCode());
            Object.Destroy(bat.gameObject);
            Object.Destroy(wraith.gameObject);
        }
    }

    [Fact]
    public void Repellents_LoseTheirTarget_WhenTheCreatureIsMissingAsTheDatabaseIsCopied()
    {
        ObjectDB db = ObjectDB.instance;
        ZNetScene scene = ZNetScene.instance;
        int wraithHash = "Wraith".GetStableHashCode();
        // The wraith prefab is kept so it can be put back into the scene afterwards.
        GameObject wraith = scene.m_namedPrefabs[wraithHash];
        SE_Stats Repellent(string name) => (SE_Stats)db.GetStatusEffect(name.GetStableHashCode());
        GameObject other = new GameObject("_OtherDB");
        other.SetActive(false);
        // The copy shares the live lists, so CopyOtherDB reloads the same items, recipes and
        // effects.
        ObjectDB copy = other.AddComponent<ObjectDB>();
        copy.m_items = db.m_items;
        copy.m_recipes = db.m_recipes;
        copy.m_StatusEffects = db.m_StatusEffects;
        try
        {
            // With the wraith prefab absent during the copy, the wraith repellent gets no target
            // and no flee flag, while the bat repellent still targets Bat.
            scene.m_namedPrefabs.Remove(wraithHash);
            db.CopyOtherDB(copy);
            Assert.Equal((null, false), (Repellent("VC_WraithRepellent").m_pheromoneTarget, Repellent("VC_WraithRepellent").m_pheromoneFlee));
            Assert.Equal("Bat", Repellent("VC_BatRepellent").m_pheromoneTarget.name);
        }
        finally
        {
            // Putting the prefab back and copying again restores the target, which is checked
            // after cleanup.
            scene.m_namedPrefabs[wraithHash] = wraith;
            db.CopyOtherDB(copy);
            Object.Destroy(other);
        }
        Assert.Same(wraith, Repellent("VC_WraithRepellent").m_pheromoneTarget);
    }

    // ---------------------------------------------------------------- Quern, audio, locations, keys

    [Fact]
    public void Quern_TopTurnsWhileInUse_AndFinishesItsTurn()
    {
        GameObject quern = Object.Instantiate(ZNetScene.instance.GetPrefab("VC_Quern"), new Vector3(0f, 0f, 20f), Quaternion.identity);
        // The top is found among children including inactive ones, and its angle is compared with
        // the 90° rest pose.
        Transform top = quern.GetComponentsInChildren<Transform>(true).Single(t => t.name == "QuernTop");
        CraftingStation station = quern.GetComponent<CraftingStation>();
        Quaternion rest = Quaternion.Euler(90f, 0f, 0f);
        try
        {
            GameFixture.Run(1f);
            Assert.Equal(0f, Quaternion.Angle(rest, top.localRotation), 1);
            station.SetInUse(true);
            GameFixture.Run(1f);
            // At 4 s per turn, one second in use turns the top about 90°.
            Assert.InRange(Quaternion.Angle(rest, top.localRotation), 80f, 100f);  // 4 s per turn
            station.SetInUse(false);
            GameFixture.Run(1f);
            // After use stops, the top keeps turning to finish its turn: 90° to 180° in one more
            // second, back to rest about 2 s later, and then it stays there.
            Assert.InRange(Quaternion.Angle(rest, top.localRotation), 170f, 180f);
            GameFixture.Run(2.5f);
            Assert.Equal(0f, Quaternion.Angle(rest, top.localRotation), 1);
            GameFixture.Run(1f);
            Assert.Equal(0f, Quaternion.Angle(rest, top.localRotation), 1);
        }
        finally { Object.Destroy(quern); }
    }

    [Fact]
    public void ModAudio_RoutesTheBundlesAudioSourcesToTheSfxGroup_AsTheAudioManagerWakes()
    {
        // The mixer has both a UI_SFX and an SFX group; the bundle's source must land in SFX.
        AudioMixer mixer = new AudioMixer { name = "Master" };
        mixer.AddGroup("UI_SFX");
        AudioMixerGroup sfx = mixer.AddGroup("SFX");
        GameObject go = new GameObject("_AudioMan");
        // The object is kept inactive until the mixer is assigned, so AudioMan wakes with the
        // mixer when SetActive(true) runs.
        go.SetActive(false);
        go.AddComponent<AudioMan>().m_masterMixer = mixer;
        try
        {
            go.SetActive(true);
            AudioSource source = AssetBundle.ForName("valheimcuisine").LoadAsset<GameObject>("sfx_vc_grind").GetComponentInChildren<AudioSource>(true);
            Assert.Same(sfx, source.outputAudioMixerGroup);
        }
        finally { Object.Destroy(go); }
    }

    [Fact]
    public void LocationNetObjects_AreRegisteredInTheScene_KeepingTheGamesOwn()
    {
        GameObject location = AssetBundle.ForName("valheimcuisine").LoadAsset<GameObject>("VC_Loc_FreydisGrove");
        GameObject chest = location.GetComponentsInChildren<ZNetView>(true).Single(v => v.name == "VC_LocChest").gameObject;
        // The nested location chest is registered by its own name and added to m_prefabs, while
        // TreasureChest_meadows still resolves to the game's chest.
        Assert.Same(chest, ZNetScene.instance.GetPrefab("VC_LocChest"));
        Assert.Contains(chest, ZNetScene.instance.m_prefabs);
        Assert.Same(GameFixture.GameChest, ZNetScene.instance.GetPrefab("TreasureChest_meadows"));
    }

    [Fact]
    public void KeyboardShortcut_IsDownOnItsFrame_HeldWhileHeld_OnlyWithItsModifiers()
    {
        KeyboardShortcut shortcut = new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift);
        try
        {
            // Pressing E without LeftShift counts as neither down nor held.
            StubHost.SetKey(KeyCode.E, true);
            Assert.Equal((false, false), (shortcut.IsKeyDown(), shortcut.IsKeyHeld()));
            StubHost.SetKey(KeyCode.E, false);
            // Stepping moves to a new frame. Pressing both keys then reads as down and held, the
            // next frame reads held only, and releasing the modifier ends held.
            StubHost.Step();
            StubHost.SetKey(KeyCode.LeftShift, true);
            StubHost.SetKey(KeyCode.E, true);
            Assert.Equal((true, true), (shortcut.IsKeyDown(), shortcut.IsKeyHeld()));
            StubHost.Step();
            Assert.Equal((false, true), (shortcut.IsKeyDown(), shortcut.IsKeyHeld()));
            StubHost.SetKey(KeyCode.LeftShift, false);
            Assert.False(shortcut.IsKeyHeld());
        }
        finally
        {
            // Releasing both keys and stepping leaves no key down for later tests.
            StubHost.SetKey(KeyCode.E, false);
            StubHost.SetKey(KeyCode.LeftShift, false);
            StubHost.Step();
        }
    }
}
