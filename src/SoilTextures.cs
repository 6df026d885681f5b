using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ItemManager;
using UnityEngine;

namespace ValheimCuisine
{
    internal static class SoilTextures
    {
        /// <summary>
        /// Retry state for the tile and the Cultivator icon, reset by the settings handlers.
        /// </summary>
        private static bool _shaderWarned;
        private static bool _tileApplied;
        private static bool _tileFailed;
        private static int _tileAttempts;
        private static bool _iconApplied;
        private static bool _iconFailed;
        private static int _iconAttempts;

        internal static string OverrideFolder
        {
            get { return Path.Combine(Paths.ConfigPath, "ValheimCuisine", "SoilTextures"); }
        }

        internal static void Create(SoilDefinition soil)
        {
            // Ground: own custom file first, then the asset bundle, then the generated texture.
            Texture2D texture = TryLoadPng(soil.Key + "_ground.png", mipmaps: true);
            bool fromBundle = false;
            if (texture != null)
            {
                soil.CustomGround = true;
            }
            else
            {
                byte[] bundleRgba;
                int bundleWidth;
                int bundleHeight;
                // The buffer is checked as well as the result before a texture is sized from it.
                if (TryLoadBundleGround(soil, out bundleRgba, out bundleWidth, out bundleHeight)
                    && bundleRgba != null)
                {
                    soil.CustomGround = true;
                    fromBundle = true;
                    texture = NewTexture(bundleWidth, bundleHeight, mipmaps: true,
                        name: "VC_" + soil.Key + "_Ground");
                    Fill(texture, bundleRgba);
                }
                else
                {
                    soil.CustomGround = false;
                    // Generated grounds must stay 256x256, because the terrain tile and the
                    // settings handlers later refill them with 256-pixel buffers and Fill rejects
                    // any other size.
                    texture = NewTexture(SoilTextureGenerator.GroundSize, SoilTextureGenerator.GroundSize,
                        mipmaps: true, name: "VC_" + soil.Key + "_Ground");
                    Fill(texture, SoilTextureGenerator.GenerateGround(soil.Index, SoilTextureGenerator.GroundSize));
                }
            }
            // Ground textures tile across the overlay. This replaces the Clamp set by NewTexture
            // and TryLoadPng, while icons keep Clamp.
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.anisoLevel = 4;
            soil.GroundTexture = texture;
            // Both maps are cleared first. They are filled only for a bundle ground, so a custom
            // PNG or generated ground never glows and has no relief.
            soil.EmissionTexture = null;
            soil.NormalTexture = null;
            if (fromBundle)
            {
                // Emission is the soil's own lava glow, normal is its relief - both follow the
                // ground exactly, so they only come from the asset bundle.
                byte[] emissionRgba;
                int emissionWidth;
                int emissionHeight;
                if (TryLoadBundleEmission(soil, out emissionRgba, out emissionWidth, out emissionHeight)
                    && emissionRgba != null)
                {
                    Texture2D emission = NewTexture(emissionWidth, emissionHeight, mipmaps: true,
                        name: "VC_" + soil.Key + "_Emission");
                    Fill(emission, emissionRgba);
                    emission.wrapMode = TextureWrapMode.Repeat;
                    emission.anisoLevel = 4;
                    soil.EmissionTexture = emission;
                }
                byte[] normalRgba;
                int normalWidth;
                int normalHeight;
                if (TryLoadBundleNormal(soil, out normalRgba, out normalWidth, out normalHeight)
                    && normalRgba != null)
                {
                    Texture2D normal = NewTexture(normalWidth, normalHeight, mipmaps: true,
                        name: "VC_" + soil.Key + "_Normal", linear: true);
                    Fill(normal, normalRgba);
                    normal.wrapMode = TextureWrapMode.Repeat;
                    normal.anisoLevel = 4;
                    soil.NormalTexture = normal;
                }
            }

            // Icon: own custom file wins, then the drawn icon.
            Texture2D icon = TryLoadPng(soil.Key + "_icon.png", mipmaps: false);
            // CustomIcon makes every later refill skip this soil's icon.
            soil.CustomIcon = icon != null;
            Texture2D iconTexture = icon ?? NewTexture(SoilTextureGenerator.IconSize, SoilTextureGenerator.IconSize,
                mipmaps: false, name: "VC_" + soil.Key + "_Icon");
            if (icon == null)
            {
                // The drawn icon stays 128x128 to match the later refills from the Cultivator icon
                // and the terrain tile, which are both built at 128.
                Fill(iconTexture, SoilTextureGenerator.GenerateIcon(soil.Index, SoilTextureGenerator.IconSize));
            }
            // The sprite covers the whole texture, with a centered pivot and 100 pixels per unit.
            Sprite sprite = Sprite.Create(iconTexture,
                new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "VC_" + soil.Key + "_Icon";

            soil.IconTexture = iconTexture;
            soil.Icon = sprite;
            soil.OverlayMaterial = CreateOverlayMaterial(soil);
        }

        /// <summary>True while the soil icons are still waiting for the Cultivator icon.</summary>
        internal static bool WantsVanillaIcon
        {
            get
            {
                return CultivatorSoils.HasGraphics
                    && CultivatorSoils.UseVanillaIcon.Value
                    && !_iconApplied && !_iconFailed
                    && CultivatorSoils.VanillaCultivateIcon != null;
            }
        }

        /// <summary>Seconds between two attempts to read the Cultivator icon.</summary>
        internal static float IconRetrySeconds
        {
            get { return 2f; }
        }

        /// <summary>Builds each soil's icon from the Cultivator icon, recolored to the soil's shade.</summary>
        internal static void TryApplyVanillaIcon()
        {
            if (!WantsVanillaIcon)
            {
                return;
            }
            Sprite vanilla = CultivatorSoils.VanillaCultivateIcon;
            if (vanilla == null)
            {
                return;
            }
            _iconAttempts++;
            byte[] rgba;
            string message;
            // The icon is extracted at 128 to match the size of the soil icon textures.
            if (!SpriteSource.TryExtract(vanilla, SoilTextureGenerator.IconSize, out rgba, out message)
                || rgba == null)
            {
                // The sprite is not readable yet - keep retrying for a while, then stop.
                if (_iconAttempts >= 10)
                {
                    _iconFailed = true;
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                        "[Soils] Could not read the Cultivator icon: " + message + ". "
                        + "The soils keep their drawn icons.");
                }
                return;
            }
            foreach (SoilDefinition soil in CultivatorSoils.All)
            {
                // Custom icons are never overwritten. IconTexture is null for a soil that Create
                // has not built yet.
                if (soil.CustomIcon || soil.IconTexture == null)
                {
                    continue;
                }
                Fill(soil.IconTexture,
                    SoilTextureGenerator.RecolorIcon(rgba, SoilTextureGenerator.IconSize, soil.Index));
            }
            // This is marked applied even when every soil has a custom icon, which ends the
            // retries.
            _iconApplied = true;
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo(
                "[Soils] Soil icons built from the Cultivator icon (" + message + ")");
        }

