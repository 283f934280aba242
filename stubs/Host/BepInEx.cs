/*
 * Stand-in for the mod loader (BepInEx): the plug-in attribute, the plug-in base class, the
 * loader's folders and its log source, which writes to the console and to LogOutput.log.
 */
namespace BepInEx
{
    using System;
    using System.IO;
    using System.Reflection;
    using BepInEx.Logging;
    using UnityEngine;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string id, string name, string version) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        // The loader names the plug-in's log after the attribute's name.
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        // BepInEx under the working folder, which is the game folder; a host may point it elsewhere.
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    using System;
    using System.IO;
    using System.Text;

    public class ManualLogSource(string sourceName)
    {
        // One lock for all sources, since the mod logs from worker threads too.
        static readonly object writing = new();

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);

        void Write(string level, object data)
        {
            var line = $"[{level}:{sourceName}] {data}{Environment.NewLine}";
            lock (writing)
            {
                Console.Write(line);
                // Opened per line and shared, so the mod can read the log while it grows.
                using var log = new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                var bytes = Encoding.UTF8.GetBytes(line);
                log.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
