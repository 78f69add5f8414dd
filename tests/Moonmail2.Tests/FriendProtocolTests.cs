/*
 * Checks that friend-service messages survive a write, parse and read cycle unchanged, and that
 * the friend config and store take their settings from the right source. The protocol tests write
 * a message to JSON, parse it with MM2FriendJson into a generic object tree and read it back. They
 * then compare the two JSON texts rather than single fields, so any field the reader drops,
 * reorders or alters shows up as a text difference. The config tests share process-wide static
 * state, so each one calls Launch to reset it before resolving the base. They also run in the
 * Engine collection, which keeps them from running in parallel with the room tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Moonmail2;
using Moonmail2.Friend;
using Xunit;

namespace Moonmail2.Tests
{
    public class FriendProtocolTests
    {
        /// <summary>
        /// Fills every field with a value a lossy reader would change: a negative cursor and wind
        /// level, int.MinValue as the hash, MinusOneBits, and per-unit bit fields that differ by
        /// index. A reader that swaps or drops a unit therefore changes the output text.
        /// </summary>
        static FriendSnapshot Snapshot()
        {
            // terrainRuns holds real codec output (runs 5 and 90 at width 3), so the snapshot
            // reader receives a payload it can accept.
            FriendSnapshot s = new FriendSnapshot
            {
                turn = 3, unit = 2, cursor = new[] { 1, -1 }, aliveMask = 13, windLevel = -2,
                windBits = FriendFormat.MinusOneBits, shots = 2, over = true, winner = 0,
                columns = 96, rows = 40, terrainRuns = FriendTerrainCodec.ToBase64(new[] { 5, 90 }, 3), terrainHash = int.MinValue
            };
            for (int i = 0; i < 4; i++)
            {
                // xBits = -i gives unit 1 the value -1, whose exact text "xBits":-1, the
                // strict-read test below searches for and replaces.
                s.units[i] = new FriendUnitState { xBits = -i, yBits = i * 7, hpBits = 1120403456, floor = i };
                s.aim[i] = new FriendAimState { angleBits = 1110704128, powerBits = i, dragSpeedBits = FriendFormat.MinusOneBits };
            }
            return s;
        }

        /// <summary>
        /// A new command is built and serialised on every call, so tests that edit its text or its
        /// dictionary always start from the same JSON.
        /// </summary>
        static string Command() => new FriendCommand
        {
            movesBits = new[] { -1082130432, 1065353216 }, xBits = -5, yBits = 6, angleBits = 7, powerBits = 8,
            dragSpeedBits = 9, originBits = new[] { 10, -11 }, velocityBits = new[] { int.MaxValue, int.MinValue }, windBits = 12
        }.ToJson();

        /// <summary>
        /// Returns the untyped parse tree that each Read method takes as input.
        /// </summary>
        static object Parse(string json) => MM2FriendJson.Parse(json);

        [Fact]
        public void SnapshotReadsBackEqual()
        {
            string json = Snapshot().ToJson();
            // Both sides are writer output, so field order and number formatting must match as
            // well as the values.
            Assert.Equal(json, FriendSnapshot.Read(Parse(json)).ToJson());
        }

        [Fact]
        public void SetupReadsBackEqual()
        {
            // The arena name holds escaped quotes, which checks escaping in the writer and
            // unescaping in the parser.
            FriendSetup setup = new FriendSetup { arena = "crater \"east\"", terrain = 4, seed = -77, crewA = new[] { 1, 2 }, crewB = new[] { 3, 0 }, first = 2, owners = new[] { 0, 1, 0, 1 } };
            FriendJsonWriter a = new FriendJsonWriter(64), b = new FriendJsonWriter(64);
            setup.Write(a);
            // The setup read back is written with a second writer, so the two texts are produced
            // the same way and can be compared directly.
            FriendSetup.Read(Parse(a.ToString())).Write(b);
            Assert.Equal(a.ToString(), b.ToString());
        }

        [Fact]
        public void CommandReadsBackEqual()
        {
            Assert.Equal(Command(), FriendCommand.Read(Parse(Command())).ToJson());
        }

        [Fact]
        public void CommandWithoutDragSpeedReadsMinusOne()
        {
            Dictionary<string, object> d = MM2FriendJson.Object(Command());
            // With the key removed, Read must fall back to MinusOneBits instead of refusing the
            // command, unlike the required fields in the next test.
            d.Remove("dragSpeedBits");
            Assert.Equal(FriendFormat.MinusOneBits, FriendCommand.Read(d).dragSpeedBits);
        }

        [Fact]
        public void StrictReadRefusesMissingOrWrongFields()
        {
            string json = Snapshot().ToJson();
            // The trailing comma is removed with the field so the JSON stays well formed, and only
            // the missing-field check can raise the exception.
            Assert.Throws<FormatException>(() => FriendSnapshot.Read(Parse(json.Replace("\"shots\":2,", ""))));
            // The unsigned form of a negative bit pattern is not a signed 32-bit integer.
            Assert.Throws<FormatException>(() => FriendSnapshot.Read(Parse(json.Replace("\"xBits\":-1,", "\"xBits\":4294967295,"))));
            // A number sent as a string is refused, so the reader checks each field's JSON type,
            // not only whether the field is present.
            Assert.Throws<FormatException>(() => FriendCommand.Read(Parse(Command().Replace("\"windBits\":12", "\"windBits\":\"12\""))));
        }

        [Fact]
        public void TerrainRunsRoundTripAndRefuseBadPayloads()
        {
            // The runs span 0 to 16777215 (2^24 − 1), so both ends of the range given to the codec
            // at width 3 must round-trip.
            int[] runs = { 0, 1, 4000, 16777215 };
            Assert.Equal(runs, FriendTerrainCodec.FromBase64(FriendTerrainCodec.ToBase64(runs, 3), 3));
            // Decoding fails both for text that is valid Base64 but not an accepted run payload
            // and for text that is not Base64 at all.
            Assert.Throws<FormatException>(() => FriendTerrainCodec.FromBase64("AAA=", 3));
            Assert.Throws<FormatException>(() => FriendTerrainCodec.FromBase64("not base64!", 3));
        }

        [Fact]
        public void AdoptionWritesEveryVerdict()
        {
            FriendAdoption a = new FriendAdoption { reachedFire = true, movesApplied = 3, movesVoid = 1, feet = "exact", launch = "adopted", replayedFeetBits = new[] { 1, -2 } };
            // Fields left unset are still written, with arrays as [0,0], in a fixed order, so a
            // reply always carries every verdict key.
            Assert.Equal("{\"reachedFire\":true,\"movesApplied\":3,\"movesVoid\":1,\"replayedFeetBits\":[1,-2],\"feet\":\"exact\",\"feetBits\":[0,0],"
                + "\"serverOriginBits\":[0,0],\"serverVelocityBits\":[0,0],\"launch\":\"adopted\",\"originBits\":[0,0],\"velocityBits\":[0,0]}", a.ToJson());
        }

        [Fact]
        public void RejectionIsAnIllegalCommandReply()
        {
            // The detail field is the reason, a colon and the given text, and serverBits is
            // written only because the constructor received it.
            Assert.Equal("{\"ok\":false,\"error\":\"illegal_command\",\"reason\":\"feet_mismatch\",\"detail\":\"feet_mismatch: 2 ft off\",\"serverBits\":[5,-6]}",
                new FriendRejection("feet_mismatch", "2 ft off", new[] { 5, -6 }).ToJson());
            // The two-argument constructor leaves serverBits out of the JSON entirely instead of
            // writing an empty or zero array.
            Assert.False(MM2FriendJson.Has(MM2FriendJson.Object(new FriendRejection("out_of_range", "x").ToJson()), "serverBits"));
        }
    }

    /// <summary>Launch arguments, the environment and the profile are process-wide.</summary>
    [Collection("Engine")]
    public class FriendConfigTests
    {
        /// <summary>
        /// The base the build's resource file supplies; it is expected whenever no launch argument,
        /// environment value or saved value applies.
        /// </summary>
        const string Baked = "http://localhost:8787";

        // The engine stand-in finds the game's Resources folder once the game is booted.
        static FriendConfigTests() => UnityEngine.EngineHost.Boot(typeof(MM2FriendConfig).Assembly, Profile());

        /// <summary>
        /// A new, unique temp folder on every call keeps settings saved by one test from being
        /// found by another.
        /// </summary>
        internal static string Profile() => Path.Combine(Path.GetTempPath(), "mm2-friend-test-" + Guid.NewGuid().ToString("N"));

        // The game reads its arguments once per process; a test stands in for a fresh launch.
        internal static void Launch(params string[] args)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(MM2LaunchArgs).GetField("all", flags).SetValue(null, args);
            // Clearing the cached profile and its resolved flag makes the store read the profile
            // path again from the new arguments instead of keeping an earlier test's folder.
            typeof(MM2FriendStore).GetField("profile", flags).SetValue(null, null);
            typeof(MM2FriendStore).GetField("profileResolved", flags).SetValue(null, false);
            MM2FriendConfig.Reset();
        }

        static (string, string) Resolved()
        {
            // The resolver's error text becomes the assertion message, so a failure shows why no
            // base was found.
            Assert.True(MM2FriendConfig.TryGetBase(out Uri uri, out string error), error);
            // Returns the base reduced to its origin, together with the Source label, so tests can
            // check both the value and where it came from.
            return (MM2FriendConfig.Origin(uri), MM2FriendConfig.Source);
        }

        [Fact]
        public void BaseComesFromTheResourceFile()
        {
            Launch("game", "--mm2-friend-profile", Profile());
            Assert.Equal((Baked, "build"), Resolved());
        }

        [Fact]
        public void LaunchArgumentWinsAndIsKeptForLaterLaunches()
        {
            string profile = Profile();
            // The service uses the name=value form and ends with a slash; the expected value shows
            // that Origin drops the slash.
            Launch("game", "--mm2-friend-profile", profile, "--mm2-friend-service=http://127.0.0.1:9100/");
            Assert.Equal(("http://127.0.0.1:9100", "launch"), Resolved());
            // The second launch gives no service argument but uses the same profile, so the value
            // saved by the first launch comes back with the source "saved".
            Launch("game", "--mm2-friend-profile", profile);
            Assert.Equal(("http://127.0.0.1:9100", "saved"), Resolved());
        }

        [Fact]
        public void EnvironmentGivesTheBaseWithoutAnArgument()
        {
            // The environment value is reported with the source "launch", the same as a
            // command-line argument; the finally block clears it so later tests in this process
            // don't see it.
            Environment.SetEnvironmentVariable(MM2FriendConfig.EnvironmentVariable, "http://127.0.0.1:9200");
            try
            {
                Launch("game", "--mm2-friend-profile", Profile());
                Assert.Equal(("http://127.0.0.1:9200", "launch"), Resolved());
            }
            finally { Environment.SetEnvironmentVariable(MM2FriendConfig.EnvironmentVariable, null); }
        }

        [Fact]
        public void OverrideThatIsNotABareOriginIsRefused()
        {
            // This uses the two-token form with a path after the origin; because it is not a bare
            // origin, resolution falls back to the built-in base without an error.
            Launch("game", "--mm2-friend-profile", Profile(), "--mm2-friend-service", "http://127.0.0.1:9300/v4");
            Assert.Equal((Baked, "build"), Resolved());
        }

        [Fact]
        public void StoreKeepsItsFilesUnderTheNamedProfile()
        {
            string profile = Profile();
            // The profile also accepts the name=value form.
            Launch("game", "--mm2-friend-profile=" + profile);
            Assert.True(MM2FriendStore.SaveCredentials(new MM2FriendStore.Credentials { DeviceId = "device01", Token = "secret" }));
            Assert.True(MM2FriendStore.SaveJournal(new Dictionary<string, object> { ["match0001"] = "turn" }));
            // Saving null prefs still creates prefs.json, as the file list below requires.
            MM2FriendStore.SavePrefs(null);
            // GetFiles returns files in no guaranteed order, so the names are sorted ordinally
            // before being compared.
            Assert.Equal(new[] { "device.json", "journal.json", "prefs.json" }, Directory.GetFiles(profile).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            Assert.Equal("secret", MM2FriendStore.LoadCredentials().Token);
        }
    }
}
