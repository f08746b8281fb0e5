/*
 * Builds bomb craters on a zoned height-and-paint terrain. Make or MakeTerraces turn a blast into
 * a CraterShape; Delta and Paint then evaluate that shape at single integer world vertices.
 * PlanCell combines those values with keep areas and water depth into a plan's grid, and
 * ApplyHeights later writes the grid into one zone's level, smooth and modified arrays. All
 * randomness comes from integer hashing of a seed (SeedFor, Lattice, Stir, Finish), so the same
 * blast yields the same crater on every evaluation. Height results stay between MaxLevel above and
 * the static DigLimit below the original ground, a setting read by Make, MakeTerraces,
 * CurrentOffset and NewLevel.
 */
using System;
using System.Collections.Generic;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Crater geometry and paint. The terrain is laid out in 64m zones of
    /// 65 x 65 vertices, so neighbouring zones share their border vertices.
    /// </summary>
    public static class CraterProfile
    {
        /// <summary>
        /// Highest offset a vertex may reach above its original ground; it is also the default dig
        /// floor and the lowest value DigLimit can hold.
        /// </summary>
        public const float MaxLevel = 8f;
        /// <summary>Player-set floor limit, metres below original ground.</summary>
        public static float DigLimit
        {
            get { return s_digLimit; }
            // Non-finite input resets the limit to MaxLevel, and anything else is clamped into
            // MaxLevel..DeepLevel: setting 100 stores 60, and setting 3 stores 8.
            set { s_digLimit = IsNumber(value) ? (float)Clamp(value, MaxLevel, DeepLevel) : MaxLevel; }
        }
        /// <summary>
        /// Deepest dig floor the DigLimit setter accepts.
        /// </summary>
        public const float DeepLevel = 60f;
        /// <summary>
        /// Cap in metres on floor-noise relief; FloorShare turns it into a share of Depth.
        /// </summary>
        public const double MaxFloorRelief = 1.6;
        /// <summary>
        /// Absolute cap on a bowl crater's rim height, applied after the lip and depth shares in
        /// Make.
        /// </summary>
        public const double MaxRim = 6.0;

        public const int ZoneSize = 64;
        /// <summary>
        /// A zone's local vertex 32 sits on world coordinate zone * 64, so this offset centres
        /// zones on multiples of ZoneSize.
        /// </summary>
        public const int HalfZone = ZoneSize / 2;
        /// <summary>
        /// 64 spans need 65 vertices per row, and a zone's last row and column coincide with the
        /// first row and column of the next zone.
        /// </summary>
        public const int Pitch = ZoneSize + 1;
        /// <summary>
        /// 4225 entries: the length that RequireArrays and ResetDisc demand of every zone array.
        /// </summary>
        public const int VertexCount = Pitch * Pitch;
        /// <summary>
        /// Rim returned by WantedRim when the blast radius is unusable or the computed rim is not
        /// larger.
        /// </summary>
        public const float DefaultRimHeight = 1.2f;
        public const float DefaultRadiusFactor = 0.4f;
        /// <summary>
        /// Bounds into which Make and WantedRim clamp the radius factor.
        /// </summary>
        public const double MinRadiusFactor = 0.05, MaxRadiusFactor = 1.0;
        /// <summary>
        /// Blast radii are capped at 1000 m; a centre beyond ±1e6 on either axis yields an empty
        /// shape.
        /// </summary>
        public const double MaxBlastRadius = 1000.0, MaxCoordinate = 1000000.0;
        /// <summary>
        /// Upper bound on the disc Zones will search and on the paint part of Reach.
        /// </summary>
        public const double MaxDiscRadius = 512.0;
        /// <summary>
        /// OutlineNoise stretches the measured distance by up to 8% depending on direction;
        /// FloorNoise is the largest share of depth that floor noise may remove.
        /// </summary>
        public const double OutlineNoise = 0.08, FloorNoise = 0.12;
        /// <summary>
        /// A bowl crater's outer radius as a multiple of its lip radius.
        /// </summary>
        public const double OuterFactor = 1.35;
        /// <summary>
        /// RimShareOfLip, RimShareOfDepth and RimShareWide cap the rim in Make, RimPerLip sizes the
        /// rim in WantedRim, and MoundNoise scales MoundShare.
        /// </summary>
        public const double RimShareOfLip = 0.0875, RimShareOfDepth = 0.25, RimShareWide = 0.125, RimPerLip = 0.075, MoundNoise = 0.20;
        /// <summary>
        /// Height changes with a smaller magnitude are dropped to zero by Delta and Masked.
        /// </summary>
        public const double MinChange = 0.002;
        /// <summary>
        /// Bowl dirt reaches this many lip radii.
        /// </summary>
        public const double DirtEdgeFactor = 1.6;
        /// <summary>
        /// The bowl burnt ring spans 1.125 to 2.125 lip radii, BurntGreen is the green level that
        /// burning pulls toward, and PaintCutoff (1/256) drops fainter dirt and burn.
        /// </summary>
        public const double BurntInnerFactor = 1.125, BurntOuterFactor = 2.125, BurntGreen = 0.85, PaintCutoff = 0.5 / 128.0;
        /// <summary>
        /// Metres over which a location keep's mask rises from 0 at its radius to 1; the same value
        /// is handed to ShelterRules for wedges.
        /// </summary>
        public const double LocationFade = 6.0;
        /// <summary>
        /// Default and bounds in metres for how far below water level a crater may still dig;
        /// UnderWater applies them.
        /// </summary>
        public const float DefaultUnderWater = 10f;
        public const float MinUnderWater = 0f;
        public const float MaxUnderWater = 60f;
        /// <summary>
        /// Metres past the allowed underwater depth over which WaterMask fades from 1 to 0.
        /// </summary>
        public const double WaterFade = 1.0;

        /// <summary>
        /// Noise-space radii of the two circles that Outline01 samples; the larger circle crosses
        /// more lattice cells, so it varies faster around the crater.
        /// </summary>
        private const double OutlineRingA = 0.8, OutlineRingB = 1.9;
        /// <summary>
        /// Lattice cell sizes in metres for the coarse and fine layers of the floor, dirt, burnt
        /// and mound noise.
        /// </summary>
        private const double FloorCellA = 7.0, FloorCellB = 3.0;
        private const double DirtCell = 5.0, BurntCellA = 9.0, BurntCellB = 4.0;
        private const double MoundCellA = 19.0, MoundCellB = 8.0;
        /// <summary>
        /// Mound01 maps a noise level of 0.50 or less to no mound and 0.80 or more to a full mound.
        /// </summary>
        private const double MoundFrom = 0.50, MoundFull = 0.80;
        /// <summary>
        /// Each salt is XORed into the crater seed, so every noise layer reads a different lattice.
        /// </summary>
        private const int SaltOutlineA = 524114809, SaltOutlineB = 776759832;
        private const int SaltFloorA = 995720479, SaltFloorB = 1248758829;
        private const int SaltDirt = 1568643899;
        private const int SaltBurntA = 1821289801, SaltBurntB = 2073935447;
        private const int SaltMoundA = 169552957, SaltMoundB = 422065990;
        /// <summary>
        /// A floor radius at or below this counts as no flat floor, which turns mounds off.
        /// </summary>
        private const double NoFloor = 1e-3;

        // ---- Terraced craters: geometry ----------------------------------
        public const double TerraceScaleRadius = 200.0;
        public const double TerracePitRadius = 14.0;
        public const double TerracePitDepth = 46.0;
        public const double TerraceDrop = 26.0;
        public const double TerraceDropVary = 0.20, TerraceDropNoise = 1.0;
        public const double TerraceRingWidth = 9.0, TerraceRingGrow = 110.0;
        public const double TerraceLeastRingWidth = 5.0, TerraceLeastGrow = 60.0;
        public const double TerraceAspect = 2.4, TerraceRadialWeight = 2.2;
        public const double TerraceTilt = 9.0, TerraceInnerDown = 0.7;
        public const double TerraceCrack = 1.5;
        public const double TerraceLiftChance = 0.10, TerraceLiftLow = 1.5, TerraceLiftHigh = 6.0;
        /// <summary>
        /// TerraceEdgeMargin is subtracted from the blast radius to give a terraced crater's reach.
        /// </summary>
        public const double TerraceEdgeMargin = 9.0, TerraceFade = 20.0;
        /// <summary>
        /// Terraced dirt reaches this many lip radii.
        /// </summary>
        public const double TerraceDirtEdge = 1.6;
        // Burnt ground reaches only this share of the crest radius.
        public const double TerraceBurntOuter = 0.55;
        /// <summary>
        /// Smallest reach in metres for which a terraced crater is built.
        /// </summary>
        public const double TerraceLeastField = 20.0;

        internal const int SaltRing = 726495105, SaltSeedRadius = 1012822162;
        internal const int SaltSeedAngle = 1299153315, SaltPlate = 1584435892;

        /// <summary>
        /// Deterministic seed from a blast's centre and radius, in centimetres.
        /// </summary>
        public static int SeedFor(float centerX, float centerZ, float blastRadius)
        {
            // Values are hashed in whole centimetres, so inputs that round to the same centimetre
            // give the same seed.
            long x = Centimetres(centerX);
            long z = Centimetres(centerZ);
            long radius = Centimetres(blastRadius);
            // Each 64-bit centimetre value is stirred in twice: first its low word, then its high
            // word, using the shift by HalfZone (32).
            uint hash = 0x9E3779B9u;
            hash = Stir(hash, (uint)x);
            hash = Stir(hash, (uint)(x >> HalfZone));
            hash = Stir(hash, (uint)z);
            hash = Stir(hash, (uint)(z >> HalfZone));
            hash = Stir(hash, (uint)radius);
            // The cast keeps all 32 bits of the finished hash, so seeds may be negative.
            return (int)Finish(hash);
        }

        /// <summary>
        /// Suggested rim height: RimPerLip times the lip radius (factor times blast radius, with
        /// the blast capped at 1000 m), never below DefaultRimHeight. Example: radius 100 with
        /// factor 0.4 gives 0.075 × 40 = 3.0 m. Radius 30 gives 0.9 m, so 1.2 is returned.
        /// </summary>
        public static float WantedRim(float blastRadius, float radiusFactor)
        {
            if (!IsNumber(blastRadius) || blastRadius <= 0f) return DefaultRimHeight;
            double factor = IsNumber(radiusFactor)
                ? Clamp(radiusFactor, MinRadiusFactor, MaxRadiusFactor)
                : DefaultRadiusFactor;
            double rim = RimPerLip * factor * Math.Min((double)blastRadius, MaxBlastRadius);
            return rim > DefaultRimHeight + 1e-4 ? (float)rim : DefaultRimHeight;
        }

        public static CraterShape Make(
            float centerX, float centerZ, float blastRadius,
            float radiusFactor, float depth, float rimHeight, int seed)
        {
            // Unusable input returns the default shape, which every consumer here treats as empty
            // through IsEmpty.
            if (!IsNumber(centerX) || !IsNumber(centerZ)
                || !IsNumber(blastRadius) || blastRadius <= 0f
                || Math.Abs(centerX) > MaxCoordinate || Math.Abs(centerZ) > MaxCoordinate)
                return default(CraterShape);

            double bombRadius = Math.Min((double)blastRadius, MaxBlastRadius);
            // The lip radius is the clamped factor times the capped blast radius; for example,
            // blast 50 with factor 0.4 gives 20 m.
            double rimOuter = (IsNumber(radiusFactor)
                ? Clamp(radiusFactor, MinRadiusFactor, MaxRadiusFactor)
                : DefaultRadiusFactor) * bombRadius;

            // Depth is capped by DigLimit and then by half the lip radius, so the bowl walls are
            // never steeper than that ratio allows; zero depth means no crater.
            double deep = IsNumber(depth) && depth > 0f ? Math.Min(depth, DigLimit) : 0.0;
            deep = Math.Min(deep, 0.5 * rimOuter);
            if (deep <= 0.0) return default(CraterShape);

            // The flat floor gets whatever remains after 2·deep of wall. Example: lip 20 and depth
            // 8 give a floor of 4; lip 12 and depth 6 give 0.
            double room = Math.Max(0.0, rimOuter - 2.0 * deep);
            double rim = IsNumber(rimHeight) && rimHeight > 0f ? rimHeight : 0.0;
            // The rim is capped at 8.75% of the lip radius and at RimShareFor of the depth. With
            // lip 20, depth 8 and floor 4: min(1.75, 0.25 × 8 = 2.0) = 1.75 m.
            rim = Math.Min(rim, Math.Min(RimShareOfLip * rimOuter, RimShareFor(deep, room) * deep));
            rim = Math.Min(rim, MaxRim);

            // The crest sits 2·rim beyond the lip, which is where Radial's rim parabola peaks, and
            // the outer radius is 1.35 lip radii.
            return new CraterShape(
                centerX, centerZ, bombRadius, rimOuter, deep, room, rim,
                rimOuter + 2.0 * rim, OuterFactor * rimOuter, seed);
        }

        private static double RimShareFor(double deep, double floor)
        {
            // The depth share is 0.25 while the floor is no wider than 2·deep and grows linearly
            // to 0.375 once the floor reaches 4·deep.
            return RimShareOfDepth
                + RimShareWide * Clamp((floor - 2.0 * deep) / (2.0 * deep), 0.0, 1.0);
        }

        /// <summary>
        /// A terraced crater reaching 9m short of the blast radius (at most
        /// 511m), or an empty shape when that reach is under 20m.
        /// </summary>
        public static CraterShape MakeTerraces(
            float centerX, float centerZ, float blastRadius, float depth, int seed)
        {
            if (!IsNumber(centerX) || !IsNumber(centerZ)
                || !IsNumber(blastRadius) || blastRadius <= 0f
                || Math.Abs(centerX) > MaxCoordinate || Math.Abs(centerZ) > MaxCoordinate)
                return default(CraterShape);

            // Reach is the capped blast radius minus 9 m, at most 511 m. A blast of 40 gives 31 m;
            // a blast of 25 gives 16, which is under TerraceLeastField and yields an empty shape.
            double bombRadius = Math.Min((double)blastRadius, MaxBlastRadius);
            double reach = Math.Min(bombRadius - TerraceEdgeMargin, 511.0);
            double deep = IsNumber(depth) && depth > 0f ? Math.Min(depth, DigLimit) : 0.0;
            if (!(deep > 0.0) || !(reach >= TerraceLeastField)) return default(CraterShape);

            // The field's pit radius, pit depth, 0 and MostLift fill the constructor slots that
            // Make fills with lip radius, depth, floor radius and rim height, and reach fills both
            // later radii. Delta hands all terraced height work to the field.
            TerraceField field = new TerraceField(centerX, centerZ, bombRadius, reach, deep, seed);
            return new CraterShape(
                centerX, centerZ, bombRadius, field.PitRadius, field.PitDepth,
                0.0, field.MostLift, reach, reach, seed, CraterKind.Terraces, field);
        }

        /// <summary>
        /// The terraced crater's outer reach, or 0 when the blast is too
        /// small for one.
        /// </summary>
        public static double TerracesReach(float blastRadius, float depth)
        {
            // Same reach rule as MakeTerraces without building a field; the depth only has to be
            // positive and is not capped here.
            if (!IsNumber(blastRadius) || blastRadius <= 0f || !IsNumber(depth) || depth <= 0f)
                return 0.0;
            double bombRadius = Math.Min((double)blastRadius, MaxBlastRadius);
            double reach = Math.Min(bombRadius - TerraceEdgeMargin, 511.0);
            return reach >= TerraceLeastField ? reach : 0.0;
        }

        public static double MoundShare(in CraterShape shape)
        {
            // Without a flat floor there is nothing for mounds to lift, so the share is 0.
            if (shape.IsEmpty || shape.FloorRadius <= NoFloor) return 0.0;
            // Mounds scale with the floor's share of the lip: floor 4 and lip 20 give 0.2 × 0.2 =
            // 0.04.
            return MoundNoise * (shape.FloorRadius / shape.LipRadius);
        }

        /// <summary>
        /// Height offset of a bowl crater at a noisy radius: flat floor, quadratic wall up to zero
        /// at the lip, parabolic rise to the crest, then a smooth fall to zero at OuterRadius.
        /// </summary>
        public static double Radial(in CraterShape shape, double outline)
        {
            if (shape.IsEmpty || double.IsNaN(outline)) return 0.0;
            if (outline <= shape.FloorRadius) return -shape.Depth;

            if (outline < shape.LipRadius)
            {
                // a runs from 0 at the floor edge to 1 at the lip, so the wall climbs from -Depth
                // to 0. Example: depth 8, floor 4, lip 20 and outline 12 give a = 0.5 and a height
                // of -6.
                double a = (outline - shape.FloorRadius)
                    / (shape.LipRadius - shape.FloorRadius);
                return -shape.Depth * (1.0 - a * a);
            }

            // Past the lip with no rim, or beyond the outer radius, the ground is untouched.
            if (outline >= shape.OuterRadius || shape.RimHeight <= 0.0) return 0.0;

            if (outline <= shape.CrestRadius)
            {
                double distance = outline - shape.LipRadius;
                // The rise d - d²/(4h) reaches h with zero slope at d = 2h, so it joins the
                // falloff smoothly when the crest lies 2·RimHeight past the lip.
                return distance - (distance * distance) / (4.0 * shape.RimHeight);
            }

            // Reaches zero at OuterRadius.
            double span = (outline - shape.CrestRadius)
                / (shape.OuterRadius - shape.CrestRadius);
            return shape.RimHeight * (1.0 - Smooth(span));
        }

        public static float Delta(in CraterShape shape, int worldX, int worldZ)
        {
            if (shape.IsEmpty) return 0f;

            // A terraced shape without a field gives no change.
            if (shape.Kind == CraterKind.Terraces)
                return shape.Terraces == null ? 0f : shape.Terraces.Delta(worldX, worldZ);

            double dx = worldX - shape.CenterX;
            double dz = worldZ - shape.CenterZ;
            double distance2 = dx * dx + dz * dz;
            // Testing the undistorted distance loses nothing, because the outline is never shorter
            // than the distance and Radial returns 0 beyond OuterRadius; the negated form also
            // rejects NaN.
            if (!(distance2 < shape.OuterRadius * shape.OuterRadius)) return 0f;
            double distance = Math.Sqrt(distance2);

            // The stretch factor ranges from 1 to 1.08 and depends only on direction, so the
            // crater is pulled in by up to 8% in some directions.
            double outline = distance
                * (1.0 + OutlineNoise * Outline01(shape.Seed, dx, dz, distance));
            double delta = Radial(in shape, outline);

            // Only dips get floor and mound noise. Both factors stay positive, since FloorShare is
            // at most 0.12 and MoundShare is below 0.2, so noise can make a dip shallower but
            // never turn it into a bump.
            if (delta < 0.0)
            {
                delta *= 1.0 - FloorShare(in shape) * Floor01(shape.Seed, worldX, worldZ);
                double share = MoundShare(in shape);
                if (share > 0.0)
                    delta *= 1.0 - share * Mound01(shape.Seed, worldX, worldZ);
            }

            return Math.Abs(delta) < MinChange ? 0f : (float)delta;
        }

        /// <summary>Floor noise share used by <see cref="Delta"/>.</summary>
        public static double FloorShare(in CraterShape shape)
        {
            // This caps the relief at MaxFloorRelief: depth 20 gives 20 × 0.12 = 2.4, which is too
            // much, so the share becomes 1.6 / 20 = 0.08.
            return shape.Depth * FloorNoise > MaxFloorRelief
                ? MaxFloorRelief / shape.Depth : FloorNoise;
        }

        public static float CurrentOffset(float level, float smooth)
        {
            // Level plus smooth is the effective offset. NaN parts count as 0 and huge ones are
            // clipped by Number.
            double sum = Number(level) + Number(smooth);
            // Ground already below MaxLevel may go down to DigLimit.
            double floor = Number(level) < -MaxLevel ? -DigLimit : -MaxLevel;
            return (float)Clamp(sum, floor, MaxLevel);
        }

        public static float NewLevel(float oldLevel, float oldSmooth, float delta)
        {
            // The delta is added to the clamped current offset and the result is clamped to
            // [-DigLimit, MaxLevel]. With DigLimit 8, a current -7 and delta -3 give -8.
            double target = CurrentOffset(oldLevel, oldSmooth) + Number(delta);
            return (float)Clamp(target, -DigLimit, MaxLevel);
        }

        /// <summary>
        /// Radius that paint reaches for each mode; modes other than Dirt and DirtAndBurnt paint
        /// nothing. With lip 20 a bowl paints dirt to 32 m and dirt with burn to 42.5 m.
        /// </summary>
        public static double PaintRadius(in CraterShape shape, CraterPaintMode mode)
        {
            if (shape.IsEmpty) return 0.0;
            if (shape.Kind == CraterKind.Terraces)
            {
                switch (mode)
                {
                    case CraterPaintMode.Dirt:
                        return TerraceDirtEdge * shape.LipRadius;
                    case CraterPaintMode.DirtAndBurnt:
                        // Terraced burn reaches 0.55 crest radii, but never less than the dirt
                        // radius.
                        return Math.Max(TerraceDirtEdge * shape.LipRadius,
                            TerraceBurntOuter * shape.CrestRadius);
                    default:
                        return 0.0;
                }
            }

            switch (mode)
            {
                case CraterPaintMode.Dirt:
                    return DirtEdgeFactor * shape.LipRadius;
                case CraterPaintMode.DirtAndBurnt:
                    return BurntOuterFactor * shape.LipRadius;
                default:
                    return 0.0;
            }
        }

        public static double Reach(in CraterShape shape, CraterPaintMode mode)
        {
            if (shape.IsEmpty) return 0.0;
            // Radius a caller must visit to cover both height and paint. Only the paint part is
            // capped at 512 m; the outer radius is taken as is.
            return Math.Max(shape.OuterRadius,
                Math.Min(PaintRadius(in shape, mode), MaxDiscRadius));
        }

        /// <summary>
        /// Dirt and burnt paint for one texel; the input alpha is left to the caller.
        /// </summary>
        public static CraterPaint Paint(
            in CraterShape shape, float r, float g, float b,
            int worldX, int worldZ, CraterPaintMode mode, bool isDeepNorth)
        {
            // Colour inputs are clamped to 0..1 with NaN read as 0, and the result starts as that
            // colour, unchanged.
            double red = Unit(r);
            double green = Unit(g);
            double blue = Unit(b);
            var result = new CraterPaint { R = (float)red, G = (float)green, B = (float)blue };

            if (shape.IsEmpty || (mode != CraterPaintMode.Dirt
                && mode != CraterPaintMode.DirtAndBurnt)) return result;

            double dx = worldX - shape.CenterX;
            double dz = worldZ - shape.CenterZ;
            double distance2 = dx * dx + dz * dz;
            double radius = PaintRadius(in shape, mode);
            // Squared distances avoid a square root for texels outside the paint radius.
            if (distance2 >= radius * radius) return result;

            double distance = Math.Sqrt(distance2);
            bool terraced = shape.Kind == CraterKind.Terraces;
            double dirt = terraced
                ? TerraceDirtStrength(in shape, distance, worldX, worldZ)
                : DirtStrength(in shape, distance, worldX, worldZ);
            // Burn is only drawn in DirtAndBurnt mode and never where the world reports deep
            // north; dirt is unaffected by that flag.
            double burnt = mode == CraterPaintMode.DirtAndBurnt && !isDeepNorth
                ? (terraced
                    ? TerraceBurntStrength(in shape, distance, worldX, worldZ)
                    : BurntStrength(in shape, distance, worldX, worldZ))
                : 0.0;

            // Strengths below 1/256 are dropped so faint noise does not flag texels as changed.
            if (dirt < PaintCutoff) dirt = 0.0;
            if (burnt < PaintCutoff) burnt = 0.0;
            if (dirt == 0.0 && burnt == 0.0) return result;

            // Blend takes the raw input floats and clamps them again, so out-of-range inputs give
            // the same result as the clamped copy.
            Blend(r, g, b, dirt, burnt,
                out result.R, out result.G, out result.B);
            result.Dirt = (float)dirt;
            result.Burnt = (float)burnt;
            result.Changed = true;
            return result;
        }

        public static void Blend(
            float r, float g, float b, double dirt, double burnt,
            out float red, out float green, out float blue)
        {
            double outRed = Unit(r);
            double outGreen = Unit(g);
            double outBlue = Unit(b);

            // Dirt pushes red toward 1 and scales green and blue down. Burn then lifts green
            // toward 0.85 if it is lower. Example: (0.3, 0.6, 0.2) with dirt 0.5 and burn 0.5
            // gives (0.65, 0.575, 0.1).
            outRed = outRed + (1.0 - outRed) * dirt;
            outGreen *= 1.0 - dirt;
            outBlue *= 1.0 - dirt;

            if (burnt > 0.0 && outGreen < BurntGreen)
                outGreen = outGreen + (BurntGreen - outGreen) * burnt;

            red = (float)Clamp(outRed, 0.0, 1.0);
            green = (float)Clamp(outGreen, 0.0, 1.0);
            blue = (float)Clamp(outBlue, 0.0, 1.0);
        }

        private static double DirtStrength(
            in CraterShape shape, double distance, int worldX, int worldZ)
        {
            // Dirt is full out to the outer radius, then fades over the span up to 1.6 lip radii;
            // for a bowl that span is 0.25 lip radii.
            if (distance <= shape.OuterRadius) return 1.0;

            double span = DirtEdgeFactor * shape.LipRadius - shape.OuterRadius;
            if (distance >= shape.OuterRadius + span) return 0.0;

            // The edge factor lies between 0.25 and 1, so noise pulls the fade's end in to between
            // a quarter of the span and the whole span, giving a ragged rim.
            double edge = 1.0 - 0.75 * (0.5 + 0.5
                * NoiseAt(shape.Seed ^ SaltDirt, worldX / DirtCell, worldZ / DirtCell));
            // Example: lip 20 gives outer 27 and span 5. At 28.5 m the fraction is 0.3; with noise
            // 0 the edge factor is 0.625, fade is 0.48, and dirt is about 0.53.
            double fade = (distance - shape.OuterRadius) / span / edge;
            return fade >= 1.0 ? 0.0 : 1.0 - Smooth(fade);
        }

        private static double BurntStrength(
            in CraterShape shape, double distance, int worldX, int worldZ)
        {
            return BurntRing(in shape,
                BurntInnerFactor * shape.LipRadius, BurntOuterFactor * shape.LipRadius,
                distance, worldX, worldZ);
        }

        // Dirt fades out from the lip to TerraceDirtEdge lips, with a ragged edge.
        private static double TerraceDirtStrength(
            in CraterShape shape, double distance, int worldX, int worldZ)
        {
            double inner = shape.LipRadius;
            double outer = TerraceDirtEdge * shape.LipRadius;
            // Terraced dirt starts fading at the lip itself instead of at the outer radius.
            if (distance <= inner) return 1.0;
            if (distance >= outer) return 0.0;
            double edge = 1.0 - 0.75 * (0.5 + 0.5
                * NoiseAt(shape.Seed ^ SaltDirt, worldX / DirtCell, worldZ / DirtCell));
            double fade = (distance - inner) / (outer - inner) / edge;
            return fade >= 1.0 ? 0.0 : 1.0 - Smooth(fade);
        }

        // Burnt ground runs from the lip out to TerraceBurntOuter of the crest radius.
        private static double TerraceBurntStrength(
            in CraterShape shape, double distance, int worldX, int worldZ)
        {
            // When 0.55 crest radii is not beyond the lip, the ring is empty and BurntRing returns
            // 0 everywhere.
            return BurntRing(in shape, shape.LipRadius,
                TerraceBurntOuter * shape.CrestRadius, distance, worldX, worldZ);
        }

        private static double BurntRing(
            in CraterShape shape, double inner, double outer, double distance,
            int worldX, int worldZ)
        {
            // Nothing burns on or inside the inner radius or on or beyond the outer radius.
            if (distance <= inner || distance >= outer) return 0.0;
            double span = (distance - inner) / (outer - inner);
            // Across the ring the burn rises over the first 15% and fades out from 55% to the
            // outer edge; TerraceBurntOuter sets that fade start for bowls too. Example: at 30%
            // across, both factors are 1.
            double fade = Smooth(span / 0.15) * (1.0 - Smooth((span - TerraceBurntOuter) / 0.45));
            double ragged = 0.5 + 0.5 * (0.6
                * NoiseAt(shape.Seed ^ SaltBurntA, worldX / BurntCellA, worldZ / BurntCellA)
                + 0.4 * NoiseAt(shape.Seed ^ SaltBurntB, worldX / BurntCellB, worldZ / BurntCellB));
            // Ragged noise below 0.45 leaves bare ground and above 0.65 gives full burn, so the
            // burnt ground comes out in patches.
            return fade * Smooth((ragged - 0.45) / 0.20);
        }

        public static double LocationMask(
            double distanceFromItsCentre, double itsRadius)
        {
            // A NaN input or an infinite radius gives 0, which blocks all change at that point.
            if (double.IsNaN(distanceFromItsCentre) || double.IsNaN(itsRadius)
                || double.IsInfinity(itsRadius)) return 0.0;
            // A negative radius counts as 0. Points within the radius get 0, so a location keep
            // shields its disc and releases the ground over the next 6 m.
            double beyond = distanceFromItsCentre - Math.Max(0.0, itsRadius);
            if (beyond <= 0.0) return 0.0;
            return beyond >= LocationFade ? 1.0 : Smooth(beyond / LocationFade);
        }

        /// <summary>
        /// How deep under water a crater may still dig (default 10, 0..60).
        /// </summary>
        public static double UnderWater(double setting)
        {
            // NaN gives the default of 10. Other values, infinities included, are clamped into
            // 0..60.
            return double.IsNaN(setting) ? DefaultUnderWater
                : Clamp(setting, MinUnderWater, MaxUnderWater);
        }

        /// <summary>
        /// Water mask at a hit point, 1 = diggable .. 0 = never: full up to
        /// the allowed depth, fading to nothing over the next
        /// <see cref="WaterFade"/> m.
        /// </summary>
        public static double WaterMask(
            double groundHeight, double waterLevel, double underWater)
        {
            if (double.IsNaN(groundHeight) || double.IsNaN(waterLevel)) return 0.0;
            // Depth is how far the ground lies below the water. With allowed 10, ground at -10.5
            // and water at 0 give depth 10.5, halfway through the 1 m fade, so the mask is 0.5.
            double depth = waterLevel - groundHeight;
            double allowed = UnderWater(underWater);
            if (depth <= allowed) return 1.0;
            return depth >= allowed + WaterFade
                ? 0.0 : 1.0 - Smooth((depth - allowed) / WaterFade);
        }

        /// <summary>
        /// Lowest mask <paramref name="keeps"/> will allow at a hit point,
        /// with the index of the keep that set it.
        /// </summary>
        public static double Allowed(
            IList<CraterKeep> keeps, double x, double z, out int heldBy)
        {
            // With a null or empty list nothing is held back: the mask is 1 and heldBy is -1.
            double mask = 1.0;
            heldBy = -1;
            int n = keeps != null ? keeps.Count : 0;
            for (int i = 0; i < n; i++)
            {
                CraterKeep keep = keeps[i];
                double allowed = AllowedBy(in keep, x, z);
                // Only a strictly lower mask takes over, so among keeps with equal masks the
                // earliest index is reported.
                if (allowed < mask) { mask = allowed; heldBy = i; }
            }
            return mask;
        }

        /// <summary>
        /// One keep's mask at a hit point: a wedge answers as
        /// <see cref="ShelterRules"/> orders it, a location as
        /// <see cref="LocationMask"/>.
        /// </summary>
        public static double AllowedBy(in CraterKeep keep, double x, double z)
        {
            // A wedge keep's own X, Z and Radius are not consulted.
            if (keep.Wedge.Exists)
                return ShelterRules.Allowed(in keep.Wedge, x, z, LocationFade);

            double dx = x - keep.X;
            double dz = z - keep.Z;
            return LocationMask(Math.Sqrt(dx * dx + dz * dz), keep.Radius);
        }

        public static bool TooDeepUnderWater(
            double groundHeight, double waterLevel, double underWater)
        {
            // True exactly when WaterMask would be below 1, and also when either height is NaN,
            // because the negated comparison is then true.
            return !(waterLevel - groundHeight <= UnderWater(underWater));
        }

        public static float Masked(float delta, double mask)
        {
            // A NaN mask counts as 0, and the mask is clamped to 0..1, so the result never grows
            // beyond the delta and never flips its sign.
            double scaled = Number(delta)
                * Clamp(double.IsNaN(mask) ? 0.0 : mask, 0.0, 1.0);
            return Math.Abs(scaled) < MinChange ? 0f : (float)scaled;
        }

        public static float Fade(float from, float to, double mask)
        {
            // Linear blend from the clamped from value to the clamped to value; a NaN mask keeps
            // from.
            double a = Unit(from);
            double b = Unit(to);
            double m = Clamp(double.IsNaN(mask) ? 0.0 : mask, 0.0, 1.0);
            return (float)(a + (b - a) * m);
        }

        /// <summary>
        /// Integer-lattice value noise in [-1,1], the same on every machine.
        /// </summary>
        public static float Noise(int seed, double x, double z)
        {
            return (float)NoiseAt(seed, x, z);
        }

        private static double NoiseAt(int seed, double x, double z)
        {
            // NaN coordinates or coordinates beyond 1e12 give 0 instead of overflowing the cast to
            // long.
            if (double.IsNaN(x) || double.IsNaN(z)
                || Math.Abs(x) > 1e12 || Math.Abs(z) > 1e12) return 0.0;

            double x0 = Math.Floor(x);
            double z0 = Math.Floor(z);
            long ix = (long)x0;
            long iz = (long)z0;
            // Smoothstep weights make the value's slope zero at lattice points, which avoids
            // creases along cell edges.
            double fx = Smooth(x - x0);
            double fz = Smooth(z - z0);

            double v00 = Lattice(seed, ix, iz);
            double v10 = Lattice(seed, ix + 1, iz);
            double v01 = Lattice(seed, ix, iz + 1);
            double v11 = Lattice(seed, ix + 1, iz + 1);

            // Bilinear blend of the four corner values: first along x on both rows, then along z.
            double top = v00 + (v10 - v00) * fx;
            double bottom = v01 + (v11 - v01) * fx;
            return Clamp(top + (bottom - top) * fz, -1.0, 1.0);
        }

        private static double Lattice(int seed, long cellX, long cellZ)
        {
            // The seed is spread by a multiplier before mixing, so neighbouring seeds do not
            // produce similar lattices.
            uint hash = (uint)(seed * unchecked((int)0x9E3779B1) + 0x7F4A7C15);
            hash = Stir(hash, (uint)cellX);
            hash = Stir(hash, (uint)(cellX >> 32));
            hash = Stir(hash, (uint)cellZ);
            hash = Stir(hash, (uint)(cellZ >> 32));
            hash = Finish(hash);
            // The top 24 bits of the hash map onto -1..1: 0 gives -1 and 16777215 gives 1.
            return (hash >> 8) * (2.0 / 16777215.0) - 1.0;
        }

        internal static uint Stir(uint hash, uint value)
        {
            // Mixes one 32-bit word into the hash with MurmurHash3's multiplier, rotation and add
            // constants; the unsigned arithmetic wraps on overflow.
            hash ^= value * 0xCC9E2D51u;
            hash = (hash << 13) | (hash >> 19);
            return hash * 5u + 0xE6546B64u;
        }

        internal static uint Finish(uint hash)
        {
            // MurmurHash3's 32-bit finaliser, so every input bit affects every output bit.
            hash ^= hash >> 16;
            hash *= 0x85EBCA6Bu;
            hash ^= hash >> 13;
            hash *= 0xC2B2AE35u;
            hash ^= hash >> 16;
            return hash;
        }

        // Noise of direction alone, in [0,1].
        private static double Outline01(int seed, double dx, double dz, double distance)
        {
            // At the centre there is no direction, so the +x direction is used.
            double ux = 1.0;
            double uz = 0.0;
            if (distance > 1e-9)
            {
                ux = dx / distance;
                uz = dz / distance;
            }
            // Both layers sample circles of the unit direction in noise space; the offsets move
            // the circles off the lattice origin. Noise values in -1..1 become 0..1 on return.
            double ringA = NoiseAt(seed ^ SaltOutlineA, OutlineRingA * ux + 11.5, OutlineRingA * uz - 7.25);
            double ringB = NoiseAt(seed ^ SaltOutlineB, OutlineRingB * ux - 3.5, OutlineRingB * uz + 5.75);
            return 0.5 + 0.5 * (0.65 * ringA + 0.35 * ringB);
        }

        private static double Floor01(int seed, int worldX, int worldZ)
        {
            // A 7 m layer and a 3 m layer are weighted 65/35 and mapped to 0..1.
            double coarse = NoiseAt(seed ^ SaltFloorA, worldX / FloorCellA, worldZ / FloorCellA);
            double fine = NoiseAt(seed ^ SaltFloorB, worldX / FloorCellB, worldZ / FloorCellB);
            return 0.5 + 0.5 * (0.65 * coarse + 0.35 * fine);
        }

        private static double Mound01(int seed, int worldX, int worldZ)
        {
            double coarse = NoiseAt(seed ^ SaltMoundA, worldX / MoundCellA, worldZ / MoundCellA);
            double fine = NoiseAt(seed ^ SaltMoundB, worldX / MoundCellB, worldZ / MoundCellB);
            // Coarse 19 m noise dominates at 75%, so mounds come out as broad patches.
            double level = 0.5 + 0.5 * (0.75 * coarse + 0.25 * fine);
            // Levels up to 0.5 give 0 and levels of 0.8 or more give 1, with a smooth ramp between
            // them.
            return Smooth((level - MoundFrom) / (MoundFull - MoundFrom));
        }

        /// <summary>
        /// Row-major with 65 entries per row: Index(64, 64) is 4224, the last entry, and IndexX and
        /// IndexZ invert it.
        /// </summary>
        public static int Index(int x, int z) { return z * Pitch + x; }
        public static int IndexX(int index) { return index % Pitch; }
        public static int IndexZ(int index) { return index / Pitch; }

        /// <summary>World coordinate of a zone's local vertex index: world = zone * 64 + local - 32.</summary>
        public static int WorldOf(int zone, int vertex) { return zone * ZoneSize + vertex - HalfZone; }

        /// <summary>The zone of a world vertex coordinate, by floor division.</summary>
        public static int ZoneOf(int world) { return FloorDivide(world + HalfZone, ZoneSize); }

        /// <summary>A world coordinate's offset inside its own zone, 0..63: local = world + 32 - zone * 64.</summary>
        public static int LocalOf(int world) { return world + HalfZone - ZoneOf(world) * ZoneSize; }

        /// <summary>The zone holding an unrounded world coordinate.</summary>
        public static int ZoneOfPoint(double world)
        {
            // Floor division of the shifted coordinate: world -33 gives -1, and world 32 gives 1,
            // so a shared border point belongs to the higher zone.
            return (int)Math.Floor((world + HalfZone) / ZoneSize);
        }

        /// <summary>
        /// The local vertex, 0..64, of <paramref name="zone"/> at world
        /// coordinate <paramref name="world"/>, or -1 when it lies outside
        /// that zone.
        /// </summary>
        public static int VertexIn(int zone, int world)
        {
            // Local positions run 0..64, so a border coordinate is found in both neighbouring
            // zones. Example: zone 0 with world 32 gives 64, and zone 1 with world 32 gives 0.
            int local = world - zone * ZoneSize + HalfZone;
            return local < 0 || local > ZoneSize ? -1 : local;
        }

        /// <summary>
        /// Every zone with a vertex within <paramref name="radius"/> of
        /// (centerX, centerZ): the centre's own zone first, then the rest by
        /// distance of their centres.
        /// </summary>
        public static List<CraterZone> Zones(double centerX, double centerZ, double radius)
        {
            var zones = new List<CraterZone>();
            // Invalid input or a radius over 512 m returns an empty list.
            if (double.IsNaN(centerX) || double.IsNaN(centerZ) || double.IsNaN(radius)
                || radius < 0.0 || radius > MaxDiscRadius
                || Math.Abs(centerX) > MaxCoordinate || Math.Abs(centerZ) > MaxCoordinate)
                return zones;

            // Zone x spans world vertices x·64-32 to x·64+32. These bounds keep only the zones
            // whose span overlaps centre ± radius on each axis.
            int x0 = (int)Math.Ceiling((centerX - radius - HalfZone) / ZoneSize);
            int x1 = (int)Math.Floor((centerX + radius + HalfZone) / ZoneSize);
            int z0 = (int)Math.Ceiling((centerZ - radius - HalfZone) / ZoneSize);
            int z1 = (int)Math.Floor((centerZ + radius + HalfZone) / ZoneSize);
            double limit = radius * radius;

            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    // Distance is separable, so picking the nearest vertex on each axis gives the
                    // zone's nearest vertex to the centre; that exact test drops the corner zones
                    // that the box allows.
                    double dx = NearestVertex(centerX, x) - centerX;
                    double dz = NearestVertex(centerZ, z) - centerZ;
                    if (dx * dx + dz * dz <= limit) zones.Add(new CraterZone(x, z));
                }

            var own = new CraterZone(ZoneOfPoint(centerX), ZoneOfPoint(centerZ));
            // The centre's own zone sorts first, then zones by squared distance of their centres
            // (zone·64). Ties fall back to Z then X, so the order does not depend on List.Sort,
            // which is not stable.
            zones.Sort((a, b) => {
                bool aOwn = a.Equals(own), bOwn = b.Equals(own);
                if (aOwn != bOwn) return aOwn ? -1 : 1;
                int byDistance = CentreDistance(a, centerX, centerZ)
                    .CompareTo(CentreDistance(b, centerX, centerZ));
                if (byDistance != 0) return byDistance;
                return a.Z == b.Z ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z);
            });
            return zones;
        }

        /// <summary>The zone's vertex on one axis nearest to a point.</summary>
        private static double NearestVertex(double point, int zone)
        {
            // The point is rounded to an integer vertex and then clamped into the zone's 0..64
            // vertex span.
            double low = zone * (double)ZoneSize - HalfZone;
            double high = zone * (double)ZoneSize + HalfZone;
            double rounded = Math.Round(point);
            return rounded < low ? low : (rounded > high ? high : rounded);
        }

        private static double CentreDistance(CraterZone zone, double centerX, double centerZ)
        {
            // A zone's centre lies at zone·64, where local vertex 32 sits; squared distance is
            // enough for ordering.
            double dx = zone.X * (double)ZoneSize - centerX;
            double dz = zone.Z * (double)ZoneSize - centerZ;
            return dx * dx + dz * dz;
        }

        public static CraterPlan Plan(
            in CraterShape shape, CraterPaintMode mode, ICraterWorld world,
            IList<CraterKeep> keeps, double waterLevel, double underWater)
        {
            // Builds a CraterPlanner and advances it with an int.MaxValue budget, then returns its
            // Plan.
            var planner = new CraterPlanner(in shape, mode, world, keeps, waterLevel, underWater);
            planner.Advance(int.MaxValue);
            return planner.Plan;
        }

        internal static void PlanCell(
            in CraterShape shape, CraterPaintMode mode, bool painting,
            ICraterWorld world, IList<CraterKeep> keeps, int keepCount,
            double waterLevel, double underWater, double limit, CraterPlan plan, int cell)
        {
            CraterGrid grid = plan.Grid;
            int x = grid.WorldX(cell);
            int z = grid.WorldZ(cell);
            double dx = x - shape.CenterX;
            double dz = z - shape.CenterZ;
            // limit is a squared radius; cells outside it, or with NaN distance, are skipped
            // untouched.
            if (!(dx * dx + dz * dz < limit)) return;

            float delta = Delta(in shape, x, z);
            // Cells with no height change are still visited when painting, since paint reaches
            // beyond the outer radius.
            if (delta == 0f && !painting) return;

            float terrain;
            if (!world.TryGround(x, z, out terrain))
            {
                // Cells with no ground height are only counted: as Unknown when height would have
                // changed, otherwise as Unpainted.
                if (delta != 0f) plan.Unknown++;
                else plan.Unpainted++;
                return;
            }

            double mask = 1.0;
            double maskText = 1.0;
            int heldBy = -1;
            // mask takes every keep, but maskText only takes keeps with PaintToo. A keep that only
            // guards heights therefore still lets paint through.
            for (int i = 0; i < keepCount; i++)
            {
                CraterKeep keep = keeps[i];
                double allowed = AllowedBy(in keep, x, z);
                if (allowed < mask) { mask = allowed; heldBy = i; }
                if (keep.PaintToo && allowed < maskText) maskText = allowed;
            }

            double water = WaterMask(terrain, waterLevel, underWater);
            // Water multiplies both masks, so height and paint are both held back below the
            // allowed water depth.
            double maskTotal = mask * water;
            double maskPaint = maskText * water;

            if (delta != 0f)
            {
                float changed = Masked(delta, maskTotal);
                // The grid's delta is written only for cells with a planned change, and it is
                // written even when the masks reduce it to 0.
                grid.Delta[cell] = changed;
                if (maskTotal < 1.0)
                {
                    // Index 3 counts cells held back by water.
                    bool byWater = heldBy < 0 || water < mask;
                    int reason = byWater ? 3 : ReasonOf(keeps[heldBy].Reason);
                    if (changed == 0f) plan.LeftAlone[reason]++;
                    else plan.Faded[reason]++;
                    // Up to 4 distinct keep indices are recorded, in the order they first hold a
                    // cell back.
                    if (!byWater && plan.MaskedBy.Count < 4 && !plan.MaskedBy.Contains(heldBy))
                        plan.MaskedBy.Add(heldBy);
                }
                if (changed != 0f)
                {
                    plan.Vertices++;
                    if (changed < 0f) plan.Lowered++; else plan.Raised++;
                    if (changed < plan.Deepest) plan.Deepest = changed;
                    if (changed > plan.Highest) plan.Highest = changed;
                }
            }

            float texRed, texGreen, texBlue, texAlpha;
            if (painting && maskPaint > 0.0
                && world.TryPaint(x, z, out texRed, out texGreen, out texBlue, out texAlpha))
            {
                // Paint uses the texture's own colour, and the result is then faded from that
                // colour by maskPaint, so a half-masked texel moves halfway.
                CraterPaint paint = Paint(in shape, texRed, texGreen, texBlue,
                    x, z, mode, world.IsDeepNorth(x, z));
                if (paint.Changed)
                {
                    grid.Painted[cell] = true;
                    grid.Red[cell] = Fade(texRed, paint.R, maskPaint);
                    grid.Green[cell] = Fade(texGreen, paint.G, maskPaint);
                    grid.Blue[cell] = Fade(texBlue, paint.B, maskPaint);
                    // Alpha is copied from the texture, since Paint leaves alpha to the caller.
                    grid.Alpha[cell] = texAlpha;
                    grid.Dirt[cell] = paint.Dirt;
                    grid.Burnt[cell] = paint.Burnt;
                    grid.Mask[cell] = (float)maskPaint;
                    plan.Texels++;
                    if (paint.Dirt > 0f) plan.Dirt++;
                    if (paint.Burnt > 0f) plan.Burnt++;
                }
            }
        }

        // The counter a keep's reason is booked under; any other reason counts as 0.
        private static int ReasonOf(int reason)
        {
            // Counter 3 is kept for water in PlanCell, so a keep whose reason is 3 is booked under
            // 0 instead of being counted as water.
            switch (reason)
            {
                case 4: return 4;
                case 2: return 2;
                case 1: return 1;
            }
            return 0;
        }

        /// <summary>
        /// Writes the grid's planned deltas into one zone's height arrays and
        /// returns how many vertices changed.
        /// </summary>
        public static int ApplyHeights(
            CraterGrid grid, CraterZone zone,
            float[] level, float[] smooth, bool[] modified, ref CraterTally tally)
        {
            // The arrays are checked before the grid, so a wrong array length throws even when the
            // grid is null.
            RequireArrays(level, smooth, modified);
            if (grid == null) throw new ArgumentNullException("grid");
            int x0, x1, z0, z1;
            // A zone outside the grid changes nothing.
            if (!grid.ZoneRange(zone, out x0, out x1, out z0, out z1)) return 0;

            int changed = 0;
            for (int vz = z0; vz <= z1; vz++)
                for (int vx = x0; vx <= x1; vx++)
                {
                    float delta = grid.Delta[grid.CellOf(zone, vx, vz)];
                    if (delta == 0f) continue;

                    int index = Index(vx, vz);
                    // Row and column 64 belong to the next zone as well, so they are written here
                    // but left out of the tally.
                    bool inside = vx < ZoneSize && vz < ZoneSize;  // shared border vertices are counted once
                    float oldLevel = level[index];
                    float oldSmooth = smooth[index];
                    // A NaN or infinite entry is a hole: it is skipped and counted, without being
                    // written.
                    if (!IsNumber(oldLevel) || !IsNumber(oldSmooth))
                    {
                        if (inside) tally.Holes++;
                        continue;
                    }

                    float currentLevel = CurrentOffset(oldLevel, oldSmooth);
                    float newLevel = NewLevel(oldLevel, oldSmooth, delta);

                    // The smooth part is folded into the new level and reset, so level alone
                    // carries the result.
                    level[index] = newLevel;
                    smooth[index] = 0f;
                    modified[index] = true;
                    // changed includes border vertices, so the return value can exceed
                    // tally.Vertices.
                    changed++;

                    if (inside)
                    {
                        float change = newLevel - currentLevel;
                        tally.Vertices++;
                        if (change < 0f) tally.Lowered++;
                        if (change > 0f) tally.Raised++;
                        // Limited counts vertices whose real change differs from the planned delta
                        // because of clamping. With DigLimit 8, level -7 and delta -3 change by
                        // only -1.
                        if (Math.Abs(change - delta) > 1e-4f) tally.Limited++;
                        if (change < tally.Deepest) tally.Deepest = change;
                        if (change > tally.Highest) tally.Highest = change;
                    }
                }

            return changed;
        }

        /// <summary>
        /// Counts, and when <paramref name="write"/> is set clears, the height
        /// and paint edits of one zone inside a disc.
        /// </summary>
        public static int ResetDisc(
            CraterZone zone, double centerX, double centerZ, double radius,
            float[] level, float[] smooth, bool[] modifiedHeight, bool[] modifiedPaint,
            out int heights, out int paints, bool write = true)
        {
            RequireArrays(level, smooth, modifiedHeight);
            // The paint flags must have the same 4225 entries as the height arrays.
            if (modifiedPaint == null || modifiedPaint.Length != VertexCount)
                throw new ArgumentException("A zone's paint array must hold " + VertexCount + " entries.");

            heights = 0; paints = 0;
            // A NaN or non-positive radius touches nothing and reports zero counts.
            if (double.IsNaN(centerX) || double.IsNaN(centerZ)
                || double.IsNaN(radius) || radius <= 0.0) return 0;

            double limit = radius * radius;
            for (int z = 0; z < Pitch; z++)
            {
                // All 65 × 65 vertices, borders included, are tested against the disc in world
                // coordinates.
                double dz = WorldOf(zone.Z, z) - centerZ;
                for (int x = 0; x < Pitch; x++)
                {
                    double dx = WorldOf(zone.X, x) - centerX;
                    if (dx * dx + dz * dz > limit) continue;
                    int index = Index(x, z);
                    // A vertex counts as edited when it is flagged or when either offset is
                    // non-zero, and clearing it zeroes both offsets and the flag.
                    if (modifiedHeight[index] || level[index] != 0f || smooth[index] != 0f)
                    {
                        heights++;
                        if (write) { level[index] = 0f; smooth[index] = 0f; modifiedHeight[index] = false; }
                    }
                    if (modifiedPaint[index])
                    {
                        paints++;
                        // Only the paint flag is cleared; the colour arrays are not touched here.
                        if (write) modifiedPaint[index] = false;
                    }
                }
            }
            return heights + paints;
        }

        private static void RequireArrays(float[] level, float[] smooth, bool[] modified)
        {
            // Null arrays and wrong lengths both throw the same ArgumentException, so all three
            // arrays must be of zone size.
            if (level == null || smooth == null || modified == null
                || level.Length != VertexCount || smooth.Length != VertexCount
                || modified.Length != VertexCount)
                throw new ArgumentException(
                    "A zone's terrain arrays must hold " + VertexCount + " entries each.");
        }

        internal static double Smooth(double share)
        {
            // Smoothstep 3s² - 2s³ on 0..1. Zero, negative and NaN shares give 0, and shares of 1
            // or more give 1; for example, 0.5 gives 0.5.
            if (!(share > 0.0)) return 0.0;
            return share >= 1.0 ? 1.0 : share * share * (3.0 - 2.0 * share);
        }

        private static int FloorDivide(int value, int by)
        {
            // Rounds toward negative infinity for a positive divisor: -1 gives -1, -64 gives -1
            // and -65 gives -2.
            return value < 0 ? -((-value + by - 1) / by) : value / by;
        }

        private static double Clamp(double value, double low, double high)
        {
            // A NaN value fails both tests and comes back unchanged, so callers screen NaN before
            // clamping.
            return value < low ? low : (value > high ? high : value);
        }

        private static double Number(float value)
        {
            // NaN reads as 0, and values beyond ±1e6, infinities included, read as ±MaxCoordinate.
            if (float.IsNaN(value)) return 0.0;
            if (value > 1000000f) return MaxCoordinate;
            if (value < -1000000f) return -MaxCoordinate;
            return value;
        }

        private static double Unit(float value)
        {
            // NaN reads as 0 and everything else is clamped to 0..1.
            return float.IsNaN(value) ? 0.0 : Clamp(value, 0.0, 1.0);
        }

        private static long Centimetres(float value)
        {
            // Non-finite values hash as 0. Math.Round uses banker's rounding, and the clamp keeps
            // the value within range for the cast to long; 1.5 m gives 150.
            if (!IsNumber(value)) return 0;
            return (long)Math.Round(Clamp(value * 100.0, -1e15, 1e15));
        }

        internal static bool IsNumber(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Starts at MaxLevel, so digging stops 8 m below the original ground until the DigLimit
        /// setter is used.
        /// </summary>
        private static float s_digLimit = 8f;
    }
}
