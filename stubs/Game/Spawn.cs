// Stand-in for the game's own assembly: creature spawners, offering bowls, drop tables, destructibles.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>(); }

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f, m_spawnChance = 100f, m_spawnDistance = 10f, m_spawnRadiusMin, m_spawnRadiusMax;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public bool m_spawnAtNight = true, m_spawnAtDay = true;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minTilt, m_maxTilt = 35f, m_minOceanDepth, m_maxOceanDepth;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public bool m_huntPlayer, m_canSpawnCloseToPlayer, m_insidePlayerBase;
        public float m_groundOffset = 0.5f, m_groundOffsetRandom;
        public int m_minLevel = 1, m_maxLevel = 1;
        public float m_levelUpMinCenterDistance, m_levelUpChance = 10f;

        public SpawnData Clone()
        {
            SpawnData copy = (SpawnData)MemberwiseClone();
            copy.m_requiredEnvironments = new List<string>(m_requiredEnvironments);
            return copy;
        }
    }

    public static List<Player> m_tempNearPlayers = new List<Player>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;
    static readonly int s_eventCreature = "eventCreature".GetStableHashCode();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateSpawning), 10f, 4f);
    }

    public void UpdateSpawning()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Player.m_localPlayer == null) return;
        m_tempNearPlayers.Clear();
        Vector2i zone = ZoneSystem.GetZone(transform.position);
        foreach (Player p in Player.s_players)
            if (p != null && ZoneSystem.GetZone(p.transform.position) == zone) m_tempNearPlayers.Add(p);
        if (m_tempNearPlayers.Count == 0) return;
        DateTime now = ZNet.instance.GetTime();
        foreach (SpawnSystemList list in m_spawnLists)
            if (list != null) UpdateSpawnList(list.m_spawners, now, false);
    }

    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        List<ZDO> zdos = new List<ZDO>();
        int index = 0;
        foreach (SpawnData spawn in spawners)
        {
            index++;
            if (spawn == null || !spawn.m_enabled || spawn.m_prefab == null) continue;
            int key = ((eventSpawners ? "e_" : "b_") + spawn.m_prefab.name + index).GetStableHashCode();
            double elapsed = (currentTime - new DateTime(m_nview.GetZDO().GetLong(key, 0L))).TotalSeconds;
            int attempts = Mathf.Min(spawn.m_maxSpawned, (int)(elapsed / spawn.m_spawnInterval));
            if (attempts > 0) m_nview.GetZDO().Set(key, currentTime.Ticks);
            for (int i = 0; i < attempts; i++)
            {
                if (UnityEngine.Random.Range(0f, 100f) > spawn.m_spawnChance || !ConditionsMet(spawn)) continue;
                zdos.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(transform.position), SimulationDistance.OriginalDistance, zdos);
                if (GetNrOfInstances(spawn.m_prefab, zdos, eventSpawners) >= spawn.m_maxSpawned) continue;
                if (!FindBaseSpawnPoint(spawn, m_tempNearPlayers, out Vector3 center, out _)) continue;
                if (spawn.m_spawnDistance > 0f && HaveInstanceInRange(spawn.m_prefab, center, spawn.m_spawnDistance)) continue;
                // Each attempt that passes spawns exactly one creature. The game spawns a whole
                // group around the spawn point, and this SpawnData has no fields for group size.
                Spawn(spawn, center + Vector3.up * (spawn.m_groundOffset + UnityEngine.Random.Range(0f, spawn.m_groundOffsetRandom)), eventSpawners);
            }
        }
    }

    static bool ConditionsMet(SpawnData s) =>
        (string.IsNullOrEmpty(s.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(s.m_requiredGlobalKey))) &&
        (s.m_requiredEnvironments.Count == 0 || (EnvMan.instance != null && EnvMan.instance.IsEnvironment(s.m_requiredEnvironments))) &&
        (s.m_spawnAtDay || !EnvMan.IsDay()) && (s.m_spawnAtNight || !EnvMan.IsNight());

    public static int GetNrOfInstances(GameObject prefab, List<ZDO> zdos, bool eventCreaturesOnly)
    {
        int hash = prefab.name.GetStableHashCode(), count = 0;
        foreach (ZDO zdo in zdos)
            if (zdo.GetPrefab() == hash && (!eventCreaturesOnly || zdo.GetBool(s_eventCreature, false))) count++;
        return count;
    }

    public bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        if (allPlayers.Count == 0) return false;
        float min = spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f, max = spawn.m_spawnRadiusMax > 0f ? spawn.m_spawnRadiusMax : 80f;
        for (int i = 0; i < 20; i++)
        {
            Player player = allPlayers[UnityEngine.Random.Range(0, allPlayers.Count)];
            Vector3 point = player.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(min, max);
            if (IsSpawnPointGood(spawn, ref point)) { spawnCenter = point; targetPlayer = player; return true; }
        }
        return false;
    }

    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        ZoneSystem zs = ZoneSystem.instance;
        zs.GetGroundData(ref spawnPoint, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea area, out Heightmap hmap);
        if ((spawn.m_biome & biome) == 0 || (spawn.m_biomeArea & area) == 0 || zs.IsBlocked(spawnPoint)) return false;
        float altitude = spawnPoint.y - zs.m_waterLevel;
        if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) return false;
        if (normal.y < Mathf.Cos(Mathf.Deg2Rad * spawn.m_maxTilt) || normal.y > Mathf.Cos(Mathf.Deg2Rad * spawn.m_minTilt)) return false;
        float fromCenter = Utils.LengthXZ(spawnPoint);
        if ((spawn.m_minDistanceFromCenter > 0f && fromCenter < spawn.m_minDistanceFromCenter) ||
            (spawn.m_maxDistanceFromCenter > 0f && fromCenter > spawn.m_maxDistanceFromCenter)) return false;
        if (!spawn.m_canSpawnCloseToPlayer && Player.IsPlayerInRange(spawnPoint, spawn.m_spawnRadiusMin > 0f ? spawn.m_spawnRadiusMin : 40f)) return false;
        if (!spawn.m_insidePlayerBase && EffectArea.IsPointInsideArea(spawnPoint, EffectArea.Type.PlayerBase) != null) return false;
        if (spawn.m_minOceanDepth != spawn.m_maxOceanDepth && hmap != null)
        {
            float depth = hmap.GetOceanDepth(spawnPoint);
            if (depth < spawn.m_minOceanDepth || depth > spawn.m_maxOceanDepth) return false;
        }
        return true;
    }

    public static bool HaveInstanceInRange(GameObject prefab, Vector3 centerPoint, float minDistance)
    {
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.gameObject.name.StartsWith(prefab.name) && Vector3.Distance(c.transform.position, centerPoint) < minDistance) return true;
        return false;
    }

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        BaseAI ai = go.GetComponent<BaseAI>();
        if (ai != null && critter.m_huntPlayer) ai.SetHuntPlayer(true);
        Character character = go.GetComponent<Character>();
        if (character != null && (critter.m_levelUpMinCenterDistance <= 0f || Utils.LengthXZ(spawnPoint) > critter.m_levelUpMinCenterDistance))
        {
            int level = critter.m_minLevel;
            while (level < critter.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= critter.m_levelUpChance) level++;
            if (level > 1) character.SetLevel(level);
        }
        ZNetView nview = go.GetComponent<ZNetView>();
        if (eventSpawner && nview != null && nview.IsValid()) nview.GetZDO().Set(s_eventCreature, true);
    }
}

