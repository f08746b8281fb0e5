/*
 * Models a flight from a pad to a target as closed-form pieces over time. The pieces are an
 * ignition ramp while held on the pad, a boost with linearly changing acceleration, a coast under
 * constant deceleration through the apex, and a descent with its own constant acceleration that
 * lands exactly at the target height when the flight time runs out. The constructor solves every
 * segment time and coefficient once. At then evaluates height, horizontal progress, direction,
 * speed and throttle for any time, and the timing properties report the same segment boundaries
 * shifted by the pad hold.
 */
using System;

namespace WeaponsOfMassDestruction
{
    public sealed class FlightPath
    {
        /// <summary>
        /// Weights the apex time toward the rise. With equal rise and fall the apex falls at 1.63 /
        /// 2.63 of the flight, about 62%.
        /// </summary>
        private const double ClimbBias = 1.63;
        private const double BoostShare = 0.47;
        private const double LeanStart = 0.4;
        private const double RelightShare = 0.12;
        public const float DefaultLiftOffSoftness = 0.35f;
        public const float DefaultFlameOverTheTop = 0.35f;
        private const double MinLiftOffSoftness = 0.1;
        private const double MaxLiftOffSoftness = 1d;
        private const double IgnitionShare = 0.7;
        private const double MaxIgnitionSeconds = 2.5;
        private const double HoldDownSeconds = 0.4;
        private const double MinIgnitionRamp = 0.05;
        private const double CutRampShare = 1d / 36d;
        private const double RelightRampShare = 1d / 30d;
        private const double MinApex = 0.01;
        private const double MinFlightSeconds = 0.001;
        private const double MinSpeed = 1e-09;
        private const double RadToDeg = 57.29577951308232;

        private readonly double m_distance;
        private readonly double m_padHeight;
        private readonly double m_targetHeight;
        private readonly double m_peak;
        private readonly double m_hold;
        private readonly double m_flight;
        private readonly bool m_instant;
        private readonly double m_t0;
        private readonly double m_tb;
        private readonly double m_tc;
        private readonly double m_tr;
        private readonly double m_td;
        private readonly double m_lean;
        private readonly double m_a0;
        private readonly double m_j;
        private readonly double m_vb;
        private readonly double m_yb;
        private readonly double m_gc;
        private readonly double m_yr;
        private readonly double m_vyr;
        private readonly double m_gd;
        private readonly double m_fc;
        private readonly double m_fb;
        private readonly double m_fr;
        private readonly double m_fd;
        private readonly double m_ignition;
        private readonly double m_ignitionRamp;
        private readonly double m_cutDepth;
        private readonly double m_cutRamp;
        private readonly double m_relightRamp;

        public float Distance
        {
            get { return (float)m_distance; }
        }

        public float PeakHeight
        {
            get { return (float)m_peak; }
        }

        public float LiftOffTime
        {
            get { return (float)m_hold; }
        }

        public float IgnitionTime
        {
            get { return (float)(m_hold - m_ignition); }
        }

        public float BurnoutTime
        {
            get { return (float)(m_hold + Math.Min(m_tb, m_flight)); }
        }

        public float ApexTime
        {
            get { return (float)(m_hold + Math.Min(m_tc, m_flight)); }
        }

        public float RelightTime
        {
            get { return (float)(m_hold + Math.Min(m_tr, m_flight)); }
        }

        public float ImpactTime
        {
            get { return (float)(m_hold + m_flight); }
        }

        /// <summary>
        /// Horizontal progress at the apex, taken from the linear coast formula.
        /// </summary>
        public float ApexFraction
        {
            get { return (float)Clamp01(m_fb + m_fc * (m_tc - m_tb)); }
        }

        public float ImpactSpeed
        {
            get
            {
                if (m_instant)
                {
                    return 0f;
                }
                // The vertical velocity at impact is m_vyr - m_gd * m_td. This value negates it,
                // so a downward landing gives a positive speed.
                return (float)(m_gd * m_td - m_vyr);
            }
        }

