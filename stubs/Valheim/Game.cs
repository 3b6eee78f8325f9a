// Stand-in for the game (its characters, items, object database, network scene, status effects,
// day and night), written from the plug-in's calls. Methods that the plug-in patches with Harmony
// are kept from inlining, so a patch is never bypassed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private readonly SEMan m_seman = new SEMan();

    public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_helmetItem;

    /// <summary>Wears an item in the slot of its type.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; return true;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; return true;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; return true;
            default: return false;
        }
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => GetSEMan().Update(Time.deltaTime);

    /// <summary>Shows a message on the HUD; here the HUD is the console.</summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[{type}] {msg}");
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }
}

public class VisEquipment : MonoBehaviour
{
    // Not public in the game either: the plug-in reaches it by reflection.
    internal SkinnedMeshRenderer m_bodyModel;
}

/// <summary>A character's running status effects; each ends when its time to live runs out.</summary>
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        var running = m_statusEffects.Find(se => se.NameHash() == statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.m_time = 0f;
            return running;
        }
        // Each character runs its own copy, so the timer is its own.
        var copy = UnityEngine.Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.NameHash() == nameHash);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    public List<StatusEffect> GetStatusEffects() => new List<StatusEffect>(m_statusEffects);

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.m_ttl > 0f && se.m_time >= se.m_ttl);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    [NonSerialized] public float m_time;

    public int NameHash() => name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_addMaxCarryWeight;
}

public class HitData
{
    public enum DamageType { Fire, Frost }

    public enum DamageModifier { Normal, Resistant }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public enum ItemType { None, Material, Helmet, Chest, Legs }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxQuality = 1;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Material m_armorMaterial;
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    // The item lookup goes by name hash, so an item added later resolves only after this runs.
    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>The world's game time in seconds; the host advances it.</summary>
    public double m_netTime;

    private void Awake() => instance = this;

    public double GetTimeSeconds() => m_netTime;
}

/// <summary>Day and night from the game time: a day of 30 minutes, of which 9 are night.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800;

    // Night runs from this fraction of the day through midnight to its mirror before dawn.
    private const float NightStart = 0.85f;

    private void Awake() => instance = this;

    public long GetDay(double time) => (long)(time / m_dayLengthSec);

    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);

    public static bool IsNight()
    {
        float f = instance.GetDayFraction();
        return f >= NightStart || f < 1f - NightStart;
    }

    public static bool IsDay() => !IsNight();
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}
