/*
 * Shows a live side view of the titan in a framed window at the screen's edge, drawn by a camera
 * of its own into a render texture. Begin reads the settings, sizes the window and picture through
 * TrollCamRules, ends any earlier shot kept in s_current, then calls Make to build the texture and
 * a disabled camera copied from the game's, and Stand to pick a spot by raycasts. Each LateUpdate
 * moves and aims the camera and switches it on only for frames a picture is due. OnGUI fades the
 * window in and out, and Finish closes it 0.35 s after End or when the titan is gone.
 */
using System;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// A second picture of the titan, seen from his side, in a small window on
    /// the screen. It has a camera of its own that rides along with him and
    /// renders into a picture, at most 30 times a second.
    /// </summary>
    internal sealed class TitanSideShot : MonoBehaviour
    {
        private const float DefaultDistance = 150f;
        /// <summary>
        /// Degrees toward his front: Spot adds front times tan(22°), about 0.404, to the right
        /// vector, so the camera sits about 22° off his plain right.
        /// </summary>
        private const float RoundToFront = 22f;
        private const float Lift = 9f;
        /// <summary>
        /// A downward hit whose top is higher than 4 m below the camera counts as standing at the
        /// camera; lower hits only raise the ground under it.
        /// </summary>
        private const float ClearUnder = 4f;
        /// <summary>
        /// Sight lines to him stop this many metres short of the point they aim at.
        /// </summary>
        private const float NearHim = 22f;
        private const float Ride = 2f;
        /// <summary>
        /// The near plane is 0.8 of the camera's height over what stands under it, kept between
        /// NearClip and 25: 20 m over the ground gives 16 m.
        /// </summary>
        private const float NearShare = 0.8f;
        private const float MostNear = 25f;
        /// <summary>
        /// He is framed from 45 below his soles to 54 above them; Spot also keeps the camera at
        /// least 54 - 45 = 9 m over the ground.
        /// </summary>
        private const float FlameBelow = 45f;
        private const float AboveSoles = 54f;
        /// <summary>
        /// The larger angle from the aim to either end is doubled and divided by 0.74, so the span
        /// fills about 74% of the vertical lens.
        /// </summary>
        private const float Fill = 0.74f;
        private const float NarrowestLens = 3f;
        private const float WidestLens = 62f;
        /// <summary>
        /// Ride and Follow are easing rates: each frame covers 1 - e^(-rate × dt) of the way, so
        /// Ride 2 at 60 frames a second moves about 3.3% of the gap.
        /// </summary>
        private const float Follow = 3f;
        private const float NearClip = 1f;
        private const float FarClip = 8000f;
        private const float CameraDepth = -10f;
        /// <summary>
        /// A high GUI.depth draws this window behind OnGUI drawing from scripts with a lower depth.
        /// </summary>
        private const int GuiDepth = 99;
        private const float FrameWidth = 3f;
        /// <summary>
        /// Seconds after which the shot closes whether or not End was called.
        /// </summary>
        private const float MostLife = 120f;
        /// <summary>
        /// After this many counted post-processing errors, the copied picture part is switched off.
        /// </summary>
        private const int MostLookFaults = 3;

        /// <summary>
        /// At most one shot at a time: Begin finishes this one before making a new one, and
        /// OnDestroy clears it only if it still points at itself.
        /// </summary>
        private static TitanSideShot s_current;
        /// <summary>
        /// The "off" message is logged once for as long as the process runs.
        /// </summary>
        private static bool s_offNoted;

        /// <summary>
        /// Returns null, having built nothing lasting, when the shot is off, there is no titan,
        /// world or main camera, the window is under 1 px high, or any step throws.
        /// </summary>
        internal static TitanSideShot Begin(Transform titan)
        {
            // Declared outside the try so the catch can destroy a half-built shot.
            GameObject host = null;
            try
            {
                // A missing setting counts as on.
                if (Settings.TitanSideShot != null && !Settings.TitanSideShot.Value)
                {
                    if (!s_offNoted)
                    {
                        s_offNoted = true;
                        WeaponsOfMassDestructionPlugin.Log?.LogInfo(
                            "[Titan] no side shot: Visual / TitanSideShot is off");
                    }

                    return null;
                }

                if (titan == null || ZNetScene.instance == null)
                    return null;
                Camera main = Utils.GetMainCamera();
                if (main == null)
                {
                    WeaponsOfMassDestructionPlugin.Log?.LogInfo(
                        "[Titan] no side shot: the game has no camera right now");

                    return null;
                }

                TrollCamSide side = Settings.TrollCamWindow == null
                    ? TrollCamSide.Left
                    : (TrollCamSide)Settings.TrollCamWindow.Value;
                // Off in the window setting still gives the left side here; only TitanSideShot
                // turns this shot off.
                if (side == TrollCamSide.Off)
                    side = TrollCamSide.Left;
                float size = TrollCamRules.Size(Settings.TrollCamSize == null
                    ? 0.26f : Settings.TrollCamSize.Value);
                // Opacity 1 here: the window is only measured, to size the picture.
                TrollCamWindow window = TrollCamRules.Window(
                    Screen.width, Screen.height, side, size, 1f);
                if (window.Height < 1f)
                    return null;

                int pictureWidth, pictureHeight;
                TrollCamRules.PictureSize(window.Height, out pictureWidth, out pictureHeight);

                // The earlier shot destroys its own object in Finish, so only one camera renders
                // at a time.
                if (s_current != null)
                    s_current.Finish("another took its place");

                host = new GameObject("WMD_TitanSideShot");
                TitanSideShot shot = host.AddComponent<TitanSideShot>();
                // OnGUI draws only with explicit rects, so Unity's layout pass is not needed.
                shot.useGUILayout = false;
                shot.m_titan = titan;
                shot.m_side = side;
                shot.m_size = size;
                shot.m_madeAt = Time.unscaledTime;
                // Make comes first because Stand moves the host, and the camera, parented with no
                // offset, starts where the host stands.
                shot.Make(main, pictureWidth, pictureHeight);
                shot.Stand();
                // Set only after Make and Stand have both worked; if either throws, the catch
                // destroys the host.
                s_current = shot;

                WeaponsOfMassDestructionPlugin.Log?.LogInfo(Text(
                    $"[Titan] side shot: a window of {window.Width:0} x {window.Height:0} px on the {(side == TrollCamSide.Left ? "left" : "right")}, its picture {pictureWidth} x {pictureHeight}, 30 a second at most; the camera {shot.m_note}; {shot.m_lookNote}"));

                return shot;
            }
            catch (Exception ex)
            {
                // By now an earlier shot may already have been finished and is not brought back.
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                    "[Titan] no side shot: " + ex.GetType().Name + ": " + ex.Message);
                if (host != null)
                    UnityEngine.Object.Destroy(host);

                return null;
            }
        }

        /// <summary>
        /// Only marks when the end began; OnGUI fades over 0.35 s and LateUpdate finishes after
        /// that. Later calls keep the first time.
        /// </summary>
        internal void End()
        {
            if (m_endAt < 0f && !m_ended)
                m_endAt = Time.unscaledTime;
        }

        /// <summary>
        /// Builds the render texture and a disabled camera that copies the main camera's clear,
        /// mask, path and HDR settings, so the picture matches the game's view.
        /// </summary>
        private void Make(Camera main, int width, int height)
        {
            // The picture it's shot on, and the camera that shoots it.
            m_picture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "WMD_TitanSideShot",
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            // A failed Create throws, and Begin's catch destroys the host.
            if (!m_picture.Create())
                throw new InvalidOperationException(
                    "a " + width + " x " + height + " picture could not be made");

            // Cleared to black so no old memory shows before the first render; the active texture
            // is put back so other rendering is untouched.
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = m_picture;
            GL.Clear(true, true, Color.black);
            RenderTexture.active = was;

            GameObject host = new GameObject("WMD_TitanSideShot_Camera");
            host.transform.SetParent(transform, false);
            // Untagged, so this camera is never taken for the one tagged MainCamera.
            host.tag = "Untagged";
            m_camera = host.AddComponent<Camera>();
            // A disabled camera does not render; LateUpdate enables it only on frames a picture is
            // due.
            m_camera.enabled = false;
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
            m_camera.fieldOfView = m_lens;
            m_camera.nearClipPlane = NearClip;
            m_camera.farClipPlane = Mathf.Max(main.farClipPlane, FarClip);
            m_camera.useOcclusionCulling = false;
            m_camera.depthTextureMode = DepthTextureMode.Depth;

            // The game's picture settings, copied whole; if that breaks, plain.
            try
            {
                // m_look is destroyed in OnDestroy, m_lookPart is the part that can be switched
                // off, and m_lookNote goes into Begin's log line.
                m_look = TrollCamLook.TryAdd(host, main, false, out m_lookPart, out m_lookNote);
            }
            catch (Exception ex)
            {
                m_look = null;
                m_lookPart = null;
                m_lookNote = "the game's picture settings could not be copied ("
                    + ex.GetType().Name + ": " + ex.Message + "): plain colours";
            }

            if (m_lookPart != null)
            {
                // This handler is on a static event; StopHearing takes it off, both at the error
                // limit and in OnDestroy.
                Application.logMessageReceived += HearFaults;
                m_hearing = true;
            }
        }

        /// <summary>
        /// Picks where the camera rides: some distance to his right, turned a
        /// little toward his front, at the first height and side where nothing
        /// is in the way. Aim keeps it at that offset from his middle from then on.
        /// </summary>
        private void Stand()
        {
            // His middle is taken 15 m over his soles. His right and front are flattened to the
            // ground; if he lies so flat that one is vertical, world right and the cross of right
            // with up stand in.
            Vector3 soles = m_titan.position;
            Vector3 center = soles + Vector3.up * 15f;
            Vector3 right = m_titan.right;
            Vector3 toward = m_titan.forward;
            right.y = 0f;
            toward.y = 0f;
            right = right.sqrMagnitude > 0.0001f ? right.normalized : Vector3.right;
            toward = toward.sqrMagnitude > 0.0001f
                ? toward.normalized
                : Vector3.Cross(right, Vector3.up);
            float distance = Settings.TitanSideShotDistance == null
                ? DefaultDistance : Settings.TitanSideShotDistance.Value;
            // Anything that could not be measured out is put back to the default
            distance = FxLocal.IsFinite(distance) ? Mathf.Clamp(distance, 60f, 400f) : DefaultDistance;
            float tan = Mathf.Tan(RoundToFront * Mathf.Deg2Rad);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                "piece", "terrain", "viewblock");

            bool found = false;
            int spots = 0;
            string firstStop = null;
            float side = 0f;
            float floor = soles.y;
            Vector3 at = Vector3.zero;
            // Heights are the outer loop, so any clear side at a lower height wins over every side
            // higher up: 18 m is tried at all six sides before 30 m, up to 30 spots.
            for (int h = 0; h < Heights.Length && !found; h++)
            {
                for (int i = 0; i < Sides.Length; i++)
                {
                    float under;
                    Vector3 spot = Spot(soles, right, toward, tan, Sides[i], distance, Heights[h],
                        out under);
                    spots++;
                    float ground;
                    string stopped = InTheWay(spot, soles, mask, out ground);
                    if (stopped == null)
                    {
                        found = true;
                        at = spot;
                        side = Sides[i];
                        // The floor is the higher of the ground the rays found and the ground Spot
                        // measured, which is never below 30.
                        floor = Mathf.Max(ground, under);
                        break;
                    }

                    // Only the first reason for a block is kept, for the log.
                    if (firstStop == null)
                        firstStop = stopped;
                }
            }

            if (!found)
            {
                // Nothing was clear: take the highest spot straight to his right
                float under;
                // The fallback is turn 0 at 80 m, the last height, with no clearance check.
                at = Spot(soles, right, toward, tan, 0f, distance,
                    Heights[Heights.Length - 1], out under);
                float ground;
                InTheWay(at, soles, mask, out ground);
                floor = Mathf.Max(ground, under);
            }

            m_at = at;
            m_floor = floor;
            // The offset is fixed in world space, so the camera keeps the same compass side of him
            // even when he turns.
            m_fromMiddle = at - center;
            transform.position = m_at;

            // A turn of at most 90° in either direction reads as his right, so 145° and 180° read
            // as his left.
            m_note = Text(
                $"rides with him {distance:0} m to his {(Mathf.Abs(side) <= 90f ? "right" : "left")} ({RoundToFront:0} deg toward his front{(side == 0f || side == 180f ? "" : Text($", {side:0} deg round"))}), from {m_at.y - soles.y:0} m over his soles and {m_at.y - floor:0} m over what stands under it; ")
                + (found
                    ? Text($"nothing in its way ({spots} spot(s) looked at)")
                    : Text($"NOTHING clear in {spots} spot(s) (the first: {firstStop}): the highest taken"));
        }

        /// <summary>
        /// Turns his right vector about the vertical by turn degrees, then leans it toward his
        /// front. With turn 0, lean 0.404 and distance 150, it lands about 139 m to his right and
        /// 56 m ahead.
        /// </summary>
        private static Vector3 Spot(Vector3 soles, Vector3 right, Vector3 front, float lean,
            float turn, float distance, float height, out float ground)
        {
            Vector3 dir = (Quaternion.AngleAxis(turn, Vector3.up) * right + front * lean).normalized;
            Vector3 spot = soles + dir * distance;
            // Ground is never taken below a world height of 30. With soles at 40, height 18 and
            // ground 55, y is max(58, 64) = 64.
            ground = Mathf.Max(BeamPicture.GroundAt(spot, soles.y), 30f);
            float y = Mathf.Max(soles.y + height, ground + AboveSoles - FlameBelow);

            return new Vector3(spot.x, y, spot.z);
        }

        /// <summary>
        /// What stands at a spot or between it and him, or null when it is
        /// clear. under is the highest ground found well below the spot.
        /// </summary>
        private string InTheWay(Vector3 at, Vector3 soles, int mask, out float under)
        {
            under = float.NegativeInfinity;
            string over = null;

            RaycastHit[] down = Physics.RaycastAll(
                at + Vector3.up * 300f, Vector3.down, 300f + 400f, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < down.Length; i++)
            {
                Collider col = down[i].collider;
                if (col == null || Ours(col))
                    continue;
                float top = down[i].point.y;
                if (top > at.y - ClearUnder)
                    over = over ?? "at the camera: " + NameOf(col);
                else if (top > under)
                    under = top;
            }

            if (over != null)
                return over;

            // The lines to his middle and to his head, stopping short of him;
            // anything of his own does not count.
            for (int i = 0; i < 2; i++)
            {
                // The targets are 18 and 34 m over his soles. A line shorter than NearHim +
                // NearClip is not tested at all.
                Vector3 to = soles + Vector3.up * (i == 0 ? 18f : 34f) - at;
                float far = to.magnitude - NearHim;
                if (far <= NearClip)
                    continue;
                RaycastHit[] along = Physics.RaycastAll(at, to.normalized, far, mask,
                    QueryTriggerInteraction.Ignore);
                for (int j = 0; j < along.Length; j++)
                {
                    Collider col = along[j].collider;
                    if (col != null && !Ours(col))
                        return "between it and his " + (i == 0 ? "middle" : "head")
                            + ": " + NameOf(col);
                }
            }

            return null;
        }

        /// <summary>
        /// Anything under his transform is his own and never blocks; once he is destroyed, nothing
        /// is skipped.
        /// </summary>
        private bool Ours(Collider c)
        {
            return m_titan != null && c.transform.IsChildOf(m_titan);
        }

        private static string NameOf(Collider c)
        {
            // The log names the top object in the hierarchy, not the collider's own piece.
            Transform root = c.transform.root;

            return root != null ? root.name : c.name;
        }

        /// <summary>
        /// Checks run in order: ended, broken, world gone, age over 120 s, end begun 0.35 s ago.
        /// The titan being destroyed starts the end here.
        /// </summary>
        private void LateUpdate()
        {
            if (m_ended)
                return;
            // m_broken is set by either catch; the shot closes on the next LateUpdate.
            if (m_broken)
            {
                Finish("an error (above)");

                return;
            }

            try
            {
                float now = Time.unscaledTime;
                if (ZNetScene.instance == null)
                {
                    Finish("the world closed");

                    return;
                }

                if (now - m_madeAt > MostLife)
                {
                    Finish("it outlived the climb");

                    return;
                }

                if (m_titan == null && m_endAt < 0f)
                    m_endAt = now;
                if (m_endAt >= 0f && now - m_endAt > 0.35f)
                {
                    Finish(null);

                    return;
                }

                // After a few errors from the game's picture settings on this
                // camera, they are taken off it.
                if (m_lookPart != null && m_lookFaults >= MostLookFaults && m_lookPart.enabled)
                {
                    m_lookPart.enabled = false;
                    StopHearing();
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                        "[Titan] the game's picture settings gave " + m_lookFaults
                        + " error(s) on the side shot's camera and were taken off it");
                }

                bool shoot = false;
                if (m_titan != null && m_camera != null && m_endAt < 0f)
                {
                    Aim(Time.unscaledDeltaTime);
                    // Only TrollCamRules reads m_owed and decides from the elapsed time whether
                    // this frame gets a picture.
                    shoot = TrollCamRules.PictureDue(ref m_owed, Time.unscaledDeltaTime);
                    m_frames++;
                }

                // The camera renders only on the frames a picture is due
                if (m_camera != null && m_camera.enabled != shoot)
                    m_camera.enabled = shoot;
                if (shoot)
                    m_pictures++;
            }
            catch (Exception ex)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log?.LogError(
                    "[Titan] the side shot failed and was removed: " + ex);
            }
        }

        /// <summary>
        /// Moves the camera toward his middle plus the fixed offset, sets the near plane, then
        /// eases the aim and lens so he fits from below his flame to above his head.
        /// </summary>
        private void Aim(float dt)
        {
            Vector3 soles = m_titan.position;
            Vector3 up = m_titan.up;
            // The middle follows his own up, so a tilted titan tilts the frame.
            Vector3 middle = soles + up * 15f;

            // Follows him at the offset found in Stand, smoothly.
            Vector3 wanted = middle + m_fromMiddle;
            // A non-finite target leaves the camera where it was.
            if (FxLocal.IsFinite(wanted))
                m_at = Vector3.Lerp(m_at, wanted, 1f - Mathf.Exp(-Ride * Mathf.Max(0f, dt)));
            // The near plane grows with its height over what stands under it
            m_camera.nearClipPlane = Mathf.Clamp(
                NearShare * (m_at.y - m_floor), NearClip, MostNear);

            // Frame him from below his flame to above his head
            Vector3 low = soles - up * FlameBelow;
            Vector3 high = soles + up * AboveSoles;
            Vector3 middleIt = 0.5f * (low + high);
            Vector3 from = m_at;
            Vector3 toLow = low - from;
            Vector3 toHigh = high - from;
            Vector3 toMiddle = middleIt - from;
            // Too close to the centre of the frame to aim; the position change is still kept.
            if (toMiddle.sqrMagnitude < 1f)
                return;

            // The aim eases toward that middle
            float k = m_aimSet
                ? 1f - Mathf.Exp(-Follow * Mathf.Max(0f, dt))
                : 1f;
            // The first call snaps straight to the middle (k = 1), later calls ease.
            m_aim = Vector3.Lerp(m_aim, middleIt, k);
            m_aimSet = true;
            Vector3 toAim = m_aim - from;
            if (toAim.sqrMagnitude < 1f)
                return;

            // The lens widens or narrows so both ends fit
            float degrees = Mathf.Max(
                Vector3.Angle(toAim, toLow), Vector3.Angle(toAim, toHigh));
            // At 150 m away, half of the 99 m span is about 18.3° off the aim, so the lens wants 2
            // × 18.3 / 0.74 ≈ 49.5°.
            float wider = Mathf.Clamp(2f * degrees / Fill, NarrowestLens, WidestLens);
            m_lens = Mathf.Lerp(m_lens, wider, k);
            m_camera.fieldOfView = m_lens;

            // Looking with world up keeps the horizon level in the picture.
            m_camera.transform.SetPositionAndRotation(
                from, Quaternion.LookRotation(toAim, Vector3.up));
        }

        private void OnGUI()
        {
            if (m_ended || m_broken)
                return;
            try
            {
                Event e = Event.current;
                // Drawn only on repaint events, and hidden while BeamCinematic.Active is true.
                if (e == null || e.type != EventType.Repaint || BeamCinematic.Active)
                    return;

                GUI.depth = GuiDepth;
                float now = Time.unscaledTime;
                // Fades in over the first 0.35 s; once ending, the fade-out multiplies into it.
                float opacity = TrollCamRules.Ease((now - m_madeAt) / 0.35f);
                if (m_endAt >= 0f)
                    opacity *= 1f - TrollCamRules.Ease((now - m_endAt) / 0.35f);
                if (opacity <= 0f)
                    return;

                // The window is worked out afresh on each repaint, so it follows screen size
                // changes.
                TrollCamWindow window = TrollCamRules.Window(
                    Screen.width, Screen.height, m_side, m_size, opacity);
                if (window.Width < 1f || window.Height < 1f)
                    return;

                Rect rect = new Rect(window.X, window.Y, window.Width, window.Height);
                // The frame is 3 px at 1080 lines high, scaled with the screen and never under 2:
                // 720 gives 2, 2160 gives 6.
                float border = Mathf.Max(2f, Mathf.Round(FrameWidth * Screen.height / 1080f));
                Color was = GUI.color;
                GUI.color = FrameColour;
                GUI.DrawTexture(new Rect(rect.x - border, rect.y - border,
                        rect.width + 2f * border, rect.height + 2f * border),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true);

                GUI.color = Color.white;
                // Black is drawn until the camera has rendered at least once.
                if (m_pictures > 0 && m_picture != null && m_picture.IsCreated())
                    GUI.DrawTextureWithTexCoords(rect, m_picture,
                        new Rect(0f, 0f, 1f, 1f), false);
                else
                {
                    GUI.color = Color.black;
                    GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, false);
                }

                GUI.color = was;
            }
            catch (Exception ex)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log?.LogError(
                    "[Titan] the side shot could not be drawn and was removed: " + ex);
            }
        }

        /// <summary>
        /// Counts the errors the game's picture settings log while on this
        /// camera: only an error that names post-processing counts.
        /// </summary>
        private void HearFaults(string message, string stack, LogType kind)
        {
            // The handler cannot tell which camera logged: any error or exception whose stack has
            // "PostProcessing" or whose message has "Post FX" counts.
            if (kind != LogType.Error && kind != LogType.Exception)
                return;
            if ((stack != null && stack.IndexOf("PostProcessing", StringComparison.Ordinal) >= 0)
                || (message != null && message.IndexOf("Post FX", StringComparison.Ordinal) >= 0))
            {
                m_lookFaults++;
            }
        }

        /// <summary>
        /// Safe to call twice; m_hearing keeps the handler from being removed more than once.
        /// </summary>
        private void StopHearing()
        {
            if (!m_hearing)
                return;
            m_hearing = false;
            Application.logMessageReceived -= HearFaults;
        }

        private void Finish(string why)
        {
            // Runs once. The camera is switched off at once, and Destroy takes effect at the end
            // of the frame, where OnDestroy frees everything.
            if (m_ended)
                return;
            m_ended = true;

            if (m_camera != null)
                m_camera.enabled = false;

            try
            {
                float lived = Time.unscaledTime - m_madeAt;
                WeaponsOfMassDestructionPlugin.Log?.LogInfo(Text(
                    $"[Titan] side shot closed{(why != null ? " (" + why + ")" : "")}: {m_pictures} picture(s) in {lived:0.0} s over {m_frames} game frame(s), the lens at the end {m_lens:0.0} deg"));
            }
            catch (Exception)
            {
                // Nothing worth saying is worth a crash in the leaving
            }

            UnityEngine.Object.Destroy(gameObject);
        }

        /// <summary>
        /// Runs on every way out, including Begin's catch and scene unloads. The target is detached
        /// before the texture is released and destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (s_current == this)
                s_current = null;
            m_ended = true;
            StopHearing();
            try
            {
                if (m_lookPart != null && m_lookPart.enabled)
                    m_lookPart.enabled = false;
            }
            catch (Exception)
            {
            }

            if (m_camera != null)
                m_camera.targetTexture = null;
            if (m_picture != null)
            {
                m_picture.Release();
                UnityEngine.Object.Destroy(m_picture);
            }

            if (m_look != null)
                UnityEngine.Object.Destroy(m_look);
        }

        private static string Text(FormattableString text)
        {
            // Invariant culture keeps numbers in the log with a dot, whatever the player's locale.
            return text.ToString(CultureInfo.InvariantCulture);
        }

        // Heights over his soles tried in turn, and at each the turns round
        // from his right side
        private static readonly float[] Heights = { 18f, 30f, 44f, 60f, 80f };
        private static readonly Color FrameColour = new Color(0.03f, 0.03f, 0.04f, 0.92f);
        /// <summary>
        /// Straight right and straight left come first, then 35° either way, then 145° either way.
        /// </summary>
        private static readonly float[] Sides = { 0f, 180f, 35f, -35f, 145f, -145f };

        private Transform m_titan;
        private Camera m_camera;
        private RenderTexture m_picture;
        private UnityEngine.Object m_look;
        private Behaviour m_lookPart;
        private TrollCamSide m_side;
        private float m_size;
        private float m_madeAt;
        /// <summary>
        /// Below zero means the end has not begun.
        /// </summary>
        private float m_endAt = -1f;
        private Vector3 m_at;
        private Vector3 m_aim;
        private Vector3 m_fromMiddle;
        /// <summary>
        /// Height of what stands under the camera, fixed in Stand; it sets the near plane in Aim.
        /// </summary>
        private float m_floor;
        private bool m_aimSet;
        private float m_owed = -1f;
        /// <summary>
        /// The starting lens, used by Make before Aim first sets it.
        /// </summary>
        private float m_lens = 30f;
        private bool m_broken;
        private bool m_ended;
        private bool m_hearing;
        private int m_pictures;
        private int m_frames;
        private int m_lookFaults;
        private string m_note = "";
        private string m_lookNote = "";
    }
}
