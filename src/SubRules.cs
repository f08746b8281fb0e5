using System;

namespace WeaponsOfMassDestruction
{
	/// <summary>
	/// What a summon needs to know, gathered once: whether it is enabled, whether
	/// it was shouted, whether a world is running, whether the player stands
	/// indoors, and whether the sea was looked for and found.
	/// </summary>
	public readonly struct SubFacts
	{
		public SubFacts(bool enabled, bool shouted, bool worldRunning, bool indoors,
			bool seaLookedFor, bool seaFound)
		{
			Enabled = enabled;
			Shouted = shouted;
			WorldRunning = worldRunning;
			Indoors = indoors;
			SeaLookedFor = seaLookedFor;
			SeaFound = seaFound;
		}

		public bool Enabled { get; }
		public bool Shouted { get; }
		public bool WorldRunning { get; }
		public bool Indoors { get; }
		public bool SeaLookedFor { get; }
		public bool SeaFound { get; }
	}

	/// <summary>
	/// Why the Allfather does not come. <see cref="None"/> means he does.
	/// Exactly one applies to any attempt, and the first that applies names it.
	/// </summary>
	public enum SubRefusal
	{
		/// <summary>
		/// None comes first, so default(SubRefusal) is None, meaning he comes.
		/// </summary>
		None,
		Disabled,
		NotShouted,
		NoWorld,
		Indoors,
		NoSea,
	}

	/// <summary>
	/// The rules for the summoned sea creature: its size, where it surfaces, its
	/// swimming, its wakes and bubbles, its hop, its volleys and the camera zoom.
	/// Numeric, engine-free and deterministic, so they can be checked in a plain run.
	/// </summary>
	public static class SubRules
	{
		/// <summary>What the player shouts, so the shout must say exactly this too.</summary>
		public const string DefaultPhrase = "Curse you Allfather";

		// The creature's size.

		/// <summary>The default size - the size the model was drawn to.</summary>
		public const float DefaultSize = 3.5f;
		/// <summary>The smallest the size setting may be: a little over half the default.</summary>
		public const float MinSize = 2f;
		/// <summary>The largest the size setting may be: about seven-tenths larger than the default.</summary>
		public const float MaxSize = 6f;

		/// <summary>Where the spine ends back, in model units.</summary>
		public const float BackOfSpine = 0.96f;
		/// <summary>Where the spine meets the round back, in model units.</summary>
		public const float BellyOfSpine = 2.21f;
		/// <summary>How much of the body rises out of the water, per unit of size.</summary>
		public const float FreeboardReal = 0.73f;
		/// <summary>Half its width, per unit of size.</summary>
		public const float HalfWidthReal = 1.8f;
		/// <summary>How wide its hatch is, per unit of size.</summary>
		public const float HatchRadiusReal = 0.42f;

		// Where it surfaces, or does not.

		/// <summary>How much water it must be in to spawn in it.</summary>
		public const float SpawnDepth = 4f;
		/// <summary>How much water it must be in to haul itself away toward deep water.</summary>
		public const float EndDepth = 1f;
		/// <summary>How deep the water must be for it to drive.</summary>
		public const float DriveDepth = 2f;
		/// <summary>The closest the choosing looks.</summary>
		public const float NearestSpot = 14f;
		/// <summary>The furthest the choosing looks before giving up.</summary>
		public const float FarthestSpot = 96f;
		/// <summary>How much further each further spot is from the shooter.</summary>
		public const float SpotStep = 8f;
		/// <summary>How many directions a spot is looked for in, spread all round.</summary>
		public const int Directions = 16;

		// Its swimming up and down.

		/// <summary>How deep it starts, and the deepest it dives.</summary>
		public const float EmergeFrom = 18f;
		/// <summary>How long coming up to the surface takes.</summary>
		public const float EmergeSeconds = 5f;
		/// <summary>How long diving out of sight takes.</summary>
		public const float DiveSeconds = 5f;

