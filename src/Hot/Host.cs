/*
 * Hands the mod its logger, Harmony instance and version in one object and adds helpers: a
 * dedicated-server test, a reader for files shipped beside the mod's assembly and removal of
 * routed RPC handlers by name.
 */
namespace Blackforge.Hot;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

// What a plugin hands to its mod: the log, the Harmony instance and the version.
public sealed class HotHost
{
    internal HotHost(ManualLogSource log, Harmony harmony, string version)
    {
        Log = log;
        Harmony = harmony;
        Version = version;
    }

    public ManualLogSource Log { get; }
    public Harmony Harmony { get; }
    public string Version { get; }

    // A dedicated server runs without a graphics device.
    public bool IsDedicatedServer => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    // Reads a file next to the assembly of the mod, forward slashes in the relative path work
    // on every platform.
    public byte[] ReadAsset(string relative)
    {
        string folder = Path.GetDirectoryName(typeof(HotHost).Assembly.Location);
        // If neither place has the file, the plain combined path is read and File.ReadAllBytes
        // throws.
        return File.ReadAllBytes(ModFiles.Find(folder, relative) ?? Path.Combine(folder, relative));
    }

    // Replaces an RPC registration instead of stacking a second handler.
    public void UnregisterRpc(IEnumerable<string> names)
    {
        if (ZRoutedRpc.instance == null) return;
        // Handlers are keyed by the name's stable hash, so removal hashes the same way.
        foreach (var name in names) ZRoutedRpc.instance.m_functions.Remove(name.GetStableHashCode());
    }
}

internal static class ModFiles
{
    // The relative path is checked first, then the file name alone in the folder.
    internal static string Find(string folder, string relative)
    {
        string wanted = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(wanted)) return wanted;
        // For "assets/icon.png" this falls back to "icon.png" directly in the folder.
        string flat = Path.Combine(folder, Path.GetFileName(wanted));
        return File.Exists(flat) ? flat : null;
    }
}
