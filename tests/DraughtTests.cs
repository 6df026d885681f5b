/*
 * Registers the draught content in the shared game fixture and checks, through one live player,
 * how each status effect changes the game: damage dealt, drops, chest contents, sail force, eitr
 * cost, maxima, healing, the roar key and the shield aura. DraughtTestBase applies effects by
 * stable name hash, changes config entries and records how to restore them, builds bare creatures
 * and weapons, and counts dropped stacks. Its Dispose undoes each test's effects, settings, new
 * root objects and player changes. All tests share GameFixture.Player, so every test relies on
 * that cleanup leaving the player at its baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using static ValheimCuisine.ValheimCuisinePlugin;
using Object = UnityEngine.Object;

namespace ValheimCuisine.Tests;

public sealed partial class GameFixture
{
    // The bundle's elixir, lightning, roar sounds and roar vfx.
    static partial void BundleB()
    {
        Item("VC_FulingBerserkerElixir").m_itemData.m_shared.m_maxStackSize = 50;
        // These four prefabs are registered so the lightning and roar tests can count spawned
        // copies of them with Live.
        foreach (string name in new[] { "VC_lightningAOE", "VC_vfx_Hamask", "VC_sfx_BerserkergangMale", "VC_sfx_BerserkergangFemale" }) Prefab(name);
    }

    // The draughts' items, creatures and effects as the game holds them.
    static partial void ContentB()
    {
        // Coins and Ruby get a value and a stack limit here; the Freyr coin tests count dropped
        // Coins and the chest tests count Rubies.
        ItemDrop coins = Item("Coins");
        coins.m_itemData.m_shared.m_value = 1;
        coins.m_itemData.m_shared.m_maxStackSize = 999;
        ItemDrop ruby = Item("Ruby");
        ruby.m_itemData.m_shared.m_value = 20;
        ruby.m_itemData.m_shared.m_maxStackSize = 50;
        foreach (string name in new[] { "Dandelion", "Amber", "TrophyBoar" }) Item(name).m_itemData.m_shared.m_maxStackSize = 50;
        // A Draugr prefab holding an Undead Character with 100 health and a MonsterAI.
        GameObject draugr = Prefab("Draugr");
        Character character = draugr.AddComponent<Character>();
        character.m_faction = Character.Faction.Undead;
        character.m_health = 100f;
        draugr.AddComponent<MonsterAI>();

        // The bundle's effects carry their id as display name too (the code compares either).
        foreach (string name in new[] { "VC_VidarrDraughtEffect", "VC_SkadiDraughtEffect", "VC_FreyrDraughtEffect", "VC_NjordrDraughtEffect", "VC_TorrDraughtEffect",
                     "VC_FreyjaDraughtEffect", "VC_FulingGutfireBrewEffect", "VC_IdunnDraughtEffect", "VC_BaldrDraughtEffect", "VC_GroaElixirEffect",
                     "VC_FulingInfusionEffect", "VC_FulingBerserkerElixirEffect", "VC_FulingBerserkerElixirDamageEffect", "VC_GullveigDraughtEffect" })
            Effect<SE_Stats>(name).m_name = name;
        // The two shields are SE_Shield rather than SE_Stats, which lets the aura test cast the
        // result of Drink to SE_Shield and read m_totalAbsorbDamage.
        Effect<SE_Shield>("VC_SvalinnEssenceEffect").m_name = "VC_SvalinnEssenceEffect";
        Effect<SE_Shield>("VC_FulingShieldPotionEffect").m_name = "VC_FulingShieldPotionEffect";
        // Display words for the coin and ruby name tokens, so text built from these items can
        // resolve them.
        Localization.instance.AddWord("item_coins", "Coins");
        Localization.instance.AddWord("item_ruby", "Ruby");
    }
}

/// <summary>Shared helpers of the draught tests; each test's leftovers are removed on Dispose.</summary>
public abstract class DraughtTestBase : IDisposable
{
    protected static Player P => GameFixture.Player;
    /// <summary>
    /// Snapshot of every scene object at construction; xUnit builds a new instance for each test,
    /// so Dispose can tell which objects that test created.
    /// </summary>
    readonly HashSet<Object> m_before = new HashSet<Object>(Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None));
    /// <summary>
    /// Undo actions queued by Set, run in the order they were added.
    /// </summary>
    readonly List<Action> m_restore = new List<Action>();

    /// <summary>
    /// Status effects are looked up by the stable hash of their name, so Drink, Stop and
    /// HaveStatusEffect all go through this.
    /// </summary>
    protected static int Hash(string name) => name.GetStableHashCode();
    /// <summary>
    /// Adds the effect with its timer reset and returns the instance, which lets a test change its
    /// fields (see the elixir drain test). Without a player it uses the local one.
    /// </summary>
    protected static StatusEffect Drink(string effect, Player player = null) => (player ?? P).GetSEMan().AddStatusEffect(Hash(effect), true);
    protected static void Stop(string effect, Player player = null) => (player ?? P).GetSEMan().RemoveStatusEffect(Hash(effect));

    /// <summary>
    /// Stores the current value in a closure before changing it, so Dispose can put the entry back
    /// after the test.
    /// </summary>
    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        m_restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    protected static ConfigEntry<T> Entry<T>(string section, string key) => GameFixture.Plugin.Config.Bind(section, key, default(T));

    /// <summary>
    /// A bare GameObject with only a Character: no ZNetView and no AI unless the test adds them.
    /// </summary>
    protected static Character Creature(string name, Vector3 position, float health = 100f, Character.Faction faction = Character.Faction.ForestMonsters)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        Character character = go.AddComponent<Character>();
        character.m_health = health;
        character.m_faction = faction;
        return character;
    }

    /// <summary>
    /// Primary and secondary attacks get the same eitr cost, so either attack path spends it.
    /// </summary>
    protected static ItemDrop.ItemData Weapon(float slash, Skills.SkillType skill = Skills.SkillType.Swords, float eitr = 0f)
    {
        ItemDrop.ItemData weapon = new ItemDrop.ItemData();
        weapon.m_shared.m_skillType = skill;
        weapon.m_shared.m_damages.m_slash = slash;
        weapon.m_shared.m_attack.m_attackEitr = eitr;
        weapon.m_shared.m_secondaryAttack.m_attackEitr = eitr;
        return weapon;
    }

    /// <summary>
    /// Replaces the attacker's right-hand item with a fresh weapon each call, and fails the test at
    /// once if StartAttack returns false.
    /// </summary>
    protected static void Hit(Character target, float slash, bool secondary = false, Player by = null)
    {
        by ??= P;
        by.m_rightItem = Weapon(slash);
        Assert.True(by.StartAttack(target, secondary));
    }

    /// <summary>
    /// 100000 slash is far above any health used in these tests, so one hit always kills.
    /// </summary>
    protected static void Kill(Character target, Player by = null) => Hit(target, 100000f, false, by);

    /// <summary>
    /// Scans every scene object and matches on Utils.GetPrefabName, so spawned clones count under
    /// their prefab name.
    /// </summary>
    protected static IEnumerable<GameObject> Live(string prefab) =>
        Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(go => Utils.GetPrefabName(go) == prefab);

    /// <summary>
    /// Sums stack sizes rather than objects, so a single drop of 25 coins counts as 25.
    /// </summary>
    protected static int Dropped(string prefab) => Live(prefab).Select(go => go.GetComponent<ItemDrop>()).Where(d => d != null).Sum(d => d.m_itemData.m_stack);

    protected static void Give(string item, int amount) => P.GetInventory().AddItem(GameFixture.GetItem(item).gameObject, amount);
    protected static int Carried(string item) => P.GetInventory().CountItems(GameFixture.GetItem(item).m_itemData.m_shared.m_name);

    /// <summary>
    /// Cleanup order: player effects first, then config values, then new objects, then the player's
    /// own state.
    /// </summary>
    public virtual void Dispose()
    {
        // ToList copies the matches first because RemoveStatusEffect changes m_statusEffects
        // during the loop.
        foreach (StatusEffect se in P.GetSEMan().m_statusEffects.Where(se => se.name.StartsWith("VC_")).ToList()) P.GetSEMan().RemoveStatusEffect(se.NameHash());
        foreach (Action restore in m_restore) restore();
        // Destroys only root objects created during the test; children go with their root. Live
        // HUD objects (MessageHud, DamageText, InventoryGui) are kept, and the `go` check skips
        // objects already destroyed.
        foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            if (!m_before.Contains(go) && go && go.transform.parent == null && go.GetComponent<MessageHud>() == null && go.GetComponent<DamageText>() == null && go.GetComponent<InventoryGui>() == null)
                Object.Destroy(go);
        P.m_rightItem = null;
        P.GetInventory().m_inventory.Clear();
        P.m_dead = false;
        P.m_staggerTime = -100f;
        // Called before hp and eitr are refilled, so they are filled to maxima that no longer
        // include the effects removed above.
        P.UpdateFood(0f, true);
        P.m_hp = P.GetMaxHealth();
        P.m_eitr = P.GetMaxEitr();
        // Clears the last message and floating text so the next test's assertions can't see this
        // test's output.
        MessageHud.LastMessage = DamageText.LastText = null;
    }
}

/// <summary>
/// Every class in the "Game" collection shares one GameFixture, and xUnit runs that collection's
/// tests one at a time.
/// </summary>
[Collection("Game")]
public class DraughtTests : DraughtTestBase
{
    [Theory]
    [InlineData(true, 875f)]
    [InlineData(false, 900f)]
    public void Vidarr_MultipliesTheDrinkersHitsOnBosses(bool boss, float healthLeft)
    {
        // 1000 health with 100 slash: 875 left on a boss means 125 damage (×1.25), while 900 left
        // on a non-boss means the plain 100.
        Character target = Creature("Eikthyr", Vector3.forward, 1000f);
        target.m_boss = boss;
        Drink("VC_VidarrDraughtEffect");
        Hit(target, 100f);
        Assert.Equal(healthLeft, target.GetHealth());
    }

    /// <summary>
    /// 10 health, one RawMeat drop at the default chance, and a TrophyBoar at chance 0, so any
    /// trophy can only come from the draught's bonus roll.
    /// </summary>
    static Character Prey(string name)
    {
        Character prey = Creature(name, Vector3.forward * 2f, 10f);
        CharacterDrop drop = prey.gameObject.AddComponent<CharacterDrop>();
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = GameFixture.GetItem("RawMeat").gameObject });
        drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = GameFixture.GetItem("TrophyBoar").gameObject, m_chance = 0f });
        return prey;
    }

    [Fact]
    public void Skadi_DrinkersKillDropsExtraMeat_AndRollsTheBonusTrophy()
    {
        Set(TrophyDropBonusPercent, 100f);
        Drink("VC_SkadiDraughtEffect");
        Kill(Prey("Boar"));
        // A normal kill drops one meat, so two means the Skadi bonus added one. The trophy comes
        // from the 100% bonus setting.
        Assert.Equal(2, Dropped("RawMeat"));
        Assert.Equal(1, Dropped("TrophyBoar"));
    }

    [Fact]
    public void Skadi_AKillWithoutAPlayerAttacker_GetsNoBonus_EvenAfterADrinkersKill()
    {
        Set(TrophyDropBonusPercent, 100f);
        Drink("VC_SkadiDraughtEffect");
        Kill(Prey("Boar"));
        // Damage with no attacker set kills the Neck with no player involved. Its single normal
        // meat brings the total to 3 (2 + 1), and the trophy count stays at 1.
        Prey("Neck").Damage(new HitData { m_damage = { m_damage = 1000f } });
        Assert.Equal(3, Dropped("RawMeat"));
        Assert.Equal(1, Dropped("TrophyBoar"));
    }

    static GameObject TestItem(string sharedName)
    {
        // The parent is inactive, so the item template does not act as a live scene object;
        // Dropped counts its spawned drops under the name FreyrTestItem.
        GameObject holder = new GameObject("_TestPrefabs");
        holder.SetActive(false);
        ItemDrop item = new GameObject("FreyrTestItem").AddComponent<ItemDrop>();
        item.transform.SetParent(holder.transform);
        item.m_itemData.m_shared.m_name = sharedName;
        return item.gameObject;
    }

    static Pickable Bush(GameObject item)
    {
        GameObject go = new GameObject("Bush");
        // The ZNetView is added before the Pickable so it is already there when the Pickable
        // initialises.
        go.AddComponent<ZNetView>();
        Pickable pickable = go.AddComponent<Pickable>();
        pickable.m_itemPrefab = item;
        return pickable;
    }

    [Fact]
    public void Freyr_PickingAListedItem_GivesTheBonus_AndShowsIt()
    {
        Set(FreyrPickableBonusChance, 1f);
        Drink("VC_FreyrDraughtEffect");
        Pickable bush = Bush(GameFixture.GetItem("Dandelion").gameObject);
        Assert.True(bush.Interact(P, false, false));
        // At chance 1 the bonus always fires: one picked plus one bonus gives 2. m_amount staying
        // 1 shows the bonus did not change the bush's own yield.
        Assert.Equal(2, Dropped("Dandelion"));
        Assert.Equal(1, bush.m_amount);
        Assert.Equal("Freyr's blessing: +1", DamageText.LastText);

        GameObject go = new GameObject("AmberPiece");
        go.AddComponent<ZNetView>();
        PickableItem amber = go.AddComponent<PickableItem>();
        amber.m_itemPrefab = GameFixture.GetItem("Amber");
        amber.m_stack = 1;
        // A PickableItem with a stack of 1 gets the same +1, giving 2 Amber.
        Assert.True(amber.Interact(P, false, false));
        Assert.Equal(2, Dropped("Amber"));
    }

    /// <summary>
    /// From the data: "$item_" is stripped only in that exact case, and the rest is then compared
    /// ignoring case. So "$item_Dandelion" matches, "$ITEM_dandelion" does not, "$vc_blueshroom"
    /// matches with no prefix, and "$item_wood" is not listed.
    /// </summary>
    [Theory]
    [InlineData("$item_dandelion", 2)]
    [InlineData("$item_Dandelion", 2)]
    [InlineData("$vc_blueshroom", 2)]
    [InlineData("$item_wood", 1)]
    [InlineData("$ITEM_dandelion", 1)]
    public void Freyr_PickableList_MatchesWithoutItemPrefix_IgnoringCase(string sharedName, int dropped)
    {
        Set(FreyrPickableBonusChance, 1f);
        Drink("VC_FreyrDraughtEffect");
        GameObject item = TestItem(sharedName);
        Bush(item).Interact(P, false, false);
        Assert.Equal(dropped, Dropped("FreyrTestItem"));
        Object.Destroy(item.transform.parent.gameObject);
    }

    [Fact]
    public void Freyr_ListedCreatureKilledNearADrinker_DropsBonusCoins()
    {
        Set(FreyrCreatureCoinBonusChance, 1f);
        Drink("VC_FreyrDraughtEffect");
        // The troll has an empty CharacterDrop and dies from a hit with no attacker, 10 units from
        // the drinker, yet it still drops the 25 bonus coins.
        Character troll = Creature("Troll", Vector3.forward * 10f);
        troll.gameObject.AddComponent<CharacterDrop>();
        troll.Damage(new HitData { m_damage = { m_damage = 1000f } });
        Assert.Equal(25, Dropped("Coins"));
        Assert.Equal("Freyr's blessing: +25 coins", DamageText.LastText);
    }

    [Theory]
    [InlineData("GoblinShaman_Hildir", 30)]
    [InlineData("troll", 30)]
    [InlineData("Greydwarf", 5)]
    public void Freyr_CreatureKeywords_MatchBySubstring_AndRaiseTheCoinsAlreadyDropped(string prefab, int coins)
    {
        Set(FreyrCreatureCoinBonusChance, 1f);
        Set(FreyrCreatureCoinBonusAmount, 25);
        Drink("VC_FreyrDraughtEffect");
        Character creature = Creature(prefab, Vector3.forward * 10f);
        // A fixed, unscaled drop of 5 coins. Listed creatures end with 5 + 25 = 30, and the
        // unlisted Greydwarf keeps only its 5.
        creature.gameObject.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop
        { m_prefab = GameFixture.GetItem("Coins").gameObject, m_amountMin = 5, m_amountMax = 5, m_dontScale = true });
        Kill(creature);
        Assert.Equal(coins, Dropped("Coins"));
    }

    static Container Chest(long creator = 0L)
    {
        GameObject go = new GameObject("TreasureChest");
        go.AddComponent<ZNetView>();
        // Without a creator the chest has no Piece and counts as a world chest; with one it counts
        // as player-built.
        if (creator != 0L) go.AddComponent<Piece>().m_creator = creator;
        Container chest = go.AddComponent<Container>();
        chest.GetInventory().AddItem(GameFixture.GetItem("Ruby").gameObject, 2);
        chest.GetInventory().AddItem(GameFixture.GetItem("Dandelion").gameObject, 3);
        return chest;
    }

    static int Count(Container chest, string item) => chest.GetInventory().CountItems(GameFixture.GetItem(item).m_itemData.m_shared.m_name);

    [Fact]
    public void Freyr_OpeningAWorldChest_AddsListedItems_AndSaysSo()
    {
        Set(FreyrChestBonusChance, 1f);
        Drink("VC_FreyrDraughtEffect");
        Container chest = Chest();
        Assert.True(chest.Interact(P, false, false));
        // Rubies go from 2 to 3 while Dandelions stay at 3, so only listed items receive the
        // extra.
        Assert.Equal(3, Count(chest, "Ruby"));
        Assert.Equal(3, Count(chest, "Dandelion"));
        Assert.Equal("Freyr's blessing: 1 extra treasures found", MessageHud.LastMessage);
    }

    [Fact]
    public void Freyr_PlayerBuiltChests_AndSecondOpenings_GiveNothing()
    {
        Set(FreyrChestBonusChance, 1f);
        Drink("VC_FreyrDraughtEffect");
        Container built = Chest(creator: 42L);
        built.Interact(P, false, false);
        Assert.Equal(2, Count(built, "Ruby"));

        Container chest = Chest();
        chest.Interact(P, false, false);
        chest.Interact(P, false, false);
        // Two openings of one world chest still leave 2 + 1 Rubies: only the first opening adds
        // anything.
        Assert.Equal(3, Count(chest, "Ruby"));
    }

    [Theory]
    [InlineData(true, 1.2f)]
    [InlineData(false, 1f)]
    public void Njordr_ADrinkerAboard_MultipliesTheSailForce(bool drinking, float force)
    {
        if (drinking) Drink("VC_NjordrDraughtEffect");
        Ship ship = new GameObject("Karve").AddComponent<Ship>();
        ship.m_players.Add(P);
        // With these wind arguments the force magnitude is 1 without a drinker aboard and 1.2 with
        // one, compared to 4 decimals.
        Assert.Equal(force, ship.GetSailForce(10f, 0.02f).magnitude, 4);
    }

    [Theory]
    [InlineData(true, 87.5f, 1)]
    [InlineData(false, 90f, 0)]
    public void Torr_PowerAttacks_DealMore_AndSummonLightning(bool secondary, float healthLeft, int lightning)
    {
        // Chance 1: a secondary hit of 10 deals 12.5 (×1.25) and spawns one lightning, while a
        // primary hit deals the plain 10 and spawns none.
        Set(TorrDraughtLightningChance, 1f);
        Drink("VC_TorrDraughtEffect");
        Character target = Creature("Boar", Vector3.forward * 2f);
        Hit(target, 10f, secondary);
        Assert.Equal(healthLeft, target.GetHealth());
        Assert.Equal(lightning, Live("VC_lightningAOE").Count());
    }

    [Theory]
    [InlineData("VC_FreyjaDraughtEffect", Skills.SkillType.ElementalMagic, 15f)]
    [InlineData("VC_FulingGutfireBrewEffect", Skills.SkillType.BloodMagic, 17f)]
    [InlineData("VC_FreyjaDraughtEffect", Skills.SkillType.Swords, 20f)]
    [InlineData(null, Skills.SkillType.ElementalMagic, 20f)]
    public void StaffEitr_FreyjaOrGutfire_CutTheStaffsCost(string effect, Skills.SkillType skill, float cost)
    {
        // A 20-eitr staff costs 15 under Freyja with ElementalMagic (25% less) and 17 under
        // Gutfire with BloodMagic (15% less). Freyja on a sword skill, or no effect at all, costs
        // the full 20.
        if (effect != null) Drink(effect);
        P.m_maxEitr = P.m_eitr = 100f;
        P.m_rightItem = Weapon(10f, skill, eitr: 20f);
        Assert.True(P.StartAttack(null, false));
        Assert.Equal(100f - cost, P.GetEitr(), 3);
    }

    [Fact]
    public void Idunn_RaisesTheMaxima_AsSoonAsItIsDrunk_AndUntilItEnds()
    {
        P.m_hp = 10f;
        Drink("VC_IdunnDraughtEffect");
        // From the baseline of 25 health and 0 eitr, Idunn gives 55 health (+30), 80 stamina and
        // 30 eitr, and health rises above 10 at once.
        Assert.Equal(55f, P.GetMaxHealth());
        Assert.Equal(80f, P.GetMaxStamina());
        Assert.Equal(30f, P.GetMaxEitr());
        Assert.True(P.GetHealth() > 10f);
        GameFixture.Run(0.1f);
        Assert.Equal(55f, P.GetMaxHealth());

        Stop("VC_IdunnDraughtEffect");
        GameFixture.Run(0.1f);
        // Once stopped, the maxima fall back to the baseline 25 health and 0 eitr.
        Assert.Equal(25f, P.GetMaxHealth());
        Assert.Equal(0f, P.GetMaxEitr());
    }

    [Theory]
    [InlineData(Character.Faction.Undead, 75f)]
    [InlineData(Character.Faction.Demon, 75f)]
    [InlineData(Character.Faction.ForestMonsters, 90f)]
    public void Baldr_AddsSpiritDamage_ToUndeadAndDemons(Character.Faction faction, float healthLeft)
    {
        Drink("VC_BaldrDraughtEffect");
        // 10 slash takes 25 from Undead or Demon targets (15 extra) but only 10 from
        // ForestMonsters.
        Character target = Creature("Skeleton", Vector3.forward * 2f, 100f, faction);
        Hit(target, 10f);
        Assert.Equal(healthLeft, target.GetHealth());
    }

    [Theory]
    [InlineData(5f, 15f)]
    [InlineData(20f, 25f)]
    public void Groa_AKillTheLocalPlayerTookPartIn_Heals_CappedAtMax(float hp, float healed)
    {
        // Each kill heals 10: from 5 to 15, but from 20 only to the 25 maximum. The floating text
        // still shows "10".
        Drink("VC_GroaElixirEffect");
        P.m_hp = hp;
        Kill(Creature("Boar", Vector3.forward * 2f));
        Assert.Equal(healed, P.GetHealth());
        Assert.Equal("10", DamageText.LastText);
    }

    [Fact]
    public void FulingInfusion_RaisesMaxEitr_AndFillsIt_WhileOn()
    {
        Drink("VC_FulingInfusionEffect");
        Assert.Equal(50f, P.GetMaxEitr());
        Assert.Equal(50f, P.GetEitr());
        GameFixture.Run(0.1f);
        Assert.Equal(50f, P.GetMaxEitr());
        Stop("VC_FulingInfusionEffect");
        GameFixture.Run(0.1f);
        Assert.Equal(0f, P.GetMaxEitr());
    }

    const string Elixir = "VC_FulingBerserkerElixirEffect", Hamask = "VC_FulingBerserkerElixirDamageEffect";

    /// <summary>
    /// Two steps, so the key going down and the key coming up each fall on their own frame.
    /// </summary>
    static void Press(KeyCode key)
    {
        StubHost.SetKey(key, true);
        StubHost.Step();
        StubHost.SetKey(key, false);
        StubHost.Step();
    }

    [Fact]
    public void Hamask_RoarKey_Roars_StaggersAndTauntsEnemies_ThenCoolsDown()
    {
        Set(BerserkRoarCooldown, 300f);
        Drink(Elixir);
        // Distances 5, 15 and 25: the near boar is staggered and targeted, the far one only
        // alerted, and the outside one untouched.
        Character near = Creature("Boar", Vector3.forward * 5f);
        MonsterAI nearAI = near.gameObject.AddComponent<MonsterAI>();
        Character far = Creature("Boar", Vector3.forward * 15f);
        MonsterAI farAI = far.gameObject.AddComponent<MonsterAI>();
        Character outside = Creature("Boar", Vector3.forward * 25f);
        MonsterAI outsideAI = outside.gameObject.AddComponent<MonsterAI>();

        // The first roar is pressed by hand and the key released without another step, so the roar
        // happens within one frame.
        StubHost.SetKey(BerserkRoarActivationKey.Value, true);
        StubHost.Step();
        StubHost.SetKey(BerserkRoarActivationKey.Value, false);

        Assert.Equal("roar", P.m_nview.GetZDO().GetString("emote"));
        Assert.Single(Live("VC_sfx_BerserkergangMale"));
        Assert.Single(Live("VC_vfx_Hamask"));
        Assert.True(P.GetSEMan().HaveStatusEffect(Hash(Hamask)));
        Assert.True(near.IsStaggering());
        Assert.False(far.IsStaggering());
        Assert.Same(P, nearAI.m_targetCreature);
        Assert.True(farAI.m_alerted);
        Assert.Null(outsideAI.m_targetCreature);

        Press(BerserkRoarActivationKey.Value);
        // The second press comes one step after the roar, so about 299 of the 300 seconds remain,
        // shown as 4m 59s, and no second vfx spawns.
        Assert.Equal("Hamask roar recovers in 4m 59s", MessageHud.LastMessage);
        Assert.Single(Live("VC_vfx_Hamask"));
    }

    [Fact]
    public void Hamask_RoarKey_WithoutTheElixirActive_HintsToDrinkIt()
    {
        // The elixir is carried but not active, so the key only shows the hint.
        Give("VC_FulingBerserkerElixir", 1);
        Press(BerserkRoarActivationKey.Value);
        Assert.Equal("Drink the Hamask elixir to roar", MessageHud.LastMessage);
        Assert.Empty(Live("VC_vfx_Hamask"));
    }

    [Fact]
    public void Elixir_AddsDamageByMissingHealth()
    {
        Set(BerserkRoarMissingHealthDamagePercent, 5f);
        Drink(Elixir);
        // With 10 of the baseline 25 health missing, a 10 slash hit takes 15 from the boar (5
        // extra) at 5%.
        P.m_hp = 15f;
        Character target = Creature("Boar", Vector3.forward * 2f);
        Hit(target, 10f);
        Assert.Equal(85f, target.GetHealth());
    }

    [Fact]
    public void Elixir_HealthDrain_PausesUnderHamask()
    {
        SE_Stats elixir = (SE_Stats)Drink(Elixir);
        // The drain is set to -1 every second. Over 2.5 s under Hamask health stays at 20; 1.2 s
        // after Hamask stops, one tick takes it to 19.
        elixir.m_tickInterval = 1f;
        elixir.m_healthPerTick = -1f;
        Drink(Hamask);
        P.m_hp = 20f;
        GameFixture.Run(2.5f);
        Assert.Equal(20f, P.GetHealth());
        Stop(Hamask);
        GameFixture.Run(1.2f);
        Assert.Equal(19f, P.GetHealth());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Elixir_KillsHealTheKiller_ThroughItsOwner(bool remote)
    {
        // A second Player object tests a killer other than the local one. It is destroyed in
        // finally even if an assert fails.
        Player killer = remote ? new GameObject("Player").AddComponent<Player>() : P;
        try
        {
            Drink(Elixir, killer);
            killer.m_hp = 5f;
            Kill(Creature("Boar", Vector3.forward * 2f), killer);
            // The kill heals 10, taking the killer from 5 to 15 health.
            Assert.Equal(15f, killer.GetHealth());
        }
        finally
        {
            if (remote) Object.Destroy(killer.gameObject);
        }
    }

    [Fact]
    public void Hamask_MakesTheLocalPlayerUnstaggerable()
    {
        Drink(Hamask);
        // While Hamask is active a stagger does nothing; once it is stopped, the same stagger
        // works.
        P.Stagger(Vector3.back);
        Assert.False(P.IsStaggering());
        Stop(Hamask);
        P.Stagger(Vector3.back);
        Assert.True(P.IsStaggering());
    }

    [Theory]
    [InlineData("VC_SvalinnEssenceEffect", 0f, 5f, 0f)]
    [InlineData("VC_FulingShieldPotionEffect", 100f, 0f, 4.5f)]
    public void ShieldAura_DamagesEnemiesInRange_AboutOnceASecond(string shield, float skill, float frost, float fire)
    {
        Set(SvalinnAuraMinDamage, 5f);
        Set(SvalinnAuraMaxDamage, 5f);
        Set(ShamanAuraMinDamage, 3f);
        Set(ShamanAuraMaxDamage, 3f);
        // At skill 0 the Svalinn aura deals its fixed 5 frost. At skill 100 the shaman aura's
        // fixed 3 becomes 4.5 fire (×1.5). Running 1.5 s allows exactly one tick.
        P.RaiseSkill(Skills.SkillType.ElementalMagic, skill);
        try
        {
            Character enemy = Creature("Boar", Vector3.forward * 3f);
            Drink(shield);
            GameFixture.Run(1.5f);
            Assert.Equal(100f - frost - fire, enemy.GetHealth(), 3);
            Assert.Equal(frost, enemy.m_lastHit.m_damage.m_frost, 3);
            Assert.Equal(fire, enemy.m_lastHit.m_damage.m_fire, 3);
        }
        finally
        {
            // Takes back the skill added above, even if an assert failed.
            P.RaiseSkill(Skills.SkillType.ElementalMagic, -100f);
        }
    }

    [Fact]
    public void ShieldAura_SparesTheFarAndTamed_AndStopsOnceTheShieldBreaks()
    {
        // Only the untamed boar 2 units away is hit; the boar at 6 units and the tamed one stay at
        // 100.
        Character far = Creature("Boar", Vector3.forward * 6f);
        Character tamed = Creature("Boar", Vector3.forward * 2f);
        tamed.SetTamed(true);
        Character enemy = Creature("Boar", Vector3.back * 2f);
        SE_Shield shield = (SE_Shield)Drink("VC_SvalinnEssenceEffect");
        GameFixture.Run(1.5f);
        Assert.Equal(100f, far.GetHealth());
        Assert.Equal(100f, tamed.GetHealth());
        float hurt = enemy.GetHealth();
        Assert.True(hurt < 100f);

        float hp = P.GetHealth();
        // Half the shield's absorb total costs no health. Half plus 1 more breaks the shield, and
        // after 2 s the enemy's health has not changed.
        P.Damage(new HitData { m_damage = { m_slash = shield.m_totalAbsorbDamage / 2f } });
        Assert.Equal(hp, P.GetHealth());
        P.Damage(new HitData { m_damage = { m_slash = shield.m_totalAbsorbDamage / 2f + 1f } });
        GameFixture.Run(2f);
        Assert.Equal(hurt, enemy.GetHealth());
    }
}