		// Its swimming on.

		/// <summary>How fast it comes in on its approach, in metres a second.</summary>
		public const float ApproachSpeed = 4f;
		/// <summary>How close it comes to the player before it holds still.</summary>
		public const float ApproachStop = 6f;
		/// <summary>The most it ever comes close, whatever is asked of it.</summary>
		public const float ApproachMost = 30f;
		/// <summary>Its top speed.</summary>
		public const float TopSpeed = 10f;
		/// <summary>The boost's multiple of its top speed.</summary>
		public const float TurboShare = 1.6f;
		/// <summary>Its top speed in reverse.</summary>
		public const float AsternSpeed = 4f;
		/// <summary>How hard it drives itself through the water, metres a second squared.</summary>
		public const float Thrust = 3f;
		/// <summary>How quickly its way bleeds off in the water.</summary>
		public const float WaterDrag = 1.6f;
		/// <summary>How quickly it turns still, in degrees a second.</summary>
		public const float TurnStill = 9f;
		/// <summary>How quickly it turns at its top speed, in degrees a second.</summary>
		public const float TurnAtSpeed = 24f;
		/// <summary>How quickly it dives, in metres a second.</summary>
		public const float DiveRate = 3f;
		/// <summary>How quickly it comes back up, in metres a second.</summary>
		public const float RiseRate = 4f;
		/// <summary>How low the player may send it down.</summary>
		public const float DeepestDive = 30f;

		// Its wakes, while it swims.

		/// <summary>The shortest wait between wakes.</summary>
		public const float PuffEveryLeast = 1f;
		/// <summary>The longest wait between wakes.</summary>
		public const float PuffEveryMost = 1.8f;
		/// <summary>The least speed that gives a wake.</summary>
		public const float PuffFromSpeed = 1f;
		/// <summary>The deepest it may sink and still give a wake.</summary>
		public const float PuffDeepest = 1f;

		// Its leaving: a hop off the rim, and the doors.

		/// <summary>How long the hop off lasts.</summary>
		public const float HopSeconds = 1.1f;
		/// <summary>How high the hop lifts.</summary>
		public const float HopHeight = 4f;
		/// <summary>How long it sits in the air behind the closed door.</summary>
		public const float DropSeconds = 0.6f;
		/// <summary>How long the door takes, each way.</summary>
		public const float HatchSeconds = 0.5f;
		/// <summary>How long the lid takes to come off at the back, after the flaps.</summary>
		public const float ButtHatchSeconds = 0.8f;
		/// <summary>How far from the spine the rim is, per unit of size.</summary>
		public const float OutBesideReal = 2.4f;
		/// <summary>How far above the water a player walks out of it, in their own heights.</summary>
		public const float SeatAboveWater = 0.4f;

		// Its rising out of the water, and the shell that comes up with it.

		/// <summary>How long it takes to turn around and point up.</summary>
		public const float RiseSeconds = 3.5f;
		/// <summary>How long it points up before the shell is ejected.</summary>
		public const float RiseRest = 0.7f;
		/// <summary>How long before the engine lights.</summary>
		public const float IgnitionLead = 2.5f;

		// How many it puts up at once.

		/// <summary>The most it will put up at once, whatever is asked.</summary>
		public const int MostInVolley = 4;
		/// <summary>How many it puts up without being asked.</summary>
		public const int DefaultAtOnce = 1;

		/// <summary>How long the next shell is waited for by default.</summary>
		public const float DefaultGap = 8f;
		/// <summary>The shortest the wait may be.</summary>
		public const float MinGap = 5f;
		/// <summary>The longest the wait may be.</summary>
		public const float MaxGap = 20f;
		/// <summary>How much longer a shell is waited for than the rocket holds the pad.</summary>
		public const float GapAfterHold = 0.5f;

		// How far it puts the shell up, and how long it is all in the air for.

