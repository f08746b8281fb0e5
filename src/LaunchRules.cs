/*
 * Decides whether a rocket strike may fly and how far away it lands, from the aim, blast radius,
 * safe factor and loaded radius, and words the result for the player. Loaded radius minus blast
 * radius limits the farthest target, and blast radius times the safe factor the nearest. Decide
 * clamps the aimed distance into that band or refuses when the band is empty. FitRadius,
 * ReachRadius and FarLoadedRadius work settings out from the same two relations. The apex helpers
 * choose how high the flight arcs. ClearApex bisects over apex heights, checking each with
 * ClearanceTest, until a FlightPath passes over the ground profile.
 */
using System;
using System.Globalization;

namespace WeaponsOfMassDestruction {
  public readonly struct LaunchDecision {
    public LaunchDecision(bool allowed, float distance, RangeNote note, float minSafe, float maxRange) {
      Allowed = allowed; Distance = distance; Note = note; MinSafe = minSafe; MaxRange = maxRange;
    }
    public bool Allowed { get; }
    public float Distance { get; }
    public RangeNote Note { get; }
    public float MinSafe { get; }
    public float MaxRange { get; }
    /// <summary>
    /// Sky, TooClose and TooFar all count as moved. A refusal never does.
    /// </summary>
    public bool Moved { get { return Allowed && Note != RangeNote.AsAimed; } }
  }

  public static class LaunchRules {
    public const float ZoneSize = 64f;
    public const float MaxReachFactor = 2f;
    public const float MinBlastRadius = 10f;
    public const float MinApex = 20f;
    public const float CloseShotApexShare = 0.8f;
    private const float ClearApexPrecision = 0.01f;

    /// <summary>
    /// Each unit of simulation distance adds 64, so a setting of 4 gives a radius of 256.
    /// </summary>
    public static float LoadedRadius(int nearSimulationDistance) {
      if (nearSimulationDistance <= 0) return 0f;
      return ZoneSize * nearSimulationDistance;
    }

    /// <summary>
    /// A negative safe factor is treated as 0.
    /// </summary>
    public static float MinSafe(float blastRadius, float safeFactor) {
      return blastRadius * (safeFactor > 0f ? safeFactor : 0f);
    }

    /// <summary>
    /// This can be zero or negative for large blasts, and Decide then refuses.
    /// </summary>
    public static float MaxRange(float loadedRadius, float blastRadius) {
      return loadedRadius - blastRadius;
    }

    /// <summary>
    /// Example: loaded 256, blast 40 and factor 1.5 give a max range of 216 and a reach of 40 + 324
    /// = 364. The factor is capped at 2.
    /// </summary>
    public static float ReachRadius(float loadedRadius, float blastRadius, float reachFactor) {
      if (!IsNumber(loadedRadius) || !IsNumber(blastRadius) || !IsNumber(reachFactor) || reachFactor <= 1f) return loadedRadius;
      float maxRange = MaxRange(loadedRadius, blastRadius);
      if (!(maxRange > 0f) || !(blastRadius > 0f)) return loadedRadius;
      return blastRadius + maxRange * (reachFactor < MaxReachFactor ? reachFactor : MaxReachFactor);
    }

    /// <summary>
    /// This inverts MaxRange: a wanted max range of 216 with a blast of 40 needs a loaded radius of
    /// 256.
    /// </summary>
    public static float FarLoadedRadius(float maxRange, float blastRadius) {
      if (!IsNumber(maxRange) || !IsNumber(blastRadius) || !(maxRange > 0f) || !(blastRadius > 0f)) return 0f;
      return maxRange + blastRadius;
    }

    /// <summary>
    /// Picks the largest radius, no bigger than the request, for which loaded − r ≥ r·factor.
    /// Factors below 1 count as 1, and the bound is rounded down to a multiple of 0.5. Example:
    /// loaded 256 and factor 3 give a bound of 64, and at 64 the max range and minimum safe
    /// distance are both 192.
    /// </summary>
    public static float FitRadius(float loadedRadius, float safeFactor, float blastRadius) {
      if (!IsNumber(loadedRadius) || !IsNumber(safeFactor) || !IsNumber(blastRadius) || !(blastRadius > 0f) || !(loadedRadius > 0f)) return 0f;
      float safeShare = 1f + (safeFactor > 1f ? safeFactor : 1f);
      float steps = (float)Math.Floor((double)(loadedRadius / safeShare * 2f));
      float radius = steps * 0.5f;
      float chosen = blastRadius < radius ? blastRadius : radius;
      // The loop has an empty body. It steps down by 0.5 at most eight times to absorb rounding.
      for (int guard = 0; guard < 8 && chosen >= MinBlastRadius && MaxRange(loadedRadius, chosen) < MinSafe(chosen, safeFactor); chosen -= 0.5f, guard++) {
      }
      // A result of 0 means no radius of at least 10 fits.
      if (!(chosen >= MinBlastRadius) || !(MaxRange(loadedRadius, chosen) >= MinSafe(chosen, safeFactor))) return 0f;
      return chosen;
    }

