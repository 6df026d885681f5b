using System.Collections.Generic;
using UnityEngine;

namespace ValheimCuisine;

/// <summary>
/// Networked marker that records which soil was laid at a spot, how far it reaches and when it
/// was placed, and draws the soil's overlay there.
/// </summary>
internal sealed class SoilMarker : MonoBehaviour
{
    /// <summary>
    /// Every marker whose view was valid at Start, scanned linearly by the lookups below. OnDestroy
    /// drops entries, so a destroyed marker never lingers here.
    /// </summary>
    private static readonly List<SoilMarker> Active = new();

    /// <summary>Concentric rings the patch is tessellated into, from the centre out to the soil's
    /// edge, fading over the outer ones so it shows no hard circle where it meets the ground.</summary>
    private static readonly float[] RingFractions = { 0.18f, 0.36f, 0.54f, 0.72f, 0.84f, 0.9f, 0.94f, 0.97f, 1f };
    /// <summary>
    /// Rings up to this fraction keep full alpha. Past it the alpha eases down: 0.94 gives 165,
    /// 0.97 gives 55 and the edge ring gives 0.
    /// </summary>
    private const float FadeStart = 0.9f;

    internal int SoilIndex { get; private set; }

    /// <summary>
    /// Also the value used when the ZDO holds no radius.
    /// </summary>
    internal float Radius { get; private set; } = 3f;

    /// <summary>
    /// Network-time ticks at placement. FindAt uses them so the newest of several overlapping
    /// markers wins.
    /// </summary>
    internal long PlacedTicks { get; private set; }

    private ZNetView _nview;
    private GameObject _overlay;
    private int _notCultivatedChecks;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        if (_nview == null || !_nview.IsValid()) return;
        if (!Active.Contains(this)) Active.Add(this);
        Load();

