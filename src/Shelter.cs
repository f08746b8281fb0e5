using System;

namespace WeaponsOfMassDestruction
{
	/// <summary>
	/// A shelter laid from a shooter toward a shield point. A point is inside the
	/// shelter when <see cref="ShelterRules.Outside"/> is not positive.
	/// </summary>
	public readonly struct Shelter
	{
		/// <summary>
		/// Only Make lays one with Exists true. default(Shelter) has Exists false and all zeros,
		/// and every rule reads that as no shelter.
		/// </summary>
		internal Shelter(double zeroX, double zeroZ, double axisX, double axisZ,
			double distance, double halfWidth, double front)
		{
			Exists = true;
			ZeroX = zeroX;
			ZeroZ = zeroZ;
			AxisX = axisX;
			AxisZ = axisZ;
			Distance = distance;
			HalfWidth = halfWidth;
			Front = front;
		}

		/// <summary>Whether a shelter was laid.</summary>
		public bool Exists { get; }

		/// <summary>The shooter's ground position, the shelter's origin.</summary>
		public double ZeroX { get; }
		public double ZeroZ { get; }

		/// <summary>The unit direction from the shooter toward the shield.</summary>
		public double AxisX { get; }
		public double AxisZ { get; }

		/// <summary>How far the shield stands down range.</summary>
		public double Distance { get; }

		/// <summary>Half the shelter's width at the shield.</summary>
		public double HalfWidth { get; }

		/// <summary>How far short of the shield, toward the shooter, the shelter begins.</summary>
		public double Front { get; }

		/// <summary>Where the shield stands.</summary>
		public double ShieldX { get { return ZeroX + AxisX * Distance; } }
		public double ShieldZ { get { return ZeroZ + AxisZ * Distance; } }
	}

	/// <summary>
	/// The rules for the sheltered shot: a footprint along the line from the
	/// shooter through the shield. It begins a little short of the shield, keeps
	/// its full width up to the shield, and widens in proportion to distance
	/// beyond it.
	/// </summary>
	public static class ShelterRules
	{
		/// <summary>The least reach of the shelter back from the shield, in world units.</summary>
		public const double FrontMargin = 3.0;

		/// <summary>The narrowest the shelter is: half its width, in world units.</summary>
		public const double MinHalfWidth = 0.5;

		/// <summary>The widest half-width a shelter is laid with.</summary>
		public const double MaxHalfWidth = 40.0;

		/// <summary>The least distance from the shooter to the shield, in world units.</summary>
		public const double MinDistance = 20.0;

		/// <summary>A wall's depth, in world units.</summary>
		public const double WallDepth = 1.0;

		/// <summary>The least the shield's middle ever is from the shooter.</summary>
		public const double LeastAhead = 0.5;

		/// <summary>
		/// A shelter laid from a shooter to a shield at <paramref name="shieldX"/>/
		/// <paramref name="shieldZ"/>, <paramref name="halfWidth"/> either side of
		/// the line from the shooter, reaching back from the shield by half of
		/// <paramref name="depth"/> plus a margin. Fails without a usable
		/// shooter/shield pair or width, so a missing target leaves nothing standing.
		/// </summary>
		public static Shelter Make(
			double zeroX, double zeroZ, double shieldX, double shieldZ,
			double halfWidth, double depth)
		{
			if (!IsNumber(zeroX) || !IsNumber(zeroZ)
				|| !IsNumber(shieldX) || !IsNumber(shieldZ)
				|| !IsNumber(halfWidth) || halfWidth < MinHalfWidth)
			{
				// No partial shelter is laid. Bad numbers or a half-width under 0.5 leave Exists
				// false.
				return default;
			}

			double dx = shieldX - zeroX;
			double dz = shieldZ - zeroZ;
			double distance = Math.Sqrt(dx * dx + dz * dz);
			// The shield must be at least 20 units off, so the axis division below never sees a
			// zero distance.
			if (!IsNumber(distance) || distance < MinDistance)
			{
				return default;
			}

			// How far the shelter reaches back from the shield: half the capped
			// depth plus a margin, never more than half the distance.
			double extent = IsNumber(depth) && depth > 0.0
				? Math.Min(depth, 2.0 * MaxHalfWidth)
				: 0.0;
			// A depth of 1 over 50 units gives a front of 0.5 + 3 = 3.5, so the back lies 46.5
			// ahead of the shooter. Depth is capped at 80, so the front never exceeds 43 and never
			// reaches back past halfway to the shooter.
			double front = Math.Min(0.5 * extent + FrontMargin, 0.5 * distance);

			return new Shelter(
				zeroX, zeroZ,
				dx / distance, dz / distance,
				distance,
				// Wider than the widest is laid as wide as allowed.
				Math.Min(halfWidth, MaxHalfWidth),
				front);
		}

