/*
 * Stand-in for UnityEngine's GameObject: not the real engine; only what Runeskald calls.
 * Keeps a name, an active flag and a list of components whose first entry is the Transform
 * (a RectTransform when asked for one or when a UI component is added). AddComponent makes
 * the component and, if the object is active in the hierarchy, calls its Awake and then
 * OnEnable at once (any visibility, found by reflection); a component added while inactive
 * gets them when the object becomes active. Component lookups match by assignability, so
 * base classes and interfaces work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>An object in the scene: name, active state, components.</summary>
    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject _constructing;

        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        /// <summary>False for an object loaded from a bundle (an asset), true for one made or copied in the scene.</summary>
        internal bool _inScene = true;

        public SceneManagement.Scene scene => new SceneManagement.Scene(_inScene);

        /// <summary>Layer number; stored only.</summary>
        public int layer { get; set; }

        /// <summary>Tag; stored only.</summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AttachTransform(typeof(Transform));
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = typeof(Transform);
            foreach (var c in components)
                if (typeof(Transform).IsAssignableFrom(c)) tt = c;
            AttachTransform(tt);
            foreach (var c in components)
                if (!typeof(Transform).IsAssignableFrom(c))
                    AddComponent(c);
        }

        // Used by Instantiate: no transform yet, the copied one is attached after.
        internal GameObject(string name, bool bare)
        {
            this.name = name;
        }

        private void AttachTransform(Type type)
        {
            _transform = (Transform)Create(type);
            _components.Insert(0, _transform);
        }

        private Component Create(Type type)
        {
            var prev = _constructing;
            _constructing = this;
            try {
                var c = (Component)Activator.CreateInstance(type, true);
                c._gameObject = this;
                return c;
            } catch (TargetInvocationException e) when (e.InnerException != null) {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            } finally {
                _constructing = prev;
            }
        }

        /// <summary>The object itself (as Component.gameObject does).</summary>
        public GameObject gameObject => this;

        /// <summary>The Transform (or RectTransform) of this object.</summary>
        public Transform transform => _transform;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get {
                if (_destroyed) return false;
                for (var t = _transform; t != null; t = t._parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        /// <summary>Changes the active flag; Awake/OnEnable or OnDisable run on the subtree as in the engine.</summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            if (!value) {
                bool was = activeInHierarchy;
                if (was) RunDeactivation();
                _activeSelf = false;
            } else {
                _activeSelf = true;
                RunActivation();
            }
        }

        /// <summary>Awake then OnEnable on every not-yet-awoken or not-enabled behaviour of the active subtree.</summary>
        internal void RunActivation()
        {
            if (!activeInHierarchy) return;
            var list = new List<GameObject>();
            Collect(this, list, false);
            foreach (var go in list)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed && !mb._awoken) {
                        mb._awoken = true;
                        StandInLoop.Call(mb, "Awake");
                    }
            foreach (var go in list)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed && mb.enabled && !mb._enabledCalled
                        && go.activeInHierarchy) {
                        mb._enabledCalled = true;
                        StandInLoop.Call(mb, "OnEnable");
                    }
        }

        internal void RunDeactivation()
        {
            var list = new List<GameObject>();
            Collect(this, list, false);
            foreach (var go in list)
                foreach (var c in go._components.ToArray())
                    if (c is MonoBehaviour mb && mb._enabledCalled) {
                        mb._enabledCalled = false;
                        StandInLoop.Call(mb, "OnDisable");
                    }
        }

        // Objects of the subtree, parents first; inactive branches skipped unless asked.
        private static void Collect(GameObject go, List<GameObject> into, bool includeInactive)
        {
            if (!includeInactive && !go._activeSelf) return;
            into.Add(go);
            foreach (var child in go._transform._children.ToArray())
                Collect(child.gameObject, into, includeInactive);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Makes, attaches and (when active) wakes a component of the type.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) {
                if (componentType.IsInstanceOfType(_transform)) return _transform;
                var old = _transform;
                var rt = (Transform)Create(componentType);
                rt.CopyPlace(old);
                _components[_components.IndexOf(old)] = rt;
                _transform = rt;
                Unregister(old);
                return rt;
            }
            // Apart from this RectTransform step, no attributes on the component type are read, so
            // a [RequireComponent] type gets no required component added here, unlike the engine,
            // which adds the required components along with it.
            if (NeedsRect(componentType) && !(_transform is RectTransform))
                AddComponent(typeof(RectTransform));
            var c = Create(componentType);
            _components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) {
                mb._awoken = true;
                StandInLoop.Call(mb, "Awake");
                if (!mb._destroyed && mb.enabled && !mb._enabledCalled && activeInHierarchy) {
                    mb._enabledCalled = true;
                    StandInLoop.Call(mb, "OnEnable");
                }
            }
            return c;
        }

        // UI components live on RectTransforms in the engine.
        private static bool NeedsRect(Type t)
        {
            string ns = t.Namespace ?? "";
            return ns == "UnityEngine.UI" || ns == "TMPro" || t == typeof(Canvas)
                || typeof(EventSystems.UIBehaviour).IsAssignableFrom(t) && ns != "UnityEngine.EventSystems";
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (var c in _components)
                if (!c._destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => Cast<T>(GetComponents(typeof(T)));

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
            => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var all = GetComponentsInChildren(type, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Cast<T>(GetComponentsInChildren(typeof(T), includeInactive));

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        /// <summary>Matches on this object and its descendants, depth first; inactive ones only if asked.</summary>
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            if (!includeInactive && !activeInHierarchy) return list.ToArray();
            var gos = new List<GameObject>();
            Collect(this, gos, true);
            foreach (var go in gos) {
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go._components)
                    if (!c._destroyed && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
            => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        /// <summary>First match on this object or its ancestors.</summary>
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent) {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (var t = _transform; t != null; t = t._parent) {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                list.AddRange(t.gameObject.GetComponents<T>());
            }
            return list.ToArray();
        }

        private static T[] Cast<T>(Component[] all)
        {
            var arr = new T[all.Length];
            for (int i = 0; i < all.Length; i++) arr[i] = (T)(object)all[i];
            return arr;
        }

        /// <summary>
        /// Any string is accepted as a tag and compared as stored; in the engine a tag must be
        /// defined in the project's tag list, and setting or comparing an undefined one reports an
        /// error.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>First active object with the name, or a path of names from a root.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in LiveOfType(typeof(GameObject))) {
                if (!go.activeInHierarchy) continue;
                if (name.Contains("/")) {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (go.transform.parent == null && go.name == path.Substring(0, slash)) {
                        var t = go.transform.Find(path.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                } else if (go.name == name) {
                    return go;
                }
            }
            return null;
        }

        /// <summary>Calls the named method (any visibility) on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            // If no component has the method, nothing happens here, unlike the engine, whose
            // default RequireReceiver option logs an error when no receiver is found.
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour mb) StandInLoop.Call(mb, methodName);
        }

        internal void DestroyTree()
        {
            if (_destroyed) return;
            if (activeInHierarchy) RunDeactivation();
            var parent = _transform?._parent;
            if (parent != null) {
                parent._children.Remove(_transform);
                _transform._parent = null;
            }
            MarkDestroyed();
        }

        private void MarkDestroyed()
        {
            if (_transform != null)
                foreach (var child in _transform._children.ToArray())
                    child.gameObject.MarkDestroyed();
            foreach (var c in _components.ToArray()) {
                if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed)
                    StandInLoop.Call(mb, "OnDestroy");
                Unregister(c);
            }
            Unregister(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only IsValid is given; the engine's Scene also carries the scene's name, path, build index
    /// and other members.
    /// </summary>
    public struct Scene
    {
        private readonly bool _valid;
        public Scene(bool valid) { _valid = valid; }
        public bool IsValid() => _valid;
    }
}
