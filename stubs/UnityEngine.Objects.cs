// Stand-in for Unity's object model (UnityEngine.CoreModule): Object with Unity's null semantics,
// GameObject, Component, Transform hierarchy, MonoBehaviour messages and coroutines, Time and Debug.
// The frame loop that drives them is StandIn.Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }

        public static void Destroy(Object obj) { if (obj != null) Host.DestroyLater(obj); }
        public static void DestroyImmediate(Object obj) { if (obj != null) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object marks its root here, whereas Unity logs a warning for a non-root
            // object.
            if (go != null) go.transform.Root.gameObject.keepOnLoad = true;
        }
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        /// <summary>
        /// Any type that does not override this throws. Neither GameObject nor Component overrides
        /// it here, so Instantiate of either throws where Unity clones it.
        /// </summary>
        internal virtual Object Clone() => throw new NotSupportedException("Instantiate of " + GetType().Name);
        internal virtual void DestroyNow() { destroyed = true; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        private bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Host.gameObjects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) Host.ActiveChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            if (c is MonoBehaviour mb) Host.Register(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            Component[] all = components.ToArray();
            Array.Reverse(all);
            foreach (Component c in all) c.DestroyNow();
            destroyed = true;
            transform.SetParent(null, false);
            Host.gameObjects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, list, includeInactive);
            return list.ToArray();
        }

        static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T x && !c.destroyed) list.Add(x);
            foreach (Transform child in t.children) Collect(child, list, includeInactive);
        }

        /// <summary>
        /// DestroyImmediate of a Transform removes it here, whereas Unity refuses to destroy a
        /// Transform on its own and logs an error.
        /// </summary>
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) Host.Unregister(mb);
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) Host.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal int order;
        public MonoBehaviour() { }
        /// <summary>
        /// This starts even on an inactive GameObject, where Unity refuses and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool waitFixed;
    }

    public sealed class WaitForFixedUpdate { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        private Quaternion rot = Quaternion.identity;
        // Kept normalised, as the engine does.
        public Quaternion localRotation { get => rot; set => rot = Quaternion.Normalized(value); }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        internal Transform Root => parentTransform == null ? this : parentTransform.Root;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) => Unscale(Quaternion.Inverse(rotation) * (p - position), lossyScale);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static Vector3 Unscale(Vector3 v, Vector3 s) => new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            localScale = newParent == null ? scale : Unscale(scale, newParent.lossyScale);
        }

        /// <summary>
        /// This matches only a direct child's name, whereas Unity's Transform.Find also takes a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform child in children) if (child.name == n && !child.destroyed) return child;
            return null;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Host.Print("LOG", message);
        public static void LogWarning(object message) => Host.Print("WRN", message);
        public static void LogError(object message) => Host.Print("ERR", message);
        internal static void LogException(Exception e) => Host.Print("ERR", e);
    }
}

namespace StandIn
{
    using UnityEngine;
    using Object = UnityEngine.Object;

    /// <summary>
    /// The host's side of the stand-ins: the frame loop, the object registry, recorded logs,
    /// and the calls a game or a test makes to drive them.
    /// </summary>
    public static partial class Host
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static float fixedTime, frameTime;
        static int registered;

        /// <summary>Every Debug line so far, as "LOG text", "WRN text" or "ERR text".</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>Whether log lines are echoed to the console.</summary>
        public static bool Echo = true;
        /// <summary>Called once per fixed step after the scripts' FixedUpdate (the physics step).</summary>
        internal static event Action<float> Physics;

