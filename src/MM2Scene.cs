/*
 * Holds the player's arena and terrain choice, turns it into board objects, and places carriers
 * and the camera. Awake restores the choice from PlayerPrefs and builds the camera and the carrier
 * parent. ReloadArena validates the choice, builds a classic heightmap plus at most one suite,
 * boulder or layered board, and swaps them in together. MM2ClassicTerrain keeps a sampled height
 * line that carving lowers and ResetTerrain restores, and MM2LayeredArena wraps a cell model
 * rebuilt from authored cells.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The arena the duel plays on: the chosen arena and terrain, the loaded boards, the carriers
    /// and the camera. Setting the selection loads nothing; ReloadArena does.
    /// </summary>
    public sealed class MM2Scene : MonoBehaviour
    {
        const string ArenaKey = "Moonmail2.Arena.v1", TerrainKey = "mm2.terrain.approved.v1";

        MM2LayoutKind selectedLayout;
        MM2LayeredPreset selectedPreset;
        bool selectedBoulder;
        // A suite-only kind has no legacy trio; it holds until a legacy setter writes.
        MM2TerrainKind? suiteOnly;
        GameObject carrierRoot;

        public string SelectedArenaId { get; set; } = "classic";
        public MM2LayoutKind SelectedLayout { get { return selectedLayout; } set { selectedLayout = value; suiteOnly = null; } }
        public MM2LayeredPreset SelectedLayeredPreset { get { return selectedPreset; } set { selectedPreset = value; suiteOnly = null; } }
        public bool SelectedBoulder { get { return selectedBoulder; } set { selectedBoulder = value; suiteOnly = null; } }

        public MM2TerrainKind SelectedTerrain
        {
            get { return suiteOnly ?? MM2TerrainSelection.From(selectedLayout, selectedPreset, selectedBoulder); }
            set
            {
                // A suite-only kind resets the trio to Default, None and no boulder. Any other
                // kind is split into the trio and clears the stored kind, so reading it back goes
                // through From.
                bool only = MM2TerrainSelection.SuiteOnly(value);
                selectedLayout = only ? MM2LayoutKind.Default : MM2TerrainSelection.LayoutFor(value);
                selectedPreset = only ? MM2LayeredPreset.None : MM2TerrainSelection.LayeredFor(value);
                selectedBoulder = !only && value == MM2TerrainKind.BreakableBoulder;
                suiteOnly = only ? value : (MM2TerrainKind?)null;
            }
        }

        /// <summary>The arena of the last successful load.</summary>
        public string ArenaId { get; private set; } = "";
        public Camera SceneCamera { get; private set; }
        public MM2ClassicTerrain Terrain { get; private set; }
        public MM2SuiteArena Suite { get; private set; }
        public MM2LayeredArena ApprovedLayouts { get; private set; }
        public MM2LayeredArena Boulder { get; private set; }
        public MM2LayeredArena Layered { get; private set; }
        public MM2TurquoiseDestruction Destruction { get; private set; }

        void Awake()
        {
            MM2ArenaCatalog.Bundle unused;
            string reason, arena = PlayerPrefs.GetString(ArenaKey, "classic");
            // A saved arena that no longer loads falls back to classic, and the bundle loaded here
            // is discarded.
            SelectedArenaId = arena != null && MM2ArenaCatalog.TryLoad(arena, out unused, out reason) ? arena : "classic";
            int kind = PlayerPrefs.GetInt(TerrainKey, (int)MM2TerrainKind.Standard);
            // A saved int that is not a defined kind falls back to Standard.
            SelectedTerrain = Enum.IsDefined(typeof(MM2TerrainKind), kind) ? (MM2TerrainKind)kind : MM2TerrainKind.Standard;

            var cameraObject = new GameObject("MM2 camera");
            cameraObject.transform.SetParent(transform, false);
            SceneCamera = cameraObject.AddComponent<Camera>();
            // The camera is framed unmirrored until ResetArenaPresentation checks for an online
            // view.
            MM2CameraFraming.Frame(SceneCamera, false);
            // Must exist before CreateCarrier, which parents every carrier here.
            carrierRoot = new GameObject("MM2 carriers");
            carrierRoot.transform.SetParent(transform, false);
        }

        /// <summary>Loads the selected arena and terrain; on failure the previous arena stays.</summary>
        public bool ReloadArena(out string error)
        {
            MM2ArenaCatalog.Bundle bundle;
            MM2TerrainKind kind;
            try
            {
                // The selection is read once, so every later step uses the same kind. Exceptions
                // from these lookups become the error text instead of escaping.
                kind = SelectedTerrain;
                if (!MM2ArenaCatalog.TryLoad(SelectedArenaId, out bundle, out error)) return false;
                if (!MM2TerrainSelection.Offered(SelectedArenaId, kind))
                { error = MM2TerrainSelection.Unavailable(SelectedArenaId, kind); return false; }
            }
            catch (Exception e) { error = e.Message; return false; }

            // Everything is built before anything is replaced.
            MM2ArenaSuiteData suite = bundle.Suite(kind);
            MM2SuiteArena suiteArena = null;
            MM2LayeredArena boulder = null, layered = null;
            // A suite cell wins over the boulder and layered boards. When none applies the load is
            // classic, and only then does the heightmap own the layout label and the destruction
            // component.
            if (suite != null) suiteArena = new MM2SuiteArena(suite);
            else if (kind == MM2TerrainKind.BreakableBoulder) boulder = new MM2LayeredArena(new MM2ArenaSuiteData(bundle, kind));
            else if (MM2TerrainSelection.LayeredFor(kind) != MM2LayeredPreset.None)
                layered = new MM2LayeredArena(new MM2ArenaSuiteData(bundle, kind));
            bool classic = suiteArena == null && boulder == null && layered == null;
            var terrain = new MM2ClassicTerrain(bundle, kind, classic);

            if (Destruction != null) Destroy(Destruction.gameObject);
            Destruction = null;
            if (classic)
            {
                var destruction = new GameObject("MM2 destruction");
                destruction.transform.SetParent(transform, false);
                Destruction = destruction.AddComponent<MM2TurquoiseDestruction>();
            }
            Terrain = terrain;
            Suite = suiteArena;
            // Each load leaves exactly one of Suite, Boulder and Layered set, or none of them for
            // classic, and always leaves ApprovedLayouts null.
            ApprovedLayouts = null;
            Boulder = boulder;
            Layered = layered;
            // ArenaId is written only here, so it can differ from SelectedArenaId until a load
            // succeeds.
            ArenaId = bundle.Id;
            error = "";
            return true;
        }

        /// <summary>A carrier root standing exactly at its feet; its look lives on children.</summary>
        public GameObject CreateCarrier(CarrierKind kind, Vector3 feet, bool facesRight)
        {
            var root = new GameObject(kind.ToString());
            root.transform.SetParent(carrierRoot.transform, false);
            root.transform.position = feet;
            root.transform.rotation = Quaternion.Euler(0f, facesRight ? 0f : 180f, 0f);
            // A body box the pointer can anchor a drag on.
            var body = new GameObject("Body");
            body.transform.SetParent(root.transform, false);
            body.transform.position = feet;
            float scale = MM2CameraFraming.CarrierHeightScale, height = MM2Roster.Height(kind) * scale;
            body.AddComponent<MeshRenderer>().localBounds =
                new Bounds(new Vector3(0f, height * 0.5f, 0f), new Vector3(scale, height, scale));
            // Owner is the MM2Duel on this same object, and null if there is none.
            var duel = GetComponent<MM2Duel>();
            root.AddComponent<MM2CarrierMotion>().Owner = duel;
            root.AddComponent<MM2CarrierReadability>().Owner = duel;
            return root;
        }

        public void ResetArenaPresentation()
        {
            var view = Net.MM2OnlineView.Bind(SceneCamera);
            // The framing is mirrored only when an online view is bound and reports itself
            // mirrored.
            MM2CameraFraming.Frame(SceneCamera, view != null && view.Mirrored);
        }
    }

    /// <summary>The classic heightmap over x 0..48, present after every load.</summary>
    public sealed class MM2ClassicTerrain
    {
        const float Spacing = 0.125f;
        /// <summary>
        /// 385 samples 0.125 apart cover x 0 to 48. Chunks of 16 samples give 24 full chunks and a
        /// last chunk that holds only the sample at x = 48.
        /// </summary>
        const int Samples = 385, ChunkSamples = 16;
        /// <summary>
        /// authored keeps the loaded line, heights the carved one, and support the ground under the
        /// breakable cover. After construction only heights changes.
        /// </summary>
        readonly float[] authored = new float[Samples], heights = new float[Samples], support = new float[Samples];

        internal MM2ClassicTerrain(MM2ArenaCatalog.Bundle arena, MM2TerrainKind kind, bool classic)
        {
            for (int i = 0; i < Samples; i++)
            {
                authored[i] = heights[i] = arena.Surface(kind, i * Spacing);
                support[i] = arena.Ground(kind, i * Spacing);
            }
            // Layered arenas keep their own layout; the label belongs to classic ones.
            Layout = classic ? MM2TerrainSelection.LayoutFor(kind) : MM2LayoutKind.Default;
            ApprovedRidge = classic && kind == MM2TerrainKind.CentralRidge;
        }

        public MM2LayoutKind Layout { get; private set; }
        public bool ApprovedRidge { get; private set; }

        public float HeightAt(float x) { return Sample(heights, x); }

        /// <summary>Height without the breakable cover.</summary>
        public float SpawnSupportAt(float x) { return Mathf.Min(Sample(support, x), HeightAt(x)); }

        static float Sample(float[] h, float x)
        {
            // Clamping makes points past either end read the end height. x = 1.3 gives f = 10.4, i
            // = 10 and h[10] + 0.4 * (h[11] - h[10]). Capping i at 383 keeps i + 1 in range when x
            // = 48.
            float f = Mathf.Clamp(x / Spacing, 0f, Samples - 1);
            // A NaN x passes through Mathf.Clamp, so it is pinned to the first sample.
            if (float.IsNaN(f)) f = 0f;
            int i = Mathf.Min((int)f, Samples - 2);
            return h[i] + (h[i + 1] - h[i]) * (f - i);
        }

        public void ResetTerrain() { Array.Copy(authored, heights, Samples); }

        /// <summary>Digs a bowl of the given radius and centre depth below the point.</summary>
        public MM2CarveResult CarveMeasured(Vector3 point, float radius, float depth)
        {
            var result = new MM2CarveResult { point = point, radius = radius, requestedDepth = depth };
            int lastChunk = -1;
            for (int i = 0; i < Samples; i++)
            {
                float dx = i * Spacing - point.x;
                // Only samples strictly inside the radius change, so a zero radius changes
                // nothing.
                if (dx * dx >= radius * radius) continue;
                // The bowl is a half-ellipse. With radius 2, depth 1 and point y 5, the bottom is
                // at 4 under the point and at 5 - sqrt(1 - 0.36) = 4.2 at dx 1.2.
                float bottom = point.y - depth * (float)Math.Sqrt(1f - dx * dx / (radius * radius));
                // Carving only lowers the line: a sample already below the bowl is left as it is
                // and not counted.
                if (heights[i] <= bottom) continue;
                float removed = heights[i] - bottom;
                heights[i] = bottom;
                result.changedSamples++;
                result.removedArea += removed * Spacing;
                result.maxRemoval = Mathf.Max(result.maxRemoval, removed);
                // Samples are visited in ascending order, so each touched chunk is counted once,
                // when the loop first enters it.
                if (i / ChunkSamples != lastChunk) { lastChunk = i / ChunkSamples; result.chunksRebuilt++; }
            }
            return result;
        }
    }

    /// <summary>A layered board: a cell model built from an authored grid.</summary>
    public class MM2LayeredArena
    {
        internal MM2LayeredArena(MM2ArenaSuiteData data)
        {
            Data = data;
            ResetTerrain();
        }

        public MM2ArenaSuiteData Data { get; private set; }
        public MM2LayeredTerrain Model { get; private set; }

        public void ResetTerrain()
        {
            // Builds a fresh model instead of editing the old one, so anything still holding the
            // old Model keeps the old cells.
            Model = new MM2LayeredTerrain(MM2ArenaSuiteData.Columns, MM2ArenaSuiteData.Rows, MM2ArenaSuiteData.CellSize,
                MM2ArenaSuiteData.BottomY, Data.Cells());
        }

        // Nothing is drawn headless; a renderer would rebuild its mesh when Model.Version moves.
        public void SyncMesh() { }

        /// <summary>Team-ordered spawns at the authored xs: on the shelf for Two Levels, otherwise on the ground.</summary>
        public MM2LayeredSpawn[] Spawns(int teamSize)
        {
            float[] xs = Data.SpawnX(teamSize);
            var spawns = new MM2LayeredSpawn[xs.Length];
            for (int i = 0; i < xs.Length; i++)
            {
                float y = float.NaN;
                foreach (float floor in Model.Floors(xs[i], MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance))
                    if (float.IsNaN(y) || Data.Kind == MM2TerrainKind.TwoLevels) y = floor;
                spawns[i] = new MM2LayeredSpawn
                {
                    UnitId = i, Side = i / teamSize, Slot = i % teamSize, X = xs[i], Y = y,
                    FloorId = float.IsNaN(y) ? -1 : Model.FloorId(xs[i], y)
                };
            }
            return spawns;
        }
    }

    /// <summary>An authored suite cell: the only board a saved match can restore.</summary>
    public sealed class MM2SuiteArena : MM2LayeredArena
    {
        internal MM2SuiteArena(MM2ArenaSuiteData data) : base(data) { }

        public string CellId { get { return Data.CellId; } }
        public MM2ArenaSuiteData.Theme Theme { get { return Data.Palette; } }
        // The suite throws no cosmetic debris of its own.
        public int ActiveDebris { get { return 0; } }
        public MM2Duel PresentationOwner { set { } }
    }
}
