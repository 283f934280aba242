/*
 * One test a job of the plug-in, through its own code as the loader and the game join it, then the
 * rules and error paths that the jobs rest on. Support keeps static state, so they all sit in one
 * class and run one after another.
 */
namespace Blackforge.Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Blackforge.Backend;
using Blackforge.Hot;
using UnityEngine;
using Xunit;

public class SupportTests
{
    /// <summary>
    /// Stands in for an ask id, so the backend stores uploads under a folder of this name.
    /// </summary>
    static readonly string Hash = new('a', 32);
    /// <summary>
    /// A new temporary folder on each call, so no two bundles or tests unpack into the same place.
    /// </summary>
    static string Folder() => Directory.CreateTempSubdirectory("blackforge-backend").FullName;

    [Fact]
    public void LoadLogsTheReadyLineAndEachGameStartRegistersTheAskOnce()
    {
        Session.Start();
        Assert.Contains($"support: ready, an ask signed with the support key sends the logs of this game to http://127.0.0.1:{Session.Port}/api/support/upload", Session.LogText);
        var functions = ZRoutedRpc.instance.m_functions;
        // Kept to compare after the frame: Register wraps each handler in a new delegate.
        var loaded = functions["bf_support_ask".GetStableHashCode()];
        // The game's Start, patched at load, runs on the next frame; a stacked handler would throw.
        Engine.Frame();
        // One entry under the hash that differs from the one at load shows that the game's start
        // registered the ask again without a second Add under the same key.
        Assert.NotSame(loaded, Assert.Single(functions).Value);
    }

    [Fact]
    public void CopyMirrorsTheLogEveryMinuteAndOnQuitAndRestartsWhenTheLogShrinks()
    {
        Session.Start();
        var last = Path.Combine(Session.Root, "LogOutput.last.log");
        // The copy already exists right after load and begins with the game's log.
        Assert.StartsWith("[Info   :BepInEx] the game's log\n", File.ReadAllText(last));
        File.AppendAllText(Session.Log, "a minute later\n");
        // Moving the last copy a minute back makes the next frame's update due for a copy without
        // waiting.
        Session.SetField("copiedAt", Time.realtimeSinceStartup - 60);
        Engine.Frame();
        Assert.EndsWith("a minute later\n", File.ReadAllText(last));
        File.AppendAllText(Session.Log, "on quit\n");
        // Quit raises Application.quitting, and the copy must then match the whole log.
        Application.Quit();
        Assert.Equal(Session.LogText, File.ReadAllText(last));
        // The log now shrinks, so the test expects the copy to start over rather than keep the old
        // text.
        File.WriteAllText(Session.Log, "new log\n");
        Application.Quit();
        Assert.Equal("new log\n", File.ReadAllText(last));
    }

    [Fact]
    public void RotationMovesTheLastRunAsideOncePerProcess()
    {
        // Clears the process-wide flag, so the next start rotates as the first load in a process
        // would.
        AppDomain.CurrentDomain.SetData("blackforge.logs.rotated", null);
        Session.Start(files: [("LogOutput.last.log", "last run\n"), ("LogOutput.prev.log", "run before\n")]);
        // The old LogOutput.prev.log is replaced by the last run.
        Assert.Equal("last run\n", File.ReadAllText(Path.Combine(Session.Root, "LogOutput.prev.log")));
        // Session.Start makes a new game folder, and with the flag now set no LogOutput.prev.log
        // appears there.
        Session.Start(files: [("LogOutput.last.log", "last run\n")]);
        Assert.False(File.Exists(Path.Combine(Session.Root, "LogOutput.prev.log")));
    }

