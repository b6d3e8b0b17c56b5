/*
 * Draws every texture and GUIStyle in code by working out each pixel's colour and coverage from
 * its distance to a shape's edge, then uploading the pixels with SetPixels and Apply. Each builder
 * first makes a string key from its parameters, with colours reduced to whole 0–255 channel
 * numbers by K. It returns a cached result from one of two static dictionaries: GUIStyles go in
 * _rounded and bare textures in _tex. A cached entry is only reused while its texture still
 * exists; otherwise it is drawn again. Bar builds on Rounded by reading that texture back and
 * regrading it, and Ring rounds its progress to 40 steps so only a bounded set of textures is ever
 * cached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    internal enum Kind { Skill, Milestone, Generic, Status, Event }

    // Procedurally-drawn textures so the look ships as one self-contained DLL
    // with no art assets. Rounded rectangles are
    // rendered with an antialiased signed-distance field and presented as a
    // 9-sliced GUIStyle, which lets every panel keep an arbitrary pixel height.
    internal static class Tex
    {
        /// <summary>
        /// Truncates each channel to an int and joins them with commas, so (1, 0.5, 0, 1) gives
        /// "255,127,0,255"; colours closer than 1/255 per channel share a key and so share a cached
        /// texture.
        /// </summary>
        private static string K(Color c) => ((int)(c.r * 255)) + "," + ((int)(c.g * 255)) + "," + ((int)(c.b * 255)) + "," + ((int)(c.a * 255));

        /// <summary>
        /// Every texture is RGBA32 with no mipmaps; Clamp stops bilinear sampling at a border from
        /// pulling in pixels from the opposite edge.
        /// </summary>
        private static Texture2D New(int w, int h)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // HideAndDontSave keeps these textures out of the hierarchy, out of saved scenes and
            // alive across scene loads, which the static caches depend on.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Neither cache is ever cleared; keys carry a shape prefix such as "bar|" or "blade|" so
        /// different shapes with equal parameters do not collide, while plain Rounded keys begin
        /// with the radius.
        /// </summary>
        private static readonly Dictionary<string, GUIStyle> _rounded = new Dictionary<string, GUIStyle>();
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();

        internal static GUIStyle Rounded(int r, Color fill, Color border, float bw)
        {
            string key = r + "|" + K(fill) + "|" + K(border) + "|" + bw;
            // Unity's overloaded null test treats a destroyed texture as null, so a style whose
            // background was destroyed is rebuilt rather than returned.
            if (_rounded.TryGetValue(key, out GUIStyle cached) && cached.normal.background != null) return cached;

            // The texture holds two corner arcs of radius r plus a 2-pixel flat band, e.g. r = 6
            // gives 14 px with centre 7.
            int s = r * 2 + 2;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            float cx = s / 2f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Subtracting 1 and clamping at zero flattens the central band, giving the
                    // signed distance to a rounded box; with r = 6, pixel (0, 6) gets dx = 5.5, dy
                    // = 0, d = −0.5 and is fully opaque, while corner (0, 0) gets d ≈ 1.78 and is
                    // transparent.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - cx) - 1f, 0f);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - cx) - 1f, 0f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy) - r;
                    // The coverage ramps across one pixel, from opaque at d = −0.5 to clear at d =
                    // 0.5.
                    float alpha = Mathf.Clamp01(0.5f - d);
                    Color c = fill;
                    if (bw > 0 && border.a > 0)
                    {
                        // With bw = 2 the ring value is 0 (border colour) down to d = −1.5 and 1
                        // (fill) from d = −2.5, so the border is about bw pixels wide.
                        float ring = Mathf.Clamp01(0.5f - (d + bw));
                        c = Color.Lerp(border, fill, ring);
                    }
                    // Coverage is applied after the blend, so the border's or fill's own alpha is
                    // kept and then faded at the edge.
                    c.a *= alpha;
                    px[y * s + x] = c;
                }
            }
            t.SetPixels(px);
            t.Apply();

            cached = new GUIStyle();
            cached.normal.background = t;
            // The slices split the texture exactly in half, so each corner region holds a whole
            // rounded corner and keeps its pixel size however large the drawn rect is.
            cached.border = new RectOffset(r + 1, r + 1, r + 1, r + 1);
            _rounded[key] = cached;
            return cached;
        }

        // A beveled bar: the same silhouette as a rounded rect, but graded so
        // its top edge reads brighter and its base deeper.
        internal static GUIStyle Bar(int r, Color fill)
        {
            string key = "bar|" + r + "|" + K(fill);
            if (_rounded.TryGetValue(key, out GUIStyle cached) && cached.normal.background != null) return cached;
            // Apply() without makeNoLongerReadable leaves the texture readable, which GetPixels
            // here relies on.
            cached = Rounded(r, fill, Color.clear, 0f);

            // Re-light the same shape with a vertical grade.
            Texture2D src = cached.normal.background;
            Color[] px = src.GetPixels();
            int n = src.width;
            for (int y = 0; y < n; y++)
            {
                // Texture row 0 is the bottom, so the multiplier runs from 0.78 on the bottom row
                // to 1.18 on the top; n is at least 2, so n − 1 is never zero.
                float v = (float)y / (n - 1);
                float k = Mathf.Lerp(0.78f, 1.18f, v);
                for (int x = 0; x < n; x++)
                {
                    Color c = px[y * n + x];
                    // Brightened channels are clamped at 1 and alpha is kept, so the silhouette
                    // matches the plain rounded shape.
                    px[y * n + x] = new Color(Mathf.Clamp01(c.r * k), Mathf.Clamp01(c.g * k), Mathf.Clamp01(c.b * k), c.a);
                }
            }
            // The grade goes into a new texture, so the cached Rounded style that other callers
            // share is left unchanged.
            Texture2D t = New(n, n);
            t.SetPixels(px);
            t.Apply();
            GUIStyle s = new GUIStyle();
            s.normal.background = t;
            // Both textures are the same size, so the slice borders carry over unchanged.
            s.border = cached.border;
            _rounded[key] = s;
            return s;
        }

        // Darkening toward the edges, used as a dim backdrop drawn over the
        // scene without touching the game's own renderer.
        internal static Texture2D Vignette(Color c)
        {
            string key = "vig|" + K(c);
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int s = 128;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Each axis is normalised to 0 at the centre and 1 at the edge, and Max makes
                    // the falloff follow a square rather than a circle.
                    float dx = Mathf.Abs(x + 0.5f - s / 2f) / (s / 2f);
                    float dy = Mathf.Abs(y + 0.5f - s / 2f) / (s / 2f);
                    float d = Mathf.Max(dx, dy);
                    // Clear inside 0.55 of the half-size and full at the edge; squaring eases it
                    // in, so d = 0.775 gives a = 0.5 and a final alpha of 0.25 × c.a.
                    float a = Mathf.Clamp01((d - 0.55f) / 0.45f);
                    px[y * s + x] = new Color(c.r, c.g, c.b, c.a * a * a);
                }
            t.SetPixels(px);
            t.Apply();
            _tex[key] = t;
            return t;
        }

        internal static Texture2D Solid(Color c)
        {
            string key = "solid|" + K(c);
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            // A 2×2 texture of one colour looks the same however far it is stretched.
            Texture2D t = New(2, 2);
            t.SetPixels(new[] { c, c, c, c });
            t.Apply();
            _tex[key] = t;
            return t;
        }

        internal static Texture2D Circle(Color fill, Color border)
        {
            string key = "circle|" + K(fill) + "|" + K(border);
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int s = 64;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            // The radius leaves one pixel of margin, so the antialiased edge stays inside the 64
            // px texture.
            float c = s / 2f, r = c - 1f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float d = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c)) - r;
                    float a = Mathf.Clamp01(0.5f - d);
                    Color col = fill;
                    // The border takes no width parameter: it is the colour up to about 2 px
                    // inside the edge and blends into the fill between 1.5 and 2.5 px in.
                    if (border.a > 0) col = Color.Lerp(border, fill, Mathf.Clamp01(0.5f - (d + 2f)));
                    col.a *= a;
                    px[y * s + x] = col;
                }
            t.SetPixels(px);
            t.Apply();
            _tex[key] = t;
            return t;
        }

        // A wide, tapered blade: full height over the middle of its width and
        // coming to a point at both ends. Signed-distance field: the blade
        // tapers from full height down to zero at each tip.
        internal static GUIStyle Blade(int h, Color fill, Color border, float bw)
        {
            string key = "blade|" + h + "|" + K(fill) + "|" + K(border) + "|" + bw;
            if (_rounded.TryGetValue(key, out GUIStyle cached) && cached.normal.background != null) return cached;

            // The taper is 42% of the height and at least 3 px, e.g. h = 24 gives taper 10 and
            // width 24, and h = 5 gives taper 3 and width 10.
            int taper = Mathf.Max(3, Mathf.RoundToInt(h * 0.42f));
            int w = taper * 2 + 4;
            Texture2D t = New(w, h);
            Color[] px = new Color[w * h];
            float cy = h / 2f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float frac = Mathf.Abs(y + 0.5f - cy) / cy;            // 0 middle, 1 at a tip
                    float inset = taper * frac;                             // how far the tip pulls in
                    // At mid-height the sides touch the texture edges, and they pull inward by up
                    // to taper pixels toward the top and bottom rows, so the blade comes to a
                    // point at its left and right ends.
                    float left = x + 0.5f - inset;
                    float right = w - (x + 0.5f) - inset;
                    // Here d is positive inside; the 0.8 turns horizontal distance into distance
                    // across the slanted edge, which for h = 24 moves 10 px across over 12 rows, a
                    // factor near 0.77.
                    float d = Mathf.Min(left, right) * 0.8f;
                    // The top and bottom rows also bound the shape, so the distance is capped by
                    // the vertical distance to them.
                    d = Mathf.Min(d, Mathf.Min(y + 0.5f, h - (y + 0.5f)));
                    float alpha = Mathf.Clamp01(d + 0.5f);
                    Color c = fill;
                    if (bw > 0 && border.a > 0)
                    {
                        // Pixels within bw of the edge take the border colour, and deeper ones
                        // blend into the fill.
                        float ring = Mathf.Clamp01(d - bw + 0.5f);
                        c = Color.Lerp(border, fill, ring);
                    }
                    c.a *= alpha;
                    px[y * w + x] = c;
                }
            }
            t.SetPixels(px);
            t.Apply();
            cached = new GUIStyle();
            cached.normal.background = t;
            // Only horizontal slices are set, so the tapered ends keep their pixel width as the
            // rect widens, while the height has no fixed slices and stretches the whole shape.
            cached.border = new RectOffset(taper + 2, taper + 2, 0, 0);
            _rounded[key] = cached;
            return cached;
        }

        internal static Texture2D TriangleOutline(Color c)
        {
            string key = "trio|" + K(c);
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int s = 64;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            Vector2[] pts = new Vector2[3];
            for (int i = 0; i < 3; i++)
            {
                float a = i * Mathf.PI * 2f / 3f;
                // Vertices lie 23 px from the centre at 0°, 120° and 240°, leaving 9 px of margin
                // at the top vertex for the halo that reaches about 4.5 px.
                pts[i] = new Vector2(Mathf.Sin(a) * 23f, Mathf.Cos(a) * 23f);
            }
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Texture rows run bottom-up, so the vertex at angle 0, (0, 23), lands at the
                    // top of the image.
                    Vector2 p = new Vector2(x + 0.5f - 32f, y + 0.5f - 32f);
                    // The distance is unsigned and taken to the nearest of the three edges, so the
                    // outline and its halo spread both inside and outside the triangle.
                    float d = float.MaxValue;
                    for (int i = 0; i < 3; i++) d = Mathf.Min(d, SegDist(p, pts[i], pts[(i + 1) % 3]));
                    // Everything within about 4 px of an edge gets a dark halo, and within about
                    // 1.8 px the line colour shows. The line after the Lerp keeps the halo
                    // unblended where the line colour has no coverage.
                    float alpha = Mathf.Clamp01(4f - d + 0.5f);
                    float outer = Mathf.Clamp01(1.8f - d + 0.5f);
                    Color col = Color.Lerp(new Color(0, 0, 0, 0.8f * alpha), c, outer);
                    if (outer <= 0f) col = new Color(0, 0, 0, 0.8f * alpha);
                    px[y * s + x] = col;
                }
            t.SetPixels(px);
            t.Apply();
            _tex[key] = t;
            return t;
        }

        /// <summary>
        /// Projects p onto segment ab and clamps the parameter to [0, 1], so points past an end are
        /// measured to the nearest endpoint.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            float vx = b.x - a.x, vy = b.y - a.y;
            float t = Mathf.Clamp01(((p.x - a.x) * vx + (p.y - a.y) * vy) / (vx * vx + vy * vy));
            float dx = p.x - (a.x + vx * t), dy = p.y - (a.y + vy * t);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // A simple shield (rounded crown over a tapered triangular point).
        // Heavy grey-and-brass metal, signed-distance field.
        internal static Texture2D Shield(Color border)
        {
            string key = "shield|" + K(border);
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int s = 64;
            int H = 74;
            Texture2D t = New(s, H);
            Color[] px = new Color[s * H];
            // Returns a signed distance in pixels, positive inside, as the smaller of a top-edge
            // limit and a side-width limit.
            System.Func<float, float, float> sd = (X, Y) =>
            {
                float widthAt = 0.05f + 0.05f * Mathf.Abs(X);
                // Because Y grows downward, the top edge sits at Y = 0.05 in the middle and 0.10
                // at the sides, so the crown peaks at the centre.
                float tris = (Y - widthAt) * H;
                // The half-width is 0.92 down to Y = 0.42, then shrinks along a cosine curve to
                // zero at Y = 0.97, forming the point.
                float r = Y < 0.42f ? 0.92f : 0.92f * Mathf.Pow(Mathf.Cos(Mathf.Clamp01((Y - 0.42f) / 0.55f) * Mathf.PI / 2f), 0.85f);
                // Distance is turned into pixels by the half-width of 32 px, and scaled by 0.75
                // over the tapering lower part.
                float rect = ((r - Mathf.Abs(X)) * s / 2f) * (Y < 0.42f ? 1f : 0.75f);
                return Mathf.Min(tris, rect);
            };
            for (int y = 0; y < H; y++)
                for (int x = 0; x < s; x++)
                {
                    float X = (x + 0.5f) / s * 2f - 1f;
                    // X runs from −1 to 1 left to right; since texture row 0 is the bottom, Y is 0
                    // at the top of the image and 1 at the bottom.
                    float Y = 1f - (y + 0.5f) / H;
                    float d = sd(X, Y);
                    Color c;
                    // Bands from the outside in: clear beyond 2 px, a dark fading halo up to the
                    // edge, 3 px of border colour, a 1 px dark line, then the graded fill.
                    if (d < -2f) c = Color.clear;
                    else if (d < 0f) c = new Color(0f, 0f, 0f, 0.8f * Mathf.Clamp01(d + 2f));
                    else if (d < 3f) c = border;
                    else if (d < 4f) c = Ui.C(10, 8, 6, 1f);
                    else
                    {
                        // Heavy iron fill, lit from a faint lamp-catch toward the top-left.
                        float g = Mathf.Clamp01(1f - Mathf.Sqrt((X + 0.25f) * (X + 0.25f) + (Y - 0.30f) * (Y - 0.30f)));
                        // The fill is brightest at X = −0.25, Y = 0.30 and reaches the darker
                        // colour at distance 1 from it.
                        c = Color.Lerp(Ui.C(18, 15, 10), Ui.C(61, 51, 36), g);
                    }
                    px[y * s + x] = c;
                }
            // Studs at the crown and the two facing points.
            foreach (Vector2 stud in new[] { new Vector2(0.50f, 0.12f), new Vector2(0.20f, 0.20f), new Vector2(0.80f, 0.20f) })
            {
                // Studs use the same top-down Y as the shape, turned back into bottom-up rows, so
                // (0.5, 0.12) sits near the top centre.
                float cx = stud.x * s, cy = (1f - stud.y) * H;
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < s; x++)
                    {
                        float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                        // Studs overwrite the pixels within 3.2 px, going from bright at the
                        // centre to dark at the rim, with no edge softening.
                        if (d < 3.2f) px[y * s + x] = Color.Lerp(Ui.C(226, 196, 124), Ui.C(122, 99, 56), d / 3.2f);
                    }
            }
            t.SetPixels(px);
            t.Apply();
            _tex[key] = t;
            return t;
        }

        // A soft white glow that follows the texture's edges, peaking a few
        // pixels in and fading on both sides; tinted when drawn.
        internal static Texture2D SoftGlow()
        {
            if (_tex.TryGetValue("softglow", out Texture2D cached) && cached != null) return cached;
            int s = 32;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Distance to the nearest texture edge, 0.5 for the outermost pixels and up to
                    // 16 at the centre.
                    float d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(s - 1 - x, s - 1 - y)) + 0.5f;
                    // Alpha rises as (d/7)^1.6 to 1 at 7 px, e.g. about 0.33 at d = 3.5, then
                    // falls linearly to 0 at 11 px, leaving the middle clear.
                    float a = d < 7f ? Mathf.Pow(d / 7f, 1.6f) : Mathf.Max(0f, 1f - (d - 7f) / 4f);
                    px[y * s + x] = new Color(1, 1, 1, a);
                }
            t.SetPixels(px);
            t.Apply();
            _tex["softglow"] = t;
            return t;
        }

        internal static Texture2D Diamond(Color c)
        {
            string key = "dia|" + K(c);
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int s = 32;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Normalised Manhattan distance from the centre: 1 along the diamond whose
                    // tips touch the texture edges.
                    float m = (Mathf.Abs(x + 0.5f - s / 2f) + Mathf.Abs(y + 0.5f - s / 2f)) / (s / 2f);
                    // Each unit of m spans 16 px, so both ramps are about one pixel wide; the
                    // colour fills up to m = 0.78 and a dark rim about 3.5 px wide reaches out to
                    // m = 1.
                    float a = Mathf.Clamp01((0.78f - m) * s * 0.5f);
                    float outer = Mathf.Clamp01((1f - m) * s * 0.5f);
                    Color cc = Color.Lerp(new Color(0, 0, 0, 0.75f * outer), c, a);
                    px[y * s + x] = cc;
                }
            t.SetPixels(px);
            t.Apply();
            _tex[key] = t;
            return t;
        }

        internal static Texture2D Triangle(int dir, Color c)   // dir: 0 up, 1 down, 2 left, 3 right
        {
            string key = "tri|" + dir + "|" + K(c);
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int s = 32;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Texture is bottom-up in Unity, so y=0 is the bottom edge.
                    float u = (x + 0.5f) / s;           // 0 left .. 1 right
                    float v = (y + 0.5f) / s;           // 0 bottom .. 1 top
                    float along, across;
                    if (dir == 0) { along = v; across = (u * 2f - 1f); }                  // up arrow: point at top
                    else if (dir == 1) { along = 1f - v; across = (u * 2f - 1f); }        // down: point at bottom
                    else if (dir == 2) { along = 1f - u; across = (v * 2f - 1f); }        // left: point at left
                    else { along = u; across = (v * 2f - 1f); }                          // right: point at right
                    // Positive inside a triangle with its full-width base at along = 0 and its
                    // apex at along = 1; any dir other than 0–2 gives the right-pointing case.
                    float d = (1f - along) - Mathf.Abs(across);
                    Color cc = c;
                    // across spans 2 units over s pixels, so multiplying by s/2 gives pixels and a
                    // one-pixel soft edge.
                    cc.a *= Mathf.Clamp01(d * s * 0.5f + 0.5f);
                    px[y * s + x] = cc;
                }
            t.SetPixels(px);
            t.Apply();
            _tex[key] = t;
            return t;
        }

        /// <summary>
        /// Uses a faint white track and a 5 px thickness.
        /// </summary>
        internal static Texture2D Ring(float pct, Color color) { return Ring(pct, color, new Color(1f, 1f, 1f, 0.09f), 5f); }

        internal static Texture2D Ring(float pct, Color color, Color track, float thick)
        {
            // Progress is rounded to 40 steps of 9° and clamped, so pct 0.33 gives 13 steps and
            // 117°, and small changes reuse a cached texture.
            int steps = Mathf.Clamp(Mathf.RoundToInt(pct * 40f), 0, 40);
            string key = "ring|" + steps + "|" + K(color) + "|" + K(track) + "|" + thick;
            if (_tex.TryGetValue(key, out Texture2D cached) && cached != null) return cached;
            int s = 64;
            Texture2D t = New(s, s);
            Color[] px = new Color[s * s];
            float cx = s / 2f, r = cx - 1f;
            float filled = steps / 40f * 360f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dx = x + 0.5f - cx, dy = y + 0.5f - cx;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // The product softens both edges of the band, which for thick 5 runs from
                    // radius 26 to 31.
                    float inArc = Mathf.Clamp01(0.5f - (d - r)) * Mathf.Clamp01(0.5f + (d - (r - thick)));
                    if (inArc <= 0f) { px[y * s + x] = Color.clear; continue; }
                    // angle measured clockwise from 12 o'clock
                    float ang = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                    if (ang < 0) ang += 360f;
                    // With 0 steps every pixel in the band shows the track colour; with 40, every
                    // pixel shows the fill.
                    bool onFill = steps > 0 && ang <= filled;
                    Color cc = onFill ? color : track;
                    cc.a *= inArc;
                    px[y * s + x] = cc;
                }
            t.SetPixels(px);
            t.Apply();
            _tex[key] = t;
            return t;
        }
    }
}
