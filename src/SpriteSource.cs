using UnityEngine;

namespace ValheimCuisine;

/// <summary>A Valheim sprite as an exactly <c>size</c>x<c>size</c> RGBA block. The pixels are sampled out of whatever texture the game backs the
/// sprite with by drawing it on the GPU, so this works for every sprite, including ones packed into atlases or held in textures that are not readable.</summary>
internal static class SpriteSource
{
    /// <summary>Scales the sprite to a <c>size</c>x<c>size</c> RGBA block into <paramref name="rgba"/>. Returns
    /// <c>false</c> — with a reason to log — for a sprite with no texture or one that could not be read.</summary>
    internal static bool TryExtract(Sprite sprite, int size, out byte[] rgba, out string message)
    {
        rgba = null;
        Texture texture = sprite.texture;
        if (texture == null || texture.width <= 0 || texture.height <= 0) { message = "the sprite has no texture"; return false; }
        Rect rect;
        // A tightly packed sprite has no texture rectangle, and reading it throws.
        try { rect = sprite.textureRect; }
        catch (System.Exception e) { message = "'" + sprite.name + "': " + e.GetType().Name + ": " + e.Message; return false; }
        return TryRead(texture, rect, size, size, sprite.name, out rgba, out message);
    }

    /// <summary>Scales a rectangle of any texture to a <c>targetWidth</c>x<c>targetHeight</c> block of RGBA. <paramref name="label"/> goes into
    /// the message to say which one was read or failed.</summary>
    internal static bool TryRead(Texture texture, Rect rect, int targetWidth, int targetHeight, string label, out byte[] rgba, out string message)
    {
        rgba = null;
        if (texture == null || texture.width <= 0 || texture.height <= 0) { message = "'" + label + "' has no texture"; return false; }
        // Rounded and kept at least one pixel, because GetTemporary needs a positive size. A
        // 31.6-wide rectangle gives 32.
        int width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
        int height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
        string summary = string.Format("'{0}' {1}x{2}", label, width, height);

        // The render textures keep the source's colour space, so sRGB data is not gamma-corrected a second time. Drawing on the GPU also
        // picks the sprite's rectangle out of an atlas and avoids reading the texture back on the CPU, which fails for non-readable textures.
        bool srgb = texture.isDataSRGB;
        RenderTextureReadWrite mode = srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear;
        RenderTexture previous = RenderTexture.active;
        var temporaries = new System.Collections.Generic.List<RenderTexture>();
        Texture2D pixels = null;
        try
        {
            // Halve until the working block is within a factor of two of the target, so each bilinear blit that follows
            // samples from no more than twice its own size.
            RenderTexture current = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, mode);
            current.filterMode = FilterMode.Bilinear;
            temporaries.Add(current);
            // The sprite's rectangle of the texture, in that texture's normalised coordinates.
            Graphics.Blit(texture, current, new Vector2(rect.width / texture.width, rect.height / texture.height), new Vector2(rect.x / texture.width, rect.y / texture.height));
            // Halving stops once either side is under twice its target. For a 512x512 rectangle
            // and a target of 64: 512 to 256, 256 to 128, 128 to 64, and the step below is then
            // skipped.
            while (current.width >= targetWidth * 2 && current.height >= targetHeight * 2)
                current = BlitTo(current, current.width / 2, current.height / 2, mode, temporaries);
            if (current.width != targetWidth || current.height != targetHeight)
                current = BlitTo(current, targetWidth, targetHeight, mode, temporaries);
            // ReadPixels copies from whichever render texture is active, so this must be the
            // final, target-sized one.
            RenderTexture.active = current;
            // The last argument marks the texture linear exactly when the render textures are, so
            // the bytes read back are not converted between colour spaces.
            pixels = new Texture2D(targetWidth, targetHeight, TextureFormat.RGBA32, false, !srgb);
            pixels.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0);
            Color32[] colours = pixels.GetPixels32();
            // GetPixels32 returns targetWidth*targetHeight colours with the bottom row first, so
            // the bytes follow that order.
            rgba = new byte[targetWidth * targetHeight * 4];
            for (int pixel = 0; pixel < colours.Length; pixel++)
            {
                rgba[pixel * 4 + 0] = colours[pixel].r;
                rgba[pixel * 4 + 1] = colours[pixel].g;
                rgba[pixel * 4 + 2] = colours[pixel].b;
                rgba[pixel * 4 + 3] = colours[pixel].a;
            }
            message = summary;
            return true;
        }
        catch (System.Exception e)
        {
            // Any failure becomes the reason string, with no bytes returned.
            message = summary + ": " + e.GetType().Name + ": " + e.Message;
            rgba = null;
            return false;
        }
        finally
        {
            // Restored and released even after an exception, so the caller's active render texture
            // is unchanged and no temporary is left allocated.
            RenderTexture.active = previous;
            foreach (RenderTexture temporary in temporaries)
                RenderTexture.ReleaseTemporary(temporary);
            if (pixels != null) Object.Destroy(pixels);
        }
    }

    /// <summary>One scaling step: draws <paramref name="from"/> bilinearly into a fresh temporary of the given size, which is
    /// added to <paramref name="temporaries"/> for release.</summary>
    private static RenderTexture BlitTo(Texture from, int width, int height, RenderTextureReadWrite mode, System.Collections.Generic.List<RenderTexture> temporaries)
    {
        RenderTexture to = RenderTexture.GetTemporary(Mathf.Max(1, width), Mathf.Max(1, height), 0, RenderTextureFormat.ARGB32, mode);
        to.filterMode = FilterMode.Bilinear;
        temporaries.Add(to);
        Graphics.Blit(from, to);
        return to;
    }
}
