using System.Globalization;

namespace WeaponsOfMassDestruction
{
    // Where a rocket may go down, and how high it should climb on the way.
    //
    // Where the rocket may land follows from the blast radius: the safe distance is a
    // number of blast radii, and the far end of the range is the loaded area less one
    // blast radius.
    //
    // Pure maths with no game references, so that the rules can be tested without a
    // game running.
    public static class LaunchRules
    {
        // Metres of world in one simulated zone.
        public const float ZoneSize = 64f;

        // The largest factor ReachRadius may stretch the range by.
        public const float MaxReachFactor = 2f;

        // The smallest blast radius FitRadius will settle on, in metres.
        public const float MinBlastRadius = 10f;

        // The bottom of the traced arc, in metres.
        public const float MinApex = 20f;

        // The share of the settings apex that TallApex lifts a lower apex up to.
        public const float CloseShotApexShare = 0.8f;

        // How close ClearApex's search has to come before it stops, in metres.
        private const float ClearApexPrecision = 0.01f;

        // The radius of the loaded area around the player, in metres. Zero when the
        // zone is off altogether.
        public static float LoadedRadius(int nearSimulationDistance)
        {
            // Zero or a negative setting means no zone is loaded, so every range derived from it
            // collapses and Decide refuses for lack of room. Two zones give 128 m.
            if (nearSimulationDistance <= 0) return 0f;
            return ZoneSize * nearSimulationDistance;
        }

        // The nearest the rocket is allowed to land from the player: the blast radius
        // times the setting.
        //
        // A negative setting counts as zero.
        public static float MinSafe(float blastRadius, float safeFactor)
        {
            // Blast radius 20 with a factor of 3 keeps the landing at least 60 m out.
            return blastRadius * (safeFactor > 0f ? safeFactor : 0f);
        }

        // Where the range ends, in metres: what is left of the loaded radius after the
        // blast radius is taken off. Negative when the blast does not fit inside it at
        // all.
        public static float MaxRange(float loadedRadius, float blastRadius)
        {
            // A loaded radius of 128 with a blast of 20 leaves 108 m, so the whole blast still
            // falls inside the loaded area.
            return loadedRadius - blastRadius;
        }

        // How far the aim may reach: the range stretched by the factor, capped at
        // MaxReachFactor, plus the blast radius.
        // A factor of one or less, or anything that is not a number, gives the loaded
        // radius unchanged.
        public static float ReachRadius(float loadedRadius, float blastRadius, float reachFactor)
        {
            // The negated comparison also sends NaN factors back unchanged, because every
            // comparison with NaN is false.
            if (!IsNumber(loadedRadius) || !IsNumber(blastRadius) ||
                !IsNumber(reachFactor) || !(reachFactor > 1f)) return loadedRadius;
            float reach = MaxRange(loadedRadius, blastRadius);
            // With no range left, or no blast, there is nothing to stretch, so the loaded radius
            // stands.
            if (!(reach > 0f) || !(blastRadius > 0f)) return loadedRadius;
            // Loaded 128, blast 20 and factor 3 give 20 + 108 * 2 = 236: the factor is capped at 2
            // before it multiplies.
            return blastRadius + reach * (reachFactor < MaxReachFactor ? reachFactor : MaxReachFactor);
        }

        // The radius that has to be loaded for a rocket at the far end of the range:
        // the range plus one blast radius. Zero when either is unusable.
        public static float FarLoadedRadius(float maxRange, float blastRadius)
        {
            // A range or blast at or below zero means nothing is to be loaded for the far end, so
            // zero is returned rather than a shrunken radius.
            if (!IsNumber(maxRange) || !IsNumber(blastRadius) ||
                !(maxRange > 0f) || !(blastRadius > 0f)) return 0f;
            return maxRange + blastRadius;
        }

