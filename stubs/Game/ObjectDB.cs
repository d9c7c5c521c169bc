/*
 * Stand-in for the game's item database (ObjectDB), prefab scene (ZNetScene), recipes, status
 * effects, build-piece tables, processing stations and the scripts a prefab may carry (ZNetView,
 * ZSFX, LightLod, LightFlicker): not the real game, only the members Runeskald calls. ObjectDB and ZNetScene index their lists on Awake as the game does when a
 * world loads; nothing is simulated beyond that.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ObjectDB and ZNetScene build name-hash lookups from their prefab lists on Awake, and ObjectDB
/// rebuilds its lookup again on CopyOtherDB or UpdateRegisters, so an item added to m_items later
/// is found only after re-indexing. Null entries are skipped, and a later entry with the same hash
/// replaces an earlier one. GetStatusEffect instead scans its list on every call. The recipe,
/// station and component classes only hold data.
/// </summary>
public class ObjectDB : MonoBehaviour {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake() {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other) {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters() {
        m_itemByHash.Clear();
        foreach (var item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var item) ? item : null;

    public StatusEffect GetStatusEffect(int nameHash) {
        foreach (var se in m_StatusEffects) if (se != null && se.name.GetStableHashCode() == nameHash) return se;
        return null;
    }
}

public class ZNetScene : MonoBehaviour {
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
}

public class Recipe : ScriptableObject {
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject {
    public string m_name = "";

    public int NameHash() => name.GetStableHashCode();
}

public class CraftingStation : MonoBehaviour {
    public string m_name = "";
}

public class PieceTable : MonoBehaviour {
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Fermenter : MonoBehaviour {
    [Serializable]
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Smelter : MonoBehaviour {
    [Serializable]
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour {
    [Serializable]
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

/// <summary>Marks a prefab as a networked object of the scene; holds nothing here.</summary>
public class ZNetView : MonoBehaviour { }

/// <summary>A sound effect: the clips it picks from.</summary>
public class ZSFX : MonoBehaviour {
    public AudioClip[] m_audioClips = new AudioClip[0];
}

public class LightLod : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
