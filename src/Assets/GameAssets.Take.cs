/*
 * Takes the n-th object of one kind out of a GameObject, either from its own components or from
 * its whole tree including inactive objects. Each kind has its own sources and order. Icons come
 * from an item's shared icons, then a piece's single icon. Meshes come from filters, then skinned
 * renderers, then mesh colliders. Materials come from renderers with particle renderers last, and
 * textures are the main texture of the n-th material. Clips come from ZSFX lists, then audio
 * sources, and controllers come from animators. Empty entries are not counted, so slots number
 * filled entries only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using UnityEngine;

namespace Runeskald.Assets
{
    public static partial class GameAssets
    {
        // Takes: one kind out of a prefab's tree, the n-th instance.
        private static UnityEngine.Object Take(Type type, GameObject go, int slot, bool children)
        {
            // Slot and the children flag do not matter here: the object itself is the answer.
            if (type == typeof(GameObject))
            {
                return go;
            }

            // A negative slot reads as the first.
            var n = slot < 0 ? 0 : slot;

            if (typeof(Component).IsAssignableFrom(type))
            {
                // The slot and the children flag are ignored: the answer is the first component of
                // that type on the object itself.
                return go.GetComponent(type);
            }

            if (type == typeof(Sprite))
            {
                var drop = go.GetComponent<ItemDrop>();
                // Item icons are indexed by slot, so slot 2 of an item with three icons gives the
                // third.
                var icons = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_icons : null;
                if (icons != null && n < icons.Length)
                {
                    return icons[n];
                }

                // Reached when no item icon sits at the slot. An item with an empty icon list at
                // slot 0 can still give a piece icon, but a piece answers only slot 0.
                var piece = go.GetComponent<Piece>();
                return piece != null && n == 0 && piece.m_icon != null ? piece.m_icon : null;
            }

            if (type == typeof(Mesh))
            {
                // One count runs through all three sources. With two filters and one skinned
                // renderer, slot 2 is the skinned mesh, and null meshes are not counted because
                // the && stops before n-- runs.
                foreach (var f in Parts<MeshFilter>(go, children))
                {
                    if (f.sharedMesh != null && n-- == 0) return f.sharedMesh;
                }

                foreach (var r in Parts<SkinnedMeshRenderer>(go, children))
                {
                    if (r.sharedMesh != null && n-- == 0) return r.sharedMesh;
                }

                foreach (var c in Parts<MeshCollider>(go, children))
                {
                    if (c.sharedMesh != null && n-- == 0) return c.sharedMesh;
                }

                return null;
            }

            if (type == typeof(Material))
            {
                foreach (var m in Materials(go, children))
                {
                    if (n-- == 0)
                    {
                        return m;
                    }
                }

                return null;
            }

            if (typeof(Texture).IsAssignableFrom(type))
            {
                // The slot counts materials, not textures: a material without _MainTex at that
                // slot gives null instead of moving on to the next material.
                foreach (var m in Materials(go, children))
                {
                    if (n-- == 0)
                    {
                        var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                        // IsInstanceOfType also rejects a null texture and a texture of another
                        // subclass than the one asked for.
                        return type.IsInstanceOfType(tex) ? tex : null;
                    }
                }

                return null;
            }

            if (type == typeof(AudioClip))
            {
                // ZSFX clips come before AudioSource clips and share one count; null entries in a
                // clip list are not counted.
                foreach (var s in Parts<ZSFX>(go, children))
                {
                    if (s.m_audioClips == null)
                    {
                        continue;
                    }

                    foreach (var clip in s.m_audioClips)
                    {
                        if (clip != null && n-- == 0)
                        {
                            return clip;
                        }
                    }
                }

                foreach (var s in Parts<AudioSource>(go, children))
                {
                    if (s.clip != null && n-- == 0)
                    {
                        return s.clip;
                    }
                }

                return null;
            }

            if (type == typeof(RuntimeAnimatorController))
            {
                foreach (var a in Parts<Animator>(go, children))
                {
                    if (a.runtimeAnimatorController != null && n-- == 0)
                    {
                        return a.runtimeAnimatorController;
                    }
                }
            }

            // Any other kind, and a controller that was not found, gives null.
            return null;
        }

        private static T[] Parts<T>(GameObject go, bool children) where T : Component
        {
            // The tree search includes inactive objects.
            return children ? go.GetComponentsInChildren<T>(true) : go.GetComponents<T>();
        }

        // Every material the renderers wear, those of particle renderers last.
        private static IEnumerable<Material> Materials(GameObject go, bool children)
        {
            // Two passes over one renderer array: pass 0 yields the materials of ordinary
            // renderers and pass 1 those of particle renderers, so ordinary materials take the low
            // slots. A material worn by two renderers is yielded twice and takes two slots.
            var all = Parts<Renderer>(go, children);
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var r in all)
                {
                    if ((r is ParticleSystemRenderer) != (pass == 1))
                    {
                        continue;
                    }

                    foreach (var m in r.sharedMaterials)
                    {
                        if (m != null)
                        {
                            yield return m;
                        }
                    }
                }
            }
        }
    }
}
