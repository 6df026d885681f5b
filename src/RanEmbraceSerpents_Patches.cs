using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine;

/// <summary>
/// Runs after every SEMan.Update, so the local player's potion state reaches its network object.
/// </summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.Update))]
internal static class RanEmbraceSerpents_SEMan_Update_Patch
{
    [HarmonyPostfix]
    private static void Postfix(SEMan __instance, ZDO zdo, float dt)
    {
        RanEmbraceSerpents.PublishLocalEffect(__instance, zdo, dt);
    }
}

/// <summary>
/// The entries are boosted for this spawn pass only: the snapshot travels through __state and the
/// finalizer restores it even when the pass threw.
/// </summary>
[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
internal static class RanEmbraceSerpents_SpawnSystem_UpdateSpawnList_Patch
{
    [HarmonyPrefix]
    private static void Prefix(List<SpawnSystem.SpawnData> spawners, out List<RanEmbraceSerpents.SavedSpawnData> __state)
    {
        __state = RanEmbraceSerpents.BoostVanillaSpawns(spawners);
    }

    [HarmonyFinalizer]
    private static void Finalizer(List<RanEmbraceSerpents.SavedSpawnData> __state)
    {
        RanEmbraceSerpents.Restore(__state);
    }
}

/// <summary>
/// Prefix, so the pinned level is in the entry before the creature is created.
/// </summary>
[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.Spawn))]
internal static class RanEmbraceSerpents_SpawnSystem_Spawn_Patch
{
    [HarmonyPrefix]
    private static void Prefix(SpawnSystem.SpawnData critter)
    {
        RanEmbraceSerpents.BeforeSpawn(critter);
    }
}

/// <summary>
/// After the vanilla spawning of the spawner, the extra attempts for its drinkers.
/// </summary>
[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawning))]
internal static class RanEmbraceSerpents_SpawnSystem_UpdateSpawning_Patch
{
    [HarmonyPostfix]
    private static void Postfix(SpawnSystem __instance)
    {
        RanEmbraceSerpents.ExtraSpawnPass(__instance);
    }
}

/// <summary>
/// __result is the spawner's count of existing instances; the extras are taken out of it.
/// </summary>
[HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.GetNrOfInstances))]
internal static class RanEmbraceSerpents_SpawnSystem_GetNrOfInstances_Patch
{
    [HarmonyPostfix]
    private static void Postfix(GameObject prefab, List<ZDO> zdos, bool eventCreaturesOnly, ref int __result)
    {
        RanEmbraceSerpents.ExcludeExtrasFromVanillaCount(prefab, zdos, eventCreaturesOnly, ref __result);
    }
}
