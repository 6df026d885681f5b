/*
 * Runs xUnit tests against a stubbed game world to check mod features: the Freydis shrine, bird
 * drops, lox milking, creature bombs, night mushroom drops, rune text, bog witch map pins and
 * offering bowls. CWorld spawns, counts and clears objects and items, GameFixture.Run and
 * StubHost.Step advance game time, and StubHost.SetKey fakes input. Tests that change plugin
 * config entries save them first and restore them in finally blocks. Spawned objects and dropped
 * items are removed afterwards so that later tests start from an empty world.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimCuisine.Tests;

/// <summary>
/// xUnit runs tests in one collection one after another, which these tests rely on because they
/// share one world, one player and the same config entries.
/// </summary>
[Collection("Game")]
public class WorldTests
{
    static Player Player => CWorld.Player;

    [Fact]
    public void FreydisShrine_StoresCollectionsOverTime_AndDropsThemWhenUsed()
    {
        // The four shrine settings are saved together as a tuple so the finally block can restore
        // them in one assignment.
        var cfg = (ValheimCuisinePlugin.FreydisCooldownTime.Value, ValheimCuisinePlugin.FreydisDropTable.Value,
            ValheimCuisinePlugin.FreydisDoubleDropChance.Value, ValheimCuisinePlugin.FreydisTripleDropChance.Value);
        GameObject shrine = null;
        try
        {
            // Only the well-formed entry of the table counts: "Broken" lacks parts, "x" is no number.
            (ValheimCuisinePlugin.FreydisCooldownTime.Value, ValheimCuisinePlugin.FreydisDropTable.Value,
                ValheimCuisinePlugin.FreydisDoubleDropChance.Value, ValheimCuisinePlugin.FreydisTripleDropChance.Value) = (10f, "Resin:2:2:1,Broken,Wood:x:1:1", 0f, 0f);
            shrine = CWorld.Spawn("VC_Freydis", new Vector3(20, 0, 0));
            var collector = shrine.GetComponent<ValheimCuisinePlugin.FreydisCollector>();
            // A new shrine has no findings yet, so its hover text shows that it is collecting and
            // offers no use prompt.
            Assert.Equal("Freydis shrine ( Collecting )", collector.GetHoverText());

            // With the cooldown set to 10, running 23 fits two full cooldowns, so the shrine
            // should hold exactly two findings.
            GameFixture.Run(23f, 0.5f);
            Assert.Equal(2, collector.GetLevel());
            Assert.Equal("Freydis shrine (2 findings)\n[<color=yellow><b>$KEY_Use</b></color>] Take the findings", collector.GetHoverText());

            // Using the shrine empties it. Each of the two findings drops the Resin entry, whose
            // min and max are both 2, so there are two stacks of 2. The double and triple chances
            // are 0, so each finding drops only once.
            Assert.True(collector.Interact(Player, false, false));
            Assert.Equal(0, collector.GetLevel());
            Assert.Equal(new[] { 2, 2 }, CWorld.Drops("Resin").Select(d => d.m_itemData.m_stack));
            // The malformed Wood entry, with "x" as its amount, must never drop.
            Assert.Empty(CWorld.Drops("Wood"));
        }
        finally
        {
            (ValheimCuisinePlugin.FreydisCooldownTime.Value, ValheimCuisinePlugin.FreydisDropTable.Value,
                ValheimCuisinePlugin.FreydisDoubleDropChance.Value, ValheimCuisinePlugin.FreydisTripleDropChance.Value) = cfg;
            // The shrine is removed and the dropped Resin is cleared, so the next test starts with
            // an empty world.
            CWorld.Remove(shrine);
            CWorld.Clear("Resin");
        }
    }

    [Fact]
    public void Birds_DropFeathersAndOneOrTwoBirdMeat()
    {
        // Checks the drop tables on the Seagal and AshCrow prefabs directly, without spawning
        // either bird.
        foreach (string bird in new[] { "Seagal", "AshCrow" })
            Assert.Equal(3, ZNetScene.instance.GetPrefab(bird).GetComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Count);
        // A fixed seed makes the random drop roll repeatable, so the 1 to 2 range below does not
        // produce flaky runs.
        UnityEngine.Random.InitState(7);
        GameObject crow = CWorld.Spawn("Crow", new Vector3(20, 0, 10));
        try
        {
            crow.GetComponent<Destructible>().Destroy();
            // Destroying the crow must leave exactly one Feathers drop and one or two bird meat
            // drops.
            Assert.Single(CWorld.Drops("Feathers"));
            Assert.InRange(CWorld.Drops("VC_BirdMeat").Count, 1, 2);
        }
        finally { CWorld.Clear("Feathers", "VC_BirdMeat"); }
    }

    /// <summary>
    /// Holds every key of the configured shortcut down for exactly one step, so the mod sees the
    /// whole combination at once. It then releases the keys and runs 0.6 so that messages and
    /// spawned effects have settled before the caller asserts.
    /// </summary>
    static void PressMilkingKey()
    {
        KeyboardShortcut key = ValheimCuisinePlugin.MilkingKey.Value;
        foreach (KeyCode k in key.Modifiers.Append(key.MainKey)) StubHost.SetKey(k, true);
        StubHost.Step();
        foreach (KeyCode k in key.Modifiers.Append(key.MainKey)) StubHost.SetKey(k, false);
        GameFixture.Run(0.6f);
    }

    [Fact]
    public void MilkingATamedLox_NeedsACalf_ThenGivesMilkAndACooldown()
    {
        GameObject lox = CWorld.Spawn("Lox", new Vector3(1.5f, 0, 0));
        Tameable tameable = lox.GetComponent<Tameable>();
        try
        {
            lox.GetComponent<Character>().SetTamed(true);
            CWorld.Give("VC_MilkinBucket", 1);
            // The bucket is put in the right hand and the lox is set as the hovered object, so the
            // key press acts on this lox.
            Player.m_rightItem = CWorld.Inv.GetAllItems().First(i => i.m_dropPrefab.name == "VC_MilkinBucket");
            Player.m_hovering = lox;

            PressMilkingKey();
            // A tamed lox that has never been pregnant refuses milking, and its hover text says
            // why.
            Assert.Equal("This Lox has not had a calf yet", MessageHud.LastMessage);
            Assert.EndsWith("\n<color=orange>Needs a calf before it gives milk</color>", tameable.GetHoverText());

            // Making the lox pregnant counts as having had a calf, and the hover text now offers
            // the milk prompt.
            lox.GetComponent<Procreation>().MakePregnant();
            Assert.EndsWith("\n[<color=yellow><b>E</b></color>] Milk", tameable.GetHoverText());
            PressMilkingKey();
            Assert.Equal("You milked the Lox", MessageHud.LastMessage);
            // One successful milking spawns exactly one milking sound object and gives 5 milk.
            Assert.Single(UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None), go => Utils.GetPrefabName(go) == "VC_sfx_LoxMilking");
            Assert.Equal(5, CWorld.Count("VC_LoxMilk"));
            Assert.EndsWith("\n<color=orange>No milk yet</color>", tameable.GetHoverText());

            // A second press during the cooldown is refused and gives no extra milk, so the count
            // stays at 5.
            PressMilkingKey();
            Assert.Equal("This Lox has no milk yet", MessageHud.LastMessage);
            Assert.Equal(5, CWorld.Count("VC_LoxMilk"));
        }
        finally
        {
            // The held item and the hover target are reset so that later tests do not inherit
            // them.
            Player.m_rightItem = null;
            Player.m_hovering = null;
            CWorld.Remove(lox);
            CWorld.Clear("VC_MilkinBucket", "VC_LoxMilk");
        }
    }

    /// <summary>
    /// The name prefix also matches Greydwarf_Elite and Greydwarf_Shaman clones. The null check
    /// skips characters that were already destroyed.
    /// </summary>
    static Character[] Spawned() => Character.GetAllCharacters().Where(c => c != null && c.name.StartsWith("Greydwarf")).ToArray();

    [Fact]
    public void HordeBomb_SpawnsItsCreaturesAwakeInARing()
    {
        Vector3 center = new Vector3(30, 0, 0);
        Projectile bomb = CWorld.Spawn("VC_HordeBomb_projectile", center).GetComponent<Projectile>();
        Character[] spawned = null;
        try
        {
            // A hit with no collider still sets off the bomb at the given point.
            bomb.OnHit(null, center, false, Vector3.up);
            spawned = Spawned();
            // Names are sorted ordinally, so the result does not depend on spawn order.
            // "Greydwarf(Clone)" sorts first because '(' comes before '_'.
            Assert.Equal(new[] { "Greydwarf(Clone)", "Greydwarf(Clone)", "Greydwarf(Clone)", "Greydwarf(Clone)", "Greydwarf_Elite(Clone)" }, spawned.Select(c => c.name).OrderBy(n => n, StringComparer.Ordinal));
            // Every creature must stand on a ring of radius 2.5 around the impact, checked to 3
            // decimal places.
            Assert.All(spawned, c => Assert.Equal(2.5f, Vector3.Distance(c.transform.position, center), 3));
            Assert.All(spawned, c => Assert.False(c.GetComponent<MonsterAI>().m_sleeping));
        }
        finally { CWorld.Remove(spawned ?? Array.Empty<Character>()); }
    }

    [Fact]
    public void BombCreatureList_SkipsBadEntries_ClampsLevels_AndCountsUnknownPrefabsInTheRing()
    {
        var cfg = (ValheimCuisinePlugin.CustomBombCreatures.Value, ValheimCuisinePlugin.CustomBombRandomizeLevels.Value);
        Vector3 center = new Vector3(30, 0, 10);
        Character[] spawned = null;
        try
        {
            (ValheimCuisinePlugin.CustomBombCreatures.Value, ValheimCuisinePlugin.CustomBombRandomizeLevels.Value) =
                ("Greydwarf:2:3, Broken, Greydwarf_Elite:0, NoSuchCreature:1, Greydwarf_Shaman:1:9", false);
            // From the list, "Broken" is skipped and Greydwarf_Elite:0 spawns nothing.
            // Greydwarf:2:3 gives two creatures at level 3, and the Shaman's level 9 is clamped to
            // 3. The randomize option is off, so the levels are exact.
            CWorld.Spawn("VC_CustomBomb_projectile", center).GetComponent<Projectile>().OnHit(null, center, false, Vector3.up);
            spawned = Spawned();
            // Four parsed creatures share the ring (90° apart); the unknown one leaves no gap in the order.
            Assert.Equal(new[] { ("Greydwarf(Clone)", 3, new Vector3(2.5f, 0, 0)), ("Greydwarf(Clone)", 3, new Vector3(0, 0, 2.5f)), ("Greydwarf_Shaman(Clone)", 3, new Vector3(-2.5f, 0, 0)) },
                spawned.Select(c => (c.name, c.GetLevel(), Round(c.transform.position - center))));
        }
        finally
        {
            (ValheimCuisinePlugin.CustomBombCreatures.Value, ValheimCuisinePlugin.CustomBombRandomizeLevels.Value) = cfg;
            CWorld.Remove(spawned ?? Array.Empty<Character>());
        }
    }

    /// <summary>
    /// Rounding to 3 decimals removes tiny sine and cosine errors, such as a value near zero at
    /// 90°, so the exact tuple comparison above can pass.
    /// </summary>
    static Vector3 Round(Vector3 v) => new Vector3(MathF.Round(v.x, 3), MathF.Round(v.y, 3), MathF.Round(v.z, 3));

    // The plug-in's own (private) entry: binding the same section and key returns it.
    static ConfigEntry<float> Chance(string key) => GameFixture.Plugin.Config.Bind("Greydwarf Mushroom Drops", key, 0f);

    /// <summary>
    /// Kills the creature inside CWorld.At, day or night, with 10000 blunt damage. One step then
    /// lets the drops appear. The mushrooms are counted and cleared inside the callback, and the
    /// count is returned through the captured variable.
    /// </summary>
    static int MushroomsFromKilling(string creature, bool night)
    {
        int count = 0;
        CWorld.At(night, () =>
        {
            Character c = CWorld.Spawn(creature, new Vector3(40, 0, 0)).GetComponent<Character>();
            c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10000f } });
            StubHost.Step();
            count = CWorld.Drops("VC_BlueMushroom").Count;
            CWorld.Clear("VC_BlueMushroom");
        });
        return count;
    }

    [Fact]
    public void Greydwarf_KilledAtNight_DropsBlueMushrooms()
    {
        float chance = Chance("Greydwarf Drop Chance").Value;
        try
        {
            // A chance of 100 forces the drop, so only the amount, 1 to 2, is left to chance.
            Chance("Greydwarf Drop Chance").Value = 100f;
            Assert.InRange(MushroomsFromKilling("Greydwarf", night: true), 1, 2);
        }
        finally { Chance("Greydwarf Drop Chance").Value = chance; }
    }

    [Theory]
    [InlineData("Greydwarf", false, 100f, 100f, 0, 0)]       // never by day
    [InlineData("Greydwarf_Elite", true, 100f, 0f, 0, 0)]    // a brute rolls its own chance
    [InlineData("Greydwarf_Elite", true, 0f, 100f, 1, 3)]    // ... and its own amounts
    public void MushroomDrops_FollowTimeOfDayAndTheCreaturesOwnSettings(string creature, bool night, float chance, float eliteChance, int min, int max)
    {
        // Both chance entries are saved together because each case changes both of them.
        var old = (Chance("Greydwarf Drop Chance").Value, Chance("Greydwarf Brute Drop Chance").Value);
        try
        {
            (Chance("Greydwarf Drop Chance").Value, Chance("Greydwarf Brute Drop Chance").Value) = (chance, eliteChance);
            Assert.InRange(MushroomsFromKilling(creature, night), min, max);
        }
        finally { (Chance("Greydwarf Drop Chance").Value, Chance("Greydwarf Brute Drop Chance").Value) = old; }
    }

    [Fact]
    public void RuneText_OfTheMod_ShowsLocalizedWithRunesTheFontCanDraw_OtherTextsAsTheGameDoes()
    {
        // Both words contain letters outside plain ASCII. Only the first key has the mod's "vc_"
        // prefix.
        Localization.instance.AddWord("vc_test_runestone", "Þórr's ørn");
        Localization.instance.AddWord("test_other_runestone", "Þórr");
        TextViewer viewer = new GameObject("TextViewer").AddComponent<TextViewer>();
        try
        {
            viewer.ShowText(TextViewer.Style.Rune, "$vc_test_runestone", "$vc_test_runestone", false);
            // For the mod's key, the topic and body show the localized text. The rune line gets a
            // transliteration ("Þórr's ørn" becomes "thorr's orn").
            Assert.Equal(("Þórr's ørn", "Þórr's ørn", "thorr's orn", true), (viewer.m_topic.text, viewer.m_text.text, viewer.m_runeText.text, viewer.IsVisible()));
            viewer.ShowText(TextViewer.Style.Rune, "", "$test_other_runestone", false);
            // A key without the prefix keeps its original letters on the rune line.
            Assert.Equal("Þórr", viewer.m_runeText.text);
        }
        finally { CWorld.Remove(viewer); }
    }

    [Fact]
    public void BogWitchPins_GetTheBogWitchIcon()
    {
        // The test builds the sprite itself, so the witch pin must receive this very instance.
        Sprite icon = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
        icon.name = "mapicon_bogwitch_camp";
        Minimap map = new GameObject("Minimap").AddComponent<Minimap>();
        try
        {
            // Only the pin whose label contains "bog_witch" gets the icon. The "Home" pin keeps no
            // sprite.
            Minimap.PinData witch = map.AddPin(new Vector3(100, 0, 100), Minimap.PinType.Icon3, "The bog_witch hut", true, false);
            Minimap.PinData home = map.AddPin(new Vector3(0, 0, 100), Minimap.PinType.Icon3, "Home", true, false);
            Assert.Same(icon, witch.m_uiElement.GetComponent<Image>().sprite);
            Assert.Null(home.m_uiElement.GetComponent<Image>().sprite);
        }
        finally { CWorld.Remove(map); }
    }

    /// <summary>
    /// Each bowl sits on a child object of the altar, so the bowls under one altar share the
    /// altar's ZNetView. Each bowl asks for 2 deer trophies.
    /// </summary>
    static OfferingBowl Bowl(GameObject altar)
    {
        GameObject go = new GameObject("bowl");
        go.transform.SetParent(altar.transform);
        OfferingBowl bowl = go.AddComponent<OfferingBowl>();
        bowl.m_bossItem = ZNetScene.instance.GetPrefab("TrophyDeer").GetComponent<ItemDrop>();
        bowl.m_bossItems = 2;
        return bowl;
    }

    [Fact]
    public void OfferingBowl_TakesTheOfferingOnce_EvenWhenTheRpcArrivesWithoutUserOrItem()
    {
        GameObject altar = new GameObject("altar");
        altar.AddComponent<ZNetView>();
        OfferingBowl bowl = Bowl(altar);
        try
        {
            // One step before use starts the new components.
            StubHost.Step();
            CWorld.Give("TrophyDeer", 3);
            // Offering takes the two trophies the bowl asks for, so 3 becomes 1.
            Assert.True(bowl.UseItem(Player, CWorld.Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_trophydeer")));
            Assert.Equal(1, CWorld.Count("TrophyDeer"));

            CWorld.Give("TrophyDeer", 2);
            bowl.m_interactUser = null;
            bowl.m_usedSpawnItem = null;
            MessageHud.LastMessage = null;
            // With the user and the item cleared, the RPC still takes two trophies from the player
            // (3 becomes 1) and reports that the offering is done.
            bowl.m_nview.InvokeRPC("RPC_RemoveBossSpawnInventoryItems");
            Assert.Equal(1, CWorld.Count("TrophyDeer"));
            Assert.Equal("$msg_offerdone", MessageHud.LastMessage);

            bowl.m_interactUser = null;
            // The spawn RPC fills in the missing interacting user with the local player.
            bowl.m_nview.InvokeRPC("RPC_BossSpawnInitiated");
            Assert.Same(Player, bowl.m_interactUser);
        }
        finally
        {
            CWorld.Remove(altar);
            CWorld.Clear("TrophyDeer");
        }
    }

    [Fact]
    public void OfferingBowls_SharingOneNetView_StartWithoutADuplicateKeyError()
    {
        GameObject altar = new GameObject("altar");
        altar.AddComponent<ZNetView>();
        Bowl(altar);
        Bowl(altar);
        TextWriter stderr = Console.Error;
        StringWriter log = new StringWriter();
        try
        {
            // Standard error is captured only while the two bowls start, because any duplicate key
            // error would be logged there.
            Console.SetError(log);
            StubHost.Step();
        }
        finally
        {
            // Standard error is restored before asserting, so a failing assertion does not leave
            // console errors redirected.
            Console.SetError(stderr);
            CWorld.Remove(altar);
        }
        Assert.DoesNotContain("same key", log.ToString());
    }
}
