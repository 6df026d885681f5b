// Stand-in for PieceManager: the plug-in's build pieces go into ZNetScene and their tools' piece tables as the game wakes, enabled by their toggle.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using UnityEngine;

namespace PieceManager
{
    public class BuildPiece
    {
        public static readonly List<BuildPiece> RegisteredPieces = new List<BuildPiece>();
        public readonly GameObject Prefab;
        public ConfigEntryBase RecipeIsActive = null;
        public readonly List<string> Tool = new List<string>();
        private ConfigEntryBase _watched;

        static BuildPiece() => new Harmony("stubs.piecemanager").CreateClassProcessor(typeof(Patches)).Patch();

        public BuildPiece(AssetBundle bundle, string prefabName)
        {
            Prefab = bundle.LoadAsset<GameObject>(prefabName) ?? throw new System.InvalidOperationException($"Prefab '{prefabName}' is not in asset bundle '{bundle.name}'.");
            RegisteredPieces.Add(this);
        }

        // The enabled flag on the Piece, and the prefab in the piece table of each of its tools (the Hammer when none is named).
        internal void Apply()
        {
            Piece piece = Prefab.GetComponent<Piece>();
            if (piece != null) piece.m_enabled = GameLookup.IsActive(RecipeIsActive);
            foreach (string tool in Tool.Count > 0 ? Tool : new List<string> { "Hammer" })
            {
                PieceTable table = GameLookup.Find(tool)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
                if (table != null && !table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
            }
            if (RecipeIsActive != null && _watched != RecipeIsActive) GameLookup.OnChange(_watched = RecipeIsActive, () => { if (piece != null) piece.m_enabled = GameLookup.IsActive(RecipeIsActive); });
        }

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