        public FlightPath(float distance, float padHeight, float targetHeight, float apex, float padHold, float flightTime,
                          float liftOffSoftness = DefaultLiftOffSoftness, float flameOverTheTop = DefaultFlameOverTheTop)
        {
            // Clean replaces NaN with the fallback and clamps everything else, so infinite or
            // out-of-range arguments still give finite coefficients.
            m_distance = Clean(distance, 0d, 0d, 1e+06);
            m_padHeight = Clean(padHeight, 0d, -1e+06, 1e+06);
            m_targetHeight = Clean(targetHeight, 0d, -1e+06, 1e+06);
            double apexHeight = Clean(apex, MinApex, MinApex, 100000d);
            m_hold = Clean(padHold, 0d, 0d, 1e+06);
            m_flight = Clean(flightTime, 0d, 0d, 1e+06);
            double softness = Clean(liftOffSoftness, DefaultLiftOffSoftness, MinLiftOffSoftness, MaxLiftOffSoftness);
            double flame = Clean(flameOverTheTop, DefaultFlameOverTheTop, 0d, 1d);

            // Very short flights are flagged instant, and At jumps straight to Done for them. The
            // coefficients are still solved with a 0.001 s floor so that no division is by zero.
            m_instant = m_flight < MinFlightSeconds;
            double flight = Math.Max(m_flight, MinFlightSeconds);

            // The peak is the apex height above the higher end, so rise and fall are both at least
            // MinApex and their square roots are positive.
            m_peak = Math.Max(m_padHeight, m_targetHeight) + apexHeight;
            double rise = m_peak - m_padHeight;
            double fall = m_peak - m_targetHeight;
            double riseRoot = Math.Sqrt(rise);
            double fallRoot = Math.Sqrt(fall);

            // Segment times, measured from lift-off: tc is the apex, tb is burnout at 47% of tc,
            // t0 is the lean start at 40% of tb, tr is relight 12% of the way from apex to impact,
            // and td is the length of the descent.
            m_tc = flight * ClimbBias * riseRoot / (ClimbBias * riseRoot + fallRoot);
            m_tb = BoostShare * m_tc;
            m_t0 = LeanStart * m_tb;
            m_tr = m_tc + RelightShare * (flight - m_tc);
            m_td = flight - m_tr;
            m_lean = m_tb - m_t0;

            // Boost acceleration is a0 + j*t, which brings velocity to vb and height to m_yb at
            // tb. The coast then decelerates at gc to zero speed exactly at tc. vb is solved so
            // the boost climb plus the coast climb equal rise, which places the apex exactly at
            // m_peak. Higher softness means a larger starting acceleration.
            m_vb = rise / (m_tb * (2d + softness) / 6d + (m_tc - m_tb) / 2d);
            m_gc = m_vb / (m_tc - m_tb);
            m_a0 = softness * m_vb / m_tb;
            m_j = 2d * m_vb * (1d - softness) / (m_tb * m_tb);
            m_yb = m_padHeight + m_vb * m_tb * (2d + softness) / 6d;

            // The coast keeps gc past the apex until relight, giving height m_yr and vertical
            // speed m_vyr there. m_gd is solved from y = m_yr + m_vyr*t - gd*t²/2 so that height
            // equals the target at t = td.
            double sinceApex = m_tr - m_tc;
            m_yr = m_peak - 0.5 * m_gc * sinceApex * sinceApex;
            m_vyr = -m_gc * sinceApex;
            m_gd = 2d * (m_yr - m_targetHeight + m_vyr * m_td) / (m_td * m_td);

            // Horizontal progress is cubic during the lean, linear while coasting, and eases to a
            // zero rate over the descent. m_fc normalises the three pieces so the rate is
            // continuous at each join and progress reaches exactly 1 at impact.
            double total = m_lean / 3d + (m_tr - m_tb) + m_td / 2d;
            m_fc = 1d / total;
            m_fb = m_fc * m_lean / 3d;
            m_fr = m_fb + m_fc * (m_tr - m_tb);
            m_fd = m_fc * m_td / 2d;

            // Ignition starts min(70% of hold, 2.5 s) before lift-off and ramps over that span
            // less 0.4 s, with a minimum of 0.05 s. For a 5 s hold it starts at 2.5 s, is full at
            // 4.6 s, and stays full for 0.4 s on the pad.
            m_ignition = Math.Min(m_hold * IgnitionShare, MaxIgnitionSeconds);
            m_ignitionRamp = Math.Min(m_ignition, Math.Max(MinIgnitionRamp, m_ignition - HoldDownSeconds));
            // After burnout the throttle drops to flameOverTheTop over cutRamp, and after relight
            // it climbs back to full over relightRamp. Each ramp is capped at half its segment.
            m_cutDepth = 1d - flame;
            m_cutRamp = Math.Min(flight * CutRampShare, 0.5 * (m_tr - m_tb));
            m_relightRamp = Math.Min(flight * RelightRampShare, 0.5 * m_td);
        }

