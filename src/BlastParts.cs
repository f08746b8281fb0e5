/*
 * Flags for a blast's parts; All joins Looks, Sweep and Crater, and None is zero.
 */
using System;

namespace WeaponsOfMassDestruction
{
    [Flags]
    public enum BlastParts
    {
        None = 0,
        Looks = 1,
        Sweep = 2,
        Crater = 4,
        All = Looks | Sweep | Crater,
    }
}
