/*
 * Runs a turn-based artillery duel between two teams of carriers. Update caps the frame time and
 * hands it either to a remote-match driver or straight to AdvanceSimulation. AdvanceSimulation
 * settles carriers on their support, flies a shot in fixed 1/120 s steps, resolves the impact and
 * lets the board settle before CompleteTurn moves the team order on. Two remote modes reuse this
 * simulation: a lockstep online session that queues received commands and checks each one against
 * turn cursors and end-of-turn snapshots, and a saved friend match that records this side's turn
 * as a command, replays the other side's command as a recap and then adopts the server's snapshot.
 * Fire, MoveActive and CompleteTurn call hooks that feed both modes, and networkReplay marks input
 * being replayed so it is applied but not sent back. Per-unit state lives in parallel arrays of
 * eight slots, and the State enum decides which phase runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Moonmail2.Friend;
using Moonmail2.Net;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// A turn-based duel between two teams of carriers on destructible terrain.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2Duel : MonoBehaviour, IMM2RemoteDuel
    {
        // === Saved match against a friend ====================================

        private MM2FriendPlay friend;
        /// <summary>
        /// Also set around the StartDuel rebuild in ApplyFriendSnapshot. While it is true,
        /// FriendBlocksRestart lets StartDuel reload the arena even though a friend match is
        /// attached.
        /// </summary>
        private bool friendStarting;   // main thread: inside StartFriendMatch
        private bool friendReplay;     // while a recap of the other side's turn runs
        /// <summary>
        /// Set by FriendFired and cleared at the end of FriendTurnCompleted. When a turn closes
        /// with this still false, a pass command is built so the turn still reaches the other side.
        /// </summary>
        private bool friendFiredThisTurn = false; // this game pressed Fire
        /// <summary>
        /// Frame time not yet spent as whole Step ticks in FriendAdvance. It is capped at eight
        /// steps and zeroed whenever a match, snapshot or recap starts.
        /// </summary>
        private float friendAccumulator;
        private MM2FriendCommand recapCommand;
        private int recapMove;
        private int recapPhase;          // 0 moves, 1 aim beat, 2 flight, 3 done
        /// <summary>
        /// The recapSimSeconds value at which the aim beat ends. RecapStep sets it to the current
        /// recap time plus RecapAimBeat, and fires only once the recap clock reaches it.
        /// </summary>
        private float recapAimUntil;
        /// <summary>
        /// Simulated seconds since the recap began. FriendAdvance adds one Step per tick, and the
        /// aim beat and the RecapMaxSeconds timeout both measure against it.
        /// </summary>
        private float recapSimSeconds;
        /// <summary>
        /// Whether the replayed command includes a shot. When false, the recap replays only the
        /// moves and then jumps past the aim beat.
        /// </summary>
        private bool recapFires;
        private const int RecapMoves = 0;
        private const int RecapAim = 1;
        private const int RecapFlight = 2;
        private const int RecapDone = 3;
        /// <summary>
        /// Measured in simulated seconds, so at 120 steps per second the aimed pose is held for 54
        /// steps before the replayed shot fires.
        /// </summary>
        public const float RecapAimBeat = 0.45f;
        /// <summary>
        /// At 120 steps per second this allows 3000 recap steps before FriendAdvance gives up and
        /// hands back to the committed state.
        /// </summary>
        public const float RecapMaxSeconds = 25f;
        /// <summary>
        /// Encoded walk directions this side made during friendMovesTurn, in the order they were
        /// made. A friendMovesTurn of -1 means the list belongs to no turn.
        /// </summary>
        private readonly List<int> friendMoves = new List<int>();
        private int friendMovesTurn = -1;

        public bool IsFriendMatch { get { return friend != null; } }
        public MM2FriendPlay FriendPlay { get { return friend; } }
        public bool FriendRecapRunning { get { return friend != null && friendReplay; } }
        private int FriendLocalSide { get { return friend == null ? -1 : friend.LocalSide; } }
        private bool FriendInputAllowed { get { return friend == null || friend.InputAllowed; } }
        private int FriendFirstUnit { get { return friend == null ? 0 : friend.FirstUnit; } }

        /// <summary>
        /// Lets StartDuel refuse to reload the arena in the middle of a saved match. It returns
        /// false when no match is attached or while StartFriendMatch is building one. Otherwise it
        /// writes a status telling the player where to leave the match and returns true.
        /// </summary>
        private bool FriendBlocksRestart()
        {
            if (friend == null || friendStarting) return false;
            Status = IsFinished
                ? "Saved match over. Leave it from Your Matches."
                : "Saved match in progress. Leave it from Your Matches.";
            return true;
        }

        /// <summary>
        /// Records one walk step for the command this side will send. Replayed steps, from a recap
        /// or from the online session, are skipped so the other side's moves are never echoed back.
        /// The list is cleared on the first move of a new turn, so moves from an earlier turn never
        /// leak into this one.
        /// </summary>
        private void FriendRecordMove(float direction)
        {
            if (friend == null || friendReplay || networkReplay) return;
            if (friendMovesTurn != TurnNumber) { friendMoves.Clear(); friendMovesTurn = TurnNumber; }
            // Past 512 entries further steps still move the carrier here but are left out of the
            // command. The command's X and Y fields still carry the final position.
            if (friendMoves.Count < 512)
                friendMoves.Add(MM2OnlineBits.Of(direction));
        }

        /// <summary>
        /// Runs through NetworkFired at the end of Fire, after shotOrigin, shotVelocity and
        /// ShotWind hold this shot's exact launch. It packs the turn's moves and that launch as
        /// float bit patterns, so the other phone can replay the identical flight rather than
        /// recompute it.
        /// </summary>
        private void FriendFired()
        {
            if (friend == null || friendReplay || networkReplay) return;
            MM2FriendCommand command = new MM2FriendCommand();
            // Moves recorded under an older turn number are left out of the command.
            if (friendMovesTurn == TurnNumber)
                command.MovesBits.AddRange(friendMoves);
            Vector3 pos = CarrierPosition(shooter);
            command.XBits = MM2OnlineBits.Of(pos.x);
            command.YBits = MM2OnlineBits.Of(pos.y);
            command.AngleBits = MM2OnlineBits.Of(angles[shooter]);
            command.PowerBits = MM2OnlineBits.Of(powers[shooter]);
            command.DragSpeedBits = MM2OnlineBits.Of(dragSpeeds[shooter]);
            command.OriginXBits = MM2OnlineBits.Of(shotOrigin.x);
            command.OriginYBits = MM2OnlineBits.Of(shotOrigin.y);
            command.VelocityXBits = MM2OnlineBits.Of(shotVelocity.x);
            command.VelocityYBits = MM2OnlineBits.Of(shotVelocity.y);
            command.WindBits = MM2OnlineBits.Of(ShotWind);
            // Clearing here stops FriendTurnCompleted from packing the same moves into a second
            // command for this turn.
            friendMoves.Clear(); friendMovesTurn = -1;
            friendFiredThisTurn = true;
            // The final false marks this as a fired command. The pass command built in
            // FriendTurnCompleted passes true.
            friend.LocalCommand(command, TurnNumber, shooter, false);
        }

        /// <summary>
        /// Called from NetworkTurnCompleted each time CompleteTurn ends a turn. During a recap it
        /// only closes the recap and reports it settled. Otherwise, if this side never fired and
        /// its turn is still open, it builds a pass command: the moves, the unit's pose and aim,
        /// and the shot it would have made. It then tells the friend play that the local turn has
        /// settled.
        /// </summary>
        private void FriendTurnCompleted()
        {
            if (friend == null) return;
            if (friendReplay)
            {
                friendReplay = false;
                recapPhase = RecapDone;
                friend.RecapSettled();
                return;
            }
            // A turn that ended WITHOUT a shot still has to be a command, or
            // the other phone waits for it forever.
            if (!friendFiredThisTurn && friend.LocalTurnOpen)
            {
                // The unit and turn come from the friend play, not from ActivePlayer and
                // TurnNumber. CompleteTurn has usually advanced both by the time this runs.
                int unit = friend.TurnUnit;
                int at = friend.TurnNumberAtStart;
                MM2FriendCommand command = new MM2FriendCommand();
                if (friendMovesTurn == at)
                    command.MovesBits.AddRange(friendMoves);
                Vector3 pos = CarrierPosition(unit);
                command.XBits = MM2OnlineBits.Of(pos.x);
                command.YBits = MM2OnlineBits.Of(pos.y);
                command.AngleBits = MM2OnlineBits.Of(angles[unit]);
                command.PowerBits = MM2OnlineBits.Of(powers[unit]);
                command.DragSpeedBits = MM2OnlineBits.Of(dragSpeeds[unit]);
                Vector2 passOrigin, passVelocity;
                // No shot exists for a pass, so LaunchOf computes the muzzle and velocity this
                // unit's aim would have produced, using the same formulas as a real shot.
                LaunchOf(unit, out passOrigin, out passVelocity);
                command.OriginXBits = MM2OnlineBits.Of(passOrigin.x);
                command.OriginYBits = MM2OnlineBits.Of(passOrigin.y);
                command.VelocityXBits = MM2OnlineBits.Of(passVelocity.x);
                command.VelocityYBits = MM2OnlineBits.Of(passVelocity.y);
                // WindLevel may already hold the next turn's level, so the wind is rebuilt from
                // the seed and the turn this command belongs to.
                command.WindBits = MM2OnlineBits.Of(MM2SolarWind.Acceleration(MM2SolarWind.LevelForTurn(Seed, at)));
                friendMoves.Clear(); friendMovesTurn = -1;
                friend.LocalCommand(command, at, unit, true);
            }
            friendFiredThisTurn = false;
            friend.LocalSettled();
        }

        /// <summary>Advances a friend match by whole simulation steps.</summary>
        private bool FriendAdvance(float dt)
        {
            if (friend == null) return false;
            friendAccumulator += dt;
            int guard = friendReplay ? 20 : 14;
            while (friendAccumulator >= Step && guard-- > 0)
            {
                friendAccumulator -= Step;
                if (friendReplay)
                {
                    RecapStep();
                    if (!friendReplay && friend == null) return true; // the recap left, and the match went with it
                    // The recap clock advances once per tick, whether or not that tick changed
                    // anything.
                    recapSimSeconds += Step;
                }
                AdvanceSimulation(Step);
                // A simulation tick can end the turn, and its callbacks may detach the match, in
                // which case the loop stops at once.
                if (friend == null) return true;
            }
            // Limits the backlog so a slow frame cannot snowball: anything above 8/120 ≈ 0.067 s
            // of unspent time is dropped.
            if (friendAccumulator > Step * 8f) friendAccumulator = Step * 8f;
            // A turn that never ends is a stuck match, not a playing one.
            if (friendReplay && recapSimSeconds > RecapMaxSeconds)
            {
                UnityEngine.Debug.LogWarning("MM2_FRIEND recap timed out; adopting the committed state");
                friendReplay = false;
                friend.RecapSettled();
            }
            return true;
        }

        /// <summary>Where a unit's shot would leave the barrel and which way it
        /// would fly, off everything the firing code uses.</summary>
        private void LaunchOf(int unit, out Vector2 origin, out Vector2 velocity)
        {
            // Computes the same muzzle and launch as MuzzlePosition and LaunchVelocity, but for
            // any unit rather than only the active one. A negative drag speed means
            // angle-and-power aiming through MM2Ballistics.Launch. Otherwise the aim direction is
            // scaled by the stored drag speed.
            int direction = Facing(unit);
            Vector2 normal = MM2Ballistics.Direction(angles[unit], direction);
            Vector3 muzzle = CarrierPosition(unit) + (Vector3)MM2BodyGeometry.MuzzleOffset(direction, normal);
            origin = ClampLayeredMuzzle(CarrierPosition(unit), muzzle);
            float drag = dragSpeeds[unit];
            velocity = drag < 0f ? MM2Ballistics.Launch(angles[unit], powers[unit], direction)
                                 : normal * drag;
        }

        /// <summary>Starts a match against a friend from a SAVED match.</summary>
        public bool StartFriendMatch(MM2FriendPlay play, out string error)
        {
            error = "";
            MM2FriendMatch saved = play == null ? null : play.Match;
            if (saved == null) { error = "The saved match is not loaded."; return false; }
            string problem = saved.Problem();
            if (problem != null) { error = problem; return false; }
            if (scene == null) { error = "Call Initialize(scene) first."; return false; }
            if (network != null) { error = "Leave the online room before opening a saved match."; return false; }
            // The menu's arena choice is kept so a failed load can put it back.
            string preferredArena = scene.SelectedArenaId;
            MM2TerrainKind preferredTerrain = scene.SelectedTerrain;
            friend = play;
            friendStarting = true;
            try
            {
                scene.SelectedArenaId = saved.Arena;
                scene.SelectedTerrain = (MM2TerrainKind)saved.Terrain;
                // With crews selected, StartDuel's ResolveRoster uses these saved crews rather
                // than its default pairings.
                SetSelectedCrews(saved.CrewKinds(0), saved.CrewKinds(1));
                ConfigureTeams(2, 2);
                SetSolo(false);
                // The seed must be set before StartDuel, because StartDuel derives the first
                // turn's wind from it.
                Seed = saved.Seed;
                StartDuel(saved.CrewKinds(0)[0], saved.CrewKinds(1)[0]);
            }
            catch (Exception e)
            {
                friend = null;
                ResetOnlineView();
                scene.SelectedArenaId = preferredArena;
                scene.SelectedTerrain = preferredTerrain;
                error = "The saved match could not load: " + e.Message;
                return false;
            }
            finally { friendStarting = false; }
            if (LayeredModel == null)
            {
                // FriendDetach clears the match and the mirrored view that StartDuel set up for
                // it.
                FriendDetach();
                error = "This arena has no layered terrain in this build.";
                return false;
            }
            // Starting values for the turn recorder and the recap, so nothing from a previous
            // match carries over.
            friendAccumulator = 0f;
            friendMoves.Clear(); friendMovesTurn = -1;
            friendReplay = false; friendFiredThisTurn = false; recapCommand = null;
            return true;
        }

        /// <summary>Leaves a friend match (the saved match itself is untouched —
        /// it is already saved and resumes from Your Matches).</summary>
        public void FriendDetach()
        {
            // Detaches the saved match from this duel without changing the board. Recap and
            // move-recording state are cleared, and the view is returned to unmirrored.
            if (friend == null) return;
            friend = null;
            friendReplay = false;
            recapCommand = null;
            friendMoves.Clear(); friendMovesTurn = -1;
            ResetOnlineView();
        }

        /// <summary>What the last committed state did to this phone's own rules
        /// state. Exposed for diagnostics; never drives anything.</summary>
        public FriendAdoptRecord LastAdopt { get; private set; }
        public int AdoptRecords { get; private set; }
        public int AdoptExact { get; private set; }
        public int AdoptTerrainImports { get; private set; }
        public int AdoptTerrainMismatches { get; private set; }
        public int AdoptOutcomeMismatches { get; private set; }
        public int AdoptSkipped { get; private set; }

        /// <summary>
        /// One adoption measured against the server's snapshot. Public fields are used because
        /// JsonUtility serialises public fields, and Record logs every instance as JSON.
        /// </summary>
        public sealed class FriendAdoptRecord
        {
            public int version;
            public int turn;
            public float maxDx, maxDy, maxHp;
            public int unitsMoved, hpChanged;
            public bool aliveAgree, nextUnitAgree, turnAgree, winnerAgree, overAgree, terrainAgree;
            public bool terrainImported, exact;
            public int localAlive, serverAlive, localNext, serverNext;
            public int localWinner, serverWinner, localHash, serverHash;
            public string presented = "", match = "";
            public bool compared = true;
        }

        /// <summary>Measures this phone's own committed state against the
        /// server's, before overwriting anything. Read-only.</summary>
        private FriendAdoptRecord Compare(MM2FriendSnapshot s, string presented)
        {
            FriendAdoptRecord r = new FriendAdoptRecord
            {
                presented = presented,
                version = friend != null && friend.Match != null ? friend.Match.Version : 0,
                turn = s.Turn, match = friend != null ? friend.MatchId : "",
            };
            for (int i = 0; i < UnitCount; i++)
            {
                // Units dead in both states are skipped. A unit alive in either one is measured.
                if (!s.Alive(i) && !Living(i)) continue;
                Vector3 now = CarrierPosition(i);
                float dx = Mathf.Abs(now.x - MM2OnlineBits.To(s.XBits[i]));
                float dy = Mathf.Abs(now.y - MM2OnlineBits.To(s.YBits[i]));
                float dh = Mathf.Abs(hp[i] - (s.Alive(i) ? MM2OnlineBits.To(s.HpBits[i]) : 0f));
                r.maxDx = Mathf.Max(r.maxDx, dx);
                r.maxDy = Mathf.Max(r.maxDy, dy);
                r.maxHp = Mathf.Max(r.maxHp, dh);
                // For example, x values of 3.0 and 3.0000002 give a delta far below any tolerance
                // but still count as a moved unit.
                if (MM2OnlineBits.Of(now.x) != s.XBits[i] || MM2OnlineBits.Of(now.y) != s.YBits[i]) r.unitsMoved++;
                if (dh > 0f) r.hpChanged++;
            }
            r.localAlive = AliveMask();
            r.serverAlive = s.AliveMask;
            r.aliveAgree = r.localAlive == r.serverAlive;
            // While the match runs, the next unit is the active one. Once it is finished there is
            // none, which is written as -1 to match the server's Over flag.
            r.localNext = IsFinished ? -1 : ActivePlayer;
            r.serverNext = s.Over ? -1 : s.Unit;
            r.nextUnitAgree = r.localNext == r.serverNext;
            // A finished local match agrees on the turn only if the server is also over. Otherwise
            // the turn numbers must be equal.
            r.turnAgree = IsFinished ? s.Over : (TurnNumber == s.Turn);
            r.localWinner = IsFinished ? Winner : -1;
            r.serverWinner = s.Over ? s.Winner : -1;
            r.winnerAgree = r.localWinner == r.serverWinner;
            r.overAgree = IsFinished == s.Over;
            r.localHash = NetworkTerrainHash();
            r.serverHash = s.TerrainHash;
            // The terrain agrees only when the hashes match and no rubble is still falling,
            // because falling cells are mixed into the hash and would change it a moment later.
            r.terrainAgree = r.localHash == r.serverHash && LayeredModel != null && LayeredModel.FallingCount == 0;
            return r;
        }

        /// <summary>
        /// Finishes a record and logs it. The presented value "skip" marks a record that was not
        /// compared: it is counted and logged but never becomes LastAdopt. For all others, exact
        /// requires every unit unmoved with unchanged health and every agreement flag true. The
        /// outcome counter ignores the turn flag and counts only alive, next-unit, winner and over
        /// disagreements.
        /// </summary>
        private void Record(FriendAdoptRecord r)
        {
            if (r.presented == "skip") { r.compared = false; r.exact = false; AdoptSkipped++;
                UnityEngine.Debug.Log("MM2_FRIEND_ADOPT " + JsonUtility.ToJson(r)); return; }
            r.exact = r.unitsMoved == 0 && r.hpChanged == 0 && r.aliveAgree
                && r.nextUnitAgree && r.turnAgree && r.winnerAgree && r.overAgree && r.terrainAgree;
            LastAdopt = r;
            AdoptRecords++;
            if (r.exact) AdoptExact++;
            if (r.terrainImported) AdoptTerrainImports++;
            if (!r.terrainAgree) AdoptTerrainMismatches++;
            if (!r.aliveAgree || !r.nextUnitAgree || !r.winnerAgree || !r.overAgree) AdoptOutcomeMismatches++;
            UnityEngine.Debug.Log("MM2_FRIEND_ADOPT " + JsonUtility.ToJson(r));
        }

        /// <summary>Moves this phone's simulation onto a board and turn order the
        /// SERVER committed: who is alive, where they are, and whose turn it is.
        /// <paramref name="presented"/> is what the UI says right now; when it is
        /// given, the delta to this phone's state is logged.</summary>
        public bool ApplyFriendSnapshot(MM2FriendSnapshot s, out string error)
        { return ApplyFriendSnapshot(s, out error, null, false, -1); }
        public bool ApplyFriendSnapshot(MM2FriendSnapshot s, out string error, string presented)
        { return ApplyFriendSnapshot(s, out error, presented, false, -1); }
        /// <summary>
        /// Moves the simulation onto a snapshot in a fixed order. First come the checks, which
        /// change nothing when they fail. Then the optional comparison, a full duel rebuild if a
        /// unit has to come back to life, and a terrain import when the board differs. After that
        /// the turn order is restored, per-unit values are written, and finally the match flags.
        /// matchOver and matchWinner are used only when the snapshot itself does not say the match
        /// is over.
        /// </summary>
        public bool ApplyFriendSnapshot(MM2FriendSnapshot s, out string error, string presented,
            bool matchOver, int matchWinner)
        {
            error = "";
            if (friend == null) { error = "No saved match."; return false; }
            if (s == null) { error = "The saved state is missing."; return false; }
            // The snapshot's per-unit arrays are indexed by unit, so the local carrier count must
            // equal the snapshot's fixed count.
            if (UnitCount != MM2FriendSnapshot.Units)
            {
                error = "The saved state has the wrong carrier count.";
                return false;
            }
            MM2LayeredTerrain model = LayeredModel;
            if (model == null || scene == null || scene.Suite == null)
            {
                error = "This arena cannot restore a saved board.";
                return false;
            }
            // The grid size must match exactly, and only this one terrain encoding tag is
            // accepted.
            if (s.Columns != model.Columns || s.Rows != model.Rows || s.TerrainEnc != "mm2t1")
            {
                error = "The saved board does not fit this arena.";
                return false;
            }
            // The wind level for a turn is fixed by the seed. A mismatch means the snapshot
            // belongs to a different match or turn.
            if (s.WindLevel != MM2SolarWind.LevelForTurn(Seed, s.Turn))
            {
                error = "The saved wind does not match this match.";
                return false;
            }
            // Compared BEFORE anything is overwritten, and only when the UI is
            // saying which side of a recap it believes it shows.
            FriendAdoptRecord adoptRecord = presented != null && s.Columns == model.Columns
                ? Compare(s, presented) : null;
            // A unit alive in the snapshot but knocked out here cannot be brought back by the
            // writes below. In that case the whole duel is rebuilt through StartDuel with the
            // current leaders: slot 0, and slot UnitCount / 2, which is side B's first unit in
            // team order. The snapshot values then overwrite it.
            bool reborn = false;
            for (int i = 0; i < UnitCount; i++)
                if (s.Alive(i) && !Living(i)) reborn = true;
            if (reborn)
            {
                friendStarting = true;
                try { StartDuel(kinds[0], kinds[UnitCount / 2]); }
                catch (Exception e) { error = "The saved match could not reload: " + e.Message; return false; }
                finally { friendStarting = false; }
                // StartDuel reset the terrain, so the model reference is read again.
                model = LayeredModel;
            }
            // Any parcel, impact or debris left over from a recap is dropped. EnsureEffectRoot
            // then recreates the parent that CancelEffects destroyed, because Fire parents new
            // parcels under it.
            CancelEffects(); EnsureEffectRoot();
            // Rubble a recap left on the board is not the committed board.
            if (model.FallingCount != 0 || NetworkTerrainHash() != s.TerrainHash)
            {
                try
                {
                    // The runs are decoded before the terrain is reset, so undecodable data throws
                    // before the board is touched.
                    int[] runs = FriendTerrainCodec.FromBase64(s.TerrainRuns, 3);
                    scene.Suite.ResetTerrain();
                    model = LayeredModel;
                    model.FriendPrepareOriginal();
                    model.ImportSolidRuns(runs);
                    SyncSolidMesh();
                }
                catch (Exception e)
                {
                    error = "The saved board could not be restored (" + e.GetType().Name + ").";
                    UnityEngine.Debug.LogWarning("MM2_FRIEND terrain import: " + e.Message);
                    return false;
                }
                // The hash is checked again after import. A board that still differs is refused
                // rather than played on.
                if (NetworkTerrainHash() != s.TerrainHash)
                {
                    error = "The restored board does not match the saved one.";
                    return false;
                }
                if (adoptRecord != null) adoptRecord.terrainImported = true;
            }
            // The team cursor, both side cursors and the alive mask come from the server. An
            // exception here means the snapshot's turn order is invalid for these teams.
            try { teams.FriendRestore(s.Unit, s.Turn, s.Cursor0, s.Cursor1, s.AliveMask); }
            catch (Exception e) { error = "The saved turn order is invalid (" + e.Message + ")."; return false; }
            for (int i = 0; i < UnitCount; i++)
            {
                float x = MM2OnlineBits.To(s.XBits[i]), y = MM2OnlineBits.To(s.YBits[i]);
                float health = MM2OnlineBits.To(s.HpBits[i]);
                bool alive = s.Alive(i);
                // A dead unit or non-finite health is stored as 0 health.
                hp[i] = alive && MM2Ballistics.Finite(health) ? health : 0f;
                // A non-finite position leaves that carrier and its body where they are.
                if (MM2Ballistics.Finite(x) && MM2Ballistics.Finite(y))
                {
                    if (carriers[i] != null) carriers[i].transform.position = new Vector3(x, y, 0f);
                    // A new body is built from a spawn record at the snapshot position, which
                    // drops any fall velocity the old body had. Side and slot assume team order,
                    // where the first TeamSize units are side 0.
                    if (layeredBodies != null && i < layeredBodies.Length)
                        layeredBodies[i] = new MM2LayeredBody(new MM2LayeredSpawn
                        { UnitId = i, Side = i / TeamSize, Slot = i % TeamSize, FloorId = s.Floor[i], X = x, Y = y });
                }
                supportVelocity[i] = 0f;
                angles[i] = MM2OnlineBits.To(s.AngleBits[i]);
                powers[i] = MM2OnlineBits.To(s.PowerBits[i]);
                dragSpeeds[i] = MM2OnlineBits.To(s.DragSpeedBits[i]);
                // Non-finite aim values fall back to the same defaults StartDuel gives a fresh
                // carrier: 45 degrees, power 80, and -1, meaning angle-and-power aiming.
                if (!MM2Ballistics.Finite(angles[i])) angles[i] = 45f;
                if (!MM2Ballistics.Finite(powers[i])) powers[i] = 80f;
                if (!MM2Ballistics.Finite(dragSpeeds[i])) dragSpeeds[i] = -1f;
            }
            ActivePlayer = s.Unit;
            TurnNumber = s.Turn;
            InputOwner = teams.Owner(ActivePlayer);
            WindLevel = s.WindLevel;
            ShotsFired = s.Shots;
            // The walk budget is reset to the full WalkBudget, whatever the snapshot turn had
            // already spent.
            MovesRemaining = WalkBudget;
            bool over = s.Over || matchOver;
            int winner = s.Over ? s.Winner : matchWinner;
            // A winner other than 0 or 1 on a finished match becomes -1, which Status shows as a
            // draw.
            Winner = over ? (winner == 0 || winner == 1 ? winner : -1) : -1;
            flightTime = accumulator = settleTime = 0f;
            layeredAccumulator = 0f;
            settlingAfterWalk = false;
            friendAccumulator = 0f;
            PointerAimHeld = PointerAimArmed = false;
            presentationShot = false;
            // Marks the rock-damage bookkeeping as current for this shot count, so
            // StepLayeredSupport does not clear it again on its next tick.
            rockShot = ShotsFired;
            Array.Clear(rockCharged, 0, rockCharged.Length);
            friendMoves.Clear(); friendMovesTurn = -1;
            friendFiredThisTurn = false;
            friendReplay = false; recapCommand = null;
            state = over ? State.Finished : State.Ready;
            guideMatch = -1;
            // Bumping the version makes any ComputerAction planned against the old state refuse to
            // run.
            ActionVersion++;
            FaceEachOther();
            SyncSolidMesh();
            Status = over
                ? (Winner < 0 ? "A shared delivery. It's a draw" : SideLabel(Winner) + " wins the route")
                : PlayerLabel(ActivePlayer) + ", your parcel is ready";
            // The record is logged only after every write has succeeded, so a failed adoption
            // leaves no record.
            if (adoptRecord != null) Record(adoptRecord);
            return true;
        }

        /// <summary>
        /// Recreates the effects parent only if CancelEffects destroyed it. Fire and the impact
        /// code parent their objects under it.
        /// </summary>
        private void EnsureEffectRoot()
        {
            if (effectRoot != null) return;
            effectRoot = new GameObject("MM2 duel effects");
            effectRoot.transform.SetParent(transform, false);
        }

        public int FriendTerrainHash { get { return NetworkTerrainHash(); } }

        /// <summary>Replays the other side's committed command on this board.</summary>
        public bool BeginFriendRecap(MM2FriendCommand c, bool fired, out string error)
        {
            error = "";
            if (friend == null || c == null || state != State.Ready)
            {
                error = "The recap cannot start.";
                return false;
            }
            recapCommand = c;
            recapMove = 0;
            recapPhase = RecapMoves;
            recapFires = fired;
            recapSimSeconds = 0f;
            friendReplay = true;
            friendAccumulator = 0f;
            Status = "Replaying the last delivery";
            return true;
        }

        /// <summary>
        /// Advances the recap by one tick. In the moves phase it replays one recorded walk step per
        /// tick, waiting while a step has the carrier settling. It then either skips the shot or
        /// sets the recorded aim and holds it for the aim beat. The aim phase fires through the
        /// normal Fire path and then overwrites the launch with the committed one. In the flight
        /// and done phases it does nothing, and the flight runs through AdvanceSimulation.
        /// </summary>
        private void RecapStep()
        {
            MM2FriendCommand command = recapCommand;
            // A recap without a command ends at once and reports itself settled.
            if (command == null) { friendReplay = false; friend.RecapSettled(); return; }
            if (recapPhase == RecapMoves)
            {
                // A replayed step that walked off a ledge puts the duel into Settling. The next
                // step waits until support returns it to Ready.
                if (state != State.Ready) return;
                if (recapMove < command.MovesBits.Count)
                {
                    // networkReplay lets MoveActive pass CanAct without local input ownership, and
                    // keeps the replayed step from being recorded or sent again.
                    networkReplay = true;
                    try { MoveActive(MM2OnlineBits.To(command.MovesBits[recapMove++])); }
                    finally { networkReplay = false; }
                    return;
                }
                // With no shot, no flight starts here. The recap ends when FriendTurnCompleted,
                // SkipFriendRecap or the timeout in FriendAdvance clears friendReplay.
                if (!recapFires) { recapPhase = RecapFlight; return; }
                int unit = ActivePlayer;
                angles[unit] = MM2OnlineBits.To(command.AngleBits);
                powers[unit] = MM2OnlineBits.To(command.PowerBits);
                dragSpeeds[unit] = MM2OnlineBits.To(command.DragSpeedBits);
                recapPhase = RecapAim;
                recapAimUntil = recapSimSeconds + RecapAimBeat;
                // The version bump lets the UI redraw the aimed pose during the beat.
                ActionVersion++;
                return;
            }
            if (recapPhase == RecapAim)
            {
                if (recapSimSeconds < recapAimUntil || state != State.Ready) return;
                // Fire commits the shot under InputOwner for a human turn, so the owner is set to
                // the active unit's owner first.
                InputOwner = ActiveOwner;
                networkReplay = true;
                bool fired;
                try { fired = Fire(); }
                finally { networkReplay = false; }
                recapPhase = RecapFlight;
                if (!fired)
                {
                    // A shot this phone refuses cannot be replayed, so the recap stops and the
                    // caller is told to adopt the committed state.
                    UnityEngine.Debug.LogWarning("MM2_FRIEND recap shot refused locally; adopting the committed state");
                    friendReplay = false;
                    friend.RecapSettled();
                    return;
                }
                // The launch computed here is replaced by the committed one, so the flight follows
                // the other phone's numbers bit for bit even if this phone's muzzle or velocity
                // came out slightly different.
                shotOrigin = new Vector2(MM2OnlineBits.To(command.OriginXBits), MM2OnlineBits.To(command.OriginYBits));
                shotVelocity = LastLaunchVelocity = new Vector2(MM2OnlineBits.To(command.VelocityXBits), MM2OnlineBits.To(command.VelocityYBits));
                ShotWind = MM2OnlineBits.To(command.WindBits);
                if (shot != null)
                    shot.SetPose(new Vector3(shotOrigin.x, shotOrigin.y, 0f), new Vector3(shotVelocity.x, shotVelocity.y, 0f));
            }
        }

        /// <summary>
        /// Ends a running recap at once and drops its effects. Unlike the timeout and the
        /// refused-shot path, it does not call RecapSettled.
        /// </summary>
        public void SkipFriendRecap()
        {
            if (friend == null || !friendReplay) return;
            friendReplay = false;
            recapCommand = null;
            recapPhase = RecapDone;
            CancelEffects();
            EnsureEffectRoot();
        }

        /// <summary>
        /// Sets the aim and fires in one call, but only when a friend match is attached and the
        /// active carrier can act locally.
        /// </summary>
        public bool FriendFireLocal(float degrees, float power)
        {
            if (friend == null || !CanAct) return false;
            SetAim(degrees, power);
            return Fire();
        }

        /// <summary>
        /// Splits the distance into equal MoveActive calls. For example, distance 2 with 4 steps
        /// gives four moves of 0.5. The loop stops early once the carrier can no longer act, for
        /// example after walking off a floor. It still returns true in that case.
        /// </summary>
        public bool FriendWalkLocal(float distance, int steps)
        {
            if (friend == null || !CanAct || steps < 1) return false;
            for (int i = 0; i < steps && CanAct; i++) MoveActive(distance / steps);
            return true;
        }

        // === Layered terrain =================================================

        private MM2LayeredBody[] layeredBodies;
        /// <summary>
        /// Health lost when falling rock strikes a unit. It is charged at most once per unit per
        /// shot, through rockCharged.
        /// </summary>
        public const float RockContactDamage = 10f;
        private float layeredAccumulator;
        private bool settlingAfterWalk;
        /// <summary>
        /// Reused each tick to hand MM2LayeredWorld.Step the alive flags. Like the other per-unit
        /// arrays it has eight slots.
        /// </summary>
        private readonly bool[] layeredAlive = new bool[8];
        /// <summary>
        /// Whether a unit has already taken rock damage from the shot counted in rockShot. Both are
        /// reset when ShotsFired changes.
        /// </summary>
        private readonly bool[] rockCharged = new bool[8];
        private int rockShot = -1;
        public string LastLayoutTestError { get; private set; } = "";

        /// <summary>
        /// Returns the first terrain model available, in priority order: arena suite, approved
        /// layouts, boulder, then plain layered. Null means a classic height-function arena, and
        /// many methods switch to heightAt in that case.
        /// </summary>
        public MM2LayeredTerrain LayeredModel
        {
            get
            {
                if (scene == null) return null;
                if (scene.Suite != null) return scene.Suite.Model;
                if (scene.ApprovedLayouts != null) return scene.ApprovedLayouts.Model;
                if (scene.Boulder != null) return scene.Boulder.Model;
                return scene.Layered != null ? scene.Layered.Model : null;
            }
        }

        /// <summary>
        /// Pushes model edits to the visible mesh, using the same priority order as LayeredModel.
        /// It is needed after every carve, import or reset.
        /// </summary>
        private void SyncSolidMesh()
        {
            if (scene.Suite != null) scene.Suite.SyncMesh();
            else if (scene.ApprovedLayouts != null) scene.ApprovedLayouts.SyncMesh();
            else if (scene.Boulder != null) scene.Boulder.SyncMesh();
            else if (scene.Layered != null) scene.Layered.SyncMesh();
        }

        /// <summary>
        /// Returns -1 on classic terrain, which has no floor identifiers.
        /// </summary>
        public int FloorOf(int unit)
        {
            ValidatePlayer(unit);
            return layeredBodies != null ? layeredBodies[unit].FloorId : -1;
        }

        public float HealthOf(int unit) { ValidatePlayer(unit); return hp[unit]; }

        public bool UnitGrounded(int unit)
        {
            ValidatePlayer(unit);
            if (layeredBodies != null) return layeredBodies[unit].Grounded;
            // On classic terrain a unit counts as grounded when it has no vertical speed and its
            // feet are within 0.001 of the surface height.
            return supportVelocity[unit] == 0f && Mathf.Abs(CarrierPosition(unit).y - heightAt(CarrierPosition(unit).x)) < 0.001f;
        }

        public bool UnitBraced(int unit)
        {
            ValidatePlayer(unit);
            return layeredBodies != null && layeredBodies[unit].Braced;
        }

        /// <summary>
        /// Classic terrain sweeps against the height function. Layered terrain sweeps a circle of
        /// the same radius used for muzzle clamping and impact carving. fraction is the position of
        /// the hit along from→to, between 0 and 1.
        /// </summary>
        public bool SweepGround(Vector2 from, Vector2 to, out float fraction)
        {
            if (LayeredModel == null) return MM2Ballistics.SweepTerrain(from, to, heightAt, out fraction);
            MM2LayeredTerrain.Hit hit;
            bool found = LayeredModel.Sweep(from.x, from.y, to.x, to.y, 0.19411765f, out hit);
            fraction = hit.Fraction;
            return found;
        }

        /// <summary>
        /// The suite model's bottom, or -8 when there is no suite. A body more than 2 below this is
        /// eliminated as fallen.
        /// </summary>
        private float LayeredBottom
        {
            get
            {
                return scene != null && scene.Suite != null && scene.Suite.Model != null
                    ? scene.Suite.Model.BottomY : -8f;
            }
        }

        /// <summary>
        /// Builds the floor query impact debris lands on, or null outside suite arenas. The search
        /// starts 0.5 above the impact point, so debris settles on the floor under the impact
        /// rather than on a higher one. Where nothing supports it, the ground is 20 below the
        /// model's bottom. The second argument is ignored.
        /// </summary>
        private Func<float, float, float> SuiteDebrisGround(Vector2 point)
        {
            MM2LayeredTerrain model = scene == null || scene.Suite == null ? null : scene.Suite.Model;
            if (model == null) return null;
            float bottom = model.BottomY;
            float start = point.y + 0.5f;
            return (x, z) =>
            {
                MM2LayeredTerrain.Support support;
                return model.SupportBelow(x, start, 0.01f, 0f, out support) ? support.Y : bottom - 20f;
            };
        }

        /// <summary>
        /// Clears the body state and, for a layered arena, builds one body per spawn. It returns
        /// null on classic terrain, and StartDuel then uses ridge spawns instead. Suite spawns are
        /// checked before the handedness swap, and the bodies follow the swapped order.
        /// </summary>
        private MM2LayeredSpawn[] InitializeLayeredBodies()
        {
            layeredBodies = null;
            layeredAccumulator = 0f;
            settlingAfterWalk = false;
            if (LayeredModel == null) return null;
            MM2LayeredSpawn[] spawns = scene.Suite != null ? scene.Suite.Spawns(TeamSize)
                : scene.ApprovedLayouts != null ? scene.ApprovedLayouts.Spawns(TeamSize)
                : scene.Boulder != null ? MM2BoulderGeometry.Spawns(LayeredModel, TeamSize)
                : MM2LayeredPresets.Spawns(LayeredModel, TeamSize);
            if (scene.Suite != null) ValidateSuiteRoster(spawns);
            if (HumanOnRight) spawns = MM2Handedness.SwapSides(spawns, TeamSize);
            layeredBodies = new MM2LayeredBody[spawns.Length];
            for (int i = 0; i < spawns.Length; i++) layeredBodies[i] = new MM2LayeredBody(spawns[i]);
            return spawns;
        }

        /// <summary>
        /// Throws unless a suite returned exactly one spawn per unit in team order, each finite,
        /// inside the arena width, standing within 0.001 of a floor, with the same count on each
        /// side. The exception leaves StartDuel, and StartFriendMatch and RestartLayoutTest catch
        /// it.
        /// </summary>
        private void ValidateSuiteRoster(MM2LayeredSpawn[] spawns)
        {
            string cell = scene.Suite.CellId;
            if (spawns == null || spawns.Length != UnitCount)
                throw new InvalidOperationException("Suite " + cell + " returned " + (spawns == null ? 0 : spawns.Length) +
                    " spawns for " + UnitCount + " units");
            int[] perSide = new int[2];
            for (int i = 0; i < spawns.Length; i++)
            {
                MM2LayeredSpawn spawn = spawns[i];
                if (spawn.UnitId != i || spawn.Side != SideOf(i) || spawn.Side < 0 || spawn.Side > 1)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + i + " is not in team order");
                if (!MM2Ballistics.Finite(spawn.X) || !MM2Ballistics.Finite(spawn.Y) || spawn.X < 0f || spawn.X > LayeredModel.WorldWidth)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + i + " is outside the arena");
                bool supported = false;
                foreach (float floor in LayeredModel.Floors(spawn.X, MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance))
                    supported |= Mathf.Abs(floor - spawn.Y) <= 0.001f;
                if (!supported)
                    throw new InvalidOperationException("Suite " + cell + " spawn " + i + " has no supporting floor");
                perSide[spawn.Side]++;
            }
            if (perSide[0] != TeamSize || perSide[1] != TeamSize)
                throw new InvalidOperationException("Suite " + cell + " teams are unequal");
        }

        /// <summary>
        /// Sweeps from the body's centre out to the nominal muzzle. If terrain lies in between, the
        /// muzzle is pulled back to the hit point, so a carrier pressed against a wall cannot
        /// launch from inside the rock. Classic terrain returns the nominal point.
        /// </summary>
        public Vector3 ClampLayeredMuzzle(Vector3 feet, Vector3 nominal)
        {
            if (LayeredModel == null) return nominal;
            Vector3 center = feet + Vector3.up * MM2BodyGeometry.CenterY;
            MM2LayeredTerrain.Hit hit;
            if (LayeredModel.Sweep(center.x, center.y, nominal.x, nominal.y, 0.19411765f, out hit))
                return new Vector3(hit.X, hit.Y, nominal.z);
            return nominal;
        }

        /// <summary>
        /// A zero-radius sweep. Terrain blocks only when it is hit before 0.9999 of the way, so a
        /// hit at the target point itself does not count as cover. Classic arenas have no cover.
        /// </summary>
        public bool LayeredCoverBlocks(Vector2 from, Vector2 to)
        {
            if (LayeredModel == null) return false;
            MM2LayeredTerrain.Hit hit;
            return LayeredModel.Sweep(from.x, from.y, to.x, to.y, 0f, out hit) && hit.Fraction < 0.9999f;
        }

        /// <summary>
        /// Walks the active body along layered floors. The request is first clamped to the
        /// remaining budget, then shortened so the body stays spacing away from any blocking unit
        /// ahead of it on roughly the same level. For example, with spacing s, a blocker 3 ahead
        /// allows at most 3 − s, and a blocker already closer than s allows 0. Only the distance
        /// actually covered is charged.
        /// </summary>
        private void MoveLayered(float distance)
        {
            MM2LayeredBody body = layeredBodies[ActivePlayer];
            float wanted = Mathf.Clamp(distance, -MovesRemaining, MovesRemaining);
            for (int u = 0; u < UnitCount; u++)
            {
                if (!Living(u) || !MM2TeamInteraction.BlocksMovement(ActivePlayer, u, TeamSize) ||
                    Mathf.Abs(CarrierPosition(u).y - body.Y) >= MM2LayeredBody.Clearance) continue;
                float gap = CarrierPosition(u).x - body.X;
                float spacing = 2.1f * MM2BodyGeometry.Scale;
                if (wanted > 0f && gap >= 0f) wanted = Mathf.Min(wanted, Mathf.Max(0f, gap - spacing));
                if (wanted < 0f && gap <= 0f) wanted = Mathf.Max(wanted, Mathf.Min(0f, gap + spacing));
            }
            float moved = WalkLayeredBody(body, LayeredModel, wanted);
            MovesRemaining = Mathf.Max(0f, MovesRemaining - Mathf.Abs(moved));
            carriers[ActivePlayer].transform.position = new Vector3(body.X, body.Y, 0f);
            // Walking off support starts a settle flagged as after-walk. FinishSupportTurn then
            // hands control back to the walker instead of ending the turn.
            if (!body.Grounded)
            {
                state = State.Settling;
                settlingAfterWalk = true;
                settleTime = 0f;
                layeredAccumulator = 0f;
                Status = "Finding the next floor";
                ActionVersion++;
            }
            FaceEachOther();
        }

        /// <summary>
        /// Requests smaller than 1e-05 move nothing and report 0.
        /// </summary>
        internal static float WalkLayeredBody(MM2LayeredBody body, MM2LayeredTerrain model, float amount)
        {
            return Mathf.Abs(amount) < 1e-05f ? 0f : body.Move(model, amount);
        }

        /// <summary>
        /// Carves the crater for an impact on layered terrain. For a terrain hit, the last flight
        /// step is swept again to get a hit with its surface normal. For a direct hit, or a terrain
        /// hit that this sweep misses, the floor below is found and carved one sweep radius above
        /// it with an upward normal. A direct hit searches down from the struck unit's feet.
        /// </summary>
        private void CarveLayeredImpact(Vector2 point, int directPlayer)
        {
            settlingAfterWalk = false;
            layeredAccumulator = 0f;
            // flightTime has already been advanced past this step, so the step is rebuilt from one
            // Step earlier to now.
            Vector2 previous = MM2Ballistics.Position(shotOrigin, shotVelocity, Mathf.Max(0f, flightTime - Step), ShotWind);
            Vector2 current = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime, ShotWind);
            MM2LayeredTerrain.Hit hit;
            if (directPlayer < 0 && LayeredModel.Sweep(previous.x, previous.y, current.x, current.y, 0.19411765f, out hit))
                LayeredModel.Carve(hit);
            else
            {
                float from = directPlayer >= 0 ? CarrierPosition(directPlayer).y : point.y;
                MM2LayeredTerrain.Support support;
                if (LayeredModel.SupportBelow(point.x, from, 0.01f, 0f, out support))
                    LayeredModel.Carve(new MM2LayeredTerrain.Hit { X = point.x, Y = support.Y + 0.19411765f, NormalY = 1f });
            }
            SyncSolidMesh();
        }

        /// <summary>
        /// Steps the layered world with its own accumulator and a guard of 16 ticks. After each
        /// world step it charges rock damage once per unit per shot, copies valid body positions to
        /// the carriers, and eliminates crushed units or units more than 2 below the bottom.
        /// Invalid or off-width bodies do not move their carrier but can still be eliminated.
        /// </summary>
        private void StepLayeredSupport(float dt)
        {
            layeredAccumulator += dt;
            int guard = 16;
            while (layeredAccumulator >= Step && guard-- > 0)
            {
                layeredAccumulator -= Step;
                for (int u = 0; u < UnitCount; u++) layeredAlive[u] = Living(u);
                MM2LayeredWorld.Step(LayeredModel, layeredBodies, layeredAlive, Step, TeamSize);
                // A new shot count starts a fresh round of rock damage.
                if (rockShot != ShotsFired)
                {
                    rockShot = ShotsFired;
                    Array.Clear(rockCharged, 0, rockCharged.Length);
                }
                for (int u = 0; u < UnitCount; u++)
                {
                    if (!Living(u)) continue;
                    MM2LayeredBody body = layeredBodies[u];
                    // Falling rock follows the same team rule as the shot that caused it.
                    if (body.RockStruck > 0 && !rockCharged[u] && CanShotAffect(shooter, u))
                    {
                        rockCharged[u] = true;
                        hp[u] = Mathf.Max(0f, hp[u] - RockContactDamage);
                        // A unit knocked out by rock skips the position and fall checks for this
                        // tick.
                        if (hp[u] <= 0f) { EliminateUnsupported(u, "lost under falling rock"); continue; }
                    }
                    if (!body.Invalid && MM2Ballistics.Finite(body.X) && MM2Ballistics.Finite(body.Y) &&
                        body.X >= 0f && body.X <= LayeredModel.WorldWidth)
                        carriers[u].transform.position = new Vector3(body.X, body.Y, 0f);
                    if (body.Crushed || body.Y < LayeredBottom - 2f)
                        EliminateUnsupported(u, body.Invalid ? "lost the route (invalid body state)"
                            : body.Crushed ? "lost under falling terrain" : "fell out of the route");
                }
            }
        }

        /// <summary>
        /// Layered settling has no minimum wait: the turn finishes on the first tick where nothing
        /// is falling and every living body is grounded.
        /// </summary>
        private void FinishSupportSettling(float dt)
        {
            settleTime += dt;
            if (SupportSettled()) FinishSupportTurn();
        }

        /// <summary>
        /// Offline, the turn waits for the shot's presentation to finish, while remote matches
        /// never wait on it. A settle after a walk hands control back to the walker while the match
        /// is undecided and the walker is alive. Otherwise the turn completes.
        /// </summary>
        private void FinishSupportTurn()
        {
            if (!IsNetworkMatch && ShotPresentationPending) return;
            if (settlingAfterWalk && teams.Winner == -1 && Living(ActivePlayer))
            {
                settlingAfterWalk = false;
                state = State.Ready;
                ActionVersion++;
                Status = WithSupportNotice(PlayerLabel(ActivePlayer) + ", your parcel is ready");
                return;
            }
            settlingAfterWalk = false;
            CompleteTurn();
        }

        /// <summary>
        /// Finds the layered floor near the feet, searching from 0.5 above them. A floor more than
        /// 0.55 from the feet is ignored and the feet height is returned unchanged. Classic terrain
        /// returns the height function.
        /// </summary>
        public float SurfaceNear(float x, float feet)
        {
            if (LayeredModel == null) return heightAt(x);
            MM2LayeredTerrain.Support support;
            if (!LayeredModel.SupportBelow(x, feet + 0.5f, 0.01f, 0f, out support) || !(Mathf.Abs(support.Y - feet) <= 0.55f))
                return feet;
            return support.Y;
        }

        /// <summary>
        /// A proof tool: sweeps a segment, carves where it hits and starts an after-walk settle so
        /// the turn is not consumed. It returns false, changing nothing, unless proof mode is
        /// requested, the board is layered and Ready, and the carve removed at least one cell.
        /// </summary>
        internal bool LayeredDiagnosticCut(float ax, float ay, float bx, float by)
        {
            if (!MM2LayeredProof.Requested || LayeredModel == null || state != State.Ready) return false;
            MM2LayeredTerrain.Hit hit;
            if (!LayeredModel.Sweep(ax, ay, bx, by, 0.19411765f, out hit)) return false;
            if (LayeredModel.Carve(hit) == 0) return false;
            state = State.Settling;
            settlingAfterWalk = true;
            settleTime = layeredAccumulator = 0f;
            ActionVersion++;
            Status = "Support excavation / diagnostic capture";
            SyncSolidMesh();
            return true;
        }

        /// <summary>
        /// Switches to a layout-lab cell and restarts the duel there. Failures report a short code
        /// in LastLayoutTestError: online, cell or scene. A failed restart carries the exception
        /// message and puts back the lab mode and arena selection that were active before. It
        /// returns true only if the lab reports the requested option and cell as applied to the new
        /// match.
        /// </summary>
        public bool RestartLayoutTest(MM2LabOption option, string cell)
        {
            LastLayoutTestError = "";
            if (IsNetworkMatch || network != null) { LastLayoutTestError = "online"; return false; }
            string arena, unusedLayout;
            MM2TerrainKind terrain;
            if (!MM2LayoutLab.IsLabCell(cell) || !MM2ArenaSuiteProof.TrySplit(cell, out arena, out unusedLayout, out terrain))
            { LastLayoutTestError = "cell"; return false; }
            if (scene == null) { LastLayoutTestError = "scene"; return false; }
            MM2LabOption previousOption = MM2LayoutLab.Option;
            string previousCell = MM2LayoutLab.Cell;
            bool labWasEnabled = MM2LayoutLab.Enabled;
            string previousArena = scene.SelectedArenaId;
            MM2TerrainKind previousTerrain = scene.SelectedTerrain;
            MM2LayoutLab.Enter(option, cell);
            scene.SelectedArenaId = arena;
            scene.SelectedTerrain = terrain;
            PointerAimHeld = PointerAimArmed = false;
            try { StartDuel(LeftKind, RightKind); }
            catch (Exception e)
            {
                LastLayoutTestError = e.Message;
                if (labWasEnabled) MM2LayoutLab.Enter(previousOption, previousCell);
                else MM2LayoutLab.Exit();
                scene.SelectedArenaId = previousArena;
                scene.SelectedTerrain = previousTerrain;
                UnityEngine.Debug.LogWarning("MM2_LAYOUT_TEST switch failed: " + e.Message);
                return false;
            }
            UnityEngine.Debug.Log("MM2_LAYOUT_TEST switched " + MM2LayoutLab.Describe() + " seed=" + Seed +
                " wind=" + WindLevel + " match=" + MatchId);
            return MM2LayoutLab.ActiveForMatch && MM2LayoutLab.AppliedOption == option && MM2LayoutLab.AppliedCell == cell;
        }

        // === Online match ====================================================
        // Lockstep over the server's one committed order. Receives are queued
        // and consumed inside the fixed simulation steps, so a command is only
        // ever applied on top of the turn it was made for.

        private MM2OnlineSession network;
        /// <summary>
        /// True while commands from elsewhere are replayed. CanAct then needs only an open board,
        /// and the recording and sending hooks skip the replayed input.
        /// </summary>
        private bool networkReplay;
        private bool networkStarting;
        /// <summary>
        /// Set once on connection loss or desync. While it is set nothing more is queued, applied
        /// or sent, and NetworkAdvance stops the simulation.
        /// </summary>
        private bool networkFrozen;
        /// <summary>
        /// Remembers whether this duel set InputBlocked, so NetworkDetach clears only a block it
        /// placed itself.
        /// </summary>
        private bool networkBlockedInput;
        /// <summary>
        /// The TurnNumber at the last BeginVerifiedTurn. Local input and remote commands are held
        /// back until it equals TurnNumber, which for a remote turn means the previous turn's end
        /// snapshot was accepted.
        /// </summary>
        private int netVerifiedTurn;
        /// <summary>
        /// The side, unit and owner of the turn being verified, captured at its start. ApplyEnd and
        /// NetworkTurnCompleted need them after CompleteTurn has moved the cursor on.
        /// </summary>
        private int netTurnSide;
        private int netTurnUnit;
        private int netTurnOwner;
        private float netAccumulator;
        private float netAimClock;
        private float netMoveClock;
        /// <summary>
        /// The turn the batched netMoves belong to. A move from a later turn flushes the old batch
        /// first.
        /// </summary>
        private int netMoveTurn;
        /// <summary>
        /// A batch is sent once it reaches this many steps, even inside the move interval.
        /// </summary>
        public const int NetworkMaxBatchedMoves = 40;
        /// <summary>
        /// Aim changes are sent at most every 0.125 s, eight times a second, and pending moves are
        /// flushed after 0.1 s.
        /// </summary>
        public const float NetworkAimInterval = 0.125f;
        public const float NetworkMoveInterval = 0.1f;
        /// <summary>
        /// Received positions within this distance of the local position are left alone. Larger
        /// gaps snap the carrier and count as a correction.
        /// </summary>
        public const float NetworkPositionTolerance = 0.0005f;
        private readonly Queue<MM2OnlineWire> netInbox = new Queue<MM2OnlineWire>();
        private readonly List<float> netMoves = new List<float>();
        /// <summary>
        /// Starting at NaN makes the first change check always send, because NaN never compares
        /// equal.
        /// </summary>
        private float netSentAngle = float.NaN;
        private float netSentPower = float.NaN;
        private float netSentSpeed = float.NaN;
        public string NetworkEndReason { get; private set; } = "";

        public bool IsNetworkMatch { get { return network != null || friend != null; } }
        public int NetworkLocalSide { get { return network != null ? network.LocalSide : FriendLocalSide; } }
        public int NetworkCorrections { get; private set; }
        public int NetworkCommandsApplied { get; private set; }
        /// <summary>
        /// Online input needs all four conditions: the session is live and not frozen, this seat
        /// owns the active unit, and the turn is verified. Without a session the friend play
        /// decides.
        /// </summary>
        private bool NetworkInputAllowed
        {
            get
            {
                if (network == null) return FriendInputAllowed;
                return !networkFrozen && network.MatchLive && network.OwnerOfUnit(ActivePlayer) == network.LocalSeat &&
                    netVerifiedTurn == TurnNumber;
            }
        }
        public bool NetworkLocalTurn { get { return network != null && NetworkInputAllowed; } }
        public bool NetworkWaiting { get { return network != null && !networkFrozen && !IsFinished && !NetworkInputAllowed; } }

        /// <summary>
        /// Fails without side effects when the session is not ready, the scene is missing, or the
        /// crews or side are invalid. network is set before StartDuel, so IsNetworkMatch is already
        /// true while the arena loads: no arena substitution, and online handedness and first unit.
        /// networkStarting gets StartDuel past the restart guard. After a successful load the
        /// counters and queues are reset, the first turn is verified and the session is attached.
        /// </summary>
        public bool StartNetworkMatch(MM2OnlineSession session, out string error)
        {
            error = "";
            if (session == null || !session.MatchReady || !session.MatchLive) { error = "The online match is not ready."; return false; }
            if (scene == null) { error = "Call Initialize(scene) first."; return false; }
            if (!MM2OnlineSession.ValidCrew(session.CrewA) || !MM2OnlineSession.ValidCrew(session.CrewB))
            { error = "Invalid online crews."; return false; }
            if (session.LocalSide < 0 || session.LocalSide > 1) { error = "The online team is not assigned."; return false; }
            string preferredArena = scene.SelectedArenaId;
            MM2TerrainKind preferredTerrain = scene.SelectedTerrain;
            try
            {
                scene.SelectedArenaId = session.ArenaId;
                scene.SelectedTerrain = session.Terrain;
                SetSelectedCrews(session.CrewA, session.CrewB);
                ConfigureTeams(2, session.Players);
                SetSolo(false);
                Seed = session.Seed;
                network = session;
                networkStarting = true;
                StartDuel(session.CrewA[0], session.CrewB[0]);
            }
            catch (Exception e)
            {
                ResetOnlineView();
                network = null;
                scene.SelectedArenaId = preferredArena;
                scene.SelectedTerrain = preferredTerrain;
                error = "The online arena could not start: " + e.Message;
                return false;
            }
            finally { networkStarting = false; }
            networkFrozen = false;
            NetworkEndReason = "";
            NetworkCorrections = NetworkCommandsApplied = 0;
            netInbox.Clear();
            netMoves.Clear();
            netAccumulator = 0f;
            netAimClock = netMoveClock = 0f;
            netSentAngle = netSentPower = netSentSpeed = float.NaN;
            BeginVerifiedTurn();
            session.AttachDuel(this);
            return true;
        }

        private int NetworkFirstUnit { get { return network != null ? network.FirstUnit : FriendFirstUnit; } }

        /// <summary>
        /// Rematch on the same session: detaches, then runs the full start again, which reloads the
        /// arena with the session's arena and seed.
        /// </summary>
        internal bool NetworkRematchStart(out string error)
        {
            MM2OnlineSession session = network;
            if (session == null) { error = "No online match."; return false; }
            NetworkDetach();
            return StartNetworkMatch(session, out error);
        }

        /// <summary>
        /// Leaves online play. The view returns to unmirrored, the session is told, queued commands
        /// and unsent moves are dropped, and any input block this duel placed is lifted.
        /// </summary>
        internal void NetworkDetach()
        {
            ResetOnlineView();
            if (network != null) network.DetachDuel(this);
            network = null;
            networkFrozen = false;
            netInbox.Clear();
            netMoves.Clear();
            if (networkBlockedInput) { networkBlockedInput = false; InputBlocked = false; }
        }

        /// <summary>
        /// Only queues the message. NetworkPump applies it inside the simulation ticks, so it lands
        /// between steps on the turn it was made for.
        /// </summary>
        internal void NetworkReceive(MM2OnlineWire w)
        {
            if (network != null && !networkFrozen && w != null) netInbox.Enqueue(w);
        }

        /// <summary>
        /// Freezes the match once, keeping the first reason. Aiming is cancelled and input blocked.
        /// The status shows the reason unless the match had already finished.
        /// </summary>
        internal void NetworkConnectionLost(string message)
        {
            if (network == null || networkFrozen) return;
            networkFrozen = true;
            NetworkEndReason = message;
            PointerAimHeld = PointerAimArmed = false;
            if (!InputBlocked) { networkBlockedInput = true; InputBlocked = true; }
            if (!IsFinished) Status = message;
        }

        /// <summary>
        /// Sends a desync notice to the other game before freezing. The turn in the notice is at
        /// least 1.
        /// </summary>
        private void NetworkDesync(string what)
        {
            if (network == null || networkFrozen) return;
            network.SendAct("desync", Math.Max(1, TurnNumber), null, new[] { TurnNumber }, 0, 0, -1, -1);
            NetworkConnectionLost("Match stopped: the two games disagreed (" + what + "). No result was recorded.");
        }

        /// <summary>
        /// Marks the current turn as verified and records its side, unit and owner. It runs after
        /// the match starts, after this seat sends its end snapshot, and after a remote end
        /// snapshot is accepted. The status tells the local seat whether it is its turn.
        /// </summary>
        private void BeginVerifiedTurn()
        {
            netVerifiedTurn = TurnNumber;
            netTurnSide = ActiveSide;
            netTurnUnit = ActivePlayer;
            netTurnOwner = network.OwnerOfUnit(ActivePlayer);
            if (network != null && !networkFrozen && !IsFinished)
                Status = network.OwnerOfUnit(ActivePlayer) == network.LocalSeat
                    ? PlayerLabel(ActivePlayer) + ", your parcel is ready"
                    : "Waiting for the other player's delivery";
        }

        /// <summary>
        /// Returns false only when neither a friend match nor a session is attached, so Update runs
        /// the offline simulation. A friend match takes priority. The inbox is pumped before the
        /// ticks and after each one, so a command waiting on a state change applies on the first
        /// tick that reaches it. The guard allows 36 ticks while commands are queued, so a waiting
        /// backlog drains faster, and 14 otherwise. Local aim and moves are sent after the ticks.
        /// </summary>
        private bool NetworkAdvance(float dt)
        {
            if (FriendAdvance(dt)) return true;
            if (network == null) return false;
            if (networkFrozen) return true;
            if (!network.MatchLive)
            {
                NetworkConnectionLost(string.IsNullOrEmpty(network.Error) ? "Connection lost. The match can't continue." : network.Error);
                return true;
            }
            NetworkPump();
            netAccumulator += dt;
            int guard = netInbox.Count > 0 ? 36 : 14;
            while (netAccumulator >= Step && guard-- > 0 && !networkFrozen)
            {
                netAccumulator -= Step;
                AdvanceSimulation(Step);
                NetworkPump();
            }
            // The same eight-step backlog cap as FriendAdvance.
            if (netAccumulator > Step * 8f) netAccumulator = Step * 8f;
            NetworkSendLocal(dt);
            return true;
        }

        /// <summary>
        /// Adds the online guard on top of the friend one. The status shows the freeze reason, the
        /// finished notice, or the in-progress notice, and StartDuel returns without restarting.
        /// </summary>
        private bool NetworkBlocksRestart()
        {
            if (FriendBlocksRestart()) return true;
            if (network == null || networkStarting) return false;
            Status = networkFrozen ? NetworkEndReason
                : IsFinished ? "Online match over. Leave the room to return to the menu."
                : "Online match in progress. Leave the room to quit.";
            return true;
        }

        /// <summary>
        /// Feeds both modes with one walk step. Online, only the seat that owns the active unit
        /// batches, and only for input it made itself. A batch is flushed early when its turn
        /// changes, when it reaches 40 steps, or when the step left the Ready state, so the other
        /// game has the moves before any settle begins.
        /// </summary>
        private void NetworkRecordMove(float direction)
        {
            FriendRecordMove(direction);
            if (network == null || networkReplay || networkFrozen || network.OwnerOfUnit(ActivePlayer) != network.LocalSeat) return;
            if (netMoves.Count > 0 && netMoveTurn != TurnNumber) FlushMoves();
            netMoveTurn = TurnNumber;
            netMoves.Add(direction);
            if (netMoves.Count >= NetworkMaxBatchedMoves || state != State.Ready) FlushMoves();
        }

        /// <summary>
        /// Sends the shot after flushing the turn's moves, so the other game applies them first.
        /// The floats are aim, power, drag speed, launch origin, velocity and wind, followed by x,
        /// y and health per unit. The ints are the shooter, wind level, shot count after this shot,
        /// and the alive mask.
        /// </summary>
        private void NetworkFired()
        {
            FriendFired();
            if (network == null || networkReplay || networkFrozen) return;
            FlushMoves();
            List<int> floats = new List<int>(8 + UnitCount * 3)
            {
                MM2OnlineBits.Of(angles[shooter]),
                MM2OnlineBits.Of(powers[shooter]),
                MM2OnlineBits.Of(dragSpeeds[shooter]),
                MM2OnlineBits.Of(shotOrigin.x),
                MM2OnlineBits.Of(shotOrigin.y),
                MM2OnlineBits.Of(shotVelocity.x),
                MM2OnlineBits.Of(shotVelocity.y),
                MM2OnlineBits.Of(ShotWind),
            };
            AppendUnits(floats);
            network.SendAct("fire", TurnNumber, floats.ToArray(), new[] { shooter, WindLevel, ShotsFired, AliveMask() }, 0, 0, -1, -1);
        }

        /// <summary>
        /// Only the seat that owned the finished turn sends its end snapshot. The turn field is the
        /// turn that just ended, which is TurnNumber − 1 because CompleteTurn has already advanced,
        /// except for a finished match where it does not advance. The winner field is -2 while
        /// undecided or drawn. A non-owner does not verify the new turn here: it waits for
        /// ApplyEnd, and commands for that turn stay queued until then.
        /// </summary>
        private void NetworkTurnCompleted()
        {
            FriendTurnCompleted();
            if (network == null || networkReplay || networkFrozen) return;
            if (netTurnOwner != network.LocalSeat) return;
            FlushMoves();
            int turn = IsFinished ? TurnNumber : TurnNumber - 1;
            List<int> units = new List<int>(UnitCount * 3);
            AppendUnits(units);
            network.SendAct("end", turn, units.ToArray(),
                new[] { ActivePlayer, WindLevel, IsFinished && Winner >= 0 ? Winner : -2, AliveMask(), NetworkTerrainHash(), ShotsFired },
                TurnNumber, ActiveSide, IsFinished ? 1 : 0, netTurnUnit);
            BeginVerifiedTurn();
            if (IsFinished && network != null) network.ReportDone();
        }

        /// <summary>
        /// Runs once per frame on the local turn. Pending moves are flushed once 0.1 s has passed
        /// since the last flush. Aim is checked every 0.125 s and sent only when angle, power or
        /// drag speed changed since the last send.
        /// </summary>
        private void NetworkSendLocal(float dt)
        {
            if (networkFrozen || !NetworkInputAllowed || state != State.Ready) return;
            netMoveClock += dt;
            netAimClock += dt;
            if (netMoves.Count > 0 && netMoveClock >= NetworkMoveInterval) FlushMoves();
            if (netAimClock < NetworkAimInterval) return;
            netAimClock = 0f;
            int unit = ActivePlayer;
            if (angles[unit] == netSentAngle && powers[unit] == netSentPower && dragSpeeds[unit] == netSentSpeed) return;
            netSentAngle = angles[unit];
            netSentPower = powers[unit];
            netSentSpeed = dragSpeeds[unit];
            network.SendAct("aim", TurnNumber,
                new[] { MM2OnlineBits.Of(netSentAngle), MM2OnlineBits.Of(netSentPower), MM2OnlineBits.Of(netSentSpeed) },
                new[] { unit }, 0, 0, -1, -1);
        }

        /// <summary>
        /// Sends the batch as the step directions followed by the carrier's x, y and remaining
        /// budget. The ints are the unit and the step count. The clock restarts even when nothing
        /// was pending.
        /// </summary>
        private void FlushMoves()
        {
            netMoveClock = 0f;
            if (netMoves.Count == 0 || network == null) return;
            int[] floats = new int[netMoves.Count + 3];
            for (int i = 0; i < netMoves.Count; i++) floats[i] = MM2OnlineBits.Of(netMoves[i]);
            Vector3 pos = CarrierPosition(ActivePlayer);
            floats[netMoves.Count] = MM2OnlineBits.Of(pos.x);
            floats[netMoves.Count + 1] = MM2OnlineBits.Of(pos.y);
            floats[netMoves.Count + 2] = MM2OnlineBits.Of(MovesRemaining);
            network.SendAct("move", netMoveTurn, floats, new[] { ActivePlayer, netMoves.Count }, 0, 0, -1, -1);
            netMoves.Clear();
        }

        /// <summary>
        /// Applies queued commands in order. A command that is not yet applicable stays at the
        /// front, which also holds back everything behind it. Rejected commands are removed but not
        /// counted.
        /// </summary>
        private void NetworkPump()
        {
            while (netInbox.Count > 0 && !networkFrozen)
            {
                int result = NetworkApply(netInbox.Peek());
                if (result == 0) return;
                netInbox.Dequeue();
                if (result > 0) NetworkCommandsApplied++;
            }
        }

        /// <summary>1 applied, 0 not yet (keep queued), -1 rejected.</summary>
        private int NetworkApply(MM2OnlineWire w)
        {
            if (w.t == "turn")
            {
                // A turn notice for a turn this game has not reached or verified yet stays queued.
                // One for an earlier turn fails the comparison below and stops the match.
                if (w.turn > TurnNumber || netVerifiedTurn < w.turn) return 0;
                if (w.turn != TurnNumber || w.unit != ActivePlayer || w.side != ActiveSide ||
                    w.owner != network.OwnerOfUnit(ActivePlayer) || w.aliveMask != AliveMask() ||
                    w.phase != (IsFinished ? "over" : "match"))
                {
                    NetworkDesync("server turn cursor");
                    return -1;
                }
                return 1;
            }
            if (w.from != network.OwnerOfUnit(w.unit) || w.from == network.LocalSeat)
            {
                NetworkDesync("command from the wrong seat");
                return -1;
            }
            if (w.k == "desync")
            {
                NetworkConnectionLost("Match stopped: the other player's game disagreed with this one. No result was recorded.");
                return -1;
            }
            int[] floats = w.f ?? new int[0];
            int[] ints = w.i ?? new int[0];
            if (w.k == "end") return ApplyEnd(w, floats, ints);
            if (w.turn < TurnNumber || IsFinished)
            {
                NetworkDesync("stale " + w.k + " for turn " + w.turn);
                return -1;
            }
            // Commands for a later turn, or arriving mid-settle, wait until this game catches up.
            if (w.turn > TurnNumber || state != State.Ready || netVerifiedTurn != TurnNumber) return 0;
            if (w.unit != ActivePlayer || ints.Length < 1 || ints[0] != ActivePlayer)
            {
                NetworkDesync(w.k + " for the wrong carrier");
                return -1;
            }
            switch (w.k)
            {
                case "aim":
                    if (floats.Length != 3) { NetworkDesync("bad aim"); return -1; }
                    angles[ActivePlayer] = MM2OnlineBits.To(floats[0]);
                    powers[ActivePlayer] = MM2OnlineBits.To(floats[1]);
                    dragSpeeds[ActivePlayer] = MM2OnlineBits.To(floats[2]);
                    return 1;
                case "move":
                    return ApplyMove(floats, ints);
                case "fire":
                    return ApplyFire(floats, ints);
                default:
                    NetworkDesync("unknown command " + w.k);
                    return -1;
            }
        }

        /// <summary>
        /// Replays each step while the duel is Ready. If the result is further than the tolerance
        /// from the sender's position, the carrier is snapped there. The sender's remaining budget
        /// is always adopted. The count must be at least 1, and the float array must hold the count
        /// plus 3.
        /// </summary>
        private int ApplyMove(int[] floats, int[] ints)
        {
            int count = ints.Length > 1 ? ints[1] : -1;
            if (count < 1 || floats.Length != count + 3) { NetworkDesync("bad move"); return -1; }
            networkReplay = true;
            try
            {
                for (int i = 0; i < count && state == State.Ready; i++) MoveActive(MM2OnlineBits.To(floats[i]));
            }
            finally { networkReplay = false; }
            Vector3 pos = CarrierPosition(ActivePlayer);
            float x = MM2OnlineBits.To(floats[count]);
            float y = MM2OnlineBits.To(floats[count + 1]);
            if (Mathf.Abs(pos.x - x) > NetworkPositionTolerance || Mathf.Abs(pos.y - y) > NetworkPositionTolerance)
            {
                PlaceUnit(ActivePlayer, x, y);
                NetworkCorrections++;
            }
            MovesRemaining = MM2OnlineBits.To(floats[count + 2]);
            return 1;
        }

        /// <summary>
        /// The shot's wind level must match this turn's level, and its wind float must equal Wind
        /// exactly. Unit positions and health are then reconciled before the shot. The shot is
        /// fired locally for its bookkeeping and visuals, and the launch is then replaced with the
        /// sender's. The shot count is checked after Fire's increment, so both games must agree on
        /// the count including this shot.
        /// </summary>
        private int ApplyFire(int[] floats, int[] ints)
        {
            if (floats.Length != 8 + UnitCount * 3 || ints.Length != 4) { NetworkDesync("bad fire"); return -1; }
            if (ints[1] != WindLevel || MM2OnlineBits.To(floats[7]) != Wind)
            {
                NetworkDesync("shot wind differs from match rules");
                return -1;
            }
            if (!ApplyUnits(floats, 8, ints[3], "pre-shot")) return -1;
            int unit = ActivePlayer;
            angles[unit] = MM2OnlineBits.To(floats[0]);
            powers[unit] = MM2OnlineBits.To(floats[1]);
            dragSpeeds[unit] = MM2OnlineBits.To(floats[2]);
            InputOwner = ActiveOwner;
            networkReplay = true;
            bool fired;
            try { fired = Fire(); }
            finally { networkReplay = false; }
            if (!fired) { NetworkDesync("shot refused"); return -1; }
            shotOrigin = new Vector2(MM2OnlineBits.To(floats[3]), MM2OnlineBits.To(floats[4]));
            shotVelocity = LastLaunchVelocity = new Vector2(MM2OnlineBits.To(floats[5]), MM2OnlineBits.To(floats[6]));
            ShotWind = MM2OnlineBits.To(floats[7]);
            if (shot != null)
                shot.SetPose(new Vector3(shotOrigin.x, shotOrigin.y, 0f), new Vector3(shotVelocity.x, shotVelocity.y, 0f));
            if (ShotsFired != ints[2]) { NetworkDesync("shot count"); return -1; }
            return 1;
        }

        /// <summary>
        /// Verifies the other seat's end-of-turn snapshot once this game reaches the same point.
        /// For an over snapshot it waits until this game finishes, and a game already Ready on a
        /// later turn is a desync. Otherwise it waits until this game is Ready on the next turn,
        /// and being past that turn or finished is a desync. It then reconciles units and requires
        /// the next unit, wind, result, shot count and terrain hash to match.
        /// </summary>
        private int ApplyEnd(MM2OnlineWire w, int[] floats, int[] ints)
        {
            if (floats.Length != UnitCount * 3 || ints.Length != 6) { NetworkDesync("bad snapshot"); return -1; }
            // The snapshot must come from the owner of the turn being verified, must not be this
            // seat's own, and must name that turn and its unit.
            if (netTurnOwner == network.LocalSeat || w.unit != netTurnUnit || w.from != netTurnOwner || w.turn != netVerifiedTurn)
            {
                NetworkDesync("snapshot for the wrong turn owner");
                return -1;
            }
            bool over = w.over == 1;
            if (over)
            {
                if (!IsFinished)
                {
                    if (state == State.Ready && TurnNumber > w.turn) { NetworkDesync("match end"); return -1; }
                    return 0;
                }
            }
            else
            {
                if (IsFinished) { NetworkDesync("we finished, they did not"); return -1; }
                if (state != State.Ready || TurnNumber < w.next) return 0;
                if (TurnNumber > w.next) { NetworkDesync("turn order"); return -1; }
            }
            if (!ApplyUnits(floats, 0, ints[3], "end of turn")) return -1;
            if (ActivePlayer != ints[0]) { NetworkDesync("next carrier"); return -1; }
            if (WindLevel != ints[1]) { NetworkDesync("wind"); return -1; }
            if ((IsFinished && Winner >= 0 ? Winner : -2) != ints[2]) { NetworkDesync("result"); return -1; }
            if (ShotsFired != ints[5]) { NetworkDesync("shot count"); return -1; }
            if (NetworkTerrainHash() != ints[4]) { NetworkDesync("terrain"); return -1; }
            BeginVerifiedTurn();
            if (over) network.ReportDone();
            return 1;
        }

        /// <summary>
        /// Appends x, y and health for every unit, dead ones included, so receivers can index the
        /// values by unit.
        /// </summary>
        private void AppendUnits(List<int> floats)
        {
            for (int u = 0; u < UnitCount; u++)
            {
                Vector3 pos = CarrierPosition(u);
                floats.Add(MM2OnlineBits.Of(pos.x));
                floats.Add(MM2OnlineBits.Of(pos.y));
                floats.Add(MM2OnlineBits.Of(hp[u]));
            }
        }

        /// <summary>
        /// Bit u is set when unit u is alive. The eight unit slots fit in the low byte.
        /// </summary>
        private int AliveMask()
        {
            int mask = 0;
            for (int u = 0; u < UnitCount; u++) if (Living(u)) mask |= 1 << u;
            return mask;
        }

        /// <summary>
        /// Reconciles positions and health from values laid out as three per unit starting at
        /// offset. A unit alive remotely but dead here is a desync. A unit dead remotely but alive
        /// here is knocked out locally and counted as a correction. For example, mask 0b1011 marks
        /// unit 2 dead. Positions beyond the tolerance are snapped, and health differing by more
        /// than 0.0001 is adopted.
        /// </summary>
        private bool ApplyUnits(int[] floats, int offset, int aliveMask, string stage)
        {
            for (int u = 0; u < UnitCount; u++)
            {
                bool alive = (aliveMask >> u & 1) != 0;
                if (alive && !Living(u)) { NetworkDesync(stage + " knockout"); return false; }
                if (!alive && Living(u))
                {
                    hp[u] = 0f;
                    teams.KnockOut(u);
                    ActionVersion++;
                    NetworkCorrections++;
                }
                if (!Living(u)) continue;
                float x = MM2OnlineBits.To(floats[offset + u * 3]);
                float y = MM2OnlineBits.To(floats[offset + u * 3 + 1]);
                float health = MM2OnlineBits.To(floats[offset + u * 3 + 2]);
                if (!MM2Ballistics.Finite(x) || !MM2Ballistics.Finite(y) || !MM2Ballistics.Finite(health))
                {
                    NetworkDesync(stage + " values");
                    return false;
                }
                Vector3 pos = CarrierPosition(u);
                if (Mathf.Abs(pos.x - x) > NetworkPositionTolerance || Mathf.Abs(pos.y - y) > NetworkPositionTolerance)
                {
                    PlaceUnit(u, x, y);
                    NetworkCorrections++;
                }
                if (Mathf.Abs(hp[u] - health) > 0.0001f)
                {
                    hp[u] = health;
                    NetworkCorrections++;
                }
            }
            return true;
        }

        /// <summary>
        /// Teleports a unit and clears its layered and classic fall velocity, then turns everyone
        /// to face each other again.
        /// </summary>
        private void PlaceUnit(int u, float x, float y)
        {
            if (carriers[u] != null) carriers[u].transform.position = new Vector3(x, y, 0f);
            if (layeredBodies != null && u < layeredBodies.Length)
            {
                layeredBodies[u].X = x;
                layeredBodies[u].Y = y;
                layeredBodies[u].Velocity = 0f;
            }
            supportVelocity[u] = 0f;
            FaceEachOther();
        }

        /// <summary>Hash of every SOLID cell, updated as terrain falls away.</summary>
        private int NetworkTerrainHash()
        {
            uint hash = 2166136261u;
            MM2LayeredTerrain model = LayeredModel;
            if (model != null)
            {
                int cols = model.Columns, rows = model.Rows;
                for (int r = 0; r < rows; r++)
                    for (int x = 0; x < cols; x++)
                        if (model.Occupied(x, r))
                            hash = (hash ^ (uint)(r * cols + x)) * 16777619u;
                hash = (hash ^ (uint)model.FallingCount) * 16777619u; // a falling cell is still rubble, not a hole
            }
            else if (heightAt != null)
                for (int c = 0; c <= 384; c++) hash = (hash ^ (uint)MM2OnlineBits.Of(heightAt(c * 0.125f))) * 16777619u;
            return (int)hash;
        }

        // === Crews ===========================================================

        private CarrierKind[][] selectedCrews;

        public bool HasSelectedCrews { get { return selectedCrews != null; } }
        /// <summary>
        /// Returns a copy, so callers cannot edit the stored crew. It returns null when no crew has
        /// been chosen.
        /// </summary>
        public CarrierKind[] SelectedCrew(int side)
        {
            if (side < 0 || side > 1) throw new ArgumentOutOfRangeException("side");
            return selectedCrews == null ? null : (CarrierKind[])selectedCrews[side].Clone();
        }
        /// <summary>
        /// Both crews are validated before either is stored, and they are copied, so a bad call
        /// leaves the previous selection in place.
        /// </summary>
        public void SetSelectedCrews(CarrierKind[] teamA, CarrierKind[] teamB)
        {
            ValidateCrew(teamA, "teamA"); ValidateCrew(teamB, "teamB");
            selectedCrews = new[] { (CarrierKind[])teamA.Clone(), (CarrierKind[])teamB.Clone() };
        }
        /// <summary>
        /// After clearing, StartDuel falls back to the default pairings built from the leaders.
        /// </summary>
        public void ClearSelectedCrews() { selectedCrews = null; }
        /// <summary>
        /// A crew is exactly two available carriers with no repeats.
        /// </summary>
        private static void ValidateCrew(CarrierKind[] crew, string name)
        {
            if (crew == null || crew.Length != 2)
                throw new ArgumentException("A crew is exactly " + 2 + " carriers.", name);
            for (int i = 0; i < crew.Length; i++)
            {
                if (!MM2Roster.Available(crew[i]))
                    throw new ArgumentOutOfRangeException(name, "Carrier is not in the available approved cast.");
                for (int j = 0; j < i; j++) if (crew[j] == crew[i])
                    throw new ArgumentException("A crew cannot repeat a carrier.", name);
            }
        }

        /// <summary>
        /// Builds the unit roster in team order: side A's two carriers, then side B's. With no
        /// selected crews, each leader is paired with a fixed partner, or a different one when the
        /// leader is that partner. With crews selected, the leaders are only checked for
        /// availability and the crews decide.
        /// </summary>
        private CarrierKind[] ResolveRoster(CarrierKind left, CarrierKind right)
        {
            if (!MM2Roster.Available(left) || !MM2Roster.Available(right))
                throw new ArgumentOutOfRangeException("Unavailable carrier leader.");
            CarrierKind[] a = selectedCrews == null
                ? new[] { left, left == CarrierKind.Tuck ? CarrierKind.Post : CarrierKind.Tuck }
                : selectedCrews[0];
            CarrierKind[] b = selectedCrews == null
                ? new[] { right, right == CarrierKind.Zip ? CarrierKind.Post : CarrierKind.Zip }
                : selectedCrews[1];
            ValidateCrew(a, "teamA"); ValidateCrew(b, "teamB");
            return new[] { a[0], a[1], b[0], b[1] };
        }

        /// <summary>The selected crew for this unit's side (its slot on the team
        /// list), or the legacy leader when no crew was ever chosen.</summary>
        private CarrierKind RosterKind(int unit, CarrierKind legacy)
        {
            if (selectedCrews == null) return legacy;
            int side = SideOf(unit), slot = 0;
            for (int i = 0; i < unit; i++) if (SideOf(i) == side) slot++;
            CarrierKind[] team = selectedCrews[side];
            return slot < team.Length ? team[slot] : legacy;
        }

        // === Presentation ====================================================

        private bool presentationShot;
        private MM2Impact presentationImpact;
        private MM2ShotVisual presentationTrail;

        /// <summary>
        /// The offline simulation stops while the menu is open, because AdvanceSimulation returns
        /// early.
        /// </summary>
        public bool OfflinePresentationPaused { get { return !IsNetworkMatch && MenuOpen; } }
        /// <summary>
        /// The unit the presentation follows. During an offline shot's flight or settle it is the
        /// shooter. Otherwise it is the walker settling after a walk, falling back to the unit that
        /// may act now, or -1.
        /// </summary>
        public int PresentationUnit
        {
            get
            {
                return !IsNetworkMatch && presentationShot && !MenuOpen &&
                    (state == State.Flight || state == State.Settling) ? shooter : WalkSettlingUnit >= 0 ? WalkSettlingUnit : ActionableUnit;
            }
        }
        /// <summary>
        /// The active unit while it settles after a walk with no shot presentation running,
        /// provided the match is undecided and the unit is alive with a visible carrier. Otherwise
        /// -1.
        /// </summary>
        internal int WalkSettlingUnit
        {
            get
            {
                int unit = ActivePlayer;
                if (!isActiveAndEnabled || MenuOpen || presentationShot || !settlingAfterWalk || state != State.Settling ||
                    teams == null || teams.Winner != -1 || TurnNumber <= 0 || unit < 0 || unit >= UnitCount || !Living(unit) || Health(unit) <= 0f)
                    return -1;
                GameObject root = carriers[unit];
                return root != null && root.activeInHierarchy ? unit : -1;
            }
        }
        public int PresentationDebrisCount
        { get { return scene != null && scene.Suite != null ? scene.Suite.ActiveDebris : 0; } }
        public bool ImpactPresentationActive
        { get { return presentationImpact != null && presentationImpact.PresentationActive; } }
        /// <summary>
        /// True while anything from the current shot is still on screen: the flight, impact, trail,
        /// suite debris, destruction effects or damage animations. Offline, FinishSupportTurn waits
        /// for it to clear before passing the turn.
        /// </summary>
        public bool ShotPresentationPending
        {
            get
            {
                if (!presentationShot) return false;
                if (state == State.Flight || ImpactPresentationActive ||
                    (presentationTrail != null && presentationTrail.PresentationActive) ||
                    PresentationDebrisCount > 0 ||
                    (scene != null && scene.Destruction != null && scene.Destruction.PresentationActive)) return true;
                return DamagePresentationPending();
            }
        }
        /// <summary>
        /// True while any carrier still on screen is playing damage, or has been knocked out
        /// without reaching its held powered-down pose. A carrier whose head point is below the
        /// bottom of the camera's pixel rect is skipped, so a unit that fell off screen cannot hold
        /// up the turn.
        /// </summary>
        private bool DamagePresentationPending()
        {
            for (int u = 0; u < UnitCount; u++)
            {
                GameObject root = carriers[u];
                if (root == null || !root.activeInHierarchy) continue;
                MM2CarrierMotion motion = root.GetComponent<MM2CarrierMotion>();
                MM2CarrierReadability visual = root.GetComponent<MM2CarrierReadability>();
                float drop = motion != null ? motion.EndingCosmeticDrop : visual != null ? visual.CosmeticDrop : 0f;
                Vector3 carrier = root.transform.position + Vector3.up * (MM2Roster.Height(kinds[u]) * MM2CameraFraming.CarrierHeightScale - drop);
                if (ArenaCamera != null && ArenaCamera.WorldToScreenPoint(carrier).y < ArenaCamera.pixelRect.yMin) continue;
                if (motion != null && motion.isActiveAndEnabled &&
                    (motion.DamagePresentationActive || hp[u] <= 0f && !motion.EndingHeld)) return true;
                if (visual != null && visual.isActiveAndEnabled &&
                    (visual.DamagePresentationActive || hp[u] <= 0f &&
                     (!visual.PoweredDown || visual.PowerDownWeight < 1f ||
                      (visual.RigidFallback && !visual.RigidHeld)))) return true;
            }
            return false;
        }

        // === Support =========================================================

        private readonly float[] supportVelocity = new float[8];
        /// <summary>
        /// The last elimination message. WithSupportNotice appends it to later statuses until
        /// ResetSupport clears it at the next match.
        /// </summary>
        private string supportNotice = "";

        private void ResetSupport()
        {
            Array.Clear(supportVelocity, 0, supportVelocity.Length);
            supportNotice = "";
            Array.Clear(rockCharged, 0, rockCharged.Length); rockShot = -1;
        }
        private string WithSupportNotice(string message)
        {
            return supportNotice.Length == 0 ? message : message + " · " + supportNotice;
        }
        /// <summary>
        /// Does nothing for a unit already out, so one unit cannot be eliminated twice or overwrite
        /// the notice twice.
        /// </summary>
        private void EliminateUnsupported(int unit, string reason)
        {
            if (!Living(unit)) return;
            hp[unit] = 0f; teams.KnockOut(unit); ActionVersion++;
            supportNotice = kinds[unit] + " / " + SideLabel(SideOf(unit)) + " " + reason;
            Status = WithSupportNotice("Route lost");
        }
        /// <summary>
        /// Layered terrain is settled when nothing is falling and every living body is grounded.
        /// Classic terrain is settled when every living carrier is motionless and within 0.001 of
        /// the surface.
        /// </summary>
        private bool SupportSettled()
        {
            if (LayeredModel != null)
            {
                if (LayeredModel.FallingCount != 0) return false;
                for (int u = 0; u < UnitCount; u++) if (Living(u) && !layeredBodies[u].Grounded) return false;
                return true;
            }
            for (int u = 0; u < UnitCount; u++)
                if (Living(u) && (supportVelocity[u] != 0f || Mathf.Abs(CarrierPosition(u).y - heightAt(CarrierPosition(u).x)) > 0.001f))
                    return false;
            return true;
        }
        /// <summary>
        /// Layered arenas delegate to the world stepper. Classic arenas apply gravity per living
        /// carrier. A position that is not finite, outside x 0–48, or above 32 eliminates the unit,
        /// as does falling below -10 or being buried more than 0.3 under the surface. A fall uses y
        /// += v·dt − 4.9·dt² and then v −= 9.8·dt, and lands when it crosses the surface. From rest
        /// at dt = 1/120 the first tick drops about 0.00034.
        /// </summary>
        private void UpdateSupport(float dt)
        {
            if (LayeredModel != null) { StepLayeredSupport(dt); }
            else
            for (int u = 0; u < UnitCount; u++)
            {
                if (!Living(u)) continue;
                Vector3 p = CarrierPosition(u);
                if (!MM2Ballistics.Finite(p.x) || !MM2Ballistics.Finite(p.y) || p.x < 0f || p.x > 48f || p.y > 32f)
                { EliminateUnsupported(u, "lost the route (invalid position)"); continue; }
                float support = heightAt(p.x);
                if (!MM2Ballistics.Finite(support)) { EliminateUnsupported(u, "lost the route (invalid support)"); continue; }
                if (p.y < -10f) { EliminateUnsupported(u, "fell out of the route"); continue; }
                if (support > p.y + 0.3f) { EliminateUnsupported(u, "caught in terrain"); continue; }
                if (p.y <= support + 0.001f && support <= p.y + 0.001f) { supportVelocity[u] = 0f; continue; }
                float nextY = p.y + supportVelocity[u] * dt - 4.9f * dt * dt;
                supportVelocity[u] -= 9.8f * dt;
                if (p.y >= support - 0.001f && nextY <= support) { nextY = support; supportVelocity[u] = 0f; }
                carriers[u].transform.position = new Vector3(p.x, nextY, p.z);
            }
            SyncSolidMesh();
            // A Ready turn becomes a settle when the board is still moving, the active unit died,
            // or the match was decided. FinishSupportTurn then either hands control back or
            // completes the turn.
            if (state == State.Ready && (!SupportSettled() || !Living(ActivePlayer) || teams.Winner != -1))
            {
                state = State.Settling; settlingAfterWalk = true; settleTime = 0f;
                PointerAimHeld = PointerAimArmed = false; ActionVersion++;
                Status = WithSupportNotice("Finding the next floor");
            }
        }

        // === Match state =====================================================

        public int ActivePlayer { get; private set; }
        public int TurnNumber { get; private set; }
        public bool IsFlying { get { return state == State.Flight; } }
        public bool IsFinished { get { return state == State.Finished; } }
        public float AimDegrees { get { return angles[ActivePlayer]; } }
        public float Power { get { return powers[ActivePlayer]; } }
        public int ShotsFired { get; private set; }
        public int ImpactsResolved { get; private set; }
        public Vector2 LastImpact { get; private set; }
        public string Phase { get { return state.ToString(); } }
        public float MovesRemaining { get; private set; }
        public int WindLevel { get; private set; }
        public float Wind { get { return MM2SolarWind.Acceleration(WindLevel); } }
        public float ShotWind { get; private set; }
        public int ShotWindTurn { get; private set; }
        /// <summary>
        /// Accepts levels from -4 to 4, and only while Ready. CompleteTurn replaces the level with
        /// the seeded one at the next turn.
        /// </summary>
        public bool SetWindLevel(int level)
        {
            if (state != State.Ready || level < -4 || level > 4) return false;
            if (WindLevel != level) { WindLevel = level; ActionVersion++; }
            return true;
        }
        /// <summary>A new match can never reuse a firing's impact identity.</summary>
        public int MatchId { get; private set; }
        /// <summary>Increments whenever the current turn's complete action set changes.</summary>
        public int ActionVersion { get; private set; }
        /// <summary>
        /// -1 means no winner yet or a draw. IsFinished tells the two apart.
        /// </summary>
        public int Winner { get; private set; } = -1;
        /// <summary>
        /// Fixes the wind for every turn and seeds the impact effects, so games with the same seed
        /// see the same wind.
        /// </summary>
        public int Seed { get; private set; } = 20261101;
        public string Status { get; private set; } = "Preparing the route";
        public bool Solo { get; private set; }
        public bool PreferHumanOnRight { get; set; }
        public bool HumanOnRight { get; private set; }
        /// <summary>
        /// Units without a human owner report a negative owner.
        /// </summary>
        public bool IsComputerTurn { get { return teams.Owner(ActivePlayer) < 0; } }
        public int TeamSize { get { return teams.Size; } }
        public int UnitCount { get { return teams.Count; } }
        public int HumanCount { get { return teams.Humans; } }
        public int ActiveSide { get { return teams.Side(ActivePlayer); } }
        public int ActiveOwner { get { return teams.Owner(ActivePlayer); } }
        public int SideOf(int unit) { return teams.Side(unit); }
        public int OwnerOf(int unit) { return teams.Owner(unit); }
        public bool Living(int unit) { return teams.Alive(unit); }
        /// <summary>
        /// A dead target is never affected. Otherwise the team rule decides, for example whether
        /// teammates can be hit.
        /// </summary>
        public bool CanShotAffect(int firingUnit, int targetUnit)
        { return Living(targetUnit) && MM2TeamInteraction.ShotAffects(firingUnit, targetUnit, TeamSize); }
        public int LivingOnSide(int side) { return teams.Living(side); }
        public int InputOwner { get; private set; }
        private MM2Teams teams = new MM2Teams(2, 2);
        private int configuredSize = 2, configuredHumans = 2;
        public float[] SpawnXs { get; private set; } = new float[0];
        /// <summary>
        /// The team size is always set to 2. Only the human count passes through
        /// MM2PublicMatch.Humans, and both take effect at the next StartDuel.
        /// </summary>
        public void ConfigureTeams(int size, int humans)
        { configuredSize = 2; configuredHumans = MM2PublicMatch.Humans(humans); }
        public string SideLabel(int side)
        {
            // With two carriers per side the label is Team A or B. Single-carrier labels depend on
            // solo play.
            if (TeamSize != 1) return "Team " + (side == 0 ? "A" : "B");
            return Solo ? (side == 0 ? "You" : "Computer") : "Player " + (side + 1);
        }
        public CarrierKind KindOf(int unit) { ValidatePlayer(unit); return kinds[unit]; }
        /// <summary>
        /// Returns the closest living unit on another side by squared distance, or -1 when none is
        /// left.
        /// </summary>
        public int NearestOpponent(int unit)
        {
            ValidatePlayer(unit); int best = -1; float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < UnitCount; i++) if (SideOf(i) != SideOf(unit) && Living(i))
            { float distance = (CarrierPosition(i) - CarrierPosition(unit)).sqrMagnitude; if (distance < bestDistance) { best = i; bestDistance = distance; } }
            return best;
        }

        // === UI-owned gates ==================================================

        private bool menuOpen;
        private bool inputBlocked;
        private bool computerInput;

        public bool MenuOpen
        {
            get { return menuOpen; }
            // Changing the menu state reapplies the mirrored view, because the menu is always
            // drawn unmirrored.
            set { if (menuOpen != value) { menuOpen = value; ActionVersion++; RefreshHandedViewVisibility(); } }
        }
        public bool InputBlocked
        {
            get { return inputBlocked; }
            set { if (inputBlocked != value) { inputBlocked = value; ActionVersion++; } }
        }
        /// <summary>
        /// The gate for local play: menu closed, input not blocked, and the duel Ready.
        /// </summary>
        internal bool TurnReady { get { return !MenuOpen && !InputBlocked && state == State.Ready; } }

        /// <summary>Exact live carrier whose current turn may be presented,
        /// evaluated immediately at the moment of use.</summary>
        public int ActionableUnit
        {
            get
            {
                int unit = ActivePlayer;
                if (!isActiveAndEnabled || !TurnReady || TurnNumber <= 0 || unit < 0 || unit >= UnitCount ||
                    !Living(unit) || Health(unit) <= 0f) return -1;
                GameObject root = carriers[unit];
                return root != null && root.activeInHierarchy ? unit : -1;
            }
        }
        /// <summary>
        /// During a replay only the menu, the Ready state and a living active unit matter. Local
        /// input also needs TurnReady, and then either a ComputerAction in progress on a computer
        /// turn, or the matching human input owner with online permission.
        /// </summary>
        public bool CanAct
        {
            get
            {
                return ((networkReplay ? (!MenuOpen && state == State.Ready) : TurnReady) && Living(ActivePlayer)) &&
                    (networkReplay || (IsComputerTurn ? computerInput :
                                       InputOwner == ActiveOwner && NetworkInputAllowed));
            }
        }
        public int GuideTraces { get; private set; }
        public string PlayerLabel(int player)
        {
            ValidatePlayer(player);
            if (TeamSize == 1) return SideLabel(SideOf(player));
            // For example, unit 1 owned by owner 0 with two per side reads "Team A / P1 · 2".
            return SideLabel(SideOf(player)) + (OwnerOf(player) < 0 ? " / CPU" : " / P" + (OwnerOf(player) + 1)) + " · " + (player % TeamSize + 1);
        }

        /// <summary>Selects which local human owns gameplay input. Selection is
        /// refused while a pointer gesture is held.</summary>
        public bool SelectInputOwner(int owner)
        {
            if (owner < 0 || owner >= HumanCount || PointerAimHeld || state != State.Ready) return false;
            InputOwner = owner; ActionVersion++; return true;
        }
        /// <summary>
        /// Changes the human count used by the next StartDuel: one for solo, two otherwise.
        /// </summary>
        public void SetSolo(bool value)
        {
            if (Solo == value) return;
            Solo = value;
            configuredHumans = value ? 1 : 2;
            ActionVersion++;
        }
        /// <summary>Runs one computer action only while the exact turn it was
        /// planned for is still live.</summary>
        internal bool ComputerAction(int match, int turn, int version, Action action)
        {
            if (!isActiveAndEnabled || !IsComputerTurn || !TurnReady ||
                MatchId != match || TurnNumber != turn || ActionVersion != version) return false;
            computerInput = true; try { action(); return true; } finally { computerInput = false; }
        }
        public MM2LayoutKind Layout { get { return scene != null && scene.Terrain != null ? scene.Terrain.Layout : MM2LayoutKind.Default; } }
        public CarrierKind LeftKind { get; private set; }
        public CarrierKind RightKind { get; private set; } = CarrierKind.Cargo;
        public Camera ArenaCamera { get { return scene != null ? scene.SceneCamera : null; } }
        public static float HitRadius { get { return MM2BodyGeometry.Radius; } }
        /// <summary>
        /// -1 when the active carrier aims by angle and power. Otherwise the drag speed as a
        /// fraction of MaxLaunchSpeed.
        /// </summary>
        public float DragStrength { get { float drag = dragSpeeds[ActivePlayer]; return drag < 0f ? -1f : drag / MaxLaunchSpeed; } }
        public Vector2 LaunchVelocity
        { get { float drag = dragSpeeds[ActivePlayer]; return drag < 0f ? MM2Ballistics.Launch(AimDegrees, Power, Facing(ActivePlayer)) : MM2Ballistics.Direction(AimDegrees, Facing(ActivePlayer)) * drag; } }
        public Vector2 LastLaunchVelocity { get; private set; }
        public Vector2 GuideVelocity { get { return guideVelocity; } }
        /// <summary>Internal because other UI may own unrelated pointers while
        /// the match is flying.</summary>
        public bool PointerAimHeld { get; internal set; }
        internal bool RemoteOwnsInput { get; set; }
        public bool PointerAimArmed { get; internal set; }

        /// <summary>
        /// Walking distance per turn, in world units. Every turn start restores it.
        /// </summary>
        public const float WalkBudget = 3f;
        public const float MaxLaunchSpeed = 23f;
        private MM2Scene scene;
        private MM2DragLaunch dragInput;
        private Func<float, float> heightAt;
        private State state;
        /// <summary>
        /// Per-unit arrays are sized for eight units and indexed by unit number.
        /// </summary>
        private readonly float[] hp = new float[8];
        private readonly float[] angles = new float[8];
        private readonly float[] powers = new float[8];
        private readonly CarrierKind[] kinds = new CarrierKind[8];
        private readonly float[] dragSpeeds = new float[8];
        private readonly GameObject[] carriers = new GameObject[8];
        /// <summary>
        /// One trail colour per side, indexed by SideOf.
        /// </summary>
        private static readonly Color[] Accents = { new Color(0.4f, 0.85f, 0.81f), new Color(1f, 0.46f, 0.24f) };

        public float Health(int player) { ValidatePlayer(player); return hp[player]; }
        public GameObject CarrierObject(int player) { ValidatePlayer(player); return carriers[player]; }
        /// <summary>
        /// A unit without a carrier object reports the origin.
        /// </summary>
        public Vector3 CarrierPosition(int player)
        { ValidatePlayer(player); return carriers[player] != null ? carriers[player].transform.position : Vector3.zero; }
        public Vector3 MuzzlePosition
        {
            get
            {
                // The same computation LaunchOf makes for the active unit, including the clamp
                // back out of terrain.
                int direction = Facing(ActivePlayer); Vector2 normal = MM2Ballistics.Direction(AimDegrees, direction);
                Vector3 muzzle = CarrierPosition(ActivePlayer) + (Vector3)MM2BodyGeometry.MuzzleOffset(direction, normal);
                return ClampLayeredMuzzle(CarrierPosition(ActivePlayer), muzzle);
            }
        }
        private void ValidatePlayer(int player)
        { if (player < 0 || player >= UnitCount) throw new ArgumentOutOfRangeException("player"); }

        /// <summary>
        /// Binds the scene, saves the camera viewport and replaces it with the window layout, and
        /// makes sure the HUD and drag input components exist. Without startMatch it leaves the
        /// menu open and input blocked and does not build a match. Otherwise it starts the default
        /// duel.
        /// </summary>
        public void Initialize(MM2Scene suppliedScene, bool startMatch = true)
        {
            if (suppliedScene == null ||
                startMatch && suppliedScene.Terrain == null)
                throw new ArgumentException("Moonmail 2 needs a scene with initialized terrain.", "suppliedScene");

            RestoreCamera();
            scene = suppliedScene;
            heightAt = scene.Terrain != null ? (Func<float, float>)scene.Terrain.HeightAt : null;
            if (scene.SceneCamera != null)
            {
                previousCameraRect = scene.SceneCamera.rect;
                ownsCameraRect = true;
                scene.SceneCamera.rect = MM2WindowLayout.NormalizedViewport(Screen.width, Screen.height);
            }

            var hud = GetComponent<MM2Hud>();
            if (hud == null) hud = gameObject.AddComponent<MM2Hud>();
            hud.Initialize(this);

            // Adds the drag component only if it is missing, then reads whichever instance is
            // present.
            if (GetComponent<MM2DragLaunch>() == null) gameObject.AddComponent<MM2DragLaunch>(); dragInput = GetComponent<MM2DragLaunch>();
            if (!startMatch) { MenuOpen = true; InputBlocked = true; return; }
            StartDuel();
        }

        /// <param name="left">Selects player 1's carrier.</param>
        /// <param name="right">Selects player 2's carrier.</param>
        public void StartDuel(CarrierKind left = CarrierKind.Post, CarrierKind right = CarrierKind.Cargo)
        {
            if (NetworkBlocksRestart()) return;
            configuredSize = 2;
            configuredHumans = MM2PublicMatch.Humans(configuredHumans);
            if (scene == null) throw new InvalidOperationException("Call Initialize(scene) first.");
            if (!Enum.IsDefined(typeof(CarrierKind), left) || !Enum.IsDefined(typeof(CarrierKind), right))
                throw new ArgumentOutOfRangeException("Unknown carrier kind.");
            CarrierKind[] roster = ResolveRoster(left, right);
            string selectedCell = null;
            // A failure to resolve the selected cell is swallowed, and the load continues with no
            // cell.
            try
            {
                if (MM2TerrainSelection.SuiteAvailable(
                        scene.SelectedArenaId, scene.SelectedTerrain))
                    selectedCell = MM2TerrainSelection.CellId(
                        scene.SelectedArenaId, scene.SelectedTerrain);
            }
            catch (Exception) { }
            string substituteCell;
            string substituteArena;
            MM2TerrainKind substituteTerrain;
            // A substitute cell is only used offline. Remote matches must load exactly the agreed
            // arena.
            if (!IsNetworkMatch && MM2Spacing.SubstituteForSelected(selectedCell, out substituteCell) &&
                MM2ArenaSuiteProof.TrySplit(substituteCell, out substituteArena, out _, out substituteTerrain))
            {
                scene.SelectedArenaId = substituteArena;
                scene.SelectedTerrain = substituteTerrain;
                selectedCell = substituteCell;
            }
            MM2Spacing.BeginArenaLoad(IsNetworkMatch, selectedCell);
            string arenaError;
            // On a failed reload the spacing load is reverted before the error is thrown.
            if (!scene.ReloadArena(out arenaError))
            { MM2Spacing.RevertArenaLoad(); throw new InvalidOperationException(arenaError); }
            heightAt = scene.Terrain.HeightAt;
            // The duel is marked uninitialised while it rebuilds. The new MatchId makes pending
            // computer actions and the cached aim guide stale.
            state = State.Uninitialized; ++MatchId; ++ActionVersion;
            CancelEffects();
            if (scene.Suite != null) scene.Suite.PresentationOwner = this;
            if (scene.Destruction != null) scene.Destruction.PresentationOwner = this;
            for (int i = 0; i < carriers.Length; i++)
            {
                if (carriers[i] != null)
                {
                    carriers[i].SetActive(false); Destroy(carriers[i]);
                }
                carriers[i] = null;
            }
            // The same terrain priority as LayeredModel, with the classic terrain reset when no
            // layered source exists.
            if (scene.Suite != null) scene.Suite.ResetTerrain();
            else if (scene.ApprovedLayouts != null) scene.ApprovedLayouts.ResetTerrain();
            else if (scene.Boulder != null) scene.Boulder.ResetTerrain();
            else if (scene.Layered == null) scene.Terrain.ResetTerrain(); else scene.Layered.ResetTerrain();
            LeftKind = left;
            RightKind = right;
            effectRoot = new GameObject("MM2 duel effects");
            effectRoot.transform.SetParent(transform, false);
            // Teams are built from the configured size and humans, and Solo follows the human
            // count.
            teams = new MM2Teams(configuredSize, configuredHumans); Solo = configuredHumans == 1;
            HumanOnRight = MM2Handedness.HumanStartsRight(Solo, network != null, PreferHumanOnRight);
            BeginHandedView();
            ResetSupport();
            // A layered arena spawns bodies on their own contiguous floors.
            // Authored layouts and every classic arena keep their fixed ridge.
            MM2LayeredSpawn[] layeredSpawns = InitializeLayeredBodies();
            // Ridge positions come from the approved ridge, a non-default layout's spawn support,
            // the fixed pair 6 and 39 for one per side, or a build over the height function.
            float[] ridgeSpawns = layeredSpawns != null ? null
                : scene.Terrain.ApprovedRidge ? MM2ApprovedRidge.Spawns(TeamSize)
                : Layout != MM2LayoutKind.Default ? MM2TeamSpawns.Build(TeamSize, scene.Terrain.SpawnSupportAt)
                : TeamSize == 1 ? new[] { 6f, 39f } : MM2TeamSpawns.Build(TeamSize, heightAt);
            SpawnXs = new float[UnitCount];
            // For ridge spawns, MM2Handedness.SpawnSource maps each unit to a ridge slot, which
            // can swap sides when the human starts on the right.
            for (int unit = 0; unit < UnitCount; unit++)
                SpawnXs[unit] = layeredSpawns == null
                    ? ridgeSpawns[MM2Handedness.SpawnSource(unit, TeamSize, HumanOnRight)]
                    : layeredSpawns[unit].X;
            for (int unit = 0; unit < UnitCount; unit++)
            {
                kinds[unit] = roster[unit];
                Vector3 spawn = layeredSpawns == null
                    ? GroundPosition(SpawnXs[unit])
                    : new Vector3(layeredSpawns[unit].X, layeredSpawns[unit].Y, 0f);
                carriers[unit] = scene.CreateCarrier(kinds[unit], spawn, MM2Handedness.SideFacesRight(SideOf(unit), HumanOnRight));
                if (carriers[unit] == null) throw new InvalidOperationException("CreateCarrier must return a carrier root.");
                // Every carrier starts at 100 health, 45 degrees, power 80 and angle-and-power
                // aiming.
                hp[unit] = 100f; angles[unit] = 45f; powers[unit] = 80f; dragSpeeds[unit] = -1f;
                carriers[unit].name = PlayerLabel(unit) + " / " + kinds[unit];
            }
            PointerAimHeld = PointerAimArmed = false;
            // Offline the first unit comes from the friend value, which is 0 with no friend match.
            // Online and friend matches start at their agreed unit.
            teams.StartAt(NetworkFirstUnit);
            ActivePlayer = teams.ActiveUnit; InputOwner = teams.Owner(ActivePlayer);
            TurnNumber = 1;
            // Every turn's wind is derived from the seed and turn number, so both games agree
            // without sending it.
            WindLevel = MM2SolarWind.LevelForTurn(Seed, TurnNumber);
            ShotWind = 0f; ShotWindTurn = 0;
            Winner = -1; ShotsFired = 0; ImpactsResolved = 0; LastImpact = Vector2.zero;
            MovesRemaining = WalkBudget;
            flightTime = accumulator = settleTime = 0f;
            FaceEachOther();
            state = State.Ready;
            scene.ResetArenaPresentation();
            if (aimGuide != null) foreach (var guide in aimGuide) if (guide != null) guide.enabled = false;
            Status = PlayerLabel(ActivePlayer) + ", make a delivery";
            if (Layout != MM2LayoutKind.Default && LayeredModel == null)
                Status += " · " + MM2Layout.Label(Layout);
        }
        /// <summary>
        /// Clamps the angle to 10–80 degrees and the power to 10–100, and switches to
        /// angle-and-power aiming. Non-finite input is ignored.
        /// </summary>
        public void SetAim(float degrees, float power)
        {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(power)) return;
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = Mathf.Clamp(power, 10f, 100f);
            dragSpeeds[ActivePlayer] = -1f;
        }

        /// <summary>Records a pointer-drag aim with its equivalent power. It does
        /// not move the carrier or release a shot; Fire() remains the only
        /// committing input.</summary>
        public void SetDragAim(float degrees, float strength)
        {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(strength)) return;
            float speed = MaxLaunchSpeed * Mathf.Clamp01(strength);
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = MM2Ballistics.EquivalentPower(speed); dragSpeeds[ActivePlayer] = speed;
        }
        /// <summary>
        /// Power is clamped to 20–100 and converted linearly: power 50 gives a drag speed of 11.5.
        /// </summary>
        public void SetOriginalDragAim(float degrees, float power)
        {
            if (!CanAct || !MM2Ballistics.Finite(degrees) || !MM2Ballistics.Finite(power)) return;
            angles[ActivePlayer] = Mathf.Clamp(degrees, 10f, 80f);
            powers[ActivePlayer] = Mathf.Clamp(power, 20f, 100f);
            dragSpeeds[ActivePlayer] = MaxLaunchSpeed * powers[ActivePlayer] / 100f;
        }

        /// <summary>Screen-space centre of the active carrier's visible meshes and
        /// its body height in pixels, for anchoring a drag.</summary>
        public bool TryDragAnchor(out Vector2 anchor, out float bodyPixels, out int facing)
        {
            anchor = Vector2.zero;
            bodyPixels = 0f;
            facing = ViewDirection(Facing(ActivePlayer));
            Camera camera = ArenaCamera;
            GameObject root = carriers[ActivePlayer];
            if (!TurnReady || camera == null || root == null) return false;
            Vector2 min = Vector2.zero, max = Vector2.zero;
            bool any = false;
            anchorRenderers.Clear();
            root.GetComponentsInChildren(anchorRenderers);
            foreach (Renderer renderer in anchorRenderers)
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                if (!renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy ||
                    (camera.cullingMask & 1 << renderer.gameObject.layer) == 0) continue;
                Bounds bounds = renderer.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 screen = camera.WorldToScreenPoint(bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (screen.z <= 0f) return false;
                    Vector2 point = screen;
                    if (!any) { min = max = point; any = true; }
                    else { min = Vector2.Min(min, point); max = Vector2.Max(max, point); }
                }
            }
            if (!any) return false;
            Vector3 feet = root.transform.position;
            bodyPixels = Mathf.Abs(camera.WorldToScreenPoint(feet + Vector3.up * 2.2f).y - camera.WorldToScreenPoint(feet).y) *
                MM2CameraFraming.PullPixelScale;
            anchor = (min + max) * 0.5f;
            return bodyPixels > 0f && MM2Ballistics.Finite(anchor.x) && MM2Ballistics.Finite(anchor.y);
        }

        /// <summary>
        /// Turns a screen anchor into an offset from the carrier's feet on the z plane through
        /// them. TryHeldDragAnchor later projects that offset again, so the anchor follows the
        /// carrier if it moves.
        /// </summary>
        internal bool TryLatchDragAnchor(Vector2 anchor, out int unit, out Vector3 rootOffset)
        {
            unit = ActivePlayer;
            rootOffset = Vector3.zero;
            Camera camera = ArenaCamera;
            GameObject root = carriers[ActivePlayer];
            if (camera == null || root == null || !MM2Ballistics.Finite(anchor.x) || !MM2Ballistics.Finite(anchor.y)) return false;
            Vector3 feet = root.transform.position;
            Ray ray = camera.ScreenPointToRay(new Vector3(anchor.x, anchor.y, 0f));
            Plane plane = new Plane(Vector3.forward, feet);
            float distance;
            if (!plane.Raycast(ray, out distance)) return false;
            rootOffset = ray.GetPoint(distance) - feet;
            return MM2Ballistics.Finite(rootOffset.x) && MM2Ballistics.Finite(rootOffset.y) && MM2Ballistics.Finite(rootOffset.z);
        }

        /// <summary>
        /// Projects the offset stored by TryLatchDragAnchor back to screen space. It fails if the
        /// unit is no longer the active one or the point is behind the camera.
        /// </summary>
        internal bool TryHeldDragAnchor(int unit, Vector3 rootOffset, out Vector2 anchor, out float bodyPixels, out int facing)
        {
            anchor = Vector2.zero;
            bodyPixels = 0f;
            facing = ViewDirection(unit >= 0 && unit < UnitCount ? Facing(unit) : 1);
            Camera camera = ArenaCamera;
            if (!TurnReady || camera == null || unit != ActivePlayer || carriers[unit] == null) return false;
            Vector3 feet = carriers[unit].transform.position;
            Vector3 screen = camera.WorldToScreenPoint(feet + rootOffset);
            if (screen.z <= 0f) return false;
            anchor = screen;
            bodyPixels = Mathf.Abs(camera.WorldToScreenPoint(feet + Vector3.up * 2.2f).y - camera.WorldToScreenPoint(feet).y) *
                MM2CameraFraming.PullPixelScale;
            return bodyPixels > 0f && MM2Ballistics.Finite(anchor.x) && MM2Ballistics.Finite(anchor.y);
        }

        /// <summary>
        /// Parent for shot, impact and adopted effect objects. CancelEffects destroys it together
        /// with everything under it.
        /// </summary>
        private GameObject effectRoot;
        private MM2ShotVisual shot;
        private Vector2 shotOrigin;
        private Vector2 shotVelocity;
        /// <summary>
        /// flightTime is seconds since launch, accumulator is unspent flight time, and settleTime
        /// is time spent in the current settle.
        /// </summary>
        private float flightTime, accumulator, settleTime;
        private int shooter;
        private bool ownsCameraRect;
        private Rect previousCameraRect;

        private LineRenderer[] aimGuide;
        private Material aimMaterial;
        private readonly List<Renderer> anchorRenderers = new List<Renderer>(8);
        private Vector2 guideOrigin, guideVelocity;
        private float guideWind;
        private bool guideReady;
        /// <summary>
        /// The inputs of the last guide trace. RefreshAimGuide redraws only when one of them
        /// changes.
        /// </summary>
        private int guideMatch = -1, guideImpacts = -1;
        private Func<float, float> guideHeight;
        public int GuideFrame { get; private set; } = -1;
        public int GuideVisibleDashes { get; private set; }
        private MM2ControlTelemetry telemetry;
        private MM2OnlineView onlineView;
        private bool passAndPlayView;
        private bool viewRightHanded;
        private bool matchViewMirrored;
        /// <summary>Whether the field is drawn mirrored for the local human's
        /// handedness. Presentation only: gameplay coordinates and turn order
        /// are unchanged.</summary>
        public bool ViewMirrored { get { return onlineView != null && onlineView.Mirrored; } }
        public bool OnlineViewMirrored { get { return onlineView != null && onlineView.Mirrored; } }
        /// <summary>
        /// Turns a direction in board coordinates into screen direction. Negating is its own
        /// inverse, so it also converts screen to board.
        /// </summary>
        public int ViewDirection(int canonicalDirection) { return OnlineViewMirrored ? -canonicalDirection : canonicalDirection; }
        public float ViewDirection(float canonicalDirection) { return OnlineViewMirrored ? -canonicalDirection : canonicalDirection; }
        public void MoveScreen(float distance) { MoveActive(ViewDirection(distance)); }
        /// <summary>
        /// Decides which side the view is mirrored for: the online local side, the friend side, the
        /// active side in pass-and-play, or -1 in solo.
        /// </summary>
        private void BeginHandedView()
        {
            onlineView = MM2OnlineView.Bind(ArenaCamera);
            viewRightHanded = MM2Handedness.RightHanded;
            passAndPlayView = network == null && !Solo && friend == null;
            int side = network != null ? network.LocalSide : (friend != null ? FriendLocalSide : (passAndPlayView ? teams.Side(teams.ActiveUnit) : -1));
            matchViewMirrored = MM2OnlineView.ShouldMirror(side, viewRightHanded);
            RefreshHandedViewVisibility();
        }
        /// <summary>
        /// In pass-and-play the mirroring follows the side whose turn it is. CompleteTurn calls
        /// this after each turn.
        /// </summary>
        private void UpdatePassAndPlayView()
        {
            if (!passAndPlayView || network != null || Solo || onlineView == null) return;
            matchViewMirrored = MM2OnlineView.ShouldMirror(ActiveSide, viewRightHanded);
            RefreshHandedViewVisibility();
        }
        private void RefreshHandedViewVisibility()
        {
            // The menu is drawn with the ordinary, unmirrored camera.
            if (onlineView != null) onlineView.SetMirrored(!MenuOpen && matchViewMirrored);
        }
        private void ResetOnlineView()
        {
            passAndPlayView = false;
            matchViewMirrored = false;
            if (onlineView != null) onlineView.SetMirrored(false);
        }

        private void RestoreCamera()
        {
            ResetOnlineView();
            if (ownsCameraRect && scene != null && scene.SceneCamera != null)
                scene.SceneCamera.rect = previousCameraRect;
            ownsCameraRect = false;
        }
        /// <summary>
        /// The fixed simulation tick, 120 per second, shared by flight, layered support and the
        /// remote drivers.
        /// </summary>
        private const float Step = 1f / 120f;

        /// <summary>
        /// Fills one point per 1/60 s of predicted flight. Between points the path is checked in
        /// Step-sized chunks for terrain or unit hits, and filling stops at the first hit. It
        /// returns the number of points written. For example, 30 points can cover up to 0.5 s of
        /// flight.
        /// </summary>
        internal int ForecastOriginalDragArc(Vector3[] points, float z)
        {
            if (!CanAct || !PointerAimArmed || points == null) return 0;
            Vector2 from = MuzzlePosition, velocity = LaunchVelocity; float wind = Wind;
            int visible = 0; float cursor = 0f;
            for (int i = 1; i <= points.Length; i++)
            {
                float next = i * (1f / 60f);
                while (cursor < next - 0.000001f)
                {
                    float end = Mathf.Min(next, cursor + Step);
                    Vector2 a = MM2Ballistics.Position(from, velocity, cursor, wind);
                    Vector2 b = MM2Ballistics.Position(from, velocity, end, wind);
                    float unusedTerrain;
                    if (SweepGround(a, b, out unusedTerrain)) return visible;
                    for (int u = 0; u < UnitCount; u++)
                        if (CanShotAffect(ActivePlayer, u) &&
                            MM2BodyGeometry.SweepShot(a, b, CarrierPosition(u), u == ActivePlayer, out unusedTerrain))
                            return visible;
                    cursor = end;
                }
                Vector2 dash = MM2Ballistics.Position(from, velocity, next, wind);
                points[visible++] = new Vector3(dash.x, dash.y, z);
            }
            return visible;
        }

        internal AimSnapshot CaptureAim()
        {
            return new AimSnapshot { angle = angles[ActivePlayer], power = powers[ActivePlayer], speed = dragSpeeds[ActivePlayer] };
        }

        internal void RestoreAim(AimSnapshot aim)
        {
            // Ignored unless the active carrier can act, so a remote restore cannot change another
            // turn's aim.
            if (!CanAct) return;
            angles[ActivePlayer] = aim.angle;
            powers[ActivePlayer] = aim.power;
            dragSpeeds[ActivePlayer] = aim.speed;
        }
        AimSnapshot IMM2RemoteDuel.CaptureAim() { return CaptureAim(); }
        void IMM2RemoteDuel.RestoreAim(AimSnapshot aim) { RestoreAim(aim); }
        void IMM2RemoteDuel.MoveActive(float distance) { MoveScreen(distance); }
        /// <summary>
        /// Uses the menu's new-arena rematch if there is one. Otherwise it restarts with the same
        /// leaders.
        /// </summary>
        void IMM2RemoteDuel.Rematch() { var menu = GetComponent<MM2Menu>(); if (menu == null || !menu.RematchNewArena()) StartDuel(LeftKind, RightKind); }

        /// <summary>
        /// Layered arenas walk through MoveLayered. Classic arenas clamp to the budget, to the
        /// range 1–47, and to 2.1 from blocking units, then walk in steps of at most 0.08 and stop
        /// before the first step where the height changes by more than 0.3 from the last reached
        /// point. For example, a move of 1.0 takes 13 steps. Only the reached distance is charged,
        /// but the requested direction is recorded, so a replay repeats the same call.
        /// </summary>
        public void MoveActive(float direction)
        {
            if (!CanAct || !MM2Ballistics.Finite(direction) || Mathf.Abs(direction) < 1e-05f) return;
            if (LayeredModel != null)
            {
                MoveLayered(direction);
                NetworkRecordMove(direction);
                return;
            }
            Vector3 from = CarrierPosition(ActivePlayer);
            float wanted = Mathf.Clamp(direction, -MovesRemaining, MovesRemaining);
            float minX = 1f, maxX = 47f;
            for (int u = 0; u < UnitCount; u++)
            {
                if (!Living(u) || !MM2TeamInteraction.BlocksMovement(ActivePlayer, u, TeamSize)) continue;
                float x = CarrierPosition(u).x;
                if (x < from.x) minX = Mathf.Max(minX, x + 2.1f);
                else maxX = Mathf.Min(maxX, x - 2.1f);
            }
            float target = Mathf.Clamp(from.x + wanted, minX, maxX);
            float reached = from.x;
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(target - from.x) / 0.08f));
            for (int i = 1; i <= steps; i++)
            {
                float x = Mathf.Lerp(from.x, target, (float)i / steps);
                if (Mathf.Abs(heightAt(x) - heightAt(reached)) > 0.3f) break;
                reached = x;
            }
            MovesRemaining = Mathf.Max(0f, MovesRemaining - Mathf.Abs(reached - from.x));
            carriers[ActivePlayer].transform.position = GroundPosition(reached);
            FaceEachOther();
            NetworkRecordMove(direction);
        }

        /// <summary>
        /// Frame time is capped at 0.1 s. A remote driver consumes it when one is attached.
        /// Otherwise the offline simulation receives the whole capped frame.
        /// </summary>
        private void Update()
        {
            if (state == State.Uninitialized || MenuOpen) return;
            if (!NetworkAdvance(Mathf.Min(Time.deltaTime, NetworkMoveInterval))) AdvanceSimulation(Mathf.Min(Time.deltaTime, NetworkMoveInterval));
            ReadKeyboard();
        }
        /// <summary>
        /// Support runs first in every call. A layered settle then finishes as soon as the board is
        /// still. A flight is run in fixed steps, at most 16 per call. A classic settle needs at
        /// least 0.65 s and a still board before the turn moves on.
        /// </summary>
        private void AdvanceSimulation(float dt)
        {
            if (state == State.Uninitialized || state == State.Finished || MenuOpen || dt <= 0f) return;
            UpdateSupport(dt);
            if (LayeredModel != null && state == State.Settling) { FinishSupportSettling(dt); return; }
            if (state == State.Flight)
            {
                accumulator += dt;
                int guard = 16;
                while (accumulator >= Step && state == State.Flight && guard-- > 0) { accumulator -= Step; SimulateShot(Step); }
            }
            else if (state == State.Settling)
            {
                settleTime += dt;
                if (settleTime >= 0.65f && SupportSettled()) FinishSupportTurn();
            }
        }

        private void LateUpdate()
        {
            // The drag component draws its own arc while it is active.
            if (dragInput == null || !dragInput.isActiveAndEnabled) RefreshAimGuide();
        }
        /// <summary>
        /// Creates twelve guide dashes the first time, and only if the unlit shader is found. Each
        /// dash i covers flight time i·0.065 s to i·0.065 + 0.027 s. The path from 0.038 s before
        /// each dash is swept, and the first terrain hit hides that dash and all later ones.
        /// Tracing is skipped while origin, velocity, wind, readiness, match, impact count and
        /// height function are unchanged.
        /// </summary>
        internal void RefreshAimGuide()
        {
            if (state == State.Uninitialized) return;
            if (aimGuide == null)
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null) return;
                aimMaterial = new Material(shader) { name = "MM2 ivory aim guide" };
                aimMaterial.SetColor("_BaseColor", new Color(0.98f, 0.93f, 0.82f));
                aimGuide = new LineRenderer[12];
                for (int i = 0; i < aimGuide.Length; i++)
                {
                    var dashObject = new GameObject("Aim dash");
                    dashObject.transform.SetParent(transform, false);
                    var dash = dashObject.AddComponent<LineRenderer>();
                    dash.sharedMaterial = aimMaterial;
                    dash.positionCount = 2;
                    dash.useWorldSpace = true;
                    dash.startWidth = dash.endWidth = 0.045f;
                    dash.numCapVertices = 3;
                    dash.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    dash.receiveShadows = false;
                    aimGuide[i] = dash;
                }
            }
            if (telemetry == null) telemetry = GetComponent<MM2ControlTelemetry>();
            Vector2 origin = MuzzlePosition;
            Vector2 velocity = LaunchVelocity;
            float wind = Wind;
            bool ready = TurnReady && velocity.sqrMagnitude > 0f && !PointerAimHeld;
            if (origin == guideOrigin && velocity == guideVelocity && wind == guideWind &&
                ready == guideReady && MatchId == guideMatch && ImpactsResolved == guideImpacts &&
                heightAt == guideHeight)
            {
                // Nothing changed: the cached arc stays as drawn.
                if (telemetry != null) telemetry.GuideLate(false, 0, GuideVisibleDashes, velocity);
                return;
            }
            long started = Stopwatch.GetTimestamp();
            guideOrigin = origin; guideVelocity = velocity; guideWind = wind; guideReady = ready; guideMatch = MatchId; guideImpacts = ImpactsResolved; guideHeight = heightAt;
            ++GuideTraces;
            GuideFrame = Time.frameCount; GuideVisibleDashes = 0;
            // Terrain stops later dashes from hovering above the ground.
            bool visible = ready;
            for (int i = 0; i < aimGuide.Length; i++)
            {
                float at = i * 0.065f;
                Vector2 p0 = MM2Ballistics.Position(origin, velocity, at, wind);
                Vector2 p1 = MM2Ballistics.Position(origin, velocity, at + 0.027f, wind);
                if (visible)
                {
                    float ignored;
                    Vector2 previous = MM2Ballistics.Position(origin, velocity, Mathf.Max(0f, at - 0.038f), wind);
                    if (SweepGround(previous, p1, out ignored)) visible = false;
                }
                aimGuide[i].enabled = visible;
                if (visible)
                {
                    ++GuideVisibleDashes;
                    aimGuide[i].SetPosition(0, new Vector3(p0.x, p0.y, 0f));
                    aimGuide[i].SetPosition(1, new Vector3(p1.x, p1.y, 0f));
                }
            }
            if (telemetry != null) telemetry.GuideLate(true, Stopwatch.GetTimestamp() - started, GuideVisibleDashes, velocity);
        }
        /// <summary>
        /// R restarts unless it is the computer's turn, and is always allowed once the match is
        /// finished. With control, the arrows turn the aim by 30 degrees a second, W and S change
        /// power by 35 a second, A and D walk 2.5 units a second in screen direction, and Space
        /// fires.
        /// </summary>
        private void ReadKeyboard()
        {
            if (MenuOpen || InputBlocked || PointerAimHeld || RemoteOwnsInput) return;
            if ((!IsComputerTurn || IsFinished) && Input.GetKeyDown(KeyCode.R))
            {
                var menu = GetComponent<MM2Menu>();
                if (menu == null || !menu.RematchNewArena()) StartDuel(LeftKind, RightKind); return;
            }
            if (!CanAct) return;
            float dt = Mathf.Min(Time.deltaTime, NetworkMoveInterval);
            float aim = (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f)
                - (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
            float power = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            if (aim != 0f || power != 0f) SetAim(AimDegrees + aim * 30f * dt, Power + power * 35f * dt);
            float move = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            MoveScreen(move * 2.5f * dt);
            if (Input.GetKeyDown(KeyCode.Space)) Fire();
        }

        /// <summary>Launches the active carrier's parcel; false when the shot is refused.</summary>
        public bool Fire()
        {
            if (!CanAct || PointerAimHeld) return false;
            Vector2 velocity = LaunchVelocity;
            if (velocity.sqrMagnitude <= 0f) return false;
            if (!teams.CommitShot(IsComputerTurn ? -1 : InputOwner)) return false;
            shooter = ActivePlayer;
            presentationShot = true;
            Vector3 muzzle = MuzzlePosition;
            shotOrigin = muzzle;
            shotVelocity = velocity;
            LastLaunchVelocity = velocity;
            ShotWind = Wind;
            // Records which turn's wind the shot used.
            ShotWindTurn = TurnNumber;
            flightTime = 0f;
            accumulator = 0f;
            state = State.Flight;
            ++ShotsFired;
            Status = "Special delivery in flight";

            GameObject visualObject = new GameObject("Moonmail parcel");
            visualObject.transform.SetParent(effectRoot.transform, false);
            shot = visualObject.AddComponent<MM2ShotVisual>();
            presentationTrail = shot;
            shot.PresentationOwner = this;
            shot.Initialize(Accents[SideOf(shooter)]);
            shot.SetPose(new Vector3(shotOrigin.x, shotOrigin.y, 0f), new Vector3(shotVelocity.x, shotVelocity.y, 0f));
            NetworkFired();
            return true;
        }

        /// <summary>
        /// Advances the flight one step. The segment is swept against terrain and every unit the
        /// shot can affect, and the earliest hit wins. A hitTime of 2 means no hit this step, since
        /// real hits lie between 0 and 1. A hit resolves at the interpolated point. A miss past the
        /// bounds starts a settle with no impact.
        /// </summary>
        private void SimulateShot(float dt)
        {
            Vector2 previous = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime, ShotWind);
            Vector2 next = MM2Ballistics.Position(shotOrigin, shotVelocity, flightTime + dt, ShotWind);
            float hitTime = 2f; int directPlayer = -1;

            float terrainTime;
            if (SweepGround(previous, next, out terrainTime)) hitTime = terrainTime;
            for (int i = 0; i < UnitCount; i++)
                if (CanShotAffect(shooter, i) &&
                    MM2BodyGeometry.SweepShot(previous, next, CarrierPosition(i), i == shooter, out terrainTime) &&
                    terrainTime < hitTime) { hitTime = terrainTime; directPlayer = i; }

            flightTime += dt;
            // Without wind the velocity is the plain 9.8/s² gravity closed form.
            Vector2 liveVelocity = ShotWind == 0f
                ? shotVelocity + Vector2.down * (9.8f * flightTime)
                : MM2Ballistics.Velocity(shotVelocity, flightTime, ShotWind);
            if (hitTime <= 1f)
            {
                Vector2 point = Vector2.Lerp(previous, next, hitTime);
                if (shot != null) shot.SetPose(new Vector3(point.x, point.y, 0f), liveVelocity);
                ResolveImpact(point, directPlayer);
            }
            else
            {
                if (shot != null) shot.SetPose(new Vector3(next.x, next.y, 0f), liveVelocity);
                if (MM2Ballistics.Missed(next, flightTime))
                {
                    FinishShotVisual();
                    state = State.Settling;
                    settleTime = 0;
                    Status = "Missed the route. Passing the parcel";
                }
            }
        }

        /// <summary>
        /// Resolves once per flight, because the first call leaves the Flight state. Every unit the
        /// shot can affect takes splash damage by distance unless terrain covers it, and the
        /// directly hit unit ignores cover. The terrain is then carved and the impact effects
        /// spawned. Scene roots created by those effects are moved under effectRoot, so
        /// CancelEffects removes them.
        /// </summary>
        private void ResolveImpact(Vector2 point, int directPlayer)
        {
            if (state != State.Flight) return;
            ++ImpactsResolved;
            LastImpact = point;
            state = State.Settling;
            settleTime = 0;
            for (int i = 0; i < UnitCount; i++)
                if (CanShotAffect(shooter, i))
                {
                    float distance = Vector2.Distance(point, MM2BodyGeometry.Center(CarrierPosition(i)));
                    if (directPlayer == i || !LayeredCoverBlocks(point, MM2BodyGeometry.Center(CarrierPosition(i))))
                    {
                        hp[i] = Mathf.Max(0f, hp[i] - MM2Ballistics.SplashDamage(distance, directPlayer == i));
                        if (hp[i] <= 0f) teams.KnockOut(i);
                    }
                }
            FinishShotVisual();

            // The clamp keeps the crater on the terrain model when a player
            // fires beyond it; the displayed shot remains free to fly off screen.
            Vector3 blast = new Vector3(point.x, point.y, 0);
            MM2TurquoiseDestruction destruction = scene.Destruction;
            if (LayeredModel != null) CarveLayeredImpact(point, directPlayer);
            else
            {
                MM2CarveResult measurement = scene.Terrain.CarveMeasured(new Vector3(
                    Mathf.Clamp(point.x, 0f, 48f),
                    heightAt(Mathf.Clamp(point.x, 0f, 48f)), 0f), 2.5f, 1.25f);
                // The effect seed changes with every shot, so repeated impacts do not look alike.
                if (destruction != null) destruction.OnImpact(measurement, Seed + ShotsFired * 7919);
            }
            var beforeImpactEffects = SnapshotRoots();
            if (scene.Suite != null)
            {
                MM2ArenaSuiteData.Theme theme = scene.Suite.Theme;
                Vector3 spark = scene.Suite.Data.Project(point.x, point.y, -2f);
                Func<float, float, float> floorQuery = SuiteDebrisGround(point);
                // The debris floor is offset by the same amount the suite projection moves the
                // spark from the impact point.
                float floorOffset = spark.y - point.y;
                presentationImpact = MM2Impact.Spawn(spark, 2.5f, Seed + ShotsFired * 7919,
                    (x, z) => floorQuery(x, z) + floorOffset,
                    false, theme.Dark, theme.Light, theme.Dust);
            }
            else presentationImpact = MM2Impact.Spawn(blast, 2.5f, Seed + ShotsFired * 7919,
                SuiteDebrisGround(point), destruction == null && LayeredModel == null);
            presentationImpact.PresentationOwner = this;
            AdoptNewRoots(beforeImpactEffects);
            Status = directPlayer >= 0 ? "Signed, sealed. Direct delivery!" : "A little off the beaten path";
        }

        /// <summary>
        /// A decided match finishes here, with the winner -1 for a draw, and is reported to the
        /// remote hooks without advancing the turn. Otherwise the team cursor advances, the new
        /// turn gets its seeded wind and a full walk budget, and the duel becomes Ready before the
        /// hooks run, so they see the new turn.
        /// </summary>
        private void CompleteTurn()
        {
            presentationShot = false;
            FaceEachOther();
            if (teams.Winner != -1)
            {
                state = State.Finished;
                Winner = teams.Winner == MM2Teams.DrawWinner ? -1 : teams.Winner;
                Status = Winner < 0 ? "A shared delivery. It's a draw" : SideLabel(Winner) + (Solo && TeamSize == 1 && Winner == 0 ? " win the route" : " wins the route");
                Status = WithSupportNotice(Status);
                NetworkTurnCompleted();
                return;
            }
            // A drag speed of exactly 0 would launch at zero velocity, which Fire refuses, so it
            // is reset to angle-and-power aiming.
            for (int u = 0; u < UnitCount; u++) if (dragSpeeds[u] == 0f) dragSpeeds[u] = -1f;
            teams.Advance(); ActivePlayer = teams.ActiveUnit; TurnNumber = teams.Turn; InputOwner = ActiveOwner;
            PointerAimHeld = PointerAimArmed = false; ++ActionVersion;
            WindLevel = MM2SolarWind.LevelForTurn(Seed, TurnNumber);
            MovesRemaining = WalkBudget;
            state = State.Ready; Status = WithSupportNotice(PlayerLabel(ActivePlayer) + ", your parcel is ready");
            NetworkTurnCompleted();
            UpdatePassAndPlayView();
        }

        /// <summary>
        /// Faces the nearest living opponent, facing right when they stand at the same x. With no
        /// opponent left, the side's default facing is used.
        /// </summary>
        private int Facing(int player)
        {
            int target = NearestOpponent(player);
            if (target >= 0) return CarrierPosition(target).x >= CarrierPosition(player).x ? 1 : -1;
            return MM2Handedness.SideFacesRight(SideOf(player), HumanOnRight) ? 1 : -1;
        }
        private Vector3 GroundPosition(float x) { return new Vector3(x, heightAt(x), 0); }
        /// <summary>
        /// Turns each carrier to yaw 0 when facing right and 180 when facing left.
        /// </summary>
        private void FaceEachOther()
        {
            for (int i = 0; i < UnitCount; i++) if (carriers[i] != null)
                carriers[i].transform.rotation = Quaternion.Euler(0f, Facing(i) > 0 ? 0f : 180f, 0f);
        }

        /// <summary>
        /// Records the scene's root objects so AdoptNewRoots can find the ones an effect call
        /// created.
        /// </summary>
        private HashSet<int> SnapshotRoots()
        {
            var roots = new HashSet<int>();
            foreach (GameObject root in gameObject.scene.GetRootGameObjects()) roots.Add(root.GetInstanceID());
            return roots;
        }
        private void AdoptNewRoots(HashSet<int> before)
        {
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
                if (!before.Contains(root.GetInstanceID()) && root != effectRoot && effectRoot != null)
                    root.transform.SetParent(effectRoot.transform, true);
        }
        /// <summary>
        /// Ends the parcel visual. Anything it spawns at the scene root is moved under effectRoot.
        /// </summary>
        private void FinishShotVisual()
        {
            if (shot == null) return;
            var beforeShotEffects = SnapshotRoots();
            shot.Finish();
            shot = null;
            AdoptNewRoots(beforeShotEffects);
        }
        /// <summary>
        /// Drops every presentation reference and destroys the effects parent, taking the shot and
        /// impact objects with it.
        /// </summary>
        private void CancelEffects()
        {
            presentationShot = false; presentationImpact = null; presentationTrail = null;
            shot = null;
            if (effectRoot != null) { effectRoot.SetActive(false); Destroy(effectRoot); effectRoot = null; }
        }

        /// <summary>
        /// Removes effects, restores the camera viewport, and destroys the guide dashes, their
        /// material and the carriers.
        /// </summary>
        private void OnDestroy()
        {
            CancelEffects();
            RestoreCamera();
            if (aimGuide != null) foreach (var g in aimGuide) if (g != null) Destroy(g.gameObject);
            if (aimMaterial != null) Destroy(aimMaterial);
            foreach (var carrier in carriers) if (carrier != null) Destroy(carrier);
        }

        /// <summary>
        /// The active carrier's angle, power and drag speed, saved and restored as one unit.
        /// </summary>
        internal struct AimSnapshot
        {
            public float angle;
            public float power;
            public float speed;
        }

        /// <summary>
        /// Uninitialized while a match is being built, Ready for input, Flight while a shot flies,
        /// Settling until the board stops, and Finished once decided.
        /// </summary>
        private enum State
        {
            Uninitialized = 0,
            Ready = 1,
            Flight = 2,
            Settling = 3,
            Finished = 4,
        }
    }
}
