/*
 * Drives a ground-hugging cloud of smoke and flame entirely from script, with no particle
 * simulation of its own. Begin checks a billow budget shared by every live cloud, creates a holder
 * with this component and calls Build. Build copies the game's fogless smoke, turns off every
 * module that would move or tint particles, and rolls per-billow random parameters. It also
 * samples ground heights on rays around the centre, adds a point light and emits all billows at
 * once. Each LateUpdate, Place then rewrites every particle's position, colour, size and rotation
 * from the time since creation. LateUpdate also shakes the camera while the lift-off lasts and
 * destroys the cloud once every billow has faded or anything throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponsOfMassDestruction
{
    /// <summary>A low cloud of smoke and flame around the titan's feet as he gets up.
    /// <para>Billows are pushed outward along the floor, rising and cooling from flame to smoke, with a light
    /// under them and the camera shaking while he stands up.  The game's own clock is the only timer.</para></summary>
    internal sealed class TitanLiftOff : MonoBehaviour
    {
        internal const float MostSeconds = 20f;

        private const int Puffs = 360;
        /// <summary>
        /// Budget shared by all live clouds; a new cloud takes at most Puffs of what is left.
        /// </summary>
        private const int MostPuffs = 720;
        private const float StartOut = 4f;
        private const float StartOutMore = 7f;
        private const float SpeedLow = 22f;
        private const float SpeedHigh = 38f;
        /// <summary>
        /// A billow's distance approaches start + speed × 2.4, so it travels 52.8 m at speed 22 and
        /// 91.2 m at speed 38.
        /// </summary>
        private const float Slows = 2.4f;
        private const float SizeLow = 7f;
        private const float SizeHigh = 11f;
        private const float Swell = 1.8f;
        /// <summary>
        /// A billow's size grows toward 2.8 times its start size, and about 63% of that growth is
        /// reached at 3.2 s.
        /// </summary>
        private const float SwellTau = 3.2f;
        /// <summary>
        /// Height gained is 2.4 × t^0.8; after 10 s that is about 15.1 m.
        /// </summary>
        private const float RiseRate = 2.4f;    // metres per second to the 0.8 power
        private const float LifeLow = 16f;
        private const float LifeHigh = 26f;
        private const float Alpha = 0.72f;
        /// <summary>
        /// Gives the material's camera fade factor of 1/30, and is also the lowest value a sampled
        /// floor height may take.
        /// </summary>
        private const float NearFade = 30f;
        /// <summary>
        /// Heat falls as exp(-t / 0.9), to about 0.37 at 0.9 s.
        /// </summary>
        private const float HeatTau = 0.9f;
        private const float LightRange = 95f;
        private const float LightIntensity = 5f;
        private const float ShakeRange = 260f;
        private const float ShakeStrength = 1f;
        private const float ShakeEvery = 0.5f;
        /// <summary>
        /// The ground is sampled on 12 rays 30° apart, at the 25, 50, 75 and 100 m rings in
        /// GroundOut.
        /// </summary>
        private const int GroundWays = 12;

        private static readonly Color Smoke = new Color(0.74f, 0.72f, 0.69f);
        private static readonly Color Green = new Color(0.55f, 1.00f, 0.28f);
        private static readonly Color Orange = new Color(1.00f, 0.52f, 0.16f);
        private static readonly float[] GroundOut = { 25f, 50f, 75f, 100f };
        /// <summary>
        /// Every cloud that exists, counted by Begin against the budget and removed in OnDestroy.
        /// </summary>
        private static readonly List<TitanLiftOff> s_live = new List<TitanLiftOff>();

        private ParticleSystem m_system;
        private Material m_material;
        private ParticleSystem.Particle[] m_particles;
        /// <summary>
        /// The per-billow arrays are parallel and indexed by particle index, so particle i always
        /// uses entry i.
        /// </summary>
        private float[] m_born;
        private float[] m_theta;
        private float[] m_out;
        private float[] m_speed;
        private float[] m_size;
        private float[] m_life;
        private float[] m_spin;
        private float[] m_height;
        private float[,] m_ground;     // [way, sample] floor height
        private Vector3 m_at;
        /// <summary>
        /// How long the lift-off lasts, in seconds: births are spread over it, and the light stays
        /// full and the camera shakes during it.
        /// </summary>
        private float m_hold;
        private float m_madeAt;
        private Light m_lamp;
        private bool m_broken;
        /// <summary>
        /// Scene light factor, refreshed at most once a second in Place; the -100 starts make the
        /// first refresh and first shake happen at once.
        /// </summary>
        private float m_light = 1f;
        private float m_lightAt = -100f;
        private float m_shakeAt = -100f;

        /// <summary>Starts a cloud at the ground point unless too many billows of other lift-offs still hang;
        /// returns what was made, or why nothing was.</summary>
        internal static string Begin(Vector3 ground, Vector3 facing, float hold)
        {
            int live = 0;
            // Walks backward so that destroyed entries can be removed while the live billows are
            // counted.
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                if (s_live[i] == null) { s_live.RemoveAt(i); continue; }
                live += s_live[i].m_particles != null ? s_live[i].m_particles.Length : 0;
            }
            // With one 360-billow cloud live, 720 − 360 leaves 360, so the new cloud gets 360.
            // With 680 billows live only 40 remain, which is under 60, so nothing is made.
            int count = Math.Min(Puffs, MostPuffs - live);
            if (count < 60)
            {
                return "no cloud (" + live + " billows of another lift-off still hang)";
            }
            GameObject template = FlameSource.ClearSmoke();
            if (template == null)
            {
                return "no cloud (the game's smoke without fog was not found)";
            }

            GameObject holder = new GameObject("WMD_TitanLiftOff");
            holder.transform.position = ground;
            TitanLiftOff fx = holder.AddComponent<TitanLiftOff>();
            fx.m_at = ground;
            fx.m_hold = hold;
            // Time.time at creation anchors every later age, birth and fade.
            fx.m_madeAt = Time.time;
            // On failure the holder goes, and OnDestroy's removal is harmless because the cloud
            // was never added to the list.
            if (!fx.Build(template, count, out string problem))
            {
                Destroy(holder);
                return "no cloud (" + problem + ")";
            }
            s_live.Add(fx);
            return count + " billows of smoke and flame rolling out to about " + FxLocal.Num(76f, 0)
                + " m, hanging up to " + FxLocal.Num(hold + LifeHigh, 0) + " s; a light under him and the camera shaking";
        }

        private bool Build(GameObject template, int count, out string problem)
        {
            problem = null;
            GameObject smoke = FxLocal.SpawnLocal(template, m_at, Quaternion.identity, transform);
            if (smoke == null)
            {
                problem = "the game's smoke could not be copied";
                return false;
            }
            smoke.name = "WMD_TitanLiftOffSmoke";
            smoke.transform.localScale = Vector3.one;
            // Child objects are destroyed immediately, so only the root system is stripped and
            // reconfigured.
            for (int child = smoke.transform.childCount - 1; child >= 0; child--)
            {
                UnityEngine.Object.DestroyImmediate(smoke.transform.GetChild(child).gameObject);
            }
            FxLocal.Strip(smoke, FxLocal.Keep.Nothing);
            ParticleSystem system = smoke.GetComponent<ParticleSystem>();
            ParticleSystemRenderer renderer = smoke.GetComponent<ParticleSystemRenderer>();
            if (system == null || renderer == null || renderer.sharedMaterial == null)
            {
                problem = "the copy has no particle system or material";
                return false;
            }
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // The lifetime outlasts the whole show, so no billow dies on its own; Place also tops
            // it up.
            main.startLifetime = m_hold + LifeHigh + 10f;
            main.duration = m_hold + LifeHigh + 10f;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            // Emit(count) below fills the system exactly.
            main.maxParticles = count;
            ParticleSystem.EmissionModule emission = system.emission;
            // Emission, shape, size, colour, velocity and noise modules are all off because Place
            // sets every property itself each frame.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;
            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
            size.enabled = false;
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = false;
            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = false;
            // Each particle keeps one random frame of the sheet instead of animating through it.
            ParticleSystem.TextureSheetAnimationModule sheet = system.textureSheetAnimation;
            if (sheet.enabled)
            {
                // A 4×4 grid gives 16 frames, so the start frame is drawn from 0 up to 15.999 and
                // never reaches a frame past the last.
                int frames = sheet.mode == ParticleSystemAnimationMode.Grid
                    ? Math.Max(1, sheet.numTilesX * sheet.numTilesY)
                    : Math.Max(1, sheet.spriteCount);
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, Math.Max(0f, frames - 0.001f));
                sheet.cycleCount = 1;
            }
            ParticleSystem.CustomDataModule data = system.customData;
            data.enabled = true;
            data.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
            data.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Color);
            data.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(Color.white));
            data.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(new Color(0.82f, 0.82f, 0.84f, HeatTau)));

            // The copy keeps property changes off the game's shared material, and OnDestroy
            // destroys it.
            m_material = new Material(renderer.sharedMaterial) { name = "WMD_TitanLiftOff" };
            if (m_material.HasProperty("_FejdFog")) m_material.SetFloat("_FejdFog", 0f);
            if (m_material.HasProperty("_SkyMask")) m_material.SetFloat("_SkyMask", 0f);
            if (m_material.HasProperty("_CameraFadeFactor")) m_material.SetFloat("_CameraFadeFactor", 1f / NearFade);
            renderer.sharedMaterial = m_material;
            renderer.sortMode = ParticleSystemSortMode.Distance;
            // Caps each billow at 90% of the screen, however close the camera comes.
            renderer.maxParticleSize = 0.9f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Seeded from the tick count, so each cloud is laid out differently.
            System.Random random = new System.Random(Environment.TickCount);
            float R(float a, float b) => a + (float)random.NextDouble() * (b - a);
            m_born = new float[count];
            m_theta = new float[count];
            m_out = new float[count];
            m_speed = new float[count];
            m_size = new float[count];
            m_life = new float[count];
            m_spin = new float[count];
            m_height = new float[count];
            for (int i = 0; i < count; i++)
            {
                // Squaring the skew packs births early: with a 4 s hold, the billow halfway
                // through the list is born at about 1 s.
                float skew = (i + R(0f, 1f)) / count;        // the early billows go out quickly: a blast
                m_born[i] = m_hold * skew * skew;
                m_theta[i] = R(0f, Mathf.PI * 2f);
                m_out[i] = StartOut + R(0f, StartOutMore);
                m_speed[i] = R(SpeedLow, SpeedHigh);
                m_size[i] = R(SizeLow, SizeHigh);
                m_life[i] = R(LifeLow, LifeHigh);
                m_spin[i] = R(0f, 360f);
                m_height[i] = R(0.5f, 3.5f);                 // a ragged rim, not a flat band
            }
            // 48 ground samples taken once here, so Place does no ground queries.
            m_ground = new float[GroundWays, GroundOut.Length];
            for (int way = 0; way < GroundWays; way++)
            {
                float theta = way * Mathf.PI * 2f / GroundWays;
                for (int j = 0; j < GroundOut.Length; j++)
                {
                    Vector3 sample = m_at + new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta)) * GroundOut[j];
                    m_ground[way, j] = Mathf.Max(BeamPicture.GroundAt(sample, m_at.y), NearFade);
                }
            }
            m_particles = new ParticleSystem.Particle[count];

            GameObject lamp_holder = new GameObject("WMD_TitanLiftOffLight");
            lamp_holder.transform.SetParent(transform, false);
            // The lamp sits 6 m above the centre and stays dark until Place sets its intensity.
            lamp_holder.transform.position = m_at + Vector3.up * 6f;
            m_lamp = lamp_holder.AddComponent<Light>();
            m_lamp.type = LightType.Point;
            m_lamp.shadows = LightShadows.None;
            m_lamp.range = LightRange;
            m_lamp.color = Color.Lerp(Green, Orange, 0.6f);
            m_lamp.intensity = 0f;

            smoke.SetActive(true);
            system.Play(false);
            system.Emit(count);
            m_system = system;
            // Placing at once hides unborn billows before the first frame is drawn.
            Place();
            return true;
        }

        private void LateUpdate()
        {
            // Stops further work after a failure while the Destroy call is still pending.
            if (m_broken)
            {
                return;
            }
            try
            {
                float age = Time.time - m_madeAt;
                if (ZNetScene.instance == null || m_system == null
                    || age > m_hold + LifeHigh + 1f)
                {
                    Destroy(gameObject);
                    return;
                }
                Place();
                // The camera shakes every 0.5 s, and only while the lift-off lasts.
                if (age < m_hold && age - m_shakeAt >= ShakeEvery)
                {
                    m_shakeAt = age;
                    FxLocal.Shake(m_at, ShakeRange, ShakeStrength);
                }
            }
            catch (Exception e)
            {
                m_broken = true;
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Titan] the lift-off cloud failed and was taken down: "
                    + e.GetType().Name + ": " + e.Message);
                Destroy(gameObject);
            }
        }

        private void Place()
        {
            float age = Time.time - m_madeAt;
            if (age - m_lightAt > 1f)
            {
                m_lightAt = age;
                m_light = PlumeTrail.SceneLight();
            }
            int n = m_system.GetParticles(m_particles);
            float hottest = 0f;
            // Bounded by both the returned count and the arrays, in case the two differ.
            for (int i = 0; i < n && i < m_born.Length; i++)
            {
                float t = age - m_born[i];
                ParticleSystem.Particle p = m_particles[i];
                // Zero velocity keeps the system from moving billows away from where Place puts
                // them.
                p.velocity = Vector3.zero;
                // Unborn or expired billows are parked at the centre, fully transparent and tiny.
                if (t < 0f || t > m_life[i])
                {
                    Color hidden = Smoke;
                    hidden.a = 0f;
                    p.startColor = hidden;
                    p.position = m_at;
                    p.startSize = 0.01f;
                    // The lifetime top-up keeps the system from killing billows, which would shift
                    // the indices that tie particles to their arrays.
                    p.remainingLifetime = Mathf.Max(p.remainingLifetime, m_hold + LifeHigh + 5f - age);
                    m_particles[i] = p;
                    continue;
                }
                // Speed 30 at t = 2.4 s adds 30 × 2.4 × (1 − e⁻¹), about 45.5 m, to the start
                // distance.
                float r = m_out[i] + m_speed[i] * Slows * (1f - Mathf.Exp(-t / Slows));
                Vector3 direction = new Vector3(Mathf.Cos(m_theta[i]), 0f, Mathf.Sin(m_theta[i]));
                Vector3 centre = m_at + direction * r;
                centre.y = Floor(m_theta[i], r) + m_height[i] + RiseRate * Mathf.Pow(t, 0.8f);
                // Direct flame burns out over the first seconds.
                float heat = Mathf.Exp(-t / HeatTau);
                hottest = Mathf.Max(hottest, heat);
                // Heat of 0.85 or more gives green, 0.35 or less gives orange, with a blend
                // between them.
                Color flame = Color.Lerp(Orange, Green, Mathf.Clamp01((heat - 0.35f) / 0.5f));
                // Heat of 0.77 or more is pure flame. At t = 0.9 s, heat is 0.37 and the blend is
                // 48% flame, nearly all orange; after that it cools to smoke dimmed by scene
                // light.
                Color c = Color.Lerp(Smoke * m_light, flame, Mathf.Clamp01(1.3f * heat));
                // The billow fades in over 0.25 s, then out from 60% of its life to the end; with
                // a 20 s life it is full until 12 s and gone at 20.
                float fade = Mathf.Clamp01(t / 0.25f) * (1f - Mathf.Clamp01((t - 0.6f * m_life[i]) / (0.4f * m_life[i])));
                c.a = Alpha * fade;
                p.position = centre;
                p.startColor = c;
                p.startSize = m_size[i] * (1f + Swell * (1f - Mathf.Exp(-t / SwellTau)));
                p.rotation = m_spin[i] + t * 6f;
                p.remainingLifetime = Mathf.Max(p.remainingLifetime, m_hold + LifeHigh + 5f - age);
                m_particles[i] = p;
            }
            if (n > 0)
            {
                m_system.SetParticles(m_particles, n);
            }
            if (m_lamp != null)
            {
                // Full while the lift-off lasts, then fading to zero over 2 s. It is scaled by the
                // hottest billow but never below 0.35, with a Perlin flicker of about 0.8 to 1.
                float ramp = age < m_hold ? 1f : Mathf.Clamp01(1f - (age - m_hold) / 2f);
                m_lamp.intensity = LightIntensity * ramp * Mathf.Max(0.35f, hottest)
                    * (0.8f + 0.2f * Mathf.PerlinNoise(age * 9f, 0.5f));
            }
        }

        /// <summary>The ground height under a billow at the given angle and distance, interpolated between the
        /// sampled rays and rings; inside the first ring it eases up from the centre's own height.</summary>
        private float Floor(float theta, float distance)
        {
            // For θ = 45°, at = 1.5, so rays 1 and 2 are blended half and half.
            float at = Mathf.Repeat(theta / (Mathf.PI * 2f) * GroundWays, GroundWays);
            int w = Mathf.FloorToInt(at) % GroundWays;
            int w2 = (w + 1) % GroundWays;
            float f = at - Mathf.Floor(at);
            // At 60 m, stops = 1.4, which blends 40% of the way from the 50 m ring toward the 75 m
            // ring; beyond 100 m it clamps to the last ring.
            float stops = Mathf.Clamp(distance / GroundOut[0] - 1f, 0f, GroundOut.Length - 1f);
            int j = Mathf.Clamp(Mathf.FloorToInt(stops), 0, GroundOut.Length - 1);
            int j2 = Math.Min(j + 1, GroundOut.Length - 1);
            float g = stops - j;
            float a = Mathf.Lerp(m_ground[w, j], m_ground[w, j2], g);
            float b = Mathf.Lerp(m_ground[w2, j], m_ground[w2, j2], g);
            float floor = Mathf.Lerp(a, b, f);
            // Inside 25 m the height eases from the centre's height, raised to at least 30, out to
            // the blended first-ring value.
            return distance < GroundOut[0] ? Mathf.Lerp(Mathf.Max(m_at.y, NearFade), floor, distance / GroundOut[0]) : floor;
        }

        private void OnDestroy()
        {
            // Freeing the budget slot lets a later Begin count this cloud's billows no longer.
            s_live.Remove(this);
            if (m_material != null) Destroy(m_material);
        }
    }
}
