/*
 * Gives the mushroom cloud's size, motion and thickness as stateless functions of elapsed time t,
 * a time scale tau and, for fades, the lifetime in seconds. Look scales the lengths. Sizes grow by
 * exponential approach through Grown. Each part's thickness multiplies an In ramp by an Out ramp,
 * both smoothstepped, so every part fades in and later fades out.
 */
using System;

namespace WeaponsOfMassDestruction {
  // Shape and timing of the mushroom cloud as plain numbers: puff counts, growth of the
  // head, stem and base, and how thick each part is over the life of the blast.
  public static class MushroomRules {
    public const float DefaultSeconds = 75f;
    public const float MinSeconds = 20f;
    public const float MaxSeconds = 180f;

    // 206 for the head itself, 60 along its rim, 84 down the stem, 66 over the base, and 28
    // for the collar. 444 all put together.
    public const int CapPuffs = 206;
    public const int CrownPuffs = 60;
    public const int StemPuffs = 84;
    public const int BasePuffs = 66;
    public const int CollarPuffs = 28;
    public const int Puffs = 444;

    /// <summary>
    /// The cap thickens between 0.8·tau and 3·tau.
    /// </summary>
    public const double CapFrom = 0.8;
    public const double CapFull = 3f * 1.0;

    /// <summary>
    /// CapRadius runs from 0.28·look towards 0.28 + 0.62 = 0.9 of look.
    /// </summary>
    public const double CapStart = 0.28;
    public const double CapEnd = 0.9;

    /// <summary>
    /// The cap reaches about 63% of its growth at t = 10·tau.
    /// </summary>
    public const double CapGrow = 10f;

    public const double TubeShare = 0.6;
    /// <summary>
    /// Vertical offsets on the cap ring are scaled by this to flatten it.
    /// </summary>
    public const double Squash = 0.72;

    public const double RollRate = 0.5f;

    /// <summary>
    /// Roll turns at 0.5/tau at first and slows with a time constant of 18·tau, so its total
    /// approaches 0.5·18 = 9.
    /// </summary>
    public const double RollSlows = 18f;

    /// <summary>
    /// The glow drops to a third after 3.5·tau.
    /// </summary>
    public const double GlowSeconds = 3.5f;

    public const double StemFrom = 1.2;
    public const double StemFull = 2.5f;
    public const double StemFoot = 0.12;
    public const double StemTop = 0.2;

    public const double Skirt = 0.3;
    public const double SkirtShare = 0.18;
    public const double StemRise = 0.09;

    /// <summary>
    /// The base reaches 1.3·look in its limit, with a time constant of 4·tau.
    /// </summary>
    public const double BaseFrom = 0.4;
    public const double BaseFull = 1.5;
    public const double BaseReach = 1.3;
    public const double BaseGrow = 4.0;

    /// <summary>
    /// The collar fades in from 0.6·tau to 1.2·tau, peaks, and is gone by 3.5·tau.
    /// </summary>
    public const double CollarFrom = 0.6;
    public const double CollarPeak = 1.2;
    public const double CollarEnd = 3.5f;
    public const double CollarAt = 0.55;
    public const double CollarWidth = 0.5f;

    /// <summary>
    /// These fade-out points are shares of the total lifetime in seconds, not multiples of tau.
    /// </summary>
    public const double CapFadeFrom = 0.55;
    public const double StemFadeFrom = 0.35;
    public const double StemFadeTo = 0.8;
    public const double BaseFadeFrom = 0.25f;
    public const double BaseFadeTo = 0.6;

    /// <summary>
    /// NaN and infinities give 75 seconds. Other values clamp, so 500 gives 180.
    /// </summary>
    public static float Seconds(float setting) {
      if (float.IsNaN(setting) || float.IsInfinity(setting)) return DefaultSeconds;
      return (float)Math.Max((double)MinSeconds, Math.Min((double)MaxSeconds, (double)setting));
    }

    public static double CapRadius(double t, double look, double tau) {
      return look * (CapStart + 0.62 * Grown(t, CapGrow * tau));
    }

    public static double CapGrowth(double t, double tau) { return Grown(t, CapGrow * tau); }

    public static double TubeRadius(double capRadius) {
      return TubeShare * capRadius;
    }

    public static double Roll(double t, double tau) {
      if (!(t > 0.0) || !(tau > 0.0)) return 0.0;
      double rate = RollSlows * tau;
      return RollRate / tau * RollSlows * tau * (1.0 - Math.Exp(-t / rate));
    }

