/*
 * Adds Butcher Table by-products and config-driven station conversions to the game through Harmony
 * patches. When a chopped-meat recipe is crafted, two patches on the crafting method each record
 * how many of the crafted item the player held before the call. Afterward, if that count rose,
 * each rolls a chance based on Cooking skill and grants a tiered amount of Entrails or Bone
 * Fragments. A ZNetScene Awake postfix, and any later call to ReapplyConversions, rebuilds the
 * conversion lists of vanilla and mod cooking stations and fermenters from config strings. It
 * keeps a first-seen copy of the vanilla lists so that reapplying does not stack entries. A prefix
 * on the fermenter status call overwrites fermentation durations from config for four fermenter
 * names.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        // Butcher Table: Entrails drop
        public static class ButcherTableRewardAmount
        {
            // Rolls the reward amount by tier config string "skill:min-max, skill:min-max, ...".
            // Uses the highest tier the player has reached.
            public static int Roll(string tiers, float skillLevel)
            {
                // bestSkill starts at -1 so that a tier at skill 0 still beats "nothing chosen".
                // When no usable tier is at or below the skill level, min and max stay 1 and the
                // roll returns exactly 1, as it also does for an empty or blank tier string.
                int bestSkill = -1;
                int min = 1;
                int max = 1;
                if (!string.IsNullOrWhiteSpace(tiers))
                {
                    // Empty entries from doubled or trailing commas are dropped. Each remaining
                    // entry is parsed on its own, and a malformed one is skipped without affecting
                    // the others.
                    foreach (string raw in tiers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = raw.Trim().Split(':');
                        // An entry needs exactly one colon, so "50:2-3" passes while "50" or
                        // "50:2:3" is skipped.
                        if (parts.Length != 2) continue;
                        if (!int.TryParse(parts[0].Trim(), out int skill)) continue;
                        // Splitting on '-' turns "2-3" into a low and a high bound. A lone number
                        // such as "4" yields one piece, and the next lines turn it into a fixed
                        // amount. Any pieces beyond the second are ignored.
                        string[] range = parts[1].Trim().Split('-');
                        if (!int.TryParse(range[0].Trim(), out int lo)) continue;
                        int hi = lo;
                        // If a high bound is present but not an integer, the whole entry is
                        // skipped rather than falling back to lo.
                        if (range.Length > 1 && !int.TryParse(range[1].Trim(), out hi)) continue;
                        // Tiers need not be listed in order: the entry with the largest threshold
                        // still at or below skillLevel wins, so "75:2-4, 25:1-2" at skill 60 picks
                        // 25. Because the comparison is strict, a later entry with the same
                        // threshold does not replace an earlier one.
                        if (skill <= skillLevel && skill > bestSkill)
                        {
                            bestSkill = skill;
                            // Amounts are forced to at least 1, and max to at least min, so
                            // "30:0-0" gives 1 and "30:5-2" always gives exactly 5.
                            min = Mathf.Max(1, lo);
                            max = Mathf.Max(min, hi);
                        }
                    }
                }
                // Unity's integer Random.Range excludes its upper bound, hence max + 1. With the
                // default tiers at skill 60, tier 50:2-3 becomes Range(2, 4) and returns 2 or 3.
                return UnityEngine.Random.Range(min, max + 1);
            }
        }

        /// <summary>
        /// Holds the settings and the chance formula that decide whether, and how much, Entrails a
        /// Butcher Table craft grants. Init must run before GetChance or the patch reads the
        /// entries, since the fields start null.
        /// </summary>
        public static class ButcherTableEntrailsConfig
        {
            public static ConfigEntry<float> BaseChance;
            public static ConfigEntry<float> BonusPerLevel;
            public static ConfigEntry<string> AmountByLevel;

            /// <summary>
            /// Prefab name of the vanilla Entrails item.
            /// </summary>
            public const string EntrailsPrefab = "Entrails";

            /// <summary>
            /// Cooking level at which the bonus starts being added to the chance.
            /// </summary>
            public const int BonusStartLevel = 10;

            /// <summary>
            /// Binds three entries under the "Butcher Table" section and registers each with the
            /// given ConfigSync, so the values come from the synced config rather than only the
            /// local file.
            /// </summary>
            public static void Init(ConfigFile config, ConfigSync configSync)
            {
                BaseChance = config.Bind("Butcher Table", "Entrails Base Chance", 10f,
                    new ConfigDescription("Chance (%) to also receive Entrails when crafting chopped meats at the Butcher Table. Applies up to Cooking skill 10.", new AcceptableValueRange<float>(0f, 100f)));
                BonusPerLevel = config.Bind("Butcher Table", "Entrails Bonus Per Cooking Level", 1f,
                    new ConfigDescription("Extra chance (%) added for every Cooking level above 10. With defaults, skill 100 gives 100%.", new AcceptableValueRange<float>(0f, 100f)));
                AmountByLevel = config.Bind("Butcher Table", "Entrails Amount By Cooking Level", "0:1-1, 25:1-2, 50:2-3, 75:2-4, 100:3-5",
                    "Amount of Entrails received when the chance succeeds, by Cooking skill.\nFormat: skill:min-max, separated by commas. The highest skill tier the player has reached is used.\nExample: 50:2-3 means from Cooking skill 50 the player gets between 2 and 3.");

                configSync.AddConfigEntry(BaseChance);
                configSync.AddConfigEntry(BonusPerLevel);
                configSync.AddConfigEntry(AmountByLevel);
            }

            /// <summary>
            /// Levels up to BonusStartLevel add nothing, and each whole level above it adds
            /// BonusPerLevel. With defaults, skill 60 gives 10 + 50 × 1 = 60%, and skill 10.9
            /// truncates to 10, giving 10%. The sum is clamped to 0–100, so large bonuses cannot
            /// exceed a certain drop.
            /// </summary>
            public static float GetChance(float skillLevel)
            {
                int bonusLevels = Mathf.Max(0, (int)skillLevel - BonusStartLevel);
                return Mathf.Clamp(BaseChance.Value + bonusLevels * BonusPerLevel.Value, 0f, 100f);
            }

            /// <summary>
            /// Prefab names of the chopped meats crafted at the Butcher Table — the only ones that give Entrails.
            /// </summary>
            public static readonly HashSet<string> Recipes = new HashSet<string>
            {
                "VC_ChoppedMeat",
                "VC_ChoppedExoticMeat",
                "VC_ChoppedFineMeat",
                "VC_ChoppedFish",
            };
        }

        /// <summary>
        /// Harmony patch on crafting. The Prefix and Postfix share a CraftState through __state, so
        /// the Postfix knows which item was crafted and how many the player held before the
        /// original method ran.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        public static class ButcherTableEntrailsPatch
        {
            /// <summary>
            /// Per-call snapshot. The default value, with a null sharedName, tells the Postfix that
            /// the craft was not one of the tracked recipes.
            /// </summary>
            public struct CraftState
            {
                public string sharedName;
                public int countBefore;
            }

            /// <summary>
            /// ___m_craftRecipe is Harmony's injection of the crafting GUI's private recipe field,
            /// read before the original crafting code runs.
            /// </summary>
            private static void Prefix(Player player, Recipe ___m_craftRecipe, out CraftState __state)
            {
                // The out parameter must be assigned on every path, including the early returns
                // below, and default marks the craft as untracked.
                __state = default;
                if (player == null || ___m_craftRecipe == null || ___m_craftRecipe.m_item == null) return;
                // The match uses the item prefab's object name, so only the four chopped-meat
                // prefabs in Recipes qualify.
                if (!ButcherTableEntrailsConfig.Recipes.Contains(___m_craftRecipe.m_item.name)) return;

                // The shared item name is what the inventory count is taken by, both here and in
                // the Postfix, so the two counts are comparable.
                string sharedName = ___m_craftRecipe.m_item.m_itemData.m_shared.m_name;
                __state.sharedName = sharedName;
                // Counting before the original runs is what lets the Postfix tell whether crafting
                // actually added the item.
                __state.countBefore = player.GetInventory().CountItems(sharedName);
            }

            private static void Postfix(Player player, CraftState __state)
            {
                // A null sharedName means the Prefix returned early, so there is nothing to
                // compare.
                if (player == null || __state.sharedName == null) return;
                Inventory inv = player.GetInventory();
                // Success is inferred only from the count rising. A craft that did not happen
                // leaves the count unchanged and grants nothing.
                if (inv.CountItems(__state.sharedName) <= __state.countBefore) return;

                float skill = player.GetSkillLevel(Skills.SkillType.Cooking);
                float chance = ButcherTableEntrailsConfig.GetChance(skill);
                // The roll runs once per successful craft. A chance of 0 never passes, since the
                // roll is never below 0.
                if (UnityEngine.Random.Range(0f, 100f) >= chance) return;

                // The item is looked up by prefab name at grant time. If the item database has no
                // such prefab or it lacks an ItemDrop, a warning is logged and the craft gets no
                // bonus.
                GameObject entrailsPrefab = ObjectDB.instance.GetItemPrefab(ButcherTableEntrailsConfig.EntrailsPrefab);
                ItemDrop itemDrop = entrailsPrefab != null ? entrailsPrefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    ValheimCuisineLogger.LogWarning($"Entrails item '{ButcherTableEntrailsConfig.EntrailsPrefab}' not found");
                    return;
                }

                // The amount tier uses the same Cooking level that decided the chance.
                int entrails = ButcherTableRewardAmount.Roll(ButcherTableEntrailsConfig.AmountByLevel.Value, skill);
                // Works on a clone so that setting the stack size does not change the prefab's own
                // item data.
                ItemDrop.ItemData itemData = itemDrop.m_itemData.Clone();
                // Capped at the item's max stack so one stack covers it; for example, a roll of 5
                // with a max stack of 3 gives 3.
                itemData.m_stack = Mathf.Min(entrails, itemData.m_shared.m_maxStackSize);

                // If the inventory cannot take the stack, it is dropped into the world one unit
                // ahead of and one unit above the player, so the reward is not lost.
                if (!inv.AddItem(itemData))
                {
                    ItemDrop.DropItem(itemData, itemData.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
        }

        // Butcher Table: Bone Fragments drop
        public static class ButcherTableBoneFragmentsConfig
        {
            public static ConfigEntry<float> BaseChance;
            public static ConfigEntry<float> BonusPerLevel;
            public static ConfigEntry<string> AmountByLevel;

            /// <summary>
            /// Prefab name of the vanilla Bone Fragments item.
            /// </summary>
            public const string BoneFragmentsPrefab = "BoneFragments";

            /// <summary>
            /// Cooking level at which the bonus starts being added to the chance.
            /// </summary>
            public const int BonusStartLevel = 10;

            /// <summary>
            /// Uses its own keys in the same section, so the two by-products are tuned separately
            /// even though the defaults match.
            /// </summary>
            public static void Init(ConfigFile config, ConfigSync configSync)
            {
                BaseChance = config.Bind("Butcher Table", "Bone Fragments Base Chance", 10f,
                    new ConfigDescription("Chance (%) to also receive Bone Fragments when crafting chopped meats at the Butcher Table. Applies up to Cooking skill 10.", new AcceptableValueRange<float>(0f, 100f)));
                BonusPerLevel = config.Bind("Butcher Table", "Bone Fragments Bonus Per Cooking Level", 1f,
                    new ConfigDescription("Extra chance (%) added for every Cooking level above 10. With defaults, skill 100 gives 100%.", new AcceptableValueRange<float>(0f, 100f)));
                AmountByLevel = config.Bind("Butcher Table", "Bone Fragments Amount By Cooking Level", "0:1-1, 25:1-2, 50:2-3, 75:2-4, 100:3-5",
                    "Amount of Bone Fragments received when the chance succeeds, by Cooking skill.\nFormat: skill:min-max, separated by commas. The highest skill tier the player has reached is used.\nExample: 50:2-3 means from Cooking skill 50 the player gets between 2 and 3.");

                configSync.AddConfigEntry(BaseChance);
                configSync.AddConfigEntry(BonusPerLevel);
                configSync.AddConfigEntry(AmountByLevel);
            }

            /// <summary>
            /// Same formula as the Entrails chance; for example, skill 35 with defaults gives 10 +
            /// 25 × 1 = 35%.
            /// </summary>
            public static float GetChance(float skillLevel)
            {
                int bonusLevels = Mathf.Max(0, (int)skillLevel - BonusStartLevel);
                return Mathf.Clamp(BaseChance.Value + bonusLevels * BonusPerLevel.Value, 0f, 100f);
            }

            /// <summary>
            /// Prefab names of the chopped meats crafted at the Butcher Table — the only ones that give Bone Fragments.
            /// </summary>
            public static readonly HashSet<string> Recipes = new HashSet<string>
            {
                "VC_ChoppedMeat",
                "VC_ChoppedExoticMeat",
                "VC_ChoppedFineMeat",
                "VC_ChoppedFish",
            };
        }

        /// <summary>
        /// A second, independent patch on the same crafting method. It keeps its own snapshot and
        /// makes its own roll, so one craft can give Entrails, Bone Fragments, both or neither.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        public static class ButcherTableBoneFragmentsPatch
        {
            public struct CraftState
            {
                public string sharedName;
                public int countBefore;
            }

            /// <summary>
            /// Same snapshot logic as the Entrails Prefix, but checked against this class's own
            /// Recipes set, so the two sets can diverge.
            /// </summary>
            private static void Prefix(Player player, Recipe ___m_craftRecipe, out CraftState __state)
            {
                __state = default;
                if (player == null || ___m_craftRecipe == null || ___m_craftRecipe.m_item == null) return;
                if (!ButcherTableBoneFragmentsConfig.Recipes.Contains(___m_craftRecipe.m_item.name)) return;

                string sharedName = ___m_craftRecipe.m_item.m_itemData.m_shared.m_name;
                __state.sharedName = sharedName;
                __state.countBefore = player.GetInventory().CountItems(sharedName);
            }

            private static void Postfix(Player player, CraftState __state)
            {
                if (player == null || __state.sharedName == null) return;
                Inventory inv = player.GetInventory();
                // As with Entrails, the bonus is only considered when the crafted item's count
                // rose during the call.
                if (inv.CountItems(__state.sharedName) <= __state.countBefore) return;

                float skill = player.GetSkillLevel(Skills.SkillType.Cooking);
                float chance = ButcherTableBoneFragmentsConfig.GetChance(skill);
                // The roll is separate from the Entrails roll made for the same craft.
                if (UnityEngine.Random.Range(0f, 100f) >= chance) return;

                GameObject bonePrefab = ObjectDB.instance.GetItemPrefab(ButcherTableBoneFragmentsConfig.BoneFragmentsPrefab);
                ItemDrop itemDrop = bonePrefab != null ? bonePrefab.GetComponent<ItemDrop>() : null;
                if (itemDrop == null)
                {
                    ValheimCuisineLogger.LogWarning($"Bone Fragments item '{ButcherTableBoneFragmentsConfig.BoneFragmentsPrefab}' not found");
                    return;
                }

                // Reuses the shared tier parser with this by-product's own tier string.
                int bones = ButcherTableRewardAmount.Roll(ButcherTableBoneFragmentsConfig.AmountByLevel.Value, skill);
                ItemDrop.ItemData itemData = itemDrop.m_itemData.Clone();
                itemData.m_stack = Mathf.Min(bones, itemData.m_shared.m_maxStackSize);

                if (!inv.AddItem(itemData))
                {
                    ItemDrop.DropItem(itemData, itemData.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
        }

        /// <summary>
        /// The postfix on the scene's Awake fills station conversion lists. Later config reloads
        /// rebuild them by calling ReapplyConversions directly.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ConversionsZNetScene_AwakePost_Patch
        {
            /// <summary>
            /// Static, so it holds for the whole process; any later Awake call returns without
            /// touching the lists again.
            /// </summary>
            private static bool hasRun;

            // Vanilla conversions cached and restored during reapply to avoid duplicates
            private static List<CookingStation.ItemConversion> vanillaCookingStationConversions;
            private static List<CookingStation.ItemConversion> vanillaCookingStationIronConversions;
            private static List<CookingStation.ItemConversion> vanillaOvenConversions;
            /// <summary>
            /// Each cache stays null until the first reapply that finds its prefab with a list.
            /// Once set, it is never replaced, so entries added from config never enter the vanilla
            /// baseline.
            /// </summary>
            private static List<Fermenter.ItemConversion> vanillaFermenterConversions;

            private static void Postfix(ZNetScene __instance)
            {
                if (hasRun) return;
                hasRun = true;

                // The first pass changes prefabs only; stations already placed are left for later
                // reapplies.
                ReapplyConversions(__instance, updateWorldInstances: false);
            }

            /// <summary>
            /// Applies all station conversions from config
            /// </summary>
            /// <param name="scene">The ZNetScene instance containing prefabs</param>
            /// <param name="updateWorldInstances">If true, also updates existing station instances in the world</param>
            public static void ReapplyConversions(ZNetScene scene, bool updateWorldInstances = true)
            {
                // Returns without changes when the scene has no prefab list or it is empty, so no
                // station is cleared.
                if (scene == null || scene.m_prefabs == null || scene.m_prefabs.Count == 0)
                    return;

                try
                {
                    // Each lookup is null-conditional, so a missing prefab or component yields
                    // null and that station is skipped in every step below.
                    CookingStation cookingStation = scene.GetPrefab("piece_cookingstation")?.GetComponent<CookingStation>();
                    CookingStation cookingStationIron = scene.GetPrefab("piece_cookingstation_iron")?.GetComponent<CookingStation>();
                    CookingStation cookingStationOven = scene.GetPrefab("piece_oven")?.GetComponent<CookingStation>();
                    Fermenter fermenter = scene.GetPrefab("fermenter")?.GetComponent<Fermenter>();

                    // Cache vanilla conversions once on first run
                    if (vanillaCookingStationConversions == null && cookingStation != null && cookingStation.m_conversion != null)
                        vanillaCookingStationConversions = new List<CookingStation.ItemConversion>(cookingStation.m_conversion);
                    if (vanillaCookingStationIronConversions == null && cookingStationIron != null && cookingStationIron.m_conversion != null)
                        vanillaCookingStationIronConversions = new List<CookingStation.ItemConversion>(cookingStationIron.m_conversion);
                    if (vanillaOvenConversions == null && cookingStationOven != null && cookingStationOven.m_conversion != null)
                        vanillaOvenConversions = new List<CookingStation.ItemConversion>(cookingStationOven.m_conversion);
                    if (vanillaFermenterConversions == null && fermenter != null && fermenter.m_conversion != null)
                        vanillaFermenterConversions = new List<Fermenter.ItemConversion>(fermenter.m_conversion);
                    CookingStation smokehouseWood = scene.GetPrefab("VC_SmokehouseWood")?.GetComponent<CookingStation>();
                    CookingStation smokehouseStone = scene.GetPrefab("VC_SmokehouseStone")?.GetComponent<CookingStation>();
                    CookingStation dryingRack1 = scene.GetPrefab("VC_DryingHook")?.GetComponent<CookingStation>();
                    CookingStation dryingRack2 = scene.GetPrefab("VC_DryingRack")?.GetComponent<CookingStation>();
                    Fermenter foodBarrel1 = scene.GetPrefab("VC_FoodBarrel1")?.GetComponent<Fermenter>();
                    Fermenter foodBarrel2 = scene.GetPrefab("VC_FoodBarrel2")?.GetComponent<Fermenter>();
                    Fermenter legendFermenter = scene.GetPrefab("VC_LegendFermenter")?.GetComponent<Fermenter>();
                    Fermenter dvergrCauldron = scene.GetPrefab("VC_DvergrCauldron")?.GetComponent<Fermenter>();

                    // Every list is emptied before it is rebuilt, so repeated calls replace
                    // entries instead of appending them. This must follow the caching above, or
                    // the first cache would capture empty lists.
                    ClearAllConversions(cookingStation, cookingStationIron, cookingStationOven, fermenter, smokehouseWood, smokehouseStone, dryingRack1, dryingRack2, foodBarrel1, foodBarrel2, legendFermenter, dvergrCauldron);

                    // Restore vanilla then apply config for vanilla prefabs
                    if (cookingStation != null)
                    {
                        // Vanilla entries go in first, and config entries are appended after them.
                        RestoreVanillaConversions(cookingStation, vanillaCookingStationConversions);
                        ApplyCookingStationConversions(scene, cookingStation, ValheimCuisinePlugin.CookingStationConversions.Value, "Cooking Station");
                    }
                    if (cookingStationIron != null)
                    {
                        RestoreVanillaConversions(cookingStationIron, vanillaCookingStationIronConversions);
                        ApplyCookingStationConversions(scene, cookingStationIron, ValheimCuisinePlugin.CookingStationIronConversions.Value, "Iron Cooking Station");
                    }
                    if (cookingStationOven != null)
                    {
                        RestoreVanillaConversions(cookingStationOven, vanillaOvenConversions);
                        ApplyCookingStationConversions(scene, cookingStationOven, ValheimCuisinePlugin.OvenConversions.Value, "Oven");
                    }
                    if (fermenter != null)
                    {
                        RestoreVanillaConversions(fermenter, vanillaFermenterConversions);
                        ApplyFermenterConversions(scene, fermenter, ValheimCuisinePlugin.FermenterConversions.Value, "Fermenter");
                    }

                    // Mod prefabs: no vanilla entries to restore
                    if (smokehouseWood != null) ApplyCookingStationConversions(scene, smokehouseWood, ValheimCuisinePlugin.SmokehouseWoodConversions.Value, "Wooden Smokehouse");
                    if (smokehouseStone != null) ApplyCookingStationConversions(scene, smokehouseStone, ValheimCuisinePlugin.SmokehouseStoneConversions.Value, "Stone Smokehouse");
                    if (dryingRack1 != null) ApplyCookingStationConversions(scene, dryingRack1, ValheimCuisinePlugin.DryingRack1Conversions.Value, "Drying Hook");
                    if (dryingRack2 != null) ApplyCookingStationConversions(scene, dryingRack2, ValheimCuisinePlugin.DryingRack2Conversions.Value, "Drying Rack");
                    if (foodBarrel1 != null) ApplyFermenterConversions(scene, foodBarrel1, ValheimCuisinePlugin.FoodBarrel1Conversions.Value, "Food Fermenter");
                    if (foodBarrel2 != null) ApplyFermenterConversions(scene, foodBarrel2, ValheimCuisinePlugin.FoodBarrel2Conversions.Value, "Ashwood Food Fermenter");
                    if (legendFermenter != null) ApplyFermenterConversions(scene, legendFermenter, ValheimCuisinePlugin.LegendFermenterConversions.Value, "Great Fermenter");
                    if (dvergrCauldron != null) ApplyFermenterConversions(scene, dvergrCauldron, ValheimCuisinePlugin.DvergrCauldronConversions.Value, "Dvergr Cauldron");

                    // Placed stations keep their own list objects, so prefab changes reach them
                    // only through this copy step.
                    if (updateWorldInstances)
                    {
                        UpdateAllWorldInstances(scene, cookingStation, cookingStationIron, cookingStationOven, fermenter, 
                            smokehouseWood, smokehouseStone, dryingRack1, dryingRack2, foodBarrel1, foodBarrel2, legendFermenter, dvergrCauldron);
                    }

                    ValheimCuisineLogger.LogInfo(updateWorldInstances ? 
                        "[Conversions] All conversions applied from config (prefabs and world instances updated)" : 
                        "[Conversions] All conversions applied from config (prefabs only, world instances will update on config reload)");
                }
                catch (Exception ex)
                {
                    // Any exception stops the rest of the rebuild and is only logged. Stations
                    // handled before the failure keep their new lists, while later ones stay as
                    // they were left at that point.
                    ValheimCuisineLogger.LogError($"Error applying conversions: {ex}");
                }
            }

            /// <summary>
            /// Adds a fresh ItemConversion for each cached entry, copying only the input, output
            /// and cook time, so the station's entries are separate objects from the cached ones. A
            /// null station or cache adds nothing.
            /// </summary>
            static void RestoreVanillaConversions(CookingStation station, List<CookingStation.ItemConversion> vanillaConversions)
            {
                if (station == null || vanillaConversions == null) return;
                foreach (var c in vanillaConversions)
                {
                    station.m_conversion.Add(new CookingStation.ItemConversion
                    {
                        m_from = c.m_from,
                        m_to = c.m_to,
                        m_cookTime = c.m_cookTime
                    });
                }
            }

            /// <summary>
            /// Fermenter counterpart, copying the input, output and produced count into new
            /// entries.
            /// </summary>
            static void RestoreVanillaConversions(Fermenter fermenter, List<Fermenter.ItemConversion> vanillaConversions)
            {
                if (fermenter == null || vanillaConversions == null) return;
                foreach (var c in vanillaConversions)
                {
                    fermenter.m_conversion.Add(new Fermenter.ItemConversion
                    {
                        m_from = c.m_from,
                        m_to = c.m_to,
                        m_producedItems = c.m_producedItems
                    });
                }
            }

            /// <summary>
            /// Updates all existing cooking station and fermenter instances in the world with current configuration
            /// </summary>
            static void UpdateAllWorldInstances(ZNetScene scene, CookingStation cookingStationPrefab, CookingStation cookingStationIronPrefab, CookingStation cookingStationOvenPrefab, Fermenter fermenterPrefab, CookingStation smokehouseWoodPrefab, CookingStation smokehouseStonePrefab, CookingStation dryingRack1Prefab, CookingStation dryingRack2Prefab, Fermenter foodBarrel1Prefab, Fermenter foodBarrel2Prefab, Fermenter legendFermenterPrefab, Fermenter dvergrCauldronPrefab)
            {
                // Existing instances are updated only once a local player exists. Otherwise the
                // whole step is skipped with a warning, and only the prefabs have changed.
                if (Player.m_localPlayer == null)
                {
                    ValheimCuisineLogger.LogWarning("[Conversions] Skipping world instance update - player not yet loaded");
                    return;
                }

                int updatedCount = 0;

                // Find and update all cooking stations (vanilla and mod)
                var allCookingStations = Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None);
                // Each found station is matched by its prefab name. A name not listed here, or one
                // whose prefab was not found, is left unchanged.
                foreach (var station in allCookingStations)
                {
                    if (station == null) continue;

                    string stationName = Utils.GetPrefabName(station.gameObject);

                    if (stationName == "piece_cookingstation" && cookingStationPrefab != null)
                    {
                        // Each instance gets its own list, but the ItemConversion objects inside
                        // it are the same ones the prefab's list holds.
                        station.m_conversion = new List<CookingStation.ItemConversion>(cookingStationPrefab.m_conversion);
                        updatedCount++;
                    }
                    else if (stationName == "piece_cookingstation_iron" && cookingStationIronPrefab != null)
                    {
                        station.m_conversion = new List<CookingStation.ItemConversion>(cookingStationIronPrefab.m_conversion);
                        updatedCount++;
                    }
                    else if (stationName == "piece_oven" && cookingStationOvenPrefab != null)
                    {
                        station.m_conversion = new List<CookingStation.ItemConversion>(cookingStationOvenPrefab.m_conversion);
                        updatedCount++;
                    }
                    else if (stationName == "VC_SmokehouseWood" && smokehouseWoodPrefab != null)
                    {
                        station.m_conversion = new List<CookingStation.ItemConversion>(smokehouseWoodPrefab.m_conversion);
                        updatedCount++;
                    }
                    else if (stationName == "VC_SmokehouseStone" && smokehouseStonePrefab != null)
                    {
                        station.m_conversion = new List<CookingStation.ItemConversion>(smokehouseStonePrefab.m_conversion);
                        updatedCount++;
                    }
                    else if (stationName == "VC_DryingHook" && dryingRack1Prefab != null)
                    {
                        station.m_conversion = new List<CookingStation.ItemConversion>(dryingRack1Prefab.m_conversion);
                        updatedCount++;
                    }
                    else if (stationName == "VC_DryingRack" && dryingRack2Prefab != null)
                    {
                        station.m_conversion = new List<CookingStation.ItemConversion>(dryingRack2Prefab.m_conversion);
                        updatedCount++;
                    }
                }

                // Find and update all fermenters (vanilla and mod)
                var allFermenters = Object.FindObjectsByType<Fermenter>(FindObjectsSortMode.None);
                // Fermenters are matched the same way, covering the vanilla one and four mod ones.
                foreach (var fermenter in allFermenters)
                {
                    if (fermenter == null) continue;

                    string fermenterName = Utils.GetPrefabName(fermenter.gameObject);

                    if (fermenterName == "fermenter" && fermenterPrefab != null)
                    {
                        fermenter.m_conversion = new List<Fermenter.ItemConversion>(fermenterPrefab.m_conversion);
                        updatedCount++;
                    }
                    else if (fermenterName == "VC_FoodBarrel1" && foodBarrel1Prefab != null)
                    {
                        fermenter.m_conversion = new List<Fermenter.ItemConversion>(foodBarrel1Prefab.m_conversion);
                        updatedCount++;
                    }
                    else if (fermenterName == "VC_FoodBarrel2" && foodBarrel2Prefab != null)
                    {
                        fermenter.m_conversion = new List<Fermenter.ItemConversion>(foodBarrel2Prefab.m_conversion);
                        updatedCount++;
                    }
                    else if (fermenterName == "VC_LegendFermenter" && legendFermenterPrefab != null)
                    {
                        fermenter.m_conversion = new List<Fermenter.ItemConversion>(legendFermenterPrefab.m_conversion);
                        updatedCount++;
                    }
                    else if (fermenterName == "VC_DvergrCauldron" && dvergrCauldronPrefab != null)
                    {
                        fermenter.m_conversion = new List<Fermenter.ItemConversion>(dvergrCauldronPrefab.m_conversion);
                        updatedCount++;
                    }
                }

                if (updatedCount > 0)
                {
                    ValheimCuisineLogger.LogInfo($"[Conversions] Updated {updatedCount} existing station instances in the world");
                }
            }

            /// <summary>
            /// Clears all conversion lists from various station types.
            /// </summary>
            static void ClearAllConversions(params object[] stations)
            {
                // Takes objects so both station types can be passed in one call. Nulls and any
                // other type are ignored.
                foreach (var station in stations)
                {
                    if (station == null) continue;

                    if (station is CookingStation cs)
                    {
                        cs.m_conversion.Clear();
                    }
                    else if (station is Fermenter f)
                    {
                        f.m_conversion.Clear();
                    }
                }
            }

            /// <summary>
            /// Parses and applies cooking station conversions from config
            /// </summary>
            static void ApplyCookingStationConversions(ZNetScene scene, CookingStation station, string configValue, string stationName)
            {
                // An empty setting adds nothing. For vanilla prefabs, only the restored vanilla
                // entries then remain.
                if (string.IsNullOrWhiteSpace(configValue)) return;

                // Entries are separated by ';', each as "input:output:seconds"; for example,
                // "InputPrefab:OutputPrefab:25" adds one conversion with a 25 cook time.
                var conversions = configValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                int count = 0;

                foreach (var conversion in conversions)
                {
                    var parts = conversion.Split(':');
                    // Any entry without exactly two colons is logged and skipped, and the
                    // remaining entries still apply.
                    if (parts.Length != 3)
                    {
                        ValheimCuisineLogger.LogWarning($"[Conversions] Invalid format for {stationName}: {conversion}");
                        continue;
                    }

                    string inputName = parts[0].Trim();
                    string outputName = parts[1].Trim();

                    // The cook time is parsed with the invariant number format, so "2.5" reads the
                    // same on every locale, and no range check is applied.
                    if (!float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float cookTime))
                    {
                        ValheimCuisineLogger.LogWarning($"[Conversions] Invalid cook time for {stationName}: {parts[2]}");
                        continue;
                    }

                    GameObject inputObj = scene.GetPrefab(inputName);
                    GameObject outputObj = scene.GetPrefab(outputName);

                    // Unknown prefab names are skipped without a log, unlike format and number
                    // errors.
                    if (inputObj == null || outputObj == null)
                    {
                        continue;
                    }

                    ItemDrop input = inputObj.GetComponent<ItemDrop>();
                    ItemDrop output = outputObj.GetComponent<ItemDrop>();

                    // Both prefabs must carry an ItemDrop, because the conversion stores item
                    // components rather than names.
                    if (input == null || output == null)
                    {
                        continue;
                    }

                    // There is no duplicate check: an input already listed, by vanilla or by an
                    // earlier entry, gets another entry.
                    station.m_conversion.Add(new CookingStation.ItemConversion
                    {
                        m_cookTime = cookTime,
                        m_from = input,
                        m_to = output
                    });
                    count++;
                }

                if (count > 0)
                {
                    ValheimCuisineLogger.LogInfo($"[Conversions] Added {count} conversions to {stationName}");
                }
            }

            /// <summary>
            /// Parses and applies fermenter conversions from config.
            /// </summary>
            static void ApplyFermenterConversions(ZNetScene scene, Fermenter fermenter, string configValue, string fermenterName)
            {
                // Same entry layout as cooking stations, but the third field is how many output
                // items one input yields.
                if (string.IsNullOrWhiteSpace(configValue)) return;

                var conversions = configValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                int count = 0;

                foreach (var conversion in conversions)
                {
                    var parts = conversion.Split(':');
                    if (parts.Length != 3)
                    {
                        ValheimCuisineLogger.LogWarning($"[Conversions] Invalid format for {fermenterName}: {conversion}");
                        continue;
                    }

                    string inputName = parts[0].Trim();
                    string outputName = parts[1].Trim();

                    // Parsed as an integer using current-culture rules and with no range check, so
                    // 0 or negative counts are accepted as written.
                    if (!int.TryParse(parts[2].Trim(), out int producedItems))
                    {
                        ValheimCuisineLogger.LogWarning($"[Conversions] Invalid produced items for {fermenterName}: {parts[2]}");
                        continue;
                    }

                    GameObject inputObj = scene.GetPrefab(inputName);
                    GameObject outputObj = scene.GetPrefab(outputName);

                    // As with cooking stations, unknown prefab names are skipped without logging.
                    if (inputObj == null || outputObj == null)
                    {
                        continue;
                    }

                    ItemDrop input = inputObj.GetComponent<ItemDrop>();
                    ItemDrop output = outputObj.GetComponent<ItemDrop>();

                    if (input == null || output == null)
                    {
                        continue;
                    }

                    // Appended after the restored vanilla entries, with no check for an input that
                    // is already listed.
                    fermenter.m_conversion.Add(new Fermenter.ItemConversion
                    {
                        m_from = input,
                        m_to = output,
                        m_producedItems = producedItems
                    });
                    count++;
                }

                if (count > 0)
                {
                    ValheimCuisineLogger.LogInfo($"[Conversions] Added {count} conversions to {fermenterName}");
                }
            }
        }

        /// <summary>
        /// Before each status query, the fermentation duration of matching fermenters is
        /// overwritten from config, so config edits take effect on the next query without
        /// reapplying conversions.
        /// </summary>
        [HarmonyPatch(typeof(Fermenter), "GetStatus")]
        public static class Fermenter_OverrideDuration
        {
            [HarmonyPrefix]
            static void Prefix(Fermenter __instance)
            {
                // The name comes from the GameObject name with "(Clone)" removed, so spawned
                // instances match their prefab name; "VC_FoodBarrel1(Clone)" becomes
                // "VC_FoodBarrel1".
                string name = __instance.gameObject.name.Replace("(Clone)", "").Trim();

                // Only these four names are handled. Other fermenters, such as VC_DvergrCauldron,
                // keep whatever duration they already have.
                switch (name)
                {
                    case "fermenter":
                        __instance.m_fermentationDuration = ValheimCuisinePlugin.VanillaFermenterTime.Value;
                        break;
                    case "VC_LegendFermenter":
                        __instance.m_fermentationDuration = ValheimCuisinePlugin.LegendFermenterTime.Value;
                        break;
                    case "VC_FoodBarrel1":
                        __instance.m_fermentationDuration = ValheimCuisinePlugin.FoodBarrel1Time.Value;
                        break;
                    case "VC_FoodBarrel2":
                        __instance.m_fermentationDuration = ValheimCuisinePlugin.FoodBarrel2Time.Value;
                        break;
                }
            }
        }

        public partial class GrimpyBoxConverter : MonoBehaviour
        {
            Container m_container;
            private ZNetView m_nview;
        }
    }
}
