using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public sealed class RocketFlight : MonoBehaviour
    {
        // The visible rise: at the start the rocket comes up out of the ground.
        private const float RiseSeconds = 0.9f;

        // A picture that begins later than this after the start skips the ground-break effect.
        private const double BreakGroundWindow = 1.0;
        private const string RiseEffect = "vfx_RockDestroyed_large";   // crumbles as it comes out of the ground
        private const string RiseSound = "sfx_rock_destroyed";
        private const float RiseEffectFits = 6f;      // the effect is tuned to a 6 m rock
        // The break-out sound plays at full level inside the first distance and fades
        // out toward the second.
        private const float RiseSoundFullWithin = 15f;
        private const float RiseSoundCarries = 90f;
        private const float RiseEffectLife = 8f;

        // Engine vibration: the model trembles while the engine burns, its size
        // proportional to the rocket's length, and rolls after lift-off.
        private const float ShudderPerLength = 0.0025f;
        private const float ShudderDegrees = 0.4f;
        private const float ShudderFade = 0.4f;      // seconds, after lift-off
        private const float RollRate = 25f;          // deg/s, after lift-off
        private const float RollSpinUp = 1.5f;
        // How fast the nose may turn toward its planned angle.
        private const float MaxNoseTurnRate = 720f;

        // How far past the impact time a flight is allowed to live before it is
        // considered forgotten and removed, and how far ahead its start may lie
        // before it is refused at all.
        internal const double LateImpactGrace = 3.0;
        internal const double MaxStartDelay = 30.0;
        private const double OverdueSeconds = 3.0;  // slack past the impact time

        // A disagreement with the world clock larger than ClockSnapSeconds is
        // followed at once, anything smaller is eased in at ClockEaseRate seconds
        // of clock per second of frame.
        private const double ClockSnapSeconds = 0.5;
        private const double ClockEaseRate = 0.1;

        // Camera shake levels: during the visible rise, on the pad, and after lift-off.
        private const float RiseSwing = 0.30f;
        private const float PadSwing = 0.40f;
        private const float LiftOffSwing = 0.70f;

        private const float LiftOffSwell = 0.30f;

        // The camera shake: full inside the reference distance, fading out to
        // ShakeRange, capped at MaxSwing and dropped below MinSwing.
        private const float ShakeReferenceDistance = 14f;
        private const float ShakeRange = 70f;
        private const float MaxSwing = 0.8f;          // camera shake strength ceiling
        private const float MinSwing = 0.005f;
        private const float RiseHertz = 6f;
        private const float EngineHertz = 11f;
        private const float ShakeReach = 1000f;
        private const float MaxShakeNudge = 0.02f;
        private const double TwoPi = 6.2831853071795862;
        private const double ShakePeriod = TwoPi * 10.0;
        private const float Tau = 6.2831855f;

        private LaunchOrder m_order;
        private FlightPath m_path;
        private RocketModel m_model;
        private Plume m_plume;
        private TrollCam m_cam;
        private bool m_camOpen;
        private float m_range;            // horizontal pad-to-target, m
        private float m_length;           // the rocket's own length, m
        private float m_riseSeconds;      // the out-of-ground rise, normally RiseSeconds
        private double m_elapsed;          // into the flight, by this client's clock
        private bool m_clockRunning;      // m_elapsed is following the world clock; false only for the first frame
        private double m_largestCorrection;
        private int m_clockSnaps;         // how often the disagreement was big enough to follow outright
        private bool m_pitchSet;          // m_pitch holds a real angle; before the first step it does not
        private bool m_arrived;           // the rise has been started on the ground
        private bool m_over;              // reached impact, aborted, or never drawn
        private float m_topSpeed;
        private double m_shakePhase;
        private float m_shakeStep;

        // Flights whose rocket is on screen.
        private static readonly List<RocketFlight> s_live = new List<RocketFlight>();

        public static int InFlight
        {
            get
            {
                // Walks backward because both RemoveAt and Abort take the entry out of s_live, and
                // backward indices stay valid after a removal.
                for (int i = s_live.Count - 1; i >= 0; i--)
                {
                    RocketFlight candidate = s_live[i];
                    if (candidate == null || candidate.m_over)
                    {
                        s_live.RemoveAt(i);
                        continue;
                    }
                    if (candidate.IsOverdue(out string why))
                    {
                        // Abort drops the flight from s_live, so the count returned below never
                        // includes a flight that is overdue.
                        candidate.Abort(why);   // returns having removed it; the next pass does not see it
                    }
                }
                return s_live.Count;
            }
        }

        // Builds the rocket, attaches the flight to it and puts it on its planned
        // place. Null when nothing will move.
        public static RocketFlight Begin(LaunchOrder order)
        {
            RocketModel model = null;
            RocketFlight flight = null;
            try
            {
                // The refs let the catch clean up whatever Open had already built before it threw.
                return Open(order, ref model, ref flight);
            }
            catch (Exception exception)   // a failed picture must not break the launch
            {
                WeaponsOfMassDestructionPlugin.Log.LogError(string.Format("[Flight] could not show the launch: {0}", exception));
                try
                {
                    // Abort also destroys the model's object. Without a flight, only the model is
                    // destroyed.
                    if (flight != null) flight.Abort("it failed while starting");   // removes itself and its model
                    else if (model != null) UnityEngine.Object.Destroy(model.gameObject);
                }
                catch (Exception) { }
                return null;
            }
        }

        private static RocketFlight Open(LaunchOrder order, ref RocketModel model, ref RocketFlight flight)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] launch ignored: no world is running.");
                return null;
            }
            // A dedicated server has no renderer and never builds the model.
            if (net.IsDedicated() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;

            // Any non-finite order is discarded.
            if (!Finite(order.Pad) || !Finite(order.Target) || !Finite(order.StartTime)
                || !Finite(order.PadHold) || !Finite(order.FlightTime) || !Finite(order.Apex)
                || !Finite(order.BlastRadius) || !Finite(order.Softness) || !Finite(order.CoastFlame))
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] launch ignored: the order holds a broken number (pad {order.Pad}, target {order.Target}, start {order.StartTime}, hold {order.PadHold}, flight {order.FlightTime}, apex {order.Apex}, blast {order.BlastRadius}, softness {order.Softness}, coast flame {order.CoastFlame})."));
                return null;
            }
            // The path is planned for the middle of the rocket.
            Vector3 flat = order.Target - order.Pad;
            flat.y = 0f;
            float range = flat.magnitude;
            float length = RocketModel.PlannedLength();
            float half = length * 0.5f;
            // The planned flight: out of the pad into the sky and back down to the target.
            FlightPath path = new FlightPath(range, order.Pad.y + half, order.Target.y + half,
                order.Apex, order.PadHold, order.FlightTime, order.Softness, order.CoastFlame);
            // A negative value means the start still lies ahead. It is accepted down to
            // −MaxStartDelay, and the rocket stays hidden until the start.
            double elapsed = NetSeconds(net) - order.StartTime;
            FlightSample sample = path.At(elapsed);
            if (!Usable(sample))
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] launch ignored: the flight path gives a broken number {elapsed:F2} s in (range {range:F1} m, apex {order.Apex}, hold {order.PadHold}, flight {order.FlightTime})."));
                return null;
            }
            if (sample.Phase == FlightPhase.Done)
            {
                double after = elapsed - path.ImpactTime;
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] order arrived {after:F2} s after impact: no rocket to show (target {Vec(order.Target)})."));
                return null;
            }
            // Example: if the start is 31 s away, elapsed is −31 and the order is refused. If it
            // is 29 s away, the rocket is built and hidden.
            const double StartGrace = MaxStartDelay;
            if (elapsed < -StartGrace)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] launch ignored: it starts {-elapsed:F1} s from now (start {order.StartTime:F2}, clock {NetSeconds(net):F2})."));
                return null;
            }
            model = RocketModel.CreateStyled(length);
            flight = model.gameObject.AddComponent<RocketFlight>();
            flight.m_order = order;
            flight.m_path = path;
            flight.m_model = model;
            flight.m_length = model.Length;
            flight.m_range = range;
            // With the target almost straight above or below the pad, the heading keeps its
            // default Vector3.forward instead of dividing by a near-zero range.
            if (range > 0.01f) flight.m_heading = flat / range;
            // The rise cannot last past ignition.
            float lead = Mathf.Min(RiseSeconds, path.IgnitionTime);
            // A rise shorter than 0.05 s becomes zero. Pose only divides by m_riseSeconds when
            // elapsed < m_riseSeconds, so zero is never a divisor. In Shake, t < m_riseSeconds is
            // false for any t ≥ 0 when m_riseSeconds is zero, so that division is also skipped.
            flight.m_riseSeconds = lead > 0.05f ? lead : 0f;
            // The flight is registered before Show and the plume, so a failure after this point is
            // cleaned up through Abort.
            s_live.Add(flight);
            // A flight can be joined while it is already under way.
            flight.m_elapsed = elapsed;
            flight.Show(sample, elapsed);
            try
            {
                flight.m_plume = Plume.Attach(model.Nozzle, model.Length);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] no plume: " + e.GetType().Name + ": " + e.Message);
            }
            flight.m_cam = TrollCam.TryBegin(model, order);
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] rocket on pad {Vec(order.Pad)} -> target {Vec(order.Target)}: range {range:F1} m, apex {order.Apex:F1} m (the middle of the {flight.m_length:F1} m rocket tops out at y={path.PeakHeight:F1}), rises for {flight.m_riseSeconds:F2} s, engine lights at {path.IgnitionTime:F1} s, lift-off at {path.LiftOffTime:F1} s, engine cut at {path.BurnoutTime:F1} s, top at {path.ApexTime:F1} s, relight at {path.RelightTime:F1} s, impact at {path.ImpactTime:F1} s, softness {order.Softness:F2}, coast flame {order.CoastFlame:F2}") + (elapsed > 0.25 ? Text($"; joined {elapsed:F2} s in") : (elapsed < -0.05 ? Text($"; appears in {-elapsed:F2} s") : "")));
            return flight;
        }

        private void Update()
        {
            if (m_over) return;
            try
            {
                Step();
            }
            catch (Exception exception)   // an effect must never break the game's update
            {
                WeaponsOfMassDestructionPlugin.Log.LogError(string.Format("[Flight] the flight failed and was removed: {0}", exception));
                Abort("an error in its update");
            }
        }

        private void OnDestroy()
        {
            // OnDestroy also runs after Finish and Abort, which have already removed the flight
            // from s_live. Remove is then a no-op.
            s_live.Remove(this);
            if (!m_over)
            {
                m_over = true;
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] rocket removed {m_elapsed:F2} s into its flight, before impact (world closed or object destroyed)."));
            }
        }

        private void Step()
        {
            ZNet net = ZNet.instance;
            if (net == null) { Abort("the world was closed"); return; }
            double true02 = NetSeconds(net) - m_order.StartTime;
            if (!m_clockRunning)
            {
                // The first step takes the world clock as it stands.
                m_elapsed = true02;
                m_clockRunning = true;
            }
            else
            {
                // The disagreement with the world's own clock, measured against where this
                // clock moved to.
                double moved = m_elapsed + Time.deltaTime;
                double error = true02 - moved;
                double magnitude = Math.Abs(error);
                if (magnitude > m_largestCorrection) m_largestCorrection = magnitude;
                if (magnitude > ClockSnapSeconds)
                {
                    // An error larger than 0.5 s jumps straight to the world clock, so a pause or
                    // clock change never plays out as a long visible catch-up.
                    m_elapsed = true02;   // a change of the clock, not drift: follow it
                    m_clockSnaps++;
                }
                else
                {
                    // Drift is eased in at no more than 0.1 s of clock per second. Example: a 0.3
                    // s error at 60 fps closes by about 0.00167 s a frame, so it takes about 3 s
                    // to close.
                    double step = ClockEaseRate * Time.deltaTime;   // at most a tenth of the frame time
                    m_elapsed = moved + Math.Max(-step, Math.Min(step, error));
                }
            }
            FlightSample sample = m_path.At(m_elapsed);
            if (sample.Phase == FlightPhase.Done) { Finish(); return; }
            if (!Usable(sample)) { Abort("the flight path gave a broken number"); return; }
            Show(sample, m_elapsed);
            DrivePlume(sample);
            Shake(sample);
            // The camera opens only once the rise is over, and only once per flight.
            if (m_cam != null && !m_camOpen && m_elapsed >= m_riseSeconds)
            {
                m_camOpen = true;
                m_cam.Open();
            }
        }

        private bool m_visible = true;

        // Where the rocket is right now, and which way it is pointing: hidden before
        // its start, breaking out of the ground at the start, then placed along the
        // path with the nose turning toward the planned angle.
        private void Show(FlightSample sample, double elapsed)
        {
            // Before its start time the rocket's visual is switched off. The flight object itself
            // still exists and keeps being placed.
            bool due = elapsed >= 0.0;
            Transform visual = m_model.Visual;
            if (due != m_visible && visual != null)
            {
                m_visible = due;
                visual.gameObject.SetActive(due);
            }
            // m_arrived makes the ground break happen at most once, even if the clock later snaps
            // backward.
            if (due && !m_arrived)
            {
                m_arrived = true;
                // Only a picture that watched the start shows the ground break.
                if (elapsed < BreakGroundWindow) BreakGround(m_order.Pad, m_length, m_riseSeconds);
            }
            // The nose turns to the planned angle at a limited rate.
            if (!m_pitchSet)
            {
                // Without this, a flight joined mid-air would swing from straight up at up to
                // 720°/s.
                m_pitch = sample.PitchDegrees;          // a joined picture takes the angle it is flying
                m_pitchSet = true;
            }
            else
            {
                m_pitch = Mathf.MoveTowards(m_pitch, sample.PitchDegrees,
                    MaxNoseTurnRate * Time.deltaTime);
            }
            float delta = m_pitch * Mathf.Deg2Rad;
            float cos = Mathf.Cos(delta), sin = Mathf.Sin(delta);
            // At 90° the axis is straight up and the aside vector points against the heading. The
            // two always stay perpendicular.
            Vector3 axis = m_heading * cos + Vector3.up * sin;
            Vector3 aside = Vector3.up * cos - m_heading * sin;
            // The ground position moves in a straight line from pad to target by the path
            // fraction. The height comes from the path alone.
            Vector3 middle = m_order.Pad + (m_order.Target - m_order.Pad) * sample.Fraction;
            middle.y = sample.Height;
            // The object's origin sits at the rocket's base. The path gives the middle, so the
            // origin is moved back half a length along the nose axis.
            transform.SetPositionAndRotation(middle - axis * (m_length * 0.5f),
                Quaternion.LookRotation(axis, aside));
            if (visual != null) Pose(visual, sample, (float)elapsed);
            // Top speed and height are counted once the rocket has left the pad.
            if (sample.Phase != FlightPhase.Pad)
            {
                m_topSpeed = Mathf.Max(m_topSpeed, sample.Speed);
                m_highest = Mathf.Max(m_highest, sample.Height);
            }
        }

        // The rocket rising out of the ground during the rise, and its engine
        // vibration on the pad, easing out over the first moments after lift-off,
        // plus the roll after lift-off.
        private void Pose(Transform visual, FlightSample sample, float elapsed)
        {
            float sink = 0f;
            if (sample.Phase == FlightPhase.Pad && elapsed < m_riseSeconds)
            {
                float left = 1f - Mathf.Clamp01(elapsed / m_riseSeconds);
                // The rocket sinks quadratically, so it slows as it emerges. Halfway through a 0.9
                // s rise, left is 0.5 and the rocket is still sunk by a quarter of its length.
                sink = m_length * left * left;
            }
            float lit = 0f;
            if (sample.Phase == FlightPhase.Pad || sample.Phase == FlightPhase.Boost)
            {
                float level = Mathf.Clamp01(sample.Throttle);
                lit = level * level;
                // The shake eases out after lift-off instead of cutting off.
                if (sample.Phase == FlightPhase.Boost)
                    lit *= 1f - Mathf.Clamp01((elapsed - m_path.LiftOffTime) / ShudderFade);
            }
            float offPitch = 0f, offAltitude = 0f, degPitch = 0f, degAltitude = 0f;
            // Below this level the tremble is too small to see, and the sine work is skipped.
            if (lit > 0.0005f)
            {
                float size = ShudderPerLength * m_length * lit;
                float swing = ShudderDegrees * lit;
                offPitch = (0.6f * Mathf.Sin(Tau * 19f * elapsed) + 0.4f * Mathf.Sin(Tau * 31f * elapsed + 1.3f)) * size;
                offAltitude = (0.6f * Mathf.Sin(Tau * 23f * elapsed + 0.7f) + 0.4f * Mathf.Sin(Tau * 37f * elapsed + 2.1f)) * size;
                degPitch = (0.6f * Mathf.Sin(Tau * 17f * elapsed + 0.4f) + 0.4f * Mathf.Sin(Tau * 29f * elapsed + 1.9f)) * swing;
                degAltitude = (0.6f * Mathf.Sin(Tau * 21f * elapsed + 2.6f) + 0.4f * Mathf.Sin(Tau * 33f * elapsed + 0.2f)) * swing;
            }
            float roll = 0f;
            float flown = elapsed - m_path.LiftOffTime;
            // The roll angle is the integral of a roll rate that rises linearly over RollSpinUp.
            // At flown = 1.5 both branches give 25·1.5²/3 = 18.75°, so the roll has no jump, and
            // after that it grows by 25° every second.
            if (flown > 0f) roll = RollRate * (flown < RollSpinUp ? (flown * flown) / (2f * RollSpinUp) : flown - RollSpinUp * 0.5f);
            visual.localPosition = new Vector3(offPitch, offAltitude, -sink);
            visual.localRotation = Quaternion.Euler(degPitch, degAltitude, roll);
        }

        private void DrivePlume(FlightSample sample)
        {
            if (m_plume == null) return;
            try
            {
                m_plume.Drive(sample.Throttle, sample.Phase, sample.Speed);
            }
            catch (Exception exception)   // an effect must not take the flight's update with it
            {
                WeaponsOfMassDestructionPlugin.Log.LogError(string.Format("[Flight] the plume failed and was switched off: {0}", exception));
                ReleasePlume();
            }
        }

        // Camera shake near the rocket: during the rise, on the pad with the
        // throttle, and growing after lift-off; weaker with distance.
        private void Shake(FlightSample sample)
        {
            if (Time.deltaTime <= 0f || Settings.CameraShake == null || m_model.Nozzle == null) return;
            float percent = Settings.CameraShake.Value;
            GameCamera gameCamera = GameCamera.instance;
            if (!(percent > 0.001f) || gameCamera == null) return;
            float t = (float)m_elapsed;
            float strength = 0f;
            float gameRate = EngineHertz;
            if (t >= 0f && t < m_riseSeconds)
            {
                strength = RiseSwing * (1f - t / m_riseSeconds);
                gameRate = RiseHertz;
            }

            if (sample.Phase == FlightPhase.Pad)
            {
                strength = Mathf.Max(strength, PadSwing * Mathf.Clamp01(sample.Throttle));
            }
            else if (sample.Phase == FlightPhase.Boost)
            {
                // After lift-off the level ramps from PadSwing to LiftOffSwing over 0.3 s. This
                // replaces the rise level rather than taking the larger value.
                strength = Mathf.Lerp(PadSwing, LiftOffSwing, Mathf.Clamp01((t - m_path.LiftOffTime) / 0.3f));
            }
            if (!(strength > 0f)) return;

            Vector3 source = ((Component)gameCamera).transform.position;
            // The distance factor is 1 at 14 m and 0 at 70 m, and it goes above 1 when closer than
            // 14 m. At 42 m it is 0.5, which becomes 0.125 after cubing below.
            float near = (ShakeRange - Vector3.Distance(m_model.Nozzle.position, source)) / (ShakeRange - ShakeReferenceDistance);
            if (!(near > 0f)) return;
            // Distance, the player's shake setting and the level combine here, and the result
            // never exceeds MaxSwing.
            strength = Mathf.Min(strength * near * near * near * percent, MaxSwing);
            if (!(strength > MinSwing)) return;

            m_shakePhase += TwoPi * gameRate * (double)Time.deltaTime;
            // The phase is wrapped every 1000 turns so the double keeps its fractional precision
            // over long sessions.
            if (m_shakePhase > TwoPi * 1000.0) m_shakePhase -= TwoPi * 1000.0;

            float deltaTime = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // The step follows the frame time only when it changes by more than 25%, so small
            // frame jitter does not change the shake from frame to frame.
            if (Mathf.Abs(deltaTime - m_shakeStep) > 0.25f * m_shakeStep) m_shakeStep = deltaTime;
            // The cube root lifts weak levels. For example, 0.125 becomes 0.5 before the step is
            // added.
            float dampened = (Mathf.Pow(strength, 0.33333334f) + m_shakeStep) / 0.999f;

            gameCamera.AddShake(source, ShakeReach, Steer(dampened, gameCamera.m_shakeFreq), true);
        }

        // Nudges the strength by a small amount so that the game's shake phase
        // follows this flight's own phase.
        private float Steer(float strength, float gameRate)
        {
            // The strength is returned unchanged whenever adding the nudge could reach 1.
            if (!(strength + MaxShakeNudge < 1f)) return strength;
            double received = (double)Time.time * gameRate;
            double period = ShakePeriod;
            if (!(received * MaxShakeNudge > ShakePeriod)) { period = TwoPi; if (!(received * MaxShakeNudge > TwoPi)) return strength; }
            // The remainder is brought into 0 ≤ lag < period on the next line, so the nudge is
            // never negative.
            double lag = (m_shakePhase - received * strength) % period;
            if (lag < 0.0) lag += period;
            return strength + (float)(lag / received);
        }

        private void Finish()
        {
            if (m_over) return;
            m_over = true;
            s_live.Remove(this);
            ReleasePlume();
            LoseCam();
            // The reference height is the higher of pad and target plus half a length, because the
            // path tracks the rocket's middle.
            float pad = Mathf.Max(m_order.Pad.y, m_order.Target.y) + m_length * 0.5f;
            // m_highest stays at float.MinValue when the rocket never left the pad, and then 0 is
            // reported.
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] impact at {Vec(m_order.Target)} after {m_elapsed:F2} s (planned {m_path.ImpactTime:F2} s; flight {m_elapsed - m_path.LiftOffTime:F2} s): range {m_range:F1} m, apex reached {(m_highest > float.MinValue ? m_highest - pad : 0f):F1} m of {m_order.Apex:F1} m, top speed {m_topSpeed:F1} m/s, blast radius {m_order.BlastRadius:F0} m, largest clock correction {m_largestCorrection * 1000.0:F1} ms, clock snaps {m_clockSnaps}"));
            Destroy(gameObject);
        }

        private void Abort(string why)
        {
            if (m_over) return;
            m_over = true;
            s_live.Remove(this);
            ReleasePlume();
            LoseCam();
            WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] the rocket's picture ended {m_elapsed:F2} s in, before it arrived: {why}. Its blast does not depend on it."));
            // Unity's overloaded null check: the component may already be destroyed when Abort
            // runs from OnDestroy paths.
            if (this != null) Destroy(gameObject);
        }

        private void LoseCam()
        {
            TrollCam cam = m_cam;
            m_cam = null;
            if (cam != null)
            {
                try { cam.Lost(); }
                catch (Exception) { }
            }
        }

        private void ReleasePlume()
        {
            Plume plume = m_plume;
            m_plume = null;
            if (plume == null) return;
            try
            {
                plume.Release();
                // The plume is moved to the world root so that destroying the rocket's object does
                // not take the plume with it.
                if (plume != null && this != null && plume.transform.IsChildOf(transform))
                    plume.transform.SetParent(null, true);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] the plume could not be released: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Checked between frames by InFlight, never from inside Update.
        private bool IsOverdue(out string why)
        {
            ZNet net = ZNet.instance;
            if (net == null) { why = "the world was closed"; return true; }
            // This uses the raw world clock, not the smoothed m_elapsed. A flight more than
            // OverdueSeconds past its impact time is removed even if its own clock lags.
            double past = net.GetTimeSeconds() - m_order.StartTime - m_path.ImpactTime;
            why = past > OverdueSeconds ? Text($"it was still there {past:F1} s after its impact time") : null;
            return why != null;
        }

        // The world clock, advanced by the time since the last fixed step, clamped
        // to one fixed step.
        internal static double NetSeconds(ZNet net)
        {
            // Adds the part of the frame after the last fixed step, clamped to 0 ≤ inFrame ≤
            // fixedDeltaTime. Example: a 0.02 s fixed step with 0.013 s since that step adds 0.013
            // s.
            double inFrame = Time.timeAsDouble - Time.fixedTimeAsDouble;
            double tickPeriod = Time.fixedDeltaTime;
            if (!(inFrame > 0.0)) inFrame = 0.0;
            else if (inFrame > tickPeriod) inFrame = tickPeriod;
            return net.GetTimeSeconds() + inFrame;
        }

        private static void BreakGround(Vector3 pad, float length, float riseSeconds)
        {
            GroundBurst(pad, length, out string dust, out string sound);
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] rocket rises out of the ground at {Vec(pad)} over {riseSeconds:F2} s: dust={dust}, sound={sound}"));
        }

        // The crumbling effect and its sound at the pad, scaled to the rocket.
        // Returns what spawned, for the log.
        internal static void GroundBurst(Vector3 pad, float length, out string dustShown, out string soundShown)
        {
            dustShown = "none";
            soundShown = "none";
            try
            {
                ZNetScene scene = ZNetScene.instance;
                GameObject dust = FxLocal.SpawnLocal(scene != null ? scene.GetPrefab(RiseEffect) : null, pad, Quaternion.identity, null);
                if (dust != null)
                {
                    FxLocal.Strip(dust, FxLocal.Keep.Nothing);
                    // The effect is scaled to the rocket; child systems that scale
                    // locally get the same factor.
                    float fit = Mathf.Clamp(length / RiseEffectFits, 0.5f, 2.5f);
                    // Scaling is skipped within 1% of the effect's native size.
                    if (Mathf.Abs(fit - 1f) > 0.01f)
                    {
                        dust.transform.localScale = Vector3.one * fit;
                        foreach (ParticleSystem system in dust.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            // Only systems that scale locally get the factor here. Systems using
                            // hierarchy scaling already inherit the root's scale.
                            if (system.transform != dust.transform
                                && system.main.scalingMode == ParticleSystemScalingMode.Local)
                                system.transform.localScale *= fit;
                        }
                    }
                    UnityEngine.Object.Destroy(dust, RiseEffectLife);
                    dustShown = RiseEffect;
                }
                // The sound copy plays once, without captions, heard out to
                // RiseSoundCarries.
                GameObject burst = AudioMan.instance != null ? FxLocal.SpawnLocal(scene != null ? scene.GetPrefab(RiseSound) : null, pad, Quaternion.identity, null) : null;
                if (burst != null)
                {
                    FxLocal.Strip(burst, FxLocal.Keep.Sound);
                    ZSFX sound = burst.GetComponentInChildren<ZSFX>(true);
                    AudioSource source = sound != null ? sound.GetComponent<AudioSource>() : null;
                    // Without both parts the copy is discarded and the sound is reported as
                    // "none".
                    if (sound == null || source == null) UnityEngine.Object.Destroy(burst);
                    else
                    {
                        // Blank caption tokens keep this local copy out of captions.
                        sound.m_closedCaptionToken = "";
                        sound.m_secondaryCaptionToken = "";
                        sound.m_maxConcurrentSources = 0;
                        // No doppler.
                        source.rolloffMode = AudioRolloffMode.Linear;
                        // Full volume within 15 m, falling linearly to silence at 90 m.
                        source.minDistance = RiseSoundFullWithin;
                        source.maxDistance = RiseSoundCarries;
                        source.dopplerLevel = 0f;
                        UnityEngine.Object.Destroy(burst, RiseEffectLife);
                        soundShown = RiseSound;
                    }
                }
            }
            catch (Exception exception)   // the burst is only a picture
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] the ground-break effect failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static bool Usable(FlightSample sample)
        {
            // Only the values used for placement are checked here. Speed and throttle are not.
            return Finite(sample.Fraction) && Finite(sample.Height) && Finite(sample.PitchDegrees);
        }

        private static bool Finite(double value)
        {
            return !Double.IsNaN(value) && !Double.IsInfinity(value);
        }

        private static bool Finite(Vector3 v)
        {
            return Finite(v.x) && Finite(v.y) && Finite(v.z);
        }

        private static string Text(FormattableString text)
        {
            // The invariant culture keeps decimal points in the log, whatever the player's locale.
            return text.ToString(CultureInfo.InvariantCulture);
        }

        private static string Vec(Vector3 v)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);
        }

        private Vector3 m_heading = Vector3.forward;
        private float m_pitch = 90f;      // the rocket's pitch: straight up at first, then the planned angle
        private float m_highest = float.MinValue;
    }
    public struct LaunchLimits
    {
        public bool Far;
        public string FarWhy;
        public float Wanted;
        public float Blast;

        public float Loaded;
        public int Near;
        public float SafeFactor;

        /// <summary>
        /// Held is true when the blast is smaller than the size wanted.
        /// </summary>
        public bool Held { get { return Blast < Wanted; } }
    }
}
