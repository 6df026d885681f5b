/*
 * Sets up the plugin's shared static state and adds two Harmony prefixes that act on combat. The
 * static constructor runs once, before any static member of the class is used. It builds the
 * config file path, the log source and the ServerSync handle, then fills one default table per
 * crafting station. Each table maps an input item name to a ConversionData holding the output
 * name, a float and an int. The tables chain together: drying-rack outputs such as VC_CuredPork
 * are smokehouse inputs, and barrel outputs such as VC_FermentedSerpent are drying-rack inputs.
 * One prefix scales players' damage against bosses; the other records which player landed a
 * killing hit.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using ItemManager;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Any exception thrown here, such as a duplicate key in one of the collection initializers
        /// below, becomes a TypeInitializationException, and every later use of the class then
        /// fails.
        /// </summary>
        static ValheimCuisinePlugin()
        {
            // These config entry fields start as null, so reading .Value from one before it has
            // been reassigned throws a NullReferenceException.
            NjordrSailingSpeedMultiplier = null;
            FreyjaStaffEitrReduction = null;
            IdunnHealthBonus = null;
            IdunnStaminaBonus = null;
            IdunnEitrBonus = null;
            BaldrSpiritDamageBonus = null;
            // Must be set before ConfigFileFullPath, which is built by joining the config
            // directory, the separator character and this name.
            ConfigFileName = "BrariTo.ValheimCuisine.cfg";
            // Example: with a config directory of "BepInEx/config" this yields
            // "BepInEx/config/BrariTo.ValheimCuisine.cfg" on a '/' platform.
            ConfigFileFullPath = Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
            ConnectionError = "";
            // The log source takes its name from ModName, so every message the class writes
            // through ValheimCuisineLogger is tagged with it.
            ValheimCuisineLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
            // MinimumRequiredVersion is set to the same value as CurrentVersion, so ServerSync's
            // version check rejects a peer that reports an older ModVersion.
            ConfigSync = new ConfigSync(ModGUID)
            {
                DisplayName = ModName,
                CurrentVersion = ModVersion,
                MinimumRequiredVersion = ModVersion
            };
            // Starts false, so no conversion reload is marked as pending when the class first
            // loads.
            conversionReloadPending = false;
            FulingStaffEitrReduction = null;
            FulingInfusionEitrBonus = null;
            // The greydwarf, elite and shaman drop settings each come as a chance, min and max
            // triple, and all of them start unbound.
            greydwarfDropChance = null;
            greydwarfDropMin = null;
            greydwarfDropMax = null;
            greydwarfEliteDropChance = null;
            greydwarfEliteDropMin = null;
            greydwarfEliteDropMax = null;
            greydwarfShamanDropChance = null;
            greydwarfShamanDropMin = null;
            greydwarfShamanDropMax = null;
            // Starts empty; this constructor adds no entries to it.
            grimpyBoxConversionDict = new Dictionary<string, GrimpyBoxConversionData>();

            // Collection initializers call Add, so a repeated input key in any of these tables
            // throws instead of overwriting the earlier entry. Across every table, the float is
            // nonzero only in the cooking, oven, smokehouse and drying-rack tables, and the int is
            // nonzero only in the fermenter, barrel and cauldron tables.
            DefaultCookingStationConversions = new Dictionary<string, ConversionData>
            {
                { "VC_UncookedPorkRibs", new ConversionData("VC_PorkRibs", 40f, 0) },
                { "VC_UncookedMyrkvidrVenison", new ConversionData("VC_MyrkvidrVenison", 40f, 0) },
                { "VC_BirdMeat", new ConversionData("VC_CookedBirdMeat", 40f, 0) }
            };

            // This table reuses the pork-rib and bird-meat entries from the basic station, with
            // the same values, but drops the venison entry and adds three items at 60f.
            DefaultIronCookingStationConversions = new Dictionary<string, ConversionData>
            {
                { "VC_UncookedPorkRibs", new ConversionData("VC_PorkRibs", 40f, 0) },
                { "VC_BirdMeat", new ConversionData("VC_CookedBirdMeat", 40f, 0) },
                { "VC_DrakeHeart", new ConversionData("VC_DrakeHeartRoast", 60f, 0) },
                { "VC_TrollMeat", new ConversionData("VC_CookedTrollMeat", 60f, 0) },
                { "VC_UncookedHuskarlLox", new ConversionData("VC_HuskarlLox", 60f, 0) }
            };

            // Float values in this table are only 50f, 60f or 80f, and the int is always 0.
            DefaultOvenConversions = new Dictionary<string, ConversionData>
            {
                { "VC_UnbakedStuffedTurnips", new ConversionData("VC_StuffedTurnips", 50f, 0) },
                { "VC_RugbraudDough", new ConversionData("VC_Rugbraud", 50f, 0) },
                { "VC_UnbakedRaspberryPie", new ConversionData("VC_RaspberryPie", 50f, 0) },
                { "VC_UncookedJuggedNeck", new ConversionData("VC_JuggedNeck", 60f, 0) },
                { "VC_UncookedWrappedTetra", new ConversionData("VC_WrappedTetra", 80f, 0) },
                { "VC_PaltbrodDough", new ConversionData("VC_Paltbrod", 50f, 0) },
                { "VC_UncookedJuggedHare", new ConversionData("VC_JuggedHare", 60f, 0) },
                { "VC_UncookedOvernightBroth", new ConversionData("VC_OvernightBroth", 80f, 0) },
                { "VC_JourneyBreadDough", new ConversionData("VC_JourneyBread", 50f, 0) },
                { "VC_UnbakedHoneyCookies", new ConversionData("VC_HoneyCookies", 50f, 0) },
                { "VC_UnbakedRoastedFruit", new ConversionData("VC_RoastedFruit", 50f, 0) },
                { "VC_UncookedGlazedVolture", new ConversionData("VC_GlazedVolture", 60f, 0) },
                { "VC_UnbakedStuffedHeart", new ConversionData("VC_StuffedHeart", 50f, 0) },
                { "VC_UncookedJuggedSalmon", new ConversionData("VC_JuggedSalmon", 60f, 0) },
                { "VC_UnbakedFineMeatPie", new ConversionData("VC_FineMeatPie", 60f, 0) },
                { "VC_UnbakedGlazedCod", new ConversionData("VC_GlazedCod", 60f, 0) },
                { "VC_UnbakedOozedSerpent", new ConversionData("VC_OozedSerpent", 80f, 0) },
                { "VC_UnbakedButteredTentacle", new ConversionData("VC_ButteredTentacle", 80f, 0) }
            };

            // Every entry here uses 0f and 6. Each key also appears in
            // DefaultLegendFermenterConversions, with the same output but 7 as the int.
            DefaultFermenterConversions = new Dictionary<string, ConversionData>
            {
                { "VC_LightningResistMeadBase", new ConversionData("VC_LightningResistMead", 0f, 6) },
                { "VC_BlaandBase", new ConversionData("VC_Blaand", 0f, 6) },
                { "VC_CloudberryAleBase", new ConversionData("VC_CloudberryAle", 0f, 6) },
                { "VC_DvergrMeadBase", new ConversionData("VC_DvergrMead", 0f, 6) },
                { "VC_VineberryAleBase", new ConversionData("VC_VineberryAle", 0f, 6) },
                { "VC_GefjunMeadBase", new ConversionData("VC_GefjunMead", 0f, 6) },
                { "VC_HunterMeadBase", new ConversionData("VC_HunterMead", 0f, 6) },
                { "VC_SkjaldmaerMeadBase", new ConversionData("VC_SkjaldmaerMead", 0f, 6) },
                { "VC_HuskarlMeadBase", new ConversionData("VC_HuskarlMead", 0f, 6) },
                { "VC_SkogarmadrMeadBase", new ConversionData("VC_SkogarmadrMead", 0f, 6) },
                { "VC_HersirMeadBase", new ConversionData("VC_HersirMead", 0f, 6) },
                { "VC_DrengrMeadBase", new ConversionData("VC_DrengrMead", 0f, 6) },
                { "VC_VikingrMeadBase", new ConversionData("VC_VikingrMead", 0f, 6) },
                { "VC_HermadrMeadBase", new ConversionData("VC_HermadrMead", 0f, 6) },
                { "VC_BrawlerMeadBase", new ConversionData("VC_BrawlerMead", 0f, 6) },
                { "VC_BeastmasterBlaandBase", new ConversionData("VC_BeastmasterBlaand", 0f, 6) },
                { "VC_VitkiMeadBase", new ConversionData("VC_VitkiMead", 0f, 6) },
                { "VC_SeidkonaMeadBase", new ConversionData("VC_SeidkonaMead", 0f, 6) },
                { "VC_ArbalistMeadBase", new ConversionData("VC_ArbalistMead", 0f, 6) },
                { "VC_FulingBeerBase", new ConversionData("VC_FulingBeer", 0f, 6) },
                { "VC_FulingBlaandBase", new ConversionData("VC_FulingBlaand", 0f, 6) }
            };

            // Every key here also appears in the stone smokehouse table. For most shared keys the
            // stone float is 60 lower: for RawMeat, 600f here and 540f there, and for BirdMeat,
            // 480f here and 420f there. VC_Morrpolse is the exception, at 960f in both.
            DefaultSmokehouseWoodConversions = new Dictionary<string, ConversionData>
            {
                { "VC_BirdMeat", new ConversionData("VC_SmokedBird", 480f, 0) },
                { "NeckTail", new ConversionData("VC_SmokedNeck", 480f, 0) },
                { "RawMeat", new ConversionData("VC_SmokedBoar", 600f, 0) },
                { "DeerMeat", new ConversionData("VC_SmokedDeer", 600f, 0) },
                { "BjornMeat", new ConversionData("VC_SmokedBear", 600f, 0) },
                { "VC_CuredPork", new ConversionData("VC_Bacon", 600f, 0) },
                { "FishRaw", new ConversionData("VC_SmokedFish", 600f, 0) },
                { "VC_BoarHam", new ConversionData("VC_SmokedBoarHam", 600f, 0) },
                { "WolfMeat", new ConversionData("VC_SmokedWolf", 600f, 0) },
                { "ChickenMeat", new ConversionData("VC_SmokedChicken", 480f, 0) },
                { "HareMeat", new ConversionData("VC_SmokedHare", 480f, 0) },
                { "VC_Morrpolse", new ConversionData("VC_SmokedMorrpolse", 960f, 0) }
            };

            // Here VC_CuredPork, produced by the drying racks from VC_UncuredPork at 1200f, is
            // smoked into VC_Bacon at 540f.
            DefaultSmokehouseStoneConversions = new Dictionary<string, ConversionData>
            {
                { "VC_BirdMeat", new ConversionData("VC_SmokedBird", 420f, 0) },
                { "NeckTail", new ConversionData("VC_SmokedNeck", 420f, 0) },
                { "RawMeat", new ConversionData("VC_SmokedBoar", 540f, 0) },
                { "DeerMeat", new ConversionData("VC_SmokedDeer", 540f, 0) },
                { "BjornMeat", new ConversionData("VC_SmokedBear", 540f, 0) },
                { "VC_CuredPork", new ConversionData("VC_Bacon", 540f, 0) },
                { "FishRaw", new ConversionData("VC_SmokedFish", 540f, 0) },
                { "VC_BoarHam", new ConversionData("VC_SmokedBoarHam", 540f, 0) },
                { "Sausages", new ConversionData("VC_SmokedSausages", 540f, 0) },
                { "VC_TrollMeat", new ConversionData("VC_SmokedTroll", 660f, 0) },
                { "WolfMeat", new ConversionData("VC_SmokedWolf", 540f, 0) },
                { "VC_WolfSalami", new ConversionData("VC_SmokedWolfSalami", 660f, 0) },
                { "VC_DrakeHeart", new ConversionData("VC_SmokedDrakeHeart", 540f, 0) },
                { "LoxMeat", new ConversionData("VC_SmokedLox", 660f, 0) },
                { "VC_LoxHam", new ConversionData("VC_SmokedLoxHam", 660f, 0) },
                { "ChickenMeat", new ConversionData("VC_SmokedChicken", 420f, 0) },
                { "BugMeat", new ConversionData("VC_SmokedSeeker", 540f, 0) },
                { "HareMeat", new ConversionData("VC_SmokedHare", 420f, 0) },
                { "AsksvinMeat", new ConversionData("VC_SmokedAsksvin", 540f, 0) },
                { "VoltureMeat", new ConversionData("VC_SmokedVolture", 540f, 0) },
                { "BoneMawSerpentMeat", new ConversionData("VC_SmokedBonemaw", 960f, 0) },
                { "VC_Morrpolse", new ConversionData("VC_SmokedMorrpolse", 960f, 0) },
                { "MooseMeat", new ConversionData("VC_SmokedMoose", 960f, 0) },
                { "SerpentMeat", new ConversionData("VC_SmokedSerpent", 960f, 0) },
                { "VC_KrakenTentacle", new ConversionData("VC_SmokedKraken", 960f, 0) }
            };

            // DefaultDryingRack2Conversions repeats these entries exactly, so a change made to one
            // table is not copied to the other. Worked chain: VC_UnfermentedHakarl becomes
            // VC_FermentedSerpent in a food barrel (int 8), which becomes VC_Hakarl here (1500f).
            DefaultDryingRack1Conversions = new Dictionary<string, ConversionData>
            {
                { "VC_UncuredPork", new ConversionData("VC_CuredPork", 1200f, 0) },
                { "FishRaw", new ConversionData("VC_Stockfish", 1200f, 0) },
                { "VC_UncuredBoarHam", new ConversionData("VC_BoarHam", 1200f, 0) },
                { "VC_UncuredWolfSalami", new ConversionData("VC_WolfSalami", 1200f, 0) },
                { "VC_UncuredLoxHam", new ConversionData("VC_LoxHam", 1200f, 0) },
                { "VC_FermentedBonemaw", new ConversionData("VC_BonemawHakarl", 1500f, 0) },
                { "VC_UncuredMorrpolse", new ConversionData("VC_Morrpolse", 1200f, 0) },
                { "VC_FermentedSerpent", new ConversionData("VC_Hakarl", 1500f, 0) }
            };

            // Separate dictionary object with the same contents as the rack 1 table, so changing
            // one table leaves the other unchanged.
            DefaultDryingRack2Conversions = new Dictionary<string, ConversionData>
            {
                { "VC_UncuredPork", new ConversionData("VC_CuredPork", 1200f, 0) },
                { "FishRaw", new ConversionData("VC_Stockfish", 1200f, 0) },
                { "VC_UncuredBoarHam", new ConversionData("VC_BoarHam", 1200f, 0) },
                { "VC_UncuredWolfSalami", new ConversionData("VC_WolfSalami", 1200f, 0) },
                { "VC_UncuredLoxHam", new ConversionData("VC_LoxHam", 1200f, 0) },
                { "VC_FermentedBonemaw", new ConversionData("VC_BonemawHakarl", 1500f, 0) },
                { "VC_UncuredMorrpolse", new ConversionData("VC_Morrpolse", 1200f, 0) },
                { "VC_FermentedSerpent", new ConversionData("VC_Hakarl", 1500f, 0) }
            };

            // The int is 6 for most entries here. VC_UnfermentedBogButter uses 10, and the two
            // hakarl precursors use 8.
            DefaultFoodBarrel1Conversions = new Dictionary<string, ConversionData>
            {
                { "VC_UnfermentedPickledHerring", new ConversionData("VC_PickledHerring", 0f, 6) },
                { "VC_UnfermentedPickledEntrails", new ConversionData("VC_PickledEntrails", 0f, 6) },
                { "VC_UnfermentedPickledShrooms", new ConversionData("VC_PickledShrooms", 0f, 6) },
                { "VC_UnfermentedShroomMead", new ConversionData("VC_ShroomMead", 0f, 6) },
                { "VC_UnfermentedSpicedPerry", new ConversionData("VC_SpicedPerry", 0f, 6) },
                { "VC_UnfermentedPickledVeggies", new ConversionData("VC_PickledVeggies", 0f, 6) },
                { "VC_UnfermentedLoxCheese", new ConversionData("VC_LoxCheese", 0f, 6) },
                { "VC_UnfermentedSkyr", new ConversionData("VC_Skyr", 0f, 6) },
                { "VC_UnfermentedBogButter", new ConversionData("VC_BogButter", 0f, 10) },
                { "VC_UnfermentedShroomBeer", new ConversionData("VC_ShroomBeer", 0f, 6) },
                { "VC_UnfermentedSappedEyes", new ConversionData("VC_SappedEyes", 0f, 6) },
                { "VC_UnfermentedBonemawHakarl", new ConversionData("VC_FermentedBonemaw", 0f, 8) },
                { "VC_UnfermentedPickledBerries", new ConversionData("VC_PickledBerries", 0f, 6) },
                { "VC_UnfermentedRakfisk", new ConversionData("VC_Rakfisk", 0f, 6) },
                { "VC_UnfermentedLutefisk", new ConversionData("VC_Lutefisk", 0f, 6) },
                { "VC_UnfermentedHakarl", new ConversionData("VC_FermentedSerpent", 0f, 8) }
            };

            // Same contents as the barrel 1 table, held in its own dictionary.
            DefaultFoodBarrel2Conversions = new Dictionary<string, ConversionData>
            {
                { "VC_UnfermentedPickledHerring", new ConversionData("VC_PickledHerring", 0f, 6) },
                { "VC_UnfermentedPickledEntrails", new ConversionData("VC_PickledEntrails", 0f, 6) },
                { "VC_UnfermentedPickledShrooms", new ConversionData("VC_PickledShrooms", 0f, 6) },
                { "VC_UnfermentedShroomMead", new ConversionData("VC_ShroomMead", 0f, 6) },
                { "VC_UnfermentedSpicedPerry", new ConversionData("VC_SpicedPerry", 0f, 6) },
                { "VC_UnfermentedPickledVeggies", new ConversionData("VC_PickledVeggies", 0f, 6) },
                { "VC_UnfermentedLoxCheese", new ConversionData("VC_LoxCheese", 0f, 6) },
                { "VC_UnfermentedSkyr", new ConversionData("VC_Skyr", 0f, 6) },
                { "VC_UnfermentedBogButter", new ConversionData("VC_BogButter", 0f, 10) },
                { "VC_UnfermentedShroomBeer", new ConversionData("VC_ShroomBeer", 0f, 6) },
                { "VC_UnfermentedSappedEyes", new ConversionData("VC_SappedEyes", 0f, 6) },
                { "VC_UnfermentedBonemawHakarl", new ConversionData("VC_FermentedBonemaw", 0f, 8) },
                { "VC_UnfermentedPickledBerries", new ConversionData("VC_PickledBerries", 0f, 6) },
                { "VC_UnfermentedRakfisk", new ConversionData("VC_Rakfisk", 0f, 6) },
                { "VC_UnfermentedLutefisk", new ConversionData("VC_Lutefisk", 0f, 6) },
                { "VC_UnfermentedHakarl", new ConversionData("VC_FermentedSerpent", 0f, 8) }
            };

            // Holds the vanilla mead bases, which have no VC_ prefix, and also every VC_ fermenter
            // base. MeadBaseBzerker uses 4 and all other entries use 7.
            DefaultLegendFermenterConversions = new Dictionary<string, ConversionData>
            {
                { "VC_HeidrunMeadBase", new ConversionData("VC_HeidrunMead", 0f, 6) },
                { "VC_SuttungrMeadBase", new ConversionData("VC_SuttungrMead", 0f, 6) },
                { "MeadBaseBugRepellent", new ConversionData("MeadBugRepellent", 0f, 7) },
                { "MeadBaseBzerker", new ConversionData("MeadBzerker", 0f, 4) },
                { "MeadBaseEitrLingering", new ConversionData("MeadEitrLingering", 0f, 7) },
                { "MeadBaseEitrMinor", new ConversionData("MeadEitrMinor", 0f, 7) },
                { "MeadBaseFrostResist", new ConversionData("MeadFrostResist", 0f, 7) },
                { "MeadBaseHasty", new ConversionData("MeadHasty", 0f, 7) },
                { "MeadBaseHealthLingering", new ConversionData("MeadHealthLingering", 0f, 7) },
                { "MeadBaseHealthMajor", new ConversionData("MeadHealthMajor", 0f, 7) },
                { "MeadBaseHealthMedium", new ConversionData("MeadHealthMedium", 0f, 7) },
                { "MeadBaseHealthMinor", new ConversionData("MeadHealthMinor", 0f, 7) },
                { "MeadBaseLightFoot", new ConversionData("MeadLightfoot", 0f, 7) },
                { "MeadBasePoisonResist", new ConversionData("MeadPoisonResist", 0f, 7) },
                { "MeadBaseStaminaLingering", new ConversionData("MeadStaminaLingering", 0f, 7) },
                { "MeadBaseStaminaMedium", new ConversionData("MeadStaminaMedium", 0f, 7) },
                { "MeadBaseStaminaMinor", new ConversionData("MeadStaminaMinor", 0f, 7) },
                { "MeadBaseStrength", new ConversionData("MeadStrength", 0f, 7) },
                { "MeadBaseSwimmer", new ConversionData("MeadSwimmer", 0f, 7) },
                { "MeadBaseTamer", new ConversionData("MeadTamer", 0f, 7) },
                { "MeadBaseTasty", new ConversionData("MeadTasty", 0f, 7) },
                { "BarleyWineBase", new ConversionData("BarleyWine", 0f, 7) },
                { "VC_LightningResistMeadBase", new ConversionData("VC_LightningResistMead", 0f, 7) },
                { "VC_BlaandBase", new ConversionData("VC_Blaand", 0f, 7) },
                { "VC_CloudberryAleBase", new ConversionData("VC_CloudberryAle", 0f, 7) },
                { "VC_DvergrMeadBase", new ConversionData("VC_DvergrMead", 0f, 7) },
                { "VC_VineberryAleBase", new ConversionData("VC_VineberryAle", 0f, 7) },
                { "VC_GefjunMeadBase", new ConversionData("VC_GefjunMead", 0f, 7) },
                { "VC_HunterMeadBase", new ConversionData("VC_HunterMead", 0f, 7) },
                { "VC_SkjaldmaerMeadBase", new ConversionData("VC_SkjaldmaerMead", 0f, 7) },
                { "VC_HuskarlMeadBase", new ConversionData("VC_HuskarlMead", 0f, 7) },
                { "VC_SkogarmadrMeadBase", new ConversionData("VC_SkogarmadrMead", 0f, 7) },
                { "VC_HersirMeadBase", new ConversionData("VC_HersirMead", 0f, 7) },
                { "VC_DrengrMeadBase", new ConversionData("VC_DrengrMead", 0f, 7) },
                { "VC_VikingrMeadBase", new ConversionData("VC_VikingrMead", 0f, 7) },
                { "VC_HermadrMeadBase", new ConversionData("VC_HermadrMead", 0f, 7) },
                { "VC_BrawlerMeadBase", new ConversionData("VC_BrawlerMead", 0f, 7) },
                { "VC_BeastmasterBlaandBase", new ConversionData("VC_BeastmasterBlaand", 0f, 7) },
                { "VC_VitkiMeadBase", new ConversionData("VC_VitkiMead", 0f, 7) },
                { "VC_SeidkonaMeadBase", new ConversionData("VC_SeidkonaMead", 0f, 7) },
                { "VC_ArbalistMeadBase", new ConversionData("VC_ArbalistMead", 0f, 7) },
                { "VC_FulingBeerBase", new ConversionData("VC_FulingBeer", 0f, 7) },
                { "VC_FulingBlaandBase", new ConversionData("VC_FulingBlaand", 0f, 7) }
            };

            // Every cauldron entry uses 0f and 5.
            DefaultDvergrCauldronConversions = new Dictionary<string, ConversionData>
            {
                { "VC_DvergrTonicBase", new ConversionData("VC_DvergrTonic", 0f, 5) },
                { "VC_BoozeBase", new ConversionData("VC_Booze", 0f, 5) },
                { "VC_NogginfogBase", new ConversionData("VC_Nogginfog", 0f, 5) },
                { "VC_TunnelrumblerBase", new ConversionData("VC_Tunnelrumbler", 0f, 5) },
                { "VC_ArtificerDecoctionBase", new ConversionData("VC_ArtificerDecoction", 0f, 5) },
                { "VC_ChefDecoctionBase", new ConversionData("VC_ChefDecoction", 0f, 5) },
                { "VC_FarmerDecoctionBase", new ConversionData("VC_FarmerDecoction", 0f, 5) },
                { "VC_BattleragerCordialBase", new ConversionData("VC_BattleragerCordial", 0f, 5) },
                { "VC_BonebreakerCordialBase", new ConversionData("VC_BonebreakerCordial", 0f, 5) },
                { "VC_IronfangCordialBase", new ConversionData("VC_IronfangCordial", 0f, 5) },
                { "VC_LimbsplitterCordialBase", new ConversionData("VC_LimbsplitterCordial", 0f, 5) },
                { "VC_RogueCordialBase", new ConversionData("VC_RogueCordial", 0f, 5) },
                { "VC_SkjaldmaerCordialBase", new ConversionData("VC_SkjaldmaerCordial", 0f, 5) },
                { "VC_VitkiCordialBase", new ConversionData("VC_VitkiCordial", 0f, 5) },
                { "VC_WandererCordialBase", new ConversionData("VC_WandererCordial", 0f, 5) },
                { "VC_SvalinnEssenceBase", new ConversionData("VC_SvalinnEssence", 0f, 5) }
            };

            // The server-lock entry also starts null until it is bound.
            _serverConfigLocked = null;
        }

        /// <summary>
        /// Because this runs as a prefix and takes the HitData by ref, the scaled damage is what
        /// the original ApplyDamage then applies.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        public static class VidarrDraughtBossDamage_Patch
        {
            /// <summary>
            /// Three checks must all pass, and each one returns early to leave the hit unchanged:
            /// the attacker is a player, the target is a boss, and that player has the Víðarr
            /// status effect.
            /// </summary>
            [HarmonyPrefix]
            private static void ApplyDamage_Prefix(Character __instance, ref HitData hit)
            {
                // The pattern match fails on a null attacker as well as on a non-player one, so
                // hits from the environment or from creatures pass through untouched.
                if (hit.GetAttacker() is not Player player)
                {
                    return;
                }
                
                // Uses Unity's overloaded equality, so a destroyed Character counts as null here.
                if (__instance == null || !__instance.IsBoss())
                {
                    return;
                }

                // GetStableHashCode gives the same hash on every run, so it matches the hash the
                // status effect is stored under.
                if (!player.GetSEMan().HaveStatusEffect("VC_VidarrDraughtEffect".GetStableHashCode()))
                {
                    return;
                }

                // For example, with a multiplier of 1.5, a hit of 100 slash damage reaches the
                // boss as 150.
                float multiplier = VidarrBossDamageMultiplier.Value;
                
                // Modify scales the hit's damage types by the multiplier.
                hit.m_damage.Modify(multiplier);
                // Logged at debug level for every boss hit while the effect is active.
                ValheimCuisineLogger.LogDebug($"Víðarr Draught active: Applying {multiplier}x damage to boss {__instance.m_name}");
            }
        }

        /// <summary>
        /// Runs before the original OnDeath, so SkadiDraughtTracker.LastKillingPlayer already names
        /// this death's killer by the time the original method runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        public static class Character_OnDeath_TrackKiller
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance)
            {
                // Cleared first so that a death with no player killer does not keep the player
                // from an earlier kill.
                SkadiDraughtTracker.LastKillingPlayer = null;

                // Get the attacker from the last hit
                if (__instance.m_lastHit != null)
                {
                    // The attacker may be null even when m_lastHit is set, which the next check
                    // covers.
                    Character attacker = __instance.m_lastHit.GetAttacker();
                    if (attacker != null && attacker.IsPlayer())
                    {
                        // IsPlayer has just returned true, so the cast is expected to give a
                        // Player rather than null.
                        SkadiDraughtTracker.LastKillingPlayer = attacker as Player;
                    }
                }
            }
        }
    }
}
