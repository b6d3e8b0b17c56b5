/*
 * Holds the five colours and a danger level for one drawn box; the constructor only copies its
 * arguments, and danger defaults to 0.
 */
using UnityEngine;

namespace GarsaVik.Interfaccia {
    // I colori di un riquadro disegnato.
    internal sealed class Theme {
        public Color Fill, Border, Bar, IconFill, Title;
        public int Danger;

        public Theme(Color fill, Color border, Color bar, Color iconFill, Color title, int danger = 0) {
            Fill = fill; Border = border; Bar = bar; IconFill = iconFill; Title = title; Danger = danger;
        }
    }
}
