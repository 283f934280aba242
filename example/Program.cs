/*
 * The start: plays the loader's and the game's part for the plug-in, with the working folder as
 * the game folder. Arguments: the player's name, the world name, the other players online;
 * -nographics runs it as a dedicated server. Frames step until a line is read on standard input or
 * input ends, then the game quits.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Blackforge;
using UnityEngine;

var names = args.Where(argument => argument != "-nographics").ToArray();
// The loader starts a fresh log at each launch, then loads the plug-in.
Directory.CreateDirectory(Paths.BepInExRootPath);
File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
new GameObject("BepInEx_Manager").AddComponent<BlackforgeSupportPlugin>();
// Then the game opens a session; its Game starts on the next frame.
ZNet.instance = new ZNet { WorldName = names.ElementAtOrDefault(1) ?? "", Players = names.Take(1).Concat(names.Skip(2)).Select(name => new ZNet.PlayerInfo { m_name = name }).ToList() };
ZRoutedRpc.instance = new ZRoutedRpc(1);
MessageHud.instance = new MessageHud();
new GameObject("Game").AddComponent<Game>().PlayerProfile = new PlayerProfile(names.ElementAtOrDefault(0) ?? "");
var input = Task.Run(System.Console.ReadLine);
while (!input.IsCompleted)
{
    Engine.Frame();
    Thread.Sleep(30);
}
Application.Quit();
