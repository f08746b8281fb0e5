using System;

namespace WeaponsOfMassDestruction {
    /// <summary>
    /// What the beam does, and when, and how the picture follows it.
    /// </summary>
    /// <remarks>
    /// The player picks how long the beam lasts in the mod's settings, from four to
    /// fifteen seconds.  The dome, the pulses and the sparks are measured from the
    /// strike rather than from the moment the beam is cast.
    /// </remarks>
    public static class BeamRules {
        /// <summary>How long the charge runs before the beam begins.</summary>
        public const float ChargeSeconds = 2.6f;

        /// <summary>When the beam's front reaches the target.</summary>
        public const float StrikeSeconds = 3.4f;

        /// <summary>How long the beam stands when nothing else has been said.</summary>
        public const float DefaultBeamSeconds = 8f;

        /// <summary>The least the beam may be told to stand.</summary>
        public const float MinBeamSeconds = 4f;

        /// <summary>The most the beam may be told to stand.</summary>
        public const float MaxBeamSeconds = 15f;

        /// <summary>How long the beam takes to go out.</summary>
        public const float FadeSeconds = 0.6f;

        /// <summary>How far the head nods while the beam stands.</summary>
        public const float NodDegrees = 70f;

        /// <summary>How long the nod takes to reach its full angle.</summary>
        public const float NodSeconds = 1.3f;

        /// <summary>How long the nod and the mouth take to settle back once the beam is out.</summary>
        public const float BackSeconds = 1.6f;

        /// <summary>When the mouth starts to open.</summary>
        public const float MouthFrom = 0.5f;

        /// <summary>How long the mouth takes to open.</summary>
        public const float MouthSeconds = 0.9f;

        /// <summary>When the glow starts to build during the charge.</summary>
        public const float GlowFrom = 0.6f;

        /// <summary>The front's starting speed, as a share of its whole travel.</summary>
        public const double FrontStart = 0.35;

        /// <summary>How much each pulse adds to the dome's size.</summary>
        public static readonly double[] PulseKicks = new double[]{0.06, 0.08, 0.1};

        /// <summary>How far the held beam's width swings either way.</summary>
        public const double PulseShare = 0.08;

        /// <summary>How fast the held beam's width swings, in radians a second.</summary>
        public const double PulseRadiansPerSecond = 23;

        /// <summary>Where each pulse inside the hold lands, as a share of the hold.</summary>
        public static readonly double[] PulseShares = new double[]{0.3, 0.55, 0.8};

        /// <summary>Width of the core at full, in metres.</summary>
        public const float CoreWidth = 2.2f;

        /// <summary>Width of the glow around the core.</summary>
        public const float GlowWidth = 9f;

        /// <summary>Width either of them has leaving the weapon's mouth.</summary>
        public const float LipsCore = 1.2f;
        public const float LipsGlow = 2.6f;

        /// <summary>How far below the mouth the beam reaches its full width.</summary>
        public const float FlareMetres = 26f;

        /// <summary>How large the dome is when it first rises, as a share of the blast.</summary>
        public const double DomeStart = 0.45;

        /// <summary>How large the dome is by the end of the hold, as a share of the blast.</summary>
        public const double DomeFull = 1.0;

        /// <summary>How large the dome grows in the final surge, and how quickly it first rises.</summary>
        public const double DomeSurge = 1.15;
        /// <summary>
        /// The first rise reaches 63% of DomeStart, about 0.28 of the blast, 0.3 s after the
        /// strike.
        /// </summary>
        public const double DomeTau = 0.30;

        /// <summary>The curve of the dome's growth over the hold.</summary>
        public const double DomeGrowPower = 1.3;

        /// <summary>How long the final surge takes.</summary>
        public const double SurgeSeconds = 1.2;

        /// <summary>How long the dome takes to fade once the beam is out.</summary>
        public const double DomeFade = 2.6;

        /// <summary>How long a pulse's kick takes to reach its size.</summary>
        public const double KickSeconds = 0.35;

        /// <summary>How long after the hold the final pulse lands.</summary>
        public const double FinaleAfter = 0.3;

        /// <summary>How quickly the light of a pulse dies away.</summary>
        public const double PulseGlowSeconds = 0.3;

        /// <summary>
        /// The share of the beam's length that the surged dome may reach, used by DomeScale.
        /// </summary>
        public const double DomeUnderHim = 0.8;

        /// <summary>How far the smoke reaches, as a share of the blast.</summary>
        public const double SmokeReach = 1.35;

        /// <summary>How quickly the smoke fills out.</summary>
        public const double SmokeTau = 2.4;

        /// <summary>How long the smoke stays.</summary>
        public const double SmokeSeconds = 32;

        /// <summary>The most the effect amount is allowed to scale the arcs and sparks.</summary>
        public const double MostEffects = 2;

        /// <summary>How fast the dome turns.</summary>
        public const double SpinDegreesPerSecond = 16;

        public const double CoronaSpinShare = -0.6;

        public const double CoronaSize = 1.07;

        public const double CoronaBreath = 0.02;

        public const double CoronaKick = 0.1;

        public const double CoronaOpacity = 0.4;

        public const int ArcsSteady = 6;

        public const int ArcsAtPulse = 8;

        public const double ArcsFrom = 0.1;

        public const double ArcTopLeast = 4;

        public const double ArcTopMost = 16;

        public const double ArcLift = 1.015;

        public const double ArcReachMost = 0.3;

        public const double ArcWidth = 0.016;

        public const double ArcLifeLeast = 0.12;

        public const double ArcLifeMost = 0.28;

        public const double ArcStray = 0.045;

        public const double ArcRollSeconds = 0.05;

        public const double RippleSeconds = 0.5;

        public const double RippleFromDegrees = 6;

        public const double RippleLift = 1.01;

        public const double RippleWidth = 0.035;

        public const double RippleFinaleWidth = 0.055;

        public const double FirstRippleAfter = 0.08;

        public const double SparksPerSecond = 110;

        public const int SparksAtBurst = 90;

        public const int SparksMost = 1400;

        public const double SparkEdgeShare = 0.7;

        public const double SparkEdgeFrom = 68;

        public const double SparkTopFrom = 12;

        public const double SparkOutLeast = 0.14;

        public const double SparkOutMost = 0.42;

        public const double SparkUpMost = 0.22;

        public const double SparkSizeLeast = 0.007;

