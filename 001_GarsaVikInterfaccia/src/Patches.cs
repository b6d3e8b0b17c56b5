/*
 * Installs Harmony prefixes on the game's message HUD and on each ShowText overload of DamageText,
 * so the mod can show those messages and numbers in place of the game. The prefixes read the raw
 * argument array by runtime type and hand the values to Avvisi or Danni. They return false to skip
 * the game's method when the mod has taken over the item, and true otherwise. Apply must run
 * first, because it sets the logger used while hooking. Errors inside a prefix go to Plugin.Warn
 * and fall back to true, so the game then shows its own version.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia {
    // Agganci ai messaggi e ai numeri di danno del gioco: ogni prefisso torna
    // false quando l'abbiamo mostrato noi, true per lasciar fare al gioco.
    internal static class Patches {
        /// <summary>
        /// Set by Apply and used only by Apply and Patch for messages about hooking; the prefixes
        /// report their errors through Plugin.Warn instead.
        /// </summary>
        private static ManualLogSource _log;

        internal static void Apply(Harmony h, ManualLogSource log) {
            _log = log;
            // Prefix names are looked up as strings among this class's static non-public methods,
            // so renaming a prefix method means renaming it here too. When the HUD type is null,
            // Patch returns without logging anything itself.
            Patch(h, Game.TMessageHud, "ShowMessage", "ShowMessagePrefix", null);
            Patch(h, Game.TMessageHud, "QueueUnlockMsg", "UnlockPrefix", null);
            Patch(h, Game.TMessageHud, "ShowBiomeFoundMsg", "BiomePrefix", null);
            // Un aggancio per ogni overload di DamageText.ShowText.
            Type t = AccessTools.TypeByName("DamageText");
            if (t != null) {
                // Counts the overloads hooked without an exception; the info line reports 0 when
                // there is no ShowText or when every attempt failed.
                int n = 0;
                HarmonyMethod pre = new HarmonyMethod(
                    typeof(Patches).GetMethod("DamageTextPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                // DeclaredOnly leaves out inherited methods. One HarmonyMethod serves every
                // overload, which works because DamageTextPrefix takes __args instead of named
                // parameters.
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                                                      BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (m.Name != "ShowText") continue;
                    try {
                        h.Patch(m, prefix: pre);
                        n++;
                    } catch (Exception e) {
                        _log.LogWarning("EVDAVIO Interfaccia: aggancio a DamageText.ShowText non riuscito (" +
                                        e.Message + ")");
                    }
                }
                _log.LogInfo("EVDAVIO Interfaccia: agganciato DamageText.ShowText (" + n + ")");
            } else Game.Missing("tipo DamageText");
        }

        private static void Patch(Harmony h, Type t, string method, string prefix, string postfix) {
            if (t == null) return;
            try {
                MethodInfo m = Game.Method(t, method, -1, true);
                if (m == null) return;
                HarmonyMethod pre = prefix != null
                    ? new HarmonyMethod(typeof(Patches).GetMethod(prefix,
                          BindingFlags.Static | BindingFlags.NonPublic))
                    : null;
                HarmonyMethod post = postfix != null
                    ? new HarmonyMethod(typeof(Patches).GetMethod(postfix,
                          BindingFlags.Static | BindingFlags.NonPublic))
                    : null;
                h.Patch(m, pre, post);
                _log.LogInfo("EVDAVIO Interfaccia: agganciato " + t.Name + "." + method);
            } catch (Exception e) {
                _log.LogWarning("EVDAVIO Interfaccia: aggancio a " + t.Name + "." + method +
                                " non riuscito (" + e.Message + ")");
            }
        }

        // __args (non i nomi dei parametri) per tollerare gli overload diversi
        // tra versioni del gioco: si guardano i tipi dei valori ricevuti.
        private static bool DamageTextPrefix(object[] __args) {
            try {
                if (__args == null) return true;
                string kind = null, text = null;
                Vector3 pos = Vector3.zero;
                bool havePos = false, crit = false;
                float value = 0f;
                // Each argument is sorted by its runtime type. A later Vector3, float, string or
                // bool overwrites an earlier one, but only the first enum becomes kind. For
                // (Vector3 p, float 12, bool true) the result is pos p, value 12, crit true and
                // text null.
                foreach (object a in __args) {
                    if (a == null) continue;
                    if (a is Vector3) { pos = (Vector3)a; havePos = true; }
                    else if (a is float) value = (float)a;
                    else if (a is string) text = (string)a;
                    else if (a is bool) crit = (bool)a;
                    else if (a.GetType().IsEnum && kind == null) kind = a.ToString();
                }
                // Without a position there is nowhere to draw the number, so the game shows its
                // own text.
                if (!havePos) return true;
                // When no nonzero float arrived, the number is read from the text: " +25 " is
                // trimmed to "25" and gives 25. InvariantCulture treats the dot as the decimal
                // separator whatever the system locale is, and a failed parse leaves the value at
                // 0.
                if (text != null && value == 0f) {
                    float parsed;
                    if (float.TryParse(text.Trim().TrimStart('+'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out parsed))
                        value = parsed;
                }
                // Danni.Show reports whether it drew the number, and the game's text is skipped
                // only in that case.
                return !Danni.Show(kind, pos, value, text, crit);
            } catch (Exception e) {
                Plugin.Warn("danni", e);
                return true;
            }
        }

        private static bool BiomePrefix() {
            // With the option on, the game's biome message is always skipped, and nothing is drawn
            // here.
            return !Plugin.CfgBiomi.Value;
        }

        private static bool UnlockPrefix(object[] __args) {
            try {
                if (!Plugin.CfgScoperte.Value || __args == null) return true;
                Sprite icon = null;
                System.Collections.Generic.List<string> texts = new System.Collections.Generic.List<string>();
                foreach (object a in __args) {
                    // The first Sprite becomes the icon, and every string is kept in order. The
                    // first string goes to Avvisi.Discovery as the main text, the second (if there
                    // is one) as the second text, and any later strings are dropped.
                    if (a is Sprite && icon == null) icon = (Sprite)a;
                    else if (a is string) texts.Add((string)a);
                }
                if (texts.Count == 0) return true;
                Avvisi.Discovery(icon, texts[0], texts.Count > 1 ? texts[1] : null);
                return false;
            } catch (Exception e) {
                Plugin.Warn("scoperta", e);
                return true;
            }
        }

        private static bool ShowMessagePrefix(object[] __args) {
            try {
                if (__args == null || __args.Length < 2 || __args[0] == null) return true;
                // Using ToString lets the first argument match whether it is an enum or a string.
                // Only top-left messages are taken over; all others stay with the game.
                if (__args[0].ToString() != "TopLeft") return true;
                string text = __args[1] as string;
                // type falls back to 0 when the third argument is missing or is not an int, and
                // icon falls back to null when the fourth is missing or is not a Sprite.
                int type = __args.Length > 2 && __args[2] is int ? (int)__args[2] : 0;
                Sprite icon = __args.Length > 3 ? __args[3] as Sprite : null;
                return !Avvisi.TopLeft(text, type, icon);
            } catch (Exception e) {
                Plugin.Warn("messaggio", e);
                return true;
            }
        }
    }
}
