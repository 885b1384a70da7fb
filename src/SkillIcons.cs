/*
 * Draws 96×96 ability icons from signed distance shapes, building one texture per element and slot
 * on first request and reusing it afterwards. Get maps each pixel centre into the range -1..1 and
 * asks Shape for a distance, negative inside, and whether the pixel is in a highlighted core. It
 * then picks colour bands derived from the element's tint. Both the element's integer value and
 * the slot must be 0 to 3 to fit the cache.
 */
using UnityEngine;

namespace ElementsCombat
{
    /// <summary>Íconos de las habilidades generados píxel a píxel y guardados en caché
    /// por elemento y casilla.</summary>
    public static class SkillIcons
    {
        static readonly Texture2D[,] cache = new Texture2D[4, 4];
        const int Size = 96;

        public static Texture2D Get(Element e, int slot)
        {
            var c = cache[(int)e, slot];
            // Unity's object truth test also treats a destroyed texture as missing, so it is
            // rebuilt.
            if (c) return c;
            c = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            cache[(int)e, slot] = c;
            var tint = Catalog.Tint(e);
            var light = Color.Lerp(tint, Color.white, 0.45f);
            var dark = Color.Lerp(tint, Color.black, 0.35f);
            var line = new Color(0.12f, 0.1f, 0.1f);
            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Maps pixel centres: x=0 gives about -0.99 and x=95 about 0.99.
                float u = (x + 0.5f) / Size * 2f - 1f, v = (y + 0.5f) / Size * 2f - 1f;
                bool core;
                float d = Shape(slot, u, v, out core);
                // Bands by distance: deeper than 0.06 inside is the tint, or the light colour in
                // the core; the last 0.06 inside is dark; up to 0.045 outside is the outline;
                // beyond that is transparent.
                var col = d < -0.06f ? (core ? light : tint) : d < 0f ? dark : d < 0.045f ? line : Color.clear;
                // Outline alpha fades from 1 at d=0.03 to 0 at d=0.05; at d=0.04 it is 0.5.
                if (col.a > 0 && d >= 0) col.a = Mathf.Clamp01(1f - (d - 0.03f) / 0.02f);
                pixels[y * Size + x] = col;
            }
            c.SetPixels(pixels); c.Apply();
            return c;
        }
        /// <summary>
        /// Distance to a circle's edge, negative inside.
        /// </summary>
        static float Circle(float u, float v, float cx, float cy, float r) => Mathf.Sqrt((u - cx) * (u - cx) + (v - cy) * (v - cy)) - r;
        static float Shape(int slot, float u, float v, out bool core)
        {
            core = false;
            switch (slot)
            {
                case 0: // estrella + chispa interior
                {
                    // anillo con pinchos
                    float ring = Mathf.Abs(Circle(u, v, 0, 0, 0.42f)) - 0.11f;
                    float ang = Mathf.Atan2(v, u);
                    float radial = Mathf.Sqrt(u * u + v * v);
                    // |sin(4·angle)| gives eight lobes; the spikes count only between radius 0.55
                    // and 0.86, and elsewhere the value 1 keeps them out.
                    float spike = Mathf.Abs(Mathf.Sin(ang * 4f)) * radial - 0.1f;
                    float spikeMask = (radial > 0.55f && radial < 0.86f) ? spike : 1f;
                    float shape = Mathf.Min(ring, spikeMask);
                    core = Circle(u, v, 0, 0, 0.20f) < 0f;
                    return Mathf.Min(shape, Circle(u, v, 0, 0, 0.20f));
                }
                case 1: // ráfaga de tres rayos
                {
                    float best = 1f;
                    for (int k = -1; k <= 1; k++)
                    {
                        // Three rays fan out from (-0.5, -0.45) at 0.05, 0.55 and 1.05 radians; dx
                        // runs along a ray, dy across it. Width tapers from 0.14 at the base
                        // toward 0.03 and the ray ends at dx 1.05; the far part of the middle ray
                        // is the core.
                        float phase = k * 0.5f + 0.55f;
                        float c = Mathf.Cos(phase), s = Mathf.Sin(phase);
                        float dx = (u + 0.5f) * c + (v + 0.45f) * s;
                        float dy = -(u + 0.5f) * s + (v + 0.45f) * c;
                        float w = 0.03f + 0.11f * (1f - Mathf.Clamp01(dx / 1.1f));
                        float d = (dx < 0f || dx > 1.05f) ? 1f : Mathf.Abs(dy) - w;
                        if (dx > 0.8f && k == 0) core = true;
                        best = Mathf.Min(best, d);
                    }
                    return best;
                }
                case 2: // círculo con barra en diagonal
                {
                    float mainBar = Circle(u, v, 0.28f, 0.2f, 0.26f);
                    // 0.71 approximates cos 45°, rotating about the circle's centre; the bar runs
                    // 1.1 back toward the lower left, its half-width shrinking from 0.2 to 0.
                    float du = (u - 0.28f) * 0.71f + (v - 0.2f) * 0.71f, dv = -(u - 0.28f) * 0.71f + (v - 0.2f) * 0.71f;
                    float bar = (du > 0f || du < -1.1f) ? 1f : Mathf.Abs(dv) - 0.2f * (1f + du / 1.1f);
                    core = Circle(u, v, 0.3f, 0.22f, 0.12f) < 0f;
                    return Mathf.Min(mainBar, bar);
                }
                // Covers slot 3 and any other value; an offset inner disc marks the core.
                default: // disco
                    core = Circle(u, v, -0.15f, 0.12f, 0.3f) < 0f;
                    return Circle(u, v, 0f, -0.02f, 0.62f);
            }
        }
    }
}
