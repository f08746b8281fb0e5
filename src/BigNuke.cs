using System;

namespace WeaponsOfMassDestruction;

/// <summary>
/// Exact values for Troll's nuke (BigFireball).  It is three times the ordinary
/// fireball in every way except how long it burns - 1.7320508 times as long.
/// Values that would overflow, go negative or come out NaN fall back to zero.  Pure.
/// </summary>
public static class BigNuke
{
    /// <summary>How much bigger the nuke is in every way but time.</summary>
    public const float Factor = 3f;

    /// <summary>How much longer it burns: the square root of 3.</summary>
    public const float TimeFactor = 1.7320508f;

    /// <summary>The size a weapon must have to count as the nuke: at least 2.</summary>
    public const float BigFrom = 2f;

    /// <summary>The phrase said before the nuke is thrown.</summary>
    public const string DefaultPhrase = "Forgive me Allfather for what I am about to do";

    /// <summary>Every default form, pipe-separated.</summary>
    public const string DefaultPhrases = DefaultPhrase + "|Forgive me Allfather for what I'm about to do";

    /// <summary>How much bigger the figure is shown.</summary>
    public const float FigureFactor = 3f;

    /// <summary>The furthest a figure should ever see reach, whatever higher numbers say.</summary>
    public const float MostRange = 1200f;

    /// <summary>True for any weapon size that stands for the nuke.</summary>
    public static bool IsBig(float scale) => scale >= BigFrom && !float.IsInfinity(scale);

    /// <summary>The multiplier a creature gets when it is, or is made, big.</summary>
    public static float Scale(bool big) => big ? Factor : 1f;

    /// <summary>The size to put in the weapon's <c>m_scale</c>: the weapon draws it itself.</summary>
    public static float Shown(float orderScale) => IsBig(orderScale) ? Factor : 1f;

    /// <summary>A length or distance scaled for the nuke.</summary>
    public static float Length(float ordinary, bool big) => big ? ordinary * Factor : ordinary;

    /// <summary>A duration scaled for the nuke.</summary>
    public static float Seconds(float ordinary, bool big) => big ? ordinary * TimeFactor : ordinary;

    /// <summary>The blast radius for a setting: a usable number, capped at the most, or zero.</summary>
    public static float Radius(float setting, bool big, float most)
    {
        // A zero, negative, NaN or infinite setting gives no blast at all. The test `!(setting >
        // 0f)` is what catches NaN.
        if (float.IsNaN(setting) || float.IsInfinity(setting) || !(setting > 0f)) return 0f;
        float size = big ? setting * Factor : setting;
        // A cap of zero or less means no cap. For example, setting 10 on the nuke gives 30, and a
        // cap of 25 brings that down to 25.
        return most > 0f && size > most ? most : size;
    }

    /// <summary>Where the far edge of the flight runs out, in metres: never beyond <see cref="MostRange"/>.</summary>
    public static float Range(float setting, bool big)
    {
        // Unusable settings give zero range rather than falling through to the cap.
        if (float.IsNaN(setting) || float.IsInfinity(setting) || !(setting > 0f)) return 0f;
        // For example, 500 on the nuke is 1500, which is held to 1200. 300 on an ordinary weapon
        // stays 300.
        return Math.Min(big ? setting * Factor : setting, MostRange);
    }
}