		/// <summary>How far the shooter's shells reach by default.</summary>
		public const float DefaultRange = 1800f;
		/// <summary>The shortest a shell's reach may be asked for.</summary>
		public const float MinRange = 300f;
		/// <summary>The longest a shell's reach may be asked for.</summary>
		public const float MaxRange = 3000f;
		/// <summary>From how far its pop is higher and it is airborne longer.</summary>
		public const float LongFrom = 600f;
		/// <summary>How much higher a pop is for every time a shell is this much longer than LongFrom.</summary>
		public const float ApexGrowth = 0.3f;
		/// <summary>The most a pop is grown.</summary>
		public const float MostApexTimes = 2f;

		// How much neck it has, and its bits in the water.

		/// <summary>How much neck it has by default.</summary>
		public const float DefaultNeck = 1f;
		/// <summary>The least a neck may be asked for: none.</summary>
		public const float MinNeck = 0f;
		/// <summary>The most a neck may be asked for.</summary>
		public const float MaxNeck = 3f;
		/// <summary>How high a head rises, per unit of size.</summary>
		public const float HeadTopReal = 1.56f;

		/// <summary>The deepest its back may lie and still give bubbles.</summary>
		public const float BubbleDepth = 14f;
		/// <summary>How many bits it gives off a second, just under the water.</summary>
		public const float MostBubbles = 70f;
		/// <summary>The deepest its back may lie and still give a blub.</summary>
		public const float BlubDepth = 3f;
		/// <summary>The shortest time between blubs.</summary>
		public const float BlubEvery = 0.4f;

		// Its walk out of the water, and its coming in.

		/// <summary>How far the rim must stand above the water for a player to sit out.</summary>
		public const float OutClearance = 1f;
		/// <summary>How long the walk out takes.</summary>
		public const float OutSeconds = 0.45f;
		/// <summary>How long the walk back in takes.</summary>
		public const float InSeconds = 0.45f;
		/// <summary>How high the hop going in is.</summary>
		public const float JumpInHeight = 0.7f;
		/// <summary>How high the hop coming out is.</summary>
		public const float PopOutHeight = 0.25f;
		/// <summary>How deep the player sits in the water when they come out.</summary>
		public const float OutSitDepth = 0.15f;
		/// <summary>How far below the water a player may be.</summary>
		public const float InsideDepth = 2f;
		/// <summary>The furthest from it a player may go while it still waits.</summary>
		public const float AloneRadius = 150f;
		/// <summary>How long a player may leave it alone for, while it still waits.</summary>
		public const float AloneSeconds = 45f;

		// The zoom.

		/// <summary>How far back the camera sits, before anyone has scrolled.</summary>
		public const float DefaultCamDistance = 48f;
		/// <summary>The least it may zoom in to.</summary>
		public const float MinCamDistance = 6f;
		/// <summary>The most it may zoom out to.</summary>
		public const float MaxCamDistance = 200f;
		/// <summary>How far above a swimming player the camera aims.</summary>
		public const float CamPivotReal = 2f;
		/// <summary>How much each scroll step changes the distance by.</summary>
		public const float ZoomStep = 1.15f;
		/// <summary>How quickly the camera follows a player.</summary>
		public const float ZoomPadRate = 4f;
		/// <summary>How far above the water the camera must stay.</summary>
		public const float CamClearance = 3f;

		/// <summary>
		/// How big it is, whatever size is asked, within the allowed limits.
		/// </summary>
		public static float Size(float setting)
		{
			// NaN or infinity takes the default 3.5. Anything else is held to 2..6.
			return !float.IsNaN(setting) && !float.IsInfinity(setting)
				? Clamp(setting, MinSize, MaxSize) : DefaultSize;
		}

		/// <summary>How long it is: the model's 0.96 to 11.45 scaled by its size.</summary>
		public static float Length(float size)
		{
			// At the default size of 3.5 this is about 36.7.
			return 10.49f * Size(size);
		}