        internal static void OnIconSettingsChanged()
        {
            // Clearing the flags and the attempt count lets WantsVanillaIcon be true again, so the
            // retry loop starts over.
            _iconApplied = false;
            _iconFailed = false;
            _iconAttempts = 0;
            // The soil icons follow this setting, so rebuild them too (this also falls back to
            // the drawn icons if the Cultivator icon is off).
            OnTileSettingsChanged();
        }

        /// <summary>True while the terrain tile still has to be applied (or retried).</summary>
        internal static bool WantsTerrainTile
        {
            get { return CultivatorSoils.HasGraphics && CultivatorSoils.UseTerrainTile.Value && !_tileApplied && !_tileFailed; }
        }

        /// <summary>Seconds between two attempts to read the terrain texture array.</summary>
        internal static float TileRetrySeconds
        {
            // Tile retries run every 2 seconds for the first 30 attempts (about a minute), then
            // every 20 seconds. A missing array is never given up on.
            get { return _tileAttempts < 30 ? 2f : 20f; }
        }

        /// <summary>Builds every soil's ground from the configured terrain tile.</summary>
        internal static void TryApplyTerrainTile()
        {
            if (!WantsTerrainTile)
            {
                return;
            }
            _tileAttempts++;
            int tile = CultivatorSoils.TerrainTileIndex.Value;
            float[] rgb;
            string message;
            TerrainTileSource.Result result = TerrainTileSource.TryExtract(tile, out rgb, out message);
            // NotLoaded never sets _tileFailed, so it is retried for as long as the tile is
            // wanted.
            if (result == TerrainTileSource.Result.NotLoaded)
            {
                // The terrain array is loaded together with the scene, give it a while - and tell
                // what textures ARE in memory if it never shows up.
                if (_tileAttempts == 15)
                {
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo(
                        "[Soils] Still waiting for the terrain texture array. "
                        + "Texture arrays in memory: " + TerrainTileSource.DescribeLoadedArrays());
                }
                return;
            }
            // Failed stops retrying until OnTileSettingsChanged clears the flags.
            if (result == TerrainTileSource.Result.Failed || rgb == null)
            {
                // The array exists but this tile could not be read - stop retrying.
                _tileFailed = true;
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                    "[Soils] Could not read terrain tile " + tile + ": " + message + ". "
                    + "The soils keep the textures drawn from scratch.");
                return;
            }
            foreach (SoilDefinition soil in CultivatorSoils.All)
            {
                if (!soil.CustomGround && soil.GroundTexture != null)
                {
                    Fill(soil.GroundTexture, SoilTextureGenerator.GenerateGroundFromTile(rgb,
                        SoilTextureGenerator.GroundSize, soil.Index));
                }
                // The vanilla Cultivator icon, when present, wins over the tile for the icons.
                if (!soil.CustomIcon && !_iconApplied && soil.IconTexture != null)
                {
                    Fill(soil.IconTexture,
                        SoilTextureGenerator.GenerateIconFromTile(rgb, SoilTextureGenerator.GroundSize, soil.Index,
                            SoilTextureGenerator.IconSize));
                }
            }
            _tileApplied = true;
            ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo(
                "[Soils] Soil textures built from terrain tile " + tile + " (" + message + ")");
        }

