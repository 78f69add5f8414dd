using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Moonmail2
{
    public enum MM2TerrainKind
    {
        Standard,
        CentralRidge,
        Barricades,
        TwoLevels,
        ShelteredOutposts,
        BreakableBoulder,
        TwinBulwarks,
        Bowl,
        TwinPeaks,
        StaggeredTerraces,
        RollingHills,
        Quarry,
        BrokenCauseway,
        OpenCourtyard
    }

    public enum MM2SpacingOption
    {
        Original,
        Closer15,
        Closer20,
        Closer25,
        Uniform30,
        Platform30,
        Platform40
    }

    public enum MM2LabOption
    {
        Baseline61,
        Closer20Normal,
        Closer20Plus30,
        Closer30Normal,
        Closer30Plus30,
        Closer10Plus10,
        Closer10Plus20,
        Closer10Plus30,
        Closer20Plus10,
        Closer20Plus20
    }

    public enum MM2LayoutKind
    {
        Default,
        CentralRidge,
        BreakableCover
    }

    public enum CarrierKind
    {
        Post,
        Relay,
        Cargo,
        Zip,
        Tuck,
        Dot,
        Coil,
        Comet,
        Fold,
        Stilt,
        Caddy,
        Stamp
    }

    public struct MM2CarveResult
    {
        public Vector3 point;
        public float radius;
        public float requestedDepth;
        public float maxRemoval;
        public float removedArea;
        public int changedSamples;
        public int chunksRebuilt;
    }

    public enum MM2BackgroundStrength
    {
        Off,
        Gentle,
        Soft,
        Medium,
        Strong
    }

    public struct MM2IslandsContact
    {
        public Vector3 Point;
        public float Fraction;
        public int Island;
        public int Player;
    }

    public enum MM2LayeredPreset
    {
        None,
        TwoLevels,
        ShelteredOutposts
    }

    public struct MM2LayeredSpawn
    {
        public int UnitId;
        public int Side;
        public int Slot;
        public int FloorId;
        public float X;
        public float Y;
    }

    public enum MM2RematchMode
    {
        None,
        SameArena,
        NewOnlineRoom
    }

    public struct MM2RemoteFrame
    {
        public bool Connected;
        public bool Up;
        public bool Down;
        public bool Left;
        public bool Right;
        public bool Select;
        public bool PlayPause;
        public bool Back;
    }

    public enum MM2ResultKind
    {
        None,
        Win,
        Lose,
        Draw,
        PlayerWins
    }

    internal interface IMM2RemoteDuel
    {
        bool CanAct { get; }
        bool PointerAimHeld { get; }
        bool IsFinished { get; }
        int MatchId { get; }
        int TurnNumber { get; }
        int ActivePlayer { get; }
        float AimDegrees { get; }
        float Power { get; }
        void SetAim(float degrees, float power);
        void MoveActive(float distance);
        bool Fire();
        MM2Duel.AimSnapshot CaptureAim();
        void RestoreAim(MM2Duel.AimSnapshot aim);
        void Rematch();
    }

}

namespace Moonmail2.Original
{
    public enum DragAimStep
    {
        None,
        Began,
        Rejected,
        Tracked,
        Fired,
        Cancelled
    }

    public enum DragAimOutcome
    {
        None,
        Fire,
        Cancel
    }

    public enum DragPointerEdge
    {
        Move,
        LeftDown,
        LeftUp,
        RightDown
    }

    public struct DragAimFrame
    {
        public bool AnchorAvailable;
        public Vector2 Anchor;
        public float BodyPixels;
        public int Facing;
        public long Context;
        public float StartAngle;
        public float StartPower;
        public Rect Window;
        public string HoldCancel;
    }
}
