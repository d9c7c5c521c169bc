/*
 * Stand-in for the game's ItemDrop (with ItemData and SharedData) and Piece: not the real game,
 * only the fields Runeskald reads and writes. An item prefab carries an ItemDrop whose m_itemData
 * holds the per-item values (stack, custom data) and the shared definition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData {
        public int m_stack = 1;
        public int m_quality = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public float m_durability = 100f;
        public bool m_equipped;
        public int m_variant;

        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)];
        /// <summary>
        /// Maximum durability here ignores quality, unlike the game, which adds durability for each
        /// quality level above one.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetDurabilityPercentage() => GetMaxDurability() <= 0f ? 1f : Math.Min(1f, m_durability / GetMaxDurability());
        /// <summary>
        /// Only the shared description is returned here, whereas the game builds its tooltip from
        /// the item's description and stats.
        /// </summary>
        public string GetTooltip() => m_shared.m_description;

        public ItemData Clone() {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    [Serializable]
    public class SharedData {
        public string m_name = "";
        public string m_description = "";
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public bool m_useDurability;
        public float m_maxDurability = 100f;
        public PieceTable m_buildPieces;
        public bool m_teleportable = true;
        public Sprite[] m_icons = new Sprite[0];
    }
}

public class Piece : MonoBehaviour {
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Max = 5, All = 100 }

    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}
