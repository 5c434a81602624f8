using System;

namespace WoodenDollScrap.Geometry
{
    /// <summary>
    /// A light wood grain, made in code: growth rings bent by a seeded noise, with fine grain
    /// streaks along them. Every noise lattice repeats over the tile, so the texture is seamless
    /// when repeated.
    /// </summary>
    public static class WoodTexture
    {
        // The rings run across v; a whole number of them fits in the tile.
        const int Rings = 9;

        /// <summary>size x size opaque RGBA bytes, first row at the bottom.</summary>
        public static byte[] GenerateRgba(int size, int seed)
        {
            var rgba = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size, v = y / (float)size;
                    // Three octaves bend the rings; the warp spans about one ring width.
                    float warp = Noise(u, v, 3, 2, seed) * 0.6f + Noise(u, v, 6, 4, seed + 1) * 0.3f
                                 + Noise(u, v, 12, 8, seed + 2) * 0.1f;
                    float ring = v * Rings + warp * 1.4f;
                    ring -= MathF.Floor(ring);
                    // Late wood: a narrow dark band at the end of each ring.
                    float late = MathF.Pow(ring, 6f);
                    // Fine grain: streaks long along u and short across v.
                    float grain = Noise(u, v, 8, 160, seed + 3);
                    float dark = Math.Clamp(0.55f * late + 0.25f * grain, 0f, 1f);

                    int i = (y * size + x) * 4;
                    rgba[i] = Shade(222f, 168f, dark);
                    rgba[i + 1] = Shade(182f, 128f, dark);
                    rgba[i + 2] = Shade(132f, 84f, dark);
                    rgba[i + 3] = 255;
                }
            return rgba;
        }

        static byte Shade(float light, float darkest, float t)
        {
            return (byte)MathF.Round(light + (darkest - light) * t);
        }

        /// <summary>
        /// Smooth value noise in 0..1 on a lattice of cellsU x cellsV cells over the tile. The
        /// lattice wraps at the tile's edges, so the noise is periodic.
        /// </summary>
        static float Noise(float u, float v, int cellsU, int cellsV, int seed)
        {
            float fu = u * cellsU, fv = v * cellsV;
            int iu = (int)MathF.Floor(fu), iv = (int)MathF.Floor(fv);
            float tu = Smooth(fu - iu), tv = Smooth(fv - iv);
            float a = Lattice(iu, iv, cellsU, cellsV, seed), b = Lattice(iu + 1, iv, cellsU, cellsV, seed);
            float c = Lattice(iu, iv + 1, cellsU, cellsV, seed), d = Lattice(iu + 1, iv + 1, cellsU, cellsV, seed);
            float bottom = a + (b - a) * tu, top = c + (d - c) * tu;
            return bottom + (top - bottom) * tv;
        }

        static float Smooth(float t) { return t * t * (3f - 2f * t); }

        /// <summary>A hashed lattice value in 0..1, the same for a seed on every run.</summary>
        static float Lattice(int iu, int iv, int cellsU, int cellsV, int seed)
        {
            unchecked
            {
                uint h = (uint)(iu % cellsU) * 374761393u + (uint)(iv % cellsV) * 668265263u + (uint)seed * 2246822519u;
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777215f;
            }
        }
    }
}
