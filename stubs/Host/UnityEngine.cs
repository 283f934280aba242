/*
 * Stand-in for the Unity engine: game objects with components, the clock, the application's quit
 * and the graphics device, and a frame step (Engine.Frame, stand-in only) that calls Awake, Start
 * and Update as the engine does and steps coroutines.
 */
namespace UnityEngine
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using UnityEngine.Rendering;

    public class Object
    {
        // A stand-in has only one scene, so every object already stays.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject(string name) : Object
    {
        public string name = name;

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            Engine.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        readonly List<IEnumerator> routines = [];

        // Runs the routine to its first yield at once, as the engine does.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add(routine);
        }

        // A routine waits while what it yielded keeps waiting, else it runs to its next yield.
        internal void StepCoroutines() => routines.RemoveAll(routine => !(routine.Current is CustomYieldInstruction { keepWaiting: true } || routine.MoveNext()));
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitForSecondsRealtime(float seconds) : CustomYieldInstruction
    {
        readonly float until = Time.realtimeSinceStartup + seconds;
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static event Action quitting;
        public static string consoleLogPath => Path.GetFullPath("Player.log");
        public static void Quit() => quitting?.Invoke();
    }

    public static class SystemInfo
    {
        // A dedicated server is started with -nographics and has no graphics device; a host may set it.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } =
            Environment.GetCommandLineArgs().Contains("-nographics") ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
    }

    // Stand-in only: the player loop that the engine runs, one call a frame.
    public static class Engine
    {
        static readonly List<MonoBehaviour> components = [];
        static readonly HashSet<MonoBehaviour> started = [];

        internal static void Add(MonoBehaviour component)
        {
            components.Add(component);
            Call(component, "Awake");
        }

        public static void Frame()
        {
            foreach (var component in components.ToList())
            {
                if (started.Add(component)) Call(component, "Start");
                Call(component, "Update");
            }
            foreach (var component in components.ToList()) component.StepCoroutines();
        }

        // The engine finds these methods by name, private ones too.
        static void Call(MonoBehaviour component, string method) =>
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}
