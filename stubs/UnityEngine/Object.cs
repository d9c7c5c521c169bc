/*
 * Stand-in for UnityEngine's Object: not the real engine; only what Runeskald calls.
 * Every live Object sits in a registry (read by Resources.FindObjectsOfTypeAll). Destroyed
 * objects compare equal to null as in the engine. Instantiate copies a GameObject tree:
 * new GameObjects, each component copied shallowly and re-attached, references inside the
 * copy to objects of the original tree re-pointed at their copies, events emptied of runtime
 * listeners and lists copied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Flags the engine keeps on objects; stored only.</summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    /// <summary>Base of everything the engine owns: name, registry, lifetime.</summary>
    public class Object
    {
        private static readonly HashSet<Object> _live = new HashSet<Object>();
        private static int _nextId = 1;

        private string _name = "";
        internal bool _destroyed;
        internal bool _dontDestroy;
        private int _id;

        /// <summary>Object name.</summary>
        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        /// <summary>Stored flags.</summary>
        public HideFlags hideFlags { get; set; }

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            _id = _nextId++;
            _destroyed = false;
            lock (_live) _live.Add(this);
        }

        /// <summary>Unique id of this object.</summary>
        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => _id;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        /// <summary>All live objects assignable to the type.</summary>
        internal static List<Object> LiveOfType(Type type)
        {
            var list = new List<Object>();
            lock (_live) {
                foreach (var o in _live)
                    if (!o._destroyed && type.IsInstanceOfType(o))
                        list.Add(o);
            }
            list.Sort((x, y) => x._id.CompareTo(y._id));
            return list;
        }

        internal static void Unregister(Object o)
        {
            o._destroyed = true;
            lock (_live) _live.Remove(o);
        }

        // ---- Instantiate ----

        /// <summary>Copy of the object (a whole tree for GameObjects and components).</summary>
        public static Object Instantiate(Object original) => CloneAny(original, null, false);

        public static Object Instantiate(Object original, Transform parent) => CloneAny(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => CloneAny(original, parent, instantiateInWorldSpace);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            var o = CloneAny(original, null, false);
            var t = TransformOf(o);
            if (t != null) {
                t.position = position;
                t.rotation = rotation;
            }
            return o;
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var o = CloneAny(original, parent, false);
            var t = TransformOf(o);
            if (t != null) {
                t.position = position;
                t.rotation = rotation;
            }
            return o;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneAny(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)CloneAny(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneAny(original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        private static Transform TransformOf(Object o)
        {
            if (o is GameObject go) return go.transform;
            if (o is Component c) return c.transform;
            return null;
        }

        private static Object CloneAny(Object original, Transform parent, bool worldStays)
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject rootGo = original as GameObject ?? (original as Component)?.gameObject;
            if (rootGo == null) {
                // A shallow copy, so lists, arrays and other referenced objects stay shared with
                // the original, unlike the engine, which copies an asset's serialized data into
                // the clone.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy._dontDestroy = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var newRoot = CloneTree(rootGo, map);
            newRoot.name = rootGo.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component comp)
                    Remap(comp, map);
            newRoot.transform.SetParent(parent, worldStays);
            newRoot.RunActivation();
            return original is GameObject ? newRoot : map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true);
            go._activeSelf = src._activeSelf;
            go.layer = src.layer;
            go.tag = src.tag;
            map[src] = go;
            foreach (var c in src._components) {
                if (c._destroyed) continue;
                // MemberwiseClone keeps every field, private and non-serialized ones included, and
                // Remap later re-creates only List<> fields and events, so arrays and nested plain
                // objects stay shared; the engine copies only serialized fields, gives arrays and
                // nested data their own copies and leaves non-serialized fields at their initial
                // values.
                var copy = (Component)c.MemberwiseClone();
                copy.Register();
                copy._gameObject = go;
                if (copy is MonoBehaviour mb) {
                    mb._awoken = false;
                    mb._started = false;
                    mb._enabledCalled = false;
                }
                if (copy is Transform t) {
                    t._parent = null;
                    t._children = new List<Transform>();
                    go._transform = t;
                }
                go._components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children) {
                var cgo = CloneTree(child.gameObject, map);
                cgo.transform._parent = go.transform;
                go.transform._children.Add(cgo.transform);
            }
            return go;
        }

        private static void Remap(Component comp, Dictionary<Object, Object> map)
        {
            for (var type = comp.GetType(); type != null && type != typeof(Object); type = type.BaseType) {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (f.Name == "_gameObject" || f.Name == "_parent" || f.Name == "_children")
                        continue;
                    if (f.IsInitOnly) continue;
                    var value = f.GetValue(comp);
                    if (value == null) continue;
                    if (value is Object o) {
                        if (map.TryGetValue(o, out var repl))
                            f.SetValue(comp, repl);
                    } else if (value is Events.UnityEventBase ev) {
                        f.SetValue(comp, ev.FreshCopy());
                    } else if (value is IList list && f.FieldType.IsGenericType
                        && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)) {
                        var copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var item in list)
                            copy.Add(item is Object io && map.TryGetValue(io, out var r) ? r : item);
                        f.SetValue(comp, copy);
                    }
                }
            }
        }

        // ---- Destroy ----

        /// <summary>Destroys the object now (the stand-in does not wait for the frame end).</summary>
        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        /// <summary>Destroys the object after the given seconds of StandInLoop time (now if 0).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f)
                DestroyImmediate(obj);
            else
                StandInLoop.Schedule(Time.time + t, () => DestroyImmediate(obj));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Component c)
                c.DestroyComponent();
            else
                Unregister(obj);
        }

        /// <summary>
        /// The flag is ignored, so assets are destroyed just like scene objects, unlike the engine,
        /// which refuses to destroy an asset unless allowDestroyingAssets is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        /// <summary>Marks the object (its root object for GameObjects/components) as kept across scenes.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            var t = TransformOf(target);
            // Only a flag is set; the object's scene does not change, unlike the engine, which
            // moves the root object into a separate scene kept across loads.
            if (t != null)
                t.root.gameObject._dontDestroy = true;
            else
                target._dontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object FindObjectOfType(Type type)
        {
            foreach (var o in FindObjectsOfType(type))
                return o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var all = FindObjectsOfType(typeof(T));
            var arr = new T[all.Length];
            for (int i = 0; i < all.Length; i++) arr[i] = (T)all[i];
            return arr;
        }

        /// <summary>Live objects of the type, leaving out those on inactive GameObjects.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (var o in LiveOfType(type)) {
                if (o is GameObject g && !g.activeInHierarchy) continue;
                if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                list.Add(o);
            }
            return list.ToArray();
        }
    }
}
