using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia;

// The default-inventory window, reskinned in two layers.
//
// Images: every slot, equipped marker and wood panel gets a sliced sprite of its own,
// magic slots are tinted with their rune colour and carry a soft glow plus a small gem,
// and each panel gets four corner rivets.
//
// Drawn parts: the title plates, the container weight pill, the row separator and the
// armour/weight stats are drawn in OnGUI into a render texture the size of the screen,
// which a RawImage shows on the inventory's root canvas, above the panels it decorates.
internal static class Inventario
{
    private static Type _tImage;
    private static Type _tGraphic;
    private static bool _types;
    private static float _next;

    // Frame of the last pass that placed the layer; -100 means none yet.
    private static int _layerFrame = -100;

    // ----- images -----
    private static UnityEngine.Sprite _slot, _slotTint, _equip, _panel;
    private static readonly List<UnityEngine.Component> _slots = new List<UnityEngine.Component>();
    private static bool _applied;

    // The live backgrounds, found by Walk.
    private static Transform _playerBkg, _extraBkg, _containerBkg;

    // ----- decor (private images on the game's own slots) -----
    private static Sprite _glowSp, _gemSp, _rivetSp;
    private static readonly Dictionary<int, GameObject> _glow = new Dictionary<int, GameObject>();
    private static readonly Dictionary<int, GameObject> _gem = new Dictionary<int, GameObject>();
    private static readonly HashSet<int> _riveted = new HashSet<int>();
    private static readonly List<UnityEngine.Component> _equipImgs = new List<UnityEngine.Component>();

    private static bool Types()
    {
        if (_types) return _tImage != null && _tGraphic != null;
        _types = true;
        _tImage = AccessTools.TypeByName("UnityEngine.UI.Image");
        _tGraphic = AccessTools.TypeByName("UnityEngine.UI.Graphic");
        if (_tImage == null) Game.Missing("UI.Image");
        return _tImage != null && _tGraphic != null;
    }

    private static Sprite Sliced(Texture2D t, float border, string name)
    {
        // The sprite uses 200 pixels per unit and a FullRect mesh. The border is given in texture
        // pixels; a border of 9 on the 8-radius textures keeps the whole rounded corner and rim
        // out of the stretched centre.
        Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 200f, 0,
            SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        s.name = name;
        return s;
    }

    // Each sprite is drawn once and sliced, so the corners keep their pixels on any slot size.
    private static void MakeSprites()
    {
        if (_slot != null) return;
        _slot = Sliced(Tex.Rounded(8, Ui.C(42, 34, 25, 0.96f), Ui.C(107, 90, 64, 1f), 3f).normal.background, 9f, "evdavio_slot");
        // The rim of a magic slot: neutral grey with a white border, tinted per slot with
        // the rune colour.
        _slotTint = Sliced(Tex.Rounded(8, new Color(0.28f, 0.28f, 0.28f, 0.96f), Color.white, 5f).normal.background, 9f, "evdavio_slot_tint");
        _equip = Sliced(Tex.Rounded(8, Ui.C(226, 196, 124, 0.16f), Ui.C(226, 196, 124, 1f), 4f).normal.background, 9f, "evdavio_equip");
        _panel = Sliced(Tex.Rounded(12, Ui.C(63, 52, 39, 0.97f), Ui.C(138, 118, 86, 1f), 4.5f).normal.background, 13f, "evdavio_panel");
    }

    private static string SpriteName(UnityEngine.Component img)
    {
        Sprite s = _tImage.GetProperty("sprite").GetValue(img, null) as Sprite;
        return s == null ? null : s.name;
    }

    private static void SetImage(UnityEngine.Component img, Sprite s)
    {
        _tImage.GetProperty("sprite").SetValue(img, s, null);
        PropertyInfo tp = _tImage.GetProperty("type");
        // The value 1 is the Sliced member of Image.Type, which makes the nine-slice borders set
        // in Sliced take effect. The colour is reset to white so the sprite's own colours show
        // untinted.
        if (tp != null) tp.SetValue(img, Enum.ToObject(tp.PropertyType, 1), null); // Sliced
        _tGraphic.GetProperty("color").SetValue(img, Color.white, null);
    }

