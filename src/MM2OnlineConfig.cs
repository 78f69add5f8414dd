using System;

namespace Moonmail2
{
    /// <summary>
    /// Rooms are served from the saved-match service's own origin, so a room ticket can be
    /// presented there: http(s)://host becomes ws(s)://host/rooms.
    /// </summary>
    public static class MM2OnlineConfig
    {
        const string RoomsPath = "/rooms";

        public static bool TryGetServiceUri(out Uri service, out string error)
            => MM2FriendConfig.TryGetBase(out service, out error);

        // A join names the code; a create carries only whether the room is listed.
        public static Uri Rooms(Uri service, string code, bool open = true)
        {
            var builder = new UriBuilder(service)
            {
                Scheme = service.Scheme == "https" ? "wss" : "ws",
                Path = RoomsPath,
                Query = code != null ? "code=" + Uri.EscapeDataString(code) : "open=" + (open ? "1" : "0")
            };
            if (service.IsDefaultPort) builder.Port = -1;
            return builder.Uri;
        }
    }
}
