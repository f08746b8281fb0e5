/*
 * Turns a use of the staff, or a call from the troll submarine, into a rocket launch order sent
 * over the network. On the staff path, Setup stores the local shooter and the staff, Start fires
 * one frame later, and a refused launch gives the eitr back. Fire checks the player, the world and
 * any rocket still pending, then aims and gets limits from Limits or SubLimits. It asks
 * LaunchRules.Decide, backs the aim into the loaded zones when far zones are unavailable, plans
 * the flight with Plan and counts build pieces in reach. It then sends one LaunchOrder. The static
 * lists are scratch buffers that CountBuilds fills and empties on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Sits on the staff's projectile object. The game reaches it through IProjectile.Setup, and
    /// every path through Setup and Start ends by destroying the object, so it never flies as a
    /// real projectile.
    /// </summary>
    public sealed class RocketLauncher : MonoBehaviour, IProjectile
    {
        /// <summary>
        /// Selects the big staff. It is passed as big to Limits and Fire, which then scale sizes
        /// and times through BigNuke and add the three extra stack spots and the shield.
        /// </summary>
        public bool Big;
        /// <summary>
        /// Clearance in metres kept between the ground samples and the rocket's middle. Plan passes
        /// half the rocket length plus this margin to ClearApex.
        /// </summary>
        private const float GroundMargin = 5f;
        /// <summary>
        /// Serves two roles. It is the highest apex when ApexHeight has no AcceptableValueRange,
        /// and it is the range handed to BigNuke.Range when Settings.MaxRange is null.
        /// </summary>
        private const float FallbackMaxApex = 300f;
        /// <summary>
        /// Metres FitToLoaded backs the distance off per try. Its 256 tries can pull the target in
        /// by up to 512 m.
        /// </summary>
        private const float FitStep = 2f;

        // A projectile has no shooter, so the player, the item and the aim are read the frame after the staff sent it here.
        private bool _handled;
        /// <summary>
        /// Set only by Setup for this client's own player and cleared at the top of Start, so one
        /// launcher fires at most once.
        /// </summary>
        private bool _pending;
        private Player _shooter;
        private ItemDrop.ItemData _staff;
        /// <summary>
        /// Static, so a failing ground check of the arc is logged once for the whole session rather
        /// than once per launch.
        /// </summary>
        private static bool s_warnedArcCheck;
        /// <summary>
        /// One flag shared by every message passed to WarnBuilds, so only the first build-count
        /// warning of any kind is logged.
        /// </summary>
        private static bool s_warnedBuilds;

        /// <summary>
        /// Scratch list filled by Piece.GetAllPiecesInRadius in CountBuilds and cleared in its
        /// finally block.
        /// </summary>
        private static readonly List<Piece> s_pieces = new List<Piece>();
        /// <summary>
        /// Discs from Protection.ProtectedDiscs. A piece inside any of them is left out of both
        /// counts.
        /// </summary>
        private static readonly List<ProtectedDisc> s_places = new List<ProtectedDisc>();
        /// <summary>
        /// Each ward is packed as (x, radius, z): y holds the radius, not a height, and CountBuilds
        /// reads it back through Within.
        /// </summary>
        private static readonly List<Vector3> s_wards = new List<Vector3>();

        /// <summary>
        /// Sets _handled first, so Start never mistakes this object for a stray launcher, even when
        /// the owner check fails and the object is destroyed at once.
        /// </summary>
        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item,
            ItemDrop.ItemData ammo)
        {
            _handled = true;
            var caster = Player.m_localPlayer;
            // Another player's staff is a projectile this client never simulated, but it still fell here and is still fired:
            // the rocket belongs to that one player only, so it cannot be sent from here.
            if (caster == null || !ReferenceEquals(owner, caster))
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] ignored: the launcher was not fired by this client's own player.");
                Destroy(gameObject);
                return;
            }

            // Nothing is fired here. The references are kept only until Start copies and clears
            // them.
            _shooter = caster;
            _staff = item;
            _pending = true;
        }

        /// <summary>
        /// Shows the staff's range band, not a real aim. Decide is called with no hit and a
        /// distance of 0 to get MinSafe and MaxRange for the blast this world allows. Any exception
        /// returns an empty string.
        /// </summary>
        public string GetTooltipString(int itemQuality)
        {
            try
            {
                // holdToFit is true here, so the shown blast is the radius Fire would fly when the
                // near zones force it smaller, not just the configured one.
                var limits = Limits(BigNuke.Radius(Settings.BlastRadius.Value, false, 600f), true, Big);
                var decision = LaunchRules.Decide(false, 0f, limits.Blast, limits.SafeFactor, limits.Loaded);
                var text = string.Format(CultureInfo.InvariantCulture, "$wmd_tooltip_blast: <color=orange>{0:0.#} m</color>", limits.Blast);
                return text + (decision.Allowed
                    ? string.Format(CultureInfo.InvariantCulture, "\n$wmd_tooltip_range: <color=orange>{0:0.#} - {1:0.#} m</color>",
                        decision.MinSafe, decision.MaxRange)
                    : "\n<color=red>$wmd_tooltip_noroom</color>");
            }
            catch (Exception)
            {
                return ""; // Shown by almost every UI surface: never let it throw.
            }
        }

        /// <summary>
        /// Runs once the object is live, after Setup stored the shooter. The fields are copied to
        /// locals and cleared before firing, so a throw inside Fire leaves no player or item
        /// referenced from a dying object.
        /// </summary>
        private void Start()
        {
            if (_pending)
            {
                _pending = false;
                var shooter = _shooter;
                var staff = _staff;
                _shooter = null;
                _staff = null;
                try
                {
                    // The shooter is checked again, because the local player may have changed or
                    // gone in the frame between Setup and Start.
                    if (shooter == null || !ReferenceEquals(shooter, Player.m_localPlayer))
                    {
                        WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] ignored: the shooter was gone by the frame after the staff was used.");
                    }
                    else if (!Fire(shooter, null, shooter.GetPlayerID(), Big ? "big staff" : "staff", Big, out _))
                    {
                        // Only a refusal from Fire refunds. An exception goes to the catch and
                        // gives nothing back.
                        Refund(shooter, staff);
                    }
                }
                catch (Exception exc)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError("[Launch] failed: " + exc);
                }
                finally
                {
                    // Placed in finally so the launcher object is removed even when Fire throws.
                    Destroy(gameObject);
                }

                return;
            }

            // Reached when Setup never ran: the object has no shooter and is removed without
            // firing.
            if (_handled) return;
            _handled = true;
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] a launcher appeared without a shooter and was removed.");
            Destroy(gameObject);
        }

        /// <summary>
        /// The staff-less entry point. A null range aims with Targeting.FindAim; a value fires
        /// straight ahead at that distance through Targeting.Ahead.
        /// </summary>
        public static bool Fire(Player player, float? range, long shooter, string source, out string message)
        {
            return Fire(player, range, shooter, source, false, out message);
        }

        public static bool Fire(Player player, float? range, long shooter, string source, bool big, out string message)
        {
            return Fire(player, range, shooter, source, big, null, out message,
                out _, out _);
        }

        /// <summary>
        /// The troll submarine's rocket: leaves from under him (<paramref name="pad"/> is the hatch) and flies to
        /// <paramref name="target"/>.
        /// </summary>
        internal static bool FireFromSub(Player player, Vector3 pad, Vector3 target, long volley, bool first, string source,
            out string message, out float padHold, out double impact)
        {
            return FireFromSub(player, pad, target, volley, first, false, source, out message, out padHold, out impact);
        }

        /// <summary>
        /// ride puts the shooter's ID in the order's Rider. A null player gives shooter ID 0, but
        /// Fire refuses a null player before that ID is used.
        /// </summary>
        internal static bool FireFromSub(Player player, Vector3 pad, Vector3 target, long volley, bool first, bool ride, string source,
            out string message, out float padHold, out double impact)
        {
            var sub = new SubLaunch { Pad = pad, Target = target, Volley = volley, First = first, Ride = ride };
            return Fire(player, null, player != null ? player.GetPlayerID() : 0, source, false, sub, out message,
                out padHold, out impact);
        }

        /// <summary>
        /// Asks Decide with a hit at a distance of 1000000, only to read back the largest range the
        /// submarine's limits allow. Returns 0 if anything throws.
        /// </summary>
        internal static float SubRange()
        {
            try
            {
                var limits = SubLimits();
                return LaunchRules.Decide(true, 1000000f, limits.Blast, limits.SafeFactor, limits.Loaded).MaxRange;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// Same as Limits without the big scaling, except that with far zones the loaded radius
        /// comes from the submarine's own range setting. SubRules.DefaultRange is used when that
        /// setting is null.
        /// </summary>
        private static LaunchLimits SubLimits()
        {
            var wanted = BigNuke.Radius(Settings.BlastRadius.Value, false, 600f);
            var limits = Limits(wanted, true);
            if (limits.Far)
            {
                limits.Loaded = LaunchRules.FarLoadedRadius(SubRules.Range(Settings.SubRange?.Value ?? SubRules.DefaultRange), wanted);
            }

            return limits;
        }

        /// <summary>
        /// Each refusal returns false with a message, and some show it to the player. On success,
        /// the order is sent before the message is shown and the log line is written.
        /// </summary>
        private static bool Fire(Player player, float? range, long shooter, string source, bool big, SubLaunch? sub, out string message,
            out float padHold, out double impact)
        {
            // Zeroed first so every refusal hands back a hold of 0 and an impact time of 0.
            padHold = 0f;
            impact = 0;
            if (player == null)
            {
                message = "There is no player to launch for.";
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] refused (" + source + "): no local player.");
                return false;
            }

            if (ZNet.instance == null)
            {
                message = "No world is running.";
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] refused (" + source + "): no world.");
                return false;
            }

            if (player.InInterior())
            {
                message = "The rocket cannot be called in from inside a dungeon.";
                Tell(player, message);
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] refused (" + source + "): the player is in an interior.");
                return false;
            }

            // A later rocket of the submarine's volley lines up on the one already on its way.
            var stackTail = sub.HasValue && !sub.Value.First;
            var inFlight = RocketFlight.InFlight;
            var pending = Blast.Pending;
            if (!stackTail && (inFlight > 0 || pending > 0))
            {
                message = "A rocket is already on its way.";
                Tell(player, message, MessageHud.MessageType.TopLeft);
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] refused (" + source + "): a rocket is already in flight (inFlight=" + inFlight +
                                                           ", blasts to come=" + pending + ").");
                return false;
            }

            if (!stackTail && Blast.SweepRunning) // The last blast is still being applied.
            {
                message = "The last blast is still settling. Try again in a moment.";
                Tell(player, message);
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Launch] refused (" + source + "): the last blast is still being applied.");
                return false;
            }

            // Chooses the aim in this order: the submarine's target, then a fixed range ahead,
            // then the player's own aim.
            var aim = sub.HasValue ? AimAt(player, sub.Value.Target) : range.HasValue ? Targeting.Ahead(player, range.Value) : Targeting.FindAim(player);
            var limits = sub.HasValue ? SubLimits() : Limits(BigNuke.Radius(Settings.BlastRadius.Value, false, 600f), true, big);
            var wantedRadius = limits.Blast;
            var near = limits.Near;
            var loaded = limits.Loaded;
            // The decision is made before any fitting, so a refusal reports the distance exactly
            // as aimed.
            var decision = LaunchRules.Decide(aim.Hit, aim.Distance, wantedRadius, limits.SafeFactor, loaded);
            message = LaunchRules.Message(decision, limits.Far);
            var report = aim.Hit ? aim.Distance.ToString("0.0", CultureInfo.InvariantCulture) + "m" : "none";
            if (aim.Creature != null)
            {
                report += " on '" + aim.Creature + "'";
            }

            // Text for the log only: shows whether far zones were used, or the reason they were
            // not.
            var land = limits.Far ? "far=yes" : "far=no (" + limits.FarWhy + ")";
            if (!decision.Allowed)
            {
                Tell(player, message);
                WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[Launch] refused ({0}, {1}): aim={2} min={3:0.0}m max={4:0.0}m blast={5:0.#}m (asked {6:0.#}m) near={7} loaded={8:0}m {9}",
                    source, LaunchRules.Tag(decision.Note), report, decision.MinSafe, decision.MaxRange, wantedRadius, limits.Wanted, near, loaded, land));
                return false;
            }

            var before = player.transform.position;
            // With far zones the target area is loaded for the blast, so only the near-zone case
            // has to pull the aim back into what is loaded now.
            if (!limits.Far)
            {
                // Back the aim up until the blast fits in the loaded zones.
                decision = FitToLoaded(before, aim, decision, wantedRadius);
            }

            // Rebuilt because FitToLoaded may have shortened the distance and changed the note to
            // TooFar.
            message = LaunchRules.Message(decision, limits.Far);
            // The creature wording is used only when the range was not changed, so it never names
            // a creature the rocket will now miss.
            if (aim.Creature != null && decision.Note == RangeNote.AsAimed)
            {
                message = "Rocket called in on " + aim.Creature + ", " + decision.Distance.ToString("0", CultureInfo.InvariantCulture) + " m away.";
            }

            if (limits.Held)
            {
                message += " Blast held to " + wantedRadius.ToString("0.#", CultureInfo.InvariantCulture) + " m here: " + limits.FarWhy + ".";
            }

            var plan = sub.HasValue
                ? Plan(player, aim, decision, big, sub.Value.Pad)
                : Plan(player, aim, decision, big);
            // The submarine's message replaces everything above, and the build text below is
            // skipped for it.
            if (sub.HasValue)
            {
                message = "Blast off!";
            }

            // A launch short of the arming distance still flies, as a dud.
            var deadly = Blast.Arms(plan.Distance, wantedRadius);
            // A troll stack's blast will reach out to the stack spread under the target, so the builds counted here are the ones
            // in the whole reach, not just those around the aim point.
            var damageReach = big ? wantedRadius + TrollStackRules.Spread(wantedRadius) : wantedRadius;
            // A dud counts nothing. Far zones count from the world's records, which can fall back
            // to counting the loaded pieces.
            var builds = deadly
                ? (limits.Far ? CountBuildsFar(plan.Target, damageReach) : CountBuilds(plan.Target, damageReach))
                : default;
            if (!sub.HasValue)
            {
                message += deadly ? BuildsText(builds) : " It stands too close to its target to arm and will not explode.";
            }

            // These stay zero when no shield is placed, and the order carries those zeros.
            var shelterAt = Vector3.zero;
            var shelterHalf = 0f;
            var shelterDepth = 0f;
            var shelterNote = "";
            // The shield is built only for a big launch that will arm and that is not from the
            // submarine.
            if (big && sub.HasValue)
            {
                shelterNote = " shield=none (from the troll submarine: whoever is in him is safe)";
            }
            else if (big)
            {
                shelterNote = " shield=none";
                if (!deadly)
                {
                    shelterNote += " (a dud needs none)";
                }
                else
                {
                    BlastShield.Measure(out var halfWidth, out var depth, out var check);
                    // Places the shield between the player and the target at an offset from
                    // ShelterRules.MiddleAhead. A false result means the target is too close to
                    // fit one.
                    if (ShelterRules.Place(before.x, before.z, plan.Target.x, plan.Target.z, ShelterRules.MiddleAhead(4d, depth), out var x, out var z))
                    {
                        // Starts from the player's height and drops to the ground there, since x
                        // and z come back as doubles with no height.
                        shelterAt = Targeting.Ground(new Vector3((float)x, before.y, (float)z), out _);
                        shelterHalf = halfWidth;
                        shelterDepth = depth;
                        message += " Stay behind the shield.";
                        shelterNote = " shield=" + Show(shelterAt) + " " + check;
                    }
                    else
                    {
                        message += " No shield: the target is too close.";
                        shelterNote += " (the target is too close for one)";
                    }
                }
            }

            // The stack spots lie along this rocket's own heading, from the pad to the target.
            var spot1 = Vector3.zero;
            var spot2 = Vector3.zero;
            var spot3 = Vector3.zero;
            if (big)
            {
                // The heading is flattened so the spots spread over the ground plane, whatever the
                // height difference between pad and target.
                var heading = plan.Target - plan.Pad.Point;
                heading.y = 0f;
                var spread = TrollStackRules.Spread(wantedRadius);
                spot1 = StackSpot(1, plan.Target, heading, spread);
                spot2 = StackSpot(2, plan.Target, heading, spread);
                spot3 = StackSpot(3, plan.Target, heading, spread);
            }

            var order = new LaunchOrder
            {
                Pad = plan.Pad.Point,
                Target = plan.Target,
                StartTime = ZNet.instance.GetTimeSeconds(),
                PadHold = plan.PadHold,
                FlightTime = plan.FlightTime,
                Apex = plan.Apex,
                BlastRadius = wantedRadius,
                Shooter = shooter,
                Softness = plan.Softness,
                CoastFlame = plan.CoastFlame,
                Scale = 1f,
                ShieldAt = shelterAt,
                ShieldHalfWidth = shelterHalf,
                ShieldDepth = shelterDepth,
                Trolls = big ? 4f : 1f,
                Spot1 = spot1,
                Spot2 = spot2,
                Spot3 = spot3,
                Rise = sub.HasValue ? 3.5f : 0f,
                Volley = sub.HasValue ? sub.Value.Volley : 0, // Lines the rockets he fires into one stack, each behind the last.
                Rider = sub.HasValue && sub.Value.Ride ? shooter : 0, // The shooter rides this rocket.
            };
            // Copied out from the order, so FireFromSub callers get the exact hold and impact time
            // the order was built with.
            padHold = order.PadHold;
            impact = order.ImpactTime;
            // The launch is sent before the player is told, so a failing HUD message cannot stop a
            // launch that was already decided.
            Net.SendLaunch(order);
            Tell(player, message);

            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[Launch] {0}: aim={1} clamped={2:0.0}m ({3}) pad={4} on {5}, {6} target={7} on {8} player={9} padToTarget={10:0.0}m apex={11:0.#}m ({12}) softness={13:0.##} coastFlame={14:0.##} flight={15:0.0}s hold={16:0.0}s ground={17}/{18} blast={19:0.#}m min={20:0.0}m max={21:0.0}m near={22} inFlight={23}",
                    source, report, decision.Distance, LaunchRules.Tag(decision.Note), Show(plan.Pad.Point), plan.Pad.Surface, plan.Pad.Choice,
                    Show(plan.Target), plan.TargetSurface, Show(before), plan.Distance, plan.Apex, plan.ApexReason, plan.Softness, plan.CoastFlame, plan.FlightTime,
                    plan.PadHold, plan.GroundKnown, plan.GroundAsked, wantedRadius, decision.MinSafe, decision.MaxRange, near, RocketFlight.InFlight)
                + (limits.Held ? " (blast asked " + limits.Wanted.ToString("0.#", CultureInfo.InvariantCulture) + "m, held to fit)" : "")
                + " " + land
                + (deadly ? " arms=yes builds=" + BuildsNote(builds) : " arms=NO (needs " + Blast.ArmingDistance(wantedRadius).ToString("0.0", CultureInfo.InvariantCulture) + "m from pad to target): a dud")
                + (Blast.AreaLoaded(plan.Target, wantedRadius)
                    ? " area=loaded"
                    : limits.Far ? " area=being loaded for the blast" : " area=NOT FULLY LOADED now (the blast asks again when it lands)")
                + (sub.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, " from the troll submarine: rises {0:0.0} s through his butt, stands {1:0.0} s, volley {2:X}",
                          3.5f, order.PadHold, order.Volley) +
                      (sub.Value.First ? " (its first)" : " (lined up after the one before)") +
                      (order.Rider != 0 ? " rider=the shooter" : "") : "")
                + (big
                    ? " trolls=4 (the stack) spots=" + Show(spot1) + "," + Show(spot2) + "," + Show(spot3) +
                      string.Format(CultureInfo.InvariantCulture, " {0:0} m out, builds counted out to {1:0} m", TrollStackRules.Spread(wantedRadius), damageReach) +
                      shelterNote
                    : ""));
            return true;
        }

        internal static LaunchLimits Limits(float wanted, bool holdToFit)
        {
            return Limits(wanted, holdToFit, false);
        }

        /// <summary>
        /// With far zones the blast is never reduced, and the loaded radius comes from the
        /// configured range. Otherwise, with holdToFit, FitRadius shrinks the blast to what the
        /// near loaded radius and SafeFactor allow. A result of 0 or less keeps the wanted radius.
        /// SafeFactor falls back to 1.5 when its setting is null.
        /// </summary>
        internal static LaunchLimits Limits(float wanted, bool holdToFit, bool big)
        {
            var limits = default(LaunchLimits);
            limits.Wanted = wanted;
            limits.Blast = wanted;
            limits.Near = Targeting.NearZones();
            limits.SafeFactor = Settings.MinSafeDistanceFactor != null ? Settings.MinSafeDistanceFactor.Value : 1.5f;
            limits.Far = FarZones.Available(out limits.FarWhy);
            if (limits.Far)
            {
                limits.Loaded = LaunchRules.FarLoadedRadius(
                    BigNuke.Range(Settings.MaxRange != null ? Settings.MaxRange.Value : FallbackMaxApex, big), wanted);
                return limits;
            }

            if (holdToFit)
            {
                var fitted = LaunchRules.FitRadius(LaunchRules.LoadedRadius(limits.Near), limits.SafeFactor, wanted);
                if (fitted > 0f)
                {
                    limits.Blast = fitted;
                }
            }

            // Uses the blast after fitting, so a held blast also asks for a smaller loaded reach.
            limits.Loaded = RulesRadius(limits.Near, limits.Blast);
            return limits;
        }

        /// <summary>
        /// Takes the radius loaded around the player for this many near zones and combines it with
        /// the blast through ReachRadius. ReachFactor defaults to 1 when its setting is null.
        /// </summary>
        internal static float RulesRadius(int near, float blast)
        {
            var loaded = LaunchRules.LoadedRadius(near);
            var reach = Settings.ReachFactor != null ? Settings.ReachFactor.Value : 1f;
            return LaunchRules.ReachRadius(loaded, blast, reach);
        }

        /// <summary>
        /// Tries the aimed distance first, then steps inward by FitStep while the distance stays
        /// above MinSafe. For example, at 50 m with MinSafe 20 it tries 50, then 48, 46 down to 22,
        /// then exactly 20. It then takes SureRange without testing it, if that is shorter than the
        /// aim and not under MinSafe. Otherwise, or if asking throws, the decision comes back
        /// unchanged.
        /// </summary>
        internal static LaunchDecision FitToLoaded(Vector3 feet, Aim aim, LaunchDecision decision, float blast)
        {
            if (!decision.Allowed)
            {
                return decision;
            }

            try
            {
                if (Blast.AreaHolds(feet + aim.Direction * decision.Distance, blast, feet))
                {
                    return decision;
                }

                var distance = decision.Distance - FitStep;
                for (var step = 0; step < 256 && distance > decision.MinSafe; step++, distance -= FitStep)
                {
                    if (Blast.AreaHolds(feet + aim.Direction * distance, blast, feet))
                    {
                        // Any shortened range is marked TooFar, so the message tells the player
                        // the rocket will land nearer than aimed.
                        return new LaunchDecision(true, distance, RangeNote.TooFar, decision.MinSafe, decision.MaxRange);
                    }
                }

                if (decision.Distance > decision.MinSafe && Blast.AreaHolds(feet + aim.Direction * decision.MinSafe, blast, feet))
                {
                    return new LaunchDecision(true, decision.MinSafe, RangeNote.TooFar, decision.MinSafe, decision.MaxRange);
                }

                var sure = Blast.SureRange(blast);
                if (decision.Distance > sure && sure >= decision.MinSafe)
                {
                    return new LaunchDecision(true, sure, RangeNote.TooFar, decision.MinSafe, decision.MaxRange);
                }
            }
            catch (Exception exc)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] the loaded zones could not be asked, keeping the range as it is: " + exc.Message);
            }

            return decision;
        }

        /// <summary>
        /// Counts pieces in an upright cylinder: blast radius across, and up to 1.5 times the blast
        /// above or below the target. The search sphere reaches the cylinder's rim corners. With a
        /// blast of 20 m the height is 30 m and the sphere radius is about 36.06 m. Pieces in
        /// protected discs are left out; those in wards go to InWards.
        /// </summary>
        private static Builds CountBuilds(Vector3 target, float blast)
        {
            var builds = default(Builds);
            try
            {
                var mode = Settings.StructureDamage != null ? Settings.StructureDamage.Value : StructureDamageMode.None;
                // These two modes are skipped. The modes that pass both count, but only
                // OutsideWards fills s_wards, so in the others every piece lands in InBlast.
                if (mode == StructureDamageMode.None || mode == StructureDamageMode.WorldOnly)
                {
                    builds.Skipped = "StructureDamage=" + mode;
                    return builds;
                }

                var height = 1.5f * blast;
                Piece.GetAllPiecesInRadius(target, Mathf.Sqrt(blast * blast + height * height), s_pieces);
                if (s_pieces.Count == 0)
                {
                    return builds;
                }

                Protection.ProtectedDiscs(target, blast, s_places);
                if (mode == StructureDamageMode.OutsideWards)
                {
                    try
                    {
                        FindWards();
                    }
                    catch (Exception exc)
                    {
                        s_wards.Clear();
                        // With the wards unknown, every counted piece goes to InBlast and the text
                        // says the pieces may be destroyed.
                        builds.WardsUnknown = true;
                        WarnBuilds("the wards could not be looked at, counting every piece: " + exc.Message);
                    }
                }

                for (var i = 0; i < s_pieces.Count; i++)
                {
                    var piece = s_pieces[i];
                    if (piece == null || !piece.IsPlacedByPlayer())
                    {
                        continue;
                    }

                    var at = piece.transform.position;
                    // The vertical test comes first, then the horizontal one through Within, which
                    // ignores height.
                    if (Mathf.Abs(at.y - target.y) > height || !Within(at, target.x, target.z, blast))
                    {
                        continue;
                    }

                    var sheltered = false;
                    for (var j = 0; j < s_places.Count && !sheltered; j++)
                    {
                        sheltered = Within(at, s_places[j].Center.x, s_places[j].Center.z, s_places[j].Radius);
                    }

                    if (sheltered)
                    {
                        continue;
                    }

                    var warded = false;
                    for (var j = 0; j < s_wards.Count && !warded; j++)
                    {
                        warded = Within(at, s_wards[j].x, s_wards[j].z, s_wards[j].y);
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
            catch (Exception exc)
            {
                // Any failure drops partial counts and marks the result as skipped, so the player
                // is not shown a count that is half done.
                builds = default(Builds);
                builds.Skipped = "could not be counted";
                WarnBuilds("the build pieces in the blast could not be counted: " + exc.Message);
            }
            finally
            {
                // The shared lists are emptied on every exit, including early returns, so the next
                // count never sees old pieces or wards.
                s_pieces.Clear();
                s_places.Clear();
                s_wards.Clear();
            }

            return builds;
        }

        /// <summary>
        /// Uses the same 1.5 times blast height as CountBuilds. When the world's records cannot be
        /// read, it warns and counts only the pieces loaded now, which may be fewer.
        /// </summary>
        private static Builds CountBuildsFar(Vector3 target, float blast)
        {
            var builds = default(Builds);
            var mode = Settings.StructureDamage != null ? Settings.StructureDamage.Value : StructureDamageMode.None;
            if (mode == StructureDamageMode.None || mode == StructureDamageMode.WorldOnly)
            {
                builds.Skipped = "StructureDamage=" + mode;
                return builds;
            }

            if (FarZones.CountBuilt(target, blast, 1.5f * blast, mode == StructureDamageMode.OutsideWards,
                    out builds.InBlast, out builds.InWards, out var why))
            {
                return builds;
            }

            WarnBuilds("the build pieces in the blast could not be counted from the world's records, counting the loaded ones: " + why);
            return CountBuilds(target, blast);
        }

        // Only enabled player wards count.
        private static void FindWards()
        {
            // A ward counts only when its ZDO holds the enabled flag as true. A missing flag reads
            // as false.
            s_wards.Clear();
            foreach (var area in FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            {
                // Writing the radius test as not-greater-than-zero also rejects a NaN radius.
                if (area == null || area.m_ownerFaction != Character.Faction.Players || !(area.m_radius > 0f))
                {
                    continue;
                }

                var view = area.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_enabled, false))
                {
                    continue;
                }

                var position = area.transform.position;
                s_wards.Add(new Vector3(position.x, area.m_radius, position.z));
            }
        }

        /// <summary>
        /// Horizontal distance only. The test is strict, so a point exactly on the rim is outside.
        /// </summary>
        private static bool Within(Vector3 point, float x, float z, float radius)
        {
            var dx = point.x - x;
            var dz = point.z - z;
            return dx * dx + dz * dz < radius * radius;
        }

        private static void WarnBuilds(string text)
        {
            if (s_warnedBuilds) return;
            s_warnedBuilds = true;
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] " + text + " (said once)");
        }

        /// <summary>
        /// Returns an empty string when nothing was counted, which includes skipped counts, since
        /// their counts stay 0. For InBlast 1 and InWards 2 it gives "1 of your build pieces is in
        /// the blast. 2 more are inside a ward."
        /// </summary>
        private static string BuildsText(Builds builds)
        {
            if (builds.InBlast <= 0 && builds.InWards <= 0)
            {
                return "";
            }

            if (builds.WardsUnknown)
            {
                return string.Format(CultureInfo.InvariantCulture, " {0} of your build pieces may be destroyed.", builds.InBlast);
            }

            if (builds.InBlast <= 0)
            {
                return string.Format(CultureInfo.InvariantCulture, " {0} of your build pieces {1} in the blast radius, inside a ward.",
                    builds.InWards, builds.InWards == 1 ? "is" : "are");
            }

            return string.Format(CultureInfo.InvariantCulture, " {0} of your build pieces {1} in the blast.",
                       builds.InBlast, builds.InBlast == 1 ? "is" : "are")
                   + (builds.InWards > 0
                       ? string.Format(CultureInfo.InvariantCulture, " {0} more {1} inside a ward.", builds.InWards, builds.InWards == 1 ? "is" : "are")
                       : "");
        }

        /// <summary>
        /// Log form of the counts. A skip reason wins over any numbers.
        /// </summary>
        private static string BuildsNote(Builds builds)
        {
            if (builds.Skipped != null)
            {
                return "not counted (" + builds.Skipped + ")";
            }

            return builds.InBlast.ToString(CultureInfo.InvariantCulture)
                   + (builds.WardsUnknown
                       ? " (wards not known)"
                       : " (+" + builds.InWards.ToString(CultureInfo.InvariantCulture) + " inside wards)");
        }

        public static LaunchPlan Plan(Player player, Aim aim, LaunchDecision decision)
        {
            return Plan(player, aim, decision, false);
        }

        public static LaunchPlan Plan(Player player, Aim aim, LaunchDecision decision, bool big)
        {
            return Plan(player, aim, decision, big, null);
        }

        /// <summary>
        /// The target is the ground at the decided distance along aim.Direction from the feet. The
        /// pad is the submarine's hatch, a pad further out for the big stack, or one 1 m out. Pad
        /// hold and flight time are scaled for big through BigNuke and by SubRules for the
        /// submarine. The apex may be raised over the ground between pad and target, and it is
        /// always kept between the plain arc and the most allowed.
        /// </summary>
        private static LaunchPlan Plan(Player player, Aim aim, LaunchDecision decision, bool big, Vector3? pad)
        {
            var plan = default(LaunchPlan);
            var feet = player.transform.position;
            var stackLength = big ? RocketModel.PlannedStackLength() : 0f;
            plan.Target = Targeting.Ground(feet + aim.Direction * decision.Distance, out plan.TargetSurface);
            plan.Pad = pad.HasValue
                ? new PadSpot { Point = pad.Value, Surface = "the troll submarine", Clear = true, Choice = "the hatch in his butt" }
                : big
                    ? Targeting.Pad(player, aim.Look, Settings.SpawnDistance.Value * 1.55f, stackLength)
                    : Targeting.Pad(player, aim.Look, 1f);
            var flat = plan.Target - plan.Pad.Point;
            flat.y = 0f;
            // Horizontal distance from the pad, not from the player. It drives flight-time and
            // apex scaling and the arming check in Fire.
            plan.Distance = flat.magnitude;
            plan.PadHold = BigNuke.Seconds(Settings.PadHold.Value, big);
            if (pad.HasValue)
            {
                plan.PadHold = SubRules.PadHold(plan.PadHold);
            }

            plan.FlightTime = BigNuke.Seconds(Settings.FlightTime.Value, big);
            if (pad.HasValue && !big)
            {
                plan.FlightTime *= SubRules.FlightTimes(plan.Distance);
            }

            plan.Softness = big ? TrollStackRules.Softness(Settings.LiftOffSoftness.Value) : Settings.LiftOffSoftness.Value;
            plan.CoastFlame = Settings.FlameOverTheTop.Value;
            var tallness = Settings.ArcTallness.Value;
            var apexHeight = BigNuke.Length(Settings.ApexHeight.Value, big);
            if (pad.HasValue && !big)
            {
                apexHeight *= SubRules.ApexTimes(plan.Distance);
            }

            var arc = LaunchRules.TallApex(LaunchRules.ArcApex(plan.Distance, apexHeight, tallness), apexHeight);
            // most is never below arc, so the clamp further down can only raise the apex toward
            // most, never push it under the plain arc.
            var most = Mathf.Max(arc, BigNuke.Length(MaxApex(), big));
            // Half the rocket length, or half the whole stack for big, so pad, target and
            // clearance heights refer to the rocket's middle.
            var half = (big ? stackLength : RocketModel.PlannedLength()) * 0.5f;
            var ground = Targeting.GroundSamples(plan.Pad.Point, plan.Target, out plan.GroundKnown);
            plan.GroundAsked = ground.Length;
            var apex = arc;
            try
            {
                apex = LaunchRules.ClearApex(plan.Distance, plan.Pad.Point.y + half, plan.Target.y + half, arc, plan.PadHold,
                    plan.FlightTime, plan.Softness, ground, half + GroundMargin, most);
            }
            catch (Exception exc)
            {
                if (!s_warnedArcCheck)
                {
                    s_warnedArcCheck = true;
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] the ground check of the arc failed, flying the plain arc: " + exc.Message);
                }
            }

            // A NaN or too-low result from ClearApex falls back to the plain arc; a too-high one
            // is cut to most. With arc 40 and most 300, 55 is kept, NaN gives 40 and 350 gives
            // 300.
            if (float.IsNaN(apex) || apex < arc)
            {
                apex = arc;
            }
            else if (apex > most)
            {
                apex = most;
            }

            plan.Apex = apex;
            plan.ApexReason = ApexReason(plan.Distance, tallness, arc, apex, most);
            return plan;
        }

        /// <summary>
        /// Always reports a hit. The distance is horizontal from the feet, and both the look and
        /// the direction are the flattened heading. When the target is within 0.01 m, the player's
        /// flattened forward is used so the direction is never a zero vector.
        /// </summary>
        private static Aim AimAt(Player player, Vector3 target)
        {
            var feet = player.transform.position;
            var flat = target - feet;
            flat.y = 0f;
            var distance = flat.magnitude;
            var direction = distance > 0.01f
                ? flat / distance
                : Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            return new Aim { Hit = true, Point = target, Look = direction, Direction = direction, Distance = distance };
        }

        /// <summary>
        /// TrollStackRules.Spot works on x and z only. The spot is then dropped to the ground,
        /// starting from the target's height.
        /// </summary>
        private static Vector3 StackSpot(int k, Vector3 aim, Vector3 heading, float spread)
        {
            TrollStackRules.Spot(k, aim.x, aim.z, heading.x, heading.z, spread, out var x, out var z);
            return Targeting.Ground(new Vector3((float)x, aim.y, (float)z), out _);
        }

        public static string Show(Vector3 point)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.0},{1:0.0},{2:0.0})", point.x, point.y, point.z);
        }

        /// <summary>
        /// Describes the flown apex for the log with a 0.05 m tolerance. With distance 100 and
        /// tallness 0.3, the plain height is 30. Arc 30 gives "0.3 x 100 m", arc 40 gives "at least
        /// 40", and arc 25 gives "capped at 25". A flown apex of 60 over arc 40 gives "raised from
        /// 40 to 60 for the ground".
        /// </summary>
        private static string ApexReason(float distance, float tallness, float arc, float flown, float most)
        {
            if (flown > arc + 0.05f)
            {
                return string.Format(CultureInfo.InvariantCulture, "raised from {0:0.#} to {1:0.#} for the ground", arc, flown)
                       + (flown >= most - 0.05f ? ", the most allowed" : "");
            }

            var plain = distance * tallness;
            if (plain >= arc - 0.05f && plain <= arc + 0.05f)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:0.##} x {1:0} m", tallness, distance);
            }

            if (plain < arc)
            {
                return string.Format(CultureInfo.InvariantCulture, "at least {0:0.#}", arc);
            }

            return string.Format(CultureInfo.InvariantCulture, "capped at {0:0.#}", arc);
        }

        /// <summary>
        /// Reads the top of the ApexHeight setting's accepted range, so the ground check may lift
        /// the arc up to what the config itself allows.
        /// </summary>
        private static float MaxApex()
        {
            if (Settings.ApexHeight != null && Settings.ApexHeight.Description != null &&
                Settings.ApexHeight.Description.AcceptableValues is AcceptableValueRange<float> range)
            {
                return range.MaxValue;
            }

            return FallbackMaxApex;
        }

        /// <summary>
        /// A failing HUD message is logged and swallowed, so showing text never aborts a launch or
        /// a refusal.
        /// </summary>
        private static void Tell(Player player, string text, MessageHud.MessageType where = MessageHud.MessageType.Center)
        {
            try
            {
                player.Message(where, text, 0, null, false);
            }
            catch (Exception exc)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] could not show the message \"" + text + "\": " + exc.Message);
            }
        }

        // A refused launch gives back the eitr the staff used.
        private static void Refund(Player player, ItemDrop.ItemData item)
        {
            try
            {
                // The refund is the attack's eitr cost for this player and item, times
                // Game.m_eitrRate. A null item or attack, or a cost of 0, gives nothing back.
                var attack = item?.m_shared?.m_attack;
                if (attack == null) return;
                var eitr = attack.GetAttackEitr(player, item) * Game.m_eitrRate;
                if (eitr > 0f)
                {
                    player.AddEitr(eitr);
                }
            }
            catch (Exception exc)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Launch] could not give the eitr back after a refused launch: " + exc.Message);
            }
        }

        /// <summary>
        /// When Skipped is non-null, the counts were not taken and it holds the reason.
        /// WardsUnknown means every piece was counted in InBlast.
        /// </summary>
        private struct Builds
        {
            public int InBlast;
            public int InWards;
            public bool WardsUnknown;
            public string Skipped;
        }

        /// <summary>
        /// First marks the volley's first rocket, the only one checked against rockets already in
        /// flight. Volley is copied into the order to line the rockets up.
        /// </summary>
        private struct SubLaunch
        {
            public Vector3 Pad;
            public Vector3 Target;
            public long Volley;
            public bool First;
            public bool Ride;
        }
    }
}
