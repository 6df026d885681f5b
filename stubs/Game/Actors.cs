// Stand-in for the game's own assembly: characters, humanoids, the player, creature AI, taming, breeding, skills, attacks, hits, ships and projectiles.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface IDestructible { }

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }
    public static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public int m_level = 1;
    public ZNetView m_nview;
    public SEMan m_seman;
    public HitData m_lastHit;
    public bool m_localPlayerHasHit, m_dead, m_tamed;
    public float m_hp = -1f, m_maxHp = -1f, m_staggerTime = -100f;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = gameObject.AddComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
    }
    public virtual void OnDestroy() => s_characters.Remove(this);
    public virtual void Update() => m_seman.Update(m_nview.GetZDO(), Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters) =>
        characters.AddRange(s_characters.Where(c => c != null && Vector3.Distance(c.transform.position, point) <= radius));

    public SEMan GetSEMan() => m_seman;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public Faction GetFaction() => m_faction;
    public bool IsOwner() => m_nview.IsOwner();
    public long GetOwner() => m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// The point is one unit above the transform's position here, while the game takes the centre
    /// of the character's collider bounds.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public int GetLevel() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level;
    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        m_maxHp = m_hp = m_health * level;
    }
    public float GetMaxHealthBase() => m_health;
    public float GetMaxHealth() => m_maxHp > 0f ? m_maxHp : m_health * GetLevel();
    public float GetHealth() => m_hp >= 0f ? m_hp : GetMaxHealth();
    public void SetHealth(float health) => m_hp = Mathf.Max(0f, health);
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
        if (showText) DamageText.instance.ShowText(DamageText.TextType.Heal, GetCenterPoint(), hp, IsPlayer());
    }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_lastHit = hit;
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker == Player.m_localPlayer) m_localPlayerHasHit = true;
        m_seman.OnDamaged(hit, attacker);
        ApplyDamage(hit, true, true);
    }
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead()) return;
        // The hit's total damage is taken as it is, with none of the damage modifiers, blocking or
        // armour the game applies, so a hit of 30 on 100 health leaves 70.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() > 0f) return;
        m_dead = true;
        OnDeath();
    }
    public virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        // As ZNetScene.Destroy in the game: the ZDO goes now, the object at the end of the frame (Unity's Destroy), so the rest of this frame still sees it.
        if (m_nview != null) m_nview.ResetZDO();
        StubHost.s_delayed.Add((Time.time, () => { if (this) Destroy(gameObject); }));
    }
    public void Stagger(Vector3 forceDirection) => RPC_Stagger(ZDOMan.GetSessionID(), forceDirection);
    public void RPC_Stagger(long sender, Vector3 forceDirection) => m_staggerTime = Time.time;
    public bool IsStaggering() => Time.time - m_staggerTime < 1f;
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;

    public override void Awake() { base.Awake(); m_inventory = new Inventory("Inventory", null, 8, 4); }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public void ShowRemovedMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_removed " + item.m_shared.m_name, amount);

    // An attack lands at once: the weapon's damages go through the attacker's status effects to the target.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        attack.m_character = this;
        attack.m_weapon = weapon;
        float eitr = attack.GetAttackEitr();
        if (this is Player player) { if (!player.HaveEitr(eitr)) return false; player.UseEitr(eitr); }
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        if (target == null) return true;
        HitData hit = new HitData { m_damage = weapon.m_shared.m_damages, m_skill = weapon.m_shared.m_skillType, m_attacker = GetZDOID(), m_point = target.GetCenterPoint() };
        hit.m_dir = (target.transform.position - transform.position).normalized;
        m_seman.ModifyAttack(hit.m_skill, ref hit);
        target.Damage(hit);
        return true;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, WrongBiome, NeedCultivated }
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public float m_baseHP = 25f, m_baseStamina = 50f;
    public float m_stamina, m_maxStamina, m_eitr, m_maxEitr;
    public long m_playerID;
    public string m_playerName = "Player";
    public int m_modelIndex;
    public bool m_crouchToggled, m_teleporting, PlacementCostDisabled;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Skills m_skills = new Skills();
    public GameObject m_hovering, m_placementGhost;
    public PlacementStatus m_placementStatus;
    public PieceTable m_buildPieces;
    static long s_nextID;

    public Player() => m_faction = Faction.Players;
    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_playerID = ++s_nextID;
        m_customData = new Dictionary<string, string>();
        m_skills = new Skills();
        UpdateFood(0f, true);
        m_hp = m_maxHp; m_stamina = m_maxStamina; m_eitr = m_maxEitr;
    }
    public override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public override void Update() { base.Update(); UpdateFood(Time.deltaTime, false); }

    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Any(p => p != null && Vector3.Distance(p.transform.position, point) < range);
    public void SetLocalPlayer() => m_localPlayer = this;
    /// <summary>
    /// Empty here; in the game, spawning also sets up the player, such as the valkyrie arrival when
    /// spawnValkyrie is true.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie = false) { }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public int GetPlayerModel() => m_modelIndex;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsTeleporting() => m_teleporting;
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
    // As the game: the carried items go into a tombstone (a container) before the status effects are removed.
    public override void OnDeath()
    {
        CreateTombStone();
        m_seman.RemoveAllStatusEffects();
    }
    public void CreateTombStone()
    {
        if (m_inventory.GetAllItems().Count == 0) return;
        GameObject grave = new GameObject("Player_tombstone");
        grave.transform.position = transform.position;
        Container tombstone = grave.AddComponent<Container>();
        tombstone.m_inventory = new Inventory("Grave", null, m_inventory.m_width, m_inventory.m_height);
        tombstone.m_inventory.m_inventory.AddRange(m_inventory.m_inventory);
        m_inventory.m_inventory.Clear();
    }
    public bool StartEmote(string emote, bool oneshot = true)
    {
        if (IsDead() || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set("emote", emote);
        return true;
    }
    public void SetCrouch(bool crouch) => m_crouchToggled = crouch;
    public bool IsCrouching() => m_crouchToggled;
    public float GetStealthFactor() => IsCrouching() ? 0.5f : 1f;

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    // Max values come from the base values (no food is modelled) through the setters.
    public void UpdateFood(float dt, bool forceUpdate)
    {
        SetMaxHealth(m_baseHP, true);
        SetMaxStamina(m_baseStamina, true);
        SetMaxEitr(0f, true);
    }
    public void SetMaxHealth(float health, bool flashBar) { m_maxHp = health; if (m_hp > health) m_hp = health; }
    public void SetMaxStamina(float stamina, bool flashBar) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    public void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    public bool HaveEitr(float amount = 0f) => amount <= 0f || m_eitr >= amount;
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    // Building: the ghost is checked against the piece's biome; an enabled piece is placed and paid for with its resources (unless building is free).
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (piece == null) { m_placementStatus = PlacementStatus.Invalid; return; }
        bool biomeOk = piece.m_onlyInBiome == Heightmap.Biome.None || (Heightmap.FindBiome(m_placementGhost.transform.position) & piece.m_onlyInBiome) != 0;
        m_placementStatus = biomeOk ? PlacementStatus.Valid : PlacementStatus.WrongBiome;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }
    /// <summary>
    /// Empty here; the game changes how the ghost looks to show whether it can be placed.
    /// </summary>
    public void SetPlacementGhostValid(bool valid) { }
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost == null || m_placementStatus != PlacementStatus.Valid || !piece.m_enabled) return false;
        bool free = PlacementCostDisabled || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
        if (!free && !HaveRequirements(piece.m_resources)) { Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return false; }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        if (!free) ConsumeResources(piece.m_resources);
        return true;
    }
    public bool HaveRequirements(Piece.Requirement[] resources) =>
        resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement r in requirements) if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack) => Instantiate(piece.gameObject, pos, rot);
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, Cooking = 105, Farming = 106 }
    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    /// <summary>
    /// The level rises by the factor itself, clamped to 0 to 100, so raising 99.5 by 1 gives 100;
    /// the game instead adds to an accumulator and gains a level once that passes the next level's
    /// requirement.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor = 1f) => m_levels[skill] = Mathf.Clamp(GetSkillLevel(skill) + factor, 0f, 100f);
}

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public bool m_huntPlayer, m_alerted;

    public virtual void Awake() => m_character = GetComponent<Character>();
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    public void SetAlerted(bool alert) => m_alerted = alert;
    // Players and tamed creatures are one side; other creatures are enemies of factions other than their own.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool sideA = a.IsPlayer() || a.IsTamed(), sideB = b.IsPlayer() || b.IsTamed();
        return sideA || sideB ? sideA != sideB : a.GetFaction() != b.GetFaction();
    }
    // The flee check: the target carries a status effect whose pheromone target is this creature's prefab, set to flee.
    public bool ShouldFleeFrom(Character target) => target != null && target.GetSEMan().m_statusEffects.OfType<SE_Stats>().Any(se =>
        se.m_pheromoneFlee && se.m_pheromoneTarget != null && Utils.GetPrefabName(se.m_pheromoneTarget) == Utils.GetPrefabName(gameObject));
}

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public Character m_targetCreature;
    public void SetTarget(Character attacker) => m_targetCreature = attacker;
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_character = GetComponent<Character>(); }
    public bool IsTamed() => m_character != null && m_character.IsTamed();
    public string GetHoverText() => Localization.instance.Localize(m_character.m_name + (IsTamed() ? " ( $hud_tame )" : ""));
}

