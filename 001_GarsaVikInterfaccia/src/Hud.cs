/*
 * Draws the whole heads-up display with IMGUI, once per repaint. Draw first advances the frame
 * clock, then sets a scale matrix from the screen height and the configured scale, and lays
 * sections out top to bottom. Each section has its own config switch, and most sections run inside
 * Safe so that an exception skips only that section. Notices, medals, cards, chips and buffs are
 * read from Avvisi, while bars, foods and the guardian power are read from the player object
 * through Game's reflection helpers. _now and _dt drive every fade, pulse and ghost trail, and the
 * font search and style cache are filled lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GarsaVik.Interfaccia;

/// <summary>Tutto ciò che si disegna, in un punto solo.
/// Ogni sezione obbedisce al proprio interruttore.</summary>
internal static class Ui
{

  // ---------------- tavolozza: ferro, rame, legno scuro.

  internal static readonly Color Txt = C(216, 205, 180);
  internal static readonly Color Dim = C(176, 160, 128);
  internal static readonly Color Gold = C(184, 154, 88);
  internal static readonly Color GoldHi = C(216, 192, 138);
  /// <summary>
  /// Iron and Track have alpha below 1, so whatever they are drawn over shows faintly through; the
  /// other palette colours are opaque.
  /// </summary>
  internal static readonly Color Iron = C(21, 18, 14, 0.94f);
  internal static readonly Color IronLine = C(110, 96, 74);
  internal static readonly Color Track = C(13, 11, 8, 0.92f);

  /// <summary>
  /// Takes channels on a 0–255 scale and alpha on a 0–1 scale. For example, C(184, 154, 88) gives
  /// roughly (0.722, 0.604, 0.345, 1).
  /// </summary>
  internal static Color C(int r, int g, int b, float a = 1f) =>
    new Color(r / 255f, g / 255f, b / 255f, a);

  /// <summary>
  /// Set to true only when DrawHud last read both max health and max stamina above zero. Draw sets
  /// it back to false when bars are switched off or the player is not alive.
  /// </summary>
  internal static bool BarsReady;
  /// <summary>
  /// Becomes true when max adrenaline was read as zero or more. When the method is missing, adMax
  /// keeps its -1 sentinel, so the flag is false.
  /// </summary>
  internal static bool AdrenalineReady;

  // Stile per tema: fondo, bordo, titolo, icona, barra e grado di pericolo.
  private static readonly Dictionary<string, Theme> Themes = new()
  {
    ["base"] = new Theme(C(26, 22, 17, 0.93f), C(110, 96, 74), C(184, 154, 88), C(18, 15, 11), Txt, 0),
    ["gold"] = new Theme(C(40, 32, 18, 0.95f), C(184, 154, 88), C(200, 170, 100), C(26, 21, 14), GoldHi, 0),
    ["rest"] = new Theme(C(26, 22, 17, 0.93f), C(140, 122, 90), C(184, 154, 88), C(18, 15, 11), Txt, 0),
    ["fire"] = new Theme(C(48, 24, 14, 0.94f), C(154, 90, 52), C(190, 96, 48), C(30, 14, 8), Txt, 6),
    ["poison"] = new Theme(C(26, 36, 20, 0.94f), C(98, 128, 72), C(118, 150, 82), C(14, 22, 10), Txt, 5),
    ["smoke"] = new Theme(C(36, 35, 38, 0.94f), C(128, 126, 132), C(160, 158, 166), C(22, 22, 24), Txt, 5),
    ["cold"] = new Theme(C(22, 30, 40, 0.94f), C(106, 138, 163), C(120, 156, 186), C(12, 18, 26), Txt, 3),
    ["wet"] = new Theme(C(22, 30, 42, 0.94f), C(77, 102, 128), C(98, 130, 166), C(12, 18, 28), Txt, 1),
    ["tar"] = new Theme(C(30, 26, 20, 0.95f), C(120, 104, 82), C(150, 130, 100), C(18, 15, 11), Txt, 2),
    ["shock"] = new Theme(C(34, 28, 48, 0.94f), C(128, 112, 160), C(150, 132, 190), C(20, 16, 30), Txt, 4),
    ["spirit"] = new Theme(C(24, 36, 38, 0.94f), C(108, 150, 150), C(130, 176, 176), C(14, 22, 24), Txt, 4),
    ["discover"] = new Theme(C(22, 30, 36, 0.94f), C(96, 140, 160), C(120, 170, 190), C(12, 18, 22), C(170, 205, 220), 0),
  };
  /// <summary>
  /// Recomputed on each drawn frame. It is a field because FoodsRow and DrawBuffs must convert
  /// between screen pixels and scaled units.
  /// </summary>
  internal static float _scale = 1f;

  /// <summary>
  /// A null key or an unknown key falls back to the "base" theme, which has Danger 0. So Th("ice")
  /// returns base.
  /// </summary>
  private static Theme Th(string k) =>
    Themes.TryGetValue(k ?? "base", out var t) ? t : Themes["base"];

  // ---------------- tempo visivo

  internal static float _now, _dt, _last;
  /// <summary>
  /// Seconds a notice takes to fade to zero after its Gone time is set. Alpha uses it.
  /// </summary>
  internal const float FadeOut = 0.45f;

  internal static void Draw()
  {
    // IMGUI sends several events per frame, such as Layout and input. Drawing and advancing time
    // only on Repaint keeps _now and _dt counted once per frame.
    if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint) return;
    _now = Time.time;
    // The clamp keeps a long pause or hitch from making one big step. The ghost trail then moves
    // at most 0.2 × 0.6 = 0.12 of a bar per frame.
    _dt = Mathf.Clamp(_now - _last, 0f, 0.2f);
    _last = _now;

    // Runs after the clock update, so _last stays current while the HUD is hidden.
    if (Game.HudHidden()) return;

    // Mappa grande: prende il posto del resto.
    if (Plugin.CfgMappa.Value && Game.MapOpen())
    {
      // Layout works in a virtual space 1080 units tall. At 1440p with scale 1 this gives 1.333.
      // At 720p with scale 0.5 it gives 0.333, which is raised to the 0.4 floor.
      _scale = Mathf.Max(0.4f, Screen.height / 1080f * Mathf.Clamp(Plugin.CfgScala.Value, 0.5f, 2f));
      // The matrix and colour are restored in finally, so an exception from the map cannot leave
      // later IMGUI drawing scaled or tinted.
      var saveM = GUI.matrix; var saveC = GUI.color;
      GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));
      try { MappaGrande.Draw(Game.LocalPlayer, Screen.width / _scale, Screen.height / _scale); }
      catch (Exception e) { Plugin.Warn("mappa grande", e); }
      finally { GUI.matrix = saveM; GUI.color = saveC; }
      // The big map replaces every other section, including notices.
      return;
    }

    // Menu di gioco aperto: tutto si zittisce.
    if (Game.MenuOpen()) return;
    // An open menu or inventory dialog hides everything, notices included.
    if (Game.InventoryDialogOpen()) return;

    _scale = Mathf.Max(0.4f, Screen.height / 1080f * Mathf.Clamp(Plugin.CfgScala.Value, 0.5f, 2f));
    var save = GUI.matrix; var savec = GUI.color;
    GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));
    // W and H are in virtual units. For example, 2560×1440 at scale 1.333 becomes 1920×1080.
    float W = Screen.width / _scale, H = Screen.height / _scale;

    try
    {
      var player = Game.LocalPlayer;
      // Sections that need a live player check alive. Notices, damage numbers and the minimap do
      // not.
      bool alive = player != null && !Game.CallB(player, "IsDead");

      // top is the y where the notice row starts. The compass, the day row and the boss bar can
      // each push it down.
      float top = Mathf.Max(0f, Plugin.CfgAltezzaAvvisi.Value);
      // Bussola + ora, in testa; poi il resto scende sotto di sé (i Safe
      // restano: uno strumento rotto non spegne gli altri)
      if (Plugin.CfgBussola.Value && player != null)
      {
        float bottom = top;
        // The compass gets a y that is 6 above the configured notice height but never below 8. It
        // returns its bottom edge, and if it throws, bottom stays at top.
        try { bottom = Bussola.Draw(player, W, Mathf.Max(8f, Plugin.CfgAltezzaAvvisi.Value - 6f)); }
        catch (Exception e) { Plugin.Warn("bussola", e); }
        if (Plugin.CfgGiorno.Value)
          Safe("giorno", () => bottom = Giorno.Draw(W, bottom));
        // Notices start 8 below the lowest of these, or at the configured height if that is lower
        // down.
        top = Mathf.Max(top, bottom + 8f);
      }
      else if (Plugin.CfgGiorno.Value && player != null)
        Safe("giorno", () => { top = Mathf.Max(top, Giorno.Draw(W, 10f) + 6f); });
      // Bossi: nome e barra della vita
      if (Plugin.CfgBoss.Value && Vanilla.Bosses.Count > 0)
        top = DrawBoss(W, top) + 10f;
      if (Plugin.CfgPericolo.Value && alive) Safe("pericolo", () => Pericolo.Draw(player, W, H));
      if (Plugin.CfgNemici.Value || Plugin.CfgAmici.Value)
        if (player != null) Safe("teste", () => Teste.Draw(player));
      if (Plugin.CfgGruppo.Value && player != null && !Game.InventoryOpen())
        Safe("gruppo", () => Gruppo.Draw(player, W, H));
      if (Plugin.CfgDanni.Value)
        Danni.Draw(W, H);
      // Tick runs before Draw on every frame with a player, whether alive or not.
      if (player != null) Safe("fasce", () =>
      {
        Fasce.Tick(player);
        Fasce.Draw(W, H);
      });

      // ---- il mirino
      if (Plugin.CfgMirino.Value && alive)
      {
        try { Mirino.Draw(player, W, H); }
        catch (Exception e) { Plugin.Warn("mirino", e); }
      }

      // ---- interazione
      if (Plugin.CfgInterazione.Value && alive && !Game.InventoryOpen())
        Safe("interazione", () => Interazione.Draw(W, H));

      if (Plugin.CfgBarraRapida.Value && alive)
        Safe("barra rapida", () => Barra.Draw(player));

      if (Plugin.CfgMinimappa.Value)
        Safe("minimappa", Minimappa.Draw);

      // ---- lo zaino
      if (Plugin.CfgInventario.Value && alive)
        Safe("inventario", () => Inventario.Draw(player, W, H));

      // ---- messaggi: una riga sola, il più forte vince
      DrawNotices(W, top);

      // ---- cosa ti sta facendo effetto, e quanto manca alla fine
      if (Plugin.CfgEffetti.Value && !Game.InventoryOpen()) DrawBuffs(W);

      // ---- vite, fiato e il resto: in basso
      if (Plugin.CfgBarre.Value && alive) DrawHud(player, W, H);
      else BarsReady = false;
    }
    finally { GUI.matrix = save; GUI.color = savec; }
  }

  // Una sezione che fallisce non deve portarsi via tutto lo schermo.
  private static void Safe(string what, Action a)
  { try { a(); } catch (Exception e) { Plugin.Warn(what, e); } }

  // Il lampo quando il fiato non basta, comune alle due file di barre.
  private static void Flash(Rect r, BarSpec z, BarSpec stamina)
  {
    // Flashes only the bar that is the same object as the stamina spec, compared by reference. A
    // different bar with equal values never flashes.
    if (!ReferenceEquals(z, stamina) || !Plugin.CfgPericolo.Value || !Pericolo.StaminaFlash)
      return;
    // The outline rect is 2 units bigger on each side, so its blade height is the bar height plus
    // 4.
    Box(Grow(r, 2f), Tex.Blade(Mathf.RoundToInt(r.height + 4f), Color.clear, GoldHi, 2f));
  }

  // ---------------- fila dei messaggi

  // Tutti in una riga sola, centrati. Quelli ancora in coda si contano sotto.
  private static void DrawNotices(float W, float y)
  {
    // Keeps states whose alpha is still above 0.01, which includes those fading out after Gone was
    // set.
    var rows = new List<Card>();
    foreach (var s in Avvisi.States)
      if (Alpha(s.Born, s.Gone) > 0.01f) rows.Add(s);

    if (rows.Count > 0)
    {
      // larghezze reali, così stanno tutti e nessuno si copre
      var w = new List<float>();
      float total = 0f;
      foreach (var s in rows)
      {
        // 44 covers the icon circle and the gaps around it, and 18 is right padding. The Right
        // text adds an 8 gap plus its width. A title 100 wide with no Right text gives 162.
        float need = 44f + Measure(s.Title, 13f)
                   + (string.IsNullOrEmpty(s.Right) ? 0f : 8f + Measure(s.Right, 12f)) + 18f;
        w.Add(need);
        total += need;
      }
      // Pills are 8 apart, and x centres the whole row in W.
      total += 8f * (rows.Count - 1);
      float x = (W - total) / 2f;

      // il più pericoloso ancora attivo porta la motivazione sotto, per qualche secondo
      Card active = null;

      for (int i = 0; i < rows.Count; i++)
      {
        DrawPill(rows[i], x, y, w[i], 30f);
        // Only pills not yet leaving (Gone < 0) compete. The highest theme Danger wins, and on a
        // tie the earlier pill stays.
        if (rows[i].Gone < 0f)
          if (active == null || Th(rows[i].Theme).Danger > Th(active.Theme).Danger) active = rows[i];
        x += w[i] + 8f;
      }
      y += 34f;

      // The sub line shows for 6 seconds after Born. Its alpha stays at 1 until 5 s, then falls
      // linearly, so at 5.5 s it is 0.5.
      if (active != null && !string.IsNullOrEmpty(active.Sub) && _now - active.Born < 6f)
      {
        float a = Mathf.Clamp01(1f - (_now - active.Born - 5f));
        GUI.color = new Color(1, 1, 1, a);
        Text(new Rect(0, y, W, 16f), active.Sub, 11.5f, Dim, TextAnchor.UpperCenter, false);
        y += 16f;
      }
      // An 8-unit gap follows the pill row and its optional sub line.
      y += 8f;
    }

    // schede: medaglie per eventi e traguardi, riquadri per il resto
    foreach (var c in Avvisi.Cards)
    {
      // Cards with a negative Born are not shown yet.
      if (c.Born < 0) continue;
      // Each drawer returns its bottom edge, and the caller adds the gap: 10 after medals, 8 after
      // 360-wide centred cards.
      if (c.Kind == Kind.Event || c.Kind == Kind.Milestone) y = DrawMedal(c, W, y) + 10f;
      else y = DrawCard(c, (W - 360f) / 2f, y, 360f) + 8f;
    }

    // ---------------- raccolta: una pillola per specie, col totale ----------------

    y = DrawChips(W, y);

    // The queued count is drawn under everything else at 85% alpha.
    int queued = Avvisi.Queued();
    if (queued > 0)
    {
      GUI.color = new Color(1, 1, 1, 0.85f);
      Text(new Rect(0, y, W, 16f), "+" + queued + " in coda", 11.5f, Dim, TextAnchor.UpperCenter, false);
    }
  }

  // Il fondo sfuma quando nasce e all'uscita
  private static float Alpha(float born, float gone)
  {
    // Ease-out cubic over 0.25 s. At 0.125 s, a is 0.5, which becomes 1 − 0.5³ = 0.875.
    float a = Mathf.Clamp01((_now - born) / 0.25f);
    a = 1f - (1f - a) * (1f - a) * (1f - a);
    // A negative gone means still active. Otherwise alpha falls linearly, reaching 0 at 0.45 s
    // after gone.
    if (gone >= 0f) a *= Mathf.Clamp01(1f - (_now - gone) / FadeOut);
    return a;
  }

  private static void DrawPill(Card s, float x, float y, float w, float h)
  {
    var th = Th(s.Theme);
    float a = Alpha(s.Born, s.Gone);
    var r = new Rect(x, y, w, h);
    // Alpha travels through GUI.color. Text reads GUI.color.a and applies it to its own colours.
    GUI.color = new Color(1, 1, 1, a);

    if (s.Pulse)
    {
      // p swings between 0 and 1 at 5 rad/s, about one cycle every 1.26 s, so the halo's alpha
      // runs from 0.15 to 0.4 times a.
      float p = 0.5f + 0.5f * Mathf.Sin(_now * 5f);
      GUI.color = new Color(1, 1, 1, a * (0.15f + 0.25f * p));
      // The halo is the pill grown by 3 on each side, so its blade is 30 + 6 = 36 tall.
      Box(Grow(r, 3f), Tex.Blade(36, Fade(th.Border, 0.7f), Color.clear, 0f));
      GUI.color = new Color(1, 1, 1, a);
    }

    Box(r, Tex.Blade(30, th.Fill, th.Border, 2f));

    // cerchio con icona dentro
    var box = new Rect(r.x + 12f, r.y + 4f, 22f, 22f);
    GUI.DrawTexture(box, Tex.Circle(th.IconFill, th.Border));
    if (s.Icon != null) Sprite(Shrink(box, 3f), s.Icon);

    // The title starts 7 after the icon circle, and Right is placed 7 after the measured title
    // width.
    float tx = box.xMax + 7f;
    Text(new Rect(tx, r.y, w, h), s.Title, 13f, Txt, TextAnchor.MiddleLeft, true);
    if (!string.IsNullOrEmpty(s.Right))
      Text(new Rect(tx + Measure(s.Title, 13f) + 7f, r.y, 80f, h), s.Right, 12f, GoldHi, TextAnchor.MiddleLeft, true);

    // A negative Progress means no bar. Otherwise a 2-unit line runs along the bottom, inset 14 on
    // each side, with width (w − 28) × progress.
    if (s.Progress >= 0f)
    {
      float bw = (w - 28f) * Mathf.Clamp01(s.Progress);
      GUI.DrawTexture(new Rect(r.x + 14f, r.yMax - 4f, bw, 2f), Tex.Solid(th.Bar));
    }
  }

  // ---------------- medaglie e schede

  // Medaglia: anello di progresso, titolo sotto, descrizione minore
  private static float DrawMedal(Card c, float W, float y)
  {
    float a = Alpha(c.Born, c.Gone);
    // Returns y − 10 so that the caller's + 10 leaves y where it was.
    if (a <= 0.01f) return y - 10f;
    bool imp = c.Kind == Kind.Milestone;
    float d = imp ? 84f : 72f;
    // The medal slides down from −12 to 0 over the first 0.25 s, linearly.
    float off = (1f - Mathf.Clamp01((_now - c.Born) / 0.25f)) * -12f;
    var r = new Rect((W - d) / 2f, y + off, d, d);
    GUI.color = new Color(1, 1, 1, a);

    if (imp)
    {
      // The milestone glow pulses at 4 rad/s, with alpha between 0.25 and 0.5 times a.
      float p = 0.5f + 0.5f * Mathf.Sin(_now * 4f);
      GUI.color = new Color(1, 1, 1, a * (0.25f + 0.25f * p));
      GUI.DrawTexture(Grow(r, 8f), Tex.Circle(Fade(Gold, 0.5f), Color.clear));
      GUI.color = new Color(1, 1, 1, a);
    }

    GUI.DrawTexture(Grow(r, 4f), Tex.Circle(C(26, 21, 15), IronLine));
    // A negative Progress draws a full ring.
    GUI.DrawTexture(r, Tex.Ring(c.Progress >= 0f ? c.Progress : 1f, imp ? GoldHi : Gold, C(51, 44, 34), 6f));
    var inner = Shrink(r, 7f);
    GUI.DrawTexture(inner, Tex.Circle(C(30, 25, 18), IronLine));

    if (c.Icon != null)
    {
      Sprite(Shrink(inner, inner.width * 0.2f), c.Icon);
    }
    var tag = c.Right ?? "";
    // The tag chip is at least 26 wide, or the text width plus 14. It overlaps the bottom of the
    // medal by 9.
    var chip = new Rect(r.center.x - Mathf.Max(26f, Measure(tag, 13f) + 14f) / 2f, r.yMax - 9f,
                        Mathf.Max(26f, Measure(tag, 13f) + 14f), 19f);
    Box(chip, Tex.Rounded(4, C(26, 21, 15, 0.98f), Gold, 1.5f));
    Text(chip, tag, 13f, GoldHi, TextAnchor.MiddleCenter, true);

    float y2 = chip.yMax + 3f;
    string t = c.Title.ToUpperInvariant();
    Text(new Rect(0, y2, W, 18f), Spaced(t, 1), 12.5f, GoldHi, TextAnchor.UpperCenter, true);
    if (!string.IsNullOrEmpty(c.Sub))
      Text(new Rect(0, y2 + 17f, W, 15f), c.Sub, 11f, Dim, TextAnchor.UpperCenter, false);

    // Subtracting off makes the returned y independent of the slide, so the content below does not
    // bounce.
    return y2 + (string.IsNullOrEmpty(c.Sub) ? 18f : 32f) - off;
  }

  // Riquadro: icona, titolo, descrizione e valore a destra.
  private static float DrawCard(Card c, float x, float y, float w)
  {
    float a = Alpha(c.Born, c.Gone);
    // Returns y − 8 so that the caller's + 8 leaves y unchanged.
    if (a <= 0.01f) return y - 8f;
    var th = Th(c.Theme);
    bool sub = !string.IsNullOrEmpty(c.Sub);
    float h = sub ? 50f : 40f;
    float off = (1f - Mathf.Clamp01((_now - c.Born) / 0.25f)) * -12f;
    var r = new Rect(x, y + off, w, h);
    GUI.color = new Color(1, 1, 1, a);
    Box(r, Tex.Rounded(6, th.Fill, th.Border, 1.5f));

    // The icon is a square h − 14 wide, which is 36 with a sub line and 26 without.
    float iw = h - 14f;
    var box = new Rect(r.x + 8f, r.y + 7f, iw, iw);
    GUI.DrawTexture(box, Tex.Circle(th.IconFill, th.Border));
    if (c.Icon != null) Sprite(Shrink(box, 5f), c.Icon);

    // The 44-wide right column is reserved only when there is Right text.
    float right = string.IsNullOrEmpty(c.Right) ? 0f : 44f;
    float tx = box.xMax + 10f;
    float tw = r.xMax - tx - 10f - right;
    Text(new Rect(tx, r.y + (sub ? 6f : 0f), tw, sub ? 20f : h), c.Title,
      14f, th.Title, sub ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, true);
    if (sub)
      Text(new Rect(tx, r.y + 26f, tw, 16f), c.Sub, 11.5f, Dim, TextAnchor.UpperLeft, false);
    if (right > 0f)
      Text(new Rect(r.xMax - right - 8f, r.y, right, h), c.Right, 13f, GoldHi, TextAnchor.MiddleRight, true);
    // Equals y + h, so the slide does not move the content below.
    return r.y + h - off;
  }

  // ---------------- raccolte

  // Una pillola per specie, e quella appena cresciuta ha il bordo d'oro.
  private static float DrawChips(float W, float y)
  {
    if (Avvisi.Chips.Count == 0) return y;

    // pillole larghe quanto il testo, a righe di al più 560
    var w = new List<float>();
    foreach (var c in Avvisi.Chips)
      w.Add(42f + Measure(c.Name, 13f) + 6f + Measure("×" + c.Count, 13f) + 18f);

    int i = 0;
    float yy = y;
    while (i < Avvisi.Chips.Count)
    {
      float total = 0f;
      int j = i;
      // Greedy packing: the first chip in a row is always taken, even if it is wider than 560.
      // With widths 200, 200 and 200, two chips fit (406), and adding the third would make 612, so
      // it starts a new row.
      while (j < Avvisi.Chips.Count && (j == i || total + 6f + w[j] <= 560f))
      { total += (j > i ? 6f : 0f) + w[j]; j++; }
      float x = (W - total) / 2f;

      for (int k = i; k < j; k++)
      {
        var m = Avvisi.Chips[k];
        // Once more than CfgDurata seconds have passed since Last, the fade is timed from Last +
        // CfgDurata. The chip is not removed here.
        float gone = _now - m.Last > Plugin.CfgDurata.Value ? m.Last + Plugin.CfgDurata.Value : -1f;
        GUI.color = new Color(1, 1, 1, Alpha(m.Born, gone));

        var r = new Rect(x, yy, w[k], 28f);
        // The border stays gold for 0.6 s after the count grows.
        bool hot = _now - m.Last < 0.6f;
        Box(r, Tex.Blade(28, Iron, hot ? Gold : IronLine, 1.5f));

        var icon = new Rect(r.x + 12f, r.y + 3f, 22f, 22f);
        if (m.Icon != null) Sprite(icon, m.Icon);

        float tw = Measure(m.Name, 13f);
        Text(new Rect(icon.xMax + 8f, r.y, tw + 4, 28f), m.Name, 13f, Txt, TextAnchor.MiddleLeft, false);
        Text(new Rect(icon.xMax + 8f + tw + 6f, r.y, 60f, 28f), "×" + m.Count, 13f, GoldHi, TextAnchor.MiddleLeft, true);
        x += w[k] + 6f;
      }

      // Rows are 34 apart: a 28-tall pill plus a 6 gap.
      yy += 34f;
      i = j;
    }
    return yy + 2f;
  }

  // ---------------- icone degli effetti: cosa ti sta facendo effetto, e quanto manca

  // Una fila di icone rotonde nell'angolo, ciascuna col proprio conto alla rovescia.
  internal static bool BuffsReady;
  /// <summary>
  /// Sets BuffsReady whenever it runs, even when the list is empty.
  /// </summary>
  private static void DrawBuffs(float W)
  {
    BuffsReady = true;
    var list = Avvisi.Buffs;
    if (list.Count == 0) return;

    // di fianco alla minimappa, non sotto
    float rightEdge = W - Mathf.Max(0f, Plugin.CfgMargineEffetti.Value);
    float miniL = Game.MinimapLeft();
    // The minimap edge is given in screen pixels, so it is divided by _scale and kept 22 units to
    // its left.
    if (miniL > 0f) rightEdge = Mathf.Min(rightEdge, miniL / _scale - 22f);
    // Each buff takes a 64-wide column with the icon at x0 + 13. Columns step 68 to the left,
    // starting from the right edge.
    float x0 = rightEdge - 64f;
    float y0 = 16f;
    GUI.color = Color.white;   // le icone arrivano in bianco pieno, non a intensità del fondo

    // Shows at most 10 buffs, with the first one rightmost.
    for (int i = 0; i < list.Count && i < 10; i++)
    {
      var b = list[i];
      var ic = new Rect(x0 + 13f, y0, 38f, 38f);

      GUI.DrawTexture(Grow(ic, 2f), Tex.Circle(C(26, 21, 15), IronLine));
      // l'anello: quanto resta dell'effetto
      GUI.DrawTexture(ic, Tex.Ring(b.Total > 0f ? Mathf.Clamp01(b.Left / b.Total) : 1f,
        Gold, C(51, 44, 34), 5f));

      // dentro, sopra l'anello: la medaglietta scura e l'icona sopra
      var core = Shrink(ic, 4f);
      GUI.DrawTexture(core, Tex.Circle(C(18, 15, 11), Color.clear));
      if (b.Icon != null) Sprite(Shrink(core, 4f), b.Icon);

      // il riposo mostra anche il grado di comfort
      if (Plugin.CfgComfort.Value && b.Key != null &&
          (b.Key.IndexOf("Rested", StringComparison.OrdinalIgnoreCase) >= 0 ||
           b.Key.IndexOf("Resting", StringComparison.OrdinalIgnoreCase) >= 0))
      {
        var player = Game.LocalPlayer;
        var cl = player != null ? Game.Get(player, "m_comfortLevel") : null;
        if (cl != null)
        {
          var badge = new Rect(ic.xMax - 12f, ic.yMax - 12f, 18f, 18f);
          GUI.DrawTexture(badge, Tex.Circle(C(26, 21, 15), Gold));
          Text(badge, Convert.ToInt32(cl).ToString(), 10.5f, GoldHi, TextAnchor.MiddleCenter, true);
        }
      }

      float ty = ic.yMax + 3f;
      foreach (var ln in TwoLines(b.Name ?? "", 74f, 10.5f))
      {
        Text(new Rect(x0 - 6f, ty, 76f, 14f), ln, 10.5f, Dim, TextAnchor.UpperCenter, true);
        ty += 12f;
      }
      if (b.Total > 0f)
        Text(new Rect(x0 - 6f, ty + 1f, 76f, 14f), ShortTime(b.Left), 10.5f, GoldHi, TextAnchor.UpperCenter, true);

      x0 -= 68f;
    }
  }

  // A capo sullo spazio più vicino al centro, se il nome non sta.
  private static readonly string[] _one = new string[1];
  /// <summary>
  /// Returns the shared _one array when the text fits, so a caller must finish with it before
  /// calling again. Otherwise it splits at the space nearest the middle. For "Well Rested" (length
  /// 11, mid 5), the space at 4 gives "Well" and "Rested". With no space, it returns one line even
  /// if too wide.
  /// </summary>
  private static string[] TwoLines(string s, float maxW, float size)
  {
    if (Measure(s, size) <= maxW) { _one[0] = s; return _one; }
    int mid = s.Length / 2, sp = -1;
    for (int i = 0; i < s.Length; i++)
      if (s[i] == ' ' && (sp < 0 || Mathf.Abs(i - mid) < Mathf.Abs(sp - mid))) sp = i;
    if (sp < 0) { _one[0] = s; return _one; }
    return new[] { s.Substring(0, sp), s.Substring(sp + 1) };
  }
  private static string ShortTime(float s)
  {
    // From 60 s up, the time is rounded up to minutes, so 61 shows as 2m. Below that it is whole
    // seconds rounded up, so 59.2 shows as 60s, and negatives show as 0s.
    if (s >= 60f) return Mathf.CeilToInt(s / 60f) + "m";
    return Mathf.CeilToInt(Mathf.Max(0f, s)) + "s";
  }

  // ---------------- boss: nome in alto, barra a tacche del dieci per cento

  private static float DrawBoss(float W, float y)
  {
    var b = Vanilla.Bosses[0];
    string name = Game.Localize(Game.Call(b, "GetHoverName") as string ?? "");
    // The fallback of 1 passed to CallF and the clamp keep hp between 0 and 1.
    float hp = Mathf.Clamp01(Game.CallF(b, "GetHealthPercentage", 1f));

    // The bar is at most 560 wide, or 60% of W if that is narrower.
    float bw = Mathf.Min(560f, W * 0.6f);
    float x0 = (W - bw) / 2f;
    GUI.color = Color.white;
    Text(new Rect(0, y, W, 22f), Spaced(name.ToUpperInvariant(), 1), 15f, GoldHi, TextAnchor.UpperCenter, true);
    var r = new Rect(x0, y + 24f, bw, 16f);
    // The ghost is keyed by the boss object itself. The label rounds up, so 0.421 shows as 43%.
    BladeBar(r, hp, Ghost(b, hp), C(158, 59, 49), C(94, 26, 18), Mathf.CeilToInt(hp * 100f) + "%");
    return r.yMax;
  }

  // Il fantasma: resta fermo mezzo secondo, poi arretra piano.
  private static readonly Dictionary<object, float> _ghost = new Dictionary<object, float>();
  private static readonly Dictionary<object, float> _ghostHold = new Dictionary<object, float>();
  /// <summary>
  /// Gives the trailing value for a key. A new key or a rising value snaps to the value and
  /// restarts the hold. A falling value stays put for 0.5 s after the last snap, then moves toward
  /// the value at 0.6 per second. A drop from 1.0 to 0.7 holds for 0.5 s, then takes 0.5 s more to
  /// reach 0.7.
  /// </summary>
  internal static float Ghost(object key, float value)
  {
    if (!_ghost.TryGetValue(key, out float shown) || value >= shown)
    {
      _ghost[key] = value;
      _ghostHold[key] = _now;
      return value;
    }
    if (!_ghostHold.TryGetValue(key, out float held)) held = _now;
    if (_now - held > 0.5f)
      shown = Mathf.MoveTowards(shown, value, _dt * 0.6f);
    _ghost[key] = shown;
    return shown;
  }

  // ---------------- barre: oro battuto sul ferro — vita, fiato, cibi

  // Chiavi del fantasma per le barre del giocatore.
  const string KHealth = "hp";
  const string KStamina = "st";
  const string KEitr = "ei";

  private static void DrawHud(object p, float W, float H)
  {
    float hp = Game.CallF(p, "GetHealth");
    float hpMax = Game.CallF(p, "GetMaxHealth");
    float st = Game.CallF(p, "GetStamina");
    float stMax = Game.CallF(p, "GetMaxStamina");
    float eit = Game.CallF(p, "GetEitr");
    float eitMax = Game.CallF(p, "GetMaxEitr");
    float ad = -1, adMax = -1;
    // L'adrenalina non c'è su versioni vecchie: si legge solo se il metodo esiste.
    if (Game.Method(p.GetType(), "GetMaxAdrenaline") != null)
    {
      ad = Game.CallF(p, "GetAdrenaline");
      adMax = Game.CallF(p, "GetMaxAdrenaline");
    }
    // Without positive max health and max stamina nothing is drawn, but both flags are updated
    // first.
    BarsReady = hpMax > 0f && stMax > 0f;
    AdrenalineReady = adMax >= 0f;
    if (!BarsReady) return;

    var foods = Foods(p);
    GuardianPower(p, out var gp, out var cd);
    float load = -1, loadMax = -1;
    var inv = Game.Call(p, "GetInventory");
    // load and loadMax stay at −1 when there is no inventory, and the weight bar appears only when
    // loadMax is positive.
    if (inv != null) { load = Game.CallF(inv, "GetTotalWeight", -1f); loadMax = Game.CallF(p, "GetMaxCarryWeight", -1f); }

    // Health always shows numbers. Eitr, adrenaline and stamina show them only when CfgNumeri is
    // on.
    bool nums = Plugin.CfgNumeri.Value;
    var hB = new BarSpec(hp / hpMax, Ghost(KHealth, hp / hpMax),
      C(158, 59, 49), C(94, 26, 18), Mathf.CeilToInt(hp) + " / " + Mathf.CeilToInt(hpMax));
    var eB = eitMax > 0 ? new BarSpec(eit / eitMax, Ghost(KEitr, eit / eitMax),
      C(122, 90, 160), C(62, 39, 102), nums ? Mathf.CeilToInt(eit) + " / " + Mathf.CeilToInt(eitMax) : null) : null;
    // A ghost of −1 never exceeds the value, so BladeBar draws no trail for adrenaline or weight.
    var aB = adMax > 0 ? new BarSpec(ad / adMax, -1f,
      C(176, 110, 64), C(110, 60, 30), nums ? Mathf.CeilToInt(ad) + " / " + Mathf.CeilToInt(adMax) : null) : null;
    var sB = new BarSpec(st / stMax, Ghost(KStamina, st / stMax),
      C(184, 154, 88), C(118, 96, 44), nums ? Mathf.CeilToInt(st) + " / " + Mathf.CeilToInt(stMax) : null);
    BarSpec wB = null;
    if (loadMax > 0)
    {
      // Over the carry limit the bar turns red, and its fill is clamped at full.
      bool over = load > loadMax;
      wB = new BarSpec(Mathf.Clamp01(load / loadMax), -1f,
        over ? C(158, 59, 49) : C(124, 128, 100), over ? C(94, 26, 18) : C(74, 77, 56),
        "Peso " + Mathf.CeilToInt(load) + " / " + Mathf.CeilToInt(loadMax));
    }

    GUI.color = Color.white;

    // in costruzione le barre si dividono ai lati del centro. Fuori da lì
    // stanno tutte al centro, sotto i cibi.
    if (Game.BuildMode()) { DrawBuildSplit(W, H, foods, gp, cd, hB, eB, aB, sB, wB); return; }

    // The bar width is clamped between 240 and 900.
    float wBar = Mathf.Clamp(Plugin.CfgLarghezzaBarre.Value, 240f, 900f);
    var list = new List<BarSpec> { hB, eB, aB, sB, wB };
    list.RemoveAll(z => z == null);
    // 66 for the food row, 16 per bar and 6 between bars. With 4 bars that is 66 + 64 + 18 = 148,
    // and bars step by 22.
    float height = 66f + list.Count * 16f + (list.Count - 1) * 6f;
    float cx = (W - wBar) / 2f;
    float rowY = H - Mathf.Max(0f, Plugin.CfgMargineBarre.Value) - height;
    float cibiW = FoodsRowWidth(foods, gp, 1f);
    // The food row is centred over the bars.
    FoodsRow(cx + (wBar - cibiW) / 2f, rowY, foods, gp, cd, 1f);
    rowY += 66f;
    foreach (var b in list)
    {
      var r = new Rect(cx, rowY, wBar, 16f);
      BladeBar(r, b.Value, b.Ghost, b.Top, b.Bottom, b.Label);
      Flash(r, b, sB);
      rowY += 22f;
    }
  }

  // a sinistra vita, eitr e adrenalina con i cibi sopra; a destra fiato e peso.
  private static void DrawBuildSplit(float W, float H, List<Food> foods, object gp, float cd,
                                     BarSpec hp, BarSpec ei, BarSpec ad, BarSpec stamina, BarSpec wt)
  {
    float barW = 280f;
    // The reserve keeps both columns this far from the centre, with each config term clamped to 0
    // or more.
    float reserve = Mathf.Max(0f, Plugin.CfgMetaRiquadro.Value)
                  + Mathf.Max(0f, Plugin.CfgDistanzaRiquadro.Value);
    float cx = W / 2f;
    float left = cx - reserve - barW, right = cx + reserve;

    var lefts = new List<BarSpec> { hp, ei, ad };
    lefts.RemoveAll(z => z == null);
    var rights = new List<BarSpec> { stamina, wt };
    rights.RemoveAll(z => z == null);
    // Rows are 14 tall with 6 between them, so the taller column ends exactly at the build margin.
    int rows = Math.Max(lefts.Count, rights.Count);
    float rowY = H - Mathf.Max(0f, Plugin.CfgMargineCostruzione.Value) - rows * 14f - (rows - 1) * 6f;

    float cibiW = FoodsRowWidth(foods, gp, 0.82f);
    // At scale 0.82, the food row is right-aligned with the end of the left column and placed 44 ×
    // 0.82 + 20 ≈ 56 above the bars.
    FoodsRow(left + barW - cibiW, rowY - 44f * 0.82f - 20f, foods, gp, cd, 0.82f);

    float y = rowY;
    foreach (var b in lefts)
    {
      BladeBar(new Rect(left, y, barW, 14f), b.Value, b.Ghost, b.Top, b.Bottom, b.Label);
      y += 20f;
    }
    y = rowY;
    foreach (var b in rights)
    {
      var r = new Rect(right, y, barW, 14f);
      BladeBar(r, b.Value, b.Ghost, b.Top, b.Bottom, b.Label);
      Flash(r, b, stamina);
      y += 20f;
    }
  }

  // Larghezza della fila dei cibi e del potere.
  private static float FoodsRowWidth(List<Food> foods, object gpSe, float k)
  {
    // Shows between 3 and 5 slots: empty circles fill up to 3, and foods past 5 are not drawn. The
    // power adds 58. For example, 3 slots plus the power give 132 + 20 + 58 = 210.
    int n = Math.Max(3, Math.Min(5, foods.Count));
    return (n * 44f + (n - 1) * 10f + (gpSe != null ? 4f + 42f + 12f : 0f)) * k;
  }

  private static void FoodsRow(float x, float y, List<Food> foods, object gpSe, float cd, float k)
  {
    int n = Math.Max(3, Math.Min(5, foods.Count));
    // Circles are 42 × k across, with a step of 54 × k between them.
    float d = 42f * k, step = 54f * k;
    float ix = x;
    for (int i = 0; i < n; i++)
    {
      var r = new Rect(ix, y, d, d);
      GUI.DrawTexture(Grow(r, 2f), Tex.Circle(C(26, 21, 15), C(90, 77, 58)));
      if (i < foods.Count)
      {
        var f = foods[i];
        // Below 15% remaining, the ring turns red and the icon's alpha swings between 0.2 and 1.
        bool low = f.Fraction < 0.15f;
        GUI.DrawTexture(r, Tex.Ring(f.Fraction, low ? C(170, 70, 50) : C(176, 112, 70), C(43, 36, 26), 5f));
        GUI.DrawTexture(Shrink(r, 5f * k), Tex.Circle(C(18, 15, 10), Color.clear));
        GUI.color = new Color(1, 1, 1, low ? 0.6f + 0.4f * Mathf.Sin(_now * 5f) : 1f);
        if (f.Icon != null) Sprite(Shrink(r, 10f * k), f.Icon);
        GUI.color = Color.white;
        Text(new Rect(r.x - 10f, r.yMax + 2f, r.width + 20f, 14f), Minutes(f.Left), 10.5f,
          low ? C(220, 120, 100) : Dim, TextAnchor.UpperCenter, false);
      }
      else GUI.DrawTexture(Shrink(r, 3f), Tex.Circle(C(18, 15, 10), Color.clear));
      ix += step;
    }

    if (gpSe != null)
    {
      ix += 4f * k;
      float se = 30f * k;
      var sr = new Rect(ix + 7f * k, y + (d - se) / 2f, se, se);
      // The full cooldown comes from m_cooldown on the power object, and the power counts as ready
      // at 0.05 s or less.
      float maxCd = Game.Num(Game.Get(gpSe, "m_cooldown"), 0f);
      bool ready = cd <= 0.05f;
      var save = GUI.matrix;
      // RotateAroundPivot works after the scale matrix, so the pivot is multiplied by _scale. The
      // matrix is restored before the icon and text, so they are drawn upright.
      GUIUtility.RotateAroundPivot(45f, new Vector2(sr.center.x * _scale, sr.center.y * _scale));
      Box(sr, Tex.Rounded(3, C(18, 15, 10, 0.98f), ready ? Gold : IronLine, 2f));
      if (!ready && maxCd > 0f)
      {
        var cdr = Shrink(sr, 2f);
        // The shade covers a share of the frame equal to the remaining cooldown over the full
        // cooldown.
        cdr.height *= Mathf.Clamp01(cd / maxCd);
        GUI.DrawTexture(cdr, Tex.Solid(C(0, 0, 0, 0.55f)));
      }
      GUI.matrix = save;
      if (Game.Get(gpSe, "m_icon") is Sprite icon) Sprite(Shrink(sr, 4f * k), icon);
      // Shows "pronto" when ready, otherwise the remaining cooldown in minutes.
      Text(new Rect(sr.center.x - 42f, y + d + 2f, 84f, 14f),
        ready ? "pronto" : Minutes(cd), 10.5f, ready ? GoldHi : Dim, TextAnchor.UpperCenter, false);
    }
  }

  // Una barra nella forma della fascia: capo angolato, oro battuto che diventa ferro
  internal static void BladeBar(Rect r, float value, float ghost, Color top, Color bottom, string label = null)
  {
    Box(r, Tex.Blade(Mathf.RoundToInt(r.height), Track, IronLine, 2f));
    // The fill area is inset 2 on each side of the track blade.
    var inner = new Rect(r.x + 2f, r.y + 2f, r.width - 4f, r.height - 4f);
    int ch = Mathf.RoundToInt(inner.height);
    // fantasma: gocce di danno schiarite che precedono il metallo
    if (ghost > value + 0.002f)
      FillBlade(inner, ghost, Tex.Blade(ch, C(255, 255, 255, 0.28f), Color.clear, 0f));
    // The fill's base colour is 35% of the way from top toward bottom, with top used as its edge.
    FillBlade(inner, value, Tex.Blade(ch, Color.Lerp(top, bottom, 0.35f), top, 1f));
    var seg = Tex.Solid(C(0, 0, 0, 0.35f));
    // Nine 1-unit ticks mark every 10%.
    for (int i = 1; i < 10; i++)
      GUI.DrawTexture(new Rect(inner.x + inner.width * i / 10f, inner.y + 1f, 1f, inner.height - 2f), seg);
    if (!string.IsNullOrEmpty(label))
      Text(r, label, 11.5f, Color.white, TextAnchor.MiddleCenter, true);
  }

  // Metallo su vuoto: se la parte piena è troppo corta resta una striscia sottile.
  private static void FillBlade(Rect r, float v, GUIStyle st)
  {
    // Under 2 units of fill nothing is drawn. Below 0.9 × height the angled blade does not fit, so
    // a strip 60% as tall, starting 20% down, is drawn with the style's background texture. With a
    // height of 12 the cut is 10.8, so a fill 8 wide becomes a strip.
    v = Mathf.Clamp01(v);
    float w = r.width * v;
    if (w < 2f) return;
    float cut = r.height * 0.9f;
    if (w < cut)
    {
      GUI.DrawTexture(new Rect(r.x + 2f, r.y + r.height * 0.2f, w - 2f, r.height * 0.6f), st.normal.background);
      return;
    }
    Box(new Rect(r.x, r.y, w, r.height), st);
  }

  /// <summary>
  /// A Ghost of −1 means no trail, and a null Label draws no text.
  /// </summary>
  private sealed class BarSpec
  {
    public float Value, Ghost;
    public Color Top, Bottom;
    public string Label;

    public BarSpec(float v, float g, Color t, Color b, string l)
    { Value = v; Ghost = g; Top = t; Bottom = b; Label = l; }
  }

  // Cibi attivi dal vivo: icona, quota rimasta sull'anello, tempo sotto.
  private sealed class Food
  {
    public Sprite Icon;   // null se il cibo non ha immagine
    public float Fraction;   // quota di tempo rimasta su 1
    public float Left;  // secondi rimasti
  }

  /// <summary>
  /// Builds one entry per food, with Fraction = time left ÷ burn time, clamped. Fraction is 1 when
  /// the burn time is 0 or unreadable. An exception stops the loop and returns the foods collected
  /// so far.
  /// </summary>
  private static List<Food> Foods(object p)
  {
    var list = new List<Food>();
    try
    {
      var foods = Game.Enumerate(Game.Call(p, "GetFoods"));
      foreach (var f in foods)
      {
        var item = Game.Get(f, "m_item");
        float left = Game.Num(Game.Get(f, "m_time"), 0f);
        float burn = Game.Num(Game.Get(Game.Get(item, "m_shared"), "m_foodBurnTime"), 0f);
        Sprite icon = item != null ? Game.Call(item, "GetIcon") as Sprite : null;
        list.Add(new Food
        {
          Icon = icon,
          Left = left,
          Fraction = burn > 0f ? Mathf.Clamp01(left / burn) : 1f,
        });
      }
    }
    catch (Exception e) { Plugin.Warn("cibi", e); }
    return list;
  }

  private static void GuardianPower(object p, out object se, out float cooldown)
  {
    se = null; cooldown = 0f;
    try
    {
      // Looks up a two-parameter method. MethodInfo.Invoke copies out arguments back into args, so
      // the power object and cooldown are read from args after the call.
      var m = Game.Method(p.GetType(), "GetGuardianPowerHUD", 2);
      if (m == null) return;
      var args = new object[] { null, 0f };
      m.Invoke(p, args);
      se = args[0];
      cooldown = Game.Num(args[1], 0f);
    }
    catch (Exception e) { Plugin.Warn("potere", e); }
  }

  /// <summary>
  /// 0 or less shows "0 min", and under 60 shows "&lt;1 min". Otherwise minutes are rounded up, so
  /// 61 s shows "2 min".
  /// </summary>
  private static string Minutes(float s) =>
    s < 60f ? (s > 0f ? "<1 min" : "0 min") : Mathf.CeilToInt(s / 60f) + " min";

  // ---------------- utility di disegno

  internal static void Box(Rect r, GUIStyle st) => st.Draw(r, false, false, false, false);

  // Uno sprite nel riquadro, in proporzione e centrato.
  internal static void Sprite(Rect r, Sprite s)
  {
    // Uses textureRect so that sprites packed in an atlas show only their own region. The UV rect
    // is normalised to 0–1.
    var tex = s.texture;
    if (tex == null) return;
    var tr = s.textureRect;
    var uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
    // Fits the sprite by aspect ratio and centres it. A 64×32 sprite in a 22×22 rect becomes
    // 22×11, placed 5.5 down.
    float aspect = tr.width / Mathf.Max(1f, tr.height);
    if (aspect > 1f)
    {
      float h = r.height / aspect;
      r = new Rect(r.x, r.y + (r.height - h) / 2f, r.width, h);
    }
    else if (aspect < 1f)
    {
      float w = r.width * aspect;
      r = new Rect(r.x + (r.width - w) / 2f, r.y, w, r.height);
    }
    GUI.DrawTextureWithTexCoords(r, tex, uv);
  }

  internal static Rect Grow(Rect r, float d) => new Rect(r.x - d, r.y - d, r.width + 2 * d, r.height + 2 * d);
  /// <summary>
  /// A negative grow, so Shrink(r, 3) takes 3 off each side.
  /// </summary>
  internal static Rect Shrink(Rect r, float d) => Grow(r, -d);
  private static Color Fade(Color c, float a) => new Color(c.r, c.g, c.b, c.a * a);
  /// <summary>
  /// Puts the given number of spaces between characters, so "BOSS" with 1 becomes "B O S S".
  /// </summary>
  private static string Spaced(string s, int spaces)
  {
    var b = new StringBuilder();
    foreach (char c in s) { if (b.Length > 0) b.Append(' ', spaces); b.Append(c); }
    return b.ToString();
  }

  // Font di gioco: vanilla se si riesce a prenderlo, altrimenti lo stile di GUI predefinito
  private static Font _font;
  /// <summary>
  /// The search runs only once, even if it finds no font.
  /// </summary>
  private static bool _fontSearched;
  private static readonly Dictionary<int, GUIStyle> _styles = new Dictionary<int, GUIStyle>();
  internal static GUIStyle Style(float size, bool bold, TextAnchor anchor)
  {
    if (!_fontSearched)
    {
      _fontSearched = true;
      // si cerca Averia bold e, se manca, un'altra Averia.
      try
      {
        foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
        {
          if (f == null) continue;
          // A bold-name match takes that font and ends the search. Otherwise the first partial
          // match found is kept.
          if (f.name.IndexOf("AveriaSerifLibre-Bold", StringComparison.OrdinalIgnoreCase) >= 0)
          { _font = f; break; }
          if (_font == null && f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
            _font = f;
        }
      }
      catch { _font = null; }
    }
    // Key = size×10 rounded, times 100, plus 10 for bold, plus the anchor (0–8). Size 12.5, bold,
    // MiddleLeft (3) gives 12513.
    int key = Mathf.RoundToInt(size * 10) * 100 + (bold ? 10 : 0) + (int)anchor;
    if (!_styles.TryGetValue(key, out var st))
    {
      st = new GUIStyle();
      if (_font != null) st.font = _font;
      st.fontSize = Mathf.RoundToInt(size);
      // FontStyle.Bold is used only when no game font was found; otherwise the weight comes from
      // the font itself.
      st.fontStyle = bold && _font == null ? FontStyle.Bold : FontStyle.Normal;
      st.alignment = anchor;
      st.wordWrap = false;
      st.clipping = TextClipping.Overflow;
      st.richText = false;
      _styles[key] = st;
    }
    return st;
  }
  internal static float Measure(string s, float size) =>
    string.IsNullOrEmpty(s) ? 0f : Style(size, true, TextAnchor.MiddleLeft).CalcSize(new GUIContent(s)).x;

  // Testo col contorno, per quando l'oro finisce sull'oro. Niente ombre soffici.
  internal static void TextOutline(Rect r, string s, float size, Color c, TextAnchor anchor)
  {
    if (string.IsNullOrEmpty(s)) return;
    // Styles are shared through the cache, so textColor is set right before every Label call.
    var st = Style(size, true, anchor);
    float a = GUI.color.a;
    Color save = GUI.color;
    GUI.color = Color.white;
    st.normal.textColor = new Color(0, 0, 0, 0.85f * a);
    // Draws eight neighbours 1.2 units out, then a softer shadow at (1.5, 2), then the text
    // itself. The GUI.color alpha is folded into each colour, and GUI.color is restored
    // afterwards.
    for (int dx = -1; dx <= 1; dx++)
      for (int dy = -1; dy <= 1; dy++)
        if (dx != 0 || dy != 0)
          GUI.Label(new Rect(r.x + dx * 1.2f, r.y + dy * 1.2f, r.width, r.height), s, st);
    st.normal.textColor = new Color(0, 0, 0, 0.5f * a);
    GUI.Label(new Rect(r.x + 1.5f, r.y + 2f, r.width, r.height), s, st);
    st.normal.textColor = new Color(c.r, c.g, c.b, c.a * a);
    GUI.Label(r, s, st);
    GUI.color = save;
  }

  internal static void Text(Rect r, string s, float size, Color c, TextAnchor anchor, bool bold = false)
  {
    if (string.IsNullOrEmpty(s)) return;
    var st = Style(size, bold, anchor);
    // Il colore passa da st.normal.textColor, non da GUI.color: l'alfa di GUI.color
    // si applica a mano, a ombra e testo.
    float a = GUI.color.a;
    Color save = GUI.color;
    GUI.color = Color.white;
    st.normal.textColor = new Color(0f, 0f, 0f, 0.8f * a);
    // A single shadow, 1 unit down and right, at 80% black times the current alpha.
    GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), s, st);
    st.normal.textColor = new Color(c.r, c.g, c.b, c.a * a);
    GUI.Label(r, s, st);
    GUI.color = save;
  }
}