    /// <summary>
    /// The checks run in order: unusable settings, an empty band, no aim, then clamping to the
    /// band. An infinite aim lands on TooFar.
    /// </summary>
    public static LaunchDecision Decide(bool aimHit, float aimedDistance, float blastRadius, float safeFactor, float loadedRadius) {
      if (!IsNumber(blastRadius) || blastRadius <= 0f || !IsNumber(safeFactor) || !IsNumber(loadedRadius)) return new LaunchDecision(false, 0f, RangeNote.BadSettings, 0f, 0f);
      float minSafe = MinSafe(blastRadius, safeFactor);
      float maxRange = MaxRange(loadedRadius, blastRadius);
      if (maxRange < minSafe) return new LaunchDecision(false, 0f, RangeNote.NoRoom, minSafe, maxRange);
      // A miss or a NaN distance sends the rocket to the farthest allowed point.
      if (!aimHit || float.IsNaN(aimedDistance)) return new LaunchDecision(true, maxRange, RangeNote.Sky, minSafe, maxRange);
      if (aimedDistance < minSafe) return new LaunchDecision(true, minSafe, RangeNote.TooClose, minSafe, maxRange);
      if (aimedDistance > maxRange) return new LaunchDecision(true, maxRange, RangeNote.TooFar, minSafe, maxRange);
      return new LaunchDecision(true, aimedDistance, RangeNote.AsAimed, minSafe, maxRange);
    }

    /// <summary>
    /// The apex scales with distance, clamped between 20 and the setting. Example: distance 100,
    /// tallness 0.5 and a setting of 200 give 50. A negative distance gives 20.
    /// </summary>
    public static float ArcApex(float distance, float apexSetting, float tallness) {
      float highest = IsNumber(apexSetting) && apexSetting > MinApex ? apexSetting : MinApex;
      if (float.IsNaN(distance) || !IsNumber(tallness) || tallness <= 0f) return highest;
      float wanted = distance > 0f ? distance * tallness : 0f;
      if (wanted < MinApex) return MinApex;
      return wanted < highest ? wanted : highest;
    }

    /// <summary>
    /// The apex is raised to at least 80% of the setting, so a setting of 150 lifts any lower apex
    /// to 120.
    /// </summary>
    public static float TallApex(float apex, float apexSetting) {
      if (!IsNumber(apex) || !IsNumber(apexSetting) || !(apexSetting > 0f)) return apex;
      float room = apexSetting * CloseShotApexShare;
      return apex < room ? room : apex;
    }

    /// <summary>
    /// Returns the lowest apex within 0.01 that clears the ground, or maxApex when even that fails.
    /// The search takes it that a higher apex clears whenever a lower one does.
    /// </summary>
    public static float ClearApex(float distance, float padHeight, float targetHeight, float apex, float padHold, float flightTime, float liftOffSoftness, float[] ground, float clearance, float maxApex) {
      if (ground == null || ground.Length < 3 || !IsNumber(apex) || !IsNumber(maxApex) || maxApex <= apex || !IsNumber(distance) || !(distance > 0f) || !IsNumber(padHeight) || !IsNumber(targetHeight) || !IsNumber(flightTime) || !(flightTime > 0f)) return apex;
      float margin = IsNumber(clearance) && clearance > 0f ? clearance : 0f;
      ClearanceTest test = new ClearanceTest(distance, padHeight, targetHeight, padHold, flightTime, liftOffSoftness, ground, margin);
      if (test.Clears(apex)) return apex;
      if (!test.Clears(maxApex)) return maxApex;
      float lower = apex;
      float upper = maxApex;
      // Throughout the search, lower fails and upper clears, so upper is the answer that is
      // returned.
      for (int step = 0; step < 200 && upper - lower > ClearApexPrecision; step++) {
        float mid = lower + (upper - lower) * 0.5f;
        if (test.Clears(mid)) upper = mid; else lower = mid;
      }
      return upper;
    }

