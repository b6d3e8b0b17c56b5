/*
 * Tests what draws over and around characters: enemy names, stars and health bars, friend name
 * tags by distance, and the party panel fed by a routed RPC. It also tests biome banners and the
 * boss bar. World.Head creates a character with a world position and a screen point. The HUD's own
 * per-character GUI is expected scaled to zero while the overlay draws, and back to one when the
 * setting is off. Each test releases what it made in finally, through World.Gone, a reset of
 * ZRoutedRpc.instance or Destroy.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class HeadTests
{
    static Player Me => World.Me;

    [Fact]
    public void I19_EnemiesGetNameStarsAndBar()
    {
        World.Quiet();
        var grey = World.Head<Character>("Greyling", new Vector3(0, 0, 10), new Vector2(500, 600));
        // The name token is expected to show as "GRIGIASTRO".
        grey.m_name = "$enemy_greyling"; grey.m_level = 3; grey.m_health = 60f;
        var gui = EnemyHud.instance.m_huds[grey].m_gui.transform;
        try
        {
            Frame.Run(); Frame.Run();
            var name = World.Text("GRIGIASTRO");
            // Screen y 600 is 480 from the top of a 1080 screen. The name is 16 tall at 22 above
            // that, y 458, and 220 wide, centred on x 500, so x 390.
            Assert.Equal(new Rect(390, 480 - 22, 220, 16).ToString(), name.Rect.ToString());
            Assert.Equal(new Color(226 / 255f, 214 / 255f, 187 / 255f), name.Color);
            // Level 3 is expected to draw two stars, each 9 px wide and 11 px above the name.
            Assert.Equal(2, Frame.Drawn.Count(d => d.Texture != null && d.Rect.width == 9f && d.Rect.y == 480 - 22 - 11));
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.width == 112f && d.Rect.y == 480 - 5);
            Assert.Equal(Vector3.zero, gui.localScale);

            grey.m_level = 7; grey.m_tamed = true;
            Frame.Run();
            // At level 7 the stars collapse into one star with "×6", and tamed changes the name
            // colour.
            Assert.Single(Frame.Drawn, d => d.Texture != null && d.Rect.width == 9f && d.Rect.y == 480 - 22 - 11);
            Assert.Contains("×6", World.Texts);
            Assert.Equal(new Color(170 / 255f, 205 / 255f, 150 / 255f), World.Text("GRIGIASTRO").Color);

            // A dead enemy loses its name.
            grey.m_health = 0f;
            Frame.Run();
            Assert.DoesNotContain("GRIGIASTRO", World.Texts);

            using (World.Set("Nemici e amici", "Barre dei nemici", false))
            {
                Frame.Run();
                Assert.Equal(Vector3.one, gui.localScale);
            }
        }
        finally { World.Gone(grey); }
    }

    [Fact]
    public void I20_FriendsInTheirColour()
    {
        World.Quiet();
        var bjorn = World.Head<Player>("Bjorn", new Vector3(0, 0, 30), new Vector2(700, 500));
        // Bjorn at 30 m has half health. Notte at 90 m is expected lighter, smaller than size 14
        // and without a distance. Sigrid is expected in her own colour.
        bjorn.m_playerName = "Bjorn"; bjorn.m_health = 50f;
        var night = World.Head<Player>("Notte", new Vector3(0, 0, 90), new Vector2(900, 500));
        night.m_playerName = "Notte";
        var other = World.Head<Player>("Sigrid", new Vector3(0, 0, 20), new Vector2(1100, 500));
        other.m_playerName = "Sigrid";
        try
        {
            Frame.Run(); Frame.Run();
            // Matching on centre x keeps these head tags apart from any other text that carries
            // the same name.
            var b = Frame.Texts.First(d => d.Text == "Bjorn" && d.Rect.center.x == 700f);
            Assert.Equal(new Color(1f, 136 / 255f, 0f), b.Color);
            Assert.Contains("30 m", World.Texts);
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.width == 24f && d.Rect.x == 700 - 24);   // half health
            var n = Frame.Texts.First(d => d.Text == "Notte" && d.Rect.center.x == 900f);
            Assert.True(n.Color.r > 0.45f && n.Size < 14f, n.ToString());      // lightened, and far: smaller, no distance
            Assert.DoesNotContain(Frame.Texts, d => d.Text == "90 m" && d.Rect.center.x == 900f);
            Assert.Equal(new Color(226 / 255f, 215 / 255f, 189 / 255f), Frame.Texts.First(d => d.Text == "Sigrid" && d.Rect.center.x == 1100f).Color);

            using (World.Set("Nemici e amici", "Nomi degli amici", false))
            {
                Frame.Run();
                Assert.DoesNotContain(Frame.Texts, d => d.Text == "Bjorn" && d.Rect.center.x == 700f);
            }
        }
        finally { World.Gone(bjorn); World.Gone(night); World.Gone(other); }
    }

    /// <summary>
    /// Writes the fields in the same order the test reads the sent package: an int 1, the name,
    /// health and stamina as fractions, x and z, then a dead flag.
    /// </summary>
    static ZPackage Package(string name, float hp, float st, float x, float z, bool dead)
    {
        var p = new ZPackage();
        p.Write(1); p.Write(name); p.Write(hp); p.Write(st); p.Write(x); p.Write(z); p.Write(dead);
        return p;
    }

    [Fact]
    public void I21_ThePartyPanel()
    {
        World.Quiet();
        // A fresh routed RPC whose Sent list records each outgoing message.
        var rpc = ZRoutedRpc.instance = new ZRoutedRpc();
        Me.transform.position = new Vector3(3f, 0f, 4f);
        Me.m_health = 50f;
        try
        {
            // Over 1.1 s the local player sends its state. Expected: the name Garsa, health 50 of
            // 100 as 0.5, stamina 1, and position 3, 4 as x and z.
            Frame.RunFor(1.1f);
            var sent = rpc.Sent.Last(s => s.Key == "EVDAVIO_Gruppo").Value;
            Assert.Equal(new object[] { 1, "Garsa", 0.5f, 1f, 3f, 4f, false },
                new object[] { sent.ReadInt(), sent.ReadString(), sent.ReadSingle(), sent.ReadSingle(), sent.ReadSingle(), sent.ReadSingle(), sent.ReadBool() });

            // Bjorn at (3, 104) is exactly 100 m from the player at (3, 4). The message carrying
            // the local player's own name must not add a row.
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "EVDAVIO_Gruppo", Package("Bjorn", 0.8f, 0.5f, 3f, 104f, false));
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "EVDAVIO_Gruppo", Package("Garsa", 0.8f, 0.5f, 3f, 104f, false));
            Frame.Run();
            var row = Frame.Texts.Single(d => d.Text == "Bjorn");
            // Rows start at x 33, and their bars start at x 18.
            Assert.Equal(33f, row.Rect.x);
            Assert.Contains("100 m", World.Texts);
            Assert.DoesNotContain(Frame.Texts, d => d.Text == "Garsa" && d.Rect.x == 33f);
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.x == 18f && d.Rect.height == 11f);   // health
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.x == 18f && d.Rect.height == 8f);    // stamina
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.x == 18f + 176f - 9f && d.Rect.width == 9f);   // arrow

            // A dead report shows the spaced label. Five seconds later the row is gone.
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "EVDAVIO_Gruppo", Package("Bjorn", 0f, 0f, 3f, 104f, true));
            Frame.Run();
            Assert.Contains("A  T E R R A", World.Texts);
            Frame.RunFor(5.1f);
            Assert.DoesNotContain("Bjorn", World.Texts);

            // A new session: its routed RPC gets the handler too.
            rpc = ZRoutedRpc.instance = new ZRoutedRpc();
            Frame.Run();
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "EVDAVIO_Gruppo", Package("Astrid", 1f, 1f, 0f, 0f, false));
            Frame.Run();
            Assert.Contains("Astrid", World.Texts);

            using (World.Set("Nemici e amici", "Pannello gruppo", false))
            {
                // While the panel is off, nothing is sent in 1.5 s and the row is hidden.
                int n = rpc.Sent.Count;
                Frame.RunFor(1.5f);
                Assert.Equal(n, rpc.Sent.Count);
                Assert.DoesNotContain("Astrid", World.Texts);
            }
        }
        finally { ZRoutedRpc.instance = null; Me.m_health = 100f; }
    }

    [Fact]
    public void I21_PlayersWithoutTheModAreListedWithoutStamina()
    {
        World.Quiet();
        // A Player that sends no messages is still listed from its own position, 40 m away, with a
        // health bar but no stamina bar.
        var sigrid = new GameObject("Sigrid").AddComponent<Player>();
        sigrid.m_playerName = "Sigrid";
        sigrid.transform.position = new Vector3(0f, 0f, 40f);
        try
        {
            Frame.Run();
            Assert.Equal(33f, World.Text("Sigrid").Rect.x);
            Assert.Contains("40 m", World.Texts);
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.x == 18f && d.Rect.height == 11f);
            Assert.DoesNotContain(Frame.Drawn, d => d.Texture != null && d.Rect.x == 18f && d.Rect.height == 8f);
        }
        finally { Player.s_players.Remove(sigrid); Object.Destroy(sigrid.gameObject); }
    }

    /// <summary>
    /// For example, Spaced("AB", 2) gives "A  B".
    /// </summary>
    static string Spaced(string s, int n) => string.Join(new string(' ', n), s.Select(c => c.ToString()));

    [Fact]
    public void I22_BannersForNewBiomes()
    {
        World.Quiet();
        try
        {
            // Entering the swamp shows its banner and line. The game's own biome message is then
            // expected to be swallowed, leaving Shown empty.
            Me.m_currentBiome = Heightmap.Biome.Swamp;
            Frame.RunFor(1f);
            Assert.Contains(Spaced("PALUDE", 2), World.Texts);
            Assert.Contains("«Qui la morte ha l'odore del fango»", World.Texts);
            MessageHud.instance.ShowBiomeFoundMsg("$biome_swamp", true);
            Assert.Empty(MessageHud.instance.Shown);

            // Leaving and entering the swamp again shows no second banner.
            Frame.RunFor(5f);
            Me.m_currentBiome = Heightmap.Biome.None;
            Frame.Run();
            Me.m_currentBiome = Heightmap.Biome.Swamp;
            Frame.RunFor(1f);
            Assert.DoesNotContain(Spaced("PALUDE", 2), World.Texts);

            // At most four wait behind the one shown.
            var seen = new HashSet<string>();
            // Six new biomes arrive in quick succession. One shows and at most four wait, so
            // AshLands, the fifth, is seen within 40 s and DeepNorth, the sixth, never is.
            foreach (var b in new[] { Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Ocean, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth })
            {
                Me.m_currentBiome = b;
                Frame.Run();
            }
            for (int i = 0; i < 40; i++) { Frame.RunFor(1f, 0.5f); seen.UnionWith(World.Texts); }
            Assert.Contains(Spaced("ASHLANDS", 2), seen);
            Assert.DoesNotContain(Spaced("DEEPNORTH", 2), seen);

            // With banners off, the call reaches the game and is recorded with its text.
            using (World.Set("Momenti", "Ingresso nei biomi", false)) MessageHud.instance.ShowBiomeFoundMsg("$biome_swamp", true);
            Assert.Equal(new[] { "Biome: Palude" }, MessageHud.instance.Shown);
        }
        finally { Me.m_currentBiome = Heightmap.Biome.None; }
    }

    [Fact]
    public void I22_I23_TheBossAwakensFightsAndFalls()
    {
        World.Quiet();
        var boss = World.Head<Character>("Eikthyr(Clone)", new Vector3(0, 0, 20), new Vector2(960, 700));
        boss.m_name = "Eikthyr"; boss.m_boss = true; boss.m_health = 61.5f;
        var gui = EnemyHud.instance.m_huds[boss].m_gui.transform;
        try
        {
            Frame.RunFor(1f);
            Assert.Contains(Spaced("SI RISVEGLIA", 2), World.Texts);
            Assert.Contains(Spaced("EIKTHYR", 2), World.Texts);
            Assert.Contains("Il cervo del tuono", World.Texts);
            // The bar at the top, with its percent.
            var name = World.Text(Spaced("EIKTHYR", 1));
            Assert.Equal(960f, name.Rect.center.x, 1);
            // Health of 61.5 is expected to read "62%".
            Assert.Contains("62%", World.Texts);
            Assert.Equal(Vector3.zero, gui.localScale);
            using (World.Set("Barre", "Barra del boss", false))
            {
                Frame.Run();
                Assert.Equal(Vector3.one, gui.localScale);
                Assert.DoesNotContain("62%", World.Texts);
            }

            // The boss falls after the 1 s plus these 5 s, so the defeat line reads "in 6 s" with
            // the local player's name, and no 0% is left showing.
            Frame.RunFor(5f);
            boss.m_health = 0f;
            Frame.RunFor(1f);
            Assert.Contains(Spaced("BOSS SCONFITTO", 2), World.Texts);
            Assert.Contains("in 6 s · Garsa", World.Texts);
            Assert.DoesNotContain("0%", World.Texts);
        }
        finally { World.Gone(boss); }
    }
}