        public const double SparkSizeMost = 0.017;

        public const double SparkLifeLeast = 0.5;

        public const double SparkLifeMost = 1.4;

        /// <summary>End of the calm shot.</summary>
        public const float CalmUntil = 2.3f;

        /// <summary>End of the shot at the mouth.</summary>
        public const float MouthUntil = 4f;

        /// <summary>End of the wide shot.</summary>
        public const float WideUntil = 5.2f;

        public const float CutSeconds = 5.2f;

        /// <summary>
        /// The hold in seconds needed before shots 4 and 5 are cut in.
        /// </summary>
        public const double InsertsFrom = 5.6;

        public const double GroundPast = 0.5;

        public const double FrontBefore = 0.15;

        /// <summary>How long the finale shot lasts.</summary>
        public const double FinaleSeconds = 2.6;

        public const double AfterSeconds = 4.8;

        public const int LastShot = 8;

        /// <summary>
        /// This also serves as the 90° cap in ArcWay.
        /// </summary>
        public const double CalmDistance = 90;

        public const double CalmLift = 6;

        public const double CalmLookUp = 8;

        public const double CalmFieldOfView = 50;

        public const double MouthSideFrom = 30;

        public const double MouthSideTo = 24;

        public const double MouthAhead = 4;

        public const double MouthBelow = 6;

        public const double MouthLookDown = 8;

        public const double MouthFieldOfView = 65;

        public const double WideAway = 1.4;

        public const double WideLeast = 300;

        public const double WideClear = 30;

        public const double WideFieldOfView = 60;

        public const double AfterDistance = 0.85;

        public const double AfterHeight = 0.55;

        public const double AfterTurnFrom = 40;

        public const double AfterTurnTo = 70;

        public const double AfterFieldOfView = 60;

        public const double AfterClear = 30;

        public const double TwoDistanceFrom = 1.08;
        public const double TwoDistanceTo = 0.98;
        public const double TwoPerDome = 1.28;
        public const double TwoLift = 8;
        public const double TwoFieldOfView = 60;
        public const double TwoClearance = 3;

        public static readonly double[] TwoTurns = new double[]{0, 30, -30, 60, -60, 90, -90, 135, -135, 180};

        public const double FrontAhead = 26;

        public const double FrontBelow = 24;

        public const double FrontDrift = 6;

        public const double FrontLookDown = 3;

        public const double FrontLookAhead = 1;

        public const double FrontFieldOfView = 55;

        public const double FrontClear = 12;

        public const double DownAbove = 80;

        public const double DownSide = 34;

        public const double DownAhead = 14;

        public const double DownRise = 10;

        public const double DownFit = 2;

        public const double DownFieldOfView = 78;

        public const double FinaleAway = 1.4;

        public const double FinaleClearOfDome = 1.9;

        public const double FinalePull = 1.25;

        /// <summary>
        /// The lowest height used for the ground under cameras and looks.
        /// </summary>
        public const double WaterLevel = 30;

        public const double MostLift = 45;

        public const double BarsAspect = 2.39;

        public const double BarsSeconds = 0.4;

        /// <summary>A fifth per edge at most.</summary>
        public const double MostBarShare = 0.20;

        public const double SkipAfter = 0.3;

        public const double CutDip = 0.35;

        public const double CutDipSeconds = 0.12;

        /// <summary>
        /// This starts at the default, and every later value goes through the setter's clamp.
        /// </summary>
        private static float beamSeconds = DefaultBeamSeconds;

        /// <summary>How long the beam stands, kept between the least and the most.</summary>
        public static float BeamSeconds {
            get { return beamSeconds; }
            set {
                // NaN falls back to the default. Infinities clamp to the nearer end.
                beamSeconds = float.IsNaN(value)
                    ? DefaultBeamSeconds
                    : System.Math.Max(MinBeamSeconds, System.Math.Min(MaxBeamSeconds, value));
            }
        }

        /// <summary>When the beam stops shining at full.</summary>
        public static double ShineEnd { get { return ChargeSeconds + BeamSeconds; } }

        /// <summary>When the whole cast, the settling back included, is done.</summary>
        public static double ChargeDone { get { return ChargeSeconds + BeamSeconds + FadeSeconds + BackSeconds; } }

        /// <summary>When the beam has gone out.</summary>
        public static double BeamEnd { get { return ChargeSeconds + BeamSeconds + FadeSeconds; } }

        /// <summary>
        /// The nod is zero outside (0, ChargeDone), and a NaN t fails the first test. It tilts to
        /// NodDegrees over NodSeconds and holds until BeamEnd, then eases back over BackSeconds.
        /// With the default beam it is back at 0 by 12.8 s.
        /// </summary>
        public static float Nod(double t) {
            if (!(t > 0) || t >= ChargeDone) return 0;
            double beamEnd = BeamEnd;
            double k = t < beamEnd
                ? Smooth(t / NodSeconds)
                : 1 - Smooth((t - beamEnd) / BackSeconds);
            return (float)(NodDegrees * k);
        }

        /// <summary>
        /// The mouth is fully open at MouthFrom + MouthSeconds = 1.4 s, and it closes on the same
        /// schedule as the nod.
        /// </summary>
        public static float Mouth(double t) {
            if (!(t > MouthFrom) || t >= ChargeDone) return 0;
            double beamEnd = BeamEnd;
            return (float)(t < beamEnd
                ? Smooth((t - MouthFrom) / MouthSeconds)
                : 1 - Smooth((t - beamEnd) / BackSeconds));
        }

        /// <summary>
        /// The glow builds as the square of progress over the last 2 s of the charge, so at 1.6 s
        /// it is 0.25. It fades over FadeSeconds + 0.8 = 1.4 s after ShineEnd, which always ends
        /// before ChargeDone.
        /// </summary>
        public static float Glow(double t) {
            if (!(t > GlowFrom) || t >= ChargeDone) return 0;
            if (t < ChargeSeconds) {
                double k = (t - GlowFrom) / ((double)ChargeSeconds - GlowFrom);
                return (float)(k * k);
            }
            if (t < ChargeSeconds + BeamSeconds) return 1;
            return (float)(1 - Smooth((t - ChargeSeconds - BeamSeconds) / ((double)FadeSeconds + 0.8f)));
        }

