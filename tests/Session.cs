/*
 * Plays the host for the tests: a fresh game folder, a session opened as the game does, the
 * plug-in loaded as the loader does, frames stepped, and reflection into the members of Support
 * that lie behind the ask's signature check.
 */
namespace Blackforge.Tests;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

static class Session
{
    public static readonly int Port = FreePort();
    public static string Root => Paths.BepInExRootPath;
    public static string Log => Path.Combine(Root, "LogOutput.log");
    public static string LogText => File.ReadAllText(Log);

    // Support reads the upload address once, so it is set before any test loads the plug-in.
    [ModuleInitializer]
    internal static void Prepare()
    {
        Environment.SetEnvironmentVariable("BLACKFORGE_SUPPORT_URL", $"http://127.0.0.1:{Port}/api/support/upload");
        // The game's crash folders lie under the temporary folder, so the tests get one of their own.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("blackforge-tests").FullName + "/");
    }

    static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    // A new game folder holding a log and the given files, a session of the player Ana, then the
    // plug-in loaded.
    public static void Start(bool server = false, params (string Name, string Text)[] files)
    {
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("blackforge-game").FullName;
        File.WriteAllText(Log, "[Info   :BepInEx] the game's log\n");
        foreach (var file in files) Write(Path.Combine(Root, file.Name), file.Text);
        SystemInfo.graphicsDeviceType = server ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        ZNet.instance = new ZNet { WorldName = "Midgard", Players = [new() { m_name = "Ana" }, new() { m_name = "Bjorn" }] };
        ZRoutedRpc.instance = new ZRoutedRpc(7);
        new GameObject("Game").AddComponent<Game>().PlayerProfile = new PlayerProfile("Ana");
        new GameObject("BepInEx_Manager").AddComponent<BlackforgeSupportPlugin>();
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    // Steps frames until the condition holds or the seconds are over; true when it holds.
    public static bool FramesUntil(Func<bool> done, double seconds)
    {
        var stop = Time.realtimeSinceStartup + seconds;
        while (!done() && Time.realtimeSinceStartup < stop)
        {
            Engine.Frame();
            Thread.Sleep(20);
        }
        return done();
    }

    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

    public static object Call(string method, params object[] arguments) => typeof(Support).GetMethod(method, Hidden).Invoke(null, arguments);
    public static object Field(string name) => typeof(Support).GetField(name, Hidden).GetValue(null);
    public static void SetField(string name, object value) => typeof(Support).GetField(name, Hidden).SetValue(null, value);

    // An ask as Parse gives it once the signature holds, which no ask made here does.
    public static object Ask(string id, string text = null)
    {
        var ask = Activator.CreateInstance(typeof(Support).GetNestedType("Ask", BindingFlags.NonPublic));
        foreach (var (name, value) in new (string, object)[] { ("Text", text ?? $"blackforge-support ask 1\n{id}\n0\n{long.MaxValue}\n"),
            ("Signature", new string('0', 128)), ("Id", id), ("Expires", long.MaxValue), ("Players", new List<string>()) })
            ask.GetType().GetField(name).SetValue(ask, value);
        return ask;
    }

    // Packs the files for the ask as the worker thread does.
    public static void Pack(object ask, List<KeyValuePair<string, string>> files) =>
        Call("Pack", ask, "Ana", "Midgard", files, new BepInEx.Logging.ManualLogSource("Tests"));

    // Empties the upload queue, giving the bodies in queue order.
    public static List<byte[]> TakeUploads()
    {
        var queue = Field("uploads");
        var bodies = ((IEnumerable)queue).Cast<object>().Select(upload => (byte[])upload.GetType().GetField("Body").GetValue(upload)).ToList();
        queue.GetType().GetMethod("Clear").Invoke(queue, null);
        return bodies;
    }
}
