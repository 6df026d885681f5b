/*
 * Adds two game stations and a creature drop change through Harmony patches and Unity components.
 * For containers whose name token matches, a converter component added after Container.Awake
 * periodically turns stacked convertible items into Ectoplasm on the owning client. Inventory,
 * interaction, GUI-hide and hover patches restrict what that box accepts, save it when owned and
 * show its contents. A collector component, injected into the VC_Freydis prefab when ZNetScene
 * wakes, stores elapsed network time in its ZDO, turns it into stored collections and spawns
 * weighted random loot when extracted. Another ZNetScene postfix rewrites bird drop tables once,
 * and a partial Player.Update patch class declares milking names.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValheimCuisine;

public partial class ValheimCuisinePlugin : BaseUnityPlugin
{
    
    // --- Grimpy's Box ---
    public partial class GrimpyBoxConverter : MonoBehaviour
    {
        /// <summary>
        /// Registry of live converters, so UpdateConversionRate can reschedule each timer when the
        /// configured interval changes. A converter joins it only after Awake passes its validity
        /// checks and leaves it in OnDestroy.
        /// </summary>
        private static readonly List<GrimpyBoxConverter> m_instances = new List<GrimpyBoxConverter>();
        
        /// <summary>
        /// Caches the container and its network view. If either is missing or the view is not
        /// valid, no timer is started and the instance is not registered, so it never converts.
        /// </summary>
        private void Awake()
        {
            m_container = GetComponent<Container>();
            m_nview = m_container?.m_nview;
            
            if (m_container == null || m_nview == null || !m_nview.IsValid())
                return;
            
            // The first conversion attempt runs one second after Awake, then again every
            // GrimpyBoxConversionTime.Value seconds, with the interval read at this moment.
            InvokeRepeating("UpdateConversion", 1f, GrimpyBoxConversionTime.Value);
            m_instances.Add(this);
            
            ValheimCuisineLogger.LogInfo($"[GrimpyBox] Converter initialized on {gameObject.name}");
        }
        
        private void OnDestroy()
        {
            m_instances.Remove(this);
        }
        
        /// <summary>
        /// Cancels and restarts every registered timer with zero delay, so the new interval takes
        /// effect at once and each box makes one attempt immediately.
        /// </summary>
        public static void UpdateConversionRate()
        {
            foreach (var converter in m_instances)
            {
                converter.CancelInvoke("UpdateConversion");
                converter.InvokeRepeating("UpdateConversion", 0f, GrimpyBoxConversionTime.Value);
            }
        }
        
        /// <summary>
        /// One conversion step per timer tick: it finds a qualifying item type, removes
        /// RequiredAmount of it across stacks, adds ProducedAmount Ectoplasm and saves the
        /// container. Only the owner runs it, so a single client changes and saves the inventory.
        /// </summary>
        private void UpdateConversion()
        {
            // Safety checks
            if (m_container == null || m_nview == null || !m_nview.IsValid())
                return;
            
            // Only convert if we own this object
            if (!m_nview.IsOwner())
                return;
            
            Inventory inventory = m_container.GetInventory();
            if (inventory == null)
                return;
            
            // Check if there's an item that can be converted
            var items = inventory.GetAllItems();
            // When nothing qualifies, every item's stack, prefab name and shared name is logged on
            // each tick.
            if (!GetConversion(items, out ItemDrop.ItemData itemToConvert, out GrimpyBoxConversionData conversionData))
            {
                // Debug: log what items we have when conversion fails
                foreach (var invItem in items)
                {
                    ValheimCuisineLogger.LogInfo($"[GrimpyBox][DIAG] stack={invItem.m_stack} prefab='{GetItemPrefabName(invItem)}' shared='{invItem.m_shared.m_name}' dropPrefabNull={invItem.m_dropPrefab == null}");
                }
                return;
            }
            
            if (itemToConvert == null || conversionData == null)
                return;
            
            // Consume required amount
            string itemPrefabName = GetItemPrefabName(itemToConvert);
            // The total is summed across all stacks of the same prefab, because one stack may hold
            // fewer than RequiredAmount.
            int availableAmount = items.Where(i => GetItemPrefabName(i) == itemPrefabName).Sum(i => i.m_stack);
            
            if (availableAmount < conversionData.RequiredAmount)
                return;
            
            // Get Ectoplasm prefab from game's ObjectDB (NOT VC_ ECTOPLASM - this IS Ectoplasm!)
            GameObject ectoplasmPrefab = ObjectDB.instance.GetItemPrefab("Ectoplasm");
            // The Ectoplasm prefab is looked up before anything is removed, so a missing prefab
            // leaves the inventory unchanged.
            if (ectoplasmPrefab == null)
            {
                ValheimCuisineLogger.LogError("[GrimpyBox] Ectoplasm prefab not found in ObjectDB!");
                return;
            }
            
            // Consume items (support multi-stack items by removing from the same item type)
            int remainingToRemove = conversionData.RequiredAmount;
            var itemsToRemove = items.Where(i => GetItemPrefabName(i) == itemPrefabName).ToList();
            // A clone of the input with its stack set to RequiredAmount is taken before removal.
            // It is what gets put back if the Ectoplasm cannot be added.
            ItemDrop.ItemData taken = itemToConvert.Clone();
            taken.m_stack = conversionData.RequiredAmount;
            // Worked example with RequiredAmount 5 and stacks of 3 and 4: the first stack is below
            // 5, so all 3 are removed and 2 remain; the second stack covers 2, so 2 are removed
            // and the loop stops, leaving 2.
            foreach (var item in itemsToRemove)
            {
                if (item.m_stack >= remainingToRemove)
                {
                    inventory.RemoveItem(item, remainingToRemove);
                    break;
                }
                else
                {
                    remainingToRemove -= item.m_stack;
                    inventory.RemoveItem(item, item.m_stack);
                }
            }
            
            // Add Ectoplasm (using the game's real Ectoplasm item)
            bool success = inventory.AddItem(ectoplasmPrefab, conversionData.ProducedAmount);
            
            if (success)
            {
                ValheimCuisineLogger.LogInfo($"[GrimpyBox] Converted {conversionData.RequiredAmount}x {itemPrefabName} to {conversionData.ProducedAmount}x Ectoplasm");
            }
            else
            {
                // The restored clone goes through the AddItem(ItemData) overload that the
                // inventory filter patch intercepts. Its prefab is convertible, so the filter lets
                // it through.
                ValheimCuisineLogger.LogError($"[GrimpyBox] Failed to add Ectoplasm to inventory!");
                // The taken inputs go back where they came from, so nothing is lost.
                inventory.AddItem(taken);
            }
            
            // Save container
            m_container.Save();
        }
        
        
        /// <summary>
        /// Returns the first item, in inventory order, whose prefab name is a key in
        /// grimpyBoxConversionDict and whose summed stacks reach that entry's RequiredAmount. Both
        /// out values stay null when nothing qualifies. If two item types both qualify, the one
        /// listed earlier wins.
        /// </summary>
        private bool GetConversion(List<ItemDrop.ItemData> items, out ItemDrop.ItemData itemToConvert, out GrimpyBoxConversionData conversionData)
        {
            itemToConvert = null;
            conversionData = null;
            
            foreach (var item in items)
            {
                string itemPrefabName = GetItemPrefabName(item);
            
            if (!grimpyBoxConversionDict.TryGetValue(itemPrefabName, out GrimpyBoxConversionData data))
                continue;
            
                // Check if we have required amount
                int availableAmount = items.Where(i => GetItemPrefabName(i) == itemPrefabName).Sum(i => i.m_stack);
                
            if (availableAmount >= data.RequiredAmount)
            {
                    itemToConvert = item;
                    conversionData = data;
                    return true;
                }
            }
            
            return false;
        }
    }
    
    /// <summary>
    /// After every Container.Awake, attaches one converter to containers carrying the box's name
    /// token. The network view must be valid, and the GetComponent check stops a second converter
    /// from being added.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class GrimpyBox_Container_Awake_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Container __instance)
        {
            // Only for Grimpy's Box
            if (__instance.m_name != "$piece_vc_volvacauldron_ext4")
                return;
            
            // Don't initialize while loading
            if (__instance.m_nview == null || !__instance.m_nview.IsValid())
                return;
            
            // Add converter if not already there
            if (__instance.GetComponent<GrimpyBoxConverter>() == null)
            {
                __instance.gameObject.AddComponent<GrimpyBoxConverter>();
            }
        }
    }
    
    // --- Grimpy's Box Inventory Filter: Only allow convertible items ---
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    public static class GrimpyBox_Inventory_AddItem_Patch
    {
        // As a Harmony prefix, returning false skips the original AddItem, so the item never
        // enters the box. The check uses the inventory's own m_name, which is expected to carry
        // the same token as the container.
        [HarmonyPrefix]
        public static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            // Only for Grimpy's Box inventory
            if (__instance.m_name != "$piece_vc_volvacauldron_ext4")
                return true; // Not Grimpy's Box, allow normal behavior
            
            // Ectoplasm is recognised by prefab name or by shared name token, so conversion output
            // is never blocked.
            string prefabName = GetItemPrefabName(item);

            // Allow Ectoplasm to be output from conversion
            if (prefabName == "Ectoplasm" || item.m_shared.m_name == "$item_ectoplasm")
                return true;
            
            // Block non-convertible items
            if (!IsGrimpyBoxConvertibleItem(prefabName))
            {
                ValheimCuisineLogger.LogWarning($"[GrimpyBox] BLOCKED: {prefabName} is not convertible!");
                
                // Show error message to player
                if (Player.m_localPlayer != null)
                {
                    // The center-screen message reaches only the local player, and only when one
                    // exists.
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, 
                        Localization.instance.Localize("$vc_grimpybox_only_convertible"));
                }
                
                return false; // Block adding this item
            }
            
            return true; // Allow convertible items
        }
    }

    /// <summary>
    /// Saves the box's inventory whenever its contents change, but only on the owning client and
    /// not while the container is still loading its data.
    /// </summary>
    [HarmonyPatch(typeof(Container), "OnContainerChanged")]
    public static class GrimpyBox_Container_OnContainerChanged_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Container __instance)
        {
            // Only for Grimpy's Box
            if (__instance.m_name != "$piece_vc_volvacauldron_ext4")
                return;
            
            if (!__instance.m_nview || !__instance.m_nview.IsValid())
                return;
            
            // CRITICAL: Save ONLY if we own this object
            // This prevents crashes in multiplayer when container is not ours
            if (__instance.IsOwner() && !__instance.m_loading)
            {
                __instance.Save();
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    public static class GrimpyBox_Container_Interact_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Container __instance, bool __result)
        {
            // __result is the return value of the original Interact. Saving is skipped when that
            // interaction did not succeed.
            if (!__result)
                return;
            
            // Only for Grimpy's Box
            if (__instance.m_name != "$piece_vc_volvacauldron_ext4")
                return;
            
            // CRITICAL: Save ONLY if we own this object
            if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.IsOwner())
            {
                __instance.Save();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    public static class GrimpyBox_InventoryGui_Hide_Patch
    {
        /// <summary>
        /// As a prefix, this reads m_currentContainer before the original Hide runs, and saves the
        /// open box when the client owns it.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(InventoryGui __instance)
        {
            Container currentContainer = __instance.m_currentContainer;
            if (currentContainer != null && currentContainer.m_name == "$piece_vc_volvacauldron_ext4")
            {
                if (currentContainer.m_nview != null && currentContainer.m_nview.IsValid() && currentContainer.IsOwner())
                {
                    currentContainer.Save();
                }
            }
        }
    }
    
    [HarmonyPatch(typeof(Container), "GetHoverText")]
    public static class GrimpyBox_Container_GetHoverText_Patch
    {
        /// <summary>
        /// Appends lines to the game's hover text. The Ectoplasm line shows the total across
        /// stacks, for example 5 and 3 show as 8. The empty line appears only when the box holds no
        /// items at all, and the interval line is always added.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Container __instance, ref string __result)
        {
            // Only for Grimpy's Box
            if (__instance.m_name != "$piece_vc_volvacauldron_ext4")
                return;
            
            Inventory inventory = __instance.GetInventory();
            if (inventory == null)
                return;
            
            // Show Ectoplasm count (item count already shown by base game)
            int ectoplasmAmount = inventory.GetAllItems()
                .Where(i => GetItemPrefabName(i) == "Ectoplasm" || i.m_shared.m_name == "$item_ectoplasm")
                .Sum(i => i.m_stack);
            if (ectoplasmAmount > 0)
            {
                __result += "\n\n<color=yellow>" + Localization.instance.Localize("$vc_grimpybox_ectoplasm") + ":</color> " + ectoplasmAmount.ToString();
            }
            else if (inventory.GetAllItems().Count == 0)
            {
                __result += "\n<color=yellow>" + Localization.instance.Localize("$vc_grimpybox_empty") + "</color>";
            }
            
            __result += "\n<color=yellow>" + Localization.instance.Localize("$vc_grimpybox_conversion_time") + ":</color> " + GrimpyBoxConversionTime.Value.ToString() + "s";
        }
    }
    // --- End Grimpy's Box ---

    // --- Freydis FreydisCollector Implementation ---
    [System.Serializable]
    public class FreydisResource
    {
        /// <summary>
        /// Item prefab name, looked up in ObjectDB when the reward spawns.
        /// </summary>
        public string itemName;
        /// <summary>
        /// Spawned amount is a random integer from minAmount to maxAmount, both inclusive.
        /// </summary>
        public int minAmount = 1;
        public int maxAmount = 3;
        /// <summary>
        /// Used as a relative weight in SelectWeightedItem, not as a standalone percentage.
        /// </summary>
        public float dropChance = 100f; 
    }

    /// <summary>
    /// Raven-style collector: it accrues one stored collection per m_secPerUnit seconds of network
    /// time, up to m_maxLevel, and keeps its level and progress in the ZDO. Interacting spends all
    /// stored collections, one loot roll each.
    /// </summary>
    public class FreydisCollector : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Localization tokens, resolved at display time.
        /// </summary>
        public string m_name = "$piece_vc_freydis";
        public float m_secPerUnit = 60f;
        public int m_maxLevel = 5;
        public List<FreydisResource> m_collectionRewards = new List<FreydisResource>();
        public EffectList m_spawnEffect = new EffectList();
        /// <summary>
        /// Percent thresholds that PerformLootRoll compares against one 0-100 roll per stored
        /// collection.
        /// </summary>
        public float m_doubleDropChance = 50f;
        public float m_tripleDropChance = 25f;

        public string m_extractText = "$piece_vc_freydis_findings";
        public string m_collectingText = "$piece_vc_freydis_collecting";
        public string m_readyText = "$piece_vc_freydis_ready";
        public string m_fullText = "$piece_vc_freydis_full";

        private ZNetView m_nview;
        public Transform m_spawnPoint;
        public GameObject m_visualObject;
        public GameObject m_ravenSpeak;
        public GameObject m_workingEffect;
        public GameObject m_notEmptyEffect;

        /// <summary>
        /// Makes Awake read the configuration only once per component.
        /// </summary>
        private bool m_configured = false;

        public void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null)
                return;

            // Configuration is read before any ZDO checks, so rewards exist even when the view is
            // not yet ready.
            if (!m_configured)
            {
                ConfigureFromConfig();
                m_configured = true;
            }

            if (m_spawnPoint == null)
            {
                m_spawnPoint = transform;
            }

            if (m_nview.GetZDO() == null)
                return;

            // The owner records a start time when none is stored yet, so the first tick measures
            // time from placement.
            if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, 0L) == 0L)
            {
                m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
            }

            // Both RPCs must be registered before any client invokes them on this view.
            m_nview.Register("RPC_Extract", new Action<long>(RPC_Extract));
            m_nview.Register("RPC_UpdateEffects", new Action<long>(RPC_UpdateEffects));
            
            // UpdateTick first runs two seconds after Awake, then every five seconds.
            InvokeRepeating("UpdateTick", 2, 5);
        }

        /// <summary>
        /// Reads the tuning values, using the built-in defaults when a config entry is null. It
        /// then rebuilds the reward list from a comma-separated table whose entries have the form
        /// name:min:max:chance, for example ItemA:1:3:40.
        /// </summary>
        private void ConfigureFromConfig()
        {
            m_secPerUnit = FreydisCooldownTime?.Value ?? 60f;
            m_maxLevel = FreydisMaxStoredCollections?.Value ?? 5;
            m_doubleDropChance = FreydisDoubleDropChance?.Value ?? 50f;
            m_tripleDropChance = FreydisTripleDropChance?.Value ?? 25f;

            m_collectionRewards.Clear();
            string dropTable = FreydisDropTable?.Value ?? "";
            if (string.IsNullOrWhiteSpace(dropTable)) return;

            // Entries that do not split into exactly four parts, or whose numbers fail to parse,
            // are skipped silently.
            string[] entries = dropTable.Split(',');
            foreach (string entry in entries)
            {
                string[] parts = entry.Trim().Split(':');
                if (parts.Length == 4)
                {
                    // The chance is parsed with the invariant culture so that 12.5 reads the same
                    // on any locale. The two integers use the current culture.
                    if (int.TryParse(parts[1], out int min) && int.TryParse(parts[2], out int max) && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float chance))
                    {
                        m_collectionRewards.Add(new FreydisResource { itemName = parts[0].Trim(), minAmount = min, maxAmount = max, dropChance = chance });
                    }
                }
            }
        }

        /// <summary>
        /// With stored collections it shows the count and a use prompt. Otherwise it shows the
        /// status token from GetStatusText.
        /// </summary>
        public string GetHoverText()
        {
            int level = GetLevel();
            string locName = Localization.instance.Localize(m_name);
            if (level > 0)
            {
                // Level 1 picks the singular template and any other positive level picks the
                // plural one. Its {0} placeholder is replaced with the count.
                string pluralKey = (level == 1) ? "$piece_vc_freydis_singular" : "$piece_vc_freydis_plural";
                string localizedHover = Localization.instance.Localize(pluralKey);
                localizedHover = localizedHover.Replace("{0}", level.ToString()); 
                locName += " (" + localizedHover + ")"; 
                locName += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Localization.instance.Localize(m_extractText);
            }
            else
            {
                locName += " ( " + Localization.instance.Localize(GetStatusText()) + " )";
            }
            // The whole string is localized once more so that embedded tokens such as $KEY_Use are
            // also resolved.
            return Localization.instance.Localize(locName);
        }

        public string GetHoverName() => Localization.instance.Localize(m_name);
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Returns true when ward access is denied, so the interaction counts as handled without
        /// extracting, and false when nothing is stored. Held-key repeats are ignored.
        /// </summary>
        public bool Interact(Humanoid character, bool repeat, bool alt)
        {
            if (repeat) return false;
            if (!PrivateArea.CheckAccess(base.transform.position, 0f, true)) return true;
            if (GetLevel() > 0) { Extract(); return true; }
            return false;
        }

        /// <summary>
        /// The full state is checked first. With m_maxLevel 5, level 5 shows full, levels 1 to 4
        /// show ready and level 0 shows collecting.
        /// </summary>
        public string GetStatusText()
        {
            int level = GetLevel();
            if (level >= m_maxLevel) return m_fullText;
            if (level > 0) return m_readyText;
            return m_collectingText;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Extraction goes through the network view as an RPC rather than calling RPC_Extract
        /// directly.
        /// </summary>
        public void Extract() => m_nview.InvokeRPC("RPC_Extract");

        /// <summary>
        /// One loot roll is made per stored collection; for example, level 3 gives three rolls. The
        /// level is then reset to zero and every client is told to refresh its effects. Nothing
        /// happens when the reward list is empty, so stored collections are kept.
        /// </summary>
        public void RPC_Extract(long caller)
        {
            int level = GetLevel();
            if (level > 0 && m_collectionRewards.Count > 0)
            {
                m_spawnEffect.Create(m_spawnPoint.position, Quaternion.identity, null, 1f, -1, default(ZDOID));

                for (int i = 0; i < level; i++)
                {
                    PerformLootRoll();
                }

                ResetLevel();
                m_nview.InvokeRPC(ZNetView.Everybody, "RPC_UpdateEffects");
            }
        }

        // ---- Deep North Unlock Logic ----
        private const string DeepNorthGlobalKey = "defeated_fader";

        /// <summary>
        /// The extra pool is unlocked only while the named global key is set in ZoneSystem.
        /// </summary>
        private bool IsDeepNorthUnlocked()
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(DeepNorthGlobalKey);
        }

        private List<FreydisResource> m_deepNorthRewards = new List<FreydisResource>();
        private string m_deepNorthTableCache = null;

        /// <summary>
        /// Parses FreydisDeepNorthDropTable in the same name:min:max:chance format, caching the
        /// result against the raw string. Because the cache starts as null, the first call always
        /// parses, even an empty string; later calls re-parse only when the config text changes.
        /// </summary>
        private List<FreydisResource> GetDeepNorthRewards()
        {
            string tableStr = FreydisDeepNorthDropTable?.Value ?? "";
            if (tableStr == m_deepNorthTableCache)
                return m_deepNorthRewards; // Return cached version if config hasn't changed

            m_deepNorthTableCache = tableStr;
            m_deepNorthRewards.Clear();
            if (string.IsNullOrWhiteSpace(tableStr)) return m_deepNorthRewards;

            string[] entries = tableStr.Split(',');
            foreach (string entry in entries)
            {
                string[] parts = entry.Trim().Split(':');
                if (parts.Length == 4)
                {
                    if (int.TryParse(parts[1], out int min) && int.TryParse(parts[2], out int max) && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float chance))
                    {
                        m_deepNorthRewards.Add(new FreydisResource { itemName = parts[0].Trim(), minAmount = min, maxAmount = max, dropChance = chance });
                    }
                }
            }
            return m_deepNorthRewards;
        }

        private void PerformLootRoll()
        {
            int dropCount = 1;
            // With triple 25 and double 50: a roll of 10 gives 3 drops, 60 gives 2 (at most 75)
            // and 80 gives 1.
            float luckRoll = UnityEngine.Random.Range(0f, 100f);
            if (luckRoll <= m_tripleDropChance) dropCount = 3;
            else if (luckRoll <= m_tripleDropChance + m_doubleDropChance) dropCount = 2;

            // Build the reward pool: always the vanilla pool, plus Deep North additions when unlocked.
            List<FreydisResource> pool = new List<FreydisResource>(m_collectionRewards);
            // Unlocked extras are appended after the base entries, so they compete in the same
            // weighted draw.
            if (IsDeepNorthUnlocked())
            {
                pool.AddRange(GetDeepNorthRewards());
            }

            // Pairs each pool index with its weight. The chosen pair is removed after each pick,
            // so one roll never yields the same entry twice. With two entries and three drops,
            // only two items spawn.
            List<(int index, float weight)> tempRewards = new List<(int index, float weight)>();
            for (int i = 0; i < pool.Count; i++) 
                tempRewards.Add((i, pool[i].dropChance));

            for (int i = 0; i < dropCount && tempRewards.Count > 0; i++)
            {
                int weightedIndex = SelectWeightedItem(tempRewards);
                FreydisResource selectedReward = pool[tempRewards[weightedIndex].index];
                tempRewards.RemoveAt(weightedIndex);

                SpawnItem(selectedReward);
            }
        }

        /// <summary>
        /// Picks an index with probability proportional to weight. It walks the running sum until
        /// the sum reaches the roll. With weights 10 and 30 the total is 40; a roll of 25 passes 10
        /// and stops at 40, returning index 1.
        /// </summary>
        private int SelectWeightedItem(List<(int index, float weight)> items)
        {
            float totalWeight = 0;
            foreach (var item in items) totalWeight += item.weight;

            float roll = UnityEngine.Random.Range(0, totalWeight);
            float currentWeight = 0;

            for (int i = 0; i < items.Count; i++)
            {
                currentWeight += items[i].weight;
                if (roll <= currentWeight) return i;
            }

            // Falls back to the last index when no running sum reaches the roll.
            return items.Count - 1;
        }

        private void SpawnItem(FreydisResource resource)
        {
            // Unknown item names spawn nothing, and that pick is still used up.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(resource.itemName);
            if (prefab == null) return;

            // The integer overload of Random.Range excludes its upper bound, hence the +1; min 1
            // and max 3 yield 1, 2 or 3.
            int amount = UnityEngine.Random.Range(resource.minAmount, resource.maxAmount + 1);
            // Each item lands within 0.3 units of the spawn point, so several drops do not stack
            // at one spot.
            Vector3 randomOffset = UnityEngine.Random.insideUnitSphere * 0.3f;
            Vector3 pos = m_spawnPoint.position + randomOffset;

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ItemDrop itemDrop = go.GetComponent<ItemDrop>();
            
            // The stack size is set on the spawned ItemDrop and saved so its data is stored on the
            // network object.
            if (itemDrop?.m_itemData != null)
            {
                itemDrop.m_itemData.m_stack = amount;
                itemDrop.Save();
            }
        }

        /// <summary>
        /// Returns the seconds since the stored time and stores now as the new time, so each call
        /// uses up the elapsed interval. Any extra caller would take time away from accrual. When
        /// no time is stored, the default is now, giving 0; negative gaps also return 0.
        /// </summary>
        public float GetTimeSinceLastUpdate()
        {
            if (m_nview?.GetZDO() == null) return 0.0f;
            DateTime zdoTime = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks));
            DateTime now = ZNet.instance.GetTime();
            TimeSpan timeSinceLastUpdate = now - zdoTime;
            
            m_nview.GetZDO().Set(ZDOVars.s_lastTime, now.Ticks);
            return timeSinceLastUpdate.TotalSeconds < 0 ? 0.0f : (float)timeSinceLastUpdate.TotalSeconds;
        }

        /// <summary>
        /// Sets the stored level to zero.
        /// </summary>
        public void ResetLevel() => m_nview.GetZDO().Set(ZDOVars.s_level, 0, false);
        
        public void IncreaseLevel(int amount)
        {
            int current = GetLevel();
            // The level is clamped to 0 through m_maxLevel; current 4 plus 3 with maximum 5 stores
            // 5.
            int target = Mathf.Clamp(current + amount, 0, m_maxLevel);
            m_nview.GetZDO().Set(ZDOVars.s_level, target, false);
        }

        public int GetLevel()
        {
            if (m_nview?.GetZDO() == null) return 0;
            return m_nview.GetZDO().GetInt(ZDOVars.s_level, 0);
        }

        /// <summary>
        /// Each tick takes ownership if needed, then turns elapsed time into stored collections on
        /// the owner. Visuals are refreshed on every client whose view is valid.
        /// </summary>
        public void UpdateTick()
        {
            if (m_nview?.GetZDO() == null || !m_nview.IsValid())
                return;
            
            // CRITICAL: Claim ownership to prevent "zdoid is not local" errors in multiplayer
            if (!m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }

            if (m_nview.IsOwner())
            {
                // Elapsed time is read even when full, so the time spent full is not counted
                // later.
                float deltaTime = GetTimeSinceLastUpdate();
                int level = GetLevel();
                
                if (level < m_maxLevel)
                {
                    float product = m_nview.GetZDO().GetFloat(ZDOVars.s_product, 0.0f);
                    product += deltaTime;
                    
                    // With m_secPerUnit 60, a saved 50 plus 85 elapsed gives 135, which adds 2
                    // collections; progress then restarts at 0 and the 15-second remainder is not
                    // carried.
                    if (product >= m_secPerUnit)
                    {
                        int unitsToAdd = (int)(product / m_secPerUnit);
                        IncreaseLevel(unitsToAdd);
                        product = 0f; 
                    }
                    m_nview.GetZDO().Set(ZDOVars.s_product, product);
                }
            }
            UpdateEffects();
        }

        public void RPC_UpdateEffects(long caller) => UpdateEffects();

        /// <summary>
        /// Raven visuals show while anything is stored, the not-empty effect shows only when full,
        /// and the working effect shows only at zero. Objects that are not assigned are skipped.
        /// </summary>
        public void UpdateEffects()
        {
            int level = GetLevel();
            if (m_visualObject != null) m_visualObject.SetActive(level > 0);
            if (m_ravenSpeak != null) m_ravenSpeak.SetActive(level > 0);
            if (m_notEmptyEffect != null) m_notEmptyEffect.SetActive(level >= m_maxLevel);
            if (m_workingEffect != null) m_workingEffect.SetActive(level == 0);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class FreydisPatch 
    {
        /// <summary>
        /// Edits the VC_Freydis prefab itself, so every instance spawned from it carries a
        /// configured collector. The component goes on the child holding the Piece, or on the root
        /// when no Piece is found.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            if (__instance?.m_prefabs == null) return;
            GameObject prefab = __instance.GetPrefab("VC_Freydis");
            if (prefab == null)
                return;
            
            // The piece component is on a child object, get it first
            Piece piece = prefab.GetComponentInChildren<Piece>();
            GameObject targetObject = piece != null ? piece.gameObject : prefab;
            
            // The component named RavenInteraction is removed from that object before the
            // collector is attached.
            var legacyScript = targetObject.GetComponent("RavenInteraction");
            if (legacyScript != null) { UnityEngine.Object.DestroyImmediate(legacyScript); }

            // An existing collector is reused, so repeated scene loads do not stack components.
            FreydisCollector collector = targetObject.GetComponent<FreydisCollector>();
            if (collector == null) { collector = targetObject.AddComponent<FreydisCollector>(); }

            // Search for components in the child object, not the root
            Transform spawnPoint = FindChildRecursive(targetObject.transform, "SpawnPoint");
            // The spawn point falls back to the target object's own transform when no child named
            // SpawnPoint exists.
            collector.m_spawnPoint = spawnPoint != null ? spawnPoint : targetObject.transform;

            Transform visual = FindChildRecursive(targetObject.transform, "Raven");
            if (visual != null) { collector.m_visualObject = visual.gameObject; }

            Transform speech = FindChildRecursive(targetObject.transform, "RavenSpeak");
            if (speech != null) { collector.m_ravenSpeak = speech.gameObject; }
            
            Transform workingEffect = FindChildRecursive(targetObject.transform, "WorkingEffect");
            Transform notEmptyEffect = FindChildRecursive(targetObject.transform, "NotEmptyEffect");
            if (workingEffect != null) collector.m_workingEffect = workingEffect.gameObject;
            if (notEmptyEffect != null) collector.m_notEmptyEffect = notEmptyEffect.gameObject;
            
            // If not found from prefab, create them
            if (collector.m_workingEffect == null)
            {
                // Placeholder objects are created when the prefab has no effect children, so the
                // references are never null. They start inactive.
                collector.m_workingEffect = new GameObject("WorkingEffect");
                collector.m_workingEffect.transform.SetParent(targetObject.transform);
                collector.m_workingEffect.SetActive(false);
            }
            if (collector.m_notEmptyEffect == null)
            {
                collector.m_notEmptyEffect = new GameObject("NotEmptyEffect");
                collector.m_notEmptyEffect.transform.SetParent(targetObject.transform);
                collector.m_notEmptyEffect.SetActive(false);
            }
        }
        
        /// <summary>
        /// Depth-first search by child name. At each level the direct children are checked before
        /// descending, and the first match found is returned. It returns null when nothing matches.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            // First try direct child
            Transform result = parent.Find(name);
            if (result != null)
                return result;
            
            // Then search recursively
            foreach (Transform child in parent)
            {
                result = FindChildRecursive(child, name);
                if (result != null)
                    return result;
            }
            
            return null;
        }
    }
    // --- End Freydis FreydisCollector Implementation ---
    
    // --- Bird Meat Drops ---
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class BirdMeatDropsPatch
    {
        /// <summary>
        /// Prefab names whose DropOnDestroyed tables get meat entries. A missing prefab only logs a
        /// warning.
        /// </summary>
        private static readonly string[] BirdPrefabs = new string[]
        {
            "Crow",
            "Seagal",
            "AshCrow"
        };

        /// <summary>
        /// Static, so it stays set for the life of the process across later ZNetScene.Awake calls.
        /// </summary>
        private static bool hasRun = false;

        /// <summary>
        /// Priority.Last orders this postfix after other Harmony postfixes on the same method.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // Run after other mods to ensure they've finished adding their drops
        public static void Postfix(ZNetScene __instance)
        {
            // Run only once to prevent multiplication on subsequent scene loads
            if (hasRun) return;
            hasRun = true;

            foreach (var birdName in BirdPrefabs)
            {
                AddBirdMeatDrop(__instance, birdName);
            }
        }

        private static void AddBirdMeatDrop(ZNetScene zNetScene, string creatureName)
        {
            GameObject birdPrefab = zNetScene.GetPrefab(creatureName);
            if (birdPrefab == null)
            {
                ValheimCuisineLogger.LogWarning($"[BirdMeatDrops] {creatureName} prefab not found.");
                return;
            }

            DropOnDestroyed dropComponent = birdPrefab.GetComponent<DropOnDestroyed>();
            if (dropComponent == null)
            {
                ValheimCuisineLogger.LogWarning($"[BirdMeatDrops] {creatureName} has no DropOnDestroyed component.");
                return;
            }

            // The meat prefab is looked up in ObjectDB first, with ZNetScene as the fallback.
            GameObject? birdMeat = ObjectDB.instance?.GetItemPrefab("VC_BirdMeat") ?? zNetScene.GetPrefab("VC_BirdMeat");
            if (birdMeat == null)
            {
                ValheimCuisineLogger.LogWarning("[BirdMeatDrops] VC_BirdMeat prefab not found in ObjectDB or ZNetScene.");
                return;
            }

            // Earlier VC_BirdMeat entries are removed first, so running this again on the same
            // table cannot add duplicates.
            DropTable dropTable = dropComponent.m_dropWhenDestroyed;
            
            // Remove any existing meat drops first to avoid duplicates
            dropTable.m_drops.RemoveAll(drop => drop.m_item != null && drop.m_item.name == "VC_BirdMeat");

            // Raise the Feathers weight before adding the Meat entries
            for (int i = 0; i < dropTable.m_drops.Count; i++)
            {
                // Only the first Feathers entry is changed, because of the break. The entry is
                // written back by index so the change is stored in the list even when the element
                // is a value copy.
                var drop = dropTable.m_drops[i];
                if (drop.m_item != null && drop.m_item.name == "Feathers")
                {
                    // Increase Feathers weight to 10000 to 'guarantee' it over our Meat if RNG picks that slot
                    drop.m_weight = 10000f;
                    dropTable.m_drops[i] = drop;
                    break;
                }
            }

            // Add Feather + Meat configurations.
            // Meat Stack 1 (75% chance)
            dropTable.m_drops.Add(new DropTable.DropData
            {
                m_item = birdMeat,
                m_stackMin = 1,
                m_stackMax = 1,
                m_weight = 3f, // 25% normal, 75% if Feather not rolled
                m_dontScale = false
            });
            
            // Meat Stack 2 (25% chance)
            dropTable.m_drops.Add(new DropTable.DropData
            {
                m_item = birdMeat,
                m_stackMin = 2,
                m_stackMax = 2,
                m_weight = 1f, // 8.33% normal, 25% if Feather not rolled
                m_dontScale = false
            });

            // Feather (not added via DropData since we just modified original weight directly to enforce it prioritizing)
            
            // Drop exactly 2 items using oneOfEach (1 choice per configured entry, no duplicate double rolling)
            dropTable.m_dropMin = 2;
            // The table is set to two drops per death with a drop chance of 1.0, and m_oneOfEach
            // is set.
            dropTable.m_dropMax = 2;
            dropTable.m_dropChance = 1.0f;
            dropTable.m_oneOfEach = true;

            ValheimCuisineLogger.LogInfo($"[BirdMeatDrops] Successfully configured {creatureName} to drop Feathers + VC_BirdMeat (75% → 1 meat, 25% → 2 meats)");
        }
    }
    // --- End Bird Meat Drops ---

    // --- Milking / PP Integration ---
    // --- Lox Milk Rewrite (Completely Client Side) ---
    [HarmonyPatch(typeof(Player), "Update")]
    public static partial class LoxMilkingUpdatePatch 
    {
        /// <summary>
        /// Name constants shared by the milking patch, matched by string.
        /// </summary>
        private const string BUCKET_PREFAB_NAME = "VC_MilkinBucket";
        private const string MILK_PREFAB_NAME = "VC_LoxMilk";
        private const string COOLDOWN_SE_NAME = "SE_LoxMilkedCooldown";
        
        /// <summary>
        /// Static, so one value is shared for the whole process rather than kept per player.
        /// </summary>
        private static float m_lastMilkAttempt = 0f;
    }
    // --- End Milking / PP Integration ---
}
