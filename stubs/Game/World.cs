// Stand-in for the game's own assembly: stations, containers, plants, pickables, pieces, switches, recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public enum Status { NotDone, Done, Burnt }
    [Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }
    public string m_name = "";
    public Switch m_addFuelSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ItemDrop m_overCookedItem, m_fuelItem;
    public EffectList m_doneEffect = new EffectList(), m_overcookedEffect = new EffectList();
    public bool m_requireFire = true, m_useFuel;
    public float m_fireCheckRadius = 0.25f;
    public int m_maxFuel = 10, m_secPerFuel = 5000;
    public GameObject m_haveFireObject;
    public ZNetView m_nview;
    static readonly int s_fuel = "fuel".GetStableHashCode(), s_startTime = "StartTime".GetStableHashCode();
    static int Key(int slot, string what) => ("slot" + slot + what).GetStableHashCode();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        if (m_addFuelSwitch != null) { m_addFuelSwitch.m_onUse = OnAddFuelSwitch; m_addFuelSwitch.m_onHover = OnHoverFuelSwitch; }
        WearNTear wnt = GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += OnDestroyed;
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    public void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool fire = (m_requireFire && IsFireLit()) || (m_useFuel && GetFuel() > 0f);
        if (m_nview.IsOwner())
        {
            float dt = GetDeltaTime();
            if (fire)
            {
                UpdateFuel(dt);
                for (int i = 0; i < m_slots.Length; i++)
                {
                    GetSlot(i, out string item, out float time, out Status status, out bool cheated);
                    if (string.IsNullOrEmpty(item) || status == Status.Burnt) continue;
                    ItemConversion c = GetItemConversion(item);
                    if (c == null) { SetSlot(i, "", 0f, Status.NotDone, cheated); continue; }
                    time += dt;
                    if (time > c.m_cookTime * 2f && m_overCookedItem != null)
                    { m_overcookedEffect?.Create(SlotPos(i), Quaternion.identity); SetSlot(i, m_overCookedItem.name, time, Status.Burnt, cheated); }
                    else if (time > c.m_cookTime && item == c.m_from.name)
                    { m_doneEffect?.Create(SlotPos(i), Quaternion.identity); SetSlot(i, c.m_to.name, time, Status.Done, cheated); }
                    else SetSlot(i, item, time, status, cheated);
                }
            }
        }
        UpdateVisual(fire);
    }

    Vector3 SlotPos(int i) => m_slots[i] != null ? m_slots[i].position : transform.position;
    public bool IsFireLit() => EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, m_fireCheckRadius) != null;
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_fuel, 0f) : 0f;
    public void SetFuel(float fuel) => m_nview.GetZDO().Set(s_fuel, fuel);
    public void UpdateFuel(float dt) { if (m_useFuel) SetFuel(Mathf.Max(0f, GetFuel() - dt / m_secPerFuel)); }
    public void UpdateVisual(bool fireLit) { if (m_haveFireObject != null) m_haveFireObject.SetActive(fireLit); }

    public float GetDeltaTime()
    {
        DateTime now = ZNet.instance.GetTime();
        DateTime last = new DateTime(m_nview.GetZDO().GetLong(s_startTime, now.Ticks));
        m_nview.GetZDO().Set(s_startTime, now.Ticks);
        return (float)(now - last).TotalSeconds;
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat(Key(slot, "_time"), 0f);
        status = (Status)zdo.GetInt(Key(slot, "_status"), 0);
        cheated = zdo.GetBool(Key(slot, "_cheated"), false);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set(Key(slot, "_time"), cookedTime);
        zdo.Set(Key(slot, "_status"), (int)status);
        zdo.Set(Key(slot, "_cheated"), cheated);
    }

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => (c.m_from != null && c.m_from.name == itemName) || (c.m_to != null && c.m_to.name == itemName));

    public bool IsItemDone(string itemName)
    {
        if (m_overCookedItem != null && itemName == m_overCookedItem.name) return true;
        ItemConversion c = GetItemConversion(itemName);
        return c != null && c.m_to != null && itemName == c.m_to.name;
    }

    public void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetItemConversion(itemName) == null) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            if (string.IsNullOrEmpty(item)) { SetSlot(i, itemName, 0f, Status.NotDone, false); return; }
        }
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(fuel)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel); return false; }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public void RPC_AddFuel(long sender) { if (m_nview.IsOwner()) SetFuel(Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel)); }

    public string OnHoverFuelSwitch() => Localization.instance.Localize($"{m_name} ($piece_cooking_fuel {Mathf.Ceil(GetFuel())}/{m_maxFuel})\n" +
        "[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + m_fuelItem.m_itemData.m_shared.m_name);

    public bool TryGetItems(Player player, Switch switchRef, out List<string> items)
    {
        items = new List<string>();
        if (switchRef == m_addFuelSwitch) { if (m_fuelItem != null) items.Add(m_fuelItem.name); }
        else items.AddRange(m_conversion.Where(c => c.m_from != null).Select(c => c.m_from.name));
        return items.Count > 0;
    }

    void OnDestroyed()
    {
        if (!m_nview.IsOwner()) return;
        if (m_fuelItem != null) for (int i = 0; i < (int)GetFuel(); i++) Instantiate(m_fuelItem.gameObject, transform.position + Vector3.up, Quaternion.identity);
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out _, out _);
            GameObject prefab = string.IsNullOrEmpty(item) || ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(item);
            if (prefab != null) Instantiate(prefab, SlotPos(i), Quaternion.identity);
        }
    }
}

