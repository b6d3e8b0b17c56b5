/*
 * Draws a horizontal compass strip with Unity IMGUI, centred on the camera's heading, and returns
 * the y below it for whatever comes next. Degrees map linearly to pixels over a 180° window, with
 * ticks every 15°, letters at the cardinal points and edges that fade out. At most every 0.25 s,
 * Draw rescans and fills the shared _marks list with public friends first, then map pins by
 * priority and distance up to twelve. Each frame it places every mark by its bearing relative to
 * the heading. Friends outside the window are gathered as labels beside the strip, three per side
 * at most.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    // Bussola disegnata a mano, con gli amici e i segnaposti della mappa.
    internal static class Bussola
    {
        /// <summary>
        /// Degrees visible across the whole width. With w 600 one degree is about 3.33 px, so a
        /// bearing 45° right of the heading sits 150 px right of centre.
        /// </summary>
        private const float Fov = 180f;
        /// <summary>
        /// Limit for marks after a scan; friends are never cut, and pins fill what remains.
        /// </summary>
        private const int MaxMarks = 12;

        private sealed class Mark
        {
            public Sprite Icon;
            public string Name;
            public string Label;
            /// <summary>
            /// Delta is the absolute bearing in degrees, Dist the horizontal distance, Dy the
            /// target's height minus the player's.
            /// </summary>
            public float Delta, Dist, Dy;
            public bool Friend, Faded, Priority;    // Priority: i pericoli prima di tutto il resto
            public Color Ring;
        }

        /// <summary>
        /// Rebuilt by Scan and read by Draw on every frame in between.
        /// </summary>
        private static readonly List<Mark> _marks = new List<Mark>();
        /// <summary>
        /// Per-frame buckets for friends behind the player, cleared before each use.
        /// </summary>
        private static readonly List<Mark> _left = new List<Mark>(), _right = new List<Mark>();
        private static float _nextScan;
        private static Type _tMinimap, _tZNet, _tCamera;
        /// <summary>
        /// Set on the first scan so the Minimap and ZNet type lookups run only once.
        /// </summary>
        private static bool _types;

        // Disegna la bussola e restituisce la y da cui proseguire.
        internal static float Draw(object player, float W, float y)
        {
            // Returns y unchanged, drawing nothing, when the player is not a component or no
            // camera gives a heading.
            Component me = player as Component;
            if (me == null) return y;
            if (!Heading(out float yaw)) return y;
            Vector3 mine = me.transform.position;

            // Width comes from the option, kept at least 300 px and at most 40 px short of the
            // screen.
            float w = Mathf.Clamp(Plugin.CfgLarghezzaBussola.Value, 300f, W - 40f);
            float bx = (W - w) / 2f, cx = W / 2f;

            float lineY = y + 18f;

            GUI.color = Color.white;
            // The baseline is 24 segments whose alpha follows EdgeAlpha at each segment's centre,
            // so it fades toward both ends.
            for (int i = 0; i < 24; i++)
            {
                float t = (i + 0.5f) / 24f;
                Color c = Ui.Dim;
                c.a = 0.85f * EdgeAlpha(t * 2f - 1f);
                GUI.DrawTexture(new Rect(bx + w * i / 24f, lineY, w / 24f + 0.5f, 2f), Tex.Solid(c));
            }

            bool it = Game.Italian();
            string[] nomi = { "N", "E", "S", it ? "O" : "W" };
            // Multiples of 90 get a letter (north in bright gold, west as "O" in Italian).
            // Multiples of 45 get a 9 px tick at 0.9 alpha, and the rest a 6 px tick at 0.55.
            for (int g = 0; g < 360; g += 15)
            {
                // DeltaAngle gives the signed shortest turn in −180..180, so a tick at 350° with
                // yaw 10° lands at −20, left of centre.
                float rel = Mathf.DeltaAngle(yaw, g);
                if (Mathf.Abs(rel) > Fov / 2f) continue;
                float px = cx + rel * (w / Fov);
                float al = EdgeAlpha(rel / (Fov / 2f));
                if (g % 90 == 0)
                {
                    Color nc = g == 0 ? Ui.GoldHi : Ui.Txt;
                    GUI.color = new Color(1f, 1f, 1f, al);
                    Ui.Text(new Rect(px - 20f, y - 3f, 40f, 18f), nomi[g / 90], 14f, nc, TextAnchor.MiddleCenter, true);
                    GUI.color = Color.white;
                }
                else
                {
                    Color c = Ui.Gold;
                    c.a = (g % 45 == 0 ? 0.9f : 0.55f) * al;
                    float m = g % 45 == 0 ? 9f : 6f;
                    GUI.DrawTexture(new Rect(px - 0.5f, lineY + 1f - m / 2f, 1f, m), Tex.Solid(c));
                }
            }
            GUI.DrawTexture(new Rect(cx - 5f, y - 7f, 10f, 7f), Tex.Triangle(1, Ui.GoldHi));

            // Unscaled time keeps the 0.25 s rescan rhythm whatever the game's time scale.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 0.25f;
                Scan(mine);
            }

            // Handed back as the y where the next element starts, 38 px below the line.
            float slotY = lineY + 38f;
            foreach (Mark m in _marks)
            {
                float rel = Mathf.DeltaAngle(yaw, m.Delta);
                if (Mathf.Abs(rel) > Fov / 2f) continue;
                float px = cx + rel * (w / Fov);
                float al = EdgeAlpha(rel / (Fov / 2f)) * (m.Faded ? 0.55f : 1f);
                // A mark within 5° of centre also shows its name beneath.
                DrawMark(m, px, lineY, al, Mathf.Abs(rel) < 5f);
            }

            // Gli amici che stanno dietro vengono riuniti ai lati della bussola, non ammassati
            // l'uno sull'altro sul bordo: al massimo tre per lato.
            _left.Clear(); _right.Clear();
            foreach (Mark m in _marks)
            {
                if (!m.Friend) continue;
                float rel = Mathf.DeltaAngle(yaw, m.Delta);
                // Only friends beyond ±90° go to the sides; pins behind are simply not drawn.
                if (Mathf.Abs(rel) <= Fov / 2f) continue;
                (rel < 0f ? _left : _right).Add(m);
            }
            Edge(_left, bx - 4f, lineY, -1);
            Edge(_right, bx + w + 4f, lineY, 1);

            GUI.color = Color.white;
            return slotY;
        }

        // Il bordo si dissolve invece di tagliarsi di netto: dentro a 72° piena, poi sfuma.
        private static float EdgeAlpha(float t)
        {
            // t is the position across the strip in −1..1. Beyond 0.8 (72°) alpha falls linearly
            // to 0 at the edge, so t 0.9 gives 0.5.
            float a = Mathf.Abs(t);
            if (a >= 0.8f) return Mathf.Clamp01((1f - a) / 0.2f);
            return 1f;
        }

        // Cerchio con l'iniziale dell'amico o l'icona del segnaposto, e sotto la distanza.
        private static void DrawMark(Mark m, float px, float lineY, float al, bool center)
        {
            // An 18 px square centred on the mark, with a 20 px ring drawn behind it.
            Rect r = new Rect(px - 9f, lineY + 1f - 9f, 18f, 18f);
            GUI.color = new Color(1f, 1f, 1f, al);
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, 20f, 20f),
                Tex.Circle(Ui.C(12, 10, 8, 0.85f), m.Ring));
            if (m.Friend)
                Ui.Text(r, m.Label, 11f, Ui.C(207, 232, 200, 1f), TextAnchor.MiddleCenter, true);
            else if (m.Icon != null)
                Ui.Sprite(new Rect(r.x + 3f, r.y + 3f, 12f, 12f), m.Icon);

            Color dc = m.Friend ? Ui.C(169, 211, 162, 1f) : Ui.Dim;
            string dist = Dist(m.Dist);
            Ui.Text(new Rect(px - 40f, r.yMax + 1f, 80f, 13f), dist, 10f, dc, TextAnchor.UpperCenter, true);

            // Una frecciolina accanto ai metri dice se l'amico sta più in alto o più in basso.
            if (m.Friend && Mathf.Abs(m.Dy) > 12f)
            {
                // The arrow sits 3 px right of the measured distance text, with triangle index 0
                // when the friend is higher and 1 when lower. It appears only beyond 12 units of
                // height difference.
                float dw = Ui.Measure(dist, 10f);
                GUI.DrawTexture(new Rect(px + dw / 2f + 3f, r.yMax + 4f, 7f, 6f),
                    Tex.Triangle(m.Dy > 0f ? 0 : 1, dc));
            }
            if (center && !string.IsNullOrEmpty(m.Name))
                Ui.Text(new Rect(px - 90f, r.yMax + 13f, 180f, 14f), m.Name, 11f, m.Friend ? dc : Ui.Txt, TextAnchor.UpperCenter, true);
            GUI.color = Color.white;
        }

        private static void Edge(List<Mark> list, float x, float lineY, int side)
        {
            if (list.Count == 0) return;
            // Nearest first; only the three nearest are drawn.
            list.Sort((a, b) => a.Dist.CompareTo(b.Dist));
            const float LabelSize = 12f;
            float cx = x;
            for (int i = 0; i < list.Count && i < 3; i++)
            {
                Mark m = list[i];
                Color c = Ui.C(169, 211, 162, 1f);
                float lw = Ui.Measure(m.Label, LabelSize);
                // side <0 la fila sta alla sinistra della bussola e cresce verso sinistra; a destra
                // cresce verso destra.
                float lx = side < 0f ? cx - lw - 10f : cx;
                GUI.DrawTexture(new Rect(side < 0f ? lx : lx + lw + 3f, lineY - 3f, 6f, 8f),
                    Tex.Triangle(side < 0 ? 2 : 3, c));
                Ui.Text(new Rect(side < 0f ? lx + 8f : lx, lineY - 9f, lw + 2f, 18f),
                    m.Label, LabelSize, c, TextAnchor.MiddleLeft, true);
                // Moves the cursor past this label and its arrow so the next sits further out:
                // leftwards 8 px beyond the label's left end, or rightwards past label, arrow and
                // gap.
                cx = side < 0 ? lx - 8f : lx + lw + 18f;
            }
        }

        /// <summary>
        /// Under 1000 m it shows whole metres, so 999.6 becomes "1000 m". From 1000 up it shows km
        /// with one decimal: 1234 gives "1.2 km", or "1,2 km" in Italian.
        /// </summary>
        private static string Dist(float m)
            => m < 1000f ? Mathf.RoundToInt(m) + " m"
                         : (m / 1000f).ToString("0.0", CultureInfo.InvariantCulture)
                             .Replace(CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator,
                                      Game.Italian() ? "," : CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator) + " km";

        // Direzione in cui guarda la camera, non il personaggio.
        private static bool Heading(out float yaw)
        {
            // Uses Camera.main, or the game's camera object found by reflection when there is
            // none; false only when neither gives a transform.
            yaw = 0f;
            Transform cam = null;
            Camera c = Camera.main;
            if (c != null)
                cam = c.transform;
            else
            {
                if (_tCamera == null) _tCamera = AccessTools.TypeByName("GameCamera");
                Component gc = Game.Instance(_tCamera) as Component;
                if (gc != null) cam = gc.transform;
            }
            if (cam == null) return false;
            Vector3 f = cam.forward;
            if (f.x * f.x + f.z * f.z < 0.0001f) f = cam.up;   // guardi dall'alto: resta la direzione
            // Atan2(x, z) makes +Z equal 0° (north) and +X equal 90° (east), matching the ticks.
            yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// Same axis convention as Heading, so DeltaAngle(yaw, bearing) places a target directly.
        /// </summary>
        private static float Bearing(Vector3 from, Vector3 to)
            => Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Horizontal distance only; the height difference goes into Dy separately.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Pin types, by enum name, that never appear on the compass.
        /// </summary>
        private static readonly HashSet<string> Skip = new HashSet<string>
            { "None", "Player", "Shout", "RandomEvent", "EventArea" };

        private static void Scan(Vector3 me)
        {
            if (!_types)
            {
                _types = true;
                _tMinimap = AccessTools.TypeByName("Minimap");
                _tZNet = AccessTools.TypeByName("ZNet");
            }
            // Friends go in first and keep their places regardless of the limit.
            _marks.Clear();
            // Prima gli amici, poi i segnaposti fino al limite: i pericoli prima degli altri.
            try { if (Plugin.CfgBussolaAmici.Value) Friends(me); }
            catch (Exception e) { Plugin.Warn("bussola amici", e); }
            var pins = new List<Mark>();
            // Each source is wrapped on its own, so a failure in one is logged and the other still
            // fills.
            try { if (Plugin.CfgBussolaSegnaposti.Value) Pins(me, pins); }
            catch (Exception e) { Plugin.Warn("bussola segnaposti", e); }
            // Priority pins first, then nearer before farther.
            pins.Sort(delegate (Mark a, Mark b)
            {
                if (a.Priority != b.Priority) return a.Priority ? -1 : 1;
                return a.Dist.CompareTo(b.Dist);
            });
            // Pins fill only the slots friends left: 5 friends leave 7, and 12 or more leave none.
            int slot = Mathf.Max(0, MaxMarks - _marks.Count);
            for (int i = 0; i < pins.Count && i < slot; i++) _marks.Add(pins[i]);
        }

        private static void Friends(Vector3 me)
        {
            object zn = Game.Instance(_tZNet);
            object players = zn != null ? Game.Call(zn, "GetPlayerList") : null;
            if (players == null) return;
            string mine = Game.Call(Game.LocalPlayer, "GetPlayerName") as string;
            foreach (object e in Game.Enumerate(players))
            {
                // Solo chi ha la posizione pubblica.
                object pub = Game.Get(e, "m_publicPosition");
                // Only entries whose public-position flag is a true bool.
                if (!(pub is bool shown && shown)) continue;

                string name = Game.Get(e, "m_name") as string;
                // The local player's own name is skipped so they never mark themselves.
                if (string.IsNullOrEmpty(name) || name == mine) continue;
                if (!(Game.Get(e, "m_position") is Vector3 pos)) continue;
                if (pos == Vector3.zero) continue;    // posizione non nota

                // The label is the name's first letter upper-cased; beyond 1000 m the friend is
                // faded.
                _marks.Add(new Mark
                {
                    Friend = true, Name = name,
                    Label = name.Substring(0, 1).ToUpperInvariant(),
                    Delta = Bearing(me, pos), Dist = Flat(me, pos),
                    // Differenza di altezza, per la frecciolina accanto ai metri.
                    Dy = pos.y - me.y,
                    Ring = Ui.C(127, 174, 122, 1f),
                    Faded = Flat(me, pos) > 1000f,
                });
            }
        }

        // Segnaposti della mappa.
        private static void Pins(Vector3 me, List<Mark> outList)
        {
            object minimap = Game.Instance(_tMinimap);
            if (minimap == null) return;
            object pins = Game.Get(minimap, "m_pins");
            if (pins == null) return;

            foreach (object p in Game.Enumerate(pins))
            {
                object type = Game.Get(p, "m_type");
                string t = type != null ? type.ToString() : "";
                if (Skip.Contains(t)) continue;

                if (!(Game.Get(p, "m_pos") is Vector3 pos)) continue;
                float d = Flat(me, pos);
                // Pins closer than 4 m horizontally are skipped.
                if (d < 4f) continue;

                // Checked pins and those past 1000 m are drawn faded.
                bool done = Game.Get(p, "m_checked") is bool ck && ck;
                string name = Game.Localize(Game.Get(p, "m_name") as string ?? "");

                // Il colore del cerchio segue il tipo di segnaposto.
                Color ring = Ui.IronLine;
                if (t == "Death") ring = Ui.C(139, 139, 151, 1f);
                else if (t == "Boss") ring = Ui.C(160, 80, 60, 1f);
                else if (t == "Bed") ring = Ui.Gold;
                else if (t == "Ping") ring = Ui.GoldHi;

                // Death and Ping pins rank ahead of all others in Scan's sort.
                bool pericolo = t == "Death" || t == "Ping";
                outList.Add(new Mark
                {
                    Icon = Game.Get(p, "m_icon") as Sprite,
                    Name = name,
                    Delta = Bearing(me, pos), Dist = d,
                    Ring = ring, Priority = pericolo,
                    // Già spuntati o troppo lontani: qui solo accennati.
                    Faded = done || d > 1000f,
                });
            }
        }
    }
}
