// Stand-in of the game (assembly_valheim): the map, the inventory window and the world's biomes,
// as plain fields the host sets and the methods the plug-ins reach by name.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked;
        public Sprite m_icon;
        public RectTransform m_uiElement;
    }

    public static Minimap instance { get; private set; }
    public MapMode m_mode = MapMode.Small;
    public GameObject m_smallRoot, m_largeRoot;
    public RawImage m_mapImageSmall, m_mapImageLarge;
    public Text m_biomeNameSmall, m_biomeNameLarge;
    public Image m_selectedIcon0, m_selectedIcon1, m_selectedIcon2, m_selectedIcon3, m_selectedIcon4;
    public PinType m_selectedType;
    public readonly List<PinData> m_pins = new List<PinData>();
    public readonly List<PinData> m_playerPins = new List<PinData>();
    public int m_textureSize = 256;
    public float m_pixelSize = 64f;
    private readonly HashSet<(int, int)> _explored = new HashSet<(int, int)>();

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    // The map's pixel under a world point, counted from the world's centre.
    private (int, int) Pixel(Vector3 p) => (Mathf.FloorToInt(p.x / m_pixelSize), Mathf.FloorToInt(p.z / m_pixelSize));

    /// <summary>
    /// Exploring only marks pixels in a set here; no fog texture is updated as in the game.
    /// </summary>
    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        var (cx, cz) = Pixel(p);
        for (int x = -r; x <= r; x++)
            for (int z = -r; z <= r; z++)
                if (x * x + z * z <= r * r) _explored.Add((cx + x, cz + z));
    }

    public bool IsExplored(Vector3 p) => _explored.Contains(Pixel(p));

    // The world point under a screen point of the big map, through the image's rect and its uvRect.
    public Vector3 ScreenToWorldPoint(Vector3 screen)
    {
        var c = new Vector3[4];
        ((RectTransform)m_mapImageLarge.transform).GetWorldCorners(c);
        float nx = (screen.x - c[0].x) / Mathf.Max(1f, c[2].x - c[0].x), ny = (screen.y - c[0].y) / Mathf.Max(1f, c[2].y - c[0].y);
        Rect uv = m_mapImageLarge.uvRect;
        float size = m_textureSize * m_pixelSize;
        return new Vector3((uv.x + nx * uv.width - 0.5f) * size, 0f, (uv.y + ny * uv.height - 0.5f) * size);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public GameObject m_go;
        public Image m_icon;
    }

    public readonly List<Element> m_elements = new List<Element>();
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public bool m_visible;
    public GameObject m_textsDialog, m_skillsDialog, m_trophiesPanel, m_trophiesFrame, m_splitPanel, m_variantDialog;
    public Text m_armor, m_weight, m_containerWeight;
    public InventoryGrid m_playerGrid;

    // The window's dialogs exist from the start, closed.
    private void Awake()
    {
        instance = this;
        m_textsDialog = Dialog("Texts"); m_skillsDialog = Dialog("Skills"); m_trophiesPanel = Dialog("Trophies");
        m_trophiesFrame = Dialog("TrophiesFrame"); m_splitPanel = Dialog("SplitInventory"); m_variantDialog = Dialog("VariantDialog");
    }

    private GameObject Dialog(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        go.SetActive(false);
        return go;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

// The biomes lie in rings around the world's centre, each this many metres wide.
public class WorldGenerator
{
    public static WorldGenerator instance { get; set; }
    public float m_ringWidth = 1000f;
    public Heightmap.Biome[] m_rings = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Plains };

    /// <summary>
    /// Only the distance from the centre decides the biome here, and points past the last ring stay
    /// in it; the game's generator also draws on seeded noise.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 p)
    {
        int i = (int)(Mathf.Sqrt(p.x * p.x + p.z * p.z) / m_ringWidth);
        return m_rings[Mathf.Min(i, m_rings.Length - 1)];
    }
}
