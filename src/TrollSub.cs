/*
 * Summons a troll figure out of open water when the player shouts, then runs it every frame as a
 * small state machine: it emerges, swims toward the player, floats, takes a rider through a neck
 * hatch, carries him while he drives, lets him hop off, and finally dives and destroys itself.
 * TryBegin checks the conditions, finds a spot with FindSea, builds the figure and its parts with
 * Build, and records the one live instance in s_current. Update calls Step, which moves and tilts
 * the hull and then runs the per-frame steps for surface splashes, bubbles, the rider, the
 * hatches, the camera, map aiming, launching and the alone timer, in that order. A Harmony prefix
 * on Player.StopDoodadControl sends the game's stop requests to LetGo, so a rider leaves only
 * through the hop-off sequence. Map clicks queue targets in parallel lists that StepLaunch fires
 * one by one through RocketLauncher.FireFromSub, and each troll's map pin is kept until its
 * landing time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    ///     The troll submarine: the player shouts near open water and a troll surfaces there,
    ///     with a hatch behind his neck and one at his butt. The player boards, drives him on
    ///     the move keys, dives and surfaces, and fires trolls from his butt at points clicked
    ///     on the map. He goes back under when nobody comes near him.
    /// </summary>
    public sealed class TrollSub : MonoBehaviour, IDoodadController
    {
        private const string ObjectName = "WMD_TrollSub";
        private const float BobHeight = 0.25f;
        private const float RollDegrees = 1.2f;
        private const float LidOpens = 115f;
        private const string SitAnimation = "attach_chair";
        /// <summary>
        /// Seconds between two "scrapes the bottom" messages, so a rider held against a shoal is
        /// not told every frame.
        /// </summary>
        private const float GroundedSaid = 4f;
        /// <summary>
        /// Rate of the exponential smoothing of m_rest in Step; at 60 frames a second each frame
        /// closes about 1 - exp(-3/60), roughly 5%, of the gap to the wanted rest height.
        /// </summary>
        private const float Settle = 3f;
        /// <summary>
        /// Divisor for the size scale: every "three" below is m_size / SizedAt, so at size 3 the
        /// factor is 1 and the hard-coded part dimensions are in metres; at size 6 they all double.
        /// </summary>
        private const float SizedAt = 3f;
        /// <summary>
        /// The one live submarine. TryBegin sends an older one diving before it replaces it, Holds
        /// reads it, and Dive and OnDestroy clear it only when it still points at that instance.
        /// </summary>
        private static TrollSub s_current;
        /// <summary>
        /// Reflection handles into Minimap, resolved once by MapBound and used by ScreenToWorld,
        /// ClearMapDrag and ForgetMapClick; each may be null, and the callers then skip that part.
        /// </summary>
        private static MethodInfo s_screenToWorld;
        private static FieldInfo s_leftDownTime;
        private static FieldInfo s_dragView;
        private static FieldInfo s_leftClickTime;
        /// <summary>
        /// Set on the first MapBound call, so a failed lookup is not retried every frame.
        /// </summary>
        private static bool s_screenToWorldTried;
        /// <summary>
        /// Player's pitch field, kept only when it exists and is a float (Install); LookOf drops it
        /// for good on the first read that throws.
        /// </summary>
        private static FieldInfo s_lookPitch;
        private static bool s_patched;
        /// <summary>
        /// Static so the zoom carries over from one submarine to the next. NaN means not yet set;
        /// s_camSetting remembers which configured distance the zoom was reset from, so changing
        /// that setting resets the zoom.
        /// </summary>
        private static float s_camDistance = float.NaN;
        private static float s_camSetting = float.NaN;
        /// <summary>
        /// Pairs of prefab name and child path; BuildBubbles takes the first pair whose child
        /// carries a ParticleSystem.
        /// </summary>
        private static readonly string[][] BubbleSources =
        {
            new[] { "piece_bathtub", "_Enabled/bubbles" },
            new[] { "piece_cauldron", "HaveFire/bubbles" },
        };
        private float m_size = SubRules.DefaultSize;
        private string m_built = "";
        /// <summary>
        /// Rider renderers switched off by HideRider. A non-empty list means the rider is already
        /// hidden, and ShowRider re-enables exactly these and empties it.
        /// </summary>
        private readonly List<Renderer> m_hidden = new List<Renderer>();
        /// <summary>
        /// Time the next queued troll leaves his butt; negative while no launch is pending. LetGo
        /// also refuses a climb-out while this is set.
        /// </summary>
        private float m_fireAt = -1f;
        /// <summary>
        /// Time the butt hatch may close after the last launch; negative when none is due.
        /// </summary>
        private float m_buttCloseAt = -1f;
        /// <summary>
        /// While Time.time is below this, driving and diving input are ignored and his speed is
        /// held at zero; StepLaunch and FireNext push it forward.
        /// </summary>
        private float m_lockedUntil = -1f;
        /// <summary>
        /// Starts far in the past so the first scrape message shows at once.
        /// </summary>
        private float m_groundedSaid = -100f;
        /// <summary>
        /// When he was first seen waiting unridden more than 150 m from the player; negative while
        /// that is not the case.
        /// </summary>
        private float m_aloneSince = -1f;
        private float m_puffWait = 1f;
        /// <summary>
        /// m_lined, m_linedRide and m_linedPins are parallel: index i is the same queued troll in
        /// all three. LineUp adds to all three together, and FireNext and CancelLined remove from
        /// all three together.
        /// </summary>
        private readonly List<Vector3> m_lined = new List<Vector3>();
        private readonly List<bool> m_linedRide = new List<bool>();
        private readonly List<Minimap.PinData> m_linedPins = new List<Minimap.PinData>();
        /// <summary>
        /// m_landings and m_flyingPins are parallel too: the local Time.time at which each fired
        /// troll lands, and its map pin, removed together by Landed.
        /// </summary>
        private readonly List<float> m_landings = new List<float>();
        private readonly List<Minimap.PinData> m_flyingPins = new List<Minimap.PinData>();
        private float m_nextLaunchAt = -1f;
        private string m_headNote = "";
        private string m_bubbleNote = "";
        private float m_lastBlub = -100f;
        private UnityEngine.ParticleSystem m_bubbles;
        /// <summary>
        /// Fractional bubbles carried from frame to frame, so a low rate still emits one now and
        /// then instead of never.
        /// </summary>
        private float m_bubbleOwed;
        private int m_bubbleCount;
        private int m_blubs;
        /// <summary>
        /// m_faceUnder and m_backUnder remember which side of the water his eyes and neck hatch
        /// were on, so StepSurface splashes only on a crossing; m_surfaceKnown marks that they have
        /// been measured once.
        /// </summary>
        private bool m_surfaceKnown;
        private bool m_faceUnder;
        private bool m_backUnder;


        /// <summary>
        /// The bobbing, rolling child that carries the figure and every part; the root transform
        /// holds only his position on the water and his heading.
        /// </summary>
        private Transform m_hull;
        private GameObject m_holder;
        private Transform m_lidHinge;
        private Transform m_buttLeft;
        private Transform m_buttRight;
        private Transform m_seat;
        private Transform m_camera;
        /// <summary>
        /// Hull-local points: neck hatch top, butt hatch top, seat, eyes and top of the head. Build
        /// and StandHead set them and the steps turn them into world points through m_hull.
        /// </summary>
        private Vector3 m_neckTop;
        private Vector3 m_buttTop;
        private Vector3 m_seatAt;
        private Vector3 m_faceAt;
        private Vector3 m_headTopAt;
        private float m_hatchRadius;
        /// <summary>
        /// Hull-local rider places: m_outAt just under the neck top (sat out of the hatch),
        /// m_insideAt 2 m below it (ducked inside).
        /// </summary>
        private Vector3 m_outAt;
        private Vector3 m_insideAt;
        private Material m_iron;
        private Material m_dark;
        private Material m_fartMaterial;
        private GameObject m_handle;
        private UnityEngine.ParticleSystem m_farts;
        /// <summary>
        /// Current phase and the Time.time it began; every phase timer counts from m_phaseAt.
        /// </summary>
        private Phase m_phase;
        private float m_phaseAt;
        private float m_madeAt;
        /// <summary>
        /// m_level is the smoothed water height under him and m_rest the smoothed height of the
        /// hull above it; the two flags make the first frame take the measured values directly
        /// rather than easing toward them from zero.
        /// </summary>
        private float m_level;
        private float m_rest;
        private bool m_levelSet;
        private bool m_restSet;
        private bool m_broken;
        private bool m_gone;
        private float m_speed;
        private float m_throttle;
        private float m_rudder;
        private float m_sink;
        private bool m_turbo;
        private Player m_rider;
        private bool m_releasing;
        private Vector3 m_hopFrom;
        private Vector3 m_camFrom;
        private Quaternion m_camFromTurn;
        private bool m_camSet;
        /// <summary>
        /// How far the seated rider is out of the hatch: 0 inside, 1 sat up out of it.
        /// </summary>
        private float m_out;
        private bool m_goingIn;
        private bool m_diveHeld;
        /// <summary>
        /// Open fractions of the hatches, 0 shut to 1 open, and the fractions StepHatches moves
        /// them toward.
        /// </summary>
        private float m_neckOpen;
        private float m_neckWanted;
        private float m_buttOpen;
        private float m_buttWanted;
        /// <summary>
        /// True only while the large map is open because StepAim opened it, so CloseMap switches
        /// back just a map that this code opened.
        /// </summary>
        private bool m_mapOurs;
        private bool m_clickArmed;
        private Vector3 m_clickFrom;
        /// <summary>
        /// Largest mouse travel, in pixels at a 1080-pixel-high screen, between press and release
        /// that still counts as a click; StepAim scales it to the actual screen height.
        /// </summary>
        internal const float ClickSlack = 12f;
        private bool m_aimValid;
        private Vector3 m_aim;
        private GUIStyle m_labelStyle;
        private float m_lastPuff;
        private int m_puffs;
        private int m_launches;
        /// <summary>
        /// Id of the volley in progress; 0 means no volley, which is why FireNext never hands out
        /// 0.
        /// </summary>
        private long m_volley;
        private int m_volleyShots;
        private static readonly System.Random s_volleyIds = new System.Random();

        /// <summary>
        /// Emerging and Diving are timed rises and sinks; Approaching swims toward the player;
        /// Floating waits; Boarding, Seated and Leaving hold a rider.
        /// </summary>
        private enum Phase
        {
            Emerging,
            Approaching,
            Floating,
            Boarding,
            Seated,
            Leaving,
            Diving,
        }

        /// <summary>Whether the player is held in the current troll submarine.</summary>
        internal static bool Holds(Player player)
        {
            // True only for the rider of the live submarine while he is boarding, seated or
            // leaving; Install hands this test to Blast.Sheltered.
            TrollSub sub = s_current;
            return sub != null && player != null && ReferenceEquals(sub.m_rider, player)
                && (sub.m_phase == Phase.Boarding || sub.m_phase == Phase.Seated
                    || sub.m_phase == Phase.Leaving);
        }

        /// <summary>The handle's expected stand rises with the troll</summary>
        internal float HoverReach => 3f * m_size / SizedAt;

        /// <summary>
        ///     Patches Player.StopDoodadControl so that a player in him is let go only when he
        ///     asks, and reads the fields the map and camera need.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // The patch goes on once per game session; later calls do nothing.
            if (s_patched)
            {
                return;
            }
            // Set before the try, so a setup that throws is not attempted again.
            s_patched = true;
            try
            {
                // The parameterless overload, public or not; if the game has no such method the
                // submarine still works, but the game's own stop is not filtered.
                MethodInfo stopDoodad = typeof(Player).GetMethod("StopDoodadControl",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    Type.EmptyTypes, null);
                if (stopDoodad == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Sub] Player.StopDoodadControl() was not found: a player in "
                              + "the troll submarine may be let go when they attack.");
                }
                else
                {
                    // Harmony skips the original method when a prefix returns false, so
                    // BeforeStopDoodadControl decides whether the game's stop goes ahead.
                    harmony.Patch(stopDoodad, prefix: new HarmonyMethod(
                        typeof(TrollSub).GetMethod(nameof(BeforeStopDoodadControl),
                            BindingFlags.Static | BindingFlags.NonPublic)));
                }
                // Gives Blast this class's Holds as its test of whether a player is held in the
                // submarine.
                Blast.Sheltered = Holds;
                FieldInfo lookPitch = typeof(Player).GetField("m_lookPitch",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                // Kept only when it is a float, since LookOf reads it as one.
                s_lookPitch = lookPitch != null && lookPitch.FieldType == typeof(float) ? lookPitch : null;
                // The log line also calls MapBound, so the Minimap reflection is resolved here, at
                // install time, rather than on the first aim.
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] ready: the third shout brings the troll submarine "
                          + "(1 patch: a prefix on Player.StopDoodadControl"
                          + ", so that he is let go only when his player asks)"
                          + (MapBound() ? "; the map's point under the mouse can be read"
                                        : "; the map's point under the mouse can NOT be read: firing "
                                          + "from him will not work")
                          + (s_lookPitch != null
                              ? "; his camera follows the player's own look"
                              : "; Player.m_lookPitch was not found: his camera takes "
                                + "the pitch from the player's eye"));
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Sub] could not be set up fully: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Prefix shared by the submarine and the other troll controllers: the first controller
        /// type that matches decides through its own LetGo. No match, a null player or any
        /// exception returns true, so the game's stop runs unchanged.
        /// </summary>
        private static bool BeforeStopDoodadControl(Player __instance)
        {
            try
            {
                // The extra "!= null" uses Unity's overloaded comparison, which is false for a
                // destroyed component that the type pattern alone would still match.
                if (__instance != null && __instance.GetDoodadController() is TrollSub sub && sub != null)
                {
                    return sub.LetGo(__instance);
                }

                if (__instance != null && __instance.GetDoodadController() is TrollRide ride && ride != null)
                {
                    return ride.LetGo(__instance);
                }

                if (__instance != null && __instance.GetDoodadController() is TrollTitan titan && titan != null)
                {
                    return titan.LetGo(__instance);
                }
            }
            catch (Exception)
            {
                // Never in the way of the game
            }
            return true;
        }

        // ----- the map bound: reading a map point off the cursor ---------------------

        private static bool MapBound()
        {
            // Resolved once: after the first call the handles stay as they were found, including
            // null.
            if (!s_screenToWorldTried)
            {
                s_screenToWorldTried = true;
                try
                {
                    s_screenToWorld = typeof(Minimap).GetMethod("ScreenToWorldPoint",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                        new[] { typeof(Vector3) }, null);
                    s_leftDownTime = typeof(Minimap).GetField("m_leftDownTime",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    s_dragView = typeof(Minimap).GetField("m_dragView",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    s_leftClickTime = typeof(Minimap).GetField("m_leftClickTime",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch (Exception)
                {
                    // Only the method handle is cleared on failure; whichever fields were already
                    // found stay usable for ClearMapDrag and ForgetMapClick.
                    s_screenToWorld = null;
                }
            }
            return s_screenToWorld != null;
        }

        // ----- finding water --------------------------------------------------------

        /// <summary>
        ///     Shout answered: looks for water and lifts him out of it. Never throws.
        /// </summary>
        internal static bool TryBegin(Player player, bool shouted, string source, out string message)
        {
            // Default reply for the null-player case; every other path sets its own message.
            message = "There is no player to answer.";
            GameObject made = null;
            try
            {
                if (player == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] not answered (" + source + "): no local player.");
                    return false;
                }
                // The configured size goes through SubRules.Size before use, and the default
                // stands in when the setting is not bound.
                float size = SubRules.Size(Settings.SubSize != null ? Settings.SubSize.Value : SubRules.DefaultSize);
                // First pass of the facts with the sea not yet looked for (the last two arguments
                // false), so SubRules decides from the cheap conditions first.
                SubFacts facts = new SubFacts(Settings.SubEnabled == null || Settings.SubEnabled.Value, shouted,
                    ZNet.instance != null && ZNetScene.instance != null && ZoneSystem.instance != null,
                    player.InInterior(), false, false);
                // Only a summoning that clears the other conditions looks for the sea
                Vector3 spot = Vector3.zero;
                Vector3 heading = Vector3.forward;
                string found = "not looked for";
                // Only when SubRules.AsksForSea says so is FindSea run; the facts are then rebuilt
                // with the sea looked for and the search's result.
                if (SubRules.AsksForSea(facts))
                {
                    facts = new SubFacts(facts.Enabled, facts.Shouted, facts.WorldRunning, facts.Indoors, true,
                        FindSea(player, size, out spot, out heading, out found));
                }
                // A refusal stops here with the player told; None goes on to build him.
                SubRefusal refusal = SubRules.Decide(facts);
                message = SubRules.Message(refusal);
                if (refusal != SubRefusal.None)
                {
                    Tell(player, message);
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] not answered (" + source + ", " + SubRules.Tag(refusal)
                              + "): enabled=" + facts.Enabled + " shouted=" + facts.Shouted
                              + " indoors=" + facts.Indoors + " sea=" + found);
                    return false;
                }

                // The old one goes under first
                if (s_current != null)
                {
                    // The old submarine goes into its own dive before the new one is made, and
                    // Dive clears s_current when it still points at it.
                    s_current.Dive("he was cursed up again");
                }

                // The root stands at the water surface on the spot found, facing along the heading
                // that fitted his length.
                made = new GameObject(ObjectName);
                made.transform.SetPositionAndRotation(spot, Quaternion.LookRotation(heading, Vector3.up));
                TrollSub sub = made.AddComponent<TrollSub>();
                // m_madeAt is the time base of his bob and roll in Step.
                sub.m_madeAt = Time.time;
                sub.m_size = size;
                // A failed Build destroys the half-made object, and s_current has not been touched
                // yet.
                if (!sub.Build(out string problem))
                {
                    Destroy(made);
                    message = "The deep stirs, but nothing comes up.";
                    Tell(player, message);
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Sub] answered (" + source + ") but he could not be made: " + problem);
                    return false;
                }
                // Registered only after a successful Build, so Holds never sees a half-made
                // submarine.
                s_current = sub;
                // Emerging: Step then raises and levels him over SubRules.EmergeSeconds before he
                // starts approaching.
                sub.SetPhase(Phase.Emerging);
                WaterFx.Deep(spot, 2f);
                Tell(player, message);
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Sub] answered ({source}): he comes up at ")
                          + Text($"{RocketLauncher.Show(spot)}, {Flat(spot - player.transform.position):0} m from the player, heading ")
                          + Text($"{Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg:0} deg; {found}; {sub.m_built}"));
                return true;
            }
            catch (Exception e)
            {
                // Whatever failed, the half-made object is not left in the scene.
                if (made != null)
                {
                    Destroy(made);
                }
                message = "The deep stirs, but nothing comes up.";
                WeaponsOfMassDestructionPlugin.Log.LogError("[Sub] failed: " + e);
                return false;
            }
        }

        /// <summary>
        ///     The water to come up into (SubRules): candidate spots out from the player's look,
        ///     and the first one deep enough with room for him along a heading.
        /// </summary>
        private static bool FindSea(Player player, float size, out Vector3 spot, out Vector3 heading,
            out string note)
        {
            // Defaults for the outputs when nothing fits.
            spot = Vector3.zero;
            heading = Vector3.forward;
            Vector3 at = player.transform.position;
            // The look direction flattened to the ground; when the player looks straight up or
            // down it has no length, and the body's facing is used instead.
            Vector3 direction = player.GetLookDir();
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = player.transform.forward;
                direction.y = 0f;
            }
            direction.Normalize();
            // The zone's flat sea level, not the local wave height, is what depths are measured
            // against here.
            float water = WaterLevel();
            // Half his length less 2 m: each end is tested 2 m inside his tip. For a 20 m long
            // troll that is 8 m either side of the middle.
            float half = 0.5f * SubRules.Length(size) - 2f;
            int asked = 0;
            // Candidate spots in SubRules' order; the first spot whose middle is deep enough and
            // that has a fitting heading wins.
            for (int ring = 0; ring < SubRules.Candidates; ring++)
            {
                SubRules.Candidate(ring, out float angle, out float distance);
                Vector3 bearing = Quaternion.AngleAxis(angle, Vector3.up) * direction;
                Vector3 middle = at + bearing * distance;
                asked++;
                // Skips the eight heading tests when his middle would not be deep enough.
                if (!SubRules.SpawnsAt(water, GroundAt(middle)))
                {
                    continue;
                }
                for (int prow = 0; prow < 8; prow++)
                {
                    // Across the bearing first, then turning 45 degrees either way
                    Vector3 along = Quaternion.AngleAxis(90f + (prow % 2 == 0 ? 1f : -1f) * 45f * ((prow + 1) / 2), Vector3.up) * bearing;
                    // Counts the two depth lookups for the log note.
                    asked += 2;
                    if (SubRules.EndAt(water, GroundAt(middle + along * half))
                        && SubRules.EndAt(water, GroundAt(middle - along * half)))
                    {
                        // Placed on the flat sea level; Step later moves it to the local water
                        // height.
                        spot = new Vector3(middle.x, water, middle.z);
                        heading = along;
                        note = Text($"water {water:0.0} m, the bottom {water - GroundAt(middle):0.0} m down ")
                                  + Text($"under his middle (his draft {SubRules.Draft(size):0.0}: where it is ")
                                  + Text($"shallower his belly is in the bottom); spot {ring + 1} of ")
                                  + Text($"{SubRules.Candidates}, {asked} depths asked");
                        return true;
                    }
                }
            }
            note = Text($"no water {4f:0} m deep with room for all of him within ")
                      + Text($"{96f:0} m ({asked} depths asked)");
            return false;
        }

        // ----- building him ---------------------------------------------------------

        /// <summary>
        ///     The troll's figure laid belly down on the water, his head stood up, the neck
        ///     hatch with its lid, the butt hatch with its sliding doors, the seat, the camera,
        ///     the handle, the green puffs and the bubbles.
        /// </summary>
        private bool Build(out string problem)
        {
            // problem is filled either here or by TrollRocket.TryFigure.
            problem = null;
            ZNetScene scene = ZNetScene.instance;
            GameObject troll = scene != null ? scene.GetPrefab("Troll") : null;
            if (troll == null)
            {
                problem = "the game's 'Troll' prefab is not to be had";
                return false;
            }
            // Scale factor relative to size 3, used for every hand-set part dimension below.
            float three = m_size / SizedAt;

            // Parts hang off m_hull so that the bob and roll Step gives the hull move them all,
            // while the root keeps only heading and position.
            m_hull = new GameObject("WMD_SubHull").transform;
            m_hull.SetParent(transform, false);
            // The figure's holder is made inactive; FxLocal.Activate is called on it only after
            // every part has been added.
            m_holder = new GameObject("WMD_SubBody");
            m_holder.SetActive(false);
            m_holder.transform.SetParent(m_hull, false);
            if (!TrollRocket.TryFigure(troll, m_holder.transform, out TrollRocket.Figure figure, out problem))
            {
                return false;
            }

            // Scaled so that his figure is 10.49 m long at size 1
            float factor = figure.Height > 0.01f ? 10.49f / figure.Height : 1f;

            // Lain belly down, level.
            m_holder.transform.localRotation = Quaternion.AngleAxis(90f, Vector3.right);
            // factor maps the figure's measured height to a fixed length; for a figure measuring
            // 5.245, factor is 2 and the holder is scaled by 2 times the size.
            m_holder.transform.localScale = Vector3.one * (m_size * factor);
            // Point with zero offsets gives where the figure's origin sits in the hull.
            SubRules.Point(m_size, 0f, 0f, out float front, out float up);
            m_holder.transform.localPosition = new Vector3(0f, up, front);

            // The head is stood up before any bones are read, so the points read from the spine
            // bones are taken after the head has been moved.
            StandHead(figure, factor);
            Transform spine0 = Find(figure.Troll.transform, "Spine0");
            Transform spine1 = Find(figure.Troll.transform, "Spine1");
            Transform spine2 = Find(figure.Troll.transform, "Spine2");
            // The hatch rims stand this far above the back line they are measured from.
            float neck = 0.96f * m_size;
            // Fallback hatch and seat points from SubRules.Point, used as they are when any spine
            // bone is missing.
            SubRules.Point(m_size, 4.6f, 0.96f, out float neckZ, out float neckY);
            SubRules.Point(m_size, 2.64f, 0.96f, out float buttZ, out float buttY);
            SubRules.Point(m_size, 3.6f, 0f, out float seatZ, out float seatY);
            m_neckTop = new Vector3(0f, neckY, neckZ);
            m_buttTop = new Vector3(0f, buttY, buttZ);
            // The seat is kept at least 0.3 m above the hull origin, in the fallback and in the
            // bone case alike.
            m_seatAt = new Vector3(0f, Mathf.Max(seatY + 0.4f * three, 0.3f), seatZ);
            string figured = "by the numbers (no bones found)";
            if (spine0 != null && spine1 != null && spine2 != null)
            {
                // Read off his bones: the neck top over his upper back, the butt top over
                // his pelvis, the seat between them
                Vector3 s0 = m_hull.InverseTransformPoint(spine0.position);
                Vector3 s1 = m_hull.InverseTransformPoint(spine1.position);
                Vector3 s2 = m_hull.InverseTransformPoint(spine2.position);
                Vector3 backLine = Vector3.Lerp(s1, s2, 0.4f);  // upper back
                Vector3 buttLine = Vector3.Lerp(s0, s1, 0.6f);  // pelvis
                m_neckTop = new Vector3(0f, backLine.y + neck, backLine.z);
                // The butt hatch stands 10% higher over the pelvis than the neck hatch stands over
                // the back.
                m_buttTop = new Vector3(0f, s0.y + neck * 1.1f, s0.z);
                m_seatAt = new Vector3(0f, Mathf.Max(buttLine.y + 0.4f * three, 0.3f), buttLine.z);
                figured = Text($"from his bones: pelvis at {s0.z:0.0} m, upper back {s1.z:0.0} to {s2.z:0.0} m");
            }
            // One radius for both hatches, from SubRules.HatchRadius.
            m_hatchRadius = SubRules.HatchRadius(m_size);
            // The rider's sat-out point is just under the hatch rim and his inside point 2 m under
            // it; StepRider blends between them.
            m_outAt = m_neckTop + Vector3.down * 0.15f;
            m_insideAt = m_neckTop + Vector3.down * 2f;

            // Borrowed material first, else the first material found on the troll; with neither,
            // the parts keep the primitives' default material.
            Material iron = RocketModel.BorrowedMaterial() ?? FirstMaterial(figure.Troll);
            if (iron != null)
            {
                // Two flat-coloured copies of it, dark grey iron and near black for the holes;
                // OnDestroy destroys both.
                m_iron = Plain(iron, "WMD_SubIron", new Color(0.17f, 0.16f, 0.15f, 1f));
                m_dark = Plain(iron, "WMD_SubDark", new Color(0.01f, 0.01f, 0.012f, 1f));
            }
            // Every part is put on the figure's layer.
            int layer = figure.Troll.layer;

            // The neck hole
            Shape(PrimitiveType.Cylinder, m_hull, "WMD_SubNeckHole", m_neckTop + Vector3.up * 0.03f,
                new Vector3(2f * m_hatchRadius, 0.03f, 2f * m_hatchRadius), m_dark, layer);

            // The neck lid, hinged at its back edge
            m_lidHinge = new GameObject("WMD_SubNeckHinge").transform;
            m_lidHinge.SetParent(m_hull, false);
            // The hinge sits at the back edge of the hole (minus one radius in z) and the lid is
            // placed one radius ahead of it, so with no rotation the lid lies over the hole;
            // StepHatches swings it by rotating the hinge.
            m_lidHinge.localPosition = m_neckTop + new Vector3(0f, 0.12f * three, -m_hatchRadius);
            Shape(PrimitiveType.Cylinder, m_lidHinge, "WMD_SubNeckLid",
                new Vector3(0f, 0f, m_hatchRadius), new Vector3(2f * m_hatchRadius, 0.08f * three,
                    2f * m_hatchRadius), m_iron, layer);

            // The butt hatch: the hole, and two doors that slide apart sideways
            Shape(PrimitiveType.Cube, m_hull, "WMD_SubButtHole", m_buttTop + Vector3.up * 0.03f,
                new Vector3(2f * m_hatchRadius, 0.04f, 2f * m_hatchRadius),
                m_dark, layer);
            // Each door is one radius wide and two long; PlaceButtDoors(0) sets them side by side,
            // meeting over the middle of the hole.
            m_buttLeft = Shape(PrimitiveType.Cube, m_hull, "WMD_SubButtLeft", m_buttTop,
                new Vector3(m_hatchRadius, 0.14f * three, 2f * m_hatchRadius), m_iron, layer);
            m_buttRight = Shape(PrimitiveType.Cube, m_hull, "WMD_SubButtRight", m_buttTop,
                new Vector3(m_hatchRadius, 0.14f * three, 2f * m_hatchRadius), m_iron, layer);
            PlaceButtDoors(0f);

            // The seat behind the neck, and the camera the ride looks through
            m_seat = new GameObject("WMD_SubSeat").transform;
            m_seat.SetParent(m_hull, false);
            m_seat.localPosition = m_seatAt;
            // Not parented to the hull: StepCamera positions it in world space each frame, and
            // OnDestroy destroys it separately.
            m_camera = new GameObject("WMD_SubCamera").transform;

            // The handle behind the neck hole, with its own trigger (TrollSubHandle)
            GameObject handle = new GameObject("WMD_SubHandle");
            handle.transform.SetParent(m_hull, false);
            // Behind and below the neck hatch, in hull space, so it moves with the hull.
            handle.transform.localPosition = m_neckTop + new Vector3(0f, -0.5f * three,
                -1.5f * three);
            int nonSolid = LayerMask.NameToLayer("piece_nonsolid");
            // Falls back to layer 0 when the game has no "piece_nonsolid" layer.
            handle.layer = nonSolid >= 0 ? nonSolid : 0;
            BoxCollider box = handle.AddComponent<BoxCollider>();
            // The box scales with the size like every other part.
            box.size = new Vector3(5.5f, 4.5f, 9f) * three;
            // Kinematic with gravity off, so physics does not move it; it follows the hull through
            // its parent.
            Rigidbody body = handle.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            // The handle component holds a reference back here; its use reaches Board.
            handle.AddComponent<TrollSubHandle>().Sub = this;
            m_handle = handle;

            // The holder made inactive above is handed to FxLocal.Activate once the figure and all
            // parts are in place.
            FxLocal.Activate(m_holder);

            // Green puffs: the game's smoke, retinted and scaled
            bool puffs = BuildPuffs(three);

            // The bubbles: the game's own bubbles, copied
            BuildBubbles(three);

            // A summary of the built figure, written into TryBegin's log line.
            m_built = Text($"a troll {SubRules.Length(m_size):0.0} m long ({m_size:0.0} times his size, ")
                         + Text($"SubSize), {SubRules.Freeboard(m_size):0.0} m of back above the water and ")
                         + Text($"{SubRules.Draft(m_size):0.0} m below it where it is deep enough; hatches ")
                         + Text($"{figured}: the neck's {m_neckTop.y:0.0} m up {m_neckTop.z:0.0} m ahead, ")
                         + Text($"the butt's {m_buttTop.y:0.0} m up {m_buttTop.z:0.0} m ahead, the seat ")
                         + Text($"{m_seatAt.y:0.0} m up {m_seatAt.z:0.0} m ahead; {figure.Skins} skinned mesh(es); ")
                         + Text($"{(puffs ? "green puffs ready" : "no green puffs (the game's smoke was not found)")}")
                         + Text($"; {m_headNote}; {m_bubbleNote}");
            return true;
        }

        /// <summary>
        ///     His head stood up on a neck above his back, turned to look ahead, with the nod
        ///     measured from his ears and nose taken out.
        /// </summary>
        private void StandHead(TrollRocket.Figure figure, float metre)
        {
            // Any missing piece of head data falls back to fixed points and leaves the head as the
            // figure was made.
            Transform head = figure.Head;
            if (head == null || figure.Troll == null || figure.HeadAhead.sqrMagnitude < 1e-6f
                || figure.HeadUp.sqrMagnitude < 1e-6f)
            {
                m_headNote = "his head as the rocket's (the figure handed over no head)";
                // Fallback: eyes and head top both put at his freeboard height, 40% of his length
                // ahead of the middle.
                m_faceAt = m_headTopAt = new Vector3(0f, SubRules.Freeboard(m_size), 0.4f * SubRules.Length(m_size));
                return;
            }
            // His neck as set in the mod's setup (Settings.SubNeck)
            float stretch = SubRules.Neck(Settings.SubNeck != null ? Settings.SubNeck.Value : SubRules.DefaultNeck);
            // Turns the head so that a direction equal to figure.HeadAhead in the head's own frame
            // maps onto the hull's forward, and figure.HeadUp onto the hull's up.
            head.rotation = Quaternion.LookRotation(m_hull.forward, m_hull.up)
                * Quaternion.Inverse(Quaternion.LookRotation(figure.HeadAhead, figure.HeadUp));

            Transform troll = figure.Troll.transform;
            Transform earL = Find(troll, "L.Ear");
            Transform earR = Find(troll, "R.Ear");
            Transform nose = Find(troll, "Nose");
            float pitch = 0f;
            float asked = float.NaN;
            if (earL != null && earR != null && nose != null)
            {
                // The nose measured against the midpoint of the ears gives the face's nod: its
                // angle above the hull's forward, in the hull's up-forward plane.
                Vector3 to = nose.position - 0.5f * (earL.position + earR.position);
                pitch = Mathf.Atan2(Vector3.Dot(to, m_hull.up),
                    Vector3.Dot(to, m_hull.forward)) * Mathf.Rad2Deg;
                // A positive angle about the right axis tips the front down in Unity, so turning
                // by the measured pitch brings the face back toward level.
                head.rotation = Quaternion.AngleAxis(pitch, m_hull.right) * head.rotation;
                // Measured again after the turn, only for the log note.
                to = nose.position - 0.5f * (earL.position + earR.position);
                asked = Mathf.Atan2(Vector3.Dot(to, m_hull.up),
                    Vector3.Dot(to, m_hull.forward)) * Mathf.Rad2Deg;
            }
            // Neck length scales with the stretch, the size and the figure's scale factor; the
            // head is raised that far along the hull's up.
            float height = stretch * m_size * metre;
            head.position += m_hull.up * height;
            Transform leftEye = Find(troll, "LeftEye");
            Transform rightEye = Find(troll, "RightEye");
            // Without eye bones, the eyes are taken at fixed fractions ahead of and above the
            // head's pivot.
            Vector3 eyes = leftEye != null && rightEye != null
                ? 0.5f * (leftEye.position + rightEye.position)
                : head.position + m_hull.forward * (0.76f * m_size * metre)
                    + m_hull.up * (0.93f * m_size * metre);
            // Stored in hull space, where StepSurface reads them each frame.
            m_faceAt = m_hull.InverseTransformPoint(eyes);
            m_headTopAt = m_hull.InverseTransformPoint(head.position)
                + Vector3.up * (SubRules.HeadTopReal * m_size * metre);
            m_headNote = Text($"his head stood up, looking ahead (his face {asked:0.0} deg from level after ")
                + Text($"{pitch:0.0} deg of nod were taken out), on a neck of {height:0.0} m (SubNeck ")
                + Text($"{stretch:0.0}): his eyes {m_faceAt.y:0.0} m above the water and {m_faceAt.z:0.0} m ")
                + Text($"ahead, the top of his head {m_headTopAt.y:0.0} m up");
        }

        /// <summary>
        ///     Bubbles off his back: the game's own bathtub bubbles (failing those, the
        ///     cauldron's), copied, their own spawning switched off and emitted by hand.
        /// </summary>
        private void BuildBubbles(float grow)
        {
            // Stays as the note when no source is found or the copy fails.
            m_bubbleNote = "no bubbles (the game's were not found)";
            ZNetScene scene = ZNetScene.instance;
            GameObject source = null;
            string found = null;
            foreach (string[] candidate in BubbleSources)
            {
                // A missing prefab or child just moves on to the next candidate.
                GameObject prefab = scene != null ? scene.GetPrefab(candidate[0]) : null;
                Transform under = prefab != null ? prefab.transform.Find(candidate[1]) : null;
                if (under == null || under.GetComponent<UnityEngine.ParticleSystem>() == null)
                {
                    continue;
                }
                source = under.gameObject;
                found = candidate[0] + "/" + candidate[1];
                break;
            }
            if (source == null)
            {
                return;
            }
            // A local copy under the root, so it is not networked and goes with him when he is
            // destroyed.
            GameObject copy = FxLocal.SpawnLocal(source, transform.position, Quaternion.identity, transform);
            if (copy == null)
            {
                return;
            }
            copy.name = "WMD_SubBubbles";
            // Keep.Nothing is passed, so the copy is left with the particle system this code
            // drives and not the source's other parts.
            FxLocal.Strip(copy, FxLocal.Keep.Nothing);
            UnityEngine.ParticleSystem bubbles = copy.GetComponent<UnityEngine.ParticleSystem>();
            if (bubbles == null)
            {
                Destroy(copy);
                return;
            }
            copy.transform.localScale = Vector3.one;
            // Anything the source had in flight is cleared, so the copy starts empty.
            bubbles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            UnityEngine.ParticleSystem.MainModule main = bubbles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startDelay = 0f;
            main.stopAction = UnityEngine.ParticleSystemStopAction.None;
            // World space keeps each bubble where it was emitted while he moves on; with local
            // space they would ride along with him.
            main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.5f);
            main.startSpeed = 0f;
            // Bubble size scales with him through grow (size / 3): at size 3 from 0.45 to 1.4.
            main.startSize = new ParticleSystem.MinMaxCurve(0.45f * grow, 1.4f * grow);
            main.gravityModifier = 0f;
            main.maxParticles = 400;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.92f, 0.96f, 1f, 0.85f), new Color(1f, 1f, 1f, 1f));

            UnityEngine.ParticleSystem.EmissionModule emission = bubbles.emission;
            // All automatic emission is off: bubbles come only from the Emit calls in StepBubbles.
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            emission.enabled = false;
            // No shape: each emission's own point decides where it is
            UnityEngine.ParticleSystem.ShapeModule shape = bubbles.shape;
            shape.enabled = false;

            // Each bubble starts at a quarter size, reaches full size at 70% of its life and ends
            // 15% larger.
            UnityEngine.ParticleSystem.SizeOverLifetimeModule size = bubbles.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.25f), new Keyframe(0.7f, 1f), new Keyframe(1f, 1.15f)));
            // Colour over life: a fade-in and a fade-out
            Gradient over = new Gradient();
            over.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(0.85f, 0.85f), new GradientAlphaKey(0f, 1f),
                });
            UnityEngine.ParticleSystem.ColorOverLifetimeModule colour = bubbles.colorOverLifetime;
            colour.enabled = true;
            colour.color = new ParticleSystem.MinMaxGradient(over);

            // OceanBubbleParticles is added to the copy; only the particle system is driven from
            // here.
            copy.AddComponent<OceanBubbleParticles>();
            // The copy may arrive inactive from its source; it has to be active to show.
            if (!copy.activeSelf)
            {
                FxLocal.Activate(copy);
            }
            bubbles.Play();
            m_bubbles = bubbles;
            m_bubbleNote = "bubbles ready (" + found + ")";
        }

        /// <summary>
        /// Copies the material and makes it a single flat colour: main texture gone, and the detail
        /// and emission textures and emission colours cleared wherever the shader has them.
        /// </summary>
        private static Material Plain(Material source, string name, Color colour)
        {
            Material made = new Material(source);
            made.name = name;
            made.color = colour;
            made.mainTexture = null;
            foreach (string property in new[] { "_EmissionMap", "_DetailAlbedoMap", "_DetailMask",
                         "_EmissiveTex", "_EmissionTex" })
            {
                if (made.HasProperty(property))
                {
                    made.SetTexture(property, null);
                }
            }
            foreach (string property in new[] { "_EmissionColor", "_EmissiveColor" })
            {
                if (made.HasProperty(property))
                {
                    made.SetColor(property, Color.black);
                }
            }
            return made;
        }

        /// <summary>
        ///     His farts: the game's smoke, retinted green and scaled. False: the game's smoke
        ///     was not found.
        /// </summary>
        private bool BuildPuffs(float grow)
        {
            // Returns false when the smoke source or its particle system is missing; Puff then
            // does nothing.
            GameObject source = FlameSource.Smoke();
            if (source == null)
            {
                return false;
            }
            // Like the bubbles, a local child copy in world space with its own emission off; only
            // Puff emits.
            GameObject copy = FxLocal.SpawnLocal(source, transform.position, Quaternion.identity, transform);
            if (copy == null)
            {
                return false;
            }
            copy.name = "WMD_SubPuffs";
            FxLocal.Strip(copy, FxLocal.Keep.Nothing);
            UnityEngine.ParticleSystem ps = copy.GetComponent<UnityEngine.ParticleSystem>();
            if (ps == null)
            {
                Destroy(copy);
                return false;
            }
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            UnityEngine.ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startDelay = 0f;
            main.stopAction = UnityEngine.ParticleSystemStopAction.None;
            main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f * grow, 4f * grow);
            main.startSize = new ParticleSystem.MinMaxCurve(2.2f * grow, 3.8f * grow);
            // A small negative gravity lifts the puffs slowly as they live.
            main.gravityModifier = -0.02f;
            main.maxParticles = 200;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.4f, 0.78f, 0.16f, 0.85f), new Color(0.72f, 0.98f, 0.38f, 0.95f));

            UnityEngine.ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            em.rateOverDistance = 0f;
            // Bursts are cleared too, so nothing leaves the system except Puff's Emit calls.
            em.burstCount = 0;
            em.enabled = false;
            UnityEngine.ParticleSystem.ShapeModule shape = ps.shape;
            // The sphere shape scatters each Emit call's particles over a ball 1.2 m in radius at
            // size 3.
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.2f * grow;
            // It grows from somewhere small and thickens; it fills the air and thins out
            UnityEngine.ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.45f), new Keyframe(0.25f, 1f), new Keyframe(1f, 1.5f)));
            Gradient fade = new Gradient();
            fade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.75f, 0.7f), new GradientAlphaKey(0f, 1f),
                });
            UnityEngine.ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(fade);
            // Drag scaled by particle speed makes fast puffs slow down more than slow ones.
            UnityEngine.ParticleSystem.LimitVelocityOverLifetimeModule drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            drag.dampen = 0f;
            drag.drag = 0.5f;
            drag.multiplyDragByParticleVelocity = true;

            ParticleSystemRenderer renderer = copy.GetComponent<ParticleSystemRenderer>();
            if (renderer != null && renderer.sharedMaterial != null)
            {
                // The retinted smoke material is a copy kept in m_fartMaterial, so OnDestroy can
                // destroy it; with no copy the renderer keeps its original material.
                m_fartMaterial = FxLocal.FarSmoke(renderer.sharedMaterial, -1f, -1f);
                if (m_fartMaterial != null)
                {
                    renderer.sharedMaterial = m_fartMaterial;
                }
            }
            ps.Play();
            m_farts = ps;
            return true;
        }

        /// <summary>
        /// The system is in world space, so moving it to his butt before each Emit places the new
        /// puffs there and leaves earlier ones where they are.
        /// </summary>
        private void Puff()
        {
            if (m_farts == null)
            {
                return;
            }
            float three = m_size / SizedAt;
            // From his butt
            m_farts.transform.position = m_hull.TransformPoint(
                m_buttTop + new Vector3(0f, 0.8f * three, -1.5f * three));
            // 14 particles per puff, scattered over the sphere shape; a splash is also thrown 45%
            // of his length behind the middle.
            m_farts.Emit(14);
            m_puffs++;
            WaterFx.Splash(transform.TransformPoint(new Vector3(0f, 0f,
                -0.45f * SubRules.Length(m_size))), 1.3f * three);
        }

        // ----- parts ----------------------------------------------------------------

        private static Transform Shape(PrimitiveType kind, Transform parent, string name, Vector3 at,
            Vector3 size, Material material, int layer)
        {
            // Builds a visual-only part: the primitive's collider is destroyed at once, so the
            // part takes no physics contact and the handle is the only collider added here.
            GameObject go = GameObject.CreatePrimitive(kind);
            go.name = name;
            Collider collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                DestroyImmediate(collider);
            }
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            // Unity's cylinder primitive is 2 units tall and 1 wide, so halving y makes size.y the
            // real height; cubes are 1 unit each way and take the size as is.
            go.transform.localScale = kind == PrimitiveType.Cylinder
                ? new Vector3(size.x, size.y * 0.5f, size.z)
                : size;
            MeshRenderer renderer = go.GetComponent<MeshRenderer>();
            if (renderer != null && material != null)
            {
                renderer.sharedMaterial = material;
            }
            return go.transform;
        }

        /// <summary>A child by its name, with or without the mod's "WMD_" prefix.</summary>
        private static Transform Find(Transform under, string name)
        {
            if (under == null)
            {
                return null;
            }
            // Searches inactive children too, and returns the first match in hierarchy order,
            // under either name.
            foreach (Transform t in under.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name || t.name == "WMD_" + name)
                {
                    return t;
                }
            }
            return null;
        }

        /// <summary>The first material found on the troll's renderers.</summary>
        private static Material FirstMaterial(GameObject troll)
        {
            // Inactive renderers included; the first non-null shared material wins.
            foreach (Renderer renderer in troll.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.sharedMaterial != null)
                {
                    return renderer.sharedMaterial;
                }
            }
            return null;
        }

        /// <summary>The butt doors slid apart by how far the hatch is open (0..1).</summary>
        private void PlaceButtDoors(float open)
        {
            // Door position eased from the hatch's open fraction. At 0 each door's centre is half
            // a radius out, so they meet over the middle; at 1 it is 1.55 radii out, its inner
            // edge 1.05 radii from the middle, clear of the hole's rim.
            float rolled = TrollCamRules.Ease(open);
            // The doors ride slightly above the hatch top, 7 cm at size 3.
            float shift = 0.07f * m_size / SizedAt;
            if (m_buttLeft != null)
            {
                m_buttLeft.localPosition = m_buttTop + new Vector3(-0.5f * m_hatchRadius - rolled * m_hatchRadius * 1.05f, shift, 0f);
            }
            if (m_buttRight != null)
            {
                m_buttRight.localPosition = m_buttTop + new Vector3(0.5f * m_hatchRadius + rolled * m_hatchRadius * 1.05f, shift, 0f);
            }
        }

        private void Update()
        {
            // Once broken or gone, nothing more runs, even before Unity gets round to destroying
            // him.
            if (m_broken || m_gone)
            {
                return;
            }
            try
            {
                // The step is capped at 0.25 s, so a long frame cannot move him through a shoal in
                // one go or jump the smoothing.
                Step(Time.time, Mathf.Min(Time.deltaTime, 0.25f));
            }
            catch (Exception e)
            {
                // Marked broken first, so a failing frame runs once and then TakeDown removes him.
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log.LogError("[Sub] the troll submarine failed and goes: " + e);
                TakeDown("an error (above)");
            }
        }

        private void Step(float now, float dt)
        {
            // The world closed, or nobody is left: no local player and no rider.
            if (ZNetScene.instance == null || (Player.m_localPlayer == null && m_rider == null))
            {
                TakeDown("the world closed");
                return;
            }
            // A rider who died or was detached by the game is let go
            if (m_rider != null && (m_rider.IsDead() || !m_rider.IsAttached()))
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] his player is no longer held in him ("
                          + (m_rider.IsDead() ? "dead" : "let go by the game") + ").");
                Release(false);
            }

            // Local water height, eased toward at a rate of 2 per second; the first frame takes it
            // directly.
            float surface = WaterAt(transform.position);
            m_level = m_levelSet ? Mathf.Lerp(m_level, surface, 1f - Mathf.Exp(-2f * dt)) : surface;
            m_levelSet = true;
            // Seconds into the current phase.
            float since = now - m_phaseAt;
            float sinkDepth = 0f;
            float sinkPitch = 0f;
            // Emerging and Diving add a depth and a nose pitch on top of the hull's rest height;
            // the other phases leave both at zero.
            if (m_phase == Phase.Emerging)
            {
                sinkDepth = SubRules.EmergeDepth(since);
                sinkPitch = SubRules.EmergePitch(since);
                if (since >= SubRules.EmergeSeconds)
                {
                    SetPhase(Phase.Approaching);
                }
            }
            else if (m_phase == Phase.Diving)
            {
                sinkDepth = SubRules.DiveDepth(since);
                // The dive's pitch replays the emerge curve backward from 5 s, at 60% strength and
                // with the sign flipped.
                sinkPitch = -0.6f * SubRules.EmergePitch(5f - since);
                if (since >= SubRules.DiveSeconds)
                {
                    // Marked gone and destroyed, and the step returns before anything else touches
                    // the object.
                    m_gone = true;
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Sub] gone under after {now - m_madeAt:0} s: {m_launches} launch(es) from ")
                              + Text($"his butt, {m_puffs} green puff(s)."));
                    Destroy(gameObject);
                    return;
                }
            }
            else if (m_phase == Phase.Approaching)
            {
                Approach(now, since, dt);
            }

            // The crouch takes him under, held back while he is locked or the map is open
            bool ridden = m_phase == Phase.Seated && m_rider != null;
            // Crouch dives, but not while locked for a launch or while this code holds the map
            // open.
            m_diveHeld = ridden && now >= m_lockedUntil && !m_mapOurs
                && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"));
            if (now >= m_lockedUntil)
            {
                // He only goes down once the rider is fully inside (m_out at 0); buoyant holds
                // when nobody rides or jump is held.
                bool goingDown = m_diveHeld && m_out <= 0f;
                bool buoyant = !ridden || ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
                // m_sink is updated only while unlocked, so it stays where it was during a launch.
                m_sink = SubRules.Dive(m_sink, goingDown, buoyant, dt);
            }

            bool driving = ridden && now >= m_lockedUntil;
            // Throttle and turbo count only while driving; otherwise SubRules.Speed gets a zero
            // throttle, and a lock then forces speed to zero outright.
            m_speed = SubRules.Speed(m_speed, driving ? m_throttle : 0f, driving && m_turbo, dt);
            if (now < m_lockedUntil)
            {
                m_speed = 0f;
            }

            // SubRules.Turn gets the speed and the rudder, zero while not driving.
            float turn = SubRules.Turn(m_speed, driving ? m_rudder : 0f, dt);
            if (Mathf.Abs(m_speed) > 0.01f)
            {
                // Probes the ground at his leading end in the direction of travel (half his length
                // less 1 m, plus this frame's movement); when SubRules.CanMove refuses, his speed
                // drops to zero before he moves.
                Vector3 ahead = transform.forward * Mathf.Sign(m_speed);
                Vector3 nose = transform.position + ahead * (0.5f * SubRules.Length(m_size) - 1f)
                    + transform.forward * (m_speed * dt);
                if (!SubRules.CanMove(m_level, GroundAt(nose)))
                {
                    m_speed = 0f;
                    if (m_rider != null && now - m_groundedSaid > GroundedSaid)
                    {
                        m_groundedSaid = now;
                        Tell(m_rider, "The troll scrapes the bottom. Turn him round.", MessageHud.MessageType.TopLeft);
                    }
                }
            }
            // Turned first, then moved along the new forward.
            transform.rotation = Quaternion.AngleAxis(turn, Vector3.up) * transform.rotation;
            Vector3 at = transform.position + transform.forward * (m_speed * dt);

            // The root sits on the water level; the hull's local height carries the rest, the bob
            // and the sink.
            at.y = m_level;
            transform.position = at;

            // Where he rests: clear of the bottom under his middle and along his length
            float halfStep = 0.25f * SubRules.Length(m_size);
            float bottom = Mathf.Max(GroundAt(at),
                Mathf.Max(GroundAt(at + transform.forward * halfStep),
                    GroundAt(at - transform.forward * halfStep)));
            // SubRules.Rest gets the depth below the water as bottom - m_level (negative over deep
            // water) and the current sink, then is eased toward at rate Settle.
            float wanted = SubRules.Rest(m_size, m_sink, bottom - m_level);
            m_rest = m_restSet ? Mathf.Lerp(m_rest, wanted, 1f - Mathf.Exp(-Settle * dt)) : wanted;
            m_restSet = true;
            float t = now - m_madeAt;
            // A slow bob of BobHeight, a gentle pitch and a roll of RollDegrees, each on its own
            // period, so the motion does not visibly repeat.
            m_hull.localPosition = new Vector3(0f,
                m_rest + BobHeight * Mathf.Sin(t * 0.8f) - sinkDepth, 0f);
            m_hull.localRotation = Quaternion.Euler(-sinkPitch + 0.4f * Mathf.Sin(t * 0.45f),
                0f, RollDegrees * Mathf.Sin(t * 0.57f));

            // Green puffs
            if (SubRules.PuffDue(m_speed, m_sink, now - m_lastPuff, m_puffWait))
            {
                Puff();
                m_lastPuff = now;
                m_puffWait = SubRules.PuffWait(UnityEngine.Random.value);
            }

            // The order matters: StepRider sets the neck hatch target that StepHatches moves
            // toward, StepAim queues targets that StepLaunch fires in the same frame, and
            // StepAlone comes last because it may start a dive.
            StepSurface();
            StepBubbles(now, dt);
            StepRider(now, dt);
            StepHatches(dt);
            StepCamera(now, dt);
            StepAim(now);
            StepLaunch(now);
            StepAlone(now);
        }

        // ----- approaching the player -----------------------------------------------

        private void Approach(float now, float since, float dt)
        {
            // The local player is the one he swims toward.
            Player player = Player.m_localPlayer;
            Vector3 to = player != null ? player.transform.position - transform.position : Vector3.zero;
            to.y = 0f;
            float distance = to.magnitude;
            // Distances are measured from his side, not his middle, using his half width.
            float half = SubRules.HalfWidth(m_size);
            string stop = null;
            // No player, or one standing right over his middle, ends the approach.
            if (player == null || distance < 0.01f)
            {
                stop = "nobody to come to";
            }
            else if (distance - half <= SubRules.ApproachStop)
            {
                stop = Text($"his side is {Mathf.Max(0f, distance - half):0} m from the player");
            }
            else if (since > 30f)
            {
                stop = "he swam in as far as he would";
            }
            else
            {
                // Unit direction to the player, then a step of SubRules.ApproachAt(since) metres
                // per second.
                to /= distance;
                Vector3 aim = to * (SubRules.ApproachAt(since) * dt);
                // His head and feet are tested 2 m inside their tips, as in FindSea.
                float tip = 0.5f * SubRules.Length(m_size) - 2f;
                    // The move is only proposed here; it is taken only when the water ahead and
                    // both ends allow it.
                    Vector3 wanted = transform.position + aim;
                    // He stops where the water ahead gets shallow or his ends would be on land
                    if (!SubRules.CanMove(m_level, GroundAt(wanted + to * (half + 3f))))
                {
                    stop = "the water ahead of him gets shallow";
                }
                else if (!SubRules.EndAt(m_level, GroundAt(wanted + transform.forward * tip))
                    || !SubRules.EndAt(m_level, GroundAt(wanted - transform.forward * tip)))
                {
                    stop = "his head or feet would be on land";
                }
                else
                {
                    // Moves the root sideways toward the player without turning him.
                    transform.position = wanted;
                }
            }
            // Any reason to stop makes him float; Approach is not called again after that.
            if (stop != null)
            {
                SetPhase(Phase.Floating);
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] he waits: " + stop + (player != null
                    ? Text($" ({Flat(player.transform.position - transform.position):0} m from his middle)") : "") + ".");
            }
        }

        // ----- surfacing water ------------------------------------------------------

        /// <summary>
        ///     Splashes where his face and his back go under or come back up.
        /// </summary>
        private void StepSurface()
        {
            // Splash size scales with him.
            float three = m_size / SizedAt;
            Vector3 nose = m_hull.TransformPoint(m_faceAt);
            Vector3 back = m_hull.TransformPoint(m_neckTop);
            // The first call only records which side of the water his eyes and back are on, so he
            // does not splash just for existing.
            if (!m_surfaceKnown)
            {
                m_surfaceKnown = true;
                m_faceUnder = nose.y < m_level;
                m_backUnder = back.y < m_level;
                return;
            }
            // Each state flips only when the point is 0.3 m past the surface, so bobbing around
            // the waterline does not splash every frame.
            if (m_faceUnder && nose.y > m_level + 0.3f)
            {
                m_faceUnder = false;
                WaterFx.Splash(nose, 3f * three);
            }
            else if (!m_faceUnder && nose.y < m_level - 0.3f)
            {
                m_faceUnder = true;
                WaterFx.Splash(nose, 2f * three);
            }
            if (m_backUnder && back.y > m_level + 0.3f)
            {
                m_backUnder = false;
                // His back coming up throws two large splashes, one ahead of his middle and one at
                // it; going under throws one smaller.
                WaterFx.Splash(transform.position + transform.forward * (BobHeight
                    * SubRules.Length(m_size)), 6f * three);
                WaterFx.Splash(transform.position, 7f * three);
            }
            else if (!m_backUnder && back.y < m_level - 0.3f)
            {
                m_backUnder = true;
                WaterFx.Splash(transform.position, 4f * three);
            }
        }

        // ----- bubbles and blubbing -------------------------------------------------

        private void StepBubbles(float now, float dt)
        {
            float three = m_size / SizedAt;
            // How far his back is under the water
            float under = m_level - m_hull.TransformPoint(m_neckTop).y;
            // Bubbles and blubs fall inside a rectangle 84% of his length and 80% of his width.
            float half = 0.42f * SubRules.Length(m_size);
            float across = 0.8f * SubRules.HalfWidth(m_size);
            float rate = SubRules.BubbleRate(under);
            if (m_bubbles != null && rate > 0f)
            {
                // Owed bubbles accumulate: at 30 per second and a 0.1 s frame, 3 are added.
                m_bubbleOwed += rate * dt;
                // Capped per step: a lag spike's debt goes, rather than a burst
                int due = Mathf.Min((int)m_bubbleOwed, 12);
                m_bubbleOwed -= due;
                for (int i = 0; i < due; i++)
                {
                    // A random point on his footprint, lifted to the water level, because the
                    // shape module is off and the emit position is used as given.
                    Vector3 at = transform.TransformPoint(new Vector3(
                        UnityEngine.Random.Range(-across, across), 0f,
                        UnityEngine.Random.Range(-half, half)));
                    at.y = m_level;
                    m_bubbles.Emit(new ParticleSystem.EmitParams
                    {
                        position = at, applyShapeToPosition = false,
                    }, 1);
                    m_bubbleCount++;
                }
            }
            else
            {
                // No rate, or no bubbles: the carry is dropped, so bubbles do not burst out when
                // they start again.
                m_bubbleOwed = 0f;
            }

            // Blubbing: a splash somewhere over him
            if (SubRules.Blubs(under, now - m_lastBlub))
            {
                m_lastBlub = now;
                m_blubs++;
                WaterFx.Splash(transform.TransformPoint(new Vector3(UnityEngine.Random.Range(-across, across), 0f,
                    UnityEngine.Random.Range(-half, half))), 1.2f * three);
            }
        }

        // ----- hatches --------------------------------------------------------------

        private void StepHatches(float dt)
        {
            // Full travel takes 0.5 s for the neck lid and 0.8 s for the butt doors; StepLaunch
            // waits the same 0.8 s before firing through a shut butt.
            m_neckOpen = Mathf.MoveTowards(m_neckOpen, m_neckWanted, dt / 0.5f);
            m_buttOpen = Mathf.MoveTowards(m_buttOpen, m_buttWanted, dt / 0.8f);
            if (m_lidHinge != null)
            {
                // A negative angle about the hinge's right axis lifts the lid's front edge; fully
                // open is LidOpens, 115 degrees, eased.
                m_lidHinge.localRotation = Quaternion.AngleAxis(
                    -LidOpens * TrollCamRules.Ease(m_neckOpen), Vector3.right);
            }
            PlaceButtDoors(m_buttOpen);
        }

        // ----- boarding and getting off ---------------------------------------------

        /// <summary>Called by TrollSubHandle when a player uses the handle.</summary>
        internal bool Board(Player player)
        {
            // Only the local player, only while he floats or approaches and has no rider, and only
            // someone neither attached nor dead may board.
            if ((m_phase != Phase.Floating && m_phase != Phase.Approaching)
                || m_rider != null || player == null || !ReferenceEquals(player, Player.m_localPlayer)
                || player.IsAttached() || player.IsDead())
            {
                return false;
            }
            m_rider = player;
            SetPhase(Phase.Boarding);
            // The seat starts where the player stands, so he does not jump at the attach;
            // m_hopFrom records that point in hull space as the start of the hop.
            m_seat.position = player.transform.position;
            m_seat.rotation = transform.rotation;
            m_hopFrom = m_seat.localPosition;
            // The neck lid opens and the controls start at zero.
            m_neckWanted = 1f;
            m_throttle = m_rudder = 0f;

            // The camera starts where the player's camera was and blends to his own view
            Camera cam = Utils.GetMainCamera();
            m_camFrom = cam != null ? cam.transform.position : player.transform.position;
            m_camFromTurn = cam != null ? cam.transform.rotation : player.transform.rotation;
            m_camera.SetPositionAndRotation(m_camFrom, m_camFromTurn);
            m_camSet = false;

            // The player is attached to m_seat with m_camera handed over too; from then on
            // StepRider moves m_seat and StepCamera moves m_camera.
            player.AttachStart(m_seat, m_handle, true, false, false,
                SitAnimation, Vector3.zero, m_camera);
            // Doodad control sends move input to ApplyControlls and puts this controller behind
            // the StopDoodadControl prefix.
            player.StartDoodadControl(this);
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Sub] boarding: the player hops {Flat(m_seat.position - m_hull.TransformPoint(m_neckTop)):0.0} m to ")
                + "the hatch behind his neck.");
            return true;
        }

        /// <summary>
        ///     Asked at the top of the prefixed StopDoodadControl: whether the game's own stop
        ///     happens. A rider pressing Use while seated starts climbing out instead.
        /// </summary>
        internal bool LetGo(Player player)
        {
            // Returning true lets the game's stop run: during Release's own call (m_releasing),
            // once he is gone or broken, or for anyone but the rider.
            if (m_releasing || m_gone || m_broken || !ReferenceEquals(player, m_rider))
            {
                return true;
            }
            // Use held while seated with no launch pending starts the climb-out; m_fireAt must be
            // negative, so a launch in progress cannot be left.
            if ((ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) && m_phase == Phase.Seated && m_fireAt < 0f)
            {
                CancelLined("the player got out");
                CloseMap();
                SetPhase(Phase.Leaving);
                ShowRider();
                m_neckWanted = 1f;
                // The climb starts from wherever the seat is now, in hull space.
                m_hopFrom = m_hull.InverseTransformPoint(m_seat.position);
            }

            // In every other case the game's stop is skipped, so the rider stays aboard.
            return false;
        }

        private void StepRider(float now, float dt)
        {
            if (m_rider == null || m_seat == null)
            {
                return;
            }
            // Each branch below times itself from the start of the phase.
            float since = now - m_phaseAt;
            // Just above the neck hatch
            Vector3 faceAt = m_neckTop + Vector3.up * (1.2f * m_size / SizedAt);
            if (m_phase == Phase.Boarding)
            {
                // lift is first the hop's length, 1.1 s, and is then overwritten by SubRules.Hop
                // with the blend fraction along the hop.
                float lift = 1.1f;
                if (since < lift)
                {
                    float up;
                    SubRules.Hop(since, lift, 4f, out lift, out up);
                    m_seat.localPosition = Vector3.Lerp(m_hopFrom, faceAt, lift) + Vector3.up * up;
                }
                else if (since < 1.7f)
                {
                    // Then 0.6 s down from above the hatch to the sat-out point, so boarding ends
                    // at 1.7 s.
                    m_seat.localPosition = Vector3.Lerp(faceAt, m_outAt, TrollCamRules.Ease((since - lift) / 0.6f));
                }
                else
                {
                    // Seated starts with the rider sat out (m_out 1) and tells him the controls.
                    SetPhase(Phase.Seated);
                    m_out = 1f;
                    m_goingIn = false;
                    Tell(m_rider, "Move keys drive him (run for more). Ctrl: you jump in and he dives. "
                                  + "Space: he comes up and you pop out. Mouse wheel: zoom. Hold the right mouse "
                                  + "button for the map and click on it to fire from his butt (Shift + Ctrl + click: ride the troll). E: out.",
                        MessageHud.MessageType.TopLeft);
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] boarded: the player sits up out of the hatch behind his neck and drives him.");
                }
                m_seat.rotation = transform.rotation;
                return;
            }
            if (m_phase == Phase.Seated)
            {
                // Sitting out of the hatch or ducked inside him
                bool sits = SubRules.SitsOut(m_hull.TransformPoint(m_neckTop).y - m_level, m_diveHeld);
                m_goingIn = !sits;
                if (sits)
                {
                    m_neckWanted = 1f;
                    // He only climbs out once the lid is at least 98% open.
                    if (m_neckOpen >= 0.98f)
                    {
                        m_out = Mathf.MoveTowards(m_out, 1f, dt / 0.45f);
                    }
                }
                else
                {
                    m_out = Mathf.MoveTowards(m_out, 0f, dt / 0.45f);
                    // The lid only shuts after he is fully inside.
                    if (m_out <= 0f)
                    {
                        m_neckWanted = 0f;
                    }
                }
                // Hidden only when fully inside; any part of the way out shows him.
                if (m_out > 0f)
                {
                    ShowRider();
                }
                else
                {
                    HideRider();
                }
                // Inside, he is never placed under the water
                Vector3 inside = m_hull.TransformPoint(m_insideAt);
                // The inside point is raised to at least 0.4 m above the water, even while the
                // hull is under.
                inside.y = Mathf.Max(inside.y, m_level + 0.4f);
                Vector3 outside = m_hull.TransformPoint(m_outAt);
                // SubRules.OutHop adds a lift to the eased blend between the inside and sat-out
                // points.
                m_seat.position = Vector3.Lerp(inside, outside, TrollCamRules.Ease(m_out))
                    + Vector3.up * SubRules.OutHop(m_out, m_goingIn);
                m_seat.rotation = transform.rotation;
                return;
            }
            if (m_phase == Phase.Leaving)
            {
                // Up out of the hatch, then a hop into the water beside him
                Vector3 water = m_hull.InverseTransformPoint(transform.TransformPoint(
                    new Vector3(2.4f * m_size, 0f, m_neckTop.z)));
                float start;
                // First 0.6 s up from the seat to above the hatch, then a 1.1 s hop to the water,
                // so leaving ends at 1.7 s.
                if (since < 0.6f)
                {
                    m_seat.localPosition = Vector3.Lerp(m_hopFrom, faceAt, TrollCamRules.Ease(since / 0.6f));
                }
                else if (since < 1.7f)
                {
                    float up;
                    SubRules.Hop(since - 0.6f, 1.1f, 4f, out start, out up);
                    m_seat.localPosition = Vector3.Lerp(faceAt, water, start) + Vector3.up * up;
                }
                else
                {
                    // Lands, splashes and is released with the neck hatch closing.
                    m_seat.localPosition = water;
                    WaterFx.Splash(m_seat.position, 1.5f);
                    Release(true);
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] left: the player hopped out into the water beside him.");
                    return;
                }
                Vector3 mount = m_seat.position;
                // The rider is kept at least 0.4 m above the water while leaving.
                if (mount.y < m_level + 0.4f)
                {
                    mount.y = m_level + 0.4f;
                    m_seat.position = mount;
                }
                m_seat.rotation = transform.rotation;
            }
        }

        private void HideRider()
        {
            // Once hidden, a second call does nothing; only renderers that were enabled are
            // recorded, so ShowRider switches on exactly those.
            if (m_rider == null || m_hidden.Count > 0)
            {
                return;
            }
            foreach (Renderer renderer in m_rider.GetComponentsInChildren<Renderer>())
            {
                if (renderer != null && renderer.enabled)
                {
                    renderer.enabled = false;
                    m_hidden.Add(renderer);
                }
            }
        }

        private void ShowRider()
        {
            foreach (Renderer renderer in m_hidden)
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            m_hidden.Clear();
        }

        private void Release(bool closeHatch)
        {
            // The rider is shown again and cleared before the game is told, so the
            // StopDoodadControl call below reaches a submarine that no longer holds him.
            ShowRider();
            m_out = 0f;
            m_goingIn = false;
            Player rider = m_rider;
            m_rider = null;
            CloseMap();
            // While set, LetGo returns true, so the game's stop goes through for this call.
            m_releasing = true;
            try
            {
                if (rider != null)
                {
                    // Stops control only if this is still his controller, and detaches him only if
                    // he still hangs on this seat, so another ride the player moved to is not
                    // undone.
                    if (ReferenceEquals(rider.GetDoodadController(), this))
                    {
                        rider.StopDoodadControl();
                    }
                    if (rider.IsAttached() && rider.GetAttachPoint() == m_seat)
                    {
                        rider.AttachStop();
                    }
                }
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] the player was not let go cleanly (the game closing?): "
                    + e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                m_releasing = false;
            }
            // The neck lid closes only when asked; a death or a hand-off to a ridden troll leaves
            // it as it was.
            if (closeHatch)
            {
                m_neckWanted = 0f;
            }
            // Back to floating from any rider phase; a Diving phase is kept.
            if (m_phase == Phase.Boarding || m_phase == Phase.Seated || m_phase == Phase.Leaving)
            {
                SetPhase(Phase.Floating);
            }
        }

        // ----- the camera -----------------------------------------------------------

        /// <summary>The scroll wheel and the controller zoom his camera in and out (SubRules).</summary>
        private float Zoomed(float dt)
        {
            // The configured distance through SubRules.CamDistance; when the setting changes, the
            // zoom restarts from it.
            float wanted = SubRules.CamDistance(Settings.SubCamDistance != null
                ? Settings.SubCamDistance.Value : SubRules.DefaultCamDistance);
            if (float.IsNaN(s_camDistance) || wanted != s_camSetting)
            {
                s_camDistance = wanted;
                s_camSetting = wanted;
            }
            // Zoom input counts only while seated and while no game UI wants the wheel.
            if (m_phase == Phase.Seated && WheelIsOurs())
            {
                float wheel = ZInput.GetMouseScrollWheel();
                // Only the wheel's sign counts: one tick per frame it moves, whatever the amount.
                float ticks = wheel > 0f ? 1f : wheel < 0f ? -1f : 0f;
                // On a controller, zoom is held with the alt button: 4 ticks per second.
                if (ZInput.GetButton("JoyAltKeys"))
                {
                    if (ZInput.GetButton("JoyCamZoomIn"))
                    {
                        ticks += 4f * dt;
                    }
                    else if (ZInput.GetButton("JoyCamZoomOut"))
                    {
                        ticks -= 4f * dt;
                    }
                }
                if (ticks != 0f)
                {
                    s_camDistance = SubRules.Zoom(s_camDistance, ticks);
                }
            }
            return s_camDistance;
        }

        /// <summary>The wheel is his only while no chat, console, menu, map or radial is up.</summary>
        private static bool WheelIsOurs()
        {
            // All of these must be closed; any open one keeps the wheel for the game's own use.
            return (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible()
                && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Menu.IsVisible()
                && !Minimap.IsOpen() && !Hud.InRadial();
        }

        /// <summary>
        ///     Where the player is looking: his yaw and his look pitch (read from
        ///     Player.m_lookPitch, else from his look direction).
        /// </summary>
        internal static Vector3 LookOf(Player player)
        {
            // Returns a world direction from the player's look yaw and a pitch in Unity's
            // convention (positive looks down).
            float pitch;
            object value = null;
            try
            {
                value = s_lookPitch != null ? s_lookPitch.GetValue(player) : null;
            }
            catch (Exception)
            {
                // A read that throws drops the field for every later call.
                s_lookPitch = null;
            }
            // A float read that is NaN or infinite falls back like a missing field.
            if (value is float readPitch && !float.IsNaN(readPitch) && !float.IsInfinity(readPitch))
            {
                pitch = readPitch;
            }
            else
            {
                // Derived from the look direction: a look with y = 0.5 gives asin 30 degrees,
                // negated to -30, which looks up.
                pitch = -Mathf.Asin(Mathf.Clamp(player.GetLookDir().y, -1f, 1f)) * Mathf.Rad2Deg;
            }
            return player.GetLookYaw() * Quaternion.Euler(pitch, 0f, 0f) * Vector3.forward;
        }

        private void StepCamera(float now, float dt)
        {
            if (m_rider == null || m_camera == null)
            {
                return;
            }
            // The player's look, its pitch clamped
            Vector3 aim = LookOf(m_rider);
            if (aim.sqrMagnitude < 0.0001f)
            {
                aim = transform.forward;
            }
            aim.Normalize();
            // Pitch here is positive when looking up, clamped from 60 down to 70 up, and the sight
            // line is rebuilt from the flattened heading and that pitch.
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg,
                -60f, 70f);
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            if (flat.sqrMagnitude < 0.0001f)
            {
                flat = transform.forward;
            }
            flat.Normalize();
            Vector3 sight = flat * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitch * Mathf.Deg2Rad);

            // The camera orbits a point 2 m times his size above the water point of his root.
            Vector3 pivot = transform.position + Vector3.up * (2f * m_size);
            // Pulled back from the pivot by the zoom, and kept above the water and ground
            float distance = Zoomed(dt);
            // The camera stands behind the pivot along the sight, at the zoom distance, and at
            // least 3 m above whichever is higher, the water or the ground under it. At size 3, 20
            // m back and looking 30 degrees up, it would be 4 m below the water and is raised to 3
            // m above it.
            Vector3 wanted = pivot - sight * distance;
            float floor = Mathf.Max(m_level, GroundAt(wanted));
            if (wanted.y < floor + 3f)
            {
                wanted.y = floor + 3f;
            }
            Quaternion turn = Quaternion.LookRotation(sight, Vector3.up);
            // While boarding, position and turn blend over the hop's 1.1 s from where the player's
            // camera was.
            if (m_phase == Phase.Boarding)
            {
                float blend = TrollCamRules.Ease((now - m_phaseAt) / 1.1f);
                m_camera.SetPositionAndRotation(Vector3.Lerp(m_camFrom, wanted, blend),
                    Quaternion.Slerp(m_camFromTurn, turn, blend));
            }
            else
            {
                // The position follows smoothly, the turn follows the look at once
                Vector3 at = m_camSet
                    ? Vector3.Lerp(m_camera.position, wanted, 1f - Mathf.Exp(-8f * dt))
                    : wanted;
                // The first frame after boarding snaps; later frames ease in at rate 8, while the
                // turn is set directly.
                m_camSet = true;
                m_camera.SetPositionAndRotation(at, turn);
            }
        }

        // ----- aiming and firing ----------------------------------------------------

        /// <summary>
        ///     Holding the right mouse button (or block) opens the large map; a click on it
        ///     lines up a troll at that point.
        /// </summary>
        private void StepAim(float now)
        {
            // The map belongs to this code only while a rider is seated; otherwise a map it opened
            // is closed.
            if (m_phase != Phase.Seated || m_rider == null || Minimap.instance == null)
            {
                CloseMap();
                return;
            }
            bool holding = ZInput.GetMouseButton(1) || ZInput.GetButton("JoyBlock");
            // Opens the large map only when the player does not already have it open, so a map the
            // player opened is never taken over or closed by this code.
            if (holding && !m_mapOurs && !Minimap.IsOpen())
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
                // The map's drag state is cleared on opening so the hold does not start as a drag.
                ClearMapDrag();
                m_mapOurs = true;
                m_clickArmed = false;
            }
            if (!holding && m_mapOurs)
            {
                CloseMap();
                return;
            }
            if (!m_mapOurs)
            {
                return;
            }
            // The player closed the map some other way: ownership is dropped without switching the
            // map mode.
            if (!Minimap.IsOpen())
            {
                m_mapOurs = false;
                return;
            }
            // Every frame the map's own left-click time is cleared, and the point under the cursor
            // is read again.
            ForgetMapClick();
            m_aimValid = ScreenToWorld(out m_aim);

            // A click counts only when the mouse did not move far between down and up
            if (ZInput.GetMouseButtonDown(0))
            {
                m_clickArmed = true;
                m_clickFrom = ZInput.pointerPosition;
            }
            // The controller's attack fires at once; a mouse click fires on release if the pointer
            // moved no more than ClickSlack scaled to the screen: 12 pixels at 1080 high, 24 at
            // 2160.
            bool fire = ZInput.GetButtonDown("JoyAttack");
            if (m_clickArmed && ZInput.GetMouseButtonUp(0))
            {
                m_clickArmed = false;
                fire |= (ZInput.pointerPosition - m_clickFrom).magnitude <= ClickSlack * Screen.height / 1080f;
            }
            // Nothing fires while the cursor gives no map point.
            if (fire && m_aimValid)
            {
                LineUp(now, m_aim, RideHeld());
            }
        }

        /// <summary>Shift and Ctrl held together: ride the troll that is fired.</summary>
        private static bool RideHeld()
        {
            try
            {
                // The keys are read with their own flag set to true; any exception reads as not
                // held.
                return (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true))
                    && (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Clears the map's own left-click time so that its click handling does not act.</summary>
        internal static void ForgetMapClick()
        {
            try
            {
                if (Minimap.instance == null)
                {
                    return;
                }
                // The null-conditional skips the write when the field was not found.
                s_leftClickTime?.SetValue(Minimap.instance, 0f);
            }
            catch (Exception)
            {
                // Best effort
            }
        }

        /// <summary>The trolls he may have lined up or in the air at a time (SubRules.AtOnce).</summary>
        private static int AtOnce()
        {
            // The configured count through SubRules.AtOnce, the default when the setting is not
            // bound.
            return SubRules.AtOnce(Settings.SubTrollsAtOnce != null ? Settings.SubTrollsAtOnce.Value : SubRules.DefaultAtOnce);
        }

        /// <summary>
        ///     Lines up a troll at the target, with a pin on the map, if there is room.
        /// </summary>
        private void LineUp(float now, Vector3 target, bool ride)
        {
            // Landed trolls are cleared first, so they no longer take room.
            Landed(now);
            int room = AtOnce();
            // Room counts queued and flying trolls together against the limit.
            if (!SubRules.RoomFor(m_lined.Count, m_landings.Count, room))
            {
                Tell(m_rider, room == 1
                    ? "One troll at a time: wait for him to land."
                    : Text($"{room} trolls are lined up or in the air already."), MessageHud.MessageType.TopLeft);
                return;
            }
            // At most one queued troll may carry the rider.
            if (m_linedRide.Contains(true))
            {
                Tell(m_rider, "You are riding the troll lined up already.", MessageHud.MessageType.TopLeft);
                return;
            }
            m_lined.Add(target);
            m_linedRide.Add(ride);
            // Its number counts flying trolls too: with one in the air, this is troll 2.
            int number = m_lined.Count + m_landings.Count;
            m_linedPins.Add(AddPin(target, Text($"Troll {number}") + (ride ? " (you ride him)" : "")));
            float distance = Flat(target - transform.position);
            float range = RocketLauncher.SubRange();
            // The distance shown is capped at the range when a range applies, and the message adds
            // how far it will go.
            Tell(m_rider, Text($"Troll lined up: {Math.Min(distance, range > 0f ? range : distance):0} m")
                + (room > 1 ? Text($" ({number} of {room}).") : ".")
                + (ride ? " You ride him." : "")
                + (range > 0f && distance > range ? Text($" Too far: it goes {range:0} m that way.") : ""),
                MessageHud.MessageType.TopLeft);
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Sub] troll lined up at {RocketLauncher.Show(target)}, ")
                + Text($"{distance:0} m off: {m_lined.Count} lined up, {m_landings.Count} in the air")
                + (ride ? "; the player rides him (Shift + Ctrl + click)." : "."));
        }

        /// <summary>
        ///     Fires the lined up trolls one by one out of his butt, opening the hatch first
        ///     and holding him still while they go.
        /// </summary>
        private void StepLaunch(float now)
        {
            // Landings cleared before the queue is looked at.
            Landed(now);
            // Nobody left to fire them
            if (m_lined.Count > 0 && (m_phase != Phase.Seated || m_rider == null))
            {
                CancelLined("nobody sits in him");
            }
            // The next launch is scheduled at once through an open butt, or 0.8 s later when the
            // doors must open first; his speed drops to zero either way.
            if (m_fireAt < 0f && m_lined.Count > 0 && now >= m_nextLaunchAt)
            {
                bool open = m_buttOpen >= 0.99f;
                m_fireAt = now + (open ? 0f : 0.8f);
                m_buttWanted = 1f;
                m_buttCloseAt = -1f;
                m_speed = 0f;
                if (!open)
                {
                    WaterFx.Splash(m_hull.TransformPoint(m_buttTop), 1.5f);
                }
            }

            // While anything is queued or pending, the lock is kept at least half a second ahead,
            // so he cannot drive or dive between launches.
            if (m_lined.Count > 0 || m_fireAt >= 0f)
            {
                m_lockedUntil = Mathf.Max(m_lockedUntil, now + 0.5f);
            }
            // m_fireAt is cleared before FireNext, so a failed launch does not repeat every frame.
            if (m_fireAt >= 0f && now >= m_fireAt)
            {
                m_fireAt = -1f;
                FireNext(now);
            }
            // The butt shuts only when nothing is queued or pending when its close time comes;
            // otherwise it stays open for the next.
            if (m_buttCloseAt >= 0f && now >= m_buttCloseAt)
            {
                m_buttCloseAt = -1f;
                if (m_lined.Count == 0 && m_fireAt < 0f)
                {
                    m_buttWanted = 0f;
                }
            }
            // The volley is over once nothing is lined up, flying or pending
            if (m_volley != 0L && m_lined.Count == 0 && m_landings.Count == 0 && m_fireAt < 0f
                && Blast.Pending == 0 && !Blast.SweepRunning)
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Sub] volley {m_volley:X} over: {m_volleyShots} troll(s) went up."));
                m_volley = 0L;
                m_volleyShots = 0;
            }
        }

        private void FireNext(float now)
        {
            if (m_lined.Count == 0)
            {
                return;
            }
            // Queued trolls leave in the order they were lined up, taking the first entry out of
            // all three parallel lists.
            Vector3 target = m_lined[0];
            Minimap.PinData pin = m_linedPins[0];
            // The ride list is checked for length before it is read, and a missing entry reads as
            // no ride.
            bool ride = m_linedRide.Count > 0 && m_linedRide[0];
            m_lined.RemoveAt(0);
            m_linedPins.RemoveAt(0);
            if (m_linedRide.Count > 0)
            {
                m_linedRide.RemoveAt(0);
            }
            bool first = m_volley == 0L;
            if (first)
            {
                // Two positive random ints combined into a 64-bit id; a zero result becomes 1,
                // because 0 means no volley.
                long id = ((long)s_volleyIds.Next(1, int.MaxValue) << 31) ^ s_volleyIds.Next(1, int.MaxValue);
                m_volley = id != 0L ? id : 1L;
                m_volleyShots = 0;
            }
            // The local player stands in as caster when nobody rides.
            Player caster = m_rider != null ? m_rider : Player.m_localPlayer;
            Vector3 origin = m_hull.TransformPoint(m_buttTop);
            // Launched from the butt hatch top in world space; the rider goes only when he is
            // still aboard.
            if (!RocketLauncher.FireFromSub(caster, origin, target, m_volley, first, ride && m_rider != null,
                "the troll submarine", out string note, out float wait, out double due))
            {
                // On failure the pin goes; a failed first launch also ends the volley and drops
                // the whole queue, and an empty queue unlocks him and closes the butt.
                RemovePin(pin);
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] the launch from his butt was not sent: " + note);
                if (first)
                {
                    m_volley = 0L;
                    CancelLined("the first could not go");
                }
                if (m_lined.Count == 0)
                {
                    m_lockedUntil = now;
                    m_buttWanted = 0f;
                }
                return;
            }
            m_launches++;
            m_volleyShots++;
            // The pin stays until the troll lands, timed on the server's clock
            double servers = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : due;
            m_landings.Add(now + (float)Math.Max(0d, due - servers));
            m_flyingPins.Add(pin);
            // Locked half a second past the launch's wait, with the butt closing a second after
            // that.
            m_lockedUntil = now + wait + 0.5f;
            m_buttCloseAt = now + wait + 1.5f;
            // SubRules.Gap gives the spacing to the next launch from the configured gap and this
            // launch's wait.
            float step = SubRules.Gap(Settings.SubLaunchGap != null ? Settings.SubLaunchGap.Value : SubRules.DefaultGap, wait);
            m_nextLaunchAt = now + step;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Sub] troll {m_volleyShots} of volley {m_volley:X} goes up out of his butt at ")
                + Text($"{RocketLauncher.Show(target)}, {Flat(target - transform.position):0} m off; ")
                + Text($"{m_lined.Count} still lined up, the next in {step:0.0} s") + (ride && m_rider != null
                ? "; the player rides him." : "."));

            // The rider goes with the troll he rides
            if (ride && m_rider != null)
            {
                // The rider is released first, then handed to TrollRide, which takes over the
                // player.
                Player rider = m_rider;
                Release(false);
                TrollRide.Hand(rider);
            }
        }

        private void Landed(float now)
        {
            // Walks backward so that RemoveAt leaves the indexes still to be checked in place.
            for (int i = m_landings.Count - 1; i >= 0; i--)
            {
                if (now >= m_landings[i])
                {
                    RemovePin(m_flyingPins[i]);
                    m_landings.RemoveAt(i);
                    m_flyingPins.RemoveAt(i);
                }
            }
        }

        private void CancelLined(string why)
        {
            // An empty queue logs nothing.
            if (m_lined.Count == 0)
            {
                return;
            }
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Sub] {m_lined.Count} lined up troll(s) let go: ") + why + ".");
            foreach (Minimap.PinData pin in m_linedPins)
            {
                RemovePin(pin);
            }
            m_lined.Clear();
            m_linedPins.Clear();
            m_linedRide.Clear();
        }

        /// <summary>A map pin (not saved) for a lined up or flying troll.</summary>
        private static Minimap.PinData AddPin(Vector3 at, string name)
        {
            try
            {
                // A pin only when the map exists; any failure returns null, which RemovePin
                // ignores.
                return Minimap.instance != null
                    ? Minimap.instance.AddPin(at, Minimap.PinType.Icon3, name, false, false, 0L, default)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void RemovePin(Minimap.PinData pin)
        {
            try
            {
                if (pin != null && Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }
            catch (Exception)
            {
                // The pin is no longer there, and that is what was asked
            }
        }

        private void CloseMap()
        {
            // Does nothing unless this code opened the map, so calling it every frame is harmless.
            if (!m_mapOurs)
            {
                return;
            }
            m_mapOurs = false;
            m_aimValid = false;
            m_clickArmed = false;
            try
            {
                // Back to the small map, only when it was this that opened the large one
                if (Minimap.instance != null && Minimap.IsOpen())
                {
                    Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                }
                ClearMapDrag();
            }
            catch (Exception)
            {
                // Best effort
            }
        }

        /// <summary>Forgets the map's own drag state.</summary>
        internal static void ClearMapDrag()
        {
            try
            {
                if (Minimap.instance == null)
                {
                    return;
                }
                // Both writes are skipped when their field was not found.
                s_leftDownTime?.SetValue(Minimap.instance, 0f);
                s_dragView?.SetValue(Minimap.instance, false);
            }
            catch (Exception)
            {
                // Best effort
            }
        }

        /// <summary>The point on the ground under the cursor, read off the big map's own mouse-to-world mapping.</summary>
        internal static bool ScreenToWorld(out Vector3 point)
        {
            point = Vector3.zero;
            if (!MapBound() || Minimap.instance == null)
            {
                return false;
            }
            // The map's own mapping is asked for the pointer position; a zero result, a
            // non-Vector3 or a non-finite one counts as no point.
            object value = s_screenToWorld.Invoke(Minimap.instance, new object[] { ZInput.pointerPosition });
            if (!(value is Vector3 world) || world == Vector3.zero || !FxLocal.IsFinite(world))
            {
                return false;
            }
            // Only x and z are used; the height comes from Targeting.Ground.
            point = Targeting.Ground(new Vector3(world.x, 0f, world.z), out _);
            return true;
        }

        private void OnGUI()
        {
            // The label shows only while this code owns the map, has a valid aim and has a rider.
            if (!m_mapOurs || !m_aimValid || m_rider == null)
            {
                return;
            }
            try
            {
                Event current = Event.current;
                // Drawn on the repaint event only, so it draws once per frame and not once per
                // input event.
                if (current == null || current.type != EventType.Repaint)
                {
                    return;
                }
                if (m_labelStyle == null)
                {
                    // Made on first use inside OnGUI, where GUI.skin may be read; the font scales
                    // with the screen: 21 points at 1080 high, never under 14.
                    m_labelStyle = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = Mathf.Max(14, Screen.height / 50),
                        fontStyle = FontStyle.Bold,
                    };
                }
                float flat = Flat(m_aim - transform.position);
                float range = RocketLauncher.SubRange();
                int loaded = m_lined.Count + m_landings.Count;
                int room = AtOnce();
                // A full queue says to wait; in range, the click or ride hint with the count; out
                // of range, how far it will pull in.
                string text = loaded >= room
                    ? (room == 1 ? "A troll is on his way: wait for him to land"
                                 : Text($"{room} trolls lined up or in the air"))
                    : flat <= range
                        ? (RideHeld() ? Text($"Shift + Ctrl + click: RIDE a troll here ({flat:0} m)")
                                      : Text($"Left click: a troll here ({flat:0} m)"))
                          + (room > 1 ? Text($", {loaded} of {room} lined up or flying") : "")
                        : Text($"Too far: {flat:0} m (it pulls in to {range:0} m)");
                Vector3 pointer = ZInput.pointerPosition;
                // GUI y runs down from the top while the pointer's y runs up, so it is flipped;
                // the label sits 18 pixels right of the cursor.
                Rect place = new Rect(pointer.x + 18f, Screen.height - pointer.y - 10f, 520f, 40f);
                Color previous = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                // A dark copy 2 pixels down and right as a shadow, then the text in yellow within
                // range or red beyond it.
                GUI.Label(new Rect(place.x + 2f, place.y + 2f, place.width, place.height), text, m_labelStyle);
                GUI.color = flat <= range
                    ? new Color(1f, 0.85f, 0.3f, 1f)
                    : new Color(1f, 0.4f, 0.3f, 1f);
                GUI.Label(place, text, m_labelStyle);
                GUI.color = previous;
            }
            catch (Exception)
            {
                // Any failure stops the label until the next aim reading.
                m_aimValid = false;
            }
        }

        // ----- alone: give up and dive ----------------------------------------------

        private void StepAlone(float now)
        {
            Player player = Player.m_localPlayer;
            // The clock resets while he is not waiting, has a rider, has no player, or the player
            // is within 150 m flat distance.
            if ((m_phase != Phase.Floating && m_phase != Phase.Approaching) || m_rider != null || player == null
                || Flat(player.transform.position - transform.position) <= 150f)
            {
                m_aloneSince = -1f;
                return;
            }
            // The first frame alone starts the clock; past SubRules.AloneSeconds he dives.
            if (m_aloneSince < 0f)
            {
                m_aloneSince = now;
            }
            else if (now - m_aloneSince > SubRules.AloneSeconds)
            {
                Dive("nobody came near him for " + 45f.ToString("0", CultureInfo.InvariantCulture) + " s");
            }
        }

        /// <summary>
        ///     Goes under: lets the rider off beside him, closes the hatches and dives.
        /// </summary>
        private void Dive(string why)
        {
            // A second call while diving or gone does nothing.
            if (m_phase == Phase.Diving || m_gone)
            {
                return;
            }
            if (m_rider != null)
            {
                if (m_seat != null)
                {
                    // A rider is put beside him in the water and released with the neck hatch
                    // closing.
                    m_seat.position = transform.TransformPoint(new Vector3(2.4f * m_size, 0f, m_neckTop.z));
                }
                Release(true);
            }
            // The map is closed and both hatches shut before the dive starts.
            CloseMap();
            m_neckWanted = 0f;
            m_buttWanted = 0f;
            SetPhase(Phase.Diving);
            WaterFx.Deep(transform.position, 2f);
            // Cleared only when it still points here, so a newer submarine stays registered.
            if (ReferenceEquals(s_current, this))
            {
                s_current = null;
            }
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] going under: " + why + ".");
        }

        private void TakeDown(string why)
        {
            // Marked gone before releasing, so Update stops at once and TakeDown runs only once.
            if (m_gone)
            {
                return;
            }
            m_gone = true;
            Release(false);
            WeaponsOfMassDestructionPlugin.Log.LogInfo("[Sub] taken down: " + why + ".");
            Destroy(gameObject);
        }

        private void SetPhase(Phase phase)
        {
            // Every phase timer counts from the moment it was set here.
            m_phase = phase;
            m_phaseAt = Time.time;
        }

        private void OnDestroy()
        {
            // Tidies everything this object put outside itself: the registration, the rider, the
            // map, every pin, the camera object and the copied materials.
            if (ReferenceEquals(s_current, this))
            {
                s_current = null;
            }
            if (m_rider != null)
            {
                Release(false);
            }
            ShowRider();
            CloseMap();
            foreach (Minimap.PinData pin in m_linedPins)
            {
                RemovePin(pin);
            }
            foreach (Minimap.PinData pin in m_flyingPins)
            {
                RemovePin(pin);
            }
            m_lined.Clear();
            m_linedPins.Clear();
            m_linedRide.Clear();
            m_landings.Clear();
            m_flyingPins.Clear();
            if (m_camera != null)
            {
                // The camera is not his child, so it would outlive him otherwise.
                Destroy(m_camera.gameObject);
            }
            // The materials copied for him
            foreach (Material material in new[] { m_iron, m_dark, m_fartMaterial })
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
        }

        // ----- the doodad controller ------------------------------------------------

        public void OnUseStop(Player player)
        {
        }

        /// <summary>
        /// Only while seated does input drive him: forward and back as throttle, left and right as
        /// rudder, run as turbo; in every other phase they are zeroed.
        /// </summary>
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            // moveDir: x right, z forward
            if (m_phase == Phase.Seated)
            {
                m_throttle = Mathf.Clamp(moveDir.z, -1f, 1f);
                m_rudder = Mathf.Clamp(moveDir.x, -1f, 1f);
                m_turbo = run;
            }
            else
            {
                m_throttle = m_rudder = 0f;
                m_turbo = false;
            }
        }

        public Component GetControlledComponent()
        {
            return this;
        }

        public Vector3 GetPosition()
        {
            // The seat while it exists, else the root.
            return m_seat != null ? m_seat.position : transform.position;
        }

        public bool IsValid()
        {
            // Valid only while he exists, is not gone and has a rider.
            return this != null && !m_gone && m_rider != null;
        }

        // ----- water, ground, meter, talk -------------------------------------------

        private static float WaterLevel()
        {
            // The zone's sea level, or 30 when there is no zone system.
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        }

        private static float WaterAt(Vector3 point)
        {
            float general = WaterLevel();
            try
            {
                // A liquid level is accepted only within 5 m of the zone level; with the zone at
                // 30, a reading of 40 or NaN falls back to 30.
                float level = Floating.GetLiquidLevel(point, 1f, LiquidType.All);
                if (FxLocal.IsFinite(level) && level > general - 5f && level < general + 5f)
                {
                    return level;
                }
            }
            catch (Exception)
            {
                // The flat zone level below
            }
            return general;
        }

        private static float GroundAt(Vector3 point)
        {
            // Terrain height from the zone system, else the world generator's height, else the sea
            // level.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float h))
            {
                return h;
            }
            return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point.x, point.z) : WaterLevel();
        }

        private static float Flat(Vector3 v)
        {
            // Horizontal distance, height ignored.
            return new Vector2(v.x, v.z).magnitude;
        }

        private static void Tell(Player player, string text, MessageHud.MessageType where = MessageHud.MessageType.Center)
        {
            // A null player or a throwing message is skipped; callers log separately.
            try
            {
                if (player != null)
                {
                    player.Message(where, text);
                }
            }
            catch (Exception)
            {
                // The log has the line
            }
        }

        /// <summary>Invariant-culture string.</summary>
        private static string Text(FormattableString text)
        {
            // Invariant culture, so numbers are written with a dot whatever the player's locale.
            return text.ToString(CultureInfo.InvariantCulture);
        }
    }
}
