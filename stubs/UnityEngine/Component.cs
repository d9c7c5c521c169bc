/*
 * Stand-in for UnityEngine's Component, Behaviour, MonoBehaviour, Transform and RectTransform:
 * not the real engine; only what Runeskald and the other stand-ins call. StandInLoop is the
 * stand-in's frame loop: the host (the example, a test) calls Frame() where the engine would run
 * a frame, and it runs Start once and Update on each live, enabled behaviour, then due timers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;

        protected Component()
        {
            _gameObject = GameObject._constructing;
        }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        internal virtual void DestroyComponent()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour mb) {
                if (mb._enabledCalled) { mb._enabledCalled = false; StandInLoop.Call(mb, "OnDisable"); }
                if (mb._awoken) StandInLoop.Call(mb, "OnDestroy");
            }
            _gameObject?._components.Remove(this);
            Unregister(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled {
            get => _enabled;
            set {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started, _enabledCalled;

        internal void EnabledChanged()
        {
            if (!_awoken || gameObject == null || !gameObject.activeInHierarchy) return;
            if (enabled && !_enabledCalled) { _enabledCalled = true; StandInLoop.Call(this, "OnEnable"); }
            else if (!enabled && _enabledCalled) { _enabledCalled = false; StandInLoop.Call(this, "OnDisable"); }
        }

        /// <summary>Runs the named method of this behaviour after the given seconds of frame time.</summary>
        public void Invoke(string methodName, float time)
        {
            StandInLoop.Schedule(Time.time + time, () => { if (this) StandInLoop.Call(this, methodName); });
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// Only the parent's position is added, and its rotation and scale are ignored, which Unity
        /// applies: under a parent at (5,0,0) scaled by 2, local (1,0,0) is (6,0,0) here but
        /// (7,0,0) in Unity.
        /// </summary>
        public Vector3 position {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        /// <summary>
        /// This is the same as localRotation in this stub, while Unity composes the rotations of
        /// all parents.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t._parent) if (t == parent) return true; return false; }

        internal void CopyPlace(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            _parent = old._parent;
            _children = old._children;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            foreach (var c in _children) c._parent = this;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// With worldPositionStays this stub keeps only the world position, while Unity also keeps
        /// world rotation and scale.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (_parent == parent) return;
            var world = position;
            bool wasActive = gameObject.activeInHierarchy;
            if (_parent != null) _parent._children.Remove(this);
            _parent = parent;
            if (parent != null) parent._children.Add(this);
            if (worldPositionStays) position = world;
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive && !nowActive) gameObject.RunDeactivation();
            else if (!wasActive && nowActive) gameObject.RunActivation();
        }

        public Transform GetChild(int index) => _children[index];

        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>A child by name, or a path of names ("a/b").</summary>
        public Transform Find(string name)
        {
            var t = this;
            foreach (var part in name.Split('/')) {
                Transform found = null;
                foreach (var c in t._children)
                    if (c.gameObject.name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }

        /// <summary>The size from sizeDelta alone: the stand-in lays out no parents.</summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime => time;
        /// <summary>
        /// In this stub both just return time, which moves only when Frame runs; in Unity
        /// realtimeSinceStartup counts real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    /// <summary>The stand-in's frame loop (the engine's player loop). Not part of the engine's API.</summary>
    public static class StandInLoop
    {
        private static readonly List<KeyValuePair<float, Action>> _timers = new List<KeyValuePair<float, Action>>();

        /// <summary>Calls a message method (any visibility, no arguments) if the behaviour's type has it.</summary>
        public static void Call(MonoBehaviour mb, string method)
        {
            for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                return;
            }
        }

        internal static void Schedule(float at, Action action) { _timers.Add(new KeyValuePair<float, Action>(at, action)); }

        /// <summary>One frame: Start then Update on each live enabled behaviour of an active object, then due timers.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour mb in Object.LiveOfType(typeof(MonoBehaviour)).ToArray()) {
                if (!mb || !mb.isActiveAndEnabled || !mb._awoken) continue;
                if (!mb._started) { mb._started = true; Call(mb, "Start"); }
            }
            foreach (MonoBehaviour mb in Object.LiveOfType(typeof(MonoBehaviour)).ToArray())
                if (mb && mb.isActiveAndEnabled && mb._started) Call(mb, "Update");
            foreach (MonoBehaviour mb in Object.LiveOfType(typeof(MonoBehaviour)).ToArray())
                if (mb && mb.isActiveAndEnabled && mb._started) Call(mb, "LateUpdate");
            var due = _timers.FindAll(p => p.Key <= Time.time);
            _timers.RemoveAll(p => p.Key <= Time.time);
            foreach (var p in due) p.Value();
        }
    }
}
