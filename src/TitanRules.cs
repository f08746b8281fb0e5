/*
 * Geometry, fit tests and timing curves for a standing figure that lowers a ramp from a hinged
 * belly door to the ground, worked out as plain arithmetic with no engine types. The derived ramp
 * values come from BellyFloor and the 1-in-2 slope, and StandDistance is the ramp foot plus
 * FootGap. GroundFits, RampFits, StairPieces and FeetFit test sampled heights and reject any NaN
 * or infinity, while SpotCost ranks candidate spots. The timing methods turn elapsed seconds into
 * 0-to-1 progress through Smooth. Every member is static and works only from its arguments and the
 * constants.
 */
using System;

namespace WeaponsOfMassDestruction
{
    public static class TitanRules
    {
        public const float Scale = 5f;

        public const string DefaultPhrase = "Allfather take me to Valhalla";

        public const float DefaultWaitMinutes = 3f;
        public const float MinWaitMinutes = 0.5f;
        public const float MaxWaitMinutes = 30f;

        public const float DefaultOrbitHeight = 400f;
        public const float MinOrbitHeight = 300f;
        public const float MaxOrbitHeight = 2900f;

        public const float Height = 37.3f;

        public const float CrotchHeight = 10.9f;

        public const float HingeHeight = 11.4f;
        public const float HingeForward = 4.4f;
        public const float BellyTopHeight = 21.1f;
        public const float BellyTopForward = 5f;
        public const float DoorBottomWidth = 2.5f;
        public const float DoorTopWidth = 4f;

        public const float EyeHeight = 33.8f;
        public const float EyeForward = 7.75f;
        public const float EyeApart = 3.36f;
        public const float EyeSize = 0.85f;

        public const float Width = 25f;

        public const float Depth = 15.9f;

        public const float PosedLength = 52.45f;

        public const float BellyFloor = 12.2f;
        public const float ShaftMinX = -1.2f;
        public const float ShaftMaxX = 1.3f;
        public const float ShaftMinZ = 1.9f;
        public const float ShaftMaxZ = 4.4f;

        public const float RoomFloor = 32.6f;
        public const float RoomBack = 7.3f;
        public const float RoomFront = 8.7f;
        public const float RoomSquare = 4f;
        public const float SpiralRise = 0.724f;
        public const int SpiralPieces = 28;

        public const float RampRise = 1f;
        public const float RampRun = 2f;

        public const float FootGap = 9f;
        public const float MostGroundStep = 3f;
        public const float RampFootTolerance = 1.5f;
        public const float RampFootDrop = 0.7f;
        public const int MinStairPieces = 3;
        public const int MostStairPieces = 24;
        public const float LastStepRise = 0.125f;
        public const float LastStepHang = 0.3f;
        public const float MostStairBuried = 2.5f;

        public const float MostFeetSink = 4f;
        public const float MostUnderBody = 5f;

        public const float StairClearOfSummoner = 5f;

        public const float ArrivalReach = 3f;

        public const float BellySeconds = 2.5f;
        public const float RampSeconds = 5f;

        public const float LeaveShudderSeconds = 4f;
        public const float LeaveAcceleration = 2.5f;
        public const float LeaveGoneHeight = 450f;

        public const float HeadTurnDegreesPerSecond = 45f;

        /// <summary>
        /// The first distance equals StandDistance: 28.8 + 9 = 37.8.
        /// </summary>
        public static readonly float[] SpotDistances = { 37.8f, 44f, 51f, 58f, 66f };

        public static readonly float[] SpotTurns =
            { 0f, 25f, -25f, 45f, -45f, 70f, -70f, 90f, -90f, 120f, -120f, 150f, -150f, 180f };

        /// <summary>
        /// The slope angle of the ramp, atan2(1, 2), is about 26.57 degrees.
        /// </summary>
        public static double RampRadians => Math.Atan2(RampRise, RampRun);

        public static float RampDegrees => (float)(RampRadians * 180.0 / Math.PI);

        /// <summary>
        /// Horizontal run from hinge to ground is 12.2 / 0.5 = 24.4, so the ramp foot sits 4.4 +
        /// 24.4 = 28.8 forward and RampPieces is 13.
        /// </summary>
        public static float RampReach => (float)(BellyFloor / Math.Tan(RampRadians));

        public static float RampLength => (float)(BellyFloor / Math.Sin(RampRadians));

        public static int RampPieces => Pieces(RampReach, RampRun);

