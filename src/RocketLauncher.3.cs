using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace WeaponsOfMassDestruction;

/// <summary>The rocket launcher staff, firing an Eitr-powered rocket at what the player aims at.</summary>
public sealed class RocketLauncher : MonoBehaviour, IProjectile
{
	private const float GroundMargin = 5f;
	private const float FallbackMaxApex = 300f;
	private const float FitStep = 2f;

	/// <summary>Warn only once if the ground check of the arc itself breaks.</summary>
	private static bool s_warnedArcCheck;

	/// <summary>Warn only once if the build pieces in the blast cannot be counted.</summary>
	private static bool s_warnedBuilds;

	private bool _handled;
	private bool _pending;
	private Player? _shooter;
	private ItemDrop.ItemData? _staff;

	/// <summary>Called when the staff is used; keeps the shooter and the staff for the launch in Start.</summary>
	public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
	{
		// Set before the owner check, so a launcher refused here is not logged a second time by
		// Start as appearing without a shooter.
		_handled = true;

		Player player = Player.m_localPlayer;
		// Only the client whose own player used the staff launches; every other client removes its
		// copy.
		if ((player == null) || !ReferenceEquals(owner, player))
		{
			WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] ignored: the launcher was not fired by this client's own player.");
			Destroy(gameObject);
			return;
		}