        // The largest a blast could be and still both clear and land inside the
        // simulated area, in metres.
        //
        // The blast radius is first capped at what the loaded radius can hold with the
        // safe distance, then backed off in half-metre steps until the range is at
        // least MinSafe long. Zero means the clearance cannot fit at all at this range.
        public static float FitRadius(float loadedRadius, float safeFactor, float blastRadius)
        {
            if (!IsNumber(loadedRadius) || !IsNumber(safeFactor) ||
                !IsNumber(blastRadius) || !(blastRadius > 0f) ||
                !(loadedRadius > 0f)) return 0f;
            // The clearance counts at least one blast radius, so a factor below one still holds
            // back the room of one whole blast.
            float comfort = safeFactor > 1f ? safeFactor : 1f;
            // The floor at doubled scale rounds down to a half metre. Loaded 128 with factor 3
            // gives 128 / 4 = 32.
            float half = (float)System.Math.Floor(loadedRadius / (1f + comfort) * 2.0) * 0.5f;
            float radius = blastRadius < half ? blastRadius : half;
            // At most eight half-metre steps, so this backs off no more than 4 m, and it never
            // goes below MinBlastRadius.
            for (int step = 0;
                 step < 8 && radius >= MinBlastRadius &&
                     MaxRange(loadedRadius, radius) < MinSafe(radius, safeFactor);
                 radius -= 0.5f, step++)
            {
            }
            // Both checks are needed after the loop: it may stop by running out of steps with the
            // range still short.
            if (!(radius >= MinBlastRadius)) return 0f;
            if (!(MaxRange(loadedRadius, radius) >= MinSafe(radius, safeFactor))) return 0f;
            return radius;
        }

        // Work out how far the call should really go down.
        //
        // aimedDistance is where the crosshair was looking, in metres, when it hit
        // something at all. Pass NaN, or hit = false, when it looked at the sky: the
        // answer is then the furthest the settings allow.
        public static LaunchDecision Decide(bool aimHit, float aimedDistance, float blastRadius,
                                            float safeFactor, float loadedRadius)
        {
            // A blast radius of zero or less gives no usable distances, so it is refused before
            // any range is worked out.
            if (!IsNumber(blastRadius) || blastRadius <= 0f ||
                !IsNumber(safeFactor) || !IsNumber(loadedRadius)) {
                return new LaunchDecision(false, 0f, RangeNote.BadSettings, 0f, 0f);
            }

            // The very smallest the settings may ask for, for this blast radius.
            float minSafe = MinSafe(blastRadius, safeFactor);

            // The far end of the range the settings kept open for the impact.
            float maxRange = MaxRange(loadedRadius, blastRadius);
            // With the far end nearer than the safe distance, no landing spot meets both limits,
            // so the call is refused outright.
            if (maxRange < minSafe)
            {
                return new LaunchDecision(false, 0f, RangeNote.NoRoom, minSafe, maxRange);
            }

            // Sky aims and NaN distances go to the far end of the range, so the strike lands as
            // far from the player as allowed.
            if (!aimHit || float.IsNaN(aimedDistance))
            {
                return new LaunchDecision(true, maxRange, RangeNote.Sky, minSafe, maxRange);
            }

            // A close aim is pushed out to the safe distance rather than refused.
            if (aimedDistance < minSafe)
            {
                return new LaunchDecision(true, minSafe, RangeNote.TooClose, minSafe, maxRange);
            }

            if (aimedDistance > maxRange)
            {
                return new LaunchDecision(true, maxRange, RangeNote.TooFar, minSafe, maxRange);
            }

            return new LaunchDecision(true, aimedDistance, RangeNote.AsAimed, minSafe, maxRange);
        }

        // The apex a rocket should reach for a given distance, in metres.
        //
        // The distance times the tallness, no lower than MinApex and no higher than the
        // settings apex. When the distance is not known, or the tallness is unusable,
        // the settings figure is used unchanged.
        public static float ArcApex(float distance, float apexSetting, float tallness)
        {
            // A settings apex at or below the minimum is treated as the minimum.
            float settings = IsNumber(apexSetting) && apexSetting > MinApex ? apexSetting : MinApex;
            // Only NaN is passed over here. An infinite distance still runs through and ends at
            // the settings apex.
            if (float.IsNaN(distance) || !IsNumber(tallness) || tallness <= 0f) return settings;

            // Distance 100 with tallness 0.5 asks for 50, then held between MinApex and the
            // settings apex.
            float wanted = distance > 0f ? distance * tallness : 0f;
            // MinApex outranks a settings apex below it, though settings is already at least
            // MinApex here.
            if (wanted < MinApex) return MinApex;
            return wanted > settings ? settings : wanted;
        }

