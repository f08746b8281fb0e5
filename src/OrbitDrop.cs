using System;

namespace WeaponsOfMassDestruction
{
	/// <summary>
	/// The path of a rocket that pops up from its pad to a peak and falls back to
	/// its mark, covering the horizontal range on an eased curve over the flight.
	///
	/// Timings are the player's to set - pop height, fall time and horizontal range -
	/// and the rocket runs them as asked.
	///
	/// Three phases of the engine:
	/// - Boost: full throttle for the first 90% of the rise (14.4% of the flight).
	/// - Coast: the engine throttles down to 30% over a 0.25 s ramp.
	/// - Burn: it relights 8% into the fall and ramps back to full over 0.3 s.
	/// Timings come from <see cref="Plan"/>: singles fall at 110 u/s, gun boosts at
	/// 220. Off-nominal inputs clamp to valid shapes.
	/// </summary>
	public sealed class OrbitDrop
	{
		// Shares of the flight: the rise, the boost within it, and the relight into
		// the fall, with the coast throttle and the ramps between them.
		private const double UpShare = 0.16;
		private const double BurnShare = 0.9;
		private const double RelightShare = 0.08;
		private const double CoastThrottle = 0.3;
		private const double CutRampSeconds = 0.25;
		private const double RelightRampSeconds = 0.3;

		// Off-nominal inputs clamp to valid shapes rather than refusing or dividing by zero.
		private const double MinRise = 1.0;
		private const double MinFall = 1.0;
		private const double MinFlightSeconds = 0.05;
		private const double MinSpeed = 1e-9;
		private const double RadToDeg = 180.0 / Math.PI;
		private const double Pi = 3.14159265358979323846;

		/// <summary>How high a single pops - the rise of every single's arc.</summary>
		public const float SinglePop = 60f;
		/// <summary>How high a gun boost pops.</summary>
		public const float GunPop = 25f;
		/// <summary>How fast a single falls back - a heavy rocket at 110 u/s.</summary>
		public const float SingleFallSpeed = 110f;
		/// <summary>How fast a gun shell falls back - a gun boost is quick at 220 u/s.</summary>
		public const float GunFallSpeed = 220f;
		/// <summary>The shortest flight a shell is given.</summary>
		public const float MinSeconds = 3f;
		/// <summary>The longest flight a shell is given.</summary>
		public const float MaxSeconds = 20f;

		private readonly double m_range;
		private readonly double m_padHeight;
		private readonly double m_targetHeight;
		private readonly double m_peak;
		private readonly double m_flight;
		private readonly double m_tu;          // end of ascent
		private readonly double m_tb;          // end of boost
		private readonly double m_tr;          // end of coast
		private readonly double m_g1;          // ascent deceleration
		private readonly double m_v1;          // speed leaving the pad
		private readonly double m_g2;          // descent acceleration
		private readonly double m_cutRamp;
		private readonly double m_relightRamp;
		private readonly bool m_instant;

		/// <summary>Horizontal distance from the pad to the mark, in world units.</summary>
		public float Range { get { return (float)m_range; } }

		/// <summary>The height the rocket pops to and begins its fall from.</summary>
		public float PeakHeight { get { return (float)m_peak; } }

		/// <summary>The model's zero is the pop, so the rocket is airborne from the first tick.</summary>
		public float LiftOffTime { get { return 0f; } }

		/// <summary>The engine burns from the pop.</summary>
		public float IgnitionTime { get { return 0f; } }

		/// <summary>Seconds when the boost ends and the engine throttles down.</summary>
		public float BurnoutTime { get { return (float)m_tb; } }

		/// <summary>Seconds when the arc crosses over - the turn from rising to falling.</summary>
		public float ApexTime { get { return (float)m_tu; } }

		/// <summary>Seconds when the engine throttles back up.</summary>
		public float RelightTime { get { return (float)m_tr; } }

		/// <summary>Seconds after the pop when the rocket reaches its mark.</summary>
		public float ImpactTime { get { return (float)m_flight; } }

		/// <summary>
		/// The vertical speed it strikes at; zero for an instant drop.
		/// </summary>
		public float ImpactSpeed
		{
			// The strike speed is the descent speed's size at the end of the flight: g2 times the
			// time spent falling. A 60-unit drop over 8.4 s gives g2 of about 1.70 and a strike at
			// about 14.3 u/s.
			get { return m_instant ? 0f : (float)(m_g2 * (m_flight - m_tu)); }
		}

