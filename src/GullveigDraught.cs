/*
 * Runs a potion effect entirely from the local drinker's client. Each effect manager update
 * publishes the effect into the player's ZDO, lazily opens a Session and fires lure ticks that
 * pick a weighted group and creature and spawn it tagged with the drinker's ID. A creature's death
 * is reported by the client that owns it through a routed RPC to the drinker's client, which turns
 * it into coins and valuables and books the amount against a per-biome budget saved in the
 * player's custom data. The effect-stop and death hooks take the tithe at most once per session
 * and then clear the session and saved budgets. Until Init binds the synced settings, every
 * setting read falls back to its default, and kills are only paid once RegisterRpc has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using static ValheimCuisine.ValheimCuisinePlugin;

namespace ValheimCuisine
{
    /// Gullveig's Draught of Greed.
    ///
    /// Wealth: the listed valuables and the coins in the drinker's inventory, in coin-equivalents (value x amount), capped. Only those items count as wealth and only those can be lost to the tithe; everything else in the bag is left alone.
    ///
    /// Lure: while carried wealth is at least the activation wealth, creatures of an eligible group (minimum wealth, world key, biomes) are spawned around the drinker every tick and hunt them. Richer drinkers get more creatures, and the creatures gain stars.
    ///
    /// Payout: a creature killed by the drinker under the effect drops coins and sometimes valuables. The amount follows the creature's base health and level, is lower for lured creatures and repeated kills, and is limited by a budget per biome.
    ///
    /// Tithe: when the effect ends, a share of the carried coins is destroyed, plus a chance for each other carried valuable. If the drinker dies under the effect, the same tithe is taken before the items go to the tombstone.
    internal static class GullveigDraught
    {
        /// <summary>
        /// Name of the status effect; its stable hash EffectHash is what every presence check
        /// compares against.
        /// </summary>
        internal const string EffectName = "VC_GullveigDraughtEffect";

        // Routed RPC: the killed creature's owner -> the drinker's client
        // (package: creature prefab name, base max health, level, lured, position).
        private const string RpcKill = "VC_GullveigKill";

        // Client-side memory of the biome budgets already used, kept in the player's custom data.
        private const string CustomDataKey = "VC_GullveigSpent";

        /// <summary>
        /// Prefix on every log line from this class, so its messages can be filtered.
        /// </summary>
        private const string LogTag = "[Gullveig] ";
        /// <summary>
        /// Seconds between possible ZDO writes of the active flag in Publish; other clients can see
        /// a change up to this much later.
        /// </summary>
        private const float PublishInterval = 1f;
        /// <summary>
        /// Grace before the first lure tick; with a 45 s tick the timer starts at 30, so the first
        /// tick comes 15 s after the session opens.
        /// </summary>
        private const float FirstTickDelay = 15f;
        /// <summary>
        /// Random points FindSpawnPoint tries for one creature before that creature is given up for
        /// the current tick.
        /// </summary>
        private const int PlacementTries = 14;

        /// <summary>
        /// Upper bound on passes in Roll; the last pass puts the whole remainder into coins.
        /// </summary>
        private const int MaxPayoutRolls = 8;

        /// <summary>
        /// Config section names; each setting bound in Init goes under one of these.
        /// </summary>
        private const string SectionGeneral = "Gullveig Draught of Greed";
        private const string SectionWealth = "Gullveig Draught of Greed - Wealth";
        private const string SectionLure = "Gullveig Draught of Greed - Lure";
        private const string SectionGroups = "Gullveig Draught of Greed - Lure Groups";
        private const string SectionPayout = "Gullveig Draught of Greed - Payout";
        private const string SectionTithe = "Gullveig Draught of Greed - Tithe";

        /// <summary>
        /// Stable hashes give the same number on every client, so they can key shared ZDO values
        /// and identify the status effect.
        /// </summary>
        private static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectName);
        /// <summary>
        /// ZDO bool key, true while the owning player has the effect; IsDrinker reads it for
        /// players other than the local one.
        /// </summary>
        private static readonly int KeyActive = StringExtensionMethods.GetStableHashCode("VC_GullveigActive");
        /// <summary>
        /// ZDO long key on lured creatures holding the drinker's player ID; an absent value reads
        /// as 0 and means not lured.
        /// </summary>
        private static readonly int KeyLure = StringExtensionMethods.GetStableHashCode("VC_GullveigLure");

        /// <summary>
        /// Prefabs listed here are placed in deep ocean water instead of on dry ground; the lookup
        /// ignores case.
        /// </summary>
        private static readonly HashSet<string> WaterPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Serpent",
            "BonemawSerpent",
        };

        // --- Configuration ---

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// All settings are read through V, so code reached before Init uses the literal defaults
        /// passed at each call.
        /// </summary>
        private static ConfigEntry<bool> _noSneak;

        private static ConfigEntry<float> _wealthCap;
        private static ConfigEntry<string> _wealthItems;

        private static ConfigEntry<bool> _lureEnabled;
        private static ConfigEntry<float> _minActivationWealth;
        private static ConfigEntry<float> _lureTickSeconds;
        private static ConfigEntry<int> _spawnPerTick;
        private static ConfigEntry<int> _spawnPerTickTop;
        private static ConfigEntry<float> _topTierWealth;
        private static ConfigEntry<int> _aliveCap;
        private static ConfigEntry<int> _aliveCapTop;
        private static ConfigEntry<float> _fadeSpan;
        private static ConfigEntry<float> _fadeFloor;
        private static ConfigEntry<float> _starStep;
        private static ConfigEntry<int> _starCap;
        private static ConfigEntry<float> _spawnDistanceMin;
        private static ConfigEntry<float> _spawnDistanceMax;
        private static ConfigEntry<float> _bossSuppressRadius;

        /// <summary>
        /// Raw text of additional lure groups, parsed in GetGroups after the default entries.
        /// </summary>
        private static ConfigEntry<string> _extraGroups;
        /// <summary>
        /// One config entry per default group, keyed by its display name; filled once in Init and
        /// read in this order by GetGroups.
        /// </summary>
        private static readonly List<KeyValuePair<string, ConfigEntry<string>>> GroupEntries = new List<KeyValuePair<string, ConfigEntry<string>>>();

        // Default lure groups, one config entry each; tune them in the config file.
        private const string GroupFormat = "Format: MinWealth | WorldKey ('none' = no key) | Biomes (separated by /) | Weight (0 = group off) | FadesWithWealth (yes/no) | MinStars | Creature:weight, Creature:weight ... (creature = prefab name; a prefab that does not exist is skipped and logged once).";
        /// <summary>
        /// Pairs of entry name and default value; the value holds the seven '|' fields AddGroup
        /// parses, so the trolls need 300 wealth and the KilledTroll key, and start with at least 1
        /// star.
        /// </summary>
        private static readonly string[][] DefaultGroups =
        {
            new[] { "G01 Undead", "100|none|BlackForest/Swamp/Meadows|100|yes|0|Skeleton:20,Skeleton_Poison:20,Ghost:20,Draugr:20,Draugr_Elite:10,Wraith:10" },
            new[] { "G02 Trolls", "300|KilledTroll|BlackForest/Meadows/Swamp/Plains|100|yes|1|Troll:1" },
            new[] { "G03 Serpents", "500|defeated_serpent|Ocean|100|yes|0|Serpent:1" },
            new[] { "G04 Fulings Plains", "1000|none|Plains|100|yes|0|Goblin:30,GoblinArcher:30,GoblinShaman:30,GoblinBrute:10" },
            new[] { "G05 Fulings Pre-Plains", "1000|defeated_goblinking|Meadows/BlackForest/Swamp/Mountain|100|yes|0|Goblin:30,GoblinArcher:30,GoblinShaman:30,GoblinBrute:10" },
            new[] { "G06 Fulings and Berserkers Plains", "1500|none|Plains|100|yes|0|Goblin:20,GoblinArcher:20,GoblinShaman:20,GoblinBrute:40" },
            new[] { "G07 Fulings and Berserkers Pre-Plains", "1500|defeated_goblinking|Meadows/BlackForest/Swamp/Mountain|100|yes|0|Goblin:20,GoblinArcher:20,GoblinShaman:20,GoblinBrute:40" },
            new[] { "G08 Fenrings and Cultists Mountain", "1500|none|Mountain|100|yes|0|Fenring:50,Fenring_Cultist:50" },
            new[] { "G09 Fenrings and Cultists Following", "1500|defeated_dragon|BlackForest/Meadows|100|yes|0|Fenring:50,Fenring_Cultist:50" },
            new[] { "G10 Dvergr Mistlands", "2000|defeated_goblinking|Mistlands/Meadows/BlackForest/Swamp/Mountain/Plains|100|yes|0|Dverger:20,DvergerMage:20,DvergerMageFire:20,DvergerMageIce:20,DvergerMageSupport:20" },
            new[] { "G11 Dvergr Ashlands", "2500|defeated_queen|AshLands|100|yes|0|DvergerAshlands:1" },
            new[] { "G12 Dvergr Deep North", "3500|defeated_fader|DeepNorth|100|yes|0|DvergerDeepNorth:1" },
            new[] { "G13 Charred", "2500|defeated_queen|AshLands|100|yes|0|Charred_Melee:45,Charred_Archer:30,Charred_Twitcher:25" },
            new[] { "G14 Krigens", "3000|defeated_fader|Meadows/BlackForest/Swamp/Mountain/Plains/Mistlands/DeepNorth/Ocean|100|yes|0|Krigen:1" },
            new[] { "G15 Ellakings", "3500|defeated_fader|Meadows/BlackForest/Swamp/Mountain/Plains/Mistlands/DeepNorth/Ocean|100|yes|0|Elaking:1" },
        };

        /// <summary>
        /// Payout settings, read by Pay, Roll and ValuablePool on the drinker's client.
        /// </summary>
        private static ConfigEntry<bool> _payoutEnabled;
        private static ConfigEntry<float> _coinsPerHp;
        private static ConfigEntry<float> _levelBonus;
        private static ConfigEntry<float> _randMin;
        private static ConfigEntry<float> _randMax;
        private static ConfigEntry<float> _luredFactor;
        private static ConfigEntry<float> _repeatPenalty;
        private static ConfigEntry<float> _repeatWindow;
        private static ConfigEntry<float> _coinShare;
        private static ConfigEntry<string> _biomeBudgets;
        private static ConfigEntry<string> _valuableDrops;
        private static ConfigEntry<string> _gemDrops;
        private static ConfigEntry<string> _gemKey;
        private static ConfigEntry<bool> _ignoreNest;

        /// <summary>
        /// Tithe settings, read by ApplyTithe.
        /// </summary>
        private static ConfigEntry<bool> _titheEnabled;
        private static ConfigEntry<float> _titheCoinRate;
        private static ConfigEntry<float> _titheValuableChance;
        private static ConfigEntry<bool> _titheOnDeath;

        /// <summary>
        /// The local drinker's running session, created lazily in OnSEManUpdate and dropped when
        /// the effect stops.
        /// </summary>
        private static Session _session;
        /// <summary>
        /// Player the session belongs to; when the local player object changes, the old session is
        /// discarded.
        /// </summary>
        private static Player _sessionPlayer;
        /// <summary>
        /// Countdown shared by every Publish call, so the ZDO is written at most once per
        /// PublishInterval.
        /// </summary>
        private static float _publishTimer;
        /// <summary>
        /// Set by ReportError after the first exception so that later failures stay silent.
        /// </summary>
        private static bool _errorReported;

        // Valuable token -> item (rebuilt when the ObjectDB changes).
        private static ObjectDB _itemsDb;
        /// <summary>
        /// Item count seen at the last token map build; a different count forces FindItem to
        /// rebuild.
        /// </summary>
        private static int _itemsCount;
        /// <summary>
        /// Token (lowercased shared name without its $item_ or $ prefix) to item data; when several
        /// prefabs share a token, the first one wins.
        /// </summary>
        private static Dictionary<string, ItemInfo> _items = new Dictionary<string, ItemInfo>();

        /// <summary>
        /// Binds every setting once, each synced with the server; the rest of the class reads them
        /// through V.
        /// </summary>
        internal static void Init(ConfigFile config, ConfigSync configSync)
        {
            // A second call returns here, so GroupEntries is not filled twice and no entry is
            // bound again.
            if (_enabled != null) return;

            // Local helper so every binding goes through BindSynced, with an optional acceptable
            // range.
            ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
                => BindSynced(config, configSync, section, key, value, new ConfigDescription(description, range));

            _enabled = Bind(SectionGeneral, "Enabled", true,
                "If false, Gullveig's Draught has no gameplay effect (it can still be drunk).");
            _noSneak = Bind(SectionGeneral, "No Sneaking", true,
                "While the effect is active the drinker cannot crouch, so creatures notice them like any other player (the game only gives a stealth bonus to a crouching player).");

            _wealthCap = Bind(SectionWealth, "Wealth Cap", 20000f,
                "Counted wealth is capped here so huge hoards cannot create unlimited pressure or lag. In coin-equivalents (the item's value x amount).",
                new AcceptableValueRange<float>(100f, 1000000f));
            _wealthItems = Bind(SectionWealth, "Wealth Items", "coins,amber,amberpearl,ruby,silvernecklace,gemstone_blue,gemstone_green,gemstone_red,ancientgemstone_black,ancientgemstone_green,ancientgemstone_orange,ancientgemstone_purple",
                "Comma-separated item names (lowercase, no $item_ prefix) that count as wealth and that the tithe can take. Only these count, never everything that has a value. Add items from other mods here.");

            _lureEnabled = Bind(SectionLure, "Lure Enabled", true,
                "If false, carried wealth lures nothing (the potion still pays out and takes its tithe).");
            _minActivationWealth = Bind(SectionLure, "Min Activation Wealth", 100f,
                "Below this wealth nothing is lured.", new AcceptableValueRange<float>(0f, 100000f));
            _lureTickSeconds = Bind(SectionLure, "Lure Tick Seconds", 45f,
                "Seconds between lure ticks.", new AcceptableValueRange<float>(5f, 600f));
            _spawnPerTick = Bind(SectionLure, "Spawn Per Tick", 2,
                "Creatures created per tick below the top tier wealth (never more than the alive cap allows).",
                new AcceptableValueRange<int>(1, 10));
            _spawnPerTickTop = Bind(SectionLure, "Spawn Per Tick Top Tier", 3,
                "Creatures created per tick at the top tier wealth.", new AcceptableValueRange<int>(1, 10));
            _topTierWealth = Bind(SectionLure, "Top Tier Wealth", 2000f,
                "Wealth from which the top tier spawn count and alive cap apply.", new AcceptableValueRange<float>(0f, 1000000f));
            _aliveCap = Bind(SectionLure, "Alive Cap", 2,
                "Most lured creatures alive per drinker below the top tier wealth.", new AcceptableValueRange<int>(1, 20));
            _aliveCapTop = Bind(SectionLure, "Alive Cap Top Tier", 3,
                "Most lured creatures alive per drinker at the top tier wealth.", new AcceptableValueRange<int>(1, 20));
            _fadeSpan = Bind(SectionLure, "Fade Span", 3000f,
                "A group that fades loses weight as the wealth rises above its minimum, down to the fade floor after this much extra wealth. Weaker groups give way to stronger ones.",
                new AcceptableValueRange<float>(1f, 1000000f));
            _fadeFloor = Bind(SectionLure, "Fade Floor", 0.1f,
                "A faded group keeps at least this share of its weight, so it is still picked if it is the only eligible group (0.1 = 10%).",
                new AcceptableValueRange<float>(0f, 1f));
            _starStep = Bind(SectionLure, "Star Step", 500f,
                "Each time the wealth passes a group's minimum by this much, the lured creatures of that group gain one star.",
                new AcceptableValueRange<float>(1f, 1000000f));
            _starCap = Bind(SectionLure, "Star Cap", 2,
                "Most stars a lured creature can get.", new AcceptableValueRange<int>(0, 5));
            _spawnDistanceMin = Bind(SectionLure, "Spawn Distance Min", 25f,
                "Lured creatures appear at least this many meters from the drinker.", new AcceptableValueRange<float>(5f, 100f));
            _spawnDistanceMax = Bind(SectionLure, "Spawn Distance Max", 45f,
                "Lured creatures appear at most this many meters from the drinker.", new AcceptableValueRange<float>(10f, 150f));
            _bossSuppressRadius = Bind(SectionLure, "Boss Suppress Radius", 100f,
                "No lure spawns while a boss is alive within this many meters of the drinker. 0 = never suppress.", new AcceptableValueRange<float>(0f, 1000f));

            // Each default group gets its own entry named after the group, so a single group can
            // be edited or switched off with weight 0.
            foreach (string[] group in DefaultGroups)
                GroupEntries.Add(new KeyValuePair<string, ConfigEntry<string>>(group[0], Bind(SectionGroups, group[0], group[1], GroupFormat + " The weight is relative to the other groups that are eligible at the same time.")));
            // Extra groups carry the name as a leading eighth field, since they have no entry key
            // to hold it.
            _extraGroups = Bind(SectionGroups, "Extra Groups", "",
                "More groups, separated by ';', each as 'Name|MinWealth|WorldKey|Biomes|Weight|FadesWithWealth|MinStars|Creatures'. " + GroupFormat);

            _payoutEnabled = Bind(SectionPayout, "Payout Enabled", true,
                "If false, creatures killed under the effect pay nothing extra.");
            _coinsPerHp = Bind(SectionPayout, "Coins Per HP", 0.25f,
                "Base payout per point of the creature's BASE max health (the health before stars), in coin-equivalents. Tune against Haldor's prices.",
                new AcceptableValueRange<float>(0f, 100f));
            _levelBonus = Bind(SectionPayout, "Level Bonus", 0.5f,
                "Payout multiplier gained per level above 1 (a 2-star creature is level 3): 1 + this x (level - 1).",
                new AcceptableValueRange<float>(0f, 10f));
            _randMin = Bind(SectionPayout, "Random Min", 0.5f,
                "Lower bound of the random payout factor.", new AcceptableValueRange<float>(0f, 10f));
            _randMax = Bind(SectionPayout, "Random Max", 1.5f,
                "Upper bound of the random payout factor.", new AcceptableValueRange<float>(0f, 10f));
            _luredFactor = Bind(SectionPayout, "Lured Payout Factor", 0.5f,
                "Creatures the lure created pay at this reduced rate (0.5 = half).", new AcceptableValueRange<float>(0f, 1f));
            _repeatPenalty = Bind(SectionPayout, "Repeat Kill Penalty", 0.2f,
                "Payout lost per earlier kill of the same prefab inside the window (0.2 = 20% less for each).",
                new AcceptableValueRange<float>(0f, 1f));
            _repeatWindow = Bind(SectionPayout, "Repeat Window Seconds", 300f,
                "How long a kill counts for the repeat penalty.", new AcceptableValueRange<float>(1f, 3600f));
            _coinShare = Bind(SectionPayout, "Coin Share Of Drops", 0.7f,
                "Share of payout rolls spent as coins; the rest may become a valuable if its value fits what is left of the payout (0.7 = 70%).",
                new AcceptableValueRange<float>(0f, 1f));
            _biomeBudgets = Bind(SectionPayout, "Biome Budgets", "Meadows:150,BlackForest:400,Swamp:600,Mountain:900,Plains:1500,Mistlands:2500,AshLands:4000,DeepNorth:5000,Ocean:600",
                "The most one potion can pay out in each biome (where the creature died), in coin-equivalents. This stops farming one easy spot for the whole duration. A biome that is not listed pays nothing. These numbers are placeholders.");
            _valuableDrops = Bind(SectionPayout, "Valuable Drops", "amber,amberpearl,ruby,silvernecklace",
                "Item names (lowercase, no $item_ prefix) a payout can contain besides coins, if their value fits what is left.");
            _gemDrops = Bind(SectionPayout, "End-game Valuable Drops", "gemstone_blue,gemstone_green,gemstone_red,ancientgemstone_black,ancientgemstone_green,ancientgemstone_orange,ancientgemstone_purple",
                "Valuables that only join the pool once the world key below is set (the 1.0 end-game gems).");
            _gemKey = Bind(SectionPayout, "End-game Valuable Key", "defeated_fader",
                "The world key that unlocks the end-game valuables above.");
            _ignoreNest = Bind(SectionPayout, "Ignore Nest Creatures", true,
                "No payout for creatures a spawn area keeps on patrol around itself (greydwarf nests, draugr eggs ...), which would make them a farm.");

            _titheEnabled = Bind(SectionTithe, "Tithe Enabled", true,
                "If false, nothing is taken when the effect ends.");
            _titheCoinRate = Bind(SectionTithe, "Tithe Coin Rate", 0.1f,
                "Share of the carried coins destroyed when the effect ends (0.1 = 10%, rounded down). A hard sink: nothing is converted.",
                new AcceptableValueRange<float>(0f, 1f));
            _titheValuableChance = Bind(SectionTithe, "Tithe Valuable Chance", 0.25f,
                "Chance that each other carried valuable on the wealth list is taken, rolled per item (four rubies = four rolls).",
                new AcceptableValueRange<float>(0f, 1f));
            _titheOnDeath = Bind(SectionTithe, "Tithe On Death", true,
                "If true, dying under the effect also takes the tithe, right before the items go to the tombstone. If false, dying avoids it.");
        }

        private static ConfigEntry<T> BindSynced<T>(ConfigFile config, ConfigSync configSync, string section,
            string key, T defaultValue, ConfigDescription description)
        {
            // Marks the entry as synced and registers it with the server sync.
            ConfigDescription marked = new ConfigDescription(description.Description + " [Synced with Server]",
                description.AcceptableValues, description.Tags);
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, marked);
            configSync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// Reads a setting, or the fallback when Init has not bound it yet; the four overloads
        /// cover the setting types used here.
        /// </summary>
        private static float V(ConfigEntry<float> entry, float fallback) => entry != null ? entry.Value : fallback;
        private static int V(ConfigEntry<int> entry, int fallback) => entry != null ? entry.Value : fallback;
        private static bool V(ConfigEntry<bool> entry, bool fallback) => entry != null ? entry.Value : fallback;
        private static string V(ConfigEntry<string> entry, string fallback) => entry != null ? entry.Value : fallback;

        // --- Effect presence ---

        private static bool IsDrinker(Player player)
        {
            // Null is never a drinker.
            if (player == null) return false;
            // The local player is checked directly on its effect manager; for anyone else only the
            // flag written by Publish is visible, up to PublishInterval late.
            if (player == Player.m_localPlayer)
            {
                SEMan seman = player.GetSEMan();
                return seman != null && seman.HaveStatusEffect(EffectHash);
            }

            // A missing or invalid network view yields no ZDO, and the player then counts as not
            // drinking.
            ZNetView view = player.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && zdo.GetBool(KeyActive, false);
        }

        private static bool LocalHasEffect(out Player player)
        {
            // Unlike IsDrinker, this only looks at the local player, because payouts are handled
            // on the drinker's own client.
            player = Player.m_localPlayer;
            if (player == null) return false;
            SEMan seman = player.GetSEMan();
            return seman != null && seman.HaveStatusEffect(EffectHash);
        }

        // Mirrors the effect into the player's zdo at most once per interval, so other clients can tell that this player is a drinker.
        private static void Publish(ZDO zdo, bool active, float dt)
        {
            // The timer runs down on every call, so a change is only written once the timer
            // reaches zero; an effect that starts right after a write shows up to one second late.
            _publishTimer -= dt;
            if (_publishTimer > 0f) return;
            _publishTimer = PublishInterval;
            // Only the ZDO owner writes, and an unchanged value is not written again.
            if (zdo == null || !zdo.IsOwner() || zdo.GetBool(KeyActive, false) == active) return;
            zdo.Set(KeyActive, active);
        }

        // Called on every effect manager update; only the local player's effect drives the session and the lure ticks.
        internal static void OnSEManUpdate(SEMan seman, ZDO zdo, float dt)
        {
            // Effect managers of other characters also call here and return at once, so only the
            // local player can have a session.
            Player player = Player.m_localPlayer;
            if (player == null || seman.m_character != player) return;
            try
            {
                // Publish runs before the active check, so the flag is also cleared after the
                // effect ends.
                bool active = seman.HaveStatusEffect(EffectHash);
                Publish(zdo, active, dt);

                // With the effect absent or the feature off, no session is opened and no lure
                // timer runs.
                if (!active || !V(_enabled, true)) return;

                // A session bound to an older player object is dropped, so a fresh one is built
                // with the saved budgets of the current player.
                if (_session != null && _sessionPlayer != player)
                    _session = null;
                Session session = _session ?? (_session = StartSession(player));

                // Frame time accumulates; once it reaches the tick length the timer restarts from
                // zero, dropping any overshoot.
                session.TickTimer += dt;
                // The same 5 s floor as the config range also applies to a synced value.
                float tickSeconds = Math.Max(5f, V(_lureTickSeconds, 45f));
                if (session.TickTimer >= tickSeconds)
                {
                    session.TickTimer = 0f;
                    LureTick(player, session);
                }
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        private static Session StartSession(Player player)
        {
            Session session = new Session();
            _sessionPlayer = player;
            float tickSeconds = Math.Max(5f, V(_lureTickSeconds, 45f));
            // The first tick is due FirstTickDelay seconds after start, or after one full tick
            // when the tick is shorter than that delay (a 10 s tick starts at 0 and fires after 10
            // s).
            session.TickTimer = Math.Max(0f, tickSeconds - FirstTickDelay);

            // Biome budgets already used by this drinker survive a relog.
            if (player.m_customData.TryGetValue(CustomDataKey, out string raw) && !string.IsNullOrEmpty(raw))
            {
                // The saved text is 'Biome=amount' pairs joined by ';', as SaveSpent writes it;
                // malformed pairs and unknown biome names are skipped.
                foreach (string pair in raw.Split(';'))
                {
                    string[] parts = pair.Split('=');
                    if (parts.Length == 2 && Enum.TryParse(parts[0], out Heightmap.Biome biome)
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                        session.Spent[biome] = amount;
                }
            }

            Log($"effect active for {player.GetPlayerName()}: wealth {CountWealth(player):0}, first lure tick in {Math.Max(0f, tickSeconds - session.TickTimer):0} s, spent so far {session.Spent.Count} biome(s).");
            return session;
        }

        private static void SaveSpent(Player player, Session session)
        {
            // Rewrites the whole map each time, with invariant-culture numbers of up to two
            // decimals, so StartSession parses it back the same way on any locale.
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<Heightmap.Biome, float> pair in session.Spent)
            {
                builder.Append(builder.Length > 0 ? ";" : "")
                    .Append(pair.Key).Append('=')
                    .Append(pair.Value.ToString("0.##", CultureInfo.InvariantCulture));
            }
            // Kept in the player's custom data, which the game saves with the character, so a new
            // session can restore the budgets.
            player.m_customData[CustomDataKey] = builder.ToString();
        }

        // The effect ended: the tithe is taken (so a timed drink cannot be avoided by just waiting for the duration) and the session is closed.
        internal static void OnEffectStopped(StatusEffect effect)
        {
            // Other effects, and this effect on any character but the local player, are ignored.
            if (effect.NameHash() != EffectHash) return;

            Player player = Player.m_localPlayer;
            if (player == null || effect.m_character != player) return;
            try
            {
                Session session = _session;
                // TitheDone stops a second tithe when death already took one; with no session open
                // nothing is taken.
                if (session != null && !session.TitheDone)
                {
                    session.TitheDone = true;
                    ApplyTithe(player, "the effect ended");
                }
                // Clearing the session and the saved budgets means the next drink starts with full
                // biome budgets.
                _session = null;
                _sessionPlayer = null;
                player.m_customData.Remove(CustomDataKey);
                Log($"effect ended for {player.GetPlayerName()}.");
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        // The drinker died under the effect. The held items go to the tombstone afterwards, so the tithe is taken first, through the normal inventory path.
        internal static void OnPlayerDeath(Player player)
        {
            // Only the local player's own death matters, and only while the tithe on death is
            // enabled.
            if (player != Player.m_localPlayer || !V(_titheOnDeath, true)) return;
            try
            {
                Session session = _session;
                // The effect must still be present on the effect manager at the moment of death.
                if (session != null && !session.TitheDone && player.GetSEMan().HaveStatusEffect(EffectHash))
                {
                    // Marking it done first means a later effect-stop call for the same session
                    // takes no second tithe.
                    session.TitheDone = true;
                    ApplyTithe(player, "the drinker died");
                }
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        // --- Wealth ---

        private static List<ItemDrop.ItemData> CarriedItems(Player player)
        {
            // Returns a copy, so ApplyTithe can remove items from the inventory while it walks the
            // list; a missing inventory gives an empty list.
            Inventory inventory = player.GetInventory();
            return inventory != null ? new List<ItemDrop.ItemData>(inventory.GetAllItems()) : new List<ItemDrop.ItemData>();
        }

        private static string TokenOf(string sharedName)
        {
            // Example: '$item_coins' becomes 'coins' and '$Amber' becomes 'amber'; null becomes
            // the empty token.
            string name = sharedName ?? "";
            if (name.StartsWith("$item_", StringComparison.Ordinal))
                name = name.Substring(6);
            else if (name.StartsWith("$", StringComparison.Ordinal))
                name = name.Substring(1);
            return name.ToLowerInvariant();
        }

        /// <summary>
        /// Holds one parsed comma list together with the raw text it was built from, so the set is
        /// only rebuilt when that text changes.
        /// </summary>
        private sealed class TokenCache
        {
            internal string Raw = "\0";
            internal HashSet<string> Set = new HashSet<string>();
        }
        /// <summary>
        /// One cache per list setting, so reading different lists in turn does not force rebuilds.
        /// </summary>
        private static readonly TokenCache WealthCache = new TokenCache();
        private static readonly TokenCache ValuableCache = new TokenCache();
        private static readonly TokenCache GemCache = new TokenCache();

        private static HashSet<string> Tokens(ConfigEntry<string> entry, TokenCache cache)
        {
            // Tokens are trimmed and lowercased and empty ones dropped, so 'Coins, ,ruby' gives
            // {coins, ruby}; duplicates collapse in the set.
            string raw = entry != null ? entry.Value : "";
            if (!string.Equals(raw, cache.Raw, StringComparison.Ordinal))
            {
                cache.Raw = raw;
                cache.Set = new HashSet<string>(raw.Split(',').Select(token => token.Trim().ToLowerInvariant()).Where(token => token.Length > 0));
            }
            return cache.Set;
        }

        // Sums the value of the listed wealth items in the player's inventory, capped.
        internal static float CountWealth(Player player)
        {
            // Example: 50 coins of value 1 and 2 rubies, if a ruby's value were 20, count 50 + 40
            // = 90; items not on the list add nothing, whatever their value.
            HashSet<string> wealthList = Tokens(_wealthItems, WealthCache);
            float value = 0f;
            foreach (ItemDrop.ItemData item in CarriedItems(player))
            {
                if (item?.m_shared == null || !wealthList.Contains(TokenOf(item.m_shared.m_name))) continue;
                value += item.m_shared.m_value * item.m_stack;
            }
            // The cap applies to the total, not to each item.
            return Math.Min(value, V(_wealthCap, 20000f));
        }

        // --- Lure ---

        // The groups are cached by the whole configuration text, so a server sync or a config edit rebuilds them.
        private static string _groupsSignature = "\0";
        /// <summary>
        /// Last parsed groups, returned unchanged while the signature text stays the same.
        /// </summary>
        private static List<Group> _groups = new List<Group>();
        private static List<Group> GetGroups()
        {
            // The signature joins every default entry and the extra text; comparing it on each
            // call catches any edit or server sync.
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, ConfigEntry<string>> row in GroupEntries)
                builder.Append(row.Key).Append('=').Append(row.Value.Value).Append('\n');
            builder.Append(V(_extraGroups, ""));
            string signature = builder.ToString();
            if (signature == _groupsSignature) return _groups;
            _groupsSignature = signature;

            List<Group> groups = new List<Group>();
            foreach (KeyValuePair<string, ConfigEntry<string>> row in GroupEntries)
                AddGroup(groups, row.Key, row.Value.Value);
            // Each ';' part is 'Name|' followed by the seven group fields; a part with nothing
            // before its first '|' is dropped without a warning.
            foreach (string part in V(_extraGroups, "").Split(';'))
            {
                int split = part.IndexOf('|');
                if (split > 0) AddGroup(groups, part.Substring(0, split).Trim(), part.Substring(split + 1));
            }
            _groups = groups;
            Log($"{groups.Count} lure group(s) loaded from the config.");
            return groups;
        }

        private static void AddGroup(List<Group> groups, string name, string raw)
        {
            // A blank entry quietly removes a default group; any other malformed entry is logged
            // and skipped.
            if (string.IsNullOrWhiteSpace(raw)) return;
            string[] parts = raw.Split('|');
            if (parts.Length != 7)
            {
                LogWarning($"lure group '{name}' ignored: it needs 7 fields separated by '|' but has {parts.Length}.");
                return;
            }
            // Field order: 0 minimum wealth, 1 world key, 2 biomes, 3 weight, 4 fades, 5 minimum
            // stars, 6 creature list.
            Group group = new Group { Name = name, Key = parts[1].Trim() };
            // 'none' in any letter case means no key, which KeyOk treats as always met.
            if (string.Equals(group.Key, "none", StringComparison.OrdinalIgnoreCase)) group.Key = "";

            // Numbers are parsed with the invariant culture, so '0.5' works on any locale and
            // '0,5' fails.
            if (!TryFloat(parts[0], out group.MinWealth) || !TryFloat(parts[3], out group.Weight)
                || !int.TryParse(parts[5].Trim(), out group.MinStars))
            {
                LogWarning($"lure group '{name}' ignored: its minimum wealth, weight or minimum stars is not a number.");
                return;
            }
            group.Biomes = ParseBiomes(parts[2]);
            if (group.Biomes == 0)
            {
                LogWarning($"lure group '{name}' ignored: no biome in '{parts[2].Trim()}' is known (Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean).");
                return;
            }
            // Only 'yes', 'true' or '1' turn fading on; anything else, including a typo, keeps the
            // group at full weight.
            string fade = parts[4].Trim().ToLowerInvariant();
            group.Fades = fade == "yes" || fade == "true" || fade == "1";

            foreach (string entry in parts[6].Split(','))
            {
                string creature = entry.Trim();
                if (creature.Length == 0) continue;
                // 'Troll:3' gives prefab Troll with weight 3; a bare 'Troll' gets weight 1, and so
                // does an unparsable weight.
                int colon = creature.IndexOf(':');
                string prefab = colon > 0 ? creature.Substring(0, colon).Trim() : creature;
                float weight = 1f;
                if (colon > 0 && !TryFloat(creature.Substring(colon + 1), out weight))
                {
                    LogWarning($"lure group '{name}': the weight of '{prefab}' is not a number, 1 is used.");
                    weight = 1f;
                }
                // A weight of 0 or less drops the creature, which switches off one member of a
                // group.
                if (weight > 0f)
                    group.Creatures.Add(new CreatureEntry { Prefab = prefab, Hash = StringExtensionMethods.GetStableHashCode(prefab), Weight = weight });
            }
            if (group.Creatures.Count == 0)
            {
                LogWarning($"lure group '{name}' ignored: it has no creature.");
                return;
            }
            groups.Add(group);
        }

        private static bool TryFloat(string text, out float value)
            => float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static Heightmap.Biome ParseBiomes(string text)
        {
            // Separators are '/' or ','; spaces, underscores and dashes are removed and case is
            // ignored, so 'Black Forest' and 'black_forest' both match, while unknown names add
            // nothing.
            Heightmap.Biome biomes = 0;
            foreach (string raw in text.Split('/', ','))
            {
                string name = raw.Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
                switch (name)
                {
                    case "meadows": biomes |= Heightmap.Biome.Meadows; break;
                    case "swamp": biomes |= Heightmap.Biome.Swamp; break;
                    case "mountain":
                    case "mountains": biomes |= Heightmap.Biome.Mountain; break;
                    case "blackforest": biomes |= Heightmap.Biome.BlackForest; break;
                    case "plains": biomes |= Heightmap.Biome.Plains; break;
                    case "mistlands": biomes |= Heightmap.Biome.Mistlands; break;
                    case "ashlands": biomes |= Heightmap.Biome.AshLands; break;
                    case "deepnorth": biomes |= Heightmap.Biome.DeepNorth; break;
                    case "ocean": biomes |= Heightmap.Biome.Ocean; break;
                    // 'all' sets every biome listed above.
                    case "all":
                        biomes |= Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest
                            | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Ocean;
                        break;
                }
            }
            return biomes;
        }

        // No key = always reachable; otherwise the world key must be set.
        private static bool KeyOk(string key) => key.Length == 0 || ZoneSystem.instance.GetGlobalKey(key);

        private static List<Candidate> EligibleGroups(float wealth, Heightmap.Biome biome)
        {
            List<Candidate> candidates = new List<Candidate>();
            // The span is at least 1, so the fade division never divides by zero.
            float span = Math.Max(1f, V(_fadeSpan, 3000f));
            float floor = V(_fadeFloor, 0.1f);
            foreach (Group group in GetGroups())
            {
                // A group needs enough wealth, a biome bit matching the drinker's biome, a
                // positive weight and its world key.
                if (wealth < group.MinWealth || (group.Biomes & biome) == 0 || group.Weight <= 0f || !KeyOk(group.Key)) continue;
                Candidate candidate = new Candidate { Group = group };
                foreach (CreatureEntry creature in group.Creatures)
                {
                    // Creatures whose prefab is missing from the scene are dropped from this
                    // candidate only; the group stays eligible while any creature remains.
                    if (ZNetScene.instance.GetPrefab(creature.Hash) != null) candidate.Creatures.Add(creature);
                    else if (LoggedMissingPrefabs.Add(creature.Prefab))
                        LogWarning($"the creature '{creature.Prefab}' of lure group '{group.Name}' does not exist in this game and is skipped (fix its name in the config).");
                }
                // Example: minimum 100, wealth 1300 and span 3000 give 1 - 1200/3000 = 0.6, so
                // weight 100 becomes 60; from wealth 3100 on the fade would reach 0 and the floor
                // of 0.1 keeps 10.
                float fade = group.Fades ? Math.Max(floor, 1f - (wealth - group.MinWealth) / span) : 1f;
                candidate.Weight = group.Weight * fade;
                if (candidate.Weight > 0f && candidate.Creatures.Count > 0) candidates.Add(candidate);
            }
            return candidates;
        }

        // Missing prefabs are logged once, so a typo in the group config does not spam the log every tick.
        private static readonly HashSet<string> LoggedMissingPrefabs = new HashSet<string>();

        private static Candidate PickGroup(List<Candidate> candidates)
        {
            float total = 0f;
            foreach (Candidate candidate in candidates) total += candidate.Weight;
            // Weighted draw: with weights 60 and 40, a pick up to 60 returns the first and
            // anything higher the second; the final return covers float rounding that leaves the
            // pick just above zero. Callers pass a non-empty list.
            float pick = UnityEngine.Random.Range(0f, total);
            foreach (Candidate candidate in candidates)
            {
                pick -= candidate.Weight;
                if (pick <= 0f) return candidate;
            }
            return candidates[candidates.Count - 1];
        }

        private static CreatureEntry PickCreature(Candidate candidate)
        {
            float total = 0f;
            foreach (CreatureEntry creature in candidate.Creatures) total += creature.Weight;
            // Same weighted draw as PickGroup, over the candidate's existing creatures, which
            // EligibleGroups keeps non-empty.
            float pick = UnityEngine.Random.Range(0f, total);
            foreach (CreatureEntry creature in candidate.Creatures)
            {
                pick -= creature.Weight;
                if (pick <= 0f) return creature;
            }
            return candidate.Creatures[candidate.Creatures.Count - 1];
        }

        private static void LureTick(Player player, Session session)
        {
            // A dead or teleporting drinker, or a world without scene or zone system, skips the
            // tick; the timer was already reset, so the next try is one full tick later.
            if (!V(_lureEnabled, true) || player.IsDead() || player.IsTeleporting() || ZNetScene.instance == null || ZoneSystem.instance == null) return;

            float wealth = CountWealth(player);
            float minWealth = V(_minActivationWealth, 100f);
            if (wealth < minWealth) { Log($"lure tick for {player.GetPlayerName()}: wealth {wealth:0} is below the {minWealth:0} needed, nothing is lured."); return; }

            Vector3 position = player.transform.position;

            float suppressRadius = V(_bossSuppressRadius, 100f);
            if (suppressRadius > 0f && BossNear(position, suppressRadius))
            { Log($"lure tick for {player.GetPlayerName()}: a boss is alive within {suppressRadius:0} m, nothing is lured."); return; }

            // Reaching the top tier switches both the per-tick count and the alive cap at once.
            bool top = wealth >= V(_topTierWealth, 2000f);
            int aliveCap = top ? V(_aliveCapTop, 3) : V(_aliveCap, 2);
            int perTick = top ? V(_spawnPerTickTop, 3) : V(_spawnPerTick, 2);
            int alive = CountAlive(player);
            // Example: top tier with cap 3 and 2 alive gives min(3, 1) = 1 spawn; with more alive
            // than the cap the count is negative and nothing spawns.
            int spawnCount = Math.Min(perTick, aliveCap - alive);
            if (spawnCount <= 0) { Log($"lure tick for {player.GetPlayerName()}: wealth {wealth:0}, {alive} lured creature(s) alive of max {aliveCap}, nothing more is lured."); return; }

            // The biome is read at the drinker's position; FindSpawnPoint separately checks each
            // spawn point against the group's biomes.
            Heightmap.Biome biome = Heightmap.FindBiome(position);
            List<Candidate> candidates = EligibleGroups(wealth, biome);
            if (candidates.Count == 0) { Log($"lure tick for {player.GetPlayerName()}: wealth {wealth:0} in {biome}, but no lure group is eligible here (wealth, world key, biome)."); return; }

            int created = 0;
            StringBuilder log = new StringBuilder();
            for (int i = 0; i < spawnCount; i++)
            {
                Candidate candidate = PickGroup(candidates);
                CreatureEntry creature = PickCreature(candidate);
                // Stars = floor((wealth - group minimum) / step), at least the group's MinStars
                // and at most the star cap. Example: trolls at minimum 300, wealth 1500 and step
                // 500 give floor(2.4) = 2, which a cap of 2 keeps.
                int stars = Math.Min(V(_starCap, 2), Math.Max(candidate.Group.MinStars, (int)Math.Floor((wealth - candidate.Group.MinWealth) / Math.Max(1f, V(_starStep, 500f)))));
                // A failed placement loses that slot until the next tick; it is not retried.
                if (TryCreate(player, candidate.Group, creature, stars, out string reason))
                {
                    created++;
                    log.Append(log.Length > 0 ? ", " : "").Append(creature.Prefab).Append(" (").Append(stars).Append(" star(s), ").Append(candidate.Group.Name).Append(')');
                }
                else Log($"lure tick for {player.GetPlayerName()}: could not place a {creature.Prefab}: {reason}");
            }
            Log($"lure tick for {player.GetPlayerName()}: wealth {wealth:0} in {biome}, {alive} alive of max {aliveCap}, created {created} of {spawnCount}: {log}.");
        }

        private static int CountAlive(Player player)
        {
            // Counts every living character in the game's character list tagged with this
            // drinker's ID, so creatures lured in an earlier session still count toward the cap
            // while they live.
            long playerId = player.GetPlayerID();
            int count = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                ZNetView view = character != null ? character.m_nview : null;
                if (view != null && view.IsValid() && !character.IsDead() && view.GetZDO().GetLong(KeyLure, 0L) == playerId) count++;
            }
            return count;
        }

        // Any boss alive near the drinker: no lure then.
        private static bool BossNear(Vector3 position, float radius)
        {
            // Any boss within the straight-line radius blocks the lure, wherever it came from.
            foreach (Character character in Character.GetAllCharacters())
                if (character != null && character.IsBoss() && !character.IsDead() && Vector3.Distance(character.transform.position, position) < radius)
                    return true;
            return false;
        }

        private static bool TryCreate(Player player, Group group, CreatureEntry creature, int stars, out string reason)
        {
            reason = "";
            GameObject prefab = ZNetScene.instance.GetPrefab(creature.Hash);
            if (prefab == null) { reason = "the prefab does not exist."; return false; }

            bool water = WaterPrefabs.Contains(creature.Prefab);
            if (!FindSpawnPoint(player.transform.position, group, water, out Vector3 point))
            { reason = water ? $"no deep ocean water {V(_spawnDistanceMin, 25f):0}-{V(_spawnDistanceMax, 45f):0} m from the drinker after {PlacementTries} tries." : $"no valid ground {V(_spawnDistanceMin, 25f):0}-{V(_spawnDistanceMax, 45f):0} m from the drinker after {PlacementTries} tries (water, slope, blocked ground or a player base)."; return false; }

            // The creature is instantiated on this client at a random yaw, so the drinker's client
            // creates its network object.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            Character character = instance.GetComponent<Character>();
            BaseAI ai = instance.GetComponent<BaseAI>();
            // Hunting is skipped while the world's passive mobs key is set, so that setting still
            // applies to lured creatures.
            if (ai != null && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
                ai.SetHuntPlayer(true); // hunt the drinker by design
            if (character != null && stars > 0) character.SetLevel(stars + 1); // a fresh creature starts at level 1, 2 stars are level 3
            // The ZDO tag is what CountAlive counts and what OnCreatureDeath reports as lured.
            ZNetView view = character != null ? character.m_nview : instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.GetZDO().Set(KeyLure, player.GetPlayerID());
            return true;
        }

        // A point around the drinker inside the group's biomes: deep ocean for the water creatures, steady dry ground for the rest, never inside a player base.
        private static bool FindSpawnPoint(Vector3 origin, Group group, bool water, out Vector3 point)
        {
            // Distances are clamped so the minimum is at least 5 m and the maximum at least 1 m
            // beyond it, even if the configured maximum is below the minimum.
            float distanceMin = Math.Max(5f, V(_spawnDistanceMin, 25f));
            float distanceMax = Math.Max(distanceMin + 1f, V(_spawnDistanceMax, 45f));
            float waterLevel = ZoneSystem.instance.m_waterLevel;

            for (int i = 0; i < PlacementTries; i++)
            {
                // Random direction on the horizontal plane and a random radius between the bounds.
                Vector3 candidate = origin + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(distanceMin, distanceMax);
                // GetGroundData moves the candidate to the terrain height and reports the biome
                // there.
                ZoneSystem.instance.GetGroundData(ref candidate, out Vector3 normal, out Heightmap.Biome biome, out _, out _);
                if ((group.Biomes & biome) == 0) continue;
                // A negative depth means the ground lies below the water surface.
                float depth = candidate.y - waterLevel;

                if (water)
                {
                    // Water creatures need ocean ground at least 5 m below the surface and are
                    // placed half a meter under it.
                    if (biome != Heightmap.Biome.Ocean || depth > -5f) continue;
                    candidate.y = waterLevel - 0.5f;
                }
                else
                {
                    // Land creatures need ground at least 1 m above the water, a normal whose up
                    // component is at least 0.8 (slopes up to about 37 degrees), unblocked ground
                    // and no lava; the point is then raised half a meter.
                    if (depth < 1f || normal.y < 0.8f || ZoneSystem.instance.IsBlocked(candidate) || ZoneSystem.instance.IsLava(candidate, false)) continue;
                    candidate.y += 0.5f;
                }
                // Points inside any player base area are rejected for both kinds of creature.
                if (EffectArea.IsPointInsideArea(candidate, EffectArea.Type.PlayerBase) != null) continue;
                point = candidate;
                return true;
            }
            // On failure the origin only fills the out parameter; the caller uses just the false
            // result.
            point = origin;
            return false;
        }

        // --- Payout ---

        internal static void OnCreatureDeath(Character creature)
        {
            try
            {
                // Players, disabled payouts and a disabled feature return before any network work.
                if (creature == null || creature.IsPlayer() || !V(_payoutEnabled, true) || !V(_enabled, true)) return;
                ZNetView view = creature.m_nview;
                // Only the client that owns the creature sends the report, so each death produces
                // one RPC.
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                // The payout goes to whoever landed the last hit, and only if that is a player
                // with the effect; for a remote player this comes from the published ZDO flag.
                Player player = (creature.m_lastHit?.GetAttacker()) as Player;
                if (player == null || !IsDrinker(player)) return;
                if (creature.IsTamed() || creature.IsBoss()) return;
                ZDO zdo = view.GetZDO();
                // The patrol flag marks creatures a spawn area keeps nearby; they are excluded
                // while the nest setting is on.
                if (V(_ignoreNest, true) && zdo.GetBool(ZDOVars.s_patrol, false)) return;

                // The write order must match the read order in RPC_Kill: prefab name, base health,
                // level, lured flag, center point.
                ZPackage package = new ZPackage();
                package.Write(Utils.GetPrefabName(creature.gameObject));
                package.Write(creature.GetMaxHealthBase());
                package.Write(creature.GetLevel());
                package.Write(zdo.GetLong(KeyLure, 0L) != 0L);
                package.Write(creature.GetCenterPoint());
                // Sent to the peer that owns the drinker's ZDO, which is the drinker's own client,
                // even when the creature belonged to another client.
                ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), RpcKill, package);
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        internal static void RegisterRpc()
        {
            // Needs ZRoutedRpc to exist; without an instance the call does nothing and no kill is
            // paid.
            ZRoutedRpc.instance?.Register<ZPackage>(RpcKill, RPC_Kill);
        }

        private static void RPC_Kill(long sender, ZPackage package)
        {
            try
            {
                string prefab = package.ReadString();
                float baseHealth = package.ReadSingle();
                int level = package.ReadInt();
                bool lured = package.ReadBool();
                Vector3 position = package.ReadVector3();

                // The receiver checks its own effect and session again, so a report that arrives
                // after the effect ended pays nothing.
                if (!LocalHasEffect(out Player player) || _session == null || !V(_payoutEnabled, true) || !V(_enabled, true)) return;
                // Health and level are clamped to 0..1000000 and 1..10, which bounds what one
                // report can pay.
                Pay(player, _session, prefab, Mathf.Clamp(baseHealth, 0f, 1000000f), Mathf.Clamp(level, 1, 10), lured, position);
            }
            catch (Exception exception)
            {
                ReportError(exception);
            }
        }

        // Coin-equivalent amount: base health x coins per HP x level bonus x luck, reduced for lured creatures and repeated kills, and capped by what is left of the biome budget where the creature died.
        private static void Pay(Player player, Session session, string prefab, float baseHealth, int level, bool lured, Vector3 position)
        {
            // The budget belongs to the biome where the creature died, not to the drinker's
            // position.
            Heightmap.Biome biome = Heightmap.FindBiome(position);
            float budget = BudgetOf(biome);
            session.Spent.TryGetValue(biome, out float spent);
            float remaining = budget - spent;
            // Unlisted biomes have a budget of 0 and always end here.
            if (remaining < 1f) { Log($"{prefab} died in {biome} but the potion's budget there ({budget:0}) is used up, no payout."); return; }

            int hash = StringExtensionMethods.GetStableHashCode(prefab);
            float now = Time.time;
            float window = V(_repeatWindow, 300f);
            // Kills older than the window are pruned before counting, and the current kill is
            // added afterwards, so it only lowers later payouts.
            session.Kills.RemoveAll(k => now - k.Value > window);
            int repeats = session.Kills.Count(k => k.Key == hash);
            session.Kills.Add(new KeyValuePair<int, float>(hash, now));
            // Example: penalty 0.2 with 2 earlier kills of this prefab inside the window gives
            // 0.6; five or more earlier kills give 0.
            float repeatFactor = Math.Max(0f, 1f - V(_repeatPenalty, 0.2f) * repeats);

            float randMin = V(_randMin, 0.5f);
            float randMax = Math.Max(randMin, V(_randMax, 1.5f));
            // Example: base health 200 x 0.25 = 50, and level 3 multiplies by 1 + 0.5 x 2 = 2 for
            // 100, then by a random factor between min and max (max is raised to min if set
            // lower).
            float basePayout = baseHealth * V(_coinsPerHp, 0.25f) * (1f + V(_levelBonus, 0.5f) * (level - 1)) * UnityEngine.Random.Range(randMin, randMax);
            float luredFactor = lured ? V(_luredFactor, 0.5f) : 1f;
            // Continuing with a random factor of 1: lured x 0.5 and one repeat x 0.8 give 40,
            // which is then capped by the remaining budget and floored.
            int value = (int)Math.Floor(Math.Min(basePayout * luredFactor * repeatFactor, remaining));
            if (value < 1) { Log($"{prefab} died in {biome}: payout rounds to nothing (base {basePayout:0.#}, lured x{luredFactor:0.##}, repeat x{repeatFactor:0.##})."); return; }

            ItemInfo coins = FindItem("coins");
            if (coins == null) { Log("no payout: the coins item was not found."); return; }

            // The pool is built for each payout, so the end-game key is checked at every kill.
            List<ItemInfo> pool = ValuablePool();
            int coinsPaid = 0;
            List<ItemInfo> valuables = new List<ItemInfo>();
            Roll(value, pool, ref coinsPaid, valuables);

            // Drop per stack limit, at the spot of the death.
            int coinCount = coinsPaid;
            // Coins drop in stacks no larger than the item's max stack; with a max of 999, 2500
            // coins drop as 999, 999 and 502.
            while (coinCount > 0)
            {
                int amount = Math.Min(coinCount, Math.Max(1, coins.MaxStack));
                DropStack(coins.Prefab, amount, position);
                coinCount -= amount;
            }
            foreach (ItemInfo valuable in valuables)
                DropStack(valuable.Prefab, 1, position);

            // The whole value is booked against the budget, matching what Roll handed out, and
            // saved at once so a later session restores it.
            session.Spent[biome] = spent + value;
            SaveSpent(player, session);
            Log($"{prefab} (level {level}{(lured ? ", lured" : "")}, repeat x{repeatFactor:0.##}) died in {biome}: paid {value} = {coinsPaid} coins" + (valuables.Count > 0 ? " + " + string.Join(", ", valuables.Select(v => v.Token)) : "") + $". Biome budget used {spent + value:0}/{budget:0}.");
        }

        // Splits the value between coins and valuables without overshooting: every valuable fits what is left, and the coins take the exact rest.
        private static void Roll(int value, List<ItemInfo> pool, ref int coins, List<ItemInfo> valuables)
        {
            int left = value;
            float share = V(_coinShare, 0.7f);
            // The loop stops when nothing is left or after MaxPayoutRolls passes.
            for (int roll = 0; left > 0 && roll < MaxPayoutRolls; roll++)
            {
                // Each pass chooses a valuable with chance 1 - share; with share 0.7 that is 30%.
                bool wantsValuable = pool.Count > 0 && UnityEngine.Random.value >= share;
                if (wantsValuable)
                {
                    // Only valuables worth no more than what is left qualify; if none fit, the
                    // pass falls through to coins.
                    List<ItemInfo> fits = pool.Where(item => item.Value <= left).ToList();
                    if (fits.Count > 0)
                    {
                        ItemInfo pick = fits[UnityEngine.Random.Range(0, fits.Count)];
                        valuables.Add(pick);
                        left -= pick.Value;
                        continue;
                    }
                }
                // A coin chunk takes 40-80% of what is left, rounded up and at least 1; 100 left
                // with a factor of 0.55 gives 55. The last pass takes everything.
                int chunk = roll == MaxPayoutRolls - 1 ? left : Math.Max(1, (int)Math.Ceiling(left * UnityEngine.Random.Range(0.4f, 0.8f)));
                coins += chunk;
                left -= chunk;
            }
            // Any rest after the loop (when the last pass picked a valuable) becomes coins, so the
            // coins and the valuables' values add up to the value exactly.
            coins += left;
        }

        // "Biome:amount" pairs, in coin-equivalents. 0 for a biome that is not listed.
        private static string _budgetRaw = "\0";
        /// <summary>
        /// Parsed budgets, rebuilt only when the config text changes.
        /// </summary>
        private static Dictionary<Heightmap.Biome, float> _budgets = new Dictionary<Heightmap.Biome, float>();

        private static float BudgetOf(Heightmap.Biome biome)
        {
            string raw = V(_biomeBudgets, "");
            if (raw != _budgetRaw)
            {
                _budgetRaw = raw;
                _budgets = new Dictionary<Heightmap.Biome, float>();
                foreach (string pair in raw.Split(','))
                {
                    string[] parts = pair.Split(':');
                    // Each 'Biome:amount' pair goes through ParseBiomes; malformed pairs and
                    // unknown names are skipped, and a later duplicate overwrites an earlier one.
                    Heightmap.Biome parsed = parts.Length == 2 ? ParseBiomes(parts[0]) : 0;
                    if (parsed != 0 && TryFloat(parts[1], out float amount)) _budgets[parsed] = amount;
                }
            }
            return _budgets.TryGetValue(biome, out float value) ? value : 0f;
        }

        private static List<ItemInfo> ValuablePool()
        {
            // Items missing from the ObjectDB or with no value are left out, so every valuable
            // Roll picks lowers what is left.
            List<ItemInfo> pool = new List<ItemInfo>();
            foreach (string token in Tokens(_valuableDrops, ValuableCache))
            {
                ItemInfo item = FindItem(token);
                if (item != null && item.Value > 0) pool.Add(item);
            }
            string gemKey = V(_gemKey, "defeated_fader");
            // End-game valuables join only while the key is set; an empty key keeps them out.
            if (gemKey.Length > 0 && ZoneSystem.instance.GetGlobalKey(gemKey))
                foreach (string token in Tokens(_gemDrops, GemCache))
                {
                    ItemInfo item = FindItem(token);
                    if (item != null && item.Value > 0) pool.Add(item);
                }
            return pool;
        }

        /// <summary>
        /// Snapshot of the item data that payouts need, taken from the ObjectDB prefab.
        /// </summary>
        private sealed class ItemInfo
        {
            internal GameObject Prefab;
            internal string Token = "";
            internal int Value;
            internal int MaxStack = 1;
        }

        // The token map is rebuilt when the ObjectDB instance or its item count change.
        private static ItemInfo FindItem(string token)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return null;
            // A new ObjectDB instance or a changed item count triggers a full rebuild of the token
            // map.
            if (db != _itemsDb || db.m_items.Count != _itemsCount)
            {
                _itemsDb = db;
                _itemsCount = db.m_items.Count;
                _items = new Dictionary<string, ItemInfo>();
                foreach (GameObject prefab in db.m_items)
                {
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                    if (shared == null) continue;
                    string itemToken = TokenOf(shared.m_name);
                    if (!_items.ContainsKey(itemToken))
                        _items[itemToken] = new ItemInfo { Prefab = prefab, Token = itemToken, Value = shared.m_value, MaxStack = shared.m_maxStackSize };
                }
            }
            return _items.TryGetValue(token, out ItemInfo item) ? item : null;
        }

        // Spawns one stack of the item near the point and gives it a small upward push.
        private static void DropStack(GameObject prefab, int amount, Vector3 center)
        {
            // Scatters the drop up to half a meter around the death point.
            Vector3 position = center + UnityEngine.Random.insideUnitSphere * 0.5f;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
            ItemDrop drop = instance.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // Stack size and world level are set on the item data and saved to its network
                // object, so other clients see the same stack.
                drop.m_itemData.m_stack = Math.Max(1, amount);
                drop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                drop.Save();
            }
            Rigidbody body = instance.GetComponent<Rigidbody>();
            if (body != null)
            {
                Vector3 force = UnityEngine.Random.insideUnitSphere;
                // The push is never downward: a negative vertical component is flipped.
                if (force.y < 0f) force.y = -force.y;
                body.AddForce(force * 5f, ForceMode.VelocityChange);
            }
        }

        // --- Tithe ---

        // Called on effect end and, unless disabled, on death. The items are removed through the inventory while the player still exists, so the tombstone only gets what remains.
        private static void ApplyTithe(Player player, string why)
        {
            // Both the tithe and the feature switch must be on; the caller marks the tithe as done
            // either way.
            if (!V(_titheEnabled, true) || !V(_enabled, true)) return;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;

            HashSet<string> wealthList = Tokens(_wealthItems, WealthCache);
            float coinRate = V(_titheCoinRate, 0.1f);
            float chance = V(_titheValuableChance, 0.25f);
            Dictionary<string, int> took = new Dictionary<string, int>();

            // Coins first: the due share is removed stack by stack.
            List<ItemDrop.ItemData> items = CarriedItems(player);
            // Coin stacks are those whose token is 'coins', whether or not coins are on the wealth
            // list.
            List<ItemDrop.ItemData> coinStacks = items.Where(item => item?.m_shared != null && TokenOf(item.m_shared.m_name) == "coins").ToList();
            int coinsOwned = coinStacks.Sum(item => item.m_stack);
            // Example: 255 coins at rate 0.1 owe floor(25.5) = 25, taken from the first stack and
            // then from later ones.
            int coinsDue = (int)Math.Floor(coinsOwned * coinRate);
            int coinsTook = 0;
            foreach (ItemDrop.ItemData stack in coinStacks)
            {
                if (coinsDue <= 0) break;
                int amount = Math.Min(coinsDue, stack.m_stack);
                string name = stack.m_shared.m_name;
                if (inventory.RemoveItem(stack, amount))
                {
                    coinsDue -= amount;
                    coinsTook += amount;
                    // The map holds the running coin total under the stack's shared name, so
                    // several coin stacks appear as one entry.
                    took[name] = coinsTook;
                }
            }

            // Each carried valuable gets an own roll, so four rubies can cost zero, one or more.
            foreach (ItemDrop.ItemData item in items)
            {
                if (item?.m_shared == null) continue;
                string token = TokenOf(item.m_shared.m_name);
                // Coins were handled above and are skipped here; only other wealth-list items are
                // rolled.
                if (token == "coins" || !wealthList.Contains(token)) continue;
                int taken = 0;
                // One roll per unit: a stack of 4 at chance 0.25 loses each unit independently, 1
                // on average.
                for (int roll = 0; roll < item.m_stack; roll++)
                    if (UnityEngine.Random.value < chance) taken++;
                if (taken > 0 && inventory.RemoveItem(item, taken))
                    took[item.m_shared.m_name] = (took.TryGetValue(item.m_shared.m_name, out int done) ? done : 0) + taken;
            }

            // When nothing was taken the player gets no message, only a log line.
            if (took.Count == 0) { Log($"tithe ({why}): nothing was taken from {coinsOwned} coin(s) and the other valuables."); return; }
            string takenText = string.Join(", ", took.Select(pair => pair.Value.ToString() + " " + Localization.instance.Localize(pair.Key)));
            // The localized message receives the taken list, such as '25 Coins, 1 Ruby', as its
            // argument.
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vc_gullveig_tithe", takenText));
            Log($"tithe ({why}): took {takenText}.");
        }

        // --- Patches ---

        // The local drinker cannot crouch, so sneaking gives no stealth bonus.
        internal static void BeforeSetCrouch(Player player, ref bool crouch)
        {
            // Only a request to crouch is changed; standing up passes through.
            if (crouch && V(_noSneak, true) && V(_enabled, true) && player == Player.m_localPlayer && IsDrinker(player))
                crouch = false;
        }

        /// <summary>
        /// Checks any player through IsDrinker, so the factor is also raised for remote drinkers
        /// known from their published flag.
        /// </summary>
        internal static void AfterStealthFactor(Player player, ref float result)
        {
            // A stealth factor below 1 is raised back to 1 for a drinker.
            if (result < 1f && V(_noSneak, true) && V(_enabled, true) && IsDrinker(player))
                result = 1f;
        }

        // --- Misc ---

        private static void Log(string text) => ValheimCuisineLogger.LogInfo(LogTag + text);
        private static void LogWarning(string text) => ValheimCuisineLogger.LogWarning(LogTag + text);

        private static void ReportError(Exception ex)
        {
            // Only the first exception from any hook is logged for as long as the game runs; later
            // errors in this class are swallowed without a trace.
            if (_errorReported) return;
            _errorReported = true;
            ValheimCuisineLogger.LogError($"{LogTag}failed (reported once): {ex}");
        }

        /// <summary>
        /// Per-drink state of the local drinker: lure timer, tithe guard, spent budget per biome
        /// and recent kills.
        /// </summary>
        private sealed class Session
        {
            internal float TickTimer;
            internal bool TitheDone;
            internal readonly Dictionary<Heightmap.Biome, float> Spent = new Dictionary<Heightmap.Biome, float>();
            /// <summary>
            /// Pairs of prefab hash and the Time.time of the kill, pruned by the repeat window in
            /// Pay.
            /// </summary>
            internal readonly List<KeyValuePair<int, float>> Kills = new List<KeyValuePair<int, float>>();
        }

        /// <summary>
        /// One creature option in a group; the hash is used for the prefab lookup in ZNetScene.
        /// </summary>
        private sealed class CreatureEntry
        {
            internal int Hash;
            internal float Weight;
            internal string Prefab = "";
        }

        /// <summary>
        /// A parsed lure group; Biomes is a flag set, and an empty Key means no world key is
        /// needed.
        /// </summary>
        private sealed class Group
        {
            internal float MinWealth;
            internal Heightmap.Biome Biomes;
            internal float Weight;
            internal bool Fades;
            internal int MinStars;
            internal string Name = "";
            internal string Key = "";
            internal readonly List<CreatureEntry> Creatures = new List<CreatureEntry>();
        }

        /// <summary>
        /// A group eligible for one tick, holding its faded weight and only the creatures whose
        /// prefabs exist.
        /// </summary>
        private sealed class Candidate
        {
            internal float Weight;
            internal Group Group;
            internal readonly List<CreatureEntry> Creatures = new List<CreatureEntry>();
        }
    }
}
