/*
 * Works out a rocket's powered landing as a fixed path over time, through approach, turn and burn,
 * and then Stand and Done on the pad. The constructor cleans the inputs and solves all phase
 * times, speeds and heights once. Sink, horizontal speed, height and path fraction then meet
 * without jumps where phases join. At reads any moment from those readonly fields without changing
 * state, so calls may come in any order. Heights are relative to the landing point until At adds
 * m_land. Clears runs a bisection over At to test the path against a sampled ground profile.
 */
using System;

namespace WeaponsOfMassDestruction {
  public sealed class LandingPath {
    /// <summary>
    /// The approach rate multiplier starts at this value when t is 0 and falls linearly to 1 at the
    /// flip.
    /// </summary>
    private const double ArrivalBrake = 2.6;
    private const double FallGain = 1.0;
    private const double TouchdownSpeed = 1.2;
    private const double TouchdownShare = 0.5;
    private const double BrakeLean = 12.0;
    private const double LeanFullAt = 0.3;
    private const double LeanGoneAt = 0.6;
    private const double ApproachFlame = 0.7;
    private const double FlameOutShare = 0.12;
    private const double RelightShare = 0.08;
    private const double SettleFlame = 0.55;
    private const double ShutdownSeconds = 0.35;
    private const double LookDoneAt = 0.5;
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
    private const double RadToDeg = 57.29577951308232;

    private readonly double m_distance;
    private readonly double m_drop;
    private readonly double m_land;
    /// <summary>
    /// m_ta, m_tt, m_tb and m_ts are the cleaned phase lengths. m_turn, m_burn, m_touch and m_end
    /// are the running start times built from them.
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
    /// The path fraction covered per second at flip pace, chosen so the fraction reaches exactly 1
    /// at touchdown.
    /// </summary>
    private readonly double m_u2;
    private readonly double m_fa;
    private readonly double m_ft;
    /// <summary>
    /// The sink speed at the flip. m_w1 is the doubled sink reached at the end of the turn.
    /// </summary>
    private readonly double m_w2;
    private readonly double m_w1;
    private readonly double m_vt;
    /// <summary>
    /// m_ha and m_ht are the heights at the flip and at the start of the burn, both relative to the
    /// landing height.
    /// </summary>
    private readonly double m_ha;
    private readonly double m_ht;
    private readonly double m_dive;
    private readonly double m_lean;
    private readonly double m_flameOut;
    private readonly double m_relight;
    private readonly double m_shutdown;
    private readonly double m_lookSpan;

    public float Distance { get { return (float)m_distance; } }
    public float EntryHeight { get { return (float)m_drop; } }
    public float TurnTime { get { return (float)m_turn; } }
    public float BurnTime { get { return (float)m_burn; } }
    public float TouchdownTime { get { return (float)m_touch; } }
    public float EndTime { get { return (float)m_end; } }
    /// <summary>
    /// Both speed components scale with the approach rate, which is 2.6 when t is 0, so the entry
    /// speed is 2.6 times the flip speed.
    /// </summary>
    public float EntrySpeed { get { return (float)(ArrivalBrake * FlipSpeedExact); } }
    public float FlipSpeed { get { return (float)FlipSpeedExact; } }
    /// <summary>
    /// At the start of the burn, horizontal speed is still distance times m_u2, while sink has
    /// grown to m_w1.
    /// </summary>
    public float BurnSpeed { get { return (float)Math.Sqrt(m_distance * m_u2 * m_distance * m_u2 + m_w1 * m_w1); } }
    public float TouchdownSink { get { return (float)m_vt; } }
    /// <summary>
    /// m_dive is stored negative, meaning the nose is below horizontal, and it is reported as a
    /// positive angle.
    /// </summary>
    public float DiveDegrees { get { return (float)(-m_dive); } }
    public float LeanDegrees { get { return (float)m_lean; } }
    public float FlipHeight { get { return (float)m_ha; } }
    public float BurnHeight { get { return (float)m_ht; } }
    public float FlipRange { get { return (float)(m_distance * (1.0 - m_fa)); } }
    public float BurnRange { get { return (float)(m_distance * (1.0 - m_ft)); } }

    private double FlipSpeedExact {
      get { return Math.Sqrt(m_distance * m_u2 * m_distance * m_u2 + m_w2 * m_w2); }
    }

