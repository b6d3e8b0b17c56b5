// The host's part for the tests: one world, both plug-ins loaded once, as the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    /// <summary>
    /// One data folder per test process, set as the persistent data path so both plug-ins read and
    /// write their files there.
    /// </summary>
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "garsavik-tests-" + Environment.ProcessId);
    public static string FotoFile => Path.Combine(Data, "evdavio-foto.txt");
    public static string Registro => Path.Combine(Data, "evdavio-interfaccia-registro.txt");
    public static Player Me;
    public static Camera Cam;
    public static Minimap Map;
    public static BaseUnityPlugin Interfaccia, Foto;
    // The log lines written while the plug-ins started.
    public static List<string> StartLog;
    public static string[] FotoBefore;

    /// <summary>
    /// Runs once, when a test first touches World, so the files below are seeded before the
    /// plug-ins load and read them.
    /// </summary>
    static World()
    {
        Application.persistentDataPath = Data;
        // One line a day old, one twenty days old, and one that does not parse, for the pruning
        // test.
        FotoBefore = new[]
        {
            DateTime.UtcNow.AddDays(-1).ToString("o") + "\tVecchio\t1.0\t2.0\t3.0",
            DateTime.UtcNow.AddDays(-20).ToString("o") + "\tVecchio\t1.0\t2.0\t3.0",
            "riga rotta",
        };
        File.WriteAllLines(FotoFile, FotoBefore);
        // 600 KB of filler, larger than the 512 KB the register test checks for.
        File.WriteAllText(Registro, new string('x', 600 * 1024));
        // A friends file beside the test binaries, one tab-separated line per name.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "evdavio-amici.txt"), new[] { "Bjorn\tportale\t#FF8800", "Notte\tportale\t#101010" });
        // Italian with a fixed set of translations; the tests' expected texts depend on these.
        Localization.instance.m_language = "Italiano";
        foreach (var (k, v) in new[] { ("msg_added", "Aggiunto"), ("item_wood", "Legno"), ("item_stone", "Pietra"),
            ("msg_boat", "La barca è pronta"), ("skill_swords", "Spade"), ("se_rested", "Riposato"), ("biome_meadows", "Prati"),
            ("biome_swamp", "Palude"), ("enemy_greyling", "Grigiastro") })
            Localization.instance.m_translations[k] = v;

        var game = new GameObject("_GameMain");
        game.AddComponent<Hud>();
        game.AddComponent<MessageHud>();
        game.AddComponent<DamageText>();
        game.AddComponent<ZNet>().m_worldName = "Collina";
        Me = new GameObject("Player").AddComponent<Player>();
        Me.m_playerName = "Garsa";
        Player.m_localPlayer = Me;
        Cam = new GameObject("Main Camera").AddComponent<Camera>();
        Map = game.AddComponent<Minimap>();

        // Single fails unless each assembly yields exactly one plug-in.
        Interfaccia = Chainloader.Load(Assembly.Load("GarsaVikInterfaccia")).Single();
        Foto = Chainloader.Load(Assembly.Load("GarsaVikFoto")).Single();
        // Copied now, before later frames add lines, so start tests see only start-up output.
        StartLog = ManualLogSource.Lines.ToList();
        Frame.Run();
    }

    public static void Start() { }

    // Lets what earlier tests left on the screen run out.
    public static void Quiet()
    {
        // The player and camera go back to fixed places, then twelve seconds pass in
        // quarter-second frames.
        Me.transform.position = Vector3.zero;
        Cam.transform.position = new Vector3(0f, 2f, 0f);
        Cam.transform.forward = Vector3.forward;
        Frame.RunFor(12f, 0.25f);
        // Every job runs whole: nothing missing in the game, no part failing.
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("nel gioco manca") || l.Contains("problema con"));
        // Cleared so each test's Shown checks see only its own messages.
        MessageHud.instance.Shown.Clear();
        DamageText.instance.Shown.Clear();
    }

    // A character with its head hud at a screen point, on an overlay canvas.
    public static T Head<T>(string name, Vector3 world, Vector2 screen) where T : Character
    {
        // Each call makes its own canvas. The EnemyHud is created on first use and reused
        // afterwards.
        var c = new GameObject(name).AddComponent<T>();
        c.transform.position = world;
        var canvas = new GameObject("EnemyHudCanvas").AddComponent<Canvas>();
        var gui = new GameObject("hud", typeof(RectTransform));
        gui.transform.SetParent(canvas.transform, false);
        gui.transform.position = screen;
        (EnemyHud.instance ?? new GameObject("EnemyHud").AddComponent<EnemyHud>()).m_huds[c] = new EnemyHud.HudData { m_character = c, m_gui = gui };
        return c;
    }

    public static void Gone(Character c)
    {
        // Undoes Head: removes the hud entry and, for a player, its entry in the static player
        // list, then destroys the object.
        EnemyHud.instance.m_huds.Remove(c);
        if (c is Player p) Player.s_players.Remove(p);
        UnityEngine.Object.Destroy(c.gameObject);
    }

    public static Sprite Icon() => Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
    /// <summary>
    /// Sends a top-left message, the kind the plug-in takes over.
    /// </summary>
    public static void Message(string text, int amount = 0, Sprite icon = null) =>
        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, amount, icon);

    // Sets one of Interfaccia's settings for the test's length.
    public static Setting Set(string section, string key, object value) => new Setting(Interfaccia.Config[section, key], value);

    /// <summary>
    /// Keeps the previous boxed value and restores it on Dispose, so a using block limits a setting
    /// change to its body even when an assertion throws.
    /// </summary>
    public sealed class Setting : IDisposable
    {
        private readonly BepInEx.Configuration.ConfigEntryBase _e;
        private readonly object _old;
        public Setting(BepInEx.Configuration.ConfigEntryBase e, object v) { _e = e; _old = e.BoxedValue; e.BoxedValue = v; }
        public void Dispose() => _e.BoxedValue = _old;
    }

    public static IEnumerable<string> Texts => Frame.Texts.Select(d => d.Text);
    /// <summary>
    /// Null when no drawn text matches exactly.
    /// </summary>
    public static Drawn Text(string s) => Frame.Texts.FirstOrDefault(d => d.Text == s);
}