public class Procreation : MonoBehaviour
{
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    public void MakePregnant() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks); }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }
    public DamageTypes m_damage;
    public ZDOID m_attacker;
    public Vector3 m_point, m_dir;
    public bool m_blockable = true, m_dodgeable = true;
    public float m_pushForce, m_staggerMultiplier = 1f;
    public Skills.SkillType m_skill;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => m_attacker.IsNone() ? null : Character.s_characters.FirstOrDefault(c => c != null && c.GetZDOID() == m_attacker);
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackEitr;
    public Attack Clone() => (Attack)MemberwiseClone();
    public float GetAttackEitr() => m_attackEitr;
}

public class Ship : MonoBehaviour
{
    public List<Player> m_players = new List<Player>();
    public float m_sailForceFactor = 0.1f;
    /// <summary>
    /// The force follows only the ship's facing and the sail size, and dt is ignored, so size 1
    /// gives 0.1 along forward; the game's sail force also depends on wind direction and strength.
    /// </summary>
    public Vector3 GetSailForce(float sailSize, float dt) => transform.forward * (sailSize * m_sailForceFactor);
}

public class Projectile : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_groundHitOnly, m_staticHitOnly;
    public Vector3 m_spawnOffset;
    public GameObject m_spawnOnHit;
    public EffectList m_spawnOnHitEffects = new EffectList();

    void Awake() => m_nview = GetComponent<ZNetView>();
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        SpawnOnHit(collider != null ? collider.gameObject : null, collider, normal);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        Vector3 pos = transform.position + transform.TransformDirection(m_spawnOffset);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, pos, Quaternion.identity);
        m_spawnOnHitEffects.Create(pos, Quaternion.identity);
    }
}