        /// <summary>Re-applies a changed tile: rebuilds the generated ground and icons.</summary>
        internal static void OnTileSettingsChanged()
        {
            // Clearing the flags makes WantsTerrainTile true again, so the retry loop reapplies
            // the tile when it is on.
            _tileApplied = false;
            _tileFailed = false;
            _tileAttempts = 0;
            // With the tile off, no retry will redraw the textures, so the generated ground and
            // icons are restored here.
            if (!CultivatorSoils.UseTerrainTile.Value)
            {
                foreach (SoilDefinition soil in CultivatorSoils.All)
                {
                    if (!soil.CustomGround && soil.GroundTexture != null)
                    {
                        Fill(soil.GroundTexture,
                            SoilTextureGenerator.GenerateGround(soil.Index, SoilTextureGenerator.GroundSize));
                    }
                    // The _iconApplied check keeps the Cultivator icon when it has been applied.
                    // After OnIconSettingsChanged it is false, so the drawn icons come back.
                    if (!soil.CustomIcon && !_iconApplied && soil.IconTexture != null)
                    {
                        Fill(soil.IconTexture, SoilTextureGenerator.GenerateIcon(soil.Index, SoilTextureGenerator.IconSize));
                    }
                }
            }
        }

        /// <summary>True when the material is the lit ground shader (it has a normal map slot).</summary>
        internal static bool IsLit(Material material)
        {
            // The normal-map slot is what marks the lit shader; the unlit fallback lacks it.
            return material != null && material.HasProperty("_BumpMap");
        }

        private static bool _litShaderSearched;
        private static Shader _litShader;

        /// <summary>The soil ground's lighting shader from the mod's asset bundle, or null when it
        /// is not available - the renderers then keep using the flat unlit material.</summary>
        private static Shader LitShader
        {
            get
            {
                // A null result is cached as well, so the lookup runs only once. A shader that was
                // missing at that moment is not searched for again, even when the lit toggle
                // changes.
                if (!_litShaderSearched)
                {
                    _litShaderSearched = true;
                    _litShader = FindLitShader();
                }
                return _litShader;
            }
        }

        private const string LitShaderFile = "VC_SoilOverlay";
        private const string LitShaderName = "ValheimCuisine/SoilOverlay";

