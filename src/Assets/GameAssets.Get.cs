/*
 * Resolves a parsed address to one object of the kind asked for. A path goes straight to the
 * game's bundles and falls back to a prefab at that path. A shader tries loaded shaders, then
 * Shader.Find, then the bundles. Other kinds that are not prefab parts try loaded objects by name,
 * then the bundles. Whatever remains is taken out of a prefab, found registered or in the bundles,
 * or out of one of its children. ChildOf picks the child, and TakeFrom decides how much of the
 * tree to search.
 */
using System;
using System.Reflection;
using BepInEx;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using SoftReferenceableAssets;
using UnityEngine;

namespace Runeskald.Assets
{
    public static partial class GameAssets
    {
        // Get: one address, one object; the kind filters what is asked for.
        private static UnityEngine.Object Get(Type type, AssetAddress a, Assembly mod)
        {
            // GameObjects and components always come out of a prefab, so they skip the lookup by
            // name below, as do addresses marked InPrefab.
            var terminal = type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type);

            if (a.IsPath)
            {
                // A path first names the asset itself. If nothing of this kind is stored there,
                // the path is read as a prefab and the kind is taken out of it by Slot.
                var asset = FromBundles(type, a.Root, mod);
                if (asset != null)
                {
                    return asset;
                }

                var prefab = FromBundles(typeof(GameObject), a.Root, mod) as GameObject;
                return prefab != null ? TakeFrom(type, prefab, a.Slot) : null;
            }

            // A shader by its full name: loaded ones first, then the engine's, then the game's bundles.
            if (type == typeof(Shader))
            {
                var name = a.ToString();
                // ShaderFromBundles searches the bundles by the last part of the name and accepts
                // only a shader bearing the full name.
                return LoadedByName(type, name) ?? Shader.Find(name) ?? ShaderFromBundles(name, mod);
            }

            if (!terminal && !a.InPrefab)
            {
                // An object already in memory wins over the bundles, so no bundle reference is
                // held for it.
                var loaded = LoadedByName(type, a.Root) ?? FromBundles(type, a.Root, mod);
                if (loaded != null)
                {
                    return loaded;
                }
            }

            // Prefabs.Find is asked before the bundles' prefabs of the same name.
            var go = Prefabs.Find(a.Root) ?? FromBundles(typeof(GameObject), a.Root, mod) as GameObject;
            if (go == null)
            {
                return null;
            }

            // Without a child, TakeFrom searches the prefab. With a child, only that child's own
            // components count: slot 1 gives the second mesh found on the child itself, never one
            // on its descendants.
            if (a.Child.Length == 0)
            {
                return TakeFrom(type, go, a.Slot);
            }

            var child = ChildOf(go.transform, a.Child);
            return child != null ? Take(type, child.gameObject, a.Slot, false) : null;
        }

        // The child a name asks for: by Transform.Find's path, or else, when the name holds no '/',
        // the first child anywhere below with that name.
        private static Transform ChildOf(Transform root, string path)
        {
            // Transform.Find takes a relative path; a path with '/' that Find misses is not
            // searched further.
            var found = root.Find(path);
            if (found != null || path.IndexOf('/') >= 0)
            {
                return found;
            }

            // Inactive children are included, and the first match in GetComponentsInChildren's
            // order wins when names repeat; the root itself is excluded.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t != root && t.name == path)
                {
                    return t;
                }
            }

            return null;
        }

        // What a prefab holds of a kind: materials and textures from its whole tree; anything else
        // from the prefab itself first, then from its whole tree.
        private static UnityEngine.Object TakeFrom(Type type, GameObject go, int slot)
        {
            // Materials and textures count across every renderer in the tree. Other kinds look at
            // the root object first, so slot 0 gives the root's own mesh before any child's. A
            // slot past the root's count falls to the tree search, which counts the root's meshes
            // as well.
            if (type == typeof(Material) || typeof(Texture).IsAssignableFrom(type))
            {
                return Take(type, go, slot, true);
            }

            return Take(type, go, slot, false) ?? Take(type, go, slot, true);
        }
    }
}
