// Stand-in for Unity's engine core (UnityEngine.CoreModule), which can't be had here: the object model, the player
// loop (Engine), time, coroutines and math types that RiskOfFrames, the stand-in game and the example use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public partial class Object
    {
        internal bool destroyed;
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        /// <summary>
        /// Gives the bare name in this stub, whereas Unity's Object.ToString adds the type in
        /// parentheses, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        // A destroyed object compares equal to null, as in Unity.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj) => Engine.Destroy(obj);
        /// <summary>
        /// Empty in this stub, so nothing is marked; in Unity the target is kept alive across scene
        /// loads, and this stub has no scenes to load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        // behaviours on active objects only, as in Unity
        public static Object[] FindObjectsOfType(Type type) => Engine.Behaviours().Where(b => b.gameObject.activeInHierarchy && type.IsInstanceOfType(b)).Cast<Object>().ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        // a component's name is its GameObject's, as in Unity
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault(c => (c as Object));
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().Where(c => (c as Object)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.GetComponents<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// The offset from the parent is a plain difference of world positions here; Unity's
        /// localPosition also applies the parent's rotation and scale, which this stub leaves out.
        /// </summary>
        public Vector3 localPosition { get => parent == null ? position : position - parent.position; set => position = parent == null ? value : parent.position + value; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform parent { get => parentTransform; set => SetParent(value); }
        /// <summary>
        /// worldPositionStays is ignored: position is held in world space, so the world position
        /// always stays, whereas Unity given false keeps the local position instead.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public partial class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                bool was = isActiveAndEnabled;
                isEnabled = value;
                if (was != isActiveAndEnabled) Engine.EnabledChanged(this, !was);
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal bool started, awoken;

        /// <summary>
        /// No check for an inactive object here; Unity refuses to start a coroutine on an inactive
        /// GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step();   // like Unity, runs to the first yield at once
            return c;
        }
    }

    public class YieldInstruction { }

    // Steps an IEnumerator: null waits a frame, a nested IEnumerator runs to its end first, an AsyncOperation or
    // a Coroutine is waited for.
    public sealed partial class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        internal bool done;
        internal Coroutine(IEnumerator routine) => stack.Push(routine);

        internal void Step()
        {
            if (done || !Ready()) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case null: return;
                    // A yielded value that is neither an AsyncOperation nor a Coroutine counts as
                    // ready at once, so the routine runs on in the same step; Unity treats such a
                    // value like null and waits a frame.
                    default: waitingOn = top.Current; if (Ready()) continue; return;
                }
            }
            done = true;
        }

        private bool Ready()
        {
            switch (waitingOn)
            {
                case AsyncOperation op: return op.isDone;
                case Coroutine c: return c.done;
                default: return true;
            }
        }
    }

    // Completed by whoever started it (Complete), or by a check the engine polls each frame (the stand-ins' loads).
    public partial class AsyncOperation : YieldInstruction
    {
        private bool isComplete;
        private Action<AsyncOperation> completedHandlers;
        internal Func<bool> poll;
        public AsyncOperation() => Engine.Track(this);
        public bool isDone { get { if (!isComplete && poll != null && poll()) Complete(); return isComplete; } }
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }
        public void Complete()
        {
            if (isComplete) return;
            isComplete = true;
            var handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }

    public static partial class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// Unity's default fixed timestep is 0.02 seconds; this stub starts at 1/60.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        // the player loop's own clock: the frame times it was given, unscaled
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static partial class Application
    {
        public static event Action quitting;
        /// <summary>
        /// Only stored here: Frame takes its delta time from the caller and never paces to this
        /// rate, unlike Unity's player.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        // Set by the host to <game folder>/<process name>_Data.
        public static string dataPath { get; set; } = "";
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static partial class Debug
    {
        // The host (BepInEx's stand-in) listens here, as BepInEx does with Unity's log.
        public static event Action<string, string> logged;
        public static void Log(object message) => logged?.Invoke("Info", message?.ToString());
        public static void LogWarning(object message) => logged?.Invoke("Warning", message?.ToString());
        public static void LogError(object message) => logged?.Invoke("Error", message?.ToString());
        public static void LogException(Exception e) => logged?.Invoke("Error", e.ToString());
    }

    /// <summary>
    /// Stand-in only: the player loop Unity runs. Each <see cref="Frame"/> advances <see cref="Time"/>, runs the fixed
    /// steps that fit (FixedUpdate), Start before a behaviour's first Update, Update, coroutines, LateUpdate, then
    /// removes what was destroyed. <see cref="Quit"/> raises <see cref="Application.quitting"/>.
    /// </summary>
    public static partial class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<Object> toDestroy = new List<Object>();
        private static bool quit;

        internal static IEnumerable<MonoBehaviour> Behaviours() => behaviours.Where(b => b).ToList();
        internal static void Track(AsyncOperation op) { lock (operations) operations.Add(op); }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (var b in Behaviours())
                if (b.isActiveAndEnabled && !b.started) { b.started = true; Invoke(b, "Start"); }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time && Time.fixedDeltaTime > 0f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Send("FixedUpdate", b => b.started);
            }
            foreach (var b in Behaviours())
                if (b.isActiveAndEnabled && !b.started) { b.started = true; Invoke(b, "Start"); }
            Send("Update", b => b.started);
            foreach (var b in Behaviours())
                if (b.gameObject.activeInHierarchy)
                    foreach (var c in b.coroutines.ToList()) c.Step();
            Send("LateUpdate", b => b.started);
            lock (operations) foreach (var op in operations.ToList()) if (op.isDone) operations.Remove(op);
            foreach (var b in behaviours) b.coroutines.RemoveAll(c => c.done);
            FlushDestroyed();
        }

        public static void Quit()
        {
            if (quit) return;
            quit = true;
            Application.RaiseQuitting();
        }

        private static void Send(string message, Func<MonoBehaviour, bool> when)
        {
            foreach (var b in Behaviours())
                if (b && b.isActiveAndEnabled && when(b)) Invoke(b, message);
        }

        internal static void Invoke(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                var result = method.Invoke(b, null);
                if (result is IEnumerator routine && message == "Start") b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            behaviours.Add(b);
            if (!b.gameObject.activeInHierarchy) return;
            b.awoken = true;
            Invoke(b, "Awake");
            if (b && b.isActiveAndEnabled) Invoke(b, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // A disabled behaviour is skipped outright, Awake included, when its object
                // becomes active; Unity calls Awake for disabled components of an active
                // GameObject too.
                if (!b.enabled) continue;
                if (nowActive && !b.awoken) { b.awoken = true; Invoke(b, "Awake"); }
                if (b.gameObject.activeInHierarchy == nowActive) Invoke(b, nowActive ? "OnEnable" : "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b, bool nowEnabled)
        {
            if (b is MonoBehaviour m) Invoke(m, nowEnabled ? "OnEnable" : "OnDisable");
        }

        // Unity destroys at the end of the frame; the object tests false from then on.
        internal static void Destroy(Object obj)
        {
            if (!obj) return;
            toDestroy.Add(obj);
        }

        private static void FlushDestroyed()
        {
            while (toDestroy.Count > 0)
            {
                var batch = toDestroy.ToList();
                toDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                // behaviours get OnDisable and OnDestroy while their object still stands, as in Unity
                foreach (var b in go.components.OfType<MonoBehaviour>().ToList()) DestroyNow(b);
                foreach (var c in go.components) c.destroyed = true;
                go.components.Clear();
                go.transform.SetParent(null);
            }
            else if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
                return;
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.isActiveAndEnabled) Invoke(b, "OnDisable");
                    Invoke(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                c.gameObject?.components.Remove(c);
            }
            obj.destroyed = true;
        }
    }

    public static partial class Mathf
    {
        public const float Epsilon = float.Epsilon;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
    }

    public partial struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.9999994E-11f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public partial struct Vector4 : IEquatable<Vector4>
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public bool Equals(Vector4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object other) => other is Vector4 v && Equals(v);
        public override int GetHashCode() => (x, y, z, w).GetHashCode();
        public override string ToString() => $"({x}, {y}, {z}, {w})";
    }

    public partial struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        /// <summary>
        /// This stub blends the four components linearly and renormalizes, with no flip to the
        /// shorter arc; Unity's Slerp interpolates along the sphere at constant angular speed.
        /// </summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            var q = new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n > 0f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : identity;
        }
        public bool Equals(Quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object other) => other is Quaternion q && Equals(q);
        public override int GetHashCode() => (x, y, z, w).GetHashCode();
    }

    public partial struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static implicit operator Color32(Color c) => new Color32((byte)Math.Round(Mathf.Clamp01(c.r) * 255f), (byte)Math.Round(Mathf.Clamp01(c.g) * 255f), (byte)Math.Round(Mathf.Clamp01(c.b) * 255f), (byte)Math.Round(Mathf.Clamp01(c.a) * 255f));
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public partial struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public bool Equals(Color32 other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object other) => other is Color32 c && Equals(c);
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }
}
