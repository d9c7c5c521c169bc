/*
 * Stand-in for the game's spawn and zone systems (SpawnSystem, SpawnSystemList, ZoneSystem): not
 * the real game, only the lists Runeskald edits and the calls it makes. SpawnSystem.Awake gathers
 * the spawners of its lists; ZoneSystem keeps its vegetation list and global keys.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour {
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour {
    [Serializable]
    public class SpawnData {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public List<SpawnData> m_spawners = new List<SpawnData>();

    private void Awake() {
        m_spawners.Clear();
        foreach (var list in m_spawnLists) m_spawners.AddRange(list.m_spawners);
    }
}

public class ZoneSystem : MonoBehaviour {
    [Serializable]
    public class ZoneVegetation {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
    }

    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    public void SetupLocations() { }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
}
