/*
 * Tests the compass strip, its friend and pin markers, the day and weather line, and the frame
 * around the minimap. Friends go into ZNet.instance.m_players and pins into World.Map.m_pins
 * through the helpers. Clear empties both lists in finally so no markers carry over into other
 * tests. Each test runs frames for 0.3 s and then reads World.Texts, label rects and Frame.Drawn.
 * The N label at x 960 is the reference for the other positions.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CompassTests
{
    /// <summary>
    /// When pub is false the friend does not share its position, and such a friend is expected not
    /// to appear at all.
    /// </summary>
    static void Friend(string name, Vector3 pos, bool pub = true) =>
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_position = pos, m_publicPosition = pub });

    static Minimap.PinData Pin(Minimap.PinType type, Vector3 pos, bool done = false)
    {
        // done sets m_checked, which makes a pin draw at 0.55 alpha instead of 1.
        var p = new Minimap.PinData { m_type = type, m_pos = pos, m_checked = done, m_icon = World.Icon() };
        World.Map.m_pins.Add(p);
        return p;
    }

    static void Clear() { ZNet.instance.m_players.Clear(); World.Map.m_pins.Clear(); }

    [Fact]
    public void I11_TheCompassShowsHeadingFriendsAndPins()
    {
        World.Quiet();
        try
        {
            // Bjorn is due east at 200 m and is expected as "B" at x 1280. That is 320 px right of
            // the 960 centre, so 90° spans 320 px.
            Friend("Bjorn", new Vector3(200f, 0f, 0f));
            // Astrid is about 1.9° off north (atan of 10 over 300), inside 5°, so her full name
            // shows. Being 20 higher than the player, she also gets the 7 by 6 marker.
            Friend("Astrid", new Vector3(10f, 20f, 300f));
            Friend("Ombra", new Vector3(0f, 0f, 100f), pub: false);
            Friend("Garsa", new Vector3(0f, 0f, 50f));
            Frame.RunFor(0.3f);
            Assert.Equal(960f, World.Text("N").Rect.center.x, 1);
            Assert.True(World.Text("E").Rect.center.x > 960f);
            Assert.Contains("O", World.Texts);
            var b = World.Text("B");
            Assert.Equal(1280f, b.Rect.center.x, 1);
            Assert.Contains("200 m", World.Texts);
            Assert.DoesNotContain("Bjorn", World.Texts);
            Assert.Contains("Astrid", World.Texts);                  // within 5° of the centre
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.width == 7f && d.Rect.height == 6f);   // she is higher
            Assert.DoesNotContain("Ombra", World.Texts);
            Assert.DoesNotContain("G", World.Texts);

            // With friends turned off, the B marker is gone.
            using (World.Set("Bussola", "Amici", false))
            {
                Frame.RunFor(0.3f);
                Assert.DoesNotContain("B", World.Texts);
            }
        }
        finally { Clear(); }
    }

    [Fact]
    public void I11_PinsComeDangerFirstFadedAndCut()
    {
        World.Quiet();
        try
        {
            Pin(Minimap.PinType.Icon0, new Vector3(0f, 0f, 50f));
            Pin(Minimap.PinType.Death, new Vector3(30f, 0f, 500f));
            Pin(Minimap.PinType.Icon1, new Vector3(-20f, 0f, 60f), done: true);
            // A pin of type Player is expected to give no distance label.
            Pin(Minimap.PinType.Player, new Vector3(5f, 0f, 70f));
            Pin(Minimap.PinType.Bed, new Vector3(0f, 0f, 1200f));
            Frame.RunFor(0.3f);
            var dist = World.Texts.Where(t => t.EndsWith(" m") || t.EndsWith(" km")).ToList();
            // The distances follow from the positions: the Death pin at (30, 500) is √250900 ≈
            // 500.9, shown as "501 m". Icon1 at (-20, 60) is √4000 ≈ 63.2, shown as "63 m". The
            // bed pin at 1200 is "1,2 km". Death comes first, then the rest by distance.
            Assert.Equal(new[] { "501 m", "50 m", "63 m", "1,2 km" }, dist);
            Assert.Equal(1f, World.Text("50 m").Color.a, 2);
            // The checked pin and the 1,2 km bed pin are both expected at 0.55 alpha, while the 50
            // m pin stays opaque.
            Assert.Equal(0.55f, World.Text("63 m").Color.a, 2);
            Assert.Equal(0.55f, World.Text("1,2 km").Color.a, 2);

            // This adds twelve pins at about 100 m and a friend at 40 m, well over the expected
            // cap of 12 distance labels including the friend's. The 1,2 km pin is among those cut.
            for (int i = 0; i < 12; i++) Pin(Minimap.PinType.Icon0, new Vector3(i, 0f, 100f + i));
            Friend("Bjorn", new Vector3(0f, 0f, 40f));
            Frame.RunFor(0.3f);
            Assert.Contains("B", World.Texts);
            Assert.Equal(12, World.Texts.Count(t => t.EndsWith(" m") || t.EndsWith(" km")));
            Assert.DoesNotContain("1,2 km", World.Texts);

            using (World.Set("Bussola", "Segnaposti", false))
            {
                Frame.RunFor(0.3f);
                // With pins off, only the friend's "40 m" remains.
                Assert.Equal(new[] { "40 m" }, World.Texts.Where(t => t.EndsWith(" m")));
            }
        }
        finally { Clear(); }
    }

    [Fact]
    public void I11_FriendsBehindStandAtTheEnds()
    {
        World.Quiet();
        try
        {
            // All five friends are behind the player. Uno, Due, Tre and Quattro are to the left
            // rear, and Cinque is to the right rear.
            Friend("Uno", new Vector3(-10f, 0f, -30f));
            Friend("Due", new Vector3(-20f, 0f, -40f));
            Friend("Tre", new Vector3(-30f, 0f, -50f));
            Friend("Quattro", new Vector3(-40f, 0f, -60f));
            Friend("Cinque", new Vector3(10f, 0f, -30f));
            Frame.RunFor(0.3f);
            // Points 320 px either side of N mark the ends of the strip, matching 90° per 320 px.
            float left = World.Text("N").Rect.center.x - 320f, right = World.Text("N").Rect.center.x + 320f;
            var u = World.Text("U").Rect; var d = World.Text("D").Rect; var t = World.Text("T").Rect;
            // Left-rear friends stack outward past the left end in the order Uno, Due, Tre.
            // Quattro is expected not to be shown.
            Assert.True(u.xMax < left && d.xMax < u.x && t.xMax < d.x, u + " " + d + " " + t);
            Assert.DoesNotContain("Q", World.Texts);
            Assert.True(World.Text("C").Rect.x > right);
        }
        finally { Clear(); }
    }

    [Fact]
    public void I12_DayPeriodAndWeatherUnderTheCompass()
    {
        World.Quiet();
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        try
        {
            // The Rain environment is expected to read "pioggia".
            env.m_currentEnv.m_name = "Rain";
            // A net time of 12.4 day lengths is expected to read day 12 in the morning. Later,
            // 12.1 is expected to read as night.
            ZNet.instance.m_netTime = 12.4 * env.m_dayLengthSec;
            Frame.RunFor(0.3f);
            Assert.Contains("GIORNO 12", World.Texts);
            Assert.Contains("mattina", World.Texts);
            Assert.Contains("pioggia", World.Texts);
            // The day line must have a larger y than N, meaning it sits below it in screen
            // coordinates.
            Assert.True(World.Text("GIORNO 12").Rect.y > World.Text("N").Rect.y);

            env.m_currentEnv.m_name = "Clear";
            ZNet.instance.m_netTime = 12.1 * env.m_dayLengthSec;
            Frame.RunFor(0.3f);
            Assert.Contains("notte", World.Texts);
            Assert.Contains("cielo limpido", World.Texts);

            using (World.Set("Bussola", "Giorno e meteo", false))
            {
                Frame.RunFor(0.3f);
                Assert.DoesNotContain("GIORNO 12", World.Texts);
            }
        }
        finally { Object.Destroy(env.gameObject); ZNet.instance.m_netTime = 0; }
        // After the EnvMan is destroyed, the day line stays away even with the setting back on.
        Frame.RunFor(0.3f);
        Assert.DoesNotContain("GIORNO 12", World.Texts);
    }

    [Fact]
    public void I13_TheMinimapGetsAFrameAndItsBiome()
    {
        World.Quiet();
        // Builds a 200 by 200 RawImage at screen point (1780, 940) and a biome Text, then hands
        // both to the map as its small map image and biome label.
        var canvas = new GameObject("Canvas").AddComponent<Canvas>();
        var img = new GameObject("small map", typeof(RectTransform)).AddComponent<RawImage>();
        img.transform.SetParent(canvas.transform, false);
        ((RectTransform)img.transform).sizeDelta = new Vector2(200f, 200f);
        img.transform.position = new Vector3(1780f, 940f, 0f);          // top right, 40..240 from the top
        var label = new GameObject("biome", typeof(RectTransform)).AddComponent<Text>();
        World.Map.m_mapImageSmall = img;
        World.Map.m_biomeNameSmall = label;
        World.Me.m_currentBiome = Heightmap.Biome.Meadows;
        try
        {
            Frame.RunFor(0.3f);
            // Filtering on x > 1600 separates the minimap frame's N from the compass N at the
            // centre.
            var n = Frame.Texts.Single(d => d.Text == "N" && d.Rect.x > 1600f);
            Assert.Equal(1780f, n.Rect.center.x, 1);
            // From the top of a 1080 screen, the map spans 40 to 240, so the frame's N centre is
            // at 35, 5 px above the top edge.
            Assert.Equal(40f - 5f, n.Rect.center.y, 1);
            // Meadows is expected as the pill "Prati", centred under the map below 230, while the
            // game's own biome label is scaled to zero.
            var pill = World.Text("Prati").Rect;
            Assert.Equal(1780f, pill.center.x, 1);
            Assert.True(pill.y > 230f);
            Assert.Equal(Vector3.zero, label.transform.localScale);

            // For the frame where the inventory is open, the pill is hidden.
            var inv = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            inv.m_visible = true;
            Frame.Run();
            Object.Destroy(inv.gameObject);
            Assert.DoesNotContain("Prati", World.Texts);

            // With no biome the pill goes, but the frame's N stays.
            World.Me.m_currentBiome = Heightmap.Biome.None;
            Frame.RunFor(0.3f);
            Assert.DoesNotContain("Prati", World.Texts);
            Assert.Contains(Frame.Texts, d => d.Text == "N" && d.Rect.x > 1600f);

            // Turning the frame setting off removes its N and gives the game's label scale one
            // again.
            using (World.Set("Bussola", "Cornice minimappa", false))
            {
                Frame.RunFor(0.3f);
                Assert.DoesNotContain(Frame.Texts, d => d.Text == "N" && d.Rect.x > 1600f);
                Assert.Equal(Vector3.one, label.transform.localScale);
            }
        }
        finally
        {
            World.Map.m_mapImageSmall = null; World.Map.m_biomeNameSmall = null;
            World.Me.m_currentBiome = Heightmap.Biome.None;
            Object.Destroy(canvas.gameObject);
        }
    }
}
