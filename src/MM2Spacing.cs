/*
 * Keeps the offline spawn-spacing preference and the Layout Test settings, and fixes which of them
 * a match uses when its arena load begins. BeginArenaLoad saves the currently applied spacing and
 * Layout Test values, then picks new ones from the selection, the cell and whether the match is
 * online. RevertArenaLoad restores that one saved set. AppliedCloser and CarrierScale read only
 * applied values, so a selection change waits for the next load. The handedness and public-match
 * helpers below decide sides, facing and spawn order for the two crews, and how many humans a
 * match holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    // How far apart the crews start. A spacing draws authored spawns toward the middle, so it
    // fits only cells whose spawn floors still hold the moved spawns.
    public static class MM2Spacing
    {
        const string PreferenceKey = "MoonMail.Spacing";
        static bool loaded;
        static MM2SpacingOption selected;
        static MM2SpacingOption revertApplied;

        public static readonly MM2SpacingOption[] Options =
        {
            MM2SpacingOption.Original, MM2SpacingOption.Closer15, MM2SpacingOption.Closer20,
            MM2SpacingOption.Closer25, MM2SpacingOption.Uniform30
        };

        public static MM2SpacingOption Selected
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    int saved = PlayerPrefs.GetInt(PreferenceKey, 0);
                    // The saved int is accepted only if it is one of Options, so any other value
                    // falls back to Original.
                    selected = Array.IndexOf(Options, (MM2SpacingOption)saved) >= 0 ? (MM2SpacingOption)saved : MM2SpacingOption.Original;
                }
                return selected;
            }
        }

        /// <summary>The spacing the current or coming arena load uses.</summary>
        public static MM2SpacingOption Applied { get; private set; }

        /// <summary>Share of the distance to the middle the coming load takes off the spawns, Layout Test included.</summary>
        public static float AppliedCloser
        {
            // The two reductions compound on the remaining distance. A 20% spacing with a 10%
            // Layout Test leaves 0.8 * 0.9 = 0.72 of it, so 0.28 is taken off.
            get { return 1f - (1f - Closer(Applied)) * (1f - (MM2LayoutLab.ActiveForMatch ? MM2LayoutLab.Closer(MM2LayoutLab.AppliedOption) : 0f)); }
        }

        internal static float Closer(MM2SpacingOption option)
        {
            switch (option)
            {
                case MM2SpacingOption.Closer15: return 0.15f;
                case MM2SpacingOption.Closer20: return 0.2f;
                case MM2SpacingOption.Closer25: return 0.25f;
                case MM2SpacingOption.Original: return 0f;
                // Uniform30 and any value not listed above take 0.3.
                default: return 0.3f;
            }
        }

        public static bool TrySelectFromUi(MM2SpacingOption option)
        {
            // The UI can change the spacing only in diagnostics builds, and the choice is written
            // to PlayerPrefs at once.
            if (!MM2LayoutLab.DiagnosticsAvailable || Array.IndexOf(Options, option) < 0) return false;
            loaded = true;
            selected = option;
            PlayerPrefs.SetInt(PreferenceKey, (int)option);
            PlayerPrefs.Save();
            return true;
        }

        public static string Short(MM2SpacingOption option)
        {
            return option == MM2SpacingOption.Original ? "Original" : Mathf.RoundToInt(Closer(option) * 100f) + "%";
        }

        public static string Label(MM2SpacingOption option)
        {
            return option == MM2SpacingOption.Original ? "Original spacing" : Short(option) + " closer";
        }

        public static string Meaning(MM2SpacingOption option)
        {
            return option == MM2SpacingOption.Original ? "Crews start where each arena places them."
                : "Crews start " + Short(option) + " closer to the middle.";
        }

        public static string[] Bank(MM2SpacingOption option)
        {
            var bank = new List<string>();
            // Bank keeps the order of OfferedCells, and SubstituteForSelected takes its first
            // entry as the fallback.
            foreach (var cell in MM2CrewSelection.OfferedCells(null))
            {
                string id = MM2TerrainSelection.CellId(cell.Key, cell.Value);
                if (Fits(id, option)) bank.Add(id);
            }
            return bank.ToArray();
        }

        public static bool Fits(string cellId, MM2SpacingOption option)
        {
            string arena, model;
            MM2TerrainKind kind;
            if (!MM2ArenaSuiteProof.TrySplit(cellId, out arena, out model, out kind)) return false;
            // Original needs only that the terrain is offered. Any other spacing also needs an
            // authored suite, with the moved inner spawn at 11 + 13 * closer within the kind's
            // reach: Closer20 puts it at 13.6 and Uniform30 at 14.9.
            if (option == MM2SpacingOption.Original) return MM2TerrainSelection.Offered(arena, kind);
            // The inner spawn of a two-carrier side stands at 11 and is drawn toward 24.
            return MM2TerrainSelection.SuiteAvailable(arena, kind)
                && 24f - 13f * (1f - Closer(option)) <= MM2ArenaSuiteData.Reach(kind);
        }

        public static bool SubstituteForSelected(string cell, out string substitute)
        {
            substitute = null;
            if (cell == null || Fits(cell, Selected)) return false;
            string[] bank = Bank(Selected);
            // Another terrain of the same arena is preferred.
            string arena = cell.Substring(0, Mathf.Max(0, cell.IndexOf("--", StringComparison.Ordinal)));
            foreach (string id in bank)
                if (id.StartsWith(arena + "--", StringComparison.Ordinal)) { substitute = id; return true; }
            if (bank.Length > 0) substitute = bank[0];
            return substitute != null;
        }

        public static void BeginArenaLoad(bool network, string cell)
        {
            // Only one earlier value is kept, so two Begins before a Revert lose the first one.
            revertApplied = Applied;
            // Online always uses Original, and a cell the spacing does not fit keeps its own spawns.
            Applied = network || cell == null || !Fits(cell, Selected) ? MM2SpacingOption.Original : Selected;
            // Layout Test saves and decides its own values in step with the spacing.
            MM2LayoutLab.BeginLoad(network, cell);
        }

        public static void RevertArenaLoad()
        {
            Applied = revertApplied;
            MM2LayoutLab.RevertLoad();
        }
    }

    // Layout Test: an offline comparison of spawn distance and carrier size on a few cells.
    public static class MM2LayoutLab
    {
        public static readonly MM2LabOption[] Options =
        {
            MM2LabOption.Baseline61, MM2LabOption.Closer10Plus10, MM2LabOption.Closer10Plus20, MM2LabOption.Closer10Plus30,
            MM2LabOption.Closer20Plus10, MM2LabOption.Closer20Plus20, MM2LabOption.Closer20Plus30
        };

        public static readonly string[] Cells = { "lunar-turquoise--ridge", "lunar-turquoise--standard", "lunar-silica--barricades" };

        // Diagnostics ship in test builds, the ones that talk to a local service; TestBuild reads
        // the baked address, which is known only once the config has resolved.
        public static bool DiagnosticsAvailable { get { MM2FriendConfig.TryGetBase(out _, out _); return MM2FriendConfig.TestBuild; } }

        public static bool Enabled { get; private set; }
        public static MM2LabOption Option { get; private set; }
        public static string Cell { get; private set; } = Cells[0];
        public static bool ActiveForMatch { get; private set; }
        public static MM2LabOption AppliedOption { get; private set; }
        public static string AppliedCell { get; private set; } = "";
        static bool revertActive;
        static MM2LabOption revertOption;
        static string revertCell = "";

        /// <summary>Carrier size the running match applies (1 outside Layout Test).</summary>
        public static float CarrierScale
        {
            // Closer20Plus30 scales carriers by 1.3. Baseline61, and any match outside Layout
            // Test, stays at 1.
            get { return ActiveForMatch ? 1f + Larger(AppliedOption) : 1f; }
        }

        public static bool IsLabCell(string cell)
        {
            return Array.IndexOf(Cells, cell) >= 0;
        }

        public static string CellLabel(string cell)
        {
            string arena, model;
            MM2TerrainKind kind;
            return MM2ArenaSuiteProof.TrySplit(cell, out arena, out model, out kind)
                ? MM2ArenaCatalog.Label(arena) + " · " + MM2TerrainSelection.Label(kind) : cell;
        }

        public static void Enter(MM2LabOption option, string cell)
        {
            // Only records the choice; the running match is unaffected until BeginLoad picks it
            // up.
            Enabled = true;
            Option = option;
            Cell = cell;
        }

        public static void Exit()
        {
            Enabled = false;
            // Takes the running match out of Layout Test at once, so CarrierScale and
            // AppliedCloser drop to plain values. AppliedOption and AppliedCell keep their last
            // values.
            ActiveForMatch = false;
        }

        internal static void BeginLoad(bool network, string cell)
        {
            revertActive = ActiveForMatch; revertOption = AppliedOption; revertCell = AppliedCell;
            // Active only offline, with the lab enabled, and for exactly the chosen cell. Any
            // other load applies Baseline61 and no cell.
            ActiveForMatch = Enabled && !network && cell == Cell;
            AppliedOption = ActiveForMatch ? Option : MM2LabOption.Baseline61;
            AppliedCell = ActiveForMatch ? Cell : "";
        }

        internal static void RevertLoad()
        {
            ActiveForMatch = revertActive; AppliedOption = revertOption; AppliedCell = revertCell;
        }

        // "CloserXPlusY": spawns X% closer, carriers Y% larger.
        internal static float Closer(MM2LabOption option)
        {
            string name = option.ToString();
            // Reads the two digits after "Closer", so the values come from the enum member names
            // and renaming a member changes them. Closer20Plus30 gives 0.2, and Baseline61 gives
            // 0.
            return name.StartsWith("Closer", StringComparison.Ordinal) ? int.Parse(name.Substring(6, 2)) / 100f : 0f;
        }

        static float Larger(MM2LabOption option)
        {
            string name = option.ToString();
            int plus = name.IndexOf("Plus", StringComparison.Ordinal);
            // Reads every digit after "Plus": Closer10Plus30 gives 0.3, and a name without "Plus"
            // gives 0.
            return plus < 0 ? 0f : int.Parse(name.Substring(plus + 4)) / 100f;
        }

        public static string Label(MM2LabOption option)
        {
            if (option == MM2LabOption.Baseline61) return "Original";
            // Closer20Plus30 reads "20% closer +30%".
            return Mathf.RoundToInt(Closer(option) * 100f) + "% closer +" + Mathf.RoundToInt(Larger(option) * 100f) + "%";
        }

        public static string Meaning(MM2LabOption option)
        {
            if (option == MM2LabOption.Baseline61) return "carriers start and stand as the arena places them.";
            return "carriers start " + Mathf.RoundToInt(Closer(option) * 100f) + "% closer together and stand "
                + Mathf.RoundToInt(Larger(option) * 100f) + "% larger.";
        }

        public static string Describe()
        {
            return "option=" + Option + " cell=" + Cell + " enabled=" + Enabled + " active=" + ActiveForMatch
                + " applied=" + AppliedOption + "@" + AppliedCell;
        }
    }

    public static class MM2Handedness
    {
        const string PreferenceKey = "MoonMail.RightHanded";

        public static bool RightHanded
        {
            // An unset preference counts as right-handed; the setter saves immediately.
            get { return PlayerPrefs.GetInt(PreferenceKey, 1) != 0; }
            set { PlayerPrefs.SetInt(PreferenceKey, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        // Only a solo offline match may move the human; shared matches keep their coordinates.
        public static bool HumanStartsRight(bool solo, bool network, bool prefer)
        {
            return solo && !network && prefer;
        }

        public static bool SideFacesRight(int side, bool humanOnRight)
        {
            // Side 0 faces right unless the human is on the right, and side 1 does the reverse.
            // Side 1 with humanOnRight false gives false != false, so it faces left.
            return (side == 0) != humanOnRight;
        }

        public static int SpawnSource(int unit, int teamSize, bool humanOnRight)
        {
            // With the human on the right, each unit reads its spawn from the other half of the
            // roster: with teamSize 2, unit 0 takes spawn 2 and unit 3 takes spawn 1.
            return humanOnRight ? (unit + teamSize) % (2 * teamSize) : unit;
        }

        /// <summary>Each unit keeps its id, side and slot and takes the other side's place and floor.</summary>
        public static MM2LayeredSpawn[] SwapSides(MM2LayeredSpawn[] spawns, int teamSize)
        {
            var swapped = (MM2LayeredSpawn[])spawns.Clone();
            for (int i = 0; i < spawns.Length; i++)
            {
                // Expects 2 * teamSize entries in side order, as Spawns builds them; unit i takes
                // the place of unit i + teamSize, wrapping around.
                MM2LayeredSpawn from = spawns[(i + teamSize) % (2 * teamSize)];
                swapped[i].X = from.X; swapped[i].Y = from.Y; swapped[i].FloorId = from.FloorId;
            }
            return swapped;
        }
    }

    public static class MM2PublicMatch
    {
        public static int Humans(int requested)
        {
            // A public match holds one to four humans, so a request of 0 becomes 1 and 6 becomes
            // 4.
            return Mathf.Clamp(requested, 1, 4);
        }
    }
}
