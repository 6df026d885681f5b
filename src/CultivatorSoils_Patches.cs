using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimCuisine;

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class CultivatorSoils_ObjectDB_Awake_Patch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void Postfix() => CultivatorSoils.EnsureSetup(null);
}

/// <summary>
/// Setup is applied again after the database's contents are copied in from another one.
/// </summary>
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class CultivatorSoils_ObjectDB_CopyOtherDB_Patch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void Postfix() => CultivatorSoils.EnsureSetup(null);
}

// The scene is rebuilt whenever a world is loaded, so the soil setup is applied again then.
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class CultivatorSoils_ZNetScene_Awake_Patch
{
    /// <summary>
    /// A finalizer runs even when Awake throws, so setup still happens then.
    /// </summary>
    [HarmonyFinalizer]
    static void Finalizer(ZNetScene __instance)
    {
        if (__instance != null) CultivatorSoils.EnsureSetup(__instance);
    }
}

/// <summary>
/// Applies the scythe support once the player has spawned.
/// </summary>
[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class CultivatorSoils_Player_OnSpawned_Patch
{
    [HarmonyPostfix]
    static void Postfix() => CultivatorSoils.ApplyScytheSupport();
}

/// <summary>
/// Refreshes the soil pieces' data once the language is set up.
/// </summary>
[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class CultivatorSoils_Localization_SetupLanguage_Patch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void Postfix() => CultivatorSoils.RefreshPieceData(false);
}

/// <summary>
/// Places a soil marker where a soil piece was placed, and clears covered markers when the ground is cultivated again.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
internal static class CultivatorSoils_Player_PlacePiece_Patch
{
    [HarmonyPostfix]
    static void Postfix(Player __instance, Piece piece, Vector3 pos)
    {
        if (piece == null) return;
        var prefabName = piece.gameObject.name;

        var soil = CultivatorSoils.GetByPrefabName(prefabName);
        if (soil != null)
        {
            // A soil piece only lays a marker and is not handled as cultivation.
            SoilMarker.Create(soil, pos, CultivatorSoils.SoilRadius);
            return;
        }

        // In verbose mode, crop placements are only traced.
        if (CultivatorSoils.DebugLogging is { Value: true } &&
            piece.GetComponent<global::Plant>() != null)
        {
            TraceCost(__instance, piece);
            return;
        }

        // Cultivating over an older soil on the same spot replaces it.
        if (CultivatorSoils.IsVanillaCultivate(prefabName)) SoilMarker.RemoveCovered(pos, CultivatorSoils.SoilRadius);
    }

    /// <summary>
    /// Log what the crop actually cost and why it is free (diagnostics, verbose mode).
    /// </summary>
    private static void TraceCost(Player player, Piece piece)
    {
        // A null or empty resource list is logged as "none".
        var cost = piece.m_resources == null || piece.m_resources.Length == 0
            ? "none"
            : string.Join(", ", piece.m_resources.Select(r => (r.m_resItem != null ? r.m_resItem.name : "?") + " x" + r.m_amount));
        var noCost = player != null && player.PlacementCostDisabled;
        var worldNoCost = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

        CultivatorSoils.Trace($"Placed {piece.gameObject.name}: cost [{cost}]; free anyway because of: " +
            $"{(noCost ? "the no-cost cheat (nocost) " : string.Empty)}{(worldNoCost ? "the world's no-build-cost setting " : string.Empty)}" +
            $"{(!noCost && !worldNoCost ? "nothing (it should have been paid for)" : string.Empty)}");
    }
}

/// <summary>
/// Keeps the placement ghost of a crop in line with the soil under it.
/// </summary>
/// <remarks>
/// <para>Where the soil lets the crop ignore its biome, the vanilla check is run again without the
/// biome restriction, so the ghost is not flagged for the wrong biome.</para>
/// <para>Where the ground cannot take the crop, an otherwise valid ghost is marked as needing
/// cultivated ground.</para>
/// </remarks>
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
internal static class CultivatorSoils_Player_UpdatePlacementGhost_Patch
{
    [HarmonyPostfix]
    static void Postfix(Player __instance, bool flashGuardStone)
    {
        var ghost = __instance.m_placementGhost;
        if (ghost == null) return;

        var crop = CultivatorSoils.SelectedSapling(__instance);
        if (crop == null) return;

        var position = ghost.transform.position;

        // The soil here allows this crop outside its biome: rerun the vanilla check without the biome restriction.
        var canPlant = CultivatorSoils.CanPlantAt(position, crop);
        // The nested call runs this postfix again, but with m_onlyInBiome set to None this branch
        // cannot repeat. The nested pass still applies the cultivated-ground rule below.
        if (canPlant && __instance.m_placementStatus == Player.PlacementStatus.WrongBiome && CultivatorSoils.BiomeIgnoredAt(position, crop) && ghost.TryGetComponent<Piece>(out var piece) && piece.m_onlyInBiome != Heightmap.Biome.None)
        {
            // Restored in finally, so the prefab piece never keeps the cleared biome.
            var saved = piece.m_onlyInBiome;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            try { __instance.UpdatePlacementGhost(flashGuardStone); }
            finally { piece.m_onlyInBiome = saved; }
            return;
        }

        // The ground cannot take this crop: an otherwise valid ghost is marked as needing cultivated ground.
        if (!canPlant && __instance.m_placementStatus == Player.PlacementStatus.Valid)
        {
            __instance.m_placementStatus = Player.PlacementStatus.NeedCultivated;
            __instance.SetPlacementGhostValid(false);
        }
    }
}

/// <summary>
/// Refuses to place a crop where the soil does not allow it, telling the player why.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
internal static class CultivatorSoils_Player_TryPlacePiece_Patch
{
    [HarmonyPrefix]
    static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        // Pieces that are not plants go straight to the vanilla placement.
        if (piece == null || piece.GetComponent<global::Plant>() == null) return true;
        var ghost = __instance.m_placementGhost;
        if (ghost == null) return true;

        var prefabName = piece.gameObject.name;
        var position = ghost.transform.position;

        // When planting is allowed, vanilla decides everything else.
        if (CultivatorSoils.CanPlantAt(position, prefabName)) return true;

        var crop = CultivatorSoils.CropDisplayName(prefabName);
        var soil = CultivatorSoils.SoilAt(position);
        // The wrong-crop message is used only when a soil lies there and the crop is unrestricted.
        // Otherwise the crop needs a soil.
        var reason = soil != null && !CultivatorSoils.IsRestricted(prefabName)
            ? CultivatorSoils.Text("$piece_vc_soil_wrong_crop", new[] { crop, CultivatorSoils.DescribeSoil(soil) })
            : CultivatorSoils.Text("$piece_vc_soil_needs_soil", new[] { crop });

        __instance.Message(MessageHud.MessageType.Center, reason);
        // Returns false and skips the original, so nothing is placed or paid for.
        __result = false;
        return false;
    }
}

