/*
 * Creates one string config entry per cooking or fermenting station (twelve in all), each seeded
 * with text serialized from a built-in conversion dictionary, and hooks the same change handler to
 * every one. DictToConfigString turns a dictionary into the "From:To:Number" list stored as the
 * default. Five entries store a produced-item count and the other seven store a cook time in
 * seconds. A change to any entry only marks a reload as pending, so the new strings are applied
 * wherever conversionReloadPending is checked.
 */
using HarmonyLib;
using BepInEx;
using ItemManager;
using LocalizationManager;
using UnityEngine;
using ServerSync;
using BepInEx.Configuration;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Must run before anything reads the conversion entry fields, because those fields are
        /// only assigned here. It also has to run before the subscriptions at its end can attach to
        /// them.
        /// </summary>
        private void ConfigureConversions()
        {
            // The default is computed from DefaultCookingStationConversions each time this runs.
            // Every entry passes synced: true to the class's config helper, which returns an
            // object exposing SettingChanged.
            CookingStationConversions = config("Conversions - Cooking Station", "Conversions",
                DictToConfigString(DefaultCookingStationConversions, false),
                "Format: FromItem:ToItem:CookTime;FromItem:ToItem:CookTime\n" +
                "Use internal prefab names. CookTime is in seconds.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            CookingStationIronConversions = config("Conversions - Iron Cooking Station", "Conversions",
                DictToConfigString(DefaultIronCookingStationConversions, false),
                "Format: FromItem:ToItem:CookTime;FromItem:ToItem:CookTime\n" +
                "Use internal prefab names. CookTime is in seconds.\n" +
                "Iron cooking station cooks slightly faster than normal.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            OvenConversions = config("Conversions - Oven", "Conversions",
                DictToConfigString(DefaultOvenConversions, false),
                "Format: FromItem:ToItem:CookTime;FromItem:ToItem:CookTime\n" +
                "Use internal prefab names. CookTime is in seconds.\n" +
                "Oven is used for baking breads and other baked goods.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            // isFermenter is true here and for the two food barrels, the Great Fermenter and the
            // Dvergr cauldron. Their third field is therefore a produced-item count rather than
            // seconds, matching each description string.
            FermenterConversions = config("Conversions - Fermenter", "Conversions",
                DictToConfigString(DefaultFermenterConversions, true),
                "Format: FromItem:ToItem:ProducedItems;FromItem:ToItem:ProducedItems\n" +
                "Use internal prefab names. ProducedItems is the quantity produced.\n" +
                "Fermenter takes ~40 minutes by default.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            SmokehouseWoodConversions = config("Conversions - Wooden Smokehouse", "Conversions",
                DictToConfigString(DefaultSmokehouseWoodConversions, false),
                "Format: FromItem:ToItem:CookTime;FromItem:ToItem:CookTime\n" +
                "Use internal prefab names. CookTime is in seconds.\n" +
                "Times: 480s=8min, 600s=10min, 720s=12min, 960s=16min\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            SmokehouseStoneConversions = config("Conversions - Stone Smokehouse", "Conversions",
                DictToConfigString(DefaultSmokehouseStoneConversions, false),
                "Format: FromItem:ToItem:CookTime;FromItem:ToItem:CookTime\n" +
                "Use internal prefab names. CookTime is in seconds.\n" +
                "Times: 480s=8min, 600s=10min, 720s=12min, 960s=16min\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            DryingRack1Conversions = config("Conversions - Drying Hook", "Conversions",
                DictToConfigString(DefaultDryingRack1Conversions, false),
                "Format: FromItem:ToItem:CookTime;FromItem:ToItem:CookTime\n" +
                "Use internal prefab names. CookTime is in seconds.\n" +
                "Times: 1200s=20min, 1500s=25min\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            DryingRack2Conversions = config("Conversions - Drying Rack", "Conversions",
                DictToConfigString(DefaultDryingRack2Conversions, false),
                "Format: FromItem:ToItem:CookTime;FromItem:ToItem:CookTime\n" +
                "Use internal prefab names. CookTime is in seconds.\n" +
                "Times: 1200s=20min, 1500s=25min\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            FoodBarrel1Conversions = config("Conversions - Food Fermenter", "Conversions",
                DictToConfigString(DefaultFoodBarrel1Conversions, true),
                "Format: FromItem:ToItem:ProducedItems;FromItem:ToItem:ProducedItems\n" +
                "Use internal prefab names. ProducedItems is the quantity produced.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            FoodBarrel2Conversions = config("Conversions - Ashwood Food Fermenter", "Conversions",
                DictToConfigString(DefaultFoodBarrel2Conversions, true),
                "Format: FromItem:ToItem:ProducedItems;FromItem:ToItem:ProducedItems\n" +
                "Use internal prefab names. ProducedItems is the quantity produced.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            LegendFermenterConversions = config("Conversions - Great Fermenter", "Conversions",
                DictToConfigString(DefaultLegendFermenterConversions, true),
                "Format: FromItem:ToItem:ProducedItems;FromItem:ToItem:ProducedItems\n" +
                "Use internal prefab names. ProducedItems is the quantity produced.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            DvergrCauldronConversions = config("Conversions - Dvergr Cauldron", "Conversions",
                DictToConfigString(DefaultDvergrCauldronConversions, true),
                "Format: FromItem:ToItem:ProducedItems;FromItem:ToItem:ProducedItems\n" +
                "Use internal prefab names. ProducedItems is the quantity produced.\n" +
                "These defaults come from the mod's built-in dictionary - modify as you wish!",
                synced: true);

            // All twelve entries share one handler, so the handler cannot tell which station
            // changed. Whatever acts on the pending flag must treat any change as affecting all
            // conversions.
            CookingStationConversions.SettingChanged += OnConversionConfigChanged;
            CookingStationIronConversions.SettingChanged += OnConversionConfigChanged;
            OvenConversions.SettingChanged += OnConversionConfigChanged;
            FermenterConversions.SettingChanged += OnConversionConfigChanged;
            SmokehouseWoodConversions.SettingChanged += OnConversionConfigChanged;
            SmokehouseStoneConversions.SettingChanged += OnConversionConfigChanged;
            DryingRack1Conversions.SettingChanged += OnConversionConfigChanged;
            DryingRack2Conversions.SettingChanged += OnConversionConfigChanged;
            FoodBarrel1Conversions.SettingChanged += OnConversionConfigChanged;
            FoodBarrel2Conversions.SettingChanged += OnConversionConfigChanged;
            LegendFermenterConversions.SettingChanged += OnConversionConfigChanged;
            DvergrCauldronConversions.SettingChanged += OnConversionConfigChanged;
        }

        /// <summary>
        /// Only sets a flag and does no parsing, so a burst of changes to several entries leads to
        /// a single pending reload rather than one per event.
        /// </summary>
        private void OnConversionConfigChanged(object sender, EventArgs e)
        {
            conversionReloadPending = true;
        }

        private static string DictToConfigString(Dictionary<string, ConversionData> dict, bool isFermenter = false)
        {
            // A null or empty dictionary yields an empty default string, so that station's entry
            // starts with no conversions.
            if (dict == null || dict.Count == 0) return "";
            var parts = new List<string>();
            // Parts follow the dictionary's enumeration order. Keys are unique, so each FromItem
            // appears at most once in the result.
            foreach (var kv in dict)
            {
                string from = kv.Key;
                string to   = kv.Value.ToItem;
                if (isFermenter)
                {
                    // Zero or negative ProducedItems falls back to 6. For example, key "A" with
                    // ToItem "B" and ProducedItems 0 becomes "A:B:6", while ProducedItems 3
                    // becomes "A:B:3".
                    int producedItems = kv.Value.ProducedItems > 0 ? kv.Value.ProducedItems : 6;
                    parts.Add($"{from}:{to}:{producedItems}");
                }
                else
                {
                    // Zero or negative CookTime falls back to 40 seconds. For example, "A" to "B"
                    // with CookTime 0 gives "A:B:40", and CookTime 25 gives "A:B:25". The float is
                    // written by string interpolation, so a fractional value is formatted with the
                    // current culture.
                    float cookTime = kv.Value.CookTime > 0f ? kv.Value.CookTime : 40f;
                    parts.Add($"{from}:{to}:{cookTime}");
                }
            }
            // The entries are joined with ";" and nothing follows the last one. For example, two
            // conversions give "A:B:40;C:D:25", which is the format described in each entry's
            // text.
            return string.Join(";", parts);
        }
    }
}
