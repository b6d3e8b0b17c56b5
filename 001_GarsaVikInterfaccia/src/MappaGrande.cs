/*
 * Draws the mod's own layer over the game's large map, reading the game's objects by reflection
 * through `Game`. `Apply` hides two vanilla elements: the player pin icons and the large biome
 * name. `Draw` then paints, in order, a frame, a title plate, friend markers with a list box, a
 * highlight on the tool tiles, and a hover tooltip. Because the tooltip is drawn last, it lands on
 * top. `Friends` rebuilds a static friend list at most twice per second, and `Title` shares the
 * lazily resolved `ZNet` type with it. `BiomeAt` caches the first usable `GetBiome` method it
 * finds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    // La pergamena è la mappa del server (quella che cresce esplorando), di sola lettura: qui si
    // personalizza, nulla che gli altri non già veda. Il resto dell'interfaccia di Valheim resta com'è.
    internal static class MappaGrande
    {
        /// <summary>
        /// One snapshot of another player taken from the `ZNet` player list; `Pos` equal to
        /// `Vector3.zero` is treated as having no known position.
        /// </summary>
        private sealed class Friend
        {
            public string Name;
            public Vector3 Pos;
            public bool Public;
        }
        /// <summary>
        /// Runs only while the config switch is on and the map is open; it hides each pin's UI
        /// element and the large biome label.
        /// </summary>
        internal static void Apply()
        {
            if (!Plugin.CfgMappa.Value || !Game.MapOpen()) return;
            object mm = Game.Instance(Game.TMinimap);
            if (mm == null) return;

            foreach (object pin in Game.Enumerate(Game.Get(mm, "m_playerPins")))
            {
                Transform t = Scr.TransformOf(Game.Get(pin, "m_uiElement"));
                if (t != null) Scr.Hide(t);                 // le punte sono disegnate dal mod
            }
            Scr.Hide(Scr.TransformOf(Game.Get(mm, "m_biomeNameLarge"))); // il nome ce lo mettiamo noi
        }

        /// <summary>
        /// Maps the biome enum name (not the localized text) to the dot colour in the hover
        /// tooltip; any unlisted name gets the neutral fallback colour.
        /// </summary>
        private static Color BiomeColor(string b)
        {
            switch (b)
            {
                case "Meadows":   return Ui.C(143, 191, 90);
                case "BlackForest": return Ui.C(62, 110, 58);
                case "Swamp":     return Ui.C(140, 112, 84);
                case "Mountain":  return Ui.C(214, 222, 230);
                case "Plains":    return Ui.C(222, 196, 92);
                case "Ocean":     return Ui.C(70, 120, 190);
                case "Mistlands": return Ui.C(150, 120, 190);
                case "AshLands":  return Ui.C(200, 70, 50);
                case "DeepNorth": return Ui.C(170, 220, 240);
                default:          return Ui.C(180, 170, 150);
            }
        }

        /// <summary>
        /// Resolved by name on first use and kept; `Title` and `Friends` both fill `_tZNet`, and
        /// `Hover` fills `_tWorldGen`.
        /// </summary>
        private static Type _tZNet;
        private static Type _tWorldGen;
        /// <summary>
        /// Reused across frames; cleared and refilled only when `_nextFriends` has passed.
        /// </summary>
        private static readonly List<Friend> _friends = new List<Friend>();
        private static float _nextFriends;

        /// <summary>
        /// Does nothing unless the large map image exists and `Scr.Rect` yields its screen
        /// rectangle `r`, which every later step uses for placement.
        /// </summary>
        internal static void Draw(object player, float W, float H)
        {
            object mm = Game.Instance(Game.TMinimap);
            if (mm == null) return;
            Component img = Game.Get(mm, "m_mapImageLarge") as Component;
            if (img == null || !Scr.Rect(img.transform, out Rect r)) return;
            GUI.color = Color.white;
            DrawFrame(r);
            Title(player, r);
            Friends(mm, img, r, player);
            Tools(mm);
            Hover(mm, img, r, player);
        }

        private static void DrawFrame(Rect r)
        {
            Ui.Box(Ui.Grow(r, 6), Tex.Rounded(6, Color.clear, Ui.C(26, 21, 15), 3));
            Ui.Box(Ui.Grow(r, 4), Tex.Rounded(5, Color.clear, Ui.C(110, 96, 74), 3));
            Ui.Box(Ui.Grow(r, 1), Tex.Rounded(3, Color.clear, Ui.C(26, 21, 15), 1.5f));
            // The four corners of the map rectangle, each marked with a dark disc under a smaller
            // light one.
            Vector2[] nodes = { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax) };
            foreach (Vector2 n in nodes)
            {
                GUI.DrawTexture(new Rect(n.x - 7, n.y - 7, 14, 14), Tex.Circle(Ui.C(10, 8, 6), Color.clear));
                GUI.DrawTexture(new Rect(n.x - 5.5f, n.y - 5.5f, 11, 11), Tex.Circle(Ui.C(200, 170, 110), Color.clear));
            }
        }

        private static void Title(object player, Rect r)
        {
            if (_tZNet == null) _tZNet = AccessTools.TypeByName("ZNet");
            object inst = Game.Instance(_tZNet);
            string world = inst != null ? Game.Call(inst, "GetWorldName") as string : null;
            int day = Giorno.CurrentDay();
            object biomeObj = player != null ? Game.Call(player, "GetCurrentBiome") : null;
            // The enum value "None" means no biome, so the biome segment is left out.
            string biome = (biomeObj != null && biomeObj.ToString() != "None")
                ? Game.Localize("$biome_" + biomeObj.ToString().ToLowerInvariant()) : null;

            string worldTxt = string.IsNullOrEmpty(world) ? "" : Spaced(world.ToUpperInvariant());
            string rest = (day > 0 ? " · Giorno " + day : "") + (biome != null ? " · " + biome : "");
            float w1 = Ui.Measure(worldTxt, 15), w2 = Ui.Measure(rest, 12);
            // The plate width is the two measured texts plus 50, which covers the 25 left inset
            // and a margin. The plate is centred on the map and starts 15 px above its top edge,
            // so it straddles the frame.
            float width = w1 + w2 + 50;
            Rect box = new Rect(r.center.x - width / 2, r.yMin - 15, width, 28);
            Ui.Box(box, Tex.Blade(28, Ui.C(26, 21, 15, 0.98f), Ui.C(110, 96, 74), 1.5f));
            Ui.Text(new Rect(box.x + 25, box.y, w1 + 4, box.height), worldTxt, 15, Ui.C(226, 196, 124), TextAnchor.MiddleLeft, false);
            Ui.Text(new Rect(box.x + 25 + w1, box.y + 1, w2 + 6, box.height), rest, 12, Ui.C(200, 185, 154), TextAnchor.MiddleLeft, false);
        }

        /// <summary>
        /// Puts one space between characters, for example "ABC" becomes "A B C"; an empty string
        /// stays empty.
        /// </summary>
        private static string Spaced(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) { if (sb.Length > 0) sb.Append(' '); sb.Append(c); }
            return sb.ToString();
        }

        /// <summary>
        /// Converts a world position to a GUI point on the map image and returns false when the
        /// point falls outside the currently visible uvRect.
        /// </summary>
        private static bool MapPoint(object mm, Component img, Rect r, Vector3 world, out Vector2 p)
        {
            p = Vector2.zero;
            // The world span covered by the full map texture is texture size times pixel size;
            // 2048 and 64 are passed to `Game.Num` as the second argument.
            float pixels = Game.Num(Game.Get(mm, "m_textureSize"), 2048) * Game.Num(Game.Get(mm, "m_pixelSize"), 64);
            PropertyInfo uv = img.GetType().GetProperty("uvRect");
            if (uv == null || pixels <= 0) return false;
            Rect u = (Rect)uv.GetValue(img, null);
            // Shifts by 0.5 so the world origin sits at the texture centre; with a span of 131072,
            // world.x = 0 gives 0.5. Then with uvRect x 0.25 and width 0.5, nx = (0.5 - 0.25) /
            // 0.5 = 0.5, the middle of the image.
            float xz = world.x / pixels + 0.5f, zz = world.z / pixels + 0.5f;
            float nx = (xz - u.x) / u.width, nz = (zz - u.y) / u.height;
            if (nx < 0 || nx > 1 || nz < 0 || nz > 1) return false;
            // The z axis is flipped, because texture v grows upward while GUI y grows downward.
            p = new Vector2(r.x + nx * r.width, r.y + (1 - nz) * r.height);
            return true;
        }

        private static void Friends(object mm, Component img, Rect r, object player)
        {
            // Throttles the player-list scan to once every 0.5 s of unscaled time, so it keeps
            // running while the game is paused; between scans the old list is drawn.
            if (Time.unscaledTime >= _nextFriends)
            {
                _nextFriends = Time.unscaledTime + 0.5f;
                _friends.Clear();
                if (_tZNet == null) _tZNet = AccessTools.TypeByName("ZNet");
                object inst = Game.Instance(_tZNet);
                string me = player != null ? Game.Call(player, "GetPlayerName") as string : null;
                if (inst != null)
                {
                    foreach (object pl in Game.Enumerate(Game.Call(inst, "GetPlayerList")))
                    {
                        string n = Game.Get(pl, "m_name") as string;
                        // The local player is excluded by comparing names, so another player with
                        // the same name is also skipped.
                        if (string.IsNullOrEmpty(n) || n == me) continue;
                        object pub = Game.Get(pl, "m_publicPosition"), pos = Game.Get(pl, "m_position");
                        _friends.Add(new Friend { Name = n, Public = pub is bool shown && shown,
                            Pos = pos is Vector3 v ? v : Vector3.zero });
                    }
                }
            }

            Vector3 here = player is Component pc ? pc.transform.position : Vector3.zero;
            foreach (Friend f in _friends)
            {
                // Only players sharing their position and having a non-zero one get a marker; the
                // others still appear in the list box below.
                if (!f.Public || f.Pos == Vector3.zero) continue;
                if (!MapPoint(mm, img, r, f.Pos, out Vector2 p)) continue;
                Color c = Amici.ColorOf(f.Name);
                GUI.DrawTexture(new Rect(p.x - 7, p.y - 7, 14, 14), Tex.Circle(Ui.C(10, 8, 6), Color.clear));
                GUI.DrawTexture(new Rect(p.x - 5, p.y - 5, 10, 10), Tex.Circle(c, Color.clear));
                // il nome accanto al colore: anche chi non distingue i colori sa chi è
                Ui.TextOutline(new Rect(p.x + 9, p.y - 9, 200, 18), f.Name, 12, c, TextAnchor.MiddleLeft);
            }

            // The list box is skipped entirely when nobody else is connected.
            if (_friends.Count == 0) return;
            // un riquadro dischiuso con tutti gli amici, anche fuori mappa / non visibili
            float maxW = 0;
            List<KeyValuePair<Friend, string>> rows = new List<KeyValuePair<Friend, string>>();
            foreach (Friend f in _friends)
            {
                // Hidden players, or players at the zero position, show "non visibile" instead of
                // a distance from the local player.
                string line = f.Name + (f.Public && f.Pos != Vector3.zero ? " · " + Dist(Flat(here, f.Pos)) : " · non visibile");
                rows.Add(new KeyValuePair<Friend, string>(f, line));
                maxW = Mathf.Max(maxW, Ui.Measure(line, 12));
            }
            // Height is 24 for the header plus 17 per row, so 3 friends give 75; the box is
            // anchored 14 px inside the map's bottom-left corner.
            float h = 24 + rows.Count * 17;
            Rect box = new Rect(r.x + 14, r.yMax - h - 14, maxW + 40, h);
            Ui.Box(box, Tex.Rounded(6, Ui.C(20, 17, 13, 0.9f), Ui.C(110, 96, 74), 1.5f));
            Ui.Text(new Rect(box.x + 12, box.y + 4, 100, 14), "A M I C I", 10.5f, Ui.Dim, TextAnchor.MiddleLeft, true);
            float yy = box.y + 21;
            foreach (KeyValuePair<Friend, string> row in rows)
            {
                Color c = Amici.ColorOf(row.Key.Name);
                // Rows of hidden players are drawn at 55% alpha; `GUI.color` is reset after each
                // row so the dimming does not leak into later drawing.
                GUI.color = new Color(1, 1, 1, row.Key.Public ? 1f : 0.55f);
                GUI.DrawTexture(new Rect(box.x + 12, yy + 3, 9, 9), Tex.Circle(c, Color.clear));
                Ui.Text(new Rect(box.x + 27, yy - 1, maxW + 10, 16), row.Value, 12, Ui.C(226, 215, 189), TextAnchor.MiddleLeft, false);
                GUI.color = Color.white;
                yy += 17;
            }
        }

        /// <summary>
        /// Horizontal distance only; height (y) is ignored.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Below 1000 it prints rounded metres, for example 850 gives "850 m". Otherwise it prints
        /// km with one decimal and a comma, so 1234 gives "1,2 km". A value of 999.6 rounds to
        /// "1000 m".
        /// </summary>
        private static string Dist(float m)
        {
            return m < 1000 ? Mathf.RoundToInt(m) + " m" : (m / 1000).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " km";
        }

        // Strumenti: un segno netto dell'attivo, al posto della cornice piena.
        private static void Tools(object mm)
        {
            object st = Game.Get(mm, "m_selectedType");
            // The five tools are the pin types Icon0..Icon4, whose numbers skip Death and Bed, so the
            // chosen type is matched by name; with none chosen no tile gets the highlight colour.
            string sel = st != null ? st.ToString() : null;
            for (int i = 0; i < 5; i++)
            {
                Component ic = Game.Get(mm, "m_selectedIcon" + i) as Component;
                if (ic == null) continue;
                Transform parent = ic.transform.parent != null ? ic.transform.parent : ic.transform;
                if (!Scr.Rect(parent, out Rect fr)) continue;
                // Each tile is made square from the larger side of the icon's parent plus 6,
                // centred on it, with a dark ring 2 px outside.
                float s = Mathf.Max(fr.width, fr.height) + 6;
                Rect tile = new Rect(fr.center.x - s / 2, fr.center.y - s / 2, s, s);
                GUI.DrawTexture(Ui.Grow(tile, 2), Tex.Ring(1f, Ui.C(10, 8, 6), Color.clear, 6));
                GUI.DrawTexture(tile, Tex.Ring(1f, "Icon" + i == sel ? Ui.C(216, 192, 138) : Ui.C(110, 96, 74), Color.clear, 4));
            }
        }

        // Al passaggio: il bioma e la distanza del punto sotto il cursore.
        private static void Hover(object mm, Component img, Rect r, object player)
        {
            // Converts Unity's bottom-up mouse pixels into the scaled, top-down GUI space that `r`
            // is expressed in.
            Vector3 m = Input.mousePosition;
            Vector2 p = new Vector2(m.x / Ui._scale, (Screen.height - m.y) / Ui._scale);
            if (!r.Contains(p)) return;
            object wp = Game.Call(mm, "ScreenToWorldPoint", new Vector3(m.x, m.y, 0));
            if (!(wp is Vector3 wpos)) return;
            object explored = Game.Call(mm, "IsExplored", wpos);
            // Unexplored points get no tooltip at all.
            if (!(explored is bool e && e)) return;

            // The generator instance is tried first through an `instance` property and then
            // through an `m_instance` field.
            if (_tWorldGen == null) _tWorldGen = AccessTools.TypeByName("WorldGenerator");
            object wg = null;
            if (_tWorldGen != null)
            {
                PropertyInfo ip = AccessTools.Property(_tWorldGen, "instance");
                if (ip != null) wg = ip.GetValue(null, null);
                if (wg == null)
                {
                    FieldInfo fi = AccessTools.Field(_tWorldGen, "m_instance");
                    if (fi != null) wg = fi.GetValue(null);
                }
            }
            string biome = null;
            Color bc = Color.clear;
            if (wg != null)
            {
                object b = null;
                // Any exception from the reflective biome lookup is swallowed, and the tooltip
                // falls back to showing only the distance.
                try { b = BiomeAt(wg, wpos); } catch { }
                if (b != null && b.ToString() != "None")
                {
                    biome = Game.Localize("$biome_" + b.ToString().ToLowerInvariant());
                    bc = BiomeColor(b.ToString());
                }
            }

            string dist = Dist(Flat(player is Component pc ? pc.transform.position : Vector3.zero, wpos)) + " da te";
            // Width takes the wider of the biome line (text plus 15 for the dot) and the distance
            // line, plus 22 padding. Height is 38 for two lines or 22 for one.
            float w = Mathf.Max(biome != null ? Ui.Measure(biome, 13) + 15 : 0, Ui.Measure(dist, 11.5f)) + 22;
            float h = biome != null ? 38 : 22;
            Rect box = new Rect(p.x + 16, p.y + 12, w, h);
            Ui.Box(box, Tex.Rounded(5, Ui.C(20, 17, 13, 0.9f), Ui.C(110, 96, 74), 1f));
            if (biome != null)
            {
                float ww = Ui.Measure(biome, 13);
                // Dot and biome name are centred together as a single group inside the box.
                float startX = box.center.x - (ww + 15) / 2;
                Rect dot = new Rect(startX + 1, box.y + 6.5f, 10, 10);
                GUI.DrawTexture(Ui.Grow(dot, 1), Tex.Circle(Ui.C(8, 6, 4), Color.clear));
                GUI.DrawTexture(dot, Tex.Circle(bc, Color.clear));
                Ui.Text(new Rect(startX + 15, box.y + 3, ww + 4, 17), biome, 13, Ui.C(226, 196, 124), TextAnchor.MiddleLeft, true);
                Ui.Text(new Rect(box.x, box.y + 19, w, 16), dist, 11.5f, Ui.C(214, 204, 180), TextAnchor.MiddleCenter, false);
            }
            else Ui.Text(box, dist, 12, Ui.C(232, 220, 192), TextAnchor.MiddleCenter, false);
        }

        /// <summary>
        /// Cached after the first successful search; while it stays null, `BiomeAt` searches again
        /// on each call.
        /// </summary>
        private static MethodInfo _getBiome;

        /// <summary>
        /// Finds a `GetBiome` overload on the generator and calls it with the point, filling any
        /// remaining optional parameters with their defaults.
        /// </summary>
        private static object BiomeAt(object wg, Vector3 wp)
        {
            if (_getBiome == null)
            {
                foreach (MethodInfo mi in wg.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                {
                    if (mi.Name != "GetBiome") continue;
                    ParameterInfo[] ps = mi.GetParameters();
                    if (ps.Length == 0) continue;
                    // Only overloads starting with a Vector3, or with two floats, qualify.
                    if (!(ps[0].ParameterType == typeof(Vector3) || (ps.Length >= 2 && ps[0].ParameterType == typeof(float) && ps[1].ParameterType == typeof(float)))) continue;
                    int from = ps[0].ParameterType == typeof(Vector3) ? 1 : 2;
                    bool ok = true;
                    for (int i = from; i < ps.Length; i++) if (!ps[i].IsOptional) ok = false;
                    // Every remaining parameter must be optional. When both shapes qualify, the
                    // (x, z) float form wins over the Vector3 form.
                    if (ok && (_getBiome == null || ps[0].ParameterType == typeof(float))) _getBiome = mi;
                }
            }
            if (_getBiome == null) return null;
            ParameterInfo[] p = _getBiome.GetParameters();
            object[] args = new object[p.Length];
            int ai;
            if (p[0].ParameterType == typeof(Vector3)) { args[0] = wp; ai = 1; }
            else { args[0] = wp.x; args[1] = wp.z; ai = 2; }
            for (int i = ai; i < p.Length; i++) args[i] = p[i].DefaultValue;
            // A static method is invoked with no target, an instance method on `wg`; the returned
            // value is the biome enum, which callers test against "None".
            return _getBiome.Invoke(_getBiome.IsStatic ? null : wg, args);
        }
    }
}