/// <summary>
/// Tags a freshly planted crop with the soil of the marker it stands in.
/// </summary>
[HarmonyPatch(typeof(global::Plant), "Awake")]
internal static class CultivatorSoils_Plant_Awake_Patch
{
    [HarmonyPrefix]
    static void Prefix(global::Plant __instance, out bool __state)
    {
        var nview = __instance.GetComponent<ZNetView>();
        var zdo = nview != null ? nview.GetZDO() : null;
        // plantTime is still 0 before the original Awake of a freshly placed plant.
        __state = zdo != null && nview.IsOwner() && zdo.GetLong(ZDOVars.s_plantTime, 0L) == 0L;
    }

    [HarmonyPostfix]
    static void Postfix(global::Plant __instance, bool __state)
    {
        if (!__state) return;
        var nview = __instance.GetComponent<ZNetView>();
        var zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null) return;

        // FindAt also requires the ground there to still be cultivated.
        var marker = SoilMarker.FindAt(__instance.transform.position);
        if (marker != null)
        {
            zdo.Set(CultivatorSoils.KeySoilIndex, marker.SoilIndex);
            CultivatorSoils.Trace($"{Utils.GetPrefabName(__instance.gameObject)} planted in {CultivatorSoils.GetByIndex(marker.SoilIndex)?.DisplayName}.");
        }
        else
        {
            CultivatorSoils.Trace($"{Utils.GetPrefabName(__instance.gameObject)} planted on plain ground (no soil marker covers {__instance.transform.position}).");
        }
    }
}

/// <summary>
/// Keeps the biome from harming a tagged crop whose soil ignores the biome.
/// </summary>
/// <remarks>The crop's biome is swapped for every biome for just the duration of the health update and
/// restored in the finalizer, so an exception inside the original update cannot leave it changed.</remarks>
[HarmonyPatch(typeof(global::Plant), "UpdateHealth")]
internal static class CultivatorSoils_Plant_UpdateHealth_Patch
{
    [HarmonyPrefix]
    static void Prefix(global::Plant __instance, out Heightmap.Biome __state)
    {
        __state = __instance.m_biome;

        if (CultivatorSoils.GetSoilOf(__instance) is { } soil && soil.IgnoresBiomeFor(Utils.GetPrefabName(__instance.gameObject)))
        {
            __instance.m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
                Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands |
                Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean | Heightmap.Biome.Mistlands;
        }
    }

    [HarmonyFinalizer]
    static Exception Finalizer(global::Plant __instance, Heightmap.Biome __state, Exception __exception)
    {
        // Always restored, whether or not the update threw.
        __instance.m_biome = __state;
        return __exception;
    }
}

