using System;
namespace WeaponsOfMassDestruction
{
    // How the Titan gets up and how it comes down. No Unity in here, so it can be tested.
    public static class TitanFlight
    {
        public const float ShudderSeconds = 4f;
        public const float ClimbSeconds = 30f;
        // the share of the climb after which it starts to tip forward
        public const float TipFrom = 0.7f;
        public const float TurnAbout = 15f;

        public const float CruiseSpeed = 30f;
        public const float RunSpeed = 80f;
        public const float AsternSpeed = 10f;
        public const float Accel = 15f;
        public const float TurnStill = 20f;
        public const float TurnFast = 35f;
        public const float MostBank = 12f;

        public const float AboveGround = 80f;
        public const float RotorSpeed = 990f;
        public const float TransferSpeed = 80f;
        public const float TransferTurn = 45f;
        public const float TransferArrive = 2f;

        public const float LandRunLeast = 100f;
        public const float LandRunMost = 2500f;
        public const float LandDropLeast = 30f;
        public const float DescentSeconds = 24f;
        public const float UprightBy = 0.3f;
        public const float BurnFrom = 0.55f;
        public const float HoverThrottle = 0f;
        public const float PoseUpSeconds = 2f;
        public const float HeightSpeed = 40f;
        public const float HeightFollow = 50f;

        // the ground run it takes to come down a drop of `drop` metres, kept within bounds
        public static float LandingRun(float drop)
        {
            if (float.IsNaN(drop) || float.IsInfinity(drop)) return LandRunLeast;
            // The drop is floored at LandDropLeast and scaled by ArrivalDistance over
            // ArrivalHeight, then the result is held between 100 and 2500.
            float run = Math.Max(drop, LandDropLeast) * TitanRules.ArrivalDistance / TitanRules.ArrivalHeight;
            return Math.Max(LandRunLeast, Math.Min(LandRunMost, run));
        }

        // how high it is `seconds` into climbing a wall `rise` tall
        public static float ClimbHeight(double seconds, float rise)
        {
            // Smootherstep of the share of the climb, so the height starts and ends with zero
            // speed and acceleration.
            return (float)(Smoother(Share(seconds, ClimbSeconds)) * Math.Max(0f, rise));
        }

        // its speed in climbing, for a wall `rise` tall: none at either end
        public static float ClimbSpeed(double seconds, float rise)
        {
            double f = Share(seconds, ClimbSeconds);
            // This is the rate of change of ClimbHeight, so a change to one needs the same change
            // to the other. Halfway through, a rise of 100 climbs 6.25 a second.
            return (float)(30.0 * f * f * (1.0 - f) * (1.0 - f) * Math.Max(0f, rise) / ClimbSeconds);
        }

        // how far over it is leaning in climbing
        public static float Tip(double seconds)
        {
            // Zero before 21 seconds, then it eases to 1 at 30. At 25.5 seconds it is 0.5.
            return Smooth((Share(seconds, ClimbSeconds) - TipFrom) / (1.0 - TipFrom));
        }
        public static float ArmsOutClimbing(double seconds) { return Tip(seconds); }

        public static float StandShuddering(double seconds)
        {
            // Starts at 1 and eases to 0 by 2 seconds.
            return 1f - Smooth(seconds / 2.0);
        }
        public static float StandClimbing(double seconds) { return Tip(seconds); }

        // how hard it burns while climbing — full until the last 15 percent of the climb
        public static float ClimbThrottle(double seconds)
        {
            double f = Share(seconds, ClimbSeconds);
            // Eases from 25.5 seconds down to HoverThrottle at 30.
            return (float)(1.0 - (1.0 - HoverThrottle) * Smooth((f - 0.85) / 0.15));
        }

        // how far along it is `seconds` into coming down
        public static float DescentShare(double seconds)
        {
            return (float)Smoother(Share(seconds, DescentSeconds));
        }

        // how fast it is falling at the given time into a descent — quickest at its middle, stopped at both ends
        public static float DescentRate(double seconds)
        {
            double f = Share(seconds, DescentSeconds);
            // The share of the descent covered per second, i.e. the rate of change of
            // DescentShare. At the middle it is 30/16/24 ≈ 0.078.
            return (float)(30.0 * f * f * (1.0 - f) * (1.0 - f) / DescentSeconds);
        }

