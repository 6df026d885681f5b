/*
 * Reloads the plugin's BepInEx config file when it changes on disk and reapplies conversions to a
 * loaded world. It also parses the GrimpyBox conversion setting into a lookup table and binds
 * config entries through ServerSync. The debounced path runs SetupOptimizedWatcher, then the
 * one-shot timer, then ReloadConfigOptimized, which sets conversionReloadPending for Update to act
 * on. SetupWatcher and ReadConfigValues form a second path with no debounce that reloads and
 * reapplies inside the event handler. The shared state is configWatcher, configReloadTimer,
 * conversionReloadPending and grimpyBoxConversionDict, which OnDestroy tears down or saves.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System;
using System.IO;
using UnityEngine;
using static MessageHud;

namespace ValheimCuisine
{
    public partial class ValheimCuisinePlugin : BaseUnityPlugin
    {
        private readonly Harmony _harmony = new Harmony("BrariTo.ValheimCuisine");

        public Texture2D tex = null;

        private void SetupOptimizedWatcher()
        {
            // The filter is the exact config file name, so changes to other files in the config
            // folder raise no events.
            configWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName);
            
            // Use specific file events instead of all
            configWatcher.Changed += OnConfigFileChangedDebounced;
            configWatcher.Created += OnConfigFileChangedDebounced;
            configWatcher.Renamed += OnConfigFileChangedDebounced;
            
            // Don't watch subdirectories - not needed for config files
            configWatcher.IncludeSubdirectories = false;
            
            // This routes watcher events through BepInEx's main-thread synchronizing object, so
            // the handlers can touch game state.
            configWatcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            configWatcher.EnableRaisingEvents = true;
            
            // Initialize debounce timer
            configReloadTimer = new System.Timers.Timer(ConfigReloadDelay);
            // With AutoReset off, the timer fires once per burst of events. Each event's Stop and
            // Start restarts the countdown, so two Changed events 50 ms apart give one reload,
            // ConfigReloadDelay ms after the second.
            configReloadTimer.AutoReset = false;
            configReloadTimer.Elapsed += (s, e) => 
            {
                // Elapsed runs on a thread-pool thread because this timer has no synchronizing
                // object, so the reload is sent back to the main thread.
                ThreadingHelper.Instance.StartSyncInvoke(() => ReloadConfigOptimized());
            };
            
            ValheimCuisineLogger.LogDebug("Optimized config watcher initialized with 500ms debounce");
        }

        private void OnConfigFileChangedDebounced(object sender, FileSystemEventArgs e)
        {
            // Reset debounce timer
            configReloadTimer?.Stop();
            configReloadTimer?.Start();
            
            ValheimCuisineLogger.LogDebug($"Config file changed: {e.ChangeType} - reload scheduled");
        }

        /// <summary>
        /// Reapplying conversions is left to Update, so this only reloads values and sets a flag
        /// when a scene exists. With no world loaded, only the config values change.
        /// </summary>
        private void ReloadConfigOptimized()
        {
            // If the file is gone when the timer fires, for example partway through a rename, the
            // reload is skipped without any log.
            if (!File.Exists(ConfigFileFullPath)) return;
            
            try
            {
                ValheimCuisineLogger.LogInfo($"[Config] Reloading configuration...");
                
                // Reload configs
                Config.Reload();
                
                // Reapply conversions only if world is loaded
                if (ZNetScene.instance != null)
                {
                    // Set flag to reload conversions in Update()
                    conversionReloadPending = true;
                }
            }
            catch (Exception e)
            {
                // Only logs; no retry is scheduled and no rollback is done after a failed reload.
                ValheimCuisineLogger.LogError($"There was an issue loading your {ConfigFileName}");
                ValheimCuisineLogger.LogError($"Error: {e.Message}");
                ValheimCuisineLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        private void Update()
        {
            // Unity calls this every frame. If the scene was unloaded after the flag was set, the
            // flag stays set until a scene exists again.
            if (conversionReloadPending && ZNetScene.instance != null)
            {
                // The flag is cleared before reapplying, so an exception inside ReapplyConversions
                // does not repeat the reapply on every later frame.
                conversionReloadPending = false;
                ValheimCuisineLogger.LogInfo("[Config] Applying conversion changes...");
                ConversionsZNetScene_AwakePost_Patch.ReapplyConversions(ZNetScene.instance, updateWorldInstances: true);
                if (Player.m_localPlayer != null)
                {
                    Player.m_localPlayer.Message(MessageType.Center, "Valheim Cuisine: Conversions reloaded!");
                }
            }
        }

        /// <summary>
        /// The timer is stopped and disposed before the watcher, and both fields are nulled. A late
        /// watcher event then reaches the null-conditional Stop and Start calls and does nothing.
        /// </summary>
        private void OnDestroy()
        {
            Config.Save();
            
            // Dispose timer properly
            if (configReloadTimer != null)
            {
                configReloadTimer.Stop();
                configReloadTimer.Dispose();
                configReloadTimer = null;
            }
            
            if (configWatcher != null)
            {
                // Events are turned off before disposal so no handler runs during teardown.
                configWatcher.EnableRaisingEvents = false;
                configWatcher.Dispose();
                configWatcher = null;
            }
        }

        /// <summary>
        /// This path has no debounce, and the watcher is held only in a local variable. Unlike the
        /// optimized watcher, it also watches subdirectories.
        /// </summary>
        private void SetupWatcher()
        {
            FileSystemWatcher watcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName);
            watcher.Changed += ReadConfigValues;
            watcher.Created += ReadConfigValues;
            watcher.Renamed += ReadConfigValues;
            watcher.IncludeSubdirectories = true;
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Every event does a full reload. If one save raises several events, conversions are
        /// reapplied and the player is messaged once per event.
        /// </summary>
        private void ReadConfigValues(object sender, FileSystemEventArgs e)
        {
            if (!File.Exists(ConfigFileFullPath)) return;
            try
            {
                ValheimCuisineLogger.LogDebug("ReadConfigValues called");
                Config.Reload();
                
                // If world is already loaded, reapply conversions immediately
                if (ZNetScene.instance != null)
                {
                    ValheimCuisineLogger.LogInfo("[Config] Reloading conversions due to config change...");
                    ConversionsZNetScene_AwakePost_Patch.ReapplyConversions(ZNetScene.instance, updateWorldInstances: true);
                    
                    // Notify player
                    if (Player.m_localPlayer != null)
                    {
                        Player.m_localPlayer.Message(MessageType.Center, "Valheim Cuisine: Conversions reloaded!");
                    }
                }
                else
                {
                    ValheimCuisineLogger.LogInfo("[Config] Configuration reloaded. Changes will apply on next world load.");
                }
            }
            catch (Exception ex)
            {
                ValheimCuisineLogger.LogError($"There was an issue loading your {ConfigFileName}");
                ValheimCuisineLogger.LogError($"Error: {ex.Message}");
                ValheimCuisineLogger.LogError("Please check your config entries for spelling and format!");
            }
        }

        /// <summary>
        /// The config value is comma-separated "ItemName:Required:Produced" entries. For
        /// "Foo:5:1,Bar:x:2", Foo is stored as 5 -&gt; 1 and Bar logs a parse warning. The
        /// dictionary is cleared first, so an empty value leaves no recipes, and a repeated name
        /// keeps its last entry.
        /// </summary>
        private static void ParseGrimpyBoxConversionItems()
        {
            grimpyBoxConversionDict.Clear();
            ValheimCuisineLogger.LogInfo($"[GrimpyBox] ========== PARSING CONVERSION ITEMS ==========");
            
            if (string.IsNullOrWhiteSpace(GrimpyBoxConversionItems.Value))
            {
                ValheimCuisineLogger.LogWarning($"[GrimpyBox] Config value is empty!");
                return;
            }
            
            string[] items = GrimpyBoxConversionItems.Value.Split(',');
            ValheimCuisineLogger.LogInfo($"[GrimpyBox] Found {items.Length} items in config");
            
            foreach (string item in items)
            {
                // An entry such as "Foo:5" splits into 2 parts and is rejected as an invalid
                // format. A name containing ':' is rejected the same way.
                string[] parts = item.Trim().Split(':');
                if (parts.Length == 3)
                {
                    string itemName = parts[0].Trim();
                    
                if (int.TryParse(parts[1].Trim(), out int requiredAmount) && int.TryParse(parts[2].Trim(), out int producedAmount))
                {
                    // An empty name or a zero or negative amount is skipped with no warning.
                    if (!string.IsNullOrEmpty(itemName) && requiredAmount > 0 && producedAmount > 0)
                    {
                        grimpyBoxConversionDict[itemName] = new GrimpyBoxConversionData(requiredAmount, producedAmount);
                        ValheimCuisineLogger.LogInfo($"[GrimpyBox] Added recipe: {itemName} ({requiredAmount} -> {producedAmount} Ectoplasm)");
                    }
                }
                else
                {
                    ValheimCuisineLogger.LogWarning($"[GrimpyBox] Failed to parse amounts for: {item}");
                }
                }
                else
                {
                    ValheimCuisineLogger.LogWarning($"[GrimpyBox] Invalid format: {item} (expected ItemName:Required:Produced)");
                }
            }
            
            ValheimCuisineLogger.LogInfo($"[GrimpyBox] ========== LOADED {grimpyBoxConversionDict.Count} RECIPES ==========");
        }

        /// <summary>
        /// A dropped instance named "Foo(Clone)" becomes "Foo" so it can match the names in
        /// grimpyBoxConversionDict. Replace removes every "(Clone)" in the name, not just the
        /// suffix. Without a drop prefab, the shared m_name is returned as-is.
        /// </summary>
        private static string GetItemPrefabName(ItemDrop.ItemData item)
        {
            if (item.m_dropPrefab != null)
            {
                string prefabName = item.m_dropPrefab.name;
                if (prefabName.EndsWith("(Clone)"))
                {
                    prefabName = prefabName.Replace("(Clone)", "");
                }
                return prefabName;
            }
            return item.m_shared.m_name;
        }

        private static GrimpyBoxConversionData GetGrimpyBoxConversionData(string itemPrefabName)
        {
            // Returns null for items that have no configured recipe, so callers must check for
            // null.
            return grimpyBoxConversionDict.TryGetValue(itemPrefabName, out GrimpyBoxConversionData data) ? data : null;
        }

        private static bool IsGrimpyBoxConvertibleItem(string itemPrefabName)
        {
            return grimpyBoxConversionDict.ContainsKey(itemPrefabName);
        }

        private ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synced = true)
        {
            // The description gets a sync suffix, so "Enable X" with synced true becomes "Enable X
            // [Synced with Server]". AcceptableValues and Tags carry over unchanged.
            ConfigDescription extendedDescription =
                new ConfigDescription(
                    description.Description +
                    (synced ? " [Synced with Server]" : " [Not Synced with Server]"),
                    description.AcceptableValues, description.Tags);
            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            // Entries are registered with ConfigSync even when synced is false. SynchronizedConfig
            // then marks that entry as not synchronized.
            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synced;

            return configEntry;
        }

        private ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synced = true)
        {
            // Wraps the plain string in a ConfigDescription that has no acceptable-value range and
            // no tags.
            return config(group, name, value, new ConfigDescription(description), synced);
        }
    }

}