        /// <summary>How far the beam's front has travelled, from 0 at the end of the charge
        /// to 1 at the strike.</summary>
        public static double Front(double t) {
            if (!(t > ChargeSeconds)) return 0;
            double k = (t - ChargeSeconds) / ((double)StrikeSeconds - ChargeSeconds);
            // The front starts at FrontStart of its full-travel speed and speeds up. The two
            // shares sum to 1, so k = 1 lands exactly at 1. Example: at k = 0.5 the front is 0.175
            // + 0.1625 ≈ 0.34 of the way.
            return k >= 1 ? 1 : FrontStart * k + (1 - FrontStart) * k * k;
        }

        /// <summary>The beam's width as a share of its full width.</summary>
        public static double Width(double t) {
            if (!(t > ChargeSeconds) || t >= BeamEnd) return 0;
            if (t < StrikeSeconds) {
                // The beam opens from a quarter of full width at the end of the charge to full
                // width at the strike.
                return 0.25 + 0.75 * Smooth((t - ChargeSeconds) / ((double)StrikeSeconds - ChargeSeconds));
            }
            // The width swings ±8% at 23 rad/s, a period of about 0.27 s. After ShineEnd it fades
            // to zero by BeamEnd, where the first test takes over.
            double width = 1 + PulseShare * System.Math.Sin((t - StrikeSeconds) * PulseRadiansPerSecond);
            double shineEnd = ChargeSeconds + BeamSeconds;
            return t < shineEnd
                ? width
                : width * (1 - Smooth((t - shineEnd) / FadeSeconds));
        }

        public static bool Shining(double t) {
            return t > ChargeSeconds && t < BeamEnd;
        }

        /// <summary>
        /// The width at the mouth never exceeds the full width. A non-positive or NaN lips width
        /// means no narrowing.
        /// </summary>
        public static float AtLips(float full, float lips) {
            if (float.IsNaN(full) || float.IsInfinity(full) || full <= 0) return 0;
            return float.IsNaN(lips) || lips <= 0 ? full : System.Math.Min(full, lips);
        }

        /// <summary>
        /// The width grows linearly from the lips width at the mouth to full at FlareMetres.
        /// Example: 13 m down, the core is 1.2 + 1.0 × 0.5 = 1.7. A NaN distance gives full width,
        /// and a negative one gives the lips width.
        /// </summary>
        public static float FlareWidth(float below, float atLips, float full) {
            if (float.IsNaN(below) || below >= FlareMetres) return full;
            float k = below <= 0 ? 0 : below / FlareMetres;
            return atLips + (full - atLips) * k;
        }

        /// <summary>How many arcs may stand at once.</summary>
        public static int ArcsMost {
            // (6 + 8) × 2 = 28, the most ArcsWanted can ask for.
            get { return (int)System.Math.Ceiling((ArcsSteady + ArcsAtPulse) * MostEffects); }
        }

        /// <summary>One ripple at the strike and one at each pulse.</summary>
        public static int RippleCount { get { return PulseCount + 1; } }

        /// <summary>
        /// Index 0 is the strike's own ripple, FirstRippleAfter in, and the rest follow the pulses.
        /// An index out of range gives +∞.
        /// </summary>
        public static double RippleAt(int index) {
            if (index < 0 || index >= RippleCount) return double.PositiveInfinity;
            return index == 0 ? FirstRippleAfter : PulseAt(index - 1);
        }

        /// <summary>
        /// The ripple sweeps linearly from RippleFromDegrees to the horizon: halfway through its
        /// life it is at 48°. It is NaN outside its life.
        /// </summary>
        public static double RippleAngle(double age) {
            return age < 0 || age > RippleSeconds
                ? double.NaN
                : RippleFromDegrees
                  + (90 - RippleFromDegrees)
                    * (age / RippleSeconds);
        }

        /// <summary>
        /// The ripple fades in over the first tenth of its life and out over the last third.
        /// </summary>
        public static double RippleAlpha(double age) {
            if (age < 0 || age > RippleSeconds) return 0;
            double k = age / RippleSeconds;
            return Smooth(k / 0.1) * (1 - Smooth((k - 0.67) / 0.33));
        }

        public static double SparkRate(double sinceStrike, double amount) {
            // The rate is at most 110 × 2 = 220 a second and follows the dome's opacity. A NaN
            // amount gives none.
            return !(sinceStrike > 0) || double.IsInfinity(sinceStrike) || !(amount > 0)
                ? 0
                : SparksPerSecond * DomeAlpha(sinceStrike)
                  * System.Math.Min(amount, MostEffects);
        }

        /// <summary>
        /// Picks below SparkEdgeShare fall in the band from 68° to the horizon, and the rest
        /// between 12° and 68°. Where places a spark within its band and is clamped to 0–1.
        /// </summary>
        public static double SparkPolar(double pick, double where) {
            double k = !(where > 0) ? 0 : where >= 1 ? 1 : where;
            return pick < SparkEdgeShare
                ? SparkEdgeFrom + (90 - SparkEdgeFrom) * k
                : SparkTopFrom + (SparkEdgeFrom - SparkTopFrom) * k;
        }

        /// <summary>Seconds from the strike until the beam stops shining at full.</summary>
        public static double Hold { get { return ShineEnd - StrikeSeconds; } }

        public static int PulseCount { get { return PulseShares.Length + 1; } }

        /// <summary>Seconds after the strike at which pulse "index" lands.</summary>
        public static double PulseAt(int index) {
            // With the default beam the pulses land 2.16, 3.96 and 5.76 s after the strike, and
            // the finale at 7.5 s. An index out of range gives +∞, a pulse that never lands.
            if (index < 0 || index > PulseShares.Length) return double.PositiveInfinity;
            return index < PulseShares.Length
                ? PulseShares[index] * Hold
                : Hold + FinaleAfter;
        }

        /// <summary>
        /// Pulses 0, 1 and 2 give 1.25, 1.55 and 1.85. The finale and any index past it give 2.4,
        /// the value of SmokeTau. A negative index gives 1.
        /// </summary>
        public static double PulseSize(int index) {
            if (index < 0) return 1;
            return index >= PulseShares.Length ? SmokeTau : FinalePull + 0.3 * index;
        }

