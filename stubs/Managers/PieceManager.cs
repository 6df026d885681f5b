// Stand-in for PieceManager: the plug-in's build pieces go into ZNetScene and the tools' piece tables as the game wakes.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using UnityEngine;

namespace PieceManager
{
    public enum CraftingTable { None, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, FoodPreparationTable, MeadKetill, Custom }

    public struct Requirement { public string itemName; public int amount; public bool recover; }
    public class RequiredResourcesList
    {
        public readonly List<Requirement> Requirements = new List<Requirement>();
    }

    public class PieceTool
    {
        public readonly HashSet<string> Tools = new HashSet<string>();
    }

    public struct CraftingStationConfig { public CraftingTable Table; public string custom; }
    public class CraftingStationList
    {
        public readonly List<CraftingStationConfig> Stations = new List<CraftingStationConfig>();
    }

    public class BuildPiece
    {
        public static readonly List<BuildPiece> RegisteredPieces = new List<BuildPiece>();
        public readonly GameObject Prefab;
        public readonly RequiredResourcesList RequiredItems = new RequiredResourcesList();
        public readonly PieceTool Tool = new PieceTool();
        public CraftingStationList Crafting = new CraftingStationList();
        public ConfigEntryBase RecipeIsActive = null;
        private ConfigEntryBase _watched;

        static BuildPiece() => new Harmony("stubs.piecemanager").CreateClassProcessor(typeof(Patches)).Patch();

        public BuildPiece(AssetBundle bundle, string prefabName)
        {
            Prefab = bundle.LoadAsset<GameObject>(prefabName) ?? throw new System.InvalidOperationException($"Prefab '{prefabName}' is not in asset bundle '{bundle.name}'.");
            RegisteredPieces.Add(this);
        }

        // Cost, station and enabled flag on the Piece, and the prefab in each tool's piece table (Hammer if none is named).
        internal void Apply()
        {
            Piece piece = Prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_enabled = GameLookup.IsActive(RecipeIsActive);
                piece.m_resources = RequiredItems.Requirements.Select(r => new Piece.Requirement { m_resItem = GameLookup.Find(r.itemName)?.GetComponent<ItemDrop>(), m_amount = r.amount, m_recover = r.recover })
                    .Where(r => r.m_resItem != null).ToArray();
                var station = Crafting.Stations.Where(s => s.Table != CraftingTable.None).Select(s => s.Table == CraftingTable.Custom ? s.custom : StationPrefab(s.Table)).FirstOrDefault();
                piece.m_craftingStation = GameLookup.Station(station);
            }
            foreach (string tool in Tool.Tools.Count > 0 ? Tool.Tools : new HashSet<string> { "Hammer" })
            {
                PieceTable table = GameLookup.Find(tool)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table != null && !table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
            }
            if (RecipeIsActive != null && _watched != RecipeIsActive) GameLookup.OnChange(_watched = RecipeIsActive, () => { if (piece != null) piece.m_enabled = GameLookup.IsActive(RecipeIsActive); });
        }

        private static string StationPrefab(CraftingTable table) => table switch
        {
            CraftingTable.Workbench => "piece_workbench", CraftingTable.Cauldron => "piece_cauldron", CraftingTable.Forge => "forge",
            CraftingTable.ArtisanTable => "piece_artisanstation", CraftingTable.StoneCutter => "piece_stonecutter", CraftingTable.MageTable => "piece_magetable",
            CraftingTable.BlackForge => "blackforge", CraftingTable.FoodPreparationTable => "piece_preptable", CraftingTable.MeadKetill => "piece_MeadCauldron", _ => null
        };

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void ZNetSceneAwakePrefix(ZNetScene __instance) { foreach (var piece in RegisteredPieces) GameLookup.AddPrefab(__instance, piece.Prefab); }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void ZNetSceneAwakePostfix(ZNetScene __instance)
            {
                foreach (var piece in RegisteredPieces) { GameLookup.NamePrefab(__instance, piece.Prefab); piece.Apply(); }
            }

            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void ObjectDBAwakePostfix() { foreach (var piece in RegisteredPieces) piece.Apply(); }
        }
    }
}
