namespace WeaponsOfMassDestruction
{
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
