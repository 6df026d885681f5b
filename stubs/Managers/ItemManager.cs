// Stand-in for ItemManager (with PrefabManager): the plug-in's registered prefabs go into ZNetScene, its items also into ObjectDB (prefab + recipe), as the game wakes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public class Item
    {
        public static readonly List<Item> RegisteredItems = new List<Item>();
        public readonly GameObject Prefab;
        public ConfigEntryBase RecipeIsActive = null;
        public readonly List<Recipe> Recipes = new List<Recipe>();
        private ConfigEntryBase _watched;

        public Item(AssetBundle bundle, string prefabName)
        {
            Prefab = PrefabManager.RegisterPrefab(bundle, prefabName);
            RegisteredItems.Add(this);
        }

        // The item's recipe (crafted by hand: the plug-in names no station or cost), enabled while RecipeIsActive is true / non-zero.
        internal void AddRecipes(ObjectDB db)
        {
            Recipes.Clear();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + Prefab.name;
            recipe.m_item = Prefab.GetComponent<ItemDrop>();
            db.m_recipes.Add(recipe);
            Recipes.Add(recipe);
            UpdateEnabled();
            if (RecipeIsActive != null && _watched != RecipeIsActive) GameLookup.OnChange(_watched = RecipeIsActive, UpdateEnabled);
        }

        private void UpdateEnabled() { foreach (var recipe in Recipes) recipe.m_enabled = GameLookup.IsActive(RecipeIsActive); }
    }

    public static class PrefabManager
    {
        public static readonly List<GameObject> ObjectDBPrefabs = new List<GameObject>();

        static PrefabManager() => new Harmony("stubs.itemmanager").CreateClassProcessor(typeof(Patches)).Patch();

        /// <summary>
        /// folderName is ignored, and the bundle comes from AssetBundle.ForName by file name alone.
        /// ItemManager instead reads the bundle from the plug-in's embedded resources under that
        /// folder.
        /// </summary>
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets") => AssetBundle.ForName(assetBundleFileName);
        public static GameObject RegisterPrefab(AssetBundle assets, string prefabName)
        {
            GameObject prefab = assets.LoadAsset<GameObject>(prefabName) ?? throw new InvalidOperationException($"Prefab '{prefabName}' is not in asset bundle '{assets.name}'.");
            if (!ObjectDBPrefabs.Contains(prefab)) ObjectDBPrefabs.Add(prefab);
            return prefab;
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void ObjectDBAwakePrefix(ObjectDB __instance)
            {
                foreach (var prefab in ObjectDBPrefabs) if (prefab.GetComponent<ItemDrop>() != null && !__instance.m_items.Contains(prefab)) __instance.m_items.Add(prefab);
            }

            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void ObjectDBAwakePostfix(ObjectDB __instance)
            {
                foreach (var item in Item.RegisteredItems) item.AddRecipes(__instance);
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void ZNetSceneAwakePrefix(ZNetScene __instance)
            {
                foreach (var prefab in ObjectDBPrefabs) GameLookup.AddPrefab(__instance, prefab);
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.First)]
            private static void ZNetSceneAwakePostfix(ZNetScene __instance)
            {
                foreach (var prefab in ObjectDBPrefabs) GameLookup.NamePrefab(__instance, prefab);
            }
        }
    }

    // Lookups shared by the ItemManager and PieceManager stand-ins.
    internal static class GameLookup
    {
        public static GameObject Find(string name)
            => (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null) ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null);

        public static bool IsActive(ConfigEntryBase entry)
            => entry == null || (entry.BoxedValue is bool b ? b : Convert.ToDouble(entry.BoxedValue, CultureInfo.InvariantCulture) != 0);

        public static void OnChange(ConfigEntryBase entry, Action action)
            => entry.ConfigFile.SettingChanged += (_, args) => { if (args.ChangedSetting == entry) action(); };

        public static void AddPrefab(ZNetScene scene, GameObject prefab) { if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab); }

        public static void NamePrefab(ZNetScene scene, GameObject prefab)
        {
            int hash = prefab.name.GetStableHashCode();
            if (!scene.m_namedPrefabs.ContainsKey(hash)) scene.m_namedPrefabs[hash] = prefab;
        }
    }
}
