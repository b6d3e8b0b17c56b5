using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    internal static class Giorno
    {
        static System.Type _env, _znet;

        /// <summary>
        /// Returns -1 when the environment manager is absent or both lookups fail; callers treat
        /// values below 1 as unknown.
        /// </summary>
        internal static int CurrentDay()
        {
            if (_env == null) _env = AccessTools.TypeByName("EnvMan");
            object em = Game.Instance(_env);
            if (em == null) return -1;
            int d = -1;
            try
            {
                object idx = Game.Call(em, "GetCurrentDay");
                if (idx != null) d = Convert.ToInt32(idx);
            }
            catch { }
            // Fallback when GetCurrentDay is missing or throws: derive the day from the network
            // time in seconds through GetDay.
            if (d < 0)
            {
                try
                {
                    if (_znet == null) _znet = AccessTools.TypeByName("ZNet");
                    object zn = Game.Instance(_znet);
                    object t = zn != null ? Game.Call(zn, "GetTimeSeconds") : null;
                    if (t != null)
                    {
                        object r = Game.Call(em, "GetDay", Convert.ToDouble(t));
                        if (r != null) d = Convert.ToInt32(r);
                    }
                }
                catch { }
            }
            return d;
        }

        /// <summary>
        /// Keys are environment names as reported by the game, matched ignoring case; an unlisted
        /// environment simply shows no weather.
        /// </summary>
        static readonly Dictionary<string, string[]> Meteo = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Clear",                 new[] { "☀", "sereno" } },
            { "Heath clear",           new[] { "☀", "sereno" } },
            { "Mistlands_clear",       new[] { "☁", "nebbioso" } },
            { "Twilight_Clear",        new[] { "☀", "sereno" } },
            { "Rain",                  new[] { "☂", "pioggia" } },
            { "LightRain",             new[] { "☂", "pioggerella" } },
            { "SwampRain",             new[] { "☂", "pioggia" } },
            { "ThunderStorm",          new[] { "⚡", "temporale" } },
            { "Misty",                 new[] { "☁", "nebbia" } },
            { "DeepForest Mist",       new[] { "☁", "nebbia" } },
            { "Snow",                  new[] { "❄", "neve" } },
            { "SnowStorm",             new[] { "❄", "bufera di neve" } },
            { "Twilight_Snow",         new[] { "❄", "neve" } },
            { "Twilight_SnowStorm",    new[] { "❄", "bufera di neve" } },
            { "Ashrain",               new[] { "☂", "pioggia di cenere" } },
            { "Ashlands_ashrain",      new[] { "☂", "pioggia di cenere" } },
            { "Ashlands_storm",        new[] { "⚡", "tempesta di cenere" } },
            { "Mistlands_rain",        new[] { "☂", "pioggia" } },
            { "Mistlands_thunder",     new[] { "⚡", "temporale" } },
            { "Darklands_dark",        new[] { "☁", "cupo" } }
        };

        static int _lastDay = -1;
        static float _dayGlow;

        /// <summary>
        /// Draws the centred day · period · weather strip at height y and returns the y for the
        /// next row, unchanged if nothing was drawn.
        /// </summary>
        internal static float Draw(float W, float y)
        {
            if (_env == null) _env = AccessTools.TypeByName("EnvMan");
            object em = Game.Instance(_env);
            if (em == null) return y;

            int day = CurrentDay();
            float frac = Game.CallF(em, "GetDayFraction", -1f);
            // Day fraction is bucketed into named periods; a negative result (GetDayFraction
            // failing, fallback -1) yields no period. Example: 0.25 is "alba", 0.70 is "sera", and
            // both ends of the day (below 0.20 or from 0.80) are "notte".
            string mom = frac < 0f ? null
                : frac < 0.20f ? "notte" : frac < 0.30f ? "alba" : frac < 0.47f ? "mattina"
                : frac < 0.65f ? "pomeriggio" : frac < 0.74f ? "sera" : frac < 0.80f ? "tramonto" : "notte";

            string[] meteo = null;
            object env = Game.Call(em, "GetCurrentEnvironment");
            string en = env != null ? Game.Get(env, "m_name") as string : null;
            if (en != null) Meteo.TryGetValue(en, out meteo);
            // A "sereno" weather at night is swapped for "cielo limpido" so the label does not
            // read as a sunny day; the icon slot is emptied too.
            if (meteo != null && meteo[1] == "sereno" && mom == "notte")
                meteo = new[] { "", "cielo limpido" };

            // The glow fires only on a real day change, never on the first frame (_lastDay still
            // -1), so loading a save does not flash the counter.
            if (_lastDay >= 0 && day > _lastDay) _dayGlow = 1f;
            _lastDay = day;
            // Glow fades at 0.25 per second, so a full flash takes four seconds to return to the
            // base colour.
            _dayGlow = Mathf.MoveTowards(_dayGlow, 0f, Ui._dt * 0.25f);

            var parts = new List<KeyValuePair<string, Color>>();
            if (day > 0) parts.Add(new KeyValuePair<string, Color>("GIORNO " + day, Color.Lerp(Ui.C(216, 192, 138), Color.white, _dayGlow)));
            if (mom != null) parts.Add(new KeyValuePair<string, Color>(mom, Ui.C(216, 205, 180)));
            if (meteo != null) parts.Add(new KeyValuePair<string, Color>(meteo[1], Ui.C(216, 205, 180)));
            if (parts.Count == 0) return y;

            float w = 0f;
            foreach (var p in parts) w += Ui.Measure(p.Key, 12.5f);
            // Each separator takes 16 px, so three parts need two gaps of 32 px on top of the
            // measured text widths.
            w += 16f * (parts.Count - 1);
            float x = (W - w) / 2f;
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0)
                {
                    // Diamond is centred in the 16 px gap (x + 8, half its 6 px width back).
                    GUI.DrawTexture(new Rect(x + 8 - 3f, y + 6f, 6f, 6f), Tex.Diamond(Ui.C(160, 140, 100)));
                    x += 16f;
                }
                float pw = Ui.Measure(parts[i].Key, 12.5f);
                // Only the first part (the day) is drawn bold.
                Ui.Text(new Rect(x, y, pw + 4f, 18f), parts[i].Key, 12.5f, parts[i].Value, TextAnchor.MiddleLeft, i == 0);
                x += pw;
            }
            return y + 20f;
        }
    }

    internal static class Pericolo
    {
        static float _flashUntil;

        internal static bool StaminaFlash
        {
            // Blinks four times a second, visible for 60% of each cycle, while the flash window is
            // open.
            get { return Ui._now < _flashUntil && (Mathf.Repeat(Ui._now * 4f, 1f) < 0.6f); }
        }

        internal static void Draw(object player, float W, float H)
        {
            float hp = Game.CallF(player, "GetHealth");
            float max = Game.CallF(player, "GetMaxHealth");
            float st = Game.CallF(player, "GetStamina");
            // Flash starts only on the falling edge into empty stamina, not every frame while it
            // stays empty; it lasts 1.3 s.
            if (st < 1f && _st >= 1f) _flashUntil = Ui._now + 1.30f;
            _st = st;

            // A zero or negative max health would divide by zero below.
            if (max <= 0f) return;
            float frac = hp / max;
            // The vignette shows only below 25% health and not when dead.
            if (frac >= 0.25f || hp <= 0f) return;
            // Strength rises from 0.4 at 25% health to 1.0 at 5% and below. Example: 15% health
            // gives (0.10/0.20)*0.6+0.4 = 0.7.
            float str = Mathf.Clamp01((0.25f - frac) / 0.20f) * 0.6f + 0.4f;
            // Pulse swings between 0.10 and 1.0 alpha factor.
            float beat = 0.55f + 0.45f * Mathf.Sin(Ui._now * 4.2f);
            GUI.color = new Color(1f, 1f, 1f, 0.50f * str * beat);
            GUI.DrawTexture(new Rect(0f, 0f, W, H), Tex.Vignette(new Color(0.65f, 0.08f, 0.05f, 0.7f)));
            GUI.color = Color.white;
        }
        /// <summary>
        /// Starts at 1 so the very first frame cannot count as a drop into empty stamina.
        /// </summary>
        static float _st = 1f;
    }

    internal static class Teste
    {
        static readonly List<Transform> _hidden = new List<Transform>();
        internal static bool Ready;

        /// <summary>
        /// Hides the game's own health bars only once Draw has run at least once (Ready), so the
        /// stock bars never vanish before the replacement is drawing. Bosses are left alone.
        /// </summary>
        internal static void Apply()
        {
            bool nemici = Plugin.CfgNemici.Value && Ready;
            bool amici = Plugin.CfgAmici.Value && Ready;
            object hud = Game.Instance(Game.TEnemyHud);
            System.Collections.IDictionary huds = hud != null ? Game.Get(hud, "m_huds") as System.Collections.IDictionary : null;
            if (huds == null) return;
            foreach (object v in huds.Values)
            {
                UnityEngine.Object ch = Game.Get(v, "m_character") as UnityEngine.Object;
                GameObject go = Game.Get(v, "m_gui") as GameObject;
                if (ch == null || go == null || Game.CallB(ch, "IsBoss")) continue;
                bool isPlayer = Game.CallB(ch, "IsPlayer");
                Scr.Hide(go.transform, isPlayer ? amici : nemici);
            }
        }

        internal static void Draw(object me)
        {
            Ready = true;
            object hud = Game.Instance(Game.TEnemyHud);
            System.Collections.IDictionary huds = hud != null ? Game.Get(hud, "m_huds") as System.Collections.IDictionary : null;
            if (huds == null) return;
            Vector3 myPos = (me as UnityEngine.Component) != null ? (me as Component).transform.position : Vector3.zero;

            foreach (object v in huds.Values)
            {
                UnityEngine.Object ch = Game.Get(v, "m_character") as UnityEngine.Object;
                GameObject go = Game.Get(v, "m_gui") as GameObject;
                if (ch == null || go == null || !go.activeSelf) continue;
                if (Game.CallB(ch, "IsBoss") || Game.CallB(ch, "IsDead")) continue;
                // Off-screen heads are skipped; a 50 px margin lets bars near the top or left edge
                // stay visible.
                if (!Scr.Point(go.transform, out var sp) || sp.x < -50 || sp.y < -50) continue;

                bool isPlayer = Game.CallB(ch, "IsPlayer");
                float pct = Mathf.Clamp01(Game.CallF(ch, "GetHealthPercentage", 1f));

                if (isPlayer)
                {
                    if (!Plugin.CfgAmici.Value) continue;
                    string nm = Game.Call(ch, "GetPlayerName") as string ?? "";
                    Color col = Amici.ColorOf(nm);
                    float dist = Vector3.Distance(myPos, (ch as UnityEngine.Component).transform.position);
                    // Beyond 60 m a friend shows only a smaller name, without distance or bar.
                    bool far = dist > 60f;
                    Ui.Text(new Rect(sp.x - 100, sp.y - 32 + 16, 200, 18), nm, far ? 11.5f : 13.5f, col, TextAnchor.MiddleCenter, true);
                    if (!far)
                    {
                        Ui.Text(new Rect(sp.x - 60, sp.y + 1f, 120, 13), Mathf.RoundToInt(dist) + " m", 10f, Ui.Dim, TextAnchor.MiddleCenter);
                        Rect b = new Rect(sp.x - 24, sp.y + 15f, 48, 3);
                        GUI.DrawTexture(Ui.Grow(b, 1), Tex.Solid(Ui.C(11, 9, 7, 0.9f)));
                        GUI.DrawTexture(new Rect(b.x, b.y, b.width * pct, b.height), Tex.Solid(Ui.C(158, 59, 49)));
                    }
                    continue;
                }

                if (!Plugin.CfgNemici.Value) continue;
                string name = Game.Localize(Game.Call(ch, "GetHoverName") as string ?? "");
                int lvl = (int)Game.CallF(ch, "GetLevel", 1f);
                bool tamed = Game.CallB(ch, "IsTamed");
                float ny = sp.y - 22f;

                // Stars equal level minus one. Up to five are drawn as a row of 9 px diamonds 3 px
                // apart (five stars: 5*9+4*3 = 57 px wide); above that one diamond and a count.
                if (lvl > 1)
                {
                    int stars = lvl - 1;
                    Color dia = Ui.C(216, 192, 138);
                    if (stars <= 5)
                    {
                        float width = stars * 9f + (stars - 1) * 3f;
                        float x = sp.x - width / 2f;
                        for (int i = 0; i < stars; i++) GUI.DrawTexture(new Rect(x + i * 12f, ny - 8f - 3f, 9f, 9f), Tex.Diamond(dia));
                    }
                    else
                    {
                        GUI.DrawTexture(new Rect(sp.x - 16f, ny - 8f - 3f, 9f, 9f), Tex.Diamond(dia));
                        Ui.Text(new Rect(sp.x - 5f, ny - 14f, 40f, 14f), "×" + stars, 11f, dia, TextAnchor.MiddleLeft, true);
                    }
                }

                Ui.Text(new Rect(sp.x - 110, ny, 220, 16), name.ToUpperInvariant(), 12f, tamed ? Ui.C(170, 205, 150) : Ui.C(226, 214, 187), TextAnchor.MiddleCenter, true);
                Ui.BladeBar(new Rect(sp.x - 56, ny + 17f, 112, 10f), pct, Ui.Ghost(ch, pct),
                    tamed ? Ui.C(110, 150, 90) : Ui.C(158, 59, 49), tamed ? Ui.C(60, 90, 50) : Ui.C(94, 26, 18));
            }
        }
    }

    internal static class Fasce
    {
        sealed class Banner
        {
            public string Kicker, Title, Sub;
            public Color TitleColor;
            public float Born, Life;
        }
        sealed class BossTrack
        {
            public string Name, Prefab;
            public float Start, LastPct;
            public Vector3 Pos;
        }

        static readonly Queue<Banner> _queue = new Queue<Banner>();
        static Banner _cur;
        static string _lastBiome;
        static readonly HashSet<string> _seenBiomes = new HashSet<string>();
        static readonly Dictionary<UnityEngine.Object, BossTrack> _bosses = new Dictionary<UnityEngine.Object, BossTrack>();

        static readonly Dictionary<string, string> BiomeLine = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Meadows",     "«Erba alta, cielo grande: qui tutto comincia»" },
            { "BlackForest", "«Gli alberi ricordano chi li ha abbattuti»" },
            { "Swamp",       "«Qui la morte ha l'odore del fango»" },
            { "Mountain",    "«Il vento canta, e non è una ninna nanna»" },
            { "Plains",      "«Terra d'oro, lame di Fuling»" },
            { "Mistlands",   "«Nella nebbia qualcosa ti guarda»" },
            { "AshLands",    "«Il fuoco qui non si spegne mai»" },
            { "DeepNorth",   "«Oltre il ghiaccio, solo silenzio»" },
            { "Ocean",       "«Il mare non perdona i sentieri sbagliati»" }
        };
        static readonly Dictionary<string, string> BossLine = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Eikthyr",     "Il cervo del tuono" },
            { "gd_king",     "L'Antico della foresta" },
            { "Bonemass",    "Il putrido della palude" },
            { "Dragon",      "La madre dei draghi" },
            { "GoblinKing",  "Il re dei Fuling" },
            { "SeekerQueen", "La regina della nebbia" },
            { "Fader",       "Il fuoco che non muore" }
        };

        /// <summary>
        /// Called every frame: queues a banner on first entry into each biome and on boss
        /// appearance and defeat.
        /// </summary>
        internal static void Tick(object player)
        {
            if (Plugin.CfgBiomi.Value)
            {
                object bio = Game.Call(player, "GetCurrentBiome");
                string bs = bio != null ? bio.ToString() : null;
                // Re-entering a biome already seen updates _lastBiome but shows nothing; the seen
                // set lasts for the whole session.
                if (!string.IsNullOrEmpty(bs) && bs != "None" && bs != _lastBiome)
                {
                    _lastBiome = bs;
                    if (_seenBiomes.Add(bs))
                    {
                        string name = Game.Localize("$biome_" + bs.ToLowerInvariant());
                        // An untranslated token (still starting with "$") falls back to the raw
                        // biome name.
                        if (string.IsNullOrEmpty(name) || name.StartsWith("$")) name = bs;
                        BiomeLine.TryGetValue(bs, out string line);
                        Push(new Banner { Title = name.ToUpperInvariant(), Sub = line, TitleColor = Ui.C(232, 220, 192), Life = 4.5f });
                    }
                }
            }

            if (Plugin.CfgBossFasce.Value)
            {
                foreach (object o in Vanilla.Bosses)
                {
                    if (!(o is UnityEngine.Object uo) || uo == null) continue;
                    float pct = Mathf.Clamp01(Game.CallF(uo, "GetHealthPercentage", 1f));
                    // A boss gets its banner once, when first seen; afterwards only its last
                    // health and position are kept for the defeat banner.
                    if (!_bosses.TryGetValue(uo, out BossTrack bt))
                    {
                        bt = new BossTrack { Name = Game.Localize(Game.Call(uo, "GetHoverName") as string ?? ""), Prefab = Game.PrefabName(uo), Start = Ui._now };
                        _bosses[uo] = bt;
                        BossLine.TryGetValue(bt.Prefab, out string line);
                        Push(new Banner { Kicker = "SI RISVEGLIA", Title = bt.Name.ToUpperInvariant(), Sub = line, TitleColor = Ui.C(200, 100, 74), Life = 4.0f });
                    }
                    bt.LastPct = pct;
                    bt.Pos = (uo as Component).transform.position;
                }

                // Removal is deferred to a separate list because the dictionary cannot change
                // while being enumerated.
                var gone = new List<UnityEngine.Object>();
                foreach (var kv in _bosses)
                {
                    UnityEngine.Object o = kv.Key;
                    bool alive = o != null && Vanilla.Bosses.Contains(o);
                    if (alive) continue;
                    gone.Add(kv.Key);
                    BossTrack bt = kv.Value;
                    // A destroyed object can no longer be asked IsDead, so the last health below
                    // 5% decides; a boss that merely left the list with more health is dropped
                    // silently.
                    bool dead = (o == null) ? bt.LastPct < 0.05f : (Game.CallB(o, "IsDead") || bt.LastPct < 0.05f);
                    if (dead)
                    {
                        float secs = Ui._now - bt.Start;
                        // Example: 135 s shows "2 min 15 s"; under a minute only seconds.
                        string t = secs >= 60 ? Mathf.FloorToInt(secs / 60f) + " min " + Mathf.FloorToInt(secs % 60f) + " s" : Mathf.FloorToInt(secs) + " s";
                        Push(new Banner { Kicker = "BOSS SCONFITTO", Title = bt.Name.ToUpperInvariant(), Sub = "in " + t + Nearby(bt.Pos), TitleColor = Ui.C(226, 196, 124), Life = 6.0f });
                    }
                }
                foreach (var o in gone) _bosses.Remove(o);
            }
        }

        /// <summary>
        /// Lists player names within 80 m of the given spot, prefixed with a separator, or an empty
        /// string when none or on any error.
        /// </summary>
        static string Nearby(Vector3 at)
        {
            try
            {
                var names = new List<string>();
                object all = Game.CallStatic(Game.TPlayer, "GetAllPlayers");
                if (!(all is System.Collections.IEnumerable en)) return "";
                foreach (object p in en)
                {
                    if (!(p is UnityEngine.Component c) || c == null) continue;
                    if (Vector3.Distance(c.transform.position, at) > 80f) continue;
                    string n = Game.Call(p, "GetPlayerName") as string;
                    if (!string.IsNullOrEmpty(n)) names.Add(n);
                }
                return names.Count > 0 ? " · " + string.Join(", ", names.ToArray()) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// At most four banners wait; extra ones are dropped, not merged.
        /// </summary>
        static void Push(Banner b) { if (_queue.Count < 4) _queue.Enqueue(b); }

        internal static void Draw(float W, float H)
        {
            // The next banner starts only when the current one has outlived its Life; its clock
            // starts when shown, not when queued.
            if (_cur == null || (Ui._now - _cur.Born) > _cur.Life)
            {
                _cur = _queue.Count > 0 ? _queue.Dequeue() : null;
                if (_cur != null) _cur.Born = Ui._now;
            }
            if (_cur == null) return;

            float t = Ui._now - _cur.Born;
            // Fades in over 0.6 s and out over the last 1.2 s. Example: Life 4.5 at t 4.0 gives k
            // = 1 * 0.5/1.2 ≈ 0.42.
            float k = Mathf.Clamp01(t / 0.6f) * Mathf.Clamp01((_cur.Life - t) / 1.2f);
            if (k <= 0f) return;

            float cy = H * 0.36f;
            GUI.color = new Color(1f, 1f, 1f, k);
            // Boss banners are the only ones with a kicker line, so its presence chooses the
            // layout.
            bool boss = _cur.Kicker != null;

            if (boss)
            {
                float bw = Mathf.Min(W, 980f);
                float bx = (W - bw) / 2f;
                const int n = 16;
                for (int i = 0; i < n; i++)
                {
                    float a = (i + 0.5f) / n;
                    // Sixteen strips whose alpha ramps from the edges to full over the outer 22%
                    // of the width, faking a soft horizontal fade.
                    float f = Mathf.Clamp01(Mathf.Min(a, 1f - a) / 0.22f);
                    GUI.DrawTexture(new Rect(bx + bw * i / n, cy - 46f, bw / n + 0.5f, 92f),
                        Tex.Solid(new Color(0.040f, 0.024f, 0.016f, 0.82f * f)));
                }
                Ui.Text(new Rect(0, cy - 38f, W, 16f), Spaced(_cur.Kicker, 2), 12.0f, Ui.Dim, TextAnchor.MiddleCenter, true);
            }
            else
            {
                float half = 150f;
                Color lc = Ui.C(176, 160, 128, 0.9f);
                GUI.DrawTexture(new Rect(W / 2f - half - 10f, cy - 30f, half, 1f), Tex.Solid(lc));
                GUI.DrawTexture(new Rect(W / 2f + 10f, cy - 30f, half, 1f), Tex.Solid(lc));
                GUI.DrawTexture(new Rect(W / 2f - 4f, cy - 34f, 8f, 8f), Tex.Circle(Ui.C(216, 192, 138), Color.clear));
                GUI.DrawTexture(new Rect(W / 2f - half - 10f, cy + 30f, half, 1f), Tex.Solid(lc));
                GUI.DrawTexture(new Rect(W / 2f + 10f, cy + 30f, half, 1f), Tex.Solid(lc));
                GUI.DrawTexture(new Rect(W / 2f - 4f, cy + 26f, 8f, 8f), Tex.Circle(Ui.C(216, 192, 138), Color.clear));
            }
            Ui.Text(new Rect(0, cy - 22f, W, 44f), Spaced(_cur.Title, 2), boss ? 32f : 38f, _cur.TitleColor, TextAnchor.MiddleCenter, true);
            if (!string.IsNullOrEmpty(_cur.Sub))
                Ui.Text(new Rect(0, cy + (boss ? 22f : 36f), W, 18f), _cur.Sub, 13.5f, Ui.C(200, 185, 154), TextAnchor.MiddleCenter);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Inserts the given number of spaces between characters, never before the first or after
        /// the last.
        /// </summary>
        static string Spaced(string s, int spaces)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                if (sb.Length > 0) sb.Append(' ', spaces);
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    internal static class Interazione
    {
        static readonly System.Text.RegularExpressions.Regex Tags = new System.Text.RegularExpressions.Regex("<[^>]+>");
        /// <summary>
        /// Matches lines like "[E] Use": a bracketed key of 1 to 24 characters and the action text
        /// after it.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex KeyLine = new System.Text.RegularExpressions.Regex(@"^\s*\[([^\]]{1,24})\]\s*(.*)$");
        internal static bool Ready;

        internal static void Apply(object hud)
        {
            object hn = Game.Get(hud, "m_hoverName");
            // The game's hover text is hidden only after Draw has actually found it, so prompts
            // never disappear entirely.
            bool hide = Plugin.CfgInterazione.Value && Ready;
            Transform t = Scr.TransformOf(hn);
            if (t != null) Scr.Hide(t, hide);
            if (hn is Behaviour b && b != null && b.enabled == hide) b.enabled = !hide;
        }

        internal static void Draw(float W, float H)
        {
            if (!(Game.Get(Game.Instance(Game.THud), "m_hoverName") is UnityEngine.Component hc) || hc == null) return;
            Ready = true;
            var pr = hc.GetType().GetProperty("text");
            string raw = pr != null ? pr.GetValue(hc, null) as string : null;
            if (string.IsNullOrEmpty(raw)) return;

            string text = Tags.Replace(raw, "");
            var lines = new List<string>();
            var pills = new List<KeyValuePair<string, string>>();
            foreach (string ln in text.Split('\n'))
            {
                string s = ln.Trim();
                if (s.Length == 0) continue;
                var m = KeyLine.Match(s);
                if (m.Success) pills.Add(new KeyValuePair<string, string>(m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()));
                else lines.Add(s);
            }
            if (lines.Count == 0 && pills.Count == 0) return;

            float gx = W / 2f + 22f;
            // Starts above screen centre so the block stays roughly centred: 26 px lifted for the
            // info box and 12 px per extra key row.
            float gy = H / 2f - 12f - (lines.Count > 0 ? 26f : 0f) - Mathf.Max(0, pills.Count - 1) * 12f;
            GUI.color = Color.white;

            if (lines.Count > 0)
            {
                string joined = string.Join(" · ", lines.ToArray());
                float w = Ui.Measure(joined, 12.5f) + 30f;
                Rect box = new Rect(gx, gy, w, 22);
                Ui.Box(box, Tex.Blade(22, Ui.C(26, 22, 17, 0.94f), Ui.C(107, 92, 68, 1), 1.5f));
                Ui.Text(box, joined, 12.5f, Ui.C(239, 227, 200), TextAnchor.MiddleCenter);
                gy += 27f;
            }
            foreach (var p in pills)
            {
                // Key pills are at least 20 px wide so one-letter keys stay square-ish.
                float bw = Mathf.Max(20f, Ui.Measure(p.Key, 10.5f) + 9f);
                Rect box = new Rect(gx + 2f, gy, bw, 20f);
                // Three stacked rounded boxes: dark shadow, darker lower edge offset 1.5 px, then
                // the face.
                Ui.Box(new Rect(box.x - 1f, box.y - 1f, box.width + 2f, box.height + 3.5f), Tex.Rounded(4, Ui.C(0, 0, 0, 0.65f), Color.clear, 0f));
                Ui.Box(new Rect(box.x, box.y + 1.5f, box.width, box.height), Tex.Rounded(4, Ui.C(74, 58, 32), Color.clear, 0f));
                Ui.Box(box, Tex.Rounded(4, Ui.C(214, 196, 150), Ui.C(140, 116, 72), 1f));
                GUIStyle st = Ui.Style(10.5f, true, TextAnchor.MiddleCenter);
                st.normal.textColor = Ui.C(26, 21, 15);
                GUI.Label(box, p.Key, st);
                Ui.TextOutline(new Rect(gx + bw + 9f, gy - 1f, 420f, 22f), p.Value, 13.5f, Ui.C(242, 234, 214), TextAnchor.MiddleLeft);
                gy += 25f;
            }
        }
    }

    internal static class Tasti
    {
        static System.Type _kh;
        static string _weapon;
        static bool _inv;
        static float _showUntil;

        internal static void Apply()
        {
            if (_kh == null) _kh = AccessTools.TypeByName("KeyHints");
            object kh = Game.Instance(_kh);
            if (kh == null) return;
            Transform panel = Scr.TransformOf(Game.Get(kh, "m_combatHints"));
            if (panel == null) return;
            // With the feature off the panel is restored to full scale rather than left hidden.
            if (!Plugin.CfgTasti.Value) { Scr.Scale(panel, 1f); return; }

            object player = Game.LocalPlayer;
            string w = null;
            if (player != null)
            {
                object weapon = Game.Call(player, "GetCurrentWeapon");
                object shared = weapon != null ? Game.Get(weapon, "m_shared") : null;
                w = shared != null ? Game.Get(shared, "m_name") as string : null;
            }
            bool inv = Game.InventoryOpen();
            // Changing weapon or opening/closing the inventory shows the hints for six seconds of
            // real time, unaffected by game time scale.
            if (w != _weapon || inv != _inv) _showUntil = Time.unscaledTime + 6f;
            _weapon = w; _inv = inv;

            // Always shown while the inventory is open; otherwise scaled to zero after the window
            // expires.
            bool show = inv || Time.unscaledTime < _showUntil;
            Scr.Scale(panel, show ? 0.85f : 0f);
        }
    }
}