        // The apex for a target above the ground: never lower than CloseShotApexShare
        // of the settings apex.
        public static float TallApex(float apex, float apexSetting)
        {
            // An unusable or non-positive settings apex leaves the apex untouched.
            if (!IsNumber(apex) || !IsNumber(apexSetting) || !(apexSetting > 0f)) return apex;
            float cap = apexSetting * CloseShotApexShare;
            // With a settings apex of 100 the floor is 80: a lower apex is raised to 80 and a
            // higher one kept.
            return apex < cap ? cap : apex;
        }

        // The lowest apex between apex and maxApex at which the flight clears the land.
        //
        // `ground` is the sampled land between the pad and the target, at equal steps
        // starting at the pad, each either finite metres or NaN where nothing was found.
        // Gives apex back when it already clears or the input is unusable, and maxApex
        // when even that does not clear; otherwise the two are closed in on by halving.
        public static float ClearApex(float distance, float padHeight, float targetHeight,
                                      float apex, float padHold, float flightTime,
                                      float liftOffSoftness, float[] ground, float clearance,
                                      float maxApex)
        {
            // With under three samples no inner sample is tested, since the first and last are
            // skipped.
            if (ground == null || ground.Length < 3) return apex;
            // maxApex has to be above apex, or the halving below would have no interval to close
            // in on.
            if (!IsNumber(apex) || !IsNumber(maxApex) || !(maxApex > apex) ||
                !IsNumber(distance) || !(distance > 0f) ||
                !IsNumber(padHeight) || !IsNumber(targetHeight) ||
                !IsNumber(flightTime) || !(flightTime > 0f)) return apex;
            float margin = IsNumber(clearance) && clearance > 0f ? clearance : 0f;

            var test = new ClearanceTest(distance, padHeight, targetHeight, padHold,
                                         flightTime, liftOffSoftness, ground, margin);
            // Checking both ends first means the halving only runs when the answer lies strictly
            // between them.
            if (test.Clears(apex)) return apex;
            if (!test.Clears(maxApex)) return maxApex;

            float low = apex, high = maxApex;
            // Each step halves the gap, so it reaches 0.01 m long before the 200-step limit, which
            // only guards against a stall.
            for (int step = 0; step < 200 && high - low > ClearApexPrecision; step++)
            {
                float middle = low + (high - low) * 0.5f;
                if (test.Clears(middle)) high = middle; else low = middle;
            }
            // high is returned because it is the bound known to clear; low is known not to.
            return high;
        }

