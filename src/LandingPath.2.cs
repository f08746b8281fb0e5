/*
 * Models a landing as closed-form functions of time: a decelerating approach, an unpowered turn to
 * upright while falling faster, a braking burn down to a slow touchdown, then standing while the
 * engine runs down. The constructor lays the four phases end to end and solves shared coefficients
 * so that horizontal fraction, height and sink speed match at each boundary and the fraction
 * reaches exactly 1 at touchdown. At evaluates the phase that contains a time, and Clears samples
 * At to test the path against a terrain profile. Nothing changes after construction.
 */
using System;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Die Landebewegung eines zurückkehrenden Schiffs: Anflug mit gebremster Sinkbewegung,
    /// Wende in die aufrechte Lage, Bremsbrand bis zum Aufsetzen und kurzes Stehen mit
    /// auslaufendem Triebwerk.
    /// </summary>
    public sealed class LandingPath
    {
        /// <summary>
        /// Speed factors at the start and end of the approach: both horizontal and sink speed fall
        /// linearly from 2.6 times to 1 times their values at the turn.
        /// </summary>
        private const double ArrivalBrake = 2.6;
        private const double FallGain = 1.0;
        /// <summary>
        /// Touchdown sink speed is capped at 1.2 and at half the average descent rate.
        /// </summary>
        private const double TouchdownSpeed = 1.2;
        private const double TouchdownShare = 0.5;
        /// <summary>
        /// The backward tilt in degrees at the start of the burn; it is full once horizontal speed
        /// reaches 30% of the fall speed and gone after 60% of the burn.
        /// </summary>
        private const double BrakeLean = 12.0;
        private const double LeanFullAt = 0.3;
        private const double LeanGoneAt = 0.6;
        /// <summary>
        /// Approach throttle, the share of the approach over which it fades out, the share of the
        /// burn used to relight, and the throttle level at touchdown.
        /// </summary>
        private const double ApproachFlame = 0.7;
        private const double FlameOutShare = 0.12;
        private const double RelightShare = 0.08;
        private const double SettleFlame = 0.55;
        /// <summary>
        /// Time the engine takes to wind down after touchdown, capped by the stand time.
        /// </summary>
        private const double ShutdownSeconds = 0.35;
        private const double LookDoneAt = 0.5;

        /// <summary>
        /// Limits in degrees for HeadAim: yaw either way, pitch up, pitch down.
        /// </summary>
        public const float HeadYawLimit = 70f;
        public const float HeadUpLimit = 40f;
        public const float HeadDownLimit = 45f;
        public const float DefaultDistance = 160f;
        public const float DefaultHeight = 130f;
        public const float DefaultApproach = 3.3f;
        public const float DefaultTurn = 1.8f;
        public const float DefaultBurn = 3.2f;
        public const float DefaultStand = 1.5f;

        private const double MinSeconds = 0.01;
        private const double MinHeight = 0.01;
        private const double MinSpeed = 1e-9;
        private const double RadToDeg = 180.0 / Math.PI;

        private readonly double m_distance;
        private readonly double m_drop;
        private readonly double m_land;
        /// <summary>
        /// Durations of approach, turn, burn and stand; m_turn, m_burn, m_touch and m_end are the
        /// times at which each following phase begins.
        /// </summary>
        private readonly double m_ta;
        private readonly double m_tt;
        private readonly double m_tb;
        private readonly double m_ts;
        private readonly double m_turn;
        private readonly double m_burn;
        private readonly double m_touch;
        private readonly double m_end;

        /// <summary>
        /// u2 is the horizontal speed at the turn as a fraction of the distance per second; fa and
        /// ft are the fractions reached at turn and burn start; w2, w1 and vt are sink speeds at
        /// turn start, burn start and touchdown.
        /// </summary>
        private readonly double m_u2;
        private readonly double m_fa;
        private readonly double m_ft;
        private readonly double m_w2;
        private readonly double m_w1;
        private readonly double m_vt;

        /// <summary>
        /// Heights above the landing height at turn and burn start, the approach pitch (negative
        /// means below horizontal) and the backward lean in degrees.
        /// </summary>
        private readonly double m_ha;
        private readonly double m_ht;
        private readonly double m_dive;
        private readonly double m_lean;

        private readonly double m_flameOut;
        private readonly double m_relight;
        private readonly double m_shutdown;
        private readonly double m_lookSpan;

        /// <summary>Die Strecke der Bewegung.</summary>
        public float Distance
        {
            get { return (float)m_distance; }
        }

        /// <summary>Die Höhe über dem Landeplatz, in der der Anflug beginnt.</summary>
        public float EntryHeight
        {
            get { return (float)m_drop; }
        }

        /// <summary>Der Beginn der Wende.</summary>
        public float TurnTime
        {
            get { return (float)m_turn; }
        }

        /// <summary>Der Beginn des Bremsbrands.</summary>
        public float BurnTime
        {
            get { return (float)m_burn; }
        }

        /// <summary>Das Aufsetzen.</summary>
        public float TouchdownTime
        {
            get { return (float)m_touch; }
        }

        /// <summary>Das Ende der Bewegung.</summary>
        public float EndTime
        {
            get { return (float)m_end; }
        }

        /// <summary>Die Geschwindigkeit zu Beginn des Anflugs.</summary>
        public float EntrySpeed
        {
            // Both speed components scale by the same rate factor in the approach, so the entry
            // speed is 2.6 times the turn speed.
            get { return (float)(ArrivalBrake * FlipSpeedExact); }
        }

        /// <summary>Die Geschwindigkeit zu Beginn der Wende.</summary>
        public float FlipSpeed
        {
            get { return (float)FlipSpeedExact; }
        }

        /// <summary>Die Geschwindigkeit zu Beginn des Bremsbrands.</summary>
        public float BurnSpeed
        {
            get
            {
                // At burn start the horizontal speed is still u2 of the distance per second and
                // the sink speed has doubled to w1.
                double a = m_distance * m_u2;
                return (float)Math.Sqrt(a * a + m_w1 * m_w1);
            }
        }

        /// <summary>Die Sinkgeschwindigkeit beim Aufsetzen.</summary>
        public float TouchdownSink
        {
            get { return (float)m_vt; }
        }

        /// <summary>Der Sinkwinkel im Anflug.</summary>
        public float DiveDegrees
        {
            // Reported positive, while m_dive holds the pitch as a negative angle.
            get { return (float)(-m_dive); }
        }

        /// <summary>Die Rücklage beim Bremsen.</summary>
        public float LeanDegrees
        {
            get { return (float)m_lean; }
        }

        /// <summary>Die Höhe zu Beginn der Wende.</summary>
        public float FlipHeight
        {
            get { return (float)m_ha; }
        }

        /// <summary>Die Höhe zu Beginn des Bremsbrands.</summary>
        public float BurnHeight
        {
            get { return (float)m_ht; }
        }

        /// <summary>Die Reststrecke zu Beginn der Wende.</summary>
        public float FlipRange
        {
            get { return (float)(m_distance * (1.0 - m_fa)); }
        }

        /// <summary>Die Reststrecke zu Beginn des Bremsbrands.</summary>
        public float BurnRange
        {
            get { return (float)(m_distance * (1.0 - m_ft)); }
        }

        /// <summary>
        /// Horizontal and sink speeds combined at the start of the turn.
        /// </summary>
        private double FlipSpeedExact
        {
            get
            {
                double a = m_distance * m_u2;
                return Math.Sqrt(a * a + m_w2 * m_w2);
            }
        }

        /// <summary>
        /// Berechnet die Landebewegung. Ungültige Werte werden durch Vorgaben ersetzt und auf ihren
        /// Bereich begrenzt.
        /// </summary>
        public LandingPath(float distance, float entryHeight, float landHeight,
            float approachTime = DefaultApproach, float turnTime = DefaultTurn,
            float burnTime = DefaultBurn, float standTime = DefaultStand)
        {
            m_distance = Clean(distance, 0.0, 0.0, 1e6);
            m_drop = Clean(entryHeight, DefaultHeight, MinHeight, 100000.0);
            m_land = Clean(landHeight, 0.0, -1e6, 1e6);
            m_ta = Clean(approachTime, DefaultApproach, MinSeconds, 600.0);
            m_tt = Clean(turnTime, DefaultTurn, MinSeconds, 600.0);
            m_tb = Clean(burnTime, DefaultBurn, MinSeconds, 600.0);
            m_ts = Clean(standTime, DefaultStand, 0.0, 600.0);

            m_turn = m_ta;
            m_burn = m_ta + m_tt;
            m_touch = m_burn + m_tb;
            m_end = m_touch + m_ts;

            // Mittlerer Geschwindigkeitsfaktor des Anflugs, der von ArrivalBrake auf FallGain abbremst.
            double a = 0.5 * (ArrivalBrake + FallGain);
            // Sums the phases' horizontal progress in units of u2: a·ta in the approach, tt in the
            // turn, tb/3 in the burn, where speed falls with the square of the time left; defaults
            // give 5.94 + 1.8 + 1.07, so u2 ≈ 0.1136 per second.
            m_u2 = 1.0 / (a * m_ta + m_tt + m_tb / 3.0);
            m_fa = m_u2 * a * m_ta;
            m_ft = m_fa + m_u2 * m_tt;

            // Defaults put touchdown at 8.3 s with a drop of 130, so 0.5·130/8.3 ≈ 7.8 and the cap
            // of 1.2 applies; staying below half the average rate keeps the numerator on the next
            // line positive.
            m_vt = Math.Min(TouchdownSpeed, TouchdownShare * m_drop / m_touch);
            // Solves drop = w2·(a·ta + 1.5·tt + 2·tb/3) + vt·2·tb/3: the approach falls w2·a·ta,
            // the turn 1.5·w2·tt while its sink speed doubles, and the burn tb·(w1 + 2·vt)/3.
            m_w2 = (m_drop - m_vt * 2.0 * m_tb / 3.0) / (a * m_ta + 1.5 * m_tt + 2.0 * m_tb / 3.0);
            m_w1 = 2.0 * m_w2;
            // Heights at the end of the approach and of the turn, matching the height formulas in
            // At.
            m_ha = m_drop - m_w2 * a * m_ta;
            m_ht = m_ha - m_w2 * 3.0 * 0.5 * m_tt;

            double horizontal = m_distance * m_u2;
            // With the defaults and distance 160 the horizontal speed is about 18.2 against a sink
            // speed of about 11.8, giving a dive of about −33°; with no horizontal motion the ship
            // points straight down.
            m_dive = horizontal > MinSpeed ? -Math.Atan2(m_w2, horizontal) * RadToDeg : -90.0;
            // With the defaults 18.2/(0.3·23.7) is above 1, so the full 12° applies.
            m_lean = BrakeLean * Clamp01(horizontal / (LeanFullAt * m_w1));

            m_flameOut = FlameOutShare * m_ta;
            m_relight = RelightShare * m_tb;
            // A stand time of 0 makes this 0, but At then returns Done before dividing by it.
            m_shutdown = Math.Min(ShutdownSeconds, m_ts);
            // The head turns from the start of the turn until halfway through the burn.
            m_lookSpan = m_tt + 0.5 * m_tb;
        }

        /// <summary>Die Lage des Schiffs zum gegebenen Zeitpunkt.</summary>
        public LandingSample At(double seconds)
        {
            // Negative and NaN times sample the entry point.
            double phase = SampleTime(seconds);
            if (phase >= m_end)
            {
                return Standing(LandingPhase.Done, 0.0);
            }

            if (phase >= m_touch)
            {
                // Throttle runs down smoothly from the touchdown level to zero over the shutdown
                // time.
                return Standing(LandingPhase.Stand,
                    SettleFlame * (1.0 - Smooth((phase - m_touch) / m_shutdown)));
            }

            LandingSample sample;
            double fraction;
            double height;
            double across;
            double along;
            double forward;
            if (phase < m_turn)
            {
                // Der Anflug: die Geschwindigkeit fällt gleichmäßig von ArrivalBrake auf FallGain.
                sample.Phase = LandingPhase.Approach;
                double rate = ArrivalBrake - (ArrivalBrake - FallGain) * phase / m_ta;
                // Integral of the linearly falling rate, so covered reaches a·ta at the turn.
                double covered = phase * (ArrivalBrake - (ArrivalBrake - FallGain) * phase / (2.0 * m_ta));
                fraction = m_u2 * covered;
                forward = m_u2 * rate;
                height = m_drop - m_w2 * covered;
                along = m_w2 * rate;
                across = m_dive;
                // Holds the approach flame, then fades it to zero over the last 12% of the
                // approach so the turn starts unpowered.
                sample.Throttle = (float)(ApproachFlame *
                    (1.0 - Smooth((phase - (m_ta - m_flameOut)) / m_flameOut)));
                sample.Look = 0f;
            }
            else if (phase < m_burn)
            {
                // Die Wende in die aufrechte Lage, ohne Schub.
                sample.Phase = LandingPhase.Turn;
                double tau = phase - m_turn;
                double full = tau / m_tt;
                fraction = m_fa + m_u2 * tau;
                forward = m_u2;
                // Sink speed rises linearly from w2 to 2·w2 = w1 while horizontal speed stays at
                // u2.
                height = m_ha - m_w2 * tau * (1.0 + 0.5 * full);
                along = m_w2 * (1.0 + full);
                // Swings the pitch from the dive angle past vertical to 90 plus the lean, so the
                // nose ends tilted backward.
                across = m_dive + (90.0 + m_lean - m_dive) * Smooth(full);
                sample.Throttle = 0f;
                sample.Look = (float)Smooth(tau / m_lookSpan);
            }
            else
            {
                // Der Bremsbrand bis zum Aufsetzen.
                sample.Phase = LandingPhase.Burn;
                // The burn is written in time left before touchdown: horizontal speed falls with
                // its square, sink speed eases from w1 to vt, and height and remaining fraction
                // are their integrals to zero.
                double tau = m_touch - phase;
                double remaining = tau / m_tb;
                double braking = 1.0 - remaining;
                fraction = 1.0 - m_u2 * tau * remaining * remaining / 3.0;
                forward = m_u2 * remaining * remaining;
                height = tau * (m_vt + (m_w1 - m_vt) * remaining * remaining / 3.0);
                along = m_vt + (m_w1 - m_vt) * remaining * remaining;
                // The backward lean fades smoothly to upright over the first 60% of the burn.
                across = 90.0 + m_lean * (1.0 - Smooth(braking / LeanGoneAt));
                // The relight ramps in over the first 8% of the burn while the level falls
                // linearly from full to SettleFlame, matching the stand's starting throttle at
                // touchdown.
                sample.Throttle = (float)((1.0 - (1.0 - SettleFlame) * braking) *
                    Smooth((phase - m_burn) / m_relight));
                // Continues the turn's head movement without restarting it.
                sample.Look = (float)Smooth((phase - m_turn) / m_lookSpan);
            }

            sample.Height = (float)(m_land + height);
            sample.PitchDegrees = (float)across;

            double value = across / RadToDeg;
            double horizontal = m_distance * forward;
            // Past 90° the forward component turns negative, tilting the nose backward.
            sample.NoseForward = (float)Math.Cos(value);
            sample.NoseUp = (float)Math.Sin(value);
            sample.Speed = (float)Math.Sqrt(horizontal * horizontal + along * along);
            // Sink speed is stored positive for a downward movement.
            sample.Sink = (float)along;
            sample.Fraction = (float)Clamp01(fraction);
            return sample;
        }

        private static double SampleTime(double seconds)
        {
            return double.IsNaN(seconds) || seconds < 0.0 ? 0.0 : seconds;
        }

        /// <summary>
        /// Prüft, ob die Bahn über dem gegebenen Geländeprofil bleibt. Das Profil ist gleichmäßig
        /// über die Strecke verteilt.
        /// </summary>
        /// <returns><c>true</c>, wenn kein Geländepunkt die Bahn unter dem Abstand berührt.</returns>
        public bool Clears(float[] ground, float landGround, float clearance)
        {
            // A profile too short to test or a landing ground that is not a finite number counts
            // as clear.
            if (ground == null || ground.Length < 3 || !IsNumber(landGround))
            {
                return true;
            }

            float lift = IsNumber(clearance) && clearance > 0f ? clearance : 0f;
            // The last sample is the landing spot and is never tested.
            int spans = ground.Length - 1;
            double searchFrom = 0.0;
            for (int j = 0; j < spans; j++)
            {
                float value = ground[j];
                // Only points above the landing ground can block the path.
                if (!IsNumber(value) || value <= landGround)
                {
                    continue;
                }

                // Sample j lies at fraction j/spans of the distance.
                float fraction = j / (float)spans;
                double low = searchFrom;
                double high = m_touch;
                // The fraction never decreases over time, so bisection finds when it reaches this
                // point; 40 halvings shrink the window to 2^-40 of its length.
                for (int iteration = 0; iteration < 40; iteration++)
                {
                    double middle = 0.5 * (low + high);
                    if (At(middle).Fraction < fraction)
                    {
                        low = middle;
                    }
                    else
                    {
                        high = middle;
                    }
                }

                // Points come in order along the path, so the next search can start from this
                // time.
                searchFrom = low;
                if (At(high).Height - lift < value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Begrenzt die Blickrichtung des Kopfes auf ihre Grenzen.</summary>
        public static void HeadAim(float yawDegrees, float pitchDegrees,
            out float yaw, out float pitch)
        {
            yaw = float.IsNaN(yawDegrees)
                ? 0f
                : yawDegrees > HeadYawLimit
                    ? HeadYawLimit
                    : yawDegrees < -HeadYawLimit
                        ? -HeadYawLimit
                        : yawDegrees;
            pitch = float.IsNaN(pitchDegrees)
                ? 0f
                : pitchDegrees > HeadUpLimit
                    ? HeadUpLimit
                    : pitchDegrees < -HeadDownLimit
                        ? -HeadDownLimit
                        : pitchDegrees;
        }

        /// <summary>
        /// Upright, motionless sample on the landing height with the head fully turned.
        /// </summary>
        private LandingSample Standing(LandingPhase phase, double throttle)
        {
            return new LandingSample
            {
                Phase = phase,
                Fraction = 1f,
                Height = (float)m_land,
                PitchDegrees = 90f,
                NoseForward = 0f,
                NoseUp = 1f,
                Speed = 0f,
                Sink = 0f,
                Throttle = (float)throttle,
                Look = 1f
            };
        }

        private static double Smooth(double x)
        {
            x = Clamp01(x);
            return x * x * (3.0 - 2.0 * x);
        }

        private static double Clamp01(double value)
        {
            // Unlike a simple comparison chain, a NaN here falls through to 0.
            if (value > 1.0)
            {
                return 1.0;
            }

            return value > 0.0 ? value : 0.0;
        }

        private static double Clean(double value, double fallback, double min, double max)
        {
            return double.IsNaN(value) ? fallback : Math.Min(max, Math.Max(min, value));
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