        // how far over it is
        public static float DescentTip(double seconds)
        {
            // Fully tipped at the start and upright by 30 percent of the descent, which is 7.2
            // seconds.
            return 1f - Smooth(Share(seconds, DescentSeconds) / UprightBy);
        }

        // how hard it burns while coming down — none until a little past the middle, then full until it is down
        public static float DescentThrottle(double seconds)
        {
            double f = Share(seconds, DescentSeconds);
            // Drops to zero once the descent is over.
            if (f >= 1.0) return 0f;
            // Eases up between 13.2 and 15.6 seconds.
            return (float)(HoverThrottle + (1.0 - HoverThrottle) * Smooth((f - BurnFrom) / 0.1));
        }

        // the speed wanted from where the stick is — forward or back, the two kept apart
        public static float WantedSpeed(float throttle, bool run)
        {
            if (float.IsNaN(throttle)) return 0f;
            float t = Math.Max(-1f, Math.Min(1f, throttle));
            // Pulling back uses the slower astern speed, and run does not raise it.
            if (t < 0f) return t * AsternSpeed;
            return t * (run ? RunSpeed : CruiseSpeed);
        }

        // the speed one frame of time along, wanting `wanted`, by a change of `dt` seconds
        public static float Approach(float speed, float wanted, float dt)
        {
            if (float.IsNaN(speed) || float.IsInfinity(speed)) speed = 0f;
            // A negative dt changes nothing, and the step never passes the wanted speed.
            float step = Accel * Math.Max(0f, dt);
            if (speed < wanted) return Math.Min(wanted, speed + step);
            return Math.Max(wanted, speed - step);
        }

        // how many degrees a second it turns at the given speed — faster takes more, to keep the way smooth
        public static float TurnRate(float speed)
        {
            // Uses the size of the speed, so going astern turns like going forward. The rate runs
            // from 20 at rest to 35 at 80 and above, for example 25.6 at 30.
            float frac = Math.Min(1f, Math.Abs(speed) / RunSpeed);
            return TurnStill + (TurnFast - TurnStill) * frac;
        }

        // the height it holds, having been asked a change of `upDown` for `dt` seconds, clear of the ground under it
        public static float HeldHeight(float held, float upDown, float dt, float groundUnder)
        {
            // A broken held height restarts at 400, and a long frame moves the height by at most
            // 40.
            float start = float.IsNaN(held) || float.IsInfinity(held) ? 400f : held;
            if (dt > 0f && !float.IsInfinity(dt) && !float.IsNaN(upDown))
            {
                float u = Math.Max(-1f, Math.Min(1f, upDown));
                start += u * HeightSpeed * Math.Min(dt, 1f);
            }
            // The floor is 80 above the ground, or 300 when the ground is unknown. It is capped at
            // the 2900 ceiling, so ground above that still gives 2900.
            float lowest = float.IsNaN(groundUnder) || float.IsInfinity(groundUnder) ? 300f : groundUnder + AboveGround;
            float highest = TitanRules.MaxOrbitHeight;
            return Math.Max(Math.Min(lowest, highest), Math.Min(start, highest));
        }
        // the height it flies at: the asked height within bounds, but never lower than clear of the ground under it
        public static float FlyingHeight(float orbitHeight, float groundUnder)
        {
            // Unlike in HeldHeight, the ground floor here is not capped at 2900.
            float ceiling = float.IsNaN(orbitHeight) ? TitanRules.DefaultOrbitHeight : Math.Max(TitanRules.MinOrbitHeight, Math.Min(TitanRules.MaxOrbitHeight, orbitHeight));
            if (!float.IsNaN(groundUnder) && !float.IsInfinity(groundUnder))
                return Math.Max(ceiling, groundUnder + AboveGround);
            return ceiling;
        }

        private static double Share(double seconds, double whole)
        {
            // Clamped to 0..1, with NaN counting as the start.
            if (double.IsNaN(seconds) || seconds <= 0.0) return 0.0;
            return seconds >= whole ? 1.0 : seconds / whole;
        }

        private static double Smoother(double x)
        {
            // Computes 6x⁵ − 15x⁴ + 10x³ without clamping, so it must be fed a share.
            return x * x * x * (x * (6.0 * x - 15.0) + 10.0);
        }
        private static float Smooth(double x)
        {
            // Smoothstep clamped first, so callers may pass values outside 0..1.
            double v = x <= 0.0 ? 0.0 : x >= 1.0 ? 1.0 : x;
            return (float)(v * v * (3.0 - 2.0 * v));
        }
    }
}
