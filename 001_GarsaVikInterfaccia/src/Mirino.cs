using System;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    // Mirino per tiro: cerchio di carica che si chiude, un alone quando è pronto, colore di ciò che
    // inquadro, e il conto dei colpi rimasti. Il punto centrale è il mirino vero, mai mascherato.
    internal static class Mirino
    {
        internal static bool Ready;
        private static float _readyGlow;

        // Il mirino vanilla si spegne solo quando quello del mod è attivo ed è già stato disegnato.
        internal static void ApplyVanilla(object hud)
        {
            // The vanilla crosshair is turned off only when the option is on and Draw has set
            // Ready.
            bool active = Plugin.CfgMirino.Value && Ready;
            foreach (string f in new[] { "m_crosshair", "m_crosshairBow" })
            {
                Behaviour b = Game.Get(hud, f) as Behaviour;
                // enabled is written only when it differs from the wanted state, so nothing is set
                // on frames where it is already correct.
                if (b != null && b.enabled == active) b.enabled = !active;
            }
        }

        // Guarda il GameObject, non il componente che spegniamo noi: così il nostro spegnimento non si
        // confonde con la volontà del gioco di mostrare il mirino.
        private static bool GameWantsCrosshair(object hud)
        {
            Component c = Game.Get(hud, "m_crosshair") as Component;
            // With no crosshair field the game is assumed to want one.
            return c == null || c.gameObject.activeInHierarchy;
        }

        private static bool PieceMenuOpen(object hud)
        {
            try
            {
                // Any reflection failure here counts as the menu being closed.
                if (Game.StaticB(Game.THud, "IsPieceSelectionVisible")) return true;
                GameObject w = Game.Get(hud, "m_pieceSelectionWindow") as GameObject;
                return w != null && w.activeInHierarchy;
            }
            catch { return false; }
        }

        private static float _hoverScale = 1f;

        internal static void Draw(object player, float W, float H)
        {
            object hud = Game.Instance(Game.THud);
            if (hud == null || player == null) return;
            // Ready is set before the visibility checks below, so it stays true on frames that
            // return early.
            Ready = true; // da qui il mirino del mod c'è: il vanilla può staccarsi a fine disegno
            if (!GameWantsCrosshair(hud) || Game.InventoryOpen() || PieceMenuOpen(hud)) return;

            float cp = Mathf.Clamp01(Game.CallF(player, "GetAttackDrawPercentage", 0));
            // The threshold sits just under 1 so a draw value that is nearly full still counts as
            // ready.
            bool ready = cp >= 0.999f;

            // Cosa c'è sotto il mirino: bersaglio ostile, oggetto, altrimenti vuoto.
            int over = 0; // 0 vuoto, 1 oggetto, 2 ostile
            UnityEngine.Object hoverCreature = Game.Call(player, "GetHoverCreature") as UnityEngine.Object;
            // Tamed creatures and players never count as hostile, even when hovered.
            if (hoverCreature != null && !Game.CallB(hoverCreature, "IsPlayer") && !Game.CallB(hoverCreature, "IsTamed")) over = 2;
            else if (Game.Call(player, "GetHoverObject") as UnityEngine.Object != null) over = 1;
            // Both values move at a fixed rate per second: the hover scale covers 1 -> 1.18 in
            // about 0.06 s, and the glow goes fully on or off in about 0.17 s.
            _hoverScale = Mathf.MoveTowards(_hoverScale, over == 1 ? 1.18f : 1f, Ui._dt * 3f);
            _readyGlow = Mathf.MoveTowards(_readyGlow, ready ? 1f : 0f, Ui._dt * 6f);

            // The charge-ready colour takes priority over the colour for what is under the
            // crosshair.
            Color ink = ready ? Ui.C(216, 192, 138) : over == 2 ? Ui.C(208, 112, 90) : over == 1 ? Ui.C(242, 234, 214) : Ui.C(226, 215, 189);

            float cx = W / 2, cy = H / 2;
            GUI.color = Color.white;
            // Below 1% charge, no ring or orbit point is drawn.
            if (cp > 0.01f)
            {
                // il cerchio di carica attorno al mirino, e il punto che vi orbita
                Rect fr = new Rect(cx - 18, cy - 18, 36, 36);
                GUI.DrawTexture(new Rect(fr.x - 1.5f, fr.y - 1.5f, 39, 39), Tex.Ring(1f, new Color(0, 0, 0, 0.45f), Color.clear, 7));
                GUI.DrawTexture(fr, Tex.Ring(cp, ready ? Ui.C(216, 192, 138) : Ui.C(179, 154, 98), new Color(0.89f, 0.84f, 0.74f, 0.16f), 4));
                if (_readyGlow > 0.01f)
                {
                    GUI.color = new Color(1, 1, 1, 0.35f * _readyGlow);
                    float g = 46;
                    GUI.DrawTexture(new Rect(cx - g / 2, cy - g / 2, g, g), Tex.Ring(1f, Ui.C(216, 192, 138), Color.clear, 2));
                    GUI.color = Color.white;
                }
                if (!ready)
                {
                    // The angle starts at the top and runs clockwise. For example, cp 0.25 places
                    // the point 16 px to the right of centre.
                    float ang = cp * Mathf.PI * 2, rad = 16;
                    float px = cx + Mathf.Sin(ang) * rad, py = cy - Mathf.Cos(ang) * rad;
                    GUI.DrawTexture(new Rect(px - 3.5f, py - 3.5f, 7, 7), Tex.Circle(new Color(0, 0, 0, 0.7f), Color.clear));
                    GUI.DrawTexture(new Rect(px - 2.5f, py - 2.5f, 5, 5), Tex.Circle(Ui.C(242, 234, 214), Color.clear));
                }
            }

            if (Plugin.CfgFrecce.Value) Frecce(player, cx, cy);

            // il punto, con la temperatura di ciò che c'è sotto
            float dot = 18 * _hoverScale;
            GUI.DrawTexture(new Rect(cx - dot / 2, cy - dot / 2, dot, dot), Tex.TriangleOutline(ink));
            float d = over == 1 ? 4.2f : 3.4f;
            GUI.DrawTexture(new Rect(cx - d / 2 - 1.2f, cy - d / 2 - 1.2f, d + 2.4f, d + 2.4f), Tex.Circle(new Color(0, 0, 0, 0.75f), Color.clear));
            GUI.DrawTexture(new Rect(cx - d / 2, cy - d / 2, d, d), Tex.Circle(ink, Color.clear));
        }

        /// <summary>
        /// The ammo counter sits to the left of the centre. Weapons with no ammo type draw nothing.
        /// </summary>
        private static void Frecce(object player, float cx, float cy)
        {
            object it = Game.Call(player, "GetCurrentWeapon");
            object ws = it != null ? Game.Get(it, "m_shared") : null;
            string ammoKind = ws != null ? Game.Get(ws, "m_ammoType") as string : null;
            if (string.IsNullOrEmpty(ammoKind)) return;
            object inv = Game.Call(player, "GetInventory");
            if (inv == null) return;

            object active = Game.Call(player, "GetAmmoItem");
            string chosen = null;
            // The equipped ammo's name selects which stacks are counted. With none equipped, the
            // first matching ammo item in the inventory is used.
            if (active != null) { object s = Game.Get(active, "m_shared"); chosen = s != null ? Game.Get(s, "m_name") as string : null; }

            int count = 0;
            foreach (object item in Game.Enumerate(Game.Call(inv, "GetAllItems")))
            {
                object s = Game.Get(item, "m_shared");
                if (s == null) continue;
                string t = Game.Get(s, "m_ammoType") as string;
                if (t != ammoKind) continue;
                object itemType = Game.Get(s, "m_itemType");
                // The same ammo type alone is not enough; the item type name must also contain
                // "Ammo".
                if (itemType == null || itemType.ToString().IndexOf("Ammo", StringComparison.Ordinal) < 0) continue; // solo munizioni vere
                string nome = Game.Get(s, "m_name") as string;
                if (chosen == null) chosen = nome;
                // A stack that can't be read counts as 1.
                if (nome == chosen) count += (int)Game.Num(Game.Get(item, "m_stack"), 1);
            }
            if (chosen == null) return;

            // Fewer than 10 rounds turns the counter the warning red.
            Color c = count < 10 ? Ui.C(208, 112, 90) : Ui.C(226, 215, 189);
            float rx = cx - 24;
            GUI.DrawTexture(new Rect(rx - 15, cy - 1, 10, 2), Tex.Solid(c));
            GUI.DrawTexture(new Rect(rx - 6, cy - 4, 6, 8), Tex.Triangle(3, c));
            string num = count.ToString();
            float nw = Ui.Measure(num, 13);
            Ui.TextOutline(new Rect(rx - 21 - nw - 2, cy - 10, nw + 4, 20), num, 13, c, TextAnchor.MiddleRight);
            string nm = Game.Localize(chosen);
            float nmw = Ui.Measure(nm, 11);
            Ui.TextOutline(new Rect(rx - 27 - nw - nmw - 4, cy - 9, nmw + 4, 20), nm, 11, Ui.C(200, 185, 154), TextAnchor.MiddleRight);
        }
    }
}
