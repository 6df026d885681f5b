/*
 * Adds a set of custom cultivated soils to the Cultivator, binds their per-soil settings, and
 * answers which soil lies at a position and what it allows. Init binds the configuration once and
 * upgrades stored values that still hold an older default. EnsureSetup, run whenever the world or
 * items are registered, clones the vanilla cultivate piece once per soil and inserts the clones
 * into the Cultivator table right after it. It also registers their terrain ops and network
 * prefabs and refreshes each piece's cost, enabled state and tooltip. Every synced setting change
 * reruns that refresh, and a separate Scythe pass switches harvesting flags and layers on grown
 * crops and reverts them for crops removed from the list. All state is static and shared, so
 * nothing in EnsureSetup runs until Init has set _configBound.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimCuisine
{
    /// <summary>
    /// Cultivated ground (soils) for the Cultivator.
    ///
    /// Each soil is a copy of the vanilla cultivate piece (the game's own
    /// terrain-modifier prefab that paints the "Cultivated Ground" layer) with
    /// its own name, icon and cost. A SoilMarker network object remembers
    /// which soil was placed where, so every client can show the soil and the
    /// plants growing in it get its effects.
    ///
    /// The soil pieces are added to the game's Cultivator piece table next to
    /// the vanilla cultivate piece, and their Piece components are set from the
    /// configuration (cost, enabled state and description are refreshed
    /// whenever a synced setting changes).
    /// </summary>
    internal static class CultivatorSoils
    {
        /// <summary>
        /// Expected name of the Cultivator's piece table, used as a fallback lookup when the
        /// Cultivator item does not expose its build pieces, and compared in the one-time log line.
        /// </summary>
        private const string CultivatorTableName = "_CultivatorPieceTable";

        /// <summary>
        /// Cached once found so later EnsureSetup calls skip the search; AddToPieceTable also uses
        /// its index in the table to place the soils right after it.
        /// </summary>
        private static GameObject _vanillaCultivate;       // the game's own cultivate piece (the vanilla cultivated ground)
        /// <summary>
        /// One-shot guards so repeated EnsureSetup calls log the missing piece and the chosen table
        /// only once per session.
        /// </summary>
        private static bool _cultivateMissingLogged;
        private static bool _tableLogged;

        // Only the marker prefab and the plant names live here. The soils
        // themselves are in the list All below.
        internal const string MarkerPrefabName = "VC_SoilMarker";
        internal const string ToadstoolSapling = "VC_Sapling_Toadstool";
        internal const string NottsCapSapling = "VC_Sapling_BlueShroom";  // the mod's mushroom sapling ("Notts Cap Sapling"), kept on the VC_Sapling_BlueShroom prefab name
        private const string JotunPuffsSapling = "sapling_jotunpuffs";
        private const string MagecapSapling = "sapling_magecap";
        private const string BarleySapling = "sapling_barley";
        private const string FlaxSapling = "sapling_flax";
        // The Peat-Enriched Soil's default random bonus drop pools.
        private const string PeatMushrooms = "Mushroom,MushroomYellow,MushroomBzerker,VC_BlueMushroom";
        /// <summary>
        /// Used as the Mistlands pool of the Peat-Enriched Soil only, which the description says is
        /// added to the normal pool when the crop grows in the Mistlands.
        /// </summary>
        private const string PeatMistlandsMushrooms = "MushroomJotunPuffs,MushroomMagecap";
        // The Primordial Soil's first defaults (growth bonus and yield chance).
        private const float PrimordialFirstGrowthBonus = 100f;
        /// <summary>
        /// Init compares the stored Primordial values against these two numbers; only an exact
        /// (approximate float) match on both counts as an untouched config from before the replant
        /// option.
        /// </summary>
        private const float PrimordialFirstYieldChance = 50f;

        /// <summary>
        /// Bumped when the default values of the soils change: soils that still
        /// carry the previous default of their upgrade options get the new one.
        /// </summary>
        private const int DefaultsRevision = 4;

        /// <summary>
        /// Edge length (in metres) of one tile of the soil texture overlay.
        /// </summary>
        internal const float OverlayTileMeters = 3f;

        /// <summary>
        /// Checked in this order by FindVanillaCultivate, so the first name present in the table
        /// wins; IsVanillaCultivate matches these names exactly and case-sensitively.
        /// </summary>
        private static readonly string[] VanillaCultivateNames = { "cultivate_v2", "cultivate" };

        /// <summary>
        /// ZDO keys hashed with the game's stable string hash so every client and the server
        /// compute the same integer. GetSoilOf turns the stored index back into a soil through
        /// GetByIndex, and since no soil has index 0 or below, an unset or zero value resolves to
        /// null.
        /// </summary>
        internal static readonly int KeySoilIndex = StringExtensionMethods.GetStableHashCode("VC_SoilIdx");
        internal static readonly int KeySoilRadius = StringExtensionMethods.GetStableHashCode("VC_SoilRadius");
        internal static readonly int KeySoilTime = StringExtensionMethods.GetStableHashCode("VC_SoilTime");
        internal static readonly int KeyReplantPrefab = StringExtensionMethods.GetStableHashCode("VC_ReplantPrefab");

        /// <summary>
        /// Each soil's Index is what markers and ZDOs store and what UpgradePreviousDefaults and
        /// the Primordial check refer to (2, 4, 5, 6), so indices must stay unique and unchanged.
        /// The order of this array is the order the pieces appear in the Cultivator table and the
        /// order their config sections are bound.
        /// </summary>
        internal static readonly SoilDefinition[] All =
        {
            new SoilDefinition(1, "Fertilized", "Fertilized Soil", "VC_Soil_Fertilized", "piece_vc_soil_fertilized", "VC_BoneMeal:1,Coal:1", 25f, 0f, "", 0f, false, "VC_Tex_FertilizedSoil", 0f, true, false, null, 0f, 0f, 25f, "", 0f, "", "", 0, "", false, 1, 1),
            new SoilDefinition(2, "PeatEnriched", "Peat-Enriched Soil", "VC_Soil_PeatEnriched", "piece_vc_soil_peat", "VC_BoneMeal:1,VC_SporebarkDust:1,Ooze:1,Guck:1", 50f, 0f, "VC_Sapling_Toadstool,VC_Sapling_BlueShroom", 0f, false, "VC_Tex_PeatEnrichedSoil", 50f, true, false, null, 0f, 0f, 0f, "", 30f, PeatMushrooms, PeatMistlandsMushrooms, 0, "VC_Sapling_Toadstool,VC_Sapling_BlueShroom", true, 1, 2),
            new SoilDefinition(3, "GoldenLoam", "Golden Loam", "VC_Soil_GoldenLoam", "piece_vc_soil_goldenloam", "VC_BoneMeal:1,Coal:1,VC_AncientBarkFlour:1,VC_LandvidiRoots:1", 25f, 25f, "", 0f, false, "VC_Tex_GoldenLoam", 0f, true, false, null, 25f, 0f, 0f, "VC_LandvidiRoots:20", 0f, "", "", 0, "sapling_barley,sapling_flax", false, 1, 1),
            new SoilDefinition(4, "Primordial", "Primordial Soil", "VC_Soil_Primordial", "piece_vc_soil_primordial", "VC_PurifiedEssence:2,VC_HvergelmirDrops:1", 25f, 100f, "", 10f, true, "VC_Tex_PrimordialSoil", 0f, true, true, null, 0f, 0f, 0f, "YmirRemains:20", 0f, "", "", 0, "", false, 1, 1),
            new SoilDefinition(5, "SporeInfused", "Spore-Infused Soil", "VC_Soil_SporeInfused", "piece_vc_soil_sporeinfused", "VC_SporebarkDust:1", 0f, 0f, "VC_Sapling_BlueShroom", 0f, false, "VC_Tex_SporeInfusedSoil", 0f, true, false, null, 0f, 100f, 0f, "VC_SporebarkDust:15", 0f, "", "", 0, "VC_Sapling_BlueShroom", true, 1, 1),
            new SoilDefinition(6, "EitrFertilized", "Eitr-Infused Fertilized Soil", "VC_Soil_EitrFertilized", "piece_vc_soil_eitrfertilized", "Crystal:1,VC_SporebarkDust:1,Sap:1", 0f, 0f, "VC_Sapling_BlueShroom,sapling_jotunpuffs,sapling_magecap", 0f, false, "VC_Tex_EitrInfusedSoil", 0f, true, false, "VC_Tex_EitrInfusedSoil_e", 0f, 100f, 0f, "Sap:15", 0f, "", "", 1, "VC_Sapling_BlueShroom,sapling_jotunpuffs,sapling_magecap", false, 1, 1)
        };

        /// <summary>
        /// Set by the first Init call; EnsureSetup, ApplyScytheSupport and RefreshPieceData all
        /// return early while it is false, so no entry point touches config entries before they
        /// exist.
        /// </summary>
        private static bool _configBound;
        /// <summary>
        /// Parent of every soil clone and of the marker prefab; it is kept across scene loads so
        /// the clones and marker survive world changes and are reused instead of rebuilt.
        /// </summary>
        private static GameObject _holder;                 // inactive holder for the soil prefab clones
        private static GameObject _markerPrefab;
        /// <summary>
        /// Set even when there is no graphics device, so a batch-mode server does not retry the
        /// build on every EnsureSetup.
        /// </summary>
        private static bool _texturesBuilt;
        /// <summary>
        /// Fallback of 3 m until EnsureSoilPrefabs reads the vanilla piece's paint radius; exposed
        /// as SoilRadius.
        /// </summary>
        private static float _vanillaPaintRadius = 3f;

        internal static bool IsVanillaCultivate(string prefabName) => Array.IndexOf(VanillaCultivateNames, prefabName) >= 0;

        /// <summary>
        /// The game's own cultivate icon, for the optional "copy the vanilla
        /// icon" soil icon mode (SoilTextures tints it into the soil icons).
        /// </summary>
        internal static Sprite VanillaCultivateIcon
            => _vanillaCultivate != null ? _vanillaCultivate.GetComponent<Piece>()?.m_icon : null;

        // Only the null graphics device (batch mode) cannot create textures,
        // so building is skipped there - the textures are only cosmetic.
        internal static bool HasGraphics => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Every message carries the "[Soils]" prefix so these lines can be filtered in the log.
        /// </summary>
        private static void Log(string message) => ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo("[Soils] " + message);
        private static void Warn(string message) => ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning("[Soils] " + message);
        internal static void Trace(string message)
        {
            // DebugLogging is null until Init binds it, so Trace stays silent before then.
            if (DebugLogging != null && DebugLogging.Value) Log(message);
        }

        // ---- Configuration -------------------------------------------------
        // The soil and plant options are synced with the server (the server
        // wins when connected); the visual options and the debug log are local.
        internal static ConfigEntry<bool> DebugLogging = null;
        /// <summary>
        /// Local visual options, bound in Init without ServerSync and read by the texture and
        /// overlay code; each change calls the matching SoilTextures or SoilMarker rebuild hook.
        /// </summary>
        internal static ConfigEntry<bool> ShowOverlay = null;
        internal static ConfigEntry<bool> UseTerrainTile = null;
        internal static ConfigEntry<int> TerrainTileIndex = null;
        internal static ConfigEntry<bool> UseVanillaIcon = null;
        internal static ConfigEntry<bool> UseLitOverlay = null;
        internal static ConfigEntry<float> GroundReliefStrength = null;
        internal static ConfigEntry<float> EmissionStrength = null;

        /// <summary>
        /// Cached parse of "Restricted Crops": _restricted holds the split names and
        /// _restrictedParsedFrom the exact string they came from, so InList reparses only when the
        /// value changes. The null start value guarantees the first call parses.
        /// </summary>
        private static ConfigEntry<string> _restrictedCrops = null;
        private static string[] _restricted = Array.Empty<string>();
        private static string _restrictedParsedFrom;
        private static ConfigEntry<string> _scytheCrops = null;
        // Crops that count as "mushrooms" for a soil's Mushroom Growth Rate
        // Bonus. Shared by every soil (one list, not one per soil), set in the
        // "Plants" section and read when a plant's growth time is adjusted.
        private static ConfigEntry<string> _mushroomCrops = null;
        /// <summary>
        /// Same string-keyed cache for "Mushroom Crops", maintained by InList.
        /// </summary>
        private static string[] _mushrooms = Array.Empty<string>();
        private static string _mushroomParsedFrom;

        /// <summary>
        /// Binds every soil's synced options, the shared plant lists and the local visual options,
        /// then runs one-time default upgrades. Order matters: the config file is read before any
        /// Bind, the Primordial check needs the entries just bound, and the revision upgrade runs
        /// after all soil entries exist.
        /// </summary>
        internal static void Init(ConfigFile config, ConfigSync configSync)
        {
            // A second call returns at once, so handlers are never attached twice.
            if (_configBound) return;
            _configBound = true;

            // The file is read before binding so that a config written by an
            // older version (one without the later settings) can be recognised
            // and its old defaults replaced.
            string configText = string.Empty;
            // If the file cannot be read, the text stays empty, no section is found and the
            // Primordial check below is skipped.
            try { if (System.IO.File.Exists(config.ConfigFilePath)) configText = System.IO.File.ReadAllText(config.ConfigFilePath); }
            catch (Exception ex) { Warn("Could not read the config file to check for older soil settings: " + ex.Message); }

            // One config section per soil, named from its display name, so renaming a DisplayName
            // moves its settings to a new section and leaves the old one behind.
            foreach (SoilDefinition soil in All)
            {
                string section = "Cultivated Soil - " + soil.DisplayName;
                // Only the Primordial soil (index 4) gets this check: a section that already has
                // the growth key but not the replant key was written before replant existed. This
                // must come from the raw text, because after binding every key is present.
                bool writtenBeforeReplant = soil.Index == 4 && FileSectionHasKey(configText, section, "Growth Rate Bonus (%)")
                                     && !FileSectionHasKey(configText, section, "Replant Chance (%)");

                // Every BindSynced entry also triggers RefreshPieceData on change, so each of
                // these settings refreshes every soil's piece when the server pushes a value.
                soil.Enabled = BindSynced(config, configSync, section, "Enabled", true,
                    new ConfigDescription("If false, " + soil.DisplayName + " cannot be placed with the Cultivator. Soil that is already placed keeps its effects."));

                soil.Cost = BindSynced(config, configSync, section, "Cost", soil.DefaultCost,
                    new ConfigDescription("Items consumed every time this soil is placed with the Cultivator.\nFormat: PrefabName:Amount, separated by commas. Leave empty for a free soil.\nIf a prefab name cannot be found the soil is hidden and a warning is logged.\nExample: VC_BoneMeal:1,Coal:1"));

                soil.GrowthBonus = BindSynced(config, configSync, section, "Growth Rate Bonus (%)", soil.DefaultGrowthBonus,
                    new ConfigDescription("How much faster any plant growing in this soil matures. 50 = 50% faster (1.5x speed), 100 = twice as fast. 0 disables the bonus.", new AcceptableValueRange<float>(0f, 1000f)));

                soil.DayGrowthBonus = BindSynced(config, configSync, section, "Daytime Growth Rate Bonus (%)", soil.DefaultDayGrowthBonus,
                    new ConfigDescription("Extra growth rate while it is daytime, added to 'Growth Rate Bonus (%)' during the day only. 25 with a growth bonus of 25 means +50% by day and +25% at night. The time the plant spent in the day and in the night is counted exactly, even while you were away. 0 disables it.", new AcceptableValueRange<float>(0f, 1000f)));

                soil.NightGrowthBonus = BindSynced(config, configSync, section, "Nighttime Growth Rate Bonus (%)", soil.DefaultNightGrowthBonus,
                    new ConfigDescription("Extra growth rate while it is night, added to 'Growth Rate Bonus (%)' during the night only. 100 means the crops grow twice as fast at night (on top of the flat bonus). The time the plant spent in the day and in the night is counted exactly, even while you were away. 0 disables it.", new AcceptableValueRange<float>(0f, 1000f)));

                soil.MushroomGrowthBonus = BindSynced(config, configSync, section, "Mushroom Growth Rate Bonus (%)", soil.DefaultMushroomGrowthBonus,
                    new ConfigDescription("Extra growth rate for the mushroom crops listed in 'Mushroom Crops' (section 'Cultivated Soil - Plants'), added to 'Growth Rate Bonus (%)'. Example: a growth bonus of 50 and a mushroom bonus of 50 make mushrooms grow 100% faster (twice as fast) and every other crop 50% faster. 0 disables it.", new AcceptableValueRange<float>(0f, 1000f)));

                soil.YieldChance = BindSynced(config, configSync, section, "Extra Yield Chance (%)", soil.DefaultYieldChance,
                    new ConfigDescription("Chance (%) that a crop grown in this soil gives extra items when it is picked. 100 = every time, 0 disables the bonus.", new AcceptableValueRange<float>(0f, 100f)));

                // Unlike the other options, the extra yield amount defaults to 1 for every soil
                // rather than coming from the definition.
                soil.YieldAmount = BindSynced(config, configSync, section, "Extra Yield Amount", 1,
                    new ConfigDescription("How many extra items are given when the Extra Yield Chance succeeds.", new AcceptableValueRange<int>(1, 10)));

                soil.EitrCropYield = BindSynced(config, configSync, section, "Eitr Crop Extra Yield", soil.DefaultEitrCropYield,
                    new ConfigDescription("Extra items given every time a crop that provides eitr (its item gives eitr when eaten, like jotun puffs and magecap) is picked from this soil. 0 disables the bonus.", new AcceptableValueRange<int>(0, 10)));

                soil.SeedReturnChance = BindSynced(config, configSync, section, "Seed Return Chance (%)", soil.DefaultSeedReturnChance,
                    new ConfigDescription("Chance (%) that picking a crop from this soil gives back its seeds: the items the sapling costs to plant, unless that item is the crop itself (barley and mushrooms are planted with the crop, so they have no seeds). Works with the plants of other mods. 0 disables the bonus.", new AcceptableValueRange<float>(0f, 100f)));

                soil.BonusDrops = BindSynced(config, configSync, section, "Bonus Drops", soil.DefaultBonusDrops,
                    new ConfigDescription("Items that may drop with every crop picked from this soil, each rolled on its own. Format: PrefabName:Chance(%) or PrefabName:Chance(%):Amount, separated by commas. Empty = none.\nExample: VC_SporebarkDust:15,Sap:10:2"));

                soil.BonusPoolChance = BindSynced(config, configSync, section, "Random Bonus Drop Chance (%)", soil.DefaultBonusPoolChance,
                    new ConfigDescription("Chance (%) that picking a crop from this soil also gives random items from 'Random Bonus Drop Items' (and 'Random Bonus Drop Items (Mistlands)' when the crop grows in the Mistlands). How many is set by the minimum and maximum amount below; every item is picked at random on its own. The crop's own item is left out of the draw. 0 disables it.", new AcceptableValueRange<float>(0f, 100f)));

                soil.BonusPoolMinAmount = BindSynced(config, configSync, section, "Random Bonus Drop Min Amount", soil.DefaultBonusPoolMinAmount,
                    new ConfigDescription("The fewest items the random bonus drop gives when its chance succeeds. With a minimum of 1 and a maximum of 3 it gives 1, 2 or 3 random items.", new AcceptableValueRange<int>(1, 20)));
                soil.BonusPoolMaxAmount = BindSynced(config, configSync, section, "Random Bonus Drop Max Amount", soil.DefaultBonusPoolMaxAmount,
                    new ConfigDescription("The most items the random bonus drop gives when its chance succeeds. If it is lower than the minimum, the minimum is used.", new AcceptableValueRange<int>(1, 20)));

                soil.BonusPool = BindSynced(config, configSync, section, "Random Bonus Drop Items", soil.DefaultBonusPool,
                    new ConfigDescription("Prefab names, separated by commas, the 'Random Bonus Drop Chance (%)' picks from.\nExample: Mushroom,MushroomYellow,MushroomBzerker,VC_BlueMushroom"));
                soil.BonusPoolMistlands = BindSynced(config, configSync, section, "Random Bonus Drop Items (Mistlands)", soil.DefaultBonusPoolMistlands,
                    new ConfigDescription("Prefab names, separated by commas, that are added to 'Random Bonus Drop Items' only when the crop grows in the Mistlands.\nExample: MushroomJotunPuffs,MushroomMagecap"));
                soil.AllowedCrops = BindSynced(config, configSync, section, "Allowed Crops", soil.DefaultAllowedCrops,
                    new ConfigDescription("Sapling prefab names, separated by commas, that can be planted on this soil. Add the saplings of other mods here for compatibility. Saplings listed in 'Restricted Crops' can only be planted on soils that list them here. Whether they are also freed from their biome depends on 'Ignore Biome Lock'.\nExamples: VC_Sapling_Toadstool, VC_Sapling_BlueShroom, sapling_jotunpuffs, sapling_magecap"));

                soil.AllowsAnyCrop = BindSynced(config, configSync, section, "Allows Any Crop", soil.DefaultAllowsAnyCrop,
                    new ConfigDescription("If true, every crop (restricted ones included) can be planted on this soil. Whether they are also freed from their biome depends on 'Ignore Biome Lock'."));

                soil.AllowsOtherCrops = BindSynced(config, configSync, section, "Allows Other Crops", soil.DefaultAllowsOtherCrops,
                    new ConfigDescription("If false, only the saplings listed in 'Allowed Crops' can be planted on this soil and every other crop is refused (the placement ghost turns red). Ignored when 'Allows Any Crop' is true. Restricted crops are not 'other crops': they always need to be listed in 'Allowed Crops'."));

                soil.IgnoresBiomeLock = BindSynced(config, configSync, section, "Ignore Biome Lock", soil.DefaultIgnoresBiomeLock,
                    new ConfigDescription("If false, the game's biome lock applies on this soil: a crop that only grows in some biomes (barley and flax in the Plains, jotun puffs and magecap in the Mistlands, ...) can only be planted, and only keeps growing, in those biomes. The soil's effects (growth, yield, replant) still apply to every crop planted in it. If true, every crop this soil accepts can be planted and grows in any biome (to free only some crops, leave this false and use 'Ignore Biome Lock For Crops'). Heat and cold still apply (Ashlands, mountains, the Deep North)."));

                soil.BiomeIgnoredCrops = BindSynced(config, configSync, section, "Ignore Biome Lock For Crops", soil.DefaultBiomeIgnoredCrops,
                    new ConfigDescription("Sapling prefab names, separated by commas, that can be planted and grow in any biome on this soil even though 'Ignore Biome Lock' is false. Every other crop keeps the game's biome lock. Add the saplings of other mods here for compatibility.\nExamples: sapling_barley, sapling_flax, VC_Sapling_BlueShroom, sapling_jotunpuffs, sapling_magecap"));

                soil.GrowsUnderRoof = BindSynced(config, configSync, section, "Grows Under Roof", soil.DefaultGrowsUnderRoof,
                    new ConfigDescription("If true, crops planted in this soil do not need open sky: a roof above them does not stop their growth."));

                soil.ReplantChance = BindSynced(config, configSync, section, "Replant Chance (%)", soil.DefaultReplantChance,
                    new ConfigDescription("Chance (%) that a crop grown in this soil plants itself again, in the same soil, when it is picked. 0 disables the bonus.", new AcceptableValueRange<float>(0f, 100f)));

                // Example: an old Primordial section with a growth bonus of 100 and a yield chance
                // of 50 and no replant key gets both reset to the definition's current defaults;
                // if the player changed either value, both are kept. Setting Value raises
                // SettingChanged, whose refresh returns early while ObjectDB is not yet loaded.
                if (writtenBeforeReplant && Mathf.Approximately(soil.GrowthBonus.Value, PrimordialFirstGrowthBonus)
                    && Mathf.Approximately(soil.YieldChance.Value, PrimordialFirstYieldChance))
                {
                    soil.GrowthBonus.Value = soil.DefaultGrowthBonus;
                    soil.YieldChance.Value = soil.DefaultYieldChance;
                }
            }

            // Local and on by default; Trace reads it before logging.
            DebugLogging = config.Bind("Cultivated Soil - General", "Debug Logging", true,
                new ConfigDescription("Writes a [Soils] line to the BepInEx log when a plant takes on a soil, finishes growing, is picked, or replants. Useful to check that the soil effects are working. [Not Synced with Server]"));

            // A fresh config file also stores 0 here, so every upgrade step runs once on it. Each
            // step only replaces values equal to an older default, which a freshly bound entry
            // does not hold unless the old and new defaults coincide.
            ConfigEntry<int> defaultsRevision = config.Bind("Cultivated Soil - General", "Defaults Revision", 0,
                new ConfigDescription("Internal: lets the mod update soil settings that still hold an older default, once. Do not change. [Not Synced with Server]"));
            // Stored revision 4 or above skips the upgrades; writing DefaultsRevision afterwards
            // makes them run only once per config file.
            if (defaultsRevision.Value < DefaultsRevision)
            {
                UpgradePreviousDefaults(defaultsRevision.Value);
                defaultsRevision.Value = DefaultsRevision;
            }

            // Saplings listed here may only be planted on a soil whose Allowed Crops (or Allows
            // Any Crop) accepts them; CanPlantAt refuses them on bare ground.
            _restrictedCrops = BindSynced(config, configSync, "Cultivated Soil - Plants", "Restricted Crops", "VC_Sapling_Toadstool,VC_Sapling_BlueShroom",
                new ConfigDescription("Sapling prefab names, separated by commas, that can ONLY be planted on a soil that allows them (see 'Allowed Crops' in each soil's section). Leave empty to plant them anywhere."));

            // The mushroom crops (including jotun puffs and magecap) get a
            // soil's separate mushroom bonus, on top of the common growth bonus.
            _mushroomCrops = BindSynced(config, configSync, "Cultivated Soil - Plants", "Mushroom Crops", "VC_Sapling_Toadstool,VC_Sapling_BlueShroom,sapling_jotunpuffs,sapling_magecap",
                new ConfigDescription("Sapling prefab names, separated by commas, of the crops that count as mushrooms. They get the 'Mushroom Growth Rate Bonus (%)' of the soil they are planted in. Jotun puffs and magecap can only be planted in the Mistlands, unless the soil ignores the biome lock."));

            // Parsed through SplitNames on every ApplyScytheSupport call rather than cached like
            // the other two lists.
            _scytheCrops = BindSynced(config, configSync, "Cultivated Soil - Plants", "Scythe Crops", "VC_Sapling_Toadstool,VC_Sapling_BlueShroom",
                new ConfigDescription("Sapling prefab names, separated by commas, whose grown crops can be harvested with the game's Scythe (like the vanilla crops). The mod switches the crop's 'harvestable' flag on, and moves it to the 'item' layer if its collider is on a layer the Scythe does not look at. Add the saplings of other mods here for compatibility. Applied when a world loads or when the setting changes."));
            // Wrapped in Safe so a failure while re-applying Scythe support is logged instead of
            // thrown into the config event.
            _scytheCrops.SettingChanged += (_, _) => Safe("scythe", ApplyScytheSupport);

            ShowOverlay = config.Bind("Cultivated Soil - Visuals", "Show Soil Texture Overlay", true,
                new ConfigDescription("Draws each soil's texture over the ground so the soils can be told apart. [Not Synced with Server]\nTo use your own art, put <SoilKey>_ground.png (a seamless, tileable texture) and/or <SoilKey>_icon.png in BepInEx/config/ValheimCuisine/SoilTextures (SoilKey: " + string.Join(", ", All.Select(s => s.Key)) + ") and restart."));
            // Toggling the overlay rebuilds the overlays of all placed markers at once.
            ShowOverlay.SettingChanged += (_, _) => SoilMarker.RebuildAllOverlays();

            UseTerrainTile = config.Bind("Cultivated Soil - Visuals", "Use Terrain Tile", true,
                new ConfigDescription("Builds the soil ground textures (and the icons, unless 'Use Cultivator Icon' provides them) from the game's own terrain tile, recolored for each soil. If false, or if the tile cannot be read, textures drawn from scratch are used. [Not Synced with Server]"));
            // Range 0 to 63 limits which terrain tile index the texture builder may read.
            TerrainTileIndex = config.Bind("Cultivated Soil - Visuals", "Terrain Tile Index", 10,
                new ConfigDescription("Which tile of the game's terrain texture array is recolored: N = terraintile_N. 10 = terraintile_10. [Not Synced with Server]", new AcceptableValueRange<int>(0, 63)));
            UseTerrainTile.SettingChanged += (_, _) => SoilTextures.OnTileSettingsChanged();
            TerrainTileIndex.SettingChanged += (_, _) => SoilTextures.OnTileSettingsChanged();

            UseVanillaIcon = config.Bind("Cultivated Soil - Visuals", "Use Cultivator Icon", true,
                new ConfigDescription("Builds the soil icons from the Cultivator's own cultivated-ground icon, recolored for each soil. If false, or if the icon cannot be read, icons drawn from the terrain tile (or from scratch) are used. [Not Synced with Server]"));
            UseVanillaIcon.SettingChanged += (_, _) => SoilTextures.OnIconSettingsChanged();

            UseLitOverlay = config.Bind("Cultivated Soil - Visuals", "Use Lit Ground Shader", true,
                new ConfigDescription("Draws the soil ground with the mod's own 'VC_SoilOverlay' shader (from the asset bundle): lit by the sun and the lights like the terrain, receives shadows and gets relief from each soil's own normal map (the ground texture's name + '_n', from the asset bundle). If false, or if the shader is not in the bundle, a flat unlit material is used. [Not Synced with Server]"));
            GroundReliefStrength = config.Bind("Cultivated Soil - Visuals", "Ground Relief Strength", 1f,
                new ConfigDescription("How strong the normal map relief is on the lit ground: 0 = flat, 1 = normal, 2 = very pronounced. [Not Synced with Server]", new AcceptableValueRange<float>(0f, 2f)));
            EmissionStrength = config.Bind("Cultivated Soil - Visuals", "Emission Strength", 1f,
                new ConfigDescription("How brightly the glowing parts of a soil's ground texture shine (Eitr-Infused Fertilized Soil has an emission texture). 0 = no glow, 1 = as drawn. Needs the lit ground shader. [Not Synced with Server]", new AcceptableValueRange<float>(0f, 3f)));
            UseLitOverlay.SettingChanged += (_, _) => SoilTextures.OnLitSettingsChanged();
            GroundReliefStrength.SettingChanged += (_, _) => SoilTextures.OnReliefStrengthChanged();
            EmissionStrength.SettingChanged += (_, _) => SoilTextures.OnEmissionStrengthChanged();
        }

        /// <summary>
        /// Names listed in a config value, separated by "," or ";".
        /// </summary>
        internal static string[] SplitNames(string list)
            => (list ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        /// <summary>
        /// Updates the soil settings that still hold an older default (from its
        /// stored revision up to DefaultsRevision): a setting the player has not
        /// touched gets the new default.
        /// </summary>
        private static void UpgradePreviousDefaults(int fromRevision)
        {
            // The thresholds add up: a stored revision of 0 or 1 runs all three blocks, 2 runs the
            // last two and 3 only the last. Each step changes a value only if it still equals the
            // listed older default.
            foreach (SoilDefinition soil in All)
            {
                if (fromRevision < 2)
                {
                    // The first defaults.
                    switch (soil.Index)
                    {
                        // These strings are the earlier default costs; a cost equal to one of them
                        // is replaced by the current default from the definition.
                        case 2: UpgradeToDefault(soil.Cost, "VC_BoneMeal:1,Coal:1,VC_SporebarkDust:1,Ooze:1"); break;
                        case 4: UpgradeToDefault(soil.Cost, "VC_PurifiedEssence:1,VC_HvergelmirDrops:1"); break;
                        case 5:
                            UpgradeToDefault(soil.AllowsOtherCrops, false);
                            UpgradeToDefault(soil.IgnoresBiomeLock, true);
                            break;
                        case 6:
                            UpgradeToDefault(soil.Cost, "VC_SporebarkDust:1,Sap:1,PowderedDragonEgg:1");
                            UpgradeToDefault(soil.IgnoresBiomeLock, true);
                            break;
                    }
                }

                // Peat-Enriched Soil: an empty "Ignore Biome Lock For Crops" list was an older
                // default and is replaced by the current one.
                if (fromRevision < 3 && soil.Index == 2)
                    UpgradeToDefault(soil.BiomeIgnoredCrops, string.Empty);

                // The previous default random bonus drop chance was 15%.
                if (fromRevision < 4 && soil.Index == 2)
                    UpgradeToDefault(soil.BonusPoolChance, 15f);
            }
        }

        /// <summary>
        /// Uses the type's default equality: strings must match exactly (ordinal, case included)
        /// and floats must be exactly equal, so 15.0 matches 15f but 15.01 does not. The new value
        /// comes from the entry's own DefaultValue, and assigning it raises SettingChanged.
        /// </summary>
        private static void UpgradeToDefault<T>(ConfigEntry<T> entry, T previousDefault)
        {
            if (EqualityComparer<T>.Default.Equals(entry.Value, previousDefault))
                entry.Value = (T)entry.DefaultValue;
        }

        /// <summary>
        /// True if the sapling is listed in "Restricted Crops". Parses the
        /// config string only when it changes, so it is safe to call every
        /// time a crop is planted.
        /// </summary>
        internal static bool IsRestricted(string saplingPrefabName)
            => InList(_restrictedCrops, ref _restrictedParsedFrom, ref _restricted, saplingPrefabName);

        /// <summary>
        /// True if the sapling is listed in "Mushroom Crops" - the crops that
        /// get a soil's extra Mushroom Growth Rate Bonus.
        /// </summary>
        internal static bool IsMushroom(string saplingPrefabName)
            => InList(_mushroomCrops, ref _mushroomParsedFrom, ref _mushrooms, saplingPrefabName);

        /// <summary>
        /// Returns false while the entry is unbound, so before Init no crop counts as restricted or
        /// as a mushroom. Otherwise it reparses the list only when the stored string differs from
        /// the last parsed one, then matches names case-insensitively. Example: the list
        /// "sapling_magecap; Sapling_JotunPuffs" matches "sapling_jotunpuffs".
        /// </summary>
        private static bool InList(ConfigEntry<string> entry, ref string parsedFrom, ref string[] parsed, string name)
        {
            if (entry == null) return false;
            string list = entry.Value ?? string.Empty;
            // String inequality here is a value comparison, so an unchanged setting reuses the
            // cached array however often it is read.
            if (parsedFrom != list)
            {
                parsedFrom = list;
                parsed = SplitNames(list);
            }
            foreach (string entryName in parsed)
                if (string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>True if the config file has the key inside the section.</summary>
        private static bool FileSectionHasKey(string configText, string section, string key)
        {
            // Plain text search, ordinal and case-sensitive, for the bracketed section header; an
            // empty text (file missing or unreadable) never contains it.
            int start = configText.IndexOf("[" + section + "]", StringComparison.Ordinal);
            if (start < 0) return false;
            // The section ends at the next line that starts with "[", or at the end of the file;
            // searching from start + 1 skips the section's own header.
            int end = configText.IndexOf("\n[", start + 1, StringComparison.Ordinal);
            string sectionText = end < 0 ? configText.Substring(start) : configText.Substring(start, end - start);
            // Matches the key followed by " =", the form of a key line in the saved config file,
            // anywhere in the section text.
            return sectionText.Contains(key + " =");
        }

        /// <summary>
        /// Binds a server-synced entry: the description gets the synced suffix, ServerSync takes
        /// over the value while connected, and any change refreshes all soil pieces with problem
        /// logging on.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(ConfigFile config, ConfigSync configSync, string section, string key, T defaultValue, ConfigDescription description)
        {
            // A new description keeps the original acceptable range and tags, so the value limits
            // still apply to the synced entry.
            ConfigDescription sharedDescription = new ConfigDescription(description.Description + " [Synced with Server]", description.AcceptableValues, description.Tags);
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, sharedDescription);
            configSync.AddConfigEntry(entry);
            entry.SettingChanged += (_, _) => RefreshPieceData(true);
            return entry;
        }

        /// <summary>
        /// Run whenever the world or the Cultivator items are (re)registered.
        /// Idempotent. The scene registration only runs when a scene is given.
        /// </summary>
        internal static void EnsureSetup(ZNetScene scene)
        {
            // Nothing runs before Init, because every later step reads config entries.
            if (!_configBound) return;
            // The holder must exist before soils are cloned or the marker is created, since both
            // parent objects to it.
            Safe("holder", EnsureHolder);
            // Without the Cultivator table there is nothing to clone from, so textures, prefabs,
            // terrain ops and table insertion are all skipped until a later call finds it.
            PieceTable table = GetCultivatorTable();
            if (table != null)
            {
                // Textures come first so soil.Icon is already set when EnsureSoilPrefabs creates
                // the clones; the next steps skip soils whose Prefab is still null.
                Safe("textures", BuildTexturesOnce);
                Safe("soil prefabs", () => EnsureSoilPrefabs(table));
                Safe("terrain ops", RegisterTerrainOps);
                Safe("piece table", () => AddToPieceTable(table));
            }
            if (scene != null)
            {
                // Only clones that carry a ZNetView are registered with the scene; each prefab is
                // copied into a local so the lambda registers the right one.
                foreach (SoilDefinition soil in All)
                    if (soil.Prefab != null && soil.Prefab.GetComponent<ZNetView>() != null)
                    {
                        GameObject prefab = soil.Prefab;
                        Safe("soil scene registration", () => RegisterWithScene(scene, prefab));
                    }
                // The marker prefab is created on the first call and then only re-registered;
                // ApplyScytheSupport needs the scene's prefabs, so it also runs only here.
                Safe("marker prefab", () => EnsureMarkerPrefab(scene));
                Safe("scythe", ApplyScytheSupport);
            }
            // Problems are only logged when a scene was given, so a call made while only items are
            // registered refreshes pieces without emitting warnings.
            RefreshPieceData(scene != null);
        }

        /// <summary>A failing step must not stop the others or disable the mod.</summary>
        private static void Safe(string step, Action action)
        {
            // Every exception is caught and logged with the step name, so one failing step leaves
            // the following steps to run.
            try { action(); }
            catch (Exception ex) { ValheimCuisinePlugin.ValheimCuisineLogger.LogError($"[Soils] Step '{step}' failed: {ex}"); }
        }

        private static void EnsureHolder()
        {
            if (_holder != null) return;
            // Created only once; later calls return while it still exists.
            _holder = new GameObject("VC_SoilPrefabs");
            _holder.SetActive(false); // prefabs cloned under an inactive holder come out inactive
            // Kept across scene loads so the clones and marker parented to it are not destroyed
            // when the world changes.
            Object.DontDestroyOnLoad(_holder);
        }

        private static PieceTable GetCultivatorTable()
        {
            // Returns null before ObjectDB exists; callers then skip all table work.
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            GameObject cultivator = db.GetItemPrefab("Cultivator");
            // The Cultivator item's own build pieces are preferred; the null-conditional chain
            // yields null if the item, its data or its shared data is missing.
            PieceTable table = cultivator != null ? cultivator.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null)
                table = Resources.FindObjectsOfTypeAll<PieceTable>().FirstOrDefault(t => t != null && t.name == CultivatorTableName);
            if (table != null && !_tableLogged)
            {
                _tableLogged = true;
                // The table name and piece count are logged once, with a note when the table found
                // is not the expected one.
                Log($"Using piece table '{table.name}' ({table.m_pieces.Count} pieces)" + (table.name == CultivatorTableName ? "" : ", expected '" + CultivatorTableName + "'"));
            }
            return table;
        }

        /// <summary>
        /// A dormant copy of a source GameObject for our own prefab, created
        /// under the inactive holder. Everything the source references (shared
        /// meshes, materials, renderers) is reused.
        /// </summary>
        private static GameObject CloneDormant(GameObject source, string newName)
        {
            // Instantiating under the inactive holder yields an inactive copy, so the clone's
            // components do not start running like a live piece.
            GameObject clone = Object.Instantiate(source, _holder.transform);
            clone.name = newName;
            return clone;
        }

        private static void BuildTexturesOnce()
        {
            // Idempotent and only the tint materials and icons of the
            // replacement pieces - the Cultivator itself is never changed.
            if (_texturesBuilt) return;
            _texturesBuilt = true;
            // The flag above is already set, so a missing graphics device skips texture creation
            // for good in this session.
            if (!HasGraphics) return;
            foreach (SoilDefinition soil in All)
                SoilTextures.Create(soil);
            SoilVisualDriver.Ensure();
        }

        /// <summary>
        /// Finds the game's own cultivate piece in the Cultivator's piece
        /// table: the piece that carries the vanilla cultivated ground paint
        /// (a TerrainOp, or a TerrainModifier on old clients). The soils are
        /// clones of it, so they leave the same cleared layer behind.
        /// </summary>
        private static GameObject FindVanillaCultivate(PieceTable table)
        {
            // Named matches are tried first; only if none is present does the search fall back to
            // inspecting components.
            foreach (string name in VanillaCultivateNames)
            {
                GameObject byName = table.m_pieces.Find(p => p != null && p.name == name);
                if (byName != null) return byName;
            }
            return table.m_pieces.Find(p =>
            {
                // Pieces with a Plant component are skipped, so a sapling never qualifies even if
                // it carries a terrain component.
                if (p == null || p.GetComponent<Plant>() != null) return false;
                TerrainOp op = p.GetComponent<TerrainOp>();
                // The new TerrainOp form is checked first; a piece qualifies only if it both
                // clears the ground and paints the Cultivate type.
                if (op != null) return op.m_settings.m_paintCleared && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate;
                TerrainModifier tm = p.GetComponent<TerrainModifier>();
                return tm != null && tm.m_paintCleared && tm.m_paintType == TerrainModifier.PaintType.Cultivate;
            });
        }

        private static void EnsureSoilPrefabs(PieceTable table)
        {
            // The cached piece is reused when known, so the table search runs only until it first
            // succeeds.
            GameObject vanillaCultivate = _vanillaCultivate != null ? _vanillaCultivate : FindVanillaCultivate(table);
            if (vanillaCultivate == null)
            {
                if (!_cultivateMissingLogged)
                {
                    _cultivateMissingLogged = true;
                    string pieces = string.Join(", ", table.m_pieces.Where(p => p != null).Select(p => p.name));
                    Warn("Could not find the vanilla cultivate piece in the Cultivator's piece table. Soils were not added. Pieces in the table: " + pieces);
                }
                return;
            }

            _vanillaCultivate = vanillaCultivate;
            TerrainOp sourceOp = vanillaCultivate.GetComponent<TerrainOp>();
            TerrainModifier sourceTerrain = vanillaCultivate.GetComponent<TerrainModifier>();
            // The paint radius is clamped to at least 1 m: a radius of 0.5 gives 1, a radius of 4
            // stays 4. If the piece has neither component, the previous value (3 m at first) is
            // kept.
            if (sourceOp != null) _vanillaPaintRadius = Mathf.Max(1f, sourceOp.m_settings.m_paintRadius);
            else if (sourceTerrain != null) _vanillaPaintRadius = Mathf.Max(1f, sourceTerrain.m_paintRadius);

            foreach (SoilDefinition soil in All)
            {
                // Soils that already have a clone are skipped, so repeated EnsureSetup calls never
                // create duplicates.
                if (soil.Prefab != null) continue;
                GameObject prefab = CloneDormant(vanillaCultivate, soil.PrefabName);
                Piece piece = prefab.GetComponent<Piece>();
                // A clone without a Piece or any terrain component cannot work as a soil, so it is
                // destroyed and the soil keeps a null Prefab, which every later step skips.
                if (piece == null || (prefab.GetComponent<TerrainOp>() == null && prefab.GetComponent<TerrainModifier>() == null))
                {
                    Warn("The vanilla '" + vanillaCultivate.name + "' piece has no Piece/TerrainOp, cannot create " + soil.DisplayName + ".");
                    Object.Destroy(prefab);
                    continue;
                }
                piece.m_name = soil.NameToken;
                piece.m_description = soil.DescriptionToken;
                // The copied vanilla cost is cleared here; RefreshPieceData fills the real
                // requirements from the configured Cost.
                piece.m_resources = Array.Empty<Piece.Requirement>();
                if (soil.Icon != null) piece.m_icon = soil.Icon;  // SoilTextures.Create already set it; kept in case textures come later
                soil.Prefab = prefab;
                Log("Created piece " + soil.PrefabName);
            }
        }

        /// <summary>
        /// Registers each soil's terrain op in ObjectDB under its own prefab
        /// hash, so loading the Cultivator never hits a missing hash for our
        /// prefabs.
        /// </summary>
        private static void RegisterTerrainOps()
        {
            // Each soil's TerrainOp is added to ObjectDB's list once and mapped under the clone's
            // prefab hash.
            ObjectDB db = ObjectDB.instance;
            if (db == null) return;
            foreach (SoilDefinition soil in All)
            {
                if (soil.Prefab == null) continue;
                TerrainOp op = soil.Prefab.GetComponent<TerrainOp>();
                if (op == null) continue;
                if (!db.m_terrainOps.Contains(op)) db.m_terrainOps.Add(op);
                // The indexer assignment overwrites any earlier mapping for the same hash, so
                // re-running the registration is harmless.
                db.m_terrainOpsByHash[db.GetPrefabHash(soil.Prefab)] = op;
            }
        }

        private static void AddToPieceTable(PieceTable table)
        {
            // Example: with the vanilla cultivate piece at index 4, the soils are inserted at 5,
            // 6, 7 and so on in array order; if the vanilla piece is not in the table, they are
            // appended at the end.
            int insertAt = _vanillaCultivate != null ? table.m_pieces.IndexOf(_vanillaCultivate) : -1;
            insertAt = insertAt < 0 ? table.m_pieces.Count : insertAt + 1;
            foreach (SoilDefinition soil in All)
            {
                // Soils already in the table are skipped without advancing insertAt, so a repeat
                // call inserts only the missing ones after the previously placed soils' starting
                // point.
                if (soil.Prefab == null || table.m_pieces.Contains(soil.Prefab)) continue;
                // Clamping to the current count keeps Insert in range even if the table shrank
                // since insertAt was computed.
                table.m_pieces.Insert(Mathf.Min(insertAt, table.m_pieces.Count), soil.Prefab);
                insertAt++;
            }
        }

        private static void EnsureMarkerPrefab(ZNetScene scene)
        {
            if (_markerPrefab == null)
            {
                // The marker is a bare object with a ZNetView and a SoilMarker; being persistent,
                // its ZDO is saved with the world, and it is not marked distant.
                GameObject go = new GameObject(MarkerPrefabName);
                go.transform.SetParent(_holder.transform, false);
                ZNetView znv = go.AddComponent<ZNetView>();
                znv.m_persistent = true;
                znv.m_distant = false;
                go.AddComponent<SoilMarker>();
                _markerPrefab = go;
            }
            // Registration runs on every call, so a new ZNetScene after a world change also learns
            // the marker prefab.
            RegisterWithScene(scene, _markerPrefab);
        }

        private static void RegisterWithScene(ZNetScene scene, GameObject prefab)
        {
            // Prefabs are registered under the stable hash of their name. If that hash is already
            // taken by another object, a warning is logged and nothing is added; if it is this
            // same prefab, the call returns quietly, so repeated calls are idempotent.
            int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            if (scene.m_namedPrefabs.TryGetValue(hash, out GameObject existing))
            {
                if (existing != prefab)
                    Warn("Prefab name '" + prefab.name + "' is already used by another prefab; it will not be registered.");
                return;
            }
            // The prefab list and the name map are both updated so the scene can find the prefab
            // by name or by hash.
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }

        internal static SoilDefinition SoilAt(Vector3 position)
        {
            // The soil at a position comes from the SoilMarker found there; a marker whose index
            // matches no soil gives null like no marker at all.
            SoilMarker marker = SoilMarker.FindAt(position);
            return marker != null ? GetByIndex(marker.SoilIndex) : null;
        }

        /// <summary>
        /// True if a sapling can be planted at the position (no soil there, or
        /// the soil accepts the crop).
        /// </summary>
        internal static bool CanPlantAt(Vector3 position, string saplingPrefabName)
        {
            SoilDefinition soil = SoilAt(position);
            // Without a soil, a crop may be planted unless it is listed in Restricted Crops; on a
            // soil, the soil's own acceptance rules decide.
            return soil != null ? soil.AcceptsCrop(saplingPrefabName) : !IsRestricted(saplingPrefabName);
        }

        /// <summary>True if the soil at the position ignores the crop's biome lock.</summary>
        internal static bool BiomeIgnoredAt(Vector3 position, string saplingPrefabName)
        {
            SoilDefinition soil = SoilAt(position);
            // No soil means the game's biome lock applies as usual.
            return soil != null && soil.IgnoresBiomeFor(saplingPrefabName);
        }

        /// <summary>The sapling (Plant component) the player selected in the Cultivator, or null.</summary>
        internal static string SelectedSapling(Player player)
        {
            // Only a selected piece with a Plant component counts as a sapling, so selecting a
            // soil or other piece returns null.
            GameObject selected = player.m_buildPieces != null ? player.m_buildPieces.GetSelectedPrefab() : null;
            return selected != null && selected.GetComponent<Plant>() != null ? selected.name : null;
        }

        /// <summary>The crop's in-game name (falls back to the sapling prefab name).</summary>
        internal static string CropDisplayName(string saplingPrefabName)
        {
            // Looks the sapling up in the network scene for its piece name token; without a scene
            // or a named piece, the prefab name itself is used and still passed through
            // localization when possible.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(saplingPrefabName) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            string token = piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : saplingPrefabName;
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        // ---- Scythe support -------------------------------------------------
        // A crop is harvestable with the vanilla Scythe when its Pickable has
        // m_harvestable set and a collider on the object that holds the
        // Pickable. The mod sets the flag on at world load and, if the crop's
        // collider sits on a layer the Scythe does not look at, moves the object
        // to the "item" layer. Both are reverted for crops that leave the list,
        // and everything is applied again when the settings change.
        private static readonly Dictionary<Pickable, bool> ScytheOriginalFlags = new Dictionary<Pickable, bool>();
        /// <summary>
        /// Original layers keyed by the crop's GameObject, recorded only the first time a layer is
        /// changed so repeated applies restore the true original value.
        /// </summary>
        private static readonly Dictionary<GameObject, int> ScytheOriginalLayers = new Dictionary<GameObject, int>();
        /// <summary>
        /// Keys prefixed by kind ("missing:", "nopickable:", "collider:", "layer:", "ok:") so each
        /// warning or log line appears once per crop per session.
        /// </summary>
        private static readonly HashSet<string> ScytheReported = new HashSet<string>();

        /// <summary>
        /// Enables (or reverts) Scythe harvesting for the "Scythe Crops" crops.
        /// Safe to call at any time; does nothing before the config is bound
        /// and the scene exists.
        /// </summary>
        internal static void ApplyScytheSupport()
        {
            // Returns early before Init or before a network scene exists, because the crop prefabs
            // are looked up in ZNetScene.
            if (!_configBound || _scytheCrops == null || ZNetScene.instance == null) return;

            // Collects every Pickable that should stay Scythe-enabled in this pass; anything
            // recorded earlier but missing from this set is reverted below.
            HashSet<Pickable> wanted = new HashSet<Pickable>();
            foreach (string crop in SplitNames(_scytheCrops.Value))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(crop);
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (plant == null)
                {
                    if (ScytheReported.Add("missing:" + crop))
                        Warn("Scythe: '" + crop + "' is not a plant prefab (check 'Scythe Crops'). Skipped.");
                    continue;
                }

                // A plant can grow into several variants, so the grown prefab list and the healthy
                // and unhealthy results are all gathered.
                List<GameObject> grownPrefabs = new List<GameObject>();
                if (plant.m_grownPrefabs != null) grownPrefabs.AddRange(plant.m_grownPrefabs);
                if (plant.m_healthyGrown != null) grownPrefabs.Add(plant.m_healthyGrown);
                if (plant.m_unhealthyGrown != null) grownPrefabs.Add(plant.m_unhealthyGrown);

                bool hasCollectable = false;
                // Null entries are dropped and duplicates removed, since the healthy or unhealthy
                // result can also appear in the grown list.
                foreach (GameObject grown in grownPrefabs.Where(g => g != null).Distinct())
                {
                    // Includes inactive children, so Pickables on disabled sub-objects of the
                    // grown prefab are also enabled.
                    foreach (Pickable pickable in grown.GetComponentsInChildren<Pickable>(true))
                    {
                        hasCollectable = true;
                        wanted.Add(pickable);
                        EnableScythe(pickable, crop);
                    }
                }
                // A plant whose grown forms have no Pickable anywhere is reported once and left
                // unchanged.
                if (!hasCollectable && ScytheReported.Add("nopickable:" + crop))
                    Warn("Scythe: " + crop + " grows into something without a Pickable, so there is nothing for the Scythe to harvest.");
            }

            // Revert the crops that left the list (or whose crop was renamed).
            foreach (KeyValuePair<Pickable, bool> original in ScytheOriginalFlags.ToArray())
            {
                // The dictionary is copied before the loop so entries can be removed while
                // iterating. A Pickable that was destroyed compares equal to null, so only its
                // record is dropped; a live one gets its flag and, if changed, its layer back.
                if (wanted.Contains(original.Key)) continue;
                if (original.Key != null)
                {
                    original.Key.m_harvestable = original.Value;
                    if (ScytheOriginalLayers.TryGetValue(original.Key.gameObject, out int originalLayer))
                    {
                        original.Key.gameObject.layer = originalLayer;
                        ScytheOriginalLayers.Remove(original.Key.gameObject);
                    }
                }
                ScytheOriginalFlags.Remove(original.Key);
            }
        }

        /// <summary>
        /// Makes one harvestable crop vanilla-Pickable by the Scythe: the
        /// harvestable flag is always set on; the crop object is moved to the
        /// "item" layer when its collider is on a layer the Scythe does not
        /// look at (the change is logged once per crop).
        /// </summary>
        private static void EnableScythe(Pickable pickable, string saplingName)
        {
            // The original flag is stored only the first time, so applying again after the flag
            // was forced on does not record true as the original.
            if (!ScytheOriginalFlags.ContainsKey(pickable)) ScytheOriginalFlags[pickable] = pickable.m_harvestable;
            pickable.m_harvestable = true;

            // Only colliders on the same object as the Pickable count; colliders on child objects
            // are not considered.
            Collider[] colliders = pickable.GetComponents<Collider>();
            if (colliders.Length == 0)
            {
                if (ScytheReported.Add("collider:" + pickable.name))
                    Warn("Scythe: the crop " + pickable.name + " of " + saplingName + " has no collider on the object that holds its Pickable, so the Scythe cannot find it. Put the collider on that object in the prefab.");
                return;
            }

            // Builds a bitmask of the layers treated as Scythe-visible; a collider on layer n is
            // visible when bit 1 << n is set in it.
            int scytheLayers = LayerMask.GetMask("piece", "piece_nonsolid", "item");
            // If any collider is already on one of those layers, the object's layer is left
            // untouched.
            bool visibleToScythe = colliders.Any(c => (scytheLayers & (1 << c.gameObject.layer)) != 0);
            if (!visibleToScythe)
            {
                // NameToLayer gives -1 when no "item" layer is defined, in which case the layer is
                // left as it is.
                int itemLayer = LayerMask.NameToLayer("item");
                if (itemLayer >= 0)
                {
                    // The layer is moved on the Pickable's own object, which also holds the
                    // colliders checked above.
                    if (!ScytheOriginalLayers.ContainsKey(pickable.gameObject)) ScytheOriginalLayers[pickable.gameObject] = pickable.gameObject.layer;
                    string previousLayer = LayerMask.LayerToName(pickable.gameObject.layer);
                    pickable.gameObject.layer = itemLayer;
                    if (ScytheReported.Add("layer:" + pickable.name))
                        Log("Scythe: " + pickable.name + " (crop of " + saplingName + ") moved from the '" + previousLayer + "' layer to 'item', which the Scythe looks at.");
                }
            }

            // The success line is logged once per crop name, even when nothing had to be changed.
            if (ScytheReported.Add("ok:" + pickable.name))
                Log("Scythe: " + pickable.name + " (crop of " + saplingName + ") can be harvested with the Scythe.");
        }

        // ---- Piece data ----------------------------------------------------
        internal static void RefreshPieceData(bool logProblems)
        {
            // Called on every synced setting change; before Init or before ObjectDB exists it does
            // nothing, so early config events are ignored.
            if (!_configBound || ObjectDB.instance == null) return;
            foreach (SoilDefinition soil in All)
            {
                if (soil.Prefab == null) continue;
                Piece piece = soil.Prefab.GetComponent<Piece>();
                if (piece == null) continue;
                // A failed parse leaves requirements empty and disables the piece, which hides the
                // soil from the Cultivator until the cost parses again.
                bool costOk = TryParseCost(soil.Cost.Value, out Piece.Requirement[] requirements, out string problem);
                piece.m_resources = requirements;
                piece.m_enabled = soil.Enabled.Value && costOk;
                // The tooltip is rebuilt on every refresh so it follows the current settings.
                piece.m_description = BuildDescription(soil);
                // Only while enabled, and only once per distinct problem. A pass that does not log
                // records no problem, so a later pass that logs still warns of it.
                if (!costOk && soil.Enabled.Value && logProblems && soil.LastCostProblem != problem)
                    Warn(soil.DisplayName + " is hidden: " + problem);
                // Example: cost "Coal:x" fails while logging, warns once and stores the problem;
                // later passes with the same problem stay quiet. Fixing the cost clears the
                // record, so breaking it again warns again, while a failing non-logging pass
                // leaves the record unchanged.
                if (logProblems || costOk) soil.LastCostProblem = costOk ? null : problem;
            }
        }

        /// <summary>Parses "Prefab:Amount,Prefab:Amount" into build requirements.</summary>
        private static bool TryParseCost(string spec, out Piece.Requirement[] requirements, out string problem)
        {
            // Both outputs are set up front, so every early return hands back an empty requirement
            // list.
            requirements = Array.Empty<Piece.Requirement>();
            problem = string.Empty;
            // Without ObjectDB no item can be resolved, so the cost counts as failed rather than
            // empty.
            if (ObjectDB.instance == null) { problem = "ObjectDB is not ready yet."; return false; }
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (string entry in (spec ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length == 0) continue;
                // Entries are split on ':'. Example: "Coal" gives amount 1, "Coal:3" gives 3,
                // "Coal:x" fails the whole cost, and "Coal:0" or a negative amount is skipped;
                // anything after a second colon is ignored.
                string[] parts = trimmed.Split(':');
                string prefab = parts[0].Trim();
                int amount = 1;
                if (parts.Length > 1 && !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                { problem = "cost entry '" + trimmed + "' has an invalid amount (use PrefabName:Amount)."; return false; }
                if (amount <= 0) continue;
                // Each prefab must be an item with an ItemDrop; one unknown name fails the whole
                // cost and hides the soil.
                GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                if (drop == null) { problem = "cost item '" + prefab + "' was not found (check the prefab name)."; return false; }
                // Resources are not recovered, consistent with soil placement consuming the items
                // each time.
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = false });
            }
            // An empty or all-skipped spec succeeds with no requirements, which makes the soil
            // free.
            requirements = list.ToArray();
            return true;
        }

        /// <summary>
        /// The build tooltip: the soil's own explanation, then what it does
        /// (each line only when its option has an actual effect). The soil's
        /// name is already the first line of the tooltip, so it is not repeated.
        /// </summary>
        private static string BuildDescription(SoilDefinition soil)
        {
            Localization localization = Localization.instance;
            // Without localization the raw description token is returned, skipping the effect
            // lines.
            if (localization == null) return soil.DescriptionToken;
            StringBuilder text = new StringBuilder(localization.Localize(soil.DescriptionToken));
            text.Append("\n");

            if (soil.GrowthBonus.Value > 0f) text.Append("\n").Append(Text("$piece_vc_soil_effect_growth", Percent(soil.GrowthBonus.Value)));
            // The flat bonus, clamped at 0, is added into the day, night and mushroom lines so
            // each shows a total. Example: growth 25 and daytime 25 show +25% and +50% by day;
            // growth 0 and night 100 show only a night line of +100%.
            float flatBonus = Mathf.Max(0f, soil.GrowthBonus.Value);
            if (soil.DayGrowthBonus.Value > 0f) text.Append("\n").Append(Text("$piece_vc_soil_effect_growth_day", Percent(flatBonus + soil.DayGrowthBonus.Value)));
            if (soil.NightGrowthBonus.Value > 0f) text.Append("\n").Append(Text("$piece_vc_soil_effect_growth_night", Percent(flatBonus + soil.NightGrowthBonus.Value)));
            if (soil.MushroomGrowthBonus.Value > 0f) text.Append("\n").Append(Text("$piece_vc_soil_effect_mushroom_growth", Percent(flatBonus + soil.MushroomGrowthBonus.Value)));
            // At 100% the guaranteed wording shows only the amount; a lower positive chance shows
            // both chance and amount, and 0 shows nothing.
            if (soil.YieldChance.Value >= 100f) text.Append("\n").Append(Text("$piece_vc_soil_effect_yield_guaranteed", soil.YieldAmount.Value.ToString(CultureInfo.InvariantCulture)));
            else if (soil.YieldChance.Value > 0f) text.Append("\n").Append(Text("$piece_vc_soil_effect_yield", Percent(soil.YieldChance.Value), soil.YieldAmount.Value.ToString(CultureInfo.InvariantCulture)));
            if (soil.EitrCropYield.Value > 0) text.Append("\n").Append(Text("$piece_vc_soil_effect_eitryield", soil.EitrCropYield.Value.ToString(CultureInfo.InvariantCulture)));
            if (soil.SeedReturnChance.Value > 0f) text.Append("\n").Append(Text("$piece_vc_soil_effect_seeds", Percent(soil.SeedReturnChance.Value)));
            // Each configured bonus drop with a positive chance gets its own line; an amount above
            // 1 is shown before the item name, as in "2 Sap".
            foreach (SoilDefinition.BonusDrop drop in soil.BonusDropList)
            {
                if (drop.Chance <= 0f) continue;
                string what = ItemDisplayName(drop.Item);
                if (drop.Amount > 1) what = drop.Amount.ToString(CultureInfo.InvariantCulture) + " " + what;
                text.Append("\n").Append(Text("$piece_vc_soil_effect_bonusdrop", Percent(drop.Chance), what));
            }
            // The random pool line needs both a positive chance and a non-empty pool; it shows a
            // single number when min equals max, otherwise a range such as "1-3".
            if (soil.BonusPoolChance.Value > 0f && soil.BonusPoolList.Length > 0)
            {
                soil.GetBonusPoolRange(out int min, out int max);
                string amount = min == max
                    ? min.ToString(CultureInfo.InvariantCulture)
                    : min.ToString(CultureInfo.InvariantCulture) + "-" + max.ToString(CultureInfo.InvariantCulture);
                text.Append("\n").Append(Text("$piece_vc_soil_effect_bonuspool", Percent(soil.BonusPoolChance.Value), amount,
                    string.Join(", ", soil.BonusPoolList.Select(ItemDisplayName))));
            }
            // The Mistlands line depends only on the chance and its own list, so it can appear
            // even when the normal pool is empty.
            if (soil.BonusPoolChance.Value > 0f && soil.BonusPoolMistlandsList.Length > 0)
                text.Append("\n").Append(Text("$piece_vc_soil_effect_bonuspool_mistlands",
                    string.Join(", ", soil.BonusPoolMistlandsList.Select(ItemDisplayName))));
            if (soil.ReplantChance.Value > 0f) text.Append("\n").Append(Text("$piece_vc_soil_effect_replant", Percent(soil.ReplantChance.Value)));
            if (soil.GrowsUnderRoof.Value) text.Append("\n").Append(Text("$piece_vc_soil_effect_roof"));

            // Allows Any Crop replaces the crop list line; otherwise the listed crops are shown
            // with one of two wordings, depending on whether other crops are also accepted.
            if (soil.AllowsAnyCrop.Value) text.Append("\n").Append(Text("$piece_vc_soil_effect_anycrop"));
            else if (soil.AllowedCropList.Length > 0)
            {
                string crops = string.Join(", ", soil.AllowedCropList.Select(CropDisplayName));
                text.Append("\n").Append(Text(soil.AllowsOtherCrops.Value ? "$piece_vc_soil_effect_crops" : "$piece_vc_soil_effect_onlycrops", crops));
            }
            // A full biome-lock exemption replaces the per-crop exemption line.
            if (soil.IgnoresBiomeLock.Value) text.Append("\n").Append(Text("$piece_vc_soil_effect_ignorebiome"));
            else if (soil.BiomeIgnoredCropList.Length > 0)
                text.Append("\n").Append(Text("$piece_vc_soil_effect_ignorebiome_crops", string.Join(", ", soil.BiomeIgnoredCropList.Select(CropDisplayName))));

            return text.ToString();
        }

        /// <summary>An item's in-game name (falls back to the prefab name).</summary>
        internal static string ItemDisplayName(string itemPrefabName)
        {
            // Looks the item up in ObjectDB for its shared name token; any missing link falls back
            // to the prefab name, which is still passed through localization when available.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemPrefabName) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string token = item != null && item.m_itemData?.m_shared != null && !string.IsNullOrEmpty(item.m_itemData.m_shared.m_name)
                ? item.m_itemData.m_shared.m_name : itemPrefabName;
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Up to two decimals with no trailing zeros: 50 gives "50", 12.5 gives "12.5" and 33.333
        /// gives "33.33", always with a dot as the decimal mark.
        /// </summary>
        private static string Percent(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Localizes $token and replaces {0}, {1}, ... with the arguments.</summary>
        internal static string Text(string token, params string[] args)
        {
            // Placeholders are replaced by plain text substitution after localization; extra
            // arguments are ignored and a placeholder without an argument stays in the text.
            string text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i.ToString(CultureInfo.InvariantCulture) + "}", args[i]);
            return text;
        }

        /// <summary>The soil's localized name (falls back to its display name).</summary>
        internal static string DescribeSoil(SoilDefinition soil)
            => Localization.instance != null ? Localization.instance.Localize(soil.NameToken) : soil.DisplayName;

        /// <summary>
        /// Linear search over the fixed table; an index that no soil has gives null.
        /// </summary>
        internal static SoilDefinition GetByIndex(int index) => All.FirstOrDefault(s => s.Index == index);

        /// <summary>The soil a component's ZDO carries, or null if it has none.</summary>
        internal static SoilDefinition GetSoilOf(Component component)
        {
            // Null is returned for a null component, a missing or invalid ZNetView, or a stored
            // index that matches no soil.
            if (component == null) return null;
            ZNetView znv = component.GetComponent<ZNetView>();
            ZDO zdo = znv != null && znv.IsValid() ? znv.GetZDO() : null;
            return zdo != null ? GetByIndex(zdo.GetInt(KeySoilIndex)) : null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the clone's prefab name; null if no soil uses it.
        /// </summary>
        internal static SoilDefinition GetByPrefabName(string prefabName) => All.FirstOrDefault(s => s.PrefabName == prefabName);

        /// <summary>
        /// Stays at 3 m until the vanilla cultivate piece has been found and its paint radius read.
        /// </summary>
        internal static float SoilRadius => _vanillaPaintRadius;
        internal static GameObject MarkerPrefab => _markerPrefab;
    }
}
