/*
 * Checks how the plug-in takes over MessageHud. Top-left messages, skill ups, pickups and
 * discoveries become its own cards and chips, while switched-off kinds and centre messages pass on
 * to the game. Each test sends messages, runs frames, and then reads World.Texts for what was
 * drawn and MessageHud.Shown for what reached the game's own display. The last test reads the
 * register file the plug-in appends notices to.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class NoticeTests
{
    [Fact]
    public void I2_ATopLeftMessageBecomesACentredCard()
    {
        World.Quiet();
        World.Message("$msg_boat");
        Frame.RunFor(0.3f);
        var card = World.Text("La barca è pronta");
        Assert.NotNull(card);
        Assert.InRange(card.Rect.x, 760f - 1f, 1160f);          // inside the 360-wide card centred on 1920
        // The message was taken over, so the game's own display got nothing.
        Assert.Empty(MessageHud.instance.Shown);

        // The same text again raises a counter on the existing card instead of adding a second
        // card.
        World.Message("$msg_boat");
        Frame.RunFor(0.3f);
        Assert.Contains("×2", World.Texts);
        Assert.Single(World.Texts, t => t == "La barca è pronta");

        // Gone after its time and its fade.
        Frame.RunFor(3.5f + 0.3f + 0.5f);
        Assert.DoesNotContain("La barca è pronta", World.Texts);
    }

    [Fact]
    public void I2_PastTheVisibleOnesTheRestWait()
    {
        World.Quiet();
        // Six messages give four visible cards; the other two wait behind a counter.
        for (int i = 1; i <= 6; i++) World.Message("avviso " + i);
        Frame.RunFor(0.3f);
        Assert.Equal(4, World.Texts.Count(t => t.StartsWith("avviso ")));
        Assert.Contains("+2 in coda", World.Texts);
        // Once the earliest cards time out, waiting ones move up, so the fifth is shown.
        Frame.RunFor(4.5f);
        Assert.Contains("avviso 5", World.Texts);
    }

    [Fact]
    public void I2_CentreMessagesAndTheSwitchOffStayTheGames()
    {
        World.Quiet();
        // A centre message is left to the game, and so is a top-left one while the notices switch
        // is off. Shown records both as type and translated text.
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_boat");
        using (World.Set("Avvisi", "Attivi", false)) World.Message("$msg_boat");
        Frame.RunFor(0.3f);
        Assert.DoesNotContain("La barca è pronta", World.Texts);
        Assert.Equal(new[] { "Center: La barca è pronta", "TopLeft: La barca è pronta" }, MessageHud.instance.Shown);
    }

    [Fact]
    public void I3_ASkillUpShowsTheSkillAndItsLevel()
    {
        World.Quiet();
        // The skill-up text is split into the skill's translated name, a label and the level.
        World.Message("$msg_skillup $skill_swords: 12");
        Frame.RunFor(0.3f);
        Assert.Contains("Spade", World.Texts);
        Assert.Contains("abilità migliorata", World.Texts);
        Assert.Contains("12", World.Texts);
        Assert.Empty(MessageHud.instance.Shown);
    }

    [Fact]
    public void I3_EveryTwentyFiveLevelsAMilestoneMedal()
    {
        World.Quiet();
        var skill = World.Me.m_skills.GetSkill(Skills.SkillType.Swords);
        // Level 25 is a milestone, and an accumulator of 0.5 sets how far the medal's ring is
        // filled.
        skill.m_accumulator = 0.5f;
        World.Message("$msg_skillup $skill_swords: 25");
        Frame.RunFor(0.3f);
        Assert.Contains("S P A D E   ·   T R A G U A R D O !", World.Texts);
        Assert.Contains("Hai raggiunto il livello 25", World.Texts);
        Assert.Contains("25", World.Texts);
        // The ring is filled in gold up to half: right of the centre gold, left of it the track.
        var ring = Frame.Drawn.Where(d => d.Texture is Texture2D t && t.width == 64 && d.Rect.width > 80f && d.Rect.width < 90f)
            .Select(d => ((Texture2D)d.Texture).GetPixels()).Single();
        Color right = ring[32 * 64 + 61], left = ring[32 * 64 + 2];
        Assert.True(right.r > 0.8f && left.r < 0.25f, right + " / " + left);
    }

    [Fact]
    public void I3_ModSkillsAreNamedAndANewerSkillUpReplacesAWaitingOne()
    {
        World.Quiet();
        // A numeric skill id still gets a name. The second sword message is dropped in favour of
        // the third while both wait.
        World.Message("$msg_skillup $skill_638: 7");
        World.Message("$msg_skillup $skill_swords: 12");
        World.Message("$msg_skillup $skill_swords: 13");
        Frame.RunFor(0.3f);
        Assert.Contains("Vitalità", World.Texts);
        Assert.Contains("13", World.Texts);
        Assert.DoesNotContain("12", World.Texts);
    }

    [Fact]
    public void I4_PickupsGroupIntoChips()
    {
        World.Quiet();
        var wood = World.Icon();
        // Two pickups of the same item fold into one chip, so 12 + 3 gives 15.
        World.Message("$msg_added $item_wood", 12, wood);
        Frame.RunFor(0.3f);
        Assert.Contains("Legno", World.Texts);
        Assert.Contains("×12", World.Texts);
        World.Message("$msg_added $item_wood", 3, wood);
        Frame.RunFor(0.3f);
        Assert.Contains("×15", World.Texts);
        Assert.Empty(MessageHud.instance.Shown);

        // Gone 0.45 s after Durata from its last rise.
        Frame.RunFor(3.4f);
        // Counting from the second pickup, the chip is still there at 3.7 s and gone by 4.1 s.
        Assert.Contains("Legno", World.Texts);
        Frame.RunFor(0.4f);
        Assert.DoesNotContain("Legno", World.Texts);
    }

    [Fact]
    public void I4_AtMostEightChipsAndTheSwitchOff()
    {
        World.Quiet();
        // Nine different items give only eight chips, and the first one is the chip dropped.
        for (int i = 1; i <= 9; i++) World.Message("$msg_added oggetto" + i, 1, World.Icon());
        Frame.RunFor(0.3f);
        Assert.Equal(8, World.Texts.Count(t => t.StartsWith("oggetto")));
        Assert.DoesNotContain("oggetto1", World.Texts);

        // With pickup chips off, the message passes to the game in translated form with its
        // amount.
        using (World.Set("Avvisi", "Oggetti raccolti", false)) World.Message("$msg_added $item_stone", 2, World.Icon());
        Frame.RunFor(0.3f);
        Assert.DoesNotContain("Pietra", World.Texts);
        Assert.Equal(new[] { "TopLeft: Aggiunto Pietra x2" }, MessageHud.instance.Shown);
    }

    [Fact]
    public void I5_ADiscoveryIsACardInTheDiscoverColours()
    {
        World.Quiet();
        MessageHud.instance.QueueUnlockMsg(World.Icon(), "Nuovo materiale", "Selce");
        Frame.RunFor(0.3f);
        var title = World.Text("Selce");
        Assert.NotNull(title);
        Assert.Equal(new Color(170 / 255f, 205 / 255f, 220 / 255f), title.Color);
        Assert.True(World.Text("Nuovo materiale").Rect.y > title.Rect.y);
        Assert.Empty(MessageHud.instance.Shown);

        using (World.Set("Avvisi", "Scoperte", false)) MessageHud.instance.QueueUnlockMsg(World.Icon(), "Nuovo materiale", "Rame");
        // Switched-off discoveries pass straight to the game and are recorded before any frame
        // runs.
        Assert.Equal(new[] { "Unlock: Nuovo materiale | Rame" }, MessageHud.instance.Shown);
    }

    [Fact]
    public void I6_TheRegistroKeepsWhatWasSeen()
    {
        World.Quiet();
        // World seeds the register with 600 KB, so a size under 512 KB shows the plug-in cut it at
        // start.
        Assert.True(new FileInfo(World.Registro).Length < 512 * 1024);   // the big one went at the start
        World.Message("$msg_boat");
        World.Message("$msg_added $item_wood", 4, World.Icon());
        MessageHud.instance.QueueUnlockMsg(null, "Nuovo pezzo", "Porta");
        // The three notices above are expected as the file's last three lines, each read without
        // its first tab-separated field.
        var lines = File.ReadAllLines(World.Registro).TakeLast(3).Select(l => l.Split('\t').Skip(1)).ToArray();
        Assert.Equal(new[] { "messaggio", "$msg_boat => La barca è pronta" }, lines[0]);
        Assert.Equal(new[] { "oggetto", "$msg_added $item_wood => Aggiunto Legno", "4" }, lines[1]);
        Assert.Equal(new[] { "scoperta", "Nuovo pezzo | Porta => Nuovo pezzo | Porta" }, lines[2]);

        long size = new FileInfo(World.Registro).Length;
        // With the register switched off, a notice adds nothing to the file.
        using (World.Set("Generale", "Registro", false)) World.Message("$msg_boat");
        Assert.Equal(size, new FileInfo(World.Registro).Length);
    }
}
