/*
 * Paints procedural soil pictures as RGBA byte arrays: a tiling ground texture and a round shaded
 * icon for each soil index. PaintSoil, or RecolorTile when a source tile is given, fills a float
 * RGB Canvas. ToRgba turns that canvas into the ground texture, and ComposeIcon samples it onto a
 * lit disc with a halo to make the icon. RecolorIcon instead remaps an existing RGBA icon through
 * the soil's brightened ramp. Noise wraps at whole cell counts and every brush writes through
 * Canvas.Index, which wraps coordinates, so the painting tiles. Each call builds its own canvas
 * and its own Random seeded from the soil index, so repeated calls repeat the picture.
 */
using System;

namespace ValheimCuisine
{
    // Procedural painterly soil textures: a seamlessly tiling ground texture and
    // a shaded round icon per soil type, optionally recoloured from a source tile.
    internal static class SoilTextureGenerator
    {
        /// <summary>
        /// Reference canvas size. PaintSoil scales its brush radii and lengths by size /
        /// GroundSize, and GenerateIcon always paints its source canvas at this size.
        /// </summary>
        internal const int GroundSize = 256;
        internal const int IconSize = 128;

        // ---------------------------------------------------------------------
        // Deterministic noise (the same on every run and every machine).
        // ---------------------------------------------------------------------

        private static float Hash01(int x, int y, int seed)
        {
            // unchecked lets the multiply-and-xor mixing wrap on overflow instead of throwing when
            // the project is built with overflow checking on.
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1) in steps of
                // 1/16777216. A float's 24-bit significand holds every step exactly, so the result
                // never rounds up to 1.
                return (h & 0x00FFFFFF) / 16777216f;
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so -1 % 8 is -1. Adding the period turns that into
        /// 7, which keeps neighbour lookups at negative cells inside 0..period-1.
        /// </summary>
        private static int Wrap(int v, int period)
        {
            v %= period;
            return v < 0 ? v + period : v;
        }

        /// <summary>
        /// Value noise on a grid of cells × cells lattice points over the unit square. Corner
        /// indices wrap at cells, so the noise at x = 1 equals the noise at x = 0, and any offset
        /// added to x or y still repeats with period 1. Example with cells 3 and x 0.5: fx is 1.5,
        /// x0 is 1 and tx is 0.5, which the fade leaves at 0.5. The result stays in [0, 1).
        /// </summary>
        private static float ValueNoise(float x, float y, int cells, int seed)
        {
            float fx = x * cells, fy = y * cells;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            // The fade 3t² − 2t³ has zero slope at the cell borders, so the noise shows no creases
            // along the lattice lines.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            int ax = Wrap(x0, cells), bx = Wrap(x0 + 1, cells);
            int ay = Wrap(y0, cells), by = Wrap(y0 + 1, cells);
            float c00 = Hash01(ax, ay, seed), c10 = Hash01(bx, ay, seed);
            float c01 = Hash01(ax, by, seed), c11 = Hash01(bx, by, seed);
            float n0 = c00 + (c10 - c00) * tx;
            float n1 = c01 + (c11 - c01) * tx;
            return n0 + (n1 - n0) * ty;
        }