    [Fact]
    public void AskFileWithoutAGoodAskIsDeletedWithAWarningAndAServerLeavesItAlone()
    {
        Session.Start();
        var askFile = Path.Combine(Session.Root, "blackforge-support-ask.txt");
        // A well-formed ask whose id is Hash and whose expiry is long.MaxValue, as in Session.Ask.
        var ask = Convert.ToBase64String(Encoding.UTF8.GetBytes($"blackforge-support ask 1\n{Hash}\n0\n{long.MaxValue}\n"));
        // A signature that does not verify, a file of one line, and a first line that is no base64.
        foreach (var text in new[] { $"{ask}\n{new string('0', 128)}\n", $"{ask}\n", "no base64\n00\n" })
        {
            // Emptied each round, so the Contains check sees only this round's warning.
            File.WriteAllText(Session.Log, "");
            File.WriteAllText(askFile, text);
            Assert.True(Session.FramesUntil(() => !File.Exists(askFile), 1.5));
            Assert.Contains("holds no ask with a good signature", Session.LogText);
        }
        // None of the three rounds may send anything or leave a sent record.
        Assert.DoesNotContain("went out", Session.LogText);
        Assert.False(File.Exists(Path.Combine(Session.Root, "blackforge-support-sent.txt")));

        // A server start sets the graphics device to Null, as a dedicated server has.
        Session.Start(server: true);
        Assert.Contains("sends the logs of this server to", Session.LogText);
        askFile = Path.Combine(Session.Root, "blackforge-support-ask.txt");
        File.WriteAllText(askFile, $"{ask}\n{new string('0', 128)}\n");
        // The condition never holds, so this always steps the full 1.5 seconds before the file is
        // checked.
        Session.FramesUntil(() => false, 1.5);
        Assert.True(File.Exists(askFile));
    }

