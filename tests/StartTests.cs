/*
 * Checks what the plug-in leaves behind after start-up in the shared game fixture. The settings
 * file must contain every section and more than 50 Harmony patches must be registered under the
 * plug-in's id. Config entries must carry sync tags, and the lock must be in force. The oven's
 * conversions are rebuilt from settings and reloaded when the file changes on disk. Translation
 * keys must read as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Xunit;

namespace ValheimCuisine.Tests;

[Collection("Game")]
public class StartTests
{
    /// <summary>
    /// Read from ZNetScene on every use, so it reflects the latest rebuild.
    /// </summary>
    static CookingStation Oven => ZNetScene.instance.GetPrefab("piece_oven").GetComponent<CookingStation>();
    static string Describe(CookingStation station) =>
        string.Join(";", station.m_conversion.Select(c => $"{c.m_from.name}:{c.m_to.name}:{c.m_cookTime}"));

    [Fact]
    public void Awake_WritesTheConfigWithAllSections_AndAppliesThePatches()
    {
        string cfg = File.ReadAllText(GameFixture.ConfigPath);
        foreach (string section in new[] { "1 - General", "Víðarr Mighty Draught", "Conversions - Dvergr Cauldron", "Greydwarf Mushroom Drops",
                     "Hamask Berserker Roar", "Lox Milking", "Cooking Stations", "Creature Bombs", "Grimpy's Box", "Freydis Shrine",
                     "Fermentation Times", "Butcher Table" })
            Assert.Contains("[" + section + "]", cfg);

        // Counts only methods with a patch owned by the plug-in's id.
        var owned = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("BrariTo.ValheimCuisine")).ToList();
        Assert.Contains(owned, m => m.DeclaringType == typeof(Character) && m.Name == "ApplyDamage");
        Assert.Contains(owned, m => m.DeclaringType == typeof(Fermenter) && m.Name == "GetStatus");
        Assert.True(owned.Count > 50);
    }

    [Fact]
    public void Entries_CarryTheirSyncTag_AndTheLockIsRegisteredAsLocking()
    {
        ConfigSync sync = ConfigSync.All.Last(s => s.Name == "BrariTo.ValheimCuisine");
        OwnConfigEntryBase Find(ConfigEntryBase entry) => sync.Entries.Single(e => e.BaseConfig == entry);

        var synced = Find(ValheimCuisinePlugin.VidarrBossDamageMultiplier);
        Assert.True(synced.SynchronizedConfig);
        Assert.EndsWith("[Synced with Server]", synced.BaseConfig.Description.Description);
        var local = Find(ValheimCuisinePlugin.MilkingKey);
        Assert.False(local.SynchronizedConfig);
        Assert.EndsWith("[Not Synced with Server]", local.BaseConfig.Description.Description);

        Assert.Equal("Lock Configuration", sync.LockingEntry.BaseConfig.Definition.Key);
        Assert.True(sync.IsLocked);
    }

    [Fact]
    public void FirstSceneAwake_RebuildsConversions_VanillaFirst_SkippingBadEntries()
    {
        // The setting holds the string that the edit test restores. Vanilla RawMeat comes first,
        // followed by the valid entries. "Broken", the unknown item and the non-numeric time are
        // dropped.
        Assert.Equal("RawMeat:CookedMeat:25;CarrotSeeds:Carrot:20;Flax:LinothThread:10", Describe(Oven));
    }

    [Fact]
    public void EditingTheCfgOnDisk_ReappliesConversionsOnTheNextUpdate()
    {
        string original = File.ReadAllText(GameFixture.ConfigPath);
        try
        {
            MessageHud.LastMessage = null;
            File.WriteAllText(GameFixture.ConfigPath, original.Replace("Flax:LinothThread:10", "Flax:LinothThread:7"));
            // Change detection runs on wall-clock time, so the loop steps the host and sleeps
            // between steps, giving up after eight real seconds.
            DateTime until = DateTime.UtcNow.AddSeconds(8);
            while (MessageHud.LastMessage == null && DateTime.UtcNow < until)
            {
                StubHost.Step();
                Thread.Sleep(50);
            }
            Assert.Equal("Valheim Cuisine: Conversions reloaded!", MessageHud.LastMessage);
            Assert.Equal("RawMeat:CookedMeat:25;CarrotSeeds:Carrot:20;Flax:LinothThread:7", Describe(Oven));
        }
        finally
        {
            // Restores through the entry rather than the file, then runs briefly so the oven is
            // rebuilt for later tests.
            ValheimCuisinePlugin.OvenConversions.Value = "CarrotSeeds:Carrot:20;Broken;Flax:NoSuchItem:10;Flax:LinothThread:abc;Flax:LinothThread:10";
            GameFixture.Run(0.1f);
        }
    }

    [Fact]
    public void Translations_ReadAsText()
    {
        Assert.Equal("Grimpy only accepts items he can convert", Localization.instance.Localize("$vc_grimpybox_only_convertible"));
        // The argument fills the message's placeholder.
        Assert.Equal("Gullveig takes her tithe: 5 Coins", Localization.instance.Localize("$vc_gullveig_tithe", "5 Coins"));
    }
}
