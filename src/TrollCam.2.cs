using System;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // A window on the screen showing what Troll sees: a second camera placed
    // in front of his head's "WMD_FaceView" child, rendered into a render
    // texture that is drawn in a framed rectangle over the game's picture.
    // Before the picture is live and after it is lost the window shows
    // rolling static. The window's size and side come from the settings, and
    // TrollCamRules decides when it opens, how far it is shown and when a new
    // picture is due.
    public sealed class TrollCam : MonoBehaviour
    {
        private const string ObjectName = "WMD_TrollCam";
        private const float FieldOfView = 60f;
        private const float NearClip = 0.2f;
        private const float CameraDepth = -10f;
        private const int GuiDepth = 99;
        // A window older than this has lost its launch.
        private const float MaxLife = 180f;
        // The frame round the picture, in pixels at 1080 high.
        private const float FrameWidth = 3f;
        private const int NoiseWidth = 160;
        private const int NoiseHeight = 90;

        private static readonly Color FrameColour = new Color(0.03f, 0.03f, 0.04f, 0.92f);

        // One window at a time: a second launch's window takes the first's
        // place.
        private static TrollCam s_current;

        // Troll's face-view transform and his body (for his scale).
        private Transform m_view;
        private Transform m_body;

        // The window's camera and the picture it renders into.
        private Camera m_camera;
        private RenderTexture m_picture;

        // The game's picture settings copied onto the window's camera, or
        // null when there were none to copy.
        private UnityEngine.Object m_look;

        // The part of those settings that is switched off after too many
        // errors, and the errors counted so far.
        private Behaviour m_lookPart;
        private int m_lookFaults;
        private bool m_lookDropped;
        private const int MostLookFaults = 3;

        // The static shown when there is no live picture.
        private Texture2D m_noise;

        private TrollCamSide m_side;
        private float m_size;
        private float m_madeAt;

        // When the window opened, or -1.
        private float m_openedAt = -1f;

        // When the picture was lost, or -1.
        private float m_lostAt = -1f;
        private float m_owed = -1f;
        private TrollCamState m_state;
        private bool m_broken;
        private bool m_ended;

        // Counted all flight; the closing log line says what came of it.
        private int m_pictures;
        private int m_frames;

        private string m_lookNote = "";

        // The window for a launch, or null when there is none: the window is
        // off, the model has no face view, the local player is not the
        // shooter, or there is no camera.
        internal static TrollCam TryBegin(RocketModel model, LaunchOrder order)
        {
            GameObject made = null;
            try
            {
                TrollCamSide side = (TrollCamSide)(Settings.TrollCamWindow != null
                    ? (int)Settings.TrollCamWindow.Value
                    : (int)TrollCamSide.Off);
                if (side == TrollCamSide.Off) return null;
                if (model == null || model.Head == null) return null;
                Transform view = model.Head.Find("WMD_FaceView");
                if (view == null) return null;
                Player pilot = Player.m_localPlayer;
                // A shooter of 0 lets any local player have the window; otherwise only the shooter
                // sees it.
                if (order.Shooter != 0 && (pilot == null || pilot.GetPlayerID() != order.Shooter))
                {
                    return null;
                }
                Camera main = Utils.GetMainCamera();
                if (main == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(
                        "[TrollCam] no window: the game has no camera right now.");
                    return null;
                }
                float size = TrollCamRules.Size(Settings.TrollCamSize != null
                    ? Settings.TrollCamSize.Value
                    : 0.26f);
                TrollCamWindow layout = TrollCamRules.Window(
                    Screen.width, Screen.height, side, size, 1f);
                // Written so that NaN fails too; a layout under one pixel high gets no window at
                // all.
                if (!(layout.Height >= 1f))
                {
                    return null;
                }
                int pWidth, pHeight;
                TrollCamRules.PictureSize(layout.Height, out pWidth, out pHeight);
                // A window left over from an earlier launch is closed first.
                if (s_current != null) s_current.End("another launch took its place");
                made = new GameObject(ObjectName);
                TrollCam cam = made.AddComponent<TrollCam>();
                cam.useGUILayout = false;
                cam.m_view = view;
                cam.m_body = model.Body;
                cam.m_side = side;
                cam.m_size = size;
                cam.m_madeAt = Time.unscaledTime;
                cam.Build(main, pWidth, pHeight);
                s_current = cam;
                string sideName = side == TrollCamSide.Left ? "left" : "right";
                float distance = TrollCamRules.Distance(Settings.TrollCamDistance != null
                    ? Settings.TrollCamDistance.Value
                    : 4.5f);
                WeaponsOfMassDestructionPlugin.Log.LogInfo(
                    Text($"[TrollCam] ready: a window of {layout.Width:F0} x {layout.Height:F0} px ") +
                    Text($"on the {sideName} of a {Screen.width} x {Screen.height} screen (TrollCamSize {size:F2}), ") +
                    Text($"its picture {pWidth} x {pHeight} at {FieldOfView:F0} deg, {30f:F0} a second at most; ") +
                    Text($"{cam.m_lookNote}; it opens when he has risen; the camera {distance:F1} m in front of his face ") +
                    Text($"(TrollCamDistance; the view point is at {3f:F1} m)"));
                return cam;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(
                    "[TrollCam] no window for this launch: " + e.GetType().Name + ": " + e.Message);
                // Only what was made here is destroyed; a replaced earlier window stays closed.
                try { if (made != null) Destroy(made); } catch (Exception) { }
                return null;
            }
        }

        // The model has risen: the window opens.
        internal void Open()
        {
            // Only the first call counts, and never after the window has ended.
            if (m_openedAt < 0f && !m_ended)
            {
                m_openedAt = Time.unscaledTime;
            }
        }

        // The picture is lost: the camera stops drawing new pictures.
        internal void Lost()
        {
            if (m_lostAt < 0f && !m_ended)
            {
                m_lostAt = Time.unscaledTime;
                // With the camera off, the render texture keeps its last picture while the window
                // turns to static.
                if (m_camera != null) m_camera.enabled = false;
            }
        }

        private void Build(Camera main, int width, int height)
        {
            RenderTexture picture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            picture.name = ObjectName;
            picture.antiAliasing = 1;
            picture.useMipMap = false;
            picture.autoGenerateMips = false;
            picture.filterMode = FilterMode.Bilinear;
            picture.wrapMode = TextureWrapMode.Clamp;
            m_picture = picture;
            if (!m_picture.Create())
            {
                throw new InvalidOperationException(
                    "its " + width + " x " + height + " picture could not be made");
            }
            // The fresh texture is cleared to black and the previously active target is put back,
            // so nothing else's rendering is disturbed.
            var prior = RenderTexture.active;
            RenderTexture.active = m_picture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = prior;
            m_camera = this.gameObject.AddComponent<Camera>();
            // Enabled by LateUpdate only on frames when a picture is due; the rest of the time it
            // costs nothing.
            m_camera.enabled = false; // only when a new picture is due
            m_camera.targetTexture = m_picture;
            m_camera.rect = new Rect(0f, 0f, 1f, 1f);
            m_camera.depth = CameraDepth;
            m_camera.clearFlags = main.clearFlags;
            m_camera.backgroundColor = main.backgroundColor;
            m_camera.cullingMask = main.cullingMask;
            m_camera.renderingPath = main.renderingPath;
            m_camera.allowHDR = main.allowHDR;
            m_camera.allowMSAA = false;
            m_camera.orthographic = false;
            m_camera.fieldOfView = FieldOfView;
            m_camera.nearClipPlane = NearClip;
            // At least 1000 m far, so the view from above is not cut short by a close main camera.
            m_camera.farClipPlane = Mathf.Max(main.farClipPlane, 1000f);
            m_camera.useOcclusionCulling = false;
            m_camera.depthTextureMode = DepthTextureMode.Depth;
            m_camera.ResetAspect();
            m_camera.ResetProjectionMatrix();
            m_camera.ResetWorldToCameraMatrix();
            m_camera.ResetCullingMatrix();
            // Not tagged, so it is never taken for the game's main camera.
            this.gameObject.tag = "Untagged";
            // The game's own picture settings, copied onto the window's
            // camera when they can be.
            try
            {
                m_look = TrollCamLook.TryAdd(this.gameObject, main, out m_lookPart, out m_lookNote);
            }
            catch (Exception e)
            {
                m_look = null;
                m_lookPart = null;
                m_lookNote = "the game's picture settings could not be copied (" +
                    e.GetType().Name + ": " + e.Message + "): no fog, plain colours";
            }
            if (m_lookPart != null)
            {
                // Only hooked when there is a part that could be switched off, since counting
                // errors serves only to drop it.
                Application.logMessageReceived += HearFaults;
            }
            m_noise = MakeNoise();
        }

        // Counts the post-processing errors the log reports while the copied
        // settings draw on the window's camera: such errors are not thrown
        // in managed code, so no catch can see them.
        private void HearFaults(string message, string stack, LogType kind)
        {
            if (m_lookDropped) return;
            if (kind != LogType.Error && kind != LogType.Exception) return;
            // Only errors whose stack or message names post-processing are counted; other game
            // errors leave the count alone.
            if ((stack != null && stack.IndexOf("PostProcessing", StringComparison.Ordinal) >= 0)
                || (message != null && message.IndexOf("Post FX", StringComparison.Ordinal) >= 0))
            {
                m_lookFaults++;
            }
        }

        // Takes the game's picture settings off the window's camera after
        // too many errors; the window goes on without them.
        private void DropLook()
        {
            m_lookDropped = true;
            Application.logMessageReceived -= HearFaults;
            if (m_lookPart != null) m_lookPart.enabled = false;
            WeaponsOfMassDestructionPlugin.Log.LogWarning(
                "[TrollCam] the game's picture settings gave " + m_lookFaults +
                " error(s) on the window's camera and were taken off it: the window goes on " +
                "without fog, in plain colours.");
        }

        // A texture of dark static with a few bright grains.
        private static Texture2D MakeNoise()
        {
            var noise = new Texture2D(NoiseWidth, NoiseHeight, TextureFormat.RGB24, false);
            noise.name = "WMD_TrollCam static";
            noise.filterMode = FilterMode.Point;
            noise.wrapMode = TextureWrapMode.Repeat;
            var grains = new Color32[NoiseWidth * NoiseHeight];
            // A fixed seed gives the same static every time.
            var random = new System.Random(20261010);
            for (int i = 0; i < grains.Length; i++)
            {
                int bright = random.Next(256);
                // About 20 in 256 draws (above 235) are bright grains of 200 to 255; the rest are
                // dark, 20 to 105.
                byte level = (byte)(bright > 235 ? 200 + random.Next(56) : 20 + bright / 3);
                grains[i] = new Color32(level, level, level, 255);
            }
            noise.SetPixels32(grains);
            noise.Apply(false, true);
            return noise;
        }

        // How far the window's camera sits in front of Troll's face: the
        // configured TrollCamDistance as the rules take it, times his body's
        // height scale.
        private float PullBack()
        {
            float configured = Settings.TrollCamDistance != null
                ? Settings.TrollCamDistance.Value
                : 4.5f;
            float standing = m_body != null ? m_body.lossyScale.y : 1f;
            // Written so that NaN and scales at or below 0.01 fall back to 1.
            if (float.IsNaN(standing) || !(standing > 0.01f)) standing = 1f;
            return TrollCamRules.PullBack(configured, 3f) * standing;
        }

        private void LateUpdate()
        {
            if (m_ended) return;
            // An error from OnGUI or an earlier frame sets m_broken, and the window is closed here
            // on the next LateUpdate.
            if (m_broken)
            {
                End("an error (above)");
                return;
            }
            try
            {
                float now = Time.unscaledTime;
                // A window has no business outliving its world or its launch.
                if (ZNetScene.instance == null)
                {
                    End("the world closed");
                    return;
                }
                // Measured from when the window was made, in unscaled time, so pausing or slowing
                // game time does not stretch it.
                if (now - m_madeAt > MaxLife)
                {
                    End("it outlived any flight");
                    return;
                }
                // Dropped here in LateUpdate rather than in HearFaults, which is called from
                // within the log itself.
                if (!m_lookDropped && m_lookFaults >= MostLookFaults)
                {
                    DropLook();
                }
                // Losing his head counts as losing the picture.
                if (m_view == null) Lost();
                // Each elapsed time is -1 while its event has not happened, the same marker the
                // fields use.
                m_state = TrollCamRules.At(m_openedAt < 0f ? -1f : now - m_openedAt,
                                            m_lostAt < 0f ? -1f : now - m_lostAt);
                if (m_state.Phase == TrollCamPhase.Gone)
                {
                    End(null);
                    return;
                }
                // The camera follows his face and draws only when a new
                // picture is due.
                bool point = false;
                if (m_state.Phase == TrollCamPhase.Live && m_view != null)
                {
                    Quaternion world = m_view.rotation;
                    this.transform.SetPositionAndRotation(
                        m_view.position - world * Vector3.forward * PullBack(), world);
                    // m_owed carries the time owed toward the next picture across frames, so the
                    // rate is held near the rules' cap whatever the frame rate.
                    point = TrollCamRules.PictureDue(ref m_owed, Time.unscaledDeltaTime);
                    m_frames++;
                    if (point) m_pictures++;
                }
                // Only written when it changes; outside Live the camera is always off.
                if (m_camera.enabled != point) m_camera.enabled = point;
            }
            catch (Exception e)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log.LogError(
                    "[TrollCam] the window failed and was removed: " + e);
            }
        }

        private void OnGUI()
        {
            if (m_broken || m_ended) return;
            try
            {
                GUI.depth = GuiDepth;
                Event e = Event.current;
                // Only repaint events draw; layout and input events would draw nothing and pay for
                // the layout.
                if (e == null || e.type != EventType.Repaint || !(m_state.Shown > 0f))
                {
                    return;
                }
                TrollCamWindow layout = TrollCamRules.Window(
                    Screen.width, Screen.height, m_side, m_size, m_state.Shown);
                if (!(layout.Width >= 1f) || !(layout.Height >= 1f)) return;
                var rect = new Rect(layout.X, layout.Y, layout.Width, layout.Height);
                // Scaled with screen height and rounded, at least 2 px: 3 px at 1080, 6 px at
                // 2160, 2 px at 720.
                float frame = Mathf.Max(2f, Mathf.Round(FrameWidth * Screen.height / 1080f));
                Color was = GUI.color;
                GUI.color = FrameColour;
                // The frame is a dark rectangle one frame width larger on every side, drawn first,
                // so the picture covers its middle.
                GUI.DrawTexture(
                    new Rect(rect.x - frame, rect.y - frame, rect.width + 2f * frame, rect.height + 2f * frame),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
                GUI.color = Color.white;
                if (m_state.Phase == TrollCamPhase.Live && m_picture != null && m_picture.IsCreated())
                {
                    GUI.DrawTextureWithTexCoords(
                        rect, m_picture, new Rect(0f, 0f, 1f, 1f), false);
                }
                else if (m_noise != null)
                {
                    // The static rolls along, a fresh offset every frame.
                    float sx = Time.frameCount * 37 % NoiseWidth / (float)NoiseWidth;
                    float sy = Time.frameCount * 53 % NoiseHeight / (float)NoiseHeight;
                    GUI.DrawTextureWithTexCoords(
                        rect, m_noise, new Rect(sx, sy, 1f, 1f), false);
                }
                // GUI.color is put back, or later GUI drawing would be tinted.
                GUI.color = was;
            }
            catch (Exception e)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log.LogError(
                    "[TrollCam] the window could not be drawn and was removed: " + e);
            }
        }

        // Closes the window (with the reason, when there is one); only the
        // first call counts. Logs the flight's count.
        private void End(string why)
        {
            if (m_ended) return;
            m_ended = true;
            if (m_camera != null) m_camera.enabled = false;
            try
            {
                float seconds = m_openedAt < 0f
                    ? 0f
                    : (m_lostAt < 0f ? Time.unscaledTime : m_lostAt) - m_openedAt;
                // Rates are only given beyond 0.05 s, so a near-zero time cannot produce huge or
                // infinite numbers.
                string rate = m_frames > 0 && seconds > 0.05f
                    ? Text($"{m_pictures} picture(s) in {seconds:F1} s ") +
                        Text($"({m_pictures / seconds:F0} a second) over {m_frames} game frame(s) ") +
                        Text($"({m_frames / seconds:F0} a second)")
                    : "it never showed a picture";
                WeaponsOfMassDestructionPlugin.Log.LogInfo(
                    "[TrollCam] window closed" + (why != null ? " (" + why + ")" : "") + ": " + rate);
            }
            catch (Exception) { }
            StopLook();
            // Destroying the object runs OnDestroy, which frees the textures and clears s_current.
            Destroy(this.gameObject);
        }

        private void StopLook()
        {
            // Removing a handler that was never added is harmless, so this runs whether or not the
            // hook was made.
            Application.logMessageReceived -= HearFaults;
            try
            {
                if (m_lookPart != null && m_lookPart.enabled)
                {
                    m_lookPart.enabled = false;
                }
            }
            catch (Exception) { }
        }

        private void OnDestroy()
        {
            if (s_current == this) s_current = null;
            // Marked ended here too, for when the object is destroyed by other means than End.
            m_ended = true;
            StopLook();
            // The target is taken off the camera before the texture is released and destroyed.
            if (m_camera != null) m_camera.targetTexture = null;
            if (m_picture != null)
            {
                m_picture.Release();
                Destroy(m_picture);
            }
            if (m_noise != null) Destroy(m_noise);
            if (m_look != null) Destroy(m_look);
        }

        // Numbers written out in the invariant culture.
        private static string Text(FormattableString text)
        {
            return text.ToString(CultureInfo.InvariantCulture);
        }
    }
}
