/*
 * Checks how friend invite links and typed codes yield a friend id for a given service origin, and
 * how the game's own JSON reader reads, writes and refuses documents. A link is accepted in the
 * app scheme, as a /f/ path, or as a friend query parameter. A link whose id is not the exact
 * token is refused; the id is neither trimmed nor decoded.
 */
using System.Collections.Generic;
using Moonmail2;
using Xunit;

namespace Moonmail2.Tests
{
    public class FriendLinksTests
    {
        /// <summary>
        /// The test service origin; its own /f/ links are accepted.
        /// </summary>
        const string Origin = "http://localhost:8787";

        [Theory]
        [InlineData("moonmail://friend/Ab_cd-12")]
        [InlineData("https://link.game.example/f/Ab_cd-12/?utm=x")]
        [InlineData("http://localhost:8787/f/Ab_cd-12#top")]
        [InlineData("https://example.org/join?from=mail&friend=Ab_cd-12")]
        public void LinkFormsGiveTheId(string link)
        {
            Assert.Equal("Ab_cd-12", MM2FriendLinks.Parse(link, Origin));
        }

        /// <summary>
        /// Refused: a short id, an extra path segment, a /f/ link on another host, a
        /// percent-escaped id, which is not decoded, and an id containing a space.
        /// </summary>
        [Theory]
        [InlineData("moonmail://friend/short")]
        [InlineData("moonmail://friend/Ab_cd-12/more")]
        [InlineData("https://elsewhere.example/f/Ab_cd-12")]
        [InlineData("https://example.org/?friend=Ab%5Fcd-12")]
        [InlineData("moonmail://friend/Ab cd-12")]
        public void OtherLinksAreRefused(string link)
        {
            Assert.Null(MM2FriendLinks.Parse(link, Origin));
        }

        [Fact]
        public void TypedTextIsALinkOrABareId()
        {
            // Typed text is trimmed, and the scheme and host match regardless of case; other words
            // around a bare id make it no id.
            Assert.Equal("Ab_cd-12", MM2FriendLinks.ParseTyped("  HTTPS://Link.Game.Example/f/Ab_cd-12 ", Origin));
            Assert.Equal("Ab_cd-12", MM2FriendLinks.ParseTyped("HTTPS://Link.Game.Example?friend=Ab_cd-12", Origin));
            Assert.Equal("Ab_cd-12", MM2FriendLinks.ParseTyped("Ab_cd-12\n", Origin));
            Assert.Null(MM2FriendLinks.ParseTyped("my code Ab_cd-12", Origin));
        }

        [Fact]
        public void JsonParsesTheGamesObjectModel()
        {
            var d = MM2FriendJson.Object("{\"a\":[1,-2.5,\"x\\u00e9\\n\",true,null],\"b\":{}}");
            List<object> a = MM2FriendJson.Arr(d, "a");
            // Whole numbers come back as long, fractions as double, and escapes are decoded;
            // writing and re-reading keeps the keys and the decoded string.
            Assert.Equal(new object[] { 1L, -2.5, "x\u00e9\n", true, null }, a.ToArray());
            Assert.Empty(MM2FriendJson.Obj(d, "b"));
            Assert.Equal(d.Count, MM2FriendJson.Object(MM2FriendJson.Write(d)).Count);
            Assert.Equal("x\u00e9\n", MM2FriendJson.Arr(MM2FriendJson.Object(MM2FriendJson.Write(d)), "a")[2]);
        }

        [Fact]
        public void JsonReadsBitPatternsInEitherSign()
        {
            var d = MM2FriendJson.Object("{\"u\":4294967295,\"s\":-1}");
            // Bits takes 4294967295 and -1 as the same 32-bit pattern, giving -1 for both; Int
            // gives the default 7 because 4294967295 does not fit an int.
            Assert.Equal((-1, -1), (MM2FriendJson.Bits(d, "u"), MM2FriendJson.Bits(d, "s")));
            Assert.Equal(7, MM2FriendJson.Int(d, "u", 7));
        }

        /// <summary>
        /// Empty text, trailing text, a raw line break inside a string, an unclosed array, a
        /// trailing comma and an oversized number all give null.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":\"line\nbreak\"}")]
        [InlineData("[1,2")]
        [InlineData("{\"a\":1,}")]
        [InlineData("99999999999999999999")]
        public void JsonRefusesBadInput(string text)
        {
            Assert.Null(MM2FriendJson.Parse(text));
        }

        [Fact]
        public void JsonRefusesNestingPastTheDepthCap()
        {
            // MaxDepth + 1 nested arrays still parse, and one level more is refused.
            Assert.NotNull(MM2FriendJson.Parse(new string('[', MM2FriendJson.MaxDepth + 1) + new string(']', MM2FriendJson.MaxDepth + 1)));
            Assert.Null(MM2FriendJson.Parse(new string('[', MM2FriendJson.MaxDepth + 2) + new string(']', MM2FriendJson.MaxDepth + 2)));
        }
    }
}
