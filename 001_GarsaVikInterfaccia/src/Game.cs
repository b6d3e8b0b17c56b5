/*
 * Answers questions about Valheim's state (local player, open menus and dialogs, map mode, minimap
 * position, localization) purely through reflection by name. Init resolves the shared Type handles
 * and the local-player field; before it runs, those handles are null and the queries that use them
 * return null or false. Field and Method walk the type hierarchy and cache both hits and misses,
 * and Missing logs each unresolved name once. Get, Call and the typed wrappers sit on top of these
 * and turn failures into defaults. The UI queries combine them, and some are throttled on unscaled
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GarsaVik.Interfaccia;

/// <summary>
/// Every reach into Valheim goes through here, by NAME, never a reference: nothing of the
/// game is compiled against, so a renamed field costs one missing line and a log warning
/// instead of a refused mod. Fields and methods are all read this way.
/// </summary>
internal static class Game
{
    /// <summary>
    /// Filled by Init. Each stays null when the game lacks that type, and the lookup helpers below
    /// accept a null Type and return null or false.
    /// </summary>
    internal static Type TPlayer, TCharacter, THud, TMessageHud, TLocalization, TEnemyHud,
                         TMinimap, TMenu, TStatusEffect, TSkills, TInventoryGui;

    // One lookup per (type, name), whether it was found or not.
    private static readonly Dictionary<string, MemberInfo> _cache = new Dictionary<string, MemberInfo>();
    /// <summary>
    /// Descriptions already reported by Missing, so a name that fails on every frame still logs
    /// only once.
    /// </summary>
    private static readonly HashSet<string> _missing = new HashSet<string>();
    private static ManualLogSource _log;
    /// <summary>
    /// Static field resolved once in Init; LocalPlayer reads it with a null target.
    /// </summary>
    private static FieldInfo _localPlayer;
    /// <summary>
    /// Found by Localize on first successful search and reused afterwards; it stays null until a
    /// string-to-string overload is seen.
    /// </summary>
    private static MethodInfo _localize;
    /// <summary>
    /// Built lazily by MenuOpen and kept parallel to MenuTypes index for index; entries for absent
    /// types stay null.
    /// </summary>
    private static Type[] _menuTypes;

    private static readonly string[] MenuTypes =
    {
        "Menu", "Minimap", "StoreGui", "TextViewer", "Console", "TextInput", "Settings",
        "Feedback", "ChangeLog", "PlayerCustomizaton"
    };

    internal static void Init(ManualLogSource log)
    {
        // Stored first so that misses reported by T during the lookups below reach the log.
        _log = log;
        TPlayer       = T("Player");
        TCharacter    = T("Character");
        THud          = T("Hud");
        TMessageHud   = T("MessageHud");
        TLocalization = T("Localization");
        TEnemyHud     = T("EnemyHud");
        TMinimap      = T("Minimap");
        TMenu         = T("Menu");
        TInventoryGui = T("InventoryGui");
        TStatusEffect = T("StatusEffect");
        TSkills       = T("Skills");

        // AccessTools.Field is only tried when the Player type was found; either failure leaves
        // the field null and is reported once.
        if (TPlayer != null) _localPlayer = AccessTools.Field(TPlayer, "m_localPlayer");
        if (_localPlayer == null) Missing("Player.m_localPlayer");
    }

    private static Type T(string name)
    {
        var t = AccessTools.TypeByName(name);
        if (t == null) Missing("tipo " + name);
        return t;
    }

    /// <summary>One log line per missing member — enough to file a bug with.</summary>
    internal static void Missing(string what)
    {
        // HashSet.Add returns false for a repeat. If this runs before Init, _log is null: the key
        // is still recorded but nothing is logged, and later repeats stay silent.
        if (!_missing.Add(what)) return;
        _log?.LogWarning("EVDAVIO Interfaccia: nel gioco manca " + what + " (quel pezzo resta originale)");
    }

    // ----- The player ------------------------------------------------------

    /// <summary>The Player component of the local character, or null between sessions.</summary>
    internal static object LocalPlayer
    {
        get
        {
            if (_localPlayer == null) return null;
            var p = _localPlayer.GetValue(null) as UnityEngine.Object;    // a destroyed one is null to Unity, not to us
            // The ternary uses Unity's overloaded comparison, so a destroyed component comes back
            // as a plain C# null that ordinary object checks also see.
            return p != null ? p : null;
        }
    }

    /// <summary>Any reachable singleton — m_instance first, then instance.</summary>
    internal static object Instance(Type t)
    {
        if (t == null) return null;
        // Not reported, because many types expose only one of the two accessors.
        var fi = Field(t, "m_instance", report: false);
        object v = fi != null ? fi.GetValue(null) : null;
        if (v == null)
        {
            // The property lookup is not cached, so it repeats on every call where m_instance is
            // absent or null.
            var pr = AccessTools.Property(t, "instance");
            if (pr != null) v = pr.GetValue(null, null);
        }
        // A value that is not a UnityEngine.Object also ends in null here, so only live Unity
        // singletons are returned.
        if (v is UnityEngine.Object o && o != null) return o;       // Unity's fake null foils us otherwise
        return null;
    }

    // ----- Reflection, with an answer for a bad name -----------------------

    internal static FieldInfo Field(Type t, string name, bool report = true)
    {
        if (t == null) return null;
        // The "F:" prefix keeps field keys apart from method keys; for example, Player's field
        // gives "F:Player.m_localPlayer".
        string key = "F:" + t.FullName + "." + name;
        if (!_cache.TryGetValue(key, out var mi))
        {
            FieldInfo f = null;
            // DeclaredOnly per level plus the BaseType walk finds private fields declared on base
            // classes, which a single GetField on the derived type would not return; the nearest
            // declaration wins.
            for (var cur = t; cur != null && f == null; cur = cur.BaseType)
            {
                f = cur.GetField(name, BindingFlags.Public | BindingFlags.NonPublic |
                                       BindingFlags.Instance | BindingFlags.Static |
                                       BindingFlags.DeclaredOnly);
            }
            mi = f;
            // A null is cached too. If a key is first looked up with report false, later calls
            // with report true hit the cache and never warn.
            _cache[key] = mi;
            if (mi == null && report) Missing(t.Name + "." + name);
        }
        return mi as FieldInfo;
    }

    internal static MethodInfo Method(Type t, string name, int args = -1, bool report = true)
    {
        if (t == null) return null;
        // Arity is part of the key, with -1 meaning any arity; for example, "M:Hud.IsUserHidden/0"
        // and "M:Hud.IsUserHidden/-1" are cached separately.
        string key = "M:" + t.FullName + "." + name + "/" + args;
        if (!_cache.TryGetValue(key, out var mi))
        {
            MethodInfo m = null;
            for (var cur = t; cur != null && m == null; cur = cur.BaseType)
            {
                foreach (var c in cur.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                                BindingFlags.Instance | BindingFlags.Static |
                                                BindingFlags.DeclaredOnly))
                {
                    if (c.Name != name) continue;
                    // The first method that GetMethods returns with this name (and arity) is
                    // chosen. GetMethods has no guaranteed order, so an overloaded name with args
                    // -1 may resolve to any overload.
                    if (args >= 0 && c.GetParameters().Length != args) continue;
                    m = c; break;
                }
            }
            mi = m;
            _cache[key] = mi;
            if (mi == null && report) Missing(t.Name + "." + name + "()");
        }
        return mi as MethodInfo;
    }

    // ----- Values out of objects -------------------------------------------

    internal static object Get(object o, string field, bool report = true)
    {
        if (o == null) return null;
        // Uses the runtime type, so fields declared on base classes are reached through Field's
        // walk.
        var f = Field(o.GetType(), field, report);
        return f == null ? null : f.GetValue(o);
    }

    internal static object Call(object o, string method, params object[] args)
    {
        if (o == null) return null;
        // Only arity is matched. An exception from Invoke propagates here; CallF and CallB are the
        // wrappers that absorb it.
        var m = Method(o.GetType(), method, args.Length);
        return m == null ? null : m.Invoke(o, args);
    }

    internal static object CallStatic(Type t, string method, params object[] args)
    {
        // Static lookups never warn. A null t is handled by Method.
        var m = Method(t, method, args.Length, report: false);
        return m == null ? null : m.Invoke(null, args);
    }

    internal static float Num(object v, float def = 0f)
    {
        if (v == null) return def;
        // Convert.ToSingle takes boxed numbers and numeric strings: a boxed int 3 gives 3f, while
        // a value it cannot convert throws and yields def.
        try { return Convert.ToSingle(v); } catch { return def; }
    }

    /// <summary>A number out of a method; def when the game lacks it.</summary>
    internal static float CallF(object o, string method, float def = 0f)
    {
        // Also covers exceptions raised inside the game method during Invoke.
        try { return Num(Call(o, method), def); } catch { return def; }
    }

    internal static bool CallB(object o, string method)
    {
        // Only a boxed true counts; null, a missing method or a non-bool result gives false.
        try { return Call(o, method) is bool b && b; } catch { return false; }
    }

    internal static bool StaticB(Type t, string method)
    {
        try { return CallStatic(t, method) is bool b && b; } catch { return false; }
    }

    // ----- Localization ----------------------------------------------------

    /// <summary>Valheim's own "$key" → the selected language, "" → "" . Never throws.</summary>
    internal static string Localize(string s)
    {
        // Null, "" and text without '$' skip reflection entirely; for example, "N" comes back
        // unchanged.
        if (string.IsNullOrEmpty(s) || s.IndexOf('$') < 0) return s;
        try
        {
            // The instance is fetched on every call, since it may not exist yet early on; only the
            // method is cached.
            var pr = TLocalization != null ? AccessTools.Property(TLocalization, "instance") : null;
            object inst = pr != null ? pr.GetValue(null, null) : null;
            if (inst == null) return s;
            if (_localize == null)
            {
                // Instance methods only. Among possibly several Localize overloads, only the one
                // taking and returning string is accepted.
                for (var cur = inst.GetType(); cur != null && _localize == null; cur = cur.BaseType)
                {
                    foreach (var m in cur.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                                                     BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        var ps = m.GetParameters();
                        if (m.Name == "Localize" && ps.Length == 1 && ps[0].ParameterType == typeof(string) &&
                            m.ReturnType == typeof(string))
                        { _localize = m; break; }
                    }
                }
                // A failed search is not cached, so it repeats on each call while Missing logs it
                // once.
                if (_localize == null) { Missing("Localization.Localize(string)"); return s; }
            }
            var r = _localize.Invoke(inst, new object[] { s }) as string;
            // An empty translation falls back to the input key.
            return string.IsNullOrEmpty(r) ? s : r;
        }
        catch { return s; }
    }

    /// <summary>
    /// -1 means not yet known, 0 means no and 1 means yes. Once set, it is never re-read, so a
    /// later language change is not seen.
    /// </summary>
    private static int _italian = -1;

    /// <summary>The same yes/no the UI asks for everywhere; unknown language → yes.</summary>
    internal static bool Italian()
    {
        if (_italian >= 0) return _italian == 1;
        try
        {
            var pr = TLocalization != null ? AccessTools.Property(TLocalization, "instance") : null;
            object inst = pr != null ? pr.GetValue(null, null) : null;
            if (inst == null) return true;
            var sel = Call(inst, "GetSelectedLanguage") as string;
            if (sel == null) return true;                   // not answered yet: don't cache the guess
            // Case-insensitive substring test: "Italian" gives 1, and "English" gives 0.
            _italian = sel.IndexOf("Ital", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
        }
        catch { return true; }
        return _italian == 1;
    }

    // ----- Lists that can be walked without knowing the element type -------

    /// <summary>Walks anything enumerable; anything else yields nothing.</summary>
    internal static IEnumerable Enumerate(object list)
    {
        // A null yields nothing; a string, being IEnumerable, yields its characters.
        if (!(list is IEnumerable e)) yield break;
        foreach (var o in e) yield return o;
    }

    /// <summary>The object's name without the "(Clone)" Unity adds to instances.</summary>
    internal static string PrefabName(object o)
    {
        var u = o as UnityEngine.Object;
        if (u == null) return "";
        string n = u.name ?? "";
        // Only the first "(Clone)" is cut and the rest is trimmed: "Boar(Clone)" becomes "Boar". A
        // destroyed object gives "".
        int cut = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? n.Substring(0, cut) : n).Trim();
    }

    /// <summary>True while the whole HUD is off (F3) or there is no player.</summary>
    internal static bool HudHidden()
    {
        if (LocalPlayer == null) return true;
        // With THud missing, StaticB returns false, so only the absence of a player hides the HUD.
        if (StaticB(THud, "IsUserHidden")) return true;
        return false;
    }

    /// <summary>Something modal that blocks the world around the parchment HUD.</summary>
    internal static bool MenuOpen()
    {
        // Resolved once. Missing menu types are skipped silently from then on and are not passed
        // to Missing.
        if (_menuTypes == null)
        {
            _menuTypes = new Type[MenuTypes.Length];
            for (int i = 0; i < MenuTypes.Length; i++) _menuTypes[i] = AccessTools.TypeByName(MenuTypes[i]);
        }
        for (int i = 0; i < _menuTypes.Length; i++)
        {
            var t = _menuTypes[i]; if (t == null) continue;
            string which = MenuTypes[i];
            // Minimap is asked through its static IsOpen instead of IsVisible.
            if (which == "Minimap")
            {
                if (StaticB(t, "IsOpen")) return true;
                continue;
            }
            if (which == "TextViewer")
            {
                var tv = Instance(t);                           // asked on the instance, not statically
                if (tv != null && CallB(tv, "IsVisible")) return true;
                continue;
            }
            // Every other listed type is asked statically; a type without IsVisible counts as
            // closed.
            if (StaticB(t, "IsVisible")) return true;
        }
        return false;
    }

    /// <summary>InventoryGui's own dialogs (texts, skills, trophies, split stack, variants).</summary>
    private static readonly string[] InvDialogs =
    {
        "m_textsDialog", "m_skillsDialog", "m_trophiesPanel", "m_trophiesFrame",
        "m_splitPanel", "m_variantDialog"
    };
    /// <summary>
    /// Corner buffer reused by MinimapLeft so refreshes do not allocate.
    /// </summary>
    private static readonly Vector3[] _corners = new Vector3[4];
    /// <summary>
    /// _mmLeft is the cached result; _mmNext is the unscaled time of the next refresh, starting at
    /// 0 so the first call refreshes.
    /// </summary>
    private static float _mmLeft = -1f, _mmNext;

    internal static bool InventoryDialogOpen()
    {
        var inv = Instance(TInventoryGui);
        if (inv == null) return false;
        foreach (var fname in InvDialogs)
        {
            // A dialog field may hold a GameObject or a Component; both reduce to a GameObject
            // whose hierarchy activity is tested.
            object o = Get(inv, fname, report: false);
            var go = o as GameObject;
            if (go == null) { var c = o as Component; if (c != null) go = c.gameObject; }
            if (go != null && go.activeInHierarchy) return true;
        }
        // With no dialog field active, an open inventory or a free cursor still counts, but only
        // when some non-screen-sized UI sits under the center.
        return (InventoryOpen() || CursorFree()) && CenterCovered();
    }

    internal static bool CursorFree()
    {
        // Any lock state other than Locked counts as free, Confined included.
        try { return Cursor.visible || Cursor.lockState != CursorLockMode.Locked; }
        catch { return false; }
    }

    private static float _coverNext;
    private static bool _covered;
    private static bool _uiSearched;
    private static PropertyInfo _esCurrent;
    private static PropertyInfo _pedPosition;
    private static Type _tPed, _tList;
    private static MethodInfo _raycastAll;

    /// <summary>Some UI element under the screen's center, read a few times a second.
    /// Screen-sized ones (90% and more of both sides) do not count.</summary>
    private static bool CenterCovered()
    {
        // Recomputed at most every 0.15 s of unscaled time, so it keeps updating while the game's
        // time scale is 0.
        if (Time.unscaledTime < _coverNext) return _covered;
        _coverNext = Time.unscaledTime + 0.15f;
        // Reset before the work, so every early return below reports not covered.
        _covered = false;
        try
        {
            if (!_uiSearched)
            {
                // Set before searching, so a failed search is not retried.
                _uiSearched = true;
                var esType = AccessTools.TypeByName("UnityEngine.EventSystems.EventSystem");
                _tPed = AccessTools.TypeByName("UnityEngine.EventSystems.PointerEventData");
                var tRr = AccessTools.TypeByName("UnityEngine.EventSystems.RaycastResult");
                if (esType != null && _tPed != null && tRr != null)
                {
                    _esCurrent = esType.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                    _pedPosition = _tPed.GetProperty("position");
                    _tList = typeof(List<>).MakeGenericType(tRr);
                    // The exact overload (PointerEventData, List<RaycastResult>) is required; the
                    // list type is built from the resolved RaycastResult type.
                    _raycastAll = esType.GetMethod("RaycastAll", new[] { _tPed, _tList });
                }
                if (_raycastAll == null) Missing("EventSystem.RaycastAll");
            }
            if (_raycastAll == null) return false;
            var es = _esCurrent.GetValue(null, null);
            if (es == null) return false;
            var ped = Activator.CreateInstance(_tPed, new object[] { es });
            // The pointer sits at the screen center in pixels; for example, 1920x1080 gives (960,
            // 540).
            _pedPosition.SetValue(ped, new Vector2(Screen.width / 2f, Screen.height / 2f), null);
            var results = (IList)Activator.CreateInstance(_tList);
            _raycastAll.Invoke(es, new object[] { ped, results });
            foreach (var res in results)
            {
                // RaycastResult exposes gameObject as a field; the property lookup is a fallback.
                var go = Get(res, "gameObject", report: false) as GameObject;
                if (go == null) { var p = res.GetType().GetProperty("gameObject"); go = p != null ? p.GetValue(res, null) as GameObject : null; }
                if (go == null) continue;
                // A hit is skipped when its rect, multiplied by Ui._scale, reaches 90% of both
                // screen sides. On 1920x1080, a 1800x1000 hit is skipped (1800 ≥ 1728 and 1000 ≥
                // 972), but 1800x900 counts.
                if (Scr.Rect(go.transform, out var r) &&
                    r.width * Ui._scale >= Screen.width * 0.9f &&
                    r.height * Ui._scale >= Screen.height * 0.9f)
                continue;
                // The first qualifying hit decides; later results are not examined.
                _covered = true;
                break;
            }
        }
        catch { _covered = false; }
        return _covered;
    }

    internal static bool InventoryOpen()
    {
        return StaticB(TInventoryGui, "IsVisible");
    }

    internal static bool BuildMode()
    {
        var p = LocalPlayer; return p != null && CallB(p, "InPlaceMode");
    }

    /// <summary>Left edge (screen x) of the small minimap's root, -1 while it is not shown;
    /// read once a second.</summary>
    internal static float MinimapLeft()
    {
        // Refreshed at most once per second of unscaled time.
        if (Time.unscaledTime < _mmNext) return _mmLeft;
        _mmNext = Time.unscaledTime + 1f;
        _mmLeft = -1f;
        try
        {
            var mini = Instance(TMinimap);
            var go = mini != null ? Get(mini, "m_smallRoot", false) as GameObject : null;
            if (go == null || !go.activeInHierarchy) return _mmLeft;
            var rt = go.transform as RectTransform;
            if (rt == null) return _mmLeft;
            rt.GetWorldCorners(_corners);
            var canvas = go.GetComponentInParent<Canvas>();
            // A ScreenSpaceOverlay canvas needs a null camera for WorldToScreenPoint; other modes
            // use the canvas's worldCamera.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            float minX = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                var sp = RectTransformUtility.WorldToScreenPoint(cam, _corners[i]);
                if (sp.x < minX) minX = sp.x;
            }
            // The left edge must lie strictly inside the screen. A root starting at x = 0 or
            // off-screen leaves -1.
            if (minX > 0f && minX < Screen.width) _mmLeft = minX;
        }
        catch { _mmLeft = -1f; }
        return _mmLeft;
    }

    private static FieldInfo _tooltip;
    private static bool _tooltipSearched;

    /// <summary>Valheim's own item tooltip is showing.</summary>
    internal static bool TooltipOpen()
    {
        // Searched once. A missing UITooltip type or field is not reported and makes this always
        // false.
        if (!_tooltipSearched)
        {
            _tooltipSearched = true;
            var t = AccessTools.TypeByName("UITooltip");
            if (t != null) _tooltip = t.GetField("m_tooltip",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }
        if (_tooltip == null) return false;
        var go = _tooltip.GetValue(null) as GameObject;
        return go != null && go.activeInHierarchy;
    }

    /// <summary>The big map (or the expanded minimap) — it is its own panel and wants to be read.</summary>
    internal static bool MapOpen()
    {
        if (!StaticB(TMinimap, "IsOpen")) return false;
        var mini = Instance(TMinimap); if (mini == null) return false;
        // m_mode is compared through ToString. If the field is missing, the value is null and the
        // check passes.
        var mode = Get(mini, "m_mode", false);
        if (mode != null && mode.ToString() != "Large") return false;
        // The map is only over the screen while its own roots are shown.
        var lr = Get(mini, "m_largeRoot", false) as GameObject;
        // The roots only veto when present; if either field is missing, IsOpen and the mode decide
        // alone.
        if (lr != null && !lr.activeInHierarchy) return false;
        var mi = Get(mini, "m_mapImageLarge", false) as Component;
        if (mi != null && !mi.gameObject.activeInHierarchy) return false;
        return true;
    }
}
