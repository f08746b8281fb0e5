/*
 * Emits small bursts of tinted mist motes through one particle system that is shared and built
 * lazily, once per scene. Emit notices when ZNetScene.instance has changed, drops the cached
 * system and tries Make once for the new scene. Make copies the game's smoke under an inactive
 * holder and strips its scripts. It then sets the system up to simulate only what Emit hands it,
 * and swaps in a derived material that Emit destroys before the next build. Every random value
 * comes from one seeded generator shared by Emit and Rand.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponsOfMassDestruction
{
    /// <summary>The little puffs of green mist a fart throws behind it.
    /// <para>Each burst is nine motes of the game's own smoke, thrown along the given way with a little
    /// scatter; the colour, size, speed and spread are ours.</para></summary>
    internal static class HoverPuffs
    {
        private const int PerPuff = 9;
        /// <summary>
        /// Caps how many motes the shared system holds at once; at 9 per burst that leaves room for
        /// 26 full bursts.
        /// </summary>
        private const int Most = 240;
        private const float SizeLow = 5f;
        private const float SizeHigh = 8.5f;
        private const float SpeedLow = 8f;
        private const float SpeedHigh = 15f;
        private const float LifeLow = 2.4f;
        private const float LifeHigh = 3.6f;
        private const float Spread = 25f;
        /// <summary>
        /// Scales the start offset, so each coordinate of a mote's start point moves by up to 2
        /// either way.
        /// </summary>
        private const float Jitter = 2f;
        /// <summary>
        /// Dark and Pale are the two ends of the per-mote colour blend; alpha 0.85 to 0.95.
        /// </summary>
        private static readonly Color Dark = new Color(0.36f, 0.72f, 0.14f, 0.85f);
        private static readonly Color Pale = new Color(0.66f, 0.96f, 0.36f, 0.95f);

        private static ParticleSystem s_system;
        private static Material s_material;
        /// <summary>
        /// The scene instance the cached system belongs to; a different instance forces a rebuild.
        /// </summary>
        private static ZNetScene s_scene;
        /// <summary>
        /// Set once a build has been attempted in this scene, so a failed Make is not repeated on
        /// every call.
        /// </summary>
        private static bool s_tried;
        /// <summary>
        /// With a fixed seed the scatter runs through the same sequence in every run.
        /// </summary>
        private static readonly System.Random s_random = new System.Random(20261107);

        /// <summary>Throws out one burst of motes at the given point along the given way.
        /// <para>Returns false when no particle system could be made from the game's smoke in this
        /// scene.</para></summary>
        internal static bool Emit(Vector3 at, Vector3 way)
        {
            ZNetScene scene = ZNetScene.instance;
            // The cast to object compares references and skips Unity's overloaded equality, so any
            // new scene instance counts as a change.
            if ((object)scene != s_scene)
            {
                s_scene = scene;
                s_tried = false;
                s_system = null;
            }
            if (s_system == null && !s_tried)
            {
                s_tried = true;
                // The material from an earlier build is destroyed before Make builds another, so
                // scene changes do not pile up materials.
                if (s_material != null)
                {
                    UnityEngine.Object.Destroy(s_material);
                    s_material = null;
                }
                Make();
            }
            if (s_system == null)
            {
                return false;
            }
            // With applyShapeToPosition off, the position set below is used exactly as given.
            var motes = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (int i = 0; i < PerPuff; i++)
            {
                float shade = (float)s_random.NextDouble();
                Vector3 at_rand = new Vector3(Rand(-1f, 1f), Rand(-1f, 1f), Rand(-1f, 1f)) * Jitter;
                // Tilts by up to ±25° about an axis across way, then spins 0–360° about way,
                // giving a cone of half-angle 25° around way. When way lies along Vector3.right
                // the cross product is near zero, so Vector3.forward is used as the tilt axis
                // instead.
                Quaternion spray = Quaternion.AngleAxis(Rand(0f, 360f), way)
                    * Quaternion.AngleAxis(Rand(-Spread, Spread),
                    Vector3.Cross(way, Vector3.right).sqrMagnitude > 1e-4f
                        ? Vector3.Cross(way, Vector3.right) : Vector3.forward);
                motes.position = at + at_rand;
                // Speed is way's length times 8 to 15, so a unit way gives 8 to 15 per second.
                motes.velocity = spray * way * Rand(SpeedLow, SpeedHigh);
                motes.startSize = Rand(SizeLow, SizeHigh);
                motes.startLifetime = Rand(LifeLow, LifeHigh);
                motes.rotation = Rand(0f, 360f);
                motes.startColor = Color.Lerp(Dark, Pale, shade);
                // Each mote is emitted alone because each one has its own parameters.
                s_system.Emit(motes, 1);
            }
            return true;
        }

        private static float Rand(float a, float b)
        {
            // Maps NextDouble's [0, 1) onto [a, b).
            return a + (float)s_random.NextDouble() * (b - a);
        }

        private static void Make()
        {
            GameObject smoke = FlameSource.Smoke();
            if (smoke == null)
            {
                return;
            }
            GameObject holder = new GameObject("WMD_TitanFarts");
            // The holder stays inactive while the copy is made, so the copy's components do not
            // wake before they are stripped and reconfigured.
            holder.SetActive(false);
            GameObject spawned = FxLocal.SpawnLocal(smoke, Vector3.zero, Quaternion.identity, holder.transform);
            if (spawned == null)
            {
                UnityEngine.Object.Destroy(holder);
                return;
            }
            FxLocal.Strip(spawned, FxLocal.Keep.Nothing);
            ParticleSystem system = spawned.GetComponent<ParticleSystem>();
            ParticleSystemRenderer renderer = spawned.GetComponent<ParticleSystemRenderer>();
            // Any script left after stripping aborts the build, and the holder is destroyed with
            // everything under it.
            if (system == null || FxLocal.ScriptsLeft(spawned, FxLocal.Keep.Nothing) > 0)
            {
                UnityEngine.Object.Destroy(holder);
                return;
            }
            spawned.transform.localScale = Vector3.one;
            // Clears anything the template had already spawned.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startDelay = 0f;
            // A loop with no stop action keeps the system alive for every later Emit.
            main.stopAction = ParticleSystemStopAction.None;
            // The motes are placed by hand in world space, so the system's own bounds mean nothing.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // A slight negative modifier makes the motes drift gently upward.
            main.gravityModifier = -0.01f;
            main.maxParticles = Most;
            ParticleSystem.EmissionModule emission = system.emission;
            // With emission and shape off, motes come only from Emit.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;
            // It starts small and swells as it goes.
            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
            size.enabled = true;
            // Scale over life: 0.45 at birth, 1 at a quarter of the way, 1.7 at the end; a size-5
            // mote goes 2.25, then 5, then 8.5.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.45f), new Keyframe(0.25f, 1f), new Keyframe(1f, 1.7f)));
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
            colour.enabled = true;
            // White colour keys leave each mote's start colour untouched. Alpha rises to full over
            // the first 8% of life, eases to 0.7 by 65% and reaches zero at the end.
            colour.color = new ParticleSystem.MinMaxGradient(new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.7f, 0.65f), new GradientAlphaKey(0f, 1f),
                },
            });
            // Air drag slows the motes, more the faster they go.
            ParticleSystem.LimitVelocityOverLifetimeModule drag = system.limitVelocityOverLifetime;
            drag.enabled = true;
            // Dampen 0 means the speed limit itself does nothing, so only drag slows the motes.
            drag.dampen = 0f;
            drag.drag = 0.6f;
            drag.multiplyDragByParticleVelocity = true;
            if (renderer != null && renderer.sharedMaterial != null)
            {
                // Kept in s_material so Emit can destroy it before a rebuild; when it comes back
                // null, the renderer keeps the template's material.
                s_material = FxLocal.FarSmoke(renderer.sharedMaterial, -1f, -1f);
                if (s_material != null)
                {
                    s_material.name = "WMD_TitanFarts";
                    renderer.sharedMaterial = s_material;
                }
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            FxLocal.Activate(holder);
            system.Play(false);
            // Set only after every step has succeeded, so any early return leaves s_system null
            // and Emit returns false.
            s_system = system;
        }
    }
}
