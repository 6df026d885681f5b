using UnityEngine;

namespace ValheimCuisine;

/// <summary>
/// Keeps the soil overlays' brightness in tune with the time of day on the client, and retries
/// replacing the terrain tile and the vanilla icon.
/// </summary>
internal sealed class SoilVisualDriver : MonoBehaviour
{
    /// <summary>
    /// A single driver for the whole process. Ensure never makes a second one.
    /// </summary>
    private static SoilVisualDriver _instance;
    private float _timer;
    private float _tileTimer;
    private float _iconTimer;
    private float _brightness = 1f;

    /// <summary>Create the driver instance if it does not already exist.</summary>
    internal static void Ensure()
    {
        if (_instance != null) return;
        var go = new GameObject("VC_SoilVisualDriver");
        // Survives scene loads, so the overlays keep being driven across worlds.
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<SoilVisualDriver>();
    }

    /// <summary>
    /// The lowest brightness the overlay is allowed at night time for each soil.
    /// </summary>
    /// <remarks>The overlay follows the brightness of the environment from its own floor up,
    /// keeping soil tints visible night and day.</remarks>
    private static float NightFloor(int soilIndex) => soilIndex switch
    {
        4 => 0.85f,
        5 => 0.7f,
        6 => 0.55f,
        _ => 0f
    };

    private void Update()
    {
        _timer -= Time.deltaTime;
        // The work runs every 0.25 s instead of every frame.
        if (_timer > 0f) return;
        _timer = 0.25f;

        // Keep retrying the terrain tile and the icon, since the game creates some of their
        // materials lazily rather than in Awake.
        _tileTimer -= 0.25f;
        if (_tileTimer <= 0f && SoilTextures.WantsTerrainTile)
        {
            _tileTimer = SoilTextures.TileRetrySeconds;
            SoilTextures.TryApplyTerrainTile();
        }

        _iconTimer -= 0.25f;
        if (_iconTimer <= 0f && SoilTextures.WantsVanillaIcon)
        {
            _iconTimer = SoilTextures.IconRetrySeconds;
            SoilTextures.TryApplyVanillaIcon();
        }

        // Dimmer at night, eased towards in small steps.
        var target = EnvMan.instance != null && !EnvMan.IsDaylight() ? 0.5f : 1f;
        // For example, at 0.05 per tick, going from 1 to 0.5 takes 10 ticks, which is 2.5 s.
        _brightness = Mathf.MoveTowards(_brightness, target, 0.05f);

        foreach (var soil in CultivatorSoils.All)
        {
            if (soil.OverlayMaterial == null) continue;

            if (SoilTextures.IsLit(soil.OverlayMaterial))
            {
                // Lit materials get a night glow from the floor, unless they have their own emission map.
                var night = Mathf.Clamp01((1f - _brightness) * 2f);
                soil.OverlayMaterial.SetFloat("_Glow", soil.EmissionTexture == null ? NightFloor(soil.Index) * night : 0f);
            }
            else
            {
                // The tint never drops below the soil's floor. For example, soil 6 stays at 0.55
                // while the night brightness is 0.5.
                var value = Mathf.Max(_brightness, NightFloor(soil.Index));
                soil.OverlayMaterial.color = new Color(value, value, value, 1f);
            }
        }
    }
}
