// Stand-in for the Unity engine (UnityEngine): objects and their life cycle, the frame loop,
// coroutines, Instantiate, asset bundles and the few components that the plug-in and the host use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        static bool Alive(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// Only a GameObject is destroyed here, and at once; Unity also destroys components and
        /// other objects, and delays the destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => (obj as GameObject)?.Kill();

        /// <summary>
        /// The original is taken as a GameObject, so passing a component fails here, while Unity
        /// copies that component's whole GameObject and returns the copy's component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null);
        /// <summary>
        /// The rotation is ignored here, unlike Unity, which applies it.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Copy(original, parent, position);

        static T Copy<T>(T original, Transform parent, Vector3? position) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original as GameObject, map, null);
            foreach (var (from, to) in map) if (from is Component) CopyFields(from, to, map);
            if (position is Vector3 p) copy.transform.position = p;
            copy.asset = false;
            copy.transform.parent = parent;
            return (T)(Object)copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(source.name, parent is null) { tag = source.tag, activeSelf = source.activeSelf };
            if (parent is not null) copy.transform.parent = parent;
            map[source] = copy;
            foreach (var c in source.components)
                map[c] = c.GetType() == typeof(Transform) ? copy.transform : copy.Add(c.GetType());
            foreach (var child in source.transform.children) CopyTree(child.gameObject, map, copy.transform);
            return copy;
        }

        // The fields the engine serialises: public ones of plain, engine and [Serializable] types.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (!f.IsInitOnly && Serialised(f.FieldType)) f.SetValue(to, Clone(f.GetValue(from), map));
        }

        static bool Serialised(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsValueType && t.Namespace == "UnityEngine")
            || (t.IsArray && Serialised(t.GetElementType()))
            || (t.IsGenericType
                ? t.GetGenericTypeDefinition() == typeof(List<>) && Serialised(t.GetGenericArguments()[0])
                : t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly);

        static object Clone(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var inCopy) ? inCopy : o;
                case Array a:
                    var array = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++) array.SetValue(Clone(a.GetValue(i), map), i);
                    return array;
                case IList l:
                    var list = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in l) list.Add(Clone(item, map));
                    return list;
                case string or ValueType: return value;
                default:
                    var copy = Activator.CreateInstance(value.GetType());
                    CopyFields(value, copy, map);
                    return copy;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool asset, activeSelf = true;
        public string tag = "Untagged";

        /// <param name="asset">Stand-in only: true makes a prefab that is not in the scene.</param>
        public GameObject(string name = "New Game Object", bool asset = false)
        {
            this.name = name;
            this.asset = asset;
            components.Add(new Transform { gameObject = this });
            all.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !destroyed && !(transform.parent is null ? asset : !transform.parent.gameObject.InScene);

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is sent here, while Unity sends them when an object is
            // activated or deactivated.
            activeSelf = value;
            Wake();
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));

        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                var old = transform;
                components[0] = t;
                t.position = old.position;
                foreach (var child in old.children.ToList()) child.parent = t;
                t.parent = old.parent;
                old.parent = null;
            }
            else components.Add(c);
            Wake();
            return c;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
            => all.Where(g => g.tag == tag && g.InScene && g.activeInHierarchy).ToArray();

        // Awake runs once on each component when the object is first live and active.
        internal void Wake()
        {
            if (!InScene || !activeInHierarchy) return;
            foreach (var c in components.ToList())
                if (!c.awoken)
                {
                    c.awoken = true;
                    Engine.Send(c, "Awake");
                }
            foreach (var child in transform.children.ToList()) child.gameObject.Wake();
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
            foreach (var c in components)
            {
                Engine.Send(c, "OnDestroy");
                c.destroyed = true;
            }
            destroyed = true;
            transform.parent = null;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform parentTransform;
        public Vector3 position;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                gameObject.Wake();
            }
        }

        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return found;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Rect rect;
        public Vector2 anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => new(this, routine);
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new();
        readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        double wakeAt;
        int frame;
        bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
            running.Add(this);
            Step();
        }

        void Step()
        {
            if (!routine.MoveNext()) Stop();
            frame = Engine.frame;
            wakeAt = routine.Current is WaitForSeconds w ? Time.clock + w.seconds - 1e-6 : 0;
        }

        internal void Resume()
        {
            // A coroutine stops here only when its owner is destroyed; Unity also stops it when
            // the owner's GameObject is deactivated.
            if (owner.destroyed) Stop();
            else if (!done && Engine.frame > frame && Time.clock >= wakeAt) Step();
        }

        internal void Stop()
        {
            done = true;
            running.Remove(this);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Stand-in only: the frame loop that the host calls.</summary>
    public static class Engine
    {
        internal static int frame;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>Moves the clock on, runs Start and Update, then resumes the coroutines that are due.</summary>
        public static void Tick(float seconds)
        {
            Time.clock += seconds;
            frame++;
            var live = GameObject.all.Where(g => g.InScene && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in live)
            {
                if (b.destroyed || !b.enabled || !b.awoken) continue;
                if (!b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
                Send(b, "Update");
            }
            foreach (var c in Coroutine.running.ToList()) c.Resume();
        }

        /// <summary>Unloads the scene: destroys every live object but those kept with HideAndDontSave.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.all.ToList())
                if (g.InScene && g.transform.parent is null && g.hideFlags != HideFlags.HideAndDontSave) g.Kill();
            Coroutine.running.Clear();
        }

        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                for (var t = c.GetType(); method is null && t is not null; t = t.BaseType)
                    method = messages[key] = t.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            method?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        internal static double clock;
        /// <summary>
        /// This is the simulated clock, moved only by Engine.Tick, unlike Unity, where it follows
        /// real time.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock;
    }

    public static class Random
    {
        static System.Random random = new();
        public static void InitState(int seed) => random = new System.Random(seed);
        // A minimum above the maximum is swapped, as the engine does.
        public static int Range(int minInclusive, int maxExclusive)
            => minInclusive == maxExclusive ? minInclusive : random.Next(Math.Min(minInclusive, maxExclusive), Math.Max(minInclusive, maxExclusive));
        /// <summary>
        /// The maximum itself is never returned here, while Unity's float Range includes it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
        /// <summary>
        /// Rotations carry no data here: Euler ignores its angles and identity is the all-zero
        /// default, unlike Unity, whose identity is (0, 0, 0, 1).
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new(1, 0, 0);
        public static Color white => new(1, 1, 1);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Rect
    {
        public float width, height;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float colorTemperature = 6500;
    }

    public class Animator : Behaviour
    {
        public readonly List<string> triggers = new();
        public readonly Dictionary<string, bool> bools = new();
        public void SetTrigger(string name) => triggers.Add(name);
        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        /// <summary>
        /// Play, PlayOneShot and Stop do nothing here; no sound plays and no state changes.
        /// </summary>
        public void Play() { }
        public void PlayOneShot(AudioClip clip) { }
        public void Stop() { }
    }

    public class AudioClip : Object { }

    public class Sprite : Object { }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> bundles = new();
        readonly Dictionary<string, Object> assets = new();

        /// <summary>Stand-in only: the host puts an asset, made in code, into the bundle of that file name.</summary>
        public static void Store(string fileName, string assetName, Object asset) => Bundle(fileName).assets[assetName] = asset;

        /// <summary>
        /// The file's contents are ignored here: any existing file returns the bundle stored under
        /// its file name, and loading it twice succeeds, unlike Unity, which reads the file and
        /// refuses a bundle already loaded.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? Bundle(Path.GetFileName(path)) : null;

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;

        static AssetBundle Bundle(string fileName)
            => bundles.TryGetValue(fileName, out var bundle) ? bundle : bundles[fileName] = new AssetBundle { name = fileName };
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { }
}
