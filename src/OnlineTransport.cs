/*
 * Runs one WebSocket connection on background tasks and hands its messages to Unity's main thread.
 * Run connects and reads frames while SendLoop drains outgoing data. Both only touch concurrent
 * queues and atomic slots, and Update raises Opened, Closed and Receive on the main thread.
 * Frequent input, snapshot and crew messages are coalesced to the latest one in each direction,
 * while other messages keep their order. A generation counter, bumped by Connect and Close, makes
 * tasks from an earlier connection discard their output.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace FentaTra {
public sealed class OnlineTransport : MonoBehaviour {
    readonly ConcurrentQueue<string> incoming = new ConcurrentQueue<string>();
    /// <summary>
    /// Holds the latest coalesced message per key, delivered after the ordered queue.
    /// </summary>
    readonly ConcurrentDictionary<string, string> incomingState = new ConcurrentDictionary<string, string>();
    readonly ConcurrentQueue<string> outgoing = new ConcurrentQueue<string>();
    /// <summary>
    /// Background tasks compare this with the generation they captured.
    /// </summary>
    volatile int generation;
    ClientWebSocket socket;
    CancellationTokenSource cancel;
    /// <summary>
    /// Latest-only outgoing slots. A newer message replaces an unsent older one.
    /// </summary>
    string pendingInput;
    string pendingSnapshot;
    string pendingCrew;
    public bool Connected { get; private set; }
    public string LastFault = "";
    public Action<string> Receive;
    public Action Opened;
    public Action Closed;
    public void Connect(string url, string token) {
        // Calls Close first so the previous socket and its tasks are retired.
        Close(); int gen = ++generation; cancel = new CancellationTokenSource();
        socket = new ClientWebSocket(); socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        if (!string.IsNullOrEmpty(token)) socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        // gzip=1 is appended with &, so url must already contain a query string.
        _ = Run(socket, cancel.Token, url + "&gzip=1", gen);
    }
    async Task Run(ClientWebSocket ws, CancellationToken ct, string url, int gen) {
        try {
            using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                // Connecting gives up after 12 s or on cancel.
                connecting.CancelAfter(12000);
                await ws.ConnectAsync(new Uri(url), connecting.Token).ConfigureAwait(false);
            }
            // A Close during connecting leaves gen stale, so no open marker is raised.
            if (gen != generation) return; incoming.Enqueue("@open"); _ = SendLoop(ws, ct, gen);
            var buffer = new byte[65536];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested) {
                int used = 0; WebSocketReceiveResult result;
                // Reassembles frames into the 64 KiB buffer. A message that fills it without
                // ending throws and ends the connection.
                do { result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, used, buffer.Length - used), ct).ConfigureAwait(false);
                    used += result.Count; if (used >= buffer.Length && !result.EndOfMessage) throw new InvalidOperationException();
                } while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) { LastFault = "remote close " + result.CloseStatus; return; }
                if (gen == generation) {
                    if (result.MessageType == WebSocketMessageType.Text) QueueIncoming(Encoding.UTF8.GetString(buffer, 0, used));
                    else if (result.MessageType == WebSocketMessageType.Binary) QueueIncoming(Encoding.UTF8.GetString(OnlineCompression.Decode(buffer, used)));
                }
            }
        } catch (Exception ex) { LastFault = ex is WebSocketException web ? "WebSocket " + web.WebSocketErrorCode : ex.GetType().Name; }
        finally { if (gen == generation) incoming.Enqueue("@closed"); ws.Abort(); ws.Dispose(); }
    }
    async Task SendLoop(ClientWebSocket ws, CancellationToken ct, int gen) {
        try {
            while (gen == generation && ws.State == WebSocketState.Open && !ct.IsCancellationRequested) {
                // Ordered messages go first, then the latest input, snapshot and crew, in that
                // priority.
                if (!outgoing.TryDequeue(out var json)) json = Interlocked.Exchange(ref pendingInput, null) ?? Interlocked.Exchange(ref pendingSnapshot, null) ?? Interlocked.Exchange(ref pendingCrew, null);
                if (json != null) {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    // Payloads over 256 bytes are compressed and sent as binary frames, which Run
                    // decodes the same way.
                    bool gzip = bytes.Length > 256;
                    if (gzip) bytes = OnlineCompression.Encode(bytes);
                    await ws.SendAsync(new ArraySegment<byte>(bytes), gzip ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                }
                else await Task.Delay(5, ct).ConfigureAwait(false);
            }
        } catch (Exception ex) { LastFault = "send " + ex.GetType().Name; ws.Abort(); }
    }
    public void Send(string json) {
        if (!Connected) return;
        // More than 100 pending ordered messages drops the connection. Closed is invoked here
        // because Close bumps the generation and clears incoming, so no @closed marker would
        // arrive.
        if (outgoing.Count > 100) {
            LastFault = "outgoing queue limit"; Close(); Closed?.Invoke(); return;
        }
        // Matches the compact prefix that OnlineWire produces.
        if (json.StartsWith("{\"type\":\"input\"", StringComparison.Ordinal)) Interlocked.Exchange(ref pendingInput, json);
        else if (json.StartsWith("{\"type\":\"snapshot\"", StringComparison.Ordinal)) Interlocked.Exchange(ref pendingSnapshot, json);
        else if (json.StartsWith("{\"type\":\"crew\"", StringComparison.Ordinal)) Interlocked.Exchange(ref pendingCrew, json);
        else outgoing.Enqueue(json);
    }
    void QueueIncoming(string json) {
        // Accepts the type prefix with or without a space after the colon.
        string type = json.StartsWith("{\"type\": \"snapshot\"", StringComparison.Ordinal) || json.StartsWith("{\"type\":\"snapshot\"", StringComparison.Ordinal) ? "snapshot" :
            json.StartsWith("{\"type\": \"input\"", StringComparison.Ordinal) || json.StartsWith("{\"type\":\"input\"", StringComparison.Ordinal) ? "input" :
            json.StartsWith("{\"type\": \"crew\"", StringComparison.Ordinal) || json.StartsWith("{\"type\":\"crew\"", StringComparison.Ordinal) ? "crew" : null;
        if (type == null) { incoming.Enqueue(json); return; }
        if (type == "input") {
            // Input is coalesced per sender. Example: "id":"p2" yields key inputp2, so each
            // player's latest input survives. Input without a quoted id stays in the ordered
            // queue.
            int id = json.IndexOf("\"id\":", StringComparison.Ordinal);
            if (id < 0) { incoming.Enqueue(json); return; }
            int start = json.IndexOf('"', id + 5) + 1, end = json.IndexOf('"', start);
            if (start < 1 || end < start) { incoming.Enqueue(json); return; }
            type += json.Substring(start, end - start);
        }
        // Overwrites any undelivered message with the same key.
        incomingState[type] = json;
    }
    public void OnOnlineMessage(string json) { QueueIncoming(json); }
    public void OnOnlineOpen(string ignored) { incoming.Enqueue("@open"); }
    public void OnOnlineClosed(string ignored) { incoming.Enqueue("@closed"); }
    void Update() {
        // Delivers at most 200 ordered messages per frame; the rest wait for the next frame.
        for (int processed = 0; processed < 200 && incoming.TryDequeue(out string next); processed++) {
            if (next == "@open") { Connected = true; Opened?.Invoke(); } else if (next == "@closed") { Connected = false; Closed?.Invoke(); }
            else Receive?.Invoke(next);
        }
        foreach (string key in incomingState.Keys) if (incomingState.TryRemove(key, out string final)) Receive?.Invoke(final);
    }
    public void Close() {
        // Bumps the generation first so running tasks drop their output. Queues and slots are
        // cleared so nothing from the old connection is sent or delivered.
        generation++; Connected = false; cancel?.Cancel(); socket?.Abort(); socket = null; cancel?.Dispose(); cancel = null;
        while (outgoing.TryDequeue(out _)) {} Interlocked.Exchange(ref pendingInput, null); Interlocked.Exchange(ref pendingSnapshot, null); Interlocked.Exchange(ref pendingCrew, null);
        while (incoming.TryDequeue(out _)) {} incomingState.Clear();
    }
    void OnDestroy() { Close(); }
}
}
