/*
 * Tests the Gullveig draught through the shared game fixture. It covers four behaviours: luring
 * creature groups toward a drinker who carries enough coins, paying coins for kills out of
 * per-biome budgets, taking a tithe when the effect ends or the drinker dies, and blocking
 * crouching. Each test sets config entries with the base class's Set and Entry helpers, gives
 * items, drinks the effect and advances host time with GameFixture.Run. Tests that depend on
 * ground and biome call World first. Dispose clears the saved spending, the crouch toggle and any
 * zone system this class created, so the next test starts clean.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValheimCuisine.Tests;

[Collection("Game")]
public class GullveigTests : DraughtTestBase
{
    const string Gullveig = "VC_GullveigDraughtEffect", Spent = "VC_GullveigSpent";
    const string Groups = "Gullveig Draught of Greed - Lure Groups", Payout = "Gullveig Draught of Greed - Payout", Tithe = "Gullveig Draught of Greed - Tithe";
    /// <summary>
    /// Holds a zone system only when this class had to create one, so Dispose knows whether to
    /// clear the singleton.
    /// </summary>
    ZoneSystem m_ownZoneSystem;

    // Meadows ground 10 m above the water all around the origin.
    void World()
    {
        // The fixture usually has a zone system already; only one made here is recorded, and so
        // only that one is cleared later.
        if (ZoneSystem.instance == null) m_ownZoneSystem = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        // The heightmap supplies the ground and biome around the origin, which the lure and the
        // per-biome payout both read.
        Heightmap heightmap = new GameObject("_Heightmap").AddComponent<Heightmap>();
        heightmap.transform.position = new Vector3(0f, 40f, 0f);
        heightmap.m_width = 400;
    }

    // The payout's luck factor at 1 and coins only.
    void FixedPayout()
    {
        // With the luck factor fixed at 1 and the whole payout given as coins, kills pay exact
        // amounts the tests can assert.
        Set(Entry<float>(Payout, "Random Min"), 1f);
        Set(Entry<float>(Payout, "Random Max"), 1f);
        Set(Entry<float>(Payout, "Coin Share Of Drops"), 1f);
    }

    /// <summary>
    /// Each call makes a new boar, so repeated kills in one test hit separate creatures.
    /// </summary>
    static Character Boar() => Creature("Boar", new Vector3(3f, 0f, 0f), 200f);

    public override void Dispose()
    {
        base.Dispose();
        // Spending saved in custom data would otherwise carry into later tests, and the crouch
        // test leaves the toggle on.
        P.m_customData.Remove(Spent);
        P.m_crouchToggled = false;
        // Only a singleton this class created is cleared; the fixture's own zone system is left in
        // place.
        if (m_ownZoneSystem != null) ZoneSystem.instance = null;
    }

    /// <summary>
    /// The minimum activation wealth is set to 150, so 120 coins lures nothing, while 200 coins is
    /// expected to lure two Draugr from the group.
    /// </summary>
    [Theory]
    [InlineData(120, 0)]
    [InlineData(200, 2)]
    public void Lure_EnoughWealth_LuresTheGroupsCreaturesToHuntTheDrinker(int coins, int lured)
    {
        World();
        Set(Entry<float>("Gullveig Draught of Greed - Lure", "Min Activation Wealth"), 150f);
        Set(Entry<string>(Groups, "G01 Undead"), "100|none|Meadows|100|yes|0|Draugr:1");
        Give("Coins", coins);
        Drink(Gullveig);
        GameFixture.Run(15.2f);
        // Lured creatures are recognised by the drinker's player id stored under VC_GullveigLure
        // on their network object.
        List<Character> found = Character.GetAllCharacters()
            .Where(c => c.m_nview.IsValid() && c.m_nview.GetZDO().GetLong("VC_GullveigLure") == P.GetPlayerID()).ToList();
        Assert.Equal(lured, found.Count);
        Assert.All(found, c =>
        {
            Assert.Equal("Draugr", Utils.GetPrefabName(c.gameObject));
            Assert.InRange(Utils.LengthXZ(c.transform.position), 25f, 45f);
            Assert.True(c.GetComponent<MonsterAI>().m_huntPlayer);
        });
    }

    [Fact]
    public void Payout_ADrinkersKill_PaysCoinsFromTheBiomeBudget_AndSavesWhatWasSpent()
    {
        World();
        FixedPayout();
        Drink(Gullveig);
        GameFixture.Run(0.1f);
        Kill(Boar());
        // One boar kill pays 50 coins, and the spending is saved per biome in the form
        // "Meadows=50".
        Assert.Equal(50, Dropped("Coins"));
        Assert.Equal("Meadows=50", P.m_customData[Spent]);
    }

    [Fact]
    public void Payout_RepeatKillsPayLess_AndNothingOnceTheBiomeBudgetRunsOut()
    {
        World();
        FixedPayout();
        // With a Meadows budget of 100, the expected payouts are 50, then 40 because repeat kills
        // pay less, then the 10 that is left, then 0 once the budget is spent.
        Set(Entry<string>(Payout, "Biome Budgets"), "Meadows:100");
        Drink(Gullveig);
        GameFixture.Run(0.1f);
        List<int> paid = new List<int>();
        for (int i = 0; i < 4; i++)
        {
            int before = Dropped("Coins");
            Kill(Boar());
            paid.Add(Dropped("Coins") - before);
        }
        Assert.Equal(new[] { 50, 40, 10, 0 }, paid);
    }

    [Fact]
    public void Payout_BudgetsSpentEarlier_AreReadBack_AndClearedWhenTheEffectEnds()
    {
        World();
        FixedPayout();
        // Seeding 140 already spent makes the next kill pay only 10, which shows the saved string
        // is read back when the effect starts; stopping the effect then removes the key.
        P.m_customData[Spent] = "Meadows=140";
        Drink(Gullveig);
        GameFixture.Run(0.1f);
        Kill(Boar());
        Assert.Equal(10, Dropped("Coins"));
        Stop(Gullveig);
        Assert.False(P.m_customData.ContainsKey(Spent));
    }

    [Fact]
    public void Tithe_WhenTheEffectRunsOut_TakesCoinsAndValuables_AndSaysSo()
    {
        Set(Entry<float>(Tithe, "Tithe Valuable Chance"), 1f);
        Give("Coins", 100);
        Give("Ruby", 4);
        Give("Dandelion", 5);
        StatusEffect effect = Drink(Gullveig);
        GameFixture.Run(0.1f);
        // Cutting the remaining time to 1 s makes the effect expire inside the next 1.1 s run,
        // which triggers the tithe.
        effect.m_ttl = 1f;
        GameFixture.Run(1.1f);
        Assert.False(P.GetSEMan().HaveStatusEffect(Hash(Gullveig)));
        // With the valuable chance at 1, the tithe takes 10 of the 100 coins and all 4 rubies,
        // leaves the dandelions alone, and names what it took in the message.
        Assert.Equal(90, Carried("Coins"));
        Assert.Equal(0, Carried("Ruby"));
        Assert.Equal(5, Carried("Dandelion"));
        Assert.Equal("Gullveig takes her tithe: 10 Coins, 4 Ruby", MessageHud.LastMessage);
    }

    [Theory]
    [InlineData(true, 90)]
    [InlineData(false, 100)]
    public void Tithe_DyingUnderTheEffect_TakesItOnce_OrNotAtAllWhenTitheOnDeathIsOff(bool titheOnDeath, int coins)
    {
        Set(Entry<bool>(Tithe, "Tithe On Death"), titheOnDeath);
        Give("Coins", 100);
        Drink(Gullveig);
        GameFixture.Run(0.1f);
        // A 1000-damage hit kills the drinker. Coins are counted across the inventory and the
        // tombstone, so 90 means the tithe was taken exactly once and 100 means it was not taken.
        P.Damage(new HitData { m_damage = { m_damage = 1000f } });
        Assert.True(P.IsDead());
        Assert.False(P.GetSEMan().HaveStatusEffect(Hash(Gullveig)));
        Inventory grave = Live("Player_tombstone").Single().GetComponent<Container>().GetInventory();
        Assert.Equal(coins, Carried("Coins") + grave.CountItems("$item_coins"));
    }

    [Fact]
    public void NoSneaking_ADrinkerCannotCrouch_AndHasNoStealthBonus()
    {
        // Before drinking, crouching halves stealth to 0.5. After drinking, stealth reads 1, and
        // releasing and pressing crouch again no longer leaves the drinker crouching.
        P.SetCrouch(true);
        Assert.Equal(0.5f, P.GetStealthFactor());
        Drink(Gullveig);
        Assert.Equal(1f, P.GetStealthFactor());
        P.SetCrouch(false);
        P.SetCrouch(true);
        Assert.False(P.IsCrouching());
    }
}
