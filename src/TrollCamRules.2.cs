using System;

namespace WeaponsOfMassDestruction
{
    // Which side of the screen the camera window slides in from; None shows nothing.
    //
    // Coordinates here are in the game's terms: the origin is the bottom left of the
    // screen.
    public enum TrollCamSide { None, Left, Right }

    // Where the window is in its life.
    public enum TrollCamPhase {
        // Nothing is shown.
        Hidden,
        // The window is on screen, or sliding on.
        Live,
        // Sliding off.
        Leaving,
        // What it followed was just lost; the window holds before sliding off.
        Lost,
        // After the slide off. Nothing is shown.
        Gone,
    }

    // The phase, and how far the window is slid on: 0 off screen, 1 fully on.
    public readonly struct TrollCamState
    {
        public TrollCamPhase Phase { get; init; }
        public float Shown { get; init; }     // 0 off screen, 1 fully on
    }

    // Where the window is, and how big.
    public readonly struct TrollCamWindow
    {
        public float X { get; init; }
        public float Y { get; init; }
        public float Width { get; init; }
        public float Height { get; init; }
    }

    // Pure maths, for the same reason as the rest of these rules: the slide, the hold and
    // the placement can then be checked with a harness.
    public static class TrollCamRules
    {
        // A window is 16:9. Its size is given by its height and its width follows, so the
        // picture is never stretched.
        public const float Aspect = 16f / 9f;

        // The window's height as a share of the screen height, and its limits.
        public const float DefaultSize = 0.26f;
        public const float MinSize = 0.15f;
        public const float MaxSize = 0.5f;

        // The widest the window may be, as a share of the screen width; the margin, as a
        // share of the screen height; and where the middle of the window sits, as a share
        // of the screen height.
        public const float MaxWidthShare = 0.45f;
        public const float MarginShare = 0.02f;
        public const float MiddleShare = 0.4f;

        // How long a slide takes, and how long the window holds after losing sight.
        public const float SlideSeconds = 0.35f;
        public const float StaticSeconds = 0.6f;

        // The tallest picture rendered, in lines.
        public const int MaxPictureHeight = 480;

        // The shortest picture rendered, in lines.
        public const int MinPictureHeight = 90;

        // The most pictures rendered a second.
        public const float MaxPicturesPerSecond = 30f;

        // The camera distance, and its limits.
        public const float DefaultDistance = 4.5f;
        public const float MinDistance = 2f;
        public const float MaxDistance = 15f;

