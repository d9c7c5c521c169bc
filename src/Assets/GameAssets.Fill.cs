using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Pure;
using UnityEngine;

namespace Runeskald.Assets
{
    public static partial class GameAssets
    {
        // Fill: the stand-ins in a prefab, replaced by the game's objects they name; what cannot be
        // filled yet waits for the world.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject Fill(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException("prefab");
            }

            return Fill(prefab, Assembly.GetCallingAssembly(), true);
        }

        // Every prefab of a bundle, and its materials and scriptable objects.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FillBundle(AssetBundle bundle)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException("bundle");
            }

            var mod = Assembly.GetCallingAssembly();
            var others = new List<UnityEngine.Object>();
            foreach (var o in bundle.LoadAllAssets())
            {
                var go = o as GameObject;
                if (go != null)
                {
                    Fill(go, mod, false);
                }
                else if (!StandInRules.IsStandIn(o.name) && (o is Material || o is ScriptableObject))
                {
                    others.Add(o);
                }
            }

            Prefabs.ForgetLoadedIndex();
            var waiting = new Waiting { Others = others.ToArray(), Mod = mod };
            // An empty asset list is not run. A list that leaves anything missing waits in
            // Pending.
            if (others.Count > 0 && !Run(waiting))
            {
                Pending.Add(waiting);
            }

            // Before the world has loaded, reporting waits for WorldReady. After it, each fill
            // reports at once, but only for mods with something missing.
            if (_worldSeen)
            {
                Report(false);
            }
        }

        /// <summary>
        /// Errors are logged and not thrown, so one broken prefab does not stop the caller; a
        /// prefab filled here is never copied.
        /// </summary>
        internal static void FillRegistered(GameObject prefab, Assembly mod)
        {
            try
            {
                Fill(prefab, mod, false);
            }
            catch (Exception e)
            {
                Log.Error("Filling the game assets of '" + prefab.name + "' failed: " + e);
            }
        }

        private static GameObject Fill(GameObject prefab, Assembly mod, bool mayCopy)
        {
            var stands = ChildStandIns(prefab);
            if (stands.Count > 0 && !prefab.scene.IsValid())
            {
                if (mayCopy)
                {
                    prefab = Prefabs.Clone(prefab, prefab.name);
                }
                else
                {
                    Note(ContentModule.Owner(mod) + ": '" + prefab.name + "' has child objects named rs~... ('" +
                        stands[0].name + "'). Register what GameAssets.Fill(prefab) returns, or they stay empty.");
                }
            }

            // A prefab already waiting is run again through its own Waiting instead of being
            // queued twice. It stays in Pending whatever the result, until WorldReady drops it,
            // and no report is made on this path.
            foreach (var w in Pending)
            {
                if (w.Prefab == prefab)
                {
                    Run(w);
                    return prefab;
                }
            }

            var mine = new Waiting { Prefab = prefab, Mod = mod };
            if (!Run(mine))
            {
                Pending.Add(mine);
            }

            if (_worldSeen)
            {
                Report(false);
            }

            return prefab;
        }

        // The world has loaded: what waited is tried again, and on the last call everything is reported.
        internal static void WorldReady(bool last)
        {
            // Missing lists are cleared first so they hold only what this round still lacks, while
            // Filled and Skipped keep adding up.
            _worldSeen = true;
            foreach (var t in Tallies.Values)
            {
                t.Missing.Clear();
            }

            // Walked backwards, so RemoveAt does not shift entries not yet visited.
            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                bool done;
                try
                {
                    // An entry with neither prefab nor assets is dropped; a destroyed prefab
                    // compares equal to null. An entry that throws is logged and dropped too, so
                    // it is not retried on later calls.
                    done = (Pending[i].Prefab == null && Pending[i].Others == null) || Run(Pending[i]);
                }
                catch (Exception e)
                {
                    Log.Error("Filling game assets failed: " + e);
                    done = true;
                }

                if (done)
                {
                    Pending.RemoveAt(i);
                }
            }

            // Only the last call reports mods with nothing missing, and those are logged as info.
            if (last)
            {
                Report(true);
            }
        }

        /// <summary>
        /// A mod is logged only when its summary differs from the line last logged for it, so
        /// repeated calls do not repeat themselves. Without always, only mods with misses are
        /// logged, and each miss is its own once-only warning keyed by owner and text.
        /// </summary>
        private static void Report(bool always)
        {
            foreach (var kv in Tallies)
            {
                var t = kv.Value;
                var line = StandInRules.Summary(kv.Key, t.Filled, t.Missing.Count, t.Skipped.Count);
                if (line == t.Reported || (!always && t.Missing.Count == 0))
                {
                    continue;
                }

                t.Reported = line;
                if (t.Missing.Count > 0)
                {
                    Log.Warn(line);
                }
                else
                {
                    Log.Info(line);
                }

                foreach (var m in t.Missing)
                {
                    Log.WarnOnce("standin:" + kv.Key + ":" + m, "  " + m);
                }
            }
        }

        /// <summary>
        /// Tallies are keyed by owner name, so assemblies with the same owner share one. The sorted
        /// dictionary keeps reports in owner order.
        /// </summary>
        private static Tally TallyOf(Assembly mod)
        {
            var owner = ContentModule.Owner(mod);
            Tally t;
            if (!Tallies.TryGetValue(owner, out t))
            {
                Tallies[owner] = t = new Tally();
            }

            return t;
        }

        private static List<Transform> ChildStandIns(GameObject prefab)
        {
            var stands = new List<Transform>();
            foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t != prefab.transform && StandInRules.IsStandIn(t.name))
                {
                    stands.Add(t);
                }
            }

            return stands;
        }

        // One walk over what waits; true when nothing is left missing.
        private static bool Run(Waiting w)
        {
            // A fresh Walk every time, so its seen-set does not carry over from earlier runs.
            var walk = new Walk { Mod = w.Mod };
            if (w.Prefab != null)
            {
                walk.Prefab(w.Prefab);
            }

            if (w.Others != null)
            {
                foreach (var o in w.Others)
                {
                    walk.Where = o != null ? o.name : "";
                    walk.Asset(o);
                }
            }

            if (walk.Filled == 0 && walk.Missing.Count == 0 && walk.Skipped.Count == 0)
            {
                return true;
            }

            var t = TallyOf(w.Mod);
            t.Filled += walk.Filled;
            t.Skipped.UnionWith(walk.Skipped);
            // A retry that misses the same entry again does not add it twice.
            foreach (var m in walk.Missing)
            {
                if (!t.Missing.Contains(m))
                {
                    t.Missing.Add(m);
                }
            }

            return walk.Missing.Count == 0;
        }

        private static void Note(string line)
        {
            NoteOnce(line, line);
        }

        private static void NoteOnce(string key, string line)
        {
            // Notes is deduplicated by line text, while WarnOnce is given the key; the report
            // lists every distinct line.
            if (Notes.Contains(line))
            {
                return;
            }

            Notes.Add(line);
            Log.WarnOnce("gameassets:" + key, line);
        }

        // What a prefab holds that an address can name: its icons, and every mesh, material and
        // sound of each of its objects.
        internal static List<string> Describe(string prefab)
        {
            var lines = new List<string>();

            // Resolved the same way as Get: registered prefabs first, then the bundles, with this
            // assembly as the asking mod.
            var go = Prefabs.Find(prefab) ?? FromBundles(typeof(GameObject), prefab, typeof(GameAssets).Assembly)
                as GameObject;
            if (go == null)
            {
                string near = Nearest(typeof(GameObject), new AssetAddress { Root = prefab });
                lines.Add("No prefab is named '" + prefab + "'" + (near != null ? " (closest: " + near + ")" : "") +
                    ".");
                return lines;
            }

            // Icons come first and are counted from 0 until Take gives none; only the root's own
            // components are asked.
            int i = 0;
            while (true)
            {
                var o = Take(typeof(Sprite), go, i, false);
                if (o == null)
                {
                    break;
                }

                Add(lines, "icon", o, go, go.transform, i);
                i++;
            }

            // Every object in the tree, inactive ones included, gets its own meshes, materials and
            // sounds listed with slots counted on that object alone.
            foreach (var tr in go.GetComponentsInChildren<Transform>(true))
            {
                foreach (var t in new[] { typeof(Mesh), typeof(Material), typeof(AudioClip) })
                {
                    var ch = 0;
                    while (true)
                    {
                        var o = Take(t, tr.gameObject, ch, false);
                        if (o == null)
                        {
                            break;
                        }

                        // A material on the prefab itself is numbered as the whole tree counts it.
                        int within = ch;
                        if (t == typeof(Material) && tr == go.transform)
                        {
                            within = 0;
                            // Searches TakeFrom's whole-tree count for this very material. Take a
                            // root particle renderer with one material and a child mesh renderer
                            // with two: the root's material numbers 2, because particle materials
                            // come last.
                            while (TakeFrom(t, go, within) != o)
                            {
                                within++;
                            }
                        }

                        // Kinds print as 'mesh', 'material' and 'sound'.
                        Add(lines, t == typeof(AudioClip) ? "sound" : t.Name.ToLowerInvariant(),
                            o, go, tr, within);
                        ch++;
                    }
                }
            }

            if (lines.Count == 0)
            {
                lines.Add(prefab + " has no mesh, material, icon or sound.");
            }

            return lines;
        }

        private static void Add(List<string> lines, string kind, UnityEngine.Object o, GameObject root,
            Transform t, int slot)
        {
            string child = "";
            // Builds the child path by walking up through the parents to the root, so an object at
            // root/Body/Blade gives 'Body/Blade'.
            for (Transform c = t; c != root.transform; c = c.parent)
            {
                child = c.name + (child.Length > 0 ? "/" + child : "");
            }

            // A child's slot 0 is written as -1, while the root always keeps its slot. The root's
            // first mesh is therefore given with slot 0, and a child's first mesh without a slot.
            var a = new AssetAddress
            {
                Root = root.name,
                Child = child,
                Slot = slot > 0 || child.Length == 0 ? slot : -1
            };

            lines.Add(kind + " '" + o.name + "': " + StandInRules.NameFor(a));
        }

        // The game assets' state for the report: who made them all loadable, each mod's tally, the
        // notes, and what is kept loaded for which mods.
        internal static void DescribeForReport(ReportDocument d)
        {
            d.Line("All game assets loadable", _allBy != null ? "yes, asked for by " + _allBy : "not asked for");

            foreach (var kv in Tallies)
            {
                d.Line(StandInRules.Summary(kv.Key, kv.Value.Filled, kv.Value.Missing.Count,
                    kv.Value.Skipped.Count));
                foreach (var m in kv.Value.Missing)
                {
                    d.Line("  " + m);
                }
            }

            foreach (var n in Notes)
            {
                d.Line(n);
            }

            d.Line("Game assets kept loaded for mods", Holds.Count);
            var paths = new List<string>(Holds.Keys);
            paths.Sort(StringComparer.Ordinal);
            // At most 50 held paths are listed, sorted by path, followed by a count of the rest.
            const int limit = 50;
            for (int i = 0; i < paths.Count && i < limit; i++)
            {
                var mods = new List<string>(Holds[paths[i]].Mods);
                mods.Sort(StringComparer.Ordinal);
                d.Line("  " + paths[i] + " (" + string.Join(", ", mods.ToArray()) + ")");
            }

            if (paths.Count > limit)
            {
                d.Line("  and " + (paths.Count - limit) + " more");
            }
        }

        // One pass over a prefab or asset: every stand-in it names swapped for the game's object.
        private sealed class Walk
        {
            internal Assembly Mod;
            internal int Filled;
            /// <summary>
            /// Place text for messages, set before each component or asset is walked. Missing and
            /// Skipped entries begin with it.
            /// </summary>
            internal string Where = "";
            internal readonly List<string> Skipped = new List<string>();
            internal readonly List<string> Missing = new List<string>();

            /// <summary>
            /// Objects and lists already walked in this pass, by identity, so a shared material or
            /// a reference cycle is visited once.
            /// </summary>
            private readonly HashSet<object> _seen = new HashSet<object>(new ByReference());
            private readonly Dictionary<GameObject, GameObject> _replaced = new Dictionary<GameObject, GameObject>();

            internal void Prefab(GameObject prefab)
            {
                if (prefab.scene.IsValid())
                {
                    foreach (var stand in ChildStandIns(prefab))
                    {
                        Child(prefab, stand);
                    }
                }

                foreach (var c in prefab.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || _replaced.ContainsKey(c.gameObject))
                    {
                        continue;
                    }

                    Where = prefab.name + (c.gameObject == prefab ? "" : "/" + c.gameObject.name) + ", " +
                        c.GetType().Name;
                    // Native covers the engine's own properties; Fields covers scripts, through
                    // the serialized fields FieldPlan lists.
                    Native(c);
                    if (c is MonoBehaviour)
                    {
                        Fields(c, c.GetType());
                    }
                }

                // Destroyed only after every reference in the prefab has been redirected to the
                // copies.
                foreach (var stand in _replaced.Keys)
                {
                    UnityEngine.Object.DestroyImmediate(stand);
                }
            }

            // A child stand-in: a copy of the game's object put in its place.
            private void Child(GameObject prefab, Transform stand)
            {
                if (stand == null)
                {
                    return;
                }

                for (var p = stand.parent; p != null; p = p.parent)
                {
                    if (_replaced.ContainsKey(p.gameObject))
                    {
                        return;
                    }
                }

                Where = prefab.name + "/" + stand.name;
                var found = Lookup(typeof(GameObject), stand.name) as GameObject;
                if (found == null)
                {
                    return;
                }

                var copy = UnityEngine.Object.Instantiate(found, Prefabs.Root, false);
                if (copy.GetComponentInChildren<ZNetView>(true) != null)
                {
                    LooksOnly(copy);
                }

                // Instantiate appends '(Clone)' to the name, so the game's name is put back.
                copy.name = found.name;
                copy.SetActive(stand.gameObject.activeSelf);
                copy.transform.SetParent(stand.parent, false);
                copy.transform.localPosition = stand.localPosition;
                copy.transform.localRotation = stand.localRotation;
                copy.transform.localScale = stand.localScale;
                copy.transform.SetSiblingIndex(stand.GetSiblingIndex());
                _replaced[stand.gameObject] = copy;
                FromGame.Add(copy.GetInstanceID());
            }

            // A networked copy keeps only its looks: scripts nothing requires, and rigidbodies, go.
            private static void LooksOnly(GameObject copy)
            {
                // Removes scripts in rounds. A script that another one requires is kept in a round
                // and may go in a later round once its requirer is gone. Rounds stop when nothing
                // is kept or when a round keeps no fewer than the one before: rounds keeping 3, 1,
                // 1 stop at the third. LightFlicker and LightLod are never removed.
                var last = int.MaxValue;
                while (true)
                {
                    var kept = 0;
                    foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (b == null || b is LightFlicker || b is LightLod)
                        {
                            continue;
                        }

                        if (Needed(b))
                        {
                            kept++;
                        }
                        else
                        {
                            UnityEngine.Object.DestroyImmediate(b);
                        }
                    }

                    if (kept == 0 || kept >= last)
                    {
                        break;
                    }

                    last = kept;
                }

                // Rigidbodies are removed after the scripts.
                foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
                {
                    UnityEngine.Object.DestroyImmediate(body);
                }
            }

            /// <summary>
            /// True when another script on the same object declares RequireComponent for this
            /// script's type or one of its base types, inherited attributes included.
            /// </summary>
            private static bool Needed(Component c)
            {
                foreach (var other in c.GetComponents<MonoBehaviour>())
                {
                    if (other == null || other == c)
                    {
                        continue;
                    }

                    foreach (RequireComponent r in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    {
                        if (Is(r.m_Type0, c) || Is(r.m_Type1, c) || Is(r.m_Type2, c))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            private static bool Is(Type t, Component c)
            {
                return t != null && t.IsInstanceOfType(c);
            }

            // The engine's own references on a component.
            private void Native(Component c)
            {
                var renderer = c as Renderer;
                if (renderer != null)
                {
                    var materials = renderer.sharedMaterials;
                    var changed = false;
                    for (var i = 0; i < materials.Length; i++)
                    {
                        UnityEngine.Object m = materials[i];
                        if (Swap(typeof(Material), ref m))
                        {
                            materials[i] = (Material)m;
                            changed = true;
                        }
                        else
                        {
                            Asset(m);
                        }
                    }

                    if (changed)
                    {
                        renderer.sharedMaterials = materials;
                    }

                    // Renderer subtypes add their own references: a sprite, a skinned mesh, and a
                    // particle trail material and mesh.
                    var sprite = renderer as SpriteRenderer;
                    if (sprite != null)
                    {
                        UnityEngine.Object s = sprite.sprite;
                        if (Swap(typeof(Sprite), ref s))
                        {
                            sprite.sprite = (Sprite)s;
                        }
                    }

                    var skinned = renderer as SkinnedMeshRenderer;
                    if (skinned != null)
                    {
                        UnityEngine.Object mesh = skinned.sharedMesh;
                        if (Swap(typeof(Mesh), ref mesh))
                        {
                            skinned.sharedMesh = (Mesh)mesh;
                        }
                    }

                    var particles = renderer as ParticleSystemRenderer;
                    if (particles != null)
                    {
                        UnityEngine.Object trail = particles.trailMaterial;
                        if (Swap(typeof(Material), ref trail))
                        {
                            particles.trailMaterial = (Material)trail;
                        }
                        else
                        {
                            Asset(trail);
                        }

                        UnityEngine.Object mesh = particles.mesh;
                        if (Swap(typeof(Mesh), ref mesh))
                        {
                            particles.mesh = (Mesh)mesh;
                        }
                    }

                    // A renderer ends here, so none of the kinds below is checked for it.
                    return;
                }

                var filter = c as MeshFilter;
                if (filter != null)
                {
                    UnityEngine.Object mesh = filter.sharedMesh;
                    if (Swap(typeof(Mesh), ref mesh))
                    {
                        filter.sharedMesh = (Mesh)mesh;
                    }

                    return;
                }

                // A collider has a physics material, and a mesh collider also has a mesh.
                var collider = c as Collider;
                if (collider != null)
                {
                    UnityEngine.Object physics = collider.sharedMaterial;
                    if (Swap(typeof(PhysicsMaterial), ref physics))
                    {
                        collider.sharedMaterial = (PhysicsMaterial)physics;
                    }

                    var meshCollider = collider as MeshCollider;
                    if (meshCollider != null)
                    {
                        UnityEngine.Object mesh = meshCollider.sharedMesh;
                        if (Swap(typeof(Mesh), ref mesh))
                        {
                            meshCollider.sharedMesh = (Mesh)mesh;
                        }
                    }

                    return;
                }

                var source = c as AudioSource;
                if (source != null)
                {
                    UnityEngine.Object clip = source.clip;
                    if (Swap(typeof(AudioClip), ref clip))
                    {
                        source.clip = (AudioClip)clip;
                    }

                    return;
                }

                var animator = c as Animator;
                if (animator != null)
                {
                    UnityEngine.Object controller = animator.runtimeAnimatorController;
                    if (Swap(typeof(RuntimeAnimatorController), ref controller))
                    {
                        animator.runtimeAnimatorController = (RuntimeAnimatorController)controller;
                    }
                }
            }

            // A material's shader and textures, or a scriptable object's fields.
            internal void Asset(UnityEngine.Object o)
            {
                // Null, anything filling put in, and anything already seen in this walk are
                // skipped.
                if (o == null || FromGame.Contains(o.GetInstanceID()) || !_seen.Add(o))
                {
                    return;
                }

                var material = o as Material;
                if (material == null)
                {
                    // Anything that is neither a material nor a scriptable object is ignored.
                    if (o is ScriptableObject)
                    {
                        Fields(o, o.GetType());
                    }

                    return;
                }

                var shader = material.shader;
                if (shader != null && StandInRules.IsStandIn(shader.name))
                {
                    var queue = material.renderQueue;
                    var ownQueue = queue != shader.renderQueue;
                    UnityEngine.Object s = shader;
                    if (Swap(typeof(Shader), ref s))
                    {
                        material.shader = (Shader)s;
                        if (ownQueue)
                        {
                            material.renderQueue = queue;
                        }
                    }
                }

                // Every texture property is declared as Texture, so a texture of any kind may fill
                // it.
                foreach (var name in material.GetTexturePropertyNames())
                {
                    UnityEngine.Object t = material.GetTexture(name);
                    if (Swap(typeof(Texture), ref t))
                    {
                        material.SetTexture(name, (Texture)t);
                    }
                }
            }

            /// <summary>
            /// Returns whether any field was written; Value uses this to know that a struct's boxed
            /// copy must be stored back.
            /// </summary>
            private bool Fields(object holder, Type type)
            {
                var wrote = false;
                foreach (var f in FieldPlan.Of(type))
                {
                    // For a struct, holder is the boxed copy that Value hands back for writing.
                    var v = f.GetValue(holder);
                    if (v == null)
                    {
                        continue;
                    }

                    bool write;
                    v = Value(v, f.FieldType, out write);
                    if (write)
                    {
                        f.SetValue(holder, v);
                        wrote = true;
                    }
                }

                return wrote;
            }

            private object Value(object v, Type declared, out bool write)
            {
                write = false;
                // Dispatches on the declared type. Unity references are swapped or walked; lists
                // and arrays are walked element by element in place; structs are walked field by
                // field on a boxed copy; other class instances are walked once each, by their
                // runtime type.
                if (typeof(UnityEngine.Object).IsAssignableFrom(declared))
                {
                    var o = v as UnityEngine.Object;
                    if (o == null)
                    {
                        return v;
                    }

                    if (Swap(declared, ref o))
                    {
                        write = true;
                        return o;
                    }

                    if (o is Material || o is ScriptableObject)
                    {
                        Asset(o);
                    }

                    return v;
                }

                var list = v as IList;
                if (list != null)
                {
                    // A list seen before is not walked again. Elements are written back in place,
                    // so the field itself never needs a write.
                    if (!_seen.Add(v))
                    {
                        return v;
                    }

                    var element = FieldPlan.ElementOf(declared);
                    for (var i = 0; i < list.Count; i++)
                    {
                        var e = list[i];
                        if (e == null)
                        {
                            continue;
                        }

                        bool changed;
                        e = Value(e, element, out changed);
                        if (changed)
                        {
                            list[i] = e;
                        }
                    }

                    return v;
                }

                // The caller writes the struct back only when one of its fields changed.
                if (declared.IsValueType)
                {
                    write = Fields(v, declared);
                    return v;
                }

                if (_seen.Add(v))
                {
                    Fields(v, v.GetType());
                }

                return v;
            }

            // A stand-in swapped for what it names; false where the value is no stand-in or names
            // nothing found.
            private bool Swap(Type declared, ref UnityEngine.Object value)
            {
                if (value == null)
                {
                    return false;
                }

                var component = value as Component;
                var name = component != null ? component.gameObject.name : value.name;
                if (!StandInRules.IsStandIn(name))
                {
                    return false;
                }

                // A field declared only as UnityEngine.Object asks for the value's own runtime
                // kind.
                var type = declared == typeof(UnityEngine.Object) ? value.GetType() : declared;
                var go = component != null ? component.gameObject : value as GameObject;
                GameObject copy;
                // A reference to a replaced child, or to a component on it, is pointed at the copy
                // or at the copy's component of that type. The result is false when the copy has
                // no such component.
                if (go != null && _replaced.TryGetValue(go, out copy))
                {
                    value = type == typeof(GameObject) ? (UnityEngine.Object)copy : copy.GetComponent(type);
                    return value != null;
                }

                if (go != null && go.transform.parent != null)
                {
                    return false;
                }

                var found = Lookup(type, name);
                if (found == null)
                {
                    return false;
                }

                value = found;
                return true;
            }

            private UnityEngine.Object Lookup(Type type, string name)
            {
                AssetAddress a;
                var kind = Kind(type);
                bool read;
                if (type == typeof(Shader))
                {
                    a = new AssetAddress { Root = name.Substring("rs~".Length) };
                    read = a.Root.Length > 0;
                }
                else
                {
                    read = StandInRules.TryParse(name, out a);
                }

                if (!read)
                {
                    Missing.Add(Where + ": '" + name + "' names no asset.");
                    return null;
                }

                AssetAddress exact;
                // Other kinds first try an exact reading of the name, when it has one, and fall
                // back to the general reading.
                var found = (type != typeof(Shader) && StandInRules.TryParseExact(name, out exact)
                    ? Get(type, exact, Mod) : null) ?? Get(type, a, Mod);
                if (found != null)
                {
                    // Each found object goes into FromGame, so later walks leave it alone.
                    Filled++;
                    FromGame.Add(found.GetInstanceID());
                    return found;
                }

                // On a headless session, kinds that only players need are counted as skipped, not
                // missing.
                if (Session.IsHeadless && StandInRules.OnlyForPlayers(kind))
                {
                    Skipped.Add(Where + name);
                    return null;
                }

                // A nearest-name hint is added only once the world has loaded.
                Missing.Add(StandInRules.Missing(Where, kind, a, _worldSeen ? Nearest(type, a) : null, _allBy != null));
                return null;
            }
        }

        // Which serialized fields of a type can hold a reference to a Unity object.
        private static class FieldPlan
        {
            /// <summary>
            /// A cached plan per type. Holds caches, for types nested inside fields, whether they
            /// can hold a Unity reference at all.
            /// </summary>
            private static readonly Dictionary<Type, FieldInfo[]> Plans = new Dictionary<Type, FieldInfo[]>();
            private static readonly Dictionary<Type, bool> Holds = new Dictionary<Type, bool>();

            internal static FieldInfo[] Of(Type type)
            {
                FieldInfo[] plan;
                if (Plans.TryGetValue(type, out plan))
                {
                    return plan;
                }

                var fields = new List<FieldInfo>();
                // Walks up the base types and stops at MonoBehaviour, ScriptableObject or object,
                // so the fields of those bases are never read.
                for (var t = type;
                    t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject);
                    t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly))
                    {
                        // Readonly and NonSerialized fields are skipped, and a non-public field
                        // needs SerializeField to be read.
                        if (f.IsInitOnly || f.IsNotSerialized)
                        {
                            continue;
                        }

                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))
                        {
                            continue;
                        }

                        if (CanHold(f.FieldType))
                        {
                            fields.Add(f);
                        }
                    }
                }

                // Cached even when empty, so a type with nothing to fill is planned once.
                return Plans[type] = fields.ToArray();
            }

            internal static Type ElementOf(Type t)
            {
                // CanHold admits arrays and List<T> as the only collections, so the element is
                // either the array's or the list's single argument.
                return t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
            }

            private static bool CanHold(Type t)
            {
                if (typeof(UnityEngine.Object).IsAssignableFrom(t))
                {
                    return true;
                }

                bool can;
                if (Holds.TryGetValue(t, out can))
                {
                    return can;
                }

                if (t.IsArray)
                {
                    // Only one-dimensional arrays count.
                    return Holds[t] = t.GetArrayRank() == 1 && CanHold(t.GetElementType());
                }

                if (t.IsGenericType)
                {
                    return Holds[t] = t.GetGenericTypeDefinition() == typeof(List<>) && CanHold(ElementOf(t));
                }

                // Primitives, enums, pointers, abstract and interface types, types not marked
                // serializable, and types in System or UnityEngine namespaces are never walked
                // into.
                if (t.IsPrimitive || t.IsEnum || t.IsPointer || t.IsAbstract || t.IsInterface || !t.IsSerializable ||
                    (t.Namespace != null && (t.Namespace.StartsWith("System", StringComparison.Ordinal) ||
                        t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal))))
                {
                    return Holds[t] = false;
                }

                // Taken as able while its own fields are read, so a type that holds itself ends.
                Holds[t] = true;
                // A type is able when FieldPlan lists at least one of its fields. A class whose
                // only field is a List of its own type ends as able, because the element check
                // reads the guess set above.
                return Holds[t] = Of(t).Length != 0;
            }
        }
    }
}