public class OfferingBowl : MonoBehaviour
{
    public string m_usedAltarText = "$msg_offerdone", m_wrongOfferText = "$msg_offerwrong", m_incompleteOfferText = "$msg_incompleteoffering";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public EffectList m_fuelAddedEffects = new EffectList();
    public Humanoid m_interactUser;
    public ItemDrop.ItemData m_usedSpawnItem;
    public ZNetView m_nview;

    void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_SpawnBoss", RPC_SpawnBoss);
        m_nview.Register("RPC_BossSpawnInitiated", RPC_BossSpawnInitiated);
        m_nview.Register("RPC_RemoveBossSpawnInventoryItems", RPC_RemoveBossSpawnInventoryItems);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item == null) return false;
        string name = m_bossItem.m_itemData.m_shared.m_name;
        if (item.m_shared.m_name != name) { user.Message(MessageHud.MessageType.Center, m_wrongOfferText); return true; }
        if (user.GetInventory().CountItems(name) < m_bossItems) { user.Message(MessageHud.MessageType.Center, m_incompleteOfferText); return true; }
        m_interactUser = user;
        m_usedSpawnItem = item;
        m_nview.InvokeRPC("RPC_SpawnBoss");
        return true;
    }

    public void RPC_SpawnBoss(long sender)
    {
        if (!m_nview.IsOwner()) return;
        // The boss appears at once, 5 units along world forward from the bowl. The game instead
        // searches for a spawn point around the bowl and spawns the boss after a delay.
        if (m_bossPrefab != null) Instantiate(m_bossPrefab, transform.position + Vector3.forward * 5f, Quaternion.identity);
        m_nview.InvokeRPC(sender, "RPC_RemoveBossSpawnInventoryItems");
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_BossSpawnInitiated");
    }

    public void RPC_BossSpawnInitiated(long sender) => m_fuelAddedEffects?.Create(transform.position, Quaternion.identity);

    public void RPC_RemoveBossSpawnInventoryItems(long sender)
    {
        m_interactUser.GetInventory().RemoveItem(m_usedSpawnItem.m_shared.m_name, m_bossItems);
        m_interactUser.ShowRemovedMessage(m_bossItem.m_itemData, m_bossItems);
        m_interactUser.Message(MessageHud.MessageType.Center, m_usedAltarText);
    }
}

[Serializable]
public class DropTable
{
    [Serializable] public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; public float m_weight; public bool m_dontScale; }
    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList()
    {
        List<GameObject> result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        List<DropData> left = new List<DropData>(m_drops);
        int amount = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < amount && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in left) total += d.m_weight;
            float roll = UnityEngine.Random.Range(0f, total), sum = 0f;
            DropData pick = left[left.Count - 1];
            foreach (DropData d in left) { sum += d.m_weight; if (roll <= sum) { pick = d; break; } }
            int stack = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1);
            for (int s = 0; s < stack; s++) result.Add(pick.m_item);
            if (m_oneOfEach) left.Remove(pick);
        }
        return result;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    void Awake()
    {
        if (GetComponent<Destructible>() is Destructible destructible) destructible.m_onDestroyed += OnDestroyed;
        if (GetComponent<WearNTear>() is WearNTear wnt) wnt.m_onDestroyed += OnDestroyed;
    }

    public void OnDestroyed()
    {
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
            if (item != null) Instantiate(item, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

// A destructible object (a bird, a rock): destroying it runs m_onDestroyed, then removes it.
public class Destructible : MonoBehaviour, IDestructible
{
    public Action m_onDestroyed;
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();

    public void Destroy(HitData hit = null)
    {
        m_onDestroyed?.Invoke();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }
}
