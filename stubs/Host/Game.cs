/*
 * Stand-in for the game's own classes that the mod calls: the game and the player's profile, the
 * network session with its world and players, the routed RPCs between peers, their packages, the
 * on-screen messages and the stable string hash. The host sets the names and players.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile PlayerProfile;

    void Awake() { instance = this; }

    // Empty here: the mod patches it to learn that a game has started.
    public void Start() { }

    public PlayerProfile GetPlayerProfile() => PlayerProfile;
}

public class PlayerProfile(string name)
{
    public string GetName() => name;
}

public class ZNet
{
    public struct PlayerInfo { public string m_name; }

    public static ZNet instance;
    public string WorldName = "";
    public List<PlayerInfo> Players = [];

    public string GetWorldName() => WorldName;
    public List<PlayerInfo> GetPlayerList() => Players;
}

// Routes RPCs by the stable hash of their name; this peer has the given id.
public class ZRoutedRpc(long id)
{
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, Action<long, ZPackage>> m_functions = [];

    // Dictionary.Add: registering a name twice fails rather than stacks.
    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage
    {
        m_functions.Add(name.GetStableHashCode(), (sender, package) => handler(sender, (T)package));
        Console.WriteLine($"[routed rpc] {name} registered");
    }

    // Target 0 is everybody; of them, only this peer is here, and it gets a fresh package as
    // from the network.
    public void InvokeRoutedRPC(long target, string name, ZPackage package)
    {
        if (target == 0 && m_functions.TryGetValue(name.GetStableHashCode(), out var handler))
            handler(id, new ZPackage(package.GetArray()));
    }
}

public class ZPackage
{
    readonly MemoryStream stream = new();

    public ZPackage() { }
    public ZPackage(byte[] data) { stream = new MemoryStream(data); }

    public byte[] GetArray() => stream.ToArray();
    public void Write(string text) => new BinaryWriter(stream).Write(text);
    public string ReadString() => new BinaryReader(stream).ReadString();
}

public class MessageHud
{
    public enum MessageType { TopLeft }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[message {type}] {text}");
}

public static class StringExtensionMethods
{
    // A fixed function of the characters: string.GetHashCode changes from run to run.
    public static int GetStableHashCode(this string text)
    {
        var hash = 5381;
        foreach (var character in text) hash = unchecked(hash * 33 + character);
        return hash;
    }
}