        /// <summary>
        /// Sums octaves. Each octave doubles the cell count and halves the amplitude, and its seed
        /// is offset by 31 so the layers differ. Because the cell counts stay whole numbers, every
        /// octave still tiles. Dividing by the summed amplitudes keeps the result in [0, 1).
        /// Example: 3 octaves weigh 0.5, 0.25 and 0.125, so the total is 0.875. With 0 octaves the
        /// result is 0/0, which is NaN; the callers here pass 3 to 5.
        /// </summary>
        private static float Fbm(float x, float y, int baseCells, int octaves, int seed)
        {
            float value = 0f, amplitude = 0.5f, total = 0f;
            int cells = baseCells;
            for (int i = 0; i < octaves; i++)
            {
                value += ValueNoise(x, y, cells, seed + i * 31) * amplitude;
                total += amplitude;
                amplitude *= 0.5f;
                cells *= 2;
            }
            return value / total;
        }

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        private static float SmoothStep(float edge0, float edge1, float x)
        {
            float t = Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        // ---------------------------------------------------------------------
        // Canvas and brush strokes.
        // ---------------------------------------------------------------------

        private sealed class Canvas
        {
            /// <summary>
            /// Interleaved RGB floats, three per pixel. Additive brushes and glow passes can push
            /// values above 1; they are only clamped in ToByte.
            /// </summary>
            internal readonly int Size;
            internal readonly float[] Pixels; // rgb interleaved, 0..1

            internal Canvas(int size)
            {
                Size = size;
                Pixels = new float[size * size * 3];
            }

            internal int Index(int x, int y)
            {
                // A single % is enough for any int because its result lies in (-Size, Size), so
                // one added Size brings it into range. Every painter writes through this index,
                // which is what makes dots that cross an edge reappear on the opposite side.
                x %= Size; if (x < 0) x += Size;
                y %= Size; if (y < 0) y += Size;
                return (y * Size + x) * 3;
            }
        }

        // Soft circular dot with a smooth, anti-aliased edge; repeats at the
        // canvas edges so the texture tiles seamlessly.
        private static void Dot(Canvas c, float cx, float cy, float radius, Rgb color, float alpha,
                                bool additive = false, float softness = 0.55f)
        {
            // The box spans ±(ceil(radius)+1) pixels around the floored centre, which covers every
            // pixel centre out to the falloff limit of radius + 0.75. Inside radius·(1 − softness)
            // the full alpha applies, and coverage then eases to zero at radius + 0.75. Example:
            // radius 2 and softness 0.55 give full alpha out to 0.9 px and none past 2.75 px.
            // Normal mode blends toward the colour by a; additive mode adds colour·a without
            // limit.
            int extent = (int)Math.Ceiling(radius) + 1;
            int baseX = (int)Math.Floor(cx), baseY = (int)Math.Floor(cy);
            float soft0 = radius * (1f - softness);
            for (int dy = -extent; dy <= extent; dy++)
            {
                for (int dx = -extent; dx <= extent; dx++)
                {
                    int px = baseX + dx, py = baseY + dy;
                    // Distances are measured to pixel centres (+0.5), so a dot centred on a
                    // pixel's middle covers that pixel fully.
                    float ddx = px + 0.5f - cx, ddy = py + 0.5f - cy;
                    float dist = (float)Math.Sqrt(ddx * ddx + ddy * ddy);
                    if (dist > radius + 0.75f)
                        continue;
                    float cover = 1f - SmoothStep(soft0, radius + 0.75f, dist);
                    float a = alpha * cover;
                    // Skips pixels whose contribution would barely change the value.
                    if (a <= 0.001f)
                        continue;
                    int o = c.Index(px, py);
                    if (additive)
                    {
                        c.Pixels[o] += color.R * a;
                        c.Pixels[o + 1] += color.G * a;
                        c.Pixels[o + 2] += color.B * a;
                    }
                    else
                    {
                        c.Pixels[o] += (color.R - c.Pixels[o]) * a;
                        c.Pixels[o + 1] += (color.G - c.Pixels[o + 1]) * a;
                        c.Pixels[o + 2] += (color.B - c.Pixels[o + 2]) * a;
                    }
                }
            }
        }

        private static void Stroke(Canvas c, float x0, float y0, float x1, float y1, float radius,
                                   Rgb color, float alpha)
        {
            float length = (float)Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
            // Dots are spaced at most 0.7·radius apart, but never closer than 0.5 px, so they
            // overlap into a continuous line. Example: length 10 and radius 1 give spacing 0.7, 14
            // steps and 15 dots including both ends. Overlapping dots compound their alpha, so a
            // stroke ends up more opaque than its alpha alone. A zero-length stroke stamps the
            // same point twice.
            int steps = Math.Max(1, (int)(length / Math.Max(0.5f, radius * 0.7f)));
            for (int s = 0; s <= steps; s++)
            {
                float t = (float)s / steps;
                Dot(c, x0 + (x1 - x0) * t, y0 + (y1 - y0) * t, radius, color, alpha, false, 0.5f);
            }
        }

        // A soft, curling fibrous streak.
        private static void Fibre(Canvas c, Random rng, float x, float y, float length, float radius,
                                  Rgb color, float alpha)
        {
            // Takes exactly two random draws, for the start angle and for a constant curl of up to
            // ±0.25 rad per segment. It then walks 2 px segments, so the path length equals its
            // step count × 2. Example: length 12 gives 6 segments.
            float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
            float curl = ((float)rng.NextDouble() - 0.5f) * 0.5f;
            float fx = x, fy = y;
            // Lengths under 4 still get 2 segments.
            int steps = Math.Max(2, (int)(length / 2f));
            for (int s = 0; s < steps; s++)
            {
                float nx = fx + (float)Math.Cos(angle) * 2f;
                float ny = fy + (float)Math.Sin(angle) * 2f;
                Stroke(c, fx, fy, nx, ny, radius, color, alpha);
                fx = nx;
                fy = ny;
                angle += curl;
            }
        }

        /// <summary>
        /// Uniform float in [min, max). Every painter draws from one shared Random in a fixed
        /// order, so inserting or removing a call changes every feature placed after it.
        /// </summary>
        private static float R(Random rng, float min, float max)
            => min + (float)rng.NextDouble() * (max - min);

        // ---------------------------------------------------------------------
        // Ground texture.
        // ---------------------------------------------------------------------

        // Painted ground (no tile supplied).
        internal static byte[] GenerateGround(int soilIndex, int size)
        {
            // Returns size·size·4 bytes. Any size works because the brushes scale with size /
            // GroundSize and the noise is sampled in unit coordinates.
            return ToRgba(PaintSoil(soilIndex, size));
        }

        /// <summary>
        /// tile must hold at least size·size·3 floats, RGB interleaved in rows. Only its luminance
        /// is used, so its own colours are replaced.
        /// </summary>
        internal static byte[] GenerateGroundFromTile(float[] tile, int size, int soilIndex)
        {
            return ToRgba(RecolorTile(tile, size, soilIndex));
        }

        // Three-stop colour ramps (dark, mid, light) per soil index.
        private static Rgb[] GroundStops(int soilIndex)
        {
            // Ramps run dark, mid, light. Indices 1, 2, 3, 5 and 6 have their own ramps. Every
            // other index, 4 and 0 included, falls to the default ramp, matching the Primordial
            // fallback in PaintSoil.
            switch (soilIndex)
            {
                case 1:  return new Rgb[] { new Rgb(0.170f, 0.110f, 0.065f), new Rgb(0.300f, 0.200f, 0.115f), new Rgb(0.470f, 0.330f, 0.190f) };
                case 2:  return new Rgb[] { new Rgb(0.060f, 0.050f, 0.035f), new Rgb(0.130f, 0.105f, 0.065f), new Rgb(0.270f, 0.250f, 0.110f) };
                case 3:  return new Rgb[] { new Rgb(0.300f, 0.190f, 0.070f), new Rgb(0.510f, 0.340f, 0.120f), new Rgb(0.800f, 0.610f, 0.230f) };
                case 5:  return new Rgb[] { new Rgb(0.025f, 0.060f, 0.060f), new Rgb(0.060f, 0.150f, 0.150f), new Rgb(0.200f, 0.420f, 0.400f) };
                case 6:  return new Rgb[] { new Rgb(0.090f, 0.055f, 0.075f), new Rgb(0.210f, 0.125f, 0.170f), new Rgb(0.430f, 0.280f, 0.380f) };
                default: return new Rgb[] { new Rgb(0.030f, 0.025f, 0.065f), new Rgb(0.085f, 0.065f, 0.170f), new Rgb(0.200f, 0.400f, 0.580f) };
            }
        }

        // Brighter copies of the ground ramps, used for icons.
        private static Rgb[] IconStops(int soilIndex)
        {
            Rgb[] ground = GroundStops(soilIndex);
            Rgb[] stops = new Rgb[ground.Length];
            // Each channel becomes c·1.45 + 0.035, clamped to 1. Example: 0.2 becomes 0.325.
            for (int i = 0; i < ground.Length; i++)
                stops[i] = new Rgb(Clamp01(ground[i].R * 1.45f + 0.035f),
                                   Clamp01(ground[i].G * 1.45f + 0.035f),
                                   Clamp01(ground[i].B * 1.45f + 0.035f));
            return stops;
        }

        private static Rgb Gradient(Rgb[] stops, float t)
        {
            // The lower half of t blends dark to mid and the upper half blends mid to light.
            // Example: t 0.75 lands halfway between mid and light. stops must hold at least three
            // entries, and t is not clamped here.
            return t < 0.5f
                ? Rgb.Lerp(stops[0], stops[1], t * 2f)
                : Rgb.Lerp(stops[1], stops[2], (t - 0.5f) * 2f);
        }

        // Grayscales the tile, remaps it into [0,1] with a percentile stretch,
        // and maps the result through the soil's gradient.
        private static Canvas RecolorTile(float[] tile, int size, int soilIndex)
        {
            Rgb[] stops = GroundStops(soilIndex);
            int count = size * size;
            float[] lum = new float[count];
            int[] hist = new int[256];
            for (int i = 0; i < count; i++)
            {
                // Rec. 709 luminance weights.
                float l = 0.2126f * tile[i * 3] + 0.7152f * tile[i * 3 + 1] + 0.0722f * tile[i * 3 + 2];
                lum[i] = l;
                // Luminance is clamped only for the histogram bin. The stored lum stays raw, and t
                // is clamped later.
                hist[Math.Min(255, (int)(Clamp01(l) * 255f))]++;
            }
            // Stretches the 2nd to 98th percentile of luminance to the full ramp, so a few very
            // dark or bright pixels do not flatten the contrast.
            float lo = Percentile(hist, count, 0.02f);
            // On a flat tile both percentiles match. Forcing hi at least 0.02 above lo keeps the
            // division below finite.
            float hi = Math.Max(Percentile(hist, count, 0.98f), lo + 0.02f);

            Canvas c = new Canvas(size);
            for (int i = 0; i < count; i++)
            {
                float t = Clamp01((lum[i] - lo) / (hi - lo));
                // The same two-segment mapping as Gradient.
                Rgb col = t < 0.5f ? Rgb.Lerp(stops[0], stops[1], t * 2f) : Rgb.Lerp(stops[1], stops[2], (t - 0.5f) * 2f);
                // Writes by linear index i. For in-range pixels this is the same offset that
                // Canvas.Index(x, y) gives.
                c.Pixels[i * 3] = col.R;
                c.Pixels[i * 3 + 1] = col.G;
                c.Pixels[i * 3 + 2] = col.B;
            }
            return c;
        }

        private static float Percentile(int[] histogram, int total, float fraction)
        {
            // Returns the first bin whose running count exceeds total·fraction, as bin/255.
            // Example: 65536 pixels at 0.02 give target 1310. It returns 1 only when the histogram
            // holds no more than target entries, as with a total of 0.
            int target = (int)(total * fraction);
            int seen = 0;
            for (int i = 0; i < histogram.Length; i++)
            {
                seen += histogram[i];
                if (seen > target)
                    return i / 255f;
            }
            return 1f;
        }

        private static Canvas PaintSoil(int soilIndex, int size)
        {
            Canvas c = new Canvas(size);
            // Brush sizes are given for a 256 canvas. Feature counts stay fixed, so a larger
            // canvas gets the same features, only bigger.
            float scale = size / (float)GroundSize;   // keeps sizes proportional
            // The Random and the noise seeds both come from soilIndex, so each soil paints the
            // same picture on every call.
            Random rng = new Random(1000 + soilIndex * 7919);
            int fieldSeed = soilIndex * 101;
            Rgb deep, red;
            switch (soilIndex)
            {
                case 1:
                    deep = new Rgb(0.190f, 0.125f, 0.075f); red = new Rgb(0.370f, 0.255f, 0.150f);
                    break;
                case 2:
                    deep = new Rgb(0.110f, 0.085f, 0.060f); red = new Rgb(0.250f, 0.180f, 0.115f);
                    break;
                case 3:
                    deep = new Rgb(0.290f, 0.185f, 0.075f); red = new Rgb(0.530f, 0.360f, 0.145f);
                    break;
                case 5:
                    deep = new Rgb(0.020f, 0.050f, 0.050f); red = new Rgb(0.060f, 0.150f, 0.140f);
                    break;
                case 6:
                    deep = new Rgb(0.120f, 0.075f, 0.090f); red = new Rgb(0.270f, 0.170f, 0.220f);
                    break;
                default:
                    deep = new Rgb(0.040f, 0.035f, 0.085f); red = new Rgb(0.115f, 0.090f, 0.200f);
                    break;
            }
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    // Base field: 5 octaves of Fbm from a 3-cell grid for broad shapes, plus
                    // 64-cell noise for grit. Example: n 0.5 and fine 0.5 give t = 0.675 − 0.18 =
                    // 0.495, just under halfway from deep to red.
                    float n = Fbm(u, v, 3, 5, fieldSeed);
                    float fine = ValueNoise(u, v, 64, fieldSeed + 7);
                    float t = Clamp01(n * 1.35f - 0.18f + (fine - 0.5f) * 0.28f);
                    Rgb col = Rgb.Lerp(deep, red, t);
                    int o = c.Index(x, y);
                    c.Pixels[o] = col.R;
                    c.Pixels[o + 1] = col.G;
                    c.Pixels[o + 2] = col.B;
                }
            }
            // The detail pass runs after the base field and shares the same rng and seed. Within
            // each painter, later layers are drawn over earlier ones.
            switch (soilIndex)
            {
                case 1: PaintFertilized(c, rng, scale, fieldSeed); break;
                case 2: PaintPeat(c, rng, scale, fieldSeed); break;
                case 3: PaintGoldenLoam(c, rng, scale, fieldSeed); break;
                case 5: PaintSporeInfused(c, rng, scale, fieldSeed); break;
                case 6: PaintEitrFertilized(c, rng, scale, fieldSeed); break;
                default: PaintPrimordial(c, rng, scale, fieldSeed); break;
            }
            return c;
        }

