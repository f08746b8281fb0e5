using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The rocket troll's face, filmed by a camera of its own and shown in a small window over the
    /// game's screen from the moment he has risen until a little after he is down.
    ///
    /// A stack that comes apart grows the window and shows the top troll's face beside a wide shot
    /// of the four arcs; the troll submarine shows his face beside a view from behind him; a volley
    /// of trolls shares one window with a pane for each. When his face is lost, the last half second
    /// of it is played again slowly.
    ///
    /// It never touches his flight: every step is guarded, and if anything about it fails the window
    /// is simply taken away; the launch is unaffected.
    /// </summary>
    public sealed class TrollCam : MonoBehaviour
    {
        private const string ObjectName = "WMD_TrollCam";
        private const float FieldOfView = 60f;
        private const float NearClip = 0.2f;
        private const float WideNearClip = 1f;
        private const float ChaseNearClip = 0.5f;
        private const float WideFollow = 2.5f;
        private const float CameraDepth = -10f;
        private const int GuiDepth = 99;
        private const float MaxLife = 180f;
        private const float FrameWidth = 3f;
        private const int NoiseWidth = 160;
        private const int NoiseHeight = 90;
        private const int MostLookFaults = 3;
        private const string ReplayLabel = "● REPLAY x0.25";

        private static readonly Color FrameColour = new Color(0.03f, 0.03f, 0.04f, 0.92f);

        private static TrollCam s_current;

        private Eye[] m_eyes = new Eye[0];
        private float[] m_owed = new float[0];       // time owed to each camera until its next picture
        private bool[] m_drawing = new bool[0];      // is this camera wanted this frame
        private float m_openedAt = -1f, m_splitAt = -1f, m_lostAt = -1f;
        private bool m_big, m_ended;
        private int m_lookFaults;             // errors the game gave the window's camera (the PostProcessing ones)
        private bool m_lookDropped;           // the picture settings were taken off for those errors
        private bool m_hearing;               // subscribed to the game's log
        private string m_lookNote = "";       // what the window's picture settings were doing at the start
        private Texture2D m_noise;
        private TrollCamSide m_side;
        private float m_size;
        private float m_madeAt;
        private TrollCamState m_state;
        private bool m_broken;
        private int m_frames, m_splitFrames, m_releasedPictures;

        // After the stack came apart: his face, and a wide shot of the four arcs from the side.
        private Transform[] m_trolls = new Transform[0];
        private Vector3[] m_seen = new Vector3[0];
        private bool[] m_landed = new bool[0];
        private Vector3 m_splitPoint;                // where the stack came apart: the four trolls' middle
        private Vector3 m_heading = Vector3.forward; // the way the stack was going, over the ground
        private Vector3 m_widePos, m_wideLook;       // the wide camera, eased between updates
        private bool m_wideSet;
        private float m_lastLanding = -1f;           // when the last troll to land landed
        private float m_wideAspect = 1f;             // the wide camera's aspect
        private readonly double[] m_px = new double[8], m_py = new double[8], m_pz = new double[8];

        // Volley mode: one window for the whole volley, a pane for every troll that rises. From the
        // second troll on the window grows and is cut into four panes.
        private long m_volley;
        private int m_joined;
        private float m_gridAt = -1f;

        // The troll submarine: his face and, beside it, a camera behind him looking ahead along his flight.
        private bool m_chase;
        private Transform m_root;                     // his root: his place and his facing
        private Transform m_nozzle;                   // his butt, for the camera behind it
        private Vector3 m_chaseHeading = Vector3.forward;
        private bool m_chasePlaced;                   // the camera behind him has been placed at least once
        private float m_landedAt = -1f;               // when he was reported down

        // The slow-motion replay of his last moments.
        private RenderTexture[] m_ring;
        private float[] m_ringAt;
        private int m_ringNext, m_ringCount;
        private bool m_ringOwed;
        private float m_ringOwedAt;
        private readonly List<int> m_replay = new List<int>();
        private float m_replaySpan;
        private float m_replayFrom = -1f, m_replayEnd = -1f;
        private bool m_replayTried;
        private bool m_replayFailed;
        private GUIStyle m_replayStyle;

        /// <summary>
        /// A window over the game's screen for this launch, or nothing at all: off, no face to film,
        /// not the local player's launch, or no camera to copy. It is never worth spoiling a
        /// launch to get one up.
        /// </summary>
        internal static TrollCam TryBegin(RocketModel model, LaunchOrder order)
        {
            return TryBegin(model, order, out _);
        }

        /// <summary>
        /// As TryBegin(RocketModel,LaunchOrder), but gives the pane this launch took in a volley's
        /// window, or -1 for every launch that has no pane of its own.
        /// </summary>
        internal static TrollCam TryBegin(RocketModel model, LaunchOrder order, out int slot)
        {
            slot = -1;
            GameObject host = null;
            try
            {
                TrollCamSide window = Settings.TrollCamWindow != null ? Settings.TrollCamWindow.Value : 0;
                if (window == TrollCamSide.Off || model == null || model.Head == null)
                {
                    return null;
                }

                if (order.Shot == OrbitShot.Gun)
                {
                    return null;
                }
                Transform face = model.Head.Find("WMD_FaceView");
                if (face == null)
                {
                    return null;
                }

                Player me = Player.m_localPlayer;
                // A launch with no shooter (0) is shown to whoever is the local player.
                if (order.Shooter != 0L && (me == null || me.GetPlayerID() != order.Shooter))
                {
                    return null;                          // not yours to watch
                }
                Camera main = Utils.GetMainCamera();
                if (main == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo("[TrollCam] no window: the game has no camera right now.");
                    return null;                          // no camera of the game's to take settings from
                }

                float size = TrollCamRules.Size(Settings.TrollCamSize != null ? Settings.TrollCamSize.Value : TrollCamRules.DefaultSize);
                bool single = order.Shot == OrbitShot.Single;
                // A volley needs a volley id, more than one troll, and no stack.
                bool volleying = !single && order.Volley != 0L && !order.Stack;
                if (volleying && SubRules.AtOnce(Settings.SubTrollsAtOnce != null ? Settings.SubTrollsAtOnce.Value : 1) > 1)
                {
                    // More than one troll up at once: one window, with a pane for each of them.
                    return JoinVolley(model, face, main, order, window, out slot);
                }

                // The view from behind needs his nozzle. Without one, the submarine gets the face
                // alone.
                bool chasing = (single || volleying) && model.Nozzle != null;

                // No room, no window: a window that could not show a picture is a camera left on.
                TrollCamWindow cut = TrollCamRules.Window(Screen.width, Screen.height, window, size, 1f);
                // Written as !(>= 1) so a NaN height also gives no window.
                if (!(cut.Height >= 1f))
                {
                    return null;
                }
                int picWidth, picHeight;
                TrollCamRules.PictureSize(cut.Height, out picWidth, out picHeight);

                // A stack of at least four trolls comes apart later: then the window grows and shows
                // two pictures. The submarine's two pictures are there from the start.
                bool racing = order.Stack && model.Members != null && model.Members.Length >= 4;

                // Each of the two pictures is half of the grown window.
                TrollCamWindow half = TrollCamRules.Half(TrollCamRules.Window(Screen.width, Screen.height, window, size * Grow(), 1f), 1, Gap());
                int paneWidth, paneHeight;
                TrollCamRules.PaneSize(half.Width, half.Height, out paneWidth, out paneHeight);
                if (chasing)
                {
                    picWidth = paneWidth;
                    picHeight = paneHeight;
                }

                if (s_current != null)
                {
                    // Only one window at a time. The old one ends before the new one is made.
                    s_current.End("another launch took its place");
                }

                host = new GameObject(ObjectName);
                TrollCam cam = host.AddComponent<TrollCam>();
                cam.useGUILayout = false;
                cam.m_big = order.Big || order.Stack;
                cam.m_side = window;
                cam.m_size = size;
                cam.m_madeAt = Time.unscaledTime;
                cam.m_noise = MakeNoise();
                cam.m_eyes = new Eye[racing || chasing ? 2 : 1];

                cam.m_eyes[0] = cam.MakeEye(0, face, model.Body, main, picWidth, picHeight, true, false);
                if (chasing)
                {
                    // The camera behind his butt, looking ahead along his flight.
                    cam.m_eyes[1] = cam.MakeEye(1, null, model.Body, main, paneWidth, paneHeight, false, false);
                    cam.m_eyes[1].Chase = true;
                    cam.m_eyes[1].Camera.nearClipPlane = ChaseNearClip;
                    // The far clip is at least 5000 m.
                    cam.m_eyes[1].Camera.farClipPlane = Mathf.Max(main.farClipPlane, 5000f);
                    cam.m_chase = true;
                    cam.m_root = model.transform;
                    cam.m_nozzle = model.Nozzle;
                    Vector3 chasing3 = order.Target - order.Pad;
                    chasing3.y = 0f;
                    // The heading is measured over the ground. A target within 0.01 m of the pad
                    // falls back to world forward.
                    cam.m_chaseHeading = chasing3.sqrMagnitude > 0.0001f ? chasing3.normalized : Vector3.forward;
                }
                else if (racing)
                {
                    // His face moves to a pane of its own when the stack comes apart; the wide
                    // camera draws the four arcs beside it.
                    cam.m_eyes[0].Pane = MakePicture(ObjectName + "_0_pane", paneWidth, paneHeight);
                    cam.m_eyes[1] = cam.MakeEye(1, null, null, main, paneWidth, paneHeight, false, true);
                    cam.m_wideAspect = paneHeight > 0 ? (float)paneWidth / paneHeight : 1f;
                    // Only the first four members are followed, even in a taller stack.
                    int n = 4;
                    cam.m_trolls = new Transform[n];
                    cam.m_seen = new Vector3[n];
                    cam.m_landed = new bool[n];
                    for (int i = 0; i < n; i++)
                    {
                        cam.m_trolls[i] = model.Members[i] != null ? model.Members[i].transform : null;
                        // A missing member starts at the pad.
                        cam.m_seen[i] = cam.m_trolls[i] != null ? cam.m_trolls[i].position : order.Pad;
                    }
                    Vector3 heading = order.Target - order.Pad;
                    heading.y = 0f;
                    cam.m_heading = heading.sqrMagnitude > 0.0001f ? heading.normalized : Vector3.forward;
                }
                cam.m_owed = new float[cam.m_eyes.Length];
                cam.m_drawing = new bool[cam.m_eyes.Length];
                for (int i = 0; i < cam.m_owed.Length; i++)
                {
                    cam.m_owed[i] = -1f;
                }

                cam.Listen();
                s_current = cam;
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[TrollCam] ready: a window of {cut.Width:F0} x {cut.Height:F0} px on the {(window == TrollCamSide.Left ? "left" : "right")} of a {Screen.width} x {Screen.height} screen (TrollCamSize {size:F2}), its picture {picWidth} x {picHeight} at {FieldOfView:F0} deg, 30 a second at most; {cam.m_lookNote}; it opens when he has risen; the camera {TrollCamRules.DistanceFor(Settings.TrollCamDistance != null ? Settings.TrollCamDistance.Value : TrollCamRules.DefaultDistance, cam.m_big):F1} m in front of his face (TrollCamDistance; the view point is at 3.0 m)")
                    + (cam.m_big ? Text($", {TrollCamRules.SideFor(true):F0} deg round to his side: the big troll, in his own metres") : "")
                    + (racing ? Text($"; when the stack comes apart it grows by TrollCamSplitGrow and shows two pictures of {paneWidth} x {paneHeight}: the top troll's face, and a wide shot of the four arcs from the side (no fog), 24 a second each and one a frame at most") : "")
                    + (chasing ? Text($"; the troll submarine's troll, one at a time: grown by TrollCamSplitGrow ({Grow():F2}) and split from the start into two pictures of {paneWidth} x {paneHeight}, his face and the view from 10 m behind his butt, 6 m to his right and 5 m up, looking ahead along his flight (no fog; 0.8 s of his explosion), 24 a second each and one a frame at most") : ""));
                return cam;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[TrollCam] no window for this launch: " + e.GetType().Name + ": " + e.Message);
                // A half-made window is taken away, so no camera is left behind.
                try { if (host != null) UnityEngine.Object.Destroy(host); } catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// One more troll of the volley going up: a pane on the volley's window, made new when there
        /// is none for this volley.
        /// </summary>
        private static TrollCam JoinVolley(RocketModel model, Transform view, Camera main, LaunchOrder order, TrollCamSide side, out int slot)
        {
            slot = -1;
            float now = Time.unscaledTime;
            TrollCam cam = s_current;
            // A new window is made when there is none, when it has ended, when it belongs to
            // another volley, or when it is already past the loss of its last troll.
            bool fresh = cam == null || cam.m_ended || cam.m_volley != order.Volley || cam.m_lostAt >= 0f;
            if (fresh)
            {
                // Only a live window of another volley is ended here. A window already past its
                // loss is left to run out by itself while s_current moves on.
                if (cam != null && !cam.m_ended && cam.m_volley != order.Volley)
                {
                    cam.End("another launch took its place");
                }
                GameObject root = new GameObject(ObjectName);
                cam = root.AddComponent<TrollCam>();
                cam.useGUILayout = false;
                cam.m_volley = order.Volley;
                cam.m_side = side;
                cam.m_size = TrollCamRules.Size(Settings.TrollCamSize != null ? Settings.TrollCamSize.Value : TrollCamRules.DefaultSize);
                cam.m_noise = MakeNoise();
                cam.m_eyes = new Eye[4];
                cam.m_owed = new float[4];
                cam.m_drawing = new bool[4];
                s_current = cam;
            }
            // Each troll that joins restarts the MaxLife count, so a long volley is not cut off.
            cam.m_madeAt = now;

            slot = cam.FreeSlot(now);
            if (slot < 0)
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[TrollCam] no pane for this troll of the volley: all four are taken.");
                return null;
            }

            TrollCamWindow cut = TrollCamRules.Window(Screen.width, Screen.height, side, cam.m_size, 1f);
            int picWidth, picHeight;
            TrollCamRules.PictureSize(cut.Height, out picWidth, out picHeight);
            cam.m_eyes[slot] = cam.MakeEye(slot, view, model.Body, main, picWidth, picHeight, true, false);
            // Once a window has taken its picture settings off, every pane that joins later starts
            // without them too.
            if (cam.m_lookDropped && cam.m_eyes[slot].LookPart != null) cam.m_eyes[slot].LookPart.enabled = false;
            cam.m_owed[slot] = -1f;
            cam.m_joined++;
            int up = 0;
            foreach (Eye e in cam.m_eyes) if (e != null) up++;
            // The grid, and the window's growth, begin with the second troll up and stay after
            // that, even when panes are lost.
            if (up >= 2 && cam.m_gridAt < 0f) cam.m_gridAt = now;
            // Called again because a pane that joins may be the first to carry picture settings.
            // It subscribes at most once.
            cam.Listen();
            if (fresh)
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[TrollCam] ready (the troll submarine's volley {order.Volley:X}): a window of {cut.Width:F0} x {cut.Height:F0} px on the {(side == TrollCamSide.Left ? "left" : "right")} of a {Screen.width} x {Screen.height} screen, a picture of {picWidth} x {picHeight} for each troll; {cam.m_lookNote}; from the second troll on it grows by TrollCamSplitGrow and shows four panes, 2 x 2, 15 pictures a second each and 2 a frame at most"));
            }
            return cam;
        }

        /// <summary>
        /// A free pane, or else the one whose troll was lost longest ago, or -1.
        /// </summary>
        private int FreeSlot(float now)
        {
            // An empty pane is taken first. Otherwise the pane whose troll was lost longest ago is
            // given up. A live pane is never taken, so with four live trolls the answer is -1.
            for (int i = 0; i < m_eyes.Length; i++)
            {
                if (m_eyes[i] == null) return i;
            }
            int oldest = -1;
            for (int i = 0; i < m_eyes.Length; i++)
            {
                Eye e = m_eyes[i];
                if (e.LostAt >= 0f && (oldest < 0 || e.LostAt < m_eyes[oldest].LostAt)) oldest = i;
            }
            if (oldest >= 0)
            {
                ReleaseEye(m_eyes[oldest]);
                m_eyes[oldest] = null;
            }
            return oldest;
        }

        /// <summary>
        /// Gives back everything behind a pane that is being reused: its camera, pictures and settings.
        /// </summary>
        private void ReleaseEye(Eye eye)
        {
            if (eye == null) return;
            // Pictures drawn by a released pane still count in the totals logged at End.
            m_releasedPictures += eye.Pictures;
            try
            {
                if (eye.LookPart != null && eye.LookPart.enabled) eye.LookPart.enabled = false;
                if (eye.Camera != null)
                {
                    eye.Camera.enabled = false;
                    eye.Camera.targetTexture = null;
                }
                RenderTexture picture = eye.Picture, pane = eye.Pane;
                if (picture != null)
                {
                    picture.Release();
                    UnityEngine.Object.Destroy(picture);
                }
                // After Split a pane can be the very picture the camera draws into, and it must
                // not be released twice.
                if (pane != null && pane != picture)
                {
                    pane.Release();
                    UnityEngine.Object.Destroy(pane);
                }
                if (eye.Look != null) UnityEngine.Object.Destroy(eye.Look);
                if (eye.Host != null) UnityEngine.Object.Destroy(eye.Host);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Open the window on this launch's pane, in a volley's window.
        /// </summary>
        internal void Open(int slot)
        {
            if (m_volley == 0L || slot < 0) { Open(); return; }
            if (m_ended || slot >= m_eyes.Length || m_eyes[slot] == null) return;   // that pane was given up already
            m_eyes[slot].Opened = true;
            Open();
        }

        private void StepVolley(float now, float dt)
        {
            int alive = 0, shown = 0;
            float dying = -1f;
            for (int i = 0; i < m_eyes.Length; i++)
            {
                Eye eye = m_eyes[i];
                m_drawing[i] = false;
                if (eye == null) continue;
                // A troll whose view object is gone counts as lost.
                if (eye.LostAt < 0f && eye.View == null) LoseEye(eye);
                if (eye.LostAt >= 0f)
                {
                    if (eye.LostAt > dying) dying = eye.LostAt;
                    continue;
                }
                alive++;
                if (!eye.Opened || eye.Camera == null) continue;
                m_drawing[i] = true;
                shown++;
            }
            // The volley counts as down once no pane is live and the latest loss is 0.9 s old. For
            // example, the last loss at 20.0 s ends the volley at 20.9 s.
            if (m_lostAt < 0f && alive == 0 && dying >= 0f && now - dying >= 0.9f)
            {
                m_lostAt = now;                                      // the last of them is down
            }
            m_state = TrollCamRules.At(m_openedAt < 0f ? -1f : now - m_openedAt,
                m_lostAt < 0f ? -1f : now - m_lostAt);
            if (m_state.Phase == TrollCamPhase.Gone)
            {
                End(null);
                return;
            }

            int grid = 0;
            if (m_state.Phase == TrollCamPhase.Live && shown > 0)
            {
                // One pane: 30 pictures a second; four panes: 15 each and two a frame at most.
                int k = m_gridAt < 0f ? TrollCamRules.EyesDue(m_owed, m_drawing, dt, TrollCamRules.MaxPicturesPerSecond, 1)
                    : TrollCamRules.EyesDue(m_owed, m_drawing, dt, TrollCamRules.VolleyPicturesPerSecond, TrollCamRules.VolleyMostPerFrame);
                for (int i = 0; i < m_eyes.Length; i++)
                {
                    if ((k & (1 << i)) != 0 && m_eyes[i] != null) PlaceOnFace(m_eyes[i]);
                }
                grid = k;
                m_frames++;
            }

            // A camera is on exactly in the frames its picture is due.
            for (int i = 0; i < m_eyes.Length; i++)
            {
                Camera c = m_eyes[i] != null ? m_eyes[i].Camera : null;
                if (c == null) continue;
                bool due = (grid & (1 << i)) != 0;
                if (c.enabled != due) c.enabled = due;
                if (due) m_eyes[i].Pictures++;
            }
        }

        private void DrawVolley(Rect picture, bool live)
        {
            // Before the grid only the first pane there is drawn, full size. With none there, an
            // empty Eye is drawn, which shows noise.
            if (m_gridAt < 0f)
            {
                for (int i = 0; i < m_eyes.Length; i++)
                {
                    Eye e = m_eyes[i];
                    if (e == null) continue;
                    Draw(picture, e, live && e.Opened && e.LostAt < 0f, i);
                    return;
                }
                Draw(picture, new Eye(), false, 0);
                return;
            }
            float gap = Gap();
            TrollCamWindow outer = new TrollCamWindow { X = picture.x, Y = picture.y, Width = picture.width, Height = picture.height };
            for (int i = 0; i < 4 && i < m_eyes.Length; i++)
            {
                TrollCamWindow place = TrollCamRules.Quarter(outer, i, gap);
                if (place.Width < 1f || place.Height < 1f) continue;
                Rect at = new Rect(place.X, place.Y, place.Width, place.Height);
                Eye e = m_eyes[i];
                if (e == null)
                {
                    // An empty pane is filled in the frame's colour.
                    Color keep = GUI.color;
                    GUI.color = FrameColour;
                    GUI.DrawTexture(at, Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
                    GUI.color = keep;
                    continue;
                }
                Draw(at, e, live && e.Opened && e.LostAt < 0f, i);
            }
        }

        private static float Grow()
        {
            return TrollCamRules.SplitGrow(Settings.TrollCamSplitGrow != null ? Settings.TrollCamSplitGrow.Value : TrollCamRules.DefaultSplitGrow);
        }

        private static float Gap()
        {
            // The gap scales with screen height and is never under 2 px. That gives 3 px at 1080,
            // 4 px at 1440 (4.0) and 2 px at 720.
            return Mathf.Max(2f, Mathf.Round(TrollCamRules.PaneGap * Screen.height / 1080f));
        }

        /// <summary>
        /// He has risen: the window opens.
        /// </summary>
        internal void Open()
        {
            if (m_openedAt < 0f && !m_ended) m_openedAt = Time.unscaledTime;
        }

        /// <summary>
        /// The stack has come apart: the window grows and shows two pictures, the top troll's face
        /// and a wide shot of the four arcs.
        /// </summary>
        internal void Split()
        {
            // A split happens at most once, only for a stack launch with two cameras, and never
            // after a loss.
            if (m_ended || m_splitAt >= 0f || m_lostAt >= 0f || m_eyes.Length < 2 || m_chase || m_volley != 0L) return;
            m_splitAt = Time.unscaledTime;

            // His face moves from the window-sized picture to its pane.
            Eye face = m_eyes[0];
            if (face.Camera != null && face.Pane != null)
            {
                // The face camera switches to its smaller pane. Its aspect and projection are
                // reset so they follow the new size.
                face.Camera.targetTexture = face.Pane;
                face.Camera.ResetAspect();
                face.Camera.ResetProjectionMatrix();
                face.Picture = face.Pane;
            }

            // The wide shot is centred on the middle of the four trolls as they are now.
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < m_trolls.Length; i++)
            {
                if (m_trolls[i] != null)
                {
                    m_seen[i] = m_trolls[i].position;
                    sum += m_seen[i];
                    count++;
                }
            }
            // The fallback, when no troll is left, is the first last-seen position. With no trolls
            // at all it is the world origin.
            m_splitPoint = count > 0 ? sum / count : m_seen.Length != 0 ? m_seen[0] : Vector3.zero;
            // The wide picture is made due at once. m_wideSet false makes the first placement snap
            // rather than ease in.
            m_owed[1] = -1f;
            m_wideSet = false;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[TrollCam] the stack came apart {m_splitPoint.y:0} m up: the window grows {Grow():F2} times and shows the top troll's face beside the wide shot of the four arcs"));
        }

        /// <summary>
        /// The troll is down: the pictures freeze and the window goes after a short hold (and the
        /// replay, if there is one). For the submarine it is his landing.
        /// </summary>
        internal void Lost()
        {
            if (m_lostAt >= 0f || m_ended) return;
            float now = Time.unscaledTime;

            // For the submarine, being down is his landing, after which the camera behind him
            // keeps drawing a moment.
            if (m_chase)
            {
                Landing(now);
                return;
            }

            m_lostAt = now;
            foreach (Eye e in m_eyes)
            {
                if (e == null) continue;
                if (e.LostAt < 0f) e.LostAt = now;
                if (e.Camera != null) e.Camera.enabled = false;
            }
        }

        /// <summary>
        /// One troll of the launch is down: in a volley its pane freezes; after a stack came apart
        /// that troll counts as landed, and the top troll's face freezes.
        /// </summary>
        internal void Lost(int k)
        {
            if (m_lostAt >= 0f || m_ended) return;
            if (m_volley != 0L)
            {
                if (k >= 0 && k < m_eyes.Length && m_eyes[k] != null) LoseEye(m_eyes[k]);
                return;
            }
            // Before the split, or for an index outside the four, one troll down is the whole
            // launch down.
            if (m_splitAt < 0f || k < 0 || k >= m_landed.Length) { Lost(); return; }
            if (!m_landed[k])
            {
                m_landed[k] = true;
                if (m_trolls[k] != null) m_seen[k] = m_trolls[k].position;
            }
            // Only the top troll (index 0) freezes the face. The others only count as landed for
            // the wide shot.
            if (k == 0) LoseEye(m_eyes[0]);      // his face is down; the wide pane carries on
        }

        /// <summary>
        /// The submarine troll is down: his face freezes; the camera behind him carries on a moment
        /// if it has ever been placed.
        /// </summary>
        private void Landing(float now)
        {
            if (m_landedAt >= 0f || m_lostAt >= 0f || m_ended) return;
            m_landedAt = now;
            LoseEye(m_eyes[0]);                  // his face freezes where his face last was
            // A camera behind him that was never placed has nothing to show, so it freezes too.
            if (!m_chasePlaced && m_eyes.Length > 1) LoseEye(m_eyes[1]);
        }

        private void StepChase(float now, float dt)
        {
            Eye face = m_eyes[0];
            Eye behind = m_eyes[1];

            if (m_landedAt < 0f && m_lostAt < 0f && face.View == null) Landing(now);
            if (m_landedAt >= 0f && m_lostAt < 0f)
            {
                // The view from behind runs 0.8 s past the landing, unless it froze sooner.
                bool past = behind.LostAt >= 0f || now - m_landedAt >= TrollCamRules.ChaseAfterglow;
                if (past)
                {
                    LoseEye(behind);
                    m_lostAt = now;
                }
            }

            m_state = TrollCamRules.At(m_openedAt < 0f ? -1f : now - m_openedAt,
                m_lostAt < 0f ? -1f : now - m_lostAt, StaticLength());
            if (m_state.Phase == TrollCamPhase.Gone)
            {
                End(null);
                return;
            }

            int due = 0;
            if (m_state.Phase == TrollCamPhase.Live)
            {
                m_drawing[0] = face.LostAt < 0f && face.View != null && face.Camera != null;
                // After the landing the camera behind him draws only if it was placed before. It
                // stays where it last stood.
                m_drawing[1] = behind.LostAt < 0f && behind.Camera != null && (m_chasePlaced || m_landedAt < 0f);
                due = TrollCamRules.EyesDue(m_owed, m_drawing, dt, TrollCamRules.PairPicturesPerSecond, TrollCamRules.PairMostPerFrame);

                if ((due & 1) != 0) PlaceOnFace(face);
                // PlaceChase returning false means the camera has never been placed, so its
                // picture is not taken this frame.
                if ((due & 2) != 0 && !PlaceChase(behind)) due &= ~2;     // nothing to point the camera with: its next frame will
                m_frames++;
                m_splitFrames++;
            }
            for (int i = 0; i < m_eyes.Length; i++)
            {
                Camera c = m_eyes[i].Camera;
                if (c == null) continue;
                bool slip = (due & (1 << i)) != 0;
                if (c.enabled != slip) c.enabled = slip;
                if (slip) m_eyes[i].Pictures++;
            }
        }

        /// <summary>
        /// Where the camera behind his flight stands, and which way it points; never below the water
        /// or the ground under it.
        /// </summary>
        private bool PlaceChase(Eye eye)
        {
            // After the landing the camera stays where it is. It keeps drawing from there only if
            // it was ever placed.
            if (m_landedAt >= 0f || m_root == null || m_nozzle == null) return m_chasePlaced;

            Vector3 nozzle = m_nozzle.position;
            Vector3 facing = m_root.forward;
            // His height in metres of his own.
            float scale = eye.Body != null ? eye.Body.lossyScale.y : 1f;
            // A zero, negative, tiny or NaN scale is taken as 1.
            if (float.IsNaN(scale) || !(scale > 0.01f)) scale = 1f;

            double camX, camY, camZ, atX, atY, atZ, upX, upY, upZ;
            if (!TrollCamRules.ChaseShot(nozzle.x, nozzle.y, nozzle.z, facing.x, facing.y, facing.z,
                m_chaseHeading.x, m_chaseHeading.z, scale,
                out camX, out camY, out camZ, out atX, out atY, out atZ, out upX, out upY, out upZ))
            {
                return m_chasePlaced;
            }

            Vector3 position = new Vector3((float)camX, (float)camY, (float)camZ);
            Vector3 aim = new Vector3((float)atX, (float)atY, (float)atZ);
            Vector3 up = new Vector3((float)upX, (float)upY, (float)upZ);
            if (!FxLocal.IsFinite(position) || !FxLocal.IsFinite(aim) || !FxLocal.IsFinite(up)) return m_chasePlaced;

            // Never under the water or the ground.
            float floor = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float ground;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out ground) && ground > floor) floor = ground;
            floor += TrollCamRules.ChaseClearance;
            if (position.y < floor) position.y = floor;

            Vector3 look = aim - position;
            // LookRotation needs a non-zero direction.
            if (look.sqrMagnitude < 0.0001f) return m_chasePlaced;
            eye.Host.transform.SetPositionAndRotation(position, Quaternion.LookRotation(look, up));
            m_chasePlaced = true;
            return true;
        }

        private static void LoseEye(Eye eye)
        {
            if (eye != null && eye.LostAt < 0f)
            {
                eye.LostAt = Time.unscaledTime;
                if (eye.Camera != null) eye.Camera.enabled = false;     // the picture is frozen on what it last drew, to the end
            }
        }

        private static RenderTexture MakePicture(string name, int width, int height)
        {
            RenderTexture picture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            picture.name = name;
            picture.antiAliasing = 1;
            picture.useMipMap = false;
            picture.autoGenerateMips = false;
            picture.filterMode = FilterMode.Bilinear;
            picture.wrapMode = TextureWrapMode.Clamp;
            if (!picture.Create()) throw new InvalidOperationException("a " + width + " x " + height + " picture could not be made");
            RenderTexture keep = RenderTexture.active;                // render textures are cleared undefined; start from black
            RenderTexture.active = picture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = keep;
            return picture;
        }

        /// <summary>
        /// A camera of the game's own kind, drawing into a picture of its own, with the game's
        /// picture settings copied onto it where they can be.
        /// </summary>
        private Eye MakeEye(int k, Transform view, Transform body, Camera main, int width, int height, bool fog, bool wide)
        {
            Eye eye = new Eye { View = view, Body = body, Wide = wide };
            eye.Host = new GameObject(ObjectName + "_" + k);
            eye.Host.transform.SetParent(transform, false);
            // Untagged keeps it off the MainCamera tag, so Camera.main still finds the game's
            // camera.
            eye.Host.tag = "Untagged";
            eye.Picture = MakePicture(ObjectName + "_" + k, width, height);
            Camera camera = eye.Host.AddComponent<Camera>();
            // The camera is off by default. It is switched on only in the frames its picture is
            // due.
            camera.enabled = false;
            camera.targetTexture = eye.Picture;
            camera.rect = new Rect(0f, 0f, 1f, 1f);
            // A lower depth than the game's camera makes it render first.
            camera.depth = CameraDepth;
            camera.clearFlags = main.clearFlags;
            camera.backgroundColor = main.backgroundColor;
            camera.cullingMask = main.cullingMask;
            camera.renderingPath = main.renderingPath;
            camera.allowHDR = main.allowHDR;
            camera.allowMSAA = false;
            camera.orthographic = false;
            camera.fieldOfView = FieldOfView;
            camera.nearClipPlane = wide ? WideNearClip : NearClip;
            camera.farClipPlane = Mathf.Max(main.farClipPlane, wide ? 5000f : 1000f);
            camera.useOcclusionCulling = false;
            camera.depthTextureMode = DepthTextureMode.Depth;

            // The matrices are reset so they follow this camera's own target, field of view and
            // clip planes, not copies.
            camera.ResetAspect();
            camera.ResetProjectionMatrix();
            camera.ResetWorldToCameraMatrix();
            camera.ResetCullingMatrix();
            eye.Camera = camera;

            try
            {
                eye.Look = TrollCamLook.TryAdd(eye.Host, main, fog, out eye.LookPart, out string note);
                // Only the first camera's note is logged.
                if (k == 0) m_lookNote = note;
            }
            catch (Exception e)
            {
                eye.Look = null;
                eye.LookPart = null;
                if (k == 0) m_lookNote = "the game's picture settings could not be copied (" + e.GetType().Name + ": " + e.Message + "): no fog, plain colours";
            }
            return eye;
        }

        /// <summary>
        /// Listens to the game's log for the errors the copied picture settings give, when any
        /// camera has them.
        /// </summary>
        private void Listen()
        {
            if (m_hearing) return;
            foreach (Eye e in m_eyes)
            {
                if (e == null || e.LookPart == null) continue;
                // It is subscribed at most once, while any camera carries picture settings.
                // StopHearing unsubscribes it on DropLook, End and OnDestroy.
                Application.logMessageReceived += HearFaults;
                m_hearing = true;
                return;
            }
        }

        private void HearFaults(string message, string stack, LogType kind)
        {
            // Only errors and exceptions count. Once the settings are dropped, nothing more is
            // counted.
            if (m_lookDropped || (kind != LogType.Exception && kind != LogType.Error)) return;
            if ((stack != null && stack.IndexOf("PostProcessing", StringComparison.Ordinal) >= 0)
                || (message != null && message.IndexOf("Post FX", StringComparison.Ordinal) >= 0))
            {
                m_lookFaults++;
            }
        }

        /// <summary>
        /// The copied picture settings keep failing: they are taken off, and the window goes on
        /// without them.
        /// </summary>
        private void DropLook()
        {
            m_lookDropped = true;
            StopHearing();
            foreach (Eye e in m_eyes)
            {
                if (e != null && e.LookPart != null) e.LookPart.enabled = false;
            }
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[TrollCam] the game's picture settings gave "
                + m_lookFaults + " error(s) on the window's camera and were taken off it: the window goes on without fog, in plain colours.");
        }

        private void StopHearing()
        {
            if (!m_hearing) return;
            m_hearing = false;
            Application.logMessageReceived -= HearFaults;
        }

        /// <summary>
        /// What the window shows when there is no picture: noise, not a frozen frame (which would
        /// read as a hang).
        /// </summary>
        private static Texture2D MakeNoise()
        {
            Texture2D noise = new Texture2D(NoiseWidth, NoiseHeight, TextureFormat.RGB24, false);
            noise.name = ObjectName + " static";
            noise.filterMode = FilterMode.Point;
            noise.wrapMode = TextureWrapMode.Repeat;
            Color32[] pixels = new Color32[NoiseWidth * NoiseHeight];
            // The seed is fixed, so every window's noise has the same pattern.
            System.Random random = new System.Random(20261010);
            for (int i = 0; i < pixels.Length; i++)
            {
                int s = random.Next(256);
                // About 20 values in 256 (s above 235) become bright specks of 200 to 255. The
                // rest fall to dark greys of 20 to 98.
                byte v = (byte)(s > 235 ? 200 + random.Next(56) : 20 + s / 3);
                pixels[i] = new Color32(v, v, v, 255);
            }
            noise.SetPixels32(pixels);
            noise.Apply(false, true);
            return noise;
        }

        /// <summary>
        /// Where the camera stands from his face, scaled by his body. Read each time, so a setting
        /// change takes hold at once.
        /// </summary>
        private void Frame(Transform body, out float back, out float right, out float turn)
        {
            float distance = Settings.TrollCamDistance != null ? Settings.TrollCamDistance.Value : TrollCamRules.DefaultDistance;

            // His height, relative to a normal troll's.
            float scale = body != null ? body.lossyScale.y : 1f;
            if (float.IsNaN(scale) || !(scale > 0.01f)) scale = 1f;
            // The 3 passed here is the view point's distance, 3.0 m.
            TrollCamRules.Place(TrollCamRules.DistanceFor(distance, m_big), TrollCamRules.SideFor(m_big),
                3f, out back, out right, out turn);
            // Both offsets grow with his height, so a troll twice as tall has the camera twice as
            // far.
            back *= scale;
            right *= scale;
        }

        /// <summary>
        /// The camera in front of his face, turned back to look at it.
        /// </summary>
        private void PlaceOnFace(Eye eye)
        {
            Quaternion rotation = eye.View.rotation;
            Frame(eye.Body, out float back, out float right, out float turn);
            // The camera stands back metres against the view's forward and right metres along its
            // right, turned by turn degrees about its up.
            eye.Host.transform.SetPositionAndRotation(
                eye.View.position - rotation * Vector3.forward * back + rotation * Vector3.right * right,
                rotation * Quaternion.AngleAxis(turn, Vector3.up));
        }

        /// <summary>
        /// The wide camera, eased towards where it should be this frame rather than snapped to it.
        /// </summary>
        private void PlaceWide(Eye eye, float dt)
        {
            int n = 0;
            // The points are the split point followed by the trolls' last-seen places, at most
            // eight in all.
            m_px[n] = m_splitPoint.x; m_py[n] = m_splitPoint.y; m_pz[n] = m_splitPoint.z; n++;
            for (int i = 0; i < m_seen.Length && n < m_px.Length; i++, n++)
            {
                m_px[n] = m_seen[i].x; m_py[n] = m_seen[i].y; m_pz[n] = m_seen[i].z;
            }
            double camX, camY, camZ, atX, atY, atZ;
            if (!TrollCamRules.WideShot(m_px, m_py, m_pz, n, m_heading.x, m_heading.z,
                TrollCamRules.WideFieldOfView, m_wideAspect, TrollCamRules.WideMargin, TrollCamRules.WideLeast,
                out camX, out camY, out camZ, out atX, out atY, out atZ)) return;
            Vector3 camera = new Vector3((float)camX, (float)camY, (float)camZ);
            Vector3 look = new Vector3((float)atX, (float)atY, (float)atZ);
            if (!FxLocal.IsFinite(camera) || !FxLocal.IsFinite(look)) return;
            // This easing does not depend on the frame rate. At 60 frames a second the ease is 1 -
            // e^(-2.5 / 60) ≈ 0.041 of the way per frame, and after one second about 92% of the
            // gap is closed. The first placement after Split snaps (ease 1).
            float ease = m_wideSet ? 1f - Mathf.Exp(-WideFollow * Mathf.Max(0f, dt)) : 1f;
            m_widePos = Vector3.Lerp(m_widePos, camera, ease);
            m_wideLook = Vector3.Lerp(m_wideLook, look, ease);
            m_wideSet = true;
            Vector3 direction = m_wideLook - m_widePos;
            if (direction.sqrMagnitude > 0.0001f) eye.Host.transform.SetPositionAndRotation(m_widePos, Quaternion.LookRotation(direction, Vector3.up));
        }

        /// <summary>
        /// Runs after the game has posed him this frame: the cameras are moved and switched on for
        /// the frames their pictures are due.
        /// </summary>
        private void LateUpdate()
        {
            if (m_ended) return;
            // m_broken is set by a failure in this method or in OnGUI. The window ends in the next
            // frame.
            if (m_broken) { End("an error (above)"); return; }
            try
            {
                float now = Time.unscaledTime, dt = Time.unscaledDeltaTime;

                // No world left to stand in: the scene is being torn down under the window.
                if (ZNetScene.instance == null) { End("the world closed"); return; }

                // MaxLife counts from the window's making, or from the latest troll to join a
                // volley.
                if (now - m_madeAt > MaxLife) { End("it outlived any flight"); return; }   // a launch whose end was never called

                // The settings come off at the third fault. A fault from the log is only counted,
                // never acted on inside the log callback.
                if (!m_lookDropped && m_lookFaults >= MostLookFaults) DropLook();

                if (m_volley != 0L)
                {
                    StepVolley(now, dt);
                    return;
                }

                // This must run before the cameras are stepped. It copies the picture the face
                // camera drew last frame, while m_ringOwed still says whether that camera was on.
                CaptureFace(now);
                if (m_chase)
                {
                    StepChase(now, dt);
                    // This must come after the step, so it sees which cameras were left on for
                    // this frame's rendering.
                    NoteFace();
                    return;
                }

                if (m_lostAt < 0f)
                {
                    // Before the split, losing his face's view object is the whole launch down.
                    if (m_splitAt < 0f && m_eyes[0].View == null) Lost();
                    else if (m_splitAt >= 0f) StepAfterSplit(now);
                }

                m_state = TrollCamRules.At(m_openedAt < 0f ? -1f : now - m_openedAt, m_lostAt < 0f ? -1f : now - m_lostAt, StaticLength());
                if (m_state.Phase == TrollCamPhase.Gone)
                {
                    End(null);
                    return;
                }

                int due = 0;
                if (m_state.Phase == TrollCamPhase.Live)
                {
                    if (m_splitAt < 0f)
                    {
                        Eye face = m_eyes[0];
                        if (face.View != null && face.Camera != null)
                        {
                            PlaceOnFace(face);
                            due = TrollCamRules.PictureDue(ref m_owed[0], dt) ? 1 : 0;
                            m_frames++;
                        }
                    }
                    else
                    {
                        Eye face = m_eyes[0];
                        Eye wide = m_eyes[1];
                        m_drawing[0] = face.LostAt < 0f && face.View != null && face.Camera != null;
                        m_drawing[1] = wide.LostAt < 0f && wide.Camera != null;
                        // The wide camera is moved whenever it may draw, not only when its picture
                        // is due, so its easing keeps pace with time.
                        if (m_drawing[1]) PlaceWide(wide, dt);
                        due = TrollCamRules.EyesDue(m_owed, m_drawing, dt, TrollCamRules.PairPicturesPerSecond, TrollCamRules.PairMostPerFrame);
                        if ((due & 1) != 0) PlaceOnFace(face);
                        m_frames++;
                        m_splitFrames++;
                    }
                }

                for (int i = 0; i < m_eyes.Length; i++)
                {
                    Camera c = m_eyes[i].Camera;
                    if (c == null) continue;
                    bool slip = (due & (1 << i)) != 0;
                    if (c.enabled != slip) c.enabled = slip;               // no further rendering once its frame is out
                    if (slip) m_eyes[i].Pictures++;
                }
                NoteFace();
            }
            catch (Exception e)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log.LogError("[TrollCam] the window failed and was removed: " + e);
            }
        }

        /// <summary>
        /// Whether his face's camera draws this frame, so its picture can be kept for the replay
        /// on the next one.
        /// </summary>
        private void NoteFace()
        {
            Eye face = m_eyes.Length > 0 ? m_eyes[0] : null;
            // A picture is owed to the ring only when the face camera really draws this frame. A
            // frozen face, a missing camera or a replay that already failed owe nothing.
            m_ringOwed = !m_replayFailed && face != null && face.Camera != null && face.Camera.enabled && face.LostAt < 0f;
            m_ringOwedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Keeps the last pictures of his face in a ring, and starts the replay once when his face
        /// is lost.
        /// </summary>
        private void CaptureFace(float now)
        {
            if (m_replayFailed || m_eyes.Length == 0 || m_eyes[0] == null) return;
            Eye eye = m_eyes[0];
            try
            {
                if (m_ringOwed && eye.Picture != null && eye.Picture.IsCreated())
                {
                    m_ringOwed = false;

                    // The ring is sized off his face's picture, and made again if that changed.
                    if (m_ring == null || m_ring[0] == null || m_ring[0].width != eye.Picture.width || m_ring[0].height != eye.Picture.height)
                    {
                        FreeRing();
                        m_ring = new RenderTexture[TrollCamRules.ReplayKept];
                        m_ringAt = new float[TrollCamRules.ReplayKept];
                        for (int i = 0; i < m_ring.Length; i++)
                        {
                            m_ring[i] = new RenderTexture(eye.Picture.width, eye.Picture.height, 0, RenderTextureFormat.ARGB32)
                            { name = ObjectName + "_replay_" + i, antiAliasing = 1, useMipMap = false, autoGenerateMips = false, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                            m_ring[i].Create();
                        }
                        m_ringNext = m_ringCount = 0;
                    }
                    // Graphics.Blit changes the active render texture; it is put back afterwards.
                    RenderTexture saved = RenderTexture.active;
                    Graphics.Blit(eye.Picture, m_ring[m_ringNext]);
                    RenderTexture.active = saved;
                    // The time stamped is when NoteFace saw the camera switched on, that is, the
                    // frame the picture was drawn in. It is not the frame it is copied in.
                    m_ringAt[m_ringNext] = m_ringOwedAt;

                    // The ring holds the last 24 pictures. Once it is full, each new picture
                    // overwrites the oldest, and the count stays at 24.
                    m_ringNext = (m_ringNext + 1) % m_ring.Length;
                    m_ringCount = Math.Min(m_ringCount + 1, m_ring.Length);
                }
                if (!m_replayTried && eye.LostAt >= 0f)
                {
                    m_replayTried = true;
                    StartReplay(now);               // once, when his face is lost
                }
            }
            catch (Exception e)
            {
                m_replayFailed = true;
                m_replay.Clear();
                m_replayFrom = m_replayEnd = -1f;
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[TrollCam] no slow-motion replay: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// The replay is the ring's pictures of his last half second, oldest first; too few of them
        /// and there is none.
        /// </summary>
        private void StartReplay(float now)
        {
            m_replay.Clear();
            if (m_ring == null || m_ringCount <= 0) return;
            // The slot written last. With m_ringNext 0 it is (0 - 1 + 24) % 24 = 23.
            int last = (m_ringNext - 1 + m_ring.Length) % m_ring.Length;
            float lastAt = m_ringAt[last];
            for (int back = m_ringCount - 1; back >= 0; back--)
            {
                // Oldest first: the index runs from the slot after the newest back round the ring.
                // C#'s % keeps the sign of a negative left side, so 2 * length is added first.
                // With 24 slots, m_ringNext 5 and back 23: (5 - 1 - 23 + 48) % 24 = 5, the oldest
                // slot, which is the next one to be overwritten.
                int i = (m_ringNext - 1 - back + 2 * m_ring.Length) % m_ring.Length;
                // Only pictures kept within half a second of the newest one are replayed. The
                // extra thousandth lets a picture stamped exactly 0.5 s earlier still count
                // despite float rounding.
                if (lastAt - m_ringAt[i] <= 0.501f) m_replay.Add(i);
            }
            // Fewer than three pictures make no replay, and the window shows noise instead.
            if (m_replay.Count < TrollCamRules.ReplayLeast)
            {
                m_replay.Clear();
                return;
            }
            m_replaySpan = lastAt - m_ringAt[m_replay[0]];
            float length = TrollCamRules.ReplayDuration(m_replaySpan);
            if (!(length > 0f))
            {
                m_replay.Clear();
                return;
            }
            m_replayFrom = now;
            m_replayEnd = now + length;
        }

        private float StaticLength()
        {
            // The window's hold after loss is 0.6 s, plus however far the replay runs past the
            // loss. For example, lost at 10 s with the replay ending at 12 s gives 0.6 + 2 = 2.6
            // s.
            return m_lostAt >= 0f && m_replayEnd > m_lostAt ? TrollCamRules.StaticSeconds + (m_replayEnd - m_lostAt) : TrollCamRules.StaticSeconds;
        }

        /// <summary>
        /// The replay's picture for this moment, with a blinking label over it; false when there is
        /// nothing to show.
        /// </summary>
        private bool DrawReplay(Rect place)
        {
            if (m_replay.Count == 0 || m_replayFrom < 0f || m_ring == null) return false;
            float elapsed = Time.unscaledTime - m_replayFrom;
            int slot = TrollCamRules.ReplayFrame(elapsed, m_replayEnd - m_replayFrom, m_replay.Count);
            if (slot < 0) return false;
            RenderTexture pane = m_ring[m_replay[slot]];
            if (pane == null || !pane.IsCreated()) return false;

            GUI.DrawTextureWithTexCoords(place, pane, new Rect(0f, 0f, 1f, 1f), false);

            if (m_replayStyle == null)
            {
                m_replayStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
            }
            // The label is 7.5% of the pane's height and never under 10. For example, a 200 px
            // pane gives 15.
            m_replayStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(place.height * 0.075f));
            float margin = Mathf.Max(3f, place.height * 0.03f);
            Rect label = new Rect(place.x + margin, place.y + margin * 0.5f, place.width - 2f * margin, place.height * 0.2f);
            Color keep = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            // A dark copy 1.5 px down and right is drawn first as a shadow.
            GUI.Label(new Rect(label.x + 1.5f, label.y + 1.5f, label.width, label.height), ReplayLabel, m_replayStyle);
            // The colour switches every quarter second: red for 0–0.25 s, pale for 0.25–0.5 s, and
            // so on.
            GUI.color = ((int)(elapsed * 4f) & 1) == 0 ? new Color(1f, 0.25f, 0.2f, 1f) : new Color(1f, 0.85f, 0.8f, 1f);
            GUI.Label(label, ReplayLabel, m_replayStyle);
            GUI.color = keep;
            return true;
        }

        private void FreeRing()
        {
            if (m_ring == null) return;
            foreach (RenderTexture t in m_ring)
            {
                if (t != null)
                {
                    t.Release();
                    UnityEngine.Object.Destroy(t);
                }
            }
            m_ring = null;
            m_ringAt = null;
            m_ringNext = m_ringCount = 0;
        }

        /// <summary>
        /// After the stack came apart: follows the four trolls, freezes the top troll's face when he
        /// is down, and the wide shot three seconds after the last of them has landed.
        /// </summary>
        private void StepAfterSplit(float now)
        {
            bool allDown = true;
            for (int i = 0; i < m_trolls.Length; i++)
            {
                if (!m_landed[i])
                {
                    // A troll whose object is gone counts as landed, at the last place it was
                    // seen.
                    if (m_trolls[i] != null) m_seen[i] = m_trolls[i].position;
                    else m_landed[i] = true;
                }
                allDown &= m_landed[i];
            }
            // The face freezes when its view is gone or the top troll has landed.
            if (m_eyes[0].LostAt < 0f && (m_eyes[0].View == null || m_landed[0])) LoseEye(m_eyes[0]);
            if (allDown && m_lastLanding < 0f) m_lastLanding = now;
            // The wide shot freezes 3 s after the last troll landed.
            if (m_lastLanding >= 0f && now - m_lastLanding >= TrollCamRules.WideAfterglow) LoseEye(m_eyes[1]);
            // With both frozen, the launch as a whole is down and the window starts its hold.
            if (m_eyes[0].LostAt >= 0f && m_eyes[1].LostAt >= 0f) Lost();
        }

        private void OnGUI()
        {
            // The window is hidden while BeamCinematic.Active.
            if (m_broken || m_ended || BeamCinematic.Active) return;
            try
            {
                GUI.depth = GuiDepth;
                Event current = Event.current;
                // It is drawn only on Repaint. A Shown of zero or NaN draws nothing.
                if (current == null || current.type != EventType.Repaint || !(m_state.Shown > 0f)) return;
                // The submarine's window is grown from the start. A stack's and a volley's windows
                // grow from their split or grid time.
                float shown = m_volley != 0L ? TrollCamRules.GrowAt(m_gridAt < 0f ? -1f : Time.unscaledTime - m_gridAt, Grow())
                    : m_chase ? Grow()
                    : TrollCamRules.GrowAt(m_splitAt < 0f ? -1f : Time.unscaledTime - m_splitAt, Grow());
                TrollCamWindow cut = TrollCamRules.Window(Screen.width, Screen.height, m_side, m_size * shown, m_state.Shown);
                if (!(cut.Width >= 1f) || !(cut.Height >= 1f)) return;
                Rect place = new Rect(cut.X, cut.Y, cut.Width, cut.Height);

                float edge = Mathf.Max(2f, Mathf.Round(FrameWidth * Screen.height / 1080f));
                Color keep = GUI.color;
                GUI.color = FrameColour;
                // The frame is a larger rectangle drawn behind the window, edge pixels wide on
                // every side.
                GUI.DrawTexture(new Rect(place.x - edge, place.y - edge, place.width + 2f * edge, place.height + 2f * edge),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
                GUI.color = Color.white;
                bool live = m_state.Phase == TrollCamPhase.Live;
                if (m_volley != 0L)
                {
                    DrawVolley(place, live);
                }
                else if (m_splitAt < 0f && !m_chase)
                {
                    Draw(place, m_eyes[0], live, 0);
                }
                else
                {
                    float gap = Gap();
                    for (int i = 0; i < 2 && i < m_eyes.Length; i++)
                    {
                        TrollCamWindow pane = TrollCamRules.Half(cut, i, gap);
                        if (pane.Width < 1f || pane.Height < 1f) continue;
                        Draw(new Rect(pane.X, pane.Y, pane.Width, pane.Height), m_eyes[i], live && m_eyes[i].LostAt < 0f, i);
                    }
                }
                GUI.color = keep;
            }
            catch (Exception e)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log.LogError("[TrollCam] the window could not be drawn and was removed: " + e);
            }
        }

        private void Draw(Rect place, Eye eye, bool live, int salt)
        {
            // A live picture is shown only once the camera has drawn at least once. Until then,
            // and after a loss, there is the replay or noise.
            if (live && eye.Pictures > 0 && eye.Picture != null && eye.Picture.IsCreated())
            {
                GUI.DrawTextureWithTexCoords(place, eye.Picture, new Rect(0f, 0f, 1f, 1f), false);
                return;
            }

            // His face, once lost, may have a replay to show.
            if (m_volley == 0L && salt == 0 && m_eyes.Length > 0 && eye == m_eyes[0] && DrawReplay(place)) return;

            // Not black: a black rectangle reads as a hang. Animated per pane, never still.
            if (m_noise == null) return;
            // Each pane's noise is shifted by its own offset every frame, so panes never show the
            // same still frame. For example, frame 10, salt 1 gives u = (370 + 61) % 160 / 160 ≈
            // 0.694.
            float u = (Time.frameCount * 37 + salt * 61) % NoiseWidth / (float)NoiseWidth;
            float v = (Time.frameCount * 53 + salt * 29) % NoiseHeight / (float)NoiseHeight;
            GUI.DrawTextureWithTexCoords(place, m_noise, new Rect(u, v, 1f, 1f), false);
        }

        private void End(string why)
        {
            if (m_ended) return;
            m_ended = true;
            // The count covers pictures of panes already released plus those still there.
            int totalPictures = m_releasedPictures;
            foreach (Eye e in m_eyes)
            {
                if (e == null) continue;
                if (e.Camera != null)
                {
                    e.Camera.enabled = false;           // not rendering while it is being taken away
                }
                totalPictures += e.Pictures;
            }
            try
            {
                // Time open runs from opening to the loss, or to now if there was none.
                float openSeconds = m_openedAt < 0f ? 0f
                    : (m_lostAt < 0f ? Time.unscaledTime : m_lostAt) - m_openedAt;
                // Rates are given only past 0.05 s, so a near-zero time does not divide into a
                // huge figure.
                string pictures = m_frames > 0 && openSeconds > 0.05f
                    ? Text($"{totalPictures} picture(s) in {openSeconds:F1} s ({totalPictures / openSeconds:F0} a second) over {m_frames} game frame(s) ({m_frames / openSeconds:F0} a second)")
                    : "it never showed a picture";
                if (m_volley != 0L)
                {
                    pictures += Text($"; the troll submarine's volley {m_volley:X}: {m_joined} troll(s)") + (m_gridAt >= 0f ? ", four panes from the second on" : ", one at a time");
                }
                else if (m_chase && m_eyes.Length > 1)
                {
                    pictures += Text($"; the troll submarine's troll: his face drawn {m_eyes[0].Pictures} time(s), the view from behind him {m_eyes[1].Pictures}")
                        + (m_landedAt >= 0f ? "" : ", and he never landed");
                }
                else if (m_splitAt >= 0f && m_eyes.Length > 1)
                {
                    float openForSeconds = (m_lostAt < 0f ? Time.unscaledTime : m_lostAt) - m_splitAt;
                    pictures += Text($"; after the stack came apart {openForSeconds:F1} s of two pictures over {m_splitFrames} game frame(s): the face drawn {m_eyes[0].Pictures} time(s) in all, the wide shot {m_eyes[1].Pictures}")
                        + (m_wideSet ? Text($", last from {Vector3.Distance(m_widePos, m_wideLook):0} m off") : "");
                }
                if (m_volley == 0L)
                {
                    pictures += m_replay.Count > 0
                        ? Text($"; his last {m_replaySpan:F2} s played again in {m_replayEnd - m_replayFrom:F1} s ({m_replay.Count} picture(s))")
                        : m_replayFailed ? "; no replay (it failed)" : "; no replay (too few pictures of his last moments)";
                }
                WeaponsOfMassDestructionPlugin.Log.LogInfo("[TrollCam] window closed" + (why != null ? " (" + why + ")" : "") + ": " + pictures);
            }
            catch (Exception) { }
            StopLook();
            // Destroying the object runs OnDestroy, which frees the pictures, the noise and the
            // ring.
            UnityEngine.Object.Destroy(gameObject);
        }

        private void StopLook()
        {
            StopHearing();
            foreach (Eye eye in m_eyes)
            {
                try
                {
                    if (eye != null && eye.LookPart != null && eye.LookPart.enabled) eye.LookPart.enabled = false;
                }
                catch (Exception) { }
            }
        }

        private void OnDestroy()
        {
            // s_current is cleared only if it is this window, since a newer launch may already
            // have taken its place.
            if (s_current == this) s_current = null;
            m_ended = true;
            StopLook();
            foreach (Eye eye in m_eyes)
            {
                if (eye == null) continue;
                if (eye.Camera != null) eye.Camera.targetTexture = null;   // off the picture before it goes
                RenderTexture picture = eye.Picture, pane = eye.Pane;
                if (picture != null) { picture.Release(); UnityEngine.Object.Destroy(picture); }
                if (pane != null && pane != picture) { pane.Release(); UnityEngine.Object.Destroy(pane); }
                if (eye.Look != null) UnityEngine.Object.Destroy(eye.Look);
            }
            if (m_noise != null) UnityEngine.Object.Destroy(m_noise);
            FreeRing();
        }

        private static string Text(FormattableString text)
        {
            // Invariant culture keeps the log's decimal points as "." on every system.
            return text.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One camera with the picture it draws into. LostAt stays -1 while its troll is live and
        /// is set once, on loss.
        /// </summary>
        private sealed class Eye
        {
            internal Transform View;
            internal Transform Body;
            internal GameObject Host;
            internal Camera Camera;
            internal RenderTexture Picture;
            internal RenderTexture Pane;
            internal UnityEngine.Object Look;
            internal Behaviour LookPart;
            internal bool Wide;
            internal int Pictures;
            internal bool Opened;
            internal bool Chase;
            internal float LostAt = -1f;
        }
    }
}
