/*
 * Floating damage, heal and status numbers in world space, drawn each GUI frame at their projected
 * screen positions. Show classifies each hit into a Style, merges it into a recent number nearby
 * or adds a new one, and queues spark particles. Draw animates both lists from Time.time, removes
 * expired entries and paints the red edge flash for hits on the local player. Nums and Sparks are
 * shared static lists capped at 40 and 120 entries, and the oldest entries are dropped first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    // I numeri dei danni: saltano, si rimpiccioliscono, si scuotono quando il colpo è
    // efficace, svaniscono in fondo. Colpi ravvicinati sulla stessa cosa si sommano in un
    // solo numero (il combo). Un colpo preso vicino al giocatore fa lampeggiare di rosso
    // i bordi dello schermo.
    internal static class Danni
    {
        /// <summary>
        /// Times are in seconds and MaxDistance is in world units from the camera.
        /// </summary>
        private const float Life = 1.15f, ComboWindow = 0.55f, MaxDistance = 40f;
        private sealed class Num
        {
            public Style Style;
            public Vector3 Pos;
            public float Born, LastHit, Value;
            public string Text, Tag;
            public float Tilt, Dx, Side;
            /// <summary>
            /// Starts at 1 and counts each hit merged into this number.
            /// </summary>
            public int Hits = 1;
        }
        private sealed class Spark { public Vector3 Pos; public Vector2 Vel; public float Born; public Color Color; public bool Plus; }
        private enum Style { Normal, Weak, Resist, Immune, Blocked, Heal, Me, TooHard }

        private static readonly List<Num> Nums = new List<Num>();
        private static readonly List<Spark> Sparks = new List<Spark>();
        private static readonly System.Random Rnd = new System.Random();
        /// <summary>
        /// _flash starts far in the past so no flash shows before the first hit; _side flips on
        /// each heal so heal numbers alternate left and right.
        /// </summary>
        private static float _flash = -10f, _side = 1f;

        // Con i numeri spenti dalle impostazioni restituisce false
        internal static bool Show(string type, Vector3 pos, float value, string text, bool player)
        {
            if (!Plugin.CfgDanni.Value) return false;
            float now = Time.time;
            Camera cam = Camera.main;
            // A hit farther than 40 units from the camera is dropped but still reported as
            // handled.
            if (cam != null && (pos - cam.transform.position).sqrMagnitude > MaxDistance * MaxDistance) return true;

            // Lo stile viene dal tipo di colpo
            Style st = Style.Normal;
            string ty = type ?? "";
            // The checks run in this order and the first match wins, so a type containing both
            // "Heal" and "Weak" is shown as a heal.
            if (ty.IndexOf("Heal", StringComparison.OrdinalIgnoreCase) >= 0) st = Style.Heal;
            else if (ty.IndexOf("Block", StringComparison.OrdinalIgnoreCase) >= 0) st = Style.Blocked;
            else if (ty.IndexOf("Immune", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     ty.IndexOf("Ignore", StringComparison.OrdinalIgnoreCase) >= 0) st = Style.Immune;
            else if (ty.IndexOf("TooHard", StringComparison.OrdinalIgnoreCase) >= 0) st = Style.TooHard;
            else if (ty.IndexOf("Weak", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     ty.IndexOf("Bonus", StringComparison.OrdinalIgnoreCase) >= 0) st = Style.Weak;
            else if (ty.IndexOf("Resist", StringComparison.OrdinalIgnoreCase) >= 0) st = Style.Resist;
            // A hit flagged as player that lands next to the local player becomes Me, unless it is
            // a heal or a block.
            if (player && st != Style.Heal && st != Style.Blocked && IsNearMe(pos)) st = Style.Me;
            if (st == Style.Me && Plugin.CfgBagliore.Value) _flash = now;

            // Si somma ai colpi appena dati alla stessa cosa
            if (st == Style.Normal || st == Style.Weak || st == Style.Me)
                foreach (var n in Nums)
                    if ((n.Style == st || (n.Style == Style.Normal && st == Style.Weak)) &&
                        now - n.LastHit < ComboWindow && (n.Pos - pos).sqrMagnitude < 2.5f * 2.5f)
                    {
                        // LastHit is reset, and Draw measures age from it, so each merged hit
                        // restarts the number's lifetime and fade.
                        n.Value += value; n.LastHit = now; n.Hits++;
                        if (st == Style.Weak) { n.Style = Style.Weak; n.Tag = "COLPO EFFICACE"; }
                        n.Tilt = (float)(Rnd.NextDouble() * 16 - 8);
                        if (st == Style.Weak) AddSparks(pos, 10, new Color(1f, 0.75f, 0.35f), false);
                        return true;
                    }

            Num num = new Num { Style = st, Pos = pos, Born = now, LastHit = now, Value = value,
                Tilt = (float)(Rnd.NextDouble() * 16 - 8), Dx = (float)(Rnd.NextDouble() * 40 - 20) };
            switch (st)
            {
                case Style.Blocked: num.Text = "PARATO"; break;
                case Style.Immune: num.Text = "IMMUNE"; break;
                case Style.TooHard: num.Text = "TROPPO DURO"; break;
                case Style.Weak: num.Tag = "COLPO EFFICACE"; break;
                case Style.Resist: num.Tag = "RESISTE"; break;
            }
            // The caller's text is used only when the value is zero or negative and no status
            // label was set.
            if (!string.IsNullOrEmpty(text) && value <= 0f && num.Text == null) num.Text = text;
            if (st == Style.Heal) { _side = -_side; num.Side = _side; AddSparks(pos, 5, new Color(0.5f, 1f, 0.55f), true); }
            if (st == Style.Weak) AddSparks(pos, 12, new Color(1f, 0.75f, 0.35f), false);
            Nums.Add(num);
            while (Nums.Count > 40) Nums.RemoveAt(0);
            return true;
        }

        private static bool IsNearMe(Vector3 pos)
        {
            Component p = Game.LocalPlayer as Component;
            if (p == null) return false;
            Vector3 d = pos - p.transform.position;
            // Near means within 1.6 units horizontally (x and z) and less than 3 units vertically.
            return d.x * d.x + d.z * d.z < 1.6f * 1.6f && Math.Abs(d.y) < 3f;
        }

        private static void AddSparks(Vector3 pos, int n, Color c, bool plus)
        {
            for (int i = 0; i < n; i++)
            {
                double a = Rnd.NextDouble() * Math.PI * 2;
                // Each spark gets a random direction and a speed of 40 to 110; over its 0.6 s life
                // it moves that far in screen units, plus a downward pull.
                float speed = 40f + (float)Rnd.NextDouble() * 70f;
                Sparks.Add(new Spark { Pos = pos, Vel = new Vector2((float)Math.Cos(a) * speed, (float)Math.Sin(a) * speed),
                    Born = Time.time, Color = c, Plus = plus });
            }
            while (Sparks.Count > 120) Sparks.RemoveAt(0);
        }

        internal static void Draw(float W, float H)
        {
            float now = Time.time;
            Camera cam = Camera.main;
            // The flash starts at alpha 0.8 and fades linearly to nothing 0.35 s after the last
            // hit on the local player.
            float left = 1f - (now - _flash) / 0.35f;
            if (left > 0f)
            {
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(left) * 0.8f);
                GUI.DrawTexture(new Rect(0, 0, W, H), Tex.Vignette(new Color(0.85f, 0.05f, 0.05f, 0.55f)));
                GUI.color = Color.white;
            }
            // Without a main camera nothing can be projected, so all pending numbers and sparks
            // are discarded.
            if (cam == null) { Nums.Clear(); Sparks.Clear(); return; }

            for (int i = 0; i < Sparks.Count; i++)
            {
                Spark sp = Sparks[i];
                float u = (now - sp.Born) / 0.6f;
                if (u >= 1f) { Sparks.RemoveAt(i); i--; continue; }
                Vector2 c;
                // A point behind the camera is skipped for this frame but kept alive.
                if (!ToScreen(cam, sp.Pos, out c)) continue;
                c += sp.Vel * u + new Vector2(0f, 40f * u * u);
                GUI.color = new Color(1f, 1f, 1f, 1f - u);
                if (sp.Plus) Ui.Text(new Rect(c.x - 10, c.y - 10, 20, 20), "+", 14f, sp.Color, TextAnchor.MiddleCenter, true);
                else GUI.DrawTexture(new Rect(c.x - 3, c.y - 3, 6, 6), Tex.Circle(sp.Color, Color.clear));
            }

            // The configured size is clamped to the range 0.5 to 2.
            float size = Mathf.Clamp(Plugin.CfgDimensioneDanni.Value, 0.5f, 2f);
            for (int i = 0; i < Nums.Count; i++)
            {
                Num num = Nums[i];
                float age = now - num.LastHit;
                // Removing at i and stepping i back keeps the loop from skipping the next entry.
                if (age > Life) { Nums.RemoveAt(i); i--; continue; }
                Vector2 c;
                if (!ToScreen(cam, num.Pos, out c)) continue;
                float u = Mathf.Clamp01(age / Life);
                // Full opacity for the first 65% of life, then a linear fade; at u = 0.825 alpha
                // is 0.5.
                float alpha = u > 0.65f ? 1f - (u - 0.65f) / 0.35f : 1f;
                // Pop scales from 1.7 down to 1 over the first 0.09 s; at age 0.045 it is 1.35.
                float pop = age < 0.09f ? 1.7f - age / 0.09f * 0.7f : 1f;
                float dist, shake = 0f;
                Color col;
                switch (num.Style)
                {
                    case Style.Weak: col = new Color(1f, 0.7f, 0.28f); dist = 40f; shake = 3f; break;
                    case Style.Resist: col = new Color(0.73f, 0.71f, 0.66f); dist = 22f; break;
                    case Style.Blocked: col = new Color(0.56f, 0.82f, 1f); dist = 24f; break;
                    case Style.Immune: case Style.TooHard: col = new Color(0.8f, 0.8f, 0.85f); dist = 22f; break;
                    case Style.Heal: col = new Color(0.49f, 1f, 0.54f); dist = 28f; break;
                    case Style.Me: col = new Color(1f, 0.3f, 0.3f); dist = 36f; shake = 6f; break;
                    default: col = new Color(1f, 0.95f, 0.81f); dist = 30f; break;
                }
                if (!Plugin.CfgTremolio.Value) shake = 0f;
                // dist is the font size, scaled by the setting and the pop; at size 1, a Weak
                // number settles at 40.
                dist *= size * pop;
                float x = c.x, y = c.y;
                // A heal follows an arc. With u = 0.5 it sits 60 px to its side and 15 px above
                // the start; at u = 1 it is 120 px out and 10 px below the start.
                if (num.Style == Style.Heal) { x += num.Side * 120f * u; y += -70f * u + 80f * u * u; }
                else
                {
                    x += num.Dx * u;
                    y += (num.Style == Style.Me ? -60f : -90f) * u;
                    // The shake fades out with age, since it is multiplied by 1 - u.
                    if (shake > 0f) x += Mathf.Sin(now * 55f) * shake * (1f - u);
                }
                string text = num.Text ?? ((num.Style == Style.Heal ? "+" : num.Style == Style.Me ? "-" : "") +
                    Fmt(num.Value) + (num.Style == Style.Weak ? "!" : ""));

                Matrix4x4 oldM = GUI.matrix;
                float rot = num.Tilt * (1f - u);
                // The tilt also decays to zero over the life; the matrix saved before the rotation
                // is restored afterwards, so the rotation affects only this number.
                if (Mathf.Abs(rot) > 0.2f) GUIUtility.RotateAroundPivot(rot, new Vector2(x * Ui._scale, y * Ui._scale));
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // Text box is 300 px wide and centred on x, with a height of 1.4 times the font
                // size; the tag goes just below, at least 10 px tall.
                Outlined(new Rect(x - 150, y - dist * 0.7f, 300, dist * 1.4f), text, dist, col);
                if (!string.IsNullOrEmpty(num.Tag))
                    Outlined(new Rect(x - 150, y + dist * 0.55f, 300, 20), num.Tag, Mathf.Max(10f, dist * 0.36f), col);
                GUI.matrix = oldM;
                GUI.color = Color.white;
            }
        }

        private static string Fmt(float v)
        {
            // Values of 10 or more, or within 0.05 of a whole number, show as integers, so 12.6
            // becomes "13" and 3.02 becomes "3"; other values keep one decimal, so 3.4 stays
            // "3.4".
            return v >= 10f || Math.Abs(v - Math.Round(v)) < 0.05f
                ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static void Outlined(Rect r, string s, float size, Color c)
        {
            Color ombra = new Color(0.04f, 0.02f, 0.02f, 0.9f);
            // The outline offset grows with size, for example 3 px at size 42, but never drops
            // below 1.5 px; eight shadow copies surround the text.
            float o = Mathf.Max(1.5f, size / 14f);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        Plain(new Rect(r.x + dx * o, r.y + dy * o, r.width, r.height), s, size, ombra);
            Plain(r, s, size, c);
        }

        private static void Plain(Rect r, string s, float size, Color c)
        {
            var st = Ui.Style(Mathf.RoundToInt(size), true, TextAnchor.MiddleCenter);
            float a = GUI.color.a;
            // GUI.color's alpha is folded into the text colour, and GUI.color is set to white
            // while the label draws, so the alpha is applied once; the old colour is then
            // restored.
            Color old = GUI.color; GUI.color = Color.white;
            st.normal.textColor = new Color(c.r, c.g, c.b, c.a * a);
            GUI.Label(r, s, st);
            GUI.color = old;
        }

        private static bool ToScreen(Camera cam, Vector3 pos, out Vector2 p)
        {
            Vector3 sp = cam.WorldToScreenPoint(pos);
            // Screen y is flipped and divided by Ui._scale to get GUI coordinates; the result is
            // valid only when the point is at least 0.1 in front of the camera.
            p = new Vector2(sp.x / Ui._scale, (Screen.height - sp.y) / Ui._scale);
            return sp.z > 0.1f;
        }
    }
}
