using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Moonmail2
{
    /// <summary>
    /// One WebSocket text link: a room, or the saved-match service's live socket. Background
    /// tasks connect, send in call order and queue whole received messages; the game polls State
    /// and drains TryReceive from Update, so no game code runs off the main thread.
    /// </summary>
    public sealed class MM2OnlineTransport
    {
        public enum Phase { Idle, Connecting, Open, Closing, Closed }

        readonly object gate = new object();
        readonly ConcurrentQueue<string> inbox = new ConcurrentQueue<string>();
        readonly Channel<string> outbox = Channel.CreateUnbounded<string>(
            new UnboundedChannelOptions { SingleReader = true });
        Phase state = Phase.Idle;
        string closeReason = "";
        long lastReceive;

        public Phase State { get { lock (gate) return state; } }
        public string CloseReason { get { lock (gate) return closeReason; } }
        public DateTime LastReceiveUtc => new DateTime(Interlocked.Read(ref lastReceive), DateTimeKind.Utc);

        public void Start(Uri uri, TimeSpan connectTimeout)
        {
            lock (gate) { if (state != Phase.Idle) return; state = Phase.Connecting; }
            Task.Run(() => Run(uri, connectTimeout));
        }

        // True once queued on an open socket; frames leave in call order.
        public bool Send(string text)
        {
            lock (gate) return state == Phase.Open && text != null && outbox.Writer.TryWrite(text);
        }

        // Messages stay readable after the close, so a last error or closed frame is not lost.
        public bool TryReceive(out string text) => inbox.TryDequeue(out text);

        // Frames already queued still go out before the socket closes.
        public void Close(string reason)
        {
            lock (gate)
            {
                if (state == Phase.Idle) { state = Phase.Closed; closeReason = reason ?? ""; return; }
            }
            Ending(reason);
        }

        void Ending(string reason)
        {
            lock (gate)
            {
                if (state == Phase.Closed || state == Phase.Closing) return;
                if (string.IsNullOrEmpty(closeReason)) closeReason = string.IsNullOrEmpty(reason) ? "The connection closed." : reason;
                state = Phase.Closing;
                outbox.Writer.TryComplete();
            }
        }

        void Finish(string reason)
        {
            Ending(reason);
            lock (gate) state = Phase.Closed;
        }

        async Task Run(Uri uri, TimeSpan connectTimeout)
        {
            using (var socket = new ClientWebSocket())
            {
                try
                {
                    using (var cts = new CancellationTokenSource(connectTimeout))
                        await socket.ConnectAsync(uri, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { Finish("The service did not answer in time."); return; }
                catch (Exception) { Finish("Couldn't reach the service."); return; }
                // Stamped before Open so the silence check never sees the default time.
                Interlocked.Exchange(ref lastReceive, DateTime.UtcNow.Ticks);
                lock (gate) if (state == Phase.Connecting) state = Phase.Open;
                Task receiving = Receive(socket);
                try
                {
                    ChannelReader<string> reader = outbox.Reader;
                    while (await reader.WaitToReadAsync().ConfigureAwait(false))
                        while (reader.TryRead(out string text))
                            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
                                WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                    if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token).ConfigureAwait(false);
                }
                catch (Exception) { Ending("The connection was lost."); }
                // The far end normally answers the close at once; a silent one is cut off.
                await Task.WhenAny(receiving, Task.Delay(2000)).ConfigureAwait(false);
                socket.Abort();
                Finish("The connection closed.");
            }
        }

        async Task Receive(ClientWebSocket socket)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer),
                        CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        Ending(string.IsNullOrEmpty(socket.CloseStatusDescription)
                            ? "The service closed the connection." : socket.CloseStatusDescription);
                        return;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    Interlocked.Exchange(ref lastReceive, DateTime.UtcNow.Ticks);
                    if (r.MessageType == WebSocketMessageType.Text)
                        inbox.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
            catch (Exception) { Ending("The connection was lost."); }
        }
    }
}
