// Stand-in for the saved-match service's resolver: a turn is played by the game's own duel, run
// headless on the engine stand-in. The stored snapshot is restored into an MM2Duel the way a
// device adopts it, the command is applied the way a device replays the other side's turn (its
// recap: the walk one move per fixed step, then the shot with the command's exact launch), and
// the settled board is exported as the next snapshot.
using System;
using System.Collections.Generic;
using System.Reflection;
using Moonmail2.Friend;
using UnityEngine;

namespace Moonmail2.Server
{
    static class FriendResolver
    {
        public sealed class Result
        {
            public FriendSnapshot State;
            public FriendOutcome Outcome;
            public FriendAdoption Adoption;
        }

        // One duel serves every match, one turn at a time.
        static readonly object Gate = new object();
        static MM2Duel duel;
        static MM2FriendPlay play;

        // What the game keeps to itself: the play only holds a match it loaded over HTTP, and the
        // duel's fixed step, turn queue and per-unit aims are private to it.
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        static readonly PropertyInfo PlayMatch = typeof(MM2FriendPlay).GetProperty("Match");
        static readonly MethodInfo FriendAdvance = typeof(MM2Duel).GetMethod("FriendAdvance", Private);
        static readonly FieldInfo Teams = typeof(MM2Duel).GetField("teams", Private);
        static readonly FieldInfo Angles = typeof(MM2Duel).GetField("angles", Private);
        static readonly FieldInfo Powers = typeof(MM2Duel).GetField("powers", Private);
        static readonly FieldInfo DragSpeeds = typeof(MM2Duel).GetField("dragSpeeds", Private);
        static readonly float Step = (float)typeof(MM2Duel).GetField("Step", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // Moves, the aim beat, the flight and the settle all fit well inside the recap's own limit.
        static readonly int MaxSteps = (int)(MM2Duel.RecapMaxSeconds / Step) + 2;

        /// <summary>The opening board of a new match: the duel started on its cell and crews.</summary>
        public static FriendSnapshot Initial(FriendSetup setup)
        {
            lock (Gate)
            {
                Load(setup);
                return Export();
            }
        }

        /// <summary>Plays one command on the stored state. Throws FormatException for a command
        /// that does not read, FriendRejection for one the board refuses (the match stays as it
        /// was), anything else when the game itself failed.</summary>
        public static Result Resolve(FriendSetup setup, object state, object command)
        {
            FriendCommand strict = FriendCommand.Read(command);
            if (strict.movesBits.Length > MM2FriendPlay.MaxMoves)
                throw new FriendRejection("too_many_moves", strict.movesBits.Length + " moves in one turn");
            MM2FriendCommand c = MM2FriendCommand.From(command);
            lock (Gate)
            {
                Load(setup);
                string error;
                if (!duel.ApplyFriendSnapshot(MM2FriendSnapshot.From(state), out error))
                    throw new InvalidOperationException(error);
                int unit = duel.ActivePlayer, turn = duel.TurnNumber;
                int windBits = MM2OnlineBits.Of(duel.Wind);
                if (c.WindBits != windBits)
                    throw new FriendRejection("wind_mismatch", "turn " + turn + " has another wind", new[] { windBits });

                MM2LayeredTerrain model = duel.LayeredModel;
                int cellsBefore = Solid(model);
                var hpBefore = new float[duel.UnitCount];
                var aliveBefore = new bool[duel.UnitCount];
                for (int u = 0; u < duel.UnitCount; u++) { aliveBefore[u] = duel.Living(u); hpBefore[u] = Hp(u); }
                var adoption = new FriendAdoption
                {
                    feetBits = new[] { c.XBits, c.YBits },
                    originBits = new[] { c.OriginXBits, c.OriginYBits },
                    velocityBits = new[] { c.VelocityXBits, c.VelocityYBits }
                };
                var outcome = new FriendOutcome();

                // Always asked to fire: a walk that ends the turn (a fall) ends the recap before
                // the shot, which is how the service learns the command never fired.
                if (!duel.BeginFriendRecap(c, true, out error)) throw new InvalidOperationException(error);
                int moves = c.MovesBits.Count, consumed = 0;
                int shotsBefore = duel.ShotsFired, impactsBefore = duel.ImpactsResolved;
                bool aimed = false;
                var args = new object[] { Step };
                for (int steps = 0; duel.FriendRecapRunning; steps++)
                {
                    if (steps > MaxSteps) throw new InvalidOperationException("turn " + turn + " did not settle");
                    // The recap takes a move, or after the last one sets the aim, only on a step
                    // that begins Ready; settling after a fall waits in between.
                    bool ready = duel.Phase == "Ready";
                    bool moving = ready && consumed < moves;
                    bool aiming = ready && consumed == moves && !aimed;
                    bool flying = duel.IsFlying;
                    int shots = duel.ShotsFired, impacts = duel.ImpactsResolved;
                    Vector3 feet = duel.CarrierPosition(unit);
                    var before = new Vector3[duel.UnitCount];
                    var living = new bool[duel.UnitCount];
                    for (int u = 0; u < duel.UnitCount; u++) { before[u] = duel.CarrierPosition(u); living[u] = duel.Living(u); }
                    if (aiming)
                    {
                        adoption.replayedFeetBits = new[] { MM2OnlineBits.Of(feet.x), MM2OnlineBits.Of(feet.y) };
                        adoption.feet = Verdict(feet.x, feet.y, c.XBits, c.YBits, "within");
                        if (adoption.feet == "mismatch")
                            throw new FriendRejection("feet_mismatch", "the walk ends elsewhere on the saved board",
                                adoption.replayedFeetBits);
                    }

                    FriendAdvance.Invoke(duel, args);

                    if (moving)
                    {
                        consumed++;
                        Vector3 now = duel.CarrierPosition(unit);
                        if (now.x != feet.x || now.y != feet.y) adoption.movesApplied++;
                        else adoption.movesVoid++;
                    }
                    if (aiming && duel.FriendRecapRunning)
                    {
                        aimed = true;
                        // The launch this board gives the command's aim from the replayed feet;
                        // the recap flies the command's own launch, as every device does.
                        Vector3 origin = duel.MuzzlePosition;
                        Vector2 velocity = duel.LaunchVelocity;
                        adoption.serverOriginBits = new[] { MM2OnlineBits.Of(origin.x), MM2OnlineBits.Of(origin.y) };
                        adoption.serverVelocityBits = new[] { MM2OnlineBits.Of(velocity.x), MM2OnlineBits.Of(velocity.y) };
                        string o = Verdict(origin.x, origin.y, c.OriginXBits, c.OriginYBits, "adopted");
                        string v = Verdict(velocity.x, velocity.y, c.VelocityXBits, c.VelocityYBits, "adopted");
                        adoption.launch = o == "mismatch" || v == "mismatch" ? "mismatch" : o == "exact" && v == "exact" ? "exact" : "adopted";
                        if (adoption.launch == "mismatch")
                            throw new FriendRejection("launch_mismatch", "the shot leaves elsewhere on the saved board",
                                new[] { adoption.serverOriginBits[0], adoption.serverOriginBits[1],
                                        adoption.serverVelocityBits[0], adoption.serverVelocityBits[1] });
                    }
                    // The firing step already flies one step; the impact or miss step is the last.
                    if (flying || duel.ShotsFired > shots) outcome.flightSteps++;
                    if (duel.ImpactsResolved > impacts && duel.Status == "Signed, sealed. Direct delivery!")
                        outcome.hitBody = Nearest(unit, before, living, duel.LastImpact);
                }

                outcome.fired = duel.ShotsFired > shotsBefore;
                if (!duel.IsFinished && duel.TurnNumber == turn)
                {
                    if (!outcome.fired && duel.Phase == "Ready")
                        throw new FriendRejection("shot_refused", "the board refuses this shot");
                    throw new InvalidOperationException("turn " + turn + " did not settle");
                }
                adoption.reachedFire = outcome.fired;
                outcome.landed = duel.ImpactsResolved > impactsBefore;
                if (outcome.landed)
                    outcome.contactBits = new[] { MM2OnlineBits.Of(duel.LastImpact.x), MM2OnlineBits.Of(duel.LastImpact.y) };
                for (int u = 0; u < duel.UnitCount; u++)
                {
                    float hp = Hp(u);
                    if (hp != hpBefore[u])
                        outcome.damage.Add(new FriendDamage { unit = u, hpBeforeBits = MM2OnlineBits.Of(hpBefore[u]), hpAfterBits = MM2OnlineBits.Of(hp) });
                    if (aliveBefore[u] && !duel.Living(u)) outcome.knockouts.Add(u);
                }
                outcome.removedCells = Math.Max(0, cellsBefore - Solid(duel.LayeredModel));
                outcome.over = duel.IsFinished;
                outcome.winner = duel.IsFinished ? duel.Winner : -1;
                outcome.nextUnit = duel.IsFinished ? -1 : duel.ActivePlayer;
                return new Result { State = Export(), Outcome = outcome, Adoption = adoption };
            }
        }

        // A fresh start of the match's cell and crews, as a device opens a saved match.
        static void Load(FriendSetup setup)
        {
            if (duel == null)
            {
                var go = new GameObject("Moon Mail saved-match resolver");
                MM2Scene scene = go.AddComponent<MM2Scene>();
                duel = go.AddComponent<MM2Duel>();
                play = go.AddComponent<MM2FriendPlay>();
                duel.Initialize(scene, false);
            }
            duel.FriendDetach();
            PlayMatch.SetValue(play, new MM2FriendMatch
            {
                Id = "resolver", You = 0, Resolver = MM2FriendService.ResolverVersion,
                Arena = setup.arena, Terrain = setup.terrain, Seed = setup.seed, First = setup.first,
                CrewA = setup.crewA, CrewB = setup.crewB, Owners = setup.owners, State = new MM2FriendSnapshot()
            });
            string error;
            if (!duel.StartFriendMatch(play, out error)) throw new InvalidOperationException(error);
            // Initialize(scene, false) leaves the menu open, and an open menu stops the simulation.
            duel.MenuOpen = false;
        }

        static FriendSnapshot Export()
        {
            var teams = (MM2Teams)Teams.GetValue(duel);
            var angles = (float[])Angles.GetValue(duel);
            var powers = (float[])Powers.GetValue(duel);
            var drags = (float[])DragSpeeds.GetValue(duel);
            MM2LayeredTerrain model = duel.LayeredModel;
            if (model.FallingCount != 0) throw new InvalidOperationException("the board is still falling");
            var s = new FriendSnapshot
            {
                turn = duel.TurnNumber, unit = duel.ActivePlayer, cursor = teams.FriendCursor(),
                aliveMask = teams.FriendAliveMask(), windLevel = duel.WindLevel, windBits = MM2OnlineBits.Of(duel.Wind),
                shots = duel.ShotsFired, over = duel.IsFinished, winner = duel.IsFinished ? duel.Winner : -1,
                columns = model.Columns, rows = model.Rows, terrainRuns = FriendTerrainCodec.ToBase64(model.ExportSolidRuns(), 3), terrainHash = duel.FriendTerrainHash
            };
            for (int u = 0; u < 4; u++)
            {
                Vector3 p = duel.CarrierPosition(u);
                s.units[u] = new FriendUnitState
                {
                    xBits = MM2OnlineBits.Of(p.x), yBits = MM2OnlineBits.Of(p.y),
                    hpBits = MM2OnlineBits.Of(Hp(u)), floor = duel.FloorOf(u)
                };
                s.aim[u] = new FriendAimState
                {
                    angleBits = MM2OnlineBits.Of(angles[u]), powerBits = MM2OnlineBits.Of(powers[u]),
                    dragSpeedBits = MM2OnlineBits.Of(drags[u])
                };
            }
            return s;
        }

        static float Hp(int unit) => duel.Living(unit) ? duel.Health(unit) : 0f;

        static int Solid(MM2LayeredTerrain model)
        {
            int n = 0;
            for (int r = 0; r < model.Rows; r++)
                for (int x = 0; x < model.Columns; x++)
                    if (model.Occupied(x, r)) n++;
            return n;
        }

        // "exact" on equal bits, the given word within the duel's network tolerance, else "mismatch".
        static string Verdict(float x, float y, int xBits, int yBits, string near)
        {
            if (MM2OnlineBits.Of(x) == xBits && MM2OnlineBits.Of(y) == yBits) return "exact";
            float dx = Mathf.Abs(x - MM2OnlineBits.To(xBits)), dy = Mathf.Abs(y - MM2OnlineBits.To(yBits));
            return dx <= MM2Duel.NetworkPositionTolerance && dy <= MM2Duel.NetworkPositionTolerance ? near : "mismatch";
        }

        // The body a direct delivery struck: the affected body whose centre lies nearest the contact.
        static int Nearest(int shooter, Vector3[] feet, bool[] living, Vector2 contact)
        {
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int u = 0; u < feet.Length; u++)
            {
                if (!living[u] || !MM2TeamInteraction.ShotAffects(shooter, u, duel.TeamSize)) continue;
                float d = Vector2.Distance(contact, MM2BodyGeometry.Center(feet[u]));
                if (d < bestDistance) { best = u; bestDistance = d; }
            }
            return best;
        }
    }
}
