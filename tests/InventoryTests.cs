/*
 * Checks two screens the plug-in restyles: the inventory window and the large map. Each test
 * builds the game's UI objects by hand with the Box and Img helpers and sets the state the drawing
 * reads, such as armour, inventory, players, time and explored ground. It then runs frames and
 * asserts on sprite names, scales, active flags and what Frame recorded as drawn. Settings are
 * switched with World.Set inside using blocks. Each finally block puts back the shared player, map
 * and network state so later tests start clean.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class InventoryTests
{
    /// <summary>
    /// Sprites are compared by name throughout, so each helper-made sprite gets a name that an
    /// assertion can look for.
    /// </summary>
    static Sprite Named(string name) { var s = World.Icon(); s.name = name; return s; }

    /// <summary>
    /// Parenting with worldPositionStays false and then setting position makes pos an absolute
    /// screen point, not an offset from the parent.
    /// </summary>
    static RectTransform Box(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.position = pos;
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>
    /// The restyle is judged by whether this sprite name changes.
    /// </summary>
    static Image Img(string name, Transform parent, Vector2 pos, Vector2 size, string sprite)
    {
        var img = Box(name, parent, pos, size).gameObject.AddComponent<Image>();
        img.sprite = Named(sprite);
        return img;
    }

    // The game's inventory window: a backpack of 2 rows of 8, the equipment's extra slots, a chest.
    static InventoryGui Window(out Canvas canvas, out Image player, out List<Image> slots, out Image rune, out Image equipped)
    {
        // The canvas is passed out so the test can find the layer the plug-in adds to it and
        // destroy everything in its finally block.
        canvas = new GameObject("GUI").AddComponent<Canvas>();
        var gui = new GameObject("Inventory_screen", typeof(RectTransform)).AddComponent<InventoryGui>();
        gui.transform.SetParent(canvas.transform, false);
        player = Img("Player", gui.transform, new Vector2(700, 500), new Vector2(560, 160), "woodpanel_playerinventory");
        var grid = player.gameObject.AddComponent<InventoryGrid>();
        gui.m_playerGrid = grid;
        slots = new List<Image>();
        // Sixteen slots, eight per row and 64 px apart: i % 8 picks the column and i / 8 the row.
        // Slot 9 therefore sits at (524, 466), one step right of and one row below slot 0 at (460,
        // 530).
        for (int i = 0; i < 16; i++)
        {
            var slot = Img("slot" + i, player.transform, new Vector2(460 + i % 8 * 64, 530 - i / 8 * 64), new Vector2(60, 60), "item_background");
            var icon = Img("icon", slot.transform, slot.transform.position, new Vector2(50, 50), "item_icon");
            grid.m_elements.Add(new InventoryGrid.Element { m_go = slot.gameObject, m_icon = icon });
            slots.Add(slot);
        }
        // Only slot 2 gets a coloured border, and the test expects that slot to take this blue as
        // its tint.
        rune = Box("magicBorder", slots[2].transform, slots[2].transform.position, new Vector2(60, 60)).gameObject.AddComponent<Image>();
        rune.color = new Color(0f, 0.5f, 1f);
        equipped = Img("equiped", slots[0].transform, slots[0].transform.position, new Vector2(60, 60), "Equipped");
        var extra = Box("ExtraSlots", gui.transform, new Vector2(1200, 500), new Vector2(200, 200));
        Img("Panel", extra, new Vector2(1200, 500), new Vector2(200, 200), "woodpanel_playerinventory");
        var container = Box("Container", gui.transform, new Vector2(700, 800), new Vector2(560, 160));
        Img("Bkg", container, new Vector2(700, 800), new Vector2(560, 160), "woodpanel_container");
        // Armour and weight values each sit in their own parent box, because the test reads the
        // parent's scale to see whether the game's own readout was hidden.
        gui.m_armor = Box("armor_value", Box("Armor", gui.transform, new Vector2(1000, 300), new Vector2(80, 60)), new Vector2(1000, 300), new Vector2(40, 20)).gameObject.AddComponent<Text>();
        gui.m_weight = Box("weight_value", Box("Weight", gui.transform, new Vector2(1100, 300), new Vector2(80, 60)), new Vector2(1100, 300), new Vector2(40, 20)).gameObject.AddComponent<Text>();
        gui.m_containerWeight = Box("cw_value", Box("CWeight", container, new Vector2(900, 760), new Vector2(80, 40)), new Vector2(900, 760), new Vector2(40, 20)).gameObject.AddComponent<Text>();
        // Bold tags are included here, but the layer is expected to show this as "peso 12/400",
        // without the markup.
        gui.m_containerWeight.text = "<b>12/400</b>";
        return gui;
    }

    [Fact]
    public void I24_TheInventoryIsIronAndGold()
    {
        World.Quiet();
        // These values feed the layer: armour 14 is expected as "14" and the stack of 30 as "30 /
        // 300".
        World.Me.m_bodyArmor = 14f;
        World.Me.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_stack = 30 });
        var gui = Window(out var canvas, out var panel, out var slots, out var rune, out var equipped);
        try
        {
            // With the theme switched off, the window is shown but the slot must keep the sprite
            // it was built with.
            using (World.Set("Inventario", "Ferro e oro", false))
            {
                gui.m_visible = true;
                Frame.RunFor(0.5f);
                Assert.Equal("item_background", slots[0].sprite.name);
                // The window is hidden, and a frame run, before the setting returns to on, so the
                // next showing starts fresh with the theme active.
                gui.m_visible = false;
                Frame.Run();
            }

            gui.m_visible = true;
            Frame.RunFor(0.5f);
            Assert.Equal("evdavio_slot", slots[0].sprite.name);
            Assert.Equal(Image.Type.Sliced, slots[0].type);
            Assert.Equal("evdavio_equip", equipped.sprite.name);
            Assert.Equal(Vector3.one * 0.66f, equipped.transform.localScale);
            Assert.Equal("evdavio_panel", panel.sprite.name);
            // Exactly four rivets are expected, counted by name among the panel's direct children.
            Assert.Equal(4, Enumerable.Range(0, panel.transform.childCount).Count(i => panel.transform.GetChild(i).name == "evdavio_rivet"));

            // The magic slot takes the rune's colour, a glow and a gem; without the colour it is plain again.
            Assert.Equal("evdavio_slot_tint", slots[2].sprite.name);
            // The tint is the rune border's exact colour, copied onto the slot image.
            Assert.Equal(new Color(0f, 0.5f, 1f), slots[2].color);
            Assert.Equal("evdavio_glow", slots[2].transform.GetChild(0).name);
            Assert.True(slots[2].transform.GetChild(0).gameObject.activeSelf);
            Assert.Contains(Enumerable.Range(0, slots[2].transform.childCount), i => slots[2].transform.GetChild(i).name == "evdavio_gem");

            // The drawn layer on the root canvas.
            var layer = Enumerable.Range(0, canvas.transform.childCount).Select(canvas.transform.GetChild).Single(t => t.name == "evdavio_inventario_sopra");
            var raw = layer.GetComponent<RawImage>();
            Assert.True(layer.gameObject.activeSelf);
            // Only text drawn into this layer's texture counts; text drawn elsewhere does not
            // satisfy these checks.
            var onLayer = Frame.Drawn.Where(d => d.Target != null && d.Target == raw.texture && d.Text != null).Select(d => d.Text).ToList();
            foreach (var s in new[] { "I N V E N T A R I O", "E Q U I P A G G I A M E N T O", "peso 12/400", "14", "30 / 300" })
                Assert.Contains(s, onLayer);
            Assert.Contains(Frame.Drawn, d => d.Target == raw.texture && d.Texture != null && d.Rect.height == 1f && d.Rect.width > 400f);   // the separator
            // The game's armour and weight boxes are scaled to zero rather than deactivated, while
            // the layer draws those values.
            Assert.Equal(Vector3.zero, gui.m_armor.transform.parent.localScale);
            Assert.Equal(Vector3.zero, gui.m_weight.transform.parent.localScale);

            // A clear colour counts as no rune: the slot returns to the plain sprite, and its glow
            // child is switched off rather than removed.
            rune.color = Color.clear;
            Frame.Run();
            Assert.Equal("evdavio_slot", slots[2].sprite.name);
            Assert.False(slots[2].transform.GetChild(0).gameObject.activeSelf);

            // Closing the window must also deactivate the layer.
            gui.m_visible = false;
            Frame.Run();
            Assert.False(layer.gameObject.activeSelf);
        }
        finally { Object.Destroy(canvas.gameObject); World.Me.m_bodyArmor = 0f; World.Me.m_inventory.m_inventory.Clear(); }
    }

    [Fact]
    public void I25_TheBigMap()
    {
        World.Quiet();
        // The shared Minimap from World gets only the large-map parts the test needs, and the
        // finally block clears them again.
        var map = World.Map;
        var canvas = new GameObject("MapCanvas").AddComponent<Canvas>();
        map.m_largeRoot = Box("large", canvas.transform, new Vector2(960, 540), new Vector2(1000, 800)).gameObject;
        map.m_mapImageLarge = Box("map", map.m_largeRoot.transform, new Vector2(960, 540), new Vector2(800, 800)).gameObject.AddComponent<RawImage>();
        map.m_biomeNameLarge = Box("biome", map.m_largeRoot.transform, new Vector2(960, 100), new Vector2(200, 30)).gameObject.AddComponent<Text>();
        var pin = new Minimap.PinData { m_uiElement = Box("pin", map.m_largeRoot.transform, new Vector2(900, 500), new Vector2(20, 20)) };
        map.m_playerPins.Add(pin);
        var tools = new List<Image>();
        // Five tool frames stacked 50 px apart, each holding an icon, are assigned in order to the
        // five selected-icon fields.
        for (int i = 0; i < 5; i++)
        {
            var frame = Box("tool" + i, map.m_largeRoot.transform, new Vector2(1400, 800 - i * 50), new Vector2(40, 40));
            tools.Add(Box("icon", frame, frame.position, new Vector2(30, 30)).gameObject.AddComponent<Image>());
        }
        map.m_selectedIcon0 = tools[0]; map.m_selectedIcon1 = tools[1]; map.m_selectedIcon2 = tools[2]; map.m_selectedIcon3 = tools[3]; map.m_selectedIcon4 = tools[4];
        // The test starts on the third tool, so the later switch to the fifth shows the gold ring
        // following the selection.
        map.m_selectedType = Minimap.PinType.Icon2;
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        // Twelve and a half day lengths of net time are expected to read as day 12.
        ZNet.instance.m_netTime = 12.5 * env.m_dayLengthSec;
        // One friend shares a position 734 m away along z and is listed with that distance. The
        // other does not share it and is listed as not visible.
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Bjorn", m_publicPosition = true, m_position = new Vector3(0, 0, 734) });
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Ombra" });
        World.Me.m_currentBiome = Heightmap.Biome.Meadows;
        WorldGenerator.instance = new WorldGenerator();
        // Marks ground within 500 m of the world origin as explored, so the pointer near the map
        // centre has ground to report.
        map.Explore(new Vector3(0, 0, 0), 500f);
        try
        {
            map.m_mode = Minimap.MapMode.Large;
            // The map image is 800 px square and centred on (960, 540), so this pointer is 20 px
            // right of and 10 px above its middle.
            Input.mousePosition = new Vector3(960 + 20, 540 + 10, 0);         // over the world's centre, explored
            Frame.RunFor(0.3f);
            Assert.Contains("C O L L I N A", World.Texts);
            Assert.Contains(" · Giorno 12 · Prati", World.Texts);
            Assert.Contains("Bjorn", World.Texts);                                  // on the map
            Assert.Contains("A M I C I", World.Texts);
            Assert.Contains("Bjorn · 734 m", World.Texts);
            Assert.Contains("Ombra · non visibile", World.Texts);
            Assert.Contains("Prati", World.Texts);
            Assert.Contains(World.Texts, t => t.EndsWith(" m da te"));
            Assert.DoesNotContain("N", World.Texts);                                 // nothing else of the HUD
            Assert.DoesNotContain("100 / 100", World.Texts);
            // Rings are told apart from other drawings by their 46 × 46 rect.
            Assert.Equal(5, Frame.Drawn.Count(d => d.Texture != null && d.Rect.width == 46f && d.Rect.height == 46f));   // a ring on each tool
            map.m_selectedType = Minimap.PinType.Icon4;                          // the fifth tool, whose number is 6
            Frame.Run();
            // Index 32 * 64 + 61 is row 32, column 61 of a 64-wide texture, a point at mid height
            // near the right edge. Only the selected tool's ring must match the gold there.
            Assert.Equal(new[] { false, false, false, false, true }, Frame.Drawn.Where(d => d.Texture != null && d.Rect.width == 46f && d.Rect.height == 46f)
                .Select(d => ((Texture2D)d.Texture).GetPixels()[32 * 64 + 61] == new Color(216 / 255f, 192 / 255f, 138 / 255f)).ToArray());   // gold ring on it alone
            // The game's own pin and biome label are scaled to zero while this view is up.
            Assert.Equal(Vector3.zero, pin.m_uiElement.localScale);
            Assert.Equal(Vector3.zero, map.m_biomeNameLarge.transform.localScale);

            Input.mousePosition = new Vector3(960 + 300, 540 + 300, 0);       // unexplored
            Frame.Run();
            // Over unexplored ground, no distance line may appear.
            Assert.DoesNotContain(World.Texts, t => t.EndsWith(" da te"));

            // With this setting off, no text is drawn on the large map at all.
            using (World.Set("Inventario", "Mappa grande", false))
            {
                Frame.Run();
                Assert.Empty(World.Texts);
            }
        }
        finally
        {
            // Map, network and player state belong to World's shared objects, so they are reset
            // for the tests that follow.
            map.m_mode = Minimap.MapMode.Small;
            map.m_largeRoot = null; map.m_mapImageLarge = null; map.m_biomeNameLarge = null;
            map.m_playerPins.Clear(); ZNet.instance.m_players.Clear(); ZNet.instance.m_netTime = 0;
            World.Me.m_currentBiome = Heightmap.Biome.None;
            Object.Destroy(env.gameObject); Object.Destroy(canvas.gameObject);
        }
    }
}
