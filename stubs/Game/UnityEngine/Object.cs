// Stand-in for UnityEngine.Object, Component, Behaviour, MonoBehaviour and GameObject: objects with
// instance ids, Unity's "a destroyed object == null", components on game objects and the
// component lookups through the transform hierarchy.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private readonly int _id;
        private string _name = "";

        internal bool Destroyed;

        public Object() { _id = ++_nextId; }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _id;

        private static bool IsGone(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = IsGone(a), bGone = IsGone(b);
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Marks the object destroyed at once (Unity waits for the end of the frame).</summary>
        public static void Destroy(Object obj)
        {
            if (IsGone(obj)) return;
            // Here a Transform takes its whole game object with it, while Unity refuses to destroy
            // a Transform and logs an error.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform t) t.gameObject.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.Destroyed = true;
        }

        /// <summary>
        /// The body is empty here, so the object stays in its scene, while Unity moves it into a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        /// <summary>Every T on the active game objects of the loaded scenes.</summary>
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Scene s in SceneManager.Loaded())
                foreach (GameObject root in s.Roots())
                    root.Collect(found, false);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; } }

        internal void Attach(GameObject go) { _gameObject = go; }

        /// <summary>Called once the component sits on its game object.</summary>
        protected internal virtual void Awake() { }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public int StoppedCoroutines { get; private set; }

        /// <summary>Nothing runs coroutines here; the calls are counted.</summary>
        public void StopAllCoroutines() { StoppedCoroutines++; }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        /// <summary>The scene a root object lies in; children take their root's.</summary>
        internal SceneData Scene;

        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }

        /// <summary>As in Unity, a new object is a root of the active scene.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            _components.Add(transform);
            Scene = SceneManager.ActiveData;
            Scene?.Roots.Add(this);
        }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (Destroyed || !_activeSelf) return false;
                Transform p = transform.parent;
                if (p != null) return p.gameObject.activeInHierarchy;
                return Scene != null && Scene.IsLoaded;
            }
        }

        /// <summary>
        /// Only the flag is stored here, while Unity also calls OnEnable or OnDisable on the
        /// object's components.
        /// </summary>
        public void SetActive(bool value) { _activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            _components.Add(c);
            // Awake runs at once even on an inactive object, while Unity defers it until the
            // object is first activated.
            c.Awake();
            return c;
        }

        public T GetComponent<T>()
        {
            for (int i = 0; i < _components.Count; i++)
                if (_components[i] is T t) return t;
            return default;
        }

        /// <summary>Depth first from this object; inactive objects only with includeInactive.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        /// <summary>This object, then its parents; only active objects count.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            for (int i = 0; i < _components.Count; i++)
                if (_components[i] is T t) into.Add(t);
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Collect(into, includeInactive);
        }

        internal void RemoveComponent(Component c)
        {
            c.Destroyed = true;
            _components.Remove(c);
        }

        internal void DestroyTree()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
                transform.GetChild(i).gameObject.DestroyTree();
            transform.DetachFromParent();
            Scene?.Roots.Remove(this);
            foreach (Component c in _components) c.Destroyed = true;
            Destroyed = true;
        }
    }
}
