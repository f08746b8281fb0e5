/*
 * Models a rocket flight as closed-form functions of time, so any moment can be sampled directly
 * without stepping a simulation. The constructor cleans its inputs, splits the flight time into
 * boost, coast and descent around an apex, and solves the coefficients so that height, vertical
 * speed, downrange fraction and throttle join without jumps at every phase boundary. At then finds
 * the phase that contains a time and evaluates its formulas. Nothing changes after construction,
 * so At can be called repeatedly and in any order.
 */
using System;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Die Flugbahn einer Rakete: Halten auf der Startrampe, Antriebsphase, antriebsloser Steigflug
    /// bis zum Scheitel und Abstieg bis zum Einschlag. Liefert zu jedem Zeitpunkt Lage, Höhe,
    /// Geschwindigkeit und Schub.
    /// </summary>
    public sealed class FlightPath
    {
        /// <summary>
        /// Weights the climb when the flight time is split by the square roots of the climb and
        /// fall heights; with equal pad and target heights the apex comes at 1.63/2.63, about 62%
        /// of the flight.
        /// </summary>
        private const double ClimbBias = 1.63;

        /// <summary>Anteil der Zeit bis zum Scheitel, in dem das Triebwerk brennt.</summary>
        private const double BoostShare = 0.47;

        /// <summary>
        /// Fraction of the boost that passes before any horizontal motion starts; until then the
        /// rocket rises straight up.
        /// </summary>
        private const double LeanStart = 0.4;

        /// <summary>
        /// Share of the time after the apex spent coasting under the climb's deceleration before
        /// the descent phase, with its own fall rate, takes over.
        /// </summary>
        private const double RelightShare = 0.12;

        /// <summary>
        /// Ratio of the initial boost acceleration to the average one: 1 gives constant
        /// acceleration, smaller values start gentler and make up the rest with a linear rise.
        /// </summary>
        public const float DefaultLiftOffSoftness = 0.35f;

        /// <summary>
        /// Throttle level the engine sinks to while coasting over the apex; the cut removes one
        /// minus this value.
        /// </summary>
        public const float DefaultFlameOverTheTop = 0.35f;

        private const double MinLiftOffSoftness = 0.1;
        private const double MaxLiftOffSoftness = 1.0;
        /// <summary>
        /// Ignition starts this share of the pad hold before lift-off, capped at
        /// MaxIgnitionSeconds; the ramp is meant to finish HoldDownSeconds before lift-off but is
        /// never shorter than MinIgnitionRamp.
        /// </summary>
        private const double IgnitionShare = 0.7;
        private const double MaxIgnitionSeconds = 2.5;
        private const double HoldDownSeconds = 0.4;
        private const double MinIgnitionRamp = 0.05;

        /// <summary>
        /// The throttle cut after burnout takes 1/36 of the flight and the relight before impact
        /// 1/30, each capped at half of its phase.
        /// </summary>
        private const double CutRampShare = 1.0 / 36.0;

        private const double RelightRampShare = 1.0 / 30.0;

        /// <summary>
        /// Keeps the apex above both end heights, so the square roots and divisions in the
        /// constructor work on positive values.
        /// </summary>
        private const double MinApex = 0.01;

        /// <summary>
        /// Shorter flights count as instant; the phases are still laid out over this minimum so no
        /// division by zero occurs.
        /// </summary>
        private const double MinFlightSeconds = 0.001;

        /// <summary>Unter dieser Geschwindigkeit gibt es keine eindeutige Flugrichtung.</summary>
        private const double MinSpeed = 1e-9;

        private const double RadToDeg = 180.0 / Math.PI;

        private readonly double m_distance;
        private readonly double m_padHeight;
        private readonly double m_targetHeight;
        private readonly double m_peak;
        private readonly double m_hold;
        private readonly double m_flight;
        private readonly bool m_instant;

        /// <summary>
        /// Seconds after lift-off: t0 lean start, tb burnout, tc apex, tr descent start; td is the
        /// descent's length and m_lean the lean-in's length.
        /// </summary>
        private readonly double m_t0;
        private readonly double m_tb;
        private readonly double m_tc;
        private readonly double m_tr;
        private readonly double m_td;
        private readonly double m_lean;
        /// <summary>
        /// Boost terms: a0 initial acceleration, j constant jerk, vb and yb speed and height at
        /// burnout, gc the deceleration from burnout that lasts until tr.
        /// </summary>
        private readonly double m_a0;
        private readonly double m_j;
        private readonly double m_vb;
        private readonly double m_yb;
        private readonly double m_gc;

        /// <summary>
        /// Height and vertical speed (negative when falling) at the descent start, and the
        /// descent's constant downward acceleration.
        /// </summary>
        private readonly double m_yr;
        private readonly double m_vyr;
        private readonly double m_gd;

        /// <summary>
        /// Horizontal progress as fractions of the distance: fc cruise rate per second, fb and fr
        /// the fractions at burnout and descent start, fd the part covered during the descent.
        /// </summary>
        private readonly double m_fc;
        private readonly double m_fb;
        private readonly double m_fr;
        private readonly double m_fd;

        private readonly double m_ignition;
        private readonly double m_ignitionRamp;

        private readonly double m_cutDepth;
        private readonly double m_cutRamp;
        private readonly double m_relightRamp;

        /// <summary>Die Strecke der Bewegung.</summary>
        public float Distance
        {
            get { return (float)m_distance; }
        }

        /// <summary>Die Höhe des Scheitelpunkts.</summary>
        public float PeakHeight
        {
            get { return (float)m_peak; }
        }

        /// <summary>Wann die Rakete von der Rampe abhebt.</summary>
        public float LiftOffTime
        {
            get { return (float)m_hold; }
        }

        /// <summary>Wann das Triebwerk auf der Rampe zündet.</summary>
        public float IgnitionTime
        {
            get { return (float)(m_hold - m_ignition); }
        }

        /// <summary>Das Ende der Antriebsphase, spätestens bei Flugende.</summary>
        public float BurnoutTime
        {
            // Capped at the flight time because instant flights have their phases laid out over
            // MinFlightSeconds, which exceeds the real flight time.
            get { return (float)(m_hold + Math.Min(m_tb, m_flight)); }
        }

        /// <summary>Der Scheitelpunkt, spätestens bei Flugende.</summary>
        public float ApexTime
        {
            get { return (float)(m_hold + Math.Min(m_tc, m_flight)); }
        }

        /// <summary>Die Wiederzündung des Triebwerks, spätestens bei Flugende.</summary>
        public float RelightTime
        {
            get { return (float)(m_hold + Math.Min(m_tr, m_flight)); }
        }

        /// <summary>Der Einschlag.</summary>
        public float ImpactTime
        {
            get { return (float)(m_hold + m_flight); }
        }

        /// <summary>Der Anteil der Strecke, über dem der Scheitelpunkt liegt.</summary>
        public float ApexFraction
        {
            // The fraction reached at tc, from the lean-in part plus constant cruise between
            // burnout and apex.
            get { return (float)Clamp01(m_fb + m_fc * (m_tc - m_tb)); }
        }

        /// <summary>Die senkrechte Geschwindigkeit beim Einschlag.</summary>
        public float ImpactSpeed
        {
            // Negates the descent's final vertical speed vyr − gd·td, so a downward impact reads
            // positive.
            get { return m_instant ? 0f : (float)(m_gd * m_td - m_vyr); }
        }

        /// <summary>
        /// Berechnet die Flugbahn. Ungültige Werte werden durch Vorgaben ersetzt und auf ihren
        /// Bereich begrenzt.
        /// </summary>
        public FlightPath(float distance, float padHeight, float targetHeight, float apex,
            float padHold, float flightTime,
            float liftOffSoftness = DefaultLiftOffSoftness,
            float flameOverTheTop = DefaultFlameOverTheTop)
        {
            m_distance = Clean(distance, 0.0, 0.0, 1e6);
            m_padHeight = Clean(padHeight, 0.0, -1e6, 1e6);
            m_targetHeight = Clean(targetHeight, 0.0, -1e6, 1e6);

            // The apex is a height above the higher of the two end points, not an absolute height.
            double escape = Clean(apex, MinApex, MinApex, 100000.0);

            m_hold = Clean(padHold, 0.0, 0.0, 1e6);
            m_flight = Clean(flightTime, 0.0, 0.0, 1e6);

            double soft = Clean(liftOffSoftness, DefaultLiftOffSoftness,
                MinLiftOffSoftness, MaxLiftOffSoftness);
            double flame = Clean(flameOverTheTop, DefaultFlameOverTheTop, 0.0, 1.0);

            // Instant flights skip straight to the finished state in At.
            m_instant = m_flight < MinFlightSeconds;
            double flightSeconds = Math.Max(m_flight, MinFlightSeconds);

            // Both fromPad and toTarget are at least MinApex, so their square roots are positive.
            m_peak = Math.Max(m_padHeight, m_targetHeight) + escape;
            double fromPad = m_peak - m_padHeight;
            double toTarget = m_peak - m_targetHeight;
            double sqrtNext = Math.Sqrt(fromPad);
            double sqrtPrev = Math.Sqrt(toTarget);

            // Pad and target at 0, apex 100 and 10 s of flight give roots of 10 each and tc =
            // 10·16.3/26.3 ≈ 6.20 s, then tb ≈ 2.91, t0 ≈ 1.17, tr ≈ 6.20 + 0.12·3.80 ≈ 6.66 and
            // td ≈ 3.35.
            m_tc = flightSeconds * ClimbBias * sqrtNext / (ClimbBias * sqrtNext + sqrtPrev);
            m_tb = BoostShare * m_tc;
            m_t0 = LeanStart * m_tb;
            m_tr = m_tc + RelightShare * (flightSeconds - m_tc);
            m_td = flightSeconds - m_tr;

            m_lean = m_tb - m_t0;

            // The boost rises vb·tb·(2+soft)/6 with its cubic height, the coast rises vb·(tc−tb)/2
            // while slowing linearly to zero; setting their sum to fromPad gives vb and puts the
            // rocket exactly at m_peak at tc.
            m_vb = fromPad / (m_tb * (2.0 + soft) / 6.0 + (m_tc - m_tb) / 2.0);
            m_gc = m_vb / (m_tc - m_tb);
            // Chosen so the speed at tb is a0·tb + j·tb²/2 = soft·vb + (1−soft)·vb = vb, matching
            // the coast's starting speed.
            m_a0 = soft * m_vb / m_tb;
            m_j = 2.0 * m_vb * (1.0 - soft) / (m_tb * m_tb);
            m_yb = m_padHeight + m_vb * m_tb * (2.0 + soft) / 6.0;

            double coast = m_tr - m_tc;
            // The climb's deceleration keeps acting past the apex until tr; gd is then solved so
            // yr + vyr·td − gd·td²/2 lands exactly on the target height.
            m_yr = m_peak - 0.5 * m_gc * coast * coast;
            m_vyr = -m_gc * coast;
            m_gd = 2.0 * (m_yr - m_targetHeight + m_vyr * m_td) / (m_td * m_td);

            // Integral of the horizontal speed profile in units of fc: a t² ramp during the
            // lean-in (area lean/3), constant through the coast, linear down to zero over the
            // descent (td/2); dividing by it makes the fraction reach exactly 1 at impact.
            double areaA = m_lean / 3.0 + (m_tr - m_tb) + m_td / 2.0;
            m_fc = 1.0 / areaA;
            m_fb = m_fc * m_lean / 3.0;
            m_fr = m_fb + m_fc * (m_tr - m_tb);
            m_fd = m_fc * m_td / 2.0;

            // A 5 s hold gives ignition 2.5 s before lift-off and a 2.1 s ramp that ends 0.4 s
            // early; a 0.5 s hold gives 0.35 s and the 0.05 s minimum ramp.
            m_ignition = Math.Min(m_hold * IgnitionShare, MaxIgnitionSeconds);
            m_ignitionRamp = Math.Min(m_ignition, Math.Max(MinIgnitionRamp, m_ignition - HoldDownSeconds));

            m_cutDepth = 1.0 - flame;
            // Half of each phase bounds the ramps so the cut and the relight finish inside their
            // phases.
            m_cutRamp = Math.Min(flightSeconds * CutRampShare, 0.5 * (m_tr - m_tb));
            m_relightRamp = Math.Min(flightSeconds * RelightRampShare, 0.5 * m_td);
        }

        /// <summary>Die Lage der Rakete zum gegebenen Zeitpunkt.</summary>
        public FlightSample At(double seconds)
        {
            // A NaN time is sampled as time 0.
            if (double.IsNaN(seconds))
            {
                seconds = 0.0;
            }

            // Sample times count from the start of the pad hold, so lift-off happens at m_hold.
            double phase = seconds - m_hold;
            if (phase < 0.0)
            {
                return Still(FlightPhase.OnPad, 0f, m_padHeight, 1f, 0f, PadThrottle(seconds));
            }

            // After impact the rocket sits at the target height pointing straight down and reports
            // the impact speed.
            if (m_instant || phase >= m_flight)
            {
                return Still(FlightPhase.Done, 1f, m_targetHeight, -1f, ImpactSpeed, 0f);
            }

            FlightSample sample;
            double height;
            double a;
            double b;
            double vertical;
            double horizontal;
            double speed;
            if (phase < m_tb)
            {
                sample.Phase = FlightPhase.Boost;
                // Integrals of the acceleration a0 + j·t: height a0·t²/2 + j·t³/6 above the pad,
                // speed a0·t + j·t²/2.
                height = m_padHeight + phase * phase * (0.5 * m_a0 + m_j * phase / 6.0);
                vertical = phase * (m_a0 + 0.5 * m_j * phase);
                // Negative before t0, which keeps the rocket vertical; afterwards the horizontal
                // speed grows with the square of the lean-in progress and the fraction with its
                // cube.
                double lean = (phase - m_t0) / m_lean;
                if (lean > 0.0)
                {
                    a = m_fb * lean * lean * lean;
                    b = m_fc * lean * lean;
                }
                else
                {
                    a = 0.0;
                    b = 0.0;
                }

                sample.Throttle = 1f;
            }
            else if (phase < m_tr)
            {
                sample.Phase = FlightPhase.Coast;
                double tau = phase - m_tb;
                height = m_yb + tau * (m_vb - 0.5 * m_gc * tau);
                vertical = m_vb - m_gc * tau;
                a = m_fb + m_fc * tau;
                b = m_fc;
                // Smoothly lowers the throttle from 1 to the flame level over the cut ramp, then
                // holds it there until tr.
                sample.Throttle = (float)(1.0 - m_cutDepth * Smooth(tau / m_cutRamp));
            }
            else
            {
                sample.Phase = FlightPhase.Descent;
                double tau = phase - m_tr;
                // Runs from 1 down to 0, so the horizontal speed falls linearly to zero at impact
                // while the fraction climbs to 1.
                double remaining = 1.0 - tau / m_td;
                height = m_yr + tau * (m_vyr - 0.5 * m_gd * tau);
                vertical = m_vyr - m_gd * tau;
                a = m_fr + m_fd * (1.0 - remaining * remaining);
                b = m_fc * remaining;
                // Starts at the flame level the coast ended on and rises back to full thrust over
                // the relight ramp.
                sample.Throttle = (float)(1.0 - m_cutDepth * (1.0 - Smooth(tau / m_relightRamp)));
            }

            horizontal = m_distance * b;
            speed = Math.Sqrt(horizontal * horizontal + vertical * vertical);
            double forward;
            double up;
            double angle;
            if (speed > MinSpeed)
            {
                forward = horizontal / speed;
                up = vertical / speed;
                angle = Math.Atan2(up, forward) * RadToDeg;
            }
            else
            {
                forward = 0.0;
                up = phase < m_tc ? 1.0 : -1.0;
                angle = 90.0 * up;
            }

            sample.Forward = (float)forward;
            sample.Up = (float)up;
            sample.PitchDegrees = (float)angle;
            // Clamped to 0..1 to keep small rounding errors at the ends in range.
            sample.Fraction = (float)Clamp01(a);
            sample.Height = (float)height;
            sample.Speed = (float)speed;
            return sample;
        }

        private FlightSample Still(FlightPhase phase, float fraction, double height, float up,
            float speed, float throttle)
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

        /// <summary>Der anlaufende Schub auf der Rampe vor dem Abheben.</summary>
        private float PadThrottle(double seconds)
        {
            // No ignition also means a zero ramp, which the division below could not handle.
            if (m_ignition <= 0.0)
            {
                return 0f;
            }

            // Before ignition the argument is negative and Smooth clamps it to 0.
            return (float)Smooth((seconds - (m_hold - m_ignition)) / m_ignitionRamp);
        }

        /// <summary>
        /// Smoothstep 3x² − 2x³ on x clamped to 0..1: 0 at 0, 0.5 at 0.5, 1 at 1, with zero slope
        /// at both ends.
        /// </summary>
        private static double Smooth(double x)
        {
            x = Clamp01(x);
            return x * x * (3.0 - 2.0 * x);
        }

        private static double Clamp01(double value)
        {
            if (value < 0.0)
            {
                return 0.0;
            }

            return value > 1.0 ? 1.0 : value;
        }

        /// <summary>Ersetzt NaN durch die Vorgabe und begrenzt den Wert auf seinen Bereich.</summary>
        private static double Clean(double value, double fallback, double min, double max)
        {
            return double.IsNaN(value) ? fallback : Math.Min(max, Math.Max(min, value));
        }
    }
}
