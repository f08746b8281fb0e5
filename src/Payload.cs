namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// How world surfaces may be scorched by detonations.
    /// </summary>
    public enum ScorchMode
    {
        /// <summary>No surface changes caused by the blast.</summary>
        Off,
        /// <summary>Exposed dirt scorches where the blast hits ground.</summary>
        Dirt,
        /// <summary>Dirt scorching plus burnt patches.</summary>
        DirtAndBurnt
    }

    /// <summary>
    /// Which structures a blast may damage.
    /// </summary>
    public enum StructureDamageMode
    {
        /// <summary>
        /// Each value equals its StructureRule counterpart, so a cast between the two enums keeps
        /// its meaning. Change both enums together.
        /// </summary>
        None = StructureRule.None,

        WorldOnly = StructureRule.WorldOnly,

        OutsideWards = StructureRule.OutsideWards,

        Everything = StructureRule.Everything
    }

    /// <summary>
    /// The rule deciding which structures may be damaged.
    /// </summary>
    public enum StructureRule
    {
        /// <summary>
        /// These are numbered explicitly because StructureDamageMode copies these numbers, so
        /// renumbering here renumbers that enum too.
        /// </summary>
        None = 0,
        WorldOnly = 1,
        OutsideWards = 2,
        Everything = 3
    }

    /// <summary>
    /// How much detail a spared spot carries.
    /// </summary>
    public enum SparedPlacesMode
    {
        /// <summary>
        /// Explicit numbers keep each member's value fixed even if members are reordered.
        /// </summary>
        Unique = 0,

        Special = 1
    }

    /// <summary>
    /// Why a spot was spared.
    /// </summary>
    internal enum SpareReason : byte
    {
        /// <summary>
        /// The enum is backed by a byte, so it takes one byte. None is zero and therefore the
        /// default value.
        /// </summary>
        None,

        PlayerBuilt,

        WorldBuilt,

        Ward,

        Protected,

        Tamed,

        AlwaysKept,

        InUse,

        Never
    }

    /// <summary>
    /// Why a requested nuke could not be dropped.
    /// </summary>
    public enum SummonRefusal
    {
        /// <summary>The request may proceed.</summary>
        None,

        /// <summary>The mod is turned off.</summary>
        Disabled,

        /// <summary>The request did not come from a shout.</summary>
        NotShouted,

        /// <summary>No world is loaded, as at the start menu.</summary>
        NoWorld,

        /// <summary>Nothing is known about the staff prefab.</summary>
        NoStaff,

        /// <summary>The requester is holding a staff.</summary>
        CarriesStaff,

        /// <summary>The requester is standing under a roof.</summary>
        Indoors,

        /// <summary>A staff is already on the way or in the air.</summary>
        Busy,

        /// <summary>The user-chosen launch cooldown has not run out.</summary>
        TooSoon,

        /// <summary>The chosen spot is in the sea.</summary>
        Sea,

        /// <summary>No clear spot is known.</summary>
        NoSpot
    }

    /// <summary>Where the indicator camera stands in its progress.</summary>
    public enum TrollCamPhase
    {
        /// <summary>Not yet visible.</summary>
        Waiting,
        /// <summary>Shown, following the staff.</summary>
        Live,
        /// <summary>Hidden, but owed a reveal when the staff is back.</summary>
        Lost,
        /// <summary>Hidden while leaving.</summary>
        Leaving,
        /// <summary>Done for this trip.</summary>
        Gone
    }

    /// <summary>Which edge of the screen the camera starts from.</summary>
    public enum TrollCamSide
    {
        /// <summary>The camera is disabled.</summary>
        Off,
        /// <summary>Left edge.</summary>
        Left,
        /// <summary>Right edge.</summary>
        Right
    }

    /// <summary>
    /// The facts that decide whether a nuke may be summoned.
    /// </summary>
    public struct SummonFacts
    {
        /// <summary>
        /// A default SummonFacts has every flag false and both numbers zero.
        /// </summary>
        public bool Enabled;
        public bool Shouted;
        public bool WorldRunning;
        public bool StaffKnown;
        public bool CarriesStaff;
        public bool Indoors;
        public bool DeliveryUnderWay;
        public bool RocketInTheAir;
        /// <summary>
        /// This is in seconds while CooldownMinutes is in minutes, so a 2.5 minute cooldown equals
        /// 150 seconds here.
        /// </summary>
        public double SecondsSinceLast;
        public float CooldownMinutes;
        public bool SkipCooldown;
        public bool SpotLookedFor;
        public bool SpotClear;
        public bool SpotOverWater;
        public bool SpotInOcean;
    }

    /// <summary>The visible progress of the indicator camera.</summary>
    public struct TrollCamState
    {
        /// <summary>
        /// This defaults to Waiting, the first phase, in a default state.
        /// </summary>
        public TrollCamPhase Phase;
        public float Shown;
    }

    /// <summary>
    /// Where the indicator camera's window goes.
    /// </summary>
    public struct TrollCamWindow
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
    }
}