    /// <summary>
    /// Places a point on a ring of the cap. phi is the angle around the tube, and depth (clamped 0
    /// to 1) moves the point from the cap circle out to the tube's edge, which is 0.6·capRadius,
    /// with its vertical part squashed.
    /// </summary>
    public static void CapPoint(double capRadius, double phi, double depth, out double radial, out double up) {
      double rx = TubeRadius(capRadius) * Math.Max(0.0, Math.Min(1.0, depth));
      radial = capRadius + rx * Math.Cos(phi);
      up = rx * Squash * Math.Sin(phi);
    }

    /// <summary>
    /// The stem stops below the cap's middle by 0.72·0.6 of the tube radius, and never goes below
    /// 0.
    /// </summary>
    public static double StemTopHeight(double capMiddle, double capRadius) {
      return Math.Max(0.0, capMiddle - TubeRadius(capRadius) * Squash * TubeShare);
    }

    /// <summary>
    /// The trunk widens linearly from 0.12 to 0.2. The flared skirt adds 0.18 at the foot,
    /// shrinking quadratically to nothing at 0.18 of the way up.
    /// </summary>
    public static double StemRadius(double along, double look) {
      double a = Math.Max(0.0, Math.Min(1.0, along));
      double trunk = StemFoot + (StemTop - StemFoot) * a;
      double skirt = a < SkirtShare ? SkirtShare * Square(1.0 - a / SkirtShare) : 0.0;
      return look * (trunk + skirt);
    }

    // Where up the stem a level lies, wrapping from the top back to the foot; phase staggers
    // the levels along the column.
    public static double StemAlong(double t, double tau, double phase) {
      // Example: with tau 1, t = 10 and phase 0.3, along is 1.2, which wraps to 0.2. A level
      // climbs the whole stem in about 11 tau.
      double along = phase + Math.Max(0, t) * StemRise / Math.Max(tau, 1.0e-6);
      return along - Math.Floor(along);
    }

    public static double BaseRadius(double t, double look, double tau) {
      return look * BaseReach * Grown(t, BaseGrow * tau);
    }

    public static double Glow(double t, double tau) {
      // This is 1 at t ≤ 0 and falls to a third at 3.5·tau.
      return t <= 0.0 ? 1.0 : Math.Exp(-t * Math.Log(3.0) / (GlowSeconds * Math.Max(tau, 1.0e-6)));
    }

    /// <summary>
    /// The shade ranges from 0.5 when sin(phi) is −1 to 1 when it is +1.
    /// </summary>
    public static double Shade(double phi) {
      return 0.5 + 0.5 * (1.0 + Math.Sin(phi)) * 0.5;
    }

    public static double CapThickness(double t, double tau, double seconds) {
      return In(t, CapFrom * tau, CapFull * tau) * Out(t, CapFadeFrom * seconds, seconds);
    }

    public static double StemThickness(double t, double tau, double seconds) {
      return In(t, StemFrom * tau, StemFull * tau) * Out(t, StemFadeFrom * seconds, StemFadeTo * seconds);
    }

    public static double BaseThickness(double t, double tau, double seconds) {
      return In(t, BaseFrom * tau, BaseFull * tau) * Out(t, BaseFadeFrom * seconds, BaseFadeTo * seconds);
    }

    // How thick the collar is at a moment, 0 to 1.
    public static double CollarThickness(double t, double tau) {
      // Peaks at exactly 1 at t = 1.2·tau, where the In ramp ends and the Out ramp begins.
      return In(t, CollarFrom * tau, CollarPeak * tau) * Out(t, CollarPeak * tau, CollarEnd * tau);
    }

    // Fades the stem in at its foot and out towards its top.
    public static double StemEnds(double along) { return In(along, 0.0, 0.08) * Out(along, 0.85, 1.0); }

    /// <summary>
    /// A NaN t counts as over.
    /// </summary>
    public static bool Over(double t, double seconds) { return !(t < seconds); }

    private static double Grown(double t, double scale) {
      // This is 1 − e^(−t/scale), which is about 0.63 when t equals scale. It is 0 for t ≤ 0 or a
      // scale that is not positive.
      return t <= 0.0 || !(scale > 0.0) ? 0.0 : 1.0 - Math.Exp(-t / scale);
    }

    /// <summary>
    /// A NaN t gives 0.
    /// </summary>
    private static double In(double t, double from, double full) {
      if (!(t > from)) return 0.0;
      if (t >= full) return 1.0;
      return Smooth((t - from) / (full - from));
    }

    private static double Out(double t, double from, double to) {
      // A NaN t gives 1.
      if (!(t > from)) return 1.0;
      if (t >= to) return 0.0;
      return 1.0 - Smooth((t - from) / (to - from));
    }

    /// <summary>
    /// Unlike the input of LandingPath's smoothstep, this input is not clamped; In and Out only
    /// pass values strictly between 0 and 1.
    /// </summary>
    private static double Smooth(double x) { return x * x * (3.0 - 2.0 * x); }

    private static double Square(double x) { return x * x; }
  }
}