        /// <summary>How much of its normal size the dome is drawn at, given the size of
        /// the blast it is over and the length of the beam above it.</summary>
        public static double DomeScale(double blastRadius, double beamLength) {
            // The surged dome, DomeSurge times the blast, is kept within DomeUnderHim of the
            // beam's length. The scale never goes above 1. Example: blast 200 and beam 250 give
            // 0.8 × 250 / 230 ≈ 0.87. Bad input leaves the dome unscaled.
            return !(blastRadius > 0) || double.IsInfinity(blastRadius)
                   || !(beamLength > 0) || double.IsInfinity(beamLength)
                ? 1
                : System.Math.Min(1,
                                  DomeUnderHim * beamLength
                                  / (DomeSurge * blastRadius));
        }

        /// <summary>The dome's radius after the strike: a quick rise, a growth over the hold
        /// with a kick at each pulse, and a final surge.</summary>
        public static double DomeRadius(double sinceStrike, double blastRadius) {
            if (!(sinceStrike > 0) || !(blastRadius > 0) || double.IsInfinity(blastRadius)) return 0;
            double hold = Hold;
            double spentAt = 0;
            double spentBack = 0;
            double a = DomeStart * (1 - System.Math.Exp(-sinceStrike / DomeTau));
            // PulseKicks is indexed alongside PulseShares, so the two arrays must stay the same
            // length. Each kick eases out over KickSeconds as 1 − (1 − s)³.
            for (int k = 0; k < PulseKicks.Length; k++) {
                spentAt += PulseKicks[k];
                double since = (sinceStrike - PulseShares[k] * hold) / KickSeconds;
                if (since > 0) {
                    spentBack += PulseKicks[k]
                                 * (since >= 1 ? 1 : 1 - (1 - since) * (1 - since) * (1 - since));
                }
            }
            double those = sinceStrike >= hold ? 1 : sinceStrike / hold;
            // 0.55 is DomeFull less DomeStart. The kicks' total is taken out of the slow growth
            // and given back as each kick lands. By the end of the hold the radius is then about
            // 0.45 + 0.31 + 0.24 = 1.0 of the blast, whatever the pulses did. Changing DomeStart,
            // DomeFull or PulseKicks means this sum no longer lands on DomeFull.
            a += (0.55 - spentAt) * System.Math.Pow(those, DomeGrowPower) + spentBack;
            // The surge starts when the final pulse lands and adds DomeSurge − DomeFull, 0.15,
            // easing out over SurgeSeconds. The dome ends at 1.15 of the blast.
            double beyond = (sinceStrike - hold - FinaleAfter) / SurgeSeconds;
            if (beyond > 0) {
                a += (DomeSurge - DomeFull) * (beyond >= 1 ? 1 : 1 - (1 - beyond) * (1 - beyond));
            }
            return a * blastRadius;
        }

        /// <summary>How opaque the dome is after the strike: it rises quickly, holds, and
        /// fades once the final pulse has landed.</summary>
        public static double DomeAlpha(double sinceStrike) {
            // The dome is fully opaque 0.12 s after the strike. The fade starts when the final
            // pulse lands, Hold + FinaleAfter after the strike, and takes DomeFade.
            if (!(sinceStrike > 0)) return 0;
            double rising = Smooth(sinceStrike / 0.12);
            double fadeFrom = Hold + FinaleAfter;
            return sinceStrike >= fadeFrom
                ? rising * (1 - Smooth((sinceStrike - fadeFrom) / DomeFade))
                : rising;
        }

        /// <summary>
        /// The strongest landed pulse wins rather than their sum, so the glow never exceeds 1. It
        /// is 1 as a pulse lands and about 0.37 after PulseGlowSeconds.
        /// </summary>
        public static double PulseGlow(double sinceStrike) {
            if (sinceStrike <= 0) return 0;
            double glow = 0;
            for (int k = 0; k < PulseCount; k++) {
                double since = sinceStrike - PulseAt(k);
                if (since >= 0) glow = System.Math.Max(glow, System.Math.Exp(-since / PulseGlowSeconds));
            }
            return glow;
        }

        /// <summary>How long the picture as a whole runs: until the dome has faded too.</summary>
        public static double PictureDone {
            // This equals StrikeSeconds + Hold + FinaleAfter + DomeFade, the moment DomeAlpha
            // reaches zero: 13.5 s with the default beam.
            get { return ShineEnd + FinaleAfter + DomeFade; }
        }

        /// <summary>What the smoke has grown to by now — zero before the strike.</summary>
        public static double SmokeRadius(double sinceStrike, double blastRadius) {
            // The smoke starts at 0.225 of the blast and approaches SmokeReach with time constant
            // SmokeTau. After 2.4 s it is about 0.94 of the blast.
            if (!(sinceStrike > 0) || !(blastRadius > 0)) return 0;
            double from = 0.225 * blastRadius;
            return from + (SmokeReach * blastRadius - from)
                          * (1 - System.Math.Exp(-sinceStrike / SmokeTau));
        }

        /// <summary>How far round the dome's slow spin has come by this moment.</summary>
        public static double DomeSpin(double sinceStrike) {
            // Infinity is excluded because its remainder would be NaN.
            return !(sinceStrike > 0) || double.IsInfinity(sinceStrike)
                ? 0
                : (sinceStrike * SpinDegreesPerSecond) % 360;
        }

        public static double CoronaShare(double sinceStrike) {
            // The corona stays near 1.05 to 1.19 of the dome: it breathes ±0.02 and adds up to 0.1
            // at a pulse.
            if (!(sinceStrike > 0) || double.IsInfinity(sinceStrike)) return CoronaSize;
            return CoronaSize
                   + CoronaBreath * System.Math.Sin(sinceStrike * 9)
                   + CoronaKick * PulseGlow(sinceStrike);
        }

        public static double CoronaAlpha(double sinceStrike) {
            if (!(sinceStrike > 0) || double.IsInfinity(sinceStrike)) return 0;
            // The product of two sines lies in −1 to 1, so shimmer lies in 0–1. The opacity then
            // lies between 0.3 and 0.4 of DomeAlpha.
            double shimmer = 0.5 + 0.5 * System.Math.Sin(sinceStrike * 31)
                             * System.Math.Sin(sinceStrike * 7.3);
            return DomeAlpha(sinceStrike) * CoronaOpacity * (0.75 + 0.25 * shimmer);
        }

