// Stand-in for ServerSync: keeps the registered config entries, their synced flag and the locking entry (no server here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;
        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        public static readonly List<ConfigSync> All = new List<ConfigSync>();
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public readonly List<OwnConfigEntryBase> Entries = new List<OwnConfigEntryBase>();
        public OwnConfigEntryBase LockingEntry { get; private set; }
        /// <summary>
        /// There is no admin exemption or forced locking here, so only the locking entry's own
        /// value decides; ServerSync also lets exempt admins edit locked entries.
        /// </summary>
        public bool IsLocked => LockingEntry != null && Convert.ToInt32(LockingEntry.BaseConfig.BoxedValue, CultureInfo.InvariantCulture) != 0;

        public ConfigSync(string name) { Name = name; All.Add(this); }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (Entries.FirstOrDefault(e => e.BaseConfig == configEntry) is SyncedConfigEntry<T> existing) return existing;
            var entry = new SyncedConfigEntry<T>(configEntry);
            Entries.Add(entry);
            return entry;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (LockingEntry != null) throw new Exception("Cannot initialize locking ConfigEntry twice");
            var entry = AddConfigEntry(lockingConfig);
            LockingEntry = entry;
            return entry;
        }
    }
}
