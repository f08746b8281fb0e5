namespace WeaponsOfMassDestruction
{
	/// <summary>
	/// The checks that gate one summon, with the reason it was refused.
	/// </summary>
	public enum SummonRefusal
	{
		/// <summary>
		/// None is zero, so default(SummonDecision) reads as allowed with no wait.
		/// </summary>
		None,
		LevelTooLow,
		NeedsOneStar,
		NotInWorld,
		PlayerWaiting,
		HostWaiting,
	}

	public readonly struct SummonDecision
	{
		public SummonDecision(SummonRefusal refusal, double waitSeconds)
		{
			Refusal = refusal;
			WaitSeconds = waitSeconds;
		}

		public bool Allowed { get { return Refusal == SummonRefusal.None; } }
		public SummonRefusal Refusal { get; }

		/// <summary>Seconds left on the named cooldown; 0 when allowed.</summary>
		public double WaitSeconds { get; }
	}
}
