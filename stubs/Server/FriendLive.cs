// Stand-in for the saved-match service's live socket, /v4/me/live?ticket=…: one
// WebSocket per device, opened with a single-use ticket. It carries "match" and "inbox" frames to
// the device as matches change, records the device's "visible" frames and answers "ping".
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Moonmail2.Server
{
    static class FriendLive
    {
        sealed class Link
        {
            public string Device;
            public WebSocket Socket;
            public readonly Channel<string> Out = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        }

        static readonly object Gate = new object();
        static readonly List<Link> links = new List<Link>();
        // Frames made while the service held its lock, sent once it let go.
        static readonly List<KeyValuePair<string, string>> outbox = new List<KeyValuePair<string, string>>();

        public static void Map(WebApplication app) => app.Map("/v4/me/live", Serve);

        static async Task Serve(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            string device = FriendService.RedeemLiveTicket(context.Request.Query["ticket"]);
            if (device == null) { context.Response.StatusCode = 403; return; }
            using (WebSocket socket = await context.WebSockets.AcceptWebSocketAsync())
            {
                var link = new Link { Device = device, Socket = socket };
                lock (Gate) links.Add(link);
                Task sending = Pump(link);
                try { await Receive(link); }
                catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
                finally
                {
                    lock (Gate) links.Remove(link);
                    link.Out.Writer.TryComplete();
                }
                await sending;
                FriendService.SetVisible(device, false);
            }
        }

        static async Task Receive(Link link)
        {
            var buffer = new byte[4096];
            var text = new StringBuilder();
            while (link.Socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await link.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await link.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                    return;
                }
                text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                if (!r.EndOfMessage) continue;
                var frame = MM2FriendJson.Object(text.ToString());
                text.Clear();
                string t = MM2FriendJson.Str(frame, "t");
                if (t == "visible") FriendService.SetVisible(link.Device, MM2FriendJson.Bool(frame, "v"));
                else if (t == "ping") link.Out.Writer.TryWrite("{\"t\":\"pong\"}");
            }
        }

        static async Task Pump(Link link)
        {
            try
            {
                await foreach (string frame in link.Out.Reader.ReadAllAsync())
                    await link.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)),
                        WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>Holds a frame for a device until Flush.</summary>
        public static void Queue(string device, string frame)
        {
            lock (Gate) outbox.Add(new KeyValuePair<string, string>(device, frame));
        }

        public static void Flush()
        {
            lock (Gate)
            {
                foreach (var item in outbox)
                    foreach (Link link in links)
                        if (link.Device == item.Key) link.Out.Writer.TryWrite(item.Value);
                outbox.Clear();
            }
        }

        /// <summary>A device that moved away loses its socket.</summary>
        public static void Drop(string device)
        {
            lock (Gate)
                foreach (Link link in links)
                    if (link.Device == device)
                    {
                        link.Out.Writer.TryComplete();
                        link.Socket.Abort();
                    }
        }
    }
}