		/// <summary>How much of it rises out of the water in rest.</summary>
		public static float Freeboard(float size)
		{
			return FreeboardReal * Size(size);
		}

		/// <summary>How deep it lies in the water in rest.</summary>
		public static float Draft(float size)
		{
			// At the default size of 3.5 this is 8.54.
			return 2.44f * Size(size);
		}

		/// <summary>Half its width.</summary>
		public static float HalfWidth(float size)
		{
			return HalfWidthReal * Size(size);
		}

		/// <summary>How wide its hatch is.</summary>
		public static float HatchRadius(float size)
		{
			return HatchRadiusReal * Size(size);
		}

		/// <summary>
		/// Where a point of the model stands: ahead of its middle and above the
		/// water, every length scaled by its size.
		/// </summary>
		public static void Point(float size, float along, float up,
			out float ahead, out float above)
		{
			float scale = Size(size);
			ahead = (along - 5.245f) * scale;
			// Freeboard's own Size call leaves an already held size unchanged, so the size is
			// applied once.
			above = Freeboard(scale) + (up - BackOfSpine) * scale;
		}

		/// <summary>Whether the water is deep enough to rise from the chosen spot.</summary>
		public static bool SpawnsAt(double water, double ground)
		{
			return Depth(water, ground) >= SpawnDepth;
		}

		/// <summary>Whether the water is deep enough to haul itself away.</summary>
		public static bool EndAt(double water, double ground)
		{
			return Depth(water, ground) >= EndDepth;
		}

		/// <summary>Whether the water is deep enough to drive.</summary>
		public static bool CanMove(double water, double ground)
		{
			return Depth(water, ground) >= DriveDepth;
		}

		private static double Depth(double water, double ground)
		{
			// Unusable heights read as infinitely shallow, so every depth check fails.
			return double.IsNaN(water) || double.IsInfinity(water)
				|| double.IsNaN(ground) || double.IsInfinity(ground)
				? double.NegativeInfinity : water - ground;
		}

		/// <summary>
		/// How far it sits below the sea level at its position: as deep as it has
		/// dived, but never lower than its draft above the ground there.
		/// </summary>
		public static float Rest(float size, float sink, float ground)
		{
			// The result is zero or negative, an offset below sea level. A negative or NaN sink
			// reads as at the surface.
			float dived = -(float.IsNaN(sink) || sink < 0f ? 0f : sink);
			if (float.IsNaN(ground) || float.IsInfinity(ground))
			{
				return dived;
			}

			// At size 3.5 (draft 8.54), ground at -20 puts the floor at -11.46. A 15-unit dive is
			// then held at -11.46, while a 5-unit one stays at -5. Ground at -5 or higher gives 0,
			// so no dive at all.
			float seafloor = Math.Min(0f, ground + Draft(size));
			return seafloor > dived ? seafloor : dived;
		}

		/// <summary>How many spots the choosing may look at.</summary>
		public static int Candidates
		{
			// (96 − 14)/8 floors to 10, giving 11 rings of 16 directions: 176 spots, with the last
			// ring at 94.
			get { return Directions * ((int)Math.Floor((FarthestSpot - NearestSpot)
				/ (double)SpotStep) + 1); }
		}

		/// <summary>
		/// The spot at an index in the looking order - the nearest circle of the
		/// directions first, then the next circle further on - and where it lies,
		/// as the degrees off the shooter's line and how far they are asked to stand.
		/// </summary>
		public static bool Candidate(int index, out float degrees, out float distance)
		{
			degrees = 0f;
			distance = 0f;
			if (index < 0 || index >= Candidates)
			{
				return false;
			}

			int circle = index / Directions;
			int slot = index % Directions;
			distance = NearestSpot + circle * SpotStep;

			float apart = 360f / Directions;
			// Slots alternate sides and widen: 0, +22.5, −22.5, +45, −45, and so on, up to slot 15
			// at +180.
			int near = (slot + 1) / 2;
			degrees = slot == 0 ? 0f
				: (slot % 2 == 1 ? near : -near) * apart;
			return true;
		}

