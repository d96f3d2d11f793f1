// Stand-in for the engine's object model and frame loop: objects, game objects, components,
// transforms, and Loop.Frame, which runs one frame of every live behaviour.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        string _name;
        internal bool Destroyed;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags;

        // A destroyed object compares equal to null and converts to false.
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Does nothing in this stub, which has no scenes; in Unity it keeps the object alive
        /// across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static void Destroy(Object o) => Loop.Doomed.Add(o);
        public static void Destroy(Object o, float t) => Loop.Later.Add((Time.time + t, o));

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Copy(go, null);
            if (original is Component c) return (T)(Object)Copy(c.gameObject, null).GetComponent(c.GetType());
            // A plain object is copied shallowly here, so arrays and lists stay shared with the
            // original; Unity's Instantiate copies serialized fields, arrays included.
            var o = (T)original.MemberwiseClone();
            o.name = original.name + "(Clone)";
            return o;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Copy(original, null, position, rotation);

        /// <summary>
        /// worldPositionStays is ignored, so the copy always keeps its local position under the
        /// parent; in Unity, true keeps the original's world position instead.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
            Copy(original, parent);

        // Copies a whole hierarchy; fields that point inside it are pointed at the copies.
        static GameObject Copy(GameObject src, Transform parent, Vector3? pos = null, Quaternion? rot = null)
        {
            var map = new Dictionary<Object, Object>();
            var root = Clone(src, map);
            root.name = src.name + "(Clone)";
            root.transform.SetParent(parent, false);
            if (pos != null) { root.transform.position = pos.Value; root.transform.rotation = rot.Value; }
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var copy)) f.SetValue(c, copy);
            root.Wake();
            return root;
        }

        static GameObject Clone(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, ActiveSelf = src.ActiveSelf };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            foreach (var c in src.Components.Skip(1))
            {
                var cc = (Component)c.MemberwiseClone();
                cc.gameObject = go;
                if (cc is Behaviour b) b.Awoken = b.Started = false;
                go.Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in src.transform.Children.ToList())
                Clone(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also calls Awake on the new
        /// object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool ActiveSelf = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => ActiveSelf;
        public bool activeInHierarchy => ActiveSelf && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool on)
        {
            ActiveSelf = on;
            if (on) Wake();
        }

        // Awake for every behaviour that is now active and hasn't had it.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var b in Components.OfType<Behaviour>().ToList())
                if (!b.Awoken) { b.Awoken = true; Loop.Call(b, "Awake"); }
            foreach (var t in transform.Children.ToList()) t.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is Behaviour b && activeInHierarchy) { b.Awoken = true; Loop.Call(b, "Awake"); }
            return c;
        }

        public Component GetComponent(Type t) => Components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.Destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();

        /// <summary>
        /// Inactive objects are searched too in this stub; Unity's GetComponentInParent without
        /// includeInactive skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var t in transform.Children)
                foreach (var g in t.gameObject.Tree(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        internal bool Awoken, Started;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }

        public Vector3 position
        {
            // Parent scale plays no part here, because this stub has no scale; in Unity, position
            // also follows the parents' scale.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.Children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine("Warning: " + m);
        public static void LogError(object m) => Console.WriteLine("Error: " + m);
    }

    // Stand-in only: runs the engine's frames.
    public static class Loop
    {
        internal static readonly HashSet<Object> Doomed = new HashSet<Object>();
        internal static readonly List<(float At, Object Obj)> Later = new List<(float, Object)>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Behaviour b, string method)
        {
            var type = b.GetType();
            if (!Methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{method} of {b.name}: {e.InnerException}"); }
        }

        // One frame: Start once before a behaviour's first Update, Update on every enabled behaviour
        // of an active object, then what Destroy marked is destroyed, with OnDestroy.
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            // Only Start, Update and OnDestroy are ever called here; Unity also sends OnEnable,
            // OnDisable, LateUpdate and FixedUpdate, which this loop never calls.
            foreach (var b in GameObject.All.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<Behaviour>().ToList()))
            {
                if (!b.enabled || b.Destroyed || !b.gameObject.activeInHierarchy) continue;
                if (!b.Started) { b.Started = true; Call(b, "Start"); }
                if (b.enabled && !b.Destroyed) Call(b, "Update");
            }
            foreach (var l in Later.Where(l => l.At <= Time.time).ToList()) { Later.Remove(l); Doomed.Add(l.Obj); }
            while (Doomed.Count > 0)
            {
                var o = Doomed.First();
                Doomed.Remove(o);
                if (o.Destroyed) continue;
                if (o is GameObject go)
                {
                    foreach (var t in go.transform.Children.ToList()) Doomed.Add(t.gameObject);
                    foreach (var c in go.Components.ToList()) Kill(c);
                    go.transform.parent = null;
                    go.Destroyed = true;
                    GameObject.All.Remove(go);
                }
                else if (o is Component c) Kill(c);
                else o.Destroyed = true;
            }
        }

        static void Kill(Component c)
        {
            if (c.Destroyed) return;
            if (c is Behaviour b && b.Awoken) Call(b, "OnDestroy");
            c.Destroyed = true;
            if (!(c is Transform)) c.gameObject.Components.Remove(c);
        }
    }
}
