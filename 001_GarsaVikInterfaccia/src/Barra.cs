/*
 * Replaces the game's hotkey bar with an eight-slot bar drawn in immediate-mode GUI, which marks
 * equipped items, stack sizes, quality, durability and item rarity. Apply looks for the game's bar
 * and shrinks it to zero scale through Scr.Hide. Draw paints the replacement and sets Ready, which
 * Apply reads to decide whether to hide the original. Rarity is read from the original bar's slot
 * graphics when possible, and otherwise from the item's custom data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    // La barra rapida con la rarità degli oggetti (bordo del suo colore e rombo)
    internal static class Barra
    {
        private static readonly Type _tGraphic = AccessTools.TypeByName("UnityEngine.UI.Graphic");
        /// <summary>
        /// Captures the word after a "Rarity" key, quoted or not; for example "Rarity": "Epic"
        /// gives "Epic" and "Rarity":2 gives "2".
        /// </summary>
        private static readonly Regex RarityRx = new Regex("\"Rarity\"\\s*:\\s*\"?(\\w+)");
        /// <summary>
        /// Each rarity is listed both by name and by its index 0 to 4, so either form that RarityRx
        /// captures maps to the same colour.
        /// </summary>
        private static readonly Dictionary<string, Color> RarityColors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "Magic", Ui.C(0, 171, 255) }, { "0", Ui.C(0, 171, 255) },
            { "Rare", Ui.C(255, 255, 117) }, { "1", Ui.C(255, 255, 117) },
            { "Epic", Ui.C(208, 120, 255) }, { "2", Ui.C(208, 120, 255) },
            { "Legendary", Ui.C(24, 231, 169) }, { "3", Ui.C(24, 231, 169) },
            { "Mythic", Ui.C(255, 140, 0) }, { "4", Ui.C(255, 140, 0) },
        };

        /// <summary>
        /// Set by Draw once the game's bar has been found; Apply hides the game's bar only while
        /// this is true.
        /// </summary>
        internal static bool Ready;
        private static Transform _vanilla;
        private static Component _bar;
        private static float _search;
        private static bool _logged;

        internal static void Apply()
        {
            // The search repeats every 3 s until a bar is found; a destroyed bar compares equal to
            // null in Unity, so the search starts again after one is destroyed.
            if (_vanilla == null && Time.unscaledTime >= _search)
            {
                _search = Time.unscaledTime + 3f;
                Type t = AccessTools.TypeByName("HotkeyBar");
                if (t != null)
                {
                    UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(t);
                    Component pick = null;
                    List<string> names = new List<string>();
                    foreach (UnityEngine.Object o in all)
                    {
                        Component c = o as Component;
                        if (c == null) continue;
                        names.Add(c.gameObject.name);
                        // The object named "HotKeyBar" (ignoring case) is preferred; with no such
                        // name, a bar is used only if it is the single one found.
                        if (pick == null && c.gameObject.name.Equals("HotKeyBar", StringComparison.OrdinalIgnoreCase)) pick = c;
                    }
                    if (pick == null && all.Length == 1) pick = all[0] as Component;
                    // Senza una barra sicura resta quella del gioco
                    if (!_logged && all.Length > 0)
                    {
                        // The list of bars found is logged only once, the first time any are
                        // found.
                        _logged = true;
                        Plugin.Info("barre rapide trovate: " + string.Join(", ", names.ToArray()) +
                            (pick != null ? " → uso " + pick.gameObject.name : " → nessuna sicura, resta quella del gioco"));
                    }
                    if (pick != null) { _vanilla = pick.transform; _bar = pick; }
                }
            }
            if (_vanilla != null) Scr.Hide(_vanilla, Plugin.CfgBarraRapida.Value && Ready);
        }

        private static bool Rarity(int slot, object item, out Color c)
        {
            c = Color.clear;
            try
            {
                // The first source is the game bar's own element for this slot: a visible "magic"
                // graphic in its hierarchy supplies the colour.
                IList el = _bar != null ? Game.Get(_bar, "m_elements", false) as IList : null;
                if (el != null && slot < el.Count && _tGraphic != null)
                {
                    GameObject go = Game.Get(el[slot], "m_go", false) as GameObject;
                    if (go != null && FindMagic(go.transform, out c)) return true;
                }
                // The fallback scans the item's custom data for keys containing "Magic" and reads
                // the rarity from their string value through RarityRx.
                IDictionary data = Game.Get(item, "m_customData", false) as IDictionary;
                if (data != null)
                    foreach (DictionaryEntry e in data)
                    {
                        string k = e.Key as string;
                        if (k != null && k.IndexOf("Magic", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Match m = RarityRx.Match(e.Value as string ?? "");
                            if (m.Success && RarityColors.TryGetValue(m.Groups[1].Value, out c)) return true;
                        }
                    }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Searches depth-first, children before deeper levels, for an active child whose name
        /// contains "magic" and that has a Graphic with alpha above 0.05; the first one found
        /// supplies the colour.
        /// </summary>
        private static bool FindMagic(Transform t, out Color c)
        {
            c = Color.clear;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform ch = t.GetChild(i);
                if (ch.gameObject.activeSelf && ch.gameObject.name.IndexOf("magic", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Component g = ch.GetComponent(_tGraphic);
                    if (g != null)
                    {
                        Color col = (Color)_tGraphic.GetProperty("color").GetValue(g, null);
                        if (col.a > 0.05f) { c = col; return true; }
                    }
                }
                // Descends even into inactive children, since only the match itself has to be
                // active.
                if (FindMagic(ch, out c)) return true;
            }
            return false;
        }

        internal static void Draw(object player)
        {
            // Ready follows whether the game's bar is known, so the replacement appears only while
            // the original can be hidden.
            Ready = _vanilla != null;
            if (!Ready || Game.InventoryOpen()) return;
            object inv = Game.Call(player, "GetInventory");
            if (inv == null) return;
            // Eight slots 50 px square with 5 px gaps: slot 0 starts at x = 22 and slot 7 at 22 +
            // 7·55 = 407.
            for (int i = 0; i < 8; i++)
            {
                Rect r = new Rect(22 + i * 55, 22, 50, 50);
                object item = null;
                // Slots are read from the first row of the inventory, with column i; an exception
                // leaves the slot empty.
                try { item = Game.Call(inv, "GetItemAt", i, 0); }
                catch { }
                bool equipped = item != null && Game.Get(item, "m_equipped", false) is bool eq && eq;
                GUI.color = Color.white;
                Ui.Box(r, Tex.Rounded(4, Ui.C(42, 34, 25, 0.92f), equipped ? Ui.C(226, 196, 124) : Ui.C(107, 90, 64), equipped ? 2f : 1.5f));
                if (equipped)
                {
                    GUI.color = new Color(1, 1, 1, 0.35f);
                    // The equipped slot also gets a faint outer ring and a small triangle above
                    // it.
                    Ui.Box(Ui.Grow(r, 3), Tex.Rounded(6, Color.clear, Ui.C(216, 192, 138), 1.5f));
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(r.center.x - 5, r.y - 8, 10, 7), Tex.Triangle(1, Ui.C(216, 192, 138)));
                }
                // The slot number shown is one-based.
                Ui.Text(new Rect(r.x + 4, r.y + 1, 20, 14), (i + 1).ToString(), 11, Ui.C(232, 220, 192), TextAnchor.UpperLeft, true);
                if (item != null)
                {
                    if (Rarity(i, item, out Color rar))
                    {
                        // Rarity draws a tinted vignette and three glow rings. For g = 3, 2, 1 the
                        // rings grow by 8.5, 6 and 3.5 px with alpha 0.073, 0.11 and 0.22, so the
                        // closest ring is strongest.
                        GUI.DrawTexture(Ui.Shrink(r, 2), Tex.Vignette(new Color(rar.r, rar.g, rar.b, 0.95f)));
                        for (int g = 3; g >= 1; g--)
                        {
                            GUI.color = new Color(1, 1, 1, 0.22f / g);
                            Ui.Box(Ui.Grow(r, 1 + g * 2.5f), Tex.Rounded(6, Color.clear, new Color(rar.r, rar.g, rar.b, 1), 3f));
                        }
                        GUI.color = Color.white;
                        // An equipped slot keeps its gold border instead of the rarity border; the
                        // diamond at the lower-left corner still shows the rarity.
                        if (!equipped) Ui.Box(r, Tex.Rounded(4, Color.clear, new Color(rar.r, rar.g, rar.b, 1), 2.5f));
                        GUI.DrawTexture(new Rect(r.x - 6, r.yMax - 8, 13, 13), Tex.Diamond(new Color(rar.r, rar.g, rar.b, 1)));
                    }
                    Sprite icon = Game.Call(item, "GetIcon") as Sprite;
                    if (icon != null) Ui.Sprite(Ui.Shrink(r, 8), icon);
                    object shared = Game.Get(item, "m_shared", false);
                    int stack = (int)Game.Num(Game.Get(item, "m_stack", false), 1f);
                    // The stack count is shown only for item types that stack beyond 1, and
                    // quality only when the type's maximum quality is above 1.
                    if ((int)Game.Num(Game.Get(shared, "m_maxStackSize", false), 1f) > 1)
                        Ui.Text(new Rect(r.x, r.yMax - 17, r.width - 4, 14), stack.ToString(), 11, Color.white, TextAnchor.LowerRight, true);
                    if ((int)Game.Num(Game.Get(shared, "m_maxQuality", false), 1f) > 1)
                    {
                        int q = (int)Game.Num(Game.Get(item, "m_quality", false), 1f);
                        float right = r.xMax - 4f;
                        Ui.Text(new Rect(r.x, r.y + 1, right - r.x, 14), q.ToString(), 11.5f, Ui.C(255, 174, 52), TextAnchor.UpperRight, true);
                    }
                    if (Game.Get(shared, "m_useDurability", false) is bool useDurability && useDurability)
                    {
                        float dur = Game.Num(Game.Get(item, "m_durability", false), 0f), max = Game.CallF(item, "GetMaxDurability", 0f);
                        if (max > 0)
                        {
                            // For example, durability 30 of 200 gives f = 0.15, below 0.2, so the
                            // bar turns red and pulses between alpha 0.1 and 1.
                            float f = Mathf.Clamp01(dur / max);
                            bool low = f < 0.2f;
                            Rect rb = new Rect(r.x + 5, r.yMax - 6, r.width - 10, 3);
                            GUI.DrawTexture(rb, Tex.Solid(Ui.C(11, 9, 7, 0.95f)));
                            Color bc = low ? Ui.C(192, 88, 62) : Ui.C(154, 166, 106);
                            GUI.color = new Color(1, 1, 1, low ? (0.55f + 0.45f * Mathf.Sin(Ui._now * 6)) : 1);
                            // A fill of 1% or less is not drawn, leaving only the dark track.
                            if (f > 0.01f) GUI.DrawTexture(new Rect(rb.x, rb.y, rb.width * f, rb.height), Tex.Solid(bc));
                            GUI.color = Color.white;
                        }
                    }
                }
            }
        }
    }
}