		/// <summary>
		/// How far outside the shelter the point is: positive outside, zero on its
		/// edge and negative within. Up to the shield the width is constant; beyond
		/// it the sides widen in proportion to distance and are measured square to
		/// themselves. Behind its back the distance is from the back and, past the
		/// corner, from the corner.
		/// </summary>
		public static double Outside(in Shelter shelter, double x, double z)
		{
			if (!shelter.Exists || !IsNumber(x) || !IsNumber(z))
			{
				// A missing shelter or an unusable point is infinitely outside, so Covers is false
				// for it.
				return double.PositiveInfinity;
			}

			double ox = x - shelter.ZeroX;
			double oz = z - shelter.ZeroZ;

			// Along the shooter-to-shield line: how far ahead of the shooter, and how
			// far off that line to either side.
			double ahead = ox * shelter.AxisX + oz * shelter.AxisZ;
			// This is the distance to either side of the line, from the 2D cross product with the
			// unit axis.
			double aside = Math.Abs(oz * shelter.AxisX - ox * shelter.AxisZ);

			// How far behind the shelter's back the point is.
			double backed = shelter.Distance - shelter.Front - ahead;

			double side;
			if (ahead <= shelter.Distance)
			{
				// Up to the shield the width is constant and the distance runs square
				// of the line.
				side = aside - shelter.HalfWidth;
			}
			else
			{
				// Past the shield the sides widen in proportion to distance; the
				// distance is measured square to the widening side.
				double slope = shelter.HalfWidth / shelter.Distance;
				// Beyond the shield the side runs through the shooter with slope
				// HalfWidth/Distance. Dividing by sqrt(1 + slope²) turns the sideways gap into a
				// square one. With a half-width of 5 at 50, a point 100 ahead and 12 off gives (12
				// − 10)/√1.01, about 1.99.
				side = (aside - shelter.HalfWidth * ahead / shelter.Distance)
					/ Math.Sqrt(1.0 + slope * slope);
			}

			// Outside both the back and a side, the distance is from the corner;
			// otherwise the greater of the two.
			if (backed > 0.0 && side > 0.0)
			{
				return Math.Sqrt(backed * backed + side * side);
			}

			// Inside, both are negative, and the one nearer zero is the gap to the nearest edge.
			return Math.Max(backed, side);
		}

		/// <summary>
		/// Whether two shelters are the same wall, line and width.
		/// Two that have not both been laid are the same only together.
		/// </summary>
		public static bool Same(in Shelter a, in Shelter b)
		{
			if (!a.Exists || !b.Exists)
			{
				// Two missing shelters match, but a missing one never matches a laid one.
				return a.Exists == b.Exists;
			}

			// The comparison is exact, with no tolerance. An input moved by the smallest step
			// gives a different shelter.
			return a.ZeroX == b.ZeroX
				&& a.ZeroZ == b.ZeroZ
				&& a.AxisX == b.AxisX
				&& a.AxisZ == b.AxisZ
				&& a.Distance == b.Distance
				&& a.HalfWidth == b.HalfWidth
				&& a.Front == b.Front;
		}

