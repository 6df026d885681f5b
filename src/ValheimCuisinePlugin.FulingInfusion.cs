/*
 * Adds the configured FulingInfusionEitrBonus to a player's eitr while VC_FulingInfusionEffect is
 * active. A prefix raises the value passed to Player.SetMaxEitr, and a postfix on SE_Stats.Setup
 * refreshes the player and adds the bonus to current eitr when the effect is set up on a player.
 */
using HarmonyLib;
using UnityEngine;
using static ValheimCuisine.ValheimCuisinePlugin;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin
    {
        [HarmonyPatch(typeof(Player), "SetMaxEitr")]
        public static class FulingInfusionSetMaxEitr_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, ref float eitr)
            {
                if (__instance.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("VC_FulingInfusionEffect")))
                {
                    // The eitr argument is passed by ref and raised before the original runs, so
                    // the stored maximum includes the bonus.
                    eitr += FulingInfusionEitrBonus.Value;
                }
            }
        }

        [HarmonyPatch(typeof(SE_Stats), "Setup")]
        public static class FulingInfusionSetup_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(SE_Stats __instance, Character character)
            {
                // The effect counts as a match when either its name hash or its m_name equals
                // VC_FulingInfusionEffect.
                if (__instance.NameHash() != StringExtensionMethods.GetStableHashCode("VC_FulingInfusionEffect") && __instance.m_name != "VC_FulingInfusionEffect")
                    return;

                if (character == null || !character.IsPlayer()) return;
                
                Player player = character as Player;
                if (player == null) return;

                // The food refresh runs before AddEitr, so the player's stats are recomputed with
                // the effect in place before current eitr is raised by the same bonus.
                player.UpdateFood(0f, true);
                player.AddEitr(FulingInfusionEitrBonus.Value);
                ValheimCuisineLogger.LogDebug($"Fuling Infusion applied: +{FulingInfusionEitrBonus.Value} Eitr");
            }
        }
    }
}