        // --- [1] Fertilized soil: wood fibres, bone fragments, dark clumps -----
        private static void PaintFertilized(Canvas c, Random rng, float scale, int seed)
        {
            int size = c.Size;
            Rgb wood = new Rgb(0.300f, 0.240f, 0.100f);
            Rgb bone = new Rgb(0.930f, 0.900f, 0.790f);
            Rgb zone = new Rgb(0.780f, 0.740f, 0.630f);
            Rgb hair = new Rgb(0.045f, 0.045f, 0.055f);
            Rgb violet = new Rgb(0.300f, 0.310f, 0.360f);

            // Layer order: wood fibres, then bone patches, then pale specks, then dark clumps on
            // top.
            for (int i = 0; i < 40; i++)
                Fibre(c, rng, R(rng, 0, size), R(rng, 0, size), R(rng, 8f, 18f) * scale, 0.7f * scale, wood, 0.70f);
            for (int i = 0; i < 32; i++)
            {
                float bx = R(rng, 0, size), by = R(rng, 0, size), br = R(rng, 2.0f, 3.6f) * scale;
                // A paler halo first, then a smaller bone dot shifted −15% of the radius in x and
                // +15% in y, which stays inside the halo.
                Dot(c, bx, by, br, zone, 0.45f, false, 0.7f);
                Dot(c, bx - br * 0.15f, by + br * 0.15f, br * 0.6f, bone, 0.55f, false, 0.7f);
            }
            for (int i = 0; i < 320; i++)
                Dot(c, R(rng, 0, size), R(rng, 0, size), R(rng, 0.55f, 1.5f) * scale, bone, R(rng, 0.65f, 0.95f), false, 0.4f);
            for (int i = 0; i < 150; i++)
            {
                float dx = R(rng, 0, size), dy = R(rng, 0, size), dr = R(rng, 1f, 2.6f) * scale;
                Dot(c, dx, dy, dr, hair, 0.92f, false, 0.3f);
                // A small greyish dot offset by 30% of the radius inside each dark clump.
                Dot(c, dx - dr * 0.3f, dy + dr * 0.3f, dr * 0.35f, violet, 0.55f, false, 0.5f);
            }
        }