		/// <summary>Whether the point is inside the shelter's footprint.</summary>
		public static bool Covers(in Shelter shelter, double x, double z)
		{
			return Outside(in shelter, x, z) <= 0.0;
		}

		/// <summary>
		/// The share to draw at the point, in [0, 1]: none inside the shelter, all
		/// beyond <paramref name="fade"/> outside it, and smooth-stepped between.
		/// </summary>
		public static double Allowed(in Shelter shelter, double x, double z, double fade)
		{
			if (!shelter.Exists)
			{
				return 1.0;
			}

			double outside = Outside(in shelter, x, z);
			// A NaN distance counts as inside, so nothing is drawn there.
			if (double.IsNaN(outside) || outside <= 0.0)
			{
				return 0.0;
			}

			// A fade that is zero, negative or NaN makes a hard edge: all or nothing.
			if (!(fade > 0.0) || outside >= fade)
			{
				return 1.0;
			}

			// Smooth-step across the fade depth.
			double t = outside / fade;
			// A fade of 4 with a point 1 unit outside gives t = 0.25 and a share of about 0.156.
			return t * t * (3.0 - 2.0 * t);
		}

		/// <summary>
		/// The shelter's half-width at a point along the line from the shooter
		/// (positive ahead of it): zero before its back, the full half-width up to
		/// the shield, and widening in proportion to distance beyond it.
		/// </summary>
		public static double HalfWidthAt(in Shelter shelter, double along)
		{
			if (!shelter.Exists || !IsNumber(along) || along < shelter.Distance - shelter.Front)
			{
				return 0.0;
			}
			// Past the shield the half-width grows linearly: twice the distance gives twice the
			// width.
			if (!(along <= shelter.Distance))
			{
				return shelter.HalfWidth * along / shelter.Distance;
			}

			return shelter.HalfWidth;
		}

		/// <summary>
		/// Where the shield wants to stand: <paramref name="ahead"/> in front of the
		/// shooter, on the shooter-to-target line. Fails when an input is not a
		/// usable number, <paramref name="ahead"/> is not positive, or the target is
		/// nearer than <paramref name="ahead"/> plus the least shield distance.
		/// </summary>
		public static bool Place(
			double shooterX, double shooterZ,
			double targetX, double targetZ,
			double ahead,
			out double shieldX, out double shieldZ)
		{
			// On failure the shield outputs hold the shooter's position.
			shieldX = shooterX;
			shieldZ = shooterZ;
			if (!IsNumber(shooterX) || !IsNumber(shooterZ)
				|| !IsNumber(targetX) || !IsNumber(targetZ)
				|| !IsNumber(ahead) || ahead <= 0.0)
			{
				return false;
			}

			double dx = targetX - shooterX;
			double dz = targetZ - shooterZ;
			double toTarget = Math.Sqrt(dx * dx + dz * dz);
			// The target must lie at least 20 units beyond where the shield would stand.
			if (!IsNumber(toTarget) || toTarget < ahead + MinDistance)
			{
				return false;
			}

			shieldX = shooterX + (dx / toTarget) * ahead;
			shieldZ = shooterZ + (dz / toTarget) * ahead;
			return true;
		}

		/// <summary>
		/// How far the shield's middle stands from the shooter when <paramref name="ahead"/>
		/// is the distance to the shield's outer end: one unit further, less half the
		/// depth (one when no usable depth is given), and never nearer than
		/// <see cref="LeastAhead"/>. NaN when <paramref name="ahead"/> is not usable.
		/// </summary>
		public static double MiddleAhead(double ahead, double depth)
		{
			if (!IsNumber(ahead))
			{
				return double.NaN;
			}

			double slide = IsNumber(depth) && depth > 0.0 ? depth : 1.0;
			// Ahead 5 with depth 1 gives 5.5. Ahead 0 with depth 4 gives -1, which is raised to
			// 0.5.
			return Math.Max(LeastAhead, ahead + 1.0 - 0.5 * slide);
		}

		private static bool IsNumber(double value)
		{
			return !double.IsNaN(value) && !double.IsInfinity(value);
		}
	}
}