        /// <summary>A direction out of the dome: 0° over its top, 90° over the horizon and
        /// 180° underneath.</summary>
        public static BeamVec DomePoint(double polarDegrees, double azimuth) {
            // Azimuth is in radians, unlike the polar angle. A NaN polar angle points straight up,
            // and a bad azimuth counts as 0.
            double a = (double.IsNaN(polarDegrees) ? 0 : polarDegrees)
                       * System.Math.PI / 180;
            double s = double.IsNaN(azimuth) || double.IsInfinity(azimuth) ? 0 : azimuth;
            double ring = System.Math.Sin(a);
            return new BeamVec(ring * System.Math.Cos(s), System.Math.Cos(a), ring * System.Math.Sin(s));
        }

        /// <summary>
        /// There are no arcs before ArcsFrom. Example: as a pulse lands, with the dome opaque and
        /// amount 1, (6 + 8) × 1 = 14 arcs. An amount above MostEffects counts as MostEffects.
        /// </summary>
        public static int ArcsWanted(double sinceStrike, double amount) {
            if (!(sinceStrike > ArcsFrom) || double.IsInfinity(sinceStrike) || !(amount > 0)) {
                return 0;
            }
            int wanted = (int)System.Math.Round(
                             (ArcsSteady + ArcsAtPulse * PulseGlow(sinceStrike))
                             * DomeAlpha(sinceStrike) * System.Math.Min(amount, MostEffects));
            return wanted < 0 ? 0 : wanted > ArcsMost ? ArcsMost : wanted;
        }

        /// <summary>Where an arc stands along its own way: how far round its dome it
        /// has turned, and how far out it is.</summary>
        public static void ArcWay(double along, double fromDegrees, double toDegrees,
                                  double reach, out double polarDegrees, out double across) {
            // Both angles are held to 0–90°, CalmDistance being 90. Only an arc that ends on the
            // horizon goes on outward by reach, counted like the turn in radians. Past the horizon
            // polar stays at 90 and across grows past 1. Example: 30° to 90° with reach 0.3 gives
            // a way of 1.047 + 0.3. Along 0.5 then gives about 68.6° and across 0.93, and along 1
            // gives across 1.3.
            double k = !(along > 0) ? 0 : along >= 1 ? 1 : along;
            double from = !(fromDegrees > 0) ? 0 : fromDegrees >= CalmDistance ? CalmDistance : fromDegrees;
            double to = !(toDegrees > from) ? from : toDegrees >= CalmDistance ? CalmDistance : toDegrees;
            double outFor = to >= CalmDistance && reach > 0 && !double.IsInfinity(reach)
                ? reach : 0;
            double onTheWay = (to - from) * System.Math.PI / 180;
            double turned = k * (onTheWay + outFor);
            if (turned <= onTheWay) {
                polarDegrees = System.Math.Min(to,
                                               from + turned * 180 / System.Math.PI);
                across = System.Math.Sin(polarDegrees * System.Math.PI / 180);
            } else {
                polarDegrees = CalmDistance;
                across = 1 + (turned - onTheWay);
            }
        }

        /// <summary>
        /// Shots 4 and 5 are cut in only when the hold reaches InsertsFrom, which needs a beam of
        /// at least 6.4 s (5.6 + 3.4 − 2.6). Otherwise GroundUntil, FrontUntil and DownUntil all
        /// equal ShineEnd: shot 4 runs to the end of the shine and shots 5 and 6 take no time.
        /// </summary>
        public static bool Inserts { get { return Hold >= InsertsFrom; } }

        /// <summary>
        /// Shot 4 ends half a second after the second pulse and shot 5 just before the third. With
        /// the default beam the hold is 7.2 s, so the cuts fall at 7.86 s and 9.01 s, with shot 6
        /// ending at 10.6 s.
        /// </summary>
        public static double GroundUntil { get { return Inserts ? StrikeSeconds + PulseShares[1] * Hold + GroundPast : ShineEnd; } }

        public static double FrontUntil { get { return Inserts ? StrikeSeconds + PulseShares[2] * Hold - FrontBefore : ShineEnd; } }

        public static double DownUntil { get { return ShineEnd; } }

        public static double FinaleUntil { get { return ShineEnd + FinaleSeconds; } }

        /// <summary>The whole length of the cinematic, measured from its start.</summary>
        public static double CinematicSeconds { get { return FinaleUntil + AfterSeconds; } }

        /// <summary>Which shot the picture is on at the moment "t": 0 before the start and
        /// once all eight are spent.</summary>
        public static int ShotAt(double t) {
            // The checks rely on the cut times rising in this order, which holds for every clamped
            // beam length. NaN and negative t give 0.
            if (!(t >= 0) || t >= CinematicSeconds) return 0;
            if (t < CalmUntil) return 1;
            if (t < MouthUntil) return 2;
            if (t < WideUntil) return 3;
            if (t < GroundUntil) return 4;
            if (t < FrontUntil) return 5;
            if (t < DownUntil) return 6;
            if (t < FinaleUntil) return 7;
            return 8;
        }

        /// <summary>
        /// The height is the higher of the ground under the camera and WaterLevel, plus CalmLift
        /// and any extra lift. A negative lift counts as zero, and a bad ground height falls back
        /// to the target's.
        /// </summary>
        public static BeamVec CalmAt(BeamVec ground, BeamVec side, double groundAtCamera, double extraLift) {
            BeamVec level = new BeamVec(side.X, 0, side.Z).Unit(new BeamVec(1, 0, 0));
            BeamVec spot = ground + level * CalmDistance;
            double floor = double.IsNaN(groundAtCamera) || double.IsInfinity(groundAtCamera) ? ground.Y : groundAtCamera;
            double lift = System.Math.Max(0, double.IsNaN(extraLift) || double.IsInfinity(extraLift) ? 0 : extraLift);
            return new BeamVec(spot.X, System.Math.Max(floor, WaterLevel) + CalmLift + lift, spot.Z);
        }

        public static BeamShot ShotCalm(BeamVec ground, BeamVec side, double groundAtCamera, double extraLift) {
            BeamVec at = CalmAt(ground, side, groundAtCamera, extraLift);
            BeamVec look = new BeamVec(ground.X, System.Math.Max(ground.Y, WaterLevel) + CalmLookUp, ground.Z);
            BeamVec view = (look - at).Unit(BeamVec.Down);
            // This is world up with its share along the view removed, so it stays square to the
            // view.
            BeamVec up = (BeamVec.Up - view * BeamVec.Dot(BeamVec.Up, view)).Unit(BeamVec.Up);
            return new BeamShot { At = at, Look = look, Up = up, FieldOfView = CalmFieldOfView };
        }

