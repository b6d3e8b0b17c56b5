/*
 * Tests the HUD bar overlay using the World and Frame helpers. Each test calls World.Quiet, sets
 * player or HUD fields and runs simulated frames, then checks the texts and rectangles that were
 * drawn. Settings are changed with World.Set inside using blocks, which limits each change to that
 * block. Me is the shared World.Me, so every field a test changes is reset in a finally block.
 * Without that reset, later tests would start from altered health, foods or inventory.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class BarTests
{
    /// <summary>
    /// This player is shared by every test, so any field set here leaks into later tests unless it
    /// is reset.
    /// </summary>
    static Player Me => World.Me;

    /// <summary>
    /// Builds a food item with total burn time burn and adds it to the player with left seconds
    /// remaining. The Player.Food goes out through f, and the item is returned. Each food gets an
    /// icon so its slot has a texture, which the count of 46 by 46 slots below relies on.
    /// </summary>
    static ItemDrop.ItemData Food(float burn, float left, out Player.Food f)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_foodBurnTime = burn;
        item.m_shared.m_icons = new[] { World.Icon() };
        f = new Player.Food { m_item = item, m_time = left };
        Me.m_foods.Add(f);
        return item;
    }

    [Fact]
    public void I9_TheBarsShowTheirNumbersFoodAndPower()
    {
        World.Quiet();
        Me.m_health = 54f; Me.m_maxHealth = 120f;
        Me.m_stamina = 40f; Me.m_maxStamina = 80f;
        Me.m_eitr = 10f; Me.m_maxEitr = 30f;
        Me.m_adrenaline = 2f; Me.m_maxAdrenaline = 20f;
        var rock = new ItemDrop.ItemData { m_stack = 150 };
        Me.m_inventory.m_inventory.Add(rock);
        // A food with 30 s left is expected to read "<1 min", and one with 600 s left to read "10
        // min".
        Food(1200f, 30f, out var f1);
        Food(1200f, 600f, out var f2);
        // The guardian power has a cooldown length but no running cooldown, so its label is
        // expected to read "pronto".
        Me.m_guardianSE = new StatusEffect { m_cooldown = 1200f };
        try
        {
            Frame.RunFor(0.2f);
            // The expected labels are current / max for health, stamina, eitr and adrenaline, then
            // the weight label for the 150-stack item, then the two food timers and the power
            // state.
            foreach (var label in new[] { "54 / 120", "40 / 80", "10 / 30", "2 / 20", "Peso 150 / 300", "<1 min", "10 min", "pronto" })
                Assert.Contains(label, World.Texts);
            Assert.Equal(3, Frame.Drawn.Count(d => d.Texture != null && d.Rect.width == 46f && d.Rect.height == 46f));   // 3 food slots at least
            var bar = World.Text("54 / 120").Rect;
            // The health bar is centred at x 960, half of the 1920-wide screen that the vignette
            // check uses.
            Assert.Equal(960f, bar.center.x, 1);

            // A 300 s cooldown is expected to read "5 min", and a stack of 400 goes over the 300
            // weight limit.
            Me.m_guardianPowerCooldown = 300f;
            rock.m_stack = 400;
            // With the numbers setting off, health keeps its label while stamina and eitr lose
            // theirs.
            using (World.Set("Barre", "Numeri", false))
            {
                Frame.RunFor(0.2f);
                Assert.Contains("54 / 120", World.Texts);
                Assert.DoesNotContain("40 / 80", World.Texts);
                Assert.DoesNotContain("10 / 30", World.Texts);
                Assert.Contains("5 min", World.Texts);
                // Over the limit the weight bar is red.
                var weight = World.Text("Peso 400 / 300").Rect;
                // Takes the last textured rect wider than 300 that lies inside the weight label's
                // vertical span as the bar fill, then samples its middle pixel. Red means the red
                // channel is more than twice the green.
                var fill = Frame.Drawn.Where(d => d.Texture is Texture2D && d.Rect.y > weight.y && d.Rect.yMax < weight.yMax && d.Rect.width > 300f)
                    .Select(d => ((Texture2D)d.Texture).GetPixels()).Last();
                Color mid = fill[fill.Length / 2];
                Assert.True(mid.r > mid.g * 2f, mid.ToString());
            }

            // In build mode the bars stand left and right of the centre.
            Me.m_placeMode = true;
            Frame.RunFor(0.2f);
            // Health must end more than 250 px left of centre, and stamina must start more than
            // 250 px right of it.
            Assert.True(World.Text("54 / 120").Rect.xMax < 960f - 250f);
            Assert.True(World.Text("40 / 80").Rect.x > 960f + 250f);
        }
        finally
        {
            // Resets every field the test touched, back to full 100 health and stamina.
            Me.m_placeMode = false; Me.m_foods.Clear(); Me.m_inventory.m_inventory.Clear(); Me.m_guardianSE = null;
            Me.m_guardianPowerCooldown = 0f; Me.m_maxEitr = Me.m_maxAdrenaline = 0f;
            Me.m_health = Me.m_maxHealth = Me.m_stamina = Me.m_maxStamina = 100f;
        }
    }

    [Fact]
    public void I9_TheGamesBarsHideWhileOursDraw()
    {
        World.Quiet();
        // These are the game's own health, stamina and guardian power roots. Hidden means scaled
        // to zero.
        var roots = new[] { Hud.instance.m_healthPanel, Hud.instance.m_staminaBar2Root, Hud.instance.m_gpRoot };
        // A nonzero max adrenaline is set so the game's adrenaline root can be checked as hidden
        // too. It is reset to 0 in finally.
        Me.m_maxAdrenaline = 10f;
        try
        {
            Frame.RunFor(0.2f);
            Assert.All(roots, r => Assert.Equal(Vector3.zero, r.localScale));
            Assert.Equal(Vector3.zero, Hud.instance.m_adrenalineBarRoot.localScale);
            // Turning the bars off gives the game's roots scale one again and removes the
            // overlay's labels, here the full-health "100 / 100".
            using (World.Set("Barre", "Attive", false))
            {
                Frame.RunFor(0.2f);
                Assert.All(roots, r => Assert.Equal(Vector3.one, r.localScale));
                Assert.DoesNotContain("100 / 100", World.Texts);
            }
        }
        finally { Me.m_maxAdrenaline = 0f; }
    }

    /// <summary>
    /// The danger vignette is recognised as a textured rect covering the whole 1920 by 1080 screen
    /// from the origin.
    /// </summary>
    static bool Vignette() => Frame.Drawn.Any(d => d.Texture != null && d.Rect.x == 0f && d.Rect.y == 0f && d.Rect.width == 1920f && d.Rect.height == 1080f);

    [Fact]
    public void I10_DangerUnderAQuarterOfHealth()
    {
        World.Quiet();
        try
        {
            Me.m_health = 20f;
            Frame.RunFor(0.2f);
            Assert.True(Vignette());
            // 25 is exactly a quarter of 100 and not under it, so no vignette shows. At 0 health
            // there is none either.
            Me.m_health = 25f;
            Frame.RunFor(0.2f);
            Assert.False(Vignette());
            Me.m_health = 0f;
            Frame.RunFor(0.2f);
            Assert.False(Vignette());
        }
        finally { Me.m_health = 100f; }
    }

    // Frames of a twentieth of a second in which the stamina bar has its flash around it.
    static int Flashes(int frames)
    {
        int n = 0;
        for (int i = 0; i < frames; i++)
        {
            Frame.Run(0.05f);
            var bar = World.Text("0 / 100").Rect;
            // A frame counts as flashing when a textured rect is drawn that is 4 px wider and 4 px
            // taller than the stamina bar.
            if (Frame.Drawn.Any(d => d.Texture != null && d.Rect.height == bar.height + 4f && d.Rect.width == bar.width + 4f)) n++;
        }
        return n;
    }

    [Fact]
    public void I10_EmptyStaminaFlashesItsBar()
    {
        World.Quiet();
        try
        {
            Frame.RunFor(0.3f);
            // Dropping stamina to 0 starts the blinking. 26 frames of 0.05 s span 1.3 s, and being
            // on 60% of that gives about 15.6 frames, hence the range 12 to 18.
            Me.m_stamina = 0f;
            Assert.InRange(Flashes(26), 12, 18);       // it blinks, on 60% of the time, for 1.3 s
            // Once the window has passed, 20 more frames show no flash even though stamina is
            // still 0.
            Frame.Run(0.1f);
            Assert.Equal(0, Flashes(20));
        }
        finally { Me.m_stamina = 100f; }
    }

    [Fact]
    public void I27_NothingWhileHiddenInAMenuOrWithoutAPlayer()
    {
        World.Quiet();
        // One frame with nothing hidden proves the labels draw, so each empty check below shows
        // suppression.
        Frame.Run();
        Assert.Contains("100 / 100", World.Texts);

        // Each hiding condition holds for one frame and is undone before the assert.
        Hud.instance.m_userHidden = true;
        Frame.Run();
        Hud.instance.m_userHidden = false;
        Assert.Empty(World.Texts);

        Menu.m_visible = true;
        Frame.Run();
        Menu.m_visible = false;
        Assert.Empty(World.Texts);

        // An open inventory with its skills dialog active also suppresses all texts.
        var inv = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        inv.m_visible = true;
        inv.m_skillsDialog.SetActive(true);
        Frame.Run();
        Object.Destroy(inv.gameObject);
        Assert.Empty(World.Texts);

        // A missing local player suppresses drawing too. Me is put back at once so later tests
        // have a player.
        Player.m_localPlayer = null;
        Frame.Run();
        Player.m_localPlayer = Me;
        Assert.Empty(World.Texts);
    }

    [Fact]
    public void I27_TheSizeScalesEverything()
    {
        World.Quiet();
        Frame.Run();
        // Size 2 must double both the width and the height of the health label, compared to one
        // decimal place.
        var one = World.Text("100 / 100").Rect;
        using (World.Set("Generale", "Dimensione", 2f))
        {
            Frame.Run();
            var two = World.Text("100 / 100").Rect;
            Assert.Equal(one.width * 2f, two.width, 1);
            Assert.Equal(one.height * 2f, two.height, 1);
        }
    }
}
