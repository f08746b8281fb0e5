using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// One troll of the stack, from the split until his own landing. He is placed on the
    /// rocket's planned path, read on a clock stretched so that he reaches its end at his
    /// own landing time, plus his own drift from where the split left him towards where he
    /// lands. His nose turns towards his direction of travel, his mouth and scream follow
    /// his own clock, and he is removed if he outlives his landing time.
    /// </summary>
    public sealed class StackChild : MonoBehaviour
    {
        /// <summary>
        /// Shared by every stack child. Entries that have ended or been destroyed are dropped
        /// whenever InFlight is read.
        /// </summary>
        static readonly List<StackChild> s_live = new List<StackChild>();

        /// <summary>
        /// Degrees per second of roll since the split, on top of his turn: 2 s after the split with
        /// a turn of 10 he shows 60 degrees.
        /// </summary>
        const float RollRate = 25f;
        // How long past his planned landing time a stack child may still be there before
        // it is removed as overdue.
        const double OverdueSeconds = 3.0;
        // A server clock that jumps by more than this is snapped to; smaller differences
        // are eased in at this rate.
        const double ClockSnapSeconds = 0.5;
        /// <summary>
        /// The largest correction per second of frame time: at 60 frames a second, at most about
        /// 1.7 ms a frame.
        /// </summary>
        const double ClockEaseRate = 0.1;

        LaunchOrder m_order;
        FlightPath m_path;
        RocketModel m_model;
        Plume m_plume;
        TrollMouth m_mouth;
        double m_voiceClock = double.NaN;
        TrollCam m_cam;
        int m_k;
        double m_split;
        double m_impact;
        double m_landing;
        Vector3 m_from;
        Vector3 m_to;
        Vector3 m_heading;
        Vector3 m_nose;
        float m_length;
        float m_turn;
        float m_topSpeed;
        double m_elapsed;
        double m_largestCorrection;
        bool m_clockRunning;
        bool m_placed;
        bool m_over;
        int m_clockSnaps;

        /// <summary>How many of this plugin's trolls are still falling, purging the gone ones.</summary>
        public static int InFlight
        {
            get
            {
                // Walked backwards because both RemoveAt and Abort take entries out of the list
                // being walked.
                for (int i = s_live.Count - 1; i >= 0; i--)
                {
                    var child = s_live[i];
                    if (child == null || child.m_over) { s_live.RemoveAt(i); continue; }
                    string why;
                    // Reading the count can end overdue trolls, so this getter has effects.
                    if (child.IsOverdue(out why)) child.Abort(why);
                }
                return s_live.Count;
            }
        }

        /// <summary>
        /// Starts one troll of the stack on the given model, placed at once for the given
        /// elapsed time. Returns null, logging why, if he could not be sent on.
        /// </summary>
        internal static StackChild Begin(LaunchOrder order, FlightPath path, RocketModel model, int k,
            double split, double landing, Vector3 from, Vector3 to, Vector3 heading, Vector3 nose,
            float turn, Plume plume, bool primed, TrollCam cam, double elapsed)
        {
            try
            {
                var child = model.gameObject.AddComponent<StackChild>();
                child.m_order = order;
                child.m_path = path;
                child.m_model = model;
                child.m_k = k;
                child.m_split = split;
                child.m_impact = path.ImpactTime;
                // A landing that does not come after the split falls back to the path's impact
                // time.
                child.m_landing = landing > split ? landing : path.ImpactTime;
                child.m_from = from;
                child.m_to = to;
                child.m_heading = heading;
                // A nose too short to normalise points straight up.
                child.m_nose = nose.sqrMagnitude > 1e-6f ? nose.normalized : Vector3.up;
                child.m_length = model.Length;
                // A turn that is not finite becomes zero, so the roll stays finite.
                child.m_turn = FxLocal.IsFinite(turn) ? turn : 0f;
                child.m_plume = plume;
                child.m_cam = cam;
                child.m_elapsed = elapsed;
                child.m_mouth = TrollMouth.Of(model);
                s_live.Add(child);

                if (plume != null && !primed)
                {
                    // An unprimed plume starts at zero intensity.
                    plume.Drive(0f, FlightPhase.Coast, 0f);
                }
                // Placed with a frame time of zero, so his nose is set rather than turned on the
                // first placement.
                child.Place(elapsed, 0f);
                if (cam != null)
                {
                    cam.Open();
                    cam.Split();
                }
                return child;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError(
                    "[Flight] troll " + k + " of the stack could not be sent on: " + e);
                return null;
            }
        }

        void Update()
        {
            if (m_over) return;
            try
            {
                Step();
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogError(
                    "[Flight] troll " + m_k + " of the stack failed and was removed: " + e);
                Abort("an error in his update");
            }
        }

        void OnDestroy()
        {
            // Logs and releases only when neither Finish nor Abort ran first.
            s_live.Remove(this);
            if (m_over)
                return;
            m_over = true;
            Release();
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] troll {m_k} of the stack removed {m_elapsed:F2} s into the flight, before his landing (world closed or object destroyed)."));
        }

        void Step()
        {
            var net = ZNet.instance;
            if (net == null)
            {
                Abort("the world was closed");
                return;
            }
            // On the server's clock, the same one the planned path and the ordinary rocket read.
            double netElapsed = RocketFlight.NetSeconds(net) - m_order.StartTime;
            // The first frame starts on the server's reading; after that the clock runs on
            // frame time and is eased towards the server's, or snapped to it when it jumps.
            if (!m_clockRunning)
            {
                m_elapsed = netElapsed;
                m_clockRunning = true;
            }
            else
            {
                double predicted = m_elapsed + Time.deltaTime;
                double error = netElapsed - predicted;
                double absError = Math.Abs(error);
                if (absError > m_largestCorrection) m_largestCorrection = absError;
                // An error of 0.8 s snaps to the server. One of 0.2 s is eased in over about two
                // seconds of frames.
                if (absError > ClockSnapSeconds)
                {
                    m_elapsed = netElapsed;
                    m_clockSnaps++;
                }
                else
                {
                    double max = ClockEaseRate * Time.deltaTime;
                    m_elapsed = predicted + Math.Max(-max, Math.Min(max, error));
                }
            }
            // Once his clock reaches his landing he lands this frame and is not placed again.
            if (m_elapsed >= m_landing)
            {
                Finish();
                return;
            }
            float speed = Place(m_elapsed, Time.deltaTime);
            Voice();
            if (m_plume != null)
            {
                // A failing plume is switched off alone; the troll keeps flying.
                try { m_plume.Drive(1f, FlightPhase.Descent, speed); }
                catch (Exception e)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogError(
                        "[Flight] the plume of troll " + m_k + " of the stack failed and was switched off: " + e);
                    ReleasePlume();
                }
            }
        }

        /// <summary>
        /// Drives his own mouth from his own clock, and plays his scream once when his clock
        /// crosses the scream time for his landing (heard as the camera's own when the
        /// camera rides the first troll).
        /// </summary>
        void Voice()
        {
            if (m_model == null || m_model.Head == null)
            {
                return;
            }
            m_mouth?.Open(TrollVoiceRules.JawDegrees(m_elapsed, m_path.LiftOffTime, m_split, m_landing));
            double last = m_voiceClock;
            m_voiceClock = m_elapsed;
            // The scream plays only on the frame whose step crosses the scream time, so it is
            // never repeated.
            if (TrollVoiceRules.Crossed(last, m_elapsed, TrollVoiceRules.ScreamAt(m_landing)))
            {
                TrollVoice.Play(TrollVoice.Cry.Scream, m_model.Head, m_cam != null && m_k == 0);
            }
        }

        // --- the trajectory ------------------------------------------------------------------

        /// <summary>
        /// Places him on the rocket's planned path at his stretched time, plus his drift, and
        /// returns his speed. His nose is set once he is placed and then turns towards his
        /// direction of travel at a limited rate.
        /// </summary>
        float Place(double t, float frame)
        {
            double when = TrollStackRules.MainTime(t, m_split, m_impact, m_landing);
            // Kept just short of the impact time, 0.1 ms before it, so the path is never read past
            // its end.
            if (when >= m_impact)
            {
                when = m_impact - 0.0001;
            }
            var sample = m_path.At(when);
            // Across the ground he moves from pad to target by the path's fraction; his height
            // comes from the sample alone.
            Vector3 spot = m_order.Pad + (m_order.Target - m_order.Pad) * sample.Fraction;
            spot.y = sample.Height;
            double until = m_landing - m_split;
            // Progress runs from 0 at the split to 1 at his landing. A span too short to divide
            // counts as finished.
            double progress = until > 1e-6 ? (t - m_split) / until : 1d;
            Vector3 drift = Vector3.LerpUnclamped(m_from, m_to, (float)TrollStackRules.Share(progress));
            Vector3 position = spot + drift;

            // The path's own pitch and speed, the speed scaled by the stretched clock's rate.
            float angle = sample.PitchDegrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            Vector3 arcNose = m_heading * cos + Vector3.up * sin;
            float mainRate = (float)TrollStackRules.MainTimeRate(m_split, m_impact, m_landing);
            Vector3 arcVelocity = arcNose *
                                  (sample.Speed * mainRate);
            if (until > 1e-6)
            {
                // Plus the rate of his own drift.
                arcVelocity += (m_to - m_from) * (float)(TrollStackRules.ShareRate(progress) / until);
            }
            var own = arcVelocity.sqrMagnitude > 1e-4f ? arcVelocity.normalized : arcNose;
            // No turning on the first placement or when the frame time is zero or NaN; the negated
            // test also catches NaN.
            if (!m_placed || !(frame > 0f))
            {
                // Within 0.05 s of the split he keeps the nose he was given.
                if (!m_placed && t > m_split + 0.05)
                {
                    // Placed well after the split: his nose starts on his own line.
                    m_nose = own;
                }
                m_placed = true;
            }
            else
            {
                // The nose turns at most 2.618 rad, that is 150 degrees, per second.
                m_nose = Vector3.RotateTowards(m_nose, own, 2.6179938f * frame, 0f).normalized;
            }

            // The path's own up is made square to his actual nose. When that fails it is rebuilt
            // from the heading's side direction.
            Vector3 up = Vector3.up * cos - m_heading * sin;
            up = up - Vector3.Dot(up, m_nose) * m_nose;
            if (up.sqrMagnitude < 1e-6f)
            {
                up = Vector3.Cross(m_nose, Vector3.Cross(m_heading, Vector3.up));
            }
            // The point on the path is his middle, so his transform sits half his length behind it
            // along the nose.
            transform.SetPositionAndRotation(position - m_nose * (m_length * 0.5f),
                Quaternion.LookRotation(m_nose, up.normalized));
            if (m_model.Visual != null)
            {
                // Before the split the roll is zero; it grows only from the split on.
                float sinceSplit = (float)Math.Max(0d, t - m_split);
                m_model.Visual.localPosition = Vector3.zero;
                m_model.Visual.localRotation = Quaternion.Euler(0f, 0f, m_turn + RollRate * sinceSplit);
            }
            float speed = arcVelocity.magnitude;
            if (speed > m_topSpeed) m_topSpeed = speed;
            return speed;
        }

        // --- ending -------------------------------------------------------------------------

        void Finish()
        {
            // Finish, Abort and OnDestroy each check and set this flag, so his ending runs at most
            // once.
            if (m_over)
            {
                return;
            }
            m_over = true;
            s_live.Remove(this);
            Release();
            var spot = m_order.SpotOf(m_k);
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] troll {m_k} of the stack landed at {Vec(spot)} after {m_elapsed:F2} s (planned {m_landing:F2} s; {m_landing - m_split:F2} s from the split), top speed {m_topSpeed:F1} m/s, largest clock correction {m_largestCorrection * 1000:F1} ms, clock snaps {m_clockSnaps}"));
            Destroy(gameObject);
        }

        void Abort(string why)
        {
            if (m_over)
            {
                return;
            }
            m_over = true;
            s_live.Remove(this);
            Release();
            WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] troll {m_k} of the stack ended {m_elapsed:F2} s in, before his landing: {why}. His blast does not depend on it."));
            if (this != null) Destroy(gameObject);
        }

        void Release()
        {
            // The plume first, then the camera, which is told of his landing.
            ReleasePlume();
            var cam = m_cam;
            m_cam = null; // at most once
            if (cam != null)
            {
                try { cam.Lost(m_k); }
                catch (Exception)
                {
                }
            }
        }

        void ReleasePlume()
        {
            // Cleared before releasing, so a second call finds nothing and a failed release is not
            // retried.
            var plume = m_plume;
            m_plume = null;
            if (plume == null)
            {
                return;
            }
            try
            {
                plume.Release();
                // A plume still hanging under him is detached, so it outlives his removal.
                if (plume != null && this != null && plume.transform.IsChildOf(transform))
                    plume.transform.SetParent(null, true);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(
                    "[Flight] the plume of troll " + m_k + " of the stack could not be released: "
                    + e.GetType().Name + ": " + e.Message);
            }
        }

        bool IsOverdue(out string why)
        {
            var net = ZNet.instance;
            if (net == null)
            {
                why = "the world was closed";
                return true;
            }
            // Seconds past his planned landing. With a landing at 12 s and the world 16 s past the
            // start, that is 4 s, which is overdue.
            double past = net.GetTimeSeconds() - m_order.StartTime - m_landing;
            why = past > OverdueSeconds
                ? Text($"he was still there {past:F1} s after his landing time")
                : null;
            return why != null;
        }

        static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

        static string Vec(Vector3 v) => string.Format(CultureInfo.InvariantCulture,
            "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);
    }
}