        private static Shader FindLitShader()
        {
            try
            {
                // Find first: the bundle may not be loaded yet at the moment the first soil is
                // created, so it has to be loaded here instead of giving up.
                AssetBundle bundle = GetBundle();
                Shader shader = null;
                // By FILE name first: a shader asset's name comes from its declaration
                // (Shader "..."), it is not the .shader file name, so the exact file name
                // match would never find an imported ".shader".
                if (bundle != null)
                {
                    foreach (string path in bundle.GetAllAssetNames())
                    {
                        if (string.Equals(Path.GetFileNameWithoutExtension(path), LitShaderFile,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            shader = bundle.LoadAsset<Shader>(path);
                            if (shader != null)
                            {
                                break;
                            }
                        }
                    }
                }
                // Never by the ending either: a drop-in shader with a different file name would
                // otherwise be picked over the real one at random bundle order.
                shader = shader ?? Shader.Find(LitShaderName);
                if (shader == null)
                {
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo(
                        "[Soils] The lit ground shader ('" + LitShaderFile + ".shader') is not in the "
                        + "asset bundle, the soil ground uses the flat unlit material.");
                    return null;
                }
                if (!shader.isSupported)
                {
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                        "[Soils] The lit ground shader '" + shader.name + "' is not supported on this "
                        + "system, the soil ground uses the flat unlit material.");
                    return null;
                }
                ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo(
                    "[Soils] Lit ground shader loaded: " + shader.name);
                return shader;
            }
            catch (Exception e)
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                    "[Soils] Could not load the lit ground shader: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>The lit/unlit toggle changed: recreate every soil's ground material in place.</summary>
        internal static void OnLitSettingsChanged()
        {
            foreach (SoilDefinition soil in CultivatorSoils.All)
            {
                if (soil.GroundTexture == null)
                {
                    continue;
                }
                // The new material is assigned before the old one is destroyed. The overlays are
                // rebuilt afterwards so renderers take the new material.
                Material previous = soil.OverlayMaterial;
                soil.OverlayMaterial = CreateOverlayMaterial(soil);
                if (previous != null)
                {
                    UnityEngine.Object.Destroy(previous);
                }
            }
            SoilMarker.RebuildAllOverlays();
        }

        /// <summary>The slider moved: updates the running shader without rebuilding anything.</summary>
        internal static void OnReliefStrengthChanged()
        {
            foreach (SoilDefinition soil in CultivatorSoils.All)
            {
                // Only lit materials carry the relief property.
                if (IsLit(soil.OverlayMaterial))
                {
                    soil.OverlayMaterial.SetFloat("_BumpScale", CultivatorSoils.GroundReliefStrength.Value);
                }
            }
        }

        /// <summary>The emission slider moved: updates the running materials without rebuilding.</summary>
        internal static void OnEmissionStrengthChanged()
        {
            foreach (SoilDefinition soil in CultivatorSoils.All)
            {
                // Soils without an emission map keep the shader's default strength.
                if (IsLit(soil.OverlayMaterial) && soil.EmissionTexture != null)
                {
                    soil.OverlayMaterial.SetFloat("_EmissionStrength", CultivatorSoils.EmissionStrength.Value);
                }
            }
        }

        /// <summary>The ground material: the lit shader (from the asset bundle) when it is
        /// available, or the plain unlit fallback material otherwise.</summary>
        internal static Material CreateOverlayMaterial(SoilDefinition soil)
        {
            Texture2D ground = soil.GroundTexture;
            if (ground == null)
            {
                // No ground means no material, and OnLitSettingsChanged skips those soils.
                return null;
            }
            // LitShader is only touched when the lit setting is on, so the bundle search waits
            // until the lit look is wanted.
            Shader lit = CultivatorSoils.UseLitOverlay.Value ? LitShader : null;
            if (lit != null)
            {
                Material litMaterial = new Material(lit)
                {
                    name = "VC_SoilOverlayLit",
                    mainTexture = ground,
                    color = Color.white
                };
                // Queue 3000 is Unity's transparent range, drawn after opaque geometry such as the
                // terrain.
                litMaterial.renderQueue = 3000;
                // This sets the relief strength at creation; OnReliefStrengthChanged updates it
                // live.
                litMaterial.SetFloat("_BumpScale", CultivatorSoils.GroundReliefStrength.Value);
                // Normal map of the soil's own relief, only when it has one.
                if (soil.NormalTexture != null)
                {
                    litMaterial.SetTexture("_BumpMap", soil.NormalTexture);
                }
                // The lava glow; a soil without one keeps the shader's default.
                if (soil.EmissionTexture != null)
                {
                    litMaterial.SetTexture("_EmissionMap", soil.EmissionTexture);
                    litMaterial.SetFloat("_EmissionStrength",
                        CultivatorSoils.EmissionStrength.Value);
                }
                return litMaterial;
            }
            // The recolors are already baked into the texture, keep the shader neutral. Unlit color,
            // so the sun and the torches do not light the soil differently than the terrain.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null)
            {
                if (!_shaderWarned)
                {
                    _shaderWarned = true;
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                        "[Soils] No usable shader for the ground overlay, soils will not have a ground texture.");
                }
                return null;
            }
            Material material = new Material(shader)
            {
                name = LitShaderFile,
                mainTexture = ground,
                color = Color.white
            };
            // This uses the same draw queue as the lit material, so switching the toggle keeps the
            // overlay's draw order.
            material.renderQueue = 3000;
            return material;
        }

