/*
 * Calls a cloned Troll to a spot near the local player, chosen by sampling ground heights around
 * the player's look and testing overlap boxes. He then runs as a state machine: arrival along a
 * landing path, standing, opening his belly and stair, closing and leaving, and, once a seated
 * player agrees, a shudder, climb, orbit, transfer and dive to a new landing. Update calls the
 * step for the current state each frame, then moves any lift ride and the camera point; LateUpdate
 * places the camera again and thins the fog in flight. State changes after Build go through Enter,
 * which restarts m_elapsed, while m_lived times events across states. The static s_current and
 * s_live are shared by TryBegin, the blast shelter hook and the logout-point postfix that Install
 * sets up, and handle components on his belly, throne and lift are given a reference to him and
 * their kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The Troll Titan: a cloned Troll that dives out of the sky, lands near the
    /// player and can be boarded through his belly and a stair. A player sitting on
    /// his throne can launch him into orbit, fly him, fire from him and land him
    /// elsewhere. He leaves on his own when nobody comes in for the set wait.
    ///
    /// A failure never reaches the player: with nobody aboard he is removed; with a
    /// player aboard he stands still until they are off him.
    /// </summary>
    internal sealed class TrollTitan : MonoBehaviour, IDoodadController
    {
        /// <summary>
        /// Spacing of the ground samples under his trunk in FindSpotFrom. With the sampled half
        /// sizes below, across runs −10, −6, −2, 2, 6, 10 and ahead runs −6, −2, 2, 6, so each spot
        /// gets 6 × 4 = 24 trunk heights; the 0.01 slack in the loop bounds keeps the last row
        /// despite float steps.
        /// </summary>
        private const float SampleStep = 4f;
        private const float BodyHalfWidthSampled = 10f;
        private const float BodyHalfDepthSampled = 6f;
        private const float SkyAbove = 20f;
        /// <summary>
        /// Hover schedules each puff from his rear between this and twice this many seconds later,
        /// as this base plus a random share of it again: 1.2 to 2.4 s.
        /// </summary>
        private const float HoverPuffEvery = 1.2f;
        /// <summary>
        /// One scroll notch forward divides the orbit camera distance, or the beam view's field of
        /// view, by this, and one notch back multiplies by it: 120 m becomes about 104.3 m, then
        /// 90.7 m.
        /// </summary>
        private const float CamZoomStep = 1.15f;
        /// <summary>
        /// While the beam is aimed, the camera point sits this far straight below his flying
        /// middle, looking down.
        /// </summary>
        private const float DownCamUnder = 14f;
        /// <summary>
        /// The eyes camera sits this far ahead of his eye point along its forward.
        /// </summary>
        private const float EyeCamAhead = 3.5f;
        /// <summary>
        /// While a beam is under way his speed is brought toward zero with a time step this many
        /// times larger, so he stops about six times faster than when he coasts.
        /// </summary>
        private const float BeamBrake = 6f;
        /// <summary>
        /// A landing pick closer than this, measured level, is moved this far ahead along his
        /// heading so he has room to dive; it is also the radius FarZones holds loaded around the
        /// pick.
        /// </summary>
        private const float LandHoldRadius = 100f;
        /// <summary>
        /// Passed to FarZones.Settle when a hold ends with no new one replacing it; a hold that is
        /// replaced is settled with 0 instead.
        /// </summary>
        private const float LandHoldKeep = 30f;
        /// <summary>
        /// Most speed while he is within his landing run but the ground there is not yet ready, so
        /// he creeps in rather than stopping short.
        /// </summary>
        private const float LandCreep = 20f;
        /// <summary>
        /// Seconds at the start of the descent over which he tips from flying flat into the dive's
        /// pitch, folds his arms and turns to his line of travel.
        /// </summary>
        private const float LandIntoSeconds = 1.5f;
        /// <summary>
        /// Seconds of the ride out that move the rider from the bottom of the shaft to beside his
        /// belly.
        /// </summary>
        private const float RideBellySeconds = 1f;
        /// <summary>
        /// Height above the stair's foot at which the rider's point ends on a ride to the ground.
        /// </summary>
        private const float RideSeat = 0.55f;
        /// <summary>
        /// Stair ride speed in metres a second, with RideStairLeast as the shortest time: a 15 m
        /// stair takes 2.5 s, a 30 m stair 5 s.
        /// </summary>
        private const float RideStairSpeed = 6f;
        private const float RideStairLeast = 2.5f;
        /// <summary>
        /// How far past the stair's foot, along his facing, a rider is set down at the end of a
        /// ride to the ground.
        /// </summary>
        private const float RideStepOff = 2.5f;
        /// <summary>
        /// Camera during the outside part of a ride: this far behind the rider along his forward,
        /// RideCamUp above, aiming RideCamAhead in front of the rider.
        /// </summary>
        private const float RideCamBack = 6f;
        private const float RideCamUp = 3f;
        private const float RideCamAhead = 6f;
        /// <summary>
        /// Starting field of view of the beam's downward view; scrolling keeps it between
        /// DownFovLeast and DownFovMost degrees.
        /// </summary>
        private const float DownFov = 30f;
        private const float DownFovLeast = 10f;
        private const float DownFovMost = 60f;
        /// <summary>
        /// Seconds for a lift ride from one end of the shaft to the other, and for the first leg of
        /// the ride out.
        /// </summary>
        private const float LiftSeconds = 3.5f;
        /// <summary>
        /// Most seconds he waits within his landing run for the ground at the pick to load before
        /// diving anyway.
        /// </summary>
        private const float LandWaitMost = 15f;
        /// <summary>
        /// AreaLoaded needs the zone at the point, and at four points this far from it at right
        /// angles, to be loaded.
        /// </summary>
        private const float LandLoadedReach = 64f;
        /// <summary>
        /// Half width and half height of the box laid along his stair in InTheWay.
        /// </summary>
        private const float StairBoxHalfWidth = 2f;
        private const float StairBoxHalfHeight = 2f;
        /// <summary>
        /// Half width and half depth of the box over his head that InTheWay checks up to its fixed
        /// sky top.
        /// </summary>
        private const float SkyHalfWidth = 8f;
        private const float SkyHalfDepth = 5f;
        /// <summary>
        /// Seconds after sitting on the throne before the blast-off question is asked.
        /// </summary>
        private const float AskDelay = 0.6f;
        private const float HandleReach = 4f;
        /// <summary>
        /// Where counts a player as on the stair within this many metres of its middle line, and
        /// within StairStanding metres above or below its surface.
        /// </summary>
        private const float StairHalfWidth = 1.6f;
        private const float StairStanding = 1.5f;
        /// <summary>
        /// SafeGround puts a player this far past the stair's foot.
        /// </summary>
        private const float SafeAhead = 3f;
        /// <summary>
        /// Most seconds an open request waits for his head to come straight before he opens anyway.
        /// </summary>
        private const float OpenWaitsAtMost = 3f;
        /// <summary>
        /// Seconds the eye windows stay lit after a player leaves the head room or the throne.
        /// </summary>
        private const float EyesLinger = 1f;
        /// <summary>
        /// After touchdown he roars this many seconds later and keeps his mouth open for
        /// MouthOpenSeconds; unless switched off, he starts opening himself AutoOpenAfter seconds
        /// after touchdown.
        /// </summary>
        private const float RoarAfter = 0.8f;
        private const float MouthOpenSeconds = 2.2f;
        private const float AutoOpenAfter = 3.3f;
        /// <summary>
        /// Half sizes of the boxes InTheWay checks around his legs and arms, turned to his facing.
        /// </summary>
        private const float LegsHalfWidth = 8f;
        private const float LegsHalfDepth = 6f;
        private const float BodyHalfWidth = 12.5f;
        private const float BodyHalfDepth = 8f;
        /// <summary>
        /// His arms box runs from ArmsBottom to BodyTop above his floor, 7 to 12 m; the sky box
        /// starts at BodyTop.
        /// </summary>
        private const float BodyTop = 12f;
        private const float ArmsBottom = 7f;

        /// <summary>
        /// The Titan last called, or null once he is gone; older Titans can still be in s_live
        /// while they leave.
        /// </summary>
        internal static TrollTitan Current => s_current;

        /// <summary>True while the local player sits on the throne of a flying Titan.</summary>
        internal static bool Holds(Player player)
        {
            // The casts compare plain references without Unity's overloaded equality; only the
            // local player can hold the throne here.
            if (player == null || (object)player != (object)Player.m_localPlayer) return false;
            // Every live Titan is checked, not only the current one, since more than one can be
            // live while an older one leaves.
            foreach (TrollTitan titan in s_live)
                if (titan != null && !titan.m_removed && titan.Flying && titan.m_sitting)
                    return true;
            return false;
        }

        /// <summary>Called by the shout. Returns whether a Titan is now on his way;
        /// the message is the one said back to the player, the note is for the log.</summary>
        internal static bool TryBegin(Player player, bool shouted, string source, out string message)
        {
            // Each branch below sets message and note. Only a Titan that is built returns true
            // before the shared telling and logging at the end.
            message = "";
            string note;
            try
            {
                // The checks run in this order, and the first that fails decides the message: no
                // world, switched off, not shouted, indoors, already aboard, no spot, not built.
                if (player == null || ZNetScene.instance == null || ZoneSystem.instance == null)
                {
                    message = "No world to bring him to.";
                    note = "no player or world";
                }
                else if (Settings.TitanEnabled != null && !Settings.TitanEnabled.Value)
                {
                    message = "The Troll Titan is switched off on this server.";
                    note = "switched off";
                }
                else if (!shouted)
                {
                    message = "The Allfather only hears a shout: /s and the words.";
                    note = "said, not shouted";
                }
                else if (player.InInterior())
                {
                    message = "He cannot come indoors.";
                    note = "indoors";
                }
                else if (s_current != null && (s_current.Where(player) != Aboard.No || s_current.m_sitting))
                {
                    message = "Get out of the Troll Titan first.";
                    note = "the player is aboard the titan there is (" + s_current.Where(player) + ")";
                }
                else
                {
                    Vector3 spot, facing;
                    int pieces;
                    string tried;
                    // FindSpot also fills tried with a summary of the search, used both in the
                    // failure note and in the success log.
                    if (!FindSpot(player, out spot, out facing, out pieces, out tried))
                    {
                        message = "There is no ground for him near you: try flatter, more open ground.";
                        note = "no spot: " + tried;
                    }
                    else
                    {
                        // The component exists before Build so that Build can hang the holder
                        // under its transform.
                        TrollTitan titan = new GameObject("WMD_TrollTitan").AddComponent<TrollTitan>();
                        string problem;
                        bool made;
                        try { made = titan.Build(player, spot, facing, pieces, out problem); }
                        catch (Exception exception) { made = false; problem = exception.GetType().Name + ": " + exception.Message; }

                        if (!made)
                        {
                            // m_removed is set before Destroy so OnDestroy does not log him as
                            // gone because the world closed.
                            titan.m_removed = true;
                            Destroy(titan.gameObject);
                            message = "The Allfather could not send him.";
                            note = "could not be built: " + problem;
                        }
                        else
                        {
                            // An earlier Titan is sent away through BeginLeave, not removed; he
                            // stays in s_live until his leaving ends and he is destroyed.
                            if (s_current != null && s_current != titan) s_current.BeginLeave("a new titan was called");
                            s_current = titan;
                            s_live.Add(titan);
                            message = "The Allfather has heard you. Look to the sky.";
                            // On success the player is told here and the method returns; the
                            // shared Tell and Log at the end are for refusals and failures only.
                            Tell(player, message);
                            Log("answered (" + source + "): he lands at " + V(spot) + " (" + tried + "), " +
                                F(Vector3.Distance(player.transform.position, spot)) + " m from the player, from " +
                                F(TitanRules.ArrivalDistance) + " m out and " + F(TitanRules.ArrivalHeight) + " m up; " +
                                titan.m_figure.Summary + "; " + (titan.m_inside != null ? titan.m_inside.Summary : "no inside: he cannot be boarded"));
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // A throw in the checks, the search or the logging lands here and is reported the
                // same way as a build that failed.
                message = "The Allfather could not send him.";
                note = exception.GetType().Name + ": " + exception.Message;
            }

            Tell(player, message);
            Log("not answered (" + source + "): " + note);
            return false;
        }

        internal static void Install(Harmony harmony)
        {
            // A second call does nothing, so the shelter wrapper and the patch are added only
            // once.
            if (s_patched) return;
            s_patched = true;

            // A player sitting in a flying Titan counts as sheltered from blasts.
            Func<Player, bool> before = Blast.Sheltered;
            // The earlier delegate is kept and asked first. && binds tighter than ||, so a player
            // is sheltered when the earlier check says so or when Holds does.
            Blast.Sheltered = (player) => before != null && before(player) || Holds(player);

            // While a player is aboard, the logout point the game saves is put on
            // the ground beside him, so that they do not come back in the air.
            try
            {
                // Looked up by reflection as a parameterless instance method, public or not.
                MethodInfo save = typeof(PlayerProfile).GetMethod(
                    "SaveLogoutPoint", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // Without the method only the logout postfix is missing; the shelter hook above is
                // already in place.
                if (save == null)
                {
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Titan] PlayerProfile.SaveLogoutPoint() was not found: a player who leaves the game inside the Troll Titan comes back in the air where they were.");
                    return;
                }

                // As a postfix it runs after the game has stored its logout point, so the point
                // set in AfterSaveLogoutPoint replaces it.
                harmony.Patch(save, postfix: new HarmonyMethod(typeof(TrollTitan).GetMethod(nameof(AfterSaveLogoutPoint), BindingFlags.Static | BindingFlags.NonPublic)));
                Log("ready: the fourth shout brings the Troll Titan (1 patch: a postfix on PlayerProfile.SaveLogoutPoint, so that a player who leaves the game inside him comes back on the ground)");
            }
            catch (Exception exception)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Titan] could not be set up fully: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Harmony passes the profile being saved as __instance.
        /// </summary>
        private static void AfterSaveLogoutPoint(PlayerProfile __instance)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (__instance == null || player == null || player.IsDead()) return;
                // The first Titan that this player is aboard or seated in and that yields ground
                // decides; the rest are not looked at.
                foreach (TrollTitan titan in s_live)
                {
                    if (titan == null) continue;
                    Aboard where = titan.Where(player);
                    if (where == Aboard.No && !titan.m_sitting) continue;

                    if (titan.SafeGround(out Vector3 ground))
                    {
                        __instance.SetLogoutPoint(ground);
                        // The note is logged once per Titan, though the game may save many times
                        // while the player is aboard.
                        if (!titan.m_logoutNoted)
                        {
                            titan.m_logoutNoted = true;
                            Log("the game saved the player's place while they were aboard him (" + where + "): they come back on the ground at " + V(ground));
                        }
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // The game just saves the logout point as it always would.
            }
        }

        /// <summary>The spot he lands on, searched around where the player is looking.</summary>
        private static bool FindSpot(Player player, out Vector3 spot, out Vector3 facing, out int pieces, out string tried)
        {
            // Only the level part of the look counts. A player looking straight up or down leaves
            // almost none, so their body's forward is used instead.
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude < 0.0001f)
            {
                look = player.transform.forward;
                look.y = 0f;
            }

            return FindSpotFrom(player.transform.position, look, out spot, out facing, out pieces, out tried);
        }

        /// <summary>The same search from any point and direction, without a player:
        /// every turn and distance is tried, the fitting spots are ordered by cost and
        /// the first with nothing in his way is taken.</summary>
        private static bool FindSpotFrom(Vector3 from, Vector3 look, out Vector3 spot, out Vector3 facing, out int pieces, out string tried)
        {
            // The outs keep these defaults, with the stock stair size, when no spot is found.
            spot = Vector3.zero;
            facing = Vector3.forward;
            pieces = TitanRules.RampPieces;

            look.y = 0f;
            look = look.sqrMagnitude < 0.0001f ? Vector3.forward : look.normalized;
            // Sea level, used to refuse feet or a stair end in water.
            float water = ZoneSystem.instance.m_waterLevel;
            int solids = LayerMask.GetMask(SolidLayers);

            // Buffers made once and refilled for each spot: 12 foot heights, the trunk heights and
            // one height per possible stair section.
            float[] feet = new float[FeetX.Length];
            List<float> trunk = new List<float>();
            float[] sections = new float[TitanRules.MostStairPieces];
            List<Candidate> candidates = new List<Candidate>();
            Reasons refused = new Reasons();
            int looked = 0;

            // Every turn is tried at every distance. looked counts each pairing, and refused
            // counts why each was dropped.
            foreach (float turn in TitanRules.SpotTurns)
            {
                // The candidate centre lies along the look turned by this many degrees.
                Vector3 clockwise = Quaternion.Euler(0f, turn, 0f) * look;

                // He faces back toward the player, so his stair runs toward them.
                Vector3 outward = -clockwise;
                // Up × outward gives the level direction to his side, so FeetX offsets run across
                // him and FeetZ offsets along his facing.
                Vector3 lateral = Vector3.Cross(Vector3.up, outward);

                foreach (float distance in TitanRules.SpotDistances)
                {
                    looked++;
                    Vector3 centre = from + clockwise * distance;

                    // Twelve heights under his soles, from the FeetX and FeetZ pairs in his own
                    // frame at this spot.
                    for (int i = 0; i < feet.Length; i++) feet[i] = Ground(centre + lateral * FeetX[i] + outward * FeetZ[i]);
                    trunk.Clear();
                    for (float across = -BodyHalfWidthSampled; across <= BodyHalfWidthSampled + 0.01f; across += SampleStep)
                        for (float ahead = -BodyHalfDepthSampled; ahead <= BodyHalfDepthSampled + 0.01f; ahead += SampleStep) trunk.Add(Ground(centre + lateral * across + outward * ahead));

                    float footY, sunk;
                    // FeetFit picks one floor height for his feet and how deep they sink into the
                    // slope from the foot and trunk heights, or refuses ground too steep.
                    if (!TitanRules.FeetFit(feet, trunk.ToArray(), out footY, out sunk)) { refused.Add("too steep under him"); continue; }

                    // His feet must stand at least half a metre above the sea.
                    if (footY < water + 0.5f) { refused.Add("water"); continue; }

                    // Each stair section's end is stored as the ground height there minus his
                    // floor, so a section ending over ground 3 m lower reads −3.
                    for (int i = 0; i < sections.Length; i++) sections[i] = Ground(centre + outward * TitanRules.SectionEnd(i)) - footY;
                    // StairPieces turns those heights into a section count; a negative result
                    // means no stair reaches the ground.
                    int onStair = TitanRules.StairPieces(sections);

                    if (onStair < 0) { refused.Add("his stair cannot reach the ground"); continue; }

                    // The stair's last section must end at least 0.2 m above the sea.
                    if (footY + sections[onStair - 1] < water + 0.2f) { refused.Add("his stair would end in water"); continue; }

                    // The stair runs from his centre toward the player, so distance minus the
                    // stair's reach is the gap left between its end and them: a spot 40 m out with
                    // a 25 m stair leaves 15 m, which must be at least StairClearOfSummoner.
                    if (distance - TitanRules.SectionEnd(onStair - 1) < TitanRules.StairClearOfSummoner) { refused.Add("his stair would reach the player"); continue; }

                    // Order is the candidate's place in the search, kept to break ties in cost.
                    candidates.Add(new Candidate {
                        Middle = new Vector3(centre.x, footY, centre.z), Face = outward, Sink = sunk, Turn = turn,
                        Distance = distance, Pieces = onStair, Cost = TitanRules.SpotCost(sunk, turn, distance), Order = candidates.Count
                    });
                }
            }

            // Cheapest first; equal costs keep search order, since List.Sort alone does not keep
            // the order of equal items.
            candidates.Sort((a, b) => a.Cost != b.Cost ? a.Cost.CompareTo(b.Cost) : a.Order.CompareTo(b.Order));

            // The blocking check runs only here, on fitting spots in cost order, and stops at the
            // first clear one, so the physics queries are spent only on spots that could win.
            List<ZNetView> crush = new List<ZNetView>();
            foreach (Candidate candidate in candidates)
            {
                crush.Clear();
                // stopAtFirst is true since one refusal is enough to drop a spot; ignore is null
                // because none of his colliders exist yet.
                string blocked = InTheWay(candidate.Middle, candidate.Face, candidate.Pieces, solids, crush, true, null);
                if (blocked != null) { refused.Add("in the way", blocked); continue; }

                spot = candidate.Middle;
                facing = candidate.Face;
                pieces = candidate.Pieces;
                tried = (candidate.Turn == 0f ? "straight ahead" : "turned " + F(candidate.Turn) + " deg") + ", " + F(candidate.Distance) + " m out" +
                        (candidate.Sink >= 0.05f ? ", his feet " + F(candidate.Sink) + " m deep in the slope" : "") +
                        ", a stair of " + candidate.Pieces + " section(s)" + (crush.Count > 0 ? ", " + crush.Count + " thing(s) to crush" : "") +
                        "; " + looked + " spots looked at, " + candidates.Count + " fit" + (refused.Count > 0 ? " (" + refused + ")" : "");
                return true;
            }

            // On failure tried holds how many spots were looked at and each reason with its count.
            tried = looked + " spots looked at: " + refused;
            return false;
        }

        /// <summary>What stands in his way where he would be: his stair, his feet,
        /// his arms and the sky above him are checked in that order. Things that may
        /// be crushed are gathered; the first thing that refuses him is returned.</summary>
        private static string InTheWay(Vector3 middle, Vector3 face, int pieces, int mask, List<ZNetView> crush, bool stopAtFirst, Transform ignore)
        {
            // The leg, arm and sky boxes are all turned to his facing.
            Quaternion turn = Quaternion.LookRotation(face, Vector3.up);
            float floor = middle.y;
            // The stair's top, 4.4 m ahead of his centre and 12.2 m up, where his belly opens.
            Vector3 start = middle + face * 4.4f + Vector3.up * 12.2f;
            // The stair's foot: the last section's end ahead of him and one metre lower per
            // section, so a 3-section stair ends 9.2 m up in this estimate.
            Vector3 bottom = middle + face * TitanRules.SectionEnd(pieces - 1) + Vector3.up * (12.2f - pieces * 1f);
            Vector3 stairRun = bottom - start;
            string first = null;

            // Checks one box and sorts what it finds: crushable things are gathered by their
            // ZNetView, and the first refusing thing is recorded with the place it was found.
            void Look(Vector3 centre, Vector3 half, Quaternion rotation, string where)
            {
                // Once something has refused him, later boxes are skipped when stopping at the
                // first.
                if (first != null && stopAtFirst) return;
                Collider[] colliders = Physics.OverlapBox(centre, half, rotation, mask, QueryTriggerInteraction.Ignore);
                if (colliders == null) return;
                foreach (Collider c in colliders)
                {
                    if (c == null) continue;
                    // His own colliders are skipped when ignore is his transform, as after he has
                    // landed.
                    if (ignore != null && c.transform.IsChildOf(ignore)) continue;
                    ZNetView owner;
                    string named;
                    TitanCrush.Verdict verdict = TitanCrush.Judge(c, out owner, out named);
                    if (verdict == TitanCrush.Verdict.Crush)
                    {
                        // One owner can have many colliders; it is listed once.
                        if (crush != null && owner != null && !crush.Contains(owner)) crush.Add(owner);
                    }
                    else if (verdict == TitanCrush.Verdict.Refuse)
                    {
                        if (first == null) first = where + ": " + named;
                        if (stopAtFirst) return;
                    }
                }
            }

            // A box along the line from the stair's top to its foot, half the run long plus half a
            // metre at each end.
            Look((start + bottom) * 0.5f, new Vector3(StairBoxHalfWidth, StairBoxHalfHeight, stairRun.magnitude * 0.5f + 0.5f), Quaternion.LookRotation(stairRun.normalized, Vector3.up), "his stair");
            // Legs from half a metre above his floor to 12 m: centre 6.25 m up, half height 5.75
            // m.
            Look(new Vector3(middle.x, floor + 0.5f + 5.75f, middle.z), new Vector3(LegsHalfWidth, 5.75f, LegsHalfDepth), turn, "his feet");
            // Arms from 7 m to 12 m above his floor: centre 9.5 m up, half height 2.5 m.
            Look(new Vector3(middle.x, floor + ArmsBottom + 2.5f, middle.z), new Vector3(BodyHalfWidth, 2.5f, BodyHalfDepth), turn, "his arms");
            // The sky box runs from BodyTop, 12 m, to 57.3 m above his floor: centre 34.65 m up,
            // half height 22.65 m.
            float skyTop = 57.3f;
            Look(new Vector3(middle.x, floor + (BodyTop + skyTop) * 0.5f, middle.z), new Vector3(SkyHalfWidth, (skyTop - BodyTop) * 0.5f, SkyHalfDepth), turn, "over him");
            // null when nothing refused him.
            return first;
        }

        /// <summary>Destroys what may be crushed where he has just come down.</summary>
        private void CrushUnderHim()
        {
            try
            {
                List<ZNetView> owners = new List<ZNetView>();
                // Checked again at his real spot with stopAtFirst false, so every crushable thing
                // is gathered even past a refusal; left names the first thing that still refuses
                // him.
                string left = InTheWay(m_spot, m_heading, m_stairPieces, LayerMask.GetMask(SolidLayers), owners, false, transform);

                string detail;
                // TitanCrush.Crush returns how many were destroyed and a detail text for the log.
                int crushed = TitanCrush.Crush(owners, out detail);
                if (crushed > 0 || left != null)
                    Log("he crushed " + crushed + " thing(s) where he came down" + (crushed > 0 ? " (" + detail + ")" : "") +
                        (left != null ? "; left standing in his way: " + left : ""));
            }
            catch (Exception exception)
            {
                // A failure here leaves everything standing and does not stop him.
                Log("crushing failed (" + exception.GetType().Name + ": " + exception.Message + "): what stood there stands");
            }
        }

        private static float Ground(Vector3 at)
        {
            // Ground height from the zone system at this level position; a non-finite height falls
            // back to the point's own y, which DownAim sets to 0.
            float level = ZoneSystem.instance.GetGroundHeight(at);
            return !FxLocal.IsFinite(level) ? at.y : level;
        }

        private bool Build(Player player, Vector3 spot, Vector3 facing, int pieces, out string problem)
        {
            // m_summoner records the caller's player id.
            m_summoner = player.GetPlayerID();
            m_spot = spot;
            m_heading = facing;
            m_stairPieces = pieces;
            // A cluster id passed with every shot fired from this Titan.
            m_cluster = NewCluster();
            // He comes in from behind his spot, as seen along his facing.
            m_from = spot - facing * TitanRules.ArrivalDistance;

            // The holder stays inactive while his parts are put together and is switched on only
            // when all are placed.
            GameObject holder = new GameObject("WMD_TitanHolder");
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);

            GameObject troll = ZNetScene.instance.GetPrefab("Troll");
            // Without a figure there is no Titan: Build fails and TryBegin destroys him.
            m_figure = TitanFigure.TryBuild(troll, holder.transform, out problem);
            if (m_figure == null) return false;

            string insideProblem;
            // A missing inside is not fatal: he still comes, but cannot be boarded.
            m_inside = TitanInside.TryBuild(m_figure.transform, out insideProblem);
            if (m_inside == null)
            {
                Log("no inside (" + insideProblem + "): he comes, but cannot be boarded");
            }
            else
            {
                if (m_inside.SeatCollider != null)
                    m_inside.SeatCollider.gameObject.AddComponent<TrollTitanHandle>().Set(this, TrollTitanHandle.Kind.Seat);
                // The inside may fit a different number of sections than the search asked for; the
                // fitted count is kept.
                m_stairPieces = m_inside.FitStair(pieces);
                MakeLiftHandles();
                // His inside starts hidden; ShowInside shows it once he opens or someone is in
                // him.
                m_inside.gameObject.SetActive(false);
            }
            // The belly handle is made even without an inside, so using it can say that he cannot
            // be boarded.
            MakeOpenHandle();

            float scale = TitanRules.ArrivalTimes;
            // The arrival path runs from ArrivalDistance out and ArrivalHeight up to a point
            // 26.225 m over his spot, which Place turns back into his feet on the spot; the three
            // phase times are scaled together by ArrivalTimes.
            m_path = new LandingPath(
                TitanRules.ArrivalDistance,
                TitanRules.ArrivalHeight,
                spot.y + 26.225f,
                3.3f * scale,
                1.8f * scale,
                3.2f * scale,
                0.1f);

            m_figure.Stand = 0f;
            m_figure.LookAt(null);
            // He takes the path's first sample before the holder is shown, so he first appears in
            // the sky.
            Place(m_path.At(0.0));
            // The flame hangs from his nozzle and is driven each frame through DrivePlume.
            m_plume = Plume.AttachWith(m_figure.Nozzle, 52.45f, scale, PlumeLook.TrollGas, 10.9f, m_spot);

            holder.SetActive(true);
            // Set directly rather than through Enter; m_elapsed is zeroed by hand so the path
            // starts at its beginning.
            m_state = State.Arriving;
            m_elapsed = 0.0;
            return true;
        }

        private void MakeOpenHandle()
        {
            GameObject handle = new GameObject("WMD_TitanHandle");
            handle.transform.SetParent(m_figure.transform, false);
            // The handle box, 14 × 8 × 8 m, is centred 4 m up and 4.4 m ahead in his figure's
            // frame, around his belly.
            handle.transform.localPosition = new Vector3(0f, 4f, 4.4f);
            // The non-solid piece layer, or the default layer where that layer does not exist.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            handle.layer = layer >= 0 ? layer : 0;
            handle.AddComponent<BoxCollider>().size = new Vector3(14f, 8f, 8f);
            // A kinematic body without gravity, so the handle stays where it is put.
            Rigidbody body = handle.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            handle.AddComponent<TrollTitanHandle>().Set(this, TrollTitanHandle.Kind.Belly);
        }

        /// <summary>Everything from his arrival to his departure, every frame.</summary>
        private void Update()
        {
            try
            {
                // With the world or his figure gone he is removed, not stepped.
                if (ZNetScene.instance == null || m_figure == null) { Remove("the world closed"); return; }

                // m_elapsed counts time in the current state and is reset by Enter; m_lived counts
                // his whole life and dates timers such as the roar and the auto-open.
                float dt = Time.deltaTime;
                m_elapsed += dt;
                m_lived += dt;

                // Nobody can be aboard while he is still arriving.
                Player player = Player.m_localPlayer;
                Aboard where = m_state == State.Arriving ? Aboard.No : Where(player);
                // Once broken he runs no state step, lift or camera placement, only the check
                // below.
                if (m_broken)
                {
                    // Stopped by a failure with a player aboard: removed once they are off him.
                    if (where == Aboard.No && (!m_sitting || (player == null || !player.IsAttached()))) Remove("an error, once the player was off him");
                    return;
                }
                // Frame times are summed, with frames spent aboard or seated summed apart, for the
                // summary logged when he is gone.
                CountFrame(where != Aboard.No || m_sitting);
                Note(where);
                ShowInside(where);
                StepVoice();
                // Each step may call Enter, which switches the state and restarts m_elapsed from
                // the next frame on.
                switch (m_state)
                {
                    case State.Arriving: StepArrival(player); break;
                    case State.Standing: StepStanding(player, where, dt); break;
                    case State.Opening: StepOpening(player, where, dt); break;
                    case State.Open: StepOpen(player, where, dt); break;
                    case State.Closing: StepClosing(player, where); break;
                    case State.Leaving: StepLeaving(player, where); break;
                    case State.Shudder: StepShudder(player); break;
                    case State.Climb: StepClimb(player); break;
                    case State.Orbit: StepOrbit(player, dt); break;
                    case State.Transfer: StepTransfer(player, dt); break;
                    case State.Descent: StepDescent(player); break;
                }
                // Lift rides, including the ride out, run beside whatever state he is in.
                StepLift(player);
                // The camera point is placed here and again in LateUpdate; a failure here only
                // waits for the next frame.
                try { PlaceView(player); }
                catch (Exception) { /* the camera waits for the next frame */ }
            }
            catch (Exception exception)
            {
                // Logged once, not every frame.
                if (!m_warned) { m_warned = true; WeaponsOfMassDestructionPlugin.Log?.LogError("[Titan] failed: " + exception); }
                // With a player aboard he stops where he is instead of being removed.
                bool seated = false;
                try { Player player = Player.m_localPlayer; seated = !m_broken && player != null && (m_sitting || Where(player) != Aboard.No); }
                catch (Exception) { seated = false; }

                if (seated)
                {
                    m_broken = true;
                    // His inside is switched on so it stays shown while the player is still in it.
                    try { if (m_inside != null) m_inside.gameObject.SetActive(true); }
                    catch (Exception) { }
                    Log("failed with the player aboard: he stands still until they are off him");
                }
                else Remove("an error");
            }
        }

        /// <summary>Flying in from the sky to his spot.</summary>
        private void StepArrival(Player player)
        {
            // Position and pitch come from the landing path at the time since arrival began.
            LandingSample sample = m_path.At(m_elapsed);
            Place(sample);

            // Stand rises from 0 at the touchdown burn to full at touchdown, by
            // TitanRules.StandAt.
            m_figure.Stand = TitanRules.StandAt(m_elapsed - m_path.BurnTime, m_path.TouchdownTime - m_path.BurnTime);
            // He stares at the player's head only where the sample asks him to look.
            m_figure.LookAt(sample.Look > 0.5f && player != null ? (Vector3?)player.GetHeadPoint() : null);

            // Path phases map to flame phases: the turn coasts, Stand and later sit on the pad,
            // the rest boosts.
            FlightPhase phase = sample.Phase == LandingPhase.Turn ? FlightPhase.Coast
                        : sample.Phase >= LandingPhase.Stand ? FlightPhase.OnPad : FlightPhase.Boost;
            // The touchdown burn is lit once, on its first frame.
            if (sample.Phase == LandingPhase.Burn && !m_relit) { m_relit = true; phase = FlightPhase.Descent; }
            // From the Stand phase on, the throttle is 0.
            DrivePlume(sample.Phase >= LandingPhase.Stand ? 0f : sample.Throttle, phase, sample.Speed);

            if (m_elapsed >= m_path.TouchdownTime)
            {
                // At touchdown he is set exactly on his spot and facing, whatever the last sample
                // gave.
                transform.SetPositionAndRotation(m_spot, Quaternion.LookRotation(m_heading, Vector3.up));
                m_figure.Stand = 1f;
                DrivePlume(0f, FlightPhase.OnPad, 0f);
                TitanFx.Touchdown(m_spot, m_heading);
                CrushUnderHim();
                // The roar and the auto-open are dated on m_lived, since Enter below restarts
                // m_elapsed.
                m_roarAt = m_lived + RoarAfter;
                // He opens by himself unless the setting says otherwise.
                if (m_inside != null && (Settings.TitanOpens == null || Settings.TitanOpens.Value)) m_autoOpenAt = m_lived + AutoOpenAfter;
                Enter(State.Standing);
                Log("came down at " + V(m_spot) + " after " + F(m_path.TouchdownTime) + " s; he stares; " + F(TitanRules.WaitMinutes(WaitSetting)) + " min to board him");
            }
        }

        /// <summary>Standing shut: opens when asked or when someone is inside him, or leaves after the wait.</summary>
        private void StepStanding(Player player, Aboard where, float dt)
        {
            // m_autoOpenAt below 0 means none is pending; once reached it is cleared and becomes
            // an open request.
            if (m_autoOpenAt >= 0d && m_lived >= m_autoOpenAt)
            {
                m_autoOpenAt = -1d;
                // m_wantOpen below 0 means no open request; 0 or more counts the seconds since one
                // was made.
                if (m_wantOpen < 0f) { m_wantOpen = 0f; Log("he opens by himself (Summon / TitanOpensHimself)"); }
            }
            if (where == Aboard.Belly || where == Aboard.HeadRoom)
            {
                if (m_wantOpen < 0f) { m_wantOpen = 0f; Log("the player is inside him while he is shut (" + where + "): he opens"); }
            }
            // While a request stands he stops staring, and the wait before leaving does not count.
            if (m_wantOpen >= 0f)
            {
                m_figure.LookAt(null);
                m_wantOpen += dt;
                // He opens once his head is straight, or after a short wait at most.
                if (m_figure.InsideFits || m_wantOpen >= OpenWaitsAtMost)
                {
                    // lift is true when he opens on the timeout with his head not yet straight; it
                    // only changes the log line.
                    bool lift = !m_figure.InsideFits;
                    m_wantOpen = -1f; m_autoOpenAt = -1d;
                    Enter(State.Opening);
                    TitanFx.Grind(BellyPoint(), true);
                    Log("opening: his belly folds down" + (lift ? " (his head was not yet straight after " + F(OpenWaitsAtMost) + " s)" : ""));
                }
                return;
            }
            // Shut and not asked to open, he stares at the player's head.
            m_figure.LookAt(player != null ? (Vector3?)player.GetHeadPoint() : null);
            m_nobodyInside += dt;
            // Here the wait before leaving runs only while he stands shut with no open request;
            // Count resets it in the open states whenever someone is aboard.
            if (TitanRules.Leaves(m_nobodyInside, WaitSetting))
                BeginLeave("nobody came in for " + F(TitanRules.WaitMinutes(WaitSetting)) + " min");
        }

        private void StepOpening(Player player, Aboard where, float dt)
        {
            float belly, ramp;
            // Belly fold and stair ramp come from the time since opening began.
            TitanRules.Opening(m_elapsed, out belly, out ramp);
            Apply(belly, ramp);
            // Anyone aboard or seated resets the wait before leaving.
            Count(where, dt);
            if (m_elapsed >= TitanRules.OpenSeconds)
            {
                Enter(State.Open);
                // The stair effect plays at the stair's foot for the fitted section count.
                TitanFx.StairDown(m_figure.transform.TransformPoint(new Vector3(0f, TitanRules.StairFootHeight(m_stairPieces), TitanRules.StairFootForward(m_stairPieces))));
                Log("opened: the stair is out");
            }
        }

        private void StepOpen(Player player, Aboard where, float dt)
        {
            // Set by LandAgain and handled on the first open frame after a landing from orbit.
            if (m_rideOutPending)
            {
                m_rideOutPending = false;
                // After a landing from orbit, a player still seated rides down.
                if (m_sitting && player != null && player.IsAttached()) RideOut(player);
                else ReleaseHelm();
            }
            Count(where, dt);
            // The player got off the throne; any question still up is closed.
            if (m_sitting && player != null && !player.IsAttached())
            {
                m_sitting = false;
                ClosePopup();
                Log("the player stood up");
            }
            // The question comes once per sitting, AskDelay seconds after sitting down.
            if (m_sitting && !m_asked && Time.time - m_satAt >= AskDelay)
            {
                m_asked = true;
                Ask();
            }
            // With nobody aboard for the whole wait he shuts and leaves through BeginLeave.
            if (TitanRules.Leaves(m_nobodyInside, WaitSetting))
                BeginLeave("nobody came in for " + F(TitanRules.WaitMinutes(WaitSetting)) + " min");
        }

        private void StepClosing(Player player, Aboard where)
        {
            // Someone who came in while he closed must not be shut in him: he opens again.
            if (where != Aboard.No && s_current == this && !m_launchAfterClosing)
            {
                // The time left to close becomes the time already opened: 1 s into closing resumes
                // opening 1 s short of OpenSeconds.
                double passed = Math.Max(0.0, TitanRules.OpenSeconds - m_elapsed);
                // A pending leave is dropped; keepLeaving only feeds the log line.
                bool keepLeaving = m_leaveAfterClosing;
                m_leaveAfterClosing = false;
                m_nobodyInside = 0.0;
                Enter(State.Opening);
                m_elapsed = passed;   // his belly is already drawn down to where it was
                Log("the player came aboard while he closed (" + where + "): he opens again" + (keepLeaving ? " and stays" : ""));
                return;
            }
            float belly, ramp;
            TitanRules.Closing(m_elapsed, out belly, out ramp);
            Apply(belly, ramp);
            // The eye windows go dark while he shuts.
            m_figure.EyeWindows = false;
            if (m_elapsed >= TitanRules.OpenSeconds)
            {
                // Once shut, a launch goes on to the shudder, a leave goes straight up, and
                // otherwise he stands shut.
                if (m_launchAfterClosing) { BeginShudder(); return; }
                if (m_leaveAfterClosing)
                {
                    StartLeaving(m_spot, 1f);
                    // A player still aboard is put down beside him as he starts to leave.
                    PutDownIfAboard(player);
                }
                else { Enter(State.Standing); Log("closed"); }
            }
        }

        private void StartLeaving(Vector3 from, float stand)
        {
            // The leaving flight starts from this point and this stand pose, so a Titan sent off
            // in mid-air or half-risen leaves from where he is.
            m_leaveFrom = from;
            m_standAtLeave = stand;
            // His rotation now; StepLeaving turns him from it back upright.
            m_leaveRot = transform.rotation;
            m_wantOpen = -1f;
            m_autoOpenAt = -1d;
            m_figure.Mouth = 0f;
            Enter(State.Leaving);
        }

        /// <summary>His insides are shown only while he is open or someone is in him.</summary>
        private void ShowInside(Aboard where)
        {
            if (m_inside == null) return;
            bool opening = m_state == State.Opening || m_state == State.Open || m_state == State.Closing;
            bool show = m_figure.InsideFits || opening || where != Aboard.No || m_sitting;
            // lifting: in flight with his head nodded more than 1.5 or his stand below 0.99.
            bool lifting = Flying && (m_figure.HeadNod > 1.5f || m_figure.Stand < 0.99f);
            // While he tips in flight the inside's renderers are hidden, and the seated player
            // with them.
            HidePieces(show && lifting);
            PoseHide(lifting && m_sitting);
            // Active is set only on a change.
            if (m_inside.gameObject.activeSelf != show)
                m_inside.gameObject.SetActive(show);
        }

        private void PutDownIfAboard(Player player)
        {
            // Only a live player who is not teleporting and is aboard or seated is put down.
            if (player == null || player.IsDead() || player.IsTeleporting() || (Where(player) == Aboard.No && !m_sitting)) return;
            // Off the throne first, so the teleport is not made while attached.
            StandUp();
            Vector3 ground;
            // The failure note is logged once; StepLeaving tries again every second.
            if (SafeGround(out ground) && player.TeleportTo(ground, Quaternion.LookRotation(m_heading, Vector3.up), false))
                Log("the player was still in him as he left: put down at " + V(ground));
            else if (!m_putDownFailed)
            {
                m_putDownFailed = true;
                Log("the player was still in him as he left and could not be put down yet: he waits and tries again");
            }
        }

        /// <summary>Shudders on his flame, then rises up and away.</summary>
        private void StepLeaving(Player player, Aboard where)
        {
            // Someone still aboard keeps him shuddering in place until they are put down.
            if (where != Aboard.No || (m_sitting && player != null && player.IsAttached()))
            {
                // Holding m_elapsed at 4 s keeps him shuddering on his flame without rising.
                m_elapsed = Math.Min(m_elapsed, 4.0);
                // A put-down is tried at most once a second.
                if (m_lived >= m_nextPutDown) { m_nextPutDown = m_lived + 1.0; PutDownIfAboard(player); }
            }
            m_figure.LookAt(null);
            // His stand never rises above the pose he left in.
            m_figure.Stand = Mathf.Min(m_standAtLeave, TitanRules.LeaveStand(m_elapsed));

            // Random jitter of up to 0.12 m for the first 4 s.
            Vector3 shudder = (float)Math.Max(0.0, 4.0 - m_elapsed) > 0f ? UnityEngine.Random.insideUnitSphere * 0.12f : Vector3.zero;
            float blend = Mathf.Clamp01((float)(m_elapsed / Math.Max(0.1, 4.0)));
            // Over 4 s he turns from m_leaveRot back upright on his heading, eased by smoothstep.
            transform.rotation = Quaternion.Slerp(m_leaveRot, Quaternion.LookRotation(m_heading, Vector3.up), blend * blend * (3f - 2f * blend));
            transform.position = m_leaveFrom + Vector3.up * TitanRules.LeaveHeight(m_elapsed) + shudder;

            // After 4 s he boosts at full throttle, with speed growing by 2.5 m/s each second;
            // before that the flame ramps up over 1.5 s.
            bool flying = m_elapsed > 4.0;
            float speed = flying ? (float)(2.5 * (m_elapsed - 4.0)) : 0f;
            DrivePlume(flying ? 1f : Mathf.Clamp01((float)m_elapsed / 1.5f), flying ? FlightPhase.Boost : FlightPhase.OnPad, speed);
            // LeaveGone decides when he has risen far enough to be removed.
            if (TitanRules.LeaveGone(m_elapsed)) Remove("left");
        }

        /// <summary>True from the blast-off shudder on.</summary>
        private bool Flying { get { return m_state >= State.Shudder; } }

        /// <summary>
        /// The orbit height from the setting, or the rules' default without one.
        /// </summary>
        private float OrbitSetting { get { return Settings.TitanOrbitHeight != null ? Settings.TitanOrbitHeight.Value : TitanRules.DefaultOrbitHeight; } }

        /// <summary>Degrees a second his hands spin.</summary>
        private static float HandSpinSetting
        {
            get
            {
                // A missing or non-finite setting gives 990; any other value is clamped to 0–3600.
                float value = Settings.TitanHandSpin != null ? Settings.TitanHandSpin.Value : 990f;
                if (!FxLocal.IsFinite(value)) return 990f;
                return Mathf.Clamp(value, 0f, 3600f);
            }
        }

        /// <summary>Takes the helm and shuts; the shudder follows once he is shut.</summary>
        private void BeginLaunch(Player player)
        {
            // m_launchAfterClosing makes StepClosing go on to BeginShudder; any pending leave is
            // dropped.
            m_launchAfterClosing = true; m_leaveAfterClosing = false;
            TakeHelm(player);
            // The eyes view is used through the closing and the shudder.
            m_view = TitanView.Eyes;
            Enter(State.Closing);
            TitanFx.Grind(BellyPoint(), false);
            Tell(player, "Hold on to the throne.");
            Log("ready to blast off: yes: he shuts, then blasts off to " + F(OrbitSetting) + " m");
        }

        /// <summary>Takes doodad control of the seated player, so their keys fly him
        /// and the camera follows his point.</summary>
        private void TakeHelm(Player player)
        {
            if (player == null) return;
            // The helm and camera points are made once and reused; the camera point starts at the
            // player's head.
            if (m_helm == null) m_helm = new GameObject("WMD_TitanHelm").transform;
            if (m_camPoint == null)
            {
                m_camPoint = new GameObject("WMD_TitanCamera").transform;
                m_camPoint.SetPositionAndRotation(player.GetHeadPoint(), Quaternion.LookRotation(m_heading, Vector3.up));
            }
            // The helm is what GetControlledComponent hands the game while he is flown.
            m_helm.rotation = Quaternion.LookRotation(m_heading, Vector3.up);

            // The walk toggle is saved here; LateUpdate puts it back each frame while he is flown,
            // as the move keys drive him.
            m_walk = player.GetWalk();
            // Third-person camera distance, 120 m without a setting.
            m_camDistance = Settings.TitanCamDistance != null ? Settings.TitanCamDistance.Value : 120f;

            if (!SetAttachCamera(player, m_camPoint)) Log("the camera's point could not be given to the game (Player.m_attachPointCamera): the game's own camera follows the player");

            // Doodad control is started only when the player has no controller yet.
            if (player.GetDoodadController() == null) player.StartDoodadControl(this);
            m_inControl = true;
            // The player's look starts along his heading.
            player.SetLookDir(m_heading, 0f);
        }

        private void ReleaseHelm()
        {
            Player player = Player.m_localPlayer;
            // Control is marked released first, so IsValid turns false at once.
            bool matches = m_inControl;
            m_inControl = false;
            try
            {
                if (player != null)
                {
                    // Only control held by this Titan is stopped.
                    if (matches && player.GetDoodadController() == (IDoodadController)this) player.StopDoodadControl();
                    // While the player rides the lift, the camera stays where it has been.
                    if (m_liftAt < 0.0) SetAttachCamera(player, null);
                }
            }
            catch (Exception) { }
            // The map, the thinned fog and the beam's field of view are let go with the helm.
            m_map.Close();
            StopFog();
            BeamCinematic.ViewFov = null;
        }

        internal bool LetGo(Player player)
        {
            // True when he no longer holds control or is gone.
            return !m_inControl || m_removed;
        }

        public void OnUseStop(Player player)
        {
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            // Forward and back give the throttle, left and right the rudder, each within −1..1;
            // StepOrbit reads them and run lets WantedSpeed pick its faster speed.
            m_throttle = Mathf.Clamp(moveDir.z, -1f, 1f);
            m_rudder = Mathf.Clamp(moveDir.x, -1f, 1f);
            m_run = run;
        }

        public Component GetControlledComponent()
        {
            // Before the helm exists the component itself is handed over.
            return m_helm != null ? (Component)m_helm : this;
        }

        public Vector3 GetPosition()
        {
            // Riding the lift, the lift point; otherwise the throne; without a throne, his feet.
            if (m_liftAt >= 0.0 && m_liftPoint != null) return m_liftPoint.position;
            if (m_inside != null && m_inside.Seat != null) return m_inside.Seat.position;
            return transform.position;
        }

        public bool IsValid()
        {
            // False once he is removed or control has been released.
            return this != null && !m_removed && m_inControl;
        }

        private void BeginShudder()
        {
            m_launchAfterClosing = false;
            Enter(State.Shudder);
            // His flying middle, 15 m above his spot; PlaceFlying hangs his feet 15 m below it.
            m_middle = m_spot + Vector3.up * 15f;
            // His yaw starts from his heading.
            m_yaw = Yaw(m_heading);
            m_figure.LookAt(null);
            TitanFx.LiftOff(m_spot, m_heading, 8f);
            // The side shot runs unless switched off and ends when orbit begins or in
            // EndFlightParts.
            if (Settings.TitanSideShot == null || Settings.TitanSideShot.Value) m_side = TitanSideShot.Begin(transform);
            Log("blast-off: he shudders in his flame for " + F(4f) + " s");
        }

        private void StepShudder(Player player)
        {
            // Each flying step first checks the throne; a player who got up removes him.
            if (!StillSeated(player)) return;
            Vector3 shake = UnityEngine.Random.insideUnitSphere * 0.12f;
            transform.SetPositionAndRotation(m_spot + shake, Quaternion.LookRotation(m_heading, Vector3.up));
            m_figure.Stand = TitanFlight.StandShuddering(m_elapsed);
            DrivePlume(Mathf.Clamp01((float)m_elapsed / 1.5f), FlightPhase.OnPad, 0f);
            // After 4 s he climbs; climbRise is the rise from 15 m above his spot to the flying
            // height, at least 50 m: a flying height of 400 m over a spot at 30 m gives 355 m.
            if (m_elapsed >= 4.0)
            {
                Enter(State.Climb);
                m_climbFrom = m_spot;
                float height = TitanFlight.FlyingHeight(OrbitSetting, Ground(m_spot));
                m_climbRise = Mathf.Max(50f, height - (m_spot.y + 15f));
                Log("blast-off: he leaves the ground for " + F(m_spot.y + 15f + m_climbRise) + " m");
            }
        }

        private void StepClimb(Player player)
        {
            if (!StillSeated(player)) return;
            double time = m_elapsed;
            // The middle rises from 15 m above his spot by ClimbHeight of the time.
            m_middle = m_climbFrom + Vector3.up * (15f + TitanFlight.ClimbHeight(time, m_climbRise));
            // Tip goes from upright toward lying along his heading.
            m_tip = TitanFlight.Tip(time);
            PlaceFlying(m_middle, m_yaw, m_tip, 0f);
            m_figure.Stand = TitanFlight.StandClimbing(time);
            m_figure.ArmsOut = TitanFlight.ArmsOutClimbing(time);
            SpinHands(Time.deltaTime, m_figure.ArmsOut);
            DrivePlume(TitanFlight.ClimbThrottle(time), m_tip < 0.5f ? FlightPhase.Boost : FlightPhase.Boost, TitanFlight.ClimbSpeed(time, m_climbRise));
            // After 30 s of climbing he is in orbit.
            if (time >= 30.0) BeginOrbit(player);
        }

        private void BeginOrbit(Player player)
        {
            Enter(State.Orbit);
            if (m_side != null) { m_side.End(); m_side = null; }
            // The camera setting's value is cast to a view.
            m_view = Settings.TitanCamera != null ? (TitanView)(int)Settings.TitanCamera.Value : TitanView.Behind;
            // The map is the first weapon.
            m_weapon = Weapon.Map;
            m_speed = 0f;
            m_tip = 1f;
            m_figure.Stand = 1f;
            // The held height starts where the climb ended; m_heldSetting lets StepOrbit notice a
            // changed setting.
            m_held = m_middle.y;
            m_heldSetting = OrbitSetting;
            Tell(player, "In orbit. Fly with the move keys; Space / Ctrl: up and down; " + ModeKey + ": what he fires; " + CameraKey + ": the camera; E: land.");
            Log("in orbit at " + V(m_middle) + ": " + F(m_middle.y) + " m up");
        }

        private void StepOrbit(Player player, float dt)
        {
            if (!StillSeated(player)) return;
            // While a beam plays, throttle and rudder are ignored and he brakes.
            bool beam = BeamCinematic.Active || TitanStrike.BeamUnderWay;
            float wanted = beam ? 0f : TitanFlight.WantedSpeed(m_throttle, m_run);
            m_speed = TitanFlight.Approach(m_speed, wanted, beam ? dt * BeamBrake : dt);
            float rudder = beam ? 0f : m_rudder;
            // Turn rate depends on speed; flying backward faster than 0.5 m/s flips the turn.
            m_yaw += rudder * TitanFlight.TurnRate(m_speed) * dt * (m_speed < -0.5f ? -1f : 1f);
            // Bank leans against the rudder: full rudder at 40 m/s gives −12 × (0.5 + 0.3) =
            // −9.6°, and from 56 m/s the whole 12°.
            float bank = -rudder * 12f * Mathf.Clamp01(Mathf.Abs(m_speed) / 80f + 0.3f);
            // Bank changes by at most 20° a second.
            m_bank = Mathf.MoveTowards(m_bank, bank, 20f * dt);
            // He moves along his yaw by speed × dt.
            m_middle += HeadingOf(m_yaw) * (m_speed * dt);
            float ground = Ground(m_middle);
            // A changed orbit setting resets the held height over the ground below.
            if (OrbitSetting != m_heldSetting)
            {
                m_heldSetting = OrbitSetting;
                m_held = TitanFlight.FlyingHeight(m_heldSetting, ground);
            }
            // HeldHeight moves the held height by Space/Ctrl and the ground; his middle follows it
            // at most 50 m/s.
            m_held = TitanFlight.HeldHeight(m_held, beam ? 0f : UpDown(player), dt, ground);
            m_middle.y = Mathf.MoveTowards(m_middle.y, m_held, 50f * dt);
            PlaceFlying(m_middle, m_yaw, 1f, m_bank);
            Hover(dt, m_speed);
            // Input comes last, after he is placed for this frame.
            OrbitInput(player);
        }

        private void Hover(float dt, float speed)
        {
            // Arms out and hands spinning; the flame idles at throttle 0 but is given his speed.
            m_figure.ArmsOut = 1f;
            SpinHands(dt, 1f);
            DrivePlume(0f, FlightPhase.Boost, Mathf.Abs(speed));
            // Puffs are dated on m_lived at random spacing.
            if (m_lived >= m_nextPuff)
            {
                m_nextPuff = m_lived + HoverPuffEvery + UnityEngine.Random.value * HoverPuffEvery;
                Transform butt = m_figure.ButtPoint;
                if (butt != null) TitanFx.HoverPuff(butt.position, Vector3.down);
            }
        }

        private void SpinHands(float dt, float armsOut)
        {
            // Spin rate scales from 0 at armsOut 0.3 to full at 1: armsOut 0.65 spins 495°/s at
            // the default 990; the angle wraps into 0–360.
            if (armsOut > 0.3f)
                m_handSpin = Mathf.Repeat(m_handSpin + HandSpinSetting * Mathf.Clamp01((armsOut - 0.3f) / 0.7f) * dt, 360f);
            m_figure.HandSpin = m_handSpin;
        }

        private void OrbitInput(Player player)
        {
            // No input while the question is up or he is not seated.
            if (player == null || !m_sitting || m_popup) return;
            // During the cinematic only Escape works, to skip it.
            if (BeamCinematic.Active)
            {
                if (ZInput.GetKeyDown(KeyCode.Escape, true)) BeamCinematic.Skip();
                return;
            }
            // An open menu, console, chat, inventory or text input closes the map and takes no
            // keys.
            if (Menu.IsVisible() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || InventoryGui.IsVisible() || TextInput.IsVisible())
            {
                m_map.Close();
                return;
            }
            if (KeyDown(ModeKey))
            {
                // The mode key cycles map, gun, beam, map; switching closes the map and drops a
                // landing pick.
                m_weapon = m_weapon == Weapon.Map ? Weapon.Gun : m_weapon == Weapon.Gun ? Weapon.Beam : Weapon.Map;
                m_map.Close();
                m_mapForLanding = false;
                int most = TitanStrike.SinglesMost;
                Tell(player, m_weapon == Weapon.Map
                    ? (most == 1 ? "The map: hold the right mouse button and click a spot. One troll at a time." : "The map: hold the right mouse button and click spots. " + most + " trolls, then they must explode first.")
                    : m_weapon == Weapon.Gun ? "The troll gun: hold the attack button." : "The beam");
            }
            // Any view other than behind goes behind; behind goes to the eyes.
            if (KeyDown(CameraKey)) m_view = m_view != TitanView.Behind ? TitanView.Behind : TitanView.Eyes;

            float scroll = ZInput.GetMouseScrollWheel();
            bool beam = m_weapon == Weapon.Beam;
            // The wheel zooms the beam's downward view or the behind camera's distance, 40–400 m,
            // but not while the map is ours.
            if (!m_map.Ours && FxLocal.IsFinite(scroll) && Mathf.Abs(scroll) > 0.01f)
            {
                if (beam) m_downFov = Mathf.Clamp(m_downFov * Mathf.Pow(CamZoomStep, -Mathf.Sign(scroll)), DownFovLeast, DownFovMost);
                else if (m_view == TitanView.Behind) m_camDistance = Mathf.Clamp(m_camDistance * Mathf.Pow(CamZoomStep, -Mathf.Sign(scroll)), 40f, 400f);
            }

            // While picking a landing only picking counts: a closed map keeps him up, Use lands
            // right below, a map pick lands there.
            if (m_mapForLanding)
            {
                if (!m_map.Ours)
                {
                    m_mapForLanding = false;
                    Log("landing: the map was closed without a pick; he stays up");
                    return;
                }
                if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
                {
                    PickLanding(player, DownAim());
                    return;
                }
                Vector3 picked;
                if (m_map.Step(out picked)) PickLanding(player, picked);
                return;
            }
            // Use opens the map for a landing pick.
            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"))
            {
                AskLand();
                return;
            }

            switch (m_weapon)
            {
                case Weapon.Map:
                    // The map is open only while the right mouse button or block is held.
                    bool held = ZInput.GetMouseButton(1) || ZInput.GetButton("JoyBlock");
                    if (held && !m_map.Ours) m_map.Open();
                    else if (!held && m_map.Ours) m_map.Close();
                    Vector3 target;
                    // Each pick fires one single troll at it.
                    if (m_map.Ours && m_map.Step(out target)) Shoot(player, OrbitShot.Single, target);
                    break;
                case Weapon.Gun:
                    // The gun fires while attack is held, at most once per interval, never faster
                    // than every 0.05 s; the default is 0.25 s.
                    if ((ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")) && m_lived >= m_nextGun)
                    {
                        float interval = Settings.TitanGunInterval != null ? Settings.TitanGunInterval.Value : 0.25f;
                        m_nextGun = m_lived + Mathf.Max(0.05f, interval);
                        Shoot(player, OrbitShot.Gun, DownAim());
                    }
                    break;
                case Weapon.Beam:
                    // The beam fires once per press.
                    if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack")) Shoot(player, OrbitShot.Beam, DownAim());
                    break;
            }
        }

        private float UpDown(Player player)
        {
            // No climbing or sinking off the throne, with the question up, in the cinematic, with
            // the map open or with any UI open.
            if (player == null || !m_sitting || m_popup || BeamCinematic.Active || m_map.Ours || Menu.IsVisible() || Console.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()) || InventoryGui.IsVisible() || TextInput.IsVisible())
                return 0f;
            float up = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1f : 0f;
            float down = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") ? 1f : 0f;
            // Jump climbs and crouch sinks; both held cancel out.
            return up - down;
        }

        /// <summary>The ground straight below him.</summary>
        private Vector3 DownAim()
        {
            // y is 0 only for the ground lookup, which falls back to it when the height is not
            // finite.
            Vector3 at = new Vector3(m_middle.x, 0f, m_middle.z);
            return new Vector3(at.x, Ground(at), at.z);
        }

        private void Shoot(Player player, OrbitShot shot, Vector3 target)
        {
            try
            {
                // Shots leave from his rear point along its forward, or from his middle along his
                // up without it.
                Transform butt = m_figure.ButtPoint;
                Vector3 from = butt != null ? butt.position : m_middle;
                Vector3 direction = butt != null ? butt.forward : transform.up;
                string said;
                bool fired;
                if (shot == OrbitShot.Single)
                {
                    fired = TitanStrike.FireSingle(player, from, direction, target, m_cluster, out said);
                }
                else if (shot == OrbitShot.Gun)
                {
                    // Gun refusals are shown at most once every two seconds; successful gun shots
                    // say nothing.
                    fired = TitanStrike.FireGun(player, from, direction, target, m_cluster, out said);
                    // A refusal of the gun is told at most every two seconds.
                    if (fired || m_lived < m_gunToldUntil) said = null;
                    else m_gunToldUntil = m_lived + 2.0;
                }
                else
                {
                    Transform mouth = m_figure.MouthPoint;
                    Vector3 start = mouth != null ? mouth.position : m_middle;
                    LaunchOrder order;
                    // The beam starts at his mouth.
                    fired = TitanStrike.FireBeam(player, start, target, m_cluster, out order, out said);
                    if (fired)
                    {
                        // The charge effect is timed from the order's start time; the cinematic
                        // takes the whole order.
                        BeamFx.Charge(m_figure, order.StartTime);
                        if (Settings.TitanCinematic == null || Settings.TitanCinematic.Value) BeamCinematic.Begin(order);
                        m_shots++;
                    }
                }
                // Beam shots were counted above; every other shot that fired is counted here.
                if (fired && shot != OrbitShot.Beam) m_shots++;
                if (!string.IsNullOrEmpty(said)) Tell(player, said);
            }
            catch (Exception exception)
            {
                Log("a shot failed (" + shot + ": " + exception.GetType().Name + ": " + exception.Message + ")");
            }
        }

        private void AskLand()
        {
            try
            {
                // The map is taken for a landing pick; if it is not ours he lands right below.
                m_map.Take();
                if (!m_map.Ours)
                {
                    Log("landing: the map could not be opened; he lands right below");
                    PickLanding(Player.m_localPlayer, DownAim());
                    return;
                }
                m_mapForLanding = true;
                Tell(Player.m_localPlayer, "Click on the map where he should land. E again: right here. Escape: stay up.");
                Log("landing: the map is open for a pick (ours)");
            }
            catch (Exception exception)
            {
                m_mapForLanding = false;
                Log("the landing map could not be opened (" + exception.GetType().Name + ": " + exception.Message + ")");
            }
        }

        private void PickLanding(Player player, Vector3 picked)
        {
            // The map closes and the pick mode ends whatever the pick was.
            m_map.Close();
            m_mapForLanding = false;
            // Too close to dive at: the landing is moved out ahead of him.
            if (Flat(picked - m_middle).magnitude < LandHoldRadius)
            {
                picked = m_middle + HeadingOf(m_yaw) * LandHoldRadius;
                picked.y = Ground(picked);
            }
            m_landPick = picked;
            m_landWait = 0f;
            // A fresh hold on the ground around the pick, settling any earlier one.
            HoldLanding(true);
            // Transfer flies him there; StepTransfer starts the dive.
            Enter(State.Transfer);
            Tell(player, "He flies there and lands by himself.");
            Log("landing picked at " + V(picked) + ", " + F(Flat(picked - m_middle).magnitude) + " m away" + (m_landHold != 0L ? "; its ground held loaded meanwhile" : ""));
        }

        /// <summary>Keeps the ground around the picked landing loaded while he flies there.</summary>
        private void HoldLanding(bool on)
        {
            try
            {
                // Any earlier hold is settled first: with 0 when a new one follows, with
                // LandHoldKeep when the hold just ends.
                if (m_landHold != 0L)
                {
                    FarZones.Settle(m_landHold, on ? 0f : LandHoldKeep);
                    m_landHold = 0L;
                }
                string why;
                if (on && FarZones.Available(out why))
                {
                    // A new cluster id names the hold; m_landHold 0 means none.
                    m_landHold = NewCluster();
                    // A hold that cannot begin leaves none, and readiness falls back to
                    // AreaLoaded.
                    if (!FarZones.Begin(m_landHold, m_landPick, LandHoldRadius, out why)) m_landHold = 0L;
                }
            }
            catch (Exception) { m_landHold = 0L; }
        }

        private bool LandingGroundReady()
        {
            try
            {
                // With a hold FarZones decides; without one, or when it throws, AreaLoaded checks
                // five zones.
                if (m_landHold != 0L)
                {
                    int loaded, wanted, pending;
                    return FarZones.Ready(m_landPick, LandHoldRadius, out loaded, out wanted, out pending);
                }
            }
            catch (Exception) { }
            return AreaLoaded(m_landPick);
        }

        private void BeginLandingDive(Player player)
        {
            // He searches along his travel toward the pick, or along his yaw when the pick is
            // within a metre of his level position.
            Vector3 travel = Flat(m_landPick - m_middle);
            travel = travel.sqrMagnitude > 1f ? travel.normalized : HeadingOf(m_yaw);
            Vector3 spot, facing;
            int pieces;
            string tried;
            // The search starts one first distance past the pick, looking back: straight ahead at
            // that distance the centre is the pick itself, and the spot faces along his travel, so
            // he lands facing the way he flew.
            if (!FindSpotFrom(m_landPick + travel * TitanRules.SpotDistances[0], -travel, out spot, out facing, out pieces, out tried))
            {
                // With no spot he returns to orbit and the player may pick again.
                Tell(player, "There is no ground for him here: pick another spot.");
                Log("no landing at " + V(m_landPick) + " (waited " + F(m_landWait) + " s for its ground): " + tried);
                HoldLanding(false);
                Enter(State.Orbit);
                return;
            }
            m_landSpot = spot;
            m_landFacing = facing;
            m_landPieces = pieces;
            // At touchdown his middle is 15 m over his feet.
            float middleAtTouchdown = spot.y + 15f;
            Vector3 ahead = Flat(spot - m_middle);
            float distance = ahead.magnitude;
            // The level direction to the spot; a spot right below uses its facing.
            m_landTravel = distance > 1f ? ahead / distance : facing;
            // At least 30 m of fall.
            float height = Mathf.Max(30f, m_middle.y - middleAtTouchdown);
            float scale = TitanRules.ArrivalTimes;
            // The same path shape as his arrival, drawn from his present distance and height.
            m_landPath = new LandingPath(distance, height, middleAtTouchdown, 3.3f * scale, 1.8f * scale, 3.2f * scale, 0.1f);
            // The start lies right where he is, at the touchdown middle plus that height.
            m_landFrom = new Vector3(m_middle.x, middleAtTouchdown + height, m_middle.z);
            m_landYawFrom = m_yaw;
            // m_relit is cleared so the touchdown burn lights once again.
            m_relit = false;
            m_speed = 0f;
            Enter(State.Descent);
            Log("he will land at " + V(spot) + " (" + tried + "); he dives in from " + F(distance) + " m out and " + F(height) + " m up as when he came, his feet down in " + F(m_landPath.TouchdownTime) + " s");
        }

        private static bool AreaLoaded(Vector3 point)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return false;
            // i = 0 checks the point itself; i = 1..4 turn forward by 90°, 180°, 270° and 360°,
            // giving points 64 m to the right, behind, to the left and ahead.
            for (int i = 0; i < 5; i++)
            {
                Vector3 at = point + (i == 0 ? Vector3.zero : Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward * LandLoadedReach);
                if (!zones.IsZoneLoaded(at)) return false;
            }
            return true;
        }

        /// <summary>Flies to the picked landing and begins the dive once its ground is ready.</summary>
        private void StepTransfer(Player player, float dt)
        {
            if (!StillSeated(player)) return;
            Vector3 toward = Flat(m_landPick - m_middle);
            float distance = toward.magnitude;
            // LandingRun gives how far out the dive may begin for his height above the touchdown
            // middle, 15 m over the pick's ground.
            float run = TitanFlight.LandingRun(m_middle.y - (m_landPick.y + 15f));
            bool ready = LandingGroundReady();
            // Close enough to dive, and either the ground is ready or he is within 102 m; within
            // the run but farther off with the ground not ready, he creeps in at LandCreep.
            if (distance <= run && (ready || distance <= 102f))
            {
                // He dives once the ground is ready or after LandWaitMost seconds of waiting.
                if (ready || m_landWait >= LandWaitMost)
                {
                    BeginLandingDive(player);
                    return;
                }
                m_landWait += dt;
                // While waiting he slows to a stop.
                m_speed = TitanFlight.Approach(m_speed, 0f, dt);
            }
            else
            {
                float wantedYaw = Yaw(toward);
                float yawBefore = m_yaw;
                // He turns toward the pick at 45°/s and speeds up only when lined up within 10°.
                m_yaw = Mathf.MoveTowardsAngle(m_yaw, wantedYaw, 45f * dt);
                bool lined = Mathf.Abs(Mathf.DeltaAngle(m_yaw, wantedYaw)) < 10f;
                float most = distance <= run ? LandCreep : 80f;
                // Speed is capped by the distance left, so he slows as he nears.
                m_speed = TitanFlight.Approach(m_speed, lined ? Mathf.Min(most, distance) : 0f, dt);
                // Bank follows the turn actually made this frame: a full 45°/s turn banks 12°
                // against it.
                m_bank = Mathf.MoveTowards(m_bank, -Mathf.Clamp(Mathf.DeltaAngle(yawBefore, m_yaw) / Mathf.Max(dt, 0.0001f) / 45f, -1f, 1f) * 12f, 20f * dt);
            }
            // The step never carries him past the pick.
            m_middle += HeadingOf(m_yaw) * Mathf.Min(m_speed * dt, distance);
            // Height is held with no up or down input over the ground below.
            m_held = TitanFlight.HeldHeight(m_held, 0f, dt, Ground(m_middle));
            m_middle.y = Mathf.MoveTowards(m_middle.y, m_held, 50f * dt);
            PlaceFlying(m_middle, m_yaw, 1f, m_bank);
            Hover(dt, m_speed);
        }

        /// <summary>The dive to the new landing spot, the same path as his arrival.</summary>
        private void StepDescent(Player player)
        {
            if (!StillSeated(player)) return;
            double time = m_elapsed;
            float dt = Time.deltaTime;
            LandingSample sample = m_landPath.At(time);
            // into eases from 0 to 1 over LandIntoSeconds.
            float into = Smooth01((float)(time / LandIntoSeconds));
            float turnAt = m_landPath.TurnTime;
            // face eases from the path's turn time to halfway between the burn and touchdown.
            float facedBy = m_landPath.BurnTime + 0.5f * (m_landPath.TouchdownTime - m_landPath.BurnTime);
            float face = Smooth01((float)((time - turnAt) / Mathf.Max(0.1f, facedBy - turnAt)));
            // Yaw blends from where he was toward his line of travel as into grows, then toward
            // the landing facing as face grows.
            m_yaw = Mathf.LerpAngle(Mathf.LerpAngle(m_landYawFrom, Yaw(m_landTravel), into), Yaw(m_landFacing), face);
            Vector3 heading = HeadingOf(m_yaw);
            // Pitch eases from level to the sample's nose angle.
            float pitch = Mathf.Lerp(0f, Mathf.Atan2(sample.NoseUp, sample.NoseForward), into);
            float cos = Mathf.Cos(pitch);
            float sin = Mathf.Sin(pitch);
            // At pitch 0 his nose lies along the heading; at 90° it points up and he stands.
            Vector3 nose = heading * cos + Vector3.up * sin;
            Vector3 down = Vector3.up * cos - heading * sin;
            Vector3 plumb = m_landFrom + Flat(m_landSpot - m_landFrom) * sample.Fraction;
            plumb.y = sample.Height;
            // His up is set along the nose and his forward along −down; the transform sits 15 m
            // back along the nose from the middle.
            transform.SetPositionAndRotation(plumb - nose * 15f, Quaternion.LookRotation(-down, nose));
            if (m_helm != null) m_helm.SetPositionAndRotation(plumb, Quaternion.LookRotation(heading, Vector3.up));
            m_middle = plumb;
            // tip falls from 1 to 0 as he turns to face the landing.
            m_tip = 1f - face;
            m_bank = 0f;
            m_figure.ArmsOut = 1f - into;
            // The stand rises only as his arms fold in and the burn brings him upright.
            m_figure.Stand = Mathf.Min(1f - into, TitanRules.StandAt(time - m_landPath.BurnTime, m_landPath.TouchdownTime - m_landPath.BurnTime));
            m_figure.LookAt(null);
            if (m_figure.ArmsOut > 0.3f) SpinHands(dt, m_figure.ArmsOut);
            else
            {
                m_handSpin = Mathf.MoveTowardsAngle(m_handSpin, 0f, 990f * dt);
                m_figure.HandSpin = m_handSpin;
            }

            FlightPhase phase = sample.Phase == LandingPhase.Turn ? FlightPhase.Coast
                        : sample.Phase >= LandingPhase.Stand ? FlightPhase.OnPad : FlightPhase.Boost;
            if (sample.Phase == LandingPhase.Burn && !m_relit) { m_relit = true; phase = FlightPhase.Descent; }
            DrivePlume(sample.Phase >= LandingPhase.Stand ? 0f : sample.Throttle, phase, sample.Speed);
            if (time >= m_landPath.TouchdownTime) LandAgain(player);
        }

        private static float Smooth01(float x)
        {
            // Smoothstep on 0..1: 0.25 gives 0.15625, 0.5 gives 0.5.
            float t = Mathf.Clamp01(x);
            return t * t * (3f - 2f * t);
        }

        private void LandAgain(Player player)
        {
            // The new spot replaces the old, so standing, opening, crushing and SafeGround all
            // work from here on.
            m_spot = m_landSpot;
            m_heading = m_landFacing;
            // The stair is fitted again for the new ground.
            m_stairPieces = m_inside != null ? m_inside.FitStair(m_landPieces) : m_landPieces;
            transform.SetPositionAndRotation(m_spot, Quaternion.LookRotation(m_heading, Vector3.up));
            m_figure.Stand = 1f;
            m_figure.ArmsOut = 0f;
            m_figure.HandSpin = 0f;
            DrivePlume(0f, FlightPhase.OnPad, 0f);
            TitanFx.Touchdown(m_spot, m_heading);
            CrushUnderHim();
            HoldLanding(false);
            // A ride out needs the player still seated, an inside and a lift point; it runs from
            // StepOpen.
            m_rideOutPending = m_sitting && m_inside != null && m_liftPoint != null;
            // Without a ride out the helm is released now; with one the helm stays, and only the
            // map, fog and beam view are let go.
            if (!m_rideOutPending) ReleaseHelm();
            else
            {
                m_map.Close();
                StopFog();
                BeamCinematic.ViewFov = null;
                Tell(player, "Landed. Sit tight: he opens up and you ride down.");
            }
            m_roarAt = m_lived + RoarAfter;
            // The auto-open is dated afresh, or −1 when switched off or without an inside.
            m_autoOpenAt = m_inside != null && (Settings.TitanOpens == null || Settings.TitanOpens.Value) ? m_lived + AutoOpenAfter : -1d;
            // The wait before leaving starts anew.
            m_nobodyInside = 0.0;
            Enter(State.Standing);
            Log("came down again at " + V(m_spot) + "; " + m_shots + " shot(s) from his orbit" +
                (m_rideOutPending ? "; once he is open the player rides down to " + (RideToGround ? "the ground" : "the top of his stair") : ""));
        }

        /// <summary>In flight a player who is no longer seated ends him.</summary>
        private bool StillSeated(Player player)
        {
            if (player != null && m_sitting && player.IsAttached()) return true;
            Log("the player is no longer on his throne in flight (" + m_state + ")");
            // Cleared so Remove's StandUp does not detach the player again.
            m_sitting = false;
            Remove("let go in flight");
            return false;
        }

        private void PlaceFlying(Vector3 middle, float yaw, float tip, float bank)
        {
            Vector3 heading = HeadingOf(yaw);
            // Euler(90·tip) about his side axis turns his up toward the heading: tip 0 stands him
            // upright, tip 1 lays him along it head first; bank then rolls him about the heading.
            Quaternion rotation = Quaternion.AngleAxis(bank, heading) * Quaternion.LookRotation(heading, Vector3.up) * Quaternion.Euler(90f * Mathf.Clamp01(tip), 0f, 0f);
            // His transform, at his feet, sits 15 m back from the middle along his own up.
            transform.SetPositionAndRotation(middle - rotation * (Vector3.up * 15f), rotation);
            // The helm stays level at the middle.
            if (m_helm != null) m_helm.SetPositionAndRotation(middle, Quaternion.LookRotation(heading, Vector3.up));
        }

        private void LateUpdate()
        {
            try
            {
                Player player = Player.m_localPlayer;
                // Only while flown from the helm; PlaceView returns false during lift rides and on
                // the ground.
                if (!PlaceView(player)) return;
                // The fog is thinned from the climb on, not in the shudder.
                if (Flying && m_state != State.Shudder) ThinFog();
                // The walk toggle saved by TakeHelm is put back each frame.
                if (player.GetWalk() != m_walk) player.SetWalk(m_walk);
            }
            catch (Exception exception)
            {
                if (!m_cameraWarned)
                {
                    m_cameraWarned = true;
                    Log("the camera failed (" + exception.GetType().Name + ": " + exception.Message + ")");
                }
            }
        }

        /// <summary>Places the camera point; true while he is flown from the helm.</summary>
        private bool PlaceView(Player player)
        {
            if (m_camPoint == null || player == null) return false;
            // A lift ride or ride out takes the camera first.
            if (m_liftAt >= 0.0)
            {
                // Outside on a ride to the ground: a third-person view from behind and above the
                // rider.
                if (RidingOutside && m_liftPoint != null && m_inside != null)
                {
                    Vector3 forward = m_inside.transform.forward;
                    Vector3 eye = m_liftPoint.position - forward * RideCamBack + Vector3.up * RideCamUp;
                    Vector3 aim = m_liftPoint.position + forward * RideCamAhead;
                    m_camPoint.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
                    return false;
                }
                Vector3 look = TrollSub.LookOf(player);
                // In the shaft the camera is 1.6 m up the lift point's up, looking where the
                // player looks.
                m_camPoint.SetPositionAndRotation(m_liftPoint != null ? m_liftPoint.position + m_liftPoint.up * 1.6f : player.GetHeadPoint(), Quaternion.LookRotation(look, Vector3.up));
                return false;
            }
            if (!m_inControl) return false;
            Vector3 position;
            Quaternion rotation;
            // The beam cinematic's camera wins while it runs.
            if (BeamCinematic.Camera(out position, out rotation)) m_camPoint.SetPositionAndRotation(position, rotation);
            else PlaceCamera(player);
            return true;
        }

        private void PlaceCamera(Player player)
        {
            Vector3 look = TrollSub.LookOf(player);
            if (m_state == State.Orbit && m_weapon == Weapon.Beam)
            {
                // Aiming the beam: looking straight down from under him.
                Vector3 heading = HeadingOf(m_yaw);
                m_camPoint.SetPositionAndRotation(m_middle - Vector3.up * DownCamUnder, Quaternion.LookRotation(Vector3.down, heading));
                // The downward view's field of view goes to BeamCinematic.
                BeamCinematic.ViewFov = m_downFov;
                return;
            }
            // Cleared in every other view.
            BeamCinematic.ViewFov = null;
            // The eyes view by choice, and always on the ground, in the shudder and in the climb.
            if (m_view == TitanView.Eyes || !Flying || m_state == State.Shudder || m_state == State.Climb)
            {
                Transform eyes = m_figure.EyePoint;
                // Without an eye point, a fixed point on his head in his own frame.
                Vector3 at = eyes != null ? eyes.position + eyes.forward * EyeCamAhead : transform.TransformPoint(new Vector3(0f, 33.8f, 11.25f));
                m_camPoint.SetPositionAndRotation(at, Quaternion.LookRotation(look, Vector3.up));
                return;
            }
            // Behind view: back along the player's look by the camera distance and raised by 15%
            // of it, so 120 m puts it 18 m up.
            Vector3 behind = m_middle - look * m_camDistance + Vector3.up * (m_camDistance * 0.15f);
            // Never lower than 3 m above the ground under the camera.
            float lowest = Ground(behind) + 3f;
            if (behind.y < lowest) behind.y = lowest;
            m_camPoint.SetPositionAndRotation(behind, Quaternion.LookRotation(m_middle - behind, Vector3.up));
        }

        /// <summary>Thins the fog while he flies; what the game writes meanwhile becomes the new base.</summary>
        private void ThinFog()
        {
            // The share of the game's fog kept while flying, 0.15 by default.
            float share = Settings.TitanFog != null ? Mathf.Clamp01(Settings.TitanFog.Value) : 0.15f;
            float density = RenderSettings.fogDensity;
            // A density that differs from the last one written means the game set it, so it
            // becomes the new base; a base of 0.01 with share 0.15 writes 0.0015.
            if (m_fogWritten < 0f || Mathf.Abs(density - m_fogWritten) > 1e-07f) m_fogBase = density;
            m_fogWritten = m_fogBase * share;
            RenderSettings.fogDensity = m_fogWritten;
        }

        private void StopFog()
        {
            // The base is put back only if the fog still holds what was written; a value the game
            // set meanwhile is left.
            if (m_fogBase >= 0f && m_fogWritten >= 0f && Mathf.Abs(RenderSettings.fogDensity - m_fogWritten) <= 1e-07f)
                RenderSettings.fogDensity = m_fogBase;
            // −1 marks no base and nothing written.
            m_fogBase = m_fogWritten = -1f;
        }

        private void OnGUI()
        {
            // The chosen mode shows in yellow bold.
            string Mode(Weapon weapon, string name)
            {
                return weapon != m_weapon ? name : "<color=yellow><b>" + name + "</b></color>";
            }

            try
            {
                // Drawn only on repaint events while flown in orbit or on the way to a landing,
                // and not during the cinematic.
                if (!m_inControl || (m_state != State.Orbit && m_state != State.Transfer) || BeamCinematic.Active ||
                    Event.current == null || Event.current.type != EventType.Repaint)
                    return;
                // Created once inside OnGUI, where GUI.skin can be read; the font is at least 14
                // or a fiftieth of the screen height.
                if (m_hudStyle == null)
                    m_hudStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = Mathf.Max(14, Screen.height / 50), richText = true };
                if (m_state == State.Transfer)
                {
                    Band("<color=yellow><b>LANDING</b></color>   he flies there and comes down by himself");
                    return;
                }
                if (m_mapForLanding)
                {
                    Band("<color=yellow><b>LANDING</b></color>   click the map where he should land   ·   [E] land right here   ·   [Esc] stay up");
                    return;
                }
                // Modes with singles left of most and trolls of the gun in the air, then the keys
                // and his height.
                string text = "Troll Titan   " +
                    Mode(Weapon.Map, "map" + (m_weapon == Weapon.Map ? " " + TitanStrike.SinglesLeft + "/" + TitanStrike.SinglesMost : "")) + " · " +
                    Mode(Weapon.Gun, "troll gun" + (m_weapon == Weapon.Gun ? " " + TitanStrike.GunInAir : "")) + " · " +
                    Mode(Weapon.Beam, "beam") + "   [" + ModeKey + "] fire   [" + CameraKey + "] camera   [Space/Ctrl] height " +
                    m_middle.y.ToString("0", CultureInfo.InvariantCulture) + " m\n<color=yellow>[E]</color> land: click a spot on the map, or E again to land right here";
                GUI.Label(new Rect(0f, Screen.height * 0.02f, Screen.width, Screen.height * 0.09f), text, m_hudStyle);
                if (m_weapon == Weapon.Beam)
                {
                    // A crosshair in the middle of the screen.
                    float arm = Screen.height * 0.025f;
                    // Crosshair lines at least 2 px thick.
                    float thick = Mathf.Max(2f, Screen.height / 540f);
                    Vector2 centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                    GUI.DrawTexture(new Rect(centre.x - arm, centre.y - thick * 0.5f, arm * 2f, thick), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(centre.x - thick * 0.5f, centre.y - arm, thick, arm * 2f), Texture2D.whiteTexture);
                }
            }
            catch (Exception) { }
        }

        private void Band(string text)
        {
            // Built on the HUD style but larger: at least 16 or a fortieth of the screen height.
            if (m_bandStyle == null)
                m_bandStyle = new GUIStyle(m_hudStyle) { alignment = TextAnchor.UpperCenter, fontSize = Mathf.Max(16, Screen.height / 40), richText = true };
            float size = m_bandStyle.fontSize;
            float top = Screen.height * 0.02f;
            // A black band at 60% opacity, 2.2 font sizes high, under the text; GUI.color is
            // restored afterwards.
            float height = size * 2.2f;
            Color before = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(new Rect(0f, top, Screen.width, height), Texture2D.whiteTexture);
            GUI.color = before;
            GUI.Label(new Rect(0f, top + size * 0.45f, Screen.width, height), text, m_bandStyle);
        }

        /// <summary>
        /// N without a setting.
        /// </summary>
        private static KeyCode ModeKey { get { return Settings.TitanModeKey != null ? Settings.TitanModeKey.Value : KeyCode.N; } }

        /// <summary>
        /// C without a setting.
        /// </summary>
        private static KeyCode CameraKey { get { return Settings.TitanCameraKey != null ? Settings.TitanCameraKey.Value : KeyCode.C; } }

        private static bool KeyDown(KeyCode key)
        {
            // A key bound to None never fires.
            return key != KeyCode.None && ZInput.GetKeyDown(key, false);
        }

        /// <summary>Sets the player's private m_attachPointCamera field; false where it
        /// cannot be found or set.</summary>
        private static bool SetAttachCamera(Player player, Transform point)
        {
            // The field is looked up once; a failed lookup stays null and every later call returns
            // false.
            if (!s_attachCameraTried)
            {
                s_attachCameraTried = true;
                try { s_attachCamera = typeof(Player).GetField("m_attachPointCamera", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public); }
                catch (Exception) { s_attachCamera = null; }
            }
            if (s_attachCamera == null || player == null) return false;
            try { s_attachCamera.SetValue(player, point); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>A fresh cluster id: a fixed high tag over the low 48 bits of the time.</summary>
        private static long NewCluster()
        {
            // 48 bits of ticks, 100 ns each, wrap after about 326 days.
            return 0x7177000000000000L | (DateTime.UtcNow.Ticks & 0xFFFFFFFFFFFFL);
        }

        private static float Yaw(Vector3 direction)
        {
            // Degrees around up, 0 along +z and 90 along +x; HeadingOf turns such a yaw back into
            // a level unit vector.
            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        private static Vector3 HeadingOf(float yaw)
        {
            return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>The lift inside him: a handle at the bottom to ride up, one at
        /// the top to ride down, and the point a rider is attached to.</summary>
        private void MakeLiftHandles()
        {
            if (m_inside == null) return;
            // The shaft's level position in his inside's frame, also used by LiftAt and RideAt.
            float x = 0.049999952f;
            float z = 3.15f;
            // The ride-up handle near the bottom of the shaft at 13.2 m, the ride-down handle near
            // its top at 33.3 m.
            LiftHandle(new Vector3(x, 13.2f, z), new Vector3(2.2f, 2f, 2.2f), TrollTitanHandle.Kind.LiftUp);
            LiftHandle(new Vector3(x, 33.3f, z), new Vector3(2.2f, 1.4f, 2.2f), TrollTitanHandle.Kind.LiftDown);

            GameObject standAt = new GameObject("WMD_TitanLift");
            standAt.transform.SetParent(m_inside.transform, false);
            // The attach point starts at 12.2 m and is moved along the shaft on each frame of a
            // ride.
            standAt.transform.localPosition = new Vector3(x, 12.2f, z);
            m_liftPoint = standAt.transform;
        }

        private void LiftHandle(Vector3 at, Vector3 size, TrollTitanHandle.Kind kind)
        {
            GameObject handle = new GameObject(kind == TrollTitanHandle.Kind.LiftUp ? "WMD_TitanLiftUp" : "WMD_TitanLiftDown");
            // The non-solid piece layer, or the default layer without it.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            handle.layer = layer >= 0 ? layer : 0;
            handle.transform.SetParent(m_inside.transform, false);
            handle.transform.localPosition = at;
            handle.AddComponent<BoxCollider>().size = size;
            handle.AddComponent<TrollTitanHandle>().Set(this, kind);
        }

        internal string HoverLift(bool up)
        {
            // No ride is offered while one runs, in flight or when seated.
            if (m_liftAt >= 0.0 || Flying || m_sitting) return "Lift";
            return up ? "Lift\n[<color=yellow><b>$KEY_Use</b></color>] Ride up" : "Lift\n[<color=yellow><b>$KEY_Use</b></color>] Ride down";
        }

        internal void UseLift(Player player, bool up)
        {
            // Refused while a ride runs, in flight, when seated or when already attached.
            if (player == null || m_liftPoint == null || m_liftAt >= 0.0 || Flying || m_sitting || player.IsAttached()) return;

            m_liftUp = up;
            m_liftAt = m_lived;
            // The point starts at the bottom going up and at the top going down.
            m_liftPoint.localPosition = LiftAt(0f);
            if (m_camPoint == null) m_camPoint = new GameObject("WMD_TitanCamera").transform;
            // The player is attached to the lift point with the camera point as their camera;
            // StepLift moves the point.
            player.AttachStart(m_liftPoint, m_inside.gameObject, false, false, false, "attach_chair", Vector3.zero, m_camPoint);
            if (player.GetDoodadController() == null) player.StartDoodadControl(this);
            m_inControl = true;
            // The rider is hidden for the ride.
            Hide(player, true);
            Log("the player rides the lift " + (up ? "up" : "down"));
        }

        /// <summary>Whether the ride off the throne goes all the way down his stair to
        /// the ground, or only to the top of his stair.</summary>
        private static bool RideToGround
        {
            // Off when the setting is missing.
            get { return Settings.TitanRideToGround != null && Settings.TitanRideToGround.Value; }
        }

        /// <summary>The ride off the throne after a landing from orbit: down the lift
        /// shaft, out past his belly and, with TitanRideToGround on, down his stair.</summary>
        private void RideOut(Player player)
        {
            try
            {
                // Off the throne before being attached to the lift point.
                m_sitting = false;
                player.AttachStop();

                bool ground = RideToGround;
                float stairMetres = 0f;
                if (ground)
                {
                    // The stair runs from its top, 4.4 m ahead and 12.2 m up, to its foot; its
                    // length is the straight line between them.
                    float footForward = TitanRules.StairFootForward(m_stairPieces) - 4.4f;
                    float footY = 12.2f - TitanRules.StairFootHeight(m_stairPieces);
                    stairMetres = Mathf.Sqrt(footForward * footForward + footY * footY);
                    m_rideStairSeconds = Mathf.Max(RideStairLeast, stairMetres / RideStairSpeed);
                }
                // m_liftOut rides out to the ground; m_rideToStair ends in his belly at the top of
                // the stair.
                m_liftOut = ground; m_rideToStair = !ground;
                m_liftUp = false;
                m_liftAt = m_lived;
                // Either way the ride starts at the top of the shaft.
                m_liftPoint.localPosition = ground ? RideAt(0f) : LiftAt(0f);

                if (m_camPoint == null) m_camPoint = new GameObject("WMD_TitanCamera").transform;
                player.AttachStart(m_liftPoint, m_inside.gameObject, false, false, false, "attach_chair", Vector3.zero, m_camPoint);
                if (player.GetDoodadController() == null) player.StartDoodadControl(this);
                m_inControl = true;

                Hide(player, true);
                Log(ground
                    ? "the player rides down: down the shaft, out of his belly and down his stair (" + F(stairMetres) + " m) to the ground, " + F(LiftSeconds + RideBellySeconds + m_rideStairSeconds) + " s"
                    : "the player rides down: down the shaft to the top of his stair, " + F(LiftSeconds) + " s (TitanRideToGround off)");
            }
            catch (Exception exception)
            {
                // A failed start undoes the ride and gives the player back their own control.
                m_liftAt = -1.0; m_liftOut = false; m_rideToStair = false;
                Hide(player, false);
                ReleaseHelm();
                Log("the ride down could not begin (" + exception.GetType().Name + ": " + exception.Message + ")");
            }
        }

        private Vector3 RideAt(float seconds)
        {
            float x = 0.049999952f;
            float z = 3.15f;
            // The hatch at the top of the shaft, the throat at its bottom, beside his belly at the
            // stair's top, and the stair's foot raised by RideSeat.
            Vector3 hatch = new Vector3(x, 32.699997f, z);
            Vector3 throat = new Vector3(x, 12.25f, z);
            Vector3 beside = new Vector3(0f, 12.75f, 4.4f);
            Vector3 onStair = new Vector3(0f, TitanRules.StairFootHeight(m_stairPieces) + RideSeat, TitanRules.StairFootForward(m_stairPieces));
            // Three eased legs: the shaft for 3.5 s, out past the belly for 1 s, then down the
            // stair for m_rideStairSeconds; at 4 s the rider is halfway from the throat to beside
            // the belly.
            if (seconds < LiftSeconds)
                return Vector3.Lerp(hatch, throat, Smooth01(seconds / LiftSeconds));
            if (seconds < LiftSeconds + RideBellySeconds)
                return Vector3.Lerp(throat, beside, Smooth01((seconds - LiftSeconds) / RideBellySeconds));
            return Vector3.Lerp(beside, onStair, Smooth01((seconds - LiftSeconds - RideBellySeconds) / m_rideStairSeconds));
        }

        /// <summary>
        /// 4.1 s into a ride out, partway along the second leg, out past the belly.
        /// </summary>
        private bool RidingOutside { get { return m_liftOut && m_liftAt >= 0.0 && (m_lived - m_liftAt) >= 4.1f; } }

        /// <summary>The lift's place between the bottom and the top of the shaft.</summary>
        private Vector3 LiftAt(float progress)
        {
            float x = 0.049999952f, z = 3.15f;
            // Smoothstep of the progress between 12.25 m and 32.7 m, upward or downward by
            // m_liftUp: halfway gives 22.475 m.
            float share = progress * progress * (3f - 2f * progress);
            float floor = 12.25f, top = 32.699997f;
            float y = m_liftUp ? Mathf.Lerp(floor, top, share) : Mathf.Lerp(top, floor, share);
            return new Vector3(x, y, z);
        }

        private void StepLift(Player player)
        {
            if (m_liftAt < 0.0) return;
            float progress;
            if (m_liftOut)
            {
                // A ride out is timed over all three legs together.
                float time = (float)(m_lived - m_liftAt);
                progress = Mathf.Clamp01(time / (LiftSeconds + RideBellySeconds + m_rideStairSeconds));
                if (m_liftPoint != null) m_liftPoint.localPosition = RideAt(time);
                // Out of his body the rider is shown again.
                if (RidingOutside && m_hidden.Count > 0) Hide(player, false);
            }
            else
            {
                // A plain ride is timed over LiftSeconds.
                progress = Mathf.Clamp01((float)((m_lived - m_liftAt) / LiftSeconds));
                if (m_liftPoint != null) m_liftPoint.localPosition = LiftAt(progress);
            }
            // Stood up mid-ride or arrived: the ride ends.
            if (player == null || !player.IsAttached() || progress >= 1f || m_inside == null) EndLift(player);
        }

        private void EndLift(Player player)
        {
            // Runs once per ride.
            if (m_liftAt < 0.0) return;
            m_liftAt = -1.0;
            Hide(player, false);
            bool wentToGround = m_liftOut;
            try
            {
                // In flight the helm keeps control; on the ground the ride's control ends here.
                if (m_inControl && !Flying)
                {
                    m_inControl = false;
                    if (player != null && player.GetDoodadController() == (IDoodadController)this)
                        player.StopDoodadControl();
                }
                if (player != null && player.IsAttached() && m_inside != null)
                {
                    player.AttachStop();
                    if (m_liftOut)
                    {
                        // On the ground just past his stair's foot.
                        Vector3 down = m_inside.transform.TransformPoint(new Vector3(0f, 0f, TitanRules.StairFootForward(m_stairPieces) + RideStepOff));
                        down.y = Ground(down) + 0.05f;
                        player.transform.position = down;
                        Log("the player rode down to the ground by his stair's foot");
                    }
                    else
                    {
                        Vector3 stand = m_liftUp
                            ? new Vector3(0f, 32.649998f, 4.9f)        // up in the room behind his eyes
                            : new Vector3(0f, 12.25f, 3.9f);           // down in his belly
                        player.transform.position = m_inside.transform.TransformPoint(stand);
                        // A ride to the stair's top turns the player to look out along his
                        // forward.
                        if (m_rideToStair)
                        {
                            player.SetLookDir(m_inside.transform.forward, 0f);
                            Log("the player rode down to the top of his stair");
                        }
                        else Log("the player is " + (m_liftUp ? "up in the room behind his eyes" : "down in his belly"));
                    }
                }
                // The camera goes back to the player's own.
                SetAttachCamera(player, null);
            }
            catch (Exception) { /* the player may have been removed meanwhile */ }
            m_liftOut = false;
            // Leaving him by either ride down restarts the wait before leaving.
            if (wentToGround || m_rideToStair) m_nobodyInside = 0.0;
            m_rideToStair = false;
        }

        /// <summary>The player is not drawn while they ride the lift. Switched once
        /// when a ride begins and once when it ends, never per frame.</summary>
        private void Hide(Player player, bool hide)
        {
            try
            {
                if (hide && player != null)
                {
                    // Only renderers that were on are switched off and remembered, so showing
                    // again leaves off any that were already off.
                    m_hidden.Clear();
                    foreach (Renderer r in player.GetComponentsInChildren<Renderer>())
                        if (r != null && r.enabled) { r.enabled = false; m_hidden.Add(r); }
                }
                else
                {
                    foreach (Renderer r in m_hidden) if (r != null) r.enabled = true;
                    m_hidden.Clear();
                }
            }
            catch (Exception) { m_hidden.Clear(); }
        }

        /// <summary>Hides or shows the renderers of his inside, once per change.</summary>
        private void HidePieces(bool hide)
        {
            // Nothing happens unless the wanted state changes.
            if (hide == m_piecesHidden || m_inside == null) return;
            m_piecesHidden = hide;
            try
            {
                if (hide)
                {
                    m_pieceRenderers.Clear();
                    // Inactive children are included.
                    foreach (Renderer r in m_inside.GetComponentsInChildren<Renderer>(true))
                        if (r != null && r.enabled) { r.enabled = false; m_pieceRenderers.Add(r); }
                }
                else
                {
                    foreach (Renderer r in m_pieceRenderers) if (r != null) r.enabled = true;
                    m_pieceRenderers.Clear();
                }
            }
            catch (Exception) { m_pieceRenderers.Clear(); }
        }

        /// <summary>Hides the seated player while he tips over, once per change.</summary>
        private void PoseHide(bool hide)
        {
            // Acts only on a change.
            if (hide == m_poseHidden) return;
            m_poseHidden = hide;
            Hide(Player.m_localPlayer, hide);
        }

        /// <summary>Ends everything to do with a ride or a flight.</summary>
        private void EndFlightParts()
        {
            try
            {
                // Poses shown, hold ended, ride ended and control released before the side shot,
                // camera and helm points are destroyed.
                PoseHide(false);
                HoldLanding(false);
                EndLift(Player.m_localPlayer);
                ReleaseHelm();
                if (m_side != null) { m_side.End(); m_side = null; }
                if (m_camPoint != null) { Destroy(m_camPoint.gameObject); m_camPoint = null; }
                if (m_helm != null) { Destroy(m_helm.gameObject); m_helm = null; }
            }
            catch (Exception) { /* the objects may already be gone */ }
        }

        private void Place(LandingSample sample)
        {
            // With forward 0 and up 1 his nose points up and he stands; with forward 1 he lies
            // along his heading.
            float fore = sample.NoseForward;
            float up = sample.NoseUp;
            Vector3 nose = m_heading * fore + Vector3.up * up;
            Vector3 down = Vector3.up * fore - m_heading * up;
            // The level position runs from m_from to the spot by the path fraction; the height
            // comes from the sample.
            Vector3 plumb = m_from + (m_spot - m_from) * sample.Fraction;
            plumb.y = sample.Height;
            // The sampled point is 26.225 m up his body, so his feet are that far back along the
            // nose.
            transform.SetPositionAndRotation(plumb - nose * 26.225f, Quaternion.LookRotation(-down, nose));
        }

        private void Apply(float belly, float ramp)
        {
            m_figure.Belly = belly;
            if (m_inside != null) m_inside.Ramp = ramp;
        }

        private void Count(Aboard where, float dt)
        {
            // The head room or the throne keeps the eye windows lit for EyesLinger seconds more.
            if (where == Aboard.HeadRoom || m_sitting) m_eyesUntil = m_lived + EyesLinger;
            m_figure.EyeWindows = m_lived < m_eyesUntil;
            // Anyone aboard or seated resets the wait before leaving; otherwise it grows.
            if (where != Aboard.No || m_sitting) { m_nobodyInside = 0.0; return; }
            m_nobodyInside += dt;
        }

        private Aboard Where(Player player)
        {
            if (player == null || m_inside == null || m_figure == null) return Aboard.No;
            // In his figure's own frame.
            Vector3 at = m_figure.transform.InverseTransformPoint(player.transform.position);
            Bounds bounds = m_inside.Inside;
            // The inside bounds grown by 1 m on every side.
            bounds.Expand(1f);
            // Above 31.6 m in his frame is the room behind his eyes.
            if (bounds.Contains(at)) return at.y < 31.599998f ? Aboard.Belly : Aboard.HeadRoom;

            // On the stair: over its width, between its top and its foot, near its surface.
            float ramp = m_inside.Ramp;
            // The stair's reach grows with the ramp: 4.4 m plus 2 m per section times the ramp
            // fraction, capped at the full foot, so 3 sections half out reach 7.4 m.
            float foot = Mathf.Min(TitanRules.StairFootForward(m_stairPieces), 4.4f + 2f * m_stairPieces * ramp);
            // Only with the ramp out, within StairHalfWidth across, between just behind its top
            // and half a metre past its foot, and within StairStanding of its surface.
            if (ramp > 0.01f && Mathf.Abs(at.x) < StairHalfWidth && at.z > 3.4f && at.z < foot + 0.5f && Mathf.Abs(at.y - StairSurface(at.z)) < StairStanding)
                return Aboard.Stair;
            return Aboard.No;
        }

        private float StairSurface(float z)
        {
            // A straight slope at RampRadians down from 12.2 m at z = 4.4 m, clamped to the
            // stair's length: z = 4.4 gives 12.2.
            float metres = Mathf.Clamp(z - 4.4f, 0f, TitanRules.StairFootForward(m_stairPieces) - 4.4f);
            return 12.2f - metres * Mathf.Tan((float)TitanRules.RampRadians);
        }

        /// <summary>Dry ground to put a player on: below him while he flies over
        /// land, otherwise just past his stair's foot and never below the water.</summary>
        private bool SafeGround(out Vector3 ground)
        {
            if (Flying)
            {
                // In flight, the ground right under his middle when it is at least half a metre
                // above sea level; 30 stands for the sea without a zone system.
                Vector3 at = new Vector3(m_middle.x, 0f, m_middle.z);
                float level = Ground(at);
                float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                if (FxLocal.IsFinite(level) && level >= sea + 0.5f)
                {
                    ground = new Vector3(at.x, level + 0.3f, at.z);
                    return true;
                }
            }
            // Otherwise a point SafeAhead past the stair's foot along his heading, raised to sea
            // level where the ground is lower, plus 0.3 m.
            Vector3 spot = m_spot + m_heading * (TitanRules.StairFootForward(m_stairPieces) + SafeAhead);
            float height = Ground(spot);
            ground = new Vector3(spot.x, Mathf.Max(height, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : height) + 0.3f, spot.z);
            return FxLocal.IsFinite(ground);
        }

        private void Note(Aboard where)
        {
            // Each place is logged the first time only.
            if (where == Aboard.Stair && !m_wasOnStair) { m_wasOnStair = true; Log("the player is on his stair"); }
            else if (where == Aboard.Belly && !m_wasInBelly) { m_wasInBelly = true; Log("the player is inside him"); }
            else if (where == Aboard.HeadRoom && !m_wasInHeadRoom) { m_wasInHeadRoom = true; Log("the player is in the room behind his eyes"); }
        }

        /// <summary>Counts frame times for the summary logged when he is gone.</summary>
        private void CountFrame(bool aboard)
        {
            float dt = Time.unscaledDeltaTime;
            // Zero, negative, NaN or over-5-s frame times are skipped, so pauses do not weigh in
            // the average.
            if (!(dt > 0f) || dt > 5f) return;
            m_frames++; m_frameTime += dt; m_slowest = Mathf.Max(m_slowest, dt);
            if (aboard) { m_framesAboard++; m_frameTimeAboard += dt; m_slowestAboard = Mathf.Max(m_slowestAboard, dt); }
        }

        private string FrameNote()
        {
            if (m_frames == 0) return "no frames counted";
            // The average rate is frames counted over summed frame time.
            string all = F((float)(m_frames / m_frameTime)) + " frames a second on average over " + F((float)m_lived) +
                         " s (the slowest " + F(m_slowest * 1000f) + " ms)";
            return m_framesAboard > 0 ? all + "; with the player aboard " + F((float)(m_framesAboard / m_frameTimeAboard)) +
                                        " (the slowest " + F(m_slowestAboard * 1000f) + " ms) over " + F((float)m_frameTimeAboard) + " s" : all;
        }

        private void DrivePlume(float throttle, FlightPhase phase, float speed)
        {
            // Without a flame nothing is driven.
            if (m_plume == null) return;
            try { m_plume.Drive(throttle, phase, speed); }
            catch (Exception exception)
            {
                // A flame that can no longer be driven is put out.
                Log("his flame failed and was put out (" + exception.GetType().Name + ": " + exception.Message + ")");
                ReleasePlume();
            }
        }

        private void ReleasePlume()
        {
            // The flame is released at most once, then dropped.
            if (m_plume == null) return;
            try { m_plume.Release(); }
            catch (Exception) { }
            m_plume = null;
        }

        private void Enter(State state)
        {
            // Callers that resume part way set m_elapsed again after this.
            m_state = state;
            m_elapsed = 0.0;
        }

        private float WaitSetting { get { return Settings.TitanWait != null ? Settings.TitanWait.Value : TitanRules.DefaultWaitMinutes; } }

        /// <summary>The handle on his belly opens and shuts him.</summary>
        internal void UseBelly(Player player)
        {
            // Without an inside the belly handle only says so.
            if (player == null || m_inside == null) { Tell(player, "He cannot be boarded."); return; }
            if (m_state == State.Standing)
            {
                // Standing shut, a click starts an open request for StepStanding; a request
                // already running is left alone.
                if (m_wantOpen < 0f) { m_wantOpen = 0f; m_nobodyInside = 0.0; }
            }
            else if (m_state == State.Open)
            {
                Aboard where = Where(player);
                // He is not shut with the player aboard.
                if (where != Aboard.No) { Tell(player, where == Aboard.Stair ? "Step off his stair first." : "Get out of him first."); return; }
                // A close from the handle is not a leave.
                m_leaveAfterClosing = false;
                m_nobodyInside = 0.0;
                Enter(State.Closing);
                TitanFx.Grind(BellyPoint(), false);
                Log("closing");
            }
        }

        private Vector3 BellyPoint()
        {
            return m_figure.transform.TransformPoint(new Vector3(0f, 11.4f, 4.4f));
        }

        /// <summary>His roar after landing, with his mouth open for a moment.</summary>
        private void StepVoice()
        {
            if (m_roarAt >= 0.0 && m_lived >= m_roarAt)
            {
                m_roarAt = -1.0;
                // A roar due while leaving is dropped without a sound.
                if (m_state != State.Leaving) { TitanFx.Roar(m_figure.Head); m_figure.Mouth = 1f; m_mouthShutAt = m_lived + MouthOpenSeconds; }
            }
            // The mouth shuts MouthOpenSeconds after the roar.
            if (m_mouthShutAt >= 0.0 && m_lived >= m_mouthShutAt) { m_mouthShutAt = -1.0; m_figure.Mouth = 0f; }
        }

        /// <summary>The throne: a player sits and is asked whether to go.</summary>
        internal void UseSeat(Player player)
        {
            // Only on an open Titan with an empty throne.
            if (player == null || m_inside == null || m_inside.Seat == null || m_state != State.Open || m_sitting) return;
            // Attached with the inside's seat animation, half a metre up.
            player.AttachStart(m_inside.Seat, m_inside.gameObject, false, false, false, m_inside.SeatAnimation, new Vector3(0f, 0.5f, 0f), null);
            m_sitting = true;
            // The question is asked afresh after each sitting.
            m_asked = false;
            m_satAt = Time.time;
            Log("sat on his throne");
        }

        /// <summary>Asks the seated player whether to blast off; without a popup he just goes.</summary>
        private void Ask()
        {
            try
            {
                // Without a popup system he launches at once.
                if (!UnifiedPopup.IsAvailable()) { BeginLaunch(Player.m_localPlayer); return; }
                m_popup = true;
                // Yes and No are the popup's answers.
                UnifiedPopup.Push(new YesNoPopup("Troll Titan", "Ready to blast off?", Yes, No, false, false));
            }
            catch (Exception exception) { m_popup = false; Log("the question could not be asked (" + exception.GetType().Name + ": " + exception.Message + ")"); }
        }

        private void Yes()
        {
            ClosePopup();
            // They may have got up while it was asked.
            Player player = Player.m_localPlayer;
            // The launch needs him still open and the player still attached.
            if (m_state != State.Open || !m_sitting || player == null || !player.IsAttached())
            { Log("ready to blast off: yes, but the player is no longer on his throne"); return; }
            BeginLaunch(player);
        }

        private void No()
        {
            ClosePopup();
            Log("ready to blast off: no");
        }

        private void ClosePopup()
        {
            // Only a popup this Titan pushed is popped.
            if (!m_popup) return;
            m_popup = false;
            try { if (UnifiedPopup.IsAvailable()) UnifiedPopup.Pop(); } catch (Exception) { }
        }

        internal string HoverBelly()
        {
            if (m_inside == null) return "Troll Titan";
            // Open is offered only with no open request running; Close only to a player who is not
            // aboard.
            if (m_state == State.Standing && m_wantOpen < 0f)
                return "Troll Titan\n[<color=yellow><b>$KEY_Use</b></color>] Open";
            if (m_state == State.Open && Where(Player.m_localPlayer) == Aboard.No)
                return "Troll Titan\n[<color=yellow><b>$KEY_Use</b></color>] Close";
            return "Troll Titan";
        }

        internal string HoverSeat()
        {
            return m_state == State.Open && !m_sitting
                ? "Throne\n[<color=yellow><b>$KEY_Use</b></color>] Sit"
                : "Throne";
        }

        /// <summary>Asked for from anywhere that ends him; he shuts first if he is open.</summary>
        internal void BeginLeave(string why)
        {
            // A leave already under way or queued is not begun twice.
            if (m_state == State.Leaving || (m_state == State.Closing && m_leaveAfterClosing)) return;
            Log("leaving: " + why);
            ClosePopup();
            StandUp();
            // Arriving, he leaves from where he is in the air, in his present pose.
            if (m_state == State.Arriving) { StartLeaving(transform.position, m_figure != null ? m_figure.Stand : 0f); return; }
            if (m_state == State.Standing) { StartLeaving(m_spot, 1f); return; }   // shut already: straight up
            if (m_state == State.Closing) { m_leaveAfterClosing = true; return; }  // already shutting
            // In any other state he shuts first and leaves once shut.
            m_leaveAfterClosing = true;
            bool wasOpening = m_state == State.Opening;
            double left = wasOpening ? Math.Max(0.0, TitanRules.OpenSeconds - m_elapsed) : 0.0;
            Enter(State.Closing);
            m_elapsed = left;   // from where the belly was, not from 0
            // An opening that is reversed plays no second grind.
            if (!wasOpening) TitanFx.Grind(BellyPoint(), false);
        }

        private void StandUp()
        {
            // Does nothing unless seated.
            if (!m_sitting) return;
            m_sitting = false;
            Player player = Player.m_localPlayer;
            if (player != null && player.IsAttached()) player.AttachStop();
        }

        /// <summary>Gone: runs once and destroys him.</summary>
        private void Remove(string why)
        {
            // Runs only once.
            if (m_removed) return;
            m_removed = true;
            ClosePopup();
            EndFlightParts();
            StandUp();
            ReleasePlume();
            if (s_current == this) s_current = null;
            Log("gone: " + why + "; " + FrameNote());
            // Destroy leads to OnDestroy, which takes him out of s_live.
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Also runs when he is destroyed without Remove.
            ClosePopup();
            EndFlightParts();
            m_plume = null;   // it goes with him
            // Logged only when Remove did not run.
            if (!m_removed)
            {
                m_removed = true;
                Log("gone: the world closed; " + FrameNote());
            }
            // Only here does he leave s_live.
            s_live.Remove(this);
            if (s_current == this) s_current = null;
        }

        private static void Tell(Player player, string text)
        {
            // A centre message; nothing without a player, a HUD or text.
            if (player != null && MessageHud.instance != null && !string.IsNullOrEmpty(text))
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }

        private static void Log(string line)
        {
            WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Titan] " + line);
        }

        private static string F(float value)
        {
            // At most one decimal in invariant culture: 12.0 prints "12" and 12.34 prints "12.3".
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 v)
        {
            // One decimal each, invariant culture.
            return FormattableString.Invariant($"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})");
        }

        private static TrollTitan s_current;
        private static bool s_patched;
        /// <summary>
        /// Cached lookup of the player's camera field, filled on first use.
        /// </summary>
        private static FieldInfo s_attachCamera;
        private static bool s_attachCameraTried;

        /// <summary>
        /// Starts at Arriving, the enum's 0.
        /// </summary>
        private State m_state;
        private double m_elapsed;
        /// <summary>
        /// Seconds with nobody aboard or seated, compared with WaitSetting by TitanRules.Leaves.
        /// </summary>
        private double m_nobodyInside;
        private bool m_leaveAfterClosing;
        private TitanFigure m_figure;
        private TitanInside m_inside;
        private Plume m_plume;
        private LandingPath m_path;
        private Vector3 m_spot;
        private Vector3 m_heading;
        private Vector3 m_from;
        private long m_summoner;
        private bool m_sitting;
        private bool m_asked;
        private bool m_popup;
        private bool m_poseHidden;
        private float m_satAt;
        private Vector3 m_leaveFrom;
        private bool m_logoutNoted;
        private bool m_wasOnStair;
        private bool m_wasInBelly;
        private bool m_wasInHeadRoom;
        private double m_lived;
        private int m_frames;
        private int m_framesAboard;
        private double m_frameTime;
        private double m_frameTimeAboard;
        private float m_slowest;
        private float m_slowestAboard;
        /// <summary>
        /// Set when a step throws with a player aboard; he then only waits for them to get off.
        /// </summary>
        private bool m_broken;
        private bool m_removed;
        /// <summary>
        /// True once the touchdown burn has had its first frame.
        /// </summary>
        private bool m_relit;
        private bool m_warned;
        /// <summary>
        /// The m_lived at which the next put-down may be tried while leaving.
        /// </summary>
        private double m_nextPutDown;
        private bool m_putDownFailed;
        private double m_eyesUntil;
        private bool m_launchAfterClosing;
        /// <summary>
        /// Passed with every shot fired from this Titan.
        /// </summary>
        private long m_cluster;
        private Transform m_camPoint;
        private Transform m_helm;
        private bool m_inControl;
        private TitanView m_view;
        private Weapon m_weapon;
        /// <summary>
        /// Metres a second along his yaw; negative is backward.
        /// </summary>
        private float m_speed;
        private float m_throttle;
        private float m_rudder;
        private float m_bank;
        private float m_yaw;
        private float m_handSpin;
        private float m_camDistance;
        private float m_climbRise;
        private float m_tip;
        private bool m_run;
        private bool m_walk;
        private bool m_cameraWarned;
        /// <summary>
        /// His flying middle, 15 m up his body from his feet.
        /// </summary>
        private Vector3 m_middle;
        private Vector3 m_climbFrom;
        private LandingPath m_landPath;
        private Vector3 m_landFrom;
        private Vector3 m_landTravel;
        private float m_landYawFrom;
        private float m_rideStairSeconds;
        /// <summary>
        /// The FarZones hold around the landing pick; 0 when none.
        /// </summary>
        private long m_landHold;
        private bool m_rideOutPending;
        private bool m_liftOut;
        private bool m_rideToStair;
        private double m_nextPuff;
        private double m_nextGun;
        private double m_gunToldUntil;
        private int m_shots;
        private bool m_mapForLanding;
        private Vector3 m_landSpot;
        private Vector3 m_landFacing;
        private Vector3 m_landPick;
        private float m_landWait;
        private int m_landPieces;
        private TitanSideShot m_side;
        private GUIStyle m_hudStyle;
        private GUIStyle m_bandStyle;
        private Transform m_liftPoint;
        private bool m_liftUp;
        private bool m_piecesHidden;

        /// <summary>How many stair sections he was given.</summary>
        private int m_stairPieces = TitanRules.RampPieces;
        private float m_standAtLeave = 1f;
        private Quaternion m_leaveRot = Quaternion.identity;
        /// <summary>
        /// Below 0 when no open request runs.
        /// </summary>
        private float m_wantOpen = -1f;
        /// <summary>
        /// −1 means none pending for the roar, the mouth and the auto-open.
        /// </summary>
        private double m_roarAt = -1d;
        private double m_mouthShutAt = -1d;
        private double m_autoOpenAt = -1d;
        private float m_downFov = DownFov;
        /// <summary>
        /// NaN until BeginOrbit sets them.
        /// </summary>
        private float m_held = float.NaN;
        private float m_heldSetting = float.NaN;
        private readonly MapAim m_map = new MapAim();
        /// <summary>
        /// −1 means no base and nothing written.
        /// </summary>
        private float m_fogBase = -1f;
        private float m_fogWritten = -1f;
        /// <summary>
        /// The m_lived at which the current ride began; −1 when no ride runs.
        /// </summary>
        private double m_liftAt = -1d;
        private readonly List<Renderer> m_hidden = new List<Renderer>();
        private readonly List<Renderer> m_pieceRenderers = new List<Renderer>();

        /// <summary>
        /// With FeetZ, twelve pairs: columns at ±4.5 and ±6.9 m across and rows at 0.3, 3.3 and 6.3
        /// m ahead.
        /// </summary>
        private static readonly float[] FeetX = { -6.9f, -6.9f, -6.9f, -4.5f, -4.5f, -4.5f, 4.5f, 4.5f, 4.5f, 6.9f, 6.9f, 6.9f };
        private static readonly float[] FeetZ = { 0.3f, 3.3f, 6.3f, 0.3f, 3.3f, 6.3f, 0.3f, 3.3f, 6.3f, 0.3f, 3.3f, 6.3f };
        /// <summary>
        /// Layers whose colliders InTheWay tests.
        /// </summary>
        private static readonly string[] SolidLayers = { "Default", "static_solid", "piece", "viewblock", "vehicle" };
        /// <summary>
        /// Every Titan from a successful build until OnDestroy.
        /// </summary>
        private static readonly List<TrollTitan> s_live = new List<TrollTitan>();

        /// <summary>Why spots were refused, counted by reason with up to three names each.</summary>
        private sealed class Reasons
        {
            /// <summary>
            /// Reasons in the order first seen, so the report keeps that order.
            /// </summary>
            private readonly List<string> m_order = new List<string>();
            private readonly Dictionary<string, int> m_count = new Dictionary<string, int>();
            private readonly Dictionary<string, List<string>> m_named = new Dictionary<string, List<string>>();

            internal int Count { get { return m_order.Count; } }

            internal void Add(string reason, string named = null)
            {
                if (!m_count.ContainsKey(reason))
                {
                    m_order.Add(reason);
                    m_count[reason] = 0;
                    m_named[reason] = new List<string>();
                }
                m_count[reason]++;
                List<string> names = m_named[reason];
                // At most three distinct names per reason.
                if (named != null && names.Count < 3 && !names.Contains(named)) names.Add(named);
            }

            public override string ToString()
            {
                List<string> parts = new List<string>();
                foreach (string reason in m_order)
                {
                    List<string> names = m_named[reason];
                    // Four "in the way" refusals naming A, B, C and D give "4 in the way (A, B, C,
                    // ...)".
                    parts.Add(m_count[reason] + " " + reason +
                              (names.Count > 0 ? " (" + string.Join(", ", names.ToArray()) + (m_count[reason] > names.Count ? ", ..." : "") + ")" : ""));
                }
                // Reasons are joined with semicolons.
                return string.Join("; ", parts.ToArray());
            }
        }

        /// <summary>
        /// Where Where finds the player: off him, on his stair, in his belly or in the room behind
        /// his eyes.
        /// </summary>
        private enum Aboard
        {
            No = 0,
            Stair = 1,
            Belly = 2,
            HeadRoom = 3,
        }

        /// <summary>
        /// A fitting spot kept for the blocking check, with its cost and search order.
        /// </summary>
        private struct Candidate
        {
            public Vector3 Middle;
            public Vector3 Face;
            public float Sink;
            public float Turn;
            public float Distance;
            public float Cost;
            public int Pieces;
            public int Order;
        }

        /// <summary>
        /// The numeric order matters: Flying tests m_state &gt;= Shudder, so every flying state
        /// comes after Leaving.
        /// </summary>
        private enum State
        {
            Arriving = 0,
            Standing = 1,
            Opening = 2,
            Open = 3,
            Closing = 4,
            Leaving = 5,
            Shudder = 6,
            Climb = 7,
            Orbit = 8,
            Transfer = 9,
            Descent = 10,
        }

        /// <summary>
        /// The mode key cycles through these in this order.
        /// </summary>
        private enum Weapon
        {
            Map = 0,
            Gun = 1,
            Beam = 2,
        }
    }
}