        public static BeamShot ShotMouth(double t, BeamVec mouth, BeamVec ground, BeamVec side, BeamVec ahead) {
            BeamVec down, aside, forward;
            // Over shot 2, which spans the end of the charge and the strike, the camera closes
            // from 30 to 24 m beside the mouth. It sits 4 m ahead and 6 m down the beam, looking 8
            // m down the beam. Up points back along the beam.
            Frame((ground - mouth).Unit(BeamVec.Down), side, ahead, out down, out aside, out forward);
            double k = Smooth(Clamp01((t - CalmUntil) / (MouthUntil - CalmUntil)));
            BeamVec at = mouth + aside * Lerp(MouthSideFrom, MouthSideTo, k) + forward * MouthAhead + down * MouthBelow;
            BeamVec look = mouth + down * MouthLookDown;
            BeamVec view = (look - at).Unit(-aside);
            BeamVec up = (-down - view * BeamVec.Dot(-down, view)).Unit(BeamVec.Up);
            return new BeamShot { At = at, Look = look, Up = up, FieldOfView = MouthFieldOfView };
        }

        /// <summary>
        /// Example: a 250 m beam puts the camera 350 m off the beam's midpoint. A beam under about
        /// 214 m uses WideLeast, and a bad length counts as 400. The height is at least the
        /// midpoint's and WideClear above the ground or WaterLevel.
        /// </summary>
        public static BeamVec WideAt(BeamVec mouth, BeamVec ground, BeamVec side, double groundAtCamera) {
            BeamVec level = new BeamVec(side.X, 0, side.Z).Unit(new BeamVec(1, 0, 0));
            double length = (mouth - ground).Length;
            if (double.IsNaN(length) || double.IsInfinity(length)) length = 400;
            BeamVec middle = (mouth + ground) * 0.5;
            BeamVec spot = middle + level * System.Math.Max(WideLeast, WideAway * length);
            double floor = double.IsNaN(groundAtCamera) || double.IsInfinity(groundAtCamera) ? ground.Y : groundAtCamera;
            return new BeamVec(spot.X, System.Math.Max(middle.Y, System.Math.Max(floor, WaterLevel) + WideClear), spot.Z);
        }

        public static BeamVec AfterAt(double t, BeamVec ground, BeamVec side, double blastRadius, double groundAtCamera) {
            // The radius falls back to 200 when the blast is 1 or less or not finite; NaN fails
            // the test too. The camera swings from 40° to 70° around the target over AfterSeconds,
            // at 0.85 of the radius. For a radius of 200 that is 170 m out and at least 110 m
            // above the target.
            double radius = blastRadius > 1 && !double.IsInfinity(blastRadius) ? blastRadius : 200;
            BeamVec level = new BeamVec(side.X, 0, side.Z).Unit(new BeamVec(1, 0, 0));
            double k = Smooth(Clamp01((t - FinaleUntil) / AfterSeconds));
            BeamVec turned = TurnLevel(level, Lerp(AfterTurnFrom, AfterTurnTo, k));
            BeamVec spot = ground + turned * (AfterDistance * radius);
            double floor = double.IsNaN(groundAtCamera) || double.IsInfinity(groundAtCamera) ? ground.Y : groundAtCamera;
            double height = System.Math.Max(System.Math.Max(ground.Y, WaterLevel) + AfterHeight * radius,
                                            System.Math.Max(floor, WaterLevel) + AfterClear);
            return new BeamVec(spot.X, height, spot.Z);
        }

        public static BeamShot ShotAfter(double t, BeamVec ground, BeamVec side, double blastRadius, double groundAtCamera) {
            BeamVec at = AfterAt(t, ground, side, blastRadius, groundAtCamera);
            BeamVec look = new BeamVec(ground.X, System.Math.Max(ground.Y, WaterLevel), ground.Z);
            BeamVec view = (look - at).Unit(BeamVec.Down);
            BeamVec up = (BeamVec.Up - view * BeamVec.Dot(BeamVec.Up, view)).Unit(BeamVec.Up);
            return new BeamShot { At = at, Look = look, Up = up, FieldOfView = AfterFieldOfView };
        }

        public static BeamShot ShotWide(BeamVec mouth, BeamVec ground, BeamVec side, double groundAtCamera) {
            BeamVec at = WideAt(mouth, ground, side, groundAtCamera);
            BeamVec look = (mouth + ground) * 0.5;
            BeamVec view = (look - at).Unit(BeamVec.Down);
            BeamVec up = (BeamVec.Up - view * BeamVec.Dot(BeamVec.Up, view)).Unit(BeamVec.Up);
            return new BeamShot { At = at, Look = look, Up = up, FieldOfView = WideFieldOfView };
        }

        /// <summary>
        /// The view aims halfway between the ground point and the top of the dome as it will be
        /// when shot 4 ends, so both stay in frame through the push-in. DomeRadius takes time since
        /// the strike, hence the subtraction. Only the direction of Look matters.
        /// </summary>
        public static BeamShot ShotTwo(double t, BeamVec ground, BeamVec side, double blastRadius,
                                       double groundAtCamera, double extraLift, double domeScale = 1) {
            double radius = blastRadius > 1 && !double.IsInfinity(blastRadius) ? blastRadius : 200;
            BeamVec at = TwoAt(t, ground, side, radius, groundAtCamera, extraLift, domeScale);
            BeamVec top = ground + BeamVec.Up * (DomeRadius(GroundUntil - StrikeSeconds, radius) * Scale(domeScale));
            BeamVec toGround = (ground - at).Unit(BeamVec.Down);
            BeamVec view = (toGround + (top - at).Unit(BeamVec.Up)).Unit(BeamVec.Down);
            BeamVec up = (BeamVec.Up - view * BeamVec.Dot(BeamVec.Up, view)).Unit(BeamVec.Up);
            return new BeamShot { At = at, Look = at + view * 60, Up = up, FieldOfView = TwoFieldOfView };
        }

