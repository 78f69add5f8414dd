/*
 * Plain data classes for match snapshots, setups, commands, outcomes, adoption reports and
 * rejections, each turning itself into JSON through FriendJsonWriter's chained Begin/Prop/Key/End
 * calls. Snapshot, setup and command can also be rebuilt from an already-parsed tree of
 * dictionaries and lists through the FriendJson helpers, while outcome and adoption are only
 * written here. The readers throw FormatException when a schema or encoding tag differs or when a
 * fixed-length array has the wrong count. Optional keys fall back to defaults instead of failing.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2.Friend
{
    /// <summary>
    /// Holds the whole game state in one object; the four-entry unit and aim arrays line up by
    /// index.
    /// </summary>
    public sealed class FriendSnapshot
    {
        public int turn;
        public int unit;
        /// <summary>
        /// Two entries; Read rejects any other length, and -1 marks the default.
        /// </summary>
        public int[] cursor = new int[] { -1, -1 };
        public int aliveMask;
        public int windLevel;
        public int windBits;
        public int shots;
        public bool over;
        /// <summary>
        /// Stays -1 until Read or a caller sets it.
        /// </summary>
        public int winner = -1;
        /// <summary>
        /// Starts as four null slots. Read fills all four, but a snapshot built by hand must set
        /// each slot before Write, because Write reads fields from every entry.
        /// </summary>
        public FriendUnitState[] units = new FriendUnitState[4];
        public FriendAimState[] aim = new FriendAimState[4];
        public int columns;
        public int rows;
        /// <summary>
        /// Run text in the "mm2t1" encoding, which Write tags and Read requires; it is carried as
        /// an opaque string here.
        /// </summary>
        public string terrainRuns = "";
        public int terrainHash;

        /// <summary>
        /// Writes the root object with a fixed "mm2s1" schema tag, then the units and aim arrays,
        /// then a nested terrain object. Write always emits dragSpeedBits, even though Read accepts
        /// aims without it.
        /// </summary>
        public void Write(FriendJsonWriter w)
        {
            w.Begin()
                .Prop("schema", "mm2s1")
                .Prop("turn", turn)
                .Prop("unit", unit)
                .Prop("cursor", cursor)
                .Prop("aliveMask", aliveMask)
                .Prop("windLevel", windLevel)
                .Prop("windBits", windBits)
                .Prop("shots", shots)
                .Prop("over", over)
                .Prop("winner", winner);

            // Key opens the property name and BeginArray its value; each element is a full
            // Begin/End object.
            w.Key("units").BeginArray();
            foreach (FriendUnitState state in units)
            {
                w.Begin()
                    .Prop("xBits", state.xBits)
                    .Prop("yBits", state.yBits)
                    .Prop("hpBits", state.hpBits)
                    .Prop("floor", state.floor)
                    .End();
            }
            w.EndArray();

            w.Key("aim").BeginArray();
            foreach (FriendAimState state in aim)
            {
                w.Begin()
                    .Prop("angleBits", state.angleBits)
                    .Prop("powerBits", state.powerBits)
                    .Prop("dragSpeedBits", state.dragSpeedBits)
                    .End();
            }
            w.EndArray();

            // The terrain object nests inside the root, so it needs its own End before the root's
            // closing End.
            w.Key("terrain").Begin()
                .Prop("columns", columns)
                .Prop("rows", rows)
                .Prop("enc", "mm2t1")
                .Prop("runs", terrainRuns)
                .Prop("hash", terrainHash)
                .End();
            // Closes the root object opened by the first Begin.
            w.End();
        }

        public string ToJson()
        {
            // The snapshot gets a far larger number than the 512 the command and outcome use,
            // since it carries the terrain run string.
            FriendJsonWriter writer = new FriendJsonWriter(65536);
            Write(writer);
            return writer.ToString();
        }

        /// <summary>
        /// Takes the output of a JSON parse, not raw text. It validates tags and counts as it goes
        /// and throws FormatException on the first mismatch, so a returned snapshot has a two-entry
        /// cursor and four units and aims.
        /// </summary>
        public static FriendSnapshot Read(object parsed)
        {
            Dictionary<string, object> root = FriendJson.Obj(parsed, "snapshot");
            // The schema is checked before any other field is read, so input in another schema
            // fails here instead of partway through.
            if (FriendJson.Str(root, "schema") != "mm2s1")
            {
                throw new FormatException("Snapshot schema is not mm2s1");
            }

            FriendSnapshot snapshot = new FriendSnapshot
            {
                turn = FriendJson.Int(root, "turn"),
                unit = FriendJson.Int(root, "unit"),
                cursor = FriendJson.Ints(root, "cursor"),
                aliveMask = FriendJson.Int(root, "aliveMask"),
                windLevel = FriendJson.Int(root, "windLevel"),
                windBits = FriendJson.Int(root, "windBits"),
                shots = FriendJson.Int(root, "shots"),
                over = FriendJson.Bool(root, "over"),
                winner = FriendJson.Int(root, "winner")
            };
            if (snapshot.cursor.Length != 2)
            {
                throw new FormatException("cursor needs two entries");
            }

            List<object> unitList = FriendJson.Arr(FriendJson.Get(root, "units"), "units");
            List<object> aimList = FriendJson.Arr(FriendJson.Get(root, "aim"), "aim");
            // Both lists must have exactly four entries; the loop below indexes them directly and
            // writes into the four-slot arrays from the field initializers.
            if (unitList.Count != 4 || aimList.Count != 4)
            {
                throw new FormatException("Snapshot needs four units and four aims");
            }

            for (int i = 0; i < 4; i++)
            {
                Dictionary<string, object> unitObj = FriendJson.Obj(unitList[i], "unit");
                snapshot.units[i] = new FriendUnitState
                {
                    xBits = FriendJson.Int(unitObj, "xBits"),
                    yBits = FriendJson.Int(unitObj, "yBits"),
                    hpBits = FriendJson.Int(unitObj, "hpBits"),
                    floor = FriendJson.Int(unitObj, "floor")
                };

                Dictionary<string, object> aimObj = FriendJson.Obj(aimList[i], "aim");
                // A missing dragSpeedBits falls back to FriendFormat.MinusOneBits, so input
                // written without that key still loads.
                snapshot.aim[i] = new FriendAimState
                {
                    angleBits = FriendJson.Int(aimObj, "angleBits"),
                    powerBits = FriendJson.Int(aimObj, "powerBits"),
                    dragSpeedBits = FriendJson.Has(aimObj, "dragSpeedBits")
                        ? FriendJson.Int(aimObj, "dragSpeedBits")
                        : FriendFormat.MinusOneBits
                };
            }

            Dictionary<string, object> terrain = FriendJson.Obj(FriendJson.Get(root, "terrain"), "terrain");
            // The terrain encoding tag is checked before columns, rows or runs are read.
            if (FriendJson.Str(terrain, "enc") != "mm2t1")
            {
                throw new FormatException("Terrain encoding is not mm2t1");
            }
            snapshot.columns = FriendJson.Int(terrain, "columns");
            snapshot.rows = FriendJson.Int(terrain, "rows");
            snapshot.terrainRuns = FriendJson.Str(terrain, "runs");
            // The hash is stored as read; nothing here compares it against the runs.
            snapshot.terrainHash = FriendJson.Int(terrain, "hash");
            return snapshot;
        }
    }

    /// <summary>
    /// Starting parameters for a match; it is read without validation of array lengths.
    /// </summary>
    public sealed class FriendSetup
    {
        public string arena = "";
        public int terrain;
        public int seed;
        public int[] crewA = new int[2];
        public int[] crewB = new int[2];
        public int first;
        /// <summary>
        /// Four entries, the first two 0 and the last two 1. Read keeps this default when the input
        /// has no owners key.
        /// </summary>
        public int[] owners = new int[] { 0, 0, 1, 1 };

        /// <summary>
        /// Joins arena and terrain number with a double underscore, e.g. arena "dunes" with terrain
        /// 3 gives "dunes__3".
        /// </summary>
        public string CellKey
        {
            get { return arena + "__" + terrain.ToString(); }
        }

        public void Write(FriendJsonWriter w)
        {
            w.Begin()
                .Prop("arena", arena)
                .Prop("terrain", terrain)
                .Prop("seed", seed)
                .Prop("crewA", crewA)
                .Prop("crewB", crewB)
                .Prop("first", first)
                .Prop("owners", owners)
                .End();
        }

        /// <summary>
        /// Unlike the snapshot reader, it checks no tag and no lengths, so crewA, crewB and owners
        /// keep whatever lengths the input has.
        /// </summary>
        public static FriendSetup Read(object parsed)
        {
            Dictionary<string, object> root = FriendJson.Obj(parsed, "setup");
            FriendSetup setup = new FriendSetup
            {
                arena = FriendJson.Str(root, "arena"),
                terrain = FriendJson.Int(root, "terrain"),
                seed = FriendJson.Int(root, "seed"),
                crewA = FriendJson.Ints(root, "crewA"),
                crewB = FriendJson.Ints(root, "crewB"),
                first = FriendJson.Int(root, "first")
            };
            if (FriendJson.Has(root, "owners"))
            {
                setup.owners = FriendJson.Ints(root, "owners");
            }
            return setup;
        }
    }

    /// <summary>
    /// One turn's input; movesBits may hold any number of entries, including none.
    /// </summary>
    public sealed class FriendCommand
    {
        public int[] movesBits = new int[0];
        public int xBits;
        public int yBits;
        public int angleBits;
        public int powerBits;
        public int dragSpeedBits;
        public int[] originBits = new int[2];
        public int[] velocityBits = new int[2];
        public int windBits;

        public void Write(FriendJsonWriter w)
        {
            w.Begin()
                .Prop("movesBits", movesBits)
                .Prop("xBits", xBits)
                .Prop("yBits", yBits)
                .Prop("angleBits", angleBits)
                .Prop("powerBits", powerBits)
                .Prop("dragSpeedBits", dragSpeedBits)
                .Prop("originBits", originBits)
                .Prop("velocityBits", velocityBits)
                .Prop("windBits", windBits)
                .End();
        }

        public string ToJson()
        {
            FriendJsonWriter writer = new FriendJsonWriter(512);
            Write(writer);
            return writer.ToString();
        }

        /// <summary>
        /// movesBits may be any length, but originBits and velocityBits must have exactly two
        /// entries or a FormatException is thrown after all fields are read. A missing
        /// dragSpeedBits becomes FriendFormat.MinusOneBits, as in the snapshot aims.
        /// </summary>
        public static FriendCommand Read(object parsed)
        {
            Dictionary<string, object> root = FriendJson.Obj(parsed, "command");
            FriendCommand command = new FriendCommand
            {
                movesBits = FriendJson.Ints(root, "movesBits"),
                xBits = FriendJson.Int(root, "xBits"),
                yBits = FriendJson.Int(root, "yBits"),
                angleBits = FriendJson.Int(root, "angleBits"),
                powerBits = FriendJson.Int(root, "powerBits"),
                dragSpeedBits = FriendJson.Has(root, "dragSpeedBits")
                    ? FriendJson.Int(root, "dragSpeedBits")
                    : FriendFormat.MinusOneBits,
                originBits = FriendJson.Ints(root, "originBits"),
                velocityBits = FriendJson.Ints(root, "velocityBits"),
                windBits = FriendJson.Int(root, "windBits")
            };
            if (command.originBits.Length != 2 || command.velocityBits.Length != 2)
            {
                throw new FormatException("originBits/velocityBits need two entries");
            }
            return command;
        }

        /// <summary>
        /// Copies the three arrays instead of sharing them, so changing the clone's moves, origin
        /// or velocity leaves this command untouched.
        /// </summary>
        public FriendCommand Clone()
        {
            return new FriendCommand
            {
                movesBits = (int[])movesBits.Clone(),
                xBits = xBits,
                yBits = yBits,
                angleBits = angleBits,
                powerBits = powerBits,
                dragSpeedBits = dragSpeedBits,
                windBits = windBits,
                originBits = (int[])originBits.Clone(),
                velocityBits = (int[])velocityBits.Clone()
            };
        }
    }

    public sealed class FriendDamage
    {
        public int unit;
        public int hpBeforeBits;
        public int hpAfterBits;
    }

    /// <summary>
    /// Result of resolving one command. hitBody, nextUnit and winner default to -1; damage and
    /// knockouts start empty and are written as empty arrays if nothing is added.
    /// </summary>
    public sealed class FriendOutcome
    {
        public bool fired;
        public bool landed;
        public int[] contactBits = new int[2];
        public int hitBody = -1;
        public int flightSteps;
        public List<FriendDamage> damage = new List<FriendDamage>();
        public List<int> knockouts = new List<int>();
        public int removedCells;
        public int nextUnit = -1;
        public bool over;
        public int winner = -1;

        public void Write(FriendJsonWriter w)
        {
            w.Begin()
                .Prop("fired", fired)
                .Prop("landed", landed)
                .Prop("contactBits", contactBits)
                .Prop("hitBody", hitBody)
                .Prop("flightSteps", flightSteps);

            // Damage entries are written in list order, one object per entry.
            w.Key("damage").BeginArray();
            foreach (FriendDamage entry in damage)
            {
                w.Begin()
                    .Prop("unit", entry.unit)
                    .Prop("hpBeforeBits", entry.hpBeforeBits)
                    .Prop("hpAfterBits", entry.hpAfterBits)
                    .End();
            }
            w.EndArray();

            // The knockout list is copied to an array for Prop. The final End closes the object
            // opened at the start of Write.
            w.Prop("knockouts", knockouts.ToArray())
                .Prop("removedCells", removedCells)
                .Prop("nextUnit", nextUnit)
                .Prop("over", over)
                .Prop("winner", winner)
                .End();
        }

        public string ToJson()
        {
            FriendJsonWriter writer = new FriendJsonWriter(512);
            Write(writer);
            return writer.ToString();
        }
    }

    /// <summary>
    /// Reports how a submitted command was replayed. feet and launch are free-text labels that
    /// default to "none".
    /// </summary>
    public sealed class FriendAdoption
    {
        public bool reachedFire;
        public int movesApplied;
        public int movesVoid;
        public int[] replayedFeetBits = new int[2];
        public string feet = "none";
        public int[] feetBits = new int[2];
        public int[] serverOriginBits = new int[2];
        public int[] serverVelocityBits = new int[2];
        public string launch = "none";
        public int[] originBits = new int[2];
        public int[] velocityBits = new int[2];

        public void Write(FriendJsonWriter w)
        {
            w.Begin()
                .Prop("reachedFire", reachedFire)
                .Prop("movesApplied", movesApplied)
                .Prop("movesVoid", movesVoid)
                .Prop("replayedFeetBits", replayedFeetBits)
                .Prop("feet", feet)
                .Prop("feetBits", feetBits)
                .Prop("serverOriginBits", serverOriginBits)
                .Prop("serverVelocityBits", serverVelocityBits)
                .Prop("launch", launch)
                .Prop("originBits", originBits)
                .Prop("velocityBits", velocityBits)
                .End();
        }

        public string ToJson()
        {
            FriendJsonWriter writer = new FriendJsonWriter(512);
            Write(writer);
            return writer.ToString();
        }
    }

    /// <summary>
    /// Thrown to refuse a command. It can also render itself as an error reply, so the reason
    /// survives both as an exception and as JSON.
    /// </summary>
    public sealed class FriendRejection : Exception
    {
        public readonly string Reason;
        public readonly int[] ServerBits;

        /// <summary>
        /// The message joins reason and detail with ": ", e.g. reason "bad_move" and detail "too
        /// far" give "bad_move: too far".
        /// </summary>
        public FriendRejection(string reason, string detail, int[] serverBits = null)
            : base(reason + ": " + detail)
        {
            Reason = reason;
            ServerBits = serverBits;
        }

        public string ToJson()
        {
            FriendJsonWriter writer = new FriendJsonWriter(256);
            // The reply always has ok false and error "illegal_command". Its detail field carries
            // the combined Message, not just the detail argument.
            writer.Begin()
                .Prop("ok", false)
                .Prop("error", "illegal_command")
                .Prop("reason", Reason)
                .Prop("detail", Message);
            // serverBits is left out entirely when null, not written as null.
            if (ServerBits != null)
            {
                writer.Prop("serverBits", ServerBits);
            }
            return writer.End().ToString();
        }
    }
}
