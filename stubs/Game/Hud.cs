// Stand-in of the game (assembly_valheim): its own HUD, messages, language, map, menus, world,
// clock and network, as plain fields the host sets and the methods the plug-ins reach by name.
// What the game shows by itself (messages, damage numbers) is kept in a list instead of drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public bool m_userHidden;
    public RectTransform m_healthPanel, m_staminaBar2Root, m_eitrBarRoot, m_adrenalineBarRoot, m_gpRoot, m_statusEffectListRoot;
    public Image m_crosshair, m_crosshairBow;
    public Text m_hoverName;
    public GameObject m_pieceSelectionWindow;

    // The game's prefab holds these parts; here Awake makes them under the HUD.
    private void Awake()
    {
        instance = this;
        m_healthPanel = Part("healthpanel"); m_staminaBar2Root = Part("staminapanel"); m_eitrBarRoot = Part("eitrpanel");
        m_adrenalineBarRoot = Part("adrenalinepanel"); m_gpRoot = Part("GuardianPower"); m_statusEffectListRoot = Part("StatusEffects");
        m_crosshair = Part("crosshair").gameObject.AddComponent<Image>();
        m_crosshairBow = Part("crosshair_bow").gameObject.AddComponent<Image>();
        m_hoverName = Part("HoverName").gameObject.AddComponent<Text>();
        m_pieceSelectionWindow = Part("PieceSelection").gameObject;
        m_pieceSelectionWindow.SetActive(false);
    }

    private RectTransform Part(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return (RectTransform)go.transform;
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    // What the game itself showed, one line each: "TopLeft: text", "Unlock: topic | description", ...
    public readonly List<string> Shown = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// Nothing is queued or drawn and the icon is ignored; the text is only localized and recorded
    /// in Shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        Shown.Add(type + ": " + Localization.instance.Localize(text) + (amount != 0 ? " x" + amount : ""));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description) =>
        Shown.Add("Unlock: " + Localization.instance.Localize(topic) + " | " + Localization.instance.Localize(description));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBiomeFoundMsg(string text, bool playStinger) => Shown.Add("Biome: " + Localization.instance.Localize(text));
}

/// <summary>
/// A $key with no translation stays as written in this stub; the game shows the key in square
/// brackets instead.
/// </summary>
public class Localization
{
    private static Localization _instance;
    public static Localization instance => _instance ?? (_instance = new Localization());
    public string m_language = "English";
    // Keys without the "$".
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;

    // Each "$key" with a translation is replaced; one without stays as it is.
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public static EnemyHud instance { get; private set; }
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() => instance = this;
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
    public static DamageText instance { get; private set; }
    // The numbers the game itself showed.
    public readonly List<string> Shown = new List<string>();
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => Shown.Add(type + " " + dmg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) => Shown.Add(type + " " + text);
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance { get; private set; }
    public string m_worldName = "";
    public double m_netTime;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake() => instance = this;
    public string GetWorldName() => m_worldName;
    public double GetTimeSeconds() => m_netTime;
    public List<PlayerInfo> GetPlayerList() => m_players;
}

// The day and its fraction come from the network clock.
public class EnvMan : MonoBehaviour
{
    public class EnvSetup
    {
        public string m_name = "";
    }

    public static EnvMan instance { get; private set; }
    public long m_dayLengthSec = 1200;
    public EnvSetup m_currentEnv = new EnvSetup();

    private void Awake() => instance = this;
    private double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public int GetCurrentDay() => GetDay(Now);
    public float GetDayFraction() => (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private void Awake() => instance = this;
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance { get; private set; }
    public GameObject m_combatHints;

    private void Awake()
    {
        instance = this;
        m_combatHints = new GameObject("CombatHints", typeof(RectTransform));
        m_combatHints.transform.SetParent(transform, false);
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public GameObject m_go;
    }

    public readonly List<ElementData> m_elements = new List<ElementData>();
}

public class ZPackage
{
    private readonly List<object> _values = new List<object>();
    private int _read;

    public void Write(int v) => _values.Add(v);
    public void Write(string v) => _values.Add(v);
    public void Write(float v) => _values.Add(v);
    public void Write(bool v) => _values.Add(v);
    public int ReadInt() => (int)_values[_read++];
    public string ReadString() => (string)_values[_read++];
    public float ReadSingle() => (float)_values[_read++];
    public bool ReadBool() => (bool)_values[_read++];

    // A copy read from its start.
    public ZPackage Copy()
    {
        var p = new ZPackage();
        p._values.AddRange(_values);
        return p;
    }
}

// Every call goes to the handlers registered under its name, each with its own copy of the package.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; set; }
    public static long Everybody = 0L;
    public long m_id = 1L;
    private readonly Dictionary<string, List<Action<long, ZPackage>>> _handlers = new Dictionary<string, List<Action<long, ZPackage>>>();
    // What went out: the name and a copy of the package.
    public readonly List<KeyValuePair<string, ZPackage>> Sent = new List<KeyValuePair<string, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        if (!_handlers.TryGetValue(name, out var list)) _handlers[name] = list = new List<Action<long, ZPackage>>();
        list.Add((sender, pkg) => f(sender, (T)pkg));
    }

    /// <summary>
    /// Nothing leaves the process: whatever the target, every handler registered under the name
    /// runs at once with this peer's m_id as sender, and only a first argument that is a ZPackage
    /// is passed on, where the game sends the call over the network to the target.
    /// </summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        var pkg = args.Length > 0 ? args[0] as ZPackage : null;
        if (pkg != null) Sent.Add(new KeyValuePair<string, ZPackage>(name, pkg.Copy()));
        if (_handlers.TryGetValue(name, out var list))
            foreach (var h in list.ToArray()) h(m_id, pkg?.Copy());
    }
}
