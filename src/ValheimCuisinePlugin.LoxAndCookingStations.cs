using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        
        
    // ============================================================
    // LOX MILK EXTRACTION SYSTEM
    // Allows collecting milk from tamed Lox animals
    // ============================================================
    
    /// <summary>
    /// Player.Update postfix that handles the Lox milking key input.
    /// </summary>
    public static partial class LoxMilkingUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            if (MilkingKey == null)
                return;
                
            // Check if milking key was pressed
            if (!MilkingKey.Value.IsKeyDown())
                return;
                
            // Prevent spamming
            if (Time.time - m_lastMilkAttempt < 0.5f)
                return;
                
            // The timestamp updates before any other check, so every press within 0.5 s is ignored
            // even when the previous one failed. A press at 10.0 blocks 10.4 and allows 10.5.
            m_lastMilkAttempt = Time.time;
            
            // Check if holding the milking bucket
            if (!HasBucketEquipped(__instance))
                return;
                
            // Get what the player is looking at
            GameObject hoverObject = __instance.GetHoverObject();
            if (hoverObject == null)
                return;
                
            // Check if hovering over a Lox
            Tameable tameable = hoverObject.GetComponentInParent<Tameable>();
            if (tameable == null || tameable.m_character == null)
                return;
                
            Character character = tameable.m_character;
            
            // Verify it's a Lox
            if (!character.name.StartsWith("Lox"))
                return;
                
            // Must be tamed
            if (!tameable.IsTamed())
                return;
                
            // Check distance
            float distance = Vector3.Distance(__instance.transform.position, character.transform.position);
            // For example, a Lox 3.2 units away is out of reach and nothing is shown.
            if (distance > 3.0f)
            {
                return;
            }            
            // Check if breeding is required and Lox has been bred
            if (RequireBreeding != null && RequireBreeding.Value)
            {
                bool hasBeenBred = HasLoxBred(tameable);
                if (!hasBeenBred)
                {
                    // Show "too young" message
                    __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$lox_milking_nobaby"));
                    return;
                }
            }
            
            // Check if Lox is on cooldown
            if (HasMilkCooldown(character))
            {
                // Show cooldown message
                __instance.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$lox_milking_cooldown"));
                return;
            }
            
            // All checks passed - milk the Lox!
            MilkLox(__instance, character, tameable);
        }
        
        private static bool HasBucketEquipped(Player player)
        {
            // Check right hand (primary item slot)
            ItemDrop.ItemData rightItem = player.GetRightItem();
            if (rightItem == null)
                return false;
                
            // Check if it's our milking bucket
            return rightItem.m_dropPrefab != null && rightItem.m_dropPrefab.name == BUCKET_PREFAB_NAME;
        }
        
        /// <summary>
        /// Any one of three ZDO markers counts as bred. A missing or invalid view or ZDO counts as
        /// not bred. Each call writes an info log line.
        /// </summary>
        private static bool HasLoxBred(Tameable tameable)
        {
            // Try three different methods with logging
            ZNetView nview = tameable.m_nview;
            if (nview == null || !nview.IsValid())
                return false;
                
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
                return false;
            
            // Method 1: Check birth count (most reliable for bred Loxes)
            int birthCount = zdo.GetInt("LoxBirthCount", 0);
            if (birthCount > 0)
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"Lox has birth count: {birthCount}");
                return true;
            }
            
            // Method 2: Check pregnant timer (currently pregnant or gestation complete)
            float pregnantTime = zdo.GetFloat("pregnant", 0f);
            if (pregnantTime > 0f)
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"Lox is currently pregnant: {pregnantTime}");
                return true;
            }
            
            // Method 3: Check custom flag (set when MakePregnant is called)
            bool hasBeenPregnant = zdo.GetBool("LoxHasBeenPregnant", false);
            if (hasBeenPregnant)
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"Lox has been pregnant before");
                return true;
            }
            
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"Lox has never bred");
            return false;
        }
        
        private static bool HasMilkCooldown(Character character)
        {
            // Check if the Lox has the cooldown status effect
            return character.GetSEMan().HaveStatusEffect(COOLDOWN_SE_NAME.GetStableHashCode());
        }
        
        /// <summary>
        /// The cooldown is applied before milk is given, so the Lox goes on cooldown even when
        /// GiveMilk reports a missing prefab.
        /// </summary>
        private static void MilkLox(Player player, Character lox, Tameable tameable)
        {
            // Apply cooldown to prevent repeated milking
            ApplyCooldown(lox);
            
            // Give milk to player
            GiveMilk(player);
            
            // Play extraction effects
            PlayMilkingEffects(lox.transform.position);
            
            // Show success message
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$lox_milking_success"));
        }
        
        private static void ApplyCooldown(Character lox)
        {
            // Get the status effect prefab
            StatusEffect seCooldown = ObjectDB.instance.GetStatusEffect(COOLDOWN_SE_NAME.GetStableHashCode());
            
            // Falls back to 1800 s, which is 30 minutes, when the config entry is absent.
            float cooldownTime = CooldownDuration?.Value ?? 1800f;
            
            if (seCooldown != null)
            {
                // Set the TTL
                seCooldown.m_ttl = cooldownTime;
                lox.GetSEMan().AddStatusEffect(seCooldown, false, 0, 0f, -1);
            }
            else
            {
                // Create a basic cooldown effect if prefab doesn't exist
                SE_Stats customCooldown = ScriptableObject.CreateInstance<SE_Stats>();
                // The object name is set so the name-hash lookup in HasMilkCooldown also finds
                // this fallback effect.
                customCooldown.name = COOLDOWN_SE_NAME;
                customCooldown.m_name = "Recently Milked";
                customCooldown.m_ttl = cooldownTime;
                customCooldown.m_tooltip = "This Lox was recently milked";
                
                lox.GetSEMan().AddStatusEffect(customCooldown, true, 0, 0f, -1);
            }
        }
        
        private static void GiveMilk(Player player)
        {
            // Get the milk item prefab
            GameObject milkPrefab = ObjectDB.instance.GetItemPrefab(MILK_PREFAB_NAME);
            if (milkPrefab == null)
            {
                UnityEngine.Debug.LogError($"Could not find milk prefab: {MILK_PREFAB_NAME}");
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$lox_milking_error"));
                return;
            }
            
            // Get milk amount from config
            int milkAmount = MilkAmount?.Value ?? 5;
            
            // Get the ItemDrop component
            ItemDrop itemDrop = milkPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null)
            {
                UnityEngine.Debug.LogError($"Milk prefab has no ItemDrop component");
                return;
            }
            
            // Create item with proper stack setup
            ItemDrop.ItemData milkItem = itemDrop.m_itemData.Clone();
            milkItem.m_stack = milkAmount;
            
            // Add to player inventory
            bool added = player.GetInventory().AddItem(milkItem);
            
            if (!added)
            {
                // Inventory full - drop at player's feet
                ItemDrop.DropItem(milkItem, milkAmount, 
                    player.transform.position + player.transform.forward * 0.5f + Vector3.up * 0.5f, 
                    player.transform.rotation);
                
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$lox_milking_inventory_full"));
            }
        }
        
        /// <summary>
        /// Each effect prefab is skipped without notice if it cannot be found.
        /// </summary>
        private static void PlayMilkingEffects(Vector3 position)
        {
            // Play milking sound prefab
            GameObject milkSound = ZNetScene.instance.GetPrefab("VC_sfx_LoxMilking");
            if (milkSound != null)
            {
                UnityEngine.Object.Instantiate(milkSound, position, Quaternion.identity);
            }

            // Play loot spawn effect
            GameObject lootSpawnEffect = ZNetScene.instance.GetPrefab("vfx_lootspawn");
            if (lootSpawnEffect != null)
            {
                UnityEngine.Object.Instantiate(lootSpawnEffect, position + Vector3.up * 1.0f, Quaternion.identity);
            }
        }
    }
    
    /// <summary>
    /// Patch Tameable.GetHoverText to show milking prompt
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    public static class LoxMilkingHoverTextPatch
    {
        private const string BUCKET_PREFAB_NAME = "VC_MilkinBucket";
        /// <summary>
        /// Status is looked up by the stable hash of this name. The cooldown effect has to use the
        /// same name to be recognised here.
        /// </summary>
        private const string COOLDOWN_SE_NAME = "SE_LoxMilkedCooldown";
        
        private static void Postfix(Tameable __instance, ref string __result)
        {
            // Adds nothing until the key config is bound.
            if (MilkingKey == null)
                return;
                
            // Only add for Loxes
            Character character = __instance.m_character;
            if (character == null || !character.name.StartsWith("Lox"))
                return;
                
            // Only if tamed
            if (!__instance.IsTamed())
                return;
                
            // Check if player has milking bucket equipped
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
                
            ItemDrop.ItemData rightItem = player.GetRightItem();
            // Only the local player's right-hand item decides whether a prompt is added.
            if (rightItem == null || rightItem.m_dropPrefab?.name != BUCKET_PREFAB_NAME)
                return;
                
            // Add milking prompt to hover text
            string keyName = MilkingKey.Value.MainKey.ToString();
            
            // Check if breeding is required and Lox hasn't bred
            if (RequireBreeding != null && RequireBreeding.Value)
            {
                // The same three markers as HasLoxBred, without logging. If the view or ZDO is
                // unavailable, the breeding notice is skipped and the cooldown or action line is
                // shown instead.
                ZNetView nview = __instance.m_nview;
                if (nview != null && nview.IsValid())
                {
                    ZDO zdo = nview.GetZDO();
                    if (zdo != null)
                    {
                        int birthCount = zdo.GetInt("LoxBirthCount", 0);
                        float pregnant = zdo.GetFloat("pregnant", 0f);
                        bool hasBeenPregnant = zdo.GetBool("LoxHasBeenPregnant", false);
                        
                        // The notice replaces the action prompt; the cooldown state is not checked
                        // for an unbred Lox.
                        if (birthCount == 0 && pregnant == 0 && !hasBeenPregnant)
                        {
                            // Lox hasn't bred yet
                            __result += $"\n<color=orange>{Localization.instance.Localize("$lox_milking_hover_nobaby")}</color>";
                            return;
                        }
                    }
                }
            }
            
            if (character.GetSEMan().HaveStatusEffect(COOLDOWN_SE_NAME.GetStableHashCode()))
            {
                // On cooldown
                __result += $"\n<color=orange>{Localization.instance.Localize("$lox_milking_hover_cooldown")}</color>";
            }
            else
            {
                // Can milk
                __result += $"\n[<color=yellow><b>{keyName}</b></color>] {Localization.instance.Localize("$lox_milking_hover_action")}";
            }
        }
    }
    
    // ============================================================
    // PROCREATION PATCHES (for Lox breeding detection)
    // ============================================================
    
    /// <summary>
    /// Patch Procreation.MakePregnant to track when Loxes have been bred
    /// </summary>
    [HarmonyPatch(typeof(Procreation), nameof(Procreation.MakePregnant))]
    public static class ProcreationPregnancyTracker
    {
        /// <summary>
        /// Runs after MakePregnant on any creature and only marks ones whose name starts with
        /// "Lox".
        /// </summary>
        private static void Postfix(Procreation __instance)
        {
            // Only track Lox creatures
            Character character = __instance.GetComponent<Character>();
            if (character == null || !character.name.StartsWith("Lox"))
                return;
                
            // Get ZNetView and mark this Lox as having been bred
            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;
                
            ZDO zdo = nview.GetZDO();
            if (zdo == null)
                return;
                
            // Set custom flag - this Lox has been pregnant at least once
            zdo.Set("LoxHasBeenPregnant", true);
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"Lox {character.GetZDOID()} became pregnant");
        }
    }

    // ============================================================
    // COOKING STATION UNIFIED PATCHES
    // Prefab detection with filtering for no-overcook and multi-fuel stations
    // ============================================================

    /// <summary>
    /// Unified patch for CookingStation that handles both no-overcook and multi-fuel stations
    /// based on exact prefab name matching
    /// </summary>
    [HarmonyPatch(typeof(CookingStation))]
    public static class CookingStationPatches
    {
        private const string ZDO_FUEL_TYPE = "VC_CurrentFuelType";

        // Sets used by every patch, rebuilt when the matching config changes.
        private static System.Collections.Generic.HashSet<string> noOvercookList = new System.Collections.Generic.HashSet<string>();
        private static System.Collections.Generic.HashSet<string> multiFuelList = new System.Collections.Generic.HashSet<string>();
        private static System.Collections.Generic.HashSet<string> passiveCookingList = new System.Collections.Generic.HashSet<string>();
        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> prefabFuelMap = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();
        
        public static void Initialize()
        {
            // Parts are rebuilt live when the player edits the matching setting.
            ValheimCuisinePlugin.SmokehouseNoOvercookPrefabs.SettingChanged += (s,e) => RefreshNoOvercookList();
            ValheimCuisinePlugin.SmokehouseMultiFuelPrefabs.SettingChanged += (s,e) => { RefreshMultiFuelList(); RefreshFuelMaps(); };
            ValheimCuisinePlugin.SmokehouseAllowedFuels.SettingChanged += (s,e) => RefreshFuelMaps();
            ValheimCuisinePlugin.PassiveCookingPrefabs.SettingChanged += (s,e) => RefreshPassiveCookingList();
            RefreshNoOvercookList();
            // Must run before RefreshFuelMaps, which builds its map from multiFuelList.
            RefreshMultiFuelList();
            RefreshFuelMaps();
            RefreshPassiveCookingList();
        }
        
        private static void RefreshNoOvercookList()
        {
            noOvercookList.Clear();
            string[] prefabs = ValheimCuisinePlugin.SmokehouseNoOvercookPrefabs.Value.Split(',');
            foreach (string prefab in prefabs)
            {
                string trimmed = prefab.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    noOvercookList.Add(trimmed);
                }
            }
        }
        
        private static void RefreshMultiFuelList()
        {
            multiFuelList.Clear();
            string[] prefabs = ValheimCuisinePlugin.SmokehouseMultiFuelPrefabs.Value.Split(',');
            foreach (string prefab in prefabs)
            {
                string trimmed = prefab.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    multiFuelList.Add(trimmed);
                }
            }
        }
        
        private static void RefreshFuelMaps()
        {
            prefabFuelMap.Clear();
            var allowedFuels = ValheimCuisinePlugin.SmokehouseAllowedFuels.Value.Split(',')
                .Select(f => f.Trim()).Where(f => !string.IsNullOrEmpty(f)).ToList();
            foreach (string prefab in multiFuelList)
            {
                // Every multi-fuel prefab shares the same allowed-fuel list instance.
                prefabFuelMap[prefab] = allowedFuels;
            }
        }
        
        private static void RefreshPassiveCookingList()
        {
            passiveCookingList.Clear();
            string[] prefabs = ValheimCuisinePlugin.PassiveCookingPrefabs.Value.Split(',');
            foreach (string prefab in prefabs)
            {
                string trimmed = prefab.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    passiveCookingList.Add(trimmed);
                }
            }
        }
        
        private static bool IsNoOvercookStation(CookingStation station)
        {
            if (station == null) return false;
            string prefabName = Utils.GetPrefabName(station.gameObject);
            // Lookup uses the prefab name without the clone suffix, matched exactly and
            // case-sensitively against the trimmed config entries.
            return noOvercookList.Contains(prefabName);
        }
        
        private static bool IsMultiFuelStation(CookingStation station)
        {
            if (station == null) return false;
            string prefabName = Utils.GetPrefabName(station.gameObject);
            return multiFuelList.Contains(prefabName);
        }
        
        private static bool IsPassiveCookingStation(CookingStation station)
        {
            if (station == null) return false;
            string prefabName = Utils.GetPrefabName(station.gameObject);
            return passiveCookingList.Contains(prefabName);
        }
        
        private static bool IsModStation(CookingStation station)
        {
            return IsNoOvercookStation(station) || IsMultiFuelStation(station) || IsPassiveCookingStation(station);
        }
        
        private static System.Collections.Generic.List<string> GetAllowedFuels(CookingStation station)
        {
            if (station == null) return null;
            string prefabName = Utils.GetPrefabName(station.gameObject);
            // Returns null for stations with no map entry; callers then fall back to vanilla.
            return prefabFuelMap.ContainsKey(prefabName) ? prefabFuelMap[prefabName] : null;
        }
        
        private static bool IsStationFullyInitialized(CookingStation station)
        {
            if (station == null)
                return false;
            if (station.m_nview == null)
                return false;
            if (!station.m_nview.IsValid())
                return false;
            if (station.m_slots == null)
                return false;
            if (station.m_conversion == null)
                return false;
            return true;
        }

        // Resolved once via reflection because the parameter count of
        // CookingStation.SetSlot differs between game builds.
        // The most-parameterized overload is preferred; the wrapper passes 0
        // for the extra trailing parameter when the build requires it.
        private static System.Reflection.MethodInfo _setSlotMethod;
        private static int _setSlotParamCount;
        private static bool _setSlotResolved;

        /// <summary>
        /// Finds SetSlot by reflection on first use and caches it. The flag is set before the
        /// search, so a failed lookup is logged once and every later call returns without doing
        /// anything. Only overloads with 4 to 6 parameters that start with (int, string) qualify,
        /// and the longest one wins.
        /// </summary>
        private static void SetSlotCompat(CookingStation station, int slot, string itemName, float cookedTime, CookingStation.Status status, bool cheated)
        {
            if (!_setSlotResolved)
            {
                _setSlotResolved = true;
                foreach (var method in typeof(CookingStation).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    if (method.Name != "SetSlot") continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length < 4 || parameters.Length > 6) continue;
                    if (parameters[0].ParameterType != typeof(int) || parameters[1].ParameterType != typeof(string)) continue;
                    if (_setSlotMethod == null || parameters.Length > _setSlotParamCount) { _setSlotMethod = method; _setSlotParamCount = parameters.Length; }
                }
                if (_setSlotMethod == null)
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogError("[CookingStation] SetSlot not found - mod stations will not cook");
                else
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"[CookingStation] SetSlot resolved with {_setSlotParamCount} parameters");
            }
            if (_setSlotMethod == null) return;
            object[] args;
            switch (_setSlotParamCount)
            {
                // The six-parameter form gets a trailing 0L; the other values are passed in the
                // same order for every form.
                case 6:  args = new object[] { slot, itemName, cookedTime, status, cheated, 0L }; break;
                case 5:  args = new object[] { slot, itemName, cookedTime, status, cheated }; break;
                default: args = new object[] { slot, itemName, cookedTime, status }; break;
            }
            _setSlotMethod.Invoke(station, args);
        }

        // Main cooking patch: logic for no-overcook and multi-fuel stations,
        // passthrough for vanilla stations
        [HarmonyPatch("UpdateCooking")]
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        public static bool UpdateCooking_Complete_Prefix(CookingStation __instance)
        {
            // Only interfere for stations that opted in via config (no-overcook /
            // multi-fuel / mead base lists). Vanilla stations and all unrelated mods
            // keep the base UpdateCooking.
            if (!IsModStation(__instance))
            {
                return true;
            }

            // We own stations on the list below, so never let vanilla run -
            // but if not yet initialized, skip this frame instead of crashing on null.
            if (!IsStationFullyInitialized(__instance))
            {
                // Returning false here skips the base update for this frame as well, so a listed
                // station that is not ready yet does nothing at all.
                return false;
            }

            bool isPassiveCookingStation = IsPassiveCookingStation(__instance);
            // Computed outside the owner block because UpdateVisual needs it on every client.
            // Passive stations cook without this condition, but their visuals still follow it.
            bool hasCondition = (__instance.m_requireFire && __instance.IsFireLit()) || (__instance.m_useFuel && __instance.GetFuel() > 0f);

            // Only the owner advances cook times and writes slots; other clients only refresh
            // visuals from the synced state.
            if (__instance.m_nview.IsOwner())
            {
                float deltaTime = __instance.GetDeltaTime();

                if (hasCondition || isPassiveCookingStation)
                {
                    __instance.UpdateFuel(deltaTime);

                    for (int slot = 0; slot < __instance.m_slots.Length; slot++)
                    {
                        __instance.GetSlot(slot, out string slotItemName, out float slotCookedTime,
                            out CookingStation.Status slotStatus, out bool slotCheated);

                        if (string.IsNullOrEmpty(slotItemName) || slotStatus == CookingStation.Status.Burnt)
                        {
                            continue;
                        }

                        var conversion = __instance.GetItemConversion(slotItemName);
                        if (conversion == null)
                        {
                            // A slot holding an item with no conversion is emptied and reset to
                            // NotDone.
                            SetSlotCompat(__instance, slot, "", 0f, CookingStation.Status.NotDone, slotCheated);
                            continue;
                        }

                        if (conversion.m_from == null || conversion.m_to == null) continue;

                        slotCookedTime += deltaTime;

                        // Route to variant-specific logic
                        bool isNoOvercookStation = IsNoOvercookStation(__instance);

                        // Any station that is not on the no-overcook list takes the overcook
                        // branch, including one that is only on the passive list.
                        if (isNoOvercookStation)
                        {
                            // Smokehouse / Passive Cooking: no overcooking, use cook time
                            if (slotCookedTime > conversion.m_cookTime && slotItemName == conversion.m_from.name)
                            {
                                __instance.m_doneEffect.Create(__instance.m_slots[slot].position,
                                    Quaternion.identity, null, 1f, -1, default(ZDOID));
                                SetSlotCompat(__instance, slot, conversion.m_to.name, conversion.m_cookTime,
                                    CookingStation.Status.Done, slotCheated);
                            }
                            else
                            {
                                SetSlotCompat(__instance, slot, slotItemName, slotCookedTime,
                                    slotStatus, slotCheated);
                            }
                        }
                        else
                        {
                            // Multi-fuel station: use overcook logic
                            if (slotCookedTime > conversion.m_cookTime * 2f)
                            {
                                // Generate overcooked item
                                if (__instance.m_overcookedEffect != null && __instance.m_overCookedItem != null)
                                {
                                    __instance.m_overcookedEffect.Create(__instance.m_slots[slot].position,
                                        Quaternion.identity, null, 1f, -1, default(ZDOID));
                                    SetSlotCompat(__instance, slot, __instance.m_overCookedItem.name,
                                        slotCookedTime, CookingStation.Status.Burnt, slotCheated);
                                }
                            }
                            else if (slotCookedTime > conversion.m_cookTime && slotItemName == conversion.m_from.name)
                            {
                                __instance.m_doneEffect.Create(__instance.m_slots[slot].position,
                                    Quaternion.identity, null, 1f, -1, default(ZDOID));
                                SetSlotCompat(__instance, slot, conversion.m_to.name, slotCookedTime,
                                    CookingStation.Status.Done, slotCheated);
                            }
                            else
                            {
                                SetSlotCompat(__instance, slot, slotItemName, slotCookedTime,
                                    slotStatus, slotCheated);
                            }
                        }
                    }
                }
            }

            __instance.UpdateVisual(hasCondition);
            return false; // Skip vanilla
        }
        
        // Prevent overcooking on no-overcook and passive stations
        [HarmonyPatch("IsItemDone")]
        [HarmonyPrefix]
        public static bool IsItemDone_Prefix(CookingStation __instance, string itemName, ref bool __result)
        {
            // Only affect stations without overcook item (no-overcook stations)
            if (__instance == null || string.IsNullOrEmpty(itemName))
            {
                __result = false;
                return false;
            }
            
            // conversion list can be null at the start of loading, skip processing
            if (__instance.m_conversion == null)
            {
                __result = false;
                return false;
            }
            
            // If station has an overcook item defined, allow vanilla processing
            if (__instance.m_overCookedItem == null && IsNoOvercookStation(__instance))
            {
                CookingStation.ItemConversion conversion = __instance.GetItemConversion(itemName);
                if (conversion == null)
                {
                    __result = false;
                    return false;
                }
                
                if (conversion.m_to == null)
                {
                    __result = false;
                    return false;
                }
                
                // Only return 'true' if item is exactly the cooked output
                if (itemName == conversion.m_to.name)
                {
                    __result = true;
                    return false;
                }
                else
                {
                    __result = false;
                    return false;
                }
            }
            
            return true; // Allow vanilla processing for other stations/items without items
        }
        
        // Fuel adding logic for multi-fuel stations
        [HarmonyPatch("OnAddFuelSwitch")]
        [HarmonyPrefix]
        public static bool OnAddFuelSwitch_Prefix(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only modify behavior for multi-fuel stations
            if (!IsMultiFuelStation(__instance)) return true;
            
            var allowedFuels = GetAllowedFuels(__instance);
            if (allowedFuels == null || allowedFuels.Count == 0) return true;
            
            // Reports full when less than one unit of room is left. For example, with m_maxFuel
            // 10, a fuel level of 9.5 is full.
            if (__instance.GetFuel() > __instance.m_maxFuel - 1)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                __result = false;
                return false;
            }

            // With no item given, the first inventory item whose prefab is in the allowed list is
            // used, in inventory order.
            if (item == null)
            {
                foreach (ItemDrop.ItemData itemData in user.GetInventory().GetAllItems())
                {
                    if (itemData.m_dropPrefab != null)
                    {
                        string itemPrefabName = itemData.m_dropPrefab.name;
                        if (allowedFuels.Contains(itemPrefabName))
                        {
                            item = itemData;
                            break;
                        }
                    }
                }
                if (item == null)
                {
                    user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                    __result = false;
                    return false;
                }
            }

            // Simplified fuel ID detection
            string fuelPrefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

            if (!allowedFuels.Contains(fuelPrefabName))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
                __result = false;
                return false;
            }

            // Presence and removal both go by the shared item name, not the prefab name. Exactly
            // one unit is removed per add.
            if (!user.GetInventory().HaveItem(item.m_shared.m_name))
            {
                user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + item.m_shared.m_name);
                __result = false;
                return false;
            }

            user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
            user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
            
            // Store fuel type in ZDO for persistence across sessions
            if (__instance.m_nview != null && __instance.m_nview.IsValid())
            {
                __instance.m_nview.GetZDO().Set(ZDO_FUEL_TYPE, fuelPrefabName);
            }
            
            // The fuel amount itself is raised through the station's RPC, so it goes to the owner.
            __instance.m_nview.InvokeRPC("RPC_AddFuel");
            __result = true;
            return false; // Skip vanilla behavior
        }
        
        // UI text improvements for multi-fuel stations
        [HarmonyPatch("OnHoverFuelSwitch")]
        [HarmonyPostfix]
        public static void OnHoverFuelSwitch_Postfix(CookingStation __instance, ref string __result)
        {
            if (!IsMultiFuelStation(__instance)) return;
            
            var allowedFuels = GetAllowedFuels(__instance);
            if (allowedFuels == null || allowedFuels.Count == 0) return;
            
            var fuel = __instance.GetFuel();
            var fuelNames = new System.Collections.Generic.List<string>();
            
            foreach (string fuelPrefab in allowedFuels)
            {
                GameObject prefab = ObjectDB.instance?.GetItemPrefab(fuelPrefab);
                if (prefab != null)
                {
                    var itemDrop = prefab.GetComponent<ItemDrop>();
                    if (itemDrop != null)
                    {
                        fuelNames.Add(Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name));
                    }
                }
            }
            
            string fuelList = string.Join(", ", fuelNames);
            // Replaces the whole vanilla hover text. The fuel is rounded up, so 3.2 shows as 4.
            // Allowed fuels whose prefab or ItemDrop cannot be found are left out of the list.
            __result = Localization.instance.Localize($"{__instance.m_name} ($piece_fire_fuel {Mathf.Ceil(fuel)}/{__instance.m_maxFuel})\n" 
                + "[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuelList);
        }
        
        // Controls which items can be interacted with for multi-fuel stations
        [HarmonyPatch("TryGetItems")]
        [HarmonyPostfix]
        public static void TryGetItems_Postfix(CookingStation __instance, Switch switchRef, ref System.Collections.Generic.List<string> items, ref bool __result)
        {
            // Only narrows a list vanilla already accepted; a false result is left as it is.
            if (!__result) return; // Only modify if the result was going to be true
            
            // Only modify if this is a multi-fuel station
            if (!IsMultiFuelStation(__instance)) return;
            
            // If this is the AddFuelSwitch (fuel input), replace it with allowed fuel names
            if (switchRef == __instance.m_addFuelSwitch)
            {
                var allowedFuels = GetAllowedFuels(__instance);
                if (allowedFuels != null && allowedFuels.Count > 0)
                {
                    items.Clear();
                    items.AddRange(allowedFuels); // Replace vanilla fuel with allowed fuels only
                }
            }
        }
        
        // Spawn currently burning fuel when destroying multi-fuel stations
        [HarmonyPatch(typeof(WearNTear), "Destroy")]
        [HarmonyPrefix]
        public static void WearNTear_Destroy_Prefix(WearNTear __instance)
        {
            if (__instance == null) return;
            
            var cookingStation = __instance.GetComponent<CookingStation>();
            if (cookingStation == null) return;
            
            // Handle fuel spawning for multi-fuel stations
            if (IsMultiFuelStation(cookingStation))
            {
                float currentFuel = cookingStation.GetFuel();
                
                if (currentFuel > 0f)
                {
                    // Point m_fuelItem to the actual fuel type that's burning
                    if (cookingStation.m_nview != null && cookingStation.m_nview.IsValid())
                    {
                        string fuelTypePrefab = cookingStation.m_nview.GetZDO().GetString(ZDO_FUEL_TYPE, "");
                        // If no fuel type was ever stored, m_fuelItem is left unchanged.
                        if (!string.IsNullOrEmpty(fuelTypePrefab))
                        {
                            GameObject fuelPrefab = ObjectDB.instance?.GetItemPrefab(fuelTypePrefab);
                            if (fuelPrefab != null)
                            {
                                var itemDrop = fuelPrefab.GetComponent<ItemDrop>();
                                if (itemDrop != null)
                                {
                                    cookingStation.m_fuelItem = itemDrop;
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    // ============================================================
    // FERMENTER PATCHES
    // ============================================================

    /// <summary>
    /// Patch to modify text for VC_DvergrCauldron
    /// Changes the GetHoverText output from "Fermenting" to "Processing Dvergr Brews"
    /// Does not modify any non-cauldron fermenter text
    /// </summary>
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
    public static class Fermenter_GetHoverText_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(Fermenter __instance, ref string __result)
        {
            // Check if this is a VC_DvergrCauldron using direct prefab name lookup
            if (!IsDvergrCauldron(__instance))
                return;

            // Replace "Fermenting" or its localized equivalent with our custom text
            string originalText = Localization.instance.Localize("$piece_fermenter_fermenting");
            string replacementText = Localization.instance.Localize("$piece_vc_dvergrcauldron_processing");

            // Both strings are localized first, so the swap works in any language. If the
            // fermenting text is not in the result, nothing changes.
            __result = __result.Replace(originalText, replacementText);
        }

        /// <summary>
        /// Helper method to directly identify if a fermenter is our ValheimCuisine Dvergr Cauldron
        /// </summary>
        private static bool IsDvergrCauldron(Fermenter fermenter)
        {
            if (fermenter?.gameObject == null)
                return false;

            // Get the prefab name directly, clean it up, and compare
            string prefabName = fermenter.gameObject.name.Replace("(Clone)", "").Trim();
            return prefabName == "VC_DvergrCauldron";
        }
    }
    
    // ============================================================
    // PROJECTILE PATCHES
    // ============================================================
    
    /// <summary>
    /// Projectile patch for creature bombs
    /// Intercepts creature bomb projectiles when they explode
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
    public static partial class Projectile_CreatureBomb_SpawnOnHit_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(Projectile __instance, GameObject go, Collider collider, Vector3 normal)
        {
            
            // With creature bombs disabled or unset, every projectile keeps vanilla behaviour.
            if (ValheimCuisinePlugin.EnableCreatureBombs?.Value != true)
            {
                return true;
            }
            // Detect bomb type
            BombType bombType = GetBombType(__instance);
            if (bombType == BombType.None)
            {
                return true;
            }
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"[CreatureBomb] Detected {bombType} bomb, spawning creatures...");
            // Handle ground hit requirements
            if (__instance.m_groundHitOnly && (go == null || go.GetComponent<Heightmap>() == null))
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning("[CreatureBomb] Ground hit only restriction failed");
                return true; // Skip creature spawn, but let vanilla handle the hit
            }

            // Handle static hit requirements
            if (__instance.m_staticHitOnly &&
                ((collider != null && collider.attachedRigidbody != null) ||
                 (go != null && go.GetComponent<IDestructible>() != null)))
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning("[CreatureBomb] Static hit only restriction failed");
                return true; // Skip creature spawn, but let vanilla handle the hit
            }

            // Calculate spawn center position
            Vector3 spawnCenter = __instance.transform.position + __instance.transform.TransformDirection(__instance.m_spawnOffset);
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"[CreatureBomb] Spawn center: {spawnCenter}");

            // Spawn creatures
            SpawnCreaturesForBomb(bombType, spawnCenter);
            
            // Play original spawn effects
            if (__instance.m_spawnOnHitEffects != null)
            {
                __instance.m_spawnOnHitEffects.Create(spawnCenter, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"[CreatureBomb] {bombType} bomb completed!");

            // Vanilla is skipped, so its own spawn does not also happen; the hit effects are
            // replayed above instead.
            return false; // Skip original SpawnOnHit method
        }
    }
    }
}