        // Remove the marker once the cultivated ground under it is gone (checked occasionally, and only
        // by whoever owns the ZDO, since the marker is a network object).
        InvokeRepeating(nameof(CheckStillCultivated), Random.Range(20f, 40f), 30f);
    }

    private void OnDestroy()
    {
        // The overlay mesh is built per marker, so it has to be destroyed along with the marker.
        Active.Remove(this);
        DestroyOverlay();
    }

    /// <summary>
    /// Load the fields stored in the ZDO and rebuild the visual.
    /// </summary>
    private void Load()
    {
        if (_nview == null || !_nview.IsValid()) return;
        var zdo = _nview.GetZDO();
        SoilIndex = zdo.GetInt(CultivatorSoils.KeySoilIndex, 0);
        Radius = zdo.GetFloat(CultivatorSoils.KeySoilRadius, 3f);
        PlacedTicks = zdo.GetLong(CultivatorSoils.KeySoilTime, 0L);
        RebuildOverlay();
    }

    internal static void Create(SoilDefinition soil, Vector3 position, float radius)
    {
        var prefab = CultivatorSoils.MarkerPrefab;
        if (prefab == null) return;
        // Done before the new object exists, so the new marker can never be caught by its own
        // clean-up.
        RemoveCovered(position, radius);
        var go = Instantiate(prefab, position, Quaternion.identity);
        var nview = go.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            Destroy(go);
            return;
        }

        var zdo = nview.GetZDO();
        zdo.Set(CultivatorSoils.KeySoilIndex, soil.Index);
        zdo.Set(CultivatorSoils.KeySoilRadius, radius);
        zdo.Set(CultivatorSoils.KeySoilTime, ZNet.instance.GetTime().Ticks);
        // Start will load again, but loading here applies the values just written and draws the
        // overlay right away.
        go.GetComponent<SoilMarker>().Load();
    }

    /// <summary>
    /// Delete every marker whose footprint falls within the one about to be placed, so raising and
    /// re-raising the same mound does not pile up overlapping markers.
    /// </summary>
    /// <remarks>Half the new footprint, so only the pieces that the new one actually sits on are
    /// cleaned up and a neighbouring footprint is never mistaken for this one's remains.</remarks>
    internal static void RemoveCovered(Vector3 position, float radius)
    {
        // For example, a radius of 3 removes markers whose centres lie within 1.5 m horizontally.
        var covered = radius * 0.5f;
        // Iterates a copy because removing a marker takes it out of Active.
        foreach (var marker in Active.ToArray())
        {
            if (marker == null || marker._nview == null || !marker._nview.IsValid()) continue;
            if (HorizontalDistance(marker.transform.position, position) > covered) continue;
            marker.Remove();
        }
    }

    private void Remove()
    {
        if (_nview == null || !_nview.IsValid()) return;
        // Ownership is claimed first, so the destroy is carried out as the ZDO owner.
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// The most recently placed marker covering the spot, or null when there is none or the ground
    /// there is no longer cultivated.
    /// </summary>
    internal static SoilMarker FindAt(Vector3 position)
    {
        SoilMarker best = null;

        foreach (var marker in Active)
        {
            // Index 0 or below means no soil was recorded.
            if (marker == null || marker.SoilIndex <= 0) continue;
            if (HorizontalDistance(marker.transform.position, position) > marker.Radius) continue;
            // When markers overlap, the one placed last decides.
            if (best == null || marker.PlacedTicks > best.PlacedTicks) best = marker;
        }

        if (best == null) return null;

        // Cultivation is tested at the queried spot, not at the marker's centre.
        var ground = Heightmap.FindHeightmap(position);
        return ground != null && ground.IsCultivated(position) ? best : null;
    }

    /// <summary>
    /// Height is ignored, so a slope does not shorten a patch's reach.
    /// </summary>
    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        var dx = a.x - b.x;
        var dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    private void CheckStillCultivated()
    {
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        var ground = Heightmap.FindHeightmap(transform.position);
        // A missing heightmap is not counted as a failed check.
        if (ground == null) return;
        if (ground.IsCultivated(transform.position))
        {
            _notCultivatedChecks = 0;
            return;
        }

        // It takes two failed checks in a row, at least 30 s apart, so a single miss never deletes
        // the patch.
        if (++_notCultivatedChecks >= 2) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// Rebuild the visual layer in all of the active markers.
    /// </summary>
    /// <remarks>Used after the overlay materials were replaced; patches already placed would
    /// otherwise keep the old ones.</remarks>
    internal static void RebuildAllOverlays()
    {
        foreach (var marker in Active.ToArray())
        {
            if (marker != null) marker.RebuildOverlay();
        }
    }

    /// <summary>
    /// Draw a subtle layer following the ground over the soil patch.
    /// </summary>
    private void RebuildOverlay()
    {
        DestroyOverlay();
        // By this point the old overlay is already gone, so a disabled overlay or a missing soil
        // leaves nothing drawn.
        if (!CultivatorSoils.HasGraphics || !CultivatorSoils.ShowOverlay.Value || SoilIndex <= 0) return;
        var soil = CultivatorSoils.GetByIndex(SoilIndex);
        if (soil == null || soil.OverlayMaterial == null) return;

        _overlay = new GameObject("VC_SoilOverlay");
        // Kept at local zero, because the disc's vertices are relative to the marker.
        _overlay.transform.SetParent(transform, false);
        var meshFilter = _overlay.AddComponent<MeshFilter>();
        meshFilter.sharedMesh = BuildDiscMesh(transform.position, Radius);
        var rend = _overlay.AddComponent<MeshRenderer>();
        rend.sharedMaterial = soil.OverlayMaterial;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = SoilTextures.IsLit(soil.OverlayMaterial);
    }

    private void DestroyOverlay()
    {
        if (_overlay == null) return;
        var meshFilter = _overlay.GetComponent<MeshFilter>();
        // Each disc mesh belongs to one overlay only, so it is freed along with it.
        if (meshFilter != null && meshFilter.sharedMesh != null) Destroy(meshFilter.sharedMesh);
        Destroy(_overlay);
        _overlay = null;
    }

    private static float Smooth(float edge0, float edge1, float x)
    {
        // edge0 and edge1 must differ or this divides by zero. Here they are 0.9 and 1.
        var t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// UVs in world metres rather than 0 to 1 over the mesh, so the soil maps at a 3 m scale
    /// and the mound's own size never changes how the texture reads.
    /// </summary>
    private static Vector2 WorldUv(Vector3 world) => new Vector2(world.x / CultivatorSoils.OverlayTileMeters, world.z / CultivatorSoils.OverlayTileMeters);

    private static Mesh BuildDiscMesh(Vector3 center, float radius)
    {
        const int Segments = 48;
        var rings = RingFractions.Length;

        // Offset by a hash of the position so neighbouring patches do not share the same noise phase.
        var phase = Mathf.Abs(center.x * 12.9898f + center.z * 78.233f) % 100f;

        // For example, 1 centre vertex plus 9 rings of 48 gives 433 vertices.
        var vertexCount = 1 + rings * Segments;
        var vertices = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        var colors = new Color32[vertexCount];

        // Raised 0.04 above the ground, in marker-local height, so the overlay does not flicker
        // into the terrain.
        vertices[0] = new Vector3(0f, GroundY(center) - center.y + 0.04f, 0f);
        uvs[0] = WorldUv(center);
        colors[0] = new Color32(255, 255, 255, 255);

        for (var ring = 1; ring <= rings; ring++)
        {
            var fraction = RingFractions[ring - 1];
            var alpha = (byte)Mathf.RoundToInt((1f - Smooth(FadeStart, 1f, fraction)) * 255f);
            for (var i = 0; i < Segments; i++)
            {
                var angle = i * Mathf.PI * 2f / Segments;
                var cos = Mathf.Cos(angle);
                var sin = Mathf.Sin(angle);

                // The radius wobbles by about -4.9% to +9.1% at the edge. Near the centre the
                // variation is tiny, because it scales with fraction squared. The sample point
                // follows cos and sin, so the first and last segments meet without a seam.
                var noise = 1f + (Mathf.PerlinNoise(phase + (cos + 1f) * 1.6f, phase + (sin + 1f) * 1.6f) - 0.35f) * 0.14f * fraction * fraction;
                var distance = radius * fraction * noise;

                var world = new Vector3(center.x + cos * distance, center.y, center.z + sin * distance);
                var index = 1 + (ring - 1) * Segments + i;
                // Each vertex sits on the ground height beneath it, so the disc follows uneven
                // terrain.
                vertices[index] = new Vector3(cos * distance, GroundY(world) - center.y + 0.04f, sin * distance);
                uvs[index] = WorldUv(world);
                colors[index] = new Color32(255, 255, 255, alpha);
            }
        }

        var triangles = new List<int>();
        for (var i = 0; i < Segments; i++)
        {
            // The last segment wraps round to the first.
            var next = (i + 1) % Segments;
            // Winding order is centre, next, current, which is clockwise seen from above, so the
            // faces point up.
            triangles.Add(0);
            triangles.Add(1 + next);
            triangles.Add(1 + i);
        }

        // Each segment between ring r and ring r+1 becomes two triangles.
        for (var ring = 1; ring < rings; ring++)
        {
            var inner = 1 + (ring - 1) * Segments;
            var outer = 1 + ring * Segments;
            for (var i = 0; i < Segments; i++)
            {
                var next = (i + 1) % Segments;
                triangles.Add(inner + i);
                triangles.Add(inner + next);

                triangles.Add(outer + i);
                triangles.Add(inner + next);
                triangles.Add(outer + next);
                triangles.Add(outer + i);
            }
        }

        var mesh = new Mesh
        {
            name = "VC_SoilDisc",
            vertices = vertices,
            uv = uvs,
            colors32 = colors,
            triangles = triangles.ToArray()
        };

        mesh.RecalculateNormals();
        // Tangents need the normals and UVs, so this has to come after RecalculateNormals.
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static float GroundY(Vector3 position) =>
        ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out var height) ? height : position.y;
}
