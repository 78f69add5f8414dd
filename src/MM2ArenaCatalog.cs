/*
 * Holds the fixed set of arenas and turns an arena id plus a terrain kind into a board. Each
 * Bundle derives ground height from four numbers through a sum of two sines, and builds one
 * MM2ArenaSuiteData grid per rostered kind on first request, then caches it. MM2TerrainSelection
 * decides which arena and kind pairs are offered or eligible online, and maps kinds to cell ids
 * and to the scene's layout and preset values. MM2ArenaSuiteProof parses a cell id back and
 * accepts it only when the pair is on the roster. Every lookup goes through MM2ArenaCatalog.Find,
 * so an unknown id gives null, false or a reason string rather than an exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    // The arenas shipped with the game. The menu, the scene, the room service and the saved-match
    // service all read boards from here, so a cell id names the same board everywhere.
    public static class MM2ArenaCatalog
    {
        /// <summary>
        /// One arena: its name, colours, approved terrain roster and ground profile. Boards are
        /// built from the profile alone, so every device builds them bit for bit alike.
        /// </summary>
        public sealed class Bundle
        {
            public readonly string Id, Label;
            public readonly MM2ArenaSuiteData.Theme Theme;
            /// <summary>
            /// Stores the array passed in, not a copy; Turquoise and Classic both hold All6 itself,
            /// so changing one roster changes the other.
            /// </summary>
            internal readonly MM2TerrainKind[] Roster;
            // Classic has no authored suites; its layered kinds come from the presets.
            internal readonly bool HasSuites;
            /// <summary>
            /// level is the mean height, swell the amplitude, wave the angular frequency per unit
            /// of x, phase the offset; Ground combines them.
            /// </summary>
            readonly float level, swell, wave, phase;
            readonly Dictionary<MM2TerrainKind, MM2ArenaSuiteData> suites = new Dictionary<MM2TerrainKind, MM2ArenaSuiteData>();

            /// <summary>
            /// authored sets HasSuites; roster is taken as params, so the order given here is the
            /// roster order FirstOffered relies on.
            /// </summary>
            internal Bundle(string id, string label, bool authored, float level, float swell, float wave, float phase,
                Color dark, Color light, Color dust, params MM2TerrainKind[] roster)
            {
                Id = id; Label = label; HasSuites = authored; Roster = roster;
                this.level = level; this.swell = swell; this.wave = wave; this.phase = phase;
                Theme = new MM2ArenaSuiteData.Theme(dark, light, dust);
            }

            /// <summary>Height of the ground at x (0..48), without breakable cover or upper floors.</summary>
            public float Ground(MM2TerrainKind kind, float x)
            {
                // A main wave plus a half-height wave at 2.3 times the frequency. For Turquoise at
                // x = 0: 7 + 1.2·sin(0.3) + 0.6·sin(0.51) ≈ 7 + 0.355 + 0.293 ≈ 7.65.
                float y = level + swell * MathF.Sin(x * wave + phase) + 0.5f * swell * MathF.Sin(x * wave * 2.3f + phase * 1.7f);
                // The ridge is a smooth 7-unit hump over the middle 14 units.
                if (kind == MM2TerrainKind.CentralRidge && Mathf.Abs(x - 24f) < 7f)
                    y += 3.5f * (1f + MathF.Cos(MathF.PI * (x - 24f) / 7f));
                // At x = 24 the ridge term is 3.5·(1 + cos 0) = 7; at x = 17 or 31 it is 3.5·(1 +
                // cos π) = 0, so it joins the rolling ground without a step.
                return y;
            }

            /// <summary>The top of everything at x, breakable cover included: the classic heightmap.</summary>
            public float Surface(MM2TerrainKind kind, float x)
            {
                float y = Ground(kind, x);
                // Cover raises the top by CoverHeight only inside the InCover bands, x in [16.5,
                // 18) and (30, 31.5]; every other kind returns Ground unchanged.
                return kind == MM2TerrainKind.Barricades && MM2ArenaSuiteData.InCover(x) ? y + MM2ArenaSuiteData.CoverHeight : y;
            }

            /// <summary>The authored board of a cell, or null where this arena has none.</summary>
            public MM2ArenaSuiteData Suite(MM2TerrainKind kind)
            {
                // Returns null for Classic and for any kind outside this arena's roster, so
                // callers can use null as "no authored board".
                if (!HasSuites || Array.IndexOf(Roster, kind) < 0) return null;
                MM2ArenaSuiteData data;
                // Built lazily and kept for the bundle's lifetime, so repeated calls for one kind
                // return the same instance.
                if (!suites.TryGetValue(kind, out data)) suites[kind] = data = new MM2ArenaSuiteData(this, kind);
                return data;
            }
        }

        /// <summary>
        /// Shared by Turquoise and Classic as their full roster, in the order Standard first.
        /// </summary>
        static readonly MM2TerrainKind[] All6 =
        {
            MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.Barricades,
            MM2TerrainKind.TwoLevels, MM2TerrainKind.ShelteredOutposts, MM2TerrainKind.BreakableBoulder
        };

        /// <summary>
        /// Find scans this array in order; an id listed twice would only ever reach its first
        /// entry.
        /// </summary>
        static readonly Bundle[] Arenas =
        {
            new Bundle("lunar-turquoise", "Turquoise Quarry", true, 7f, 1.2f, 0.21f, 0.3f,
                new Color(0.05f, 0.3f, 0.3f), new Color(0.45f, 0.85f, 0.8f), new Color(0.7f, 0.85f, 0.82f), All6),
            new Bundle("lunar-silica", "Silica Works", true, 6.5f, 0.8f, 0.17f, 1.1f,
                new Color(0.3f, 0.3f, 0.33f), new Color(0.85f, 0.86f, 0.9f), new Color(0.9f, 0.9f, 0.92f),
                MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.Barricades,
                MM2TerrainKind.TwoLevels, MM2TerrainKind.ShelteredOutposts),
            new Bundle("lunar-basalt", "Basalt Steps", true, 7.5f, 1.5f, 0.13f, 2.0f,
                new Color(0.12f, 0.12f, 0.14f), new Color(0.45f, 0.45f, 0.5f), new Color(0.6f, 0.6f, 0.62f),
                MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.TwoLevels, MM2TerrainKind.BreakableBoulder),
            new Bundle("lunar-ember", "Ember Flats", true, 6f, 0.6f, 0.25f, 0.7f,
                new Color(0.35f, 0.12f, 0.06f), new Color(0.95f, 0.55f, 0.3f), new Color(0.85f, 0.6f, 0.45f),
                MM2TerrainKind.Standard, MM2TerrainKind.Barricades, MM2TerrainKind.ShelteredOutposts, MM2TerrainKind.BreakableBoulder),
            new Bundle("lunar-frost", "Frost Hollow", true, 8f, 1.0f, 0.19f, 2.6f,
                new Color(0.15f, 0.22f, 0.35f), new Color(0.8f, 0.9f, 1f), new Color(0.9f, 0.95f, 1f),
                MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.Barricades,
                MM2TerrainKind.TwoLevels, MM2TerrainKind.ShelteredOutposts),
            new Bundle("lunar-dune", "Dune Sea", true, 6.8f, 1.8f, 0.11f, 1.6f,
                new Color(0.3f, 0.25f, 0.15f), new Color(0.9f, 0.8f, 0.55f), new Color(0.9f, 0.85f, 0.7f),
                MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.ShelteredOutposts, MM2TerrainKind.BreakableBoulder),
            // The scene's default before any choice; not offered to players.
            new Bundle("classic", "Classic", false, 7f, 1f, 0.2f, 0f,
                new Color(0.2f, 0.2f, 0.22f), new Color(0.7f, 0.7f, 0.72f), new Color(0.8f, 0.8f, 0.8f), All6),
        };

        /// <summary>
        /// Listed by hand; Classic appears in Arenas but is left out here, which keeps it out of
        /// Public, OfferedCells and online play.
        /// </summary>
        public static readonly string[] PublicIds =
            { "lunar-turquoise", "lunar-silica", "lunar-basalt", "lunar-ember", "lunar-frost", "lunar-dune" };

        public static bool Public(string id)
        {
            return Array.IndexOf(PublicIds, id) >= 0;
        }

        internal static Bundle Find(string id)
        {
            // Linear scan with ordinal string equality; a null id matches nothing and yields null.
            foreach (var arena in Arenas) if (arena.Id == id) return arena;
            return null;
        }

        public static string Label(string id)
        {
            var arena = Find(id);
            // An unknown id is shown as the id itself rather than as an empty label.
            return arena != null ? arena.Label : id;
        }

        public static bool TryLoad(string id, out Bundle bundle, out string reason)
        {
            bundle = Find(id);
            // reason is "" on success and a sentence naming the id on failure; the bool carries
            // the result.
            reason = bundle == null ? "No arena named " + id + " is installed" : "";
            return bundle != null;
        }
    }

    // Which terrain kinds each arena offers, and how kinds map to the scene's legacy selection.
    public static class MM2TerrainSelection
    {
        /// <summary>
        /// The kinds players can choose; Slugs holds further names past these six that no arena's
        /// roster shown here contains.
        /// </summary>
        public static readonly MM2TerrainKind[] PublicKinds =
        {
            MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.Barricades,
            MM2TerrainKind.TwoLevels, MM2TerrainKind.ShelteredOutposts, MM2TerrainKind.BreakableBoulder
        };

        // Cell id slugs, indexed by kind.
        static readonly string[] Slugs =
        {
            "standard", "ridge", "barricades", "two-levels", "outposts", "boulder", "twin-bulwarks", "bowl",
            "twin-peaks", "terraces", "hills", "quarry", "causeway", "courtyard"
        };

        public static bool Public(MM2TerrainKind kind)
        {
            return Array.IndexOf(PublicKinds, kind) >= 0;
        }

        public static bool PairAllowed(string arena, MM2TerrainKind kind)
        {
            var bundle = MM2ArenaCatalog.Find(arena);
            return bundle != null && Array.IndexOf(bundle.Roster, kind) >= 0;
        }

        // Every rostered kind ships installed in this build.
        public static bool Offered(string arena, MM2TerrainKind kind)
        {
            // Same answer as PairAllowed: true only when the arena is found and its roster
            // contains the kind.
            return PairAllowed(arena, kind);
        }

        public static string Unavailable(string arena, MM2TerrainKind kind)
        {
            if (MM2ArenaCatalog.Find(arena) == null) return "No arena named " + arena + " is installed.";
            // Returns "" when the pair is offered; an unknown arena is reported before the kind is
            // checked.
            return Offered(arena, kind) ? "" : Label(kind) + " is not offered on " + MM2ArenaCatalog.Label(arena) + ".";
        }

        public static bool RosterRetired(string arena, MM2TerrainKind kind)
        {
            // True only for a known arena and a public kind that the roster leaves out, e.g.
            // Silica Works with BreakableBoulder.
            return MM2ArenaCatalog.Find(arena) != null && Public(kind) && !PairAllowed(arena, kind);
        }

        public static MM2TerrainKind FirstOffered(string arena)
        {
            var bundle = MM2ArenaCatalog.Find(arena);
            // Every roster here starts with Standard, so a known arena currently yields Standard,
            // and an unknown one falls back to it too.
            return bundle != null ? bundle.Roster[0] : MM2TerrainKind.Standard;
        }

        public static bool SuiteOnly(MM2TerrainKind kind)
        {
            // Relies on enum order: every kind declared from TwinBulwarks on counts as suite-only.
            return kind >= MM2TerrainKind.TwinBulwarks;
        }

        public static bool SuiteAvailable(string arena, MM2TerrainKind kind)
        {
            var bundle = MM2ArenaCatalog.Find(arena);
            // Goes through Bundle.Suite, so this builds and caches the grid on first call for a
            // rostered kind of an authored arena.
            return bundle != null && bundle.Suite(kind) != null;
        }

        public static string ArtLabel(string arena, MM2TerrainKind kind)
        {
            return "classic ground";
        }

        public static string Label(MM2TerrainKind kind)
        {
            // The enum names read as words: TwoLevels -> "Two Levels".
            string name = kind.ToString();
            // Each capital after the first character gets a space before it, so CentralRidge
            // becomes "Central Ridge".
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i])) text.Append(' ');
                text.Append(name[i]);
            }
            return text.ToString();
        }

        public static string Description(MM2TerrainKind kind)
        {
            switch (kind)
            {
                case MM2TerrainKind.Standard: return "Rolling ground from side to side.";
                case MM2TerrainKind.CentralRidge: return "A tall ridge between the two crews.";
                case MM2TerrainKind.Barricades: return "Breakable cover in front of each crew.";
                case MM2TerrainKind.TwoLevels: return "Each crew starts on a raised shelf.";
                case MM2TerrainKind.ShelteredOutposts: return "Each crew starts under a breakable roof.";
                case MM2TerrainKind.BreakableBoulder: return "A breakable boulder in the middle.";
                // Kinds without a written sentence fall back to their spaced label with a full
                // stop.
                default: return Label(kind) + ".";
            }
        }

        public static MM2LayeredPreset LayeredFor(MM2TerrainKind kind)
        {
            // Only the two shelf kinds carry a layered preset; every other kind maps to None.
            return kind == MM2TerrainKind.TwoLevels ? MM2LayeredPreset.TwoLevels
                : kind == MM2TerrainKind.ShelteredOutposts ? MM2LayeredPreset.ShelteredOutposts : MM2LayeredPreset.None;
        }

        public static MM2LayoutKind LayoutFor(MM2TerrainKind kind)
        {
            // Only CentralRidge and Barricades carry a layout; the other kinds map to Default.
            return kind == MM2TerrainKind.CentralRidge ? MM2LayoutKind.CentralRidge
                : kind == MM2TerrainKind.Barricades ? MM2LayoutKind.BreakableCover : MM2LayoutKind.Default;
        }

        public static MM2TerrainKind From(MM2LayoutKind layout, MM2LayeredPreset preset, bool boulder)
        {
            // Counts how many of the three inputs are set, so a mixed request can be refused
            // before any mapping.
            int set = (layout != MM2LayoutKind.Default ? 1 : 0) + (preset != MM2LayeredPreset.None ? 1 : 0) + (boulder ? 1 : 0);
            // For example From(CentralRidge, TwoLevels, false) throws, while From(Default, None,
            // false) returns Standard.
            if (set > 1) throw new ArgumentException("A terrain has one layout, one preset or a boulder, not several.");
            // Boulder wins first, then the presets, then the layouts; with at most one set the
            // order only matters for readability.
            if (boulder) return MM2TerrainKind.BreakableBoulder;
            if (preset == MM2LayeredPreset.TwoLevels) return MM2TerrainKind.TwoLevels;
            if (preset == MM2LayeredPreset.ShelteredOutposts) return MM2TerrainKind.ShelteredOutposts;
            if (layout == MM2LayoutKind.CentralRidge) return MM2TerrainKind.CentralRidge;
            return layout == MM2LayoutKind.BreakableCover ? MM2TerrainKind.Barricades : MM2TerrainKind.Standard;
        }

        public static string CellId(string arena, MM2TerrainKind kind)
        {
            // For example "lunar-basalt" with the kind at slug index 1 gives
            // "lunar-basalt--ridge"; a kind past the end of Slugs throws.
            return arena + "--" + Slugs[(int)kind];
        }

        internal static bool TryKind(string slug, out MM2TerrainKind kind)
        {
            int i = Array.IndexOf(Slugs, slug);
            // On a miss the out value is still set, to the kind at index 0, but the false result
            // is what callers must check.
            kind = (MM2TerrainKind)Mathf.Max(0, i);
            return i >= 0;
        }

        // Rooms and saved matches restore boards cell by cell, so they need an authored suite.
        public static bool OnlineEligible(string arena, MM2TerrainKind kind)
        {
            // Classic fails the Public arena test, so it is never eligible even though it has a
            // roster.
            return MM2ArenaCatalog.Public(arena) && Public(kind) && SuiteAvailable(arena, kind);
        }

        public static bool Supported(string arena, MM2TerrainKind kind)
        {
            MM2ArenaCatalog.Bundle bundle;
            string reason;
            // The reason string is discarded; only whether the arena loads and the pair is offered
            // matters.
            return MM2ArenaCatalog.TryLoad(arena, out bundle, out reason) && Offered(arena, kind);
        }
    }

    public static class MM2ArenaSuiteProof
    {
        /// <summary>Reads a cell id ("arena--model"); false unless it names a board of the catalogue.</summary>
        public static bool TrySplit(string cell, out string arena, out string model, out MM2TerrainKind terrain)
        {
            // Splits at the first "--"; arena ids and slugs use single hyphens only, so
            // "lunar-basalt--ridge" splits into "lunar-basalt" and "ridge".
            int cut = cell == null ? -1 : cell.IndexOf("--", StringComparison.Ordinal);
            arena = cut < 0 ? null : cell.Substring(0, cut);
            model = cut < 0 ? null : cell.Substring(cut + 2);
            terrain = MM2TerrainKind.Standard;
            // A null cell or one without "--" returns false with arena and model null; a known
            // slug on an arena that does not roster it also returns false.
            return cut >= 0 && MM2TerrainSelection.TryKind(model, out terrain) && MM2TerrainSelection.PairAllowed(arena, terrain);
        }
    }

    /// <summary>
    /// The authored board of one cell: a grid of solid cells over x 0..WorldWidth, row 0 at
    /// BottomY, with the spawn places and colours.
    /// </summary>
    public sealed class MM2ArenaSuiteData
    {
        public readonly struct Theme
        {
            public readonly Color Dark, Light, Dust;
            public Theme(Color dark, Color light, Color dust) { Dark = dark; Light = light; Dust = dust; }
        }

        internal const float CoverHeight = 3f;
        public const float CellSize = 0.5f, BottomY = 0f;
        public const int Columns = 96, Rows = 48;
        /// <summary>
        /// 96 columns of 0.5 give a width of 48, matching the 0..48 x range that Ground and the
        /// spawn code use.
        /// </summary>
        public float WorldWidth { get { return Columns * CellSize; } }
        public readonly string CellId;
        public readonly MM2TerrainKind Kind;
        public readonly Theme Palette;
        /// <summary>
        /// Row-major: the cell at row r, column c lives at r * Columns + c, with row 0 at the
        /// bottom.
        /// </summary>
        readonly bool[] solid = new bool[Columns * Rows];

        internal MM2ArenaSuiteData(MM2ArenaCatalog.Bundle arena, MM2TerrainKind kind)
        {
            CellId = MM2TerrainSelection.CellId(arena.Id, kind);
            Kind = kind;
            Palette = arena.Theme;
            // Shelves and roofs sit level over their span, above its highest ground.
            float shelf = 0f;
            // Samples both mirrored spans, 3..15 and 33..45, every half unit, so both shelves sit
            // at the same height above the higher ground of either side.
            for (float x = 3f; x <= 15f; x += CellSize)
                shelf = Mathf.Max(shelf, Mathf.Max(arena.Ground(kind, x), arena.Ground(kind, 48f - x)));
            // Two Levels lifts its slab 4.5 above that peak, outposts 3.5; other kinds compute
            // shelf but never use it.
            shelf += kind == MM2TerrainKind.TwoLevels ? 4.5f : 3.5f;
            // The boulder is a disc of radius 3.5 centred 3 units above the ground at mid-arena.
            float boulderY = arena.Ground(kind, 24f) + 3f;
            for (int c = 0; c < Columns; c++)
            {
                // Tests each cell at its centre, so column 0 is sampled at x = 0.25 and column 95
                // at 47.75; near is the distance to the closer edge.
                float x = (c + 0.5f) * CellSize, near = Mathf.Min(x, 48f - x), ground = arena.Ground(kind, x);
                for (int r = 0; r < Rows; r++)
                {
                    // Row centres run from 0.25 up to 23.75 for row 47.
                    float y = BottomY + (r + 0.5f) * CellSize;
                    bool s = y < ground;
                    if (kind == MM2TerrainKind.Barricades) s |= InCover(x) && y < ground + CoverHeight;
                    else if (kind == MM2TerrainKind.BreakableBoulder) s |= (x - 24f) * (x - 24f) + (y - boulderY) * (y - boulderY) < 3.5f * 3.5f;
                    else if (kind == MM2TerrainKind.TwoLevels || kind == MM2TerrainKind.ShelteredOutposts)
                    {
                        // A slab from 3 to 15 (mirrored), one unit thick, on a pillar at each end.
                        bool slab = near >= 3f && near < 15f && y >= shelf && y < shelf + 1f;
                        // Each pillar is one column wide, under both ends of the slab, and rises
                        // from the bottom to the slab's underside.
                        bool pillar = (near >= 3f && near < 3.5f || near >= 14.5f && near < 15f) && y < shelf;
                        s |= slab || pillar;
                    }
                    solid[r * Columns + c] = s;
                }
            }
        }

        internal static bool InCover(float x)
        {
            float near = Mathf.Min(x, 48f - x);
            // Mirrored: true for x in [16.5, 18) or (30, 31.5], a band 1.5 wide in front of each
            // crew.
            return near >= 16.5f && near < 18f;
        }

        /// <summary>A fresh copy of the grid, row-major (row * Columns + column), for a new terrain model.</summary>
        public bool[] Cells()
        {
            // A clone, so the caller can carve the grid without touching the cached board other
            // calls share.
            return (bool[])solid.Clone();
        }

        /// <summary>
        /// Spawn xs left to right, teamSize per side (side 0 on the left), drawn toward the middle
        /// by the spacing and Layout Test of the coming load.
        /// </summary>
        public float[] SpawnX(int teamSize)
        {
            // AppliedCloser pulls every spawn toward x = 24; at 0 they stay where authored.
            float keep = 1f - MM2Spacing.AppliedCloser;
            var xs = new float[teamSize * 2];
            for (int i = 0; i < teamSize; i++)
            {
                // One carrier per side stands at 8; larger teams spread evenly from 5 to 11, which
                // also avoids dividing by teamSize - 1 = 0.
                float x = teamSize == 1 ? 8f : 5f + 6f * i / (teamSize - 1);
                // With keep = 0.75, x = 8 gives 24 - 16·0.75 = 12; teamSize 2 with keep 1 gives 5,
                // 11, 37, 43; teamSize 0 yields an empty array.
                xs[i] = 24f - (24f - x) * keep;
                xs[teamSize * 2 - 1 - i] = 48f - xs[i];
            }
            return xs;
        }

        // Furthest x from its own edge a spawn may stand and keep its authored footing.
        internal static float Reach(MM2TerrainKind kind)
        {
            switch (kind)
            {
                // Each limit is a distance from the crew's own edge, measured like near in the
                // constructor.
                case MM2TerrainKind.TwoLevels: return 13.5f;
                case MM2TerrainKind.ShelteredOutposts: return 14f;
                case MM2TerrainKind.Barricades:
                case MM2TerrainKind.CentralRidge: return 16f;
                default: return 20f;
            }
        }

        public Vector3 Project(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }
    }

    public static class MM2Layout
    {
        public static string Label(MM2LayoutKind kind)
        {
            // Default has no label and yields "".
            return kind == MM2LayoutKind.CentralRidge ? "Central ridge" : kind == MM2LayoutKind.BreakableCover ? "Breakable cover" : "";
        }
    }
}
