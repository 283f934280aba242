/*
 * Collects logs, config files and the newest crash folder and uploads them when a signed ask
 * arrives. On a client, Tick checks the ask file every second; a verified ask is broadcast over a
 * routed RPC, and the ids of the ask and the other players online are written to the sent file.
 * Every peer that gets the RPC verifies the ask again and drops repeats, expired asks and asks not
 * meant for it. It then lists the files on the main thread and packs them on a worker thread,
 * which queues uploads under a lock. Tick starts one Send coroutine at a time on the runner. Apart
 * from asks, Load rotates the last-run copy once per process, and Copy mirrors the growing game
 * log every minute and on quit.
 */
namespace Blackforge;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using Blackforge.Hot;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

// The mod of `BlackforgeSupportPlugin.cs`.
public class SupportRunner : MonoBehaviour
{
    void Update() { Support.Tick(); }
}

public static class Support
{
    public const string PublicKey = "3e35ebd4047fa8cf605aba252f7d76afdf2faf2643ca5bc6c6f9cf89f6ceb52f";
    const string AskRpc = "bf_support_ask";
    // BLACKFORGE_SUPPORT_URL points the upload elsewhere, such as at a backend on this machine.
    static readonly string UploadUrl = Environment.GetEnvironmentVariable("BLACKFORGE_SUPPORT_URL") ?? "https://blackforge-support.example/api/support/upload";
    const string Magic = "blackforge-support ask 1";
    const string AskFile = "blackforge-support-ask.txt";
    const string SentFile = "blackforge-support-sent.txt";
    const string ManifestFile = "_done.txt";
    const string ServerPlayer = "server";
    const string Notice = "Blackforge support took your game logs for a bug check";
    /// <summary>
    /// A file whose gzip is over 32 MiB is left out of the upload and only named in the manifest
    /// with its size.
    /// </summary>
    const long MaxPacked = 32L * 1024 * 1024;
    /// <summary>
    /// A bundle closes before it would pass 16 MiB, but it always takes at least one part, so one
    /// part of up to MaxPacked can make a bundle larger than this.
    /// </summary>
    const long BundleBytes = 16L * 1024 * 1024;
    const int Tries = 8;
    /// <summary>
    /// Seconds between tries; with 8 tries an upload waits at most 7 times, 77 s plus request time.
    /// </summary>
    const float RetryWait = 11f;
    /// <summary>
    /// Grace in seconds after an ask's Expires time, so an ask is still answered for an hour past
    /// it.
    /// </summary>
    const long Late = 3600;
    const float ReadEvery = 1f;
    const float CopyEvery = 60f;
    const string RotatedKey = "blackforge.logs.rotated";
    const string Current = "LogOutput.log";
    const string Last = "LogOutput.last.log";
    const string Prev = "LogOutput.prev.log";

    static readonly string[] RpcNames = [AskRpc];
    static HotHost host;
    static SupportRunner runner;
    /// <summary>
    /// Last write time of the ask file in ticks, or empty while the file is absent; the file is
    /// parsed only when this changes.
    /// </summary>
    static string readStamp = "";
    static float readAt, copiedAt;
    /// <summary>
    /// Stays set for the whole Send, retry waits included, so only one upload is in flight at a
    /// time.
    /// </summary>
    static bool sending;
    /// <summary>
    /// Id of the ask this client sent, so it ignores that ask if it comes back over the RPC.
    /// </summary>
    static string ownAsk = "";
    /// <summary>
    /// Ids already handled, so an ask seen twice is answered once; it is never cleared.
    /// </summary>
    static readonly HashSet<string> answered = [];
    /// <summary>
    /// Pack fills this on a worker thread and Tick empties it on the main thread, so every access
    /// locks it.
    /// </summary>
    static readonly Queue<Upload> uploads = [];

    class Ask { public string Text, Signature, Id; public long Expires; public List<string> Players; }
    class Upload { public Ask Ask; public string Player, Server; public int Files; public byte[] Body; }