/// <summary>
/// Scales the time a tagged crop has been growing by its soil's growth bonuses.
/// </summary>
[HarmonyPatch(typeof(global::Plant), nameof(global::Plant.TimeSincePlanted))]
internal static class CultivatorSoils_Plant_TimeSincePlanted_Patch
{
    [HarmonyPostfix]
    static void Postfix(global::Plant __instance, ref double __result)
    {
        var nview = __instance.GetComponent<ZNetView>();
        var zdo = nview != null ? nview.GetZDO() : null;
        if (zdo == null) return;

        var soil = CultivatorSoils.GetByIndex(zdo.GetInt(CultivatorSoils.KeySoilIndex, 0));
        if (soil == null) return;

        // The prefab name is looked up only when the soil has a mushroom bonus.
        var plantName = soil.MushroomGrowthBonus.Value > 0f ? Utils.GetPrefabName(__instance.gameObject) : null;
        __result = soil.EffectiveGrowthTime(plantName, __result);
    }
}

/// <summary>
/// Lets crops on soils that grow under a roof pass the roof check.
/// </summary>
[HarmonyPatch(typeof(global::Plant), "HaveRoof")]
internal static class CultivatorSoils_Plant_HaveRoof_Patch
{
    [HarmonyPrefix]
    static bool Prefix(global::Plant __instance, ref bool __result)
    {
        var soil = CultivatorSoils.GetSoilOf(__instance);
        if (soil == null || !soil.GrowsUnderRoof.Value) return true;
        // Reports no roof and skips the original check.
        __result = false;
        return false;
    }
}

/// <summary>
/// Carries the soil tag over to what a crop grows into and logs how the growth went.
/// </summary>
[HarmonyPatch(typeof(global::Plant), nameof(global::Plant.Grow))]
internal static class CultivatorSoils_Plant_Grow_Patch
{
    [HarmonyPrefix]
    static void Prefix(global::Plant __instance, out GrowState __state)
    {
        __state = default;

        var nview = __instance.GetComponent<ZNetView>();
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;

        if (zdo == null) return;

        var soilIndex = zdo.GetInt(CultivatorSoils.KeySoilIndex, 0);
        // Untagged crops leave the default state, and the postfix then does nothing.
        if (soilIndex <= 0) return;

        var name = Utils.GetPrefabName(__instance.gameObject);
        var planted = zdo.GetLong(ZDOVars.s_plantTime, 0L);
        __state = new GrowState
        {
            SoilIndex = soilIndex,
            PrefabHash = name.GetStableHashCode(),
            PlantName = name,
            RealSeconds = planted > 0L ? (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds : -1d
        };
    }

    [HarmonyPostfix]
    static void Postfix(GameObject __result, GrowState __state)
    {
        // __result is the object the crop grew into.
        if (__state.SoilIndex <= 0 || __result == null) return;
        var nview = __result.GetComponent<ZNetView>();
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        if (zdo == null) return;

        zdo.Set(CultivatorSoils.KeySoilIndex, __state.SoilIndex);
        // Records the hash of the crop it grew from, alongside the soil.
        zdo.Set(CultivatorSoils.KeyReplantPrefab, __state.PrefabHash);

        // One line per grown crop: what grew, on which soil, how long it actually took and the soil's bonuses.
        var soil = CultivatorSoils.GetByIndex(__state.SoilIndex);
        CultivatorSoils.Trace($"{__state.PlantName} finished growing in {soil?.DisplayName} after {__state.RealSeconds:0}s " +
            $"(growth rate x{soil?.GrowthMultiplierFor(__state.PlantName):0.##}, day +{soil?.DayGrowthBonus.Value:0.##}%, night +{soil?.NightGrowthBonus.Value:0.##}%); " +
            "the crop carries the soil.");
    }

    private struct GrowState
    {
        public int SoilIndex;
        public int PrefabHash;
        public string PlantName;
        public double RealSeconds;
    }
}

/// <summary>
/// Shows which soil a crop is planted on in its hover text.
/// </summary>
[HarmonyPatch(typeof(global::Plant), nameof(global::Plant.GetHoverText))]
internal static class CultivatorSoils_Plant_GetHoverText_Patch
{
    [HarmonyPostfix]
    static void Postfix(global::Plant __instance, ref string __result)
    {
        // Empty hover text stays empty, so the soil line never appears on its own.
        if (string.IsNullOrEmpty(__result)) return;
        var soil = CultivatorSoils.GetSoilOf(__instance);
        if (soil == null) return;
        __result += "\n" + CultivatorSoils.Text("$piece_vc_soil_planted_on", new[] { CultivatorSoils.DescribeSoil(soil) });
    }
}

/// <summary>
/// Shows which soil a harvestable grows on in its hover text.
/// </summary>
[HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
internal static class CultivatorSoils_Pickable_GetHoverText_Patch
{
    [HarmonyPostfix]
    static void Postfix(Pickable __instance, ref string __result)
    {
        if (string.IsNullOrEmpty(__result)) return;
        if (CultivatorSoils.GetSoilOf(__instance) is not {} soil) return;
        __result += "\n" + CultivatorSoils.Text("$piece_vc_soil_planted_on", new[] { CultivatorSoils.DescribeSoil(soil) });
    }
}
