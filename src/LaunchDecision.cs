namespace WeaponsOfMassDestruction
{
    /// <summary>Die Entscheidung, ob ein Start auf die gegebene Entfernung erlaubt ist.</summary>
    public readonly struct LaunchDecision
    {
        /// <summary>
        /// Values are stored as given; nothing is checked or clamped.
        /// </summary>
        public LaunchDecision(bool allowed, float distance, RangeNote note,
                              float minSafe, float maxRange)
        {
            Allowed = allowed;
            Distance = distance;
            Note = note;
            MinSafe = minSafe;
            MaxRange = maxRange;
        }

        /// <summary>Ob der Start erlaubt ist.</summary>
        public bool Allowed { get; }

        /// <summary>Die Entfernung zum Ziel.</summary>
        public float Distance { get; }

        /// <summary>Wie die Reichweite behandelt wurde.</summary>
        public RangeNote Note { get; }

        /// <summary>Der kleinste sichere Abstand.</summary>
        public float MinSafe { get; }

        /// <summary>Die größte Reichweite.</summary>
        public float MaxRange { get; }

        /// <summary>Ob der Start erlaubt ist und das Ziel dabei verschoben wurde.</summary>
        public bool Moved
        {
            // An allowed start counts as moved whenever the range was handled in any way other
            // than Unchanged. A refused start never counts as moved.
            get { return Allowed && Note != RangeNote.Unchanged; }
        }
    }
}
