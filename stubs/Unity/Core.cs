/*
 * Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
 * Transform, MonoBehaviour, ScriptableObject), coroutines, Time, Input, Resources and Random.
 * Only the members the mod uses, plus EngineLoop, which plays the engine's frame loop for a host
 * program or a test: Awake on AddComponent or activation, Start once before the first Update, then
 * Update, coroutines and LateUpdate each Tick.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        private int _id = --_nextId;
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, null, position, rotation);

        private static T Instantiate<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject)
            {
                // The copy is a shallow MemberwiseClone, so list, array and class fields stay
                // shared with the original. Unity clones a ScriptableObject through serialization,
                // so they are copied.
                Object copy = (Object)original.MemberwiseClone();
                copy._id = --_nextId;
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            // Only GameObjects, components and ScriptableObjects can be cloned in this stub.
            // Anything else throws, whereas Unity also instantiates other assets such as materials
            // and meshes.
            if (source == null) throw new NotSupportedException("Instantiate of " + original.GetType().Name);
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(map);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            clone.Activate();
            return (T)map[original];
        }

        /// <summary>
        /// With no delay the object is marked destroyed at once and compares equal to null straight
        /// away. Unity puts off the actual destruction until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            if (t > 0f) EngineLoop.DestroyLater(obj, Time.time + t);
            else obj.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>
        /// Empty in this stub: there are no scene loads here. Unity moves the target into its own
        /// scene, where it survives loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>().FirstOrDefault();

        /// <summary>Every live component of type T on an active object, in creation order.</summary>
        internal static List<T> FindAll<T>() where T : Object =>
            EngineLoop.SceneObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToList();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance here, unlike Unity, which calls both when
        /// CreateInstance makes a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        private bool _activeSelf = true;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.Register(this);
        }

        /// <summary>Stand-in for a prefab asset: it never wakes or updates; only its clones do.</summary>
        public static GameObject CreateAsset(string name)
        {
            GameObject go = new GameObject(name);
            go.isAsset = true;
            return go;
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !destroyed && !isAsset && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Here a behaviour only gets Awake, and only the first time it becomes active; OnEnable
        /// and OnDisable are never sent. Unity sends them whenever SetActive changes the active
        /// state.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
            if (value) Activate();
        }

        private static bool _cloning;

        internal void Activate()
        {
            if (_cloning || !activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) EngineLoop.Wake(mb);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                Transform replacement = (Transform)Activator.CreateInstance(type, true);
                replacement.gameObject = this;
                replacement.CopyFrom(transform);
                components[components.IndexOf(transform)] = replacement;
                transform = replacement;
                return replacement;
            }
            Component comp = (Component)Activator.CreateInstance(type, true);
            comp.gameObject = this;
            components.Add(comp);
            comp.OnAdded();
            if (comp is MonoBehaviour mb && activeInHierarchy) EngineLoop.Wake(mb);
            return comp;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            bool outer = !_cloning;
            _cloning = true;
            try { return CloneNode(map); }
            finally { if (outer) _cloning = false; }
        }

        private GameObject CloneNode(Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(name) { _activeSelf = _activeSelf, hideFlags = hideFlags };
            map[this] = clone;
            clone.components.Clear();
            foreach (Component c in components)
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = clone;
                cc.name = c.name;
                map[c] = cc;
                clone.components.Add(cc);
                if (cc is Transform t) clone.transform = t;
            }
            clone.transform.CopyLocal(transform);
            foreach (Transform child in transform.children)
            {
                GameObject childClone = child.gameObject.CloneNode(map);
                childClone.transform.SetParent(clone.transform, false);
            }
            foreach (Component c in components)
                if (!(c is Transform)) CopySerializedFields(c, (Component)map[c], map);
            return clone;
        }

        /// <summary>
        /// Copies public and [SerializeField] fields as Unity's serializer does; references into the
        /// cloned tree point at the clones, and lists and arrays are copied.
        /// </summary>
        private static void CopySerializedFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every public field is copied, even [NonSerialized] ones and types Unity
                    // cannot serialize, and plain class or dictionary values are shared by
                    // reference. Unity leaves non-serialized fields as the constructor set them
                    // and copies [Serializable] class values.
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return o != null && map.TryGetValue(o, out Object mapped) ? mapped : value;
            if (value is Array arr)
            {
                Array copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb) EngineLoop.Unwake(mb);
                c.destroyed = true;
            }
            transform.SetParent(null, false);
            destroyed = true;
            EngineLoop.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        internal virtual void OnAdded() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) EngineLoop.Unwake(mb);
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal void CopyLocal(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }

        internal void CopyFrom(Transform other)
        {
            CopyLocal(other);
            if (other._parent != null)
            {
                Transform p = other._parent;
                other.SetParent(null, false);
                SetParent(p, false);
            }
            foreach (Transform child in other.children.ToArray()) child.SetParent(this, false);
        }

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            _parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (newParent != null) gameObject.Activate();
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }

        /// <summary>
        /// Matches a direct child's name only, so a path such as "a/b" finds nothing here, while
        /// Unity's Transform.Find follows such paths down the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        internal T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(result, includeInactive, true);
            return result.ToArray();
        }

        private void Collect<T>(List<T> result, bool includeInactive, bool root)
        {
            if (!includeInactive && !gameObject.activeSelf && !root) return;
            result.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in children) child.Collect(result, includeInactive, false);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine(routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly IEnumerator _routine;
        private float _resumeAt = float.MinValue;
        private int _lastStepFrame = -1;
        internal bool done;

        internal Coroutine(IEnumerator routine) { _routine = routine; }

        internal void Step()
        {
            if (done || Time.time < _resumeAt || _lastStepFrame == Time.frameCount) return;
            _lastStepFrame = Time.frameCount;
            if (!_routine.MoveNext())
            {
                done = true;
                return;
            }
            // Anything other than WaitForSeconds resumes on the next frame, including a yielded
            // Coroutine or nested IEnumerator. Unity waits for a yielded coroutine to finish.
            _resumeAt = _routine.Current is WaitForSeconds w ? Time.time + w.seconds : float.MinValue;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, E = 101, F8 = 289 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Random
    {
        private static System.Random _rng = new System.Random();
        public static void InitState(int seed) => _rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, whereas Unity's Random.value can. A seed from InitState also
        /// gives System.Random's sequence, not Unity's.
        /// </summary>
        public static float value => (float)_rng.NextDouble();
    }

    /// <summary>
    /// Stand-in for the game's shipped Resources folder: prefabs and assets by path.
    /// </summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (!assets.TryGetValue(path, out Object asset))
            {
                asset = GameAssets.Load(path);
                if (asset != null) assets[path] = asset;
            }
            return asset as T;
        }
    }

    /// <summary>
    /// Plays the engine's frame loop. Tick advances Time, presses the given keys for that frame,
    /// calls Start once, then Update, steps coroutines, calls LateUpdate and runs timed Destroys.
    /// Reset destroys every object, so a host or test starts from an empty world.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> _pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => _objects.Add(go);
        internal static void Unregister(GameObject go) => _objects.Remove(go);
        internal static IEnumerable<GameObject> SceneObjects() => _objects.Where(o => !o.isAsset && !o.destroyed).ToList();
        internal static void DestroyLater(Object obj, float at) => _pendingDestroys.Add(new KeyValuePair<Object, float>(obj, at));

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            _behaviours.Add(mb);
            Call(mb, "Awake");
        }

        internal static void Unwake(MonoBehaviour mb)
        {
            if (!_behaviours.Remove(mb)) return;
            Call(mb, "OnDestroy");
        }

        public static void Tick(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Input.keysDown.Clear();
            Input.keysDown.UnionWith(keysDown);
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.started) continue;
                mb.started = true;
                Call(mb, "Start");
            }
            foreach (MonoBehaviour mb in Live()) Call(mb, "Update");
            foreach (MonoBehaviour mb in Live())
            {
                foreach (Coroutine co in mb.coroutines.ToArray()) co.Step();
                mb.coroutines.RemoveAll(c => c.done);
            }
            foreach (MonoBehaviour mb in Live()) Call(mb, "LateUpdate");
            foreach (KeyValuePair<Object, float> due in _pendingDestroys.Where(p => p.Value <= Time.time).ToList())
            {
                _pendingDestroys.Remove(due);
                due.Key.DestroyNow();
            }
            Input.keysDown.Clear();
        }

        /// <summary>Runs the given number of frames of the given length.</summary>
        public static void Run(int frames, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Tick(deltaTime);
        }

        public static void Reset()
        {
            foreach (GameObject go in _objects.ToList()) go.DestroyNow();
            _objects.Clear();
            _behaviours.Clear();
            _pendingDestroys.Clear();
            Resources.assets.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        private static List<MonoBehaviour> Live() =>
            _behaviours.Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy).ToList();

        private static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!_methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, method)] = mi;
            }
            if (mi == null || mb.destroyed) return;
            try
            {
                mi.Invoke(mb, null);
            }
            catch (TargetInvocationException ex)
            {
                // An exception from Awake, Start, Update, LateUpdate or OnDestroy escapes to the
                // caller, such as Tick, AddComponent or Instantiate, and skips the rest of that
                // work. Unity logs it and goes on with the other behaviours.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
