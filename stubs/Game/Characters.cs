// Stand-in of the game (assembly_valheim): the characters, the local player and what it carries.
// Plain fields that the host sets, and the methods the plug-ins reach by name, computed from them.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap
{
    /// <summary>
    /// Numbered 0 to 9 in this stub; the game's Biome is a flags enum with powers of two, so
    /// casting a biome to int gives other numbers.
    /// </summary>
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Ocean, Mistlands, AshLands, DeepNorth }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss, m_tamed;
    public int m_level = 1;
    public float m_health = 100f, m_maxHealth = 100f;

    public bool IsBoss() => m_boss;
    public bool IsDead() => m_health <= 0f;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public virtual string GetHoverName() => m_name;
    public int GetLevel() => m_level;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_health / m_maxHealth : 0f;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() => s_players;

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public string m_playerName = "";
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr, m_adrenaline, m_maxAdrenaline;
    public float m_maxCarryWeight = 300f, m_bodyArmor, m_attackDraw;
    public int m_comfortLevel;
    public bool m_placeMode;
    public Heightmap.Biome m_currentBiome;
    public Inventory m_inventory = new Inventory();
    public readonly List<Food> m_foods = new List<Food>();
    public Skills m_skills = new Skills();
    public SEMan m_seman = new SEMan();
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public Character m_hoverCreature;
    public GameObject m_hovering;
    public ItemDrop.ItemData m_currentWeapon, m_ammoItem;

    private void Awake() => s_players.Add(this);

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetStaminaPercentage() => m_maxStamina > 0f ? m_stamina / m_maxStamina : 0f;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    public bool InPlaceMode() => m_placeMode;
    public Inventory GetInventory() => m_inventory;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public float GetBodyArmor() => m_bodyArmor;
    public List<Food> GetFoods() => m_foods;
    public SEMan GetSEMan() => m_seman;
    public float GetAttackDrawPercentage() => m_attackDraw;
    public Character GetHoverCreature() => m_hoverCreature;
    public GameObject GetHoverObject() => m_hovering;
    public ItemDrop.ItemData GetCurrentWeapon() => m_currentWeapon;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        /// <summary>
        /// Numbered 0 to 8 here; the game's ItemType has many more members, so from Ammo on the
        /// numbers differ from the game's.
        /// </summary>
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Ammo, Tool, AmmoNonEquipable }

        public class SharedData
        {
            public string m_name = "", m_ammoType = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1, m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_foodBurnTime, m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;

        /// <summary>
        /// Always the first icon here; the game picks the icon of the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        /// <summary>
        /// Quality is ignored here; in the game each quality level above 1 adds to the maximum
        /// durability.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (var i in m_inventory) w += i.m_shared.m_weight * i.m_stack;
        return w;
    }
}

// Engine objects named like "Burning(Clone)".
public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl, m_time, m_damageLeft, m_cooldown;
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Run, Jump, Swim, Sneak }

    public class Skill
    {
        public float m_level, m_accumulator, m_requirement = 1f;
        public float GetLevelPercentage() => m_requirement > 0f ? Mathf.Clamp01(m_accumulator / m_requirement) : 0f;
    }

    public readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var s)) m_skillData[type] = s = new Skill();
        return s;
    }
}
