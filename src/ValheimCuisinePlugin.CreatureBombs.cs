/*
 * Turns a landed creature-bomb projectile into a group of spawned creatures. GetBombType works out
 * which of the four bomb kinds the projectile is. SpawnCreaturesForBomb then reads that kind's
 * creature string and level-randomization setting from config and turns the string into (prefab,
 * count, level) entries through ParseCreatureList. It instantiates every entry's creatures on a
 * horizontal ring around the impact point, with CalculateSpawnPosition placing each one. A null
 * projectile, an unknown prefab, an empty config or a missing ZNetScene ends the process early,
 * with no creatures spawned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using static ValheimCuisine.ValheimCuisinePlugin;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin
    {
        public static partial class Projectile_CreatureBomb_SpawnOnHit_Patch
        {
            /// <summary>
            /// None marks a projectile that is not one of the creature bombs; SpawnCreaturesForBomb
            /// finds no creature string and no randomization for it, so nothing spawns.
            /// </summary>
            private enum BombType
            {
                None,
                Niflheimr,
                Bloodmoon,
                Horde,
                Custom
            }

            private static BombType GetBombType(Projectile projectile)
            {
                if (projectile == null) return BombType.None;

                // Instantiated objects carry a "(Clone)" suffix, so it is stripped before
                // matching; "VC_HordeBomb_projectile(Clone)" becomes "VC_HordeBomb_projectile",
                // and the comparison ignores case.
                string prefabName = projectile.gameObject.name.Replace("(Clone)", "").Trim();

                if (prefabName.Equals("VC_NiflheimrBomb_projectile", StringComparison.OrdinalIgnoreCase))
                    return BombType.Niflheimr;
                if (prefabName.Equals("VC_BloodmoonBomb_projectile", StringComparison.OrdinalIgnoreCase))
                    return BombType.Bloodmoon;
                if (prefabName.Equals("VC_HordeBomb_projectile", StringComparison.OrdinalIgnoreCase))
                    return BombType.Horde;
                if (prefabName.Equals("VC_CustomBomb_projectile", StringComparison.OrdinalIgnoreCase))
                    return BombType.Custom;

                // If the object name matches none of the four, the prefab hash stored in the
                // network ZDO is compared with the stable hash of each name instead, which
                // identifies the bomb even when the object was renamed.
                if (projectile.m_nview != null && projectile.m_nview.IsValid())
                {
                    ZDO zdo = projectile.m_nview.GetZDO();
                    if (zdo != null)
                    {
                        int prefabHash = zdo.GetPrefab();
                        if (prefabHash == StringExtensionMethods.GetStableHashCode("VC_NiflheimrBomb_projectile"))
                            return BombType.Niflheimr;
                        if (prefabHash == StringExtensionMethods.GetStableHashCode("VC_BloodmoonBomb_projectile"))
                            return BombType.Bloodmoon;
                        if (prefabHash == StringExtensionMethods.GetStableHashCode("VC_HordeBomb_projectile"))
                            return BombType.Horde;
                        if (prefabHash == StringExtensionMethods.GetStableHashCode("VC_CustomBomb_projectile"))
                            return BombType.Custom;
                    }
                }

                // Reached when neither the name nor the ZDO hash matches, or when there is no
                // valid view or ZDO to check.
                return BombType.None;
            }

            private static void SpawnCreaturesForBomb(BombType bombType, Vector3 center)
            {
                // The null-conditional reads give null when a config entry is absent, and that
                // null ends the method at the empty check below.
                string creatureConfig = bombType switch
                {
                    BombType.Niflheimr => NiflheimrBombCreatures?.Value,
                    BombType.Bloodmoon => BloodmoonBombCreatures?.Value,
                    BombType.Horde => HordeBombCreatures?.Value,
                    BombType.Custom => CustomBombCreatures?.Value,
                    _ => null
                };

                // A missing randomize setting counts as true for the four real bomb kinds; None
                // always gives false.
                bool randomizeLevels = bombType switch
                {
                    BombType.Niflheimr => NiflheimrBombRandomizeLevels?.Value ?? true,
                    BombType.Bloodmoon => BloodmoonBombRandomizeLevels?.Value ?? true,
                    BombType.Horde => HordeBombRandomizeLevels?.Value ?? true,
                    BombType.Custom => CustomBombRandomizeLevels?.Value ?? true,
                    _ => false
                };

                ValheimCuisineLogger.LogInfo($"[CreatureBomb] Config: '{creatureConfig}', Randomize: {randomizeLevels}");

                if (string.IsNullOrWhiteSpace(creatureConfig))
                {
                    ValheimCuisineLogger.LogWarning($"[CreatureBomb] No creatures configured for {bombType}!");
                    return;
                }

                // Prefabs are looked up through ZNetScene, so without an instance no creature can
                // be resolved.
                if (ZNetScene.instance == null)
                {
                    ValheimCuisineLogger.LogError("[CreatureBomb] ZNetScene.instance is null!");
                    return;
                }

                var creatureList = ParseCreatureList(creatureConfig);
                // The radius is held within 0 to 10; a configured 15 becomes 10, and a negative
                // value becomes 0, which stacks every creature on the center.
                float spawnRadius = Mathf.Clamp(BombSpawnRadius?.Value ?? 2.5f, 0f, 10f);
                bool randomRotation = BombSpawnRandomRotation?.Value ?? true;

                // The total includes entries whose prefab is later not found, so the ring is
                // spaced for every configured creature. Skipped entries do not advance spawnIndex,
                // so the last slots of the ring stay empty.
                int totalCreatures = 0;
                foreach (var (_, count, _) in creatureList)
                    totalCreatures += count;

                ValheimCuisineLogger.LogInfo($"[CreatureBomb] Spawning {totalCreatures} total creatures at {center}");

                // spawnIndex runs across all entries rather than restarting per entry, so each
                // creature gets its own slot on the ring.
                int spawnIndex = 0;
                foreach (var (prefabName, count, level) in creatureList)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                    if (prefab == null)
                    {
                        ValheimCuisineLogger.LogWarning($"[CreatureBomb] Prefab not found: {prefabName}");
                        continue;
                    }

                    for (int i = 0; i < count; i++)
                    {
                        Vector3 spawnPos = CalculateSpawnPosition(center, spawnRadius, spawnIndex, totalCreatures);
                        Quaternion rotation = randomRotation ? Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) : Quaternion.identity;

                        int spawnLevel = level;
                        // The integer Random.Range excludes its upper bound. With level 3,
                        // levels 1–3 are equally likely. With level 1, the level always stays
                        // 1.
                        if (randomizeLevels && level > 1)
                        {
                            spawnLevel = UnityEngine.Random.Range(1, level + 1);
                        }

                        // Level 1 is not written to the ZDO, so such creatures keep the level they
                        // spawn with.
                        GameObject spawned = UnityEngine.Object.Instantiate(prefab, spawnPos, rotation);
                        if (spawned != null)
                        {
                            ZNetView nview = spawned.GetComponent<ZNetView>();
                            if (nview != null && spawnLevel > 1)
                            {
                                nview.GetZDO()?.Set(ZDOVars.s_level, spawnLevel);
                            }

                            MonsterAI monsterAI = spawned.GetComponent<MonsterAI>();
                            if (monsterAI != null)
                            {
                                // Clearing the sleeping flag makes creatures with MonsterAI start
                                // active rather than waiting to be woken.
                                monsterAI.m_sleeping = false;
                                ValheimCuisineLogger.LogInfo($"[CreatureBomb] Spawned {prefabName} AWAKE at {spawnPos} (Level {spawnLevel})");
                            }
                            else
                            {
                                ValheimCuisineLogger.LogInfo($"[CreatureBomb] Spawned {prefabName} at {spawnPos} (Level {spawnLevel})");
                            }
                        }
                        else
                        {
                            ValheimCuisineLogger.LogError($"[CreatureBomb] Failed to spawn {prefabName}!");
                        }

                        // The index advances even when Instantiate returned null, so a failed
                        // spawn still uses up its slot.
                        spawnIndex++;
                    }
                }
            }

            /// <summary>
            /// Parses comma-separated "Prefab:count[:level]" entries. For example, "Troll:2:3,
            /// Greydwarf:5" gives ("Troll",2,3) and ("Greydwarf",5,1). Empty or blank input returns
            /// an empty list.
            /// </summary>
            private static List<(string, int, int)> ParseCreatureList(string configValue)
            {
                List<(string, int, int)> result = new List<(string, int, int)>();

                if (string.IsNullOrWhiteSpace(configValue))
                {
                    ValheimCuisineLogger.LogWarning("[CreatureBomb] Config value is null or empty");
                    return result;
                }

                ValheimCuisineLogger.LogInfo($"[CreatureBomb] Parsing creature list: {configValue}");

                // RemoveEmptyEntries drops the blanks left by doubled or trailing commas, as in
                // "A:1,,B:2,".
                string[] entries = configValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string entry in entries)
                {
                    string[] parts = entry.Trim().Split(new[] { ':' });
                    // An entry without a colon is logged and skipped; any fields after the third
                    // are ignored.
                    if (parts.Length >= 2)
                    {
                        string prefabName = parts[0].Trim();

                        // A count that is not a number, zero or negative drops the whole entry.
                        if (!int.TryParse(parts[1].Trim(), out int count) || count <= 0)
                        {
                            ValheimCuisineLogger.LogWarning($"[CreatureBomb] Invalid count in entry: '{entry}'");
                            continue;
                        }

                        // The level stays 1 when the third field is absent or unparseable, and a
                        // parsed level is clamped to 1–3, so 5 becomes 3 and 0 becomes 1.
                        int level = 1;
                        if (parts.Length >= 3)
                        {
                            if (int.TryParse(parts[2].Trim(), out int parsedLevel))
                            {
                                level = Mathf.Clamp(parsedLevel, 1, 3);
                            }
                        }

                        result.Add((prefabName, count, level));
                        ValheimCuisineLogger.LogInfo($"[CreatureBomb] Parsed: {prefabName} x {count} (Level {level})");
                    }
                    else
                    {
                        ValheimCuisineLogger.LogWarning($"[CreatureBomb] Invalid entry: '{entry}'");
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns evenly spaced points on a horizontal circle, starting on the +x axis. With
            /// total 4 and radius 2.5, indices 0–3 fall at 0°, 90°, 180° and 270°, giving offsets
            /// (2.5,0,0), (0,0,2.5), (-2.5,0,0) and (0,0,-2.5). The height is left at center.y.
            /// </summary>
            private static Vector3 CalculateSpawnPosition(Vector3 center, float radius, int index, int total)
            {
                Vector3 position = center;

                // A single creature, or a radius of zero, spawns exactly on the center.
                if (radius > 0f && total > 1)
                {
                    float angle = (360f / total) * index;
                    float angleRad = angle * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(
                        Mathf.Cos(angleRad) * radius,
                        0f,
                        Mathf.Sin(angleRad) * radius
                    );
                    position += offset;
                }

                return position;
            }
        }
    }
}
