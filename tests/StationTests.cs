/*
 * Supplies the stations, creatures and items that the station tests need, then runs those tests.
 * BundleC builds the bundle prefabs: smokehouse, drying hook, fermenters, Grimpy's box, shrine and
 * bombs. ContentC adds game items and creatures, then wires the smokehouse's fuel and the drying
 * hook's overcooked item through two shared static fields, so it must run after BundleC. CWorld
 * wraps spawning, counting, clearing and the time of day. Each test spawns at a spot of its own
 * and undoes its settings, skills and objects in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimCuisine.Tests;

/// <summary>Area C content: the stations, creatures and items the game or the plug-in's bundle would hold.</summary>
public sealed partial class GameFixture
{
    /// <summary>
    /// Set by BundleC and read by ContentC once Wood and Coal exist. ContentC would dereference
    /// null if it ran first.
    /// </summary>
    static GameObject s_smokehouse, s_dryingHook;

    static partial void BundleC()
    {
        // Chopped meat stacks to 20.
        ItemDrop meat = BundlePrefab("VC_ChoppedMeat").AddComponent<ItemDrop>();
        meat.m_itemData.m_shared.m_name = "$item_vc_choppedmeat";
        meat.m_itemData.m_shared.m_maxStackSize = 20;

        s_smokehouse = BundlePrefab("VC_SmokehouseWood");
        s_smokehouse.AddComponent<ZNetView>();
        s_smokehouse.AddComponent<Piece>().m_name = "$piece_vc_smokehousewood";
        s_smokehouse.AddComponent<WearNTear>();
        CookingStation house = s_smokehouse.AddComponent<CookingStation>();
        house.m_name = "$piece_vc_smokehousewood";
        // Burns fuel instead of needing a fire. The fuel child's Switch is where the player adds
        // fuel in the smokehouse test.
        house.m_useFuel = true;
        house.m_requireFire = false;
        GameObject fuel = new GameObject("fuel");
        fuel.transform.SetParent(s_smokehouse.transform);
        house.m_addFuelSwitch = fuel.AddComponent<Switch>();

        // Stacks of 50, the size the Grimpy full-box arithmetic relies on.
        foreach (string name in new[] { "VC_Stockfish", "VC_UnfermentedSkyr", "VC_Skyr", "VC_DvergrTonicBase", "VC_DvergrTonic", "VC_BirdMeat", "VC_BlueMushroom",
                     "VC_LoxMilk", "VC_MilkinBucket" })
            Item(name).m_itemData.m_shared.m_maxStackSize = 50;
        foreach (string name in new[] { "VC_FoodBarrel1", "VC_DvergrCauldron" }) Net(name).AddComponent<Fermenter>();

        s_dryingHook = Net("VC_DryingHook");
        CookingStation rack = s_dryingHook.AddComponent<CookingStation>();
        // One slot, so GetSlot(0) in the drying test reads the only one.
        rack.m_slots = new[] { new GameObject("slot0").transform };
        rack.m_slots[0].SetParent(s_dryingHook.transform);

        Container box = Net("VC_VolvaCauldron_ext4").AddComponent<Container>();
        box.m_name = "$piece_vc_volvacauldron_ext4";
        // Four columns wide. The full-box test sizes its fill from m_width × m_height.
        box.m_width = 4;

        GameObject shrine = Net("VC_Freydis");
        shrine.AddComponent<Piece>().m_name = "$piece_vc_freydis";
        new GameObject("SpawnPoint").transform.SetParent(shrine.transform);

        foreach (string name in new[] { "VC_HordeBomb_projectile", "VC_CustomBomb_projectile" }) Net(name).AddComponent<Projectile>();
        // Prefabs named as the butcher table's craft effects, which the butcher table test checks
        // by name.
        foreach (string name in new[] { "VC_sfx_ChefTableCraft", "VC_sfx_gui_craftitem_workbench_end", "VC_sfx_LoxMilking" }) Prefab(name);
    }

    static partial void ContentC()
    {
        // Reuses an item that another content area made, or creates it. Either way the maximum
        // stack is set, to 50 unless given, which the Grimpy full-box test relies on for Copper.
        ItemDrop Need(string name, int maxStack = 50)
        {
            ItemDrop drop = s_content.FirstOrDefault(go => go.name == name)?.GetComponent<ItemDrop>() ?? Item(name);
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            return drop;
        }
        foreach (string name in new[] { "Entrails", "BoneFragments", "Copper", "Ectoplasm", "Wood", "FineWood", "Coal", "FishRaw", "Feathers", "Resin", "TrophyDeer" })
            Need(name);
        s_smokehouse.GetComponent<CookingStation>().m_fuelItem = GetItem("Wood");
        s_dryingHook.GetComponent<CookingStation>().m_overCookedItem = GetItem("Coal");

        GameObject table = Prefab("cauldron_ext3_butchertable");
        table.AddComponent<Piece>().m_name = "$piece_cauldron_ext3_butchertable";
        table.AddComponent<StationExtension>();

        foreach (string bird in new[] { "Crow", "Seagal", "AshCrow" })
        {
            GameObject go = Net(bird);
            go.AddComponent<Destructible>();
            // Each bird drops exactly one Feathers.
            go.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = GetItem("Feathers").gameObject, m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
        }

        GameObject lox = Net("Lox");
        lox.AddComponent<Character>().m_name = "$enemy_lox";
        lox.AddComponent<Tameable>();
        lox.AddComponent<Procreation>();

        foreach (string name in new[] { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" })
        {
            GameObject go = Net(name);
            go.AddComponent<Character>().m_faction = Character.Faction.ForestMonsters;
            // The greydwarfs start asleep.
            go.AddComponent<MonsterAI>().m_sleeping = true;
            go.AddComponent<CharacterDrop>();
        }
    }

    /// <summary>
    /// Adds a ZNetView to the prefab, which the components that go through m_nview need.
    /// </summary>
    static GameObject Net(string name)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        return go;
    }
}

/// <summary>Playing area C's world: spawning, finding drops, cleaning up, the time of day.</summary>
internal static class CWorld
{
    public static Player Player => GameFixture.Player;
    public static Inventory Inv => GameFixture.Player.GetInventory();

    public static GameObject Spawn(string prefab, Vector3 pos) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
    public static List<ItemDrop> Drops(string prefab) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => Utils.GetPrefabName(d.gameObject) == prefab).ToList();
    /// <summary>
    /// Counts by shared name, built as "$item_" plus the lower-cased prefab name, so FineWood
    /// becomes $item_finewood. Only items whose shared name follows this pattern are counted.
    /// </summary>
    public static int Count(string item) => Inv.CountItems("$item_" + item.ToLowerInvariant());
    public static void Give(string item, int amount) => Inv.AddItem(ZNetScene.instance.GetPrefab(item), amount);

    public static void Remove(params UnityEngine.Object[] objects)
    {
        // For a component, destroys its whole game object. Nulls and destroyed objects are
        // skipped, so At can pass an own of null.
        foreach (var o in objects) if (o != null) UnityEngine.Object.Destroy(o is Component c ? c.gameObject : o);
    }

    /// <summary>Removes the named items from the inventory and from the ground.</summary>
    public static void Clear(params string[] items)
    {
        foreach (string item in items)
        {
            // int.MaxValue removes every matching item in the inventory.
            Inv.RemoveItem("$item_" + item.ToLowerInvariant(), int.MaxValue);
            foreach (ItemDrop drop in Drops(item)) UnityEngine.Object.Destroy(drop.gameObject);
        }
    }

    /// <summary>Runs the body at night or by day: the day length is set so that the world clock sits early in the night or at noon.</summary>
    public static void At(bool night, Action body)
    {
        // own is set only when At creates the clock itself, so only that clock is removed
        // afterwards.
        EnvMan env = EnvMan.instance, own = null;
        if (env == null) env = own = new GameObject("EnvMan").AddComponent<EnvMan>();
        long length = env.m_dayLengthSec;
        try
        {
            // now ÷ fraction places now at 5% of a day (night) or 50% (noon). At 100 s this gives
            // a 2000 s or 200 s day.
            env.m_dayLengthSec = (long)(ZNet.instance.GetTimeSeconds() / (night ? 0.05 : 0.5));
            // Fails before the body runs if the clock did not land on the intended half of the
            // day.
            Assert.Equal(night, EnvMan.IsNight());
            body();
        }
        finally
        {
            env.m_dayLengthSec = length;
            Remove(own);
        }
    }
}

[Collection("Game")]
public class StationTests
{
    static Inventory Inv => CWorld.Inv;

    [Fact]
    public void Fermenter_IsReadyAfterTheConfiguredTime()
    {
        // The configured time is saved and put back in finally.
        float time = ValheimCuisinePlugin.FoodBarrel1Time.Value;
        Fermenter barrel = CWorld.Spawn("VC_FoodBarrel1", new Vector3(10, 0, 0)).GetComponent<Fermenter>();
        try
        {
            ValheimCuisinePlugin.FoodBarrel1Time.Value = 30f;
            // Added through the same RPC used when a player adds an item.
            barrel.m_nview.InvokeRPC("RPC_AddItem", "VC_UnfermentedSkyr");
            // After 25 s, short of the configured 30 s, the barrel is still fermenting. After 31 s
            // it is ready.
            GameFixture.Run(25f, 1f);
            Assert.Equal(Fermenter.Status.Fermenting, barrel.GetStatus());
            GameFixture.Run(6f, 1f);
            Assert.Equal(Fermenter.Status.Ready, barrel.GetStatus());
        }
        finally
        {
            ValheimCuisinePlugin.FoodBarrel1Time.Value = time;
            CWorld.Remove(barrel);
        }
    }

    [Fact]
    public void DryingHook_CooksWithoutFire_AndNeverBurns()
    {
        CookingStation hook = CWorld.Spawn("VC_DryingHook", new Vector3(10, 0, 5)).GetComponent<CookingStation>();
        try
        {
            hook.m_nview.InvokeRPC("RPC_AddItem", "FishRaw");
            // 1250 s is enough to turn FishRaw into Stockfish.
            GameFixture.Run(1250f, 10f);
            hook.GetSlot(0, out string item, out _, out _, out _);
            Assert.Equal("VC_Stockfish", item);
            GameFixture.Run(2350f, 10f); // three whole days in all, so the time of day is as before
            hook.GetSlot(0, out item, out _, out CookingStation.Status status, out _);
            Assert.Equal("VC_Stockfish", item);
            // The fish stays Stockfish and never burns; the overcooked Coal never replaces it.
            Assert.NotEqual(CookingStation.Status.Burnt, status);
            Assert.True(hook.IsItemDone(item));
        }
        finally { CWorld.Remove(hook); }
    }

    [Fact]
    public void Smokehouse_TakesAnyListedFuel_ShowsThem_AndRefundsTheBurningOneWhenDestroyed()
    {
        CookingStation house = CWorld.Spawn("VC_SmokehouseWood", new Vector3(-10, 0, 0)).GetComponent<CookingStation>();
        try
        {
            CWorld.Give("FineWood", 2);
            CWorld.Give("Copper", 1);
            // Takes the first listed fuel the player carries: one FineWood, leaving one.
            Assert.True(house.m_addFuelSwitch.Interact(CWorld.Player, false, false));
            Assert.Equal(1f, house.GetFuel());
            Assert.Equal(1, CWorld.Count("FineWood"));
            Assert.Equal("$msg_added $item_finewood", MessageHud.LastMessage);

            // Copper is not a listed fuel, so it is refused with the wrong-item message.
            Assert.False(house.m_addFuelSwitch.UseItem(CWorld.Player, Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_copper")));
            Assert.Equal("$msg_wrongitem", MessageHud.LastMessage);
            // The hover text lists every accepted fuel.
            Assert.EndsWith("$piece_smelter_add $item_wood, $item_finewood", house.m_addFuelSwitch.GetHoverText());

            // Destroying the smokehouse refunds the one FineWood that was burning, not the default
            // Wood.
            house.GetComponent<WearNTear>().Destroy();
            Assert.Single(CWorld.Drops("FineWood"));
            Assert.Empty(CWorld.Drops("Wood"));
        }
        finally
        {
            CWorld.Remove(house);
            CWorld.Clear("FineWood", "Wood", "Copper");
        }
    }

    [Fact]
    public void DvergrCauldron_HoverSaysProcessing_OtherFermentersKeepFermenting()
    {
        Fermenter cauldron = CWorld.Spawn("VC_DvergrCauldron", new Vector3(10, 0, 15)).GetComponent<Fermenter>();
        Fermenter barrel = CWorld.Spawn("VC_FoodBarrel1", new Vector3(10, 0, 20)).GetComponent<Fermenter>();
        try
        {
            cauldron.m_nview.InvokeRPC("RPC_AddItem", "VC_DvergrTonicBase");
            barrel.m_nview.InvokeRPC("RPC_AddItem", "VC_UnfermentedSkyr");
            // The cauldron's hover says Processing, while the barrel keeps the vanilla fermenting
            // text.
            Assert.Equal("Fermentation barrel ( $item_vc_dvergrtonicbase, Processing )", cauldron.GetHoverText());
            Assert.Contains("$piece_fermenter_fermenting", barrel.GetHoverText());
        }
        finally { CWorld.Remove(cauldron, barrel); }
    }

    [Fact]
    public void ButcherTable_IsACookingStation_WithAUsePromptInReach()
    {
        // Reads the prefab's station: cooking skill and both craft effects by prefab name.
        CraftingStation prefab = ZNetScene.instance.GetPrefab("cauldron_ext3_butchertable").GetComponent<CraftingStation>();
        Assert.Equal(Skills.SkillType.Cooking, prefab.m_craftingSkill);
        Assert.Equal(new[] { "VC_sfx_ChefTableCraft", "VC_sfx_gui_craftitem_workbench_end" },
            new[] { prefab.m_craftItemEffects, prefab.m_craftItemDoneEffects }.Select(e => e.m_effectPrefabs.Single().m_prefab?.name));
        GameObject table = CWorld.Spawn("cauldron_ext3_butchertable", new Vector3(0, 0, 1));
        try
        {
            StationExtension ext = table.GetComponent<StationExtension>();
            // In reach the hover shows the use prompt. Moved from z 1 to z 5 it shows too far.
            Assert.Equal("$piece_cauldron_ext3_butchertable\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use", ext.GetHoverText());
            table.transform.position = new Vector3(0, 0, 5);
            Assert.Equal("<color=#888888>$piece_toofar</color>", ext.GetHoverText());
        }
        finally { CWorld.Remove(table); }
    }

    /// <summary>
    /// Swaps in a fresh Skills with cooking raised by the given amount, crafts one chopped meat and
    /// returns the entrails and bone fragments received. The player's skills, the selected recipe
    /// and the items are restored afterwards.
    /// </summary>
    static (int entrails, int bones) CraftChoppedMeat(float cookingSkill)
    {
        Skills skills = CWorld.Player.m_skills;
        try
        {
            CWorld.Player.m_skills = new Skills();
            CWorld.Player.RaiseSkill(Skills.SkillType.Cooking, cookingSkill);
            InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "VC_ChoppedMeat");
            InventoryGui.instance.DoCrafting(CWorld.Player);
            // Exactly one meat is crafted, so the counts returned are byproducts of that single
            // craft.
            Assert.Equal(1, CWorld.Count("VC_ChoppedMeat"));
            return (CWorld.Count("Entrails"), CWorld.Count("BoneFragments"));
        }
        finally
        {
            CWorld.Player.m_skills = skills;
            InventoryGui.instance.m_craftRecipe = null;
            CWorld.Clear("VC_ChoppedMeat", "Entrails", "BoneFragments");
        }
    }

    [Fact]
    public void CraftingChoppedMeat_AtMasterCooking_GivesEntrailsAndBoneFragments()
    {
        var (entrails, bones) = CraftChoppedMeat(100f);
        // At master cooking each byproduct comes to 3 to 5.
        Assert.InRange(entrails, 3, 5);
        Assert.InRange(bones, 3, 5);
    }

    [Theory]
    [InlineData("0:1-1, 25:1-2, 50:4, 75:2-4", 60f, 4)] // the highest tier reached; one number is an exact amount
    [InlineData("50:3-1", 60f, 3)]                       // max is raised to min
    [InlineData("50:0-0", 60f, 1)]                       // at least 1
    [InlineData("25:4, junk, 10:-2, 20:x-3", 24.9f, 1)] // 24.9 does not reach 25; malformed tiers are skipped
    public void ButcherTableAmount_FollowsTheTierString(string tiers, float skill, int expected)
    {
        // With the entrails chance at 100% and the bone chance and bonus at 0, only the tier
        // amount shows. The old values come back in finally.
        var e = ValheimCuisinePlugin.ButcherTableEntrailsConfig.AmountByLevel;
        var eChance = ValheimCuisinePlugin.ButcherTableEntrailsConfig.BaseChance;
        var bChance = ValheimCuisinePlugin.ButcherTableBoneFragmentsConfig.BaseChance;
        var bBonus = ValheimCuisinePlugin.ButcherTableBoneFragmentsConfig.BonusPerLevel;
        (string, float, float, float) old = (e.Value, eChance.Value, bChance.Value, bBonus.Value);
        try
        {
            (e.Value, eChance.Value, bChance.Value, bBonus.Value) = (tiers, 100f, 0f, 0f);
            // The entrails follow the tier; bone fragments stay at 0.
            Assert.Equal((expected, 0), CraftChoppedMeat(skill));
        }
        finally { (e.Value, eChance.Value, bChance.Value, bBonus.Value) = old; }
    }

    [Fact]
    public void GrimpysBox_ConvertsAFullBatchOnItsTimer_AndShowsItsState()
    {
        Container box = CWorld.Spawn("VC_VolvaCauldron_ext4", new Vector3(-10, 0, 10)).GetComponent<Container>();
        try
        {
            Inventory inv = box.GetInventory();
            Assert.True(inv.AddItem(ZNetScene.instance.GetPrefab("Copper"), 19));
            // The ZDO "items" string updates as soon as items go in.
            Assert.Equal("Copper:19", box.m_nview.GetZDO().GetString("items"));
            // 19 Copper is short of a batch, so nothing is converted.
            GameFixture.Run(1.5f, 0.5f);
            Assert.Equal(19, inv.CountItems("$item_copper"));

            inv.AddItem(ZNetScene.instance.GetPrefab("Copper"), 1);
            // The 20th Copper completes the batch, and one 60 s cycle turns 20 Copper into 1
            // Ectoplasm.
            GameFixture.Run(60f, 1f);
            Assert.Equal(0, inv.CountItems("$item_copper"));
            Assert.Equal(1, inv.CountItems("$item_ectoplasm"));
            Assert.Equal("Ectoplasm:1", box.m_nview.GetZDO().GetString("items"));
            // The hover lists the contents and the 60 s conversion time.
            Assert.EndsWith("\n\n<color=yellow>Ectoplasm:</color> 1\n<color=yellow>Conversion time:</color> 60s", box.GetHoverText());

            // A full box has no room for the Ectoplasm once 20 are taken from a stack of 50: the Copper stays.
            inv.RemoveItem("$item_ectoplasm", 1);
            // Enough Copper to fill every slot.
            int full = inv.m_width * inv.m_height * 50;
            Assert.True(inv.AddItem(ZNetScene.instance.GetPrefab("Copper"), full));
            GameFixture.Run(60f, 1f);
            Assert.Equal((full, 0), (inv.CountItems("$item_copper"), inv.CountItems("$item_ectoplasm")));
        }
        finally { CWorld.Remove(box); }
    }

    [Fact]
    public void GrimpysBox_RefusesItemsWithoutARecipe()
    {
        Container box = CWorld.Spawn("VC_VolvaCauldron_ext4", new Vector3(-10, 0, 15)).GetComponent<Container>();
        try
        {
            MessageHud.LastMessage = null;
            // Wood has no recipe, so AddItem refuses it and shows Grimpy's message.
            Assert.False(box.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 1));
            Assert.Empty(box.GetInventory().GetAllItems());
            Assert.Equal("Grimpy only accepts items he can convert", MessageHud.LastMessage);
            Assert.StartsWith("Grimpy's Box ( ", box.GetHoverText());
            // An empty box's hover shows Empty and the conversion time.
            Assert.EndsWith("\n<color=yellow>Empty</color>\n<color=yellow>Conversion time:</color> 60s", box.GetHoverText());
        }
        finally { CWorld.Remove(box); }
    }

    [Fact]
    public void RecipeToggles_ExistForTheBundlesItemsAndPieces_AndZeroMakesThemUncraftable()
    {
        // The chopped meat item and the smokehouse piece are looked up in ItemManager's and
        // PieceManager's registries.
        var item = ItemManager.Item.RegisteredItems.Single(i => i.Prefab.name == "VC_ChoppedMeat");
        var piece = PieceManager.BuildPiece.RegisteredPieces.Single(p => p.Prefab.name == "VC_SmokehouseWood");
        var itemToggle = (BepInEx.Configuration.ConfigEntry<int>)item.RecipeIsActive;
        var pieceToggle = (BepInEx.Configuration.ConfigEntry<int>)piece.RecipeIsActive;
        // The toggles live in the "RecipeToggles" section, keyed by prefab name plus "_Enabled".
        Assert.Equal(new BepInEx.Configuration.ConfigDefinition("RecipeToggles", "VC_ChoppedMeat_Enabled"), itemToggle.Definition);
        Assert.Equal(new BepInEx.Configuration.ConfigDefinition("RecipeToggles", "VC_SmokehouseWood_Enabled"), pieceToggle.Definition);
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "VC_ChoppedMeat");
        Piece smokehouse = ZNetScene.instance.GetPrefab("VC_SmokehouseWood").GetComponent<Piece>();
        Assert.True(recipe.m_enabled && smokehouse.m_enabled);
        InventoryGui.instance.m_craftRecipe = recipe;
        try
        {
            // A value of 0 disables the piece and makes the recipe craft nothing.
            itemToggle.Value = 0;
            pieceToggle.Value = 0;
            Assert.False(smokehouse.m_enabled);
            InventoryGui.instance.DoCrafting(CWorld.Player);
            Assert.Equal(0, CWorld.Count("VC_ChoppedMeat"));
        }
        finally { itemToggle.Value = pieceToggle.Value = 1; }
        // Setting both back to 1 restores the piece and the recipe.
        Assert.True(smokehouse.m_enabled);
        InventoryGui.instance.DoCrafting(CWorld.Player);
        Assert.Equal(1, CWorld.Count("VC_ChoppedMeat"));
        InventoryGui.instance.m_craftRecipe = null;
        // Leaves no chopped meat or byproducts behind for later tests.
        CWorld.Clear("VC_ChoppedMeat", "Entrails", "BoneFragments");
    }
}
