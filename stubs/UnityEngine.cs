// Stand-in for the Unity engine: a plain scene of game objects and components with Unity's
// lifecycle (Awake, Start, Update, coroutines), Instantiate's copying and Unity's null rules.
// It draws nothing: meshes, materials and particles only hold the values they are given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every game object in one static list and drives behaviours by reflection: adding a
    /// component or activating an object calls Awake, each RunFrame runs Start, Update and one step
    /// of each coroutine, and Instantiate builds its copy through a map from originals to copies.
    /// </summary>
    public enum FindObjectsSortMode { None }

    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>There is one scene and it never unloads, so every object already outlives loads.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) =>
            GameObject.s_all.Where(go => go.activeInHierarchy).SelectMany(go => go.m_components.OfType<T>()).ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            GameObject.Copy(original, null, position, rotation);

        public static GameObject Instantiate(GameObject original, Transform parent) =>
            GameObject.Copy(original, parent, original.transform.localPosition, original.transform.localRotation);

        /// <summary>
        /// OnDestroy runs even on a behaviour that never woke, and OnDisable never runs; Unity
        /// calls OnDisable first and OnDestroy only where the object was once active.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyImmediate(child.gameObject);
                foreach (var component in go.m_components.ToArray()) DestroyImmediate(component);
                go.transform.SetParent(null, false);
                GameObject.s_all.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                if (component is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
            }
            obj.m_destroyed = true;
        }

        /// <summary>Destroys every object, as ending the process does; a host calls it before building a new world.</summary>
        public static void DestroyAll()
        {
            foreach (var go in GameObject.s_all.Where(go => go.transform.parent == null).ToArray()) DestroyImmediate(go);
            MonoBehaviour.s_coroutines.Clear();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            s_all.Add(this);
        }

        /// <summary>
        /// Only Awake follows activation here; Unity also calls OnEnable, and OnDisable on
        /// deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type));
            Wake();
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        /// <summary>
        /// Inactive children are searched too; Unity's overloads without includeInactive skip
        /// inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() =>
            GetComponents<T>().Concat(transform.m_children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Runs Awake on each behaviour of this tree that is now active and has not woken.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var behaviour in m_components.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour.m_awake || !behaviour) continue;
                behaviour.m_awake = true;
                behaviour.Call("Awake");
            }
            foreach (var child in transform.m_children.ToArray()) child.gameObject.Wake();
        }

        /// <summary>
        /// Instantiate: copies the tree and every component's fields. References into the copied
        /// tree point at their copies, and [Serializable] classes get their own copy.
        /// </summary>
        internal static GameObject Copy(GameObject original, Transform parent, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>();
            var copy = CopyTree(original, map);
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
                CopyFields(pair.Key, pair.Value, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.SetActive(original.activeSelf);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.m_components.Where(c => !(c is Transform)))
                map[component] = copy.Attach((Component)Activator.CreateInstance(component.GetType()));
            foreach (var child in original.transform.m_children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// Every instance field is copied, private and non-serialized ones included; Unity's
        /// Instantiate copies only serialized fields and leaves the rest at the new component's own
        /// initial values.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var type = from.GetType(); type != typeof(Component) && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object obj) return map.TryGetValue(obj, out var mapped) ? mapped : obj;
            if (value is Array array)
            {
                var items = (Array)array.Clone();
                for (int i = 0; i < items.Length; i++) items.SetValue(CopyValue(array.GetValue(i), map), i);
                return items;
            }
            var type = value.GetType();
            if (type.IsClass && type.Assembly != typeof(object).Assembly && type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = Activator.CreateInstance(type);
                CopyFields(value, copy, map);
                return copy;
            }
            // Lists and other library classes come back as the same reference, so original and
            // copy share them; Unity gives a copied List<T> field its own list.
            return value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Coroutine { }

    public class MonoBehaviour : Component
    {
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> s_coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal bool m_awake;
        private bool _started;

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        /// <summary>Runs the routine to its first yield now; each later step runs a frame after the last.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // A routine starts even on an inactive object, where Unity refuses to start it.
            if (routine.MoveNext()) s_coroutines.Add((this, routine));
            return new Coroutine();
        }

        /// <summary>
        /// One frame of the player loop: sets the clock, runs pending Starts, then Update on every
        /// active behaviour, then resumes the coroutines.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(b => b.m_awake).ToArray();
            foreach (var behaviour in behaviours.Where(b => !b._started))
            {
                behaviour._started = true;
                behaviour.Call("Start");
            }
            foreach (var behaviour in behaviours.Where(b => b)) behaviour.Call("Update");
            // Whatever a routine yields, it resumes next frame, so WaitForSeconds does not wait,
            // and it keeps running while its owner is inactive; Unity waits as asked and stops it
            // on deactivation.
            foreach (var coroutine in s_coroutines.ToArray())
                if (!coroutine.owner || !coroutine.routine.MoveNext()) s_coroutines.Remove(coroutine);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => m_children.Count;

        /// <summary>World position; rotation and scale of the parents are left out.</summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        /// <summary>Own rotation; the parents' is left out.</summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        /// <summary>
        /// Only world position is kept when worldPositionStays is true; Unity also keeps world
        /// rotation and scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Only a direct child's plain name matches; Unity's Find also takes a path such as a/b.
        /// </summary>
        public Transform Find(string childName) => m_children.FirstOrDefault(child => child.name == childName);
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => Distance(a, b) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    /// <summary>Holds a rotation as its Euler angles in degrees.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// Angles stay as given; Unity reads them back within 0 to 360, so Euler(-90, 0, 0) gives
        /// (270, 0, 0).
        /// </summary>
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };

        /// <summary>Turns the point about z, then x, then y, as Unity applies Euler angles.</summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 a = rotation.eulerAngles * (MathF.PI / 180f);
            float x = point.x * MathF.Cos(a.z) - point.y * MathF.Sin(a.z), y = point.x * MathF.Sin(a.z) + point.y * MathF.Cos(a.z), z = point.z;
            (y, z) = (y * MathF.Cos(a.x) - z * MathF.Sin(a.x), y * MathF.Sin(a.x) + z * MathF.Cos(a.x));
            return new Vector3(x * MathF.Cos(a.y) + z * MathF.Sin(a.y), y, z * MathF.Cos(a.y) - x * MathF.Sin(a.y));
        }
        public override string ToString() => eulerAngles.ToString();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public static class Time
    {
        public static float deltaTime;
        public static float time;
    }

    public class Mesh : Object { }
    public class Sprite : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A shader's properties by name; every material has a _Color.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            name = shader.name;
            color = new Color(1f, 1f, 1f);
        }

        public Material(Material source)
        {
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Color color { get => (Color)_properties["_Color"]; set => SetColor("_Color", value); }
        /// <summary>
        /// True only for properties set so far, _Color from the start; in Unity the shader decides.
        /// </summary>
        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public void SetColor(string property, Color value) => _properties[property] = value;
        public void SetFloat(string property, float value) => _properties[property] = value;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Reading mesh gives the shared mesh; Unity's getter gives the filter its own copy first.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];

        /// <summary>Gives this renderer its own copies of its materials.</summary>
        public Material[] materials
        {
            // Each read makes fresh copies, so a material taken from an earlier read stops
            // affecting the renderer after the next read; Unity copies once and then returns the
            // same instances.
            get => (Material[])(sharedMaterials = sharedMaterials.Select(m => new Material(m)).ToArray()).Clone();
            set => sharedMaterials = value;
        }

        public Material material { get => materials[0]; set => sharedMaterials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Collider : Component { }

    public class SphereCollider : Collider
    {
        public float radius;
        public bool isTrigger;
    }

    public class AnimationCurve
    {
        public readonly List<(float time, float value)> keys = new List<(float, float)>();

        /// <summary>
        /// Keys are appended unsorted and a repeated time is accepted; Unity keeps keys in time
        /// order and returns -1 when one already exists at that time.
        /// </summary>
        public int AddKey(float time, float value)
        {
            keys.Add((time, value));
            return keys.Count - 1;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys;
        public GradientAlphaKey[] alphaKeys;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Cone }
    public enum ParticleSystemStopBehavior { StopEmitting }

    public class ParticleSystem : Component
    {
        public MainModule main = new MainModule();
        public EmissionModule emission = new EmissionModule();
        public ShapeModule shape = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        public bool isPlaying;

        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public struct MinMaxCurve
        {
            public float constant;
            public AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, null);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct Burst
        {
            public float time, repeatInterval;
            public short minCount, maxCount;
            public int cycleCount;
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
            {
                this.time = time; this.minCount = minCount; this.maxCount = maxCount;
                this.cycleCount = cycleCount; this.repeatInterval = repeatInterval;
            }
        }

        [Serializable]
        public class MainModule
        {
            public bool loop;
            public MinMaxCurve startLifetime, startSpeed, startSize;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        [Serializable]
        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime;
            public Burst[] bursts = new Burst[0];
            public void SetBursts(Burst[] bursts) => this.bursts = bursts;
        }

        [Serializable]
        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public float angle, radius;
            public Vector3 rotation;
        }

        [Serializable]
        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve y, radial;
        }

        [Serializable]
        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        [Serializable]
        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }
    }
}