        public static float RampFootForward => HingeForward + RampReach;

        public static float BellyOpenDegrees
        {
            get
            {
                // The door swings from its shut line, hinge to belly top, about 86.46 degrees
                // above horizontal, down to 26.57 below, about 113 degrees in all.
                double shut = Math.Atan2(BellyTopHeight - HingeHeight,
                    BellyTopForward - HingeForward);
                double shallow = -RampRadians;
                return (float)((shut - shallow) * 180.0 / Math.PI);
            }
        }

        public static float StandDistance => RampFootForward + FootGap;

        public static bool GroundFits(float[] heights, float soleHeight)
        {
            // A null or empty sample set fails, and every sample must be finite and within 3 of
            // the sole, above or below.
            if (heights == null || heights.Length == 0 || !Usable(soleHeight))
                return false;
            foreach (float h in heights)
                if (!Usable(h) || Math.Abs(h - soleHeight) > MostGroundStep)
                    return false;
            return true;
        }

        /// <summary>
        /// Ground at the ramp foot may sit up to 1.5 above the sole or up to 0.7 below it.
        /// </summary>
        public static bool RampFits(float soleHeight, float footGround) =>
            Usable(soleHeight) && Usable(footGround) &&
            footGround - soleHeight <= RampFootTolerance &&
            soleHeight - footGround <= RampFootDrop;

        /// <summary>
        /// Forward distance to the far end of section k; section 0 ends at 4.4 + 2 = 6.4.
        /// </summary>
        public static float SectionEnd(int k) => HingeForward + (k + 1) * RampRun;

        public static int StairPieces(float[] groundAtEnds)
        {
            if (groundAtEnds == null)
                return -1;
            // Entry i is the ground under the end of piece i, whose top stands at 12.2 - (i + 1).
            // The first count of at least 3 wins when the last step, 0.125 above that top, hangs
            // no more than 0.3 above the ground. A top more than 2.5 below ground ends the search
            // with -1. For ground 9.1 at i = 2: top 9.2, 9.325 - 9.1 = 0.225, so 3 pieces. Only
            // the first 24 entries are read.
            int n = Math.Min(groundAtEnds.Length, MostStairPieces);
            for (int i = 0; i < n; i++)
            {
                float ground = groundAtEnds[i];
                if (!Usable(ground))
                    return -1;
                float footHeight = BellyFloor - (i + 1) * RampRise;
                if (ground - footHeight > MostStairBuried)        // driven into the ground
                    return -1;
                if (i + 1 >= MinStairPieces && footHeight + LastStepRise - ground <= LastStepHang)
                    return i + 1;                               // last step within reach
            }
            return -1;                                          // no fitting foot to rest on
        }

        /// <summary>
        /// Pieces are counted from the full ramp's 13 at 28.8, two forward per piece, and the
        /// height drops 1 per piece along the slope: 13 pieces give forward 28.8 and height 0,
        /// while 12 give 26.8 and 1.
        /// </summary>
        public static float StairFootForward(int pieces) =>
            RampFootForward + (pieces - RampPieces) * RampRun;

        public static float StairFootHeight(int pieces) =>
            BellyFloor - (StairFootForward(pieces) - HingeForward) * RampRise / RampRun;

        public static bool FeetFit(float[] feet, float[] body,
            out float sole, out float sink)
        {
            sole = float.NaN;
            sink = float.NaN;
            if (feet == null || feet.Length == 0)
                return false;

            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            for (int i = 0; i < feet.Length; i++)
            {
                if (!Usable(feet[i]))
                    return false;
                if (feet[i] < low) low = feet[i];
                if (feet[i] > high) high = feet[i];
            }

            // The sole is the lowest foot and sink the spread to the highest. Both stay set even
            // when a sink over 4 fails. Body samples, when given, may stand at most 5 above the
            // sole.
            sole = low;
            sink = high - low;
            if (sink > MostFeetSink)
                return false;
            if (body != null)
                for (int i = 0; i < body.Length; i++)
                    if (!Usable(body[i]) || body[i] - low > MostUnderBody)
                        return false;
            return true;
        }

        /// <summary>
        /// Adds the sink, one point per 30 degrees of turn (divisor MaxWaitMinutes) and one per 8
        /// beyond the nearest distance, then rounds to 3 places: sink 1, turn 45, distance 51 give
        /// 1 + 1.5 + 1.65 = 4.15.
        /// </summary>
        public static float SpotCost(float sink, float turnDegrees, float distance) =>
            (float)Math.Round(Math.Max(0f, sink)
                + Math.Abs(turnDegrees) / MaxWaitMinutes
                + Math.Max(0f, distance - SpotDistances[0]) / 8f, 3);

