using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using SoftReferenceableAssets;
using UnityEngine;

namespace Runeskald.Assets
{
    public static partial class GameAssets
    {
        /// <summary>The game's asset of this kind at an address (a name, or a path); null where none.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static T Find<T>(string address) where T : UnityEngine.Object
        {
            return FindFor(typeof(T), address, Assembly.GetCallingAssembly()) as T;
        }

        // The kind's name as stand-in rules speak of it.
        private static string Kind(Type type)
        {
            // Every texture subclass shares one kind, so Texture2D and Cubemap both give
            // 'Texture'.
            if (typeof(Texture).IsAssignableFrom(type))
            {
                return "Texture";
            }

            if (typeof(Component).IsAssignableFrom(type))
            {
                // Plain Component is spoken of as a GameObject; other components keep their own
                // type name, such as MeshRenderer.
                return type == typeof(Component) ? "GameObject" : type.Name;
            }

            // Subclasses of ScriptableObject become 'ScriptableObject', and the base type reaches
            // the same text through its own name.
            if (typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(ScriptableObject))
            {
                return "ScriptableObject";
            }

            return type.Name;
        }

        // The closest name the game knows to an address that named nothing; null for paths and where
        // nothing is closer than the name itself.
        private static string Nearest(Type type, AssetAddress a)
        {
            if (a.IsPath)
            {
                return null;
            }

            var names = new HashSet<string>(StringComparer.Ordinal);
            // Prefab-like addresses draw only on prefab names and on bundle paths that fit
            // GameObject. The loaded-object index is added for other kinds, and for shaders even
            // when the address is marked InPrefab.
            var prefabLike = type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type) || a.InPrefab;

            if (!prefabLike || type == typeof(Shader))
            {
                // Called only so that the kind has an entry in Loaded, which the next line reads.
                LoadedByName(type, a.Root);
                foreach (var n in Loaded[type].Index.Names)
                {
                    names.Add(n);
                }
            }

            if (ZNetScene.instance != null)
            {
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    if (p != null)
                    {
                        names.Add(p.name);
                    }
                }
            }

            foreach (var path in StandInRules.Fitting(prefabLike ? "GameObject" : Kind(type), ModAssets.VanillaPaths()))
            {
                names.Add(Path.GetFileNameWithoutExtension(path));
            }

            var near = LanguageRules.Nearest(a.Root, names);
            // Null when the closest name is the name itself.
            return near != a.Root ? near : null;
        }
    }
}
