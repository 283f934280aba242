/*
 * Stand-in for the engine's web requests (UnityEngine.Networking): a real HTTP request through
 * HttpClient, which a coroutine waits for by yielding the operation.
 */
namespace UnityEngine.Networking;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public class UnityWebRequest(string url, string method) : IDisposable
{
    /// <summary>
    /// Unity's Result also has DataProcessingError, which this stub never gives.
    /// </summary>
    public enum Result { InProgress, Success, ConnectionError, ProtocolError }

    static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };
    readonly HttpRequestMessage message = new(new HttpMethod(method), url);
    readonly List<KeyValuePair<string, string>> headers = [];

    public UploadHandlerRaw uploadHandler { get; set; }
    public DownloadHandlerBuffer downloadHandler { get; set; }
    // In seconds; 0 waits without limit.
    public int timeout { get; set; }
    public Result result { get; private set; }
    public long responseCode { get; private set; }
    public string error { get; private set; }

    public void SetRequestHeader(string name, string value) => headers.Add(new(name, value));

    public UnityWebRequestAsyncOperation SendWebRequest() => new(Send());

    async Task Send()
    {
        message.Content = new ByteArrayContent(uploadHandler?.data ?? []);
        // Content-Type is not a request header in HttpClient, so it goes on the body.
        foreach (var header in headers)
            if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value)) message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        try
        {
            using var limit = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan);
            using var response = await client.SendAsync(message, limit.Token);
            responseCode = (long)response.StatusCode;
            if (downloadHandler != null) downloadHandler.text = await response.Content.ReadAsStringAsync();
            result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            if (result == Result.ProtocolError) error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
        }
        // No answer at all: refused, unknown host or timed out.
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
            result = Result.ConnectionError;
            error = e.Message;
        }
    }

    public void Dispose() => message.Dispose();
}

/// <summary>
/// In Unity this class derives from AsyncOperation, not CustomYieldInstruction; here the stub's
/// frame step polls keepWaiting until the send task ends.
/// </summary>
public class UnityWebRequestAsyncOperation(Task sending) : CustomYieldInstruction
{
    public override bool keepWaiting => !sending.IsCompleted;
}

public class UploadHandlerRaw(byte[] data)
{
    public byte[] data { get; } = data;
}

public class DownloadHandlerBuffer
{
    public string text { get; internal set; }
}
