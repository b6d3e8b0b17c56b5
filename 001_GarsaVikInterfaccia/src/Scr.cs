/*
 * Screen-position and scale helpers for game UI transforms, used to place or suppress the game's
 * own widgets. Point and Rect convert canvas transforms into the scaled, top-left-origin GUI
 * space. Hide and Scale share one record of each transform's first-seen scale, so hiding,
 * restoring and rescaling are always relative to that value. Stars formats a count as a row of
 * glyphs.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GarsaVik.Interfaccia
{
    internal static class Scr
    {
        /// <summary>
        /// A corner buffer reused by every Rect call.
        /// </summary>
        private static readonly Vector3[] _c = new Vector3[4];
        private static readonly Dictionary<Transform, Vector3> _orig = new Dictionary<Transform, Vector3>();

        internal static bool Point(Transform t, out Vector2 p)
        {
            p = Vector2.zero;
            if (t == null) return false;
            Canvas cv = t.GetComponentInParent<Canvas>();
            Vector2 sp = RectTransformUtility.WorldToScreenPoint(
                cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null, t.position);
            // Returns false only for a null transform.
            p = new Vector2(sp.x / Ui._scale, (Screen.height - sp.y) / Ui._scale);
            return true;
        }

        internal static bool Rect(Transform t, out Rect r)
        {
            r = default(Rect);
            RectTransform rt = t as RectTransform;
            if (rt == null) return false;
            rt.GetWorldCorners(_c);
            Canvas cv = t.GetComponentInParent<Canvas>();
            Camera cam = cv != null && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
            float minx = float.MaxValue, miny = float.MaxValue, maxx = float.MinValue, maxy = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector2 sp = RectTransformUtility.WorldToScreenPoint(cam, _c[i]);
                float x = sp.x / Ui._scale, y = (Screen.height - sp.y) / Ui._scale;
                minx = Mathf.Min(minx, x); maxx = Mathf.Max(maxx, x);
                miny = Mathf.Min(miny, y); maxy = Mathf.Max(maxy, y);
            }
            r = new Rect(minx, miny, maxx - minx, maxy - miny);
            // Returns false for non-RectTransforms and for rectangles 1 px or less in either
            // direction.
            return r.width > 1f && r.height > 1f;
        }

        // Le barre del gioco vengono ridotte a zero, non spente
        internal static void Hide(Transform t, bool hide = true)
        {
            if (t == null) return;
            Vector3 orig;
            if (!_orig.TryGetValue(t, out orig))
            {
                orig = t.localScale;
                // A transform first seen at zero scale is recorded as unit scale, so showing it
                // again restores scale 1.
                if (orig == Vector3.zero) orig = Vector3.one;
                _orig[t] = orig;
            }
            Vector3 want = hide ? Vector3.zero : orig;
            // Writes only on a change, so calling this every frame is cheap.
            if (t.localScale != want) t.localScale = want;
        }

        internal static void Scale(Transform t, float k)
        {
            if (t == null) return;
            Vector3 orig;
            if (!_orig.TryGetValue(t, out orig))
            {
                orig = t.localScale;
                if (orig == Vector3.zero) orig = Vector3.one;
                _orig[t] = orig;
            }
            // Scaling starts from the recorded scale and does not compound: k = 0.8 on a recorded
            // (1,1,1) gives 0.8 on every call.
            Vector3 want = orig * k;
            if (t.localScale != want) t.localScale = want;
        }

        internal static Transform TransformOf(object o)
        {
            Component c = o as Component;
            if (c != null) return c.transform;
            GameObject g = o as GameObject;
            return g != null ? g.transform : null;
        }

        internal static string Stars(int n)
        {
            if (n <= 0) return "";
            // Up to five stars are spaced glyphs; above five, a compact form is used, so 7 becomes
            // "✦ ×7".
            if (n > 5) return "✦ ×" + n;
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < n; i++) { if (i > 0) s.Append(' '); s.Append('✦'); }
            return s.ToString();
        }
    }
}
