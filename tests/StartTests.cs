/*
 * Checks what the two plug-ins do when World loads them: the start-up log, the hooks into the
 * game, and the file of screenshot positions. That file is pruned at start and gets one line per
 * accepted F12 press.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void I1_InterfacciaStartsAndHooksTheGame()
    {
        // World.Start does nothing itself; calling it runs World's static constructor, which loads
        // both plug-ins.
        World.Start();
        var log = World.StartLog;
        Assert.Contains(log, l => l.Contains("EVDAVIO Interfaccia e Avvisi 1.7.9 pronta"));
        // Each hook must be reported exactly once, so a hook reported twice fails as well as a
        // missing one.
        foreach (var hook in new[] { "MessageHud.ShowMessage", "MessageHud.QueueUnlockMsg", "MessageHud.ShowBiomeFoundMsg", "DamageText.ShowText (2)" })
            Assert.Single(log, l => l.Contains("agganciato " + hook));
        Assert.DoesNotContain(log, l => l.Contains("nel gioco manca"));
    }

    [Fact]
    public void F1_FotoStartLogsThePathAndPrunesOldAndBrokenLines()
    {
        World.Start();
        Assert.Contains(World.StartLog, l => l.Contains("posizioni degli screenshot in " + World.FotoFile));
        // Of the two seeded lines, the one a day old stays and the one twenty days old goes, along
        // with the line that cannot be parsed.
        var kept = File.ReadAllLines(World.FotoFile).Where(l => l.Contains("Vecchio")).ToArray();
        Assert.Equal(new[] { World.FotoBefore[0] }, kept);
        Assert.DoesNotContain("riga rotta", File.ReadAllLines(World.FotoFile));
    }

    [Fact]
    public void F2_TheKeyNotesWhereThePlayerStands()
    {
        World.Start();
        // Coordinates are written with one decimal, so 12.34 becomes 12.3 and -7.06 becomes -7.1.
        // The world name comes right after the timestamp.
        World.Me.transform.position = new Vector3(12.34f, 5f, -7.06f);
        int before = File.ReadAllLines(World.FotoFile).Length;
        Input.Pressed.Add(KeyCode.F12);
        Frame.Run();
        var lines = File.ReadAllLines(World.FotoFile);
        Assert.Equal(before + 1, lines.Length);
        var f = lines.Last().Split('\t');
        Assert.Equal(new[] { "Collina", "12.3", "5.0", "-7.1" }, f.Skip(1));
        // The first field must parse as a time within a minute of now.
        Assert.True(DateTime.UtcNow - DateTime.Parse(f[0]).ToUniversalTime() < TimeSpan.FromMinutes(1));

        // A second press within half a second counts once.
        Frame.Run(0.1f);
        Input.Pressed.Add(KeyCode.F12);
        Frame.Run(0.1f);
        Assert.Equal(before + 1, File.ReadAllLines(World.FotoFile).Length);

        // No player, no line.
        Frame.Run(1f);
        // The finally block puts the local player back even if the run throws, since later tests
        // use it.
        Player.m_localPlayer = null;
        try
        {
            Input.Pressed.Add(KeyCode.F12);
            Frame.Run();
        }
        finally { Player.m_localPlayer = World.Me; }
        Assert.Equal(before + 1, File.ReadAllLines(World.FotoFile).Length);
    }
}