    /// <summary>
    /// NaN inputs take their defaults and other inputs are clamped. A distance of 0 is allowed and
    /// gives a vertical descent.
    /// </summary>
    public LandingPath(float distance, float entryHeight, float landHeight, float approachTime = DefaultApproach,
                       float turnTime = DefaultTurn, float burnTime = DefaultBurn, float standTime = DefaultStand) {
      m_distance = Clean(distance, 0.0, 0.0, 1e6);
      m_drop = Clean(entryHeight, DefaultHeight, MinHeight, 1e5);
      m_land = Clean(landHeight, 0.0, -1e6, 1e6);
      m_ta = Clean(approachTime, DefaultApproach, MinSeconds, 600.0);
      m_tt = Clean(turnTime, DefaultTurn, MinSeconds, 600.0);
      m_tb = Clean(burnTime, DefaultBurn, MinSeconds, 600.0);
      m_ts = Clean(standTime, DefaultStand, 0.0, 600.0);
      // With the defaults, the turn starts at 3.3 s, the burn at 5.1 s, touchdown at 8.3 s and the
      // end at 9.8 s.
      m_turn = m_ta;
      m_burn = m_ta + m_tt;
      m_touch = m_burn + m_tb;
      m_end = m_touch + m_ts;
      double approachShare = 1.8;
      // The approach covers 1.8·ta rate-seconds, the turn tt, and the burn's quadratic decay tb/3.
      // With the defaults this gives m_u2 ≈ 0.1136, m_fa ≈ 0.675 and m_ft ≈ 0.879, which equals 1
      // − m_u2·tb/3.
      m_u2 = 1.0 / (approachShare * m_ta + m_tt + m_tb / 3.0);
      m_fa = m_u2 * approachShare * m_ta;
      m_ft = m_fa + m_u2 * m_tt;
      // With the defaults, 0.5·130/8.3 ≈ 7.8, so the 1.2 cap applies. Only short drops or long
      // flights touch down more slowly.
      m_vt = Math.Min(TouchdownSpeed, TouchdownShare * m_drop / m_touch);
      // m_w2 is solved so the burn's height integral lands exactly at 0. With the defaults, (130 −
      // 2.56)/10.77 ≈ 11.83, which gives a flip height of about 59.7 and a burn height of about
      // 27.8.
      m_w2 = (m_drop - m_vt * 2.0 * m_tb / 3.0) / (approachShare * m_ta + 1.5 * m_tt + 2.0 * m_tb / 3.0);
      m_w1 = 2.0 * m_w2;
      m_ha = m_drop - m_w2 * approachShare * m_ta;
      m_ht = m_ha - m_w2 * 3.0 * 0.5 * m_tt;
      double flatSpeed = m_distance * m_u2;
      // Example: a distance of 160 gives a flat speed of 18.2, so the dive is about −33°. With no
      // horizontal motion, the nose points straight down.
      m_dive = flatSpeed > MinSpeed ? -Math.Atan2(m_w2, flatSpeed) * RadToDeg : -90.0;
      // The full 12° lean applies once flat speed reaches 0.3·m_w1. With the defaults, 18.2/7.1
      // clamps to 1.
      m_lean = BrakeLean * Clamp01(flatSpeed / (LeanFullAt * m_w1));
      m_flameOut = FlameOutShare * m_ta;
      m_relight = RelightShare * m_tb;
      // With a standTime of 0, m_end equals m_touch, so At never reaches the Stand branch or
      // divides by this.
      m_shutdown = Math.Min(ShutdownSeconds, m_ts);
      // The look ramp runs through the whole turn and is complete halfway through the burn.
      m_lookSpan = m_tt + LookDoneAt * m_tb;
    }

    public LandingSample At(double seconds) {
      // NaN and negative times are read as the start of the path.
      double t = double.IsNaN(seconds) || seconds < 0.0 ? 0.0 : seconds;
      if (t >= m_end) return Standing(LandingPhase.Done, 0.0);
      if (t >= m_touch) return Standing(LandingPhase.Stand, SettleFlame * (1.0 - Smooth((t - m_touch) / m_shutdown)));
      LandingSample p = new LandingSample();
      double fraction, flat, height, sink, pitch, throttle, look;
      if (t < m_turn) {
        p.Phase = LandingPhase.Approach;
        // The rate falls from 2.6 to 1. Covered is its integral, which equals 1.8·ta at t = ta,
        // matching approachShare.
        double rate = ArrivalBrake - 1.6 * t / m_ta;
        double covered = t * (ArrivalBrake - 1.6 * t / (2.0 * m_ta));
        fraction = m_u2 * covered;
        flat = m_u2 * rate;
        height = m_drop - m_w2 * covered;
        sink = m_w2 * rate;
        pitch = m_dive;
        // The flame holds at 0.7 and then eases to 0 over the last 12% of the approach, so it is
        // out at the flip.
        throttle = ApproachFlame * (1.0 - Smooth((t - (m_ta - m_flameOut)) / m_flameOut));
        look = 0.0;
      } else if (t < m_burn) {
        p.Phase = LandingPhase.Turn;
        double v = t - m_turn;
        double h = v / m_tt;
        fraction = m_fa + m_u2 * v;
        flat = m_u2;
        // Sink rises linearly from m_w2 to 2·m_w2. Its integral at v = tt is 1.5·m_w2·tt, which
        // lands on m_ht.
        height = m_ha - m_w2 * v * (1.0 + 0.5 * FallGain * h);
        sink = m_w2 * (1.0 + FallGain * h);
        // Pitch eases from the dive angle up to vertical plus the lean.
        pitch = m_dive + (90.0 + m_lean - m_dive) * Smooth(h);
        throttle = 0.0;
        look = Smooth(v / m_lookSpan);
      } else {
        p.Phase = LandingPhase.Burn;
        // The burn is written backwards from touchdown: x is time left and h runs from 1 to 0.
        // Flat speed and extra sink shrink with h², so at h = 1 they match the turn's end, and at
        // touchdown flat speed is 0 and sink is m_vt. Fraction and height are their integrals,
        // ending at 1 and 0.
        double x = m_touch - t;
        double h = x / m_tb;
        double done = 1.0 - h;
        fraction = 1.0 - m_u2 * x * h * h / 3.0;
        flat = m_u2 * h * h;
        height = x * (m_vt + (m_w1 - m_vt) * h * h / 3.0);
        sink = m_vt + (m_w1 - m_vt) * h * h;
        // The lean eases out over the first 60% of the burn.
        pitch = 90.0 + m_lean * (1.0 - Smooth(done / LeanGoneAt));
        // The flame relights over the first 8% of the burn. Its target falls linearly from 1 to
        // 0.55, which is the level Stand then fades out from.
        throttle = (1.0 - (1.0 - SettleFlame) * done) * Smooth((t - m_burn) / m_relight);
        // This is the same curve as the turn's look, continued, so it has no step at the phase
        // change.
        look = Smooth((t - m_turn) / m_lookSpan);
      }
      double speed = m_distance * flat;
      double theta = pitch / RadToDeg;
      p.Fraction = (float)Clamp01(fraction);
      p.Height = (float)(m_land + height);
      p.PitchDegrees = (float)pitch;
      p.NoseForward = (float)Math.Cos(theta);
      p.NoseUp = (float)Math.Sin(theta);
      p.Speed = (float)Math.Sqrt(speed * speed + sink * sink);
      p.Sink = (float)sink;
      p.Throttle = (float)throttle;
      p.Look = (float)look;
      return p;
    }