        private static Texture2D NewTexture(int width, int height, bool mipmaps, string name, bool linear = false)
        {
            // RGBA32 gives the 4 bytes per pixel that Fill expects.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps, linear) { name = name };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }

        private static void Fill(Texture2D texture, byte[] rgba)
        {
            // Fill silently skips any buffer whose size does not match, so each refill must use
            // the size the texture was created with. For example, a 256x256 ground needs 256*256*4
            // = 262144 bytes.
            if (rgba.Length != texture.width * texture.height * 4)
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                    "[Soils] Texture '" + texture.name + "' has a different size than the generated pixels, skipped.");
                return;
            }
            Color32[] colors = new Color32[texture.width * texture.height];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            }
            texture.SetPixels32(colors);
            // The texture is kept readable so later Fill calls can overwrite it again. Mipmaps are
            // rebuilt only when the texture has them; icons are created without.
            texture.Apply(updateMipmaps: texture.mipmapCount > 1, makeNoLongerReadable: false);
        }

        private static AssetBundle GetBundle()
        {
            try
            {
                // A failure to open the bundle is logged and returned as null, so callers fall
                // back.
                return PrefabManager.RegisterAssetBundle(BundleName, "assets");
            }
            catch (Exception e)
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                    "[Soils] Asset bundle '" + BundleName + "' could not be opened: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        private static string[] SimilarAssets(AssetBundle bundle, params string[] words)
        {
            // At most 25 names are listed, to keep the warning line short.
            return bundle.GetAllAssetNames()
                .Where(path => words.Any(word => path.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                .Take(25)
                .ToArray();
        }

        /// <summary>Largest side a bundle texture is kept at.</summary>
        private const int MaxBundleGroundSize = 1024;

        private const string BundleName = "valheimcuisine";

        private enum TextureUse { Color, Emission, Normal }

        /// <summary>The rect's size, halved until its larger side is at most
        /// <see cref="MaxBundleGroundSize"/>.</summary>
        private static void FitToMaxSize(Rect rect, out int width, out int height,
            out int targetWidth, out int targetHeight)
        {
            // Rounding with a floor of 1 keeps even a zero-sized rect at 1x1.
            width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            targetWidth = width;
            targetHeight = height;
            // The larger side is halved until it is at most 1024, with both sides halved together.
            // For example, 3000x1500 becomes 1500x750, then 750x375. A 1024x1024 texture stays as
            // it is.
            while (Mathf.Max(targetWidth, targetHeight) > MaxBundleGroundSize)
            {
                targetWidth = Mathf.Max(1, targetWidth / 2);
                targetHeight = Mathf.Max(1, targetHeight / 2);
            }
        }

        /// <summary>Hand-made ground texture of a soil from the mod's asset bundle (named via
        /// <see cref="SoilDefinition.BundleGroundTexture"/>); false (and the caller falls back to
        /// the generated texture) when the bundle or the texture is not there. Sprite assets carry
        /// their own rect, textures are used in full.</summary>
        private static bool TryLoadBundleGround(SoilDefinition soil, out byte[] rgba,
            out int width, out int height)
        {
            return TryLoadBundleTexture(soil, soil.BundleGroundTexture, "ground texture",
                "keeps its drawn ground texture", TextureUse.Color, out rgba, out width, out height);
        }

        /// <summary>The soil's own lava glow, from <see cref="SoilDefinition.BundleEmissionTexture"/>;
        /// false when the bundle or the texture is not there (the ground then never glows).</summary>
        private static bool TryLoadBundleEmission(SoilDefinition soil, out byte[] rgba,
            out int width, out int height)
        {
            return TryLoadBundleTexture(soil, soil.BundleEmissionTexture, "emission texture",
                "has no glow", TextureUse.Emission, out rgba, out width, out height);
        }

        /// <summary>The soil's own relief normal map, from
        /// <see cref="SoilDefinition.BundleNormalTexture"/>; false when the bundle or the texture
        /// is not there (the ground then has no relief of its own).</summary>
        private static bool TryLoadBundleNormal(SoilDefinition soil, out byte[] rgba,
            out int width, out int height)
        {
            return TryLoadBundleTexture(soil, soil.BundleNormalTexture, "normal map",
                "has a flat lit ground (no relief)", TextureUse.Normal, out rgba, out width, out height);
        }

        private static bool TryLoadBundleTexture(SoilDefinition soil, string name, string what,
            string fallback, TextureUse use, out byte[] rgba, out int width, out int height)
        {
            rgba = null;
            width = 0;
            height = 0;
            // No name means the soil has no bundle texture. This returns false without a warning.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            try
            {
                AssetBundle bundle = GetBundle();
                if (bundle == null)
                {
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                        "[Soils] Asset bundle '" + BundleName + "' is not loaded, "
                        + soil.DisplayName + " " + fallback + ".");
                    return false;
                }
                Texture texture;
                Rect rect;
                string description;
                if (!FindBundleTexture(bundle, name, out texture, out rect, out description)
                    || texture == null)
                {
                    string[] similar = SimilarAssets(bundle, "tex", "soil");
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                        "[Soils] Texture '" + name + "' was not found in the asset bundle, "
                        + soil.DisplayName + " " + fallback + ". Assets with 'tex' or 'soil' in the name: "
                        + (similar.Length == 0 ? "(none)" : string.Join(", ", similar)));
                    return false;
                }
                Texture2D source = texture as Texture2D;
                if (source != null && source.streamingMipmaps)
                {
                    // Full res instead of whatever the streaming pool currently has resident.
                    source.requestedMipmapLevel = 0;
                }
                int sourceWidth;
                int sourceHeight;
                int targetWidth;
                int targetHeight;
                // The scaled size is used both for reading and as the returned size, so the
                // caller's texture matches the pixel buffer.
                FitToMaxSize(rect, out sourceWidth, out sourceHeight, out targetWidth, out targetHeight);
                byte[] pixels;
                string message;
                if (!SpriteSource.TryRead(texture, rect, targetWidth, targetHeight, description,
                        out pixels, out message) || pixels == null)
                {
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                        "[Soils] Could not read texture '" + name + "' from the asset bundle: " + message
                        + ". " + soil.DisplayName + " " + fallback + ".");
                    return false;
                }
                // Color and emission textures leave this method opaque:
                //  - color: the alpha is set to 255
                //  - emission: the colors are multiplied by the alpha first, so it acts as a mask
                // Normal maps are kept as they are.
                byte lowestAlpha = 255;
                if (use != TextureUse.Normal)
                {
                    // The loop starts at index 3 and steps by 4, which visits only the alpha byte
                    // of each RGBA pixel.
                    for (int i = 3; i < pixels.Length; i += 4)
                    {
                        byte alpha = pixels[i];
                        if (alpha < lowestAlpha)
                        {
                            lowestAlpha = alpha;
                        }
                        if (use == TextureUse.Emission && alpha < 255)
                        {
                            // The color is premultiplied by alpha so transparent parts stop
                            // glowing. For example, red 200 with alpha 128 gives 200*128/255 =
                            // 100. The product is at most 65025, computed as an int.
                            pixels[i - 3] = (byte)(pixels[i - 3] * alpha / 255);
                            pixels[i - 2] = (byte)(pixels[i - 2] * alpha / 255);
                            pixels[i - 1] = (byte)(pixels[i - 1] * alpha / 255);
                        }
                        // Alpha is forced opaque. The lowest original alpha is only reported in
                        // the log.
                        pixels[i] = 255;
                    }
                }
                ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo(
                    "[Soils] " + soil.DisplayName + ": " + what + " from the asset bundle (" + description
                    + ", " + sourceWidth + "x" + sourceHeight
                    + (targetWidth != sourceWidth || targetHeight != sourceHeight
                        ? " scaled to " + targetWidth + "x" + targetHeight : "")
                    + (lowestAlpha < 255
                        ? ", its transparency was " + (use == TextureUse.Emission ? "used as a mask"
                            : "ignored") + " (lowest alpha " + lowestAlpha + ")"
                        : "") + ")");
                rgba = pixels;
                width = targetWidth;
                height = targetHeight;
                return true;
            }
            catch (Exception e)
            {
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                    "[Soils] Could not load texture '" + name + "' from the asset bundle: "
                    + e.GetType().Name + ": " + e.Message + ". " + soil.DisplayName + " " + fallback + ".");
                return false;
            }
        }

        /// <summary>A Texture2D asset under exactly that name: the asset itself when it is one, or a
        /// Sprite of that name (taking its Texture2D and cut-out rect).</summary>
        private static bool FindBundleTexture(AssetBundle bundle, string name,
            out Texture texture, out Rect rect, out string description)
        {
            texture = null;
            rect = new Rect();
            description = name;
            List<string> candidates = new List<string>();
            foreach (string path in bundle.GetAllAssetNames())
            {
                if (string.Equals(Path.GetFileNameWithoutExtension(path), name,
                        StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(path);
                }
            }
            // The bare name is tried last, after the assets whose file name matches.
            candidates.Add(name);
            foreach (string candidate in candidates)
            {
                // For each candidate, a Texture2D is preferred over a Sprite of the same path.
                Texture2D asTexture = bundle.LoadAsset<Texture2D>(candidate);
                if (asTexture != null)
                {
                    texture = asTexture;
                    rect = new Rect(0, 0, asTexture.width, asTexture.height);
                    description = candidate;
                    return true;
                }
                Sprite asSprite = bundle.LoadAsset<Sprite>(candidate);
                if (asSprite != null && asSprite.texture != null)
                {
                    texture = asSprite.texture;
                    // A sprite brings only its cut-out region of the shared texture.
                    rect = asSprite.textureRect;
                    description = candidate;
                    return true;
                }
            }
            return false;
        }

        private static Texture2D TryLoadPng(string fileName, bool mipmaps)
        {
            try
            {
                string path = Path.Combine(OverrideFolder, fileName);
                if (!File.Exists(path))
                {
                    return null;
                }
                // The 2x2 size is only a placeholder, since LoadImage replaces the size and
                // pixels.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps)
                    { name = Path.GetFileNameWithoutExtension(fileName) };
                if (!texture.LoadImage(File.ReadAllBytes(path)))
                {
                    // The unused texture is destroyed so a bad file does not leave a texture
                    // behind.
                    UnityEngine.Object.Destroy(texture);
                    ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning(
                        "[Soils] Could not read " + path + ", using the generated texture.");
                    return null;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                ValheimCuisinePlugin.ValheimCuisineLogger.LogInfo("[Soils] Using custom texture " + path);
                return texture;
            }
            catch (Exception e)
            {
                // Any read error returns null, so the caller falls back to the bundle or the
                // generated pixels.
                ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning("[Soils] Could not load " + fileName + ": " + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Reads a tile out of the vanilla terrain textures: the color textures of the terrain mesh
    /// are ONE Texture2DArray, where each tile is a layer.
    /// </summary>
    internal static class TerrainTileSource
    {
        /// <summary>
        /// NotLoaded means try again later, and Failed means stop until settings change.
        /// </summary>
        internal enum Result { Ok, NotLoaded, Failed }

        private const string ArrayName = "terrain_d_array";

        /// <summary>The color array of the terrain mesh, whatever its Unity instance id.</summary>
        private static Texture2DArray FindArray()
        {
            // This also returns objects that are not in the scene, such as loaded assets.
            Texture2DArray[] arrays = Resources.FindObjectsOfTypeAll<Texture2DArray>();
            foreach (Texture2DArray array in arrays)
            {
                // An exact name match is tried first; the prefix search below is the fallback.
                if (array != null && array.name == ArrayName)
                {
                    return array;
                }
            }
            // Any array whose name starts the same way, just in case:
            foreach (Texture2DArray array in arrays)
            {
                if (array != null && array.name.StartsWith("terrain_d", StringComparison.OrdinalIgnoreCase))
                {
                    return array;
                }
            }
            return null;
        }

        /// <summary>Every texture array in memory, so a missing terrain array can be told apart
        /// from it arriving under another name.</summary>
        internal static string DescribeLoadedArrays()
        {
            string[] names = Resources.FindObjectsOfTypeAll<Texture2DArray>()
                .Where(t => t != null)
                .Select(t => t.name)
                .ToArray();
            return names.Length == 0 ? "none" : string.Join(", ", names);
        }

        /// <summary>
        /// Reads <paramref name="tileIndex"/> of the terrain array as a 256 pixels RGB image.
        /// The array is usually not declared readable, so the layer is copied into a texture first,
        /// downsampled on the GPU level by level. <paramref name="message"/> names the array and
        /// the tile afterwards. Not <see cref="Result.Ok"/> leaves <paramref name="rgb"/> null.
        /// </summary>
        internal static Result TryExtract(int tileIndex, out float[] rgb, out string message)
        {
            rgb = null;
            Texture2DArray array = FindArray();
            if (array == null)
            {
                message = "the terrain texture array is not loaded yet";
                return Result.NotLoaded;
            }
            // A tile index outside the array is Failed, not NotLoaded, so it is not retried.
            if (tileIndex < 0 || tileIndex >= array.depth)
            {
                message = "'" + array.name + "' only has " + array.depth + " tiles (0-" + (array.depth - 1) + ")";
                return Result.Failed;
            }
            string description = array.name + "[" + tileIndex + "] "
                + array.width + "x" + array.height + " " + array.graphicsFormat;

            // The 256 output matches the size passed to GenerateGroundFromTile.
            const int size = SoilTextureGenerator.GroundSize;
            RenderTexture previousActive = RenderTexture.active;
            List<RenderTexture> temporaries = new List<RenderTexture>();
            Texture2D readable = null;
            Texture2D result = null;
            try
            {
                // Copy the single layer out first: ReadPixels on a Texture2DArray itself is not
                // possible at all.
                readable = new Texture2D(array.width, array.height, array.graphicsFormat,
                    UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
                // This is a GPU-side copy of layer tileIndex, mip 0, so it also works when the
                // array is not CPU-readable.
                Graphics.CopyTexture(array, tileIndex, 0, readable, 0, 0);
                Texture current = readable;
                int width = array.width;
                while (width > size)
                {
                    // Each pass halves the width but never goes below 256, so bilinear blits step
                    // down gradually. For example, 2048 goes to 1024, 512, then 256, and 600 goes
                    // to 300, then 256.
                    width = Mathf.Max(size, width / 2);
                    current = BlitTo(current, width, temporaries);
                }
                // Make sure a render texture of exactly the target size is read.
                RenderTexture source = current as RenderTexture ?? BlitTo(current, size, temporaries);
                if (source.width != size)
                {
                    source = BlitTo(source, size, temporaries);
                }
                // ReadPixels reads from the active render texture; the previous one is restored in
                // the finally block.
                RenderTexture.active = source;
                result = new Texture2D(size, size, TextureFormat.RGBA32, false);
                result.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                Color32[] colors = result.GetPixels32();
                // Three floats per pixel in 0..1, so 256*256*3 = 196608 values. Alpha is dropped.
                rgb = new float[size * size * 3];
                for (int i = 0; i < colors.Length; i++)
                {
                    rgb[i * 3] = colors[i].r / 255f;
                    rgb[i * 3 + 1] = colors[i].g / 255f;
                    rgb[i * 3 + 2] = colors[i].b / 255f;
                }
                message = description;
                return Result.Ok;
            }
            catch (Exception e)
            {
                // Last chance: a readable array can be read directly.
                try
                {
                    if (array.isReadable)
                    {
                        rgb = ReadDirectly(array, tileIndex, size);
                        message = description + " (read directly)";
                        return Result.Ok;
                    }
                }
                catch
                {
                }
                message = description + ": " + e.GetType().Name + ": " + e.Message;
                return Result.Failed;
            }
            finally
            {
                // This runs on every path, including the direct-read fallback, so temporaries are
                // released and the active target is restored.
                RenderTexture.active = previousActive;
                foreach (RenderTexture temporary in temporaries)
                {
                    RenderTexture.ReleaseTemporary(temporary);
                }
                // The helper textures keep their memory until they are destroyed.
                if (readable != null)
                {
                    UnityEngine.Object.Destroy(readable);
                }
                if (result != null)
                {
                    UnityEngine.Object.Destroy(result);
                }
            }
        }

        private static RenderTexture BlitTo(Texture from, int size, List<RenderTexture> temporaries)
        {
            // Each temporary is square, size x size, and is released in TryExtract's finally
            // block.
            RenderTexture temporary = RenderTexture.GetTemporary(size, size, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            temporary.filterMode = FilterMode.Bilinear;
            temporaries.Add(temporary);
            Graphics.Blit(from, temporary);
            return temporary;
        }

        /// <summary>Downsampling with box averaging (area mean) straight out of the array.</summary>
        private static float[] ReadDirectly(Texture2DArray array, int tileIndex, int size)
        {
            Color[] pixels = array.GetPixels(tileIndex, 0);
            int width = array.width;
            int height = array.height;
            float[] rgb = new float[size * size * 3];
            for (int y = 0; y < size; y++)
            {
                int sourceY0 = y * height / size;
                // Math.Max keeps every box at least one source pixel wide, so n is never zero even
                // when the tile is smaller than size. For example, a height of 128 at size 256
                // gives rows 0..1 for y = 0. A width of 1024 at 256 averages 4x4 = 16 pixels.
                int sourceY1 = Math.Max(sourceY0 + 1, (y + 1) * height / size);
                for (int x = 0; x < size; x++)
                {
                    int sourceX0 = x * width / size;
                    int sourceX1 = Math.Max(sourceX0 + 1, (x + 1) * width / size);
                    float r = 0f;
                    float g = 0f;
                    float b = 0f;
                    int n = 0;
                    for (int sy = sourceY0; sy < sourceY1; sy++)
                    {
                        for (int sx = sourceX0; sx < sourceX1; sx++)
                        {
                            // GetPixels returns rows bottom to top, so each pixel sits at sy *
                            // width + sx.
                            Color c = pixels[sy * width + sx];
                            r += c.r;
                            g += c.g;
                            b += c.b;
                            n++;
                        }
                    }
                    int t = (y * size + x) * 3;
                    rgb[t] = r / n;
                    rgb[t + 1] = g / n;
                    rgb[t + 2] = b / n;
                }
            }
            return rgb;
        }
    }
}