    // ------------------------------------------------------------------------
    internal static void Apply()
    {
        if (!Plugin.CfgInventario.Value || !Game.InventoryOpen() || !Types()) return;
        // The walk is throttled to once every 0.3 s of unscaled time, so it keeps running while
        // the game is paused. The per-frame sprite upkeep runs separately in BeforeRender.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.3f;

        UnityEngine.Component gui = Game.Instance(Game.TInventoryGui) as UnityEngine.Component;
        if (gui == null) return;
        MakeSprites();
        if (!_hooked)
        {
            _hooked = true;
            Hook();
        }

        // Unity's overloaded == treats destroyed components as null, so entries whose objects were
        // torn down with the window are dropped before the walk adds the live ones back.
        _equipImgs.RemoveAll(delegate(UnityEngine.Component c) { return c == null; });
        _slots.RemoveAll(delegate(UnityEngine.Component c) { return c == null; });

        try
        {
            Walk(gui.transform, 0, false);
        }
        catch (Exception e)
        {
            Plugin.Warn("immagini dell'inventario", e);
        }
        // The game's own stats box is hidden only once the reskin applied, so a failed
        // walk leaves the vanilla values visible.
        if (_applied) HideVanillaStats();
    }

    // The colour of the slot's active, enabled "magic" child, if it has a visible one.
    private static bool MagicColor(Transform slot, out Color c)
    {
        c = Color.clear;
        for (int i = 0; i < slot.childCount; i++)
        {
            Transform ch = slot.GetChild(i);
            if (!ch.gameObject.activeSelf) continue;
            string n = ch.name;
            if (n.IndexOf("magic", StringComparison.OrdinalIgnoreCase) < 0) continue;
            UnityEngine.Component g = ch.GetComponent(_tGraphic);
            if (g == null) continue;
            // "Active" means gameobject-active and component-enabled.
            Behaviour b = g as Behaviour;
            if (b != null && !b.enabled) continue;
            c = (Color)_tGraphic.GetProperty("color").GetValue(g, null);
            // A child that is almost fully transparent counts as not magic. This lets a hidden
            // rune that is faded out, rather than disabled, return the slot to the plain sprite.
            if (c.a <= 0.05f) continue;
            return true;
        }
        return false;
    }