        internal static void Print(string kind, object message)
        {
            string line = kind + " " + message;
            Log.Add(line);
            if (Echo) Console.WriteLine(line);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in gameObjects) if (go.name == name) return go;
            return null;
        }

        public static List<T> FindAll<T>()
        {
            var list = new List<T>();
            foreach (GameObject go in gameObjects.ToArray())
                foreach (Component c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            return list;
        }

        internal static void Register(MonoBehaviour mb)
        {
            var attr = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>();
            mb.order = attr?.order ?? 0;
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].order > mb.order) i--;
            behaviours.Insert(i, mb);
            registered++;
            // Awake is sent at once even when the GameObject is inactive, and ActiveChanged never
            // sends it later. Unity defers Awake of a component on an inactive GameObject until
            // that object first becomes active.
            Send(mb, "Awake");
            if (mb.gameObject.activeInHierarchy && mb.enabled && !mb.destroyed) Send(mb, "OnEnable");
        }

        internal static void Unregister(MonoBehaviour mb)
        {
            if (mb.gameObject.activeInHierarchy && mb.enabled) Send(mb, "OnDisable");
            Send(mb, "OnDestroy");
            behaviours.Remove(mb);
            coroutines.RemoveAll(c => c.owner == mb);
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.enabled && mb.gameObject.activeInHierarchy == nowActive) Send(mb, nowActive ? "OnEnable" : "OnDisable");
                // Deactivating a GameObject stops its behaviours' coroutines.
                if (!nowActive) coroutines.RemoveAll(c => c.owner == mb);
            }
        }

        internal static void DestroyLater(Object o) { if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o); }

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (candidate.Name == name && candidate.GetParameters().Length <= 1) { m = candidate; break; }
            return messages[(type, name)] = m;
        }

        /// <summary>Sends a Unity message by name, as the engine does; an exception is logged.</summary>
        public static void Send(MonoBehaviour mb, string name, object arg = null)
        {
            MethodInfo m = Message(mb.GetType(), name);
            if (m == null) return;
            try { m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static void Broadcast(string name, bool needsStart = true)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy && (mb.started || !needsStart)) Send(mb, name);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.started && !mb.destroyed && mb.enabled && mb.gameObject.activeInHierarchy) { mb.started = true; Send(mb, "Start"); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            if (Advance(c)) coroutines.Add(c);
            return c;
        }

        static bool Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) return false;
            // Only WaitForFixedUpdate is told apart here. A yielded nested IEnumerator or
            // Coroutine just resumes on the next frame, where Unity waits for it to finish.
            c.waitFixed = c.routine.Current is WaitForFixedUpdate;
            return true;
        }

        static void Resume(bool fixedStep)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (c.waitFixed == fixedStep && !c.owner.destroyed && c.owner.gameObject.activeInHierarchy && !Advance(c))
                    coroutines.Remove(c);
        }

        /// <summary>
        /// Advances one frame of dt seconds: the fixed steps that fall in it (FixedUpdate, physics,
        /// WaitForFixedUpdate), then Start, Update, LateUpdate, OnGUI, and the end-of-frame destroys.
        /// </summary>
        public static void Step(float dt = 0.02f)
        {
            frameTime += dt;
            Time.deltaTime = dt;
            // This advances by the simulated dt, not by wall-clock time as Unity's
            // realtimeSinceStartup does.
            Time.realtimeSinceStartup += dt;
            // No cap applies to the number of fixed steps caught up in one frame, whereas Unity
            // limits the catch-up through Time.maximumDeltaTime.
            while (fixedTime + Time.fixedDeltaTime <= frameTime + 1e-5f)
            {
                fixedTime += Time.fixedDeltaTime;
                Time.time = fixedTime;
                RunStarts();
                // Time.deltaTime stays the frame's dt during FixedUpdate, whereas Unity returns
                // fixedDeltaTime inside FixedUpdate.
                Broadcast("FixedUpdate");
                Physics?.Invoke(Time.fixedDeltaTime);
                Resume(true);
            }
            Time.time = frameTime;
            RunStarts();
            Broadcast("Update");
            Resume(false);
            Broadcast("LateUpdate");
            GUILayout.BeginFrame();
            Broadcast("OnGUI");
            EndFrame();
        }

        /// <summary>Runs frames of dt until seconds have passed or until() holds.</summary>
        public static void Run(float seconds, float dt = 0.02f, Func<bool> until = null)
        {
            for (float end = frameTime + seconds; frameTime < end - 1e-4f;)
            {
                Step(dt);
                if (until != null && until()) return;
            }
        }

        /// <summary>Carries out the destroys queued with Object.Destroy.</summary>
        public static void EndFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                Object o = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                o.DestroyNow();
            }
        }

        /// <summary>Delivers a collision to every behaviour on the GameObject.</summary>
        public static void Collide(GameObject go, Collision collision)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(false))
                if (mb.gameObject == go) Send(mb, "OnCollisionEnter", collision);
        }

        /// <summary>Destroys every root object not kept with DontDestroyOnLoad (a scene change).</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in gameObjects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) go.DestroyNow();
            EndFrame();
        }
    }
}