		/// <summary>
		/// A drop to (padHeight + rise, targetHeight) covering <paramref name="range"/>
		/// horizontal units in <paramref name="flightTime"/> seconds.
		/// Off-nominal inputs clamp: a rise or fall under 1 unit, a non-positive or
		/// non-finite flight time under 50 ms, or NaN anywhere.
		/// </summary>
		public OrbitDrop(float range, float padHeight, float targetHeight, float rise, float flightTime)
		{
			// Range is never negative. NaN or infinity reads as zero, so the rocket then never
			// leaves the pad's spot.
			m_range = Clean(range, 0.0, 0.0, 1e6);
			m_padHeight = Clean(padHeight, 0.0, -1e6, 1e6);
			m_targetHeight = Clean(targetHeight, 0.0, -1e6, 1e6);

			// A rise under one unit, NaN or infinite becomes one unit, so the ascent always
			// climbs.
			double rise2 = Clean(rise, MinRise, MinRise, 1e5);
			m_flight = Clean(flightTime, MinFlightSeconds, MinFlightSeconds, 1e6);
			// Flights under 0.1 s count as instant. At then reports arrival for any time from zero
			// on, and ImpactSpeed is zero.
			m_instant = m_flight < MinFlightSeconds * 2;
			double flight = Math.Max(m_flight, MinFlightSeconds);
			m_peak = m_padHeight + rise2;
			// The fall is at least one unit even when the target stands at or above the peak,
			// which keeps g2 positive.
			double drop = Math.Max(MinFall, m_peak - m_targetHeight);

			// Phase shares: the rise, the boost within it, and the relight into the fall.
			m_tu = UpShare * flight;
			// For a 10 s flight the rise ends at 1.6 s, the boost at 1.44 s, and the relight at
			// 1.6 + 0.08 × 8.4 = 2.272 s.
			m_tb = BurnShare * m_tu;
			// The fall takes what the rise leaves, never under the shortest flight.
			double fallSpan = flight - m_tu;
			// Keeps the divisor of g2 away from zero.
			if (fallSpan < MinFlightSeconds)
			{
				fallSpan = MinFlightSeconds;
			}
			m_tr = m_tu + RelightShare * fallSpan;

			// Ascent: a parabola that comes to rest at the peak at the end of the rise.
			m_g1 = 2.0 * rise2 / (m_tu * m_tu);
			// A 60-unit rise over 1.6 s gives g1 = 120 / 2.56 = 46.875 and a pad speed of 75. The
			// vertical speed then reaches exactly zero at the peak.
			m_v1 = m_g1 * m_tu;

			// Descent: constant acceleration from the peak, covering the drop in the
			// time the upward leg left over.
			m_g2 = 2.0 * drop / (fallSpan * fallSpan);

			// Throttle ramps between full and the coast setting; half an interval so
			// neither ramp crosses an end of its span.
			m_cutRamp = Math.Max(0.001, Math.Min(CutRampSeconds, 0.5 * (m_tr - m_tb)));
			// For the 10 s flight the cut ramp is min(0.25, 0.416) = 0.25 s and the relight ramp
			// is min(0.3, 3.86) = 0.3 s. The 1 ms floor keeps Smooth's divisor above zero.
			m_relightRamp = Math.Max(0.001, Math.Min(RelightRampSeconds, 0.5 * (flight - m_tr)));
		}

