using System;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The troll's canvas, before it is lit or drawn. This picks all of its numbers: how big
    /// the picture is on screen, where, how fast it rises and falls, and when it is owed a
    /// fresh frame. Kept apart from Unity.
    /// </summary>
    public static class TrollCamRules
    {
        /// <summary>The troll canvas is wider than it is tall.</summary>
        public const float Aspect = 16f / 9f;

        /// <summary>Default size of the troll canvas, as a share of the screen height.</summary>
        public const float DefaultSize = 0.26f;

        /// <summary>Smallest the troll canvas can be, still enough to read.</summary>
        public const float MinSize = 0.15f;

        /// <summary>Largest the troll canvas can be, still leaving the view mostly free.</summary>
        public const float MaxSize = 0.50f;

        /// <summary>The most of the screen width it will ever cover, whatever its setting.</summary>
        public const float MaxWidthShare = 0.45f;

        /// <summary>Gap between the canvas and the edge it sits against, in screen heights.</summary>
        public const float MarginShare = 0.02f;

        /// <summary>Where the canvas's centre sits when out, as a share of the screen height.</summary>
        public const float MiddleShare = 0.4f;

        /// <summary>Seconds for the canvas to travel on and off the screen.</summary>
        public const float SlideSeconds = 0.35f;

        /// <summary>How long the radio cut lingers before the canvas is taken down once the
        /// troll is lost, in seconds.</summary>
        public const float StaticSeconds = 0.6f;

        /// <summary>Tallest picture the troll's eyes are drawn in, in pixels.</summary>
        public const int MaxPictureHeight = 480;

        /// <summary>Shortest picture the troll's eyes are drawn in, in pixels.</summary>
        public const int MinPictureHeight = 90;

        /// <summary>Most pictures drawn a second. Every picture is one extra frame, so uncapped
        /// the whole game pays for it.</summary>
        public const float MaxPicturesPerSecond = 30f;

        // ---- where the camera may stand -----------------------------------------------

        /// <summary>How far behind the point on the ground to frame it from, in metres.</summary>
        public const float DefaultDistance = 4.5f;

        /// <summary>Closest the camera may stand, however it is framed.</summary>
        public const float MinDistance = 2f;

        /// <summary>Furthest the camera may stand.</summary>
        public const float MaxDistance = 15f;

        /// <summary>How many times further the camera stands for a big troll.</summary>
        public const float BigDistanceFactor = 1.6f;

        /// <summary>Degrees the big troll's camera is turned to one side.</summary>
        public const float BigSideDegrees = 20f;

        // ---- the two at once ----------------------------------------------------------

        /// <summary>How much either canvas of the pair is grown by default.</summary>
        public const float DefaultSplitGrow = 1.2f;

        /// <summary>Least either canvas of the pair is grown by.</summary>
        public const float MinSplitGrow = 1f;

        /// <summary>Most either canvas of the pair is grown by: twice its own size.</summary>
        public const float MaxSplitGrow = 2f;

        /// <summary>Pictures a second for the pair.</summary>
        public const float PairPicturesPerSecond = 24f;

        /// <summary>Panes of the pair drawn in one frame at most.</summary>
        public const int PairMostPerFrame = 1;

        /// <summary>Gap between panes, in pixels.</summary>
        public const float PaneGap = 3f;

        /// <summary>Seconds the wide shot is held after its last troll is gone.</summary>
        public const float WideAfterglow = 3f;

        /// <summary>Pictures a second for a volley's panes.</summary>
        public const float VolleyPicturesPerSecond = 15f;

        /// <summary>Panes of a volley drawn in one frame at most.</summary>
        public const int VolleyMostPerFrame = 2;

        /// <summary>Seconds a volley's pane is held after its troll is gone.</summary>
        public const float VolleyPaneLinger = 1.5f;

        /// <summary>Field of view of the wide shot, in degrees.</summary>
        public const float WideFieldOfView = 60f;

        /// <summary>How much room the wide shot leaves around what it frames.</summary>
        public const float WideMargin = 1.2f;

        /// <summary>Nearest the wide shot stands to what it frames, in metres.</summary>
        public const float WideLeast = 120f;

        /// <summary>How far behind the troll the chase shot stands, in metres of the troll.</summary>
        public const float ChaseBack = 10f;

        /// <summary>How far to the side the chase shot stands, in metres of the troll.</summary>
        public const float ChaseSide = 6f;

        /// <summary>How far above the troll the chase shot stands, in metres of the troll.</summary>
        public const float ChaseLift = 5f;

        /// <summary>How far ahead of the troll the chase shot looks, in metres of the troll.</summary>
        public const float ChaseAhead = 20f;

        /// <summary>Seconds the chase shot is held after the troll is gone.</summary>
        public const float ChaseAfterglow = 0.8f;

        /// <summary>Most seconds of flight a replay shows.</summary>
        public const float ReplaySeconds = 0.5f;

        /// <summary>How many times slower than real time a replay runs.</summary>
        public const float ReplaySlow = 4f;

        /// <summary>Fewest frames a replay is shown with.</summary>
        public const int ReplayLeast = 3;

        /// <summary>Most frames kept for a replay.</summary>
        public const int ReplayKept = 24;

        /// <summary>Clearance the chase shot keeps above the ground, in metres.</summary>
        public const float ChaseClearance = 2f;

        /// <summary>
        /// Most seconds a pane can bank in EyesDue, however long it goes undrawn.
        /// </summary>
        private const float OwedCeiling = 60f;

        public static float Size(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting))
                return DefaultSize;
            return setting < MinSize ? MinSize : setting > MaxSize ? MaxSize : setting;
        }

        /// <summary>The camera's distance for a setting, held to its range.</summary>
        public static float Distance(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting))
                return DefaultDistance;
            return setting < MinDistance ? MinDistance : setting > MaxDistance ? MaxDistance : setting;
        }

        /// <summary>How much further back the camera stands than a view point
        /// <paramref name="viewPointDistance"/> metres behind what it watches.</summary>
        public static float PullBack(float setting, float viewPointDistance)
        {
            if (float.IsNaN(viewPointDistance) || float.IsInfinity(viewPointDistance)
                || viewPointDistance < 0f)
                return 0f;
            return Distance(setting) - viewPointDistance;
        }

        /// <summary>The camera's distance for a setting, further for a big troll.</summary>
        public static float DistanceFor(float setting, bool big) =>
            Distance(setting) * (big ? BigDistanceFactor : 1f);

        /// <summary>Degrees the camera is turned to one side: only for a big troll.</summary>
        public static float SideFor(bool big) => big ? BigSideDegrees : 0f;

        /// <summary>How far to put the camera, behind and to one side, so that it stands
        /// <paramref name="distance"/> from what it watches when the view point is
        /// <paramref name="viewPointDistance"/> metres behind it.</summary>
        public static void Place(float distance, float sideDegrees, float viewPointDistance,
            out float back, out float right, out float turn)
        {
            back = 0f;
            right = 0f;
            turn = 0f;
            if (float.IsNaN(distance) || float.IsInfinity(distance) || distance <= 0f
                || float.IsNaN(viewPointDistance) || float.IsInfinity(viewPointDistance)
                || viewPointDistance < 0f)
                return;

            // Held to ±80 degrees, and 0 when not finite.
            float side = float.IsNaN(sideDegrees) || float.IsInfinity(sideDegrees) ? 0f
                : sideDegrees < -80f ? -80f : sideDegrees > 80f ? 80f : sideDegrees;
            double a = side * Math.PI / 180.0;

            // Distance 7.2 (a big troll's 4.5 x 1.6) at 20 degrees, with the view point 2 m back,
            // gives back 4.77 and right -2.46. A positive side turn therefore puts the camera to
            // the left. Unusable input leaves all three at 0.
            back = (float)(distance * Math.Cos(a) - viewPointDistance);
            right = (float)(-distance * Math.Sin(a));
            turn = side;
        }

        /// <summary>
        /// Ease in and ease out, so the canvas accelerates off the screen and decelerates into
        /// place.
        /// </summary>
        public static float Ease(float x)
        {
            if (!(x > 0f))
                return 0f;
            if (x >= 1f)
                return 1f;
            return x * x * (3f - 2f * x);
        }

        /// <summary>The canvas's state after a given time, ease and all. A negative time means
        /// that event has not happened.</summary>
        public static TrollCamState At(float sinceOpen, float sinceLost)
        {
            return At(sinceOpen, sinceLost, StaticSeconds);
        }

        /// <summary>As <see cref="At(float, float)"/>, with the radio cut running for as long as
        /// asked, but never shorter than <see cref="StaticSeconds"/>.</summary>
        public static TrollCamState At(float sinceOpen, float sinceLost, float staticSeconds)
        {
            // NaN, infinite or anything under 0.6 falls back to 0.6.
            float holds = staticSeconds >= StaticSeconds && !float.IsInfinity(staticSeconds)
                ? staticSeconds : StaticSeconds;

            // Here opened is true once the canvas has opened at all.
            bool opened = sinceOpen >= 0f;
            bool lost = sinceLost >= 0f;

            if (!opened)
                return new TrollCamState { Phase = lost ? TrollCamPhase.Gone : TrollCamPhase.Waiting, Shown = 0f };

            float rising = Ease(sinceOpen / SlideSeconds);

            if (!lost)
                return new TrollCamState { Phase = TrollCamPhase.Live, Shown = rising };

            // When the loss arrived before anything opened, there is nothing of it to hold.
            if (sinceLost > sinceOpen)
                return new TrollCamState { Phase = TrollCamPhase.Gone, Shown = 0f };

            if (!(sinceLost >= holds))
                return new TrollCamState { Phase = TrollCamPhase.Lost, Shown = rising };

            // Falls over 0.35 s after the hold. With the default hold, a sinceLost of 0.775 gives
            // falling 0.5, and at 0.95 the canvas is Gone.
            float falling = 1f - Ease((sinceLost - holds) / SlideSeconds);
            return falling <= 0f
                ? new TrollCamState { Phase = TrollCamPhase.Gone, Shown = 0f }
                : new TrollCamState { Phase = TrollCamPhase.Leaving, Shown = rising * falling };
        }

        /// <summary>The rectangle of a canvas on a screen: how wide and tall it is and where its
        /// top-left corner sits. <paramref name="shown"/> runs from nought, just off the edge it
        /// slides in from, to one, at rest. With no side, or no screen, the window is
        /// empty.</summary>
        public static TrollCamWindow Window(float screenWidth, float screenHeight,
            TrollCamSide side, float size, float shown)
        {
            // A NaN screen size fails the test as well and gives an empty window.
            if (side == TrollCamSide.Off ||
                !(screenWidth >= 1f) || !(screenHeight >= 1f) ||
                float.IsInfinity(screenWidth) || float.IsInfinity(screenHeight))
                return default;

            // For 1920 × 1080 at 0.26 the height is 280.8 and the width 499.2, under the 864 cap.
            // It rests at y 291.6 with a 21.6 margin.
            float height = Size(size) * screenHeight;
            float width = height * Aspect;

            // Held to a share of the screen width, keeping its shape.
            float widest = MaxWidthShare * screenWidth;
            if (width > widest)
            {
                width = widest;
                height = width / Aspect;
            }

            float margin = MarginShare * screenHeight;
            float rested = MiddleShare * screenHeight - height * 0.5f;

            // Kept inside the screen, a margin from either edge.
            float ceiling = screenHeight - margin - height;
            // The ceiling is applied first, so a canvas too tall for both margins ends pinned to
            // the top margin.
            if (rested > ceiling)
                rested = ceiling;
            if (rested < margin)
                rested = margin;

            // How far the canvas travels from off the screen to its rest.
            float away = width + margin;
            float slid = float.IsNaN(shown) ? 0f : shown < 0f ? 0f : shown > 1f ? 1f : shown;

            // At shown 1 it sits one margin in from its edge: x 21.6 on the left, or 1399.2 on the
            // right in the example. At 0 it lies just past that edge.
            float x = side == TrollCamSide.Left
                ? -width + away * slid
                : screenWidth - away * slid;

            return new TrollCamWindow { X = x, Y = rested, Width = width, Height = height };
        }

        /// <summary>The height in pixels to draw the eyes in, for a canvas of that height on
        /// screen, and the width that keeps the canvas's shape.</summary>
        public static void PictureSize(float windowHeight, out int width, out int height)
        {
            // NaN counts as the smallest height. The result is always from 90 to 480.
            float screen = float.IsNaN(windowHeight) ? MinPictureHeight : windowHeight;

            int h = screen >= MaxPictureHeight ? MaxPictureHeight
                : screen <= MinPictureHeight ? MinPictureHeight
                : (int)Math.Round(screen);

            // Both sides are rounded down to even numbers, so a 280.8 high window gives 280 × 498.
            h -= h % 2;
            int w = (int)Math.Round(h * (double)Aspect);
            w -= w % 2;

            width = w;
            height = h;
        }

        /// <summary>Whether a fresh frame is owed, and how much of one is carried into the next.
        /// <paramref name="owed"/> is seconds banked so far - negative or not a number at all
        /// means nothing is banked yet, and a picture is owed at once - and
        /// <paramref name="frameSeconds"/> is the time this game frame stands for. No more than
        /// <see cref="MaxPicturesPerSecond"/> come out.</summary>
        public static bool PictureDue(ref float owed, float frameSeconds)
        {
            float gap = 1f / MaxPicturesPerSecond;

            // A first call, or one after a reset, banks a full gap and then adds this frame, so it
            // draws at once.
            if (float.IsNaN(owed) || owed < 0f)
                owed = gap;
            if (frameSeconds > 0f && !float.IsInfinity(frameSeconds))
                owed += frameSeconds;

            // The 0.999 lets time that reaches a gap only through float rounding still count. At
            // 60 frames a second, after the first two pictures one comes every other frame.
            if (owed < gap * 0.999f)
                return false;

            owed -= gap;
            if (owed < 0f)
                owed = 0f;

            // So an arrears of a long gap comes out one picture, not a burst of them.
            if (owed > gap)
                owed = gap;
            return true;
        }

        /// <summary>How much either canvas is grown while the pair shows, for the setting given:
        /// anything that is not a number is the default, and the setting is held to its
        /// range.</summary>
        public static float SplitGrow(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting))
                return DefaultSplitGrow;
            return setting < MinSplitGrow ? MinSplitGrow
                : setting > MaxSplitGrow ? MaxSplitGrow : setting;
        }

        /// <summary>How much either canvas is sized at <paramref name="sinceSplit"/> seconds
        /// past the pair taking over the screen, for the setting given: one before that and at
        /// an input that is not a number, easing to the setting over
        /// <see cref="SlideSeconds"/>.</summary>
        public static float GrowAt(float sinceSplit, float grow)
        {
            if (float.IsNaN(sinceSplit) || sinceSplit < 0f)
                return 1f;
            float at = SplitGrow(grow);
            // With grow 1.2, halfway through the slide (0.175 s) the size is 1.1.
            return 1f + (at - 1f) * Ease(sinceSplit / SlideSeconds);
        }

        /// <summary>Pane <paramref name="pane"/> of two cut side by side out of a window, with
        /// <paramref name="gap"/> between them: the width split evenly, so the halves are equal.
        /// A window with no size in it, or a pane other than zero and one, is empty.</summary>
        public static TrollCamWindow Half(TrollCamWindow window, int pane, float gap)
        {
            if (pane < 0 || pane > 1 || !(window.Width > 0f) || !(window.Height > 0f))
                return default;

            float between = float.IsNaN(gap) || gap < 0f ? 0f : gap;
            // A 500 wide window with a 3 gap gives two panes of 248.5, the second starting 251.5
            // in. A gap as wide as the window leaves nothing, and a NaN or negative gap counts as
            // none.
            float wide = (window.Width - between) * 0.5f;
            if (!(wide > 0f))
                return default;

            return new TrollCamWindow
            {
                X = window.X + pane * (wide + between),
                Y = window.Y,
                Width = wide,
                Height = window.Height
            };
        }

        /// <summary>Pane <paramref name="pane"/> of four laid two by two over a window, read
        /// left to right and top to bottom: zero top left, one top right, two bottom left, three
        /// bottom right, with <paramref name="gap"/> between them both ways about. Each pane is
        /// an equal quarter, and a window with no size in it is empty, the same as
        /// <see cref="Half"/>.</summary>
        public static TrollCamWindow Quarter(TrollCamWindow window, int pane, float gap)
        {
            if (pane < 0 || pane > 3 || !(window.Width > 0f) || !(window.Height > 0f))
                return default;

            float between = float.IsNaN(gap) || gap < 0f ? 0f : gap;
            float wide = (window.Width - between) * 0.5f;
            float tall = (window.Height - between) * 0.5f;
            if (!(wide > 0f) || !(tall > 0f))
                return default;

            // The column is the low bit of the pane and the row the high one.
            int column = pane % 2;
            int row = pane / 2;
            return new TrollCamWindow
            {
                X = window.X + column * (wide + between),
                Y = window.Y + row * (tall + between),
                Width = wide,
                Height = tall
            };
        }

        /// <summary>The picture size for a pane of that size on screen, as
        /// <see cref="PictureSize"/> but keeping the pane's own aspect.</summary>
        public static void PaneSize(float paneWidth, float paneHeight,
            out int width, out int height)
        {
            // NaN, zero, negative or infinite sides fall back to 16:9.
            float aspect = paneWidth > 0f && paneHeight > 0f
                && !float.IsInfinity(paneWidth) && !float.IsInfinity(paneHeight)
                ? paneWidth / paneHeight : Aspect;
            float screen = float.IsNaN(paneHeight) ? MinPictureHeight : paneHeight;

            int h = screen >= MaxPictureHeight ? MaxPictureHeight
                : screen <= MinPictureHeight ? MinPictureHeight
                : (int)Math.Round(screen);

            h -= h % 2;
            int w = (int)Math.Round(h * (double)aspect);
            w -= w % 2;

            // The width is never under 2, even for a sliver of a pane; the height is already never
            // under 90.
            width = w < 2 ? 2 : w;
            height = h;
        }

        /// <summary>Where to stand a camera, off to the right of a heading, so that every usable
        /// point given is in frame at the field of view and aspect given, with
        /// <paramref name="margin"/> to spare and no nearer than <paramref name="least"/>.
        /// False when there is no usable point.</summary>
        public static bool WideShot(double[] x, double[] y, double[] z, int count,
            double headingX, double headingZ, double fovDegrees, double aspect,
            double margin, double least,
            out double camX, out double camY, out double camZ,
            out double lookX, out double lookY, out double lookZ)
        {
            camX = camY = camZ = lookX = lookY = lookZ = 0d;
            if (x == null || y == null || z == null || count <= 0
                || count > x.Length || count > y.Length || count > z.Length)
                return false;

            double headX = headingX, headZ = headingZ;
            // A zero or NaN heading is taken as +z.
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
            // For a heading of +z, right is +x.
            double rightX = headZ, rightZ = -headX;

            double alongLow = double.PositiveInfinity, alongHigh = double.NegativeInfinity;
            double upLow = double.PositiveInfinity, upHigh = double.NegativeInfinity;
            double acrossLow = double.PositiveInfinity, acrossHigh = double.NegativeInfinity;
            int used = 0;
            for (int i = 0; i < count; i++)
            {
                // A point with any non-finite coordinate is skipped in both passes.
                if (!Usable(x[i], y[i], z[i]))
                    continue;
                double along = x[i] * headX + z[i] * headZ;
                double across = x[i] * rightX + z[i] * rightZ;
                alongLow = Math.Min(alongLow, along);
                alongHigh = Math.Max(alongHigh, along);
                acrossLow = Math.Min(acrossLow, across);
                acrossHigh = Math.Max(acrossHigh, across);
                upLow = Math.Min(upLow, y[i]);
                upHigh = Math.Max(upHigh, y[i]);
                used++;
            }
            if (used == 0)
                return false;

            double midAlong = 0.5 * (alongLow + alongHigh);
            double midUp = 0.5 * (upLow + upHigh);
            double midAcross = 0.5 * (acrossLow + acrossHigh);

            // Fov outside (1, 170], aspect at or under 0.05, and margin under 1 fall back to 60
            // degrees, 16:9 and 1; so do NaN and infinity.
            double fov = double.IsNaN(fovDegrees) || !(fovDegrees > 1d) || fovDegrees > 170d
                ? WideFieldOfView : fovDegrees;
            double tall = Math.Tan(0.5 * fov * Math.PI / 180.0);
            double wide = tall * (double.IsNaN(aspect) || !(aspect > 0.05) || double.IsInfinity(aspect)
                ? Aspect : aspect);
            double spare = double.IsNaN(margin) || !(margin >= 1d) || double.IsInfinity(margin)
                ? 1d : margin;

            // Each point is set back far enough to be inside the frame, seen from the side.
            double back = 0d;
            for (int i = 0; i < count; i++)
            {
                if (!Usable(x[i], y[i], z[i]))
                    continue;
                double along = x[i] * headX + z[i] * headZ;
                double across = x[i] * rightX + z[i] * rightZ;
                // The camera stands to the right of the centre and looks back across it. A point
                // is (back - its across offset) deep from the camera, and it fits when that depth
                // times the half-angle tangent covers its offset along or up. So a point on the
                // camera's side needs more.
                double need = Math.Max(Math.Abs(along - midAlong) / wide,
                    Math.Abs(y[i] - midUp) / tall) + (across - midAcross);
                back = Math.Max(back, need);
            }
            // Margin scales the whole distance, then least is the floor. At 60 degrees, tall is
            // 0.577 and wide 1.026, so points 100 m either side along the heading need 97.4, or
            // 116.9 with margin 1.2, and least 120 wins.
            back = Math.Max(back * spare, double.IsNaN(least) || least < 0d ? 0d : least);

            lookX = midAlong * headX + midAcross * rightX;
            lookZ = midAlong * headZ + midAcross * rightZ;
            lookY = midUp;
            camX = lookX + rightX * back;
            camZ = lookZ + rightZ * back;
            // The camera stands level with the centre, so the offsets above and below are equal.
            camY = midUp;
            return true;
        }

        /// <summary>How long a replay of <paramref name="span"/> seconds of flight runs: no more
        /// than <see cref="ReplaySeconds"/> of it, slowed by <see cref="ReplaySlow"/>.</summary>
        public static float ReplayDuration(float span)
        {
            if (!(span > 0f) || float.IsInfinity(span))
                return 0f;
            // 0.3 s of flight plays for 1.2 s, and anything from 0.5 s up plays for 2 s.
            return Math.Min(span, ReplaySeconds) * ReplaySlow;
        }

        /// <summary>Which of <paramref name="frames"/> a replay shows <paramref name="since"/>
        /// seconds into it, or -1 when it is not running.</summary>
        public static int ReplayFrame(float since, float duration, int frames)
        {
            if (!(since >= 0f) || !(duration > 0f) || since >= duration || frames <= 0
                || float.IsInfinity(duration))
                return -1;
            // With 24 frames over 2 s, 1 s in shows frame 12. The clamp catches rounding at the
            // ends.
            int frame = (int)Math.Floor(since / duration * frames);
            return frame < 0 ? 0 : frame >= frames ? frames - 1 : frame;
        }

        /// <summary>Where to stand a camera behind, beside and above a troll flying nose first,
        /// looking ahead of it, and which way is up for it. <paramref name="metre"/> scales
        /// every distance. False when the numbers give no shot.</summary>
        public static bool ChaseShot(double bx, double by, double bz,
            double nx, double ny, double nz, double headingX, double headingZ, double metre,
            out double camX, out double camY, out double camZ,
            out double lookX, out double lookY, out double lookZ,
            out double upX, out double upY, out double upZ)
        {
            // On false, up is still (0, 1, 0) and everything else is 0.
            camX = camY = camZ = lookX = lookY = lookZ = upX = upZ = 0d;
            upY = 1d;
            // A single sum turns a NaN or infinity in any of these into a non-finite total, and
            // also refuses finite values whose sum overflows. The heading is checked on its own
            // below.
            double all = bx + by + bz + nx + ny + nz + metre;
            if (double.IsNaN(all) || double.IsInfinity(all) || !(metre > 0d))
                return false;

            double nose = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (!(nose > 1e-9))
                return false;
            nx /= nose;
            ny /= nose;
            nz /= nose;

            double headX = headingX, headZ = headingZ;
            double h = Math.Sqrt(headX * headX + headZ * headZ);
            // An unusable heading falls back to the level part of the nose, and a nose pointing
            // straight up or down falls back to +z.
            if (double.IsNaN(h) || double.IsInfinity(h) || !(h > 1e-9))
            {
                headX = nx;
                headZ = nz;
                h = Math.Sqrt(headX * headX + headZ * headZ);
                if (!(h > 1e-6))
                {
                    headX = 0d;
                    headZ = 1d;
                    h = 1d;
                }
            }
            headX /= h;
            headZ /= h;
            double rightX = headZ, rightZ = -headX;

            // Up is the nose crossed with the right hand.
            double liftX = ny * rightZ;
            double liftY = nz * rightX - nx * rightZ;
            double liftZ = -ny * rightX;
            double lift = Math.Sqrt(liftX * liftX + liftY * liftY + liftZ * liftZ);
            // When the nose runs along the right hand the cross product vanishes, so world up is
            // used.
            if (!(lift > 1e-6))
            {
                liftX = 0d;
                liftY = 1d;
                liftZ = 0d;
            }
            else
            {
                liftX /= lift;
                liftY /= lift;
                liftZ /= lift;
            }

            // Side is up crossed with the nose, and in level flight it matches the right hand. For
            // a nose of +z at metre 1 from the origin, the camera is at (6, 5, -10), looks at (0,
            // 0, 20) and has up (0, 1, 0).
            double sideX = liftY * nz - liftZ * ny;
            double sideY = liftZ * nx - liftX * nz;
            double sideZ = liftX * ny - liftY * nx;
            double side = Math.Sqrt(sideX * sideX + sideY * sideY + sideZ * sideZ);
            if (side > 1e-9)
            {
                sideX /= side;
                sideY /= side;
                sideZ /= side;
            }

            camX = bx + (-nx * ChaseBack + sideX * ChaseSide + liftX * ChaseLift) * metre;
            camY = by + (-ny * ChaseBack + sideY * ChaseSide + liftY * ChaseLift) * metre;
            camZ = bz + (-nz * ChaseBack + sideZ * ChaseSide + liftZ * ChaseLift) * metre;
            lookX = bx + nx * ChaseAhead * metre;
            lookY = by + ny * ChaseAhead * metre;
            lookZ = bz + nz * ChaseAhead * metre;
            upX = liftX;
            upY = liftY;
            upZ = liftZ;
            return true;
        }

        /// <summary>Which panes are owed a fresh picture this frame, a bit per pane, for up to
        /// thirty of them: at most <paramref name="mostPerFrame"/>, those that have banked the
        /// most first. <paramref name="owed"/> is each pane's banked seconds, negative or not a
        /// number when nothing is banked yet.</summary>
        public static int EyesDue(float[] owed, bool[] live, float frameSeconds, float perSecond,
            int mostPerFrame)
        {
            if (owed == null || live == null)
                return 0;

            // Only the first 30 panes are considered, and bit i of the result stands for pane i.
            int count = Math.Min(Math.Min(owed.Length, live.Length), 30);
            // A rate that is not positive and finite falls back to 30 a second.
            float gap = perSecond > 0f && !float.IsInfinity(perSecond) ? 1f / perSecond : 1f / 30f;
            bool framed = frameSeconds > 0f && !float.IsInfinity(frameSeconds);

            for (int i = 0; i < count; i++)
            {
                if (!live[i])
                    continue;
                // A pane with nothing banked starts at exactly one gap, without this frame's time,
                // so it is due at once. Panes that are not live bank nothing.
                if (float.IsNaN(owed[i]) || owed[i] < 0f)
                    owed[i] = gap;
                else if (framed)
                    owed[i] = Math.Min(owed[i] + frameSeconds, OwedCeiling);
            }

            int chosen = 0;
            // Zero or negative is taken as 1.
            int mosts = mostPerFrame < 1 ? 1 : mostPerFrame;
            for (int pass = 0; pass < mosts; pass++)
            {
                int best = -1;
                for (int i = 0; i < count; i++)
                {
                    if (!live[i] || (chosen & (1 << i)) != 0)
                        continue;
                    if (owed[i] < gap * 0.999f)
                        continue;
                    // Strictly greater, so on a tie the lower pane wins.
                    if (best < 0 || owed[i] > owed[best])
                        best = i;
                }
                if (best < 0)
                    break;

                chosen |= 1 << best;
                // At 15 a second and two a frame, banked owed of {0.1, 0.2, 0.07} draws pane 1 and
                // then pane 0, leaving them at 0.067 and 0.033; pane 2 waits.
                owed[best] -= gap;
                if (owed[best] < 0f)
                    owed[best] = 0f;
                if (owed[best] > gap)
                    owed[best] = gap;
            }
            return chosen;
        }

        private static bool Usable(double x, double y, double z) =>
            !double.IsNaN(x) && !double.IsNaN(y) && !double.IsNaN(z)
            && !double.IsInfinity(x) && !double.IsInfinity(y) && !double.IsInfinity(z);
    }
}
