/*
 * Runs the saved-match proof as two separate dotnet processes, a host and a guest, against a local
 * test server, and judges each by the result file it writes. The host's profile is seeded with a
 * device that already has another match. The guest is expected to quit at its second own turn. The
 * host must then report that all its checks, including the duplicate and stale-request probes,
 * passed while the match stays unfinished. Both copies share a rendezvous folder in one temp
 * directory; at the end both processes are killed and the directory is removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Moonmail2.Tests
{
    /// <summary>The saved-match proof (--mm2-friend-proof) played by two headless copies against the stand-in.</summary>
    public class FriendProofTests
    {
        // The test project builds the player beside its own output, as it does the server.
        static readonly string Player = Path.Combine(AppContext.BaseDirectory
            .Replace(Path.Combine("tests", "Moonmail2.Tests"), Path.Combine("stubs", "Player"))
            .Replace("Moonmail2.Tests", "Player"), "Player.dll");

        static Process Copy(string dir, string role, string origin)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, // kept open: the player runs until its input ends
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The player's data folder goes before "--" and the game's proof switches after it;
            // each role gets its own data, out and profile folders.
            foreach (string a in new[]
            {
                Player, "--data", Path.Combine(dir, role, "data"), "--",
                "--mm2-friend-proof", "--mm2-friend-role", role, "--mm2-friend-phase", "start",
                "--mm2-friend-rendezvous", Path.Combine(dir, "rendezvous"), "--mm2-friend-out", Path.Combine(dir, role, "out"),
                "--mm2-friend-profile", Path.Combine(dir, role, "profile"), "--mm2-friend-service", origin,
            }) start.ArgumentList.Add(a);
            Process p = Process.Start(start);
            // Both output streams are read and discarded asynchronously so that a full pipe cannot
            // stall the child.
            p.OutputDataReceived += (_, e) => { };
            p.ErrorDataReceived += (_, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        static JsonElement? Result(string dir, string role)
        {
            // A missing or half-written result file gives null, so callers can poll for it.
            try { return JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, role, "out", "RESULT-FRIEND-" + role + ".json"))).RootElement; }
            catch (Exception e) when (e is IOException || e is JsonException) { return null; }
        }

        /// <summary>
        /// Groups checks by name; a name passes only when every entry with that name passed.
        /// </summary>
        static Dictionary<string, bool> Checks(JsonElement r) =>
            r.GetProperty("checks").EnumerateArray().GroupBy(c => c.GetProperty("name").GetString())
                .ToDictionary(g => g.Key, g => g.All(c => c.GetProperty("pass").GetBoolean()));

        [Fact]
        public void StartPhaseJournalsTheGuestTurnAndKeepsTheHostPlaying()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mm2-proof-" + Guid.NewGuid().ToString("N"));
            using (var server = new ServerProcess())
            {
                // The host's device already has a match from an earlier run, which is not the guest's.
                var earlier = new FriendMatchTests.Peer(server.Origin);
                // One peer opens an invite with consent and a second accepts it, so the earlier
                // peer's device now has a match of its own.
                string invite = MM2FriendJson.Str(earlier.Call("POST", "/v4/invites", new Dictionary<string, object> { ["consent"] = true }).Json, "inviteId");
                Assert.Equal(200, new FriendMatchTests.Peer(server.Origin).Call("POST", "/v4/invites/" + invite + "/accept",
                    new Dictionary<string, object> { ["accept"] = true }).Code);
                Directory.CreateDirectory(Path.Combine(dir, "host", "profile"));
                // The host starts as that earlier device, so it must pick out the guest's new
                // match from among its matches.
                File.WriteAllText(Path.Combine(dir, "host", "profile", "device.json"), JsonSerializer.Serialize(new Dictionary<string, string>
                    { ["deviceId"] = earlier.Device, ["token"] = earlier.Token, ["base"] = server.Origin }));
                Process host = Copy(dir, "host", server.Origin), guest = Copy(dir, "guest", server.Origin);
                try
                {
                    // The guest kills itself at its second own turn, right after the turn's request left.
                    Assert.True(guest.WaitForExit(150_000), "the guest did not quit");
                    JsonElement g = Result(dir, "guest").Value;
                    Assert.True(g.GetProperty("passed").GetBoolean() && g.GetProperty("quitRequested").GetBoolean(), g.ToString());
                    // The guest's turn must have been journaled before the request left, and the
                    // journal must name the match.
                    Assert.True(Checks(g)["turn journaled before the request left"]);
                    Assert.Contains(g.GetProperty("matchId").GetString(), File.ReadAllText(Path.Combine(dir, "guest", "profile", "journal.json")));

                    // The host plays on and waits for the guest; by then it has run the duplicate and stale probes.
                    JsonElement h = default;
                    // Polls the host's result every 200 ms for up to 30 s until the probe check
                    // appears in it.
                    for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(200))
                    {
                        h = Result(dir, "host") ?? default;
                        if (h.ValueKind == JsonValueKind.Object && Checks(h).ContainsKey("probes did not change the match")) break;
                    }
                    Dictionary<string, bool> checks = Checks(h);
                    // Every host check passed, and the match is not complete because the guest
                    // stopped.
                    Assert.True(checks.Values.All(x => x) && !h.GetProperty("complete").GetBoolean(), h.ToString());
                    // Both copies played the same match, not the host's earlier one.
                    Assert.Equal(g.GetProperty("matchId").GetString(), h.GetProperty("matchId").GetString());
                    foreach (string name in new[] { "device registered (callsign)", "invite link routes back to this build",
                        "accepted match listed for the host", "own turn 1 committed and adopted",
                        "same commandId resend returns the stored result (duplicate)", "old baseVersion is refused without a state change",
                        "probes did not change the match" })
                        Assert.True(checks.ContainsKey(name), name);
                }
                finally
                {
                    foreach (Process p in new[] { host, guest })
                    {
                        // Kill(true) ends each process tree; a process that has already exited
                        // throws InvalidOperationException, which is ignored.
                        try { p.Kill(true); } catch (InvalidOperationException) { }
                        p.Dispose();
                    }
                    // A folder still in use is left behind.
                    try { Directory.Delete(dir, true); } catch (IOException) { }
                }
            }
        }
    }
}