		/// <summary>How deep it swims at any point of the rising.</summary>
		public static float EmergeDepth(float seconds)
		{
			return EmergeFrom * (1f - TrollCamRules.Ease(seconds / EmergeSeconds));
		}

		/// <summary>How deep it has dived at any point of the diving away.</summary>
		public static float DiveDepth(float seconds)
		{
			return EmergeFrom * TrollCamRules.Ease(seconds / DiveSeconds);
		}

		/// <summary>How much it still tips nose-down at any point of the rising, in degrees.</summary>
		public static float EmergePitch(float seconds)
		{
			return 12f * (1f - TrollCamRules.Ease(seconds / EmergeSeconds));
		}

		/// <summary>How fast it comes in at any point of the approaching, in metres a second.</summary>
		public static float ApproachAt(float seconds)
		{
			return ApproachSpeed * TrollCamRules.Ease(seconds / 2f);
		}

		/// <summary>
		/// Its way through the water over one step: it drives toward the speed the
		/// throttle asks at its thrust (harder when braking against its way), and
		/// coasts down through drag with the throttle idle.
		/// </summary>
		public static float Speed(float speed, float throttle, bool turbo, float seconds)
		{
			float held = float.IsNaN(speed) || float.IsInfinity(speed) ? 0f : speed;
			if (!(seconds > 0f) || float.IsInfinity(seconds))
			{
				// With no usable time step the way is only held to its astern and boosted limits,
				// −4..16.
				return Clamp(held, -AsternSpeed, TopSpeed * TurboShare);
			}

			// A NaN throttle is idle.
			float heldBy = float.IsNaN(throttle) ? 0f : Clamp(throttle, -1f, 1f);
			float aim = heldBy >= 0f ? heldBy * TopSpeed * (turbo ? TurboShare : 1f)
				: heldBy * AsternSpeed;
			// A throttle within 0.01 of zero counts as idle. The way then bleeds off at 1.6 m/s²
			// toward zero and stops there without reversing.
			if (Math.Abs(heldBy) < 0.01f)
			{
				float coasted = Math.Abs(held) - WaterDrag * seconds;
				return coasted <= 0f ? 0f : Math.Sign(held) * coasted;
			}

			// Building way, or starting from rest, uses thrust alone (3). Working against the
			// current way adds drag (4.6). At 10 ahead, a throttle of −0.5 aims at −2, so half a
			// second brakes by 2.3 to 7.7.
			float pace = Math.Sign(aim - held) == Math.Sign(held) || held == 0f
				? Thrust : Thrust + WaterDrag;
			float through = pace * seconds;
			// The speed snaps to the aim when it is within one step's reach, so it never
			// overshoots.
			return Math.Abs(aim - held) <= through ? aim
				: held + Math.Sign(aim - held) * through;
		}

		/// <summary>
		/// The way it turns through one step, in degrees: in proportion to the
		/// rudder, at a rate that grows with its speed, reversed when going astern.
		/// </summary>
		public static float Turn(float speed, float rudder, float seconds)
		{
			if (!(seconds > 0f) || float.IsInfinity(seconds)
				|| float.IsNaN(rudder) || float.IsNaN(speed))
			{
				return 0f;
			}

			float share = Clamp(Math.Abs(speed) / TopSpeed, 0f, 1f);
			// The turn rate grows linearly from 9 to 24 degrees a second up to top speed. Speed 5
			// with full rudder for 1 s turns 16.5 degrees.
			float rate = TurnStill + (TurnAtSpeed - TurnStill) * share;
			// A slight backward drift still turns as though going ahead.
			float astern = speed < -0.1f ? -1f : 1f;
			return Clamp(rudder, -1f, 1f) * rate * seconds * astern;
		}