        // --- [2] Peat: moss patches, crumb fibres, light specks, sprouts -------
        private static void PaintPeat(Canvas c, Random rng, float scale, int seed)
        {
            int size = c.Size;
            Rgb moss = new Rgb(0.180f, 0.360f, 0.120f);
            Rgb crumb = new Rgb(0.360f, 0.260f, 0.150f);
            Rgb black = new Rgb(0.060f, 0.045f, 0.035f);
            Rgb sprout = new Rgb(0.340f, 0.520f, 0.140f);
            Rgb shoot = new Rgb(0.780f, 0.920f, 0.550f);
            Rgb speck = new Rgb(0.600f, 0.660f, 0.580f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    // Moss only where the Fbm exceeds 0.54, reaching a full blend of 0.68 at 0.70.
                    // The added offsets shift the pattern away from the base field, and since the
                    // noise repeats with period 1, the shifted field still tiles.
                    float patch = SmoothStep(0.54f, 0.70f, Fbm(u + 0.31f, v + 0.67f, 4, 4, seed + 400)) * 0.68f;
                    if (patch <= 0f)
                        continue;
                    // Tone runs from 0.6 to 1.0 and darkens the moss colour per pixel before
                    // blending.
                    float tone = 0.6f + 0.4f * ValueNoise(u, v, 96, seed + 9);
                    int o = c.Index(x, y);
                    c.Pixels[o] += (moss.R * tone - c.Pixels[o]) * patch;
                    c.Pixels[o + 1] += (moss.G * tone - c.Pixels[o + 1]) * patch;
                    c.Pixels[o + 2] += (moss.B * tone - c.Pixels[o + 2]) * patch;
                }
            for (int i = 0; i < 150; i++)
                Fibre(c, rng, R(rng, 0, size), R(rng, 0, size), R(rng, 6f, 14f) * scale, R(rng, 0.45f, 0.75f) * scale, (i % 3 == 0 ? black : crumb), (i % 3 == 0 ? 0.55f : 0.38f));
            for (int i = 0; i < 90; i++)
                Dot(c, R(rng, 0, size), R(rng, 0, size), R(rng, 0.5f, 1.0f) * scale, speck, R(rng, 0.2f, 0.4f), false, 0.4f);
            for (int i = 0; i < 9; i++)
            {
                float cx = R(rng, 0, size), cy = R(rng, 0, size), len = R(rng, 4.5f, 9f) * scale;
                // Each sprout is one broad dot, a second dot offset toward +x/+y, and a small
                // bright tip offset toward −x/+y.
                Dot(c, cx, cy, len, sprout, 0.50f, false, 0.45f);
                Dot(c, cx + len * 0.35f, cy + len * 0.2f, len * 0.55f, sprout, 0.35f, false, 0.6f);
                Dot(c, cx - len * 0.28f, cy + len * 0.3f, len * 0.22f, shoot, 0.65f, false, 0.5f);
            }
        }