    [Fact]
    public void AskOverTheRpcWithoutAGoodSignatureIsDropped()
    {
        Session.Start();
        // A signature that does not verify, hex of an odd length, and a signature too short.
        foreach (var signature in new[] { new string('0', 128), "abc", "abcd" })
        {
            File.WriteAllText(Session.Log, "");
            // Two strings in a row: the ask text, then the signature in hex.
            var package = new ZPackage();
            package.Write($"blackforge-support ask 1\n{Hash}\n0\n{long.MaxValue}\n");
            package.Write(signature);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "bf_support_ask", package);
            // Peer 7 is the id Session.Start gave this ZRoutedRpc, which the stub passes as the
            // sender.
            Assert.Contains("support: an ask from peer 7 has no good signature, it is dropped", Session.LogText);
        }
    }

    [Fact]
    public void PackGzipsTheListedFilesUnderTheirNamesWithTheManifest()
    {
        Session.Start(files: [("config/blackforge.cfg", "[General]\nlevel = 2\n")]);
        // Path.GetTempPath follows TMPDIR, which Session.Prepare points at a test folder.
        var crashes = Path.Combine(Path.GetTempPath(), "IronGate", "Valheim", "Crashes");
        Session.Write(Path.Combine(crashes, "old", "error.log"), "old crash");
        // Dated a day back; the test expects this crash folder to be left out.
        Directory.SetLastWriteTimeUtc(Path.Combine(crashes, "old"), DateTime.UtcNow.AddDays(-1));
        Session.Write(Path.Combine(crashes, "new", "error.log"), "new crash");
        Session.Pack(Session.Ask(Hash), (List<KeyValuePair<string, string>>)Session.Call("Files"));
        var unpacked = Folder();
        // Everything here fits in one bundle, so exactly one upload body is queued.
        Program.Unpack(Assert.Single(Session.TakeUploads()), unpacked);
        // StartsWith, because the log goes on growing after packing.
        Assert.StartsWith(File.ReadAllText(Path.Combine(unpacked, "LogOutput.log")), Session.LogText);
        Assert.Equal("[General]\nlevel = 2\n", File.ReadAllText(Path.Combine(unpacked, "config", "blackforge.cfg")));
        Assert.Equal("new crash", File.ReadAllText(Path.Combine(unpacked, "crash", "new", "error.log")));
        Assert.False(Directory.Exists(Path.Combine(unpacked, "crash", "old")));
        var manifest = File.ReadAllText(Path.Combine(unpacked, "_done.txt"));
        // This fresh game folder has no LogOutput.prev.log, and the manifest records the file as
        // missing rather than failing.
        Assert.Contains("LogOutput.prev.log missing\n", manifest);
        Assert.Matches("config/blackforge.cfg [0-9]+ bytes packed\n", manifest);
    }

    [Fact]
    public void PackLeavesOutAFileOver32MiBAndClosesBundlesBefore16MiB()
    {
        Session.Start();
        // Random bytes do not shrink in gzip: 33 MiB stays over the limit, and 10 MiB twice
        // passes a bundle's 16 MiB.
        var random = new Random(1);
        var files = new List<KeyValuePair<string, string>>();
        foreach (var (name, mebibytes) in new[] { ("big.bin", 33), ("first.bin", 10), ("second.bin", 10) })
        {
            // Shifting left by 20 turns mebibytes into bytes: 33 << 20 is 34603008, over the limit
            // of 33554432, which is 32 << 20.
            var bytes = new byte[mebibytes << 20];
            random.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(Session.Root, name), bytes);
            files.Add(new(name, Path.Combine(Session.Root, name)));
        }
        Session.Pack(Session.Ask(Hash), files);
        var bundles = Session.TakeUploads().Select(body => { var folder = Folder(); Program.Unpack(body, folder); return folder; }).ToList();
        // first.bin alone fills the first bundle, because adding second.bin would pass 16 MiB;
        // big.bin is in neither.
        Assert.Equal(2, bundles.Count);
        Assert.Equal(["first.bin"], Directory.GetFiles(bundles[0]).Select(Path.GetFileName));
        // The manifest travels in the last bundle, beside second.bin.
        Assert.Equal(["_done.txt", "second.bin"], Directory.GetFiles(bundles[1]).Select(Path.GetFileName).Order());
        // The manifest names big.bin as packed but over the limit.
        Assert.Matches("big.bin [0-9]+ bytes packed, over the limit of 33554432\n", File.ReadAllText(Path.Combine(bundles[1], "_done.txt")));
    }

    [Fact]
    public void TickSendsAQueuedUploadToTheBackend()
    {
        Session.Start(files: [("config/blackforge.cfg", "[General]\nlevel = 2\n")]);
        var received = Folder();
        // Listens on Session.Port, the port named by the upload address that Session.Prepare set.
        using var backend = Program.Start(Session.Port, received);
        Session.Pack(Session.Ask(Hash), (List<KeyValuePair<string, string>>)Session.Call("Files"));
        Assert.True(Session.FramesUntil(() => Session.LogText.Contains($"files of ask {Hash} went to the backend"), 10));
        // The backend's layout: received folder, ask id, player, then the file's own relative
        // name.
        Assert.Equal("[General]\nlevel = 2\n", File.ReadAllText(Path.Combine(received, Hash, "Ana", "config", "blackforge.cfg")));
    }

    [Fact]
    public void UploadRetriesAfter11SecondsWithoutAnAnswerAndStopsOnA400()
    {
        Session.Start();
        Session.Pack(Session.Ask(Hash), []);
        // Nothing listens yet, so the send fails with a connection error; the stub then leaves the
        // response code at 0.
        Assert.True(Session.FramesUntil(() => Session.LogText.Contains("wait 11 s, the backend said 0"), 5));
        // The time is taken after the first failure, so the retry should come about 11 seconds
        // later.
        var waiting = Time.realtimeSinceStartup;
        using var backend = Program.Start(Session.Port, Folder());
        Assert.True(Session.FramesUntil(() => Session.LogText.Contains("went to the backend"), 15));
        // The range allows for frame steps and the 20 ms sleeps around the 11-second wait.
        Assert.InRange(Time.realtimeSinceStartup - waiting, 10, 13);
        // An ask with no id on its second line gets a 400, which is not tried again.
        Session.Pack(Session.Ask(Hash, "no id"), []);
        // The 400 from the backend ends the upload after its first try.
        Assert.True(Session.FramesUntil(() => Session.LogText.Contains("did not reach the backend after 1 tries: 400"), 5));
    }

    [Fact]
    public void HostReadsAnAssetByItsPathThenByItsNameBesideTheAssembly()
    {
        Session.Start();
        // The host kept in Support's static field, read by reflection.
        var host = (HotHost)Session.Field("host");
        var folder = Path.GetDirectoryName(typeof(HotHost).Assembly.Location);
        Session.Write(Path.Combine(folder, "assets", "icon.txt"), "in assets");
        Session.Write(Path.Combine(folder, "icon.txt"), "beside");
        Session.Write(Path.Combine(folder, "flat.txt"), "flat");
        // A path that exists under the assembly's folder is read as given.
        Assert.Equal("in assets", Encoding.UTF8.GetString(host.ReadAsset("assets/icon.txt")));
        // assets/flat.txt does not exist, so the host falls back to flat.txt beside the assembly.
        Assert.Equal("flat", Encoding.UTF8.GetString(host.ReadAsset("assets/flat.txt")));
        // Neither place holds the file; ThrowsAny accepts any IOException subclass, such as
        // FileNotFoundException.
        Assert.ThrowsAny<IOException>(() => host.ReadAsset("assets/none.txt"));
    }
}
