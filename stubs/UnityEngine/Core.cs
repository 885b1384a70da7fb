// Stand-in for the Unity engine, written for this project (not Unity's code): objects, the
// GameObject / Component / Transform hierarchy, MonoBehaviour messages, coroutines and the frame
// loop that calls them, Time, Application and Debug.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's objects and player loop in one process. GameObjects own Components, and the
    /// static Engine keeps every component and coroutine in shared lists. It finds message methods
    /// such as Update by reflection, with a cache for each type. It steps each frame in
    /// DefaultExecutionOrder order and destroys queued objects at the end of the frame.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        internal Object() { }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Takes effect at the end of the frame; until then the object still compares alive.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.pendingDestroy.Add(obj); }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it keeps the object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Only Engine.components is searched, so asking for GameObject gives an empty array here,
        /// unlike Unity, which returns the active GameObjects.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Engine.components.OfType<T>().Where(c => c && (c is not Component k || k.gameObject.activeInHierarchy)).ToArray();
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = (T)original.Clone();
            copy.name = original.name + "(Clone)";
            if (parent && copy is GameObject g) g.transform.SetParent(parent, false);
            return copy;
        }
        /// <summary>
        /// For a component this is a bare memberwise copy that shares the original's owner and is
        /// never added to Engine.components. Unity's Instantiate of a component instead clones its
        /// whole GameObject and returns the copy's component.
        /// </summary>
        internal virtual Object Clone() => (Object)MemberwiseClone();
        internal virtual void DestroyNow() => destroyed = true;
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        internal string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Add(typeof(Transform));
            foreach (var t in components) AddComponent(t);
        }

        public bool activeSelf => active;
        internal bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // On activation only Awake is sent here, and on deactivation the tree's coroutines are
            // stopped. Unity also sends OnEnable and OnDisable at these points.
            if (value) Engine.WakeTree(transform);
            else Engine.StopTreeCoroutines(transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);
            var c = Add(type);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }
        Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            Engine.components.Add(c);
            return c;
        }
        internal Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            g.GetComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? Mesh.Box() : Mesh.Sphere();
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else g.AddComponent<SphereCollider>();
            return g;
        }

        internal override Object Clone()
        {
            // Only the name, layer, tag, local transform and children are copied. Other components
            // and the active flag are not, unlike Unity's Instantiate, which copies every
            // component and the active state.
            var copy = new GameObject(name) { layer = layer, tag = tag };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Transform child in transform) ((GameObject)child.gameObject.Clone()).transform.SetParent(copy.transform, false);
            return copy;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            transform.SetParent(null, false);
            destroyed = true;
        }
    }

    public enum PrimitiveType { Sphere, Cube = 3 }

    public class Component : Object
    {
        internal GameObject owner;
        internal Component() { }
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(T)) is Component c) return (T)(object)c;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                foreach (var c in t.gameObject.components) if (c && c is T match) found.Add(match);
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour m) Engine.Destroyed(m);
            destroyed = true;
            owner.components.Remove(this);
            Engine.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal Behaviour() { }
        /// <summary>
        /// A plain field in this stub. Setting it sends no OnEnable or OnDisable, which setting
        /// Unity's enabled property does.
        /// </summary>
        public bool enabled = true;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        internal Transform() { }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal Vector3 lossyScale
        {
            get
            {
                var s = parentTransform == null ? Vector3.one : parentTransform.lossyScale;
                return new Vector3(s.x * localScl.x, s.y * localScl.y, s.z * localScl.z);
            }
        }
        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        internal Vector3 TransformPoint(Vector3 p)
        {
            var local = localRot * new Vector3(p.x * localScl.x, p.y * localScl.y, p.z * localScl.z) + localPos;
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            var q = Quaternion.Inverse(localRot) * (p - localPos);
            return new Vector3(Div(q.x, localScl.x), Div(q.y, localScl.y), Div(q.z, localScl.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == this) return;
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScl = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            if (newParent != null && gameObject.activeInHierarchy) Engine.WakeTree(this);
        }
        public void Rotate(float x, float y, float z) => Rotate(x, y, z, Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo)
        {
            var q = Quaternion.Euler(x, y, z);
            if (relativeTo == Space.Self) localRot = localRot * q;
            else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRot = localRot * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d);
        }
    }

    public enum Space { World, Self }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        protected MonoBehaviour() { }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Engine.coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in Engine.coroutines) if (c.owner == this) c.done = true; }
    }

    public class YieldInstruction { internal YieldInstruction() { } }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        float resumeAt = float.NegativeInfinity;
        int steppedFrame;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        // A coroutine resumes at the earliest in the frame after the one it last ran in.
        internal bool Ready => !done && Time.frames > steppedFrame && Time.time >= resumeAt && (waitFor == null || waitFor.done);
        internal void Step()
        {
            waitFor = null; resumeAt = float.NegativeInfinity; steppedFrame = Time.frames;
            while (!done)
            {
                if (!owner || stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                bool more;
                // As in the engine, an exception ends only the coroutine that threw it.
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: resumeAt = Time.time + w.seconds; return;
                    case Coroutine c: waitFor = c; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: return;
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        internal readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type type;
        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }

    public static class Time
    {
        internal static float delta, unscaledDelta, scaledClock, unscaledClock;
        internal static int frames;
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float deltaTime => delta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float time => scaledClock;
        public static float unscaledTime => unscaledClock;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static int frameCount => frames;
        public static float timeScale = 1f;
    }

    public static class Application
    {
        public static bool runInBackground;
        public static int targetFrameRate = -1;
        /// <summary>ELEMENTSCOMBAT_DATA moves it, so that runs and tests keep apart.</summary>
        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable("ELEMENTSCOMBAT_DATA") is { Length: > 0 } path ? path :
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "ElementsCombat");
        public static void Quit() => Quit(0);
        /// <summary>The host ends the process with this code once the current frame is over.</summary>
        public static void Quit(int exitCode) { Engine.exitCode ??= exitCode; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    /// <summary>The engine's player loop: one world per process, stepped by the host or by tests.</summary>
    internal static class Engine
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static int? exitCode;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Message(Type type, string name)
        {
            if (!messages.TryGetValue((type, name), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, name)] = m;
            }
            return m;
        }
        internal static object Send(MonoBehaviour b, string name)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); return null; }
        }
        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour m && !m.awoken) { m.awoken = true; Send(m, "Awake"); }
        }
        internal static void WakeTree(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components.ToList()) Awake(c);
            foreach (var child in t.children.ToList()) WakeTree(child);
        }
        internal static void StopTreeCoroutines(Transform t)
        {
            foreach (var c in coroutines) if (c.owner.transform == t) c.done = true;
            foreach (var child in t.children) StopTreeCoroutines(child);
        }
        internal static void Destroyed(MonoBehaviour m)
        {
            foreach (var c in coroutines) if (c.owner == m) c.done = true;
            if (m.awoken) Send(m, "OnDestroy");
        }
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(Component c)
        {
            var type = c.GetType();
            if (!orders.TryGetValue(type, out var order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }
        static bool Live(MonoBehaviour m) => m && m.enabled && m.gameObject.activeInHierarchy;

        /// <summary>Runs one frame of the given real length: Start, Update, coroutines, LateUpdate, OnGUI, then destruction.</summary>
        internal static void Step(float seconds)
        {
            seconds = Math.Max(0, seconds);
            Time.unscaledDelta = seconds;
            Time.delta = Math.Min(seconds, 1f / 3f) * Time.timeScale;
            Time.unscaledClock += seconds; Time.scaledClock += Time.delta; Time.frames++;
            // No FixedUpdate is sent in this frame loop, unlike Unity's, which calls it at fixed
            // time steps.
            var behaviours = components.OfType<MonoBehaviour>().OrderBy(Order).ToList();
            foreach (var b in behaviours)
                if (Live(b) && !b.started)
                {
                    b.started = true;
                    if (Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }
            foreach (var b in behaviours) if (b.started && Live(b)) Send(b, "Update");
            foreach (var c in coroutines.ToList()) if (c.Ready && c.owner.gameObject.activeInHierarchy) c.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (var b in behaviours) if (b.started && Live(b)) Send(b, "LateUpdate");
            Camera.RenderTargets();
            GUI.BeginPass();
            // OnGUI is sent once a frame here, while Unity may send it several times a frame, once
            // for each GUI event such as layout and repaint.
            foreach (var b in behaviours) if (Live(b)) Send(b, "OnGUI");
            GUI.EndPass();
            Input.EndFrame();
            FlushDestroyed();
        }
        internal static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToList(); pendingDestroy.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
        }
        /// <summary>Calls each [RuntimeInitializeOnLoadMethod] of the assembly, as the engine does after its first scene.</summary>
        internal static void RunInitializers(Assembly game)
        {
            foreach (var type in game.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
        }
        /// <summary>Ends the world: every object is destroyed, as when the player closes.</summary>
        internal static void Shutdown()
        {
            foreach (var c in components.ToList()) if (c.transform.parent == null && c is Transform t) pendingDestroy.Add(t.gameObject);
            FlushDestroyed();
            PlayerPrefs.Save();
        }
        /// <summary>For tests: ends the world and starts a new, empty one.</summary>
        internal static void Reset()
        {
            Shutdown();
            coroutines.Clear(); exitCode = null; Time.timeScale = 1;
            Input.held.Clear(); Array.Clear(Input.mouse); Input.EndFrame(); GUI.Reset();
        }
    }
}