        // --- [3] Golden Loam: ochre patches, coarse grains, gold flecks and glints
        private static void PaintGoldenLoam(Canvas c, Random rng, float scale, int seed)
        {
            int size = c.Size;
            Rgb ochre = new Rgb(0.660f, 0.480f, 0.200f);
            Rgb grain = new Rgb(0.780f, 0.640f, 0.400f);
            Rgb gold = new Rgb(0.880f, 0.600f, 0.120f);
            Rgb gold_hot = new Rgb(1.000f, 0.860f, 0.320f);
            Rgb gleam = new Rgb(1.000f, 0.960f, 0.700f);

            for (int i = 0; i < 38; i++)
                Dot(c, R(rng, 0, size), R(rng, 0, size), R(rng, 3f, 7f) * scale, ochre, 0.40f, false, 0.75f);
            for (int i = 0; i < 26; i++)
                Fibre(c, rng, R(rng, 0, size), R(rng, 0, size), R(rng, 8f, 18f) * scale, 0.7f * scale, grain, 0.65f);
            for (int i = 0; i < 210; i++)
            {
                float gx = R(rng, 0, size), gy = R(rng, 0, size), gr = R(rng, 0.7f, 2.1f) * scale;
                // Even-indexed grains use gold and odd-indexed ones use the hotter gold. Each gets
                // a small gleam dot offset to −x/+y.
                Dot(c, gx, gy, gr, (i % 2 == 0 ? gold : gold_hot), R(rng, 0.8f, 1.0f), false, 0.3f);
                Dot(c, gx - gr * 0.25f, gy + gr * 0.25f, gr * 0.4f, gleam, 0.7f, false, 0.4f);
            }
            for (int i = 0; i < 26; i++)
            {
                float cx = R(rng, 0, size), cy = R(rng, 0, size), rr = R(rng, 3.5f, 7f) * scale;
                // A glint is an additive glow, a horizontal and a vertical gleam stroke of
                // half-length rr crossing at the centre, and a bright centre dot painted last.
                Dot(c, cx, cy, 2.4f * scale, gold_hot, 0.35f, true, 0.9f);
                Stroke(c, cx - rr, cy, cx + rr, cy, 0.45f * scale, gleam, 0.85f);
                Stroke(c, cx, cy - rr, cx, cy + rr, 0.45f * scale, gleam, 0.85f);
                Dot(c, cx, cy, 0.9f * scale, gleam, 1.0f, false, 0.2f);
            }
        }

