// Stand-in for the game's own assembly: items, inventories, the object database, creature drops, status effects and effect lists.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1, m_value;
            public float m_foodEitr;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_worldLevel;
        public float m_durability = 100f;
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
    public ItemData m_itemData = new ItemData();

    void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null) m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }
    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Max(1, stack); Save(); }
    public void Save()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.SetStack(amount);
        return drop;
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    void Changed() => m_onChanged?.Invoke();
    static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    static int Max(ItemDrop.ItemData i) => Math.Max(1, i.m_shared.m_maxStackSize);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    // All or nothing: the stack goes onto matching stacks first, then into free slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        var stacks = m_inventory.Where(i => i != item && Same(i, item)).ToList();
        // Room is counted from entries against width times height, so a 2 by 2 inventory with 3
        // entries has one free slot; the game instead places each item at a grid position.
        int room = stacks.Sum(i => Math.Max(0, Max(i) - i.m_stack)) + (m_width * m_height - m_inventory.Count) * Max(item);
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var stack in stacks) { int n = Math.Min(left, Math.Max(0, Max(stack) - stack.m_stack)); stack.m_stack += n; left -= n; }
        while (left > 0) { var part = item.Clone(); part.m_stack = Math.Min(left, Max(item)); left -= part.m_stack; m_inventory.Add(part); }
        Changed();
        return true;
    }
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, item.m_stack);
            amount -= n;
            RemoveItem(item, n);
        }
    }
    /// <summary>
    /// matchWorldLevel is ignored here, so items of every world level are counted, while the game
    /// uses it to compare item world levels.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    public void Awake() { instance = this; UpdateRegisters(); }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }
    // Each item's data knows the prefab it drops as.
    public void UpdateRegisters()
    {
        foreach (GameObject prefab in m_items)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) drop.m_itemData.m_dropPrefab = prefab;
        }
    }
    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true, m_dontScale;
    }
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    void Awake() => m_character = GetComponent<Character>();
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int levelMultiplier = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = drop.m_dontScale || Game.instance == null ? Random.Range(drop.m_amountMin, drop.m_amountMax + 1) : Game.instance.ScaleDrops(drop.m_prefab, drop.m_amountMin, drop.m_amountMax);
            if (drop.m_levelMultiplier) amount *= levelMultiplier;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }
    public void OnDeath() => DropItems(GenerateDropList(), m_character != null ? m_character.GetCenterPoint() : transform.position, 0.5f);
    // Items drop in stacks of at most their max stack size.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var pair in drops)
            for (int left = pair.Value; left > 0;)
            {
                Vector2 r = Random.insideUnitCircle * dropArea;
                ItemDrop item = Instantiate(pair.Key, centerPos + new Vector3(r.x, 0f, r.y), Quaternion.identity).GetComponent<ItemDrop>();
                int n = item != null ? Math.Min(left, Math.Max(1, item.m_itemData.m_shared.m_maxStackSize)) : 1;
                if (item != null) item.SetStack(n);
                left -= n;
            }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl, m_time;
    public Character m_character;

    // The effect is known by the hash of its object name.
    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() { StatusEffect copy = Instantiate(this); copy.name = name; return copy; }
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public void ResetTime() => m_time = 0f;
    public virtual void Stop() { }
}

public class SE_Stats : StatusEffect
{
    public float m_tickInterval, m_healthPerTick, m_tickTimer;
    public float m_adrenalineModifier, m_attackStaminaUseModifier, m_staggerModifier;
    public GameObject m_pheromoneTarget;
    public bool m_pheromoneFlee;

    public override void Setup(Character character) => base.Setup(character);
    // Health over time: every m_tickInterval seconds the character gains (or loses) m_healthPerTick.
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_healthPerTick == 0f) return;
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer = 0f;
        if (m_healthPerTick > 0f) { m_character.Heal(m_healthPerTick, true); return; }
        HitData hit = new HitData();
        hit.m_damage.m_damage = -m_healthPerTick;
        hit.m_point = m_character.GetCenterPoint();
        m_character.Damage(hit);
    }
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f, m_damage, m_totalAbsorbDamage;
    public override void Setup(Character character) { base.Setup(character); m_totalAbsorbDamage = m_absorbDamage; m_damage = 0f; }
    // The shield takes the whole hit and breaks once the damage taken passes what it absorbs.
    public override void OnDamaged(HitData hit, Character attacker)
    {
        m_damage += hit.GetTotalDamage();
        hit.m_damage.Modify(0f);
    }
    public override bool IsDone() => m_damage > m_totalAbsorbDamage || base.IsDone();
}

public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se != null ? AddStatusEffect(se, resetTime, itemLevel, skillLevel) : null;
    }
    // A copy of the given effect is added; an effect already present only has its time reset (if asked).
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.ResetTime(); return existing; }
        StatusEffect se = statusEffect.Clone();
        se.m_time = 0f;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        return m_statusEffects.Remove(se);
    }
    public void RemoveAllStatusEffects(bool quiet = false) { foreach (var se in m_statusEffects.ToList()) RemoveStatusEffect(se.NameHash(), quiet); }
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
    /// <summary>
    /// Empty here, so the hit passes through unchanged; the game lets each active status effect
    /// modify the attack.
    /// </summary>
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects.ToList()) se.OnDamaged(hit, attacker); }
    public void Update(ZDO zdo, float dt)
    {
        foreach (var se in m_statusEffects.ToList()) se.UpdateStatusEffect(dt);
        foreach (var se in m_statusEffects.Where(se => se.IsDone()).ToList()) { se.Stop(); m_statusEffects.Remove(se); }
    }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// scale and ownerID are ignored here; the game can scale the created effects by the scale
    /// argument.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerID = default) =>
        m_effectPrefabs.Where(e => e != null && e.m_enabled && e.m_prefab != null && (variant < 0 || e.m_variant < 0 || e.m_variant == variant))
            .Select(e => UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();
}
