/*
 * Harmony patches that forward game events to the static handlers on GullveigDraught and do no
 * work of their own. RPC registration follows Game.Start, and a hook follows each SEMan update.
 * Status effects that stop are reported, and so are player and character deaths, which are caught
 * before the game's own death code runs. Crouch requests and the computed stealth factor pass by
 * reference, so the handlers can change what the game uses.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimCuisine;

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class GullveigDraught_Game_Start_Patch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        GullveigDraught.RegisterRpc();
    }
}

[HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
internal static class GullveigDraught_SEMan_Update_Patch
{
    /// <summary>
    /// Runs after each SEMan.Update and passes on the same zdo and frame time the game received.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(SEMan __instance, ZDO zdo, float dt)
    {
        GullveigDraught.OnSEManUpdate(__instance, zdo, dt);
    }
}

[HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
internal static class GullveigDraught_StatusEffect_Stop_Patch
{
    [HarmonyPostfix]
    private static void Postfix(StatusEffect __instance)
    {
        GullveigDraught.OnEffectStopped(__instance);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class GullveigDraught_Player_OnDeath_Patch
{
    /// <summary>
    /// As a prefix it runs before the game's death handling for the player.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        GullveigDraught.OnPlayerDeath(__instance);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class GullveigDraught_Character_OnDeath_Patch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance)
    {
        GullveigDraught.OnCreatureDeath(__instance);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetCrouch))]
internal static class GullveigDraught_Player_SetCrouch_Patch
{
    /// <summary>
    /// The prefix runs before SetCrouch, and crouch is passed by ref, so a value that
    /// BeforeSetCrouch changes is the one the game applies.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref bool crouch)
    {
        GullveigDraught.BeforeSetCrouch(__instance, ref crouch);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
internal static class GullveigDraught_Player_GetStealthFactor_Patch
{
    /// <summary>
    /// The postfix sees the stealth factor the game already computed, and any value assigned to
    /// __result is what callers receive.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Player __instance, ref float __result)
    {
        GullveigDraught.AfterStealthFactor(__instance, ref __result);
    }
}