        // --- Primordial Soil (default): cyan and magenta filaments, glowing spores
        private static void PaintPrimordial(Canvas c, Random rng, float scale, int seed)
        {
            int size = c.Size;
            Rgb cyan = new Rgb(0.20f, 0.85f, 1.00f);
            Rgb mag = new Rgb(0.55f, 0.30f, 1.00f);
            Rgb core = new Rgb(0.85f, 0.97f, 1.00f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    // Ridged noise: 1 − |2f − 1| peaks at 1 where the Fbm crosses 0.5, so ridges
                    // follow its mid-level contours.
                    float f1 = 1f - Math.Abs(2f * Fbm(u, v, 3, 4, seed + 11) - 1f);
                    float f2 = 1f - Math.Abs(2f * Fbm(u + 0.5f, v + 0.25f, 4, 3, seed + 23) - 1f);
                    // High powers thin the ridges into filaments. Example: f1 0.99 gives 0.99^90 ≈
                    // 0.405, while 0.97 gives only about 0.064. The lower power 18 makes the
                    // wider, fainter halo.
                    float core1 = (float)Math.Pow(f1, 90);
                    float halo1 = (float)Math.Pow(f1, 18) * 0.16f;
                    float mag1 = (float)Math.Pow(f2, 110) * 0.55f;
                    int o = c.Index(x, y);
                    // Added to the base colour, so filament cores can exceed 1 and saturate in
                    // ToByte.
                    c.Pixels[o] += cyan.R * (halo1 + core1 * 0.9f) + mag.R * mag1 + core.R * core1 * 0.35f;
                    c.Pixels[o + 1] += cyan.G * (halo1 + core1 * 0.9f) + mag.G * mag1 + core.G * core1 * 0.35f;
                    c.Pixels[o + 2] += cyan.B * (halo1 + core1 * 0.9f) + mag.B * mag1 + core.B * core1 * 0.35f;
                }
            for (int i = 0; i < 70; i++)
            {
                float gx = R(rng, 0, size), gy = R(rng, 0, size);
                // Each spore is a faint additive cyan glow with a small, near-opaque core drawn
                // over it.
                Dot(c, gx, gy, R(rng, 2f, 3.5f) * scale, cyan, 0.16f, true, 0.9f);
                Dot(c, gx, gy, R(rng, 0.5f, 1.1f) * scale, core, R(rng, 0.6f, 1.0f), false, 0.3f);
            }
            for (int i = 0; i < 12; i++)
            {
                float sx = R(rng, 0, size), sy = R(rng, 0, size), sr = R(rng, 2.2f, 4.2f) * scale;
                // Twelve larger orbs: an additive glow 2.2× the radius, a blue body, and a
                // highlight offset to −x/+y.
                Dot(c, sx, sy, sr * 2.2f, cyan, 0.18f, true, 0.9f);
                Dot(c, sx, sy, sr, new Rgb(0.10f, 0.45f, 0.70f), 0.9f, false, 0.35f);
                Dot(c, sx - sr * 0.25f, sy + sr * 0.3f, sr * 0.45f, core, 0.9f, false, 0.4f);
            }
        }

        // --- [5] Spore-Infused Soil: bark humus, fungal strands, drifting motes
        private static void PaintSporeInfused(Canvas c, Random rng, float scale, int seed)
        {
            int size = c.Size;
            Rgb strand = new Rgb(0.62f, 0.86f, 0.82f);
            Rgb bark = new Rgb(0.30f, 0.20f, 0.12f);
            Rgb bark2 = new Rgb(0.46f, 0.33f, 0.20f);
            Rgb cyan = new Rgb(0.18f, 0.58f, 1.00f);
            Rgb core = new Rgb(0.74f, 0.93f, 1.00f);

            for (int i = 0; i < 70; i++)
            {
                float bx = R(rng, 0, size), by = R(rng, 0, size), br = R(rng, 1.2f, 3f) * scale;
                // Bark chips are dark dots with a lighter inner dot offset by 30% of the radius.
                Dot(c, bx, by, br, bark, 0.85f, false, 0.35f);
                Dot(c, bx - br * 0.3f, by + br * 0.3f, br * 0.45f, bark2, 0.6f, false, 0.5f);
            }
            for (int i = 0; i < 120; i++)
                Fibre(c, rng, R(rng, 0, size), R(rng, 0, size), R(rng, 10f, 24f) * scale, R(rng, 0.35f, 0.6f) * scale, strand, R(rng, 0.25f, 0.45f));
            for (int i = 0; i < 9; i++)
            {
                float mx = R(rng, 0, size), my = R(rng, 0, size), mr = R(rng, 2.5f, 4.5f) * scale;
                // Nine larger motes, each built as an additive glow 2.6× the radius, a blue body
                // and an offset highlight.
                Dot(c, mx, my, mr * 2.6f, cyan, 0.20f, true, 0.9f);
                Dot(c, mx, my, mr, new Rgb(0.10f, 0.38f, 0.78f), 0.9f, false, 0.35f);
                Dot(c, mx - mr * 0.2f, my + mr * 0.25f, mr * 0.45f, core, 0.9f, false, 0.4f);
            }
            for (int i = 0; i < 130; i++)
            {
                float px = R(rng, 0, size), py = R(rng, 0, size);
                // Small drifting motes: a faint additive glow and a bright core, the same pattern
                // as the Primordial spores.
                Dot(c, px, py, R(rng, 1.6f, 3f) * scale, cyan, 0.15f, true, 0.9f);
                Dot(c, px, py, R(rng, 0.45f, 0.9f) * scale, core, R(rng, 0.6f, 1.0f), false, 0.3f);
            }
        }