        // The size the settings ask for, held to its limits.
        public static float Size(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting)) return DefaultSize;
            return setting < MinSize ? MinSize : setting > MaxSize ? MaxSize : setting;
        }

        // The distance the settings ask for, held to its limits.
        public static float Distance(float setting)
        {
            if (float.IsNaN(setting) || float.IsInfinity(setting)) return DefaultDistance;
            return setting < MinDistance ? MinDistance
                : setting > MaxDistance ? MaxDistance : setting;
        }

        // How far the camera has to be pulled back to sit where the setting asks: the
        // difference between the wanted distance and the current one. Zero when the
        // current one is unusable.
        public static float PullBack(float setting, float viewPointDistance)
        {
            if (float.IsNaN(viewPointDistance) || float.IsInfinity(viewPointDistance)
                || viewPointDistance < 0f) return 0f;
            return TrollCamRules.Distance(setting) - viewPointDistance;
        }

        // The slide's easing: smoothstep, clamped to 0..1.
        public static float Ease(float x)
        {
            if (!(x > 0f)) return 0f;
            return x >= 1f ? 1f : x * x * (3f - 2f * x);
        }

        // Where the window is, given the seconds since it opened and since what it
        // follows was lost. Negative for either means it did not happen.
        //
        // After losing sight the window holds for StaticSeconds, then slides off over
        // SlideSeconds.
        public static TrollCamState At(float sinceOpen, float sinceLost)
        {
            bool open = sinceOpen >= 0f, away = sinceLost >= 0f;
            if (!open)
                return new TrollCamState {
                    Phase = away ? TrollCamPhase.Gone : TrollCamPhase.Hidden, Shown = 0f,
                };

            float slid = Ease(sinceOpen / SlideSeconds);
            if (!away)
                return new TrollCamState { Phase = TrollCamPhase.Live, Shown = slid };

            // A loss counted from before the window opened means it never showed, so it is treated
            // as gone.
            if (sinceLost > sinceOpen)
                return new TrollCamState { Phase = TrollCamPhase.Gone, Shown = 0f };

            // During the hold, the window keeps whatever the opening slide had reached.
            if (sinceLost < StaticSeconds)
                return new TrollCamState { Phase = TrollCamPhase.Lost, Shown = slid };

            float left = 1f - Ease((sinceLost - StaticSeconds) / SlideSeconds);
            if (!(left > 0f))
                return new TrollCamState { Phase = TrollCamPhase.Gone, Shown = 0f };

            // Multiplying by slid lets a window lost mid-opening leave from where it had got to.
            return new TrollCamState { Phase = TrollCamPhase.Leaving, Shown = slid * left };
        }

        // Where the window should sit, in the game's own pixels.
        //
        // The height is given by its share of the screen and the width by the aspect;
        // when the width would pass its share of the screen, the width is capped and the
        // height follows, so the picture stays the right shape. The window is kept
        // within the margin top and bottom, and slides in from its side by `shown`.
        public static TrollCamWindow Window(
            float screenWidth, float screenHeight, TrollCamSide side, float size, float shown)
        {
            // The negated comparisons also turn NaN screen sizes away; an empty window is zero in
            // every field.
            if (side == TrollCamSide.None
                || !(screenWidth >= 1f) || !(screenHeight >= 1f)
                || float.IsInfinity(screenWidth) || float.IsInfinity(screenHeight))
                return new TrollCamWindow();

            float height = Size(size) * screenHeight;
            float width = height * Aspect;

            float max_width = MaxWidthShare * screenWidth;
            // On 1920 by 1080 at 0.26, the height 280.8 gives width 499.2, under the 864 cap.
            if (width > max_width) { width = max_width; height = width / Aspect; }

            float margin = MarginShare * screenHeight;
            float slid = float.IsNaN(shown) ? 0f : shown < 0f ? 0f : shown > 1f ? 1f : shown;

            float y = MiddleShare * screenHeight - height * 0.5f;
            float biggest_y = screenHeight - margin - height;
            // The top clamp comes first, so on a screen too short for both margins the bottom
            // margin wins.
            if (y > biggest_y) y = biggest_y;
            if (y < margin) y = margin;

            float beyond = width + margin;
            // At slid 0 the window lies wholly off its side. At 1 it sits one margin in from the
            // edge.
            float x = side == TrollCamSide.Left ? -width + beyond * slid
                : screenWidth - beyond * slid;

            return new TrollCamWindow { X = x, Y = y, Width = width, Height = height };
        }

        // The picture size for a window of this height: the height held between
        // MinPictureHeight and MaxPictureHeight, the width from the aspect, both even.
        public static void PictureSize(float windowHeight, out int width, out int height)
        {
            float wanted = float.IsNaN(windowHeight) ? MinPictureHeight : windowHeight;
            int lines = wanted >= MaxPictureHeight ? MaxPictureHeight
                : wanted <= MinPictureHeight ? MinPictureHeight : (int)Math.Round(wanted);
            // 281 lines become 280, and 280 * 16 / 9 = 497.8 gives 498 across.
            lines -= lines % 2;

            int across = (int)Math.Round(lines * (double)Aspect);
            across -= across % 2;
            width = across;
            height = lines;
        }

        // Whether a picture is due, at no more than MaxPicturesPerSecond.
        //
        // `owed` banks the frame time; a picture is due once a whole interval is banked,
        // and the bank never holds more than one interval, so no frame is dropped and no
        // more than the rate is paid for.
        public static bool PictureDue(ref float owed, float frameSeconds)
        {
            const float Interval = 1f / MaxPicturesPerSecond;
            // A bad bank is reset to one full interval, so the next call renders at once.
            if (float.IsNaN(owed) || owed < 0f) owed = Interval;
            if (frameSeconds > 0f && !float.IsInfinity(frameSeconds)) owed += frameSeconds;
            // The 0.999 factor lets float rounding not make a due picture wait one more frame.
            if (owed < Interval * 0.999f) return false;

            owed -= Interval;
            if (owed < 0f) owed = 0f;
            // Capping the bank at one interval stops a long stall from paying out a burst of
            // pictures.
            if (owed > Interval) owed = Interval;
            return true;
        }
    }
}
