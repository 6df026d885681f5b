/*
 * Keeps a list of tracked location prefabs, and after ZNetScene.Awake finishes it adds each
 * ZNetView object inside them to the scene's prefab list and name-hash table. Objects whose hash
 * is already present are left alone. Only prefabs passed to Track before that Awake are covered.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine;

/// After ZNetScene.Awake, registers the network objects inside tracked location prefabs
/// that are not yet known to the scene's prefab table.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class LocationNetViewFix
{
    /// <summary>
    /// Contains in Track keeps this free of duplicates, and null prefabs are never added.
    /// </summary>
    private static readonly List<GameObject> LocationPrefabs = new();

    internal static void Track(GameObject locationPrefab)
    {
        if (locationPrefab != null && !LocationPrefabs.Contains(locationPrefab))
            LocationPrefabs.Add(locationPrefab);
    }

    /// <summary>
    /// A finalizer runs after Awake even when Awake or another patch on it threw, and with no
    /// exception parameter it leaves any such exception unchanged.
    /// </summary>
    [HarmonyFinalizer]
    private static void Finalizer(ZNetScene __instance)
    {
        if (__instance == null || __instance.m_namedPrefabs == null)
            return;

        int registered = 0;
        foreach (GameObject location in LocationPrefabs)
        {
            if (location == null)
                continue;
            // Passing true also collects ZNetViews on inactive children.
            foreach (ZNetView netview in location.GetComponentsInChildren<ZNetView>(true))
            {
                string name = Utils.GetPrefabName(netview.gameObject);
                int hash = name.GetStableHashCode();
                // A hash that is already present is never overwritten. A matching name means the
                // object is already registered, while a different name means two names collide,
                // which is logged.
                if (__instance.m_namedPrefabs.TryGetValue(hash, out GameObject existing))
                {
                    if (existing != null && Utils.GetPrefabName(existing) != name)
                        ValheimCuisinePlugin.ValheimCuisineLogger.LogError(
                            $"Location object '{name}' in '{location.name}' has the same name hash as prefab '{existing.name}'. " +
                            $"Rename one of them, or saved copies will load as the wrong object.");
                    continue;
                }
                // The object is added to both m_prefabs and the hash table, which is where lookups
                // by name hash are made.
                __instance.m_prefabs.Add(netview.gameObject);
                __instance.m_namedPrefabs[hash] = netview.gameObject;
                registered++;
            }
        }

        if (registered > 0)
            ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                $"Registered {registered} location object(s) that LocationManager had not registered. Another mod's " +
                $"ZNetScene.Awake patch most likely threw an exception (look for it above in the log). Without this, " +
                $"the server would delete those objects from the world.");
    }
}
