/*
 * Gives each listed character name a display colour read from a tab-separated file next to the
 * plugin assembly. ColorOf reloads that file at most once a minute and falls back to a fixed
 * colour for unknown or empty names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    // Il colore dei nomi degli amici, letto da evdavio-amici.txt
    internal static class Amici
    {
        private static readonly Dictionary<string, Color> _colors =
            new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        private static float _next;

        internal static Color ColorOf(string character)
        {
            // _next starts at 0, so the first call always loads; after that the file is read again
            // only once 60 s of unscaled time have passed.
            if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 60f; Load(); }
            Color c;
            // Names are trimmed, and the dictionary ignores case, so " Bjorn" and "bjorn" find the
            // same entry.
            if (!string.IsNullOrEmpty(character) && _colors.TryGetValue(character.Trim(), out c)) return c;
            return Ui.C(226, 215, 189, 1f);
        }

        private static void Load()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(Amici).Assembly.Location) ?? "";
                string file = Path.Combine(dir, "evdavio-amici.txt");
                // When the file is missing, the colours from the last load stay in place.
                if (!File.Exists(file)) return;
                _colors.Clear();
                foreach (string line in File.ReadAllLines(file))
                {
                    // Field 0 is the name and field 2 the colour, and field 1 is ignored; a line
                    // with fewer than three fields or an unreadable colour is skipped, and a
                    // repeated name keeps its last colour.
                    string[] f = line.Split('\t');
                    Color c;
                    if (f.Length >= 3 && ColorUtility.TryParseHtmlString(f[2].Trim(), out c))
                    {
                        // Un colore troppo scuro non si legge: alzato senza cambiarne la tinta
                        if (0.3f * c.r + 0.59f * c.g + 0.11f * c.b < 0.35f)
                            c = Color.Lerp(c, Color.white, 0.45f);
                        _colors[f[0].Trim()] = c;
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("colori degli amici", e); }
        }
    }
}