        /// <summary>
        /// The camera pushes in from far to near between WideUntil and GroundUntil, TwoLift above
        /// the ground or WaterLevel.
        /// </summary>
        public static BeamVec TwoAt(double t, BeamVec ground, BeamVec side, double blastRadius,
                                    double groundAtCamera, double extraLift, double domeScale = 1) {
            double radius = blastRadius > 1 && !double.IsInfinity(blastRadius) ? blastRadius : 200;
            BeamVec level = new BeamVec(side.X, 0, side.Z).Unit(new BeamVec(1, 0, 0));
            double k = Smooth(Clamp01((t - WideUntil) / (GroundUntil - WideUntil)));
            BeamVec spot = ground + level * TwoDistance(k, radius, domeScale);
            double floor = double.IsNaN(groundAtCamera) || double.IsInfinity(groundAtCamera) ? ground.Y : groundAtCamera;
            double lift = System.Math.Max(0, double.IsNaN(extraLift) || double.IsInfinity(extraLift) ? 0 : extraLift);
            return new BeamVec(spot.X, System.Math.Max(floor, WaterLevel) + TwoLift + lift, spot.Z);
        }

        /// <summary>
        /// The push-in ends TwoPerDome beyond the dome's edge as it stands when shot 4 ends, never
        /// nearer than TwoDistanceTo. It starts 0.1 of the blast further out. With the default 8 s
        /// beam the dome is about 0.76 of the blast then, and 0.76 × 1.28 ≈ 0.97, so near is 0.98
        /// and far 1.08.
        /// </summary>
        public static double TwoDistance(double k, double blastRadius, double domeScale = 1) {
            double radius = blastRadius > 1 && !double.IsInfinity(blastRadius) ? blastRadius : 200;
            double near = System.Math.Max(TwoDistanceTo,
                                          DomeRadius(GroundUntil - StrikeSeconds, 1) * Scale(domeScale) * TwoPerDome);
            double far = near + (TwoDistanceFrom - TwoDistanceTo);
            return radius * Lerp(far, near, Clamp01(k));
        }

        /// <summary>
        /// With no inserts the span is zero and the camera sits centred. The floor is applied only
        /// when the ground height is known.
        /// </summary>
        public static BeamShot ShotFront(double t, BeamVec mouth, BeamVec ground, BeamVec side, BeamVec ahead,
                                         double groundAtCamera) {
            BeamVec down, aside, forward;
            Frame((ground - mouth).Unit(BeamVec.Down), side, ahead, out down, out aside, out forward);
            double span = FrontUntil - GroundUntil;
            double k = span > 1e-6 ? Clamp01((t - GroundUntil) / span) : 0.5;
            BeamVec at = mouth + forward * FrontAhead + down * FrontBelow + aside * Lerp(-FrontDrift, FrontDrift, k);
            if (!double.IsNaN(groundAtCamera) && !double.IsInfinity(groundAtCamera)) {
                double floor = System.Math.Max(groundAtCamera, WaterLevel) + FrontClear;
                if (at.Y < floor) at = new BeamVec(at.X, floor, at.Z);
            }
            BeamVec look = mouth + down * FrontLookDown + forward * FrontLookAhead;
            BeamVec view = (look - at).Unit(-forward);
            BeamVec up = (-down - view * BeamVec.Dot(-down, view)).Unit(BeamVec.Up);
            return new BeamShot { At = at, Look = look, Up = up, FieldOfView = FrontFieldOfView };
        }

        /// <summary>
        /// The camera stands back past the mouth along the beam's line. It is at least DownAbove
        /// away, or far enough that above plus length is twice the scaled blast. Example: blast 200
        /// and beam 250 give above = max(80, 150) = 150. It rises DownRise more over the shot. With
        /// no inserts the shot has no length and k is 0.5.
        /// </summary>
        public static BeamShot ShotDown(double t, BeamVec mouth, BeamVec ground, BeamVec side, BeamVec ahead,
                                        double blastRadius, double domeScale = 1) {
            double radius = blastRadius > 1 && !double.IsInfinity(blastRadius) ? blastRadius : 200;
            BeamVec down, aside, forward;
            Frame((ground - mouth).Unit(BeamVec.Down), side, ahead, out down, out aside, out forward);
            double length = (ground - mouth).Length;
            if (double.IsNaN(length) || double.IsInfinity(length)) length = 400;
            double above = System.Math.Max(DownAbove, 2 * radius * Scale(domeScale) - length);
            double span = DownUntil - FrontUntil;
            double k = span > 1e-6 ? Clamp01((t - FrontUntil) / span) : 0.5;
            BeamVec at = mouth - down * (above + DownRise * k) + aside * DownSide + forward * DownAhead;
            BeamVec view = (ground - at).Unit(down);
            // Forward is the top of the frame, since the camera looks along the beam.
            BeamVec up = (forward - view * BeamVec.Dot(forward, view)).Unit(forward);
            return new BeamShot { At = at, Look = ground, Up = up, FieldOfView = DownFieldOfView };
        }

        /// <summary>
        /// Side is negated, so this shot looks from the side opposite the calm, wide and after
        /// shots. Example: blast 200 and beam 250 give max(300, 380, 350) = 380 m, pulling out to
        /// 475 m.
        /// </summary>
        public static BeamVec FinaleAt(double t, BeamVec mouth, BeamVec ground, BeamVec side, double blastRadius,
                                       double groundAtCamera) {
            double radius = blastRadius > 1 && !double.IsInfinity(blastRadius) ? blastRadius : 200;
            BeamVec level = new BeamVec(-side.X, 0, -side.Z).Unit(new BeamVec(-1, 0, 0));
            double length = (mouth - ground).Length;
            if (double.IsNaN(length) || double.IsInfinity(length)) length = 400;
            double k = Smooth(Clamp01((t - DownUntil) / FinaleSeconds));
            BeamVec middle = (mouth + ground) * 0.5;
            double away = System.Math.Max(System.Math.Max(WideLeast, FinaleClearOfDome * radius), FinaleAway * length)
                          * Lerp(1, FinalePull, k);
            BeamVec spot = middle + level * away;
            double floor = double.IsNaN(groundAtCamera) || double.IsInfinity(groundAtCamera) ? ground.Y : groundAtCamera;
            return new BeamVec(spot.X, System.Math.Max(middle.Y, System.Math.Max(floor, WaterLevel) + WideClear), spot.Z);
        }

