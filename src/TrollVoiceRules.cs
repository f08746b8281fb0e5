/*
 * Computes a jaw angle in degrees from the current time and three event times: a roar after
 * lift-off that opens and closes, an opening held from relight, and a shaking scream in the last
 * ScreamLead seconds. Each is eased by a smoothstep ramp, the largest wins, and non-finite input
 * or a time at or past impact gives 0.
 */
using System;

namespace WeaponsOfMassDestruction {

    // The troll's jaw over a launch: a roar at lift-off, an opening at relight,
    // and a shaking scream in the last moments before impact.
    public static class TrollVoiceRules {

        public const double ScreamLead = 2.2;
        public const double RoarJaw = 28.0;
        public const double DiveJaw = 20.0;
        public const double ScreamJaw = 38.0;
        public const double RoarSeconds = 1.4;
        public const double OpenSeconds = 0.15;
        public const double CloseSeconds = 0.3;
        public const double ShakeDegrees = 5.0;
        public const double ShakeHertz = 9.0;
        public const double MostJaw = 45.0;

        public static double JawDegrees(double t, double liftOff, double relight, double impact) {
            if (!Finite(t) || !Finite(liftOff) || !Finite(relight) || !Finite(impact)) return 0.0;
            if (t >= impact) return 0.0;
            double jaw = 0.0;
            double s = t - liftOff;
            if (s >= 0.0 && s <= (RoarSeconds + CloseSeconds)) {
                jaw = Math.Max(jaw, RoarJaw * Window(s, RoarSeconds));
            }
            double r = t - relight;
            // Relight counts only after lift-off, and the jaw then stays at DiveJaw until the
            // scream or impact.
            if (relight > liftOff && r >= 0.0) {
                jaw = Math.Max(jaw, DiveJaw * Ramp(r / OpenSeconds));
            }
            double until = impact - t;
            if (until <= ScreamLead) {
                double since = ScreamLead - until;
                double rise = Ramp(since / OpenSeconds);
                // The shake is scaled by rise too, so at full rise the jaw swings between 33 and
                // 43 degrees.
                double scream = ScreamJaw * rise
                              + ShakeDegrees * rise * Math.Sin((2.0 * Math.PI * ShakeHertz) * since);
                jaw = Math.Max(jaw, scream);
            }
            return Math.Max(0.0, Math.Min(MostJaw, jaw));
        }

        // The scream is one event. This is how the voice picks it.
        public static bool Crossed(double before, double now, double at) {
            // True only for the step that moves from before the mark to at or past it, so a caller
            // polling each frame fires once per crossing.
            return Finite(before) && Finite(now) && Finite(at) && before < at && now >= at;
        }
        public static double ScreamAt(double impact) { return impact - ScreamLead; }

        private static double Window(double since, double hold) {
            double open = Ramp(since / OpenSeconds);
            // Opens over 0.15 s, holds until 1.4 s, then closes over 0.3 s; at s = 1.55, shut is 1
            // − Ramp(0.5) = 0.5, giving 14 degrees.
            double shut = since <= hold ? 1.0 : 1.0 - Ramp((since - hold) / CloseSeconds);
            return Math.Min(open, shut);
        }
        private static double Ramp(double x) {
            // NaN and non-positive input give 0; otherwise this is 3x² − 2x³, so x = 0.5 gives
            // 0.5.
            if (!(x > 0.0)) return 0.0;
            if (x >= 1.0) return 1.0;
            return x * x * (3.0 - 2.0 * x);
        }
        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
    }
}