		/// <summary>
		/// How deep it dives through one step, from how it dives now: down dives it,
		/// up brings it back, a touch quicker. Both held, neither held, or no time
		/// leave it where it is.
		/// </summary>
		public static float Dive(float sink, bool down, bool up, float seconds)
		{
			// The sink is held to 0..30, and bad or negative readings are the surface.
			float held = float.IsNaN(sink) || sink < 0f ? 0f : Clamp(sink, 0f, DeepestDive);
			if (!(seconds > 0f) || float.IsInfinity(seconds) || down == up)
			{
				return held;
			}

			// Diving runs at 3 m/s and rising at 4 m/s.
			return Clamp(down ? held + DiveRate * seconds : held - RiseRate * seconds,
				0f, DeepestDive);
		}

		/// <summary>Whether it is fast and shallow enough, and has waited long enough, to give another wake.</summary>
		public static bool PuffDue(float speed, float sink, float sinceLast, float wait)
		{
			// A NaN wait uses the shortest wait, and every wait is held to 1..1.8 s.
			return !float.IsNaN(speed) && Math.Abs(speed) >= PuffFromSpeed
				&& !float.IsNaN(sink) && sink <= PuffDeepest
				&& !float.IsNaN(sinceLast)
				&& sinceLast >= Clamp(float.IsNaN(wait) ? PuffEveryLeast : wait,
					PuffEveryLeast, PuffEveryMost);
		}

		/// <summary>
		/// How long it waits between one wake and the next, from a roll between
		/// zero and one.
		/// </summary>
		public static float PuffWait(float roll)
		{
			// A roll of 0.5, or NaN, gives 1.4 s.
			return PuffEveryLeast + (PuffEveryMost - PuffEveryLeast)
				* (float.IsNaN(roll) ? 0.5f : Clamp(roll, 0f, 1f));
		}

		/// <summary>
		/// How far along its hop a player is, as a fraction of the hop's length,
		/// and how high, on an arc that peaks at the given height.
		/// </summary>
		public static void Hop(float seconds, float length, float height,
			out float along, out float above)
		{
			// With no usable length or time the hop is at its end, back down.
			float t = !(length > 0f) || float.IsNaN(seconds)
				? 1f : Clamp(seconds / length, 0f, 1f);
			along = t;
			// With HopHeight at 4, 4·0.5·0.5 = 1, so the hop's peak halfway equals height.
			above = (float.IsNaN(height) ? 0f : height) * HopHeight * t * (1f - t);
		}

		/// <summary>
		/// How long the rocket holds the pad: as long as asked, but never less than
		/// the least hold.
		/// </summary>
		public static float PadHold(float ordinary)
		{
			// Anything under 6.7 s, NaN or infinite takes 6.7.
			float least = 6.7f;
			return float.IsNaN(ordinary) || float.IsInfinity(ordinary) || ordinary < least
				? least : ordinary;
		}

		/// <summary>
		/// How much of its length is still under water at a point of its rise:
		/// whole at the start, and none by the rise's end.
		/// </summary>
		public static float Buried(float seconds, float rise, float length)
		{
			if (!(rise > 0f) || float.IsNaN(seconds) || !(length > 0f))
			{
				return 0f;
			}

			return length * (1f - TrollCamRules.Ease(seconds / rise));
		}

		/// <summary>How far its shells are asked to travel, kept to what shells reach.</summary>
		public static float Range(float setting)
		{
			return !float.IsNaN(setting) && !float.IsInfinity(setting)
				? Clamp(setting, MinRange, MaxRange) : DefaultRange;
		}

		/// <summary>
		/// How long it waits before the next shell, in seconds: as asked, but never
		/// less than a touch longer than the rocket holds the pad.
		/// </summary>
		public static float Gap(float setting, float padHold)
		{
			float wanted = float.IsNaN(setting) || float.IsInfinity(setting)
				? DefaultGap : Clamp(setting, MinGap, MaxGap);
			// A bad or negative pad hold falls back to the least hold. Asking for 5 with a 6.7 s
			// hold gives 7.2 s.
			float needed = (float.IsNaN(padHold) || float.IsInfinity(padHold)
				|| padHold < 0f ? PadHold(0f) : padHold) + GapAfterHold;
			return wanted < needed ? needed : wanted;
		}

