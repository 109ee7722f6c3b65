// Stand-in for the Unity engine (UnityEngine through Il2CppInterop), Unity.Collections, TextMesh Pro
// and Unity Localization: the members the plug-in calls, plus what the host's part needs: a scene of
// live objects, a frame loop that moves the clock on and calls Update, and the game's logging.
using System;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly System.Collections.Generic.List<Object> live = new();

        public Object() => live.Add(this);

        public Object(IntPtr pointer) : base(pointer) => live.Add(this);

        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        // A destroyed object leaves the scene, and Unity sends it OnDestroy.
        public static void Destroy(Object obj)
        {
            if (live.Remove(obj)) Message(obj, "OnDestroy");
        }

        internal static void Message(Object obj, string name)
            => obj.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly System.Collections.Generic.List<Component> components = new();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // As Il2CppInterop does, a type of the plug-in's gets new native memory through its (IntPtr) constructor.
        internal Component AddComponent(Type type)
        {
            var pointerConstructor = type.GetConstructor(new[] { typeof(IntPtr) });
            var component = (Component)(pointerConstructor?.Invoke(new object[] { IL2CPP.il2cpp_object_new(IntPtr.Zero) })
                                        ?? Activator.CreateInstance(type));
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject?.components.OfType<T>().FirstOrDefault();

        // The stand-in's objects have no children, so this finds what Unity looks at first: the object itself.
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public Behaviour() { }

        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    // Unity's player loop: every frame moves the clock on and calls Update on each enabled behaviour.
    public static class FrameLoop
    {
        public static void Run(float seconds, float frame = 0.1f)
        {
            for (int i = (int)MathF.Round(seconds / frame); i > 0; i--)
            {
                Time.unscaledTime += frame;
                foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                    if (behaviour.enabled) Object.Message(behaviour, "Update");
            }
        }
    }

    public static class Random
    {
        private static readonly System.Random source = new();

        public static int Range(int minInclusive, int maxExclusive) => source.Next(minInclusive, maxExclusive);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void Raise(string condition, string stackTrace, LogType type)
            => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    // The game's logging; Unity raises logMessageReceived for every message.
    public static class Debug
    {
        public static void LogException(Exception exception)
            => Application.Raise($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);

        public static void LogError(object message) => Application.Raise(message.ToString(), Environment.StackTrace, LogType.Error);
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}

namespace UnityEngine.Localization.Components
{
    // Shows its string in the text on its object; while disabled it leaves that text alone.
    public class LocalizeStringEvent : MonoBehaviour
    {
        // The string in the current locale (the real component holds a reference to a string table).
        public string StringReference { get; set; }

        public void RefreshString()
        {
            var label = GetComponent<TMP_Text>();
            if (enabled && label != null) label.text = StringReference;
        }
    }
}
