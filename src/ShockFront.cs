namespace WeaponsOfMassDestruction
{
	/// <summary>
	/// A shock front that leaves the impact point and grows outward at a steady
	/// speed, starting at a share of the blast's radius.
	/// </summary>
	public static class ShockFront
	{
		/// <summary>
		/// The front's starting radius, as a share of the blast's radius.
		/// </summary>
		public const float InnerFraction = 0.4f;

		/// <summary>Metres per second the front covers when no usable speed is given.</summary>
		public const float DefaultSpeed = 30f;

		/// <summary>Speeds below this fall back to the default.</summary>
		private const float MinSpeed = 1f;

		/// <summary>
		/// How long the front takes to reach <paramref name="distance"/>, in seconds:
		/// the gap between the distance and its starting radius, covered at
		/// <paramref name="speed"/> metres a second. No gap, no wait: a distance
		/// the front already covers is reached at once.
		/// </summary>
		public static float Arrival(float distance, float blastRadius, float speed)
		{
			// A blast radius of 50 starts the front at 20. A point 80 away at 30 m/s is reached in
			// 2 s, and Radius(2, 50, 30) gives 80 again.
			float covered = Clean(distance) - InnerFraction * Clean(blastRadius);
			return covered <= 0f ? 0f : covered / Speed(speed);
		}

		/// <summary>
		/// The front's radius after <paramref name="seconds"/>, in the same metres
		/// as the blast radius: its starting radius, growing at
		/// <paramref name="speed"/> for as long as it runs.
		/// </summary>
		public static float Radius(
			float seconds, float blastRadius, float speed)
		{
			return InnerFraction * Clean(blastRadius) + Speed(speed) * Clean(seconds);
		}

		private static float Speed(float speed)
		{
			// A speed that is NaN, infinite or under 1 m/s takes the 30 m/s default, so Arrival
			// never divides by zero.
			return !float.IsNaN(speed) && !float.IsInfinity(speed) && speed >= MinSpeed
				? speed : DefaultSpeed;
		}

		private static float Clean(float value)
		{
			// Negative, zero, NaN and infinite inputs all read as zero.
			return !(value > 0f) || float.IsInfinity(value) ? 0f : value;
		}
	}
}