		/// <summary>
		/// Whether one more shell may be sent up, with this many already lined up and
		/// this many airborne.
		/// </summary>
		public static bool RoomFor(int lined, int flying)
		{
			return RoomFor(lined, flying, MostInVolley);
		}

		/// <summary>Whether one more shell may be sent up, with the limit given.</summary>
		public static bool RoomFor(int lined, int flying, int most)
		{
			// Negative counts never have room. With the limit of 4, two lined and one flying leave
			// room, but two and two do not.
			return lined >= 0 && flying >= 0
				&& lined + flying < AtOnce(most);
		}

		/// <summary>
		/// How many it sends up at once: what it was asked to, kept between one
		/// and the most in a volley.
		/// </summary>
		public static int AtOnce(float setting)
		{
			if (float.IsNaN(setting) || float.IsInfinity(setting))
			{
				return DefaultAtOnce;
			}

			// Math.Round rounds halves to even, so 2.5 asks for 2 and 3.5 for 4. Under 1 gives
			// one, and over 4 gives four.
			int told = (int)Math.Round((double)setting);
			return told >= 1 ? (told <= MostInVolley ? told : MostInVolley) : DefaultAtOnce;
		}

		/// <summary>
		/// How much its pop is grown for a shell this far away: one up to LongFrom,
		/// then growing with the distance, at most <see cref="MostApexTimes"/>.
		/// </summary>
		public static float ApexTimes(float distance)
		{
			if (float.IsNaN(distance) || !(distance > LongFrom))
			{
				return 1f;
			}

			// 1800 gives 1 + 0.3·2 = 1.6. 3000 gives 2.2, held to 2. Infinity is cut to 1e6 first,
			// so the result stays finite.
			float times = 1f + ApexGrowth * (Math.Min(distance, 1e6f) / LongFrom - 1f);
			return times > MostApexTimes ? MostApexTimes : times;
		}

		/// <summary>
		/// How many times longer a shell is in the air for: one up to LongFrom, then
		/// the square root of how many times farther than LongFrom it is.
		/// </summary>
		public static float FlightTimes(float distance)
		{
			if (float.IsNaN(distance) || !(distance > LongFrom))
			{
				return 1f;
			}

			// 2400 is four times 600 and flies twice as long. The default range of 1800 flies √3,
			// about 1.73 times as long.
			return (float)Math.Sqrt(Math.Min(distance, 1e6f) / LongFrom);
		}

		/// <summary>How much neck it has, from nothing to the most allowed.</summary>
		public static float Neck(float setting)
		{
			return !float.IsNaN(setting) && !float.IsInfinity(setting)
				? Clamp(setting, MinNeck, MaxNeck) : DefaultNeck;
		}

		/// <summary>
		/// How many bits it gives off a second for how deep its back lies:
		/// none while it lies in the air, fewer the deeper under, the most just under
		/// the water.
		/// </summary>
		public static float BubbleRate(float backBelow)
		{
			return !float.IsNaN(backBelow) && backBelow > 0f && backBelow <= BubbleDepth
				? MostBubbles * (1f - backBelow / BubbleDepth) : 0f;
		}

		/// <summary>
		/// Whether a blub is given now, after the last one's passed:
		/// only just under the water, and only so often.
		/// </summary>
		public static bool Blubs(float backBelow, float sinceLast)
		{
			return !float.IsNaN(backBelow) && backBelow > 0f && backBelow <= BlubDepth
				&& !float.IsNaN(sinceLast) && sinceLast >= BlubEvery;
		}

		/// <summary>
		/// Whether a player sits out in the open of it: only while it is not diving
		/// and its rim stands clear of the water.
		/// </summary>
		public static bool SitsOut(float rimAboveWater, bool diving)
		{
			return !diving && !float.IsNaN(rimAboveWater) && rimAboveWater >= OutClearance;
		}