    private static void Walk(Transform t, int depth, bool inExtra)
    {
        // The depth cap keeps the recursion bounded, so objects more than 12 levels below the
        // inventory root are never reskinned.
        if (depth > 12) return;
        // Once an ancestor's name contains "ExtraSlots", inExtra is carried down to every
        // descendant, which decides whether a player panel counts as the extra panel.
        if (t.name.IndexOf("ExtraSlots", StringComparison.OrdinalIgnoreCase) >= 0) inExtra = true;

        UnityEngine.Component img = t.GetComponent(_tImage);
        if (img != null)
        {
            string sname = SpriteName(img);
            // Both the game's sprite name and this class's own names are matched, so a slot that
            // has already been reskinned is still found on later walks. The same holds for the
            // equip and panel names below.
            if (sname == "item_background" || sname == "evdavio_slot" || sname == "evdavio_slot_tint")
            {
                if (!_slots.Contains(img)) _slots.Add(img);
                _applied = true;
            }
            else if (sname == "Equipped" || sname == "evdavio_equip")
            {
                if (!_equipImgs.Contains(img)) _equipImgs.Add(img);
            }
            else if (sname == "woodpanel_playerinventory")
            {
                SetImage(img, _panel);
                Rivets(t);
                if (inExtra) _extraBkg = t; else _playerBkg = t;
            }
            else if (sname == "woodpanel_container")
            {
                SetImage(img, _panel);
                Rivets(t);
                _containerBkg = t;
            }
            else if (sname == "evdavio_panel")
            {
                // Already reskinned: reclaim by parent.
                if (inExtra) _extraBkg = t;
                else if (t.parent != null && t.parent.name == "Container") _containerBkg = t;
                else _playerBkg = t;
            }
        }

        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, inExtra);
    }

    // A new Image child of parent, anchored and offset as given, never a raycast target.
    private static GameObject NewImage(Transform parent, string name, Sprite sprite, Color c,
        Vector2 aMin, Vector2 aMax, Vector2 offMin, Vector2 offMax, bool sliced)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = aMin;
        rt.anchorMax = aMax;
        rt.offsetMin = offMin;
        rt.offsetMax = offMax;
        UnityEngine.Component img = go.AddComponent(_tImage);
        _tImage.GetProperty("sprite").SetValue(img, sprite, null);
        PropertyInfo tp = _tImage.GetProperty("type");
        if (tp != null) tp.SetValue(img, Enum.ToObject(tp.PropertyType, sliced ? 1 : 0), null); // Sliced or Simple
        _tGraphic.GetProperty("color").SetValue(img, c, null);
        PropertyInfo rp = _tGraphic.GetProperty("raycastTarget");
        if (rp != null) rp.SetValue(img, false, null);
        return go;
    }

    private static void MakeDecorSprites()
    {
        if (_glowSp != null) return;
        Texture2D glow = Tex.SoftGlow();
        _glowSp = Sprite.Create(glow, new Rect(0, 0, glow.width, glow.height), new Vector2(0.5f, 0.5f),
            100f, 0, SpriteMeshType.FullRect, new Vector4(12f, 12f, 12f, 12f));
        Texture2D gem = Tex.Diamond(Color.white);
        _gemSp = Sprite.Create(gem, new Rect(0, 0, gem.width, gem.height), new Vector2(0.5f, 0.5f), 100f);
        Texture2D riv = Tex.Circle(Ui.C(200, 170, 110, 1f), Ui.C(10, 8, 6, 1f));
        _rivetSp = Sprite.Create(riv, new Rect(0, 0, riv.width, riv.height), new Vector2(0.5f, 0.5f), 100f);
    }

    // A glow behind the slot and a gem on its lower-left corner, both in the rune colour,
    // shown only while the slot is magic.
    private static void Decor(Transform slot, bool magic, Color c)
    {
        MakeDecorSprites();
        int id = slot.GetInstanceID();
        GameObject glow, gem;
        // A destroyed glow reads as null here, so the glow and gem are recreated as a pair. Images
        // are created only when the slot is magic, which means plain slots never get decor
        // objects.
        if (!_glow.TryGetValue(id, out glow) || glow == null)
        {
            if (!magic) return;
            glow = NewImage(slot, "evdavio_glow", _glowSp, Color.white, Vector2.zero, Vector2.one,
                new Vector2(-7f, -7f), new Vector2(7f, 7f), true);
            // As the first sibling the glow renders behind the slot's other children. With offsets
            // of ±7 it spills 7 px past each edge of the slot.
            glow.transform.SetAsFirstSibling();
            _glow[id] = glow;
            gem = NewImage(slot, "evdavio_gem", _gemSp, Color.white, Vector2.zero, Vector2.zero,
                new Vector2(-6f, -6f), new Vector2(8f, 8f), false);
            // The gem is anchored at the slot's lower-left corner and spans from -6 to +8, a 14 px
            // square that overlaps the corner by 8 px.
            gem.transform.SetAsLastSibling();
            _gem[id] = gem;
        }
        _gem.TryGetValue(id, out gem);
        if (glow.activeSelf != magic) glow.SetActive(magic);
        if (gem != null && gem.activeSelf != magic) gem.SetActive(magic);
        if (!magic) return;
        PropertyInfo pc = _tGraphic.GetProperty("color");
        UnityEngine.Component iGlow = glow.GetComponent(_tImage);
        if (iGlow != null) pc.SetValue(iGlow, new Color(c.r, c.g, c.b, 0.85f), null);
        UnityEngine.Component iGem = gem != null ? gem.GetComponent(_tImage) : null;
        if (iGem != null) pc.SetValue(iGem, new Color(c.r, c.g, c.b, 1f), null);
    }

    // A rivet on each of the panel's four corners, once per panel.
    private static void Rivets(Transform panel)
    {
        // HashSet.Add returns false for an id that is already recorded, so each panel receives its
        // four rivets only once even though the walk repeats every 0.3 s.
        if (!_riveted.Add(panel.GetInstanceID())) return;
        MakeDecorSprites();
        foreach (Vector2 corner in new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) })
            NewImage(panel, "evdavio_rivet", _rivetSp, Color.white, corner, corner, new Vector2(-5f, -5f), new Vector2(5f, 5f), false);
    }

    // ------------------------------------------------------------------------
    // Hooked lazily on the first Apply.
    private static bool _hooked;

    // One render texture the size of the screen holds the drawn layer; a RawImage on the
    // inventory's root canvas shows it.
    private static RenderTexture _rt, _prevRt;
    private static UnityEngine.GameObject _layer;
    private static UnityEngine.Component _layerImg;
    private static Type _tRaw;

    // Runs BeforeRender when the canvases are about to render, ahead of the handlers
    // already registered where possible.
    private static void Hook()
    {
        try
        {
            FieldInfo f = typeof(Canvas).GetField("willRenderCanvases", BindingFlags.NonPublic | BindingFlags.Static);
            Delegate existing = f != null ? f.GetValue(null) as Delegate : null;
            if (f != null)
            {
                // Prepending BeforeRender to the existing invocation list makes it run before the
                // handlers already registered, so the sprites are swapped before the canvases
                // rebuild this frame. When the private field is absent, the public event below
                // appends it instead, after the others.
                f.SetValue(null, Delegate.Combine(new Canvas.WillRenderCanvases(BeforeRender), existing));
                return;
            }
        }
        catch (Exception e)
        {
            Plugin.Info("aggancio prima del disegno non riuscito: " + e.Message);
        }
        Canvas.willRenderCanvases += BeforeRender;
    }

    // The same pass, called from the plugin's Update loop as well.
    internal static void EveryFrame()
    {
        BeforeRender();
    }

    private static void BeforeRender()
    {
        try
        {
            // _applied stays false until Walk has found at least one slot image, so neither the
            // slot pass nor the drawn layer runs before the reskin has something to work on.
            if (!Plugin.CfgInventario.Value || !Game.InventoryOpen() || !_applied) { HideLayer(); return; }
            // A dialog over the inventory, or no pass that placed the layer in the last
            // frames, puts the layer away instead of freezing the last good one.
            if (Game.InventoryDialogOpen() || Time.frameCount - _layerFrame > 2) HideLayer();
            PropertyInfo pr = _tImage.GetProperty("sprite");
            PropertyInfo pc = _tGraphic.GetProperty("color");
            foreach (UnityEngine.Component img in _slots)
            {
                if (img == null || !img.gameObject.activeInHierarchy) continue;
                Color rune;
                bool magic = MagicColor(img.transform, out rune);
                object spr = pr.GetValue(img, null);
                if (magic)
                {
                    // Both branches compare against the current sprite and colour before writing,
                    // because this runs at least once per frame. Writing unchanged values would
                    // mark the graphics dirty and rebuild them each frame.
                    if (spr != _slotTint) SetImage(img, _slotTint);
                    // The slot rim takes the rune colour at full alpha, while the glow in Decor
                    // uses 0.85 alpha. A rune colour of (0.2, 0.6, 1, 0.4) therefore gives a rim
                    // of (0.2, 0.6, 1, 1).
                    Color rc = new Color(rune.r, rune.g, rune.b, 1f);
                    if ((Color)pc.GetValue(img, null) != rc) pc.SetValue(img, rc, null);
                }
                else if (spr != _slot) SetImage(img, _slot);
                Decor(img.transform, magic, rune);
            }
            foreach (UnityEngine.Component img in _equipImgs)
            {
                if (img == null) continue;
                if (pr.GetValue(img, null) != _equip) SetImage(img, _equip);
                // The equipped marker is shrunk every pass, so Scr.Scale has to be idempotent for
                // repeated calls not to compound the scale.
                Scr.Scale(img.transform, 0.66f);
            }
        }
        catch (Exception e)
        {
            Plugin.Warn("riquadri degli equipaggiati", e);
        }
    }

    // Hides the game's own small boxes around the armour, weight and container weight
    // values; the drawn layer shows them instead.
    private static void HideVanillaStats()
    {
        object gui = Game.Instance(Game.TInventoryGui);
        if (gui == null) return;
        foreach (string field in new string[] { "m_armor", "m_weight", "m_containerWeight" })
        {
            Transform t = Scr.TransformOf(Game.Get(gui, field, false));
            Rect r;
            // Only a small parent box, under 220 by 160, is hidden. This keeps a field whose
            // parent is a large container from hiding a whole panel.
            if (t != null && t.parent != null && Scr.Rect(t.parent, out r) && r.width < 220f && r.height < 160f)
                Scr.Hide(t.parent, true);
        }
    }

    // Called from OnGUI; draws only on the repaint pass.
    internal static void Draw(object player, float W, float H)
    {
        if (!Plugin.CfgInventario.Value || !Game.InventoryOpen() || !_applied) return;
        if (Event.current.type != EventType.Repaint) return;

        if (!BeginLayer()) return;
        try { DrawLayer(player); }
        finally { EndLayer(); }
    }

    // All the layer's marks, bracketed by BeginLayer/EndLayer so a throw mid-draw never
    // leaves the render target bound.
    private static void DrawLayer(object player)
    {
        GUI.color = Color.white;

        Rect pr = default(Rect);
        Rect er = default(Rect);
        bool playerPanel = Live(_playerBkg) && Scr.Rect(_playerBkg, out pr);
        Rect cr;
        bool extra = Live(_extraBkg) && Scr.Rect(_extraBkg, out er);
        if (Live(_containerBkg) && Scr.Rect(_containerBkg, out cr))
        {
            Frame(cr, null);
            ContainerWeight(cr);
        }
        if (extra) Frame(er, "EQUIPAGGIAMENTO");
        if (!playerPanel) return;
        Frame(pr, "INVENTARIO");
        HotbarLine();
        if (extra)
        {
            StatsUnder(player, er);
            return;
        }
        Stats(player, pr);
    }

    // The container's weight, in a pill on the card's lower right edge.
    private static void ContainerWeight(Rect cr)
    {
        object gui = Game.Instance(Game.TInventoryGui);
        UnityEngine.Component label = gui != null ? Game.Get(gui, "m_containerWeight", false) as UnityEngine.Component : null;
        PropertyInfo tp = label != null ? label.GetType().GetProperty("text") : null;
        string text = tp != null ? tp.GetValue(label, null) as string : null;
        if (string.IsNullOrEmpty(text)) return;
        // Rich-text tags are removed from the label so that only the visible text is measured and
        // drawn. For example, "<b>12/400</b>" becomes "12/400".
        text = Regex.Replace(text, "<[^>]+>", "").Trim();
        string s = "peso " + text;
        float w = Ui.Measure(s, 12f) + 34f;
        // The pill sits 18 px in from the card's right edge and straddles its bottom edge, with 12
        // px above and 12 px below.
        Rect r = new Rect(cr.xMax - w - 18f, cr.yMax - 12f, w, 24f);
        Ui.Box(r, Tex.Blade(24, Ui.C(36, 29, 21, 0.98f), Ui.C(138, 118, 86, 1f), 1.5f));
        Ui.Text(r, s, 12f, Ui.C(232, 204, 136, 1f), TextAnchor.MiddleCenter, false);
    }

    // Makes the screen-sized render texture the active target and clears it; false when
    // the layer could not be placed.
    private static bool BeginLayer()
    {
        // The texture is recreated whenever the screen size changes, and the new one is reassigned
        // to the RawImage so the layer never shows a released texture.
        if (_rt == null || _rt.width != Screen.width || _rt.height != Screen.height)
        {
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
            _rt = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32);
            _rt.Create();
            if (_layerImg != null) _tRaw.GetProperty("texture").SetValue(_layerImg, _rt, null);
        }
        if (!PlaceLayer()) return false;
        _layerFrame = Time.frameCount;
        // The previous target is saved so EndLayer can restore it. Draw's finally block guarantees
        // that restore even if DrawLayer throws.
        _prevRt = RenderTexture.active;
        RenderTexture.active = _rt;
        // The texture is cleared to transparent black before each repaint, so nothing from the
        // last frame remains where the layer now draws no mark.
        GL.Clear(false, true, Color.clear);
        return true;
    }

    // Restores the previous render target.
    private static void EndLayer()
    {
        RenderTexture.active = _prevRt;
    }

    // Puts the RawImage on the root canvas of the live inventory panel, ordered above the
    // branch that holds that panel. False when there is no live panel or canvas.
    private static bool PlaceLayer()
    {
        Transform anchor = Live(_playerBkg) ? _playerBkg : Live(_containerBkg) ? _containerBkg : null;
        if (anchor == null) return false;
        Canvas canvas = anchor.GetComponentInParent<Canvas>();
        if (canvas == null) return false;
        PropertyInfo rootProp = typeof(Canvas).GetProperty("rootCanvas");
        Canvas root = rootProp != null ? rootProp.GetValue(canvas, null) as Canvas : canvas;
        if (root == null) root = canvas;
        if (_tRaw == null) _tRaw = AccessTools.TypeByName("UnityEngine.UI.RawImage");
        if (_tRaw == null) return false;
        if (_layer == null)
        {
            _layer = new GameObject("evdavio_inventario_sopra", typeof(RectTransform));
            _layer.transform.SetParent(root.transform, false);
            RectTransform lr = (RectTransform)_layer.transform;
            lr.anchorMin = Vector2.zero;
            lr.anchorMax = Vector2.one;
            lr.offsetMin = Vector2.zero;
            lr.offsetMax = Vector2.zero;
            _layerImg = _layer.AddComponent(_tRaw);
            _tRaw.GetProperty("texture").SetValue(_layerImg, _rt, null);
            PropertyInfo rp = _tGraphic.GetProperty("raycastTarget");
            if (rp != null) rp.SetValue(_layerImg, false, null);
        }
        if (!_layer.activeSelf) _layer.SetActive(true);
        Transform top = anchor;
        while (top.parent != null && top.parent != root.transform) top = top.parent;
        if (top.parent == root.transform)
        {
            int si = top.GetSiblingIndex();
            if (_layer.transform.GetSiblingIndex() < si) _layer.transform.SetSiblingIndex(si);
        }
        return true;
    }

    private static void HideLayer()
    {
        if (_layer != null && _layer.activeSelf) _layer.SetActive(false);
    }

    private static bool Live(Transform t)
    {
        return t != null && t.gameObject.activeInHierarchy;
    }

    // A thin line between the first row of the backpack grid and the row under it.
    private static void HotbarLine()
    {
        object gui = Game.Instance(Game.TInventoryGui);
        object pl = gui != null ? Game.Get(gui, "m_playerGrid", false) : null;
        System.Collections.IList els = pl != null ? Game.Get(pl, "m_elements", false) as System.Collections.IList : null;
        // The separator needs a ninth element. Elements 0 to 7 are treated as the first row and
        // element 8 as the first slot of the row below, with the line drawn halfway between them.
        if (els == null || els.Count <= 8) return;
        Rect first, below, last;
        if (!SlotRect(els[0], out first) || !SlotRect(els[8], out below) || !SlotRect(els[7], out last)) return;

        float my = (first.yMax + below.yMin) / 2f;
        GUI.DrawTexture(new Rect(first.xMin, my - 0.5f, last.xMax - first.xMin, 1f), Tex.Solid(Ui.C(110, 96, 74, 0.8f)));
    }

    private static bool SlotRect(object el, out Rect r)
    {
        r = default(Rect);
        UnityEngine.Component icon = Game.Get(el, "m_icon", false) as UnityEngine.Component;
        return icon != null && icon.transform.parent != null && Scr.Rect(icon.transform.parent, out r);
    }

    // A title plate centred on the panel's top edge; nothing without a title.
    private static void Frame(Rect r, string title)
    {
        if (string.IsNullOrEmpty(title)) return;
        string s = Spaced(title);
        float w = Ui.Measure(s, 12.5f) + 40f;
        Rect plate = new Rect(r.center.x - w / 2f, r.yMin - 12f, w, 24f);
        Ui.Box(plate, Tex.Blade(24, Ui.C(36, 29, 21, 0.98f), Ui.C(138, 118, 86, 1f), 1.5f));
        Ui.Text(plate, s, 12.5f, Ui.C(232, 204, 136, 1f), TextAnchor.MiddleCenter, false);
    }

    private static string Spaced(string s)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char ch in s)
        {
            // Spaced puts one space between letters, so "INVENTARIO" becomes "I N V E N T A R I
            // O". The plate width is measured on this spaced string.
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(ch);
        }
        return sb.ToString();
    }

    // Armour and carry weight in one row under the equipment panel.
    private static void StatsUnder(object player, Rect panel)
    {
        // A fallback of -1 marks a value that could not be read, and that part is skipped. The
        // weight bar also requires max > 0, which rules out dividing by zero.
        float armor = Game.CallF(player, "GetBodyArmor", -1f);
        object inv = Game.Call(player, "GetInventory");
        float weight = inv != null ? Game.CallF(inv, "GetTotalWeight", -1f) : -1f;
        float max = Game.CallF(player, "GetMaxCarryWeight", -1f);
        float x = panel.x + 8f;
        float y = panel.yMax + 10f;
        float right = panel.xMax - 8f;
        if (armor >= 0f)
        {
            Rect shield = new Rect(x, y, 30f, 35f);
            GUI.DrawTexture(shield, Tex.Shield(Ui.C(168, 145, 95, 1f)));
            Ui.Text(new Rect(shield.x, shield.y + 4f, shield.width, 22f), Mathf.RoundToInt(armor).ToString(), 13f,
                Ui.C(240, 214, 144, 1f), TextAnchor.MiddleCenter, true);
            x = shield.xMax + 9f;
        }
        if (weight >= 0f && max > 0f)
        {
            bool over = weight > max;
            Ui.Text(new Rect(x, y + 3f, 60f, 14f), "peso", 11f, Ui.Dim, TextAnchor.MiddleLeft, false);
            // The weight and the maximum are both rounded up, so a weight of 299.2 out of 300
            // shows as "300 / 300" even though it is not yet over the limit.
            Ui.Text(new Rect(x, y + 3f, right - x, 14f), Mathf.CeilToInt(weight).ToString() + " / " + Mathf.CeilToInt(max).ToString(), 11f,
                over ? Ui.C(255, 154, 134, 1f) : Ui.C(232, 204, 136, 1f), TextAnchor.MiddleRight, true);
            // The fill is clamped to [0,1], so an overload keeps the bar full and only the colour
            // changes. For example, 450/300 fills it completely in red, while 150/300 fills it
            // halfway.
            Ui.BladeBar(new Rect(x, y + 19f, right - x, 12f), Mathf.Clamp01(weight / max), -1f,
                over ? Ui.C(158, 59, 49, 1f) : Ui.C(168, 173, 128, 1f),
                over ? Ui.C(94, 26, 18, 1f) : Ui.C(92, 96, 64, 1f), null);
        }
    }

    // Armour shield and carry weight bar in a column right of the inventory panel.
    private static void Stats(object player, Rect panel)
    {
        float armor = Game.CallF(player, "GetBodyArmor", -1f);
        object inv = Game.Call(player, "GetInventory");
        float weight = inv != null ? Game.CallF(inv, "GetTotalWeight", -1f) : -1f;
        float max = Game.CallF(player, "GetMaxCarryWeight", -1f);
        float x = panel.xMax + 22f;
        float y = panel.y + 6f;
        if (armor >= 0f)
        {
            Rect shield = new Rect(x + 18f, y, 60f, 70f);
            GUI.DrawTexture(shield, Tex.Shield(Ui.C(138, 118, 86, 1f)));
            Ui.Text(new Rect(shield.x, shield.y + 14f, shield.width, 30f), Mathf.RoundToInt(armor).ToString(), 21f,
                Ui.C(226, 196, 124, 1f), TextAnchor.MiddleCenter, true);
            Ui.Text(new Rect(x, shield.yMax + 2f, 96f, 14f), "armatura", 11f, Ui.Dim, TextAnchor.MiddleCenter, false);
            y = shield.yMax + 26f;
        }
        if (weight >= 0f && max > 0f)
        {
            Ui.Text(new Rect(x, y, 96f, 14f), "peso", 11f, Ui.Dim, TextAnchor.MiddleCenter, false);
            bool over = weight > max;
            Ui.BladeBar(new Rect(x - 4f, y + 16f, 104f, 15f), Mathf.Clamp01(weight / max), -1f,
                over ? Ui.C(158, 59, 49, 1f) : Ui.C(168, 173, 128, 1f),
                over ? Ui.C(94, 26, 18, 1f) : Ui.C(92, 96, 64, 1f),
                Mathf.CeilToInt(weight).ToString() + " / " + Mathf.CeilToInt(max).ToString());
        }
    }
}
