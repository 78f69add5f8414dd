using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Moonmail2
{
    [Serializable]
    public sealed class MM2OpenRoom
    {
        public string code = "";
        public int players;
        public int capacity;
    }

    /// <summary>
    /// Lists the open rooms of the room service while the Online page shows: a plain GET of
    /// /rooms/open on the service origin, answered with {"rooms":[{code, players, capacity}]}.
    /// </summary>
    public sealed class MM2RoomDirectory : MonoBehaviour
    {
        public enum Phase { Idle, Loading, Ready, Busy, Unavailable }

        // Well inside the minute a listed room may take to show up.
        const float RefreshSeconds = 4f;
        const float RetrySeconds = 3f;

        [Serializable] sealed class RoomList { public MM2OpenRoom[] rooms; }

        public bool Active { get; private set; }
        public Phase State { get; private set; }
        public MM2OpenRoom[] Rooms { get; private set; }
        float nextAt;
        bool fetching, again;
        int generation;

        public void Begin()
        {
            if (Active) return;
            Active = true;
            State = Phase.Loading;
            Rooms = null;
            nextAt = 0f;
        }

        public void End()
        {
            if (!Active) return;
            Active = false;
            State = Phase.Idle;
            // A request still in flight belongs to the old generation and is dropped on arrival.
            generation++;
            fetching = false;
        }

        void Update()
        {
            if (!Active) return;
            // The session flags the list stale when a room it knew changed; refresh at once.
            MM2OnlineSession session = GetComponent<MM2OnlineSession>();
            if (session != null && session.RoomListStale) { session.RoomListStale = false; again = true; }
            if (fetching || (!again && Time.realtimeSinceStartup < nextAt)) return;
            again = false;
            if (!MM2OnlineConfig.TryGetServiceUri(out Uri service, out string error))
            {
                State = Phase.Unavailable;
                nextAt = Time.realtimeSinceStartup + RefreshSeconds;
                return;
            }
            fetching = true;
            StartCoroutine(Fetch(generation, new Uri(service, "/rooms/open")));
        }

        IEnumerator Fetch(int asked, Uri uri)
        {
            using (var request = new UnityWebRequest(uri, "GET"))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 10;
                yield return request.SendWebRequest();
                if (asked != generation) yield break;
                fetching = false;
                long code = request.responseCode;
                if (code == 429 || code == 503)
                {
                    State = Phase.Busy;
                    nextAt = Time.realtimeSinceStartup + RetrySeconds;
                    yield break;
                }
                nextAt = Time.realtimeSinceStartup + RefreshSeconds;
                RoomList list = null;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    try { list = JsonUtility.FromJson<RoomList>(request.downloadHandler.text); }
                    catch (Exception) { list = null; }
                }
                if (list == null) { State = Phase.Unavailable; yield break; }
                // Rows without a usable code could never be joined or matched to the own room.
                var rooms = new List<MM2OpenRoom>();
                if (list.rooms != null)
                    foreach (MM2OpenRoom room in list.rooms)
                        if (room != null && MM2OnlineCode.Normalize(room.code) != null) rooms.Add(room);
                Rooms = rooms.ToArray();
                State = Phase.Ready;
            }
        }
    }

    /// <summary>
    /// Display names made from the normalized code, so every player in a room sees the same ones
    /// and both code forms agree. Never an identity.
    /// </summary>
    public static class MM2RoomAlias
    {
        static readonly string[] Moods =
        {
            "Quiet", "Silver", "Dusty", "Bright", "Hollow", "Amber", "Misty", "Frosty",
            "Lucky", "Swift", "Gentle", "Brave", "Sleepy", "Merry", "Cosmic", "Polar"
        };
        static readonly string[] Places =
        {
            "Crater", "Ridge", "Basin", "Harbor", "Orbit", "Meadow", "Depot", "Summit",
            "Lagoon", "Mesa", "Quarry", "Beacon", "Canyon", "Plateau", "Outpost", "Terrace"
        };
        static readonly string[] Couriers =
        {
            "Comet", "Lark", "Pebble", "Nova", "Moth", "Otter", "Wren", "Pip",
            "Fern", "Bolt", "Kite", "Juniper", "Sparrow", "Marble", "Rook", "Tansy"
        };

        public static string For(string code)
        {
            string normal = MM2OnlineCode.Normalize(code);
            if (normal == null) return "Room";
            uint h = Hash(normal);
            return Moods[h % 16] + " " + Places[(h >> 8) % 16];
        }

        // Steps of 3 and 5 over 16 words keep seats 0..3 apart within one room.
        public static string ForSeat(string code, int seat)
        {
            string normal = MM2OnlineCode.Normalize(code);
            if (normal == null) return "Player " + (seat + 1);
            uint h = Hash(normal);
            return Moods[(int)(((h >> 16) + (uint)(seat * 3)) % 16)] + " " + Couriers[(int)(((h >> 4) + (uint)(seat * 5)) % 16)];
        }

        // FNV-1a: stable across processes, unlike string.GetHashCode.
        static uint Hash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) { h ^= c; h *= 16777619; }
            return h;
        }
    }

    public static class MM2InviteRouting
    {
        // Room invites sit beside friend invites (/f/<id>) on the public link origin.
        public static string PublicLink(string normalizedCode)
        {
            string code = MM2OnlineCode.Normalize(normalizedCode);
            return code == null ? null : MM2FriendConfig.PublicLinkOrigin + "/r/" + code;
        }

        // An opened room link joins that room through the menu (MM2Menu.OpenInvite); the start
        // routes the link the app was launched with once the menu exists.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Listen()
        {
            Application.deepLinkActivated -= Open;
            Application.deepLinkActivated += Open;
        }

        internal static void Open(string url)
        {
            string prefix = MM2FriendConfig.PublicLinkOrigin + "/r/";
            if (url == null || !url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return;
            string code = MM2OnlineCode.Normalize(url.Substring(prefix.Length).Split('?', '#')[0].TrimEnd('/'));
            MM2Menu menu = UnityEngine.Object.FindFirstObjectByType<MM2Menu>();
            if (code != null && menu != null) menu.OpenInvite(code);
        }
    }
}
