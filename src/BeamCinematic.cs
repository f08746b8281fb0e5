using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // The camera's wiring for the beam's shot (BeamRules.cs holds the timing
    // and the maths). It asks the game for the cutscene mode and the field
    // of view, hands the wanted pose back and keeps the menu shut while the
    // shot is on.
    //
    // Nothing here may fail the engine or break anyone else's mod: every
    // patch holds a catch-all, and a patch that cannot be placed is named
    // in the log instead.
    internal static class BeamCinematic
    {
        /// <summary>
        /// If the runner stops ticking (an error, a disabled object), the patches drop the shot
        /// within half a second and the game gets its camera back, even though Running is still
        /// true.
        /// </summary>
        private const float TickedWithin = 0.5f;
        private const int MenuShutFrames = 3;

        internal const float MinViewFov = 5f;
        internal const float MaxViewFov = 120f;

        private static BeamCinematicRunner s_runner;
        private static float? s_viewFov;
        private static Transform s_viewFovPoint;
        private static bool s_patched;
        private static bool s_menuPatched;
        /// <summary>
        /// Starts far in the past so no frame counts as just after a skip before the first skip. At
        /// frame 0, 0 - (-100) = 100, which is past MenuShutFrames.
        /// </summary>
        private static int s_skipFrame = -100;
        private static bool s_offNoted;
        private static Camera s_gameCamera;
        private static GameCamera s_gameCameraOf;

        // What the runner stops running at, whatever happens: the shot's own
        // length and a margin for lag.
        internal static float MostRealSeconds
        {
            get { return (float)BeamRules.CinematicSeconds + 4f; }
        }

        // Wires the patches in once. Every patch that cannot be placed is
        // named in the log and the cinematic simply does without it.
        internal static void Install(Harmony harmony)
        {
            // Marked as installed before patching, so a patch that failed is not tried again on a
            // second call.
            if (s_patched || harmony == null)
            {
                return;
            }
            s_patched = true;
            var done = new List<string>();
            var missing = new List<string>();
            Patch(harmony, typeof(Player), "InCutscene", "AfterInCutscene", false,
                "a postfix on Player.InCutscene (the HUD hidden, no input)", done, missing);
            Patch(harmony, typeof(GameCamera), "UpdateListner", "AfterUpdateListner", false,
                "a postfix on GameCamera.UpdateListner (the sound at the shot, the shot's and ViewFov's field of view)", done, missing);
            s_menuPatched = Patch(harmony, typeof(Menu), "Show", "BeforeMenuShow", true,
                "a prefix on Menu.Show (Escape skips, the menu stays shut)", done, missing);
            WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Beam] cinematic ready: " +
                done.Count + " patch(es): " + string.Join("; ", done.ToArray()) +
                (missing.Count > 0 ? "; NOT: " + string.Join("; ", missing.ToArray()) : ""));
        }

        // Starts the cinematic for an order. Never throws; a failure is
        // logged and the beam goes on without it.
        internal static void Begin(LaunchOrder order)
        {
            try
            {
                if (Settings.TitanCinematic != null && !Settings.TitanCinematic.Value)
                {
                    if (!s_offNoted)
                    {
                        s_offNoted = true;
                        WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Beam] no cinematic: Visual / " +
                            "TitanCinematic is off");
                    }
                    return;
                }
                // Needs a world, a local player and finite pad and target positions. Otherwise the
                // beam runs with no cinematic.
                if (ZNet.instance == null || Player.m_localPlayer == null ||
                    !FxLocal.IsFinite(order.Pad) || !FxLocal.IsFinite(order.Target))
                {
                    return;
                }
                // A second order while one runs: the new one takes over.
                if (s_runner != null)
                {
                    // End clears s_runner through Gone before the new runner takes the slot.
                    s_runner.End("another beam took its place");
                }
                var go = new GameObject("WMD_BeamCinematic");
                var runner = go.AddComponent<BeamCinematicRunner>();
                // No GUILayout is used in OnGUI, so Unity's layout pass is turned off.
                runner.useGUILayout = false;
                runner.Set(order);
                s_runner = runner;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Beam] no cinematic for this beam: " +
                    e.GetType().Name + ": " + e.Message);
            }
        }

        // Whether a shot is running and its runner ticked within the last
        // half second.
        internal static bool Active
        {
            get { return Live(); }
        }

        // Where the camera wants to be and what way it wants to look, or
        // false when no shot is on.
        internal static bool Camera(out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            var runner = s_runner;
            if (!Live() || runner == null)
            {
                return false;
            }
            float fov;
            // Only the position and rotation are handed back. The field of view is applied in
            // AfterUpdateListner.
            return runner.Pose(out position, out rotation, out fov);
        }

        // A field of view held while the local player stays on the camera
        // point he had when it was set, clamped to the allowed range. Null
        // when there is none.
        internal static float? ViewFov
        {
            get { return s_viewFov; }
            set
            {
                // Null, zero, negative, NaN (NaN > 0 is false) and infinite values all clear the
                // held field of view. Others are clamped: 200 becomes 120 and 2 becomes 5.
                if (value.HasValue && value.Value > 0f && !float.IsInfinity(value.Value))
                {
                    s_viewFov = Mathf.Clamp(value.Value, MinViewFov, MaxViewFov);
                    Player player = Player.m_localPlayer;
                    // The camera point is recorded with the value. ViewFovHolds drops the held
                    // field of view once the player is on another point or detached.
                    s_viewFovPoint = player != null ? player.GetAttachCameraPoint() : null;
                }
                else
                {
                    s_viewFov = null;
                    s_viewFovPoint = null;
                }
            }
        }

        // Ends the shot at once and keeps the menu shut for a few frames
        // (BeforeMenuShow's frame check, set here).
        internal static void Skip()
        {
            var runner = s_runner;
            if (runner != null)
            {
                s_skipFrame = Time.frameCount;
                runner.End("skipped");
            }
        }

        // The runner's last word (ended or destroyed).
        internal static void Gone(BeamCinematicRunner runner)
        {
            if (s_runner == runner)
            {
                s_runner = null;
            }
        }

        // Marks this frame as a skip, so the menu stays shut for a few
        // frames; the runner ends itself.
        internal static void Skipped()
        {
            s_skipFrame = Time.frameCount;
        }

        private static bool Live()
        {
            var runner = s_runner;
            return runner != null && runner.Running &&
                   Time.unscaledTime - runner.TickedAt < TickedWithin;
        }

        // One patch: the method by name, the prefix or the postfix in this
        // class. False when it could not be placed, with the reason added
        // to the missing list.
        private static bool Patch(Harmony harmony, Type type, string method, string mine,
            bool prefix, string what, List<string> done, List<string> missing)
        {
            try
            {
                // Only the overload with no parameters is matched.
                MethodInfo original = type.GetMethod(method,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                    Type.EmptyTypes, null);
                // The patch methods must stay private and static to be found here.
                var patch = typeof(BeamCinematic).GetMethod(mine,
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (original == null || patch == null)
                {
                    missing.Add(what + " (" + type.Name + "." + method + " was not found)");
                    return false;
                }
                if (prefix)
                {
                    harmony.Patch(original, prefix: new HarmonyMethod(patch));
                }
                else
                {
                    harmony.Patch(original, postfix: new HarmonyMethod(patch));
                }
                done.Add(what);
                return true;
            }
            catch (Exception e)
            {
                missing.Add(what + " (" + e.GetType().Name + ": " + e.Message + ")");
                return false;
            }
        }

        // Player.InCutscene's answer while the shot is on: the local player
        // counts as in a cutscene, which hides the HUD and stops input. A
        // true answer is never changed.
        private static void AfterInCutscene(Player __instance, ref bool __result)
        {
            try
            {
                // Only the local player is changed, and only from false to true.
                if (!__result && __instance == Player.m_localPlayer && __instance != null && Live())
                {
                    __result = true;
                }
            }
            catch (Exception)
            {
            }
        }

        // GameCamera.UpdateListner: while the shot is on, the listener
        // follows the camera and the shot's field of view is used; else a
        // held ViewFov, if any, is applied to the camera and the sky camera.
        private static void AfterUpdateListner(GameCamera __instance, AudioListener ___m_listner,
            bool ___m_freeFly)
        {
            try
            {
                // The free-fly camera is left alone.
                if (__instance == null || ___m_freeFly)
                {
                    return;
                }
                float fov = 0f;
                var runner = s_runner;
                if (runner != null && Live())
                {
                    if (___m_listner != null)
                    {
                        // The listener is moved to the camera, so what is heard matches the shot.
                        ___m_listner.transform.position = __instance.transform.position;
                    }
                    Vector3 position;
                    Quaternion rotation;
                    if (!runner.Pose(out position, out rotation, out fov))
                    {
                        fov = 0f;
                    }
                }
                // !(fov > 1f) also catches NaN. A shot with no usable pose leaves fov at 0, and
                // the held ViewFov then applies as if no shot were on.
                if (!(fov > 1f) && s_viewFov.HasValue && ViewFovHolds())
                {
                    fov = s_viewFov.Value;
                }
                if (!(fov > 1f))
                {
                    return;
                }
                // The Camera component is cached per GameCamera. It is fetched again when the
                // GameCamera changes or the cached camera was destroyed, because Unity's == null
                // is true for a destroyed object.
                if (s_gameCameraOf != __instance || s_gameCamera == null)
                {
                    s_gameCameraOf = __instance;
                    s_gameCamera = __instance.GetComponent<Camera>();
                }
                if (s_gameCamera != null)
                {
                    s_gameCamera.fieldOfView = fov;
                }
                if (__instance.m_skyCamera != null)
                {
                    __instance.m_skyCamera.fieldOfView = fov;
                }
            }
            catch (Exception)
            {
            }
        }

        // Whether the held ViewFov still applies: the local player is
        // attached, to a doodad, on the same camera point as when it was set.
        private static bool ViewFovHolds()
        {
            Player player = Player.m_localPlayer;
            if (player == null || s_viewFovPoint == null || player == null ||
                !player.IsAttached() || player.GetDoodadController() == null)
            {
                return false;
            }
            Transform point = player.GetAttachCameraPoint();
            return point == s_viewFovPoint && point != null;
        }

        // Menu.Show's prefix: the menu stays shut while the shot is on and
        // for a few frames after a skip.
        private static bool BeforeMenuShow()
        {
            try
            {
                // The menu stays shut while a shot runs and for the skip frame plus MenuShutFrames
                // frames after it. A skip at frame 100 keeps it shut on frames 100 to 103 (103 -
                // 100 = 3 is not > 3) and lets it open on 104. If anything throws, true lets the
                // game's own Show run.
                return !Live() && Time.frameCount - s_skipFrame > MenuShutFrames;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // Whether the menu's own patch could be placed.
        internal static bool MenuPatched
        {
            get { return s_menuPatched; }
        }
    }

    // The shot on each frame: the clock, the skip key, the volume, the
    // camera's pose and the two bars. Camera spots are checked against
    // the ground and anything in the way of the view.
    internal sealed class BeamCinematicRunner : MonoBehaviour
    {
        private const int GuiDepth = 95;
        private const string Hint = "Esc: skip";

        private LaunchOrder m_order;
        private double m_press;
        private float m_radius;
        private BeamVec m_ground;
        private BeamVec m_side;
        private BeamVec m_ahead;
        private float m_madeAt;
        private bool m_ended;
        private bool m_broken;
        private float m_volumeBefore = 1f;
        private bool m_volumeTouched;
        private bool m_twoSet;
        private BeamVec m_twoSide;        // the swing's chosen way
        private BeamVec m_calmSide;
        private double m_twoFloor;
        private double m_twoLift;
        private double m_calmFloor;
        private double m_calmLift;
        private double m_wideFloor = double.NaN;
        private double m_frontFloor = double.NaN;
        private double m_finaleFloor = double.NaN;
        private double m_afterFloor;
        private double m_domeScale = 1;   // the dome's reach over this beam: BeamRules.cs
        private double m_twoTurn;
        private GUIStyle m_hintStyle;
        private int m_shotSeen;

        /// <summary>
        /// Until Set runs, unscaledTime - (-100) is well over TickedWithin, so Live() stays false
        /// for a runner that was never set.
        /// </summary>
        internal float TickedAt { get; private set; } = -100f;
        internal bool Running { get; private set; }

        internal void Set(LaunchOrder order)
        {
            m_order = order;
            // The shot's zero is 3.4 s of network time before the impact. Every elapsed value
            // below counts from here.
            m_press = order.ImpactTime - BeamRules.StrikeSeconds;
            // A radius that is ≤ 1, NaN (NaN > 1 is false) or infinite falls back to 200.
            m_radius = order.BlastRadius > 1f && !float.IsInfinity(order.BlastRadius) ? order.BlastRadius : 200f;
            m_ground = Of(order.Target);
            m_madeAt = Time.unscaledTime;
            // The framing follows the titan's figure, its right and its up;
            // without a figure, the camera's own way, made level.
            TitanFigure figure = BeamFx.Figure(order);
            Vector3 side;
            Vector3 ahead;
            if (figure != null)
            {
                side = figure.transform.right;
                ahead = figure.transform.up;
            }
            else
            {
                Vector3 eye;
                Vector3 look;
                FxLocal.TryGetView(out eye, out look);
                look.y = 0f;
                // A view straight up or down leaves no level length, so forward is used. Cross(up,
                // ahead) is the right-hand side in Unity's left-handed axes: Cross(up, forward) =
                // (1, 0, 0).
                ahead = look.sqrMagnitude > 0.0001f ? look.normalized : Vector3.forward;
                side = Vector3.Cross(Vector3.up, ahead);
            }
            m_side = Of(side);
            m_ahead = Of(ahead);
            m_domeScale = BeamRules.DomeScale(m_radius, Vector3.Distance(order.Pad, order.Target));
            Running = true;
            TickedAt = Time.unscaledTime;
            // Saved before any Update scales the volume, so End can put back the player's own
            // level.
            m_volumeBefore = AudioListener.volume;
            WeaponsOfMassDestructionPlugin.Log?.LogInfo(Text(FormattableStringFactory.Create("[Beam] cinematic: {0} shots for a beam of {1:0.#} s: " +
                "the ground below, calm, to {2:0.0} s; his mouth as the beam bursts out, to {3:0.0} s; " +
                "all of it from far off, to {4:0.0} s; the ground where it hits, {5:0} m from it, to {6:0.0} s; ",
                BeamRules.Inserts ? "eight" : "six", BeamRules.BeamSeconds,
                BeamRules.CalmUntil, BeamRules.MouthUntil, BeamRules.WideUntil,
                BeamRules.TwoDistance(0, m_radius, m_domeScale), BeamRules.GroundUntil)) +
                (BeamRules.Inserts ? Text(FormattableStringFactory.Create("his face from below, to {0:0.0} s; from above him, to {1:0.0} s; ",
                    BeamRules.FrontUntil, BeamRules.DownUntil)) : "") +
                Text(FormattableStringFactory.Create("the last burst from far off, to {0:0.0} s; " +
                "the destruction from above, to {1:0.0} s; Esc skips",
                BeamRules.FinaleUntil, BeamRules.CinematicSeconds)) +
                (figure != null ? "" : " (his figure was not given: framed by the camera's way)") +
                (BeamCinematic.MenuPatched ? "" : "; the menu's patch is missing: Esc also opens the menu"));
        }

        private void Update()
        {
            if (m_ended || m_broken)
            {
                return;
            }
            try
            {
                ZNet net = ZNet.instance;
                Player player = Player.m_localPlayer;
                if (net == null || ZNetScene.instance == null)
                {
                    End("the world closed");
                    return;
                }
                if (player == null || player.IsDead())
                {
                    End("the player is gone");
                    return;
                }
                // Measured on unscaled local time, so the runner ends even if the network clock
                // stalls or jumps.
                if (Time.unscaledTime - m_madeAt > BeamCinematic.MostRealSeconds)
                {
                    End("it outlived its time");
                    return;
                }
                double now = RocketFlight.NetSeconds(net);
                double elapsed = now - m_press;
                int shot = BeamRules.ShotAt(elapsed);
                // Shot 0 means no shot. It ends the runner only once the elapsed time is past the
                // whole cinematic, not before the first shot.
                if (shot == 0 && elapsed >= BeamRules.CinematicSeconds)
                {
                    End(null);
                    return;
                }
                if (shot >= 1 && !m_twoSet)
                {
                    SetUpTwo();
                }
                // The highest shot reached, for the log at the end.
                m_shotSeen = Math.Max(m_shotSeen, shot);
                // Escape or the pad's B skips, but not in the shot's first
                // moment.
                if (elapsed > 0.3 &&
                    (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
                {
                    // Marks the frame before End, so the same Escape press cannot open the menu
                    // through Menu.Show later in this frame or the next few.
                    BeamCinematic.Skipped();
                    End("skipped");
                    return;
                }
                // The volume follows the shot's hearing curve, from the
                // level it had when the shot began.
                AudioListener.volume = m_volumeBefore * (float)BeamRules.Hearing(elapsed);
                // Marks that the volume now differs from the saved level and must be put back on
                // the end.
                m_volumeTouched = true;
                // Ticked only after a frame went through without error, which is what Live()
                // reads.
                TickedAt = Time.unscaledTime;
            }
            catch (Exception e)
            {
                // Broken is set before End, so Update, OnGUI and Pose all stop answering at once.
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Beam] the cinematic failed and was ended: " + e);
                End("an error");
            }
        }

        // Where the camera stands, what way it looks and its field of view
        // at the shot's moment, or false when no shot is on or the pose is
        // not usable. It never throws.
        internal bool Pose(out Vector3 position, out Quaternion rotation, out float fieldOfView)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            fieldOfView = 0;
            if (m_ended || m_broken || ZNet.instance == null)
            {
                return false;
            }
            try
            {
                double elapsed = RocketFlight.NetSeconds(ZNet.instance) - m_press;
                // A clock that is slightly behind gives a negative elapsed time. It is read as 0
                // so ShotAt never sees a time before the start.
                int shot = BeamRules.ShotAt(elapsed < 0 ? 0 : elapsed);
                if (shot == 0)
                {
                    return false;
                }
                // Pose can be asked for by the camera patch before Update has seen shot one, so
                // the spots are placed here too if needed.
                if (!m_twoSet)
                {
                    SetUpTwo();
                }
                BeamShot made;
                switch (shot)
                {
                    case 1:
                        // The ground below, calm.
                        made = BeamRules.ShotCalm(m_ground, m_calmSide, m_calmFloor, m_calmLift);
                        break;
                    case 2:
                    {
                        BeamVec mouth = Of(BeamFx.Mouth(m_order));
                        made = BeamRules.ShotMouth(elapsed, mouth, m_ground, m_side, m_ahead);
                        break;
                    }
                    case 3:
                    {
                        BeamVec mouth = Of(BeamFx.Mouth(m_order));
                        made = BeamRules.ShotWide(mouth, m_ground, m_side, WideFloor(mouth));
                        break;
                    }
                    case 4:
                        made = BeamRules.ShotTwo(elapsed, m_ground, m_twoSide, m_radius, m_twoFloor, m_twoLift, m_domeScale);
                        break;
                    case 5:
                    {
                        BeamVec mouth = Of(BeamFx.Mouth(m_order));
                        made = BeamRules.ShotFront(elapsed, mouth, m_ground, m_side, m_ahead, FrontFloor(mouth));
                        break;
                    }
                    case 6:
                    {
                        BeamVec mouth = Of(BeamFx.Mouth(m_order));
                        made = BeamRules.ShotDown(elapsed, mouth, m_ground, m_side, m_ahead, m_radius, m_domeScale);
                        break;
                    }
                    case 7:
                    {
                        BeamVec mouth = Of(BeamFx.Mouth(m_order));
                        made = BeamRules.ShotFinale(elapsed, mouth, m_ground, m_side, m_radius, FinaleFloor(mouth));
                        break;
                    }
                    default:
                        made = BeamRules.ShotAfter(elapsed, m_ground, m_side, m_radius, m_afterFloor);
                        break;
                }
                Vector3 at = To(made.At);
                Vector3 forward = To(made.Forward);
                Vector3 up = To(made.Up);
                // A zero or non-finite forward cannot be given to LookRotation, so the frame is
                // left to the game's own camera.
                if (!FxLocal.IsFinite(at) || !FxLocal.IsFinite(forward) ||
                    forward.sqrMagnitude < 1e-6f)
                {
                    return false;
                }
                position = at;
                // An up of no length falls back to the world's up.
                rotation = Quaternion.LookRotation(
                    forward,
                    up.sqrMagnitude > 1e-6f ? up : Vector3.up);
                fieldOfView = (float)made.FieldOfView;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Picks the camera's spots for the calm shot and the swing, and
        // the ground under the last shot, once per beam.
        private void SetUpTwo()
        {
            // Set first, so a throw in the placing below is not repeated with all its raycasts on
            // every frame.
            m_twoSet = true;
            // The layers that can block the view; the titan's own figure is
            // left out of the tests.
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "terrain", "viewblock");
            TitanFigure figure = BeamFx.Figure(m_order);
            // The root is used so every collider under the titan is skipped, not only the figure's
            // own.
            Transform titan = figure != null ? figure.transform.root : null;
            string twoNote = Place(false, mask, titan, out m_twoSide, out m_twoFloor, out m_twoLift, out m_twoTurn);
            string calmNote = Place(true, mask, titan, out m_calmSide, out m_calmFloor, out m_calmLift, out _);
            // The highest ground under the last shot, sampled over its beats.
            m_afterFloor = double.NegativeInfinity;
            // The last shot's ground is sampled at FinaleUntil + 0, 1.2, 2.4, 3.6 and 4.8 s (i *
            // 0.25 * 4.799). The highest is kept.
            for (int i = 0; i <= 4; i++)
            {
                double until = BeamRules.FinaleUntil + i * 0.25 * 4.799;
                m_afterFloor = Math.Max(m_afterFloor, Highest(BeamRules.AfterAt(until, m_ground, m_side, m_radius, double.NaN)));
            }
            WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Beam] cinematic, the ground below: " + calmNote +
                "; the ground where it hits: " + twoNote);
        }

        // Tries each of the swing's turns round the strike: the floor is
        // the highest ground at the spot, the lift what keeps the land in
        // sight, then raised by steps until nothing is in the way. The
        // first clear spot is taken; else the least lifted one, with the
        // first obstacle met named in the returned description.
        private string Place(bool calm, int mask, Transform titan, out BeamVec bestSide,
            out double bestFloor, out double bestLift, out double bestTurn)
        {
            // The swing turns round the titan's side made level.
            BeamVec pivot = new BeamVec(m_side.X, 0, m_side.Z).Unit(new BeamVec(1, 0, 0));
            bestLift = double.PositiveInfinity;
            bestFloor = m_ground.Y;
            bestTurn = 0;
            bestSide = pivot;
            bool found = false;
            string least = null;
            // 14 samples along the line at t = 1/15 to 14/15. Neither the camera's spot nor the
            // strike itself is sampled.
            var floor = new double[14];
            double[] moments = calm
                ? new double[]{ 0 }
                : new double[]{ BeamRules.WideUntil, BeamRules.GroundUntil - 0.001 };
            // The view is aimed 8 m over the strike for the calm shot and 2 m over it for the
            // swing.
            Vector3 target = To(m_ground) + Vector3.up * (calm ? 8f : 2f);
            // The swing's test reaches 15 m past the distance from its spot to the blast's edge.
            // The calm shot tests 70 m.
            float reach = calm ? 70f : (float)(BeamRules.TwoDistance(0, m_radius, m_domeScale) - m_radius) + 15f;
            foreach (double degrees in BeamRules.TwoTurns)
            {
                BeamVec course = BeamRules.TurnLevel(pivot, degrees);
                double courseFloor = double.NegativeInfinity;
                double courseLift = 0;
                foreach (double moment in moments)
                {
                    BeamVec spot = calm
                        ? BeamRules.CalmAt(m_ground, course, double.NaN, 0)
                        : BeamRules.TwoAt(moment, m_ground, course, m_radius, double.NaN, 0, m_domeScale);
                    courseFloor = Math.Max(courseFloor, Highest(spot));
                }
                foreach (double moment in moments)
                {
                    BeamVec spot = calm
                        ? BeamRules.CalmAt(m_ground, course, courseFloor, 0)
                        : BeamRules.TwoAt(moment, m_ground, course, m_radius, courseFloor, 0, m_domeScale);
                    // The ground along the line from the camera's spot to
                    // the strike, and the lift that clears it.
                    for (int i = 0; i < floor.Length; i++)
                    {
                        double t = (i + 1.0) / (floor.Length + 1.0);
                        floor[i] = BeamPicture.GroundAt(To(spot + (m_ground - spot) * t), (float)m_ground.Y);
                    }
                    double lift = BeamRules.ClearLift(floor, spot.Y, m_ground.Y + 2, 3);
                    if (!double.IsNaN(lift))
                    {
                        courseLift = Math.Max(courseLift, lift);
                    }
                }
                // Raised by steps over the clearing lift, up to 45 m.
                foreach (double rise in new double[]{ 0, 10, 20, 35 })
                {
                    double lifted = courseLift + rise;
                    if (lifted > 45)
                    {
                        break;
                    }
                    // The blocking test uses only the swing's 5.2 s spot, not its later one.
                    string blocker = Blocked(To(calm
                        ? BeamRules.CalmAt(m_ground, course, courseFloor, lifted)
                        : BeamRules.TwoAt(BeamRules.WideUntil, m_ground, course, m_radius, courseFloor, lifted, m_domeScale)),
                        target, reach, mask, titan);
                    if (blocker == null)
                    {
                        bestSide = course;
                        bestFloor = courseFloor;
                        bestLift = lifted;
                        bestTurn = degrees;
                        found = true;
                        break;
                    }
                    // Only the first obstacle met over all courses is kept for the log.
                    least = least ?? blocker;
                }
                if (found)
                {
                    break;
                }
                // With no clear course, the one with the least clearing lift is kept. On a tie the
                // earlier turn wins.
                if (courseLift < bestLift)
                {
                    bestLift = courseLift;
                    bestFloor = courseFloor;
                    bestSide = course;
                    bestTurn = degrees;
                }
            }
            if (double.IsInfinity(bestFloor) || double.IsNaN(bestFloor))
            {
                bestFloor = m_ground.Y;
            }
            // An infinite lift (no course tried) becomes 0. Any lift is capped at 90 m.
            bestLift = double.IsInfinity(bestLift) ? 0 : Math.Min(bestLift, 90);
            // Only used for the log line: the camera's height over the ground, 6 or 8 m plus the
            // lift.
            double cameraLift = (calm ? 6 : 8) + bestLift;
            return Text(FormattableStringFactory.Create("{0}, the ground there {1:+0;-0} m against the strike, the camera {2:0} m over it",
                bestTurn == 0 ? "on his right" : Text(FormattableStringFactory.Create("turned {0:0} deg round the strike from his right", bestTurn)),
                bestFloor - m_ground.Y, cameraLift)) +
                   (found ? "" : " (in the way every way round: " + least + "; the least of it)");
        }

        // What is in the way at a camera spot, described for the log, or
        // null for clear: first anything overhead reaching down to within
        // 2 m of the camera, then anything on the line of sight toward the
        // target, up to the given reach. The titan's own figure is ignored.
        private static string Blocked(Vector3 at, Vector3 target, float reach,
            int mask, Transform titan)
        {
            // The ray starts 300 m above the spot and ends 2 m below it, so a roof or canopy over
            // the camera is found even when the camera is inside it.
            RaycastHit[] overhead = Physics.RaycastAll(at + Vector3.up * 300f,
                Vector3.down, 300f + 2f, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < overhead.Length; i++)
            {
                Collider collider = overhead[i].collider;
                if (collider == null || (titan != null && collider.transform.IsChildOf(titan)))
                {
                    continue;
                }
                if (overhead[i].point.y > at.y - 2f)
                {
                    return "over the camera, " + collider.transform.root.name;
                }
            }
            Vector3 toward = target - at;
            // Capped at the reach. A line of 1 m or less is not tested.
            float distance = Mathf.Min(reach, toward.magnitude);
            if (distance > 1f)
            {
                RaycastHit[] sight = Physics.RaycastAll(at, toward.normalized, distance,
                    mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < sight.Length; i++)
                {
                    Collider collider = sight[i].collider;
                    if (collider == null || (titan != null && collider.transform.IsChildOf(titan)))
                    {
                        continue;
                    }
                    return "in the way, " + collider.transform.root.name;
                }
            }
            return null;
        }

        // The highest ground round the wide shot's spot, worked out once.
        private double WideFloor(BeamVec mouth)
        {
            // NaN marks a floor not yet worked out.
            if (double.IsNaN(m_wideFloor))
            {
                m_wideFloor = Highest(BeamRules.WideAt(mouth, m_ground, m_side, double.NaN));
            }
            return m_wideFloor;
        }

        // The highest ground round the front shot's spots at its start
        // (GroundUntil) and its end (FrontUntil), worked out once.
        private double FrontFloor(BeamVec mouth)
        {
            if (double.IsNaN(m_frontFloor))
            {
                m_frontFloor = Math.Max(
                    Highest(BeamRules.ShotFront(BeamRules.GroundUntil, mouth, m_ground, m_side, m_ahead, double.NaN).At),
                    Highest(BeamRules.ShotFront(BeamRules.FrontUntil, mouth, m_ground, m_side, m_ahead, double.NaN).At));
            }
            return m_frontFloor;
        }

        // The highest ground anywhere the finale's camera passes through,
        // sampled over its beats and worked out once.
        private double FinaleFloor(BeamVec mouth)
        {
            if (double.IsNaN(m_finaleFloor))
            {
                double top = double.NegativeInfinity;
                for (int i = 0; i <= 4; i++)
                {
                    // Samples at DownUntil + 0, 0.65, 1.3, 1.95 and 2.6 s (i * 0.25 * 2.599).
                    double until = BeamRules.DownUntil + i * 0.25 * 2.599;
                    top = Math.Max(top, Highest(BeamRules.FinaleAt(until, mouth, m_ground, m_side, m_radius, double.NaN)));
                }
                m_finaleFloor = top;
            }
            return m_finaleFloor;
        }

        // The highest ground at a spot and 8 m to each side of it.
        private double Highest(BeamVec spot)
        {
            double top = double.NegativeInfinity;
            // The spot and four points 8 m from it along x and z, so the camera is kept above
            // nearby slopes as well as the ground right under it.
            foreach (BeamVec side in new BeamVec[]{ new BeamVec(0, 0, 0), new BeamVec(8, 0, 0), new BeamVec(-8, 0, 0), new BeamVec(0, 0, 8), new BeamVec(0, 0, -8) })
            {
                top = Math.Max(top, BeamPicture.GroundAt(To(spot + side), (float)m_ground.Y));
            }
            return top;
        }

        // The two bars, and the skip hint once they are tall enough.
        private void OnGUI()
        {
            if (m_ended || m_broken || !Running)
            {
                return;
            }
            try
            {
                Event e = Event.current;
                // Drawn on Repaint only, so the bars are drawn once per frame and not again on
                // other GUI events.
                if (e == null || e.type != EventType.Repaint || ZNet.instance == null)
                {
                    return;
                }
                GUI.depth = GuiDepth;
                double elapsed = RocketFlight.NetSeconds(ZNet.instance) - m_press;
                float height = (float)BeamRules.BarHeight(elapsed, Screen.width, Screen.height);
                // Bars under half a pixel are not drawn.
                if (height < 0.5f)
                {
                    return;
                }
                // The GUI colour is shared, so it is put back after the bars and the hint.
                Color before = GUI.color;
                GUI.color = BarColour;
                GUI.DrawTexture(new Rect(0, 0, Screen.width, height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0, Screen.height - height, Screen.width, height), Texture2D.whiteTexture);
                // The skip hint shows only once the bars are taller than 24 px.
                if (height > 24)
                {
                    if (m_hintStyle == null)
                    {
                        m_hintStyle = new GUIStyle(GUI.skin.label)
                        {
                            alignment = TextAnchor.LowerRight,
                            fontSize = Mathf.Max(12, Mathf.RoundToInt(Screen.height / 60f)),
                        };
                    }
                    GUI.color = HintColour;
                    // Kept off the right edge by 4% of the screen height: 43.2 px at 1080.
                    GUI.Label(new Rect(0, Screen.height - height, Screen.width - Screen.height * 0.04f, height), Hint, m_hintStyle);
                }
                GUI.color = before;
            }
            catch (Exception e)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Beam] the cinematic's bars could not be drawn: " + e);
                End("an error");
            }
        }

        // The end of the shot: the volume goes back, the end is logged and
        // the runner is destroyed; the camera goes back to the game as soon
        // as the patches stop seeing a shot.
        internal void End(string why)
        {
            // Only the first call does anything. Later calls, including the one caused by Destroy,
            // return at once.
            if (m_ended)
            {
                return;
            }
            m_ended = true;
            Running = false;
            // The volume is put back only if Update set it, so a runner that never ticked leaves
            // the listener alone.
            if (m_volumeTouched)
            {
                AudioListener.volume = m_volumeBefore;
            }
            // The static slot is freed before Destroy, so the patches stop seeing this shot in the
            // same frame.
            BeamCinematic.Gone(this);
            try
            {
                double elapsed = ZNet.instance != null ? RocketFlight.NetSeconds(ZNet.instance) - m_press : double.NaN;
                WeaponsOfMassDestructionPlugin.Log?.LogInfo(Text(FormattableStringFactory.Create("[Beam] cinematic over{0} at {1:0.0} s: ",
                    why != null ? " (" + why + ")" : "", elapsed)) +
                    (m_shotSeen >= 8
                        ? BeamRules.Inserts ? "all eight shots" : "all six shots"
                        : m_shotSeen >= 1 ? "shots one to " + m_shotSeen + "" : "no shot"));
            }
            catch (Exception)
            {
            }
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Covers a destroy without End, such as a scene unload. The volume and the static slot
            // are still put back.
            if (!m_ended)
            {
                m_ended = true;
                Running = false;
                if (m_volumeTouched)
                {
                    AudioListener.volume = m_volumeBefore;
                }
                BeamCinematic.Gone(this);
            }
        }

        private static BeamVec Of(Vector3 v)
        {
            return new BeamVec(v.x, v.y, v.z);
        }

        private static Vector3 To(BeamVec v)
        {
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }

        private static string Text(FormattableString text)
        {
            // The invariant culture keeps a point as the decimal mark in the log on every system.
            return text.ToString(CultureInfo.InvariantCulture);
        }

        private static readonly Color BarColour = new Color(0, 0, 0, 1);
        private static readonly Color HintColour = new Color(1, 1, 1, 0.55f);
    }
}
