/*
 * Plays out one summoned delivery on this peer: a model flown along a LandingPath from an entry
 * point to the order's spot, with its plume, camera shake, touchdown dust, a vanishing burst and,
 * on the summoner's own peer, a staff stood at the spot. Begin checks the order against the
 * network clock and creates a carrier object holding the component, listed in a static registry
 * that UnderWay counts and prunes. Each Update runs Step, which keeps a smoothed clock, builds the
 * path and model on the first frame, samples the path, and drives the picture, plume and shake
 * from that sample. Touchdown runs once, and Finish and End close the delivery, End destroying the
 * carrier. An exception in a frame takes down only the picture while one is drawn, and ends the
 * delivery otherwise.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponsOfMassDestruction
{
    public sealed class TrollDelivery : MonoBehaviour
    {
        private const double LateGrace = 1.0; // after this it has not been asked for at all
        private const double MaxStartDelay = 30.0; // better silence than a rocket frozen in the air
        private const double OverdueSeconds = 3.0; // a watch that has lost the object must stop waiting for it
        /// <summary>
        /// Clock disagreement, in seconds, beyond which Step jumps m_elapsed straight to the
        /// streamed time instead of easing toward it.
        /// </summary>
        private const double ClockSnapSeconds = 0.5;
        /// <summary>
        /// Share of each frame's deltaTime by which the eased clock may move toward the streamed
        /// time: at 60 fps one frame corrects at most about 1.7 ms.
        /// </summary>
        private const double ClockEaseRate = 0.1;
        /// <summary>
        /// Horizontal metres from the local player to the spot within which a drawing peer builds
        /// the model.
        /// </summary>
        private const float ShownWithin = 1000f;
        /// <summary>
        /// Seconds after the turn time during which the plume is still driven as Descent;
        /// DrivePlume caps this at half the gap to the relight.
        /// </summary>
        private const float DiveVoiceFade = 0.4f;

        private const bool IgnitionFlash = true;

        private const float EyeHeight = 1.6f; // the summoner's head
        /// <summary>
        /// The touchdown dust is sized as the model's length times this.
        /// </summary>
        private const float TouchdownBurst = 0.6f;

        private const string VanishEffect = "vfx_odin_despawn";
        private const float VanishFits = 5f; // his length / 5, within 1–3
        private const float VanishMost = 3f;
        /// <summary>
        /// Seconds before the vanish burst or gas puff object is destroyed.
        /// </summary>
        private const float VanishLife = 4f;
        private const int GasPuffs = 24; // one short burst
        /// <summary>
        /// The fallback puff's particles take start colours between these two.
        /// </summary>
        private static readonly Color GasPuffDark = new Color(0.30f, 0.62f, 0.22f, 0.85f);
        private static readonly Color GasPuffLight = new Color(0.55f, 1f, 0.35f, 0.90f);

        /// <summary>
        /// Base strength of the burn's shake; Rumble scales it by the cube root of throttle and by
        /// ShakeScale.
        /// </summary>
        private const float BurnShake = 0.7f;
        private const float TouchdownJolt = 1f;
        /// <summary>
        /// Floor for m_carrier, the shake cap worked out in Build.
        /// </summary>
        private const float ShakeCarrierMin = 0.6f;
        /// <summary>
        /// Camera-to-nozzle distance, in metres, at which ShakeScale reaches 1; at ShakeRange it
        /// falls to 0.
        /// </summary>
        private const float ShakeReference = 14f;
        private const float ShakeRange = 70f;

        /// <summary>
        /// Deliveries begun and not yet ended on this peer, shared by all instances; End and
        /// OnDestroy take entries out, and UnderWay also drops destroyed or ended ones.
        /// </summary>
        private static readonly List<TrollDelivery> s_live = new List<TrollDelivery>();

        private SummonOrder m_order;
        private LandingPath m_path;
        private RocketModel m_model;
        private Plume m_plume;
        /// <summary>
        /// Inverse of the head's rest facing, captured in Build; a world look rotation multiplied
        /// by it gives the head a rotation whose own ahead axis points along that look.
        /// </summary>
        private Quaternion m_headFrame = Quaternion.identity;
        /// <summary>
        /// Start point: the spot moved back along the heading by the entry distance; Place
        /// interpolates between it and the spot by the sample's fraction.
        /// </summary>
        private Vector3 m_from;
        /// <summary>
        /// Horizontal unit direction of travel, forward when the order gives none.
        /// </summary>
        private Vector3 m_heading = Vector3.forward;
        private float m_length;
        /// <summary>
        /// Cap on each burn shake, from the camera-shake setting, set once in Build.
        /// </summary>
        private float m_carrier;
        // The walk, in seconds since the order's start — advanced by eased deltaTime and,
        // once clocks have disagreed for more than 0.5 s, snapped onto the streamed time.
        private double m_elapsed;
        /// <summary>
        /// Largest gap between streamed and expected clock so far, in seconds; the touchdown log
        /// shows it in ms.
        /// </summary>
        private double m_largestCorrection;
        private int m_clockSnaps;
        private float m_topSpeed;
        /// <summary>
        /// True on the summoner's own peer: only there is the staff stood and, on an early end, the
        /// last summon forgotten.
        /// </summary>
        private bool m_mine;
        /// <summary>
        /// Whether this peer builds and drives a model; any picture failure clears it for good.
        /// </summary>
        private bool m_draws;
        private bool m_built;
        /// <summary>
        /// True while a model exists to move; DropPicture clears it.
        /// </summary>
        private bool m_shown;
        /// <summary>
        /// Set on the first burn frame, so only that one frame drives the plume as Descent.
        /// </summary>
        private bool m_lit;
        /// <summary>
        /// Tracks the visual's active state, so Show toggles it only when elapsed crosses zero.
        /// </summary>
        private bool m_visible = true;
        private bool m_touched;
        /// <summary>
        /// Keeps Finish from running twice before End marks the delivery over.
        /// </summary>
        private bool m_finishing;
        /// <summary>
        /// Once set, Update does nothing, End returns at once and UnderWay drops the entry.
        /// </summary>
        private bool m_over;
        private bool m_clockRunning;
        /// <summary>
        /// Readable state of the picture, used only in log lines.
        /// </summary>
        private string m_look = "none";

        // How many deliveries are in the air for one summoner (0 = anyone).
        public static int UnderWay(long summoner)
        {
            int count = 0;
            // Walks backward so that entries taken out by RemoveAt, or by End removing itself from
            // s_live, do not make the loop skip the next one. Overdue deliveries are ended here
            // rather than counted.
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                TrollDelivery live = s_live[i];
                // live == null also holds for a component Unity has already destroyed.
                if (live == null || live.m_over) { s_live.RemoveAt(i); continue; }

                string late;
                if (live.IsOverdue(out late)) {live.End(late, atItsEnd: false);}
                else if (summoner == 0 || live.m_order.Summoner == summoner) {count++;}
            }
            return count;
        }

        /// <summary>
        /// Takes up an order on this peer and returns its new delivery, or null when no world runs,
        /// this peer neither summoned nor draws, the order is stale or starts too far ahead, or
        /// setup throws. From there the component's own Update carries the delivery.
        /// </summary>
        public static TrollDelivery Begin(SummonOrder order)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning("[Summon] delivery ignored: no world is running.");
                    return null;
                }

                Player player = Player.m_localPlayer;
                // A summoner id of 0 never counts as this peer's.
                bool mine = player != null && order.Summoner != 0 && player.GetPlayerID() == order.Summoner;
                bool draws = !net.IsDedicated() && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
                // A dedicated server that did not summon has nothing to show and no staff to
                // leave.
                if (!mine && !draws) return null;

                double now = RocketFlight.NetSeconds(net);
                // A late order is still taken up on the summoner's peer, where Finish stands the
                // staff; other peers would only have a picture to show, and skip it.
                if (now - order.EndTime > LateGrace && !mine)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Summon] the order came {now - order.EndTime:F2} s after the delivery was over: nothing to show."));
                    return null;
                }
                // Example: an order starting at 100 with the clock at 60 is 40 s ahead and
                // refused.
                if (order.StartTime - now > MaxStartDelay)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Summon] delivery ignored: it starts {(order.StartTime - now):F1} s from now (start {order.StartTime:F2}, clock {now:F2})."));
                    return null;
                }

                Vector3 direction = order.Heading;
                // Flattened so the path runs in the horizontal plane; a vertical or zero heading
                // falls back to forward below.
                direction.y = 0f;

                // No model for a troll too far away to be seen.
                bool near = player == null || Flat(player.transform.position - order.Spot) <= ShownWithin;

                GameObject carrier = new GameObject("WMD_Delivery");
                TrollDelivery delivery = carrier.AddComponent<TrollDelivery>();
                delivery.m_order = order;
                delivery.m_mine = mine;
                delivery.m_draws = draws && near;
                delivery.m_heading = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
                delivery.m_from = order.Spot - delivery.m_heading * Mathf.Max(0f, order.EntryDistance);
                // Step replaces this with the streamed clock on its first frame, so this value
                // only matters until then.
                delivery.m_elapsed = now - order.StartTime; // a peer who heard a moment late joins where its own clock says he is
                s_live.Add(delivery);

                return delivery;
            }
            catch (Exception error)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the delivery could not be taken up: {error}");
                return null;
            }
        }

        /// <summary>
        /// Runs one Step per frame until the delivery is over. An exception while a picture is
        /// drawn costs only the picture: m_draws is cleared, so later frames still run the path,
        /// touchdown and finish without a model. An exception with no picture ends the delivery.
        /// </summary>
        private void Update()
        {
            if (m_over) return;
            try { Step(); }
            catch (Exception error)
            {
                if (m_draws)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the picture of the delivery failed and was taken down: {error}");
                    m_draws = false;
                    m_look = "failed";
                    DropPicture();
                }
                else
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the delivery failed and was ended: {error}");
                    End("an error in its update", atItsEnd: false);
                }
            }
        }

        /// <summary>
        /// Runs when the carrier is destroyed, by End or from elsewhere. Only a destroy from
        /// elsewhere finds m_over still false and logs it; DropPicture runs here as well so the
        /// model is destroyed along with the carrier.
        /// </summary>
        private void OnDestroy()
        {
            s_live.Remove(this);
            if (!m_over)
            {
                m_over = true;
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Summon] the delivery was removed {m_elapsed:F2} s in, before it was over (world closed or object destroyed){(m_mine ? ": no staff was left" : "")}."));
            }
            DropPicture();
        }

        // One frame: its place, the flame for it, the picture's own turn.
        private void Step()
        {
            ZNet net = ZNet.instance;
            if (net == null) { End("the world was closed", atItsEnd: false); return; }

            // Seconds since the order's start by the network clock, negative before it.
            double clock = RocketFlight.NetSeconds(net) - m_order.StartTime;

            bool fresh = false;
            // The first frame takes the streamed time as it is.
            if (!m_clockRunning) {m_elapsed = clock; m_clockRunning = true;}
            else
            {
                double expected = m_elapsed + Time.deltaTime;
                double difference = clock - expected;
                double magnitude = Math.Abs(difference);
                if (magnitude > m_largestCorrection) m_largestCorrection = magnitude;
                // Past 0.5 s the two clocks are jumped together rather than eased.
                if (magnitude > ClockSnapSeconds)
                {m_elapsed = clock; m_clockSnaps++;}
                else
                {
                    // Example with deltaTime 0.02: expected is m_elapsed + 0.02 and the limit is
                    // 0.002, so a streamed clock 0.1 s ahead moves m_elapsed by 0.022, while one
                    // 0.6 s ahead snaps to it above and counts a snap.
                    double limit = ClockEaseRate * Time.deltaTime;
                    m_elapsed = expected + Math.Max(-limit, Math.Min(limit, difference));
                }
            }

            // Build runs after the clock is set on the first frame, so it knows how far in a late
            // joiner already is.
            if (!m_built)
            {
                m_built = true;
                fresh = true;
                Build();
            }

            LandingSample sample = m_path.At(m_elapsed);
            // A non-finite position is thrown, which Update turns into dropping the picture or
            // ending the delivery.
            if (!IsUsable(sample)) throw new InvalidOperationException($"the landing path gave a broken number {m_elapsed.ToString("F2", CultureInfo.InvariantCulture)} s in");

            if (m_shown && m_model != null)
            {
                Show(sample);
                // On the first frame the plume gets an empty sample and is held off, and no shake
                // starts.
                LandingSample feed = fresh ? default(LandingSample) : sample;
                DrivePlume(feed, fresh);
                if (!fresh) Rumble(sample);
            }

            // Top speed counts only from the start to before Done, for the touchdown log.
            if (m_elapsed >= 0d && sample.Phase != LandingPhase.Done) m_topSpeed = Mathf.Max(m_topSpeed, sample.Speed);
            // Any phase at or after Stand triggers touchdown once; dust and jolt come only if that
            // first frame is Stand itself rather than Done.
            if (!m_touched && sample.Phase >= LandingPhase.Stand)
            {
                m_touched = true;
                Touchdown(sample.Phase == LandingPhase.Stand);
            }
            // Finish can run on the same frame as Touchdown when a frame jumps straight to Done.
            if (sample.Phase == LandingPhase.Done) Finish();
        }

        /// <summary>
        /// Makes the path and, on a drawing peer that has not already passed the path's end, the
        /// model, plume and shake cap, then logs the plan. The path is built from the planned
        /// length first and remade if the model comes out another length, because PathFor sets the
        /// path's ground height at half that length above the spot. Any failure making the picture
        /// clears m_draws and leaves the path in place.
        /// </summary>
        private void Build()
        {
            m_length = RocketModel.PlannedLength();
            m_path = PathFor(m_length);

            // A peer joining after EndTime builds no model at all.
            if (m_draws && m_elapsed < m_path.EndTime)
            {
                try
                {
                    m_model = RocketModel.CreateStyled(m_length);
                    if (Mathf.Abs(m_model.Length - m_length) > 0.001f)
                    {
                        // The path and the model must share one length.
                        m_length = m_model.Length;
                        m_path = PathFor(m_length);
                    }
                    if (m_model.Head != null)
                    {
                        // Captured before any turn: from here the head's direction per pitch and yaw is the model's own.
                        m_headFrame = Quaternion.Inverse(Quaternion.LookRotation(m_model.HeadAhead, m_model.HeadUp));
                    }
                    Place(m_path.At(double.MaxValue)); // placed before the first frame: never a single frame at the mesh's own origin

                    // A plume failure is only logged; the model flies without one.
                    try { m_plume = Plume.Attach(m_model.Nozzle, m_model.Length); }
                    catch (Exception error) {WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Summon] no plume: {error.GetType().Name}: {error.Message}");}

                    m_shown = true;
                    m_look = (m_model.Head != null ? "a troll" : m_model.HasBody ? "a rocket (no head to turn)" : "a flame without a body")
                             + Text($" of {m_length:F1} m") + (m_plume != null ? "" : ", NO plume");

                    float setting = Settings.CameraShake != null ? Settings.CameraShake.Value : 1f;
                    // Example: setting 1 gives 0.7, setting 0 gives the floor 0.6, and setting 8
                    // gives 1.4.
                    m_carrier = Mathf.Max(ShakeCarrierMin, BurnShake * Mathf.Pow(Mathf.Max(0f, setting), 1f / 3f));
                }
                catch (Exception error)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the troll could not be shown: {error}");
                    m_draws = false;
                    m_look = "failed";
                    DropPicture();
                }
            }
            else if (!m_draws && m_look == "none")
            {
                // Reached only when nothing is drawn and no failure has set m_look already.
                m_look = "none (" + (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? "this peer draws nothing" : "too far away to see") + ")";
            }

            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Summon] the troll is on his way to {Vec(m_order.Spot)}: he appears {m_path.Distance:F0} m out and {m_path.EntryHeight:F0} m up at {m_path.EntrySpeed:F1} m/s, diving {m_path.DiveDegrees:F0} deg; flame out and the turn at {m_path.TurnTime:F1} s ({m_path.FlipRange:F0} m out, {m_path.FlipHeight:F0} m up, {m_path.FlipSpeed:F1} m/s); relight at {m_path.BurnTime:F1} s ({m_path.BurnRange:F0} m out, {m_path.BurnHeight:F0} m up, leaning back {m_path.LeanDegrees:F0} deg); touchdown at {m_path.TouchdownTime:F1} s at {m_path.TouchdownSink:F1} m/s; gone at {m_path.EndTime:F1} s; picture={m_look}, made in this object's own first frame; the staff is {(m_mine ? "this peer's to leave" : "another peer's to leave")}") + (m_elapsed > 0.25 ? Text($"; joined {m_elapsed:F2} s in") : m_elapsed < -0.02 ? Text($"; he appears in {-m_elapsed:F2} s") : ""));
        }

        /// <summary>
        /// The third argument puts the path's ground reference half the model's length above the
        /// spot; everything else comes from the order unchanged.
        /// </summary>
        private LandingPath PathFor(float length) {return new LandingPath(m_order.EntryDistance, m_order.EntryHeight, m_order.Spot.y + length * 0.5f, m_order.Approach, m_order.Turn, m_order.Burn, m_order.Stand);}

        /// <summary>
        /// Hides the visual while m_elapsed is negative, so a delivery that starts later waits
        /// unseen at its first place, with the head held at rest.
        /// </summary>
        private void Show(LandingSample obs)
        {
            bool shown = m_elapsed >= 0d;
            Transform visual = m_model.Visual;
            if (shown != m_visible && visual != null)
            {
                m_visible = shown;
                visual.gameObject.SetActive(shown);
            }
            Place(obs);
            TurnHead(shown ? obs.Look : 0f);
        }

        /// His flame end is where the path says it goes.
        private void Place(LandingSample obs)
        {
            float forward = obs.NoseForward;
            float upward = obs.NoseUp;
            // tipward becomes the model's forward axis and baseward its up axis, both in the
            // vertical plane through the heading: nose level (forward 1, up 0) gives tipward =
            // heading and baseward = up; nose up (0, 1) gives tipward = up and baseward =
            // -heading. The two are perpendicular because the heading is horizontal.
            Vector3 tipward = m_heading * forward + Vector3.up * upward;
            Vector3 baseward = Vector3.up * forward - m_heading * upward;
            // Horizontal position runs in a straight line from m_from to the spot at the sample's
            // fraction; height comes from the sample alone.
            Vector3 end = m_from + (m_order.Spot - m_from) * obs.Fraction;
            end.y = obs.Height;
            // The transform sits half a length back from the path point along tipward.
            m_model.transform.SetPositionAndRotation(end - tipward * (m_length * 0.5f), Quaternion.LookRotation(tipward, baseward));
        }

        /// <summary>
        /// Turns the head toward the summoner by the sample's look amount, 0 to 1. The wanted
        /// direction is taken as yaw and pitch in the body's frame, reshaped by
        /// LandingPath.HeadAim, rebuilt into a world look rotation and blended from the rest pose
        /// by look.
        /// </summary>
        private void TurnHead(float look)
        {
            Transform head = m_model.Head;
            Transform body = m_model.Body;
            if (head == null || body == null) return;

            Quaternion settled = m_model.HeadPosed;
            // !(look > 0f) also catches NaN.
            if (!(look > 0f))
            {
                // before the turn begins the head is exactly where the model put it
                head.localRotation = settled;
                return;
            }

            // The settled pose in world space, so the look eases from the direction the head is already set on.
            Transform holder = head.parent;
            Quaternion undone = (holder != null ? holder.rotation : Quaternion.identity) * settled;

            Vector3 toward = LookedAt() - head.position;
            if (toward.sqrMagnitude < 0.01f)
            {
                // the looker is AT the rocket: there is no direction to point
                head.rotation = undone;
                return;
            }

            // The direction measured in the body's own frame.
            Quaternion resting = body.rotation;
            Vector3 aim = Quaternion.Inverse(resting) * toward.normalized;
            // Example: aim (1, 0, 0), straight to the body's right, gives yaw 90 and pitch 0; aim
            // (0, 1, 0) gives pitch 90.
            float yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
            LandingPath.HeadAim(yaw, pitch, out yaw, out pitch);
            float turn = yaw * Mathf.Deg2Rad;
            float tilt = pitch * Mathf.Deg2Rad;
            // The unit vector for yaw and pitch is turned back into world space; the body's up
            // keeps the head upright with the body, and m_headFrame maps the look onto the head's
            // own axes.
            Quaternion machined = Quaternion.LookRotation(
                resting * new Vector3(Mathf.Sin(turn) * Mathf.Cos(tilt), Mathf.Sin(tilt), Mathf.Cos(turn) * Mathf.Cos(tilt)),
                resting * Vector3.up) * m_headFrame;

            // look 0.5 puts the head halfway between rest and full aim.
            head.rotation = Quaternion.Slerp(undone, machined, Mathf.Clamp01(look));
        }

        /// Where the summoner is: their head when they still exist, where they stood otherwise.
        private Vector3 LookedAt()
        {
            // A summoner id of 0 skips the player lookup.
            Player summoner = m_order.Summoner != 0 ? Player.GetPlayer(m_order.Summoner) : null;
            return summoner != null ? summoner.GetHeadPoint() : m_order.SummonerAt + Vector3.up * EyeHeight;
        }

        /// <summary>
        /// Picks the plume's FlightPhase and size from the sample: OnPad with size 0 when off or
        /// before the start, Descent through the dive and the first moments of the turn, Descent
        /// again on the first burn frame, then Landing until Stand, and OnPad after. A plume that
        /// throws is released and never driven again.
        /// </summary>
        private void DrivePlume(LandingSample obs, bool off)
        {
            if (m_plume == null) return;

            FlightPhase phase;
            float size = obs.Throttle;
            // Example: turn at 5 s and relight at 5.6 s give a window of min(0.4, 0.3) = 0.3 s, so
            // Descent lasts until 5.3 s. && binds tighter than ||, so the window applies to the
            // Turn phase only.
            if (off || m_elapsed < 0d) {phase = FlightPhase.OnPad; size = 0f;}
            else if (obs.Phase == LandingPhase.Descent || obs.Phase == LandingPhase.Turn && m_elapsed < m_path.TurnTime + Mathf.Min(DiveVoiceFade, 0.5f * (m_path.BurnTime - m_path.TurnTime))) {phase = FlightPhase.Descent;}
            else if (obs.Phase == LandingPhase.Burn && !m_lit)
            {
                // the first frame of the burn still drives the plume as Descent
                m_lit = true;
                phase = FlightPhase.Descent;
            }
            else {phase = obs.Phase >= LandingPhase.Stand ? FlightPhase.OnPad : FlightPhase.Landing;}

            try { m_plume.Drive(size, phase, obs.Speed); }
            catch (Exception error) { WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the plume failed and was switched off: {error}"); ReleasePlume(); }
        }

        // The rumble a nearby player feels from the burn. Zero outside powered flight.
        private void Rumble(LandingSample obs)
        {
            // A paused game, with deltaTime 0, starts no shake.
            if (Time.deltaTime <= 0f) return;
            if (!(obs.Throttle > 0.01f) || obs.Phase < LandingPhase.Burn) return;

            // Example: throttle 1, camera 14 m from the nozzle and setting 1 give 0.7 * 1 * 1 =
            // 0.7, then capped at m_carrier.
            float scale = BurnShake * Mathf.Pow(Mathf.Clamp01(obs.Throttle), 1f / 3f) * ShakeScale();
            if (scale > 0.02f) FxLocal.ShakeTo(Mathf.Min(scale, m_carrier), m_carrier, smoothed: true);
        }

        /// The shake's yardstick: the setting and the camera's distance from the nozzle.
        private float ShakeScale()
        {
            float setting = Settings.CameraShake != null ? Settings.CameraShake.Value : 1f;
            GameCamera camera = GameCamera.instance;
            if (!(setting > 0.001f) || camera == null || m_model == null || m_model.Nozzle == null) return 0f;

            // (70 - distance) / 56 is 1 at 14 m, 0.5 at 42 m and 0 from 70 m on; at the nozzle
            // itself it would be 1.25, capped to 1.2 below.
            float reach = (ShakeRange - Vector3.Distance(m_model.Nozzle.position, camera.transform.position))
                          / (ShakeRange - ShakeReference);
            if (!(reach > 0f)) return 0f;
            // The setting enters as its cube root, as in Build's cap.
            return Mathf.Min(reach, 1.2f) * Mathf.Pow(setting, 1f / 3f);
        }

        // ── touchdown ──────────────────────────────────────────────────────────────────────────

        private void Touchdown(bool standing)
        {
            string burst = "none";
            string hiss = "none";
            // Dust, sound and jolt need a shown model and a landing first seen as Stand; otherwise
            // touchdown is only logged.
            if (m_shown && standing)
            {
                RocketFlight.GroundBurst(m_order.Spot, m_length * TouchdownBurst, out burst, out hiss);
                float jolt = TouchdownJolt * ShakeScale();
                // A single unsmoothed jolt with no fade, unlike the burn's rumble.
                if (jolt > 0.02f) FxLocal.ShakeTo(jolt, fadeSeconds: 0f, smoothed: false);
            }

            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Summon] touchdown at {Vec(m_order.Spot)} after {m_elapsed:F2} s (planned {m_path.TouchdownTime:F2} s) at {m_path.TouchdownSink:F1} m/s: dust={burst}, sound={hiss}, top speed {m_topSpeed:F1} m/s, largest clock correction {(m_largestCorrection * 1000d):F1} ms, clock snaps {m_clockSnaps}, picture={m_look}"));
        }

        // ── ending ─────────────────────────────────────────────────────────────────────────────

        private void Finish()
        {
            if (m_over || m_finishing) return;
            // Set before anything can throw, so any second call returns at once.
            m_finishing = true;
            string vanished = "none";
            string staff = "another peer's to leave";
            try
            {
                // The burst is centred half a length above the spot.
                if (m_shown && m_model != null) vanished = Vanish(m_order.Spot + Vector3.up * (m_length * 0.5f));

                if (m_mine)
                {
                    Player summoner = Player.GetPlayer(m_order.Summoner);
                    Vector3 towardSummoner = (summoner != null ? summoner.transform.position : m_order.SummonerAt) - m_order.Spot;
                    // A summoner standing within 0.3 m of the spot horizontally gives no usable
                    // direction, so the staff faces back along the heading instead.
                    if (Flat(towardSummoner) < 0.3f) towardSummoner = -m_heading;

                    if (!DroppedStaff.StandNew(m_order.Spot, towardSummoner, out staff))
                    {
                        // A missing staff is a real loss: say so, and let the summon be cast again.
                        Summon.ForgetLast(summoner);
                        staff = "NOT LEFT: " + staff;
                    }
                }
            }
            finally {End(null, atItsEnd: true);}

            // End has already run, but Unity destroys the carrier at the end of the frame, so the
            // fields can still be read for this log.
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Summon] delivery over at {Vec(m_order.Spot)} after {m_elapsed:F2} s (planned {m_path.EndTime:F2} s): he vanished with {vanished}; the staff: {staff}"));
        }

        /// The troll goes at the middle of his own body: the burst is sized by his length over five,
        /// between one and three times its own size.
        private string Vanish(Vector3 middle)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                // Whenever no instance comes back, the fallback puff below is tried.
                GameObject instance = FxLocal.SpawnLocal(scene != null ? scene.GetPrefab(VanishEffect) : null, middle, Quaternion.identity, null);
                if (instance != null)
                {
                    FxLocal.Strip(instance, FxLocal.Keep.Nothing);
                    // Every child is drawn to the centre, so the burst grows as one object.
                    foreach (Transform child in instance.GetComponentsInChildren<Transform>(true))
                    {
                        if (child != instance.transform) child.localPosition = Vector3.zero;
                    }
                    // Example: a 10 m troll gives scale 2; 3 m is raised to 1 and 20 m is held at
                    // 3.
                    float scale = Mathf.Clamp(m_length / VanishFits, 1f, VanishMost);
                    int touched = ParticleScale.ApplyAll(instance, scale, 1f);
                    Destroy(instance, VanishLife);
                    return Text($"{VanishEffect} (Odin's own; {touched} particle systems, x{scale:F1})");
                }

                // Without the game's own burst, the plume's smoke is reshaped into a short round puff.
                GameObject puff = FxLocal.SpawnLocal(FlameSource.Smoke(), middle, Quaternion.identity, null);
                ParticleSystem smoke = puff != null ? puff.GetComponent<ParticleSystem>() : null;
                if (smoke == null)
                {
                    if (puff != null) Destroy(puff);
                    return "nothing (the game has neither 'vfx_odin_despawn' nor the plume's smoke)";
                }

                FxLocal.Strip(puff, FxLocal.Keep.Nothing);

                // One burst at once, no emission, fading through its own gradient.
                smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                ParticleSystem.MainModule main = smoke.main;
                main.loop = false;
                main.playOnAwake = false;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
                // Speed, size and the sphere radius all follow the troll's length: a 10 m troll
                // throws puffs 3.5 to 6 m across at 2 to 6 m/s.
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f * m_length, 0.6f * m_length);
                main.startSize = new ParticleSystem.MinMaxCurve(0.35f * m_length, 0.6f * m_length);
                main.startColor = new ParticleSystem.MinMaxGradient(GasPuffDark, GasPuffLight);

                ParticleSystem.EmissionModule emission = smoke.emission;
                // With emission off, the only particles are the 24 emitted by hand below.
                emission.enabled = false;

                ParticleSystem.ShapeModule shape = smoke.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.2f * m_length;

                smoke.Emit(GasPuffs);
                Destroy(puff, VanishLife);
                return Text($"a puff of his gas (the game has no '{VanishEffect}')");
            }
            catch (Exception error) {return "nothing (" + error.GetType().Name + ": " + error.Message + ")";}
        }

        /// <summary>
        /// Closes the delivery once; later calls return at once. atItsEnd false marks an early end,
        /// logged as a warning, and on the summoner's peer forgets the last summon, since no staff
        /// was left. Destroying the carrier runs OnDestroy, which finds m_over set and logs nothing
        /// more.
        /// </summary>
        private void End(string why, bool atItsEnd)
        {
            if (m_over) return;
            m_over = true;
            s_live.Remove(this);
            DropPicture();

            if (!atItsEnd)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Summon] the delivery ended {m_elapsed:F2} s in, before it was over: {why}{(m_mine ? ". No staff was left" : "")}."));
                if (m_mine) Summon.ForgetLast(Player.m_localPlayer);
            }
            // this != null is Unity's check that the component is not already destroyed.
            if (this != null) Destroy(gameObject);
        }

        /// <summary>
        /// Releases the plume before destroying the model, because ReleasePlume needs m_model to
        /// unparent the plume from it. Both fields are cleared first, so calling this again does
        /// nothing.
        /// </summary>
        private void DropPicture()
        {
            ReleasePlume();
            RocketModel model = m_model;
            m_model = null;
            m_shown = false;
            if (model != null) Destroy(model.gameObject);
        }

        private void ReleasePlume()
        {
            // Clearing the field first makes repeat calls do nothing, even after a failure below.
            Plume plume = m_plume;
            m_plume = null;
            if (plume == null) return;
            try
            {
                plume.Release();
                // Detach the plume from the model so it is not destroyed with it.
                if (plume != null && m_model != null && plume.transform.IsChildOf(m_model.transform)) plume.transform.SetParent(null, worldPositionStays: true);
            }
            catch (Exception error) {WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Summon] the plume could not be released: {error.GetType().Name}: {error.Message}");}
        }

        // ── helpers ────────────────────────────────────────────────────────────────────────────

        private bool IsOverdue(out string why)
        {
            ZNet net = ZNet.instance;
            // A closed world counts as overdue, so UnderWay ends the delivery once ZNet is gone.
            if (net == null) {why = "the world was closed"; return true;}
            double since = net.GetTimeSeconds() - m_order.EndTime;
            // Example: an order that ended at 100 is overdue once the network clock passes 103.
            why = since > OverdueSeconds ? Text($"it was still there {since:F1} s after its end") : null;
            return why != null;
        }

        /// <summary>
        /// Checks only the four values that Place uses.
        /// </summary>
        private static bool IsUsable(LandingSample sample) {return FxLocal.IsFinite(sample.Fraction) && FxLocal.IsFinite(sample.Height) && FxLocal.IsFinite(sample.NoseForward) && FxLocal.IsFinite(sample.NoseUp);}

        /// <summary>
        /// Horizontal length only: (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 offset) {offset.y = 0f; return offset.magnitude;}

        /// <summary>
        /// Invariant culture keeps the log's decimal points the same on every locale.
        /// </summary>
        private static string Text(FormattableString text) {return text.ToString(CultureInfo.InvariantCulture);}

        private static string Vec(Vector3 v) {return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);}
    }
}
