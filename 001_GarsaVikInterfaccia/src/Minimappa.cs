using UnityEngine;

namespace GarsaVik.Interfaccia;

/// <summary>
/// The small minimap. The game's own panel stays; its biome label is hidden while we frame
/// it, and around it goes a taverna cornice: a dark and brown rounded frame, small marks,
/// the compass in a badge, the biome name in a pill. Nothing of the map's pixels is altered.
/// </summary>
internal static class Minimappa
{
    private static Rect _rect;
    private static bool _hasRect;

    /// <summary>The game's panel is present and inside the screen.</summary>
    internal static bool Framed => Plugin.CfgMinimappa.Value && _hasRect;

    internal static void Apply()
    {
        // No minimap instance means no frame this frame; clearing _hasRect keeps Draw from using a
        // stale rect.
        var mini = Game.Instance(Game.TMinimap);
        if (mini == null) { _hasRect = false; return; }

        var image = Game.Get(mini, "m_mapImageSmall", false) as Component;
        Transform biome = Scr.TransformOf(Game.Get(mini, "m_biomeNameSmall", false));
        // The rect only counts while the small image is active in the hierarchy and Scr.Rect can
        // place it; otherwise Framed is false.
        _hasRect = image != null && image.gameObject.activeInHierarchy &&
                   Scr.Rect(image.transform, out _rect);

        // Its own biome label goes while we frame the map; our pill shows the name instead.
        // The map image itself is left alone.
        if (biome != null) Scr.Hide(biome, Framed);
    }

    internal static void Draw()
    {
        // The inventory covers the map area, so the frame is skipped while it is open even though
        // the panel is still framed.
        if (!Framed || Game.InventoryOpen()) return;

        var r = _rect;
        GUI.color = Color.white;
        // Three nested rounded rings, drawn outermost first so each inner one paints over the
        // last: dark at 7 px out, brown at 5, dark again at 2.
        Ui.Box(Ui.Grow(r, 7f), Tex.Rounded(6, Color.clear, Ui.C(26, 21, 15, 1f), 3f));
        Ui.Box(Ui.Grow(r, 5f), Tex.Rounded(5, Color.clear, Ui.C(110, 96, 74, 1f), 3f));
        Ui.Box(Ui.Grow(r, 2f), Tex.Rounded(3, Color.clear, Ui.C(26, 21, 15, 1f), 1.5f));

        // Small wrought marks at the four corners and the two midpoints.
        foreach (var p in new[] {
            new Vector2(r.x, r.y), new Vector2(r.xMax, r.y),
            new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax),
            new Vector2(r.x, r.center.y), new Vector2(r.xMax, r.center.y) })
        {
            // Each mark is a 12 px dark disc with a 9 px light disc centred on it, so a 1.5 px
            // dark rim stays visible.
            GUI.DrawTexture(new Rect(p.x - 6f, p.y - 6f, 12f, 12f),
                            Tex.Circle(Ui.C(26, 21, 15, 1f), Color.clear));
            GUI.DrawTexture(new Rect(p.x - 4.5f, p.y - 4.5f, 9f, 9f),
                            Tex.Circle(Ui.C(200, 170, 110, 1f), Color.clear));
        }

        // Compass: an ivory N in its own badge, over the panel's top edge.
        var badge = new Rect(r.center.x - 13f, r.y - 18f, 26f, 26f);
        GUI.DrawTexture(badge, Tex.Circle(Ui.C(26, 21, 15, 1f), Ui.C(110, 96, 74, 1f)));
        Ui.Text(badge, "N", 13f, Ui.C(216, 192, 138, 1f), TextAnchor.MiddleCenter, true);

        // Biome name in its pill, under the frame.
        object player = Game.LocalPlayer;
        object biome  = player != null ? Game.Call(player, "GetCurrentBiome") : null;
        // The game reports "None" when no biome applies; no pill is drawn then.
        if (biome != null && biome.ToString() != "None")
        {
            // The key is built from the lowercased enum name, so a biome "Meadows" asks for
            // "$biome_meadows".
            string name = Game.Localize("$biome_" + biome.ToString().ToLowerInvariant());
            // 22 px of padding, 11 on each side, around the measured text width.
            float w = Ui.Measure(name, 12f) + 22f;
            // Centred under the map and starting 4 px above its bottom edge, so the pill overlaps
            // the frame.
            var pill = new Rect(r.center.x - w / 2f, r.yMax - 4f, w, 20f);
            Ui.Box(pill, Tex.Rounded(9, Ui.C(26, 21, 15, 0.95f), Ui.C(110, 96, 74, 1f), 1.2f));
            Ui.Text(pill, name, 12f, Ui.C(232, 220, 192, 1f), TextAnchor.MiddleCenter, false);
        }
    }
}