        public FlightSample At(double seconds)
        {
            if (double.IsNaN(seconds))
            {
                seconds = 0d;
            }

            // Before lift-off the vehicle sits on the pad pointing up, with only the ignition ramp
            // on the throttle. At or after the end, and for instant flights, it rests at the
            // target pointing straight down with zero throttle.
            double time = seconds - m_hold;
            if (time < 0d)
            {
                return Still(FlightPhase.OnPad, 0f, m_padHeight, 1f, 0f, PadThrottle(seconds));
            }
            if (m_instant || time >= m_flight)
            {
                return Still(FlightPhase.Done, 1f, m_targetHeight, -1f, ImpactSpeed, 0f);
            }

            FlightSample sample;
            double fraction, fractionRate, height, verticalSpeed;
            if (time < m_tb)
            {
                sample.Phase = FlightPhase.Boost;
                // Integrals of the acceleration a0 + m_j*t, starting from rest at the pad.
                height = m_padHeight + time * time * (0.5 * m_a0 + m_j * time / 6d);
                verticalSpeed = time * (m_a0 + 0.5 * m_j * time);
                // Progress stays 0 until m_t0, then grows as m_fb * u³, where u is the elapsed
                // share of the lean. Its rate m_fc * u² reaches m_fc at burnout, which matches the
                // coast rate.
                double lean = (time - m_t0) / m_lean;
                if (lean > 0d)
                {
                    fraction = m_fb * lean * lean * lean;
                    fractionRate = m_fc * lean * lean;
                }
                else
                {
                    fraction = 0d;
                    fractionRate = 0d;
                }
                sample.Throttle = 1f;
            }
            else if (time < m_tr)
            {
                sample.Phase = FlightPhase.Coast;
                double sinceBurnout = time - m_tb;
                height = m_yb + sinceBurnout * (m_vb - 0.5 * m_gc * sinceBurnout);
                verticalSpeed = m_vb - m_gc * sinceBurnout;
                fraction = m_fb + m_fc * sinceBurnout;
                fractionRate = m_fc;
                sample.Throttle = (float)(1d - m_cutDepth * Smooth(sinceBurnout / m_cutRamp));
            }
            else
            {
                sample.Phase = FlightPhase.Descent;
                double sinceRelight = time - m_tr;
                // remaining falls from 1 to 0, so the horizontal rate tapers to zero at impact
                // while progress adds m_fd in total.
                double remaining = 1d - sinceRelight / m_td;
                height = m_yr + sinceRelight * (m_vyr - 0.5 * m_gd * sinceRelight);
                verticalSpeed = m_vyr - m_gd * sinceRelight;
                fraction = m_fr + m_fd * (1d - remaining * remaining);
                fractionRate = m_fc * remaining;
                sample.Throttle = (float)(1d - m_cutDepth * (1d - Smooth(sinceRelight / m_relightRamp)));
            }

            double horizontalSpeed = m_distance * fractionRate;
            double speed = Math.Sqrt(horizontalSpeed * horizontalSpeed + verticalSpeed * verticalSpeed);
            double forward, up, pitch;
            // Below MinSpeed the direction is undefined, so the sample points straight up before
            // the apex and straight down after it.
            if (speed > MinSpeed)
            {
                forward = horizontalSpeed / speed;
                up = verticalSpeed / speed;
                pitch = Math.Atan2(up, forward) * RadToDeg;
            }
            else
            {
                forward = 0d;
                up = time < m_tc ? 1d : -1d;
                pitch = 90d * up;
            }

            sample.Fraction = (float)Clamp01(fraction);
            sample.Height = (float)height;
            sample.Forward = (float)forward;
            sample.Up = (float)up;
            sample.PitchDegrees = (float)pitch;
            sample.Speed = (float)speed;
            return sample;
        }

        private FlightSample Still(FlightPhase phase, float fraction, double height, float up, float speed, float throttle)
        {
            return new FlightSample
            {
                Phase = phase,
                Fraction = fraction,
                Height = (float)height,
                Forward = 0f,
                Up = up,
                PitchDegrees = 90f * up,
                Speed = speed,
                Throttle = throttle
            };
        }

        /// <summary>
        /// Returns 0 when there is no ignition time. Otherwise Smooth clamps its input, so the
        /// throttle is 0 before ignition starts and 1 once the ramp has finished.
        /// </summary>
        private float PadThrottle(double seconds)
        {
            if (m_ignition <= 0d)
            {
                return 0f;
            }
            return (float)Smooth((seconds - (m_hold - m_ignition)) / m_ignitionRamp);
        }

        /// <summary>
        /// Smoothstep: 0 at 0, 1 at 1, with zero slope at both ends. The input is clamped first.
        /// </summary>
        private static double Smooth(double x)
        {
            x = Clamp01(x);
            return x * x * (3d - 2d * x);
        }

        private static double Clamp01(double value)
        {
            if (value < 0d)
            {
                return 0d;
            }
            if (value > 1d)
            {
                return 1d;
            }
            return value;
        }

        private static double Clean(double value, double fallback, double min, double max)
        {
            if (double.IsNaN(value))
            {
                return fallback;
            }
            return Math.Min(max, Math.Max(min, value));
        }
    }
}
