// Stand-in of the engine's immediate-mode GUI and textures (UnityEngine): nothing is rendered;
// each text and texture a frame draws is kept, with its screen rect and colour, in Frame.Drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public class Font : Object { }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _px;
        public Texture2D(int w, int h, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        { width = w; height = h; _px = new Color[w * h]; }
        /// <summary>
        /// Any array length is kept as given, where Unity rejects an array that does not hold width
        /// times height colours.
        /// </summary>
        public void SetPixels(Color[] px) => _px = (Color[])px.Clone();
        public Color[] GetPixels() => (Color[])_px.Clone();
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int w, int h, int depth, RenderTextureFormat format) { width = w; height = h; }
        public bool Create() => true;
        public void Release() { }
    }

    public static class GL
    {
        // Clearing the active render texture drops what this frame drew onto it so far.
        public static void Clear(bool depth, bool color, Color c)
        {
            if (color) Frame.Drawn.RemoveAll(d => d.Target == RenderTexture.active && d.Target != null);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = t, textureRect = r };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType mesh, Vector4 border) => new Sprite { texture = t, textureRect = r, border = border };
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }

        /// <summary>
        /// The four state flags are ignored and only normal.background is drawn, where Unity
        /// chooses the hover, active, on or focused state's background from them.
        /// </summary>
        public void Draw(Rect r, bool isHover, bool isActive, bool on, bool hasFocus)
        {
            if (normal.background != null) GUI.DrawTexture(r, normal.background);
        }

        // Plain metrics: each character is 0.55 of the font size wide, a line 1.25 high.
        public Vector2 CalcSize(GUIContent c)
        {
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2((c.text ?? "").Length * size * 0.55f, size * 1.25f);
        }
    }

    public class Drawn
    {
        public string Text;        // null for a texture
        public Texture Texture;    // null for a text
        public Rect Rect;          // on the screen, in pixels, top-left origin
        public Color Color;        // text colour, or the texture's tint
        public float Size;         // font size of a text
        public RenderTexture Target;   // the render texture drawn onto, null for the screen
        public override string ToString() => Text != null ? $"\"{Text}\" {Rect} {Color}" : $"[{Texture?.GetType().Name}] {Rect}";
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        private static void Keep(Drawn d, Rect r)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x, r.y, 0)), b = matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0));
            d.Rect = new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
            d.Target = RenderTexture.active;
            Frame.Drawn.Add(d);
        }

        public static void Label(Rect r, string text, GUIStyle style) =>
            Keep(new Drawn { Text = text, Color = style.normal.textColor * color, Size = style.fontSize }, r);
        public static void DrawTexture(Rect r, Texture t) => Keep(new Drawn { Texture = t, Color = color }, r);
        /// <summary>
        /// The uv rect is ignored, so the whole texture is recorded at r, where Unity draws only
        /// that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) => DrawTexture(r, t);
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            var p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, Vector3.one)
                       * Matrix4x4.TRS(Vector3.zero, Quaternion.AngleAxis(angle, Vector3.forward), Vector3.one)
                       * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    // The host's side of the engine: one call runs one frame, as the engine's loop does.
    public static class Frame
    {
        // What the last frame drew, in order.
        public static readonly List<Drawn> Drawn = new List<Drawn>();

        public static void Run(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();
            Each("Update");
            Each("LateUpdate");
            Canvas.Render();
            Drawn.Clear();
            foreach (var type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                foreach (var b in Behaviours())
                {
                    GUI.color = Color.white;
                    GUI.matrix = Matrix4x4.identity;
                    b.SendMessage("OnGUI");
                }
            }
            Event.current = null;
        }

        // Runs frames until the given seconds have passed.
        public static void RunFor(float seconds, float dt = 1f / 30f)
        {
            for (float t = 0f; t < seconds; t += dt) Run(dt);
        }

        private static void Each(string message)
        {
            foreach (var b in Behaviours()) b.SendMessage(message);
        }

        private static MonoBehaviour[] Behaviours() => Object.Live.OfType<MonoBehaviour>()
            .Where(b => b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy).ToArray();

        // The texts drawn on the screen in the last frame, shadows left out.
        public static IEnumerable<Drawn> Texts =>
            Drawn.Where(d => d.Text != null && d.Target == null && !(d.Color.r == 0 && d.Color.g == 0 && d.Color.b == 0));
    }
}
