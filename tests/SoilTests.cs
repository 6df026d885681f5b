/*
 * Builds a small world for the plug-in's cultivated soils and checks it end to end. BundleD stocks
 * the bundle and the settings file before the plug-in starts, and ContentD adds the player's PNGs
 * and a Cultivator piece table. SoilTests then places soils and saplings through the player's real
 * placement path, all around one shared point. Each test changes settings only through Set, which
 * queues the old value. Dispose undoes those in reverse order, then destroys every root object
 * within 40 units of that point and clears the player's ghost, build pieces and inventory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ValheimCuisine.Tests;

public sealed partial class GameFixture
{
    // Before the plug-in starts: the bundle's ground of Fertilized Soil, soil ingredients and toadstool crop, and in the
    // player's settings file the soil settings as an older version of the plug-in wrote them.
    static partial void BundleD()
    {
        // Each soil ingredient and the toadstool crop get an item prefab first, because the
        // Sapling call on the next line looks up its crop and seed with GetItem.
        foreach (string name in new[] { "VC_BoneMeal", "VC_SporebarkDust", "VC_AncientBarkFlour", "VC_LandvidiRoots", "VC_PurifiedEssence", "VC_HvergelmirDrops", "VC_Toadstool" })
            Item(name);
        // The VC_ prefix makes Sapling take the grown crop from the bundle. A biome of None leaves
        // the piece free to place anywhere, while the plant itself is given Meadows.
        Sapling("VC_Sapling_Toadstool", "Toadstool sapling", "VC_Toadstool", "VC_Toadstool", Heightmap.Biome.None);
        // A 16×16 Pattern with seed 40. The visuals test expects exactly these pixels back on the
        // Fertilized Soil overlay, so this texture is used as it is and never recoloured.
        Texture2D ground = new Texture2D(16, 16) { name = "VC_Tex_FertilizedSoil" };
        ground.SetPixels32(SoilTests.Pattern(16, 16, 40));
        AssetBundle.ForName("valheimcuisine").Add(ground);
        // Appended, so the file keeps its existing contents and gains the old soil sections that
        // the upgrade test reads back after start-up.
        File.AppendAllText(ConfigPath, SoilTests.OldSoilSettings);
    }

    // The player's own Golden Loam art, and the Cultivator with its piece table: the vanilla cultivate piece and
    // a few saplings with their crops.
    static partial void ContentD()
    {
        // Player textures are read from this folder under the BepInEx config path. The Golden Loam
        // test expects a 4×4 ground with seed 10 and an 8×8 icon with seed 90, so these sizes and
        // seeds must stay in step with its assertions.
        string folder = Path.Combine(Paths.ConfigPath, "ValheimCuisine", "SoilTextures");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "GoldenLoam_ground.png"), SoilTests.Png(4, 4, 10));
        File.WriteAllBytes(Path.Combine(folder, "GoldenLoam_icon.png"), SoilTests.Png(8, 8, 90));

        // Only names not already in s_content are added, so an item that another content area
        // registered keeps its prefab and gets no duplicate.
        foreach (string name in new[] { "Coal", "Ooze", "Guck", "Crystal", "Sap", "YmirRemains", "Barley", "Mushroom", "MushroomJotunPuffs", "MushroomMagecap",
                     "Carrot", "CarrotSeeds" })
            if (!s_content.Any(go => go.name == name)) Item(name);
        // The eitr food value makes Magecap the eitr crop that the Mistlands harvest test picks.
        // JotunPuffs gets a shared name that is not derived from its prefab name.
        GetItem("MushroomMagecap").m_itemData.m_shared.m_foodEitr = 25f;
        GetItem("MushroomJotunPuffs").m_itemData.m_shared.m_name = "$item_jotunpuffs";

        // The Cultivator's icon: opaque on its left half, transparent on its right half.
        Texture2D icon = new Texture2D(64, 64);
        // Pixel i sits in column i % 64, so columns 0–31 get alpha 255 and columns 32–63 get alpha
        // 0. Red rises by 4 per column. The soil icons are later checked against this split.
        icon.SetPixels32(Enumerable.Range(0, 64 * 64).Select(i => new Color32((byte)(i % 64 * 4), 120, 60, (byte)(i % 64 < 32 ? 255 : 0))).ToArray());
        // cultivate_v2 paints Cultivate with radius 2, and the marker test expects each soil to
        // record that same radius.
        GameObject cultivate = Prefab("cultivate_v2");
        cultivate.AddComponent<ZNetView>();
        Piece piece = cultivate.AddComponent<Piece>();
        piece.m_name = "$piece_cultivate";
        piece.m_icon = Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        TerrainOp op = cultivate.AddComponent<TerrainOp>();
        op.m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
        op.m_settings.m_paintRadius = 2f;

        // The order of m_pieces matters: the soils are expected to appear right after cultivate_v2
        // and before sapling_carrot.
        GameObject table = new GameObject("_CultivatorPieceTable");
        table.transform.SetParent(s_prefabs.transform);
        PieceTable pieces = table.AddComponent<PieceTable>();
        pieces.m_pieces.Add(cultivate);
        // Carrot is unrestricted, barley is Plains only and Magecap is Mistlands only. This gives
        // the biome-lock and Mistlands harvest tests crops to refuse or accept.
        pieces.m_pieces.Add(Sapling("sapling_carrot", "Carrot sapling", "Carrot", "CarrotSeeds", Heightmap.Biome.None));
        pieces.m_pieces.Add(Sapling("sapling_barley", "Barley sapling", "Barley", "Barley", Heightmap.Biome.Plains));
        pieces.m_pieces.Add(Sapling("sapling_magecap", "Magecap sapling", "MushroomMagecap", "MushroomMagecap", Heightmap.Biome.Mistlands));
        // The Cultivator item points at this table, and the tests' Cultivator property reads it
        // back through ObjectDB.
        Item("Cultivator").m_itemData.m_shared.m_buildPieces = pieces;
    }

    // A sapling piece (grows in 22 s, on cultivated ground, in its biome) that grows into a pickable crop; the plug-in's own in its bundle.
    static GameObject Sapling(string name, string displayName, string crop, string seed, Heightmap.Biome onlyInBiome)
    {
        // Grown crops are named Pickable_ plus the crop, the names the scythe test looks up.
        // Saplings with the VC_ prefix take theirs from the bundle.
        GameObject grown = name.StartsWith("VC_") ? BundlePrefab("Pickable_" + crop) : Prefab("Pickable_" + crop);
        grown.AddComponent<ZNetView>();
        grown.AddComponent<Collider>();
        // Picking the grown crop yields the crop item. Where the seed differs from the crop, as
        // with CarrotSeeds, seed return drops that seed.
        grown.AddComponent<Pickable>().m_itemPrefab = GetItem(crop).gameObject;
        GameObject sapling = Prefab(name);
        sapling.AddComponent<ZNetView>();
        Piece piece = sapling.AddComponent<Piece>();
        piece.m_name = displayName;
        piece.m_onlyInBiome = onlyInBiome;
        // The cost is one seed, so Place carries exactly one item for a sapling.
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = GetItem(seed), m_amount = 1 } };
        Plant plant = sapling.AddComponent<Plant>();
        plant.m_name = displayName;
        // Setting the minimum and maximum alike fixes growth at exactly 22 s. The growth test's 21
        // s run is measured against this figure.
        plant.m_growTime = plant.m_growTimeMax = 22f;
        // A piece biome of None means placement is unrestricted, but the plant still needs a
        // growth biome. It falls back to Meadows, the biome of the test ground.
        plant.m_biome = onlyInBiome == Heightmap.Biome.None ? Heightmap.Biome.Meadows : onlyInBiome;
        // Every test sapling demands cultivated ground, so a refusal shows on the ghost as
        // NeedCultivated.
        plant.m_needCultivatedGround = true;
        plant.m_grownPrefabs = new[] { grown };
        return sapling;
    }
}

/// <summary>
/// The shared "Game" collection keeps these tests from running in parallel with the other fixture
/// tests over the same player and world.
/// </summary>
[Collection("Game")]
public class SoilTests : IDisposable
{
    /// <summary>
    /// BundleD appends this to the settings file. Each value is either an old default the start-up
    /// upgrade replaces or, like the Eitr-Infused cost, a player's own value that must survive.
    /// </summary>
    internal const string OldSoilSettings = "\n[Cultivated Soil - Peat-Enriched Soil]\nCost = VC_BoneMeal:1,Coal:1,VC_SporebarkDust:1,Ooze:1\n" +
        "Random Bonus Drop Chance (%) = 15\nIgnore Biome Lock For Crops = \n\n[Cultivated Soil - Primordial Soil]\nGrowth Rate Bonus (%) = 100\n" +
        "Extra Yield Chance (%) = 50\n\n[Cultivated Soil - Spore-Infused Soil]\nAllows Other Crops = false\nIgnore Biome Lock = true\n\n" +
        "[Cultivated Soil - Eitr-Infused Fertilized Soil]\nCost = Coal:5\n";

    // Everything these tests place stands around this point, on a Meadows heightmap of its own.
    static readonly Vector3 Area = new Vector3(500f, 0f, 500f);
    /// <summary>
    /// Lies under Area with its own corner biomes. The Mistlands harvest test overwrites these
    /// corners to change the biome the soil stands in.
    /// </summary>
    readonly Heightmap _ground;
    /// <summary>
    /// Undo steps from Set, Clock and the tests, run newest first in Dispose.
    /// </summary>
    readonly List<Action> _restore = new List<Action>();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own ground heightmap.
    /// Dispose's sweep removes it again because it is a root object at Area.
    /// </summary>
    public SoilTests()
    {
        GameObject go = new GameObject("_SoilTestsGround");
        go.transform.position = Area;
        _ground = go.AddComponent<Heightmap>();
    }

    public void Dispose()
    {
        // Reverse order matters when one entry is set twice. For example, setting Cost to A and
        // then B queues "restore default" and then "restore A". Running newest first ends on the
        // default, while forward order would leave A behind.
        foreach (Action undo in Enumerable.Reverse(_restore)) undo();
        // Sweeps every root object within 40 units of Area on the ground plane, including markers,
        // plants, drops, roofs and a clock made by Clock. Children go with their roots, so test
        // spots must stay inside this radius.
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            if (go != null && go.transform.parent == null && Utils.LengthXZ(go.transform.position - Area) < 40f) Object.Destroy(go);
        // Placement state and carried items belong to the shared player, so a leftover ghost,
        // table or cost item would leak into the next test's Place.
        GameFixture.Player.m_placementGhost = null;
        GameFixture.Player.m_buildPieces = null;
        GameFixture.Player.GetInventory().m_inventory.Clear();
    }

    // ---- Helpers --------------------------------------------------------------------------------

    internal static Color32[] Pattern(int w, int h, int seed) =>
        Enumerable.Range(0, w * h).Select(i => new Color32((byte)(seed + 13 * (i % w)), (byte)(seed + 29 * (i / w)), (byte)(seed * 3 + i), 255)).ToArray();

    // A PNG of Pattern(w, h, seed): RGBA rows top first (Unity's row 0 is the bottom), zlib-packed, with CRCs.
    internal static byte[] Png(int w, int h, int seed)
    {
        // Pattern puts pixel i at column x = i % w and row y = i / w, with r = seed + 13x, g =
        // seed + 29y and b = 3·seed + i, each cut to its low byte. For example, Pattern(4, 4, 10)
        // pixel 5 is (23, 39, 35, 255). For seed 40 at 16×16, pixel 255 has g = 475, stored as
        // 219.
        Color32[] px = Pattern(w, h, seed);
        MemoryStream raw = new MemoryStream();
        // PNG stores the top row first while Unity's row 0 is the bottom, so rows are emitted from
        // h − 1 down to 0. Loading the file back then gives Pattern's layout unchanged.
        for (int row = h - 1; row >= 0; row--)
        {
            // Each PNG scanline starts with a filter-type byte; 0 means the row's bytes follow
            // unfiltered.
            raw.WriteByte(0);
            for (int x = 0; x < w; x++) raw.Write(new[] { px[row * w + x].r, px[row * w + x].g, px[row * w + x].b, px[row * w + x].a });
        }
        MemoryStream packed = new MemoryStream();
        // leaveOpen keeps packed usable after the zlib stream is disposed. Disposing is what
        // flushes the last compressed block and the checksum before ToArray reads packed.
        using (ZLibStream z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw.ToArray());
        MemoryStream png = new MemoryStream();
        // The fixed eight-byte PNG signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] data)
        {
            // The chunk CRC covers the type and the data but not the length field.
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            // Bitwise CRC-32 with the reflected polynomial 0xEDB88320. -(int)(crc & 1) is all ones
            // when the low bit is set and zero otherwise, so the polynomial is XORed in only then.
            // Starting from all ones and inverting at the end gives the standard PNG checksum.
            foreach (byte b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1)); }
            png.Write(BigEndian((uint)data.Length)); png.Write(body); png.Write(BigEndian(~crc));
        }
        // IHDR holds the big-endian width and height, then bit depth 8, colour type 6 (RGBA),
        // deflate compression, standard filtering and no interlace. This matches the four bytes
        // per pixel written above.
        Chunk("IHDR", BigEndian((uint)w).Concat(BigEndian((uint)h)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk("IDAT", packed.ToArray());
        // An empty IEND closes the file; its CRC covers only the type.
        Chunk("IEND", new byte[0]);
        return png.ToArray();
    }
    /// <summary>
    /// PNG integers are big-endian: 300 becomes 0, 0, 1, 44.
    /// </summary>
    static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    /// <summary>
    /// Read through ObjectDB on every use, so it always returns the table as the plug-in has
    /// changed it.
    /// </summary>
    static PieceTable Cultivator => ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    static Piece PieceOf(string prefab) => ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
    static Vector3 At(float x, float z) => Area + new Vector3(x, 0f, z);
    static T Find<T>(Vector3 pos) where T : Component =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => Utils.LengthXZ(c.transform.position - pos) < 0.01f);
    static ZNetView[] Markers() => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
        .Where(v => Utils.GetPrefabName(v.gameObject) == "VC_SoilMarker" && Utils.LengthXZ(v.transform.position - Area) < 40f).ToArray();
    static Dictionary<string, int> DropsAt(Vector3 pos) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(d => Utils.LengthXZ(d.transform.position - pos) < 0.01f)
        .GroupBy(d => Utils.GetPrefabName(d.gameObject)).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
    static string Localize(string text) => Localization.instance.Localize(text);

    /// <summary>
    /// Takes the last ConfigSync registered under the plug-in's id. Single throws unless exactly
    /// one entry matches, so a renamed section or key fails loudly. The "Cultivated Soil - " prefix
    /// is added here, so callers pass only "Peat-Enriched Soil" or "Plants".
    /// </summary>
    static ConfigEntry<T> Entry<T>(string section, string key) => (ConfigEntry<T>)ConfigSync.All.Last(s => s.Name == "BrariTo.ValheimCuisine").Entries
        .Select(e => e.BaseConfig).Single(c => c.Definition.Section == "Cultivated Soil - " + section && c.Definition.Key == key);
    void Set<T>(ConfigEntry<T> entry, T value)
    {
        // Captures the value held before this call, for Dispose to put back.
        T old = entry.Value;
        _restore.Add(() => entry.Value = old);
        entry.Value = value;
    }
    /// <summary>
    /// T is inferred from the value and must match the entry's real type or the cast in Entry
    /// throws, so float entries need 100f, not 100.
    /// </summary>
    void Set<T>(string section, string key, T value) => Set(Entry<T>(section, key), value);

    // The player, carrying the piece's cost unless told otherwise, selects it in the Cultivator, the ghost stands at the spot
    // (updated as each frame does), and they place it.
    static bool Place(string prefab, Vector3 pos, out Player.PlacementStatus ghostStatus, bool carryCost = true)
    {
        Player player = GameFixture.Player;
        Piece piece = PieceOf(prefab);
        // Fails if the piece is not on the Cultivator, which catches a soil missing from the table
        // before placement is even tried.
        Assert.Contains(piece.gameObject, Cultivator.m_pieces);
        // Each requirement must fit in the inventory. With carryCost false the inventory stays
        // empty after Dispose, so any piece with a cost is refused.
        if (carryCost) foreach (Piece.Requirement r in piece.m_resources) Assert.True(player.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount));
        player.m_buildPieces = Cultivator;
        // The selection is an index into m_pieces, so it is looked up rather than assumed.
        player.m_buildPieces.m_selectedPiece = Cultivator.m_pieces.IndexOf(piece.gameObject);
        GameObject ghost = new GameObject("ghost");
        ghost.transform.position = pos;
        // The ghost copies only the piece's biome restriction. UpdatePlacementGhost judges it
        // where it stands, so its status reflects both the ground and the biome.
        ghost.AddComponent<Piece>().m_onlyInBiome = piece.m_onlyInBiome;
        player.m_placementGhost = ghost;
        // Runs the ghost update once, as a frame would, so m_placementStatus holds the verdict the
        // player would see. The out parameter reports it even when TryPlacePiece refuses.
        player.UpdatePlacementGhost(false);
        ghostStatus = player.m_placementStatus;
        // Returns false on any refusal, such as a missing cost, a disabled piece or unsuitable
        // ground.
        bool placed = player.TryPlacePiece(piece);
        player.m_placementGhost = null;
        Object.Destroy(ghost);
        // A short run lets the placed piece and its soil marker settle before the caller looks for
        // them.
        GameFixture.Run(0.05f);
        return placed;
    }
    static bool Place(string prefab, Vector3 pos) => Place(prefab, pos, out _);

    // A crop planted at the spot that has been growing for a long while, grown on the plant's next update.
    static Pickable Grown(string sapling, Vector3 pos)
    {
        // Placement must succeed; otherwise Find would return null below.
        Assert.True(Place(sapling, pos));
        Plant plant = Find<Plant>(pos);
        // Moving the plant time 1000 s into the past puts it far beyond the 22 s grow time even
        // without bonuses, so the next update grows it.
        plant.m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().AddSeconds(-1000).Ticks);
        // The update grows the plant on the spot, so the Pickable is found at the same position.
        plant.SUpdate();
        return Find<Pickable>(pos);
    }

    // The game's clock with a day length that puts the present at the given fraction of the day (0.05 night, 0.5 noon).
    void DayFraction(double fraction) => Clock().m_dayLengthSec = (long)(ZNet.instance.GetTimeSeconds() / fraction);
    /// <summary>
    /// DayFraction sets the day length to now ÷ fraction, which places now at that fraction of a
    /// day. At 100 s, 0.05 gives a 2000 s day (early night) and 0.5 gives a 200 s day (noon). Clock
    /// creates a clock at Area if the world has none, and Dispose's sweep removes it. Otherwise it
    /// queues the old day length to be restored.
    /// </summary>
    EnvMan Clock()
    {
        if (EnvMan.instance == null)
        {
            GameObject go = new GameObject("_SoilTestsEnv");
            go.transform.position = Area;
            go.AddComponent<EnvMan>();
        }
        else
        {
            EnvMan env = EnvMan.instance;
            long old = env.m_dayLengthSec;
            _restore.Add(() => env.m_dayLengthSec = old);
        }
        return EnvMan.instance;
    }

    // ---- Pieces -------------------------------------------------------------------------------

    [Fact]
    public void Cultivator_OffersTheSixSoilsAfterCultivate_WithTheirCostAndEnabledSetting()
    {
        // The six soils must follow cultivate_v2 in this order and come before the first sapling.
        // The marker indices checked later follow this order.
        Assert.Equal(new[] { "cultivate_v2", "VC_Soil_Fertilized", "VC_Soil_PeatEnriched", "VC_Soil_GoldenLoam", "VC_Soil_Primordial",
            "VC_Soil_SporeInfused", "VC_Soil_EitrFertilized", "sapling_carrot" }, Cultivator.m_pieces.Take(8).Select(p => p.name));
        Piece soil = PieceOf("VC_Soil_Fertilized");
        // Renders the resources as name:amount joined by commas, the same shape the Cost setting
        // takes.
        string Cost() => string.Join(",", soil.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        Assert.Equal("Fertilized Soil", Localize(soil.m_name));
        Assert.Equal("VC_BoneMeal:1,Coal:1", Cost());
        Assert.True(soil.m_enabled);
        Assert.Equal("Ground worked with bone meal and coal.\n\nCrops grow 25% faster\n25% chance to get the seeds back", soil.m_description);

        // Cost parsing treats ';' like ',', trims spaces around names, reads a missing amount as 1
        // and drops an amount of 0. So "Coal:2; VC_BoneMeal ,Sap:0" becomes Coal:2,VC_BoneMeal:1.
        Set("Fertilized Soil", "Cost", "Coal:2; VC_BoneMeal ,Sap:0");
        Assert.Equal("Coal:2,VC_BoneMeal:1", Cost());
        // An unknown item disables the soil and clears its whole cost, rather than keeping the
        // part that parsed.
        Set("Fertilized Soil", "Cost", "Coal:2,NoSuchItem:1");
        Assert.False(soil.m_enabled);
        Assert.Empty(soil.m_resources);
        // An empty cost enables the soil again, which shows the earlier disable came from the bad
        // item.
        Set("Fertilized Soil", "Cost", "");
        Assert.True(soil.m_enabled);
        // Enabled is a separate switch that hides the soil whatever its cost.
        Set("Fertilized Soil", "Enabled", false);
        Assert.False(soil.m_enabled);
    }

    // ---- Markers ------------------------------------------------------------------------------

    [Fact]
    public void PlacingASoil_LeavesAMarkerThatRemembersIt_CultivatingOverItRemovesIt()
    {
        // Fertilized Soil sits at index 1 on the Cultivator. Its marker stores that index,
        // cultivate_v2's paint radius of 2 and the placement time in ticks.
        Assert.True(Place("VC_Soil_Fertilized", At(0, 0)));
        ZDO marker = Markers().Single().GetZDO();
        Assert.Equal(1, marker.GetInt("VC_SoilIdx"));
        Assert.Equal(2f, marker.GetFloat("VC_SoilRadius"));
        Assert.InRange(ZNet.instance.GetTime().Ticks - marker.GetLong("VC_SoilTime"), 0L, TimeSpan.TicksPerSecond);

        // A second soil placed half a unit away replaces the existing marker rather than adding
        // one. The marker takes Golden Loam's index, 3.
        Place("VC_Soil_GoldenLoam", At(0.5f, 0));
        Assert.Equal(3, Markers().Single().GetZDO().GetInt("VC_SoilIdx"));
        // Cultivating over the soil clears its marker.
        Place("cultivate_v2", At(0, 0));
        Assert.Empty(Markers());
    }

    /// <summary>
    /// The cost check runs before any marker is made. A refused placement leaves no marker and
    /// shows the game's own missing-requirement message.
    /// </summary>
    [Fact]
    public void PlacingASoil_NeedsItsCostCarried_TakesIt_AndAHiddenSoilCannotBePlaced()
    {
        Assert.False(Place("VC_Soil_Fertilized", At(0, 0), out _, carryCost: false));
        Assert.Equal("$msg_missingrequirement", MessageHud.LastMessage);
        Assert.Empty(Markers());

        Assert.True(Place("VC_Soil_Fertilized", At(0, 0)));
        // The player carried exactly the cost, so an empty inventory shows placement used all of
        // it.
        Assert.Empty(GameFixture.Player.GetInventory().GetAllItems());

        Set("Fertilized Soil", "Enabled", false);
        // This is a fresh spot, so the refusal comes from Enabled being false and not from the
        // existing marker. The marker count stays at one.
        Assert.False(Place("VC_Soil_Fertilized", At(10, 0)));
        Assert.Single(Markers());
    }

    // ---- Placement rules ----------------------------------------------------------------------

    [Theory]
    [InlineData(null, false, true, "", "sapling_carrot", null)]
    [InlineData(null, false, true, "", "VC_Sapling_Toadstool", "Toadstool sapling needs a soil that allows it")]
    [InlineData("VC_Soil_Fertilized", false, true, "", "sapling_carrot", null)]
    [InlineData("VC_Soil_Fertilized", false, true, "", "VC_Sapling_Toadstool", "Toadstool sapling needs a soil that allows it")]
    [InlineData("VC_Soil_Fertilized", false, false, "sapling_flax; vc_sapling_toadstool", "VC_Sapling_Toadstool", null)]
    [InlineData("VC_Soil_Fertilized", false, false, "vc_sapling_toadstool", "sapling_carrot", "Carrot sapling cannot be planted on Fertilized Soil")]
    [InlineData("VC_Soil_Fertilized", true, false, "", "VC_Sapling_Toadstool", null)]
    public void Planting_IsRefusedWhereTheGroundDoesNotTakeTheCrop(string soil, bool anyCrop, bool otherCrops, string allowed, string sapling, string refusal)
    {
        // Each row sets Fertilized Soil's crop rules first. Rows with a null soil plant on plain
        // cultivated ground, where the plug-in's toadstool is refused but a vanilla carrot is not.
        Set("Fertilized Soil", "Allows Any Crop", anyCrop);
        Set("Fertilized Soil", "Allows Other Crops", otherCrops);
        // Allowed Crops matches sapling names regardless of case and takes a ';'-separated list.
        // With Allows Other Crops false, only listed saplings are taken. Allows Any Crop true
        // takes the toadstool even with an empty list.
        Set("Fertilized Soil", "Allowed Crops", allowed);
        Assert.True(Place(soil ?? "cultivate_v2", At(0, 0)));
        // Cleared after the soil is placed, so only the sapling's refusal can set the message.
        MessageHud.LastMessage = null;

        bool planted = Place(sapling, At(0, 0), out Player.PlacementStatus ghost);

        Assert.Equal(refusal == null, planted);
        // A refusal shows on the ghost as NeedCultivated, the same status as bare ground, together
        // with the plug-in's own message.
        Assert.Equal(refusal == null ? Player.PlacementStatus.Valid : Player.PlacementStatus.NeedCultivated, ghost);
        Assert.Equal(refusal, MessageHud.LastMessage);
        Assert.Equal(refusal == null, Find<Plant>(At(0, 0)) != null);
    }

    // ---- Tagging ------------------------------------------------------------------------------

    [Fact]
    public void APlantedCrop_CarriesTheSoilItStandsIn_AndItsHoverNamesIt()
    {
        // The toadstool at (1, 0) lies within the Peat soil's 2-unit radius. The carrot on plain
        // cultivated ground gets no soil line.
        Place("VC_Soil_PeatEnriched", At(0, 0));
        Place("cultivate_v2", At(10, 0));
        Place("VC_Sapling_Toadstool", At(1, 0));
        Place("sapling_carrot", At(10, 0));

        Assert.Equal("Toadstool sapling ( $piece_plant_healthy )\nPlanted in Peat-Enriched Soil", Find<Plant>(At(1, 0)).GetHoverText());
        Assert.Equal("Carrot sapling ( $piece_plant_healthy )", Find<Plant>(At(10, 0)).GetHoverText());
        // The grown crop at (-1, 0) is also within the radius, so the tag carries over to the
        // Pickable.
        Assert.EndsWith("\nPlanted in Peat-Enriched Soil", Grown("VC_Sapling_Toadstool", At(-1, 0)).GetHoverText());
    }

    // ---- Growth -------------------------------------------------------------------------------

    [Fact]
    public void CropsGrowFasterInSoil_UnderARoof_AndOutsideTheirBiome_WhereTheSoilAllowsIt()
    {
        // Four plots 10 units apart: Fertilized, Peat-Enriched, Golden Loam and plain cultivated
        // ground.
        Place("VC_Soil_Fertilized", At(0, 0));
        Place("VC_Soil_PeatEnriched", At(10, 0));
        Place("VC_Soil_GoldenLoam", At(20, 0));
        Place("cultivate_v2", At(30, 0));
        Assert.True(Place("sapling_carrot", At(0, 0)));
        // A second carrot on the same Fertilized soil, to be roofed below.
        Assert.True(Place("sapling_carrot", At(0, 1.5f)));
        Assert.True(Place("VC_Sapling_Toadstool", At(10, 0)));
        Assert.True(Place("sapling_barley", At(20, 0)));
        // Barley on Fertilized soil in the Meadows is refused as WrongBiome, while barley on
        // Golden Loam was accepted.
        Assert.False(Place("sapling_barley", At(0, -1.5f), out Player.PlacementStatus biomeLocked));
        Assert.Equal(Player.PlacementStatus.WrongBiome, biomeLocked);
        Assert.True(Place("sapling_carrot", At(30, 0)));
        // A WearNTear two units overhead counts as a roof. It stops the carrot on Fertilized soil
        // but not the toadstool in Peat-Enriched soil.
        foreach (Vector3 roofed in new[] { At(0, 1.5f), At(10, 0) })
        {
            GameObject roof = new GameObject("roof");
            roof.transform.position = roofed + Vector3.up * 2f;
            roof.AddComponent<WearNTear>();
        }

        // 22 s to grow: 20 s do it with a 25% (50% + 50% mushroom) bonus, not without one.
        GameFixture.Run(21f);

        // Fertilized soil: 21 s × 1.25 = 26.25, which reaches 22, so the carrot has grown.
        Assert.NotNull(Find<Pickable>(At(0, 0)));
        Assert.Equal(Plant.Status.NoSun, Find<Plant>(At(0, 1.5f)).m_status);
        Assert.NotNull(Find<Pickable>(At(10, 0)));
        // Golden Loam grows barley outside the barley's biome.
        Assert.NotNull(Find<Pickable>(At(20, 0)));
        // Plain ground has 21 s of growth, short of 22, so the carrot is still a healthy sapling.
        Assert.Null(Find<Pickable>(At(30, 0)));
        Assert.Equal(Plant.Status.Healthy, Find<Plant>(At(30, 0)).m_status);
    }

    /// <summary>
    /// TimeSincePlanted adds the flat rate for all time, plus the day or night bonus for the
    /// seconds spent in each.
    /// </summary>
    [Fact]
    public void GrowthTime_AddsTheDayAndNightBonusesForTheTimeSpentInEach_AndTheMushroomBonus()
    {
        // Calling Clock first makes Dispose restore the day length or remove the clock.
        EnvMan clock = Clock();
        // With a 20 s day, 30 s of play crosses both day and night, so both bonuses apply.
        clock.m_dayLengthSec = 20L;
        Place("VC_Soil_SporeInfused", At(0, 0));
        Place("VC_Soil_GoldenLoam", At(10, 0));
        Place("VC_Soil_PeatEnriched", At(20, 0));
        (Vector3 pos, string sapling, double flat, double day, double night)[] crops =
        {
            (At(0, 0), "sapling_carrot", 1, 0, 1), (At(10, 0), "sapling_carrot", 1.25, 0.25, 0),
            (At(20, 0), "sapling_carrot", 1.5, 0, 0), (At(20, 1), "VC_Sapling_Toadstool", 2, 0, 0)
        };
        // Each row gives flat, day and night multipliers. With 15 s of day and 15 s of night: the
        // Spore-Infused carrot gets 30 + 15 = 45, the Golden Loam carrot 37.5 + 3.75 = 41.25, the
        // Peat carrot 45 and the Peat toadstool 60.
        foreach (var crop in crops)
        {
            Place(crop.sapling, crop.pos);
            // A grow time of 10⁶ s keeps each sapling a Plant, so TimeSincePlanted stays readable.
            Find<Plant>(crop.pos).m_growTime = Find<Plant>(crop.pos).m_growTimeMax = 1e6f;
        }
        long now = ZNet.instance.GetTime().Ticks;
        // All crops share one planting time, so they run over the same stretch of day and night.
        foreach (var crop in crops) Find<Plant>(crop.pos).m_nview.GetZDO().Set(ZDOVars.s_plantTime, now);

        // 30 s of game time on a 20 s day: the day and night seconds as the world lives them.
        double day = 0, night = 0;
        // IsDay is sampled after each 0.02 s step, so day plus night sums to the full 30 s.
        for (int i = 0; i < 1500; i++)
        {
            StubHost.Step(0.02f);
            if (EnvMan.IsDay()) day += 0.02; else night += 0.02;
        }

        // Checks that the 20 s day really split the time, so both the day and night terms are
        // exercised.
        Assert.InRange(day, 9, 21);
        foreach (var crop in crops)
            Assert.Equal((day + night) * crop.flat + day * crop.day + night * crop.night, Find<Plant>(crop.pos).TimeSincePlanted(), 0.1);
    }

    // ---- Harvest ------------------------------------------------------------------------------

    [Fact]
    public void PickingFromSoil_GivesExtraYieldSeedsBonusDropsAndPoolItems_ThenReplants()
    {
        // Worked yield: Carrot is 1 plus 2 extra, giving 3, and seed return adds 1 CarrotSeeds.
        Set("Fertilized Soil", "Extra Yield Chance (%)", 100f);
        Set("Fertilized Soil", "Extra Yield Amount", 2);
        Set("Fertilized Soil", "Seed Return Chance (%)", 100f);
        // Entries take the form item:chance:amount, with the amount defaulting to 1. Coal gives 3
        // and Sap gives 1. Ooze at 0% and Guck at amount 0 give nothing. "Broken", the unknown
        // item and the "abc" amount are skipped without affecting the rest.
        Set("Fertilized Soil", "Bonus Drops", "Coal:100:3, Broken,Sap:100,Ooze:0:5,Guck:100:0,NoSuchItem:100,Crystal:abc");
        Set("Fertilized Soil", "Random Bonus Drop Chance (%)", 100f);
        // Carrot, the crop's own item, is never drawn from the pool, so Mushroom is. The Mistlands
        // pool does not apply on this ground.
        Set("Fertilized Soil", "Random Bonus Drop Items", "Carrot,Mushroom");
        Set("Fertilized Soil", "Random Bonus Drop Items (Mistlands)", "MushroomJotunPuffs");
        Set("Fertilized Soil", "Random Bonus Drop Min Amount", 2);
        // A maximum below the minimum still yields the minimum: 2 Mushroom.
        Set("Fertilized Soil", "Random Bonus Drop Max Amount", 1);
        Set("Fertilized Soil", "Replant Chance (%)", 100f);
        Place("VC_Soil_Fertilized", At(0, 0));
        Pickable crop = Grown("sapling_carrot", At(0, 0));

        Assert.True(crop.Interact(GameFixture.Player, false, false));

        Assert.Equal(new Dictionary<string, int> { ["Carrot"] = 3, ["CarrotSeeds"] = 1, ["Coal"] = 3, ["Sap"] = 1, ["Mushroom"] = 2 }, DropsAt(At(0, 0)));
        // Unity's null check: the picked crop object is gone after replanting.
        Assert.False(crop);
        Assert.Equal("Replanted!", DamageText.LastText);
        // The replanted crop carries the same soil tag.
        Assert.EndsWith("Planted in Fertilized Soil", Find<Plant>(At(0, 0)).GetHoverText());
    }

    [Fact]
    public void PickingAnEitrCropInTheMistlands_AddsTheEitrYield_TheMistlandsPool_AndFreyrPicks_NeverTheCropItself()
    {
        // All four corners are Mistlands, so the soil at Area stands in the Mistlands.
        _ground.m_cornerBiomes = new[] { Heightmap.Biome.Mistlands, Heightmap.Biome.Mistlands, Heightmap.Biome.Mistlands, Heightmap.Biome.Mistlands };
        // With no fixed bonus drops, the only drops are from the crop, the pool and Freyr's bonus.
        Set("Eitr-Infused Fertilized Soil", "Bonus Drops", "");
        Set("Eitr-Infused Fertilized Soil", "Random Bonus Drop Chance (%)", 100f);
        // Magecap is the crop, so only JotunPuffs can come out of this pool.
        Set("Eitr-Infused Fertilized Soil", "Random Bonus Drop Items (Mistlands)", "MushroomJotunPuffs,MushroomMagecap");
        Set(ValheimCuisinePlugin.FreyrPickableBonusChance, 1f);
        Set(ValheimCuisinePlugin.FreyrPickableBonusAmount, 2);
        // Only the name marks the effect as the Freyr draught. Its removal is queued for Dispose.
        StatusEffect freyr = ScriptableObject.CreateInstance<StatusEffect>();
        freyr.name = "VC_FreyrDraughtEffect";
        GameFixture.Player.GetSEMan().AddStatusEffect(freyr);
        _restore.Add(() => GameFixture.Player.GetSEMan().RemoveStatusEffect(freyr.NameHash()));
        Place("VC_Soil_EitrFertilized", At(0, 0));

        Grown("sapling_magecap", At(0, 0)).Interact(GameFixture.Player, false, false);

        // Expected totals: Magecap 2 and JotunPuffs 3. The damage text reports Freyr's +2.
        Assert.Equal(new Dictionary<string, int> { ["MushroomMagecap"] = 2, ["MushroomJotunPuffs"] = 3 }, DropsAt(At(0, 0)));
        Assert.Equal("Freyr's blessing: +2", DamageText.LastText);
    }

    // ---- Scythe -------------------------------------------------------------------------------

    [Fact]
    public void ScytheCrops_AreHarvestableOnALayerTheScytheSees_AndRevertedWhenTakenOffTheList()
    {
        // These are the grown prefabs themselves, since the setting changes prefabs and not only
        // instances.
        Pickable toadstool = ZNetScene.instance.GetPrefab("Pickable_VC_Toadstool").GetComponent<Pickable>();
        Pickable carrot = ZNetScene.instance.GetPrefab("Pickable_Carrot").GetComponent<Pickable>();
        // By default only the toadstool is scythe-harvestable and on the item layer.
        int itemLayer = LayerMask.NameToLayer("item");
        Assert.True(toadstool.m_harvestable);
        Assert.Equal(itemLayer, toadstool.gameObject.layer);
        Assert.False(carrot.m_harvestable);

        // The list names saplings, and their grown crops change. Setting it replaces the list, so
        // the toadstool goes back to layer 0 and loses harvestable.
        Set("Plants", "Scythe Crops", "sapling_carrot");

        Assert.True(carrot.m_harvestable);
        Assert.Equal(itemLayer, carrot.gameObject.layer);
        Assert.False(toadstool.m_harvestable);
        Assert.Equal(0, toadstool.gameObject.layer);
    }

    // ---- Visuals ------------------------------------------------------------------------------

    static Material Overlay(Vector3 pos) =>
        Markers().Single(m => Utils.LengthXZ(m.transform.position - pos) < 0.01f).transform.Find("VC_SoilOverlay")?.GetComponent<MeshRenderer>().sharedMaterial;

    /// <summary>
    /// The Overlay helper finds the marker at a spot and its VC_SoilOverlay child's material, or
    /// returns null when that child is absent.
    /// </summary>
    [Fact]
    public void APlayersOwnPng_IsTheSoilsGroundAndIcon_AndTheGroundIsDrawnOverTheMarker()
    {
        Place("VC_Soil_GoldenLoam", At(0, 0));
        Transform overlay = Markers().Single().transform.Find("VC_SoilOverlay");
        Texture2D ground = (Texture2D)overlay.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;

        // Equality pixel for pixel shows the PNG, stored top row first, loaded into Unity's
        // bottom-first order unchanged.
        Assert.Equal(Pattern(4, 4, 10), ground.GetPixels32());
        // Repeat wrapping lets the small image tile across the overlay.
        Assert.Equal(TextureWrapMode.Repeat, ground.wrapMode);
        Assert.Equal(Pattern(8, 8, 90), PieceOf("VC_Soil_GoldenLoam").m_icon.texture.GetPixels32());
        Assert.Equal(433, overlay.GetComponent<MeshFilter>().sharedMesh.vertexCount);

        // Turning the visual setting off removes the overlay child from markers that already
        // exist.
        Set(Visual("Show Soil Texture Overlay"), false);
        Assert.Null(Markers().Single().transform.Find("VC_SoilOverlay"));
    }

    /// <summary>
    /// Binding a section and key the plug-in has already bound returns that same entry, so this
    /// sets the plug-in's own setting. The default true would only apply if nothing had bound it.
    /// </summary>
    static ConfigEntry<bool> Visual(string key) => GameFixture.Plugin.Config.Bind("Cultivated Soil - Visuals", key, true);

    [Fact]
    public void WithoutAPng_TheGroundIsTheBundlesOrDrawnThenRecoloredFromTheTerrainTile_IconsFollowTheCultivatorIcon_OverlaysDimAtNight()
    {
        // Fertilized Soil has the bundle ground and Peat-Enriched a drawn one. Primordial is
        // placed for the night tint check.
        Place("VC_Soil_Fertilized", At(0, 0));
        Place("VC_Soil_PeatEnriched", At(10, 0));
        Place("VC_Soil_Primordial", At(20, 0));
        Texture2D drawn = (Texture2D)Overlay(At(10, 0)).mainTexture;
        Color32[] before = drawn.GetPixels32();
        // Drawn grounds are 256 pixels wide.
        Assert.Equal(256, drawn.width);

        // The game's terrain textures load: the driver, retrying meanwhile, recolors the drawn grounds from tile 10.
        Texture2DArray terrain = new Texture2DArray(512, 512, 12, TextureFormat.RGBA32, true) { name = "terrain_d_array" };
        // Only tile 10 gets content: red rises across the columns and green down the rows.
        terrain.SetPixels(Enumerable.Range(0, 512 * 512).Select(i => new Color(i % 512 / 512f, i / 512 / 512f, 0.3f)).ToArray(), 10);
        _restore.Add(() => Object.Destroy(terrain));
        // Runs up to 90 steps of 0.25 s, about 22.5 s in all, until the drawn pixels change.
        for (int i = 0; i < 90 && drawn.GetPixels32().SequenceEqual(before); i++) GameFixture.Run(0.25f, 0.25f);
        Assert.NotEqual(before, drawn.GetPixels32());
        // The bundle ground keeps its original pixels.
        Assert.Equal(Pattern(16, 16, 40), ((Texture2D)Overlay(At(0, 0)).mainTexture).GetPixels32());

        Color32[] icon = PieceOf("VC_Soil_Fertilized").m_icon.texture.GetPixels32();
        // The icon is 128 pixels wide. Row 64, column 30 falls in the opaque left half and column
        // 100 in the transparent right half, copying the Cultivator icon's split.
        Assert.Equal(255, icon[64 * 128 + 30].a);
        Assert.Equal(0, icon[64 * 128 + 100].a);

        // Early night dims Fertilized Soil's overlay to 0.5 and Primordial's to 0.85. At noon it
        // returns to full.
        DayFraction(0.05);
        GameFixture.Run(3f);
        Assert.Equal(0.5f, Overlay(At(0, 0)).color.r, 3);
        Assert.Equal(0.85f, Overlay(At(20, 0)).color.r, 3);
        DayFraction(0.5);
        GameFixture.Run(3f);
        Assert.Equal(1f, Overlay(At(0, 0)).color.r, 3);
    }

    // ---- Config housekeeping ------------------------------------------------------------------

    [Fact]
    public void OnStart_SettingsStillAtAnOldDefaultAreUpgraded_LegacyPrimordialValuesReplaced_TouchedOnesKept()
    {
        // The old Peat-Enriched cost was an old default, so start-up replaced it.
        Assert.Equal("VC_BoneMeal:1,VC_SporebarkDust:1,Ooze:1,Guck:1", Entry<string>("Peat-Enriched Soil", "Cost").Value);
        Assert.Equal(30f, Entry<float>("Peat-Enriched Soil", "Random Bonus Drop Chance (%)").Value);
        Assert.Equal("VC_Sapling_Toadstool,VC_Sapling_BlueShroom", Entry<string>("Peat-Enriched Soil", "Ignore Biome Lock For Crops").Value);
        Assert.Equal(25f, Entry<float>("Primordial Soil", "Growth Rate Bonus (%)").Value);
        // The legacy Primordial values 100 and 50 were replaced by 25 and 100.
        Assert.Equal(100f, Entry<float>("Primordial Soil", "Extra Yield Chance (%)").Value);
        Assert.True(Entry<bool>("Spore-Infused Soil", "Allows Other Crops").Value);
        Assert.False(Entry<bool>("Spore-Infused Soil", "Ignore Biome Lock").Value);
        // The Eitr-Infused cost of Coal:5 was the player's own value and is kept.
        Assert.Equal("Coal:5", Entry<string>("Eitr-Infused Fertilized Soil", "Cost").Value);
        // After start-up the file records defaults revision 4.
        Assert.Contains("Defaults Revision = 4", File.ReadAllText(GameFixture.ConfigPath));
    }
}