        // --- [6] Eitr-Fertilized Soil: bone flecks, dark clumps, lilac bloom ----
        private static void PaintEitrFertilized(Canvas c, Random rng, float scale, int seed)
        {
            int size = c.Size;
            Rgb bone = new Rgb(0.930f, 0.900f, 0.790f);
            Rgb hair = new Rgb(0.045f, 0.040f, 0.060f);
            Rgb shade = new Rgb(0.34f, 0.28f, 0.42f);
            Rgb lilac = new Rgb(0.78f, 0.42f, 1.00f);
            Rgb petal = new Rgb(0.97f, 0.82f, 1.00f);

            // Bone flecks and dark clumps go down before the bloom, so the additive bloom
            // brightens over them.
            for (int i = 0; i < 170; i++)
                Dot(c, R(rng, 0, size), R(rng, 0, size), R(rng, 0.5f, 1.3f) * scale, bone, R(rng, 0.55f, 0.9f), false, 0.4f);
            for (int i = 0; i < 80; i++)
            {
                float dx = R(rng, 0, size), dy = R(rng, 0, size), dr = R(rng, 1f, 2.3f) * scale;
                Dot(c, dx, dy, dr, hair, 0.92f, false, 0.3f);
                Dot(c, dx - dr * 0.3f, dy + dr * 0.3f, dr * 0.35f, shade, 0.55f, false, 0.5f);
            }
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                    float bloom = 1f - Math.Abs(2f * Fbm(u + 0.17f, v + 0.43f, 3, 4, seed + 31) - 1f);
                    // Power 140 thins the bloom ridges more than the Primordial filaments at power
                    // 90, and the power-24 halo adds a faint lilac wash.
                    float bloomCore = (float)Math.Pow(bloom, 140);
                    float bloomHalo = (float)Math.Pow(bloom, 24) * 0.10f;
                    int o = c.Index(x, y);
                    c.Pixels[o] += lilac.R * (bloomHalo + bloomCore * 0.75f) + petal.R * bloomCore * 0.3f;
                    c.Pixels[o + 1] += lilac.G * (bloomHalo + bloomCore * 0.75f) + petal.G * bloomCore * 0.3f;
                    c.Pixels[o + 2] += lilac.B * (bloomHalo + bloomCore * 0.75f) + petal.B * bloomCore * 0.3f;
                }
            for (int i = 0; i < 26; i++)
            {
                float cx = R(rng, 0, size), cy = R(rng, 0, size), petalR = R(rng, 1.4f, 3f) * scale;
                // Blossoms are an additive glow at 2.4× the petal radius, a lilac body and a pale
                // offset centre.
                Dot(c, cx, cy, petalR * 2.4f, lilac, 0.20f, true, 0.9f);
                Dot(c, cx, cy, petalR, lilac, 0.85f, false, 0.35f);
                Dot(c, cx - petalR * 0.25f, cy + petalR * 0.3f, petalR * 0.45f, petal, 0.9f, false, 0.4f);
            }
        }

        // ---------------------------------------------------------------------
        // RGBA output (fully opaque).
        // ---------------------------------------------------------------------

        private static byte[] ToRgba(Canvas canvas)
        {
            int count = canvas.Size * canvas.Size;
            byte[] pixels = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                // Canvas floats become bytes clamped to 0–255, and alpha is always 255, so the
                // ground has no transparency.
                pixels[i * 4] = ToByte(canvas.Pixels[i * 3]);
                pixels[i * 4 + 1] = ToByte(canvas.Pixels[i * 3 + 1]);
                pixels[i * 4 + 2] = ToByte(canvas.Pixels[i * 3 + 2]);
                pixels[i * 4 + 3] = 255;
            }
            return pixels;
        }

        /// <summary>
        /// Clamps to [0, 1], scales to 255 and rounds. Math.Round's default mode sends halves to
        /// the even integer, so 0.5 maps to 128.
        /// </summary>
        private static byte ToByte(float v) => (byte)Math.Round(Clamp01(v) * 255f);

        // ---------------------------------------------------------------------
        // Icon: the soil painting sampled onto a shaded sphere with a soft halo,
        // transparent outside it.
        // ---------------------------------------------------------------------

        // Painted icon (no tile supplied).
        internal static byte[] GenerateIcon(int soilIndex, int size)
        {
            // The icon's source canvas is always painted at GroundSize whatever the icon size.
            // ComposeIcon picks the nearest source pixel and does no filtering.
            Canvas ground = PaintSoil(soilIndex, GroundSize);
            return ComposeIcon(ground, size);
        }

        internal static byte[] GenerateIconFromTile(float[] tile, int tileSize, int soilIndex, int size)
        {
            // tileSize sets the canvas size, and the icon samples the middle of that canvas.
            Canvas ground = RecolorTile(tile, tileSize, soilIndex);
            return ComposeIcon(ground, size);
        }

        // Recolours an RGBA icon: luminance is stretched across the range of its
        // opaque pixels and mapped through the soil's icon gradient; the alpha
        // channel is kept unchanged.
        internal static byte[] RecolorIcon(byte[] source, int size, int soilIndex)
        {
            // source must hold size·size·4 bytes.
            Rgb[] stops = IconStops(soilIndex);
            int count = size * size;
            float[] lum = new float[count];
            int[] hist = new int[256];
            int opaque = 0;
            for (int i = 0; i < count; i++)
            {
                float l = (0.2126f * source[i * 4] + 0.7152f * source[i * 4 + 1] + 0.0722f * source[i * 4 + 2]) / 255f;
                lum[i] = l;
                // Only pixels with alpha ≥ 128 feed the histogram, so transparent surroundings do
                // not skew the stretch.
                if (source[i * 4 + 3] >= 128)
                {
                    hist[Math.Min(255, (int)(Clamp01(l) * 255f))]++;
                    opaque++;
                }
            }
            float lo = 0f, hi = 1f;
            // Needs at least 16 opaque pixels for a stable stretch; below that the full range 0 to
            // 1 is used. hi is kept at least 0.04 above lo.
            if (opaque >= 16)
            {
                lo = Percentile(hist, opaque, 0.02f);
                hi = Math.Max(Percentile(hist, opaque, 0.98f), lo + 0.04f);
            }

            byte[] pixels = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                byte a = source[i * 4 + 3];
                // Nearly transparent pixels (alpha < 8) take the mid stop, so their hidden colour
                // is a neutral ramp tone and not a stretched extreme.
                float t = a < 8 ? 0.5f : Clamp01((lum[i] - lo) / (hi - lo));
                Rgb col = Gradient(stops, t);
                pixels[i * 4] = ToByte(col.R);
                pixels[i * 4 + 1] = ToByte(col.G);
                pixels[i * 4 + 2] = ToByte(col.B);
                pixels[i * 4 + 3] = a;
            }
            return pixels;
        }

        private static byte[] ComposeIcon(Canvas ground, int size)
        {
            int groundSize = ground.Size;
            byte[] pixels = new byte[size * size * 4];
            // Disc radius is 43% of the size. Example: size 128 gives a horizontal radius of 55.04
            // px and a vertical radius of 47.33 px (× 0.86), centred at x 64 and y 61.44, that is,
            // shifted 2% of the size toward row 0.
            float centre = size / 2f, radius = size * 0.43f;
            // The light vector normalises to about (−0.507, 0.645, 0.571). The shade below is its
            // dot product with the disc's surface normal (nx, ny, nz).
            Vector3f light = Normalize(-0.55f, 0.70f, 0.62f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x + 0.5f - centre) / radius;
                    float ny = (y + 0.5f - (centre - size * 0.02f)) / (radius * 0.86f);
                    float dist2 = nx * nx + ny * ny;
                    int o = (y * size + x) * 4;
                    float hx = nx + 0.03f;
                    // The halo uses the disc's ellipse, moved 7% of the size toward row 0 and
                    // slightly toward −x. Its alpha reaches 0.38 and fades to zero at distance
                    // 1.18.
                    float hy = (y + 0.5f - (centre - size * 0.07f)) / (radius * 0.86f);
                    float hd = (float)Math.Sqrt(hx * hx + hy * hy);
                    float halo = (1f - SmoothStep(0.85f, 1.18f, hd)) * 0.38f;
                    // Beyond 1.12 only the halo is written; the colour bytes stay 0 from the
                    // array's creation.
                    if (dist2 > 1.2544f)            // 1.12 * 1.12
                    {
                        pixels[o + 3] = ToByte(halo);
                        continue;
                    }
                    float dist = (float)Math.Sqrt(dist2);
                    // Full coverage inside 0.95, falling to zero about one pixel (1/radius) past
                    // the disc edge, which anti-aliases the outline.
                    float edge = 1f - SmoothStep(0.95f, 1f + 1f / radius, dist);
                    // Globe: the disc samples the painted field at a gentle zoom,
                    // so the relief shading reads as a ball rather than a sticker.
                    float u = 0.5f + nx * 0.3f;
                    float v = 0.5f + ny * 0.3f;
                    // The disc samples the middle 60% of the ground. At groundSize 256, nx −1 and 1
                    // sample columns 51 and 204. Index wraps any coordinate that falls outside.
                    int sx = (int)(u * groundSize), sy = (int)(v * groundSize);
                    int gi = ground.Index(sx, sy);
                    float gr = ground.Pixels[gi], gg = ground.Pixels[gi + 1], gb = ground.Pixels[gi + 2];
                    // Treats the disc as a hemisphere: nz = √(1 − r²), clamped to zero at and
                    // beyond the rim.
                    float nz = (float)Math.Sqrt(Math.Max(0f, 1f - Math.Min(1f, dist2)));
                    float shade = Math.Max(0f, nx * light.X + ny * light.Y + nz * light.Z);
                    // Brightness runs from 0.62 on faces turned away to 1.24 facing the light.
                    // Example: at the centre shade is 0.571, so lit is about 0.974.
                    float lit = 0.62f + 0.62f * shade;
                    gr *= lit; gg *= lit; gb *= lit;
                    // A narrow highlight: shade^14, scaled by 0.16, added equally to every
                    // channel.
                    float sheen = (float)Math.Pow(shade, 14) * 0.16f;
                    gr += sheen; gg += sheen; gb += sheen;
                    float rim = SmoothStep(0.8f, 1f, dist);
                    // The rim darkens by up to 55% from distance 0.8 out to the edge.
                    float dim = 1f - 0.55f * rim;
                    gr *= dim; gg *= dim; gb *= dim;
                    // The halo only fills what the disc leaves uncovered, so inside the disc alpha
                    // stays at edge, and past it alpha falls to the halo.
                    float haloShare = halo * (1f - edge);
                    float alpha = edge + haloShare;
                    // The colour is the sphere's share of the combined alpha, and the halo
                    // contributes black. Output is straight alpha, not premultiplied. Example:
                    // edge 0.5 and halo 0.38 give haloShare 0.19, alpha 0.69 and coverage about 0.72.
                    float coverage = alpha > 0f ? edge / alpha : 0f;
                    pixels[o] = ToByte(gr * coverage);
                    pixels[o + 1] = ToByte(gg * coverage);
                    pixels[o + 2] = ToByte(gb * coverage);
                    pixels[o + 3] = ToByte(alpha);
                }
            }
            return pixels;
        }

        private struct Vector3f
        {
            internal float X, Y, Z;
        }

        private static Vector3f Normalize(float x, float y, float z)
        {
            float len = (float)Math.Sqrt(x * x + y * y + z * z);
            // A zero-length input divides by zero; the only call passes a fixed nonzero vector.
            return new Vector3f { X = x / len, Y = y / len, Z = z / len };
        }

        private struct Rgb
        {
            internal float R, G, B;

            internal Rgb(float r, float g, float b)
            {
                R = r; G = g; B = b;
            }

            /// <summary>
            /// t is not clamped, so callers keep it within [0, 1] to stay between a and b.
            /// </summary>
            internal static Rgb Lerp(Rgb a, Rgb b, float t)
                => new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
        }
    }
}