    public static void Load(HotHost from)
    {
        host = from;
        // Patching Game.Start registers the ask handler again whenever a Game starts; the direct
        // call below covers a routed RPC instance that already exists.
        host.Harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Start)), postfix: new(typeof(Support), nameof(Register)));
        // Rotate must come first: it moves the previous run's copy aside, so this Copy finds no
        // last file and starts it fresh from the current log.
        Rotate();
        Copy();
        copiedAt = Time.realtimeSinceStartup;
        // One last copy of the run when the game quits.
        Application.quitting += Copy;
        var go = new GameObject("bf_support");
        // Keeps the runner across scene loads, so Tick keeps running.
        UnityEngine.Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<SupportRunner>();
        if (ZRoutedRpc.instance != null) Register();
        host.Log.LogInfo($"support: ready, an ask signed with the support key sends the logs of this " +
            $"{(host.IsDedicatedServer ? ServerPlayer : "game")} to {UploadUrl}");
    }

    static void Register()
    {
        if (host == null || ZRoutedRpc.instance == null) return;
        // Removing first keeps a second Register, from the patch or a reloaded mod, from stacking
        // handlers under the same name.
        host.UnregisterRpc(RpcNames);
        ZRoutedRpc.instance.Register<ZPackage>(AskRpc, OnAsk);
    }

    static string Root => Paths.BepInExRootPath;

    // Runs every frame from SupportRunner.
    public static void Tick()
    {
        var now = Time.realtimeSinceStartup;
        if (now - copiedAt >= CopyEvery) { copiedAt = now; Copy(); }
        if (!sending)
        {
            Upload next = null;
            lock (uploads) { if (uploads.Count > 0) next = uploads.Dequeue(); }
            if (next != null) runner.StartCoroutine(Send(next));
        }
        if (now - readAt >= ReadEvery) { readAt = now; ReadAskFile(); }
    }

    static void ReadAskFile()
    {
        // Only a client in a network session sends asks; a dedicated server never reads the file.
        if (host.IsDedicatedServer || ZRoutedRpc.instance == null || ZNet.instance == null) return;
        var path = Path.Combine(Root, AskFile);
        var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks.ToString() : "";
        // When the file is deleted the stamp becomes empty, so a later file is read whatever its
        // write time.
        if (stamp == readStamp) return;
        readStamp = stamp;
        if (stamp == "") return;
        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
            // The file is deleted right after reading, so each ask file is handled once, even when
            // its ask is bad.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            host.Log.LogWarning($"support: {path} is not readable: {e.Message}");
            return;
        }
        Ask ask = null;
        if (lines.Length >= 2)
        {
            try
            {
                // The ask arrives base64, the signature as hex.
                ask = Parse(Encoding.UTF8.GetString(Convert.FromBase64String(lines[0].Trim())), lines[1].Trim());
            }
            catch (FormatException) { }
        }
        if (ask == null)
        {
            host.Log.LogWarning($"support: {path} holds no ask with a good signature");
            return;
        }
        // Set before broadcasting, so OnAsk already ignores this ask if it comes back.
        ownAsk = ask.Id;
        var package = new ZPackage();
        package.Write(ask.Text);
        package.Write(ask.Signature);
        // Target 0 sends the ask to everybody.
        ZRoutedRpc.instance.InvokeRoutedRPC(0, AskRpc, package);
        var own = Game.instance?.GetPlayerProfile()?.GetName() ?? "";
        var others = ZNet.instance.GetPlayerList().Select(player => player.m_name)
            .Where(name => !string.IsNullOrEmpty(name) && !string.Equals(name, own, StringComparison.OrdinalIgnoreCase)).ToList();
        // The sent file has the ask id on its first line, then one other player's name per line;
        // this player is left out by a case-insensitive name match.
        try { File.WriteAllLines(Path.Combine(Root, SentFile), [ask.Id, ..others]); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { host.Log.LogWarning($"support: {SentFile} was not written: {e.Message}"); }
        host.Log.LogInfo($"support: ask {ask.Id} went out, {others.Count} other players are on: {string.Join(", ", others)}");
    }

    // The ask text and its signature in hex.
    static Ask Parse(string text, string signature)
    {
        byte[] sig;
        try { sig = FromHex(signature); } catch (FormatException) { return null; }
        // The signature covers the UTF-8 bytes of the exact text, and no field is read before it
        // is verified.
        if (!Ed25519.Verify(FromHex(PublicKey), Encoding.UTF8.GetBytes(text), sig)) return null;
        var lines = text.Split('\n');
        if (lines.Length < 4 || lines[0] != Magic || lines[1].Length != 32 || !lines[1].All(Uri.IsHexDigit)
            || !long.TryParse(lines[3], out var expires)) return null;
        return new() { Text = text, Signature = signature, Id = lines[1], Expires = expires,
            Players = lines.Skip(4).Where(line => line != "").ToList() };
    }

    static byte[] FromHex(string hex)
    {
        // Two hex digits make one byte, so "a1ff" gives 0xa1, 0xff; an odd length or a non-hex
        // pair throws FormatException, which Parse turns into null for the signature.
        if (hex.Length % 2 != 0) throw new FormatException("odd hex");
        var result = new byte[hex.Length / 2];
        for (var i = 0; i < result.Length; i++) result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return result;
    }

    // A client on the need list has the logs packed and sent.
    static void OnAsk(long from, ZPackage package)
    {
        // Read in the order ReadAskFile wrote them: text, then signature.
        var ask = Parse(package.ReadString(), package.ReadString());
        if (ask == null)
        {
            host.Log.LogWarning($"support: an ask from peer {from} has no good signature, it is dropped");
            return;
        }
        // The id is recorded before the expiry and player checks, so an ask that is too old or not
        // for this player is also never looked at again.
        if (ask.Id == ownAsk || !answered.Add(ask.Id)) return;
        // With Expires 1000, the ask is still answered up to Unix time 4600.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > ask.Expires + Late)
        {
            host.Log.LogInfo($"support: ask {ask.Id} ended long ago, it is dropped");
            return;
        }
        // A dedicated server answers under the name "server"; a client without a profile name
        // can't be matched and drops the ask.
        var player = host.IsDedicatedServer ? ServerPlayer : Game.instance?.GetPlayerProfile()?.GetName() ?? "";
        if (player == "") return;
        if (ask.Players.Count > 0 && !ask.Players.Any(name => string.Equals(name, player, StringComparison.OrdinalIgnoreCase))) return;
        var server = ZNet.instance?.GetWorldName() ?? "";
        host.Log.LogInfo($"support: ask {ask.Id} takes the logs of {player}");
        if (!host.IsDedicatedServer) MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Notice);
        // The file list is built here on the main thread; only reading and compressing the files
        // runs on the worker, which gets the logger passed in.
        var files = Files();
        var log = host.Log;
        // Compressing the logs does not run on the main thread.
        _ = Task.Run(() => Pack(ask, player, server, files, log));
    }

    // The name is the one the file has in the upload, the path is on this computer.
    static List<KeyValuePair<string, string>> Files()
    {
        // Entries with a null path stay in the list and appear as missing in the manifest.
        var consoleLog = Application.consoleLogPath;
        var dataFolder = string.IsNullOrEmpty(consoleLog) ? null : Path.GetDirectoryName(consoleLog);
        var result = new List<KeyValuePair<string, string>>
        {
            new(Current, Path.Combine(Root, Current)),
            new(Prev, Path.Combine(Root, Prev)),
            new("Player.log", string.IsNullOrEmpty(consoleLog) ? null : consoleLog),
            new("Player-prev.log", dataFolder == null ? null : Path.Combine(dataFolder, "Player-prev.log")),
            new("rail-health.log", Path.Combine(Root, "rail-health.log"))
        };
        // A listing failure keeps the fixed log entries and any config files already added.
        try
        {
            var config = Paths.ConfigPath;
            if (Directory.Exists(config))
                foreach (var file in Directory.GetFiles(config, "*.cfg").OrderBy(path => path, StringComparer.Ordinal))
                    result.Add(new("config/" + Path.GetFileName(file), file));
            var crashes = Path.Combine(Path.GetTempPath(), "IronGate", "Valheim", "Crashes");
            // Only the crash folder written most recently is taken, with all its files.
            var newest = Directory.Exists(crashes) ? new DirectoryInfo(crashes).GetDirectories().OrderByDescending(folder => folder.LastWriteTimeUtc).FirstOrDefault() : null;
            if (newest != null) foreach (var file in newest.GetFiles())
                result.Add(new("crash/" + newest.Name + "/" + file.Name, file.FullName));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { host.Log.LogWarning($"support: the config and crash folders were not listed: {e.Message}"); }
        return result;
    }

    // One file becomes one gzip in the upload, the manifest is a file of its own, every file that
    // does not make it into a bundle is named with the reason.
    static void Pack(Ask ask, string player, string server, List<KeyValuePair<string, string>> files, ManualLogSource log)
    {
        var summary = new StringBuilder();
        var parts = new List<KeyValuePair<string, byte[]>>();
        foreach (var file in files)
        {
            byte[] packed = null;
            var why = "missing";
            if (file.Value != null && File.Exists(file.Value))
                try { using var source = Shared(file.Value); packed = Gzip(source); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { why = e.Message; }
            if (packed != null && packed.Length > MaxPacked)
            {
                why = $"{packed.Length} bytes packed, over the limit of {MaxPacked}";
                packed = null;
            }
            // One manifest line per file, such as "config/x.cfg 812 bytes packed" or
            // "Player-prev.log missing".
            if (packed == null) summary.Append(file.Key).Append(' ').Append(why).Append('\n');
            else
            {
                summary.Append(file.Key).Append(' ').Append(packed.Length).Append(" bytes packed\n");
                parts.Add(new(file.Key, packed));
            }
        }
        // The manifest comes last, so it always lands in the final bundle.
        using (var source = new MemoryStream(Encoding.UTF8.GetBytes(summary.ToString()))) parts.Add(new(ManifestFile, Gzip(source)));
        var queued = new List<Upload>();
        var bundle = new List<KeyValuePair<string, byte[]>>();
        long size = 0;
        foreach (var part in parts)
        {
            // With parts of 10 MiB, 10 MiB and a small manifest, the second part closes bundle one
            // at 20 MiB, and bundle two holds the second part and the manifest.
            if (bundle.Count > 0 && size + part.Value.Length > BundleBytes)
            {
                queued.Add(new() { Ask = ask, Player = player, Server = server, Files = bundle.Count, Body = Bundle(bundle) });
                bundle = [];
                size = 0;
            }
            bundle.Add(part);
            size += part.Value.Length;
        }
        // This bundle is never empty, since parts always holds at least the manifest.
        queued.Add(new() { Ask = ask, Player = player, Server = server, Files = bundle.Count, Body = Bundle(bundle) });
        lock (uploads) foreach (var upload in queued) uploads.Enqueue(upload);
        log.LogInfo($"support: ask {ask.Id}, {parts.Count} files go to the backend in {queued.Count} uploads");
    }

    static byte[] Bundle(List<KeyValuePair<string, byte[]>> files)
    {
        using var buffer = new MemoryStream();
        foreach (var file in files)
        {
            // Each entry is the name, a newline, the decimal byte count and a newline, then that
            // many gzip bytes with no separator, such as "Player.log\n512\n" and 512 bytes.
            var header = Encoding.UTF8.GetBytes(file.Key + "\n" + file.Value.Length + "\n");
            buffer.Write(header, 0, header.Length);
            buffer.Write(file.Value, 0, file.Value.Length);
        }
        return buffer.ToArray();
    }

    // The copy of the last run moves to the previous run file, once per process even when the
    // mod is loaded again.
    static void Rotate()
    {
        // The flag lives in the AppDomain, not in a static, so a reloaded mod in the same process
        // does not rotate again.
        if (AppDomain.CurrentDomain.GetData(RotatedKey) != null) return;
        AppDomain.CurrentDomain.SetData(RotatedKey, true);
        var last = Path.Combine(Root, Last);
        var prev = Path.Combine(Root, Prev);
        try
        {
            // The old previous-run file is deleted first because File.Move does not overwrite an
            // existing target.
            if (File.Exists(last)) { File.Delete(prev); File.Move(last, prev); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { host.Log.LogWarning($"support: the log of the last run did not move to {Prev}: {e.Message}"); }
    }

    // The game keeps its log file open and writes into it, what was added since the last copy is
    // appended to the last run file, which starts over when the log got shorter.
    static void Copy()
    {
        var current = Path.Combine(Root, Current);
        var last = Path.Combine(Root, Last);
        try
        {
            long done = File.Exists(last) ? new FileInfo(last).Length : 0;
            using var source = Shared(current);
            // A log shorter than the copy means a new log was started, so the copy is recreated
            // from byte 0; with a 5000-byte copy and a 1200-byte log, the copy restarts.
            if (source.Length < done) done = 0;
            source.Seek(done, SeekOrigin.Begin);
            using var destination = new FileStream(last, done == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write);
            source.CopyTo(destination);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { host?.Log.LogWarning($"support: no copy of {Current} into {Last}: {e.Message}"); }
    }

    static FileStream Shared(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    static byte[] Gzip(Stream source)
    {
        using var result = new MemoryStream();
        // leaveOpen keeps result usable after disposing the gzip stream, which writes the gzip
        // footer before ToArray.
        using (var gzip = new GZipStream(result, CompressionMode.Compress, true)) source.CopyTo(gzip);
        return result.ToArray();
    }

    // Sends one upload, retrying while the backend is unreachable, busy or failing.
    static IEnumerator Send(Upload upload)
    {
        sending = true;
        for (var attempt = 1; attempt <= Tries; attempt++)
        {
            // A new request for every try, since a UnityWebRequest can be sent only once.
            using var request = new UnityWebRequest(UploadUrl, "POST");
            request.uploadHandler = new UploadHandlerRaw(upload.Body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/octet-stream");
            // The texts are base64 in their headers, a name with a non-ASCII character would not fit in a plain header value.
            request.SetRequestHeader("X-Support-Ask", Convert.ToBase64String(Encoding.UTF8.GetBytes(upload.Ask.Text)));
            request.SetRequestHeader("X-Support-Signature", upload.Ask.Signature);
            request.SetRequestHeader("X-Support-Player", Convert.ToBase64String(Encoding.UTF8.GetBytes(upload.Player)));
            request.SetRequestHeader("X-Support-Server", Convert.ToBase64String(Encoding.UTF8.GetBytes(upload.Server)));
            // In seconds, per try.
            request.timeout = 300;
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                host?.Log.LogInfo($"support: {upload.Files} files of ask {upload.Ask.Id} went to the backend, {upload.Body.Length} bytes");
                break;
            }
            var code = request.responseCode;
            var body = request.downloadHandler?.text ?? "";
            // The body is cut to 200 characters to keep the log line short.
            var answer = $"{code} {request.error} {(body.Length <= 200 ? body : body[..200])}".Trim();
            // Code 0 (no HTTP response), 429 and any 5xx are retried; any other failure, such as
            // 403, stops at once, as does the last try.
            if (!(code == 0 || code == 429 || code >= 500) || attempt == Tries)
            {
                host?.Log.LogWarning($"support: {upload.Files} files of ask {upload.Ask.Id} did not reach the backend after {attempt} tries: {answer}");
                break;
            }
            host?.Log.LogInfo($"support: {upload.Files} files of ask {upload.Ask.Id} wait {RetryWait} s, the backend said {code}");
            yield return new WaitForSecondsRealtime(RetryWait);
        }
        // Reached on success or giving up; the upload is dropped either way and Tick may start the
        // next one.
        sending = false;
    }
}
