// Stand-in for UnityEngine's object model and frame loop: objects with Unity's null and bool
// semantics, game objects holding components and a transform, and a loop that runs each frame's
// Update, FixedUpdate, LateUpdate and OnGUI on every live behaviour at a fixed step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        public static implicit operator bool(Object? value) => value is not null && !value.destroyed;
        public static bool operator ==(Object? a, Object? b) => a ? (object?)a == b : !b;
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// Destroy acts at once here, removing the object and its children and sending OnDestroy to
        /// behaviours right away, unlike Unity, which delays destruction until after the current
        /// Update loop and sends OnDisable before OnDestroy.
        /// </summary>
        public static void Destroy(Object? value)
        {
            if (!value) return;
            switch (value)
            {
                case GameObject gameObject:
                    foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                    foreach (var component in gameObject.components.ToArray()) Destroy(component);
                    gameObject.transform.SetParent(null);
                    gameObject.destroyed = true;
                    Loop.objects.Remove(gameObject);
                    break;
                case Component component:
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                    if (component is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
                    break;
                default:
                    value.destroyed = true;
                    break;
            }
        }

        public static void Destroy(Object? value, float delay) => Loop.Later(Time.timeAsDouble + delay, () => Destroy(value));
        public static void DestroyImmediate(Object? value) => Destroy(value);
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object value) { }
        /// <summary>
        /// Only components are searched, including those on inactive game objects, unlike Unity,
        /// which also finds game objects and other objects and by default leaves out those on
        /// inactive game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Loop.objects.SelectMany(o => o.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            Loop.objects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here, unlike Unity, which sends OnEnable or OnDisable to the
        /// behaviours on the object.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.gameObject = this;
            components.Add(component);
            // Only Awake is sent, even on an inactive game object, and Start is never sent by the
            // loop, unlike Unity, which delays Awake until the object is active and then sends
            // OnEnable and Start.
            if (component is MonoBehaviour behaviour) behaviour.Send("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T? GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.Where(c => includeInactive || c.gameObject.activeSelf)
                .SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        public T? GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent!)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T? GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Send(string message) => Send(message, null);

        internal void Send(string message, object? argument)
        {
            for (var type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                var withArgument = method == null && argument != null ? type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { argument.GetType() }, null) : null;
                if (method == null && withArgument == null) continue;
                try { (method ?? withArgument)!.Invoke(this, method != null ? null : new[] { argument }); }
                catch (TargetInvocationException error) { Debug.LogException(error.InnerException!); }
                return;
            }
        }
    }

    /// <summary>
    /// The frame loop. Each frame advances Time by one fixed step and runs FixedUpdate, Update,
    /// LateUpdate and OnGUI on every live, enabled behaviour of an active game object.
    /// </summary>
    public static class Loop
    {
        internal static readonly List<GameObject> objects = new();
        public static event Action? BeforeFrame;
        public static event Action? Physics;

        static readonly List<(double at, Action action)> later = new();
        internal static void Later(double at, Action action) => later.Add((at, action));

        public static void RunFrame()
        {
            Time.Advance();
            foreach (var due in later.Where(l => l.at <= Time.timeAsDouble).ToArray())
            {
                later.Remove(due);
                due.action();
            }
            BeforeFrame?.Invoke();
            Run("FixedUpdate");
            Physics?.Invoke();
            Run("Update");
            foreach (var animator in Object.FindObjectsOfType<Animator>()) if (animator.isActiveAndEnabled) animator.Evaluate(Time.deltaTime);
            Run("LateUpdate");
            Run("OnGUI");
            GUI.EndFrame();
            Time.frameCount++;
        }

        static void Run(string message)
        {
            foreach (var behaviour in objects.ToArray().Where(o => o && o.activeInHierarchy)
                         .SelectMany(o => o.components.OfType<MonoBehaviour>()).ToArray())
                if (behaviour && behaviour.enabled) behaviour.Send(message);
        }
    }

    public static class Time
    {
        public static float fixedDeltaTime { get; set; } = .02f;
        /// <summary>
        /// Every frame lasts exactly one fixed step here, unlike Unity, where deltaTime is the
        /// measured length of the last frame.
        /// </summary>
        public static float deltaTime => fixedDeltaTime * timeScale;
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float timeScale { get; set; } = 1f;
        public static double timeAsDouble { get; private set; }
        public static float time => (float)timeAsDouble;
        public static float fixedTime => time;
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static int frameCount { get; internal set; }

        internal static void Advance()
        {
            // Real time also moves by one fixed step per frame, unlike Unity, where
            // realtimeSinceStartup follows the wall clock.
            realtimeSinceStartupAsDouble += fixedDeltaTime;
            timeAsDouble += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception error) => Console.Error.WriteLine(error);
    }

    public static class Application
    {
        public static bool isFocused => true;
        /// <summary>
        /// This does nothing in this stub, unlike Unity, which closes a running player.
        /// </summary>
        public static void Quit() { }
    }
}
