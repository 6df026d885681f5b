/*
 * Points each repellent status effect at its creature by looking the effect up in ObjectDB and the
 * creature prefab in ZNetScene, then setting the pheromone target and flee flag. Apply runs after
 * ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake, and it returns early until both
 * instances exist, so the later of these calls completes the wiring. Warnings are logged once per
 * effect name and success once per effect instance, and any exception is caught and logged.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine;

/// Points the pheromone fields of the repellent status effects at the creature prefabs
/// they drive away.
internal static class PheromoneEffects
{
    private sealed class Definition
    {
        internal readonly string EffectName;
        internal readonly string CreaturePrefab;
        internal readonly bool Flee;

        internal
        Definition(string effectName, string creaturePrefab, bool flee)
        {
            EffectName = effectName;
            CreaturePrefab = creaturePrefab;
            Flee = flee;
        }
    }

    private static readonly Definition[] Definitions =
    {
        new Definition("VC_BatRepellent", "Bat", true),
        new Definition("VC_WraithRepellent", "Wraith", true),
    };

    // Effect instance IDs already logged, so logging doesn't repeat when Awake and CopyOtherDB both run.
    private static readonly HashSet<int> Reported = new HashSet<int>();
    /// <summary>
    /// Keyed by effect name, so each kind of warning appears at most once per name for the session.
    /// </summary>
    private static readonly HashSet<string> Warned = new HashSet<string>();

    internal static void
    Apply()
    {
        try
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            // Until both databases exist there is nothing to connect, and a later hook retries.
            if (db == null || scene == null) return;
            foreach (Definition definition in Definitions)
                ApplyOne(db, scene, definition);
        }
        catch (System.Exception error)
        {
            ValheimCuisinePlugin.ValheimCuisineLogger.LogError($"[Pheromones] Failed to apply: {error}");
        }
    }

    private static void
    ApplyOne(ObjectDB db, ZNetScene scene, Definition definition)
    {
        // This branch is taken both when the effect is missing and when it is some other
        // StatusEffect type.
        if (!(db.GetStatusEffect(definition.EffectName.GetStableHashCode()) is SE_Stats effect))
        {
            Warn(definition.EffectName, $"Status effect '{definition.EffectName}' was not found in ObjectDB as an SE_Stats, no creature attached.");
            return;
        }
        GameObject creature = scene.GetPrefab(definition.CreaturePrefab);
        // The target is cleared so that one set on an earlier Apply does not stay when the
        // creature can no longer be found or has no Character component.
        if (creature == null || creature.GetComponent<Character>() == null)
        {
            effect.m_pheromoneTarget = null;
            effect.m_pheromoneFlee = false;
            Warn(definition.EffectName, $"Creature prefab '{definition.CreaturePrefab}' (a Character) was not found in ZNetScene, '{definition.EffectName}' has no pheromone target.");
            return;
        }
        effect.m_pheromoneTarget = creature;
        effect.m_pheromoneFlee = definition.Flee;
        // The key is the object's instance ID, so a different effect object under the same name
        // logs once more.
        if (Reported.Add(effect.GetInstanceID()))
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo($"[Pheromones] {definition.EffectName} -> {definition.CreaturePrefab} (flee {(definition.Flee ? "yes" : "no")})");
    }

    private static void
    Warn(string key, string message)
    {
        if (Warned.Add(key))
            ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning($"[Pheromones] {message}");
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class PheromoneEffects_ObjectDB_Awake_Patch
{
    /// <summary>
    /// Priority.Last orders this postfix after the others, so effects that other postfixes add are
    /// already in ObjectDB.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix() => PheromoneEffects.Apply();
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class PheromoneEffects_ObjectDB_CopyOtherDB_Patch
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix() => PheromoneEffects.Apply();
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class PheromoneEffects_ZNetScene_Awake_Patch
{
    /// <summary>
    /// As a finalizer this still runs if ZNetScene.Awake or another patch on it threw.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer() => PheromoneEffects.Apply();
}
