using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimCuisine
{
    /// <summary>
    /// One cultivated soil: its fixed identity and defaults (see CultivatorSoils.All), the config
    /// entries bound for it in CultivatorSoils.Init, and the textures, prefab and material built
    /// for it at runtime.
    /// </summary>
    internal sealed class SoilDefinition
    {
        /// <summary>One "Item:Chance[:Amount]" entry of 'Bonus Drops'. Chance is in percent.</summary>
        internal readonly struct BonusDrop
        {
            internal readonly string Item;
            internal readonly float Chance;
            internal readonly int Amount;

            internal BonusDrop(string item, float chance, int amount)
            {
                Item = item;
                Chance = chance;
                Amount = amount;
            }
        }

        // ---- Identity ------------------------------------------------------
        internal int Index { get; }
        internal string Key { get; }
        internal string DisplayName { get; }
        internal string PrefabName { get; }
        internal string NameToken { get; }
        internal string DescriptionToken { get; }
        internal string BundleGroundTexture { get; }
        internal string BundleEmissionTexture { get; }
        /// <summary>The ground texture's name + "_n", or null without a ground texture.</summary>
        internal string BundleNormalTexture => string.IsNullOrEmpty(BundleGroundTexture) ? null : BundleGroundTexture + "_n";

        // ---- Defaults of the config entries ---------------------------------
        internal string DefaultCost { get; }
        internal float DefaultGrowthBonus { get; }
        internal float DefaultDayGrowthBonus { get; }
        internal float DefaultNightGrowthBonus { get; }
        internal float DefaultMushroomGrowthBonus { get; }
        internal float DefaultYieldChance { get; }
        internal int DefaultEitrCropYield { get; }
        internal float DefaultSeedReturnChance { get; }
        internal string DefaultBonusDrops { get; }
        internal float DefaultBonusPoolChance { get; }
        internal int DefaultBonusPoolMinAmount { get; }
        internal int DefaultBonusPoolMaxAmount { get; }
        internal string DefaultBonusPool { get; }
        internal string DefaultBonusPoolMistlands { get; }
        internal string DefaultAllowedCrops { get; }
        internal bool DefaultAllowsAnyCrop { get; }
        internal bool DefaultAllowsOtherCrops { get; }
        internal bool DefaultIgnoresBiomeLock { get; }
        internal string DefaultBiomeIgnoredCrops { get; }
        internal bool DefaultGrowsUnderRoof { get; }
        internal float DefaultReplantChance { get; }

        // ---- Config entries (bound in CultivatorSoils.Init) -----------------
        internal ConfigEntry<bool> Enabled { get; set; }
        internal ConfigEntry<string> Cost { get; set; }
        internal ConfigEntry<float> GrowthBonus { get; set; }
        internal ConfigEntry<float> DayGrowthBonus { get; set; }
        internal ConfigEntry<float> NightGrowthBonus { get; set; }
        internal ConfigEntry<float> MushroomGrowthBonus { get; set; }
        internal ConfigEntry<float> YieldChance { get; set; }
        internal ConfigEntry<int> YieldAmount { get; set; }
        internal ConfigEntry<int> EitrCropYield { get; set; }
        internal ConfigEntry<float> SeedReturnChance { get; set; }
        internal ConfigEntry<string> BonusDrops { get; set; }
        internal ConfigEntry<float> BonusPoolChance { get; set; }
        internal ConfigEntry<int> BonusPoolMinAmount { get; set; }
        internal ConfigEntry<int> BonusPoolMaxAmount { get; set; }
        internal ConfigEntry<string> BonusPool { get; set; }
        internal ConfigEntry<string> BonusPoolMistlands { get; set; }
        internal ConfigEntry<string> AllowedCrops { get; set; }
        internal ConfigEntry<bool> AllowsAnyCrop { get; set; }
        internal ConfigEntry<bool> AllowsOtherCrops { get; set; }
        internal ConfigEntry<bool> IgnoresBiomeLock { get; set; }
        internal ConfigEntry<string> BiomeIgnoredCrops { get; set; }
        internal ConfigEntry<bool> GrowsUnderRoof { get; set; }
        internal ConfigEntry<float> ReplantChance { get; set; }

        // ---- Runtime state -------------------------------------------------
        internal GameObject Prefab { get; set; }
        internal Sprite Icon { get; set; }
        internal Texture2D IconTexture { get; set; }
        internal Texture2D GroundTexture { get; set; }
        internal Texture2D EmissionTexture { get; set; }
        internal Texture2D NormalTexture { get; set; }
        internal Material OverlayMaterial { get; set; }
        // True when the ground / icon came from the player's own PNG (never recolored).
        internal bool CustomGround { get; set; }
        internal bool CustomIcon { get; set; }
        // The last cost problem logged, so each problem is warned about once.
        internal string LastCostProblem { get; set; }

        // Parsed lists, refreshed only when their config text changes (as CultivatorSoils.InList).
        private string _allowedFrom, _biomeIgnoredFrom, _poolFrom, _poolMistlandsFrom, _dropsFrom;
        private string[] _allowed = Array.Empty<string>();
        private string[] _biomeIgnored = Array.Empty<string>();
        private string[] _pool = Array.Empty<string>();
        private string[] _poolMistlands = Array.Empty<string>();
        private BonusDrop[] _drops = Array.Empty<BonusDrop>();

        // The part of each m_dayLengthSec cycle that EnvMan.IsDay treats as day.
        private const double DayStartFraction = 0.25;
        private const double DayEndFraction = 0.75;

        internal SoilDefinition(int index, string key, string displayName, string prefabName, string tokenBase,
            string defaultCost, float defaultGrowthBonus, float defaultYieldChance, string defaultAllowedCrops,
            float defaultReplantChance, bool defaultAllowsAnyCrop, string bundleGroundTexture,
            float defaultMushroomGrowthBonus, bool defaultAllowsOtherCrops, bool defaultIgnoresBiomeLock,
            string bundleEmissionTexture, float defaultDayGrowthBonus, float defaultNightGrowthBonus,
            float defaultSeedReturnChance, string defaultBonusDrops, float defaultBonusPoolChance,
            string defaultBonusPool, string defaultBonusPoolMistlands, int defaultEitrCropYield,
            string defaultBiomeIgnoredCrops, bool defaultGrowsUnderRoof, int defaultBonusPoolMinAmount,
            int defaultBonusPoolMaxAmount)
        {
            Index = index;
            Key = key;
            DisplayName = displayName;
            PrefabName = prefabName;
            NameToken = "$" + tokenBase;
            DescriptionToken = "$" + tokenBase + "_description";
            DefaultCost = defaultCost ?? string.Empty;
            DefaultGrowthBonus = defaultGrowthBonus;
            DefaultYieldChance = defaultYieldChance;
            DefaultAllowedCrops = defaultAllowedCrops ?? string.Empty;
            DefaultReplantChance = defaultReplantChance;
            DefaultAllowsAnyCrop = defaultAllowsAnyCrop;
            BundleGroundTexture = bundleGroundTexture;
            DefaultMushroomGrowthBonus = defaultMushroomGrowthBonus;
            DefaultAllowsOtherCrops = defaultAllowsOtherCrops;
            DefaultIgnoresBiomeLock = defaultIgnoresBiomeLock;
            BundleEmissionTexture = bundleEmissionTexture;
            DefaultDayGrowthBonus = defaultDayGrowthBonus;
            DefaultNightGrowthBonus = defaultNightGrowthBonus;
            DefaultSeedReturnChance = defaultSeedReturnChance;
            DefaultBonusDrops = defaultBonusDrops ?? string.Empty;
            DefaultBonusPoolChance = defaultBonusPoolChance;
            DefaultBonusPool = defaultBonusPool ?? string.Empty;
            DefaultBonusPoolMistlands = defaultBonusPoolMistlands ?? string.Empty;
            DefaultEitrCropYield = defaultEitrCropYield;
            DefaultBiomeIgnoredCrops = defaultBiomeIgnoredCrops ?? string.Empty;
            DefaultGrowsUnderRoof = defaultGrowsUnderRoof;
            DefaultBonusPoolMinAmount = defaultBonusPoolMinAmount;
            DefaultBonusPoolMaxAmount = defaultBonusPoolMaxAmount;
        }

        internal string[] AllowedCropList => Parse(AllowedCrops, ref _allowedFrom, ref _allowed);
        internal string[] BiomeIgnoredCropList => Parse(BiomeIgnoredCrops, ref _biomeIgnoredFrom, ref _biomeIgnored);
        internal string[] BonusPoolList => Parse(BonusPool, ref _poolFrom, ref _pool);
        internal string[] BonusPoolMistlandsList => Parse(BonusPoolMistlands, ref _poolMistlandsFrom, ref _poolMistlands);

        internal IEnumerable<BonusDrop> BonusDropList
        {
            get
            {
                // Before Init has bound the entry, there are no drops.
                if (BonusDrops == null) return Array.Empty<BonusDrop>();
                string text = BonusDrops.Value ?? string.Empty;
                if (_dropsFrom != text)
                {
                    _dropsFrom = text;
                    _drops = ParseBonusDrops(text);
                }
                return _drops;
            }
        }

        private static string[] Parse(ConfigEntry<string> entry, ref string parsedFrom, ref string[] parsed)
        {
            if (entry == null) return Array.Empty<string>();
            string list = entry.Value ?? string.Empty;
            if (parsedFrom != list)
            {
                parsedFrom = list;
                parsed = CultivatorSoils.SplitNames(list);
            }
            return parsed;
        }

        /// <summary>Parses "Item:Chance" or "Item:Chance:Amount" entries; bad entries are skipped with a warning.</summary>
        private BonusDrop[] ParseBonusDrops(string text)
        {
            List<BonusDrop> drops = new List<BonusDrop>();
            foreach (string entry in CultivatorSoils.SplitNames(text))
            {
                string[] parts = entry.Split(':');
                string item = parts[0].Trim();
                int amount = 1;
                // Invariant culture, so "12.5" reads the same on every locale.
                if (parts.Length < 2 || parts.Length > 3 || item.Length == 0
                    || !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float chance)
                    || (parts.Length == 3 && !int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                    || amount < 1)
                {
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning("[Soils] " + DisplayName + ": bonus drop '" + entry + "' is not PrefabName:Chance or PrefabName:Chance:Amount. It is skipped.");
                    continue;
                }
                drops.Add(new BonusDrop(item, chance, amount));
            }
            return drops.ToArray();
        }

        /// <summary>
        /// Allows Any Crop takes everything; a listed crop is always accepted; any other crop only
        /// when it is not restricted and the soil allows other crops.
        /// </summary>
        internal bool AcceptsCrop(string saplingPrefabName)
        {
            if (AllowsAnyCrop.Value || Contains(AllowedCropList, saplingPrefabName)) return true;
            return AllowsOtherCrops.Value && !CultivatorSoils.IsRestricted(saplingPrefabName);
        }

        internal bool IgnoresBiomeFor(string saplingPrefabName)
            => IgnoresBiomeLock.Value || Contains(BiomeIgnoredCropList, saplingPrefabName);

        private static bool Contains(string[] names, string name)
        {
            foreach (string entryName in names)
                if (string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>At least 1 item; a maximum below the minimum means the minimum.</summary>
        internal void GetBonusPoolRange(out int min, out int max)
        {
            min = Math.Max(1, BonusPoolMinAmount.Value);
            max = Math.Max(min, BonusPoolMaxAmount.Value);
        }

        /// <summary>The flat growth rate (without the day/night bonus): 1.5 for a 50% bonus.</summary>
        internal double GrowthMultiplierFor(string plantName)
        {
            // Like the tooltip, a negative flat bonus counts as 0.
            float bonus = Mathf.Max(0f, GrowthBonus.Value);
            if (plantName != null && MushroomGrowthBonus.Value > 0f && CultivatorSoils.IsMushroom(plantName))
                bonus += MushroomGrowthBonus.Value;
            return 1d + bonus / 100d;
        }

        /// <summary>
        /// The growth time a plant has earned in this soil after <paramref name="timeSincePlanted"/>
        /// real seconds: the flat (and mushroom) rate over the whole time, plus the day bonus for the
        /// daytime seconds and the night bonus for the night seconds of [now - elapsed, now]. Day and
        /// night come from the game clock, so time spent away counts exactly. A null name is no mushroom.
        /// </summary>
        internal double EffectiveGrowthTime(string plantName, double timeSincePlanted)
        {
            if (timeSincePlanted <= 0d) return timeSincePlanted;
            double result = timeSincePlanted * GrowthMultiplierFor(plantName);

            float dayBonus = DayGrowthBonus.Value;
            float nightBonus = NightGrowthBonus.Value;
            if (dayBonus == 0f && nightBonus == 0f) return result;
            if (ZNet.instance == null || EnvMan.instance == null) return result;
            double dayLength = EnvMan.instance.m_dayLengthSec;
            if (dayLength <= 0d) return result;

            double now = ZNet.instance.GetTimeSeconds();
            double daySeconds = DaySecondsUntil(now, dayLength) - DaySecondsUntil(now - timeSincePlanted, dayLength);
            daySeconds = Math.Min(timeSincePlanted, Math.Max(0d, daySeconds));
            double nightSeconds = timeSincePlanted - daySeconds;
            return result + daySeconds * dayBonus / 100d + nightSeconds * nightBonus / 100d;
        }

        /// <summary>Daytime seconds between game time 0 and <paramref name="time"/>.</summary>
        private static double DaySecondsUntil(double time, double dayLength)
        {
            double cycles = Math.Floor(time / dayLength);
            double intoCycle = time - cycles * dayLength;
            double dayStart = dayLength * DayStartFraction;
            double dayEnd = dayLength * DayEndFraction;
            return cycles * (dayEnd - dayStart) + Math.Min(dayEnd - dayStart, Math.Max(0d, intoCycle - dayStart));
        }
    }
}
