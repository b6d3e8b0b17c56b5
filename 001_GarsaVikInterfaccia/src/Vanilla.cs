using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia {
    // Ogni fotogramma, dopo che il gioco ha disegnato la sua interfaccia: le
    // sue barre si nascondono (scala a zero) dove al loro posto disegniamo le
    // nostre con Ui. Il vanilla resta vivo sotto.
    internal static class Vanilla {
        /// <summary>
        /// Rebuilt each frame by BossHuds with the living bosses, for our top strip.
        /// </summary>
        internal static readonly List<object> Bosses = new List<object>();
        /// <summary>
        /// Original scale of every hidden transform, kept so a feature switched off can give the
        /// game's element back its size.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> _scales = new Dictionary<Transform, Vector3>();
        private static readonly List<Transform> _bossHidden = new List<Transform>();

        /// <summary>
        /// Runs in LateUpdate; each part is wrapped so one failing feature doesn't stop the others
        /// for the frame.
        /// </summary>
        internal static void Apply() {
            object hud = Game.Instance(Game.THud);
            bool bars = Plugin.CfgBarre.Value && Ui.BarsReady;
            if (hud != null) {
                Hide(hud, "m_healthPanel", bars);
                Hide(hud, "m_staminaBar2Root", bars);
                Hide(hud, "m_eitrBarRoot", bars);
                // Adrenaline hides only when our own adrenaline bar is also ready, otherwise the
                // game's bar would be lost.
                Hide(hud, "m_adrenalineBarRoot", bars && Ui.AdrenalineReady);
                Hide(hud, "m_gpRoot", bars);
                // Gli effetti del gioco a destra si nascondono solo se abbiamo
                // disegnato i nostri medaglioni.
                Hide(hud, "m_statusEffectListRoot", Plugin.CfgEffetti.Value && Ui.BuffsReady);
                Mirino.ApplyVanilla(hud);
                try { Interazione.Apply(hud); } catch (Exception e) { Plugin.Warn("interazione", e); }
            }
            BossHuds();
            Work(() => Barra.Apply(), "barra rapida");
            Work(() => Teste.Apply(), "teste");
            Work(() => Tasti.Apply(), "tasti");
            Work(() => Minimappa.Apply(), "minimappa");
            Work(() => Inventario.Apply(), "inventario");
            Work(() => Inventario.EveryFrame(), "equipaggiati");
            Work(() => MappaGrande.Apply(), "mappa grande");
        }

        private static void Work(System.Action a, string what) {
            try { a(); } catch (Exception e) { Plugin.Warn(what, e); }
        }

        /// <summary>
        /// Scale zero hides the element but keeps it alive, so the game's own code keeps running on
        /// it.
        /// </summary>
        private static void Hide(object hud, string field, bool hide) {
            Component c = Game.Get(hud, field, false) as Component;
            if (c == null) return;
            Transform t = c.transform;
            Vector3 orig;
            if (!_scales.TryGetValue(t, out orig)) {
                orig = t.localScale;
                // An element already at zero when first seen is stored as scale one, so turning
                // the feature off shows it instead of leaving it stuck hidden.
                if (orig == Vector3.zero) orig = Vector3.one;
                _scales[t] = orig;
            }
            Vector3 want = hide ? Vector3.zero : orig;
            // Writes only on change, so a frame with no change touches no transform.
            if (t.localScale != want) t.localScale = want;
        }

        // La barra di salute del boss: l'HUD dei nemici espone i suoi
        // personaggi; i boss vivi si raccolgono per la nostra fascia in alto.
        private static void BossHuds() {
            Bosses.Clear();
            object enemyHud = Game.Instance(Game.TEnemyHud);
            System.Collections.IDictionary huds = enemyHud != null
                ? Game.Get(enemyHud, "m_huds", false) as System.Collections.IDictionary : null;
            bool showBoss = Plugin.CfgBoss.Value;
            if (huds != null)
                foreach (object h in huds.Values) {
                    object c = Game.Get(h, "m_character", false);
                    // The Unity null check catches characters already destroyed but still
                    // referenced by the HUD.
                    if (!(c is UnityEngine.Object) || (UnityEngine.Object)c == null) continue;
                    if (!Game.CallB(c, "IsBoss") || Game.CallB(c, "IsDead")) continue;
                    Bosses.Add(c);
                    GameObject gui = Game.Get(h, "m_gui", false) as GameObject;
                    if (gui == null) continue;
                    Transform t = gui.transform;
                    if (showBoss) {
                        // Spegnendo la nostra fascia resta visibile la barra del
                        // boss del gioco, nascosta solo quando la nostra c'è.
                        if (t.localScale != Vector3.zero) {
                            t.localScale = Vector3.zero;
                            // Only transforms hidden here are recorded, so turning the setting off
                            // restores just those.
                            _bossHidden.Add(t);
                        }
                    } else if (t.localScale == Vector3.zero) t.localScale = Vector3.one;
                }
            if (!showBoss) {
                foreach (Transform t in _bossHidden)
                    if ((UnityEngine.Object)t != null) t.localScale = Vector3.one;
                _bossHidden.Clear();
            } else _bossHidden.RemoveAll(t => (UnityEngine.Object)t == null);
        }
    }
}
