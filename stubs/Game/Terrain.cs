// Stand-in for the game's own assembly: heightmaps, biomes, terrain paint, zones, global keys, effect and ward areas.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    public static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public Biome[] m_cornerBiomes = { Biome.Meadows, Biome.Meadows, Biome.Meadows, Biome.Meadows };
    public readonly List<(Vector3 center, float radius, TerrainModifier.PaintType type)> m_paint = new List<(Vector3, float, TerrainModifier.PaintType)>();

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public bool IsPointInside(Vector3 p)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return p.x >= c.x - half && p.x <= c.x + half && p.z >= c.z - half && p.z <= c.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h != null && h.IsPointInside(point));
    public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.GetBiome(point) ?? Biome.None;
    public Biome GetBiome(Vector3 point) => m_cornerBiomes[(point.x > transform.position.x ? 1 : 0) + (point.z > transform.position.z ? 2 : 0)];
    public BiomeArea GetBiomeArea() => m_cornerBiomes.All(b => b == m_cornerBiomes[0]) ? BiomeArea.Median : BiomeArea.Edge;
    /// <summary>
    /// Terrain is flat at the heightmap's own y, so every point on one heightmap has the same
    /// height, whereas the game samples a height grid.
    /// </summary>
    public float GetHeight(Vector3 point) => transform.position.y;
    public float GetOceanDepth(Vector3 point) => Mathf.Max(0f, (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) - GetHeight(point));
    public void PaintCleared(Vector3 center, float radius, TerrainModifier.PaintType type) => m_paint.Add((center, radius, type));

    public bool IsCultivated(Vector3 point)
    {
        bool cultivated = false;
        foreach (var paint in m_paint)
            if (Utils.LengthXZ(paint.center - point) <= paint.radius) cultivated = paint.type == TerrainModifier.PaintType.Cultivate;
        return cultivated;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
    public bool m_paintCleared = true;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
}

public class TerrainOp : MonoBehaviour
{
    [Serializable] public class Settings { public bool m_paintCleared = true; public TerrainModifier.PaintType m_paintType; public float m_paintRadius = 2f; }
    public Settings m_settings = new Settings();

    void Awake()
    {
        if (!gameObject.activeInHierarchy || !m_settings.m_paintCleared) return;
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        if (hm != null) hm.PaintCleared(transform.position, m_settings.m_paintRadius, m_settings.m_paintType);
    }
}

public readonly record struct Vector2i(int x, int y) { public override string ToString() => $"({x}, {y})"; }

public enum GlobalKeys { NoBuildCost, NoCraftCost, PassiveMobs }

public static class SimulationDistance { public const int OriginalDistance = 1; }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public HashSet<string> m_globalKeys = new HashSet<string>();
    void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public static Vector2i GetZone(Vector3 p) => new Vector2i(Mathf.FloorToInt((p.x + 32f) / 64f), Mathf.FloorToInt((p.z + 32f) / 64f));

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        height = hm != null ? hm.GetHeight(p) : 0f;
        return hm != null;
    }

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        // The ground normal is always straight up instead of coming from the terrain, so every
        // point counts as level. As a result, a spawn with m_minTilt above 0 rejects every point.
        normal = Vector3.up;
        biome = hmap != null ? hmap.GetBiome(p) : Heightmap.Biome.None;
        biomeArea = hmap != null ? hmap.GetBiomeArea() : Heightmap.BiomeArea.Median;
        if (hmap != null) p.y = hmap.GetHeight(p);
    }

    /// <summary>
    /// The game casts a ray against blocking colliders. Here, only a WearNTear within 1 unit on the
    /// XZ plane blocks a point.
    /// </summary>
    public bool IsBlocked(Vector3 p) => WearNTear.s_allInstances.Any(w => w != null && Utils.LengthXZ(w.transform.position - p) < 1f);
    public bool IsLava(Vector3 p, bool defaultTrue = false) => Heightmap.FindHeightmap(p) == null && defaultTrue;
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 1f;
    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) => s_allAreas.FirstOrDefault(a =>
        a != null && a.gameObject.activeInHierarchy && (a.m_type & type) != 0 && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public List<long> m_permitted = new List<long>();
    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    public bool HaveLocalAccess()
    {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        Piece piece = GetComponent<Piece>();
        return piece == null || piece.GetCreator() == id || m_permitted.Contains(id);
    }

    /// <summary>
    /// Unlike the game, flash and wardCheck are ignored, and every ward counts as switched on.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !s_allAreas.Any(a => a != null && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius && !a.HaveLocalAccess());
}
