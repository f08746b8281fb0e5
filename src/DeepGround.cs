using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Digging <b>below</b> the game's own limit of 8 m under where the world
    /// made the ground. Two patches: after <c>TerrainComp.ApplyToHeightmap</c>,
    /// where a stored level change goes deeper than 8 m, the height is
    /// rewritten as the original height plus the level and smooth changes,
    /// clamped to <c>[-60, 8]</c> instead; around
    /// <c>TerrainComp.InternalDoOperation</c>, the stored changes that went
    /// deeper than 8 m are restored after the device's own operation. Every
    /// other change is left exactly as the game made it. If the patches do
    /// not apply, craters stay within 8 m and the session says so.
    /// </summary>
    internal static class DeepGround
    {
        private static bool s_installed = false;

        /// True when the patch holds, false when the setting-up said why not.
        public static bool Ready { get; private set; }

        /// Why the depth stayed at 8 m (the setting-up's own words), null when
        /// it is open (or the mod stayed off).
        public static string Fault { get; private set; }

        internal static void Install(Harmony harmony)
        {
            if (s_installed)
            {
                return;
            }

            s_installed = true;
            MethodInfo patched = null;
            // Set once the first patch is in, so a failure after it knows to take that patch out
            // again.
            bool half = false;
            try
            {
                Type comp = typeof(TerrainComp);
                // The full parameter list is matched, so a game version with another overload is
                // refused here rather than patched wrongly.
                patched = comp.GetMethod(
                    "ApplyToHeightmap",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(Texture2D), typeof(List<float>), typeof(float[]), typeof(float[]), typeof(Heightmap) },
                    null);
                MethodInfo device = comp.GetMethod(
                    "InternalDoOperation",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) },
                    null);
                FieldInfo levelField = comp.GetField("m_levelDelta", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo smoothField = comp.GetField("m_smoothDelta", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo initField = comp.GetField("m_initialized", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (patched == null)
                {
                    Fault = "TerrainComp.ApplyToHeightmap(Texture2D, List<float>, float[], float[], Heightmap) was not found in this game version";
                }
                else if (device == null)
                {
                    Fault = "TerrainComp.InternalDoOperation(Vector3, Vector3, TerrainOp.Settings) was not found in this game version";
                }
                else if (levelField == null || levelField.FieldType != typeof(float[])
                         || smoothField == null || smoothField.FieldType != typeof(float[])
                         || initField == null || initField.FieldType != typeof(bool))
                {
                    Fault = "TerrainComp.m_levelDelta, m_smoothDelta or m_initialized is not what it was in this game version";
                }
                else
                {
                    harmony.Patch(
                        patched,
                        prefix: new HarmonyMethod(typeof(DeepGround).GetMethod(nameof(BeforeApply), BindingFlags.NonPublic | BindingFlags.Static)),
                        postfix: new HarmonyMethod(typeof(DeepGround).GetMethod(nameof(AfterApply), BindingFlags.NonPublic | BindingFlags.Static)));
                    // On from here: if the second one is refused the first one
                    // must come out again.
                    half = true;
                    harmony.Patch(
                        device,
                        prefix: new HarmonyMethod(typeof(DeepGround).GetMethod(nameof(BeforeOperation), BindingFlags.NonPublic | BindingFlags.Static)),
                        postfix: new HarmonyMethod(typeof(DeepGround).GetMethod(nameof(AfterOperation), BindingFlags.NonPublic | BindingFlags.Static)));
                    Ready = true;
                }
            }
            catch (Exception e)
            {
                Fault = "setting up failed: " + e.GetType().Name + ": " + e.Message;
                if (half)
                {
                    try
                    {
                        // Only this Harmony instance's patches are removed from the method, so
                        // other mods' patches stay.
                        harmony.Unpatch(patched, HarmonyPatchType.All, harmony.Id);
                    }
                    catch (Exception)
                    {
                        Fault += " (and the first patch could not be taken out again: deep ground shows, but a hoe or pickaxe stroke on it lifts it to 8 m)";
                    }
                }
            }

            if (Ready)
            {
                // DigLimit follows Ready, so craters are shaped only as deep as the patches can
                // show.
                CraterProfile.DigLimit = 60f;
                WeaponsOfMassDestructionPlugin.Log?.LogInfo(
                    FormattableString.Invariant($"[Blast] deep craters ready: ground can be dug to {60f:0} m below where the world made it (2 patches: TerrainComp.ApplyToHeightmap, TerrainComp.InternalDoOperation)."));
            }
            else
            {
                CraterProfile.DigLimit = 8f;
                WeaponsOfMassDestructionPlugin.Log?.LogError(
                    "[Blast] deep craters switched off for this session: " + Fault + ". Craters stay within the game's own 8 m, wide and flat-floored.");
            }
        }

        /// <summary>
        /// Before the change is applied: copies the heights when one of the
        /// stored changes reaches further down than the game's own 8 m.
        /// Everything else is skipped, so the device's and every other mod's
        /// edits are never touched.
        /// </summary>
        private static void BeforeApply(
            List<float> heights,
            float[] ___m_levelDelta,
            bool ___m_initialized,
            out float[] __state)
        {
            __state = null;
            try
            {
                float[] level = ___m_levelDelta;
                if (!___m_initialized || heights == null || level == null)
                {
                    return;
                }

                int n = Math.Min(level.Length, heights.Count);
                for (int q = 0; q < n; q++)
                {
                    // Heights are copied only when some level change goes below -8, so ordinary
                    // edits cost no copy.
                    if (level[q] < -8f)
                    {
                        // The copy is taken before the game's method runs, so it holds the heights
                        // before this change.
                        __state = heights.ToArray();
                        return;
                    }
                }
            }
            catch (Exception)
            {
                __state = null;
            }
        }

        /// <summary>
        /// After the change is applied: where a stored level change reaches
        /// past <b>-8</b>, the height becomes the copied height plus the level
        /// and smooth changes, clamped to the open window <c>[-60, 8]</c>.
        /// </summary>
        private static void AfterApply(
            List<float> heights,
            Heightmap hm,
            float[] ___m_levelDelta,
            float[] ___m_smoothDelta,
            float[] __state)
        {
            float[] before = __state;
            if (before == null)
            {
                return;
            }

            // Noted before the try, so the zone is marked as deep even if the rewrite below fails.
            FarZones.NoteDeep(hm);
            try
            {
                float[] level = ___m_levelDelta;
                float[] smooth = ___m_smoothDelta;
                if (heights == null || level == null || smooth == null)
                {
                    return;
                }

                // The shortest of the four lengths bounds the loop, so a size mismatch cannot run
                // past any array.
                int n = Math.Min(Math.Min(level.Length, smooth.Length), Math.Min(before.Length, heights.Count));
                for (int q = 0; q < n; q++)
                {
                    float raw = level[q];
                    if (raw >= -8f)
                    {
                        continue;
                    }

                    // Example: level -30 and smooth +2 give -28, so the height is the copy minus
                    // 28 m; -70 would be clamped to -60.
                    float delta = Mathf.Clamp(raw + smooth[q], -60f, 8f);
                    float height = before[q] + delta;
                    // A NaN or infinite result leaves the game's height at that point as it is.
                    if (!float.IsNaN(height) && !float.IsInfinity(height))
                    {
                        heights[q] = height;
                    }
                }
            }
            catch (Exception)
            {
                // The heights stay as the game left them.
            }
        }

        /// <summary>
        /// The device's own operation: records the stored changes before it
        /// when one of them reaches past <b>-8</b>, and restores those deeper
        /// values afterwards (see <see cref="AfterOperation"/>).
        /// </summary>
        private static void BeforeOperation(float[] ___m_levelDelta, float[] ___m_smoothDelta, out float[][] __state)
        {
            __state = null;
            try
            {
                float[] level = ___m_levelDelta;
                float[] smooth = ___m_smoothDelta;
                // Arrays of unequal length are not recorded, so AfterOperation never pairs a level
                // with the wrong smooth value.
                if (level == null || smooth == null || smooth.Length != level.Length)
                {
                    return;
                }

                for (int q = 0; q < level.Length; q++)
                {
                    if (level[q] < -8f)
                    {
                        // Clones are needed because the operation changes these same arrays in
                        // place.
                        __state = new[] { (float[])level.Clone(), (float[])smooth.Clone() };
                        return;
                    }
                }
            }
            catch (Exception)
            {
                __state = null;
            }
        }

        private static void AfterOperation(float[] ___m_levelDelta, float[] ___m_smoothDelta, float[][] __state)
        {
            if (__state == null)
            {
                return;
            }

            try
            {
                float[] level = ___m_levelDelta;
                float[] smooth = ___m_smoothDelta;
                if (level == null || smooth == null)
                {
                    return;
                }

                float[] before = __state[0];
                float[] smoothBefore = __state[1];
                if (before == null || smoothBefore == null)
                {
                    return;
                }

                int n = Math.Min(Math.Min(level.Length, smooth.Length), Math.Min(before.Length, smoothBefore.Length));
                for (int q = 0; q < n; q++)
                {
                    // Only points that were deeper than -8 before are restored; every other change
                    // the operation made stays.
                    if (before[q] < -8f)
                    {
                        // The recorded deep change and its smoothing are put
                        // back as they were before the operation.
                        level[q] = before[q];
                        smooth[q] = smoothBefore[q];
                    }
                }
            }
            catch (Exception)
            {
                // Nothing is written when a record is missing.
            }
        }
    }
}
