/*
 * Checks status effects on the player. Burning and poison become pills in the notice column, with
 * time, damage and a tip; other effects become medallions at the top right. Effects are added
 * straight to the shared player's list with the Effect helper, and each test removes them in its
 * finally block.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class StateTests
{
    /// <summary>
    /// The effect is named as a Unity clone of the prefab, with (Clone) appended, and added to the
    /// local player's list; the caller must remove it.
    /// </summary>
    static StatusEffect Effect(string prefab, string name, float ttl, float time, float damage = 0f)
    {
        var se = new StatusEffect { name = prefab + "(Clone)", m_name = name, m_ttl = ttl, m_time = time, m_damageLeft = damage };
        World.Me.m_seman.m_statusEffects.Add(se);
        return se;
    }

    [Fact]
    public void I7_BurningIsAPillWithTimeDamageAndTip()
    {
        World.Quiet();
        // Ten seconds long with two passed leaves "8 s", and 12.4 damage left shows as -13,
        // rounded up.
        var se = Effect("Burning", "$se_burning", 10f, 2f, 12.4f);
        try
        {
            World.Message("$se_burning_start");
            Frame.RunFor(0.4f);
            Assert.Contains("In fiamme!", World.Texts);
            Assert.Contains("8 s", World.Texts);
            Assert.Contains("-13 vita in tutto · allontanati dal fuoco o buttati in acqua", World.Texts);
            Assert.Empty(MessageHud.instance.Shown);
            Assert.DoesNotContain("$se_burning_start", World.Texts);
            // The progress line under the pill: 80% of the pill's inner width.
            var pill = World.Text("In fiamme!").Rect;
            // A texture two pixels high, drawn at a y between the pill text's y and 30 px past it,
            // is taken as the progress line.
            Assert.Contains(Frame.Drawn, d => d.Texture != null && d.Rect.height == 2f && d.Rect.y > pill.y && d.Rect.y < pill.y + 30f);

            // With tips off, only the damage part of the line remains.
            using (World.Set("Stati", "Consigli", false))
            {
                Frame.RunFor(0.4f);
                Assert.Contains("-13 vita in tutto", World.Texts);
            }
        }
        finally { World.Me.m_seman.m_statusEffects.Remove(se); }

        // The effect ends: the pill fades and leaves.
        Frame.RunFor(0.3f);
        // After removal the pill is still seen 0.3 s later and is gone 0.5 s after that.
        Assert.Contains("In fiamme!", World.Texts);
        Frame.RunFor(0.5f);
        Assert.DoesNotContain("In fiamme!", World.Texts);
    }

    [Fact]
    public void I7_TwoStatesTakeTwoNoticeSlots()
    {
        World.Quiet();
        // Two pills take two of the four notice slots, leaving room for two of the four messages,
        // with two queued.
        var a = Effect("Burning", "$se_burning", 0f, 0f);
        var b = Effect("Poison", "$se_poison", 0f, 0f);
        try
        {
            Frame.RunFor(0.2f);
            for (int i = 1; i <= 4; i++) World.Message("stato " + i);
            Frame.RunFor(0.4f);
            Assert.Contains("Avvelenato", World.Texts);
            Assert.Equal(2, World.Texts.Count(t => t.StartsWith("stato ")));
            Assert.Contains("+2 in coda", World.Texts);
        }
        finally { World.Me.m_seman.m_statusEffects.Remove(a); World.Me.m_seman.m_statusEffects.Remove(b); }
    }

    [Fact]
    public void I7_WithStatesOffTheyBecomeMedallions()
    {
        World.Quiet();
        var se = Effect("Burning", "$se_burning", 10f, 2f);
        try
        {
            // With state pills off, burning falls back to a medallion with the raw name and a
            // compact time.
            using (World.Set("Stati", "Attivi", false))
            {
                Frame.RunFor(0.4f);
                Assert.DoesNotContain("In fiamme!", World.Texts);
                Assert.Contains("$se_burning", World.Texts);
                Assert.Contains("8s", World.Texts);
            }
        }
        finally { World.Me.m_seman.m_statusEffects.Remove(se); }
    }

    [Fact]
    public void I8_OtherEffectsAreMedallionsTopRight()
    {
        World.Quiet();
        var hudList = Hud.instance.m_statusEffectListRoot;
        // 600 s long with 100 s passed leaves 500 s, shown rounded up as 9m.
        var rested = Effect("Rested", "$se_rested", 600f, 100f);
        var mead = Effect("Mead", "Idromele della resistenza", 0f, 0f);
        World.Me.m_comfortLevel = 3;
        try
        {
            Frame.RunFor(0.4f);
            var name = World.Text("Riposato");
            Assert.NotNull(name);
            Assert.True(name.Rect.x > 1500f && name.Rect.y < 80f, name.ToString());
            Assert.Contains("9m", World.Texts);
            Assert.Contains("3", World.Texts);
            // The long effect name is split over two lines.
            Assert.Contains("Idromele della", World.Texts);
            Assert.Contains("resistenza", World.Texts);
            // The game's own status list is hidden by scale while the medallions are drawn.
            Assert.Equal(Vector3.zero, hudList.localScale);

            // A shown minimap pushes them to its left.
            var map = World.Map;
            // A 300 px minimap root at (1650, 900) covers the top right, so the medallions must
            // move left of x 1500.
            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            map.m_smallRoot = new GameObject("small", typeof(RectTransform));
            map.m_smallRoot.transform.SetParent(canvas.transform, false);
            ((RectTransform)map.m_smallRoot.transform).sizeDelta = new Vector2(300f, 300f);
            map.m_smallRoot.transform.position = new Vector3(1650f, 900f, 0f);
            try
            {
                Frame.RunFor(1.2f);
                Assert.True(World.Text("Riposato").Rect.xMax < 1500f, World.Text("Riposato").ToString());
            }
            finally { map.m_smallRoot = null; Object.Destroy(canvas.gameObject); }

            // With this setting off, the medallions go and the game's list gets its normal scale
            // back.
            using (World.Set("Stati", "Altri effetti a destra", false))
            {
                Frame.RunFor(0.4f);
                Assert.DoesNotContain("Riposato", World.Texts);
                Assert.Equal(Vector3.one, hudList.localScale);
            }
        }
        finally { World.Me.m_seman.m_statusEffects.Remove(rested); World.Me.m_seman.m_statusEffects.Remove(mead); }
    }
}
