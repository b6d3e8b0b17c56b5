/*
 * Tests floating damage numbers sent through DamageText.instance.ShowText. A hit must draw where
 * it projects on screen, and nearby hits must merge. Each hit type gets its word, and hits on the
 * player turn red and flash the screen. Game.Shown is expected to stay empty while the overlay
 * handles hits and to record the hit once the overlay is turned off.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class DamageTests
{
    static DamageText Game => DamageText.instance;
    static readonly Vector3 Ahead = new Vector3(0f, 2f, 10f);    // straight in front of the camera

    /// <summary>
    /// Returns the last drawn text equal to s, or null when there is none.
    /// </summary>
    static Drawn Number(string s) => Frame.Texts.LastOrDefault(d => d.Text == s);
    static bool Flash() => Frame.Drawn.Any(d => d.Texture != null && d.Rect.width == 1920f && d.Rect.height == 1080f);

    [Fact]
    public void I26_AHitIsDrawnWhereItLanded()
    {
        World.Quiet();
        // 12.4 is expected to be drawn rounded, as "12".
        Game.ShowText(DamageText.TextType.Normal, Ahead, 12.4f, false);
        Frame.Run();
        var n = Number("12");
        Assert.NotNull(n);
        Assert.InRange(n.Rect.center.x, 940f, 980f);
        Assert.InRange(n.Rect.center.y, 500f, 545f);
        Assert.Empty(Game.Shown);

        // A second hit on the same spot adds up.
        Game.ShowText(DamageText.TextType.Normal, Ahead + new Vector3(0.5f, 0f, 0f), 12.6f, false);
        Frame.Run();
        // 12.4 plus 12.6 makes 25, which replaces the 12 for a hit 0.5 m away.
        Assert.NotNull(Number("25"));
        Assert.Null(Number("12"));

        // After 1.2 s the merged number has faded out.
        Frame.RunFor(1.2f);
        Assert.Null(Number("25"));
    }

    [Fact]
    public void I26_EachKindHasItsWord()
    {
        World.Quiet();
        // A weak hit shows its number with "!" plus a word of its own, and a heal shows with a
        // plus sign.
        Game.ShowText(DamageText.TextType.Weak, Ahead, 30f, false);
        Game.ShowText(DamageText.TextType.Blocked, Ahead + new Vector3(5f, 0f, 0f), 0f, false);
        Game.ShowText(DamageText.TextType.Immune, Ahead + new Vector3(-5f, 0f, 0f), "", false);
        Game.ShowText(DamageText.TextType.TooHard, Ahead + new Vector3(0f, 3f, 0f), 0f, false);
        Game.ShowText(DamageText.TextType.Heal, Ahead + new Vector3(0f, -3f, 0f), 5f, false);
        Frame.Run();
        foreach (var s in new[] { "30!", "COLPO EFFICACE", "PARATO", "IMMUNE", "TROPPO DURO", "+5" })
            Assert.NotNull(Number(s));
        Assert.Empty(Game.Shown);
    }

    [Fact]
    public void I26_AHitOnThePlayerIsRedAndFlashes()
    {
        World.Quiet();
        World.Me.transform.position = new Vector3(0f, 0f, 6f);
        // The player stands at z 6, and the hit lands half a metre from it. The final true marks
        // it as a hit on the player.
        Game.ShowText(DamageText.TextType.Normal, new Vector3(0.5f, 1f, 6f), 8f, true);
        Frame.Run();
        Assert.Equal(new Color(1f, 0.3f, 0.3f), Number("-8").Color);
        Assert.True(Flash());
        // The screen flash has ended within 0.4 s.
        Frame.RunFor(0.4f);
        Assert.False(Flash());

        using (World.Set("Danni", "Bagliore rosso", false))
        {
            Game.ShowText(DamageText.TextType.Normal, new Vector3(0.5f, 1f, 6f), 8f, true);
            Frame.Run();
            Assert.False(Flash());
        }
    }

    [Fact]
    public void I26_FarBehindOrOff()
    {
        World.Quiet();
        // A hit 45 m ahead is too far and one at z -10 is behind the camera. Neither is drawn or
        // passed to the game.
        Game.ShowText(DamageText.TextType.Normal, new Vector3(0f, 2f, 45f), 41f, false);
        Game.ShowText(DamageText.TextType.Normal, new Vector3(0f, 2f, -10f), 42f, false);
        Frame.Run();
        Assert.Null(Number("41"));
        Assert.Null(Number("42"));
        Assert.Empty(Game.Shown);

        // With the feature off, the hit is recorded in Shown as type and value.
        using (World.Set("Danni", "Attivi", false)) Game.ShowText(DamageText.TextType.Normal, Ahead, 43f, false);
        Frame.Run();
        Assert.Null(Number("43"));
        Assert.Equal(new[] { "Normal 43" }, Game.Shown);
    }
}
