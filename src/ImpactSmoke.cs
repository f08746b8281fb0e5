using System;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The smoke the rig is built from: the column and the dust ring, both clones of the game's
    /// smoke. One copy each, owned by the rig: the game's source is never touched.
    /// </summary>
    internal static class ImpactSmoke
    {
        /// When the column is fed, and for how long each puff lives.
        internal const float ColumnFrom = 0.4f;
        internal const float ColumnUntil = 15f;
        private const float ColumnLife = 10f;

        /// By now the column is gone.
        internal const float ColumnGone = 25f;
        private const float ColumnRate = 5f;
        internal const int ColumnPuffs = 50;
        private const int ColumnCap = 60;
        private static readonly Color ColumnDark = new Color(0.17f, 0.15f, 0.14f, 0.9f);
        private static readonly Color ColumnLight = new Color(0.3f, 0.28f, 0.26f, 0.85f);

        /// Fed by an emission, not a burst - a real column, not one cluster. The puffs leave at this
        /// speed and are slowed by a reversed gravity.
        private const float ColumnSpeed = 10f;

        /// How hard the puffs are braked on their way up.
        private const float ColumnBrake = 0.83f;

        /// The width of the column's foot, per blast radius, and the cone it rises in.
        private const float ColumnFootPerRadius = 0.1f;
        private const float ColumnSpread = 7f;
        private const float ColumnPuffPerRadius = 0.34f;

        /// The dust front runs out to twice the scale.
        internal const float RingEndRadii = 2f;

        /// 150 puffs for the whole ring; their width and how long each one is seen for are worked
        /// out per scale.
        internal const int RingPuffs = 150;
        private const int RingCap = 180;
        internal const float RingWidthPerRadius = 0.26f;
        internal const float RingLife = 2.1f;
        internal const float RingDrift = 5f;

        /// How much of its outward speed each puff loses.
        private const float RingDrag = 0.4f;

        /// The distance at which the smoke material starts fading in.
        private const float RingNearFade = 20f;

        /// <summary>
        /// How many puffs a square metre gets, so that the whole ring holds RingPuffs.
        /// </summary>
        internal static float RingPerSquareMetre(float radius)
        {
            // The weighted area the front sweeps, counting from 0.4 of the radius out to twice it.
            // Inside the radius it counts in full, πr²(1 − 0.16); from r to 2r the Strength
            // fall-off integrates to 4(√2 − 1)πr².
            float fraction = 0.4f;
            float area = Mathf.PI * radius * radius * (1f - fraction * fraction
                + 4f * (Mathf.Sqrt(2f) - 1f));
            // For a 40 m radius: πr² · 2.497 ≈ 12,550 m², so about 0.012 puffs per m². A radius
            // too small, or NaN, gives 0 and no dust.
            return area > 1f ? RingPuffs / area : 0f;
        }

        /// <summary>
        /// The column: a clone of the game's smoke, fed from a cone above the impact point while
        /// the rig has it switched on.
        /// </summary>
        internal static ParticleSystem AddColumn(Transform rig, ImpactRig owner, Vector3 point,
            float radius, float tau, float tall, out int count, out string note)
        {
            count = 0;
            var column = Copy(rig, owner, point, "WMD_ImpactColumn",
                Mathf.Clamp(4f * radius / 40f, 4f, RingNearFade), out note);
            if (column == null) return null;

            try
            {
                // A height factor that is not a finite number counts as 1.
                float stretch = Mathf.Clamp(FxLocal.IsFinite(tall) ? tall : 1f, 0.25f, 4f);
                // A radius of 160 m at stretch 1 doubles the rising speed.
                float growth = Mathf.Sqrt(radius / 40f) * stretch;

                // Half a metre above the point, pointing up.
                column.transform.SetPositionAndRotation(point + Vector3.up * 0.5f,
                    Quaternion.LookRotation(Vector3.up, Vector3.forward));

                var main = column.main;
                Loop(main);

                // Every timing is scaled by this nuke's time scale.
                float life = ColumnLife * tau;
                float puff = ColumnPuffPerRadius * radius;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.85f * life, life);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.85f * ColumnSpeed * growth, ColumnSpeed * growth);
                main.startSize = new ParticleSystem.MinMaxCurve(0.75f * puff, puff);
                // Divided by g so the braking is ColumnBrake · stretch in m/s². The floor of 1
                // keeps zero gravity from dividing by zero.
                main.gravityModifier = ColumnBrake * stretch / Mathf.Max(1f, Physics.gravity.magnitude);
                main.startColor = new ParticleSystem.MinMaxGradient(ColumnDark, ColumnLight);
                main.maxParticles = ColumnCap;

                var emission = column.emission;
                emission.burstCount = 0;
                // At Tau 1 this is 5 puffs a second; a longer time scale feeds more slowly.
                emission.rateOverTime = ColumnRate / tau;
                emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
                // Off until the rig opens it at ColumnFrom.
                emission.enabled = false;

                var shape = column.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = ColumnSpread;
                shape.radius = ColumnFootPerRadius * radius;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                shape.scale = Vector3.one;

                var drag = column.limitVelocityOverLifetime;
                drag.enabled = false;

                // Born smaller, grown to full size, and gone by fading.
                Grow(column, 0.45f, 0.3f, 0.8f);
                Fade(column, 0.08f, 0.6f, 0.85f);

                count = ColumnPuffs;
                // At growth 1, stretch 1 and Tau 1: 10 · 10 − 0.5 · 0.83 · 100 ≈ 58 m.
                float height = ColumnSpeed * growth * life - 0.5f * ColumnBrake * stretch * life * life;
                note = note + ", " + count + " puffs up to "
                    + FxLocal.Num(puff, 1) + " m wide rising to " + FxLocal.Num(height, 0)
                    + " m, fed until " + FxLocal.Num(ColumnUntil * tau, 0) + " s, gone by "
                    + FxLocal.Num(ColumnGone * tau, 0) + " s";
                return column;
            }
            catch (Exception e)
            {
                // Destroyed at once so no half-set clone is left under the rig.
                UnityEngine.Object.DestroyImmediate(column.gameObject);
                note = "none (" + e.GetType().Name + ": " + e.Message + ")";
                return null;
            }
        }

        /// <summary>
        /// The dust ring: another clone of the game's smoke, emitted puff by puff by the rig
        /// wherever the front has reached.
        /// </summary>
        internal static ParticleSystem AddRing(Transform rig, ImpactRig owner, Vector3 point,
            float radius, float tau, float grow, out int count, out string note)
        {
            count = 0;
            var ring = Copy(rig, owner, point, "WMD_ImpactRing", RingNearFade, out note);
            if (ring == null) return null;

            try
            {
                // The clone never moves: the rig places every puff itself.
                ring.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

                // Every timing is scaled by this nuke's time scale.
                var main = ring.main;
                Loop(main);
                float growth = Mathf.Clamp(FxLocal.IsFinite(grow) ? grow : 1f, 0.25f, 4f);
                main.startLifetime = RingLife * tau * growth;
                // Each puff's velocity is given by the rig when it is emitted.
                main.startSpeed = 0f;
                main.startSize = RingWidthPerRadius * radius * growth;
                // A slight negative gravity lets the dust lift very slowly.
                main.gravityModifier = -0.01f;
                main.maxParticles = RingCap;

                // Emitted one at a time on demand, from wherever the front has reached.
                var emission = ring.emission;
                emission.burstCount = 0;
                emission.rateOverTime = 0f;
                emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
                // Emission stays off; Emit still places puffs while it is disabled.
                emission.enabled = false;

                var shape = ring.shape;
                shape.enabled = false;

                // Drag in proportion to speed slows each puff as it drifts out.
                var drag = ring.limitVelocityOverLifetime;
                drag.enabled = true;
                drag.separateAxes = false;
                drag.dampen = 0f;
                drag.multiplyDragByParticleSize = false;
                // Drag scaled by velocity brakes the fastest puffs hardest.
                drag.multiplyDragByParticleVelocity = true;
                drag.drag = RingDrag;

                // Born smaller, grown to full size, and gone by fading.
                Grow(ring, 0.55f, 0.5f, 0.85f);
                Fade(ring, 0.12f, 0.5f, 0.8f);

                count = RingPuffs;

                note = note + ", " + RingPuffs + " puffs up to "
                    + FxLocal.Num(RingWidthPerRadius * radius * growth, 1) + " m wide, out to "
                    + FxLocal.Num(RingEndRadii * radius, 0) + " m";
                return ring;
            }
            catch (Exception e)
            {
                UnityEngine.Object.DestroyImmediate(ring.gameObject);
                note = "none (" + e.GetType().Name + ": " + e.Message + ")";
                return null;
            }
        }

        private static ParticleSystem Copy(Transform rig, ImpactRig owner, Vector3 point, string name,
            float nearFade, out string note)
        {
            var source = FlameSource.Smoke();
            if (source == null)
            {
                note = "none (the smoke source is not in this game)";
                return null;
            }

            var clone = FxLocal.SpawnLocal(source, point, Quaternion.identity, rig);
            if (clone == null)
            {
                note = "none (the smoke could not be cloned)";
                return null;
            }

            try
            {
                clone.name = name;
                clone.SetActive(true);
                FxLocal.Strip(clone, FxLocal.Keep.Nothing);

                var system = clone.GetComponent<ParticleSystem>();
                var renderer = clone.GetComponent<ParticleSystemRenderer>();
                if (system == null || renderer == null)
                {
                    UnityEngine.Object.DestroyImmediate(clone);
                    note = "none (the smoke source holds no particle system)";
                    return null;
                }

                // World space: puffs stay where they were emitted.
                var main = system.main;
                // Set after the checks on the copy, which is all the rig changes; the game's
                // source is left as it was.
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                // The source's material may not be touched, so the distance fade is done on a copy
                // owned by the rig.
                var near = FxLocal.FarSmoke(renderer.sharedMaterial, nearFade, 0.5f);
                if (near != null)
                {
                    owner.Own(near);
                    renderer.sharedMaterial = near;
                }

                // The smoke's own size ceiling is raised on its copy, so no puff is clamped smaller
                // than the size it was spawned at.
                renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, 1f);

                note = near != null ? "on" : "on (VANILLA material: gone beyond 150 m)";
                return system;
            }
            catch (Exception e)
            {
                UnityEngine.Object.DestroyImmediate(clone);
                note = "none (" + e.GetType().Name + ": " + e.Message + ")";
                return null;
            }
        }

        private static void Loop(ParticleSystem.MainModule main)
        {
            main.loop = true;
            main.playOnAwake = true;
            // No prewarm, so nothing is seen before the rig feeds it. Always simulating keeps
            // puffs moving while off screen.
            main.prewarm = false;
            main.startDelay = 0f;
            main.stopAction = ParticleSystemStopAction.None;
            main.simulationSpeed = 1f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        }

        /// <summary>Born at 'born' of their size, at 'midway' of it at 'at' of their life, full at the
        /// end, with smoothed tangents between.</summary>
        private static void Grow(ParticleSystem system, float born, float at, float midway)
        {
            var curve = new AnimationCurve(
                new Keyframe(0f, born), new Keyframe(at, midway), new Keyframe(1f, 1f));
            // Zero-weight smoothing keeps the curve free of overshoot between keys.
            for (int i = 0; i < curve.length; i++) curve.SmoothTangents(i, 0f);

            var grow = system.sizeOverLifetime;
            grow.enabled = true;
            grow.separateAxes = false;
            grow.size = new ParticleSystem.MinMaxCurve(1f, curve);
        }

        /// <summary>Fades in to full by 'inBy', down to 'held' by 'until', and out by the end of the
        /// puff's life.</summary>
        private static void Fade(ParticleSystem system, float inBy, float until, float held)
        {
            var fade = new Gradient();
            // For the column: alpha 0 at birth, 1 by 8% of its life, 0.85 at 60%, 0 at the end.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inBy),
                    new GradientAlphaKey(held, until), new GradientAlphaKey(0f, 1f)
                });

            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(fade);
        }
    }
}