		_shooter = player;
		_staff = item;
		_pending = true;
	}

	/// <summary>States the blast and, when the player is known, what it can reach, on the staff.</summary>
	public string GetTooltipString(int itemQuality)
	{
		try
		{
			LaunchLimits spread = Limits(Settings.BlastRadius.Value, holdToFit: true);
			// No hit and distance 0 ask only for the reachable band; the range shows only when the
			// rules would allow a launch at all.
			LaunchDecision now = LaunchRules.Decide(
				false, 0f, spread.Blast, spread.SafeFactor, spread.Loaded);

			return FormattableString.Invariant(
				$"$wmd_tooltip_blast: <color=orange>{spread.Blast:0.#} m</color>") +
				(now.Allowed
					? FormattableString.Invariant($"\n$wmd_tooltip_range: <color=orange>{now.MinSafe:0.#} - {now.MaxRange:0.#} m</color>")
					: "\n<color=red>$wmd_tooltip_noroom</color>");
		}
		catch (Exception)
		{
			// A failed tooltip shows nothing rather than break the item's tooltip.
			return "";
		}
	}

	private void Start()
	{
		// Setup saw this client's player use the staff, so the launch is fired for that player now.
		if (_pending)
		{
			// The fields are cleared before firing, so this launcher can launch once at most.
			_pending = false;
			Player? shooter = _shooter;
			ItemDrop.ItemData? staff = _staff;
			_shooter = null;
			_staff = null;

			try
			{
				// A frame has passed since Setup, so the player is compared again with the local
				// player.
				if ((shooter == null) || !ReferenceEquals(shooter, Player.m_localPlayer))
				{
					WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] ignored: the shooter was gone by the frame after the staff was used.");
				}
				else if (!Fire(shooter, null, shooter.GetPlayerID(), "staff", out string _))
				{
					// The eitr is given back only when Fire refuses; an exception in Fire logs
					// without a refund.
					Refund(shooter, staff);
				}
			}
			catch (Exception ex)
			{
				WeaponsOfMassDestructionPlugin.Log.LogError("[Launch] failed: " + ex);
			}
			finally
			{
				// The launcher is destroyed on every path, including a failed launch.
				Destroy(gameObject);
			}
			return;
		}

		// Setup ran but refused the owner and already destroyed the object.
		if (_handled)
		{
			return;
		}

		_handled = true;
		WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] a launcher appeared without a shooter and was removed.");
		Destroy(gameObject);
	}

	/// <summary>
	/// Fires a rocket for a player. With a range the aim is straight ahead at that distance; without
	/// one it is read from where the player is looking. The launch is checked, planned and sent here.
	/// </summary>
	public static bool Fire(Player player, float? range, long shooter, string source, out string message)
	{
		if (player == null)
		{
			message = "There is no player to launch for.";
			WeaponsOfMassDestructionPlugin.Log.LogInfo($"[Launch] refused ({source}): no local player.");
			return false;
		}

		if (ZNet.instance == null)
		{
			message = "No world is running.";
			WeaponsOfMassDestructionPlugin.Log.LogInfo($"[Launch] refused ({source}): no world.");
			return false;
		}

		if (player.InInterior())
		{
			message = "The rocket cannot be called in from inside a dungeon.";
			Tell(player, message);
			WeaponsOfMassDestructionPlugin.Log.LogInfo($"[Launch] refused ({source}): the player is in an interior.");
			return false;
		}

		int flying = RocketFlight.InFlight;
		int pending = Blast.Pending;
		// Only one rocket at a time: both rockets in flight and blasts still to come block a new
		// launch.
		if ((flying > 0) || (pending > 0))
		{
			message = "A rocket is already on its way.";
			Tell(player, message, MessageHud.MessageType.TopLeft);
			WeaponsOfMassDestructionPlugin.Log.LogInfo(
				$"[Launch] refused ({source}): a rocket is already in flight (inFlight={flying}, blasts to come={pending}).");
			return false;
		}

		// The blast before this one is still being applied.
		if (Blast.SweepRunning)
		{
			message = "The last blast is still settling. Try again in a moment.";
			Tell(player, message);
			WeaponsOfMassDestructionPlugin.Log.LogInfo($"[Launch] refused ({source}): the last blast is still being applied.");
			return false;
		}

		Aim aim = range.HasValue ? Targeting.Ahead(player, range.Value) : Targeting.FindAim(player);
		LaunchLimits spread = Limits(Settings.BlastRadius.Value, holdToFit: true);
		float blast = spread.Blast;
		int near = spread.Near;
		float loaded = spread.Loaded;
		// The decision uses the blast after it was held to fit, not the one asked for.
		LaunchDecision decision = LaunchRules.Decide(aim.Hit, aim.Distance, blast, spread.SafeFactor, loaded);

		message = LaunchRules.Message(decision, spread.Far);
		string aimText = aim.Hit
			? FormattableString.Invariant($"{aim.Distance:0.0}m")
			: "none";
		if (aim.Creature != null)
		{
			aimText += " on '" + aim.Creature + "'";
		}
		string farText = spread.Far ? "far=yes" : "far=no (" + spread.FarWhy + ")";
		if (!decision.Allowed)
		{
			Tell(player, message);
			WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant(
				$"[Launch] refused ({source}, {LaunchRules.Tag(decision.Note)}): aim={aimText} min={decision.MinSafe:0.0}m max={decision.MaxRange:0.0}m blast={blast:0.#}m (asked {spread.Wanted:0.#}m) near={near} loaded={loaded:0}m {farText}"));
			return false;
		}

		// Without the far world the range is held to the zones this client has loaded.
		Vector3 feet = player.transform.position;
		if (!spread.Far)
		{
			// FitToLoaded only ever shortens the range, and it returns the decision unchanged when
			// nothing closer fits.
			decision = FitToLoaded(feet, aim, decision, blast);
		}
		message = LaunchRules.Message(decision, spread.Far);
		if ((aim.Creature != null) && (decision.Note == RangeNote.None))
		{
			message = FormattableString.Invariant($"Rocket called in on {aim.Creature}, {decision.Distance:0} m away.");
		}
		if (spread.Held)
		{
			message += FormattableString.Invariant($" Blast held to {blast:0.#} m here: ") + spread.FarWhy + ".";
		}

		LaunchPlan plan = Plan(player, aim, decision);

		// Whether the blast arms is settled now, from the distance between the pad and the target.
		bool arms = Blast.Arms(plan.Distance, blast);
		Builds rocketBuilds = arms
			? (spread.Far ? CountBuildsFar(plan.Target, blast) : CountBuilds(plan.Target, blast))
			: default;

		// Counting is skipped for a dud, so the message says nothing about build pieces then.
		message += arms ? BuildsText(rocketBuilds) : " It stands too close to its target to arm and will not explode.";

		Net.SendLaunch(new LaunchOrder
		{
			Pad = plan.Pad.Point,
			Target = plan.Target,
			StartTime = ZNet.instance.GetTimeSeconds(),
			PadHold = plan.PadHold,
			FlightTime = plan.FlightTime,
			Apex = plan.Apex,
			BlastRadius = blast,
			Shooter = shooter,
			Softness = plan.Softness,
			CoastFlame = plan.CoastFlame
		});

		Tell(player, message, MessageHud.MessageType.Center);
		WeaponsOfMassDestructionPlugin.Log.LogInfo(
			FormattableString.Invariant(
				$"[Launch] {source}: aim={aimText} clamped={decision.Distance:0.0}m ({LaunchRules.Tag(decision.Note)}) pad={Show(plan.Pad.Point)} on {plan.Pad.Surface}, {plan.Pad.Choice} target={Show(plan.Target)} on {plan.TargetSurface} player={Show(feet)} padToTarget={plan.Distance:0.0}m apex={plan.Apex:0.#}m ({plan.ApexReason}) softness={plan.Softness:0.##} coastFlame={plan.CoastFlame:0.##} flight={plan.FlightTime:0.0}s hold={plan.PadHold:0.0}s ground={plan.GroundKnown}/{plan.GroundAsked} blast={blast:0.#}m min={decision.MinSafe:0.0}m max={decision.MaxRange:0.0}m near={near} inFlight={RocketFlight.InFlight}") +
			(spread.Held ? FormattableString.Invariant($" (blast asked {spread.Wanted:0.#}m, held to fit)") : "") +
			" " + farText +
			(arms ? " arms=yes builds=" + BuildsNote(rocketBuilds) : FormattableString.Invariant($" arms=NO (needs {Blast.ArmingDistance(blast):0.0}m from pad to target): a dud")) +
			(Blast.AreaLoaded(plan.Target, blast) ? " area=loaded"
				: spread.Far ? " area=being loaded for the blast"
				: " area=NOT FULLY LOADED now (the blast asks again when it lands)"));
		return true;
	}

	/// <summary>
	/// The blast radius and reach for one launch, from the far world when it is available and from
	/// the zones this client has loaded when it is not.
	/// </summary>
	internal static LaunchLimits Limits(float wanted, bool holdToFit)
	{
		LaunchLimits limits = default;
		limits.Wanted = wanted;
		limits.Blast = wanted;
		limits.Near = Targeting.NearZones();
		// 1.5 is used when the setting is not bound.
		limits.SafeFactor = Settings.MinSafeDistanceFactor != null ? Settings.MinSafeDistanceFactor.Value : 1.5f;
		limits.Far = FarZones.Available(out limits.FarWhy);

		if (limits.Far)
		{
			// With the far world the blast is never shrunk; only the reach follows the maximum
			// range setting.
			limits.Loaded = LaunchRules.FarLoadedRadius(
				Settings.MaxRange != null ? Settings.MaxRange.Value : FallbackMaxApex, wanted);

			return limits;
		}

		// The blast is fitted to the zones this client has loaded.
		if (holdToFit)
		{
			float shrunk = LaunchRules.FitRadius(LaunchRules.LoadedRadius(limits.Near), limits.SafeFactor, wanted);
			// A fitted radius of 0 or less leaves the asked blast in place, so the launch is left
			// for the rules to refuse.
			if (shrunk > 0f)
			{
				limits.Blast = shrunk;
			}
		}

		// The reach is taken from the blast after fitting, since a smaller blast can reach further
		// inside the loaded zones.
		limits.Loaded = RulesRadius(limits.Near, limits.Blast);

		return limits;
	}

	/// <summary>The same reach, from the zones already counted once for this launch.</summary>
	internal static float RulesRadius(int near, float blast)
	{
		float natural = LaunchRules.LoadedRadius(near);
		float stretch = Settings.ReachFactor != null ? Settings.ReachFactor.Value : 1f;

		return LaunchRules.ReachRadius(natural, blast, stretch);
	}

	/// <summary>
	/// Holds the range to where the blast's whole area is loaded on this client, stepping back
	/// towards the player when it is not.
	/// </summary>
	internal static LaunchDecision FitToLoaded(Vector3 feet, Aim aim, LaunchDecision decision, float blast)
	{
		if (!decision.Allowed)
		{
			return decision;
		}

		try
		{
			if (Blast.AreaHolds(feet + (aim.Direction * decision.Distance), blast, feet))
			{
				return decision;
			}

			// Step back towards the player until the blast's area is loaded.
			float step = FitStep;
			float at = decision.Distance - step;
			// With a 2 m step and at most 256 tries the walk covers 512 m at most. It stops before
			// MinSafe because of the strict test. For example, distance 40 and MinSafe 10 try 38,
			// 36 … 12, and 10 is left to the check below.
			for (int guard = 0; (guard < 256) && (at > decision.MinSafe); guard++, at -= step)
			{
				if (Blast.AreaHolds(feet + (aim.Direction * at), blast, feet))
				{
					return new LaunchDecision(true, at, RangeNote.TooFar, decision.MinSafe, decision.MaxRange);
				}
			}

			// Failing that, the nearest safe distance, then the range known to be loaded.
			if (decision.Distance > decision.MinSafe
				&& Blast.AreaHolds(feet + (aim.Direction * decision.MinSafe), blast, feet))
			{
				return new LaunchDecision(true, decision.MinSafe, RangeNote.TooFar, decision.MinSafe, decision.MaxRange);
			}

			// The range known to be loaded is used only when it is shorter than the asked distance
			// and still at or beyond MinSafe, so a fallback never lands the blast inside the safe
			// distance.
			float sure = Blast.SureRange(blast);
			if ((decision.Distance > sure) && (sure >= decision.MinSafe))
			{
				return new LaunchDecision(true, sure, RangeNote.TooFar, decision.MinSafe, decision.MaxRange);
			}

			return decision;
		}
		catch (Exception ex)
		{
			WeaponsOfMassDestructionPlugin.Log.LogWarning(
				"[Launch] the loaded zones could not be asked, keeping the range as it is: " + ex.Message);
			return decision;
		}
	}

	/// <summary>
	/// Counts the loaded player-built pieces standing in the blast, leaving out those in protected
	/// places and counting apart those inside an enabled ward.
	/// </summary>
	private static Builds CountBuilds(Vector3 target, float blast)
	{
		Builds builds = default;

		try
		{
			StructureDamageMode damage = Settings.StructureDamage != null
				? Settings.StructureDamage.Value
				: StructureDamageMode.Off;
			if ((damage == StructureDamageMode.Off) || (damage == StructureDamageMode.WorldOnly))
			{
				builds.Skipped = "StructureDamage=" + damage;
				return builds;
			}

			// Pieces count up to 1.5 blast radii above or below the target. The search sphere must
			// reach those corners. For blast 10 the margin is 15, so the radius is sqrt(100 +
			// 225), about 18.0 m.
			float margin = 1.5f * blast;
			Piece.GetAllPiecesInRadius(target, Mathf.Sqrt((blast * blast) + (margin * margin)), s_pieces);
			if (s_pieces.Count == 0)
			{
				return builds;
			}
			// Protected places are checked before wards, so a piece in a protected place is left
			// out entirely and never counted as warded.
			Protection.ProtectedDiscs(target, blast, s_places);

			if (damage == StructureDamageMode.OutsideWards)
			{
				try
				{
					FindWards();
				}
				catch (Exception ex)
				{
					// With the wards unknown every piece counts as in the blast; BuildsText then
					// says "may be destroyed".
					s_wards.Clear();
					builds.WardsUnknown = true;
					WarnBuilds("the wards could not be looked at, counting every piece: " + ex.Message);
				}
			}

			for (int i = 0; i < s_pieces.Count; i++)
			{
				Piece piece = s_pieces[i];
				if ((piece == null) || !piece.IsPlacedByPlayer())
				{
					continue;
				}

				Vector3 at = piece.transform.position;
				if (Mathf.Abs(at.y - target.y) > margin)
				{
					continue;
				}

				if (!Within(at, target.x, target.z, blast))
				{
					continue;
				}

				bool spared = false;
				for (int w = 0; (w < s_places.Count) && !spared; w++)
				{
					spared = Within(at, s_places[w].Center.x, s_places[w].Center.z, s_places[w].Radius);
				}

				if (spared)
				{
					continue;
				}

				bool warded = false;
				for (int w = 0; (w < s_wards.Count) && !warded; w++)
				{
					warded = Within(at, s_wards[w].x, s_wards[w].z, s_wards[w].y);
				}

				if (warded)
				{
					builds.InWards++;
				}
				else
				{
					builds.InBlast++;
				}
			}
		}
		catch (Exception ex)
		{
			builds = default;
			builds.Skipped = "could not be counted";
			WarnBuilds("the build pieces in the blast could not be counted: " + ex.Message);
		}
		finally
		{
			// The lists are static and shared by every count, so they are emptied on every exit,
			// including early returns and failures, and the next launch starts empty.
			s_pieces.Clear();
			s_places.Clear();
			s_wards.Clear();
		}

		return builds;
	}

	/// <summary>Counts the build pieces in the blast from the world's records, or the loaded ones when that fails.</summary>
	private static Builds CountBuildsFar(Vector3 target, float blast)
	{
		Builds builds = default;

		StructureDamageMode damage = Settings.StructureDamage != null
			? Settings.StructureDamage.Value
			: StructureDamageMode.Off;
		if ((damage == StructureDamageMode.Off) || (damage == StructureDamageMode.WorldOnly))
		{
			builds.Skipped = "StructureDamage=" + damage;
			return builds;
		}

		if (FarZones.CountBuilt(target, blast, 1.5f * blast,
			damage == StructureDamageMode.OutsideWards,
			out builds.InBlast, out builds.InWards, out string failure))
		{
			return builds;
		}

		WarnBuilds("the build pieces in the blast could not be counted from the world's records, counting the loaded ones: " + failure);
		// Counting the loaded pieces only sees what this client has loaded, so the number can be
		// lower than the world's records.
		return CountBuilds(target, blast);
	}

	/// <summary>The loaded, enabled player wards, each as its position with its radius in y.</summary>
	private static void FindWards()
	{
		s_wards.Clear();

		PrivateArea[] all = UnityEngine.Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None);
		for (int i = 0; i < all.Length; i++)
		{
			PrivateArea area = all[i];
			if ((area == null) || (area.m_ownerFaction != Character.Faction.Players) || (area.m_radius <= 0f))
			{
				continue;
			}

			ZNetView view = area.GetComponent<ZNetView>();
			if ((view == null) || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_enabled, false))
			{
				continue;
			}

			Vector3 at = area.transform.position;
			// The ward radius is packed into y. Within reads it back as the radius and compares x
			// and z only.
			s_wards.Add(new Vector3(at.x, area.m_radius, at.z));
		}
	}

	/// <summary>
	/// The test is horizontal and strict: a point exactly on the edge, or any point with radius 0,
	/// is outside.
	/// </summary>
	private static bool Within(Vector3 point, float x, float z, float radius)
	{
		float dx = point.x - x;
		float dz = point.z - z;

		return (dx * dx) + (dz * dz) < radius * radius;
	}

	/// <summary>Said once, not once per launch.</summary>
	private static void WarnBuilds(string text)
	{
		if (s_warnedBuilds)
		{
			return;
		}

		s_warnedBuilds = true;
		WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] " + text + " (said once)");
	}

	/// <summary>What the message adds about the build pieces in the blast.</summary>
	private static string BuildsText(Builds builds)
	{
		// Nothing in reach adds nothing to the message, including when counting was skipped.
		if ((builds.InBlast <= 0) && (builds.InWards <= 0))
		{
			return "";
		}

		if (builds.WardsUnknown)
		{
			return FormattableString.Invariant($" {builds.InBlast} of your build pieces may be destroyed.");
		}

		if (builds.InBlast <= 0)
		{
			return FormattableString.Invariant($" {builds.InWards} of your build pieces {(builds.InWards == 1 ? "is" : "are")} in the blast radius, inside a ward.");
		}

		return FormattableString.Invariant($" {builds.InBlast} of your build pieces {(builds.InBlast == 1 ? "is" : "are")} in the blast.")
			+ (builds.InWards > 0 ? FormattableString.Invariant($" {builds.InWards} more {(builds.InWards == 1 ? "is" : "are")} inside a ward.") : "");
	}

	/// <summary>What the log adds, so a report says how many pieces were there.</summary>
	private static string BuildsNote(Builds builds)
	{
		if (builds.Skipped != null)
		{
			return "not counted (" + builds.Skipped + ")";
		}

		return FormattableString.Invariant($"{builds.InBlast}")
			+ (builds.WardsUnknown ? " (wards not known)" : FormattableString.Invariant($" (+{builds.InWards} inside wards)"));
	}

	public static LaunchPlan Plan(Player player, Aim aim, LaunchDecision decision)
	{
		LaunchPlan plan = default;

		Vector3 feet = player.transform.position;
		// The target is dropped to the ground at the clamped range along the aim direction.
		plan.Target = Targeting.Ground(feet + (aim.Direction * decision.Distance), out plan.TargetSurface);

		// The pad comes from where the player is looking, not from the clamped range.
		plan.Pad = Targeting.Pad(player, aim.Look);

		Vector3 toTarget = plan.Target - plan.Pad.Point;
		toTarget.y = 0f;
		plan.Distance = toTarget.magnitude;

		plan.PadHold = Settings.PadHold.Value;
		plan.FlightTime = Settings.FlightTime.Value;
		plan.Softness = Settings.LiftOffSoftness.Value;
		plan.CoastFlame = Settings.FlameOverTheTop.Value;

		// The apex of the arc follows the distance, the apex height and the tallness setting.
		float tallness = Settings.ArcTallness.Value;
		float arc = LaunchRules.ArcApex(plan.Distance, Settings.ApexHeight.Value, tallness);
		float safeArc = LaunchRules.TallApex(arc, Settings.ApexHeight.Value);

		// The ceiling the ground check may raise the apex to, never below the arc already chosen.
		float most = Mathf.Max(safeArc, MaxApex());
		// Half the rocket's length is added to pad and target heights, so the ground check keeps
		// the rocket's middle, not its tip, above ground. The required clearance is that half
		// length plus GroundMargin.
		float halfLength = RocketModel.PlannedLength() * 0.5f;

		// Ground heights sampled from the pad to the target.
		float[] ground = Targeting.GroundSamples(plan.Pad.Point, plan.Target, out plan.GroundKnown);
		plan.GroundAsked = ground.Length;

		float raised = safeArc;
		try
		{
			raised = LaunchRules.ClearApex(plan.Distance, plan.Pad.Point.y + halfLength, plan.Target.y + halfLength, safeArc, plan.PadHold, plan.FlightTime, plan.Softness, ground, halfLength + GroundMargin, most);
		}
		catch (Exception ex)
		{
			if (!s_warnedArcCheck)
			{
				s_warnedArcCheck = true;
				WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] the ground check of the arc failed, flying the plain arc: " + ex.Message);
			}
		}

		// A NaN or lowered result from the ground check is ignored. The flown apex always lies
		// between safeArc and most.
		if (!float.IsNaN(raised) && (raised >= safeArc))
		{
			plan.Apex = (raised <= most) ? raised : most;
		}
		else
		{
			plan.Apex = safeArc;
		}

		plan.ApexReason = ApexReason(plan.Distance, tallness, safeArc, plan.Apex, most);
		return plan;
	}

	public static string Show(Vector3 point)
	{
		return FormattableString.Invariant($"({point.x:0.0},{point.y:0.0},{point.z:0.0})");
	}

	private static string ApexReason(float distance, float tallness, float arc, float flown, float most)
	{
		// A 0.05 m tolerance keeps float rounding from reporting a raise, or a capped arc, that
		// did not happen.
		if (flown > arc + 0.05f)
		{
			return FormattableString.Invariant($"raised from {arc:0.#} to {flown:0.#} for the ground") + (flown >= (most - 0.05f) ? ", the most allowed" : "");
		}

		// free is the arc the tallness alone would give. For example, tallness 0.3 at 100 m gives
		// 30; an arc of 30 reads "0.3 x 100 m", a larger one "at least", a smaller one "capped
		// at".
		float free = distance * tallness;
		if ((free >= arc - 0.05f) && (free <= arc + 0.05f))
		{
			return FormattableString.Invariant($"{tallness:0.##} x {distance:0} m");
		}

		if (free < arc)
		{
			return FormattableString.Invariant($"at least {arc:0.#}");
		}

		return FormattableString.Invariant($"capped at {arc:0.#}");
	}

	/// <summary>What the apex height setting stops allowing at, or the fallback when the range cannot be read.</summary>
	private static float MaxApex()
	{
		// The maximum comes from the apex setting's accepted range; when that range is missing or
		// not a float range, 300 is used.
		if ((Settings.ApexHeight != null) && (Settings.ApexHeight.Description != null)
			&& (Settings.ApexHeight.Description.AcceptableValues is AcceptableValueRange<float> range))
		{
			return range.MaxValue;
		}

		return FallbackMaxApex;
	}

	/// <summary>Shows a message to the player, logging it when it cannot be shown.</summary>
	private static void Tell(Player player, string text, MessageHud.MessageType where = MessageHud.MessageType.Center)
	{
		try
		{
			player.Message(where, text, 0);
		}
		catch (Exception ex)
		{
			WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Launch] could not show the message \"{text}\": " + ex.Message);
		}
	}

	/// <summary>A launch that never happened costs nothing, including the eitr the staff took first.</summary>
	private static void Refund(Player player, ItemDrop.ItemData? item)
	{
		try
		{
			Attack? attack = item?.m_shared?.m_attack;
			if (attack == null)
			{
				return;
			}

			// The staff's eitr cost is scaled by the world's eitr rate, the amount the attack
			// took; a cost of 0 or less gives nothing back.
			float cost = attack.GetAttackEitr(player, item!) * Game.m_eitrRate;
			if (cost > 0f)
			{
				player.AddEitr(cost);
			}
		}
		catch (Exception ex)
		{
			WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] could not give the eitr back after a refused launch: " + ex.Message);
		}
	}

	// Reused across launches so counting the blast's builds allocates nothing.
	private static readonly List<Piece> s_pieces = new();
	private static readonly List<ProtectedDisc> s_places = new();
	private static readonly List<Vector3> s_wards = new();

	/// <summary>The build pieces a blast would reach, counted before launching.</summary>
	private struct Builds
	{
		public int InBlast;
		public int InWards;

		/// <summary>Why the pieces were not counted, or null when they were.</summary>
		public string? Skipped;

		/// <summary>The wards here could not be looked at, so none was spared against them.</summary>
		public bool WardsUnknown;
	}
}
