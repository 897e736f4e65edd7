// Stand-in for the Unity engine's core: one scene of GameObjects and components, the player
// loop's messages (Awake, Start, Update, LateUpdate), Invoke timers and a main-thread
// SynchronizationContext. Plain C#; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>A component leaves its object; an object leaves the scene with its children.</summary>
        public static void Destroy(Object obj)
        {
            // Removal happens at once, so within the same frame the object is gone from searches
            // and compares equal to null; Unity defers Destroy until after the current Update
            // loop.
            if (obj is GameObject go)
            {
                go.transform.Detach();
                foreach (var c in go.GetComponentsInChildren<Component>(true)) c.destroyed = c.gameObject.destroyed = true;
            }
            else if (obj is Component c && c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            Engine.invokes.RemoveAll(i => !i.target);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.All().SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.roots.Add(this);
        }

        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs even when the object is inactive, whereas Unity waits until the object is
            // first activated.
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>The object itself first, then its children depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children.ToList()) Walk(child);
            }
            Walk(transform);
            return list.ToArray();
        }

        /// <summary>By name, or by a path "A/B/C"; active objects only.</summary>
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            foreach (var go in Engine.All().Where(g => g.name == parts[0]))
            {
                var t = go.transform;
                for (int i = 1; i < parts.Length && t != null; i++) t = t.Find(parts[i]);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1);
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.invokes.Add(new Engine.Invocation { target = this, method = methodName, due = Time.time + time, repeat = repeatRate });
        public void CancelInvoke() => Engine.invokes.RemoveAll(i => i.target == this);
        public void CancelInvoke(string methodName) => Engine.invokes.RemoveAll(i => i.target == this && i.method == methodName);
        public bool IsInvoking(string methodName) => Engine.invokes.Any(i => i.target == this && i.method == methodName);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parent == null ? p : parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (q - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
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
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>A direct child by name, or a path "A/B" below this one; inactive ones too.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) if ((t = t?.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot) = (position, rotation);
            Detach();
            parent = p;
            if (p == null) Engine.roots.Add(gameObject); else p.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        internal void Detach()
        {
            if (parent == null) Engine.roots.Remove(gameObject); else parent.children.Remove(this);
            parent = null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }

    /// <summary>The player loop. A host calls Reset once, builds the scene, then Frame for each frame.</summary>
    public static class Engine
    {
        internal class Invocation { public MonoBehaviour target; public string method; public float due, repeat; }
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static MainThreadContext context;

        public static void Reset()
        {
            roots.Clear();
            invokes.Clear();
            Time.time = 0;
            Application.targetFrameRate = -1;
            Application.runInBackground = false;
            XR.Management.XRGeneralSettings.Instance = new XR.Management.XRGeneralSettings();
            SynchronizationContext.SetSynchronizationContext(context = new MainThreadContext());
        }

        /// <summary>Every object active in the scene, roots first, depth first.</summary>
        internal static IEnumerable<GameObject> All() =>
            roots.ToList().Where(r => r.activeSelf).SelectMany(r => r.GetComponentsInChildren<Transform>()).Select(t => t.gameObject);

        static IEnumerable<MonoBehaviour> Live(IEnumerable<MonoBehaviour> list) =>
            list.Where(b => b && b.enabled && b.gameObject.activeInHierarchy);

        public static void Frame(float deltaTime)
        {
            // deltaTime is used as given, with no cap, whereas Unity limits it to
            // Time.maximumDeltaTime, a third of a second by default.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var b in Live(behaviours)) if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in Live(behaviours)) Send(b, "Update");
            foreach (var i in invokes.ToList())
            {
                if (i.due > Time.time || !invokes.Contains(i) || !i.target.gameObject.activeInHierarchy) continue;
                if (i.repeat < 0) invokes.Remove(i); else i.due += i.repeat;
                Send(i.target, i.method);
            }
            foreach (var b in Live(behaviours)) if (b.started) Send(b, "LateUpdate");
            context.Pump();
        }

        /// <summary>Messages to every live behaviour, such as OnApplicationQuit.</summary>
        public static void Broadcast(string message)
        {
            foreach (var b in Live(Object.FindObjectsOfType<MonoBehaviour>())) Send(b, message);
        }

        /// <summary>Calls a message by name, private and async void ones too; an exception is logged.</summary>
        internal static void Send(Component c, string message)
        {
            for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { Debug.Log(e.InnerException); }
                return;
            }
        }

        /// <summary>What follows an await on the main thread runs there, in a later frame.</summary>
        class MainThreadContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue((d, state)); }
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            public void Pump()
            {
                int n;
                lock (queue) n = queue.Count;
                for (; n > 0; n--)
                {
                    (SendOrPostCallback d, object state) item;
                    lock (queue) item = queue.Dequeue();
                    try { item.d(item.state); }
                    catch (Exception e) { Debug.Log(e); }
                }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Player_Data beside the program: the working directory's.</summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Player_Data");
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// The value is only stored: frames keep running whatever it holds, unlike a Unity player,
        /// which pauses in the background when it is false.
        /// </summary>
        public static bool runInBackground { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Draws nothing, unlike Unity, which draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public bool isLoaded => true;
        public GameObject[] GetRootGameObjects() => Engine.roots.ToArray();
    }

    public static class SceneManager
    {
        public static int sceneCount => 1;
        /// <summary>
        /// Any index gives the one scene, where Unity throws for an index out of range.
        /// </summary>
        public static Scene GetSceneAt(int index) => new Scene();
    }
}
