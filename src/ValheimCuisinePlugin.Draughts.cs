/*
 * Harmony patches that change loot, gathering, chests, sailing, combat, staff costs and max stats
 * while a player has one of several custom status effects, and that turn the butcher table prefab
 * into a crafting station. Effects are found by the stable hash of their name string, so each
 * literal must match the name the effect was registered with. Two postfixes rewrite the list from
 * CharacterDrop.GenerateDropList. The pick patches raise an amount in a prefix and restore it in a
 * finalizer through per-call state. The chest patch keeps a static per-container, per-player
 * record for the life of the process. The butcher table setup runs once, guarded by a static flag,
 * and a hover-text patch relies on the CraftingStation it adds.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        #region SkadiDraughtFeature
        // Skaði's Draught meat and trophy drop bonus for the player who landed the killing blow
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        public static class CharacterDrop_GenerateDropList_SkadiBonus
        {
            /// <summary>
            /// Builds a new drop list and assigns it to __result instead of editing the original.
            /// The killer comes from SkadiDraughtTracker.LastKillingPlayer, not from the creature.
            /// Meat entries get a flat amount added. Trophies the creature can drop but did not
            /// roll get their own bonus chance.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                // Use LastKillingPlayer
                Player player = SkadiDraughtTracker.LastKillingPlayer;
                // With no recorded killer, the drop list is left exactly as generated.
                if (player == null) return;

                var seMan = player.GetSEMan();
                // A null result means the killer no longer carries the effect, so no bonus applies
                // even if they had it earlier in the fight.
                StatusEffect skadiEffect = seMan.GetStatusEffect("VC_SkadiDraughtEffect".GetStableHashCode());
                
                if (skadiEffect == null)
                {
                    return; // Player no longer has the effect
                }

                // Get bonus percentages as multipliers
                float trophyBonusChance = TrophyDropBonusPercent.Value / 100f;
                // The trophy setting is a percent, so 25 becomes a 0.25 chance. The meat bonus is
                // added, not multiplied: with a bonus of 2, a drop of 3 meat becomes 5. A bonus of
                // zero or less disables the meat branch.
                int meatBonusAmount = MeatDropBonus.Value;

                // Create a new list with modifications
                List<KeyValuePair<GameObject, int>> modifiedDrops = new List<KeyValuePair<GameObject, int>>();

                // Every original entry is copied into modifiedDrops, changed or not, so nothing
                // from the base roll is lost.
                foreach (var drop in __result)
                {
                    // Handle null prefab
                    if (drop.Key == null)
                    {
                        // Entries with a null prefab pass through unchanged rather than being
                        // dropped from the list.
                        modifiedDrops.Add(drop);
                        continue;
                    }

                    var itemDrop = drop.Key.GetComponent<ItemDrop>();
                    
                    // Handle items without ItemDrop component
                    if (itemDrop?.m_itemData?.m_shared == null)
                    {
                        // Entries without usable item data are kept as they were, since their name
                        // cannot be checked.
                        modifiedDrops.Add(drop);
                        continue;
                    }

                    // Matching ignores case and looks for the substring anywhere in the shared
                    // name, so every item whose name contains "meat" qualifies.
                    string itemName = itemDrop.m_itemData.m_shared.m_name.ToLower();

                    // Check if this is a meat item
                    if (itemName.Contains("meat") && meatBonusAmount > 0)
                    {
                        // Each matching entry gets the bonus separately, so a list with two meat
                        // entries receives it twice.
                        int bonusAmount = drop.Value + meatBonusAmount;
                        modifiedDrops.Add(new KeyValuePair<GameObject, int>(drop.Key, bonusAmount));
                        ValheimCuisineLogger.LogDebug($"[Skaði's Draught] Meat {itemDrop.m_itemData.m_shared.m_name}: {drop.Value} -> {bonusAmount}");
                    }
                    else
                    {
                        // Not meat, keep original drop
                        modifiedDrops.Add(drop);
                    }
                }

                // Process trophy bonus drops (additional spawn, independent of base creature drops)
                if (trophyBonusChance > 0f && __instance.m_drops != null)
                {
                    // Calculate level multiplier for trophies
                    int levelMultiplier = __instance.m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, __instance.m_character.GetLevel() - 1)) : 1;

                    // Check all drop definitions for trophies
                    foreach (var drop in __instance.m_drops)
                    {
                        // The level multiplier above doubles per level past the first: level 1
                        // gives 1, level 2 gives 2, level 3 gives 4. Without a character it stays
                        // 1.
                        if (drop.m_prefab == null) continue;

                        var itemDrop = drop.m_prefab.GetComponent<ItemDrop>();
                        if (itemDrop?.m_itemData?.m_shared == null) continue;

                        string itemName = itemDrop.m_itemData.m_shared.m_name.ToLower();

                        // Check if this is a trophy and wasn't already in the drop list
                        if (!itemName.Contains("trophy")) continue;

                        // Compares prefab references against the list built above. A trophy that
                        // already dropped normally gets no second copy from this roll.
                        bool alreadyInDrop = modifiedDrops.Any(d => d.Key == drop.m_prefab);
                        if (alreadyInDrop) continue;

                        // Roll for bonus drop with independent chance
                        if (UnityEngine.Random.value <= trophyBonusChance)
                        {
                            // Use the same scaling logic as vanilla drops
                            int amount = drop.m_dontScale
                                ? UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)
                                : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);

                            // Apply level scaling if configured
                            if (drop.m_levelMultiplier)
                            {
                                // The amount was taken either from Random.Range(min, max + 1),
                                // where the int overload excludes its upper bound (hence the +1),
                                // or from Game.ScaleDrops. With level scaling on, a rolled 1 on a
                                // level-3 creature becomes 4.
                                amount *= levelMultiplier;
                            }

                            // A roll of zero, possible when the minimum is 0, adds no entry.
                            if (amount > 0)
                            {
                                modifiedDrops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
                                ValheimCuisineLogger.LogDebug($"[Skaði's Draught] Trophy bonus roll succeeded for {itemDrop.m_itemData.m_shared.m_name}: added {amount}x (bonus chance: {trophyBonusChance*100f:F1}%)");
                            }
                        }
                    }
                }

                // Because __result is passed by ref, the caller now receives the new list.
                __result = modifiedDrops;
            }
        }
        #endregion

        #region FreyrFeatures
        // Freyr's Draught Pickable Bonus Patch - patches RPC_Pick to add bonus amount
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        public static class Pickable_RPC_Pick_FreyrPatch
        {
            /// <summary>
            /// Only runs for the player whose user ID matches the RPC sender, and only on the owner
            /// of the pickable's network view. The original amount is saved in __state, so the
            /// finalizer can undo the temporary increase made here.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix(Pickable __instance, long sender, ref PickableState __state)
            {
                // State is created before any early return. The finalizer therefore always has the
                // original amount, and restoring it is harmless when no bonus was given.
                __state = new PickableState
                {
                    originalAmount = __instance.m_amount,
                    bonusAmount = 0,
                    messageKey = "",
                    shouldShowBonus = false
                };

                if (__instance.m_picked) return;
                // Only the owner of the network view adds the bonus; other peers leave the amount
                // alone.
                if (!__instance.m_nview.IsOwner()) return;

                // Find who actually picked it
                Player picker = Player.s_players.FirstOrDefault(p => p.m_nview?.GetZDO()?.m_uid.UserID == sender);
                // The picker is found by matching the sender against each player's ZDO user ID. If
                // no loaded player matches, no bonus applies.
                if (picker == null) return;

                if (!HasFreyrEffect(picker)) return;

                if (__instance.m_itemPrefab == null) return;

                var itemDrop = __instance.m_itemPrefab.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData?.m_shared == null) return;

                string itemName = itemDrop.m_itemData.m_shared.m_name;
                // IsPickableItem decides eligibility from the shared item name.
                if (!IsPickableItem(itemName)) return;

                // Bonus chance is 0-1 as a probability
                if (FreyrPickableBonusChance.Value > 0f && Random.value < FreyrPickableBonusChance.Value)
                {
                    // The chance is a 0–1 probability compared with a strict less-than. A value of
                    // 0.3 succeeds on about 30% of picks, and 0 never succeeds.
                    __state.bonusAmount = FreyrPickableBonusAmount.Value;
                    __state.messageKey = LOC_PICKABLE_BONUS;
                    __state.shouldShowBonus = true;
                    // The raised amount is in place only while the original RPC_Pick runs; the
                    // finalizer puts the saved value back.
                    __instance.m_amount += __state.bonusAmount;
                }
            }

            /// <summary>
            /// A finalizer runs even when the original method throws. This ensures m_amount is
            /// always restored and the prefab-level amount never stays inflated.
            /// </summary>
            [HarmonyFinalizer]
            static void Finalizer(Pickable __instance, PickableState __state)
            {
                if (__state != null)
                {
                    __instance.m_amount = __state.originalAmount;
                    
                    // Show bonus text after picking
                    if (__state.shouldShowBonus)
                    {
                        // The floating text appears half a unit above the pickable. The localized
                        // message is filled with the bonus amount.
                        DamageText.instance?.ShowText(
                            DamageText.TextType.Bonus,
                            __instance.transform.position + Vector3.up * 0.5f,
                            Localization.instance.Localize(__state.messageKey, __state.bonusAmount.ToString())
                        );
                    }
                }
            }

            /// <summary>
            /// Per-call state that Harmony passes from the prefix to the finalizer of the same
            /// invocation.
            /// </summary>
            private class PickableState
            {
                public int originalAmount;
                public int bonusAmount;
                public string messageKey;
                public bool shouldShowBonus;
            }
        }

        // Freyr's Draught Item Pickable Bonus Patch
        [HarmonyPatch(typeof(PickableItem), "RPC_Pick")]
        public static class PickableItem_RPC_Pick_FreyrPatch
        {
            /// <summary>
            /// Same flow as the Pickable patch, applied to PickableItem and its m_stack. The saved
            /// stack is restored afterwards.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix(PickableItem __instance, long sender, ref PickableItemState __state)
            {
                __state = new PickableItemState
                {
                    originalStack = __instance.m_stack,
                    bonusAmount = 0,
                    shouldShowBonus = false
                };

                // An item that is already picked gets no bonus.
                if (__instance.m_picked) return;
                if (!__instance.m_nview.IsOwner()) return;

                // Find who actually picked it
                Player picker = Player.s_players.FirstOrDefault(p => p.m_nview?.GetZDO()?.m_uid.UserID == sender);
                // Only a loaded player whose ZDO user ID equals the RPC sender can earn the bonus.
                if (picker == null) return;

                if (!HasFreyrEffect(picker)) return;

                if (__instance.m_itemPrefab == null) return;

                // Here m_itemPrefab is already an ItemDrop, so no GetComponent lookup is needed.
                var itemDrop = __instance.m_itemPrefab;
                if (itemDrop == null || itemDrop.m_itemData?.m_shared == null) return;

                string itemName = itemDrop.m_itemData.m_shared.m_name;
                if (!IsPickableItem(itemName)) return;

                // Bonus chance is 0-1 as a probability
                if (FreyrPickableBonusChance.Value > 0f && Random.value < FreyrPickableBonusChance.Value)
                {
                    __state.bonusAmount = FreyrPickableBonusAmount.Value;
                    __state.shouldShowBonus = true;
                    // The increased stack lasts only for the original RPC_Pick call, for example 1
                    // plus a bonus of 2 gives 3.
                    __instance.m_stack += __state.bonusAmount;
                }
            }

            [HarmonyFinalizer]
            static void Finalizer(PickableItem __instance, PickableItemState __state)
            {
                if (__state != null)
                {
                    // Restores the saved stack whether or not a bonus was added or the original
                    // call failed.
                    __instance.m_stack = __state.originalStack;
                    
                    // Show bonus text after picking
                    if (__state.shouldShowBonus)
                    {
                        // Uses LOC_PICKABLE_BONUS directly, since this state class carries no
                        // message key.
                        DamageText.instance?.ShowText(
                            DamageText.TextType.Bonus,
                            __instance.transform.position + Vector3.up * 0.5f,
                            Localization.instance.Localize(LOC_PICKABLE_BONUS, __state.bonusAmount.ToString())
                        );
                    }
                }
            }

            /// <summary>
            /// Holds the original stack and bonus details between prefix and finalizer for one
            /// call.
            /// </summary>
            private class PickableItemState
            {
                public int originalStack;
                public int bonusAmount;
                public bool shouldShowBonus;
            }
        }

        // Freyr's Draught Coins Bonus - adds coins to the drop list of target creatures
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        public static class CharacterDrop_GenerateDropList_FreyrPatch
        {
            /// <summary>
            /// Any player with Freyr's effect within 50 units of the creature qualifies, whether or
            /// not they dealt the kill. The creature must also pass IsTargetCreature and the chance
            /// roll. The first coin entry found is increased; otherwise a new Coins entry is
            /// appended to the existing list.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                if (__instance == null || __result == null) return;

                // Check if any player with Freyr's Draught is nearby
                Player nearbyPlayer = Player.GetAllPlayers().FirstOrDefault(p => 
                    HasFreyrEffect(p) && 
                    Vector3.Distance(p.transform.position, __instance.transform.position) < 50f);
                
                // Distance uses a strict less-than, so a player exactly 50 units away does not
                // count.
                if (nearbyPlayer == null) return;

                var character = __instance.GetComponent<Character>();
                if (character == null) return;

                // This prefab name is what IsTargetCreature checks against.
                string creatureName = Utils.GetPrefabName(character.gameObject);
                if (string.IsNullOrEmpty(creatureName)) return;

                // Check if this is a target creature using shared detection logic
                if (!IsTargetCreature(creatureName)) return;

                // Use configured chance (0-1 range)
                if (Random.value >= FreyrCreatureCoinBonusChance.Value) return;

                // Check if Coins already exists in result, and modify it
                bool foundExisting = false;
                for (int i = 0; i < __result.Count; i++)
                {
                    var drop = __result[i];
                    if (drop.Key == null) continue;
                    
                    var itemDrop = drop.Key.GetComponent<ItemDrop>();
                    if (itemDrop?.m_itemData?.m_shared == null) continue;
                    
                    // An entry counts as coins if its shared name or its prefab name matches any
                    // of these four tests.
                    if (itemDrop.m_itemData.m_shared.m_name == "Coins" || 
                        itemDrop.m_itemData.m_shared.m_name == "$item_ancientcoin" ||
                        drop.Key.name.Contains("Coins") || drop.Key.name == "AncientCoin")
                    {
                        // Adds to the existing count, so 3 coins with a bonus of 5 become 8. The
                        // loop then breaks, so only the first matching entry is raised.
                        int newAmount = drop.Value + FreyrCreatureCoinBonusAmount.Value;
                        // KeyValuePair is immutable, so the entry is replaced with a new pair at
                        // the same index.
                        __result[i] = new KeyValuePair<GameObject, int>(drop.Key, newAmount);
                        foundExisting = true;
                        break;
                    }
                }

                // If no coins found in drops, add new entry
                if (!foundExisting)
                {
                    // With ObjectDB unavailable or no Coins prefab, nothing is appended.
                    GameObject coinsPrefab = ObjectDB.instance?.GetItemPrefab("Coins");
                    if (coinsPrefab != null)
                    {
                        __result.Add(new KeyValuePair<GameObject, int>(coinsPrefab, FreyrCreatureCoinBonusAmount.Value));
                    }
                }

                // The bonus text is shown 1.5 units above the creature once this point is reached,
                // whether or not an entry was actually added or increased.
                DamageText.instance?.ShowText(
                    DamageText.TextType.Bonus,
                    __instance.transform.position + Vector3.up * 1.5f,
                    Localization.instance.Localize(LOC_COINS_BONUS, FreyrCreatureCoinBonusAmount.Value.ToString())
                );
            }
        }
        #endregion

        #region FreyrChestFeature

        // Freyr's Draught Treasure Bonus Patch
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        public static class Container_Interact_FreyrPatch
        {
            // Track which containers have been processed by which players
            private static readonly Dictionary<string, HashSet<long>> ProcessedContainers = new Dictionary<string, HashSet<long>>();

            /// <summary>
            /// Runs after Container.Interact and acts only when that call returned true and the
            /// interacting character is a Player with Freyr's effect.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix(Container __instance, Humanoid character, bool __result, bool ___m_inUse)
            {
                if (!__result) return;
                if (character is not Player player) return;
                if (!HasFreyrEffect(player)) return;

                // Check if container has a resident owner (player-built structure)
                bool hasResidentOwner = __instance.m_piece != null && __instance.m_piece.GetCreator() != 0;
                // Containers whose piece has a creator ID are skipped; only containers without a
                // recorded creator are eligible.
                if (hasResidentOwner) return;

                // Ensure container has valid ZNetView
                if (__instance.m_nview == null || !__instance.m_nview.IsValid()) return;

                // Per-player per-container tracking
                string containerKey = __instance.m_nview.GetZDO().m_uid.ToString();
                // The key pairs the container's network ID with this player's ID. Different
                // players can each earn one bonus from the same container.
                long playerId = player.GetPlayerID();

                // The player set is created lazily on the first qualifying open of a container.
                if (!ProcessedContainers.ContainsKey(containerKey))
                {
                    ProcessedContainers[containerKey] = new HashSet<long>();
                }

                // Check if this player has already opened this container
                if (ProcessedContainers[containerKey].Contains(playerId)) return;

                // Mark this container as processed by this player
                ProcessedContainers[containerKey].Add(playerId);

                // If nothing was generated yet, don't proceed
                if (__instance.m_inventory == null) return;

                // Get all treasure items from container inventory and duplicate them
                var allItems = new List<ItemDrop.ItemData>(__instance.m_inventory.GetAllItems());
                // Sums the configured bonus amount for every successful add and drives the message
                // shown after the loop.
                int treasureFound = 0;

                foreach (var item in allItems)
                {
                    if (item?.m_shared == null) continue;
                    
                    string itemName = item.m_shared.m_name;
                    // The stripped name is kept only as a fallback prefab name when the item has
                    // no drop prefab.
                    string cleanItemName = StripLocalizationToken(itemName);
                    
                    // Check if this is a treasure item
                    if (IsChestItem(itemName))
                    {
                        // Roll for bonus
                        if (Random.value < FreyrChestBonusChance.Value)
                        {
                            // Use m_dropPrefab to get the original prefab name and avoid parsing localization tokens
                            string prefabName = item.m_dropPrefab?.name;
                            if (string.IsNullOrEmpty(prefabName))
                            {
                                // Falls back to the stripped localized name, which works only if
                                // it matches an ObjectDB prefab name.
                                prefabName = cleanItemName;
                            }

                            GameObject itemPrefab = ObjectDB.instance?.GetItemPrefab(prefabName);
                            if (itemPrefab != null)
                            {
                                ItemDrop itemDropPrefab = itemPrefab.GetComponent<ItemDrop>();
                                if (itemDropPrefab != null && itemDropPrefab.m_itemData != null)
                                {
                                    // The bonus is cloned from the prefab's item data, not from
                                    // the chest item. Its stack is the configured amount, not the
                                    // original stack size, while durability and quality are copied
                                    // over.
                                    ItemDrop.ItemData bonusItem = itemDropPrefab.m_itemData.Clone();
                                    bonusItem.m_stack = FreyrChestBonusAmount.Value;
                                    bonusItem.m_durability = item.m_durability;
                                    bonusItem.m_quality = item.m_quality;

                                    // Counted only when the inventory accepts the item. A full
                                    // chest adds nothing and shows no message for that roll.
                                    if (__instance.m_inventory.AddItem(bonusItem))
                                    {
                                        treasureFound += FreyrChestBonusAmount.Value;
                                    }
                                }
                            }
                        }
                    }
                }

                // If any bonus was generated, then create a message with the amount of the bonus generated.
                if (treasureFound > 0)
                {
                    // One centered message with the total, plus the container's open effects,
                    // appear once per open rather than per item.
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(LOC_CHEST_BONUS, treasureFound.ToString()));
                    __instance.m_openEffects.Create(__instance.transform.position, Quaternion.identity);
                }
            }
        }
        #endregion

        #region NjordrFeature
        // Njordr's Draught Sailing Speed Patch - patches Ship.GetSailForce to enhance sailing speed
        [HarmonyPatch(typeof(Ship))]
        public static class ShipSpeedPatches
        {
            /// <summary>
            /// Multiplies the sail force vector when at least one player on board has Njordr's
            /// effect. The multiplier applies once no matter how many players carry it: 1.2 gives
            /// 20% more force. A null or empty player list leaves the force unchanged.
            /// </summary>
            [HarmonyPatch(nameof(Ship.GetSailForce))]
            [HarmonyPostfix]
            static void GetSailForce_Postfix(Ship __instance, ref Vector3 __result)
            {
                if (__instance.m_players != null && __instance.m_players.Count > 0)
                {
                    bool hasNjordrEffect = __instance.m_players.Any(player =>
                        player != null && player.GetSEMan() != null && 
                        player.GetSEMan().HaveStatusEffect("VC_NjordrDraughtEffect".GetStableHashCode()));

                    if (hasNjordrEffect)
                    {
                        __result *= NjordrSailingSpeedMultiplier.Value;
                    }
                }
            }
        }
        #endregion

        #region TorrDraught
        // Torr's Draught Power Attack Patch - increases power attack damage when effect is active
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        public static class TorrDraught_ApplyDamage_Patch
        {
            /// <summary>
            /// Before damage is applied, every damage type in the hit is scaled by 1 plus the
            /// configured fraction, only for a player's secondary attack under Torr's effect. A
            /// bonus of 0.25 turns 40 slash into 50.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix(Character __instance, ref HitData hit)
            {
                // Only apply to attacks from players
                if (!(hit.GetAttacker() is Player player)) return;
                
                // Check if player is using secondary attack (power attack)
                if (!player.m_currentAttackIsSecondary) return;
                
                // Check if attacker has Torr's Draught effect applied
                if (!player.GetSEMan().HaveStatusEffect("VC_TorrDraughtEffect".GetStableHashCode())) return;

                // Apply damage bonus
                hit.m_damage.Modify(1f + TorrDraughtPowerAttackBonus.Value);
            }

            /// <summary>
            /// Repeats the prefix's checks after damage is applied, then rolls the lightning
            /// chance. A chance of 1 always passes because Random.value never exceeds 1.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix(Character __instance, HitData hit)
            {
                // Only apply to attacks from players
                if (!(hit.GetAttacker() is Player player)) return;
                
                // Check if player is using secondary attack (power attack)
                if (!player.m_currentAttackIsSecondary) return;
                
                // Check if attacker has Torr's Draught effect applied
                if (!player.GetSEMan().HaveStatusEffect("VC_TorrDraughtEffect".GetStableHashCode())) return;

                // Check for additional lightning chance
                if (UnityEngine.Random.value <= TorrDraughtLightningChance.Value)
                {
                    // Get player's position and forward direction to spawn AOE slightly in front
                    var attackPosition = player.transform.position + player.transform.forward * 2f;
                    
                    // Spawn our custom lightning AOE prefab with damage support
                    GameObject lightningAOEPrefab = ZNetScene.instance?.GetPrefab("VC_lightningAOE");
                    if (lightningAOEPrefab != null)
                    {
                        // The prefab is instantiated with Object.Instantiate at that point with no
                        // rotation.
                        UnityEngine.GameObject.Instantiate(lightningAOEPrefab, attackPosition, UnityEngine.Quaternion.identity);
                    }
                }
            }
        }
        #endregion

        #region StaffEitrReduction
        // Freyja's Draught and Fuling Gutfire Brew Eitr Reduction Patch - reduces eitr cost when casting with either staff
        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { })]
        public static class StaffEitrReduction_Patch
        {
            // Lowers the eitr cost returned by GetAttackEitr for players using an ElementalMagic
            // or BloodMagic weapon. Freyja's effect is checked first, so Fuling's smaller
            // reduction applies only when Freyja's is absent.
            [HarmonyPostfix]
            static void Postfix(Attack __instance, ref float __result)
            {
                // Check if this is a player character
                if (__instance.m_character == null || !__instance.m_character.IsPlayer()) return;

                var item = __instance.m_weapon;
                if (item == null) return;

                // Check if the weapon is a staff
                if (!IsStaff(item)) return;

                // Although IsPlayer was checked above, this cast is still needed to get a Player
                // for the status-effect lookups.
                if (!(__instance.m_character is Player player)) return;

                float eitrReduction = 0f;
                string effectName = "";

                // Check for Freyja's Draught (greater reduction)
                if (player.GetSEMan().HaveStatusEffect("VC_FreyjaDraughtEffect".GetStableHashCode()))
                {
                    // The setting is a percent: 30 becomes 0.3, so a 10-eitr cast costs 7.
                    eitrReduction = FreyjaStaffEitrReduction.Value / 100f;
                    effectName = "Freyja's Draught";
                }
                // Check for Fuling Gutfire Brew (lesser reduction)
                else if (player.GetSEMan().HaveStatusEffect("VC_FulingGutfireBrewEffect".GetStableHashCode()))
                {
                    eitrReduction = FulingStaffEitrReduction.Value / 100f;
                    effectName = "Fuling Gutfire Brew";
                }

                // Apply eitr reduction if any effect is active
                if (eitrReduction > 0f)
                {
                    float originalEitr = __result;
                    // Multiplies the already computed cost, so the reduction stacks on top of
                    // whatever the original method produced.
                    __result = __result * (1f - eitrReduction);
                    ValheimCuisineLogger.LogDebug($"{effectName} active: Reducing staff eitr cost by {eitrReduction * 100}% (from {originalEitr} to {__result})");
                }
            }

            // A weapon counts as a staff only by its skill type; any weapon with either of these
            // two skills qualifies.
            private static bool IsStaff(ItemDrop.ItemData weapon)
            {
                // Check if the weapon uses Staffs (ElementalMagic) or Mistlands Staffs (BloodMagic) skill
                return weapon.m_shared.m_skillType == Skills.SkillType.ElementalMagic || weapon.m_shared.m_skillType == Skills.SkillType.BloodMagic;
            }
        }
        #endregion

        #region IdunnDraughtFeature
        // Idunn's Draught max health, stamina and eitr bonus
        [HarmonyPatch(typeof(Player), "SetMaxHealth", new Type[] { typeof(float), typeof(bool) })]
        public static class IdunnDraughtSetMaxHealth_Patch
        {
            // Adds the configured bonus to the health value passed in before the original
            // SetMaxHealth uses it, on every call while the effect is active.
            [HarmonyPrefix]
            static void Prefix(Player __instance, ref float health)
            {
                // Check if player has Idunn's Draught effect
                if (__instance.GetSEMan().HaveStatusEffect("VC_IdunnDraughtEffect".GetStableHashCode()))
                {
                    // Increase max health by configured amount
                    health += IdunnHealthBonus.Value;
                }
            }
        }

        /// <summary>
        /// Targets SetMaxStamina by name alone; the stamina argument is raised the same way as
        /// health.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetMaxStamina")]
        public static class IdunnDraughtSetMaxStamina_Patch
        {
            [HarmonyPrefix]
            static void Prefix(Player __instance, ref float stamina)
            {
                // Check if player has Idunn's Draught effect
                if (__instance.GetSEMan().HaveStatusEffect("VC_IdunnDraughtEffect".GetStableHashCode()))
                {
                    // Increase max stamina by configured amount
                    stamina += IdunnStaminaBonus.Value;
                }
            }
        }

        /// <summary>
        /// Targets SetMaxEitr by name alone; the eitr argument is raised by the configured bonus.
        /// </summary>
        [HarmonyPatch(typeof(Player), "SetMaxEitr")]
        public static class IdunnDraughtSetMaxEitr_Patch
        {
            [HarmonyPrefix]
            static void Prefix(Player __instance, ref float eitr)
            {
                // Check if player has Idunn's Draught effect
                if (__instance.GetSEMan().HaveStatusEffect("VC_IdunnDraughtEffect".GetStableHashCode()))
                {
                    // Increase max eitr by configured amount
                    eitr += IdunnEitrBonus.Value;
                }
            }
        }

        // Patch to refresh max stats when Idunn's Draught is applied
        [HarmonyPatch(typeof(SE_Stats), "Setup")]
        public static class IdunnDraughtSetup_Patch
        {
            /// <summary>
            /// When the Idunn effect is set up on a player, current health, stamina and eitr are
            /// raised by the bonus amounts, and UpdateFood then runs with zero elapsed time and the
            /// force flag set. The effect is matched by its m_name string, not by hash.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix(SE_Stats __instance, Character character)
            {
                // Only apply to the Idunn's Draught effect
                if (__instance.m_name != "VC_IdunnDraughtEffect") return;
                if (!character.IsPlayer()) return;
                
                // The cast can still fail if IsPlayer is true for something not of type Player,
                // hence the second check.
                Player player = character as Player;
                if (player == null) return;

                // Immediately heal and restore stamina/eitr to trigger recalculation
                player.Heal(IdunnHealthBonus.Value, true);
                player.AddStamina(IdunnStaminaBonus.Value);
                player.AddEitr(IdunnEitrBonus.Value);
                // Zero elapsed time means no food time passes; only the forced update runs.
                player.UpdateFood(0f, true);
                ValheimCuisineLogger.LogDebug($"Idunn's Draught applied: +{IdunnHealthBonus.Value} HP, +{IdunnStaminaBonus.Value} Stamina, +{IdunnEitrBonus.Value} Eitr");
            }
        }
        #endregion

        #region BaldrDraughtFeature
        // Baldr's Draught Spirit Damage Patch - additional spirit damage to undead and demons
        // Using Character.Damage prefix to directly modify the HitData damage values
        [HarmonyPatch(typeof(Character), "Damage")]
        public static class BaldrDraughtSpiritDamage_Patch
        {
            /// <summary>
            /// Adds flat spirit damage before Character.Damage processes the hit, only when a
            /// player with Baldr's effect hits an Undead or Demon faction character. A bonus of 10
            /// adds 10 spirit on top of whatever the weapon already deals.
            /// </summary>
            [HarmonyPrefix]
            static void Damage_Prefix(Character __instance, ref HitData hit)
            {
                var attacker = hit.GetAttacker();
                
                // Get attacker (player with Baldr's Draught)
                if (!(attacker is Player player)) return;
                
                // Check if player has Baldr's Draught effect
                if (!player.GetSEMan().HaveStatusEffect("VC_BaldrDraughtEffect".GetStableHashCode())) return;

                // Check if target is undead or demon faction
                if (__instance.GetFaction() != Character.Faction.Undead && __instance.GetFaction() != Character.Faction.Demon) return;

                // Get configured bonus
                float spiritDamageBonus = BaldrSpiritDamageBonus.Value;

                // A bonus of zero or less leaves the hit untouched.
                if (spiritDamageBonus > 0f)
                {
                    hit.m_damage.m_spirit += spiritDamageBonus;
                    
                    ValheimCuisineLogger.LogDebug($"Baldr Draught active: Adding {spiritDamageBonus} spirit damage to {__instance.m_name}");
                }
            }
        }
        #endregion

        #region ButcherTableMod
        // Butcher table crafting station support
        private class GrimpyBoxConversionData
        {
            /// <summary>
            /// Holds an input count and its output count, both set once by the constructor.
            /// </summary>
            public int RequiredAmount { get; set; }
            public int ProducedAmount { get; set; }

            public GrimpyBoxConversionData(int requiredAmount, int producedAmount)
            {
                RequiredAmount = requiredAmount;
                ProducedAmount = producedAmount;
            }
        }

        /// <summary>
        /// Describes a conversion by output item name, cook time and produced count. Time and count
        /// default to 0 when not given.
        /// </summary>
        public class ConversionData
        {
            public string ToItem { get; set; }
            public float CookTime { get; set; }
            public int ProducedItems { get; set; }

            public ConversionData(string outputName, float conversionTime = 0f, int amount = 0)
            {
                ToItem = outputName;
                CookTime = conversionTime;
                ProducedItems = amount;
            }
        }

        /// <summary>
        /// Adds a CraftingStation to the butcher table prefab in ZNetScene.Awake. Because the
        /// component goes on the prefab, objects spawned from it afterwards carry the station.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public static class ButcherTableCraftingStationPatch
        {
            /// <summary>
            /// Static flag shared by every ZNetScene.Awake call in the process.
            /// </summary>
            private static bool hasRun = false;

            private static void Postfix(ZNetScene __instance)
            {
                if (hasRun) return;
                // The flag is set before the null and lookup checks, so a failed first attempt is
                // not retried on a later Awake.
                hasRun = true;
                
                if (__instance == null) return;

                GameObject butcherTablePrefab = __instance.GetPrefab("cauldron_ext3_butchertable");
                if (butcherTablePrefab == null)
                {
                    ValheimCuisineLogger.LogWarning("Could not find butcher table prefab 'cauldron_ext3_butchertable'");
                    return;
                }

                CraftingStation craftingStation = butcherTablePrefab.GetComponent<CraftingStation>();
                // If the prefab already has a CraftingStation, none of the settings below are
                // applied.
                if (craftingStation != null)
                {
                    ValheimCuisineLogger.LogDebug("CraftingStation already exists on butcher table, skipping...");
                    return;
                }

                craftingStation = butcherTablePrefab.AddComponent<CraftingStation>();
                
                craftingStation.m_name = "$piece_cauldron_ext3_butchertable";
                // Discovery range 4, build range 20 and use distance 2 units; crafting uses the
                // Cooking skill and needs neither roof nor fire.
                craftingStation.m_discoverRange = 4f;
                craftingStation.m_rangeBuild = 20f;
                craftingStation.m_useDistance = 2f;
                craftingStation.m_useAnimation = 1;
                craftingStation.m_craftingSkill = Skills.SkillType.Cooking;
                craftingStation.m_craftRequireRoof = false;
                craftingStation.m_craftRequireFire = false;

                // The station icon comes from the prefab's Piece when one with an icon exists;
                // otherwise it stays unset.
                if (butcherTablePrefab.GetComponent<Piece>() is Piece piece && piece.m_icon != null)
                {
                    craftingStation.m_icon = piece.m_icon;
                }

                // Each effect list holds a single entry with variant -1.
                craftingStation.m_craftItemEffects = new EffectList { 
                    m_effectPrefabs = new EffectList.EffectData[] { 
                        new EffectList.EffectData { 
                            // If the effect prefab is missing, GetEffectPrefab returns null and
                            // that null is stored in the effect data.
                            m_prefab = GetEffectPrefab(__instance, "VC_sfx_ChefTableCraft"), 
                            m_enabled = true, 
                            m_variant = -1 
                        } 
                    } 
                };

                craftingStation.m_craftItemDoneEffects = new EffectList { 
                    m_effectPrefabs = new EffectList.EffectData[] { 
                        new EffectList.EffectData { 
                            m_prefab = GetEffectPrefab(__instance, "VC_sfx_gui_craftitem_workbench_end"), 
                            m_enabled = true, 
                            m_variant = -1 
                        } 
                    } 
                };

                ValheimCuisineLogger.LogInfo("Successfully added CraftingStation component to butcher table");
            }

            /// <summary>
            /// Looks up an effect by name in the given scene and logs a warning when it is missing,
            /// but still returns the null.
            /// </summary>
            private static GameObject GetEffectPrefab(ZNetScene zNetScene, string effectName)
            {
                GameObject effectPrefab = zNetScene.GetPrefab(effectName);
                if (effectPrefab == null)
                {
                    ValheimCuisineLogger.LogWarning($"Effect prefab '{effectName}' not found in ZNetScene");
                }
                return effectPrefab;
            }
        }

        [HarmonyPatch(typeof(StationExtension), "GetHoverText")]
        public static class ButcherTableHoverTextPatch
        {
            /// <summary>
            /// Replaces the entire hover text of the butcher table extension. Out of use range it
            /// shows a grey "too far" line; in range it shows the station name and the use key.
            /// </summary>
            private static void Postfix(StationExtension __instance, ref string __result)
            {
                var prefabName = Utils.GetPrefabName(__instance.gameObject);
                // Every other station extension keeps its original hover text.
                if (prefabName != "cauldron_ext3_butchertable")
                    return;

                if (Player.m_localPlayer == null)
                    return;

                var craftingStation = __instance.GetComponent<CraftingStation>();
                // Without the CraftingStation added at scene setup, the original text is kept.
                if (craftingStation == null)
                    return;

                // Range is measured from the local player, since hover text is shown only on this
                // client.
                bool inUseDistance = craftingStation.InUseDistance(Player.m_localPlayer);
                if (!inUseDistance)
                {
                    __result = Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
                    return;
                }

                __result = Localization.instance.Localize("$piece_cauldron_ext3_butchertable\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
            }
        }
        #endregion
    }
}
