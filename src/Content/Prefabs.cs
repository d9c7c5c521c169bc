/*
 * Keeps a name-keyed table of prefabs that mods register, with the assembly that registered each.
 * It adds them to the game's networked scene, either before the scene's Awake through
 * InjectBeforeAwake or at once through AddToScene when a scene is already live. Find looks a name
 * up across several sources, ending with an index of loaded root objects that is built on demand
 * and dropped by Refresh. Clone makes copies under an inactive root, and those copies then go to
 * Register. Only prefabs with a ZNetView enter the scene; others are held and findable but never
 * added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Runeskald.Core;
using Runeskald.Pure;
using UnityEngine;

namespace Runeskald.Content
{
    /// <summary>
    /// Custom prefabs: new items, build pieces, creatures. A prefab
    /// registered here is added to the game's scene; a name that collides
    /// with an existing prefab is refused.
    /// </summary>
    public static class Prefabs
    {
        /// <summary>
        /// Maps name to prefab, ordinal and case-sensitive; a name keeps one object for the
        /// session.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Registered =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Has the same keys as Registered and holds the assembly name used in refusal messages.
        /// </summary>
        private static readonly Dictionary<string, string> Owners = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Built from ListLoadedRoots when first searched, with null objects left out.
        /// </summary>
        private static readonly LookupIndex<GameObject> Loaded = new LookupIndex<GameObject>(
            ListLoadedRoots,
            go => go != null);
        private static GameObject _root;

        /// <summary>Inactive, persistent parent for prefabs a mod builds itself.</summary>
        public static Transform Root
        {
            get
            {
                // Unity's null check also treats a destroyed root as null, so a new root is made
                // in that case.
                if (_root == null)
                {
                    _root = new GameObject("Runeskald.Prefabs");
                    // Inactive, so clones placed under it don't run Awake or appear in the world
                    // while they are being set up.
                    _root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                return _root.transform;
            }
        }

        /// <summary>Everything registered here.</summary>
        public static IEnumerable<GameObject> All { get { return Registered.Values; } }

        /// <summary>A prefab by name: one registered here, the game's (vanilla
        /// or another mod's), a build piece, or a loaded object.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            GameObject p;
            // Sources are tried in this order: registered here, the scene's prefabs, item prefabs,
            // pieces in item build menus, then loaded roots. The first hit wins, so a registered
            // prefab shadows a game one of the same name.
            if (Registered.TryGetValue(name, out p) && p != null)
            {
                return p;
            }
            if (ZNetScene.instance != null && (p = ZNetScene.instance.GetPrefab(name)) != null)
            {
                return p;
            }
            if (ObjectDB.instance != null && (p = ObjectDB.instance.GetItemPrefab(name)) != null)
            {
                return p;
            }
            // Build pieces in the piece tables of items.
            if (ObjectDB.instance != null)
            {
                foreach (GameObject def in ObjectDB.instance.m_items)
                {
                    ItemDrop drop = def != null ? def.GetComponent<ItemDrop>() : null;
                    PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                    if (table == null)
                    {
                        continue;
                    }
                    foreach (GameObject piece in table.m_pieces)
                    {
                        if (piece != null && piece.name == name)
                        {
                            return piece;
                        }
                    }
                }
            }
            // The last and widest step, which scans loaded objects only when the index is empty.
            if (Loaded.TryGet(name, out p))
            {
                return p;
            }
            return null;
        }

        /// <summary>
        /// Loaded root GameObjects that belong to no scene, by name.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, GameObject>> ListLoadedRoots()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // Only top-level objects are kept, so a child that shares a prefab's name is never
                // returned.
                if (go == null || go.transform.parent != null)
                {
                    continue;
                }
                // Objects that belong to no valid scene are assets such as prefabs, not instances
                // placed in a loaded level.
                if (!go.scene.IsValid())
                {
                    yield return new KeyValuePair<string, GameObject>(go.name, go);
                }
            }
        }

        public static T Find<T>(string name) where T : Component
        {
            GameObject p = Find(name);
            return p != null ? p.GetComponent<T>() : null;
        }

        /// <summary>Forgets the index of loaded objects, so the next lookup
        /// scans them again.</summary>
        public static void Refresh()
        {
            ForgetLoadedIndex();
        }

        /// <summary>
        /// Copies a prefab under a new name, parented to <see cref="Root"/>.
        /// The copy is not yet a registered prefab; pass it to
        /// <see cref="Register"/>.
        /// </summary>
        public static GameObject Clone(GameObject source, string newName)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (string.IsNullOrEmpty(newName)) throw new ArgumentException("newName is empty");
            // Passing false keeps the source's local transform values under the new parent.
            GameObject copy = UnityEngine.Object.Instantiate(source, Root, false);
            // Renaming right after copying also drops the "(Clone)" suffix that Unity adds.
            copy.name = newName; // GetStableHashCode is computed from the name
            return copy;
        }

        public static GameObject Clone(string sourceName, string newName)
        {
            // Uses the full Find search, so game items, build pieces and other mods' prefabs can
            // all be copied.
            GameObject source = Find(sourceName);
            if (source == null)
            {
                Log.Error("Cannot clone '" + sourceName + "' as '" + newName + "': no prefab has that name.");
                return null;
            }
            return Clone(source, newName);
        }

        /// <summary>
        /// Registers a custom prefab under its name for the current and future
        /// scenes; refused when the name is already taken. With a scene live
        /// it is added to that scene at once. The framework's own lists pass the mod that called them.
        /// </summary>
        public static bool Register(GameObject prefab, Assembly mod = null)
        {
            if (prefab == null) throw new ArgumentNullException("prefab");
            mod = mod ?? Assembly.GetCallingAssembly();
            string owner = mod.GetName().Name;
            GameObject held;
            if (Registered.TryGetValue(prefab.name, out held))
            {
                // Registering the same object twice succeeds and changes nothing, while a
                // different object under that name is refused.
                if (held == prefab)
                {
                    return true;
                }
                Log.Error("Prefab name '" + prefab.name + "' from " + owner + " is already registered by " +
                          Owners[prefab.name] + "; refused.");
                return false;
            }
            if (ZNetScene.instance != null)
            {
                GameObject taken = ZNetScene.instance.GetPrefab(prefab.name);
                // A scene prefab with this name is refused unless it is this very object.
                if (taken != null && taken != prefab)
                {
                    Log.Error("Prefab name '" + prefab.name + "' from " + owner + " is already used by the game or another mod; refused.");
                    return false;
                }
            }

            // Recorded even without a live scene, so InjectBeforeAwake adds it to the next scene.
            Registered[prefab.name] = prefab;
            Owners[prefab.name] = owner;
            Runeskald.Assets.GameAssets.FillRegistered(prefab, mod);
            if (ZNetScene.instance != null)
            {
                AddToScene(ZNetScene.instance, prefab);
            }
            return true;
        }

        internal static void InjectBeforeAwake(ZNetScene scene)
        {
            // Holds the hashes of the names already in the scene. Checking by hash catches equal
            // names and also two different names that share a stable hash.
            HashSet<int> taken = new HashSet<int>();
            foreach (GameObject p in scene.m_prefabs)
            {
                if (p != null)
                {
                    taken.Add(p.name.GetStableHashCode());
                }
            }
            foreach (GameObject prefab in Registered.Values)
            {
                // Prefabs without a ZNetView stay out of the scene list. Ones already listed are
                // skipped, so repeat calls don't duplicate them.
                if (prefab == null || prefab.GetComponent<ZNetView>() == null || scene.m_prefabs.Contains(prefab))
                {
                    continue;
                }
                // When HashSet.Add returns false the hash was already taken. A hash added here
                // also stops two registered prefabs from clashing with each other.
                if (!taken.Add(prefab.name.GetStableHashCode()))
                {
                    Log.Error("Prefab '" + prefab.name + "' (" + Owners[prefab.name] +
                              ") has the same name as an existing prefab; not added.");
                    continue;
                }
                scene.m_prefabs.Add(prefab);
            }
        }

        /// <summary>
        /// Set elsewhere to the scene's hash-to-prefab dictionary field; while it is null,
        /// AddToScene adds nothing.
        /// </summary>
        internal static FieldInfo NamedPrefabsField;

        private static void AddToScene(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
            {
                return;
            }
            if (scene.m_prefabs.Contains(prefab))
            {
                return;
            }
            // The live scene's list and its hash table are updated together, so without the field
            // neither is touched.
            if (NamedPrefabsField == null)
            {
                return;
            }
            Dictionary<int, GameObject> named = NamedPrefabsField.GetValue(scene) as Dictionary<int, GameObject>;
            if (named == null)
            {
                return;
            }
            int hash = prefab.name.GetStableHashCode();
            GameObject held;
            // If the same object is already under the hash, it is allowed and written again.
            if (named.TryGetValue(hash, out held) && held != prefab)
            {
                Log.Error("Prefab '" + prefab.name + "' collides with '" +
                          (held != null ? held.name : "?") + "' in the game's prefab table; not added.");
                return;
            }
            scene.m_prefabs.Add(prefab);
            named[hash] = prefab;
        }

        /// <summary>Forgets scanned objects and the sprites cached from them.</summary>
        internal static void ForgetLoadedIndex()
        {
            Loaded.Invalidate();
            Runeskald.Assets.GameAssets.ForgetLoadedIndex();
            // Called by Refresh. After it, the next Find that reaches the last step rescans loaded
            // objects.
            Runeskald.UI.GameUI.ForgetSprites();
        }
    }
}
