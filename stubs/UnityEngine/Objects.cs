// Stand-in for the Unity engine (UnityEngine.CoreModule): objects that compare equal to null once
// destroyed, game objects with components and a transform hierarchy, MonoBehaviour messages and
// coroutines, time, the screen, the log. Only the members the plug-in calls; the frame loop that
// drives them is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        internal bool gone;
        public string name { get; set; } = "";

        public Object() { live.Add(this); }

        static bool Null(Object o) => (object)o == null || o.gone;
        public static bool operator ==(Object a, Object b) => Null(a) || Null(b) ? Null(a) && Null(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && gone;
        public override int GetHashCode() => base.GetHashCode();

        // Destruction waits for the end of the frame, as in the engine.
        public static void Destroy(Object o) { if (o != null && !StandIn.Engine.doomed.Contains(o)) StandIn.Engine.doomed.Add(o); }
        /// <summary>
        /// An empty body: Engine.Reset destroys every live object, this one included, where Unity
        /// keeps the object through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() where T : Object
            => live.OfType<T>().Where(o => !o.gone && (!(o is Component c) || c.gameObject.activeInHierarchy)).ToArray();

        internal virtual void Vanish()
        {
            gone = true;
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public new string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        internal override void Vanish()
        {
            if (gone) return;
            if (this is MonoBehaviour m) { if (m.enabled && owner.activeInHierarchy) m.Send("OnDisable"); m.Send("OnDestroy"); }
            base.Vanish();
            owner.parts.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour m && owner != null && owner.activeInHierarchy) m.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool atEnd;
    }

    public sealed class WaitForEndOfFrame { }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool Has(string message) => Find(GetType(), message) != null;

        static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = found;
        }

        // The engine calls its messages by name; what they throw is logged, and the frame goes on.
        internal void Send(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Any yielded value but WaitForEndOfFrame resumes the routine after the next Update,
            // so a yielded Coroutine or IEnumerator is not waited for here as it is in Unity.
            var c = new Coroutine { owner = this, routine = routine };
            StandIn.Engine.Step(c);
            return c;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> parts = new List<Component>();
        bool activeSelf = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        void Attach(Component c) { c.owner = this; parts.Add(c); }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy)
                foreach (MonoBehaviour m in GetComponentsInChildren<MonoBehaviour>(true))
                    if (m.enabled) m.Send(value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            Attach(c);
            // Start is never sent by this stub, neither here nor by Engine.Frame, while Unity
            // calls it before the behaviour's first Update.
            if (c is MonoBehaviour m && activeInHierarchy) { m.Send("Awake"); m.Send("OnEnable"); }
            return c;
        }

        public T GetComponent<T>() => parts.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => parts.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => parts.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.parts.OfType<T>());
                foreach (Transform child in t.children.ToArray()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal override void Vanish()
        {
            if (gone) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Vanish();
            foreach (Component c in parts.ToArray()) c.Vanish();
            transform.SetParent(null, true);
            base.Vanish();
        }
    }

    public sealed class Transform : Component
    {
        Transform above;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        Quaternion turn = Quaternion.identity;
        public Quaternion localRotation { get => turn; set => turn = value.normalized; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => above;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 at = position; Quaternion turned = rotation;
            if (above != null) above.children.Remove(this);
            above = p;
            if (p != null) p.children.Add(this);
            // Only position and rotation are kept here; Unity with worldPositionStays also adjusts
            // localScale to keep the world scale.
            if (worldPositionStays) { position = at; rotation = turned; }
        }

        public Matrix4x4 localToWorldMatrix
            => (above == null ? Matrix4x4.identity : above.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.Inverse();

        public Vector3 position
        {
            get => above == null ? localPosition : above.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = above == null ? value : above.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => above == null ? localRotation : above.rotation * localRotation;
            set => localRotation = above == null ? value : Quaternion.Inverse(above.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.above) if (t == p) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => StandIn.Engine.Say("[log] " + message);
        public static void LogException(Exception exception) => StandIn.Engine.Say("[exception] " + exception);
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

    public static class Application
    {
        /// <summary>
        /// Fixed to LinuxPlayer whatever the host runs on, unlike Unity, which reports the platform
        /// it is running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 640;
        public static int height { get; internal set; } = 360;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed 16384, where Unity reports the graphics device's own limit.
        /// </summary>
        public static int maxTextureSize => 16384;
    }
}
