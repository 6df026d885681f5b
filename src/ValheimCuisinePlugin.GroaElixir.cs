/*
 * Heals the local player by the configured GroaElixirHealthOnKill when a non-player character dies
 * that the local player had hit, as long as the VC_GroaElixirEffect status is active. The heal is
 * capped at maximum health and shown as floating heal text.
 */
using HarmonyLib;
using UnityEngine;
using static ValheimCuisine.ValheimCuisinePlugin;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin
    {
        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static class GroaElixir_Character_OnDeath_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance)
            {
                // Only non-player deaths count, and only when the local player landed at least one
                // hit on the victim, not necessarily the killing blow.
                if (__instance.IsPlayer()) return;
                if (!__instance.m_localPlayerHasHit) return;

                Player player = Player.m_localPlayer;
                if (player == null) return;

                StatusEffect groaElixir = player.GetSEMan().GetStatusEffect(StringExtensionMethods.GetStableHashCode("VC_GroaElixirEffect"));
                if (groaElixir == null) return;

                float healAmount = GroaElixirHealthOnKill.Value;
                if (healAmount > 0f)
                {
                    // The heal is capped at maximum health; with 95 of 100 health and a heal of
                    // 10, health becomes 100.
                    float newHp = Mathf.Min(player.GetHealth() + healAmount, player.GetMaxHealth());
                    player.SetHealth(newHp);

                    // The text shows the configured amount rather than the health actually gained,
                    // and amounts below 1 heal without any text.
                    if (healAmount >= 1f)
                    {
                        Vector3 playerCenter = player.GetCenterPoint();
                        DamageText.instance.ShowText(DamageText.TextType.Heal, playerCenter, healAmount);
                    }
                }
            }
        }
    }
}
