/*
 * Checks the HUD's aim, ammo count, hover text, key hints and hotbar by running whole frames with
 * Frame.Run or Frame.RunFor and then reading the last frame's records in Frame.Drawn, its drawn
 * texts and the state of HUD components. Every test starts with World.Quiet() and changes fields
 * on the shared World.Me and Hud.instance, putting them back in a finally block for the tests
 * after it. Settings are set to false only inside a using block around World.Set, and the asserts
 * there read a frame run inside that block.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AimTests
{
    static Player Me => World.Me;

    // The centre pixel of the texture last drawn with this size around the screen's centre.
    static Color Centre(float size)
    {
        // Picks the last Texture2D record whose width is within 0.01 of size and whose centre x is
        // within 0.5 of 960, the x these tests use as the screen's middle; Last throws when the
        // frame drew none, which fails the test.
        return Centre(Frame.Drawn.Last(x => x.Texture is Texture2D && System.Math.Abs(x.Rect.width - size) < 0.01f && System.Math.Abs(x.Rect.center.x - 960f) < 0.5f));
    }

    static Color Centre(Drawn d)
    {
        var t = (Texture2D)d.Texture;
        // Reads the middle pixel, row height/2 and column width/2 by integer division: for 64 by
        // 64 that is index 32 * 64 + 32 = 2080, for 3 by 3 it is 1 * 3 + 1 = 4.
        return t.GetPixels()[t.height / 2 * t.width + t.width / 2];
    }

    /// <summary>
    /// Builds a bare item with only the stack and the shared name, type and ammo type set; the ammo
    /// type is empty unless given.
    /// </summary>
    static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, int stack, string ammo = "")
    {
        var i = new ItemDrop.ItemData { m_stack = stack };
        i.m_shared.m_name = name; i.m_shared.m_itemType = type; i.m_shared.m_ammoType = ammo;
        return i;
    }

    [Fact]
    public void I14_TheCrosshairTakesTheColourOfWhatIsUnderIt()
    {
        World.Quiet();
        var wolf = new GameObject("Wolf").AddComponent<Character>();
        // The finally block clears the fields this test sets on the shared player and destroys the
        // wolf, even when an assert fails.
        try
        {
            // With nothing hovered the 3.4-wide dot is expected in (226, 215, 189).
            Frame.Run();
            Assert.Equal(new Color(226 / 255f, 215 / 255f, 189 / 255f), Centre(3.4f));
            // Finds the 18-wide texture centred on (960, 540) and reads it as 64-pixel rows: index
            // 54 * 64 + 32 is column 32 of row 54, and 9 * 64 + 32 is column 32 of row 9.
            var tri = ((Texture2D)Frame.Drawn.Last(d => d.Texture != null && d.Rect.width == 18f && d.Rect.center.x == 960f && d.Rect.center.y == 540f).Texture).GetPixels();
            Assert.True(tri[54 * 64 + 32].a > 0f && tri[9 * 64 + 32].a == 0f);   // rows run bottom-up: the apex is at the top
            // While this aim is drawn the HUD's own crosshair images are expected disabled; with
            // the setting false below they are enabled again.
            Assert.False(Hud.instance.m_crosshair.enabled);
            Assert.False(Hud.instance.m_crosshairBow.enabled);

            // A hovered creature turns the dot to (208, 112, 90), while a hovered object with no
            // creature set gives a larger 4.2 dot in (242, 234, 214); each field is cleared before
            // the next step so one case holds per frame.
            Me.m_hoverCreature = wolf;
            Frame.Run();
            Assert.Equal(new Color(208 / 255f, 112 / 255f, 90 / 255f), Centre(3.4f));
            Me.m_hoverCreature = null;
            Me.m_hovering = wolf.gameObject;
            Frame.Run();
            Assert.Equal(new Color(242 / 255f, 234 / 255f, 214 / 255f), Centre(4.2f));
            Me.m_hovering = null;

            // Half a draw adds the 36-wide texture; a full draw changes the dot to (216, 192,
            // 138).
            Me.m_attackDraw = 0.5f;
            Frame.Run();
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.width == 36f && d.Rect.center.x == 960f);   // the charge ring
            Me.m_attackDraw = 1f;
            Frame.Run();
            Assert.Equal(new Color(216 / 255f, 192 / 255f, 138 / 255f), Centre(3.4f));

            // The window is shut again before the assert, which still reads the frame run while it
            // was open: no 18-wide texture at the middle.
            Hud.instance.m_pieceSelectionWindow.SetActive(true);
            Frame.Run();
            Hud.instance.m_pieceSelectionWindow.SetActive(false);
            Assert.DoesNotContain(Frame.Drawn, d => d.Texture != null && d.Rect.width == 18f && d.Rect.center.x == 960f);

            using (World.Set("Mirino", "Attivo", false))
            {
                Frame.Run();
                Assert.True(Hud.instance.m_crosshair.enabled);
                Assert.True(Hud.instance.m_crosshairBow.enabled);
            }
        }
        finally { Me.m_hoverCreature = null; Me.m_hovering = null; Me.m_attackDraw = 0f; Object.Destroy(wolf.gameObject); }
    }

    [Fact]
    public void I15_ArrowsLeftBesideTheCrosshair()
    {
        World.Quiet();
        // The key has no leading $, and the item name "$item_arrow_wood" is expected to show
        // through it as "Freccia di legno".
        Localization.instance.m_translations["item_arrow_wood"] = "Freccia di legno";
        // Both stacks share the bow's ammo type, but only the 7 is Ammo-typed; the test expects
        // "7" drawn, so the 30 Material-typed arrows are not counted.
        Me.m_currentWeapon = Item("$item_bow", ItemDrop.ItemData.ItemType.Bow, 1, "$ammo_arrows");
        var arrows = Item("$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 7, "$ammo_arrows");
        Me.m_inventory.m_inventory.Add(arrows);
        Me.m_inventory.m_inventory.Add(Item("$item_arrow_wood", ItemDrop.ItemData.ItemType.Material, 30, "$ammo_arrows"));
        try
        {
            Frame.Run();
            var n = World.Text("7");
            // At 7 the count is drawn in (208, 112, 90) and at 15 in (226, 215, 189), so its
            // colour changes with the number left.
            Assert.Equal(new Color(208 / 255f, 112 / 255f, 90 / 255f), n.Color);
            // The count ends left of the middle, and the name ends at most 1 pixel past the
            // count's start, so it sits to its left.
            Assert.True(n.Rect.xMax < 960f);
            Assert.True(World.Text("Freccia di legno").Rect.xMax <= n.Rect.x + 1f);
            arrows.m_stack = 15;
            Frame.Run();
            Assert.Equal(new Color(226 / 255f, 215 / 255f, 189 / 255f), World.Text("15").Color);
            using (World.Set("Mirino", "Frecce", false))
            {
                Frame.Run();
                Assert.DoesNotContain("15", World.Texts);
            }
            // A weapon with no ammo type hides the arrow name as well.
            Me.m_currentWeapon = Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            Frame.Run();
            Assert.DoesNotContain("Freccia di legno", World.Texts);
        }
        finally { Me.m_currentWeapon = null; Me.m_inventory.m_inventory.Clear(); }
    }

    [Fact]
    public void I16_TheHoverTextBecomesAKeyPill()
    {
        World.Quiet();
        var hover = Hud.instance.m_hoverName;
        // A name line, then a line with the key in brackets inside rich-text bold tags and the
        // action after it.
        hover.text = "Cassa\n[<b>E</b>] Apri";
        try
        {
            Frame.Run();
            Frame.Run();
            Assert.Contains("Cassa", World.Texts);
            // The key is drawn as its own text "E" just right of the middle, between x 960 and
            // 1000, with "Apri" further right.
            Assert.Contains(Frame.Texts, d => d.Text == "E" && d.Rect.x > 960f && d.Rect.x < 1000f);
            Assert.Contains("Apri", World.Texts);
            Assert.True(World.Text("Apri").Rect.x > Frame.Texts.Last(d => d.Text == "E").Rect.x);
            // The HUD's own hover text is hidden by zero scale and disabling, and is back at scale
            // one and enabled when the setting is false.
            Assert.Equal(Vector3.zero, hover.transform.localScale);
            Assert.False(hover.enabled);

            // A visible InventoryGui hides the pill; it is destroyed before the assert, which
            // reads the frame already run.
            var inv = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            inv.m_visible = true;
            Frame.Run();
            Object.Destroy(inv.gameObject);
            Assert.DoesNotContain("Apri", World.Texts);

            using (World.Set("Mirino", "Scritte di interazione", false))
            {
                Frame.Run();
                Assert.DoesNotContain("Apri", World.Texts);
                Assert.Equal(Vector3.one, hover.transform.localScale);
                Assert.True(hover.enabled);
            }
        }
        finally { hover.text = ""; }
    }

    [Fact]
    public void I17_CombatHintsShowAfterAWeaponChange()
    {
        World.Quiet();
        // The panel's scale is what this test reads: zero when hidden, 0.85 while shown.
        var hints = new GameObject("KeyHints").AddComponent<KeyHints>();
        var panel = hints.m_combatHints.transform;
        try
        {
            // 6.5 seconds at the default step of 1/30 s is about 195 frames, after which the panel
            // is expected hidden.
            Frame.RunFor(6.5f);
            Assert.Equal(Vector3.zero, panel.localScale);
            // A weapon change shows the panel on the very next frame; 6.1 seconds later it is
            // hidden again.
            Me.m_currentWeapon = Item("$item_axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            Frame.Run();
            Assert.Equal(Vector3.one * 0.85f, panel.localScale);
            Frame.RunFor(6.1f);
            Assert.Equal(Vector3.zero, panel.localScale);

            // While the inventory is visible the panel stays shown even after 7 seconds.
            var inv = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            inv.m_visible = true;
            Frame.RunFor(7f);
            Assert.Equal(Vector3.one * 0.85f, panel.localScale);
            Object.Destroy(inv.gameObject);

            // With this setting false the panel stays at full scale one after 7 seconds.
            using (World.Set("Barre", "Tasti che spariscono", false))
            {
                Frame.RunFor(7f);
                Assert.Equal(Vector3.one, panel.localScale);
            }
        }
        finally { Me.m_currentWeapon = null; Object.Destroy(hints.gameObject); }
    }

    [Fact]
    public void I18_TheHotbarShowsSlotsItemsAndRarity()
    {
        World.Quiet();
        // Two bars with no elements: after 3.2 seconds the first keeps scale one and no slot label
        // "8" is drawn.
        var a = new GameObject("BarA").AddComponent<HotkeyBar>();
        var b = new GameObject("BarB").AddComponent<HotkeyBar>();
        Frame.RunFor(3.2f);
        Assert.Equal(Vector3.one, a.transform.localScale);
        Assert.DoesNotContain("8", World.Texts);
        Object.Destroy(a.gameObject); Object.Destroy(b.gameObject);

        var bar = new GameObject("HotKeyBar").AddComponent<HotkeyBar>();
        // Eight slots, so the labels 1 to 8 are expected.
        for (int i = 0; i < 8; i++) bar.m_elements.Add(new HotkeyBar.ElementData { m_go = new GameObject("slot" + i) });
        // A green image named magicBorder under slot 1 is expected to give that slot's gem its
        // colour.
        var rune = new GameObject("magicBorder").AddComponent<Image>();
        rune.color = new Color(0f, 1f, 0f);
        rune.transform.SetParent(bar.m_elements[1].m_go.transform, false);

        var wood = Item("$item_wood", ItemDrop.ItemData.ItemType.Material, 20);
        wood.m_shared.m_maxStackSize = 50;
        var sword = Item("$item_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        // The sword sits in slot 1 with quality 3 of 4, equipped, durability 10; its "3" is
        // expected in (255, 174, 52).
        sword.m_gridPos = new Vector2i(1, 0); sword.m_shared.m_maxQuality = 4; sword.m_quality = 3; sword.m_equipped = true;
        sword.m_shared.m_useDurability = true; sword.m_durability = 10f;
        var axe = Item("$item_axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        axe.m_gridPos = new Vector2i(2, 0);
        // The axe in slot 2 carries an Epic rarity in its custom data, expected as a gem of (208,
        // 120, 255).
        axe.m_customData["MagicItem"] = "{\"Rarity\":\"Epic\"}";
        Me.m_inventory.m_inventory.AddRange(new[] { wood, sword, axe });
        try
        {
            Frame.RunFor(3.2f);
            Assert.All(Enumerable.Range(1, 8), i => Assert.Contains(i.ToString(), World.Texts));
            Assert.Contains("20", World.Texts);
            Assert.Equal(new Color(1f, 174 / 255f, 52 / 255f), World.Text("3").Color);
            // After 3.2 seconds this bar is expected at scale zero, unlike the bar without
            // elements above.
            Assert.Equal(Vector3.zero, bar.transform.localScale);

            // Gem finds the one 13-wide texture at x = 22 + slot * 55 - 6, which is 71 for slot 1
            // and 126 for slot 2; Single throws on none or several.
            Color Gem(int slot) => Centre(Frame.Drawn.Single(x => x.Texture is Texture2D && x.Rect.width == 13f && x.Rect.x == 22 + slot * 55 - 6));
            Assert.Equal(new Color(0f, 1f, 0f), Gem(1));
            Assert.Equal(new Color(208 / 255f, 120 / 255f, 1f), Gem(2));
            // The low durability bar pulses in red, under the sword.
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.height == 3f && d.Rect.x == 22 + 55 + 5 && d.Rect.width < 10f);

            // With this setting false the bar is back at scale one and the wood's count "20" is
            // not drawn.
            using (World.Set("Barre", "Barra rapida", false))
            {
                Frame.Run();
                Assert.Equal(Vector3.one, bar.transform.localScale);
                Assert.DoesNotContain("20", World.Texts);
            }
        }
        finally { Me.m_inventory.m_inventory.Clear(); }
    }
}