public class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Exposed, Ready }
    [Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public int m_producedItems = 4; }
    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ZNetView m_nview;
    static readonly int s_startTime = "StartTime".GetStableHashCode();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
    }

    public string GetContent() => m_nview.GetZDO().GetString("Content", "");
    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(s_startTime, 0L);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    /// <summary>
    /// Status.Exposed is never returned here: content gives Fermenting or Ready by elapsed time
    /// alone, while the game's fermenter also reports Exposed when the barrel has no roof over it.
    /// </summary>
    public Status GetStatus() => string.IsNullOrEmpty(GetContent()) ? Status.Empty
        : GetFermentationTime() > m_fermentationDuration ? Status.Ready : Status.Fermenting;

    public ItemConversion GetItemConversion(string itemName) => m_conversion.Find(c => c.m_from != null && c.m_from.name == itemName);

    public void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Empty || GetItemConversion(itemName) == null) return;
        m_nview.GetZDO().Set("Content", itemName);
        m_nview.GetZDO().Set(s_startTime, ZNet.instance.GetTime().Ticks);
    }

    public string GetHoverText()
    {
        string content = GetContent();
        string item = GetItemConversion(content)?.m_from.m_itemData.m_shared.m_name ?? content;
        string text = GetStatus() switch
        {
            Status.Empty => m_name + " ( $piece_container_empty )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_add",
            Status.Ready => m_name + " ( " + item + ", $piece_fermenter_ready )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_fermenter_tap",
            _ => m_name + " ( " + item + ", $piece_fermenter_fermenting )"
        };
        return Localization.instance.Localize(text);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public EffectList m_openEffects = new EffectList();
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    public bool m_inUse, m_loading;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.GetZDO() != null) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();

    /// <summary>
    /// No access or in-use checks are made here: any non-hold interaction marks the container in
    /// use and opens it, whereas the game's container can refuse to open.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_inUse = true;
        InventoryGui.instance.Show(this);
        return true;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + (m_inventory.GetAllItems().Count == 0 ? " ( $piece_container_empty )" : "") +
        "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public void OnContainerChanged() { if (!m_loading && m_nview != null && m_nview.IsValid() && IsOwner()) Save(); }

    /// <summary>
    /// Only each item's drop-prefab name and stack count are kept, as name:stack entries joined by
    /// ';'; items with no drop prefab are skipped and any other item data is lost, whereas the
    /// game's container serializes the whole inventory.
    /// </summary>
    public void Save() => m_nview.GetZDO().Set("items", string.Join(";",
        m_inventory.GetAllItems().Where(i => i.m_dropPrefab != null).Select(i => i.m_dropPrefab.name + ":" + i.m_stack)));

    public void Load()
    {
        m_loading = true;
        foreach (string entry in m_nview.GetZDO().GetString("items", "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(':');
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(parts[0]) : null;
            if (prefab != null) m_inventory.AddItem(prefab, int.Parse(parts[1]));
        }
        m_loading = false;
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated }
    public string m_name = "Plant";
    public float m_growTime = 10f, m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public GameObject m_healthyGrown, m_unhealthyGrown;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public Status m_status;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        InvokeRepeating(nameof(SUpdate), 10f, 10f);
    }

    public void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        double time = TimeSincePlanted();
        UpdateHealth(time);
        if (m_status == Status.Healthy && time > GetGrowTime()) Grow();
    }

    public double TimeSincePlanted()
    {
        DateTime now = ZNet.instance.GetTime();
        return (now - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, now.Ticks))).TotalSeconds;
    }

    public float GetGrowTime() => Mathf.Lerp(m_growTime, Mathf.Max(m_growTime, m_growTimeMax), (float)new System.Random(transform.position.GetHashCode()).NextDouble());

    /// <summary>
    /// NotEnoughSpace is never chosen here, because no check for growing room around the plant is
    /// made as the game does; only roof, biome and cultivation decide the status.
    /// </summary>
    public void UpdateHealth(double timeSincePlanted)
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        m_status = HaveRoof() ? Status.NoSun
            : hm == null || (hm.GetBiome(transform.position) & m_biome) == 0 ? Status.WrongBiome
            : m_needCultivatedGround && !hm.IsCultivated(transform.position) ? Status.NotCultivated : Status.Healthy;
    }

    /// <summary>
    /// A roof is found by scanning every registered WearNTear for one within 1 unit horizontally
    /// and 0.5 to 100 units above the plant, not by a physics raycast upward as in the game.
    /// </summary>
    public bool HaveRoof()
    {
        foreach (WearNTear wnt in WearNTear.s_allInstances)
        {
            Vector3 d = wnt.transform.position - transform.position;
            if (d.y > 0.5f && d.y < 100f && Utils.LengthXZ(d) < 1f) return true;
        }
        return false;
    }

    public GameObject Grow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return null;
        GameObject prefab = m_grownPrefabs != null && m_grownPrefabs.Length > 0 ? m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)]
            : m_status == Status.Healthy ? m_healthyGrown : m_unhealthyGrown;
        if (prefab == null) return null;
        GameObject grown = Instantiate(prefab, transform.position, transform.rotation);
        m_nview.Destroy();
        return grown;
    }

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string status = m_status switch
        {
            Status.NoSun => "$piece_plant_nosun", Status.NotEnoughSpace => "$piece_plant_nospace",
            Status.WrongBiome => "$piece_plant_wrongbiome", Status.NotCultivated => "$piece_plant_notcultivated", _ => "$piece_plant_healthy"
        };
        return Localization.instance.Localize(m_name + " ( " + status + " )");
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab, m_hideWhenPicked;
    public int m_amount = 1;
    public bool m_picked, m_harvestable;
    public string m_overrideName = "";
    public float m_spawnOffset = 0.5f;
    public ZNetView m_nview;
    static readonly int s_picked = "picked".GetStableHashCode();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        SetPicked(m_nview.GetZDO().GetBool(s_picked, false));
    }

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName
        : m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() is ItemDrop drop ? drop.m_itemData.m_shared.m_name : "";

    public string GetHoverText() => m_picked ? "" : Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        for (int i = 0; i < m_amount + bonus; i++) Drop(m_itemPrefab, i, 1);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
    }

    public void Drop(GameObject prefab, int offset, int stack)
    {
        GameObject go = Instantiate(prefab, transform.position + Vector3.up * (m_spawnOffset + 0.5f * offset), Quaternion.identity);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null) { drop.m_itemData.m_stack = stack; drop.Save(); }
    }

    public void RPC_SetPicked(long sender, bool picked) => SetPicked(picked);

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_picked, picked);
    }
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack;
    public bool m_picked;
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register("RPC_Pick", RPC_Pick);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_Pick");
        return true;
    }

    public void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || m_picked || m_itemPrefab == null) return;
        m_picked = true;
        ItemDrop drop = Instantiate(m_itemPrefab.gameObject, transform.position + Vector3.up * 0.2f, transform.rotation).GetComponent<ItemDrop>();
        if (drop != null) { drop.m_itemData.m_stack = Mathf.Max(1, m_stack); drop.Save(); }
        m_nview.Destroy();
    }
}