		/// <summary>
		/// How high a player is at a point of the hop in or out, on an arc that is
		/// higher going in than coming out.
		/// </summary>
		public static float OutHop(float out_, bool goingIn)
		{
			float t = float.IsNaN(out_) ? 0f : Clamp(out_, 0f, 1f);
			// With HopHeight at 4 the arc peaks halfway, at 0.7 going in and 0.25 coming out.
			return (goingIn ? JumpInHeight : PopOutHeight) * HopHeight * t * (1f - t);
		}

		/// <summary>How far the camera sits off a player after the scroll steps taken.</summary>
		public static float Zoom(float distance, float steps)
		{
			float b = float.IsNaN(distance) || float.IsInfinity(distance)
				? DefaultCamDistance : distance;
			float held = float.IsNaN(steps) || float.IsInfinity(steps)
				? 0f : Clamp(steps, -MaxGap, MaxGap);

			// Each step scales the distance, kept between the nearest and farthest zoom.
			return Clamp(b * (float)Math.Pow(ZoomStep, -held), MinCamDistance, MaxCamDistance);
		}

		/// <summary>How far off a player the camera stands, before it is steadied.</summary>
		public static float CamDistance(float setting)
		{
			return !float.IsNaN(setting) && !float.IsInfinity(setting)
				? Clamp(setting, MinCamDistance, MaxCamDistance) : DefaultCamDistance;
		}

		/// <summary>
		/// Whether it may come at all: the switch first, then the shout, then the
		/// world, then the standing indoors, then the sea.
		/// </summary>
		public static SubRefusal Decide(SubFacts facts)
		{
			// This order fixes which reason is shown when several apply. A disabled summon reports
			// Disabled even when not shouted.
			if (!facts.Enabled)
			{
				return SubRefusal.Disabled;
			}
			if (!facts.Shouted)
			{
				return SubRefusal.NotShouted;
			}
			if (!facts.WorldRunning)
			{
				return SubRefusal.NoWorld;
			}
			if (facts.Indoors)
			{
				return SubRefusal.Indoors;
			}
			// A sea that was never looked for counts as no sea.
			if (!facts.SeaLookedFor || !facts.SeaFound)
			{
				return SubRefusal.NoSea;
			}
			return SubRefusal.None;
		}

		/// <summary>
		/// Whether the sea is worth looking for at all: only when every earlier
		/// check passes.
		/// </summary>
		public static bool AsksForSea(SubFacts facts)
		{
			// These are the same four checks Decide makes before the sea, so the search runs only
			// when its answer can change the decision.
			return facts.Enabled
				&& facts.Shouted
				&& facts.WorldRunning
				&& !facts.Indoors;
		}

		public static string Message(SubRefusal refusal)
		{
			switch (refusal)
			{
				case SubRefusal.None:
					return "The Allfather has heard your curse. Something stirs in the deep.";
				case SubRefusal.Disabled:
					return "The Allfather does not answer that curse on this server.";
				case SubRefusal.NotShouted:
					return "Curse him louder: he only hears a shout.";
				case SubRefusal.NoWorld:
					return "There is no world to answer in.";
				case SubRefusal.Indoors:
					return "The Allfather cannot hear you in here.";
				case SubRefusal.NoSea:
					return "Curse him by the sea: nothing can come up out of dry land.";
				default:
					// Values outside the enum get a generic answer.
					return "The Allfather does not answer.";
			}
		}

		/// <summary>How it is written in its logging.</summary>
		public static string Tag(SubRefusal refusal)
		{
			// This is the member name in lower case, for example "nosea", so renaming a member
			// changes its log tag.
			return refusal.ToString().ToLowerInvariant();
		}

		private static float Clamp(float value, float least, float most)
		{
			return value < least ? least : value > most ? most : value;
		}
	}
}