    /// <summary>
    /// ground[i] is the terrain height at path fraction i/(Length−1), and the final sample is
    /// skipped. The method returns true when there is no usable profile or landing ground.
    /// </summary>
    public bool Clears(float[] ground, float landGround, float clearance) {
      if (ground == null || ground.Length < 3 || !IsNumber(landGround)) return true;
      float margin = IsNumber(clearance) && clearance > 0f ? clearance : 0f;
      int top = ground.Length - 1;
      double start = 0.0;
      for (int index = 0; index < top; index++) {
        float height = ground[index];
        if (!IsNumber(height) || height <= landGround) continue;
        float fraction = (float)index / (float)top;
        double low = start;
        double high = m_touch;
        // Forty halvings find the first time the path reaches this sample's fraction. The fraction
        // never falls over time, so each search can begin where the previous one ended.
        for (int step = 0; step < 40; step++) {
          double guess = 0.5 * (low + high);
          if (At(guess).Fraction < fraction) low = guess; else high = guess;
        }
        start = low;
        // The height includes m_land and must exceed the sample height by the margin.
        if (At(high).Height - margin < height) return false;
      }
      return true;
    }

    /// <summary>
    /// Non-finite values pass through unless NaN, which becomes 0. Yaw is clamped to ±70°, and
    /// pitch to between 45° down and 40° up.
    /// </summary>
    public static void HeadAim(float yawDegrees, float pitchDegrees, out float yaw, out float pitch) {
      yaw = float.IsNaN(yawDegrees) ? 0f : yawDegrees > HeadYawLimit ? HeadYawLimit : yawDegrees < -HeadYawLimit ? -HeadYawLimit : yawDegrees;
      pitch = float.IsNaN(pitchDegrees) ? 0f : pitchDegrees > HeadUpLimit ? HeadUpLimit : pitchDegrees < -HeadDownLimit ? -HeadDownLimit : pitchDegrees;
    }

    /// <summary>
    /// Represents the finished path: at rest on the landing height with the nose vertical and the
    /// look complete.
    /// </summary>
    private LandingSample Standing(LandingPhase phase, double throttle) {
      LandingSample p = new LandingSample();
      p.Phase = phase;
      p.Fraction = 1f;
      p.Height = (float)m_land;
      p.PitchDegrees = 90f;
      p.NoseForward = 0f;
      p.NoseUp = 1f;
      p.Speed = 0f;
      p.Sink = 0f;
      p.Throttle = (float)throttle;
      p.Look = 1f;
      return p;
    }

    /// <summary>
    /// Smoothstep on the clamped input: 0.25 gives 0.15625 and 0.5 gives 0.5.
    /// </summary>
    private static double Smooth(double x) {
      x = Clamp01(x);
      return x * x * (3.0 - 2.0 * x);
    }

    private static double Clamp01(double value) {
      if (value > 1.0) return 1.0;
      return value > 0.0 ? value : 0.0;
    }

    /// <summary>
    /// Only NaN takes the fallback. Infinities clamp to min or max.
    /// </summary>
    private static double Clean(double value, double fallback, double min, double max) {
      if (double.IsNaN(value)) return fallback;
      return Math.Min(max, Math.Max(min, value));
    }

    private static bool IsNumber(float value) {
      return !float.IsNaN(value) && !float.IsInfinity(value);
    }
  }
}
