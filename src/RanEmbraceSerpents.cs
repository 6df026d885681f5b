/*
 * Makes serpents show up around players who carry the Ran's Embrace status effect. It does this in
 * two ways: it rewrites the vanilla spawner's matching entries for a while, and it places extra
 * clones of those entries next to each drinker. Each player's own machine copies its local status
 * effect into a network flag through PublishLocalEffect, so whichever machine owns a spawner can
 * recognise remote drinkers. Around vanilla spawning, BoostVanillaSpawns snapshots and edits
 * entries and registers them in Boosted. BeforeSpawn pins the level of the next creature of a
 * registered entry, and Restore writes the snapshots back and empties Boosted, so the level
 * pinning only works between those two calls. ExtraSpawnPass schedules per-drinker attempts in
 * TryAddCreature, which flags every creature it places; CountCreatures and
 * ExcludeExtrasFromVanillaCount read that flag to keep the extra and vanilla limits apart.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace ValheimCuisine
{
    /// <summary>
    /// Ran's Embrace: while the potion is active, serpents keep appearing near the drinker.
    /// Configured from the server, two kinds of creature, each with its own group of settings:
    /// <list type="bullet">
    /// <item><description><b>Serpent</b> - Serpent.prefab, for drinkers outside the Ashlands.</description></item>
    /// <item><description><b>Bonemaw serpent</b> - BonemawSerpent.prefab, for drinkers in the
    /// Ashlands.</description></item>
    /// </list>
    /// How it works:
    /// <list type="bullet">
    /// <item><description>Vanilla part: the vanilla spawner entries of a kind whose potion is active
    /// near the spawner get their chance, interval and max boosted (never weakened), hunt the player
    /// if configured, have their spawn conditions relaxed if configured, and their next spawn gets
    /// the kind's configured number of stars. The entries are changed in place only for the
    /// duration of the vanilla spawning (snapshot, restore). Each entry is logged the first time
    /// it is boosted.</description></item>
    /// <item><description>Extra part: for each drinker near a spawner this machine owns, after a
    /// delay and then on an interval, a clone of the kind's vanilla spawn entry is placed near the
    /// drinker with the same FindBaseSpawnPoint/IsSpawnPointGood code the spawner uses; extras are
    /// marked and counted apart from the vanilla spawner, so both limits work. Every attempt is
    /// logged.</description></item>
    /// </list>
    /// </summary>
    internal static class RanEmbraceSerpents
    {
        /// <summary>
        /// Name of the status effect; its stable hash, EffectHash, is what IsDrinker checks on the
        /// local player and what PublishLocalEffect mirrors into the network flag.
        /// </summary>
        internal const string EffectName = "VC_RanEmbraceEffect";

        // ---------------------------------------------------------------- config

        private static readonly int EffectHash = EffectName.GetStableHashCode();
        /// <summary>
        /// ZDO key of the bool that PublishLocalEffect writes on the drinker's own network object;
        /// IsDrinker reads it for every player except the local one.
        /// </summary>
        private static readonly int KeyActive = "VC_RanEmbrace".GetStableHashCode();
        /// <summary>
        /// ZDO key set to true by MarkSpawnedCreature on each creature the extra part adds;
        /// CountCreatures treats any creature of the kind without this flag as a vanilla one.
        /// </summary>
        private static readonly int KeyExtra = "VC_RanExtraSerpent".GetStableHashCode();

        /// <summary>The two creature kinds, in this order (indices of the active-kind arrays).</summary>
        private static readonly Kind Serpent = new Kind(0, "Serpent", "Serpent", "Serpents",
            "Rans Embrace - Serpents", false, true);

        /// <summary>
        /// Index 1, Ashlands only, and without the conditions option, so BindKind leaves its
        /// IgnoreConditions null and neither BoostEntry nor FindEntry ever relaxes its spawn
        /// conditions.
        /// </summary>
        private static readonly Kind Bonemaw = new Kind(1, "BonemawSerpent", "Bonemaw Serpent",
            "Bonemaw Serpents", "Rans Embrace - Bonemaw Serpents", true, false);

        /// <summary>
        /// Each kind's Index must equal its position here, since ActiveKinds sizes its array by
        /// this length and stores results by Index; because AppliesTo splits the biomes between the
        /// two kinds, every biome matches exactly one entry.
        /// </summary>
        private static readonly Kind[] Kinds = { Serpent, Bonemaw };

        /// <summary>
        /// Fixed facts about one creature kind plus the config entries that BindKind fills in;
        /// until Init has run all entries are null, which IsOn, ExtraOn and the ?? fallbacks
        /// throughout the class allow for.
        /// </summary>
        private sealed class Kind
        {
            internal readonly int Index;
            internal readonly string Prefab;
            /// <summary>
            /// Stable hash of the prefab name, compared with ZDO.GetPrefab() in CountCreatures to
            /// pick this kind's creatures out of the network objects of nearby zones.
            /// </summary>
            internal readonly int PrefabHash;
            /// <summary>Singular, for logs and descriptions.</summary>
            internal readonly string Name;
            /// <summary>Plural, for descriptions.</summary>
            internal readonly string Plural;
            /// <summary>
            /// Config section that holds every setting of this kind, so the two kinds get separate
            /// groups with the same key names.
            /// </summary>
            internal readonly string Section;
            /// <summary>Bonemaws only in the Ashlands, serpents everywhere else.</summary>
            internal readonly bool AshlandsOnly;
            /// <summary>Whether the kind has the 'Ignore Spawn Conditions' setting.</summary>
            internal readonly bool HasConditionsOption;

            /// <summary>
            /// Bound by BindKind for both kinds, except IgnoreConditions, which is only bound when
            /// HasConditionsOption is true and otherwise stays null.
            /// </summary>
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<bool> HuntDrinker;
            internal ConfigEntry<bool> IgnoreConditions;
            internal ConfigEntry<float> VanillaChance;
            internal ConfigEntry<float> VanillaInterval;
            internal ConfigEntry<int> VanillaMax;
            internal ConfigEntry<int> MinStars;
            internal ConfigEntry<int> MaxStars;
            internal ConfigEntry<int> FixedStars;
            internal ConfigEntry<bool> ExtraEnabled;
            internal ConfigEntry<float> ExtraDelay;
            internal ConfigEntry<float> ExtraInterval;
            internal ConfigEntry<float> ExtraChance;
            internal ConfigEntry<int> MaxExtra;

            internal Kind(int index, string prefab, string name, string plural, string section,
                bool ashlandsOnly, bool hasConditionsOption)
            {
                Index = index;
                Prefab = prefab;
                // Hashed once here so CountCreatures does not hash the name for every ZDO it
                // checks.
                PrefabHash = prefab.GetStableHashCode();
                Name = name;
                Plural = plural;
                Section = section;
                AshlandsOnly = ashlandsOnly;
                HasConditionsOption = hasConditionsOption;
            }

            /// <summary>
            /// False before Init binds the entry, so a spawner pass that runs earlier treats the
            /// kind as switched off.
            /// </summary>
            internal bool IsOn => Enabled != null && Enabled.Value;
            /// <summary>
            /// Extra spawns need both the kind's master switch and its own 'Extra Spawns' switch;
            /// either one off stops every extra attempt for the kind.
            /// </summary>
            internal bool ExtraOn => IsOn && ExtraEnabled != null && ExtraEnabled.Value;

            /// <summary>Whether this kind's potion reaches a drinker standing in this biome.</summary>
            internal bool AppliesTo(Heightmap.Biome drinkerBiome)
            {
                // Compares two booleans: Bonemaw (AshlandsOnly true) matches only AshLands, and
                // Serpent (false) matches every other biome, Ocean included, so no biome is
                // claimed by both kinds.
                return AshlandsOnly == (drinkerBiome == Heightmap.Biome.AshLands);
            }
        }

        /// <summary>Defaults per kind (the Game* values are the vanilla ones, shown in the
        /// descriptions).</summary>
        private sealed class KindDefaults
        {
            /// <summary>
            /// Only used to build description text in BindKind; the fields from VanillaChance down
            /// become the bound default values of the matching settings.
            /// </summary>
            internal float GameChance;
            internal float GameInterval;
            internal int GameMax;
            internal float VanillaChance;
            internal float VanillaInterval;
            internal int VanillaMax;
            internal int MinStars;
            internal int MaxStars;
            internal float ExtraDelay;
            internal float ExtraInterval;
            internal float ExtraChance;
            internal int MaxExtra;
        }

        /// <summary>
        /// Both kinds are bound in one call, and BindKind sets Enabled first, so a non-null
        /// Serpent.Enabled shows binding already happened and a repeated call binds nothing twice.
        /// </summary>
        internal static void Init(ConfigFile config, ConfigSync configSync)
        {
            if (Serpent.Enabled != null)
            {
                return; // Already initialised
            }

            // With these numbers the Serpent description reads vanilla chance 5 every 1000 s,
            // which it prints as about 17 minutes (1000 / 60 = 16.7), while the potion defaults
            // raise that to 75% every 60 s with up to 3 around.
            BindKind(Serpent, config, configSync, new KindDefaults
            {
                GameChance = 5f,
                GameInterval = 1000f,
                GameMax = 1,

                VanillaChance = 75f,
                VanillaInterval = 60f,
                VanillaMax = 3,

                MinStars = 1,
                MaxStars = 3,

                ExtraDelay = 20f,
                ExtraInterval = 60f,
                ExtraChance = 60f,
                MaxExtra = 2
            });

            // Same defaults as Serpent except GameChance 20, which only changes the vanilla figure
            // printed in the description.
            BindKind(Bonemaw, config, configSync, new KindDefaults
            {
                GameChance = 20f,
                GameInterval = 1000f,
                GameMax = 1,

                VanillaChance = 75f,
                VanillaInterval = 60f,
                VanillaMax = 3,

                MinStars = 1,
                MaxStars = 3,

                ExtraDelay = 20f,
                ExtraInterval = 60f,
                ExtraChance = 60f,
                MaxExtra = 2
            });
        }

        /// <summary>Binds one kind's group of settings in the kind's section.</summary>
        private static void BindKind(Kind kind, ConfigFile config, ConfigSync configSync, KindDefaults d)
        {
            // Local helper that fixes the kind's section, so every setting below goes through
            // BindSynced and lands in the same section.
            ConfigEntry<T> Bind<T>(string key, T value, ConfigDescription description) =>
                BindSynced(config, configSync, kind.Section, key, value, description);

            // Bound first on purpose: Init tests this entry to detect an earlier initialisation.
            kind.Enabled = Bind("Enabled", true,
                new ConfigDescription("If false, Ran's Embrace has no effect on " + kind.Name + " spawns."));

            kind.HuntDrinker = Bind("Hunt Drinker", true,
                new ConfigDescription("The " + kind.Plural + " spawned while Ran's Embrace is active (the boosted vanilla ones and the extra ones) hunt the " +
                                      "closest player within 200 m instead of waiting to notice someone. This is the cost of the potion. " +
                                      "Ignored if the world uses the Passive Mobs modifier."));

            // Only Serpent gets this setting; for Bonemaw IgnoreConditions stays null and reads as
            // off everywhere.
            if (kind.HasConditionsOption)
            {
                kind.IgnoreConditions = Bind("Ignore Spawn Conditions", true,
                    new ConfigDescription("While active, the " + kind.Plural + " spawned (vanilla and extra) ignore the " +
                                          "conditions that keep vanilla " + kind.Plural + " rare: they only spawn at night " +
                                          "or in rain / thunderstorm, and only away from the coasts (the world key and " +
                                          "distance from the world center, if the spawn has them, are ignored too). They still only spawn " +
                                          "in ocean water at least 5 m deep. Turn off to keep every vanilla condition."));
            }

            // Range 0 to 100. BoostEntry only ever raises the entry's chance, so 0 is never above
            // a real chance and leaves the entry as it is.
            kind.VanillaChance = Bind("Vanilla Spawn Chance (%)", d.VanillaChance,
                new ConfigDescription("While active, the chance of each spawn attempt of the vanilla " + kind.Name +
                                      " spawner is raised to at least this value (vanilla: " +
                                      d.GameChance.ToString("0.#") + "). Never lowers the vanilla chance. 0 = leave it alone.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // BoostEntry only replaces the interval when this value is smaller, so the top of the
            // 10 to 1000 range leaves a 1000 s vanilla entry unchanged.
            kind.VanillaInterval = Bind("Vanilla Spawn Interval (s)", d.VanillaInterval,
                new ConfigDescription("While active, the vanilla " + kind.Name + " spawner makes an attempt at least this often, per zone (vanilla: " +
                                      d.GameInterval.ToString("0") + ", so the chance above is only rolled about every " +
                                      (d.GameInterval / 60f).ToString("0") + " minutes). " +
                                      "Never makes the vanilla spawner slower. 1000 = leave it alone.",
                    new AcceptableValueRange<float>(10f, 1000f)));

            // BoostEntry applies this only when the entry's own max is above 0 and below this
            // value; 0 is never larger, so it changes nothing.
            kind.VanillaMax = Bind("Vanilla Max " + kind.Plural, d.VanillaMax,
                new ConfigDescription("While active, the number of " + kind.Plural + " the vanilla spawner keeps around (counted in the drinker's zone and the zones next to it) is " +
                                      "raised to at least this (vanilla: " + d.GameMax + "). " +
                                      "Extra " + kind.Plural + " added by this potion are NOT counted here, they have their own limit ('Max Extra " + kind.Plural + " Around Drinker'). Never lowers the " +
                                      "vanilla value. 0 = leave it alone.",
                    new AcceptableValueRange<int>(0, 10)));

            // Used by RollStars for vanilla and extra creatures alike, unless 'Fixed Stars' is
            // above 0.
            kind.MinStars = Bind("Minimum Stars", d.MinStars,
                new ConfigDescription("Every " + kind.Name + " spawned while active (vanilla spawner and extra) gets a random number of stars from this minimum to " +
                                      "'Maximum Stars', each number equally likely. 0 = no stars. Vanilla ones never have stars, so 0 and 0 is what vanilla does.",
                    new AcceptableValueRange<int>(0, 5)));

            // RollStars raises the maximum to the minimum when it is lower, e.g. minimum 3 and
            // maximum 1 always gives 3 stars.
            kind.MaxStars = Bind("Maximum Stars", d.MaxStars,
                new ConfigDescription("The most stars a " + kind.Name + " spawned while active can get. Set it equal to 'Minimum Stars' for a set number of stars. " +
                                      "If it is below the minimum, the minimum is used.",
                    new AcceptableValueRange<int>(0, 5)));

            // Default 0 for both kinds, so the min/max range applies unless this is set.
            kind.FixedStars = Bind("Fixed Stars", 0,
                new ConfigDescription("A set number of stars: if above 0, every " + kind.Name + " spawned while active gets exactly this many stars and the range above is ignored. " +
                                      "0 = use the range.",
                    new AcceptableValueRange<int>(0, 5)));

            kind.ExtraEnabled = Bind("Extra Spawns", true,
                new ConfigDescription("While active, extra " + kind.Plural + " are added next to the drinker, on top of " +
                                      "the vanilla spawner. They only appear where a vanilla " + kind.Name + " could."));

            // Read only when GetState creates a fresh state, that is for a new drinker or one not
            // seen for more than ForgetDrinkerAfter seconds.
            kind.ExtraDelay = Bind("Extra Spawn Delay (s)", d.ExtraDelay,
                new ConfigDescription("Seconds between drinking the potion and the first attempt to add an extra " + kind.Name + "."
                    ,
                    new AcceptableValueRange<float>(0f, 300f)));

            // ExtraSpawnPass schedules the next attempt this many seconds after each attempt,
            // whatever that attempt's outcome was.
            kind.ExtraInterval = Bind("Extra Spawn Interval (s)", d.ExtraInterval,
                new ConfigDescription("Seconds between attempts to add an extra " + kind.Name + " next to the drinker, after the first one.",
                    new AcceptableValueRange<float>(10f, 600f)));

            // Minimum 1, so the setting can never turn the extra part off by itself;
            // TryAddCreature rolls 0 to 100 and gives up when the roll is above this value.
            kind.ExtraChance = Bind("Extra Spawn Chance (%)", d.ExtraChance,
                new ConfigDescription("Chance that an attempt adds a creature.", new AcceptableValueRange<float>(1f, 100f)));

            // Compared with the number of flagged extras CountCreatures finds around the spawner's
            // zone; an attempt stops once that number is equal to or above this value.
            kind.MaxExtra = Bind("Max Extra " + kind.Plural + " Around Drinker", d.MaxExtra,
                new ConfigDescription("No extra " + kind.Name + " is added while this many extra " + kind.Plural +
                                      " (the ones this potion adds, not the vanilla spawner's) are already around the drinker, counted " +
                                      "in the drinker's zone and the zones next to it. Counted separately from 'Vanilla Max " +
                                      kind.Plural + "': the two limits do not share creatures.",
                    new AcceptableValueRange<int>(1, 10)));
        }

        /// <summary>
        /// Appends a '[Synced with Server]' note to the description, keeps its acceptable range and
        /// tags, binds the entry and registers it with ServerSync.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(ConfigFile config, ConfigSync configSync, string section,
            string key, T defaultValue, ConfigDescription description)
        {
            ConfigDescription synced = new ConfigDescription(description.Description + " [Synced with Server]",
                description.AcceptableValues, description.Tags);
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, synced);
            configSync.AddConfigEntry(entry);
            return entry;
        }

        // ---------------------------------------------------------------- active state

        /// <summary>True while the given player has the potion's effect on itself: the local
        /// status effect for the local player, otherwise the replicated flag on its object.</summary>
        private static bool IsDrinker(Player player)
        {
            if (player == null)
            {
                return false;
            }

            // For the local player the status effect is read directly; other players are only
            // known through the flag PublishLocalEffect writes, which can trail the real effect by
            // up to PublishInterval seconds plus network delay.
            if (player == Player.m_localPlayer)
            {
                SEMan seman = player.GetSEMan();
                return seman != null && seman.HaveStatusEffect(EffectHash);
            }

            ZNetView nview = player.m_nview;
            // A player whose network view is missing or invalid counts as not drinking.
            ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
            return zdo != null && zdo.GetBool(KeyActive, false);
        }

        /// <summary>Which kinds' potions reach any of the given players (one array entry per Kind,
        /// indexed by Kind.Index). Null if none does. Each kind counts drinkers in its own biomes
        /// only.</summary>
        private static bool[] ActiveKinds(List<Player> players)
        {
            // Allocated only when a first drinker of an enabled kind is found, so a null result
            // means there is nothing to boost.
            bool[] active = null;
            foreach (Player player in players)
            {
                if (!IsDrinker(player))
                {
                    continue;
                }

                // The biome is taken at each drinker's position. Example: one drinker in AshLands
                // and one at sea give [true, true], so both kinds' entries are boosted in the same
                // pass.
                Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
                foreach (Kind kind in Kinds)
                {
                    // A disabled kind stays false even when its drinkers are present.
                    if (kind.IsOn && kind.AppliesTo(biome))
                    {
                        (active ?? (active = new bool[Kinds.Length]))[kind.Index] = true;
                    }
                }
            }

            return active;
        }

        /// <summary>The kind whose potion reaches a drinker standing in this biome, or null.</summary>
        private static Kind KindForBiome(Heightmap.Biome biome)
        {
            // Does not check whether the kind is enabled; ExtraSpawnPass tests ExtraOn on the
            // result. With the current two kinds every biome returns one of them.
            foreach (Kind kind in Kinds)
            {
                if (kind.AppliesTo(biome))
                {
                    return kind;
                }
            }

            return null;
        }

        /// <summary>Publishes the local player's potion state to its network object (at most once
        /// per PublishInterval, and only if this machine owns the object), so spawners on other
        /// machines can see it.</summary>
        internal static void PublishLocalEffect(SEMan seman, ZDO zdo, float dt)
        {
            // Status effect managers of other characters are ignored; only the local player's own
            // effects are known on this machine.
            if (seman.m_character != Player.m_localPlayer)
            {
                return;
            }

            // One timer for the local player. It is reset before the ownership check, so after a
            // skipped check the next one still waits a full interval.
            _publishTimer -= dt;
            if (_publishTimer > 0f)
            {
                return;
            }

            _publishTimer = PublishInterval;

            try
            {
                if (zdo == null || !zdo.IsOwner())
                {
                    return;
                }

                bool active = seman.HaveStatusEffect(EffectHash);
                // Writes only on a change, so an unchanged state causes no write each second.
                if (zdo.GetBool(KeyActive, false) != active)
                {
                    zdo.Set(KeyActive, active);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here so the caller's update keeps running; only the
                // first one is logged.
                ReportError(ex);
            }
        }

        // ---------------------------------------------------------------- vanilla spawner boost

        /// <summary>The entries boosted right now, with their kind.</summary>
        private static readonly Dictionary<SpawnSystem.SpawnData, Kind> Boosted =
            new Dictionary<SpawnSystem.SpawnData, Kind>();

        /// <summary>Prefab -> kind lookup (prefabs of no kind are cached as null).</summary>
        private static readonly Dictionary<GameObject, Kind> PrefabKinds =
            new Dictionary<GameObject, Kind>();

        /// <summary>A spawner entry's values before the boost, restored field by field the moment
        /// the boosting ends.</summary>
        internal sealed class SavedSpawnData
        {
            /// <summary>
            /// Keeps a reference to the entry itself, so Restore writes back into the same object
            /// the spawner uses.
            /// </summary>
            private readonly SpawnSystem.SpawnData _data;
            private readonly float _chance;
            private readonly float _interval;
            private readonly int _maxSpawned;
            private readonly int _minLevel;
            private readonly int _maxLevel;
            private readonly bool _huntPlayer;
            private readonly float _levelUpMinCenterDistance;
            private readonly string _requiredGlobalKey;
            /// <summary>
            /// Stores the list reference, not a copy; the original stays intact because
            /// RelaxConditions assigns a new list instead of clearing this one.
            /// </summary>
            private readonly List<string> _requiredEnvironments;
            private readonly bool _spawnAtDay;
            private readonly bool _spawnAtNight;
            private readonly float _minDistanceFromCenter;
            private readonly float _maxDistanceFromCenter;
            private readonly Heightmap.BiomeArea _biomeArea;

            internal SavedSpawnData(SpawnSystem.SpawnData data)
            {
                _data = data;
                _chance = data.m_spawnChance;
                _interval = data.m_spawnInterval;
                _maxSpawned = data.m_maxSpawned;
                _minLevel = data.m_minLevel;
                _maxLevel = data.m_maxLevel;
                _huntPlayer = data.m_huntPlayer;
                _levelUpMinCenterDistance = data.m_levelUpMinCenterDistance;
                _requiredGlobalKey = data.m_requiredGlobalKey;
                _requiredEnvironments = data.m_requiredEnvironments;
                _spawnAtDay = data.m_spawnAtDay;
                _spawnAtNight = data.m_spawnAtNight;
                _minDistanceFromCenter = data.m_minDistanceFromCenter;
                _maxDistanceFromCenter = data.m_maxDistanceFromCenter;
                _biomeArea = data.m_biomeArea;
            }

            /// <summary>
            /// Writes back every field that BoostEntry, RelaxConditions and BeforeSpawn can change,
            /// including the level range BeforeSpawn pins.
            /// </summary>
            internal void Restore()
            {
                _data.m_spawnChance = _chance;
                _data.m_spawnInterval = _interval;
                _data.m_maxSpawned = _maxSpawned;
                _data.m_minLevel = _minLevel;
                _data.m_maxLevel = _maxLevel;
                _data.m_huntPlayer = _huntPlayer;
                _data.m_levelUpMinCenterDistance = _levelUpMinCenterDistance;
                _data.m_requiredGlobalKey = _requiredGlobalKey;
                _data.m_requiredEnvironments = _requiredEnvironments;
                _data.m_spawnAtDay = _spawnAtDay;
                _data.m_spawnAtNight = _spawnAtNight;
                _data.m_minDistanceFromCenter = _minDistanceFromCenter;
                _data.m_maxDistanceFromCenter = _maxDistanceFromCenter;
                _data.m_biomeArea = _biomeArea;
            }
        }

        /// <summary>Boosts the enabled vanilla entries of every kind whose potion is active near the
        /// spawner. Returns the snapshots to restore afterwards, or null if nothing was boosted.</summary>
        internal static List<SavedSpawnData> BoostVanillaSpawns(List<SpawnSystem.SpawnData> spawners)
        {
            // Filled lazily; null returned to the caller means no entry was touched.
            List<SavedSpawnData> saved = null;

            try
            {
                // Reads the spawner's static list of nearby players; with nobody near there is
                // nothing to boost.
                List<Player> nearPlayers = SpawnSystem.m_tempNearPlayers;
                if (nearPlayers == null || nearPlayers.Count == 0)
                {
                    return null;
                }

                bool[] active = ActiveKinds(nearPlayers);
                if (active == null)
                {
                    return null;
                }

                foreach (SpawnSystem.SpawnData spawn in spawners)
                {
                    if (spawn == null || !spawn.m_enabled)
                    {
                        continue;
                    }

                    // Resolved through the PrefabKinds cache; entries of other prefabs and entries
                    // of a kind with no active drinker are left untouched.
                    Kind kind = KindOf(spawn.m_prefab);
                    if (kind == null || !active[kind.Index])
                    {
                        continue;
                    }

                    // Logged before the snapshot and the boost, so the log shows the unmodified
                    // vanilla values; the snapshot is taken before BoostEntry so Restore can
                    // return them.
                    LogVanillaEntryOnce(kind, spawn);
                    (saved ?? (saved = new List<SavedSpawnData>())).Add(new SavedSpawnData(spawn));
                    BoostEntry(spawn, kind, true);
                }

                return saved;
            }
            catch (Exception ex)
            {
                // Puts back whatever was already changed before the exception and returns null, so
                // the caller is left with nothing to restore.
                Restore(saved);
                ReportError(ex);
                return null;
            }
        }

        /// <summary>Restores whatever was boosted and forgets the boosted entries.</summary>
        internal static void Restore(List<SavedSpawnData> saved)
        {
            // A null list is valid, since BoostVanillaSpawns returns null when nothing changed.
            // Boosted is cleared in every case, so BeforeSpawn stops pinning levels after this
            // call.
            if (saved != null)
            {
                foreach (SavedSpawnData data in saved)
                {
                    data.Restore();
                }
            }

            if (Boosted.Count > 0)
            {
                Boosted.Clear();
            }
        }

        /// <param name="vanilla">True for the entries spawned by the vanilla spawner (gets the
        /// kind's vanilla settings in addition), false for the clone of an extra attempt.</param>
        private static void BoostEntry(SpawnSystem.SpawnData spawn, Kind kind, bool vanilla)
        {
            // Every value only moves toward more spawning: chance 5 with setting 75 becomes 75,
            // but setting 3 leaves 5; interval 1000 with setting 60 becomes 60, but setting 1000
            // leaves it.
            if (vanilla)
            {
                float boostedChance = kind.VanillaChance?.Value ?? 0f;
                if (boostedChance > spawn.m_spawnChance)
                {
                    spawn.m_spawnChance = boostedChance;
                }

                float boostedInterval = kind.VanillaInterval?.Value ?? 1000f;
                if (boostedInterval < spawn.m_spawnInterval)
                {
                    spawn.m_spawnInterval = boostedInterval;
                }

                int boostedMax = kind.VanillaMax?.Value ?? 0;
                // An entry whose max is 0 keeps that value; only a positive max can be raised.
                if (spawn.m_maxSpawned > 0 && boostedMax > spawn.m_maxSpawned)
                {
                    spawn.m_maxSpawned = boostedMax;
                }
            }

            // Applied to vanilla entries and extra clones alike; for vanilla entries Restore puts
            // the saved value back.
            spawn.m_levelUpMinCenterDistance = 0f;

            // Only ever switches hunting on, never off; the vanilla value comes back through
            // Restore.
            if (kind.HuntDrinker != null && kind.HuntDrinker.Value)
            {
                spawn.m_huntPlayer = true;
            }

            // Always false for Bonemaw, whose IgnoreConditions is never bound.
            if (kind.IgnoreConditions != null && kind.IgnoreConditions.Value)
            {
                RelaxConditions(spawn);
            }

            // Registers the entry so BeforeSpawn pins its next level; an extra clone is removed
            // again in TryAddCreature's finally block.
            Boosted[spawn] = kind;
        }

        /// <summary>Removes the conditions that keep the spawn rare: world key, weather, time of
        /// day, distance from the world center and the biome area restriction.</summary>
        private static void RelaxConditions(SpawnSystem.SpawnData spawn)
        {
            spawn.m_requiredGlobalKey = "";
            // A new list rather than Clear(), so the list held by the SavedSpawnData snapshot
            // keeps its original contents.
            spawn.m_requiredEnvironments = new List<string>();
            spawn.m_spawnAtDay = true;
            spawn.m_spawnAtNight = true;

            // 0 for both bounds turns the distance-from-center check off, as FirstRejection shows
            // by testing only bounds above 0.
            spawn.m_minDistanceFromCenter = 0f;
            spawn.m_maxDistanceFromCenter = 0f;

            // Lets the entry spawn in every part of its biome; the 'Ignore Spawn Conditions'
            // description still promises deep ocean water only, since the depth limits are not
            // changed here.
            spawn.m_biomeArea = Heightmap.BiomeArea.Everything;
        }

        /// <summary>Pins the level of the next creature of a boosted entry to the rolled star count
        /// (level = stars + 1).</summary>
        internal static void BeforeSpawn(SpawnSystem.SpawnData critter)
        {
            // Entries not in Boosted keep their own level range; after Restore clears the map this
            // covers every entry.
            if (Boosted.Count == 0 || critter == null ||
                !Boosted.TryGetValue(critter, out Kind kind))
            {
                return;
            }

            // Example: RollStars returns 2, so min and max level both become 3 and the creature
            // gets exactly 2 stars.
            int level = RollStars(kind) + 1;
            critter.m_minLevel = level;
            critter.m_maxLevel = level;
        }

        /// <summary>One random star count for the next creature: 'Fixed Stars' if set, otherwise
        /// random from the minimum to the maximum stars.</summary>
        private static int RollStars(Kind kind)
        {
            // A fixed value above 0 wins over the range, e.g. fixed 4 with range 1 to 3 always
            // gives 4.
            int fixedStars = kind.FixedStars?.Value ?? 0;
            if (fixedStars > 0)
            {
                return fixedStars;
            }

            int minStars = kind.MinStars?.Value ?? 0;
            // Upper bound raised to the minimum, so minimum 3 and maximum 1 behaves as 3 to 3.
            int maxStars = Math.Max(minStars, kind.MaxStars?.Value ?? 0);

            // Unity's integer Random.Range excludes its upper bound, hence the + 1: minimum 1,
            // maximum 3 draws 1, 2 or 3 with equal odds.
            return UnityEngine.Random.Range(minStars, maxStars + 1);
        }

        /// <summary>The kind a spawner entry is of (matched by prefab name) or null.</summary>
        private static Kind KindOf(GameObject prefab)
        {
            if (prefab == null)
            {
                return null;
            }

            // Results are cached per prefab object, misses as null too, so the name comparison
            // runs once per prefab.
            if (!PrefabKinds.TryGetValue(prefab, out Kind kind))
            {
                string prefabName = prefab.name;
                kind = null;
                foreach (Kind k in Kinds)
                {
                    // Exact, case-sensitive name match against the kind's prefab name.
                    if (k.Prefab == prefabName)
                    {
                        kind = k;
                        break;
                    }
                }

                PrefabKinds[prefab] = kind; // Null caches too
            }

            return kind;
        }

        /// <summary>
        /// Entries logged so far; never cleared, so each SpawnData object is logged at most once
        /// while the process runs.
        /// </summary>
        private static readonly HashSet<SpawnSystem.SpawnData> LoggedEntries =
            new HashSet<SpawnSystem.SpawnData>();

        private static void LogVanillaEntryOnce(Kind kind, SpawnSystem.SpawnData spawn)
        {
            if (!LoggedEntries.Add(spawn))
            {
                return;
            }

            // An empty weather list means no weather requirement and is logged as 'any'.
            string environments = spawn.m_requiredEnvironments.Count > 0
                ? string.Join("/", spawn.m_requiredEnvironments)
                : "any";

            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo("[RanEmbrace] Vanilla " + kind.Name + " entry before the boost: chance " +
                spawn.m_spawnChance + "%, interval " + spawn.m_spawnInterval + "s, max " + spawn.m_maxSpawned +
                ", level " + spawn.m_minLevel + "-" + spawn.m_maxLevel + ", biome " + spawn.m_biome + " (" +
                spawn.m_biomeArea + "), weather " + environments + ", day " + spawn.m_spawnAtDay + ", night " +
                spawn.m_spawnAtNight + ", altitude " + spawn.m_minAltitude + ".." + spawn.m_maxAltitude +
                ", world key '" + spawn.m_requiredGlobalKey + "', hunts player " + spawn.m_huntPlayer + ".");
        }

        // ---------------------------------------------------------------- extra spawns

        /// <summary>One drinker: when the next extra attempt is due and when the drinker was last
        /// seen near a spawner.</summary>
        private sealed class DrinkerState
        {
            /// <summary>
            /// Absolute Time.time of the next due attempt; ExtraSpawnPass skips the drinker until
            /// then.
            /// </summary>
            internal float NextExtra;
            internal float LastSeen;
        }

        /// <summary>Drinker state by player ID, forgotten when it went stale.</summary>
        private static readonly Dictionary<long, DrinkerState> Drinkers =
            new Dictionary<long, DrinkerState>();

        /// <summary>
        /// Reused scratch lists to avoid allocating per attempt; TryAddCreature clears both before
        /// use and again afterwards.
        /// </summary>
        private static readonly List<ZDO> NearZdos = new List<ZDO>();
        private static readonly List<Player> TargetList = new List<Player>(1);

        /// <summary>A drinker not seen for this long starts over with the first delay.</summary>
        private const float ForgetDrinkerAfter = 5f;

        /// <summary>How often FindBaseSpawnPoint is asked for a spot per extra attempt.</summary>
        private const int SpawnPointSearches = 3;

        /// <summary>
        /// Seconds between PublishLocalEffect's checks of the local effect.
        /// </summary>
        private const float PublishInterval = 1f;
        /// <summary>
        /// Counts down by the frame time passed in; when it reaches 0 or less the check runs and
        /// the timer is reset.
        /// </summary>
        private static float _publishTimer;

        /// <summary>Extra spawn attempts for the drinkers near a spawner this machine owns.</summary>
        internal static void ExtraSpawnPass(SpawnSystem spawnSystem)
        {
            try
            {
                ZNetView nview = spawnSystem.m_nview;
                // Only the owner of the spawner's network object makes attempts, so one machine
                // places a given spawner's extras; nothing happens on a machine without a local
                // player.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() ||
                    Player.m_localPlayer == null)
                {
                    return;
                }

                List<Player> nearPlayers = SpawnSystem.m_tempNearPlayers;
                if (nearPlayers == null || nearPlayers.Count == 0)
                {
                    return;
                }

                // Time.time is the clock for both NextExtra and LastSeen.
                float now = Time.time;

                foreach (Player player in nearPlayers)
                {
                    if (!IsDrinker(player))
                    {
                        continue;
                    }

                    Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
                    // The kind follows the drinker's biome, so a drinker in the Ashlands only ever
                    // gets Bonemaw attempts.
                    Kind kind = KindForBiome(biome);

                    if (kind == null || !kind.ExtraOn)
                    {
                        continue;
                    }

                    // Called before the due check because it also refreshes LastSeen, which keeps
                    // a waiting drinker's state from going stale.
                    DrinkerState state = GetState(player, now, kind, biome);

                    if (now < state.NextExtra)
                    {
                        continue;
                    }

                    // The next attempt is scheduled before trying, so a failed attempt still waits
                    // a full interval. With delay 20 and interval 60, attempts come 20, 80 and 140
                    // s after the drinker is first seen.
                    state.NextExtra = now + (kind.ExtraInterval?.Value ?? 60f);
                    TryAddCreature(spawnSystem, player, kind, biome);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }
        }

        /// <summary>
        /// Creates a fresh state when the drinker is unknown or was last seen more than
        /// ForgetDrinkerAfter (5 s) ago, so a drinker who stepped away waits the first delay again.
        /// </summary>
        private static DrinkerState GetState(Player player, float now, Kind kind, Heightmap.Biome biome)
        {
            long id = player.GetPlayerID();
            if (!Drinkers.TryGetValue(id, out DrinkerState state) ||
                now - state.LastSeen > ForgetDrinkerAfter)
            {
                // Pruning runs only when a state is being created and more than 32 already exist.
                if (Drinkers.Count > 32)
                {
                    PruneDrinkers(now);
                }

                float firstDelay = kind.ExtraDelay?.Value ?? 20f;
                state = new DrinkerState { NextExtra = now + firstDelay };
                Drinkers[id] = state;

                ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo("[RanEmbrace] " + player.GetPlayerName() + " has Ran's Embrace (zone " +
                    ZoneSystem.GetZone(player.transform.position) + ", biome " + biome +
                    "): first extra " + kind.Name + " attempt in " + firstDelay.ToString("0") + " s.");
            }

            state.LastSeen = now;
            return state;
        }

        /// <summary>Drops the states of drinkers not seen for a minute, so the dictionary does not
        /// grow on a long-running server.</summary>
        private static void PruneDrinkers(float now)
        {
            List<long> stale = null;

            foreach (KeyValuePair<long, DrinkerState> drinker in Drinkers)
            {
                // ForgetDrinkerAfter * 12 = 60 s without being seen near an owned spawner.
                if (now - drinker.Value.LastSeen > ForgetDrinkerAfter * 12f)
                {
                    (stale ?? (stale = new List<long>())).Add(drinker.Key);
                }
            }

            if (stale != null)
            {
                foreach (long id in stale)
                {
                    Drinkers.Remove(id);
                }
            }
        }

        /// <summary>
        /// Checks in order: matching entry, extra cap, chance roll, the clone's conditions, a spawn
        /// point, spacing to other creatures and the point rules, then spawns and flags the
        /// creature. Every exit logs its reason.
        /// </summary>
        private static void TryAddCreature(SpawnSystem spawnSystem, Player drinker, Kind kind, Heightmap.Biome biome)
        {
            SpawnSystem.SpawnData entry = FindEntry(spawnSystem, kind);

            if (entry == null)
            {
                LogAttempt(drinker, kind, biome, "no enabled '" + kind.Prefab + "' entry found in the zone's spawn lists.");
                return;
            }

            NearZdos.Clear();
            // Gathers the network objects of the spawner's zone and the zones around it within
            // SimulationDistance.OriginalDistance; both counts come from this set.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(spawnSystem.transform.position),
                SimulationDistance.OriginalDistance, NearZdos);
            CountCreatures(NearZdos, kind, out int extras, out int others);
            NearZdos.Clear();

            // The ?? fallbacks only apply before Init has bound the settings.
            int maxExtra = kind.MaxExtra?.Value ?? 1;
            if (extras >= maxExtra)
            {
                LogAttempt(drinker, kind, biome, "cap reached, " + extras + " of max " + maxExtra + " extra " +
                    kind.Plural + " are already around (not counting " + others + " vanilla).");
                return;
            }

            float chance = kind.ExtraChance?.Value ?? 50f;
            float roll = UnityEngine.Random.Range(0f, 100f);
            // Roll 0 to 100 against the chance: at 60%, a roll of 72 stops the attempt and a roll
            // of 41 goes on.
            if (roll > chance)
            {
                LogAttempt(drinker, kind, biome, "chance roll failed (" + roll.ToString("0") + " > " +
                    chance.ToString("0") + "%).");
                return;
            }

            // With vanilla false, BoostEntry applies only the level distance, hunting and
            // condition changes; the chance, interval and max of the vanilla part are not applied
            // to the clone.
            SpawnSystem.SpawnData spawn = entry.Clone(); // Not the entry itself
            BoostEntry(spawn, kind, false);

            try
            {
                // These three checks can only fail when conditions were not relaxed, that is for
                // Bonemaw or with 'Ignore Spawn Conditions' off.
                if (!string.IsNullOrEmpty(spawn.m_requiredGlobalKey) &&
                    !ZoneSystem.instance.GetGlobalKey(spawn.m_requiredGlobalKey))
                {
                    LogAttempt(drinker, kind, biome, "the world key '" + spawn.m_requiredGlobalKey +
                        "' that the " + kind.Name + " spawn needs is not set (see 'Ignore Spawn Conditions').");
                    return;
                }

                if (spawn.m_requiredEnvironments.Count > 0 && !EnvMan.instance.IsEnvironment(spawn.m_requiredEnvironments))
                {
                    LogAttempt(drinker, kind, biome, "the weather the " + kind.Name + " spawn needs is not active (see 'Ignore Spawn Conditions').");
                    return;
                }

                if ((!spawn.m_spawnAtDay && EnvMan.IsDay()) || (!spawn.m_spawnAtNight && EnvMan.IsNight()))
                {
                    LogAttempt(drinker, kind, biome, "the " + kind.Name + " spawn does not allow this time of day (see 'Ignore Spawn Conditions').");
                    return;
                }

                // FindBaseSpawnPoint takes a player list; only the drinker is passed, so the point
                // is searched around them alone.
                TargetList.Clear();
                TargetList.Add(drinker);

                Vector3 pos = Vector3.zero;
                bool found = false;

                // At most SpawnPointSearches calls, stopping at the first one that finds a point.
                for (int i = 0; i < SpawnPointSearches && !found; i++)
                {
                    found = spawnSystem.FindBaseSpawnPoint(spawn, TargetList, out pos, out _);
                }

                if (!found)
                {
                    // 40 and 80 m stand in when the entry's radius is 0 or less; they are used for
                    // the log text and for sampling in ExplainRejections.
                    float minRadius = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;
                    float maxRadius = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
                    LogAttempt(drinker, kind, biome, "no valid spawn point " + minRadius.ToString("0") + "-" + maxRadius.ToString("0") +
                        " m from the player after " + "60" + " tries (it needs " + spawn.m_biome.ToString() + " water there). Why the points were rejected: " +
                        ExplainRejections(spawn, drinker, minRadius, maxRadius));
                    return;
                }

                // Skipped when the entry's spawn distance is 0 or less.
                if (spawn.m_spawnDistance > 0f && SpawnSystem.HaveInstanceInRange(spawn.m_prefab, pos, spawn.m_spawnDistance))
                {
                    LogAttempt(drinker, kind, biome, "another " + kind.Name + " is within " + spawn.m_spawnDistance.ToString("0") + " m of the chosen point.");
                    return;
                }

                Vector3 destination = pos;
                // IsSpawnPointGood receives destination by ref and may move it; the returned point
                // is the one used from here on.
                if (!spawnSystem.IsSpawnPointGood(spawn, ref destination))
                {
                    LogAttempt(drinker, kind, biome, "the chosen point was rejected by the spawn rules.");
                    return;
                }

                // Lifted by the ground offset plus a random part, e.g. offset 0.5 and random 2
                // places it between 0.5 and 2.5 m above the point.
                Vector3 spawnPoint = destination + Vector3.up * (spawn.m_groundOffset + UnityEngine.Random.Range(0f, spawn.m_groundOffsetRandom));
                // The clone is still registered in Boosted here, so a BeforeSpawn call for it pins
                // the level to the rolled stars.
                spawnSystem.Spawn(spawn, spawnPoint, false);

                // The new creature is looked up afterwards by position and prefab name and
                // flagged; without the flag it would count toward the vanilla spawner's limit.
                if (!MarkSpawnedCreature(spawnPoint, kind, out int level))
                {
                    LogAttempt(drinker, kind, biome, "no creature was created (spawning is disabled?), or it could not be marked as an extra.");
                    return;
                }

                // Stars are level - 1, so level 3 is logged as 2 star(s). The count shows extras +
                // 1 because the new creature was not in the earlier count.
                LogAttempt(drinker, kind, biome, "ADDED a '" + kind.Prefab + "' with " + (level - 1) + " star(s), " +
                    Vector3.Distance(destination, drinker.transform.position).ToString("0") + " m away (" +
                        (extras + 1) + " of max " + maxExtra + " extra " + kind.Plural + " around, plus " + others + " vanilla).");
            }
            finally
            {
                // Runs on every exit after the clone was registered, so no clone stays in Boosted
                // and TargetList keeps no player reference.
                TargetList.Clear();
                Boosted.Remove(spawn);
            }
        }

        /// <summary>
        /// Only ZDOs with the kind's prefab hash count. Example: three serpents, one flagged, give
        /// extras 1 and others 2.
        /// </summary>
        private static void CountCreatures(List<ZDO> zdos, Kind kind, out int extras, out int others)
        {
            extras = 0;
            others = 0;

            foreach (ZDO zdo in zdos)
            {
                if (zdo.GetPrefab() != kind.PrefabHash)
                {
                    continue;
                }

                if (zdo.GetBool(KeyExtra, false))
                {
                    extras++;
                }
                else
                {
                    others++;
                }
            }
        }

        /// <summary>Finds the creature just created at the chosen point, marks it as an extra and
        /// reads its level (stars + 1).</summary>
        private static bool MarkSpawnedCreature(Vector3 position, Kind kind, out int level)
        {
            // Level 1 (no stars) is reported when no creature is found.
            level = 1;

            foreach (Character character in Character.GetAllCharacters())
            {
                // Within 1 m of the spawn point, and a name starting with the prefab name so
                // Unity's '(Clone)' suffix on instantiated objects still matches.
                if (character == null || Vector3.Distance(character.transform.position, position) > 1f ||
                    !character.gameObject.name.StartsWith(kind.Prefab, StringComparison.Ordinal))
                {
                    continue;
                }

                ZNetView nview = character.m_nview;
                ZDO zdo = (nview != null && nview.IsValid()) ? nview.GetZDO() : null;
                // A creature without a valid network object cannot carry the flag; one already
                // flagged is an older extra at the same spot, not the new one.
                if (zdo == null || zdo.GetBool(KeyExtra, false))
                {
                    continue; // Already marked
                }

                zdo.Set(KeyExtra, true);
                // The level is read after spawning, so it reflects whatever level the creature
                // actually got.
                level = character.GetLevel();

                return true;
            }

            return false;
        }

        /// <summary>Counts only the vanilla spawner's creatures towards its 'Max Spawned': extras
        /// have their own cap, on top.</summary>
        internal static void ExcludeExtrasFromVanillaCount(GameObject prefab, List<ZDO> zdos, bool eventCreaturesOnly,
            ref int count)
        {
            // When only event creatures are being counted, the count is left as it is.
            if (eventCreaturesOnly)
            {
                return;
            }

            // A disabled kind's extras are counted as usual.
            Kind kind = KindOf(prefab);
            if (kind == null || !kind.IsOn)
            {
                return;
            }

            CountCreatures(zdos, kind, out int extras, out _);
            // Example: 4 serpents counted, 1 of them flagged, give 3, so a vanilla max of 3 is
            // reached by the vanilla ones alone.
            count -= extras;
        }

        /// <summary>Why FindBaseSpawnPoint did not find a spot: samples points around the player and
        /// counts what ruled each one out, for the log.</summary>
        private static string ExplainRejections(SpawnSystem.SpawnData spawn, Player player,
            float minRadius, float maxRadius)
        {
            const int Samples = 16;
            Dictionary<string, int> reasons = new Dictionary<string, int>();
            int accepted = 0;

            try
            {
                for (int i = 0; i < Samples; i++)
                {
                    // Random direction on the horizontal plane and a random distance within the
                    // radius band around the player.
                    Vector3 direction = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                    Vector3 point = player.transform.position + direction *
                        UnityEngine.Random.Range(minRadius, maxRadius);

                    // The point is passed by ref because GetGroundData snaps it to the ground.
                    string reason = FirstRejection(spawn, ref point);

                    if (reason == null)
                    {
                        accepted++;
                    }
                    else
                    {
                        // Tallies identical reasons, e.g. three samples rejected as 'blocked' give
                        // one entry with count 3.
                        reasons[reason] = reasons.TryGetValue(reason, out int count) ? count + 1 : 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the sampling and the log gets this message instead of a
                // tally.
                return "(could not be worked out: " + ex.Message + ")";
            }

            StringBuilder text = new StringBuilder();

            foreach (KeyValuePair<string, int> reason in reasons)
            {
                // Builds text such as '12x blocked; 4x fine'; dictionary order decides the order
                // of reasons.
                text.Append(text.Length > 0 ? "; " : "").Append(reason.Value).Append("x ").Append(reason.Key);
            }

            if (accepted > 0)
            {
                text.Append(text.Length > 0 ? "; " : "").Append(accepted).Append("x fine");
            }

            return "of " + Samples + " sampled points: " + text + ".";
        }

        /// <summary>Mirrors the spawner's per-point checks (top to bottom), for the log only.</summary>
        private static string FirstRejection(SpawnSystem.SpawnData spawn, ref Vector3 point)
        {
            // Supplies the ground normal, biome, biome area and heightmap that the checks below
            // use, and moves the point to ground height.
            ZoneSystem.instance.GetGroundData(ref point, out Vector3 normal, out Heightmap.Biome biome,
                out Heightmap.BiomeArea biomeArea, out Heightmap hmap);

            // Biomes are bit flags, so the point passes when any of its biome bits is among the
            // entry's.
            if ((spawn.m_biome & biome) == Heightmap.Biome.None)
            {
                return "biome is " + biome + " (needs " + spawn.m_biome.ToString() + ")";
            }

            if ((spawn.m_biomeArea & biomeArea) == 0)
            {
                return "biome area " + biomeArea + " (needs " + spawn.m_biomeArea.ToString() + ")";
            }

            if (ZoneSystem.instance.IsBlocked(point))
            {
                return "blocked";
            }

            // Example: ground at y 25 gives an altitude of -5, i.e. 5 m below the water.
            float altitude = point.y - 30f; // Water level

            if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude)
            {
                return "altitude outside " + spawn.m_minAltitude + ".." + spawn.m_maxAltitude;
            }

            // Tilt is checked through the normal's y: a max tilt of 60 degrees needs normal.y of
            // at least cos 60 = 0.5, and a min tilt of 0 allows up to 1.
            if (normal.y < Mathf.Cos(Mathf.Deg2Rad * spawn.m_maxTilt) || normal.y > Mathf.Cos(Mathf.Deg2Rad * spawn.m_minTilt))
            {
                return "slope outside " + spawn.m_minTilt + ".." + spawn.m_maxTilt + " deg";
            }

            // Both bounds at 0 mean no limit, which is what RelaxConditions sets.
            if (spawn.m_minDistanceFromCenter > 0f || spawn.m_maxDistanceFromCenter > 0f)
            {
                float distanceFromCenter = Utils.LengthXZ(point);
                if ((spawn.m_minDistanceFromCenter > 0f && distanceFromCenter < spawn.m_minDistanceFromCenter) ||
                    (spawn.m_maxDistanceFromCenter > 0f && distanceFromCenter > spawn.m_maxDistanceFromCenter))
                {
                    return "distance from world center outside " + spawn.m_minDistanceFromCenter + ".." + spawn.m_maxDistanceFromCenter;
                }
            }

            // Same 40 m fallback as TryAddCreature uses for its log.
            float minRadius = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f;

            if (!spawn.m_canSpawnCloseToPlayer && Player.IsPlayerInRange(point, minRadius))
            {
                return "too close to a player";
            }

            if (!spawn.m_insidePlayerBase &&
                EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase, 0f) != null)
            {
                return "inside a player base";
            }

            // Depth is only checked when min and max differ; equal values switch the check off.
            if (spawn.m_minOceanDepth != spawn.m_maxOceanDepth && hmap != null)
            {
                float depth = hmap.GetOceanDepth(point);
                if (depth < spawn.m_minOceanDepth || depth > spawn.m_maxOceanDepth)
                {
                    return "ocean depth outside " + spawn.m_minOceanDepth + ".." + spawn.m_maxOceanDepth;
                }
            }

            // Null means the point passes every check mirrored here.
            return null;
        }

        /// <summary>An enabled entry of the kind in the spawner's lists, preferring one whose spawn
        /// conditions are met (the first one, if 'Ignore Spawn Conditions' is on).</summary>
        private static SpawnSystem.SpawnData FindEntry(SpawnSystem spawnSystem, Kind kind)
        {
            // With ignore on, the first enabled entry of the kind is taken, because the clone's
            // conditions are relaxed anyway. Otherwise the first entry whose conditions hold wins,
            // and the first entry seen is the fallback, whose unmet conditions then show in
            // TryAddCreature's log.
            bool ignore = kind.IgnoreConditions != null && kind.IgnoreConditions.Value;

            SpawnSystem.SpawnData fallback = null;

            foreach (SpawnSystemList list in spawnSystem.m_spawnLists)
            {
                if (list == null)
                {
                    continue;
                }

                foreach (SpawnSystem.SpawnData candidate in list.m_spawners)
                {
                    if (candidate == null || !candidate.m_enabled || KindOf(candidate.m_prefab) != kind)
                    {
                        continue;
                    }

                    if (ignore || ConditionsMet(candidate))
                    {
                        return candidate;
                    }

                    if (fallback == null)
                    {
                        fallback = candidate;
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// The same key, weather and day/night tests that TryAddCreature applies to the clone; an
        /// empty key or an empty weather list means no requirement.
        /// </summary>
        private static bool ConditionsMet(SpawnSystem.SpawnData spawn)
        {
            return (string.IsNullOrEmpty(spawn.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(spawn.m_requiredGlobalKey)) &&
                   (spawn.m_requiredEnvironments.Count == 0 || EnvMan.instance.IsEnvironment(spawn.m_requiredEnvironments)) &&
                   (spawn.m_spawnAtDay || !EnvMan.IsDay()) && (spawn.m_spawnAtNight || !EnvMan.IsNight());
        }

        /// <summary>
        /// Every extra attempt goes through here, so each outcome is logged with the drinker's name
        /// and biome.
        /// </summary>
        private static void LogAttempt(Player drinker, Kind kind, Heightmap.Biome biome, string outcome)
        {
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo("[RanEmbrace] Extra " + kind.Name + " attempt for " + drinker.GetPlayerName() +
                " (biome " + biome + "): " + outcome);
        }

        /// <summary>
        /// Shared by all callers; once set, later exceptions from any of them are swallowed without
        /// a log.
        /// </summary>
        private static bool _errorReported;

        /// <summary>The callers run all the time: only the first exception is logged.</summary>
        private static void ReportError(Exception ex)
        {
            if (!_errorReported)
            {
                _errorReported = true;
                ValheimCuisinePlugin.ValheimCuisineLogger.LogError(
                    "[RanEmbrace] Serpent spawning failed (reported once): " + ex);
            }
        }
    }
}