        public static float ArrivalTimes => (float)Math.Sqrt(ArrivalReach);

        public static float ArrivalDistance => 480f;

        public static float ArrivalHeight => 390f;

        public static float StandAt(double secondsIntoBurn, double burnSeconds)
        {
            // With no positive burn length, or a NaN time, the result jumps to 1 once time is past
            // zero, else 0; a NaN time gives 0.
            if (!(burnSeconds > 0) || double.IsNaN(secondsIntoBurn))
                return secondsIntoBurn > 0 ? 1f : 0f;
            return Smooth(secondsIntoBurn / burnSeconds);
        }

        public static float OpenSeconds => BellySeconds + RampSeconds;

        public static void Opening(double seconds, out float belly, out float ramp)
        {
            // A NaN time counts as 0. The belly eases open over the first 2.5 s, then the ramp
            // over the next 5 s; at 5 s the belly is 1 and the ramp is Smooth(0.5) = 0.5.
            double s = double.IsNaN(seconds) ? 0d : seconds;
            belly = Smooth(s / BellySeconds);
            ramp = Smooth((s - BellySeconds) / RampSeconds);
        }

        public static void Closing(double seconds, out float belly, out float ramp)
        {
            // Runs in reverse order: the ramp retracts over the first 5 s, then the belly closes
            // over the next 2.5.
            double s = double.IsNaN(seconds) ? 0d : seconds;
            ramp = 1f - Smooth(s / RampSeconds);
            belly = 1f - Smooth((s - RampSeconds) / BellySeconds);
        }

        public static float SectionOut(float ramp, int section, int sections)
        {
            if (sections <= 0 || section < 0 || section >= sections || float.IsNaN(ramp))
                return 0f;
            // Section i moves while the ramp runs from i/sections to (i + 1)/sections; with 13
            // sections at ramp 0.5, section 5 reads 1, section 6 reads 0.5 and section 7 reads 0.
            return Clamp01(ramp * sections - section);
        }

        public static float WaitMinutes(float setting)
        {
            // NaN or infinite settings take the 3-minute default before clamping to 0.5..30.
            float m = float.IsNaN(setting) || float.IsInfinity(setting)
                ? DefaultWaitMinutes
                : setting;
            return Math.Min(MaxWaitMinutes, Math.Max(MinWaitMinutes, m));
        }

        /// <summary>
        /// At the default wait this turns true after 180 s; a NaN count never does.
        /// </summary>
        public static bool Leaves(double secondsNobodyInside, float waitMinutes) =>
            !double.IsNaN(secondsNobodyInside)
            && secondsNobodyInside >= WaitMinutes(waitMinutes) * 60.0;

        public static float LeaveHeight(double seconds)
        {
            // Height stays 0 through the 4 s shudder, then grows as 1.25 s squared; it passes 450
            // near s = 18.97, about 22.97 s from the start.
            double s = double.IsNaN(seconds) ? 0d : seconds - LeaveShudderSeconds;
            return s <= 0 ? 0f : (float)(LeaveAcceleration * 0.5 * s * s);
        }

        public static float LeaveStand(double seconds)
        {
            double s = double.IsNaN(seconds) ? 0d : seconds;
            // Falls from 1 to 0 across the shudder.
            return 1f - Smooth(s / LeaveShudderSeconds);
        }

        public static bool LeaveGone(double seconds) =>
            LeaveHeight(seconds) >= LeaveGoneHeight;

        /// <summary>
        /// The epsilon keeps an exact multiple that float error lands just above from gaining a
        /// piece; 24.4 / 2 = 12.2 still rounds up to 13.
        /// </summary>
        private static int Pieces(double length, double step) =>
            (int)Math.Ceiling(length / step - 1e-6);

        private static bool Usable(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private static float Clamp01(double x) => x <= 0 ? 0f : x >= 1 ? 1f : (float)x;

        private static float Smooth(double x)
        {
            // Clamped smoothstep, 3t² - 2t³; Smooth(0.5) is 0.5.
            double t = x <= 0 ? 0 : x >= 1 ? 1 : x;
            return (float)(t * t * (3 - 2 * t));
        }
    }
}
