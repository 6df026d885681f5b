// Stand-in for the game's own assembly: the network layer (ZNet, ZNetScene, ZNetView, ZDO, ZDOMan, ZRoutedRpc, ZPackage) run in one process that is server, owner and client at once, plus its small helpers.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // The world clock: a fixed epoch plus Time.time.
    public static readonly DateTime s_epoch = new DateTime(2000, 1, 1);

    void Awake() { instance = this; ZDOMan.instance = new ZDOMan(); ZRoutedRpc.instance = new ZRoutedRpc(); }
    void OnDestroy() { if (instance == this) instance = null; }
    public DateTime GetTime() => s_epoch.AddSeconds(Time.time);
    public double GetTimeSeconds() => GetTime().Ticks / (double)TimeSpan.TicksPerSecond;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        // Unlike the game, which also deletes the ZDO through ZDOMan when this process owns it,
        // the stub only drops the ZDO from m_instances.
        if (view != null) view.ResetZDO();
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    static uint s_nextID;
    public bool m_persistent, m_distant;
    public ZDO m_zdo;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    // A live scene gives the object its ZDO, owned by this process.
    void Awake()
    {
        m_zdo = null;
        if (ZNetScene.instance == null) return;
        // Every view gets a fresh ZDO with a new ID. Unlike the game, a view never takes over a
        // ZDO that is already stored for it, so values set on an earlier instance do not carry
        // over.
        m_zdo = new ZDO { m_uid = new ZDOID(ZDOMan.GetSessionID(), ++s_nextID), m_prefab = Utils.GetPrefabName(gameObject).GetStableHashCode(), m_owner = ZDOMan.GetSessionID() };
        ZNetScene.instance.m_instances[m_zdo] = this;
    }
    void OnDestroy() => ResetZDO();
    public void ResetZDO()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.m_instances.Remove(m_zdo);
        m_zdo = null;
    }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
    // As in the game, a method registered twice on one view throws (duplicate key).
    public void Register(string name, Action<long> f) => m_functions.Add(name.GetStableHashCode(), f);
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), f);
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
    // Every target is this process, so the handler registered here runs at once.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) f.DynamicInvoke([ZDOMan.GetSessionID(), .. parameters]);
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0L && ID == 0u;
    public override string ToString() => UserID + ":" + ID;
}

// Values are kept in memory by key hash; each getter only sees values stored with its own type.
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public long m_owner;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, object value, bool okForNotOwner = false) => m_values[hash] = value;
    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public static ZDOMan instance;
    static readonly long s_sessionID = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1L;
    public static long GetSessionID() => s_sessionID;
    // The ZDOs of live objects in the zones within `area` of the sector.
    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> sectorObjects)
    {
        if (ZNetScene.instance == null) return;
        foreach (var pair in ZNetScene.instance.m_instances)
        {
            if (pair.Value == null) continue;
            Vector2i zone = ZoneSystem.GetZone(pair.Value.transform.position);
            if (Math.Abs(zone.x - sector.x) <= area && Math.Abs(zone.y - sector.y) <= area) sectorObjects.Add(pair.Key);
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    // Delivered here when the target is everybody or this process.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) f.DynamicInvoke([ZDOMan.GetSessionID(), .. parameters]);
    }
}

// Values are read back in the order they were written.
public class ZPackage
{
    readonly List<object> m_values = new List<object>();
    int m_read;
    public void Write(object value) => m_values.Add(value);
    /// <summary>
    /// Values are kept as objects rather than serialized bytes, so each read must use the exact
    /// type that was written. For example, an int read with ReadSingle throws InvalidCastException
    /// here, where the game's byte stream would read the same four bytes as a float.
    /// </summary>
    T Read<T>() => (T)m_values[m_read++];
    public string ReadString() => Read<string>();
    public int ReadInt() => Read<int>();
    public float ReadSingle() => Read<float>();
    public bool ReadBool() => Read<bool>();
    public Vector3 ReadVector3() => Read<Vector3>();
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode(), s_lastTime = "lastTime".GetStableHashCode(), s_patrol = "patrol".GetStableHashCode(),
        s_plantTime = "plantTime".GetStableHashCode(), s_product = "product".GetStableHashCode(), s_pregnant = "pregnant".GetStableHashCode(), s_stack = "stack".GetStableHashCode();
}

public static class ZLog
{
    public static void Log(object o) => Console.WriteLine(o);
}

public static class Utils
{
    // "Boar(Clone)" and "Boar (1)" are instances of the prefab "Boar".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
}

public static class StringExtensionMethods
{
    // A deterministic hash (the same in every process), two interleaved djb2 streams.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