		/// <summary>
		/// Where the rocket is and which way it points, <paramref name="seconds"/> since
		/// the pop. Seconds below zero are the rocket still on the pad; at or past the
		/// flight time it reads as arrived. The engine runs full until
		/// <see cref="BurnoutTime"/>, throttles down over the coast, and relights at
		/// <see cref="RelightTime"/>.
		/// </summary>
		public FlightSample At(double seconds)
		{
			// A NaN time reads as the pop itself, the start of the ascent, not as still on the
			// pad.
			if (double.IsNaN(seconds))
			{
				seconds = 0.0;
			}

			if (seconds < 0.0)
			{
				// On the pad the rocket is at pad height, points straight up, and has the engine
				// off.
				return Still(FlightPhase.OnPad, 0f, m_padHeight, 1f, 0f, 0f);
			}

			if (m_instant || seconds >= m_flight)
			{
				// On arrival it sits at the target height, points straight down (pitch -90), and
				// has zero throttle.
				return Still(FlightPhase.Done, 1f, m_targetHeight, -1f, ImpactSpeed, 0f);
			}

			double t = seconds;
			double height, vv;
			if (t <= m_tu)
			{
				// Ascent: rising from the pad, slowing to a stop at the peak.
				height = m_padHeight + t * (m_v1 - 0.5 * m_g1 * t);
				vv = m_v1 - m_g1 * t;
			}
			else
			{
				// Descent: one parabola down from the peak, starting at rest where the
				// ascent ended, so the model is C1 at the break.
				double u = t - m_tu;
				height = m_peak - 0.5 * m_g2 * u * u;
				vv = -m_g2 * u;
			}

			// Horizontal progress follows a half-cosine, still at the pop and at the mark and
			// fastest at mid-flight. For 1000 units in 10 s the top horizontal speed is 1000·π/20,
			// about 157 u/s, at 5 s.
			double angle = Math.PI * t / m_flight;
			double frac = 0.5 * (1.0 - Math.Cos(angle));
			double horiz = m_range * (Math.PI / (2.0 * m_flight)) * Math.Sin(angle);

			FlightSample s = default(FlightSample);
			// Boost runs before tb, coast from tb to tr, and burn after. Smooth saturates, so the
			// throttle holds at 0.3 once the cut ramp ends and at 1 after the relight ramp.
			s.Phase = t < m_tb ? FlightPhase.Boost : t < m_tr ? FlightPhase.Coast : FlightPhase.Descent;
			s.Throttle = s.Phase == FlightPhase.Boost
				? 1f
				: s.Phase == FlightPhase.Coast
					? (float)(1.0 - (1.0 - CoastThrottle) * Smooth((t - m_tb) / m_cutRamp))
					: (float)(CoastThrottle + (1.0 - CoastThrottle) * Smooth((t - m_tr) / m_relightRamp)); // Burn

			double speed = Math.Sqrt(horiz * horiz + vv * vv);
			double forward, up, pitch;
			// Below this speed there is no direction, as at the apex of a zero-range shot. The
			// rocket is then shown straight up before the apex and straight down from it.
			if (speed > MinSpeed)
			{
				forward = horiz / speed;
				up = vv / speed;
				// PitchDegrees measures up at 90 degrees, fine down to -90 straight in.
				pitch = Math.Atan2(up, forward) * RadToDeg;
			}
			else
			{
				forward = 0.0;
				up = t < m_tu ? 1.0 : -1.0;
				pitch = 90.0 * up;
			}

			s.Fraction = (float)Clamp01(frac);
			s.Height = (float)height;
			s.Forward = (float)forward;
			s.Up = (float)up;
			s.PitchDegrees = (float)pitch;
			s.Speed = (float)speed;
			return s;
		}

		/// <summary>
		/// The rise and flight time for a shell of this weapon: the rise is the
		/// weapon's pop, and the flight covers the drop, the rise and a quarter of
		/// the range at the weapon's fall speed, held between
		/// <see cref="MinSeconds"/> and <see cref="MaxSeconds"/>.
		/// </summary>
		public static void Plan(float padHeight, float targetHeight, float range,
			bool fast, out float rise, out float flightTime)
		{
			// The drop is at least one unit. NaN or infinite heights read as zero.
			double drop = Math.Max(1.0, Clean(padHeight, 0.0, -1e6, 1e6) - Clean(targetHeight, 0.0, -1e6, 1e6));
			double r = Clean(range, 0.0, 0.0, 1e6);
			rise = fast ? GunPop : SinglePop;
			double speed = fast ? GunFallSpeed : SingleFallSpeed;

			// For a single with a drop of 10 and a range of 1000: (10 + 60 + 0.25·1000) / 110 is
			// about 2.9 s, raised to the 3 s floor. A gun shell over 4000 gets (10 + 25 + 1000) /
			// 220, about 4.7 s.
			double fall = (drop + rise + CutRampSeconds * r) / Math.Max(1.0, speed);
			flightTime = (float)(fall < MinSeconds ? MinSeconds : fall > MaxSeconds ? MaxSeconds : fall);
		}

		private FlightSample Still(FlightPhase phase, float fraction, double height, float up,
			float speed, float throttle)
		{
			FlightSample s = default(FlightSample);
			s.Phase = phase;
			s.Fraction = fraction;
			s.Height = (float)height;
			s.Forward = 0f;
			s.Up = up;
			s.PitchDegrees = 90f * up;
			s.Speed = speed;
			s.Throttle = throttle;
			return s;
		}

		private static double Clamp01(double value)
		{
			if (value < 0.0) return 0.0;
			if (value > 1.0) return 1.0;
			return value;
		}

		private static double Smooth(double x)
		{
			// Smoothstep 3x² − 2x³ gives 0 and 1 at the ends with a flat slope there, and 0.5 in
			// the middle. NaN reads as 0.
			x = double.IsNaN(x) ? 0.0 : Clamp01(x);
			return x * x * (3.0 - 2.0 * x);
		}

		private static double Clean(double value, double fallback, double min, double max)
		{
			// The fallback is returned as given, not clamped to [min, max].
			if (double.IsNaN(value) || double.IsInfinity(value)) return fallback;
			return Math.Min(max, Math.Max(min, value));
		}
	}
}
