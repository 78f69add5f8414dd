/*
 * Round-trips the room-service frames built by MM2OnlineProtocol through its own Parse, then
 * checks room-code cleanup and room URL building. Each builder returns JSON text. Parse turns that
 * text, or a message from the server, into one MM2OnlineWire whose fields are shared by all frame
 * kinds. When the text can't be used, Parse returns null instead of throwing, and the refusal test
 * relies on that.
 */
using System;
using Moonmail2;
using Xunit;

namespace Moonmail2.Tests
{
    public class OnlineTests
    {
        [Fact]
        public void ActFrameParsesBackWithExactBits()
        {
            // The extreme int values show that floats travel as raw integer bit patterns and come
            // back exactly, not as rounded decimals.
            int[] f = { MM2OnlineBits.Of(-1.5f), int.MinValue, int.MaxValue };
            // As the tuple below checks, the positional ints map to seq 7, turn 3, next 4, side 1,
            // over 1, unit 2 and match 5.
            string json = MM2OnlineProtocol.Act("end", 7, 3, f, new[] { 2, -2 }, 4, 1, 1, 2, 5);
            MM2OnlineWire w = MM2OnlineProtocol.Parse(json);
            Assert.Equal("act", w.t);
            Assert.Equal("end", w.k);
            Assert.Equal(f, w.f);
            Assert.Equal(new[] { 2, -2 }, w.i);
            Assert.Equal((7, 3, 4, 1, 1, 2, 5), (w.seq, w.turn, w.next, w.side, w.over, w.unit, w.match));
            // The desync act has no floats: it goes out as [] and the unsent seat stays -1.
            MM2OnlineWire desync = MM2OnlineProtocol.Parse(MM2OnlineProtocol.Act("desync", 1, 1, null, new[] { 1 }, 0, 0, -1, 0, 1));
            Assert.Empty(desync.f);
            Assert.Equal(-1, desync.from);
        }

        [Fact]
        public void LobbyFramesParseBack()
        {
            // The quote inside the name checks escaping in the start frame; the test reads back
            // only the frame type and revision.
            MM2OnlineWire start = MM2OnlineProtocol.Parse(MM2OnlineProtocol.StartMatch(9, "a\"b", MM2TerrainKind.Bowl));
            Assert.Equal(("start", 9), (start.t, start.revision));
            // The owners array comes back in the order it was sent.
            Assert.Equal(new[] { 1, 0, 2, 3 }, MM2OnlineProtocol.Parse(MM2OnlineProtocol.Teams(new[] { 1, 0, 2, 3 })).owners);
            // Done and Rematch both carry only the match number, so they are read back through
            // Pair.
            Assert.Equal(("done", 4), Pair(MM2OnlineProtocol.Done(4)));
            Assert.Equal(("rematch", 4), Pair(MM2OnlineProtocol.Rematch(4)));
            // The hello frame must carry this build's own identifier unchanged.
            Assert.Equal(MM2OnlineProtocol.Build, MM2OnlineProtocol.Parse(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build)).build);
            Assert.Equal("ping", MM2OnlineProtocol.Parse(MM2OnlineProtocol.Ping(3)).t);
        }

        static (string, int) Pair(string json)
        {
            MM2OnlineWire w = MM2OnlineProtocol.Parse(json);
            return (w.t, w.match);
        }

        [Fact]
        public void UnusableFramesAreRefused()
        {
            // Truncated JSON, an array at the top level, an object without the "t" field and empty
            // text all return null.
            Assert.Null(MM2OnlineProtocol.Parse("{\"t\":\"act\",\"f\":[1,"));
            Assert.Null(MM2OnlineProtocol.Parse("[{\"t\":\"act\"}]"));
            Assert.Null(MM2OnlineProtocol.Parse("{\"seat\":1}"));
            Assert.Null(MM2OnlineProtocol.Parse(""));
        }

        [Fact]
        public void ServerLobbyFillsRoster()
        {
            // The second participant leaves out "ready", and the asserts show it reads as false.
            MM2OnlineWire w = MM2OnlineProtocol.Parse("{\"t\":\"lobby\",\"phase\":\"lobby\",\"players\":2,"
                + "\"participants\":[{\"seat\":0,\"team\":0,\"ready\":true},{\"seat\":1,\"team\":1}],\"owners\":[0,0,1,1]}");
            Assert.Equal(2, w.participants.Length);
            Assert.Equal((1, 1, false), (w.participants[1].seat, w.participants[1].team, w.participants[1].ready));
            Assert.True(w.participants[0].ready);
        }

        [Fact]
        public void RoomCodesNormaliseAndFormat()
        {
            // Normalize drops hyphens and spaces and upper-cases the code, so a typed code matches
            // the stored form.
            Assert.Equal("ABCD12", MM2OnlineCode.Normalize("ab-cd 12"));
            // Format also upper-cases and removes the hyphen, and its output normalises back to
            // itself.
            Assert.Equal("ABCD12", MM2OnlineCode.Format("abcd-12"));
            Assert.Equal("ABCD12", MM2OnlineCode.Normalize(MM2OnlineCode.Format("ABCD12")));
            // Each entry is refused: null, empty, blank, too short, a punctuation mark, too long,
            // and a non-ASCII letter.
            foreach (string bad in new[] { null, "", "  ", "AB1", "ABCD!2", "ABCDEFGHJKLMN", "ÄBCD12" })
                Assert.Null(MM2OnlineCode.Normalize(bad));
            // Format returns an empty string rather than null for a code too short to be valid.
            Assert.Equal("", MM2OnlineCode.Format("AB"));
        }

        [Fact]
        public void RoomUrlsFollowTheServiceOrigin()
        {
            var local = new Uri("http://localhost:8787");
            // http maps to ws and https to wss. No code gives open=1, a code gives code=, and a
            // false third argument gives open=0.
            Assert.Equal("ws://localhost:8787/rooms?open=1", MM2OnlineConfig.Rooms(local, null).AbsoluteUri);
            Assert.Equal("ws://localhost:8787/rooms?code=ABCD12", MM2OnlineConfig.Rooms(local, "ABCD12").AbsoluteUri);
            Assert.Equal("wss://moon.example/rooms?open=0", MM2OnlineConfig.Rooms(new Uri("https://moon.example"), null, false).AbsoluteUri);
        }
    }
}