        public static BeamShot ShotFinale(double t, BeamVec mouth, BeamVec ground, BeamVec side, double blastRadius,
                                          double groundAtCamera) {
            BeamVec at = FinaleAt(t, mouth, ground, side, blastRadius, groundAtCamera);
            BeamVec look = (mouth + ground) * 0.5;
            BeamVec view = (look - at).Unit(BeamVec.Down);
            BeamVec up = (BeamVec.Up - view * BeamVec.Dot(BeamVec.Up, view)).Unit(BeamVec.Up);
            return new BeamShot { At = at, Look = look, Up = up, FieldOfView = WideFieldOfView };
        }

        /// <summary>How far the eye must be lifted so that the line from it to the target
        /// clears every ground height sampled evenly along the way.</summary>
        public static double ClearLift(double[] groundAlong, double eyeHeight, double targetHeight, double clearance) {
            // The samples are taken to lie at shares 1/(n+1) to n/(n+1) of the way, with the ends
            // excluded. Raising the eye by L raises the line at share s by L × (1 − s), so each
            // shortfall is divided by that. Example: one sample at share 0.5, eye 10, target 30,
            // ground 25, clearance 3. The line is at 20 and falls 8 short, so the lift is 16.
            // Non-finite samples are skipped, and no samples gives NaN.
            if (groundAlong == null || groundAlong.Length == 0) return double.NaN;
            int count = groundAlong.Length;
            double lift = 0;
            for (int i = 0; i < count; i++) {
                double height = groundAlong[i];
                if (double.IsNaN(height) || double.IsInfinity(height)) continue;
                double share = (i + 1.0) / (count + 1.0);
                double line = eyeHeight + (targetHeight - eyeHeight) * share;
                double short_ = height + clearance - line;
                if (short_ > 0) lift = System.Math.Max(lift, short_ / (1 - share));
            }
            return lift;
        }

        /// <summary>Turns a level direction by "degrees" about the vertical.</summary>
        public static BeamVec TurnLevel(BeamVec level, double degrees) {
            // Y is kept. Turning (1, 0, 0) by 90° gives (0, 0, −1).
            double radians = degrees * System.Math.PI / 180;
            double c = System.Math.Cos(radians);
            double s = System.Math.Sin(radians);
            return new BeamVec(level.X * c + level.Z * s, level.Y, -level.X * s + level.Z * c);
        }

        /// <summary>How tall the bars across the screen are: a fifth per edge at most, each
        /// rising at the cinematic's start and folding away at its end.</summary>
        public static double BarHeight(double t, double screenWidth, double screenHeight) {
            // The bars letterbox the picture to BarsAspect, capped at MostBarShare of the height
            // per edge. They are zero when the screen is already that wide. Example: 1920×1080
            // leaves an 803 px band, so each bar is about 138 px, under the 216 px cap. They ease
            // in over BarsSeconds from t = 0 and out over the last BarsSeconds.
            if (!(screenWidth >= 1) || !(screenHeight >= 1) || ShotAt(t) == 0) {
                return 0;
            }
            double gap = screenWidth / BarsAspect;
            double most = System.Math.Min(MostBarShare * screenHeight,
                                          System.Math.Max(0, 0.5 * (screenHeight - gap)));
            double across = System.Math.Min(Smooth(t / BarsSeconds),
                                            Smooth((CinematicSeconds - t) / BarsSeconds));
            return most * across;
        }

        /// <summary>How loud the sound is: dipped briefly at each cut.</summary>
        public static double Hearing(double t) {
            // t = 0 counts as a cut, so the sound also dips as the cinematic begins. Cuts that
            // coincide, as when there are no inserts, give a single dip. At a cut the level is
            // 0.35, and it is back to 1 at CutDipSeconds from it.
            double nearest = System.Math.Abs(t);
            nearest = System.Math.Min(nearest, System.Math.Min(System.Math.Abs(t - CalmUntil),
                              System.Math.Min(System.Math.Abs(t - MouthUntil), System.Math.Abs(t - WideUntil))));
            nearest = System.Math.Min(nearest, System.Math.Min(System.Math.Abs(t - GroundUntil),
                              System.Math.Min(System.Math.Abs(t - FrontUntil), System.Math.Abs(t - DownUntil))));
            nearest = System.Math.Min(nearest, System.Math.Abs(t - FinaleUntil));
            return nearest >= CutDipSeconds ? 1 : 0.35 + 0.65 * Smooth(nearest / CutDipSeconds);
        }

        /// <summary>A right-handed frame for a shot looking along "beam": the beam, the side
        /// and the camera's ahead.</summary>
        private static void Frame(BeamVec beam, BeamVec side, BeamVec ahead,
                                  out BeamVec b, out BeamVec s, out BeamVec a) {
            // The helper axis is world X unless the beam lies nearly along X. Then Z is used, so
            // the cross product does not vanish. A non-finite side falls back to that axis squared
            // to the beam. The last axis is flipped to agree with ahead.
            b = beam.Unit(BeamVec.Down);
            BeamVec axis = System.Math.Abs(b.X) < 0.9
                ? new BeamVec(1, 0, 0)
                : new BeamVec(0, 0, 1);
            BeamVec across = (axis - b * BeamVec.Dot(axis, b)).Unit(new BeamVec(0, 0, 1));
            s = side.Finite ? (side - b * BeamVec.Dot(side, b)).Unit(across) : across;
            BeamVec forward = BeamVec.Cross(b, s).Unit(new BeamVec(0, 0, 1));
            a = BeamVec.Dot(forward, ahead) >= 0 ? forward : -forward;
        }

        private static double Lerp(double a, double b, double k) {
            return a + (b - a) * k;
        }

        /// <summary>
        /// The scale only shrinks: NaN and anything above 1 give 1, and negatives give 0.
        /// </summary>
        private static double Scale(double domeScale) {
            return double.IsNaN(domeScale) || domeScale > 1
                ? 1
                : domeScale < 0 ? 0 : domeScale;
        }

        /// <summary>
        /// NaN passes through unchanged.
        /// </summary>
        private static double Clamp01(double x) {
            return x <= 0 ? 0 : x >= 1 ? 1 : x;
        }

        private static double Smooth(double x) {
            // Also maps NaN to zero.
            double k = double.IsNaN(x) || x <= 0 ? 0 : x >= 1 ? 1 : x;
            // The curve is 3k² − 2k³: 0.25 maps to about 0.16, and 0.5 to 0.5.
            return k * k * (3 - 2 * k);
        }
    }
}
