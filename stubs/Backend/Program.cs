/*
 * Stand-in for the support backend: `dotnet run --project stubs/Backend -- PORT FOLDER` listens on
 * 127.0.0.1:PORT for POST /api/support/upload and writes each file of the bundle, un-gzipped, to
 * FOLDER/<ask id>/<player>/<name>. It checks no signature: the mod checks asks, and no signed ask
 * can be made here.
 */
namespace Blackforge.Backend;

using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public static class Program
{
    public static void Main(string[] args)
    {
        using var listener = Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"backend: listening on http://127.0.0.1:{args[0]}/api/support/upload, files go to {Path.GetFullPath(args[1])}");
        Thread.Sleep(Timeout.Infinite);
    }

    // The tests start the backend in their own process through this.
    public static HttpListener Start(int port, string folder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Ends when the listener is stopped and GetContextAsync throws.
            while (listener.IsListening) Answer(await listener.GetContextAsync(), folder);
        });
        return listener;
    }

    static void Answer(HttpListenerContext context, string folder)
    {
        var request = context.Request;
        var (code, text) = (404, "only POST /api/support/upload is served");
        if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/support/upload")
        {
            try
            {
                // The ask text is base64 in its header, the id on its second line.
                var ask = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["X-Support-Ask"] ?? "")).Split('\n');
                if (ask.Length < 2) throw new FormatException("the ask has no id");
                var player = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers["X-Support-Player"] ?? ""));
                using var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var files = Unpack(body.ToArray(), Path.Combine(folder, ask[1], player));
                (code, text) = (200, $"{files} files of ask {ask[1]} from {player} stored");
            }
            catch (Exception e) when (e is FormatException or InvalidDataException or IOException) { (code, text) = (400, e.Message); }
        }
        Console.WriteLine($"backend: {request.HttpMethod} {request.Url.AbsolutePath} {code} {text}");
        var answer = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = code;
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
    }

    // Splits a bundle as Support.Bundle writes it: a name, a newline, the byte count, a newline,
    // then that many gzip bytes, repeated; each file goes un-gzipped under the folder.
    public static int Unpack(byte[] bundle, string folder)
    {
        var position = 0;
        string Line()
        {
            var end = Array.IndexOf(bundle, (byte)'\n', position);
            if (end < 0) throw new FormatException($"the header at byte {position} has no newline");
            var line = Encoding.UTF8.GetString(bundle, position, end - position);
            position = end + 1;
            return line;
        }
        var files = 0;
        for (; position < bundle.Length; files++)
        {
            var name = Line();
            if (!int.TryParse(Line(), out var length) || length < 0 || length > bundle.Length - position)
                throw new FormatException($"{name} has no good byte count");
            var target = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var gzip = new GZipStream(new MemoryStream(bundle, position, length), CompressionMode.Decompress))
            using (var file = File.Create(target))
                gzip.CopyTo(file);
            position += length;
        }
        return files;
    }
}
