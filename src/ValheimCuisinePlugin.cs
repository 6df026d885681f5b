/*
 * Sets up the plugin at startup and holds its shared configuration. Awake loads localization,
 * binds the server lock and every tunable value as a BepInEx config entry, and registers the god
 * draught and recipe toggle entries with ServerSync so a server's values reach clients. It then
 * loads the "valheimcuisine" asset bundle and registers each prefab according to the component it
 * carries; item and build piece prefabs also get an int recipe toggle. The Freyr draught helpers
 * turn three comma-separated config strings into lowercase sets on first use and check item names
 * or creature prefab names against them. Harmony patching and the config watcher come last, after
 * every static entry has been bound.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using System.Timers;

namespace ValheimCuisine
{
    [BepInPlugin("BrariTo.ValheimCuisine", "ValheimCuisine", "2.3.6")]
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        // ═══════════════════════════════════════════════════════════════
        // GOD DRAUGHT CONFIGURATION ENTRIES
        // ═══════════════════════════════════════════════════════════════
        public static ConfigEntry<float> VidarrBossDamageMultiplier;
        /// <summary>
        /// Skaði's trophy bonus is in percent (0 to 100), while the Freyr chances below are
        /// fractions (0 to 1). Code that reads these entries has to use the scale of each one.
        /// </summary>
        public static ConfigEntry<float> TrophyDropBonusPercent;
        /// <summary>
        /// A whole number of extra meat items from 0 to 10. At 0 the draught can still be active
        /// but adds no meat.
        /// </summary>
        public static ConfigEntry<int> MeatDropBonus;
        /// <summary>
        /// A fraction from 0 to 1, so the default 0.25 means a 25 percent chance and 1 makes the
        /// bonus certain.
        /// </summary>
        public static ConfigEntry<float> FreyrPickableBonusChance;
        public static ConfigEntry<int> FreyrPickableBonusAmount;
        public static ConfigEntry<float> FreyrCreatureCoinBonusChance;
        public static ConfigEntry<int> FreyrCreatureCoinBonusAmount;
        public static ConfigEntry<float> FreyrChestBonusChance;
        public static ConfigEntry<int> FreyrChestBonusAmount;
        /// <summary>
        /// These three strings feed the cached sets below. Once a set is built, later edits to the
        /// string do not reach the lookups while the cache field stays non-null.
        /// </summary>
        public static ConfigEntry<string> FreyrPickableItems;
        public static ConfigEntry<string> FreyrChestItems;
        public static ConfigEntry<string> FreyrCreatureNames;
        /// <summary>
        /// The range starts at 1, so the multiplier can speed up sailing or leave it unchanged but
        /// never slow it.
        /// </summary>
        public static ConfigEntry<float> NjordrSailingSpeedMultiplier;
        /// <summary>
        /// A fraction of extra damage: 0.25 adds a quarter on top of the power attack's damage.
        /// </summary>
        public static ConfigEntry<float> TorrDraughtPowerAttackBonus;
        /// <summary>
        /// A fraction from 0 to 1, like the Freyr chances, and not a percent.
        /// </summary>
        public static ConfigEntry<float> TorrDraughtLightningChance;
        /// <summary>
        /// Percent from 0 to 100, unlike Tórr's fractions: 25 removes a quarter of the staff's eitr
        /// cost.
        /// </summary>
        public static ConfigEntry<float> FreyjaStaffEitrReduction;
        /// <summary>
        /// The three Idunn entries are flat amounts bound without a value range.
        /// </summary>
        public static ConfigEntry<float> IdunnHealthBonus;
        public static ConfigEntry<float> IdunnStaminaBonus;
        public static ConfigEntry<float> IdunnEitrBonus;
        /// <summary>
        /// A flat spirit damage amount from 0 to 100, not a multiplier.
        /// </summary>
        public static ConfigEntry<float> BaldrSpiritDamageBonus;

        // Localization keys
        private const string LOC_PICKABLE_BONUS = "$vc_freyr_pickable_bonus";
        /// <summary>
        /// Localization tokens start with "$" and are resolved through the localizer that Awake
        /// loads before anything else.
        /// </summary>
        private const string LOC_COINS_BONUS = "$vc_freyr_coins_bonus";
        private const string LOC_CHEST_BONUS = "$vc_freyr_chest_bonus";

        // HashSets for O(1) lookups (cached after first parse)
        private static HashSet<string> _cachedPickableItems;
        /// <summary>
        /// Each cache is null until its getter first runs. Null means "not parsed yet", not "empty
        /// list".
        /// </summary>
        private static HashSet<string> _cachedChestItems;
        private static HashSet<string> _cachedCreaturePrefabs;

        /// <summary>
        /// Binds every god draught entry. BepInEx clamps a value outside an AcceptableValueRange
        /// back into the range, so the ranges here also limit what a hand-edited file can set.
        /// Awake calls this after the lock entry exists, so these synced entries are added to
        /// ConfigSync after its locking entry.
        /// </summary>
        void BindGodDraughtsConfig()
        {
            // Víðarr Draught
            VidarrBossDamageMultiplier = config<float>("Víðarr Mighty Draught", "Boss Damage Multiplier", 1.25f,
                new ConfigDescription("Damage multiplier against bosses when Víðarr Mighty Draught is active. 1.25 = 25% bonus damage.",
                    new AcceptableValueRange<float>(1f, 3f)), synced: true);

            // Skaði Draught
            TrophyDropBonusPercent = config<float>("Skaði Hunting Draught", "Trophy Drop Bonus Percent", 25f,
                new ConfigDescription("Percentage to increase trophy drop chance while Skaði Hunting Draught is active. Example: 25% increases a 5% drop to 30%.",
                    new AcceptableValueRange<float>(0f, 100f)), synced: true);
            // Bound in the same way as the Skaði trophy entry, with a range of 0 to 10.
            MeatDropBonus = config<int>("Skaði’s Hunting Draught", "Meat Drop Bonus Amount", 1,
                new ConfigDescription("Number of extra meat items to drop while Skaði Hunting Draught is active. Example: 1 increases a drop of 2 meat to 3 meat.",
                    new AcceptableValueRange<int>(0, 10)), synced: true);

            // Freyr Draught
            FreyrPickableBonusChance = config<float>("Freyr Draught of Prosperity", "PickableBonusChance", 0.25f,
                new ConfigDescription("Chance to receive bonus items from harvested items (mushrooms, berries, vegetables, seeds, rubies, amber, pearls, coins) (0-1)",
                    new AcceptableValueRange<float>(0f, 1f)), synced: true);
            // ShowRangeAsPercent = false makes the configuration manager show 1 to 10 as plain
            // counts. Because the lower bound is 1, a successful roll always adds at least one
            // item.
            FreyrPickableBonusAmount = config<int>("Freyr Draught of Prosperity", "PickableBonusAmount", 1,
                new ConfigDescription("Amount of bonus items to receive when picking (e.g., 1 = get 1 extra, 2 = get 2 extra, etc.)",
                new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { ShowRangeAsPercent = false }), synced: true);
            // A fraction from 0 to 1; 0.25 means one kill in four on average when compared against
            // a uniform roll.
            FreyrCreatureCoinBonusChance = config<float>("Freyr Draught of Prosperity", "CreatureCoinBonusChance", 0.25f,
                new ConfigDescription("Chance to receive bonus coins from killing trolls, goblins, and other configured creatures (0-1)",
                    new AcceptableValueRange<float>(0f, 1f)), synced: true);
            // A flat number of coins added to the creature's drop, from 1 to 100, with a default
            // of 25.
            FreyrCreatureCoinBonusAmount = config<int>("Freyr Draught of Prosperity", "CreatureCoinBonusAmount", 25,
                new ConfigDescription("Bonus coin amount to add to creature drops. Example: Troll normally drops 8 coins, with value 10 will drop 18 coins total.",
                new AcceptableValueRange<int>(1, 100), new ConfigurationManagerAttributes { ShowRangeAsPercent = false }), synced: true);
            // A fraction from 0 to 1, the same scale as the pickable and creature chances.
            FreyrChestBonusChance = config<float>("Freyr Draught of Prosperity", "ChestBonusChance", 0.25f,
                new ConfigDescription("Chance to receive bonus items from treasure chests (gems, food, and other configured items) (0-1)",
                    new AcceptableValueRange<float>(0f, 1f)), synced: true);
            // A count from 1 to 10, shown as plain numbers for the same reason as the pickable
            // amount.
            FreyrChestBonusAmount = config<int>("Freyr Draught of Prosperity", "ChestBonusAmount", 1,
                new ConfigDescription("Amount of bonus items to add to chest per eligible item (e.g., 1 = add 1 extra, 2 = add 2 extra, etc.)",
                new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { ShowRangeAsPercent = false }), synced: true);
            
            // Names are written lowercase without the "$item_" prefix because IsPickableItem
            // strips that token and lowercases before the lookup. For example, "$item_Ruby"
            // becomes "ruby" and matches the entry "ruby".
            FreyrPickableItems = config<string>("Freyr Draught of Prosperity - Item Lists", "PickableItems",
                "dandelion,thistle,raspberries,blueberries,cloudberries,vineberry,mushroomcommon,mushroomyellow,vc_blueshroom,mushroom_bzerker,jotunpuffs,magecap,smokepuff,carrot,turnip,onion,fiddleheadfern,carrotseeds,turnipseeds,onionseeds,barley,flax,poteitrseeds,kaleseeds,oatseeds,poteitr,kale,oat,dragonegg,blackcore,ruby,amber,amberpearl,silvernecklace,coins,gemstone_blue,gemstone_green,gemstone_red,ancientgemstone_black,ancientgemstone_green,ancientgemstone_orange,ancientgemstone_purple,ancientcoin",
                "Comma-separated list of pickable item names (lowercase, no $item_ prefix). Includes all pickable items. Add items from other mods here for compatibility.",
                synced: true);
            
            // Chest names are checked by exact set membership after the same stripping and
            // lowercasing, so a partial name does not match.
            FreyrChestItems = config<string>("Freyr Draught of Prosperity - Item Lists", "ChestItems",
                "onionseeds,poteitrseeds,kaleseeds,oatseeds,poteitr,kale,oat,ruby,amber,amberpearl,silvernecklace,coins,blackcore,gemstone_blue,gemstone_green,gemstone_red,ancientgemstone_black,ancientgemstone_green,ancientgemstone_orange,ancientgemstone_purple,ancientcoin,boarjerky,vc_smokedbirdmeat,vc_smokednecktail,vc_smokedboarmeat,vc_smokeddeermeat,vc_smokedbearmeat,vc_stockfish,vc_pickledherring,vc_pickledshrooms,vc_pickledentrails,vc_bogbutter,sausages,chicken_egg,mead_stamina_minor,mead_stamina_medium,mead_stamina_lingering,mead_hp_minor,mead_hp_medium,mead_hp_major,mead_hp_lingering,mead_eitr_minor,mead_eitr_lingering,mead_poisonres,mead_frostres,vc_lightningresistmead,barleywine,mead_bzerker,mead_bugrepellent,mead_hasty,mead_lightfoot,mead_strength,mead_swimmer,mead_tamer,mead_tasty,mead_trollpheromones,vc_abyssalphilter,vc_artisansphilter,vc_farmersphilter,vc_fishermansphilter,vc_lumberjacksphilter,vc_minersphilter,vc_shadowphilter,vc_jofurrmixture,vc_ghostextract,vc_lupineextract,vc_mimirdrops,vc_hvergelmirdrops,upgrader_tier0,upgrader_tier1,upgrader_tier2,upgrader_tier3,upgrader_tier4,upgrader_tier5,upgrader_tier6,upgrader_tier7",
                "Comma-separated list of chest item names (lowercase, no $item_ prefix). Includes all item inside chests. Add items from other mods here for compatibility.",
                synced: true);
            // Unlike the item lists, these entries are keywords matched as substrings without
            // regard to case. "Goblin" alone already matches "GoblinArcher" or
            // "GoblinBrute(Clone)", and "Troll" matches any prefab name containing "troll".
            FreyrCreatureNames = config<string>("Freyr Draught of Prosperity - Item Lists", "CreaturePrefabs",
                "Troll,Goblin,GoblinArcher,GoblinBrute,GoblinShaman,Dverger,DvergerAshlands,DvergerMage,DvergerMageFire,DvergerMageIce,DvergerMageSupport,GoblinDeepNorth,DvergerDeepNorth",
                "Comma-separated list of creature prefab names (or keywords) for bonus coin drops. Creatures with prefabs containing these keywords will drop bonus coins. Add creature prefabs from other mods here for compatibility.",
                synced: true);

            // Njörðr Draught
            NjordrSailingSpeedMultiplier = config<float>("Njörðr Draught", "Sailing Speed Multiplier", 1.2f,
                new ConfigDescription("Multiplier for sailing speed when Njörðr Draught is active. Default is 1.2 (20% increase).",
                    new AcceptableValueRange<float>(1f, 10f)), synced: true);

            // Tórr Draught
            TorrDraughtPowerAttackBonus = config<float>("Tórr Draught", "Power Attack Damage Bonus", 0.25f,
                new ConfigDescription("Damage bonus multiplier for power attacks when Tórr Draught effect is active (0.25 = 25% bonus, 1.0 = 100% bonus)",
                    new AcceptableValueRange<float>(0f, 10f)), synced: true);
            // A fraction from 0 to 1. The default 0.5 gives half of all power attacks the
            // lightning roll.
            TorrDraughtLightningChance = config<float>("Tórr Draught", "Summon Lightning Chance", 0.5f,
                new ConfigDescription("Chance for power attacks to trigger lightning AoE (0.75 = 75% chance)", new AcceptableValueRange<float>(0f, 1f)), synced: true);

            // Freyja Draught
            FreyjaStaffEitrReduction = config<float>("Freyja Draught", "Staff Eitr Reduction", 25f,
                new ConfigDescription("Percentage of eitr cost reduction for staff attacks (0-100)",
                    new AcceptableValueRange<float>(0f, 100f)), synced: true);

            // Uses the config overload that takes a plain description string, so no value range is
            // attached.
            IdunnHealthBonus = config("God Draughts", "Idunn Health Bonus", 30f, "Amount of maximum health increased by Idunn's Draught.", synced: true);
            IdunnStaminaBonus = config("God Draughts", "Idunn Stamina Bonus", 30f, "Amount of maximum stamina increased by Idunn's Draught.", synced: true);
            IdunnEitrBonus = config("God Draughts", "Idunn Eitr Bonus", 30f, "Amount of maximum eitr increased by Idunn's Draught.", synced: true);

            // Baldr Draught of Radiance
            BaldrSpiritDamageBonus = config<float>("Baldr Draught of Radiance", "Spirit Damage Bonus", 15f,
                new ConfigDescription("Additional spirit damage dealt to undead and demon creatures while Baldr Draught of Radiance is active.",
                    new AcceptableValueRange<float>(0f, 100f)), synced: true);

            // Receives the same Config file and ConfigSync instance, so the Gullveig entries land
            // in this plugin's file and sync with the rest.
            GullveigDraught.Init(Config, ConfigSync);
        }

        // Method for Freyr Draught effects
        private static bool HasFreyrEffect(Player player)
        {
            // A null player returns false, so callers can pass a player that may not exist yet
            // without a separate check.
            if (player == null) return false;
            // The status effect is found by the stable hash of its name. Valheim's
            // GetStableHashCode gives the same number on every run and machine, unlike
            // string.GetHashCode.
            return player.GetSEMan().HaveStatusEffect("VC_FreyrDraughtEffect".GetStableHashCode());
        }

        // Helper methods to parse configured lists (using cached HashSets for performance)
        static string StripLocalizationToken(string itemName)
        {
            // Null or empty input is returned as it is. An empty name never matches, because
            // ParseConfigList drops empty entries.
            if (string.IsNullOrEmpty(itemName))
                return itemName;

            // "$item_" is six characters long, so "$item_amber" becomes "amber".
            if (itemName.StartsWith("$item_"))
                return itemName.Substring(6);

            // Any other token loses only the leading "$", so "$coins" becomes "coins".
            if (itemName.StartsWith("$"))
                return itemName.Substring(1);

            // Plain prefab names pass through unchanged and are lowercased by the caller.
            return itemName;
        }

        private static HashSet<string> GetPickableItems()
        {
            // The set is built on the first call from whatever FreyrPickableItems holds at that
            // moment.
            if (_cachedPickableItems == null)
            {
                _cachedPickableItems = ParseConfigList(FreyrPickableItems.Value);
            }
            // Later calls return the same instance without parsing again.
            return _cachedPickableItems;
        }

        private static HashSet<string> GetChestItems()
        {
            // Same lazy build as the pickable set, using FreyrChestItems.
            if (_cachedChestItems == null)
            {
                _cachedChestItems = ParseConfigList(FreyrChestItems.Value);
            }
            return _cachedChestItems;
        }

        /// <summary>
        /// Same lazy build again, over the creature keyword list.
        /// </summary>
        private static HashSet<string> GetCreaturePrefabs()
        {
            if (_cachedCreaturePrefabs == null)
            {
                _cachedCreaturePrefabs = ParseConfigList(FreyrCreatureNames.Value);
            }
            return _cachedCreaturePrefabs;
        }

        /// <summary>
        /// Turns a comma-separated config value into a lowercase set that the lookup helpers share.
        /// </summary>
        private static HashSet<string> ParseConfigList(string configValue)
        {
            // Null, empty or whitespace-only input gives an empty set, so every lookup against it
            // is false and no Freyr bonus applies.
            if (string.IsNullOrWhiteSpace(configValue))
                return new HashSet<string>();

            // Trims, drops blanks, then lowercases. For example, " Ruby, ,Amber,ruby" becomes
            // {"ruby","amber"}; the two rubies collapse into one entry. The set uses the default
            // case-sensitive comparer, which is why both the entries and the names checked against
            // them are lowercased.
            return new HashSet<string>(
                configValue.Split(',')
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Select(s => s.ToLower())
            );
        }

        private static bool IsPickableItem(string itemName)
        {
            // Strips the token first and then lowercases, so "$item_MushroomYellow" becomes
            // "mushroomyellow" and matches the list entry.
            string strippedName = StripLocalizationToken(itemName).ToLower();
            // An exact membership test, so "mushroom" does not match "mushroomyellow".
            return GetPickableItems().Contains(strippedName);
        }

        private static bool IsChestItem(string itemName)
        {
            // The same normalization as the pickable check, against the chest set.
            string strippedName = StripLocalizationToken(itemName).ToLower();
            return GetChestItems().Contains(strippedName);
        }

        /// <summary>
        /// Unlike the two item checks, this scans every keyword and tests for a substring, so its
        /// cost grows with the length of the list.
        /// </summary>
        private static bool IsTargetCreature(string prefabName)
        {
            // An empty keyword set makes Any return false, so no creature gets bonus coins.
            HashSet<string> targetCreatures = GetCreaturePrefabs();
            // Keyword matching: the prefab name contains any configured keyword
            return targetCreatures.Any(keyword => prefabName.ToLower().Contains(keyword));
        }

        // Generic recipe toggle helper methods
        private ConfigEntry<int> CreateRecipeToggle(ItemManager.Item item, bool defaultValue = true)
        {
            // The key is built from the prefab name. For example, prefab "vc_Torch" gets the key
            // "vc_Torch_Enabled" in the RecipeToggles section.
            string itemName = item.Prefab.name;
            string configKey = itemName + "_Enabled";
            string description = $"Toggle whether {itemName} is craftable.\n0 = Off\n1 = On";

            // The entry is an int, so the bool default is mapped to 1 for on and 0 for off.
            int defaultInt = defaultValue ? 1 : 0;

            // AcceptableValueList<int>(0, 1) limits the entry to exactly 0 or 1. Order = 100 sets
            // its place in the configuration manager listing.
            ConfigEntry<int> configEntry = Config.Bind(
                "RecipeToggles",
                configKey,
                defaultInt,
                new ConfigDescription(
                    description,
                    new AcceptableValueList<int>(0, 1),
                    new ConfigurationManagerAttributes { Order = 100 }
                )
            );

            // Registering with ConfigSync lets the server's toggle value override each client's
            // local one.
            ConfigSync.AddConfigEntry(configEntry);
            // Awake assigns the returned entry to the item's RecipeIsActive.
            return configEntry;
        }


        /// <summary>
        /// Same shape as the item overload; only the source of the prefab name differs. Both write
        /// into the shared RecipeToggles section.
        /// </summary>
        private ConfigEntry<int> CreateRecipeToggle(PieceManager.BuildPiece piece, bool defaultValue = true)
        {
            string itemName = piece.Prefab.name;  // Note: use .Prefab.name since PieceManager.BuildPiece has Prefab
            string configKey = itemName + "_Enabled";
            string description = $"Toggle whether {itemName} is craftable.\n0 = Off\n1 = On";

            int defaultInt = defaultValue ? 1 : 0;

            ConfigEntry<int> configEntry = Config.Bind(
                "RecipeToggles",
                configKey,
                defaultInt,
                new ConfigDescription(
                    description,
                    new AcceptableValueList<int>(0, 1),
                    new ConfigurationManagerAttributes { Order = 100 }
                )
            );

            // Synced in the same way as item toggles, so a server decides which build pieces are
            // craftable.
            ConfigSync.AddConfigEntry(configEntry);
            return configEntry;
        }
        /// <summary>
        /// The BepInPlugin attribute repeats the name, author and version as literals, so a version
        /// change must be made in both places.
        /// </summary>
        internal const string ModName = "ValheimCuisine";
        internal const string ModVersion = "2.3.6";
        internal const string Author = "BrariTo";
        /// <summary>
        /// Joins Author and ModName with a dot, the same id the BepInPlugin attribute declares.
        /// </summary>
        private const string ModGUID = Author + "." + ModName;
        /// <summary>
        /// BepInEx names a plugin's config file after its GUID, so this is the file the Config
        /// entries are written to.
        /// </summary>
        private static string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Joins the BepInEx config folder and the file name with the platform's directory
        /// separator.
        /// </summary>
        private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
        internal static string ConnectionError = "";
        /// <summary>
        /// A log source named after the mod, shared through this public static field.
        /// </summary>
        public static readonly ManualLogSource ValheimCuisineLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
        /// <summary>
        /// CurrentVersion and MinimumRequiredVersion are both ModVersion, so a peer reporting an
        /// older version does not meet the minimum. DisplayName is the name ServerSync shows for
        /// this mod.
        /// </summary>
        private static readonly ConfigSync ConfigSync = new(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

        private System.Timers.Timer configReloadTimer;
        private const double ConfigReloadDelay = 2000;
        private static bool conversionReloadPending = false;
        private FileSystemWatcher? configWatcher;

        // Define normal Greydwarf drop by default rate
        private static ConfigEntry<float> greydwarfDropChance;
        /// <summary>
        /// Min and max are whole item counts. The matching chance entry is in percent from 0 to
        /// 100.
        /// </summary>
        private static ConfigEntry<int> greydwarfDropMin;
        private static ConfigEntry<int> greydwarfDropMax;

        // Greydwarf Elite drop by default rate
        private static ConfigEntry<float> greydwarfEliteDropChance;
        /// <summary>
        /// The Brute's counts, bound with defaults of 1 and 3.
        /// </summary>
        private static ConfigEntry<int> greydwarfEliteDropMin;
        private static ConfigEntry<int> greydwarfEliteDropMax;

        // Grey Wizen specific drop by default rate
        private static ConfigEntry<float> greydwarfShamanDropChance;
        /// <summary>
        /// The Shaman's counts, also with defaults of 1 and 3.
        /// </summary>
        private static ConfigEntry<int> greydwarfShamanDropMin;
        private static ConfigEntry<int> greydwarfShamanDropMax;

        /// <summary>
        /// A flat amount of health for each kill.
        /// </summary>
        public static ConfigEntry<float> GroaElixirHealthOnKill;

        // Fuling reduces Eitr cost of staffs by a certain amount
        public static ConfigEntry<float> FulingStaffEitrReduction;

        // ═══════════════════════════════════════════════════════════════
        // BERSERKR ROAR CONFIGURATION
        // ═══════════════════════════════════════════════════════════════
        public static ConfigEntry<KeyCode> BerserkRoarActivationKey;
        /// <summary>
        /// Durations are in seconds and the percentages are on a 0 to 100 scale. None of the roar
        /// entries is bound with a value range.
        /// </summary>
        public static ConfigEntry<float> BerserkRoarCooldown;
        public static ConfigEntry<float> BerserkRoarBoostDuration;
        public static ConfigEntry<float> BerserkRoarStaggerRadius;
        public static ConfigEntry<float> BerserkRoarStaggerDuration;
        public static ConfigEntry<float> BerserkRoarTauntRadius;
        /// <summary>
        /// Percent of missing health, so 50 adds half of the health the player has lost.
        /// </summary>
        public static ConfigEntry<float> BerserkRoarMissingHealthDamagePercent;
        public static ConfigEntry<float> BerserkRoarAdrenalineBonusPercent;
        public static ConfigEntry<float> BerserkRoarKillHealAmount;
        /// <summary>
        /// Percent less attack stamina, with a default of 25.
        /// </summary>
        public static ConfigEntry<float> BerserkRoarStaminaReductionPercent;

        // ═══════════════════════════════════════════════════════════════
        // FULING CHANNELING CONFIGURATION
        // ═══════════════════════════════════════════════════════════════
        public static ConfigEntry<float> FulingInfusionEitrBonus;

        // SVALINN (AOE Cavalry)
        public static ConfigEntry<bool> SvalinnAuraEnabled;
        /// <summary>
        /// Radius and per-tick damage bounds for the Svalinn aura. The scaling percent is the
        /// amount reached at Elemental Magic level 100.
        /// </summary>
        public static ConfigEntry<float> SvalinnAuraRadius;
        public static ConfigEntry<float> SvalinnAuraMinDamage;
        public static ConfigEntry<float> SvalinnAuraMaxDamage;
        /// <summary>
        /// Percent at skill level 100, with a default of 50.
        /// </summary>
        public static ConfigEntry<float> SvalinnAuraSkillScalingPercent;

        // SHAMAGAN (AoE Poison)
        public static ConfigEntry<bool> ShamanAuraEnabled;
        /// <summary>
        /// The Fuling aura uses the same layout as Svalinn's, with lower default damage of 3 to 8.
        /// </summary>
        public static ConfigEntry<float> ShamanAuraRadius;
        public static ConfigEntry<float> ShamanAuraMinDamage;
        public static ConfigEntry<float> ShamanAuraMaxDamage;
        public static ConfigEntry<float> ShamanAuraSkillScalingPercent;
        
        // Cooldown duration after interacting with a pickable
        public static ConfigEntry<float> CooldownDuration;
        /// <summary>
        /// Milk given per milking, as a whole count with a default of 5.
        /// </summary>
        public static ConfigEntry<int> MilkAmount; // Config entry for milk amount from a Lox
        /// <summary>
        /// When on, a Lox gives milk only after it has been pregnant.
        /// </summary>
        public static ConfigEntry<bool> RequireBreeding;
        /// <summary>
        /// A KeyboardShortcut holds a main key plus modifiers; the default is E with LeftShift.
        /// </summary>
        public static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> MilkingKey;

        // Smokehouse overcook and multi-fuel control for recipes
        public static ConfigEntry<string> SmokehouseNoOvercookPrefabs;
        /// <summary>
        /// Each of these is a comma-separated list of prefab names bound in Awake.
        /// </summary>
        public static ConfigEntry<string> SmokehouseMultiFuelPrefabs;
        public static ConfigEntry<string> SmokehouseAllowedFuels;
        /// <summary>
        /// Stations in this list cook without fire or fuel.
        /// </summary>
        public static ConfigEntry<string> PassiveCookingPrefabs;

        // Hollowed Logs Configuration
        public static ConfigEntry<bool> HollowedTree1CanSpawn;
        public static ConfigEntry<bool> HollowedTree2CanSpawn;


        // ═══════════════════════════════════════════════════════════════
        // CREATURE BOMBS CONFIGURATION
        // ═══════════════════════════════════════════════════════════════
        public static ConfigEntry<bool> EnableCreatureBombs;
        /// <summary>
        /// The ring radius is limited to 0 to 10. At 0 every creature appears at the same point.
        /// </summary>
        public static ConfigEntry<float> BombSpawnRadius;
        public static ConfigEntry<bool> BombSpawnRandomRotation;

        // Niflheim Bomb
        public static ConfigEntry<string> NiflheimrBombCreatures;
        /// <summary>
        /// Each bomb pairs a creature string in the form Prefab:Count[:Level] with a flag that
        /// rolls each level from 1 up to the one given.
        /// </summary>
        public static ConfigEntry<bool> NiflheimrBombRandomizeLevels;

        // Bloodmoon Bomb
        public static ConfigEntry<string> BloodmoonBombCreatures;
        public static ConfigEntry<bool> BloodmoonBombRandomizeLevels;

        // Horde Bomb
        public static ConfigEntry<string> HordeBombCreatures;
        public static ConfigEntry<bool> HordeBombRandomizeLevels;

        // Custom Bomb
        public static ConfigEntry<string> CustomBombCreatures;
        public static ConfigEntry<bool> CustomBombRandomizeLevels;

        // ═══════════════════════════════════════════════════════════════
        // GRIMPY'S COPPER TRADER CONFIGURATION
        // ═══════════════════════════════════════════════════════════════
        public static ConfigEntry<float> GrimpyBoxConversionTime;        // Seconds between two conversions
        /// <summary>
        /// Each entry is ItemName:Required:Produced, so "Copper:20:1" takes 20 Copper for each 1
        /// item produced.
        /// </summary>
        public static ConfigEntry<string> GrimpyBoxConversionItems;      // Items Grimpy converts (format: "Item:Required:Produced,Item:Required:Produced")
        
        /// <summary>
        /// Filled by ParseGrimpyBoxConversionItems at startup and again each time the item list
        /// setting changes.
        /// </summary>
        private static Dictionary<string, GrimpyBoxConversionData> grimpyBoxConversionDict;

        // ═══════════════════════════════════════════════════════════════
        // FREYDIS GREYDWARF PICKABLES CONFIGURATION
        // ═══════════════════════════════════════════════════════════════
        public static ConfigEntry<float> FreydisCooldownTime;            // Cooldown between pickable uses (default 60 seconds)
        /// <summary>
        /// The maximum number of stored collections, as a whole count with a default of 5.
        /// </summary>
        public static ConfigEntry<int> FreydisMaxStoredCollections;      // Maximum stored collections (default 5)
        /// <summary>
        /// The double and triple chances are percents from 0 to 100, not fractions like the Freyr
        /// chances.
        /// </summary>
        public static ConfigEntry<float> FreydisDoubleDropChance;        // Chance for double drops (default 15, in percent)
        public static ConfigEntry<float> FreydisTripleDropChance;        // Chance for triple drops (default 5, in percent)
        /// <summary>
        /// Each entry is ItemName:Min:Max:Weight. The default weights 40, 30 and 30 add up to 100.
        /// </summary>
        public static ConfigEntry<string> FreydisDropTable;              // Drop table for normal Greydwarf pickables
        /// <summary>
        /// The Deep North table uses the same format, with two entries of weight 50 each.
        /// </summary>
        public static ConfigEntry<string> FreydisDeepNorthDropTable;     // Drop table for DeepNorth Greydwarf pickables

        // ═══════════════════════════════════════════════════════════════
        // COOKING CONVERSION RECIPES - Configurable via config file
        // Format: "Input1:Output1:Amount1:Time,Input2:Output2:Amount2:Time"
        // Example: "Entrails:CookedEntrails:1:30,Eyes:CookedEyes:2:25"
        // ═══════════════════════════════════════════════════════════════
        
        private static Dictionary<string, ConversionData> DefaultCookingStationConversions = new Dictionary<string, ConversionData>
        {
            { "Entrails", new ConversionData(outputName: "CookedEntrails", amount: 3, conversionTime: 120) },
            { "Eyes", new ConversionData(outputName: "CookedEyes", amount: 3, conversionTime: 15) },
            { "KegRyeUncooked", new ConversionData(outputName: "vc_KegRye", amount: 1, conversionTime: 60) },
            { "Hematogen", new ConversionData(outputName: "vc_IngestibleHematogen", amount: 1, conversionTime: 60) },
            { "Mead", new ConversionData(outputName: "vc_IngestibleHematogen", amount: 1, conversionTime: 60) },
        };

        /// <summary>
        /// Each default table maps an input prefab name to its output, amount and conversion time.
        /// The collection initializer calls Add, so a repeated key would throw when the class is
        /// initialized; each input may appear only once per table. The iron station converts the
        /// same inputs as the plain one, faster and with more output: Entrails take 60 instead of
        /// 120 and give 4 instead of 3.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultIronCookingStationConversions = new Dictionary<string, ConversionData>
        {
            { "Entrails", new ConversionData(outputName: "CookedEntrails", amount: 4, conversionTime: 60) },
            { "Eyes", new ConversionData(outputName: "CookedEyes", amount: 4, conversionTime: 10) }
        };

        /// <summary>
        /// Oven defaults, in the same time units as the cooking station entries.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultOvenConversions = new Dictionary<string, ConversionData>
        {
            { "CarrotSeeds", new ConversionData(outputName: "Carrot", amount: 1, conversionTime: 20) },
            { "TurnipSeeds", new ConversionData(outputName: "Turnip", amount: 1, conversionTime: 20) },
            { "Flax", new ConversionData(outputName: "LinothThread", amount: 1, conversionTime: 10) },
            { "Root", new ConversionData(outputName: "vc_Torch", amount: 2, conversionTime: 10) },
            { "CookedBoarMeat", new ConversionData(outputName: "FishSmall", amount: 2, conversionTime: 15) },
            { "CookedDeerMeat", new ConversionData(outputName: "FishSmall", amount: 2, conversionTime: 15) },
            { "CookedWolfMeat", new ConversionData(outputName: "FishSmall", amount: 2, conversionTime: 15) },
            { "CookedLoxMeat", new ConversionData(outputName: "FishMedium", amount: 2, conversionTime: 20) },
            { "CookedBearMeat", new ConversionData(outputName: "FishMedium", amount: 1, conversionTime: 20) },
            { "Wheat", new ConversionData(outputName: "Barley", amount: 1, conversionTime: 15) },
        };

        /// <summary>
        /// 2 × 24 × 60 × 60.0f evaluates to 172800, the number of seconds in two days, given as a
        /// float.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultFermenterConversions = new Dictionary<string, ConversionData>
        {
            { "Turnip", new ConversionData(outputName: "Gutalock", amount: 1, conversionTime: 2 * 24 * 60 * 60.0f) },
            { "Carrot", new ConversionData(outputName: "Madumelk", amount: 1, conversionTime: 2 * 24 * 60 * 60.0f) },
        };

        /// <summary>
        /// The wood smokehouse defaults all take 30. Small and medium fish give 2 items each, and
        /// cooked meats give 1.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultSmokehouseWoodConversions = new Dictionary<string, ConversionData>
        {
            { "FishSmall", new ConversionData(outputName: "vc_SmokedBirdMeat", amount: 2, conversionTime: 30) },
            { "FishMedium", new ConversionData(outputName: "vc_SmokedNeckTail", amount: 2, conversionTime: 30) },
            { "CookedBoarMeat", new ConversionData(outputName: "vc_SmokedBoarMeat", amount: 1, conversionTime: 30) },
            { "CookedDeerMeat", new ConversionData(outputName: "vc_SmokedDeerMeat", amount: 1, conversionTime: 30) },
            { "CookedBearMeat", new ConversionData(outputName: "vc_SmokedBearMeat", amount: 1, conversionTime: 30) }
        };

        /// <summary>
        /// The stone smokehouse has one default input.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultSmokehouseStoneConversions = new Dictionary<string, ConversionData>
        {
            { "Hematogen", new ConversionData(outputName: "vc_BergmansHematogen", amount: 1, conversionTime: 15) }
        };

        /// <summary>
        /// 10 × 24 × 60 × 60 = 864000 and 7 × 24 × 60 × 60 = 604800: ten and seven days written in
        /// seconds.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultDryingRack1Conversions = new Dictionary<string, ConversionData>
        {
            { "FishMedium", new ConversionData(outputName: "vc_stockfish", amount: 1, conversionTime: 10 * 24 * 60 * 60.0f) },
            { "FishSmall", new ConversionData(outputName: "vc_herring", amount: 1, conversionTime: 7 * 24 * 60 * 60.0f) }
        };

        /// <summary>
        /// 3 × 24 × 60 × 60 = 259200, three days in seconds, for both inputs.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultDryingRack2Conversions = new Dictionary<string, ConversionData>
        {
            { "vc_stockfish", new ConversionData(outputName: "vc_pickledherring", amount: 1, conversionTime: 3 * 24 * 60 * 60.0f) },
            { "vc_herring", new ConversionData(outputName: "vc_pickledherring", amount: 1, conversionTime: 3 * 24 * 60 * 60.0f) }
        };

        /// <summary>
        /// Mushrooms take 604800 (seven days) for 2 jars, and entrails take 864000 (ten days) for
        /// 1.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultFoodBarrel1Conversions = new Dictionary<string, ConversionData>
        {
            { "Mushroom", new ConversionData(outputName: "vc_pickledshrooms", amount: 2, conversionTime: 7 * 24 * 60 * 60.0f) },
            { "MushroomYellow", new ConversionData(outputName: "vc_pickledshrooms", amount: 2, conversionTime: 7 * 24 * 60 * 60.0f) },
            { "entrails_humanoid", new ConversionData(outputName: "vc_pickledentrails", amount: 1, conversionTime: 10 * 24 * 60 * 60.0f) },
            { "entrails_quadruped", new ConversionData(outputName: "vc_pickledentrails", amount: 1, conversionTime: 10 * 24 * 60 * 60.0f) }
        };

        /// <summary>
        /// These times are plain numbers, 60 and 120, rather than day products.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultFoodBarrel2Conversions = new Dictionary<string, ConversionData>
        {
            { "Honey", new ConversionData(outputName: "vc_BogButter", amount: 1, conversionTime: 60.0f) },
            { "Blood", new ConversionData(outputName: "vc_IngestibleHematogen", amount: 2, conversionTime: 60.0f) },
            { "vc_Tallow", new ConversionData(outputName: "vc_BogButter", amount: 1, conversionTime: 120.0f) }
        };

        /// <summary>
        /// Two days in seconds (172800) for 2 jellies.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultLegendFermenterConversions = new Dictionary<string, ConversionData>
        {
            { "RoyalJelly", new ConversionData(outputName: "vc_LegendaryRoyalJelly", amount: 2, conversionTime: 2 * 24 * 60 * 60.0f) }
        };

        /// <summary>
        /// Every cauldron default takes 120 and gives 1 item.
        /// </summary>
        private static Dictionary<string, ConversionData> DefaultDvergrCauldronConversions = new Dictionary<string, ConversionData>
        {
            { "CookedBarnacles", new ConversionData(outputName: "vc_ObsidianSalt", amount: 1, conversionTime: 120.0f) },
            { "CookedAbysswormMeat", new ConversionData(outputName: "vc_IronSalt", amount: 1, conversionTime: 120.0f) },
            { "CookedCoralSnakeMeat", new ConversionData(outputName: "vc_ToxicSalt", amount: 1, conversionTime: 120.0f) },
            { "CookedSurtlingMeat", new ConversionData(outputName: "vc_FieryMorel", amount: 1, conversionTime: 120.0f) }
        };

        // Configuration entries
        public static ConfigEntry<string> CookingStationConversions;
        /// <summary>
        /// Each string entry pairs with the default table of the same station and uses the format
        /// shown in the header comment.
        /// </summary>
        public static ConfigEntry<string> CookingStationIronConversions;
        public static ConfigEntry<string> OvenConversions;
        public static ConfigEntry<string> FermenterConversions;
        public static ConfigEntry<string> SmokehouseWoodConversions;
        public static ConfigEntry<string> SmokehouseStoneConversions;
        public static ConfigEntry<string> DryingRack1Conversions;
        public static ConfigEntry<string> DryingRack2Conversions;
        public static ConfigEntry<string> FoodBarrel1Conversions;
        public static ConfigEntry<string> FoodBarrel2Conversions;
        public static ConfigEntry<string> LegendFermenterConversions;
        
        /// <summary>
        /// The cauldron's entry is bound alongside the other station strings.
        /// </summary>
        public static ConfigEntry<string> DvergrCauldronConversions;

        /// <summary>
        /// Fermentation times in seconds. All four default to 2400, which is 40 minutes.
        /// </summary>
        public static ConfigEntry<float> VanillaFermenterTime;
        public static ConfigEntry<float> LegendFermenterTime;
        public static ConfigEntry<float> FoodBarrel1Time;
        public static ConfigEntry<float> FoodBarrel2Time;

        #region ConfigOptions
        /// <summary>
        /// Set to null! only to satisfy nullable checks; Awake assigns it before anything else is
        /// bound.
        /// </summary>
        private static ConfigEntry<Toggle> _serverConfigLocked = null!;
        #endregion

        private void Awake()
        {
            // Loaded first so that the "$" tokens used by items and messages can be resolved by
            // the time prefabs are registered.
            LocalizationManager.Localizer.Load();

            // The lock entry is created before any other entry.
            _serverConfigLocked = config("1 - General", "Lock Configuration", Toggle.On,
                "If on, the configuration is locked and can be changed by server admins only.");
            // AddLockingConfigEntry makes this toggle control whether non-admins may change synced
            // values. Its return value is discarded.
            _ = ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

            // God draught and conversion entries are bound before the rest, so later steps that
            // read them find them set.
            BindGodDraughtsConfig();
            ConfigureConversions();

            // Chance is a percent from 0 to 100 per the range. The min and max below are item
            // counts.
            greydwarfDropChance = config("Greydwarf Mushroom Drops", "Greydwarf Drop Chance", 25f,
                new ConfigDescription("Chance (0-100) that a Greydwarf drops blue mushrooms at night.", new AcceptableValueRange<float>(0f, 100f)));
            greydwarfDropMin = config("Greydwarf Mushroom Drops", "Greydwarf Drop Min", 1, "Minimum blue mushrooms dropped by a Greydwarf.");
            greydwarfDropMax = config("Greydwarf Mushroom Drops", "Greydwarf Drop Max", 2, "Maximum blue mushrooms dropped by a Greydwarf.");
            greydwarfEliteDropChance = config("Greydwarf Mushroom Drops", "Greydwarf Brute Drop Chance", 50f,
                new ConfigDescription("Chance (0-100) that a Greydwarf Brute drops blue mushrooms at night.", new AcceptableValueRange<float>(0f, 100f)));
            greydwarfEliteDropMin = config("Greydwarf Mushroom Drops", "Greydwarf Brute Drop Min", 1, "Minimum blue mushrooms dropped by a Greydwarf Brute.");
            greydwarfEliteDropMax = config("Greydwarf Mushroom Drops", "Greydwarf Brute Drop Max", 3, "Maximum blue mushrooms dropped by a Greydwarf Brute.");
            greydwarfShamanDropChance = config("Greydwarf Mushroom Drops", "Greydwarf Shaman Drop Chance", 50f,
                new ConfigDescription("Chance (0-100) that a Greydwarf Shaman drops blue mushrooms at night.", new AcceptableValueRange<float>(0f, 100f)));
            greydwarfShamanDropMin = config("Greydwarf Mushroom Drops", "Greydwarf Shaman Drop Min", 1, "Minimum blue mushrooms dropped by a Greydwarf Shaman.");
            greydwarfShamanDropMax = config("Greydwarf Mushroom Drops", "Greydwarf Shaman Drop Max", 3, "Maximum blue mushrooms dropped by a Greydwarf Shaman.");

            // A flat amount of health for each kill.
            GroaElixirHealthOnKill = config("Groa Elixir", "Groa Elixir Health On Kill", 10f, "Health restored for each kill while the Groa elixir is active.");
            FulingStaffEitrReduction = config("Fuling Gutfire Brew", "Staff Eitr Reduction", 15f,
                new ConfigDescription("Percentage of eitr cost reduction for staff attacks (0-100)", new AcceptableValueRange<float>(0f, 100f)));
            FulingInfusionEitrBonus = config("Fuling Infusion", "Eitr Bonus", 50f, "Maximum eitr added while the Fuling Infusion is active.");

            // Unlike the god draught entries, which pass synced: true, this key binding passes
            // false in that trailing position.
            BerserkRoarActivationKey = config("Hamask Berserker Roar", "Roar Key", KeyCode.G, "Key that triggers the Hamask roar while the elixir is active.", false);
            BerserkRoarCooldown = config("Hamask Berserker Roar", "Cooldown", 300f, "Seconds before the roar can be used again.");
            BerserkRoarBoostDuration = config("Hamask Berserker Roar", "Boost Duration", 30f, "Seconds the roar's damage boost lasts.");
            BerserkRoarStaggerRadius = config("Hamask Berserker Roar", "Stagger Radius", 8f, "Radius in which enemies are staggered by the roar.");
            BerserkRoarStaggerDuration = config("Hamask Berserker Roar", "Stagger Duration", 3f, "Seconds the stagger debuff lasts.");
            BerserkRoarTauntRadius = config("Hamask Berserker Roar", "Taunt Radius", 20f, "Radius in which enemies are taunted by the roar.");
            BerserkRoarMissingHealthDamagePercent = config("Hamask Berserker Roar", "Missing Health Damage Percent", 50f, "Percent of missing health added as damage while the elixir is active.");
            BerserkRoarAdrenalineBonusPercent = config("Hamask Berserker Roar", "Adrenaline Bonus Percent", 50f, "Percent adrenaline gain bonus during the boost.");
            BerserkRoarKillHealAmount = config("Hamask Berserker Roar", "Kill Heal Amount", 10f, "Health restored for each kill while the elixir is active.");
            // The last roar entry, in percent.
            BerserkRoarStaminaReductionPercent = config("Hamask Berserker Roar", "Stamina Reduction Percent", 25f, "Percent less attack stamina used during the boost.");

            // Svalinn's toggle, radius and damage bounds, followed by the same set for the Fuling
            // aura.
            SvalinnAuraEnabled = config("Svalinn Shield Aura", "Enabled", true, "Damage nearby enemies while the Svalinn shield holds.");
            SvalinnAuraRadius = config("Svalinn Shield Aura", "Radius", 5f, "Aura radius.");
            SvalinnAuraMinDamage = config("Svalinn Shield Aura", "Min Damage", 5f, "Minimum damage per tick.");
            SvalinnAuraMaxDamage = config("Svalinn Shield Aura", "Max Damage", 10f, "Maximum damage per tick.");
            SvalinnAuraSkillScalingPercent = config("Svalinn Shield Aura", "Skill Scaling Percent", 50f, "Damage scaling by Elemental Magic skill, in percent at level 100.");
            ShamanAuraEnabled = config("Fuling Shield Aura", "Enabled", true, "Damage nearby enemies while the Fuling shield holds.");
            ShamanAuraRadius = config("Fuling Shield Aura", "Radius", 5f, "Aura radius.");
            ShamanAuraMinDamage = config("Fuling Shield Aura", "Min Damage", 3f, "Minimum damage per tick.");
            ShamanAuraMaxDamage = config("Fuling Shield Aura", "Max Damage", 8f, "Maximum damage per tick.");
            ShamanAuraSkillScalingPercent = config("Fuling Shield Aura", "Skill Scaling Percent", 50f, "Damage scaling by Elemental Magic skill, in percent at level 100.");

            // 1800 seconds is 30 minutes between milkings.
            CooldownDuration = config("Lox Milking", "Cooldown Duration", 1800f, "Seconds before a Lox can be milked again.");
            MilkAmount = config("Lox Milking", "Milk Amount", 5, "Milk given per milking.");
            RequireBreeding = config("Lox Milking", "Require Breeding", true, "If on, a Lox gives milk only after it has been pregnant.");
            // AcceptableShortcuts is the value limit for a KeyboardShortcut entry. The trailing
            // false matches the roar key's binding.
            MilkingKey = config("Lox Milking", "Milking Key", new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift),
                new ConfigDescription("Shortcut to milk a tamed Lox while holding the milking bucket.", new AcceptableShortcuts()), false);

            // All four cooking station entries are comma-separated prefab name lists.
            SmokehouseNoOvercookPrefabs = config("Cooking Stations", "No Overcook Prefabs", "VC_SmokehouseWood,VC_SmokehouseStone,VC_DryingHook,VC_DryingRack",
                "Comma-separated cooking station prefabs whose food never burns.");
            SmokehouseMultiFuelPrefabs = config("Cooking Stations", "Multi Fuel Prefabs", "VC_SmokehouseWood,VC_SmokehouseStone",
                "Comma-separated cooking station prefabs that accept any of the allowed fuels.");
            SmokehouseAllowedFuels = config("Cooking Stations", "Allowed Fuels", "Wood,FineWood,RoundLog,ElderBark,YggdrasilWood",
                "Comma-separated fuel item prefabs accepted by the multi-fuel stations.");
            PassiveCookingPrefabs = config("Cooking Stations", "Passive Cooking Prefabs", "VC_DryingHook,VC_DryingRack",
                "Comma-separated cooking station prefabs that cook without fire or fuel.");

            EnableCreatureBombs = config("Creature Bombs", "Enable Creature Bombs", true, "If on, creature bombs spawn their creatures where they land.");
            // The spawn radius is limited to 0 to 10, the same as its field.
            BombSpawnRadius = config("Creature Bombs", "Spawn Radius", 2.5f,
                new ConfigDescription("Radius of the ring the creatures spawn in.", new AcceptableValueRange<float>(0f, 10f)));
            BombSpawnRandomRotation = config("Creature Bombs", "Random Rotation", true, "If on, spawned creatures face a random direction.");
            // "Wolf:2:2" is two wolves at level 2, and "Fenring:1" gives only a count.
            NiflheimrBombCreatures = config("Creature Bombs", "Niflheimr Bomb Creatures", "Wolf:2:2,Fenring:1", "Creatures as Prefab:Count[:Level] (level 1-3), comma-separated.");
            NiflheimrBombRandomizeLevels = config("Creature Bombs", "Niflheimr Bomb Randomize Levels", true, "If on, each creature's level is rolled from 1 up to its level.");
            BloodmoonBombCreatures = config("Creature Bombs", "Bloodmoon Bomb Creatures", "Skeleton:3,Ghost:1", "Creatures as Prefab:Count[:Level] (level 1-3), comma-separated.");
            BloodmoonBombRandomizeLevels = config("Creature Bombs", "Bloodmoon Bomb Randomize Levels", true, "If on, each creature's level is rolled from 1 up to its level.");
            HordeBombCreatures = config("Creature Bombs", "Horde Bomb Creatures", "Greydwarf:4,Greydwarf_Elite:1", "Creatures as Prefab:Count[:Level] (level 1-3), comma-separated.");
            HordeBombRandomizeLevels = config("Creature Bombs", "Horde Bomb Randomize Levels", true, "If on, each creature's level is rolled from 1 up to its level.");
            CustomBombCreatures = config("Creature Bombs", "Custom Bomb Creatures", "Boar:3", "Creatures as Prefab:Count[:Level] (level 1-3), comma-separated.");
            CustomBombRandomizeLevels = config("Creature Bombs", "Custom Bomb Randomize Levels", true, "If on, each creature's level is rolled from 1 up to its level.");

            GrimpyBoxConversionTime = config("Grimpy's Box", "Conversion Time", 60f, "Seconds between two conversions.");
            GrimpyBoxConversionItems = config("Grimpy's Box", "Conversion Items", "Copper:20:1,Tin:20:1,Bronze:10:1",
                "Items Grimpy converts to Ectoplasm, as ItemName:Required:Produced, comma-separated.");
            // SettingChanged fires when the value changes, not when it is bound, so this handler
            // covers later edits only.
            GrimpyBoxConversionItems.SettingChanged += (_, _) => ParseGrimpyBoxConversionItems();
            // A change to the conversion time tells GrimpyBoxConverter to update its rate.
            GrimpyBoxConversionTime.SettingChanged += (_, _) => GrimpyBoxConverter.UpdateConversionRate();
            // The explicit parse fills the dictionary from the value read at startup, which the
            // handler above would not do.
            ParseGrimpyBoxConversionItems();

            // Seconds needed to store one collection at the shrine.
            FreydisCooldownTime = config("Freydis Shrine", "Seconds Per Collection", 60f, "Seconds the shrine needs to store one collection.");
            FreydisMaxStoredCollections = config("Freydis Shrine", "Max Stored Collections", 5, "Most collections the shrine stores.");
            FreydisDoubleDropChance = config("Freydis Shrine", "Double Drop Chance", 15f,
                new ConfigDescription("Chance (0-100) for a double drop.", new AcceptableValueRange<float>(0f, 100f)));
            FreydisTripleDropChance = config("Freydis Shrine", "Triple Drop Chance", 5f,
                new ConfigDescription("Chance (0-100) for a triple drop.", new AcceptableValueRange<float>(0f, 100f)));
            // "Resin:1:3:40" means 1 to 3 Resin with weight 40.
            FreydisDropTable = config("Freydis Shrine", "Drop Table", "Resin:1:3:40,GreydwarfEye:1:2:30,Wood:2:5:30",
                "Drops as ItemName:Min:Max:Weight, comma-separated.");
            FreydisDeepNorthDropTable = config("Freydis Shrine", "Deep North Drop Table", "Resin:2:4:50,FreezeGland:1:2:50",
                "Deep North drops as ItemName:Min:Max:Weight, comma-separated.");

            // All four fermentation times default to 2400 seconds.
            VanillaFermenterTime = config("Fermentation Times", "Fermenter", 2400f, "Fermentation time of the vanilla fermenter, in seconds.");
            LegendFermenterTime = config("Fermentation Times", "Great Fermenter", 2400f, "Fermentation time of the Great Fermenter, in seconds.");
            FoodBarrel1Time = config("Fermentation Times", "Food Fermenter", 2400f, "Fermentation time of the Food Fermenter, in seconds.");
            FoodBarrel2Time = config("Fermentation Times", "Ashwood Food Fermenter", 2400f, "Fermentation time of the Ashwood Food Fermenter, in seconds.");

            // These systems bind their own entries into the same file and sync object.
            CultivatorSoils.Init(Config, ConfigSync);
            RanEmbraceSerpents.Init(Config, ConfigSync);

            // Registers the bundle named "valheimcuisine" from the "assets" folder with the item
            // manager.
            AssetBundle bundle = ItemManager.PrefabManager.RegisterAssetBundle("valheimcuisine", "assets");
            // Every GameObject in the bundle goes through exactly one of the four branches below.
            foreach (GameObject prefab in bundle.LoadAllAssets<GameObject>())
            {
                // The order of the checks decides the branch. A prefab with both ItemDrop and
                // Piece is registered only as an item, and one with a Piece and a Location only as
                // a piece.
                if (prefab.GetComponent<ItemDrop>() != null)
                {
                    ItemManager.Item item = new ItemManager.Item(bundle, prefab.name);
                    // Each item recipe gets its own synced 0 or 1 toggle.
                    item.RecipeIsActive = CreateRecipeToggle(item);
                }
                else if (prefab.GetComponent<Piece>() != null)
                {
                    PieceManager.BuildPiece piece = new PieceManager.BuildPiece(bundle, prefab.name);
                    // Build pieces get the same kind of toggle through the piece overload.
                    piece.RecipeIsActive = CreateRecipeToggle(piece);
                    // Prefabs carrying a Plant are added to the Cultivator's build list, so they
                    // are placed with the cultivator.
                    if (prefab.GetComponent<Plant>() != null) piece.Tool.Add("Cultivator");
                    // GetComponentsInChildren<Transform>(true) includes the root and inactive
                    // children, so a hidden "QuernTop" child still causes QuernSpin to be
                    // attached. The name must match exactly.
                    if (prefab.GetComponentsInChildren<Transform>(true).Any(t => t.name == "QuernTop")) QuernSpin.Attach(piece.Prefab);
                }
                else if (prefab.GetComponent<Location>() != null)
                {
                    // Location prefabs are handed to LocationNetViewFix and get no recipe.
                    LocationNetViewFix.Track(prefab);
                }
                else
                {
                    // Any other prefab is registered as a plain prefab with no recipe or toggle.
                    ItemManager.PrefabManager.RegisterPrefab(bundle, prefab.name);
                }
            }
            // Audio setup takes the loaded bundle, so it must come after the bundle is registered.
            ModAudio.Initialize(bundle);

            // The butcher table configs bind into the same file and sync object.
            ButcherTableEntrailsConfig.Init(Config, ConfigSync);
            ButcherTableBoneFragmentsConfig.Init(Config, ConfigSync);
            // The cooking station patches are initialized before Harmony patches are applied.
            CookingStationPatches.Initialize();

            // Applies every Harmony patch in the assembly. Because every entry above is bound
            // first, patched methods that read these statics do not find a null entry.
            _harmony.PatchAll();
            // Started last, once all entries exist.
            SetupOptimizedWatcher();
        }
    }
}
