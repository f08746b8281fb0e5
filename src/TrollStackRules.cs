using System;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The troll stack's formation and timing, before any of it is drawn or spawned. Pure
    /// arithmetic, in the shape of the other rule classes here, kept apart from Unity.
    /// </summary>
    public static class TrollStackRules
    {
        /// <summary>Trolls in a stack, including the one on top.</summary>
        public const int Count = 4;

        /// <summary>Those of them below the top one, which are the ones that break away.</summary>
        public const int Below = Count - 1;

        /// <summary>A troll's length that <see cref="Metre"/> measures against.</summary>
        public const float TrollReal = 10.49f;

        /// <summary>Metres the three ride out, horizontally, from the one uprighted on top.</summary>
        public const float BelowOut = 1.70f;

        /// <summary>Metres the top troll stands above the three, for a troll of
        /// <see cref="TrollReal"/> length.</summary>
        public const float TopStands = 5.30f;

        /// <summary>How much bigger the stack's trolls are grown than ordinary ones.</summary>
        public const float SizeFactor = 1.55f;

        /// <summary>How much the stack's trolls' timing is stretched against ordinary ones.</summary>
        public const float TimeFactor = 1.24499f;

        /// <summary>Share of the setting the softness is taken at.</summary>
        public const float LiftOffShare = 0.6f;

        /// <summary>Least softness handed to the calls on them, whatever the setting.</summary>
        public const float LeastSoftness = 0.12f;

        /// <summary>How far the blast spreads its stack: this many times its own radius.</summary>
        public const float SpreadPerRadius = 1.25f;

        /// <summary>Trail time by default, in seconds.</summary>
        public const float DefaultTrailSeconds = 60f;

        /// <summary>Least trail time, in seconds.</summary>
        public const float MinTrailSeconds = 10f;

        /// <summary>Most trail time, in seconds.</summary>
        public const float MaxTrailSeconds = 180f;

        /// <summary>Seconds each of the three runs along behind the one before it.</summary>
        public const float RippleSeconds = 0.2f;

        /// <summary>How sharply the ones breaking away turn, in degrees a second.</summary>
        public const float BreakAwayTurnRate = 150f;

        /// <summary>Headings of the three below the top one, in degrees.</summary>
        static readonly float[] Facing = { 30f, 150f, 270f };

        /// <summary>The factor the stack's trolls are grown by, for an ordinary one's.</summary>
        public static float Wider(float ordinary) => ordinary * SizeFactor;

        /// <summary>The stack's trolls' timing, for an ordinary one's.</summary>
        public static float Slower(float ordinary) => ordinary * TimeFactor;

        /// <summary>One metre at a troll of this length: its length over
        /// <see cref="TrollReal"/>, or one when it is not a usable length.</summary>
        public static float Metre(float trollLength)
        {
            // A troll 20.98 long measures 2.
            if (!float.IsNaN(trollLength) && !float.IsInfinity(trollLength) && trollLength > 0f)
                return trollLength / TrollReal;
            return 1f;
        }

        /// <summary>How tall the stack stands: the troll's length and the top one's lift above
        /// it, in its <see cref="Metre"/>s.</summary>
        public static float StackLength(float trollLength) => trollLength + TopStands * Metre(trollLength);

        /// <summary>What the call on each troll is softened to: the setting, or 0.35 when it is
        /// not a number, taken at <see cref="LiftOffShare"/> and never under
        /// <see cref="LeastSoftness"/>.</summary>
        public static float Softness(float setting)
        {
            float given = float.IsNaN(setting) || float.IsInfinity(setting)
                ? 0.35f : setting;
            // The default 0.35 gives 0.21, while a setting of 0.1 gives 0.06 and is raised to
            // 0.12.
            given *= LiftOffShare;
            return given < LeastSoftness ? LeastSoftness : given;
        }

        /// <summary>Where the one in slot <paramref name="k"/> stands and how it is turned (zero
        /// is the one uprighted on top, which neither moves nor turns), at the given metre so that
        /// a bigger one is spread just as far as a smaller one is.</summary>
        public static void Formation(int k, float metre,
            out float x, out float y, out float z, out float turnDegrees)
        {
            // An unusable metre counts as 1.
            float m = float.IsNaN(metre) || float.IsInfinity(metre) || !(metre > 0f) ? 1f : metre;
            if (k <= 0 || k > Below)
            {
                // Slot 0, and any slot outside 1 to 3, sits on top, TopStands metres up along z.
                // Here z is the stack's height and x, y the plane the three ride in.
                x = 0f; y = 0f; z = TopStands * m; turnDegrees = 0f;
                return;
            }

            // The three lie 120 degrees apart on a circle of BelowOut metres. At metre 1, slot 1
            // is at (1.47, 0.85) and slot 3 at (0, -1.7).
            double a = Facing[k - 1] * Math.PI / 180.0;
            x = (float)(BelowOut * m * Math.Cos(a));
            y = (float)(BelowOut * m * Math.Sin(a));
            z = 0f;

            // Turned a quarter turn past its angle, so each faces along the circle.
            turnDegrees = Facing[k - 1] + 90f;
        }

        /// <summary>Ground to aim at for slot <paramref name="k"/>: <paramref name="spread"/>
        /// metres out from <paramref name="aimX"/>, <paramref name="aimZ"/> at its
        /// <c>Facing[k-1]</c> angle, measured from the right of the heading towards its back.
        /// Any other slot aims at the point itself, and a heading of nothing is taken as the
        /// z direction.</summary>
        public static void Spot(int k, double aimX, double aimZ, double headX, double headZ,
            double spread, out double x, out double z)
        {
            x = aimX;
            z = aimZ;
            if (k <= 0 || k > Below || double.IsNaN(spread) || double.IsInfinity(spread) || !(spread > 0d))
                return;

            double d = Math.Sqrt(headX * headX + headZ * headZ);
            if (double.IsNaN(d) || !(d > 1e-9))
            {
                headX = 0d;
                headZ = 1d;
            }
            else
            {
                headX /= d;
                headZ /= d;
            }
            double rightX = headZ, rightZ = -headX;
            double backX = -headX, backZ = -headZ;
            double a = Facing[k - 1] * Math.PI / 180.0;
            double c = Math.Cos(a), s = Math.Sin(a);
            // With heading +z and spread 10, slot 1 lands at (8.66, -5) from the aim, slot 2 at
            // (-8.66, -5) and slot 3 at (0, 10), ahead of it.
            x = aimX + spread * (c * rightX + s * backX);
            z = aimZ + spread * (c * rightZ + s * backZ);
        }

        /// <summary>The trail time for a setting: held to its range, and the default instead of
        /// a number that is not one.</summary>
        public static float TrailSeconds(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting))
                return DefaultTrailSeconds;
            float held = setting < MinTrailSeconds ? MinTrailSeconds : setting;
            return held > MaxTrailSeconds ? MaxTrailSeconds : held;
        }

        /// <summary>How far apart around a blast its stack of the three is spread.</summary>
        public static float Spread(float blastRadius)
        {
            if (!float.IsNaN(blastRadius) && !float.IsInfinity(blastRadius) && blastRadius > 0f)
                return SpreadPerRadius * blastRadius;
            return 0f;
        }

        /// <summary>When slot <paramref name="k"/> of the three strikes the ground: after
        /// <paramref name="impact"/> by <see cref="RippleSeconds"/> for each slot further
        /// along, and at <paramref name="impact"/> itself for any other slot.</summary>
        public static double ChildImpact(int k, double impact)
        {
            // Slots 1 to 3 strike 0.2, 0.4 and 0.6 s after impact.
            return k > 0 && k <= Below ? impact + RippleSeconds * k : impact;
        }

        /// <summary>Seconds past the big one's own impact that slot <paramref name="k"/>
        /// strikes; zero for any other <c>k</c>.</summary>
        public static float ExtraSeconds(int k)
        {
            return k > 0 && k <= Below ? RippleSeconds * k : 0f;
        }

        /// <summary>The main clock's reading at <paramref name="t"/>: unchanged up to
        /// <paramref name="split"/>, then stretched so that <paramref name="childImpact"/> reads
        /// as <paramref name="impact"/>.</summary>
        public static double MainTime(double t, double split, double impact,
            double childImpact)
        {
            if (!(t > split) || !(childImpact > split) || !(impact > split))
                return t;
            // Linear from split, so the reading is continuous there. With split 1, impact 3 and
            // childImpact 3.6, the clock runs at 2/2.6, about 0.77, and reads 3 at 3.6. If any of
            // the three is not past split, or is NaN, t is returned unchanged.
            return split + (t - split) * (impact - split) / (childImpact - split);
        }

        /// <summary>The rate <see cref="MainTime"/> runs at past <paramref name="split"/>; one
        /// when the numbers give none.</summary>
        public static double MainTimeRate(double split, double impact, double childImpact)
        {
            // The slope of MainTime past split, 0.77 in the example there.
            return !(childImpact > split) || !(impact > split)
                ? 1d : (impact - split) / (childImpact - split);
        }

        /// <summary>The share of the charge done at <paramref name="u"/> of it, easing out from
        /// nought to one: nought before it has started, one once it is over.</summary>
        public static double Share(double u)
        {
            if (double.IsNaN(u) || !(u > 0d)) return 0d;
            if (u >= 1d) return 1d;
            double half = 1d - u;
            // Ease-out 1 - (1 - u)²: halfway through, three quarters is done.
            return 1d - half * half;
        }

        /// <summary><see cref="Share"/>'s rate of change in <paramref name="u"/>: nought outside
        /// the charge.</summary>
        public static double ShareRate(double u)
        {
            // The slope 2(1 - u): 2 at the start and 1 halfway, falling towards 0. NaN gives 0.
            return double.IsNaN(u) || u < 0d || u >= 1d ? 0d : 2d * (1d - u);
        }
    }
}