public class Piece : MonoBehaviour
{
    [Serializable] public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_enabled = true;
    public Heightmap.Biome m_onlyInBiome;
    public long m_creator;
    public ZNetView m_nview;
    static readonly int s_creator = "creator".GetStableHashCode();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_creator = m_nview.GetZDO().GetLong(s_creator, m_creator);
    }

    public long GetCreator() => m_creator;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;
    public GameObject GetSelectedPrefab() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f, m_useDistance = 2f;
    public int m_useAnimation;
    public Skills.SkillType m_craftingSkill;
    public bool m_craftRequireRoof = true, m_craftRequireFire = true;
    public EffectList m_craftItemEffects = new EffectList(), m_craftItemDoneEffects = new EffectList();
    public GameObject m_inUseObject;
    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    public void SetInUse(bool inUse) { if (m_inUseObject != null) m_inUseObject.SetActive(inUse); }
}

public class StationExtension : MonoBehaviour
{
    public string GetHoverText() => Localization.instance.Localize(GetComponent<Piece>() is Piece piece ? piece.m_name : "");
}

public class WearNTear : MonoBehaviour
{
    public static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public Action m_onDestroyed;
    public ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); s_allInstances.Add(this); }
    void OnDestroy() => s_allInstances.Remove(this);

    /// <summary>
    /// hitData and blockDrop are ignored and no building resources are dropped; only the destroyed
    /// callback runs before the object is removed.
    /// </summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, character, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
public class Location : MonoBehaviour { }
