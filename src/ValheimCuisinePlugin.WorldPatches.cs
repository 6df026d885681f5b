/*
 * Adds Harmony patches for a Valheim plugin, plus two helper types for configuration entries. One
 * patch runs a once-per-second damage aura around the local player while either of two named
 * shield effects is intact. Other patches add blue mushroom drops to greydwarf-type kills at
 * night, draw the mod's own rune texts with a character set the runic font can show, and swap a
 * sprite onto bog witch map pins. The last group keeps OfferingBowl boss summoning running when
 * its user or item fields are null. The patches read the plugin's static config entries but share
 * no state with each other, except the cached map sprite used by the three minimap patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Random = UnityEngine.Random;
using BepInEx.Logging;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Members carry explicit values so that casting a Toggle to int gives 1 for On and 0 for
        /// Off.
        /// </summary>
        public enum Toggle
        {
            On = 1,
            Off = 0
        }

        /// <summary>
        /// Each field stays null unless a config entry sets it, so a null means the setting was
        /// left out. UsedImplicitly marks the fields as used even though nothing references them
        /// directly.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            [UsedImplicitly] public int? Order = null;
            [UsedImplicitly] public bool? Browsable = null;
            [UsedImplicitly] public string Category = null;
            [UsedImplicitly] public Action<ConfigEntryBase> CustomDrawer = null;
            [UsedImplicitly] public bool? ShowRangeAsPercent = null;
        }

        /// <summary>
        /// Accepts every value unchanged: Clamp returns its input and IsValid is always true. The
        /// type's only effect is the description string.
        /// </summary>
        class AcceptableShortcuts : AcceptableValueBase
        {
            public AcceptableShortcuts() : base(typeof(KeyboardShortcut))
            {
            }

            public override object Clamp(object value) => value;
            public override bool IsValid(object value) => true;

            /// <summary>
            /// Lists every key code the current Unity input backend supports, joined with commas,
            /// so the config file shows which keys can be used.
            /// </summary>
            public override string ToDescriptionString() =>
                "# Acceptable values: " + string.Join<KeyCode>(", ", UnityInput.Current.SupportedKeyCodes);
        }

        // Spirit Shield ward aura: deals periodic AoE damage to nearby enemies while the local player
        // carries an intact Svalinn / Fuling Shield Potion shield status effect. Throttled per
        // instance via a ConditionalWeakTable of timers that is released with the status effect.
        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.UpdateStatusEffect))]
        public static class ShieldAura_UpdateStatusEffect_Patch
        {
            /// <summary>
            /// Hashed once with the same stable hash that NameHash() returns, so each update
            /// compares ints rather than strings.
            /// </summary>
            private static readonly int SvalinnShieldHash = StringExtensionMethods.GetStableHashCode("VC_SvalinnEssenceEffect");
            private static readonly int ShamanShieldHash = StringExtensionMethods.GetStableHashCode("VC_FulingShieldPotionEffect");

            /// <summary>
            /// A class rather than a struct, because ConditionalWeakTable values must be reference
            /// types and the elapsed time is changed in place.
            /// </summary>
            private sealed class AuraTimer
            {
                public float Elapsed;
            }

            /// <summary>
            /// Keyed by the status effect instance, so two shield effects never share one throttle
            /// timer.
            /// </summary>
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<StatusEffect, AuraTimer> Timers = new System.Runtime.CompilerServices.ConditionalWeakTable<StatusEffect, AuraTimer>();

            [HarmonyPostfix]
            private static void Postfix(StatusEffect __instance, float dt)
            {
                // Runs after every status effect's update each frame, so anything that is not a
                // shield leaves at once.
                if (__instance is not SE_Shield shield) return;

                int hash = shield.NameHash();
                bool isSvalinn = hash == SvalinnShieldHash;
                bool isShaman = hash == ShamanShieldHash;
                if (!isSvalinn && !isShaman) return;

                Player player = shield.m_character as Player;
                // The aura only runs on the machine of the player who carries the shield. Shields
                // on other players' characters are skipped here.
                if (player == null || player != Player.m_localPlayer) return;
                // The shield counts as intact while absorbed damage is at or below its capacity.
                // Once m_damage is greater than m_totalAbsorbDamage, the aura stops.
                if (shield.m_damage > shield.m_totalAbsorbDamage) return;

                bool enabled = isSvalinn ? SvalinnAuraEnabled.Value : ShamanAuraEnabled.Value;
                if (!enabled) return;

                // GetOrCreateValue makes a zeroed timer the first time a given shield instance is
                // seen.
                AuraTimer t = Timers.GetOrCreateValue(shield);
                t.Elapsed += dt;
                if (t.Elapsed < 1.0f) return;
                // Resetting to zero drops any overshoot: with Elapsed at 1.03, the extra 0.03 is
                // lost, so pulses come at least one second apart.
                t.Elapsed = 0f;

                float radius = isSvalinn ? SvalinnAuraRadius.Value : ShamanAuraRadius.Value;
                float minDmg = isSvalinn ? SvalinnAuraMinDamage.Value : ShamanAuraMinDamage.Value;
                float maxDmg = isSvalinn ? SvalinnAuraMaxDamage.Value : ShamanAuraMaxDamage.Value;
                // Keeps the range ordered. With min 10 and max 5, max becomes 10 and every hit
                // deals 10 before scaling.
                if (maxDmg < minDmg) maxDmg = minDmg;

                float scalePct = isSvalinn ? SvalinnAuraSkillScalingPercent.Value : ShamanAuraSkillScalingPercent.Value;
                float elementalMagicLevel = player.GetSkillLevel(Skills.SkillType.ElementalMagic);
                // Linear skill scaling: at Elemental Magic level 50 with a 40 percent setting,
                // scale is 1 + 0.5 × 0.4 = 1.2. At level 0 it stays 1.
                float scale = 1f + (elementalMagicLevel / 100f) * (scalePct / 100f);

                // Squared distances are compared, so no square root is needed for each character.
                float rSqr = radius * radius;
                Vector3 origin = player.transform.position;

                foreach (Character c in Character.GetAllCharacters())
                {
                    // Only living, untamed non-player characters can be hit, and the carrier is
                    // excluded.
                    if (c == null || c == player || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                    // Faction check: neutral or friendly creatures inside the radius are left
                    // alone.
                    if (!BaseAI.IsEnemy(player, c)) continue;

                    Vector3 delta = c.transform.position - origin;
                    if (delta.sqrMagnitude > rSqr) continue;

                    // Float Random.Range includes both ends. With 10–20, a roll of 15 at scale 1.2
                    // deals 18.
                    float dmg = UnityEngine.Random.Range(minDmg, maxDmg) * scale;

                    HitData hit = new HitData();
                    hit.m_attacker = player.GetZDOID();
                    hit.m_point = c.GetCenterPoint();
                    // A target standing exactly on the player would normalize to a zero vector, so
                    // straight up is used instead.
                    hit.m_dir = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector3.up;
                    // The pulse can't be blocked or dodged, and it adds no knockback or stagger,
                    // only damage.
                    hit.m_blockable = false;
                    hit.m_dodgeable = false;
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    // Svalinn deals frost damage; the Fuling potion shield deals fire damage.
                    if (isSvalinn) hit.m_damage.m_frost = dmg;
                    else hit.m_damage.m_fire = dmg;

                    c.Damage(hit);
                }
            }
        }

        /// <summary>
        /// Holds one static player reference shared by all callers. It keeps that reference until
        /// something overwrites it.
        /// </summary>
        public static class SkadiDraughtTracker
        {
            public static Player LastKillingPlayer;
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        public static class GreydwarfMushroomDrops_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                // Drops are skipped if the drop component has no character, since the prefab name
                // comes from that character.
                if (__instance == null || __instance.m_character == null)
                    return;

                // Only drop at night (when it's not day)
                if (EnvMan.IsDay())
                    return;

                // Get the prefab name to identify the character type
                string characterName = Utils.GetPrefabName(__instance.m_character.gameObject);
                // These defaults are never used: any name outside the three cases returns in the
                // default branch.
                float dropChance = 0f;
                int minDrop = 0;
                int maxDrop = 0;

                // Determine drop settings based on character type
                switch (characterName)
                {
                    // Names must match exactly, so variants with other prefab names get no
                    // mushrooms.
                    case "Greydwarf":
                        dropChance = greydwarfDropChance.Value;
                        minDrop = greydwarfDropMin.Value;
                        maxDrop = greydwarfDropMax.Value;
                        break;
                    case "Greydwarf_Elite":
                        dropChance = greydwarfEliteDropChance.Value;
                        minDrop = greydwarfEliteDropMin.Value;
                        maxDrop = greydwarfEliteDropMax.Value;
                        break;
                    case "Greydwarf_Shaman":
                        dropChance = greydwarfShamanDropChance.Value;
                        minDrop = greydwarfShamanDropMin.Value;
                        maxDrop = greydwarfShamanDropMax.Value;
                        break;
                    default:
                        return; // Not a target greydwarf type
                }

                // Check if we should drop based on the configured chance
                float roll = Random.Range(0f, 100f);
                // A roll in [0,100] is compared with the chance as a percentage. A chance of 25
                // gives about one drop in four, and 100 always drops.
                if (roll > dropChance)
                    return;

                // Get the blue mushroom prefab
                GameObject blueMushroomPrefab = ZNetScene.instance.GetPrefab("VC_BlueMushroom");
                if (blueMushroomPrefab == null)
                {
                    ValheimCuisineLogger.LogWarning("VC_BlueMushroom prefab not found in ZNetScene");
                    return;
                }

                // Calculate random amount
                int amount = Random.Range(minDrop, Math.Max(minDrop, maxDrop) + 1);

                // Add to drop list
                __result.Add(new KeyValuePair<GameObject, int>(blueMushroomPrefab, amount));

                ValheimCuisineLogger.LogDebug($"{characterName} dropping {amount} blue mushroom(s) at night");
            }
        }

        [HarmonyPatch(typeof(TextViewer), nameof(TextViewer.ShowText))]
        public static class ValheimCuisine_TextViewer_RunicText_Patch
        {
            /// <summary>
            /// Returning false skips the game's ShowText entirely. Only Rune-style texts whose ID
            /// starts with "$vc_" take that path.
            /// </summary>
            [HarmonyPrefix]
            [UsedImplicitly]
            private static bool Prefix(TextViewer __instance, TextViewer.Style style, string topic, string textId, bool autoHide)
            {
                // Only handle runic (Style.Rune) texts of this mod
                if (style == TextViewer.Style.Rune && textId.StartsWith("$vc_"))
                {
                    // Auto-hide needs the player's position further down, so with no local player
                    // the text is not shown at all.
                    if (Player.m_localPlayer == null && autoHide)
                    {
                        return false;
                    }

                    var localizedTopic = Localization.instance.Localize(topic);
                    var localizedText = Localization.instance.Localize(textId);
                    // Only the rune line gets the simplified letters. The plain text field keeps
                    // the fully localized string.
                    var normalized = NormalizeForRunicFont(localizedText);

                    __instance.m_topic.text = localizedTopic;
                    __instance.m_text.text = localizedText;
                    __instance.m_runeText.text = normalized;

                    // Invoke Animator.SetBool("visible", true) via reflection
                    var setBool = __instance.m_animator.GetType().GetMethod("SetBool", new Type[] { typeof(int), typeof(bool) });
                    setBool.Invoke(__instance.m_animator, new object[] { TextViewer.s_visibleID, true });

                    __instance.m_autoHide = autoHide;
                    if (autoHide)
                    {
                        // Stores where the player stood when the text opened, for the auto-hide
                        // check.
                        __instance.m_openPlayerPos = Player.m_localPlayer.transform.position;
                    }
                    // Restarts the display timer so an earlier text's elapsed time doesn't carry
                    // over.
                    __instance.m_showTime = 0f;

                    ZLog.Log("Show text " + localizedTopic + ":" + localizedText);

                    return false; // skip the original method
                }

                return true; // run original method
            }

            // Convert Danish/Norwegian specific letters and ß to a basic-Latin equivalent
            // so the custom runic font can render them (no glyph coverage for extended chars).
            private static string NormalizeForRunicFont(string input)
            {
                if (string.IsNullOrEmpty(input)) return input;
                return input
                    .Replace("æ", "ae").Replace("Æ", "ae")
                    .Replace("ø", "o").Replace("Ø", "o")
                    .Replace("å", "a").Replace("Å", "a")
                    .Replace("á", "a").Replace("Á", "a")
                    .Replace("é", "e").Replace("É", "e")
                    .Replace("í", "i").Replace("Í", "i")
                    .Replace("ó", "o").Replace("Ó", "o")
                    .Replace("ú", "u").Replace("Ú", "u")
                    .Replace("ý", "y").Replace("Ý", "y")
                    .Replace("þ", "th").Replace("Þ", "th")
                    .Replace("ð", "d").Replace("Ð", "d")
                    .Replace("ẞ", "ss").Replace("ß", "ss");
            }
        }

        // Patch for bog witch icon replacement on both landmarks and map pings
        [HarmonyPatch]
        public static class BogWitchMapIconPatch
        {
            /// <summary>
            /// Shared by all three minimap patches. It stays null until Awake finds the sprite, and
            /// while it is null the pin patches do nothing.
            /// </summary>
            private static Sprite bogWitchSprite;

            [HarmonyPatch(typeof(Minimap), "Awake")]
            [HarmonyPostfix]
            public static void LoadBogWitchIcon()
            {
                // Load the custom icon once when the minimap is initialized
                if (bogWitchSprite != null) return;

                // FindObjectsOfTypeAll also returns loaded assets that are not in the scene. The
                // first sprite with the exact name is used.
                Sprite[] allSprites = Resources.FindObjectsOfTypeAll<Sprite>();
                foreach (Sprite sprite in allSprites)
                {
                    if (sprite.name == "mapicon_bogwitch_camp")
                    {
                        bogWitchSprite = sprite;
                        ValheimCuisineLogger.LogInfo("Bog Witch map icon loaded successfully");
                        break;
                    }
                }

                if (bogWitchSprite == null)
                {
                    ValheimCuisineLogger.LogWarning("Could not find mapicon_bogwitch_camp sprite");
                }
            }

            [HarmonyPatch(typeof(Minimap), "AddPin")]
            [HarmonyPostfix]
            public static void AddPin_Postfix(Minimap.PinData __result, string name)
            {
                // Replace icon for "Bog Witch" text pins
                if (__result == null || bogWitchSprite == null) return;

                if (IsBogWitchPin(name))
                {
                    if (__result.m_uiElement != null)
                    {
                        UnityEngine.UI.Image icon = __result.m_uiElement.GetComponent<UnityEngine.UI.Image>();
                        if (icon != null)
                        {
                            icon.sprite = bogWitchSprite;
                            ValheimCuisineLogger.LogDebug($"Applied bog witch icon to pin: {name}");
                        }
                    }
                }
            }

            [HarmonyPatch(typeof(Minimap), "UpdatePins")]
            [HarmonyPostfix]
            public static void UpdatePins_Postfix(Minimap __instance)
            {
                // Also check during pin updates to catch any pins that didn't get the icon replaced at creation time
                if (bogWitchSprite == null) return;

                // Checks every pin on each update and only assigns when the sprite differs. This
                // also fixes pins made before the sprite was loaded or whose image was reset
                // later.
                foreach (Minimap.PinData pin in __instance.m_pins)
                {
                    if (IsBogWitchPin(pin.m_name) && pin.m_uiElement != null)
                    {
                        UnityEngine.UI.Image icon = pin.m_uiElement.GetComponent<UnityEngine.UI.Image>();
                        if (icon != null && icon.sprite != bogWitchSprite)
                        {
                            icon.sprite = bogWitchSprite;
                        }
                    }
                }
            }

            /// <summary>
            /// A case-insensitive substring test: "Old Bog Witch hut" matches, but "Bog-Witch" does
            /// not. ToLower uses the current culture.
            /// </summary>
            private static bool IsBogWitchPin(string pinName)
            {
                // Check if this is a bog witch pin by name
                if (string.IsNullOrEmpty(pinName)) return false;

                string lowerName = pinName.ToLower();
                return lowerName.Contains("bog witch") || lowerName.Contains("bogwitch") || lowerName.Contains("bog_witch");
            }
        }

        // Log suppression patch for offering bowl RPC duplicates
        [HarmonyPatch(typeof(OfferingBowl), "Start")]
        public static class OfferingBowl_SuppressDuplicateRPC
        {
            [HarmonyFinalizer]
            static Exception Finalizer(Exception __exception)
            {
                // Returning null from a finalizer swallows the exception. Any other exception, or
                // an ArgumentException with different message text, is passed on unchanged.
                if (__exception is ArgumentException && __exception.Message.Contains("same key has already been added"))
                {
                    // Suppress duplicate RPC registration error
                    ValheimCuisineLogger.LogDebug("[OfferingBowl] Suppressed duplicate RPC registration");
                    return null;
                }
                return __exception;
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), "RPC_BossSpawnInitiated")]
        public static class OfferingBowl_FixNullUser_SpawnInitiated
        {
            [HarmonyPrefix]
            static void Prefix(OfferingBowl __instance)
            {
                // The null user is filled in before the original method runs, so that method sees
                // a user.
                if (__instance.m_interactUser == null && Player.m_localPlayer != null)
                {
                    __instance.m_interactUser = Player.m_localPlayer;
                    ValheimCuisineLogger.LogDebug("[OfferingBowl] RPC_BossSpawnInitiated: m_interactUser was null, using Player.m_localPlayer");
                }
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), "RPC_RemoveBossSpawnInventoryItems")]
        public static class OfferingBowl_FixItemRemoval
        {
            /// <summary>
            /// Returning false skips the original. It runs only when a user, the used spawn item
            /// and its shared data are all present. Otherwise the item is removed by name, or
            /// nothing happens.
            /// </summary>
            [HarmonyPrefix]
            static bool Prefix(OfferingBowl __instance)
            {
                // Ensure m_interactUser is set
                if (__instance.m_interactUser == null && Player.m_localPlayer != null)
                {
                    __instance.m_interactUser = Player.m_localPlayer;
                    ValheimCuisineLogger.LogDebug("[OfferingBowl] RPC_RemoveItems: m_interactUser was null, using Player.m_localPlayer");
                }

                // Validate m_interactUser exists
                if (__instance.m_interactUser == null)
                {
                    ValheimCuisineLogger.LogWarning("[OfferingBowl] RPC_RemoveItems: No user available, skipping item removal");
                    return false;
                }

                // Validate m_usedSpawnItem exists
                if (__instance.m_usedSpawnItem == null)
                {
                    // Fall back to removing the boss item by name
                    if (__instance.m_bossItem != null && __instance.m_bossItem.m_itemData != null)
                    {
                        string itemName = __instance.m_bossItem.m_itemData.m_shared.m_name;
                        // The count comes from the bowl's setting. With m_bossItems at 3, three
                        // items with that display name leave the user's inventory.
                        int targetAmount = __instance.m_bossItems;

                        ValheimCuisineLogger.LogDebug($"[OfferingBowl] RPC_RemoveItems: m_usedSpawnItem was null, " +
                            $"removing by name: {itemName} x{targetAmount}");

                        __instance.m_interactUser.GetInventory().RemoveItem(itemName, targetAmount);
                        // Shows the same removal feedback as a normal offering, using the boss
                        // item's data because no used item is known.
                        __instance.m_interactUser.ShowRemovedMessage(
                            __instance.m_bossItem.m_itemData, targetAmount);
                        __instance.m_interactUser.Message(MessageHud.MessageType.Center,
                            __instance.m_usedAltarText);

                        return false; // Skip original implementation
                    }
                    else
                    {
                        ValheimCuisineLogger.LogWarning("[OfferingBowl] RPC_RemoveItems: Cannot determine which item to remove, skipping");
                        return false;
                    }
                }

                // Validate m_shared exists
                if (__instance.m_usedSpawnItem.m_shared == null)
                {
                    ValheimCuisineLogger.LogWarning("[OfferingBowl] RPC_RemoveItems: m_usedSpawnItem.m_shared is null, skipping");
                    return false;
                }

                // All validated, allow original method to run
                return true;
            }
        }
    }
}