        // What one apex does to one lay of the land: for every sample that stands above
        // the pad (before the apex) or the target (after it), finds when the flight
        // reaches that point and answers whether it is above the land plus the margin
        // there.
        private readonly struct ClearanceTest
        {
            private readonly float m_distance, m_padHeight, m_targetHeight, m_padHold,
                                   m_flightTime, m_softness, m_margin;
            private readonly float[] m_ground;

            public ClearanceTest(float distance, float padHeight, float targetHeight,
                                 float padHold, float flightTime, float softness,
                                 float[] ground, float margin)
            {
                m_distance = distance;
                m_padHeight = padHeight;
                m_targetHeight = targetHeight;
                m_padHold = padHold;
                m_flightTime = flightTime;
                m_softness = softness;
                m_ground = ground;
                m_margin = margin;
            }

            public bool Clears(float apex)
            {
                var path = new FlightPath(m_distance, m_padHeight, m_targetHeight, apex,
                                          m_padHold, m_flightTime, m_softness, 0.35f);
                float apexFraction = path.ApexFraction;

                // Only the part of the path between lift-off and impact is searched.
                double end = path.ImpactTime, start = path.LiftOffTime;

                // The first and last samples are the pad and the target themselves, so only the
                // ones between are tested.
                for (int last = m_ground.Length - 1, index = 1; index < last; index++)
                {
                    float height = m_ground[index];
                    if (!LaunchRules.IsNumber(height)) continue;

                    // With 11 samples, sample 5 lies at 0.5 of the distance.
                    float fraction = (float)index / last;
                    // Land below the pad before the apex, or below the target after it, is taken
                    // as clear and not tested.
                    float launchMark = fraction < apexFraction ? m_padHeight : m_targetHeight;
                    if (!(height > launchMark)) continue;

                    // The instant the path reaches this sample's share of the distance,
                    // found by halving the time between the last found instant and impact.
                    double from = start, to = end;
                    // Forty halvings shrink the time window by about 2^40, well below any useful
                    // time step.
                    for (int step = 0; step < 40; step++)
                    {
                        double t = 0.5 * (from + to);
                        // This assumes Fraction grows with time, which the halving search needs.
                        if (path.At(t).Fraction < fraction) from = t; else to = t;
                    }
                    // Samples go forward along the path, so the next search starts at this instant
                    // and no time is searched twice.
                    start = from;

                    FlightSample sample = path.At(to);
                    // Points reached after the flight is done are not tested.
                    if (sample.Phase != FlightPhase.Done && sample.Height < height + m_margin)
                        return false;
                }
                return true;
            }
        }

        // One line for the player about the decision.
        public static string Message(LaunchDecision decision)
        {
            return Message(decision, false);
        }

        // One line for the player about the decision.
        //
        // farLoading says the range is limited by MaxRange rather than by the loaded
        // area, which changes the advice on a refusal for lack of room.
        public static string Message(LaunchDecision decision, bool farLoading)
        {
            // With farLoading, NoRoom advice points at MaxRange, and a negative range is shown as
            // zero.
            if (farLoading && decision.Note == RangeNote.NoRoom)
            {
                return "Launch refused. The rocket must land at least "
                    + Metres(decision.MinSafe, "0.#")
                    + " m away, but MaxRange only allows "
                    + Metres(decision.MaxRange > 0f ? decision.MaxRange : 0f, "0.#")
                    + " m. Raise MaxRange or lower the blast radius.";
            }

            switch (decision.Note)
            {
                case RangeNote.AsAimed:
                    return "Rocket called in. Target at "
                        + Metres(decision.Distance, "0") + " m.";

                case RangeNote.TooClose:
                    return "Too close. Target moved out to "
                        + Metres(decision.Distance, "0.#") + " m.";

                case RangeNote.TooFar:
                    return "Too far. Target pulled in to "
                        + Metres(decision.Distance, "0.#") + " m.";

                case RangeNote.Sky:
                    return "Nothing in range under the crosshair. Target set at "
                        + Metres(decision.Distance, "0.#") + " m.";

                case RangeNote.NoRoom:
                    // A zero or negative range means the blast alone is larger than the loaded
                    // area.
                    if (decision.MaxRange <= 0f)
                    {
                        return "Launch refused. The blast is bigger than the loaded area. "
                            + "Raise the simulation distance or lower the blast radius.";
                    }
                    return "Launch refused. The rocket must land at least "
                        + Metres(decision.MinSafe, "0.#")
                        + " m away, but the blast only fits within "
                        + Metres(decision.MaxRange, "0.#")
                        + " m. Raise the simulation distance or lower the blast radius.";

                default:
                    return "Launch refused. The blast radius or safe distance setting is not a usable number.";
            }
        }

        // What the status tag says, for console output.
        public static string Tag(RangeNote note)
        {
            switch (note)
            {
                case RangeNote.AsAimed: return "as aimed";
                case RangeNote.TooClose: return "min";
                case RangeNote.TooFar: return "max";
                case RangeNote.Sky: return "sky";
                case RangeNote.NoRoom: return "max < min";
                default: return "bad settings";
            }
        }

        private static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // Fixed to invariant form, so a decimal comma in the locale cannot turn a
        // distance into something else.
        private static string Metres(float value, string format)
        {
            // With a comma locale, 12.5 would otherwise print as "12,5".
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