    public static string Message(LaunchDecision decision) {
      return Message(decision, false);
    }

    /// <summary>
    /// When far loading is used, an empty band is blamed on the MaxRange setting, and a negative
    /// range is shown as 0.
    /// </summary>
    public static string Message(LaunchDecision decision, bool farLoading) {
      if (farLoading && decision.Note == RangeNote.NoRoom) {
        return "Launch refused. The rocket must land at least " + Metres(decision.MinSafe, "0.#") + " m away, but MaxRange only allows " + Metres(decision.MaxRange > 0f ? decision.MaxRange : 0f, "0.#") + " m. Raise MaxRange or lower the blast radius.";
      }
      switch (decision.Note) {
        case RangeNote.AsAimed:
          return "Rocket called in. Target at " + Metres(decision.Distance, "0") + " m.";
        case RangeNote.TooClose:
          return "Too close. Target moved out to " + Metres(decision.Distance, "0.#") + " m.";
        case RangeNote.TooFar:
          return "Too far. Target pulled in to " + Metres(decision.Distance, "0.#") + " m.";
        case RangeNote.Sky:
          return "Nothing in range under the crosshair. Target set at " + Metres(decision.Distance, "0.#") + " m.";
        case RangeNote.NoRoom:
          // A max range of 0 or less means the blast alone is bigger than the loaded radius.
          if (decision.MaxRange <= 0f) return "Launch refused. The blast is bigger than the loaded area. Raise the simulation distance or lower the blast radius.";
          return "Launch refused. The rocket must land at least " + Metres(decision.MinSafe, "0.#") + " m away, but the blast only fits within " + Metres(decision.MaxRange, "0.#") + " m. Raise the simulation distance or lower the blast radius.";
        default:
          return "Launch refused. The blast radius or safe distance setting is not a usable number.";
      }
    }

    public static string Tag(RangeNote note) {
      switch (note) {
        case RangeNote.AsAimed: return "as aimed";
        case RangeNote.TooClose: return "min";
        case RangeNote.TooFar: return "max";
        case RangeNote.Sky: return "sky";
        case RangeNote.NoRoom: return "max < min";
        default: return "bad settings";
      }
    }

    private static bool IsNumber(float value) {
      return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal mark in every locale. "0.#" shows at most one
    /// decimal place.
    /// </summary>
    private static string Metres(float value, string format) {
      return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds the flight inputs so ClearApex can test many apex values against one ground profile.
    /// </summary>
    private readonly struct ClearanceTest {
      private readonly float m_distance;
      private readonly float m_padHeight;
      private readonly float m_targetHeight;
      private readonly float m_padHold;
      private readonly float m_flightTime;
      private readonly float m_softness;
      private readonly float m_margin;
      private readonly float[] m_ground;

      public ClearanceTest(float distance, float padHeight, float targetHeight, float padHold, float flightTime, float softness, float[] ground, float margin) {
        m_distance = distance;
        m_padHeight = padHeight;
        m_targetHeight = targetHeight;
        m_padHold = padHold;
        m_flightTime = flightTime;
        m_softness = softness;
        m_ground = ground;
        m_margin = margin;
      }

      public bool Clears(float apex) {
        FlightPath path = new FlightPath(m_distance, m_padHeight, m_targetHeight, apex, m_padHold, m_flightTime, m_softness, 0.35f);
        // Samples before the apex fraction are compared with the pad height, and later ones with
        // the target height.
        float rise = path.ApexFraction;
        double start = path.LiftOffTime;
        double end = path.ImpactTime;
        int top = m_ground.Length - 1;
        // The first and last samples, at the pad and the target, are skipped.
        for (int index = 1; index < top; index++) {
          float ground = m_ground[index];
          float fraction = (float)index / (float)top;
          float baseHeight = fraction < rise ? m_padHeight : m_targetHeight;
          if (!IsNumber(ground) || ground <= baseHeight) continue;
          double low = start;
          double high = end;
          for (int step = 0; step < 40; step++) {
            double guess = 0.5 * (low + high);
            if (path.At(guess).Fraction < fraction) low = guess; else high = guess;
          }
          // The next sample's search starts from this time, so samples are taken in order of
          // fraction.
          start = low;
          FlightSample sample = path.At(high);
          // Samples in the Done phase never fail. The margin is added to the ground height here.
          if (sample.Phase != FlightPhase.Done && sample.Height < ground + m_margin) return false;
        }
        return true;
      }
    }
  }
}
