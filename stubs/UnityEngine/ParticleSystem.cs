// Stand-in for UnityEngine.ParticleSystem: keeps its settings (modules are views onto the system, as in Unity), play state and emitted particles, which expire after their lifetime.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        private List<string> m_keys = new List<string>();
        private List<object> m_values = new List<object>();
        private List<Particle> m_particles = new List<Particle>();
        private List<float> m_deaths = new List<float>();
        private int m_state;

        public ParticleSystem.CollisionModule collision => new ParticleSystem.CollisionModule { m_r = new ModuleRef(this, "collision") };
        public ParticleSystem.ColorBySpeedModule colorBySpeed => new ParticleSystem.ColorBySpeedModule { m_r = new ModuleRef(this, "colorBySpeed") };
        public ParticleSystem.ColorOverLifetimeModule colorOverLifetime => new ParticleSystem.ColorOverLifetimeModule { m_r = new ModuleRef(this, "colorOverLifetime") };
        public ParticleSystem.CustomDataModule customData => new ParticleSystem.CustomDataModule { m_r = new ModuleRef(this, "customData") };
        public ParticleSystem.EmissionModule emission => new ParticleSystem.EmissionModule { m_r = new ModuleRef(this, "emission") };
        public ParticleSystem.ExternalForcesModule externalForces => new ParticleSystem.ExternalForcesModule { m_r = new ModuleRef(this, "externalForces") };
        public ParticleSystem.ForceOverLifetimeModule forceOverLifetime => new ParticleSystem.ForceOverLifetimeModule { m_r = new ModuleRef(this, "forceOverLifetime") };
        public ParticleSystem.InheritVelocityModule inheritVelocity => new ParticleSystem.InheritVelocityModule { m_r = new ModuleRef(this, "inheritVelocity") };
        public ParticleSystem.LightsModule lights => new ParticleSystem.LightsModule { m_r = new ModuleRef(this, "lights") };
        public ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new ParticleSystem.LimitVelocityOverLifetimeModule { m_r = new ModuleRef(this, "limitVelocityOverLifetime") };
        public ParticleSystem.MainModule main => new ParticleSystem.MainModule { m_r = new ModuleRef(this, "main") };
        public ParticleSystem.NoiseModule noise => new ParticleSystem.NoiseModule { m_r = new ModuleRef(this, "noise") };
        public ParticleSystem.RotationBySpeedModule rotationBySpeed => new ParticleSystem.RotationBySpeedModule { m_r = new ModuleRef(this, "rotationBySpeed") };
        public ParticleSystem.RotationOverLifetimeModule rotationOverLifetime => new ParticleSystem.RotationOverLifetimeModule { m_r = new ModuleRef(this, "rotationOverLifetime") };
        public ParticleSystem.ShapeModule shape => new ParticleSystem.ShapeModule { m_r = new ModuleRef(this, "shape") };
        public ParticleSystem.SizeBySpeedModule sizeBySpeed => new ParticleSystem.SizeBySpeedModule { m_r = new ModuleRef(this, "sizeBySpeed") };
        public ParticleSystem.SizeOverLifetimeModule sizeOverLifetime => new ParticleSystem.SizeOverLifetimeModule { m_r = new ModuleRef(this, "sizeOverLifetime") };
        public ParticleSystem.SubEmittersModule subEmitters => new ParticleSystem.SubEmittersModule { m_r = new ModuleRef(this, "subEmitters") };
        public ParticleSystem.TextureSheetAnimationModule textureSheetAnimation => new ParticleSystem.TextureSheetAnimationModule { m_r = new ModuleRef(this, "textureSheetAnimation") };
        public ParticleSystem.TrailModule trails => new ParticleSystem.TrailModule { m_r = new ModuleRef(this, "trails") };
        public ParticleSystem.TriggerModule trigger => new ParticleSystem.TriggerModule { m_r = new ModuleRef(this, "trigger") };
        public ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime => new ParticleSystem.VelocityOverLifetimeModule { m_r = new ModuleRef(this, "velocityOverLifetime") };

        /// <summary>True after Play, false after Stop; before either, whether it plays on awake.</summary>
        public bool isPlaying => m_state == 0 ? main.playOnAwake : m_state == 1;

        /// <summary>The particles still alive.</summary>
        public int particleCount
        {
            // Particles come only from Emit and SetParticles in this stub. Play never emits by
            // rateOverTime or bursts, and particles never move, unlike Unity, which emits and
            // simulates them every frame while playing.
            get
            {
                Expire();
                return m_particles.Count;
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                system.m_state = 1;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Family(withChildren))
            {
                // stopAction is never carried out here, unlike Unity, which disables the object,
                // destroys it or sends a callback once a stopped system has no particles left.
                system.m_state = 2;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    system.m_particles.Clear();
                    system.m_deaths.Clear();
                }
            }
        }

        /// <summary>Adds count particles at the system with its start lifetime, size and colour.</summary>
        public void Emit(int count) => Emit(new EmitParams { position = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero, startSize = main.startSize.constant, startColor = main.startColor.color }, count);

        /// <summary>Adds count particles as the parameters say; without a start lifetime they live main.startLifetime.</summary>
        public void Emit(ParticleSystem.EmitParams emitParams, int count)
        {
            // Only lifetime falls back to the system here, and then to the curve's constant (its
            // max). Unity gives every unset EmitParams value (position, velocity, size, colour)
            // the system's own value, while this stub takes the zero default.
            float lifetime = emitParams.HasLifetime ? emitParams.startLifetime : main.startLifetime.constant;
            for (int i = 0; i < count; i++)
            {
                Add(new Particle
                {
                    position = emitParams.position,
                    velocity = emitParams.velocity,
                    rotation = emitParams.rotation,
                    startSize = emitParams.startSize,
                    startColor = emitParams.startColor,
                    remainingLifetime = lifetime
                });
            }
        }

        /// <summary>Copies the live particles (with their remaining lifetime) into the array and returns how many were copied.</summary>
        public int GetParticles(ParticleSystem.Particle[] particles)
        {
            Expire();
            float now = Time.time;
            int count = Math.Min(particles.Length, m_particles.Count);
            for (int i = 0; i < count; i++)
            {
                Particle p = m_particles[i];
                p.remainingLifetime = m_deaths[i] - now;
                particles[i] = p;
            }
            return count;
        }

        /// <summary>Replaces the particles with the first size of the array; those without lifetime left are gone.</summary>
        public void SetParticles(ParticleSystem.Particle[] particles, int size)
        {
            m_particles.Clear();
            m_deaths.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
            {
                Add(particles[i]);
            }
        }

        private void Add(Particle p)
        {
            if (p.remainingLifetime > 0f && m_particles.Count < main.maxParticles)
            {
                m_particles.Add(p);
                m_deaths.Add(Time.time + p.remainingLifetime);
            }
        }

        private void Expire()
        {
            // Lifetimes run on Time.time alone here, unlike Unity, which scales particle ageing by
            // main.simulationSpeed.
            float now = Time.time;
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                if (m_deaths[i] <= now)
                {
                    m_particles.RemoveAt(i);
                    m_deaths.RemoveAt(i);
                }
            }
        }

        private ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        internal T Get<T>(string key, T fallback)
        {
            int i = m_keys.IndexOf(key);
            return i >= 0 ? (T)m_values[i] : fallback;
        }

        internal void Set(string key, object value)
        {
            int i = m_keys.IndexOf(key);
            if (i >= 0)
            {
                m_values[i] = value;
            }
            else
            {
                m_keys.Add(key);
                m_values.Add(value);
            }
        }

        /// <summary>The link from a module to its system: values are kept on the system under "module.property".</summary>
        internal readonly struct ModuleRef
        {
            private readonly ParticleSystem m_system;
            private readonly string m_module;

            internal ModuleRef(ParticleSystem system, string module)
            {
                m_system = system;
                m_module = module;
            }

            internal T Get<T>(T fallback = default, [CallerMemberName] string property = null) =>
                m_system != null ? m_system.Get(m_module + "." + property, fallback) : fallback;

            internal void Set<T>(T value, [CallerMemberName] string property = null) => m_system?.Set(m_module + "." + property, value);
        }

        /// <summary>A view of the system's collision settings: what is set through it stays on the system.</summary>
        public partial struct CollisionModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's colorBySpeed settings: what is set through it stays on the system.</summary>
        public partial struct ColorBySpeedModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public Vector2 range { get => m_r.Get<Vector2>(new Vector2(0f, 1f)); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's colorOverLifetime settings: what is set through it stays on the system.</summary>
        public partial struct ColorOverLifetimeModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxGradient color { get => m_r.Get<ParticleSystem.MinMaxGradient>(new ParticleSystem.MinMaxGradient(Color.white)); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's customData settings: what is set through it stays on the system.</summary>
        public partial struct CustomDataModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }

            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => m_r.Get(ParticleSystemCustomDataMode.Disabled, "mode" + stream);
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => m_r.Set(mode, "mode" + stream);
            public void SetColor(ParticleSystemCustomData stream, ParticleSystem.MinMaxGradient gradient) => m_r.Set(gradient, "color" + stream);
            public ParticleSystem.MinMaxGradient GetColor(ParticleSystemCustomData stream) => m_r.Get(default(ParticleSystem.MinMaxGradient), "color" + stream);
        }

        /// <summary>A view of the system's emission settings: what is set through it stays on the system.</summary>
        public partial struct EmissionModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(true); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve rateOverTime { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(10f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve rateOverDistance { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public int burstCount { get => m_r.Get<int>(); set => m_r.Set(value); }

            public ParticleSystem.Burst GetBurst(int index) => m_r.Get(default(ParticleSystem.Burst), "burst" + index);
            public void SetBurst(int index, ParticleSystem.Burst burst)
            {
                m_r.Set(burst, "burst" + index);
                if (index >= burstCount)
                {
                    burstCount = index + 1;
                }
            }
        }

        /// <summary>A view of the system's externalForces settings: what is set through it stays on the system.</summary>
        public partial struct ExternalForcesModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's forceOverLifetime settings: what is set through it stays on the system.</summary>
        public partial struct ForceOverLifetimeModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve x { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve y { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve z { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's inheritVelocity settings: what is set through it stays on the system.</summary>
        public partial struct InheritVelocityModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's lights settings: what is set through it stays on the system.</summary>
        public partial struct LightsModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public float rangeMultiplier { get => m_r.Get<float>(1f); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's limitVelocityOverLifetime settings: what is set through it stays on the system.</summary>
        public partial struct LimitVelocityOverLifetimeModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public float dampen { get => m_r.Get<float>(1f); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve drag { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve limit { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve limitX { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve limitY { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve limitZ { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public bool multiplyDragByParticleSize { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public bool multiplyDragByParticleVelocity { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public bool separateAxes { get => m_r.Get<bool>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's main settings: what is set through it stays on the system.</summary>
        public partial struct MainModule
        {
            internal ModuleRef m_r;

            public float duration { get => m_r.Get<float>(5f); set => m_r.Set(value); }
            public bool loop { get => m_r.Get<bool>(true); set => m_r.Set(value); }
            public bool prewarm { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startDelay { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startLifetime { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(5f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startSpeed { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(5f)); set => m_r.Set(value); }
            public bool startSize3D { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startSize { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startSizeX { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startSizeY { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startSizeZ { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public bool startRotation3D { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxGradient startColor { get => m_r.Get<ParticleSystem.MinMaxGradient>(new ParticleSystem.MinMaxGradient(Color.white)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve gravityModifier { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => m_r.Get<ParticleSystemSimulationSpace>(); set => m_r.Set(value); }
            public float simulationSpeed { get => m_r.Get<float>(1f); set => m_r.Set(value); }
            public ParticleSystemScalingMode scalingMode { get => m_r.Get<ParticleSystemScalingMode>(ParticleSystemScalingMode.Local); set => m_r.Set(value); }
            public bool playOnAwake { get => m_r.Get<bool>(true); set => m_r.Set(value); }
            public int maxParticles { get => m_r.Get<int>(1000); set => m_r.Set(value); }
            public ParticleSystemCullingMode cullingMode { get => m_r.Get<ParticleSystemCullingMode>(); set => m_r.Set(value); }
            public ParticleSystemStopAction stopAction { get => m_r.Get<ParticleSystemStopAction>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's noise settings: what is set through it stays on the system.</summary>
        public partial struct NoiseModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public bool separateAxes { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public float frequency { get => m_r.Get<float>(0.5f); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve strength { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve strengthX { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve strengthY { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve strengthZ { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's rotationBySpeed settings: what is set through it stays on the system.</summary>
        public partial struct RotationBySpeedModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public Vector2 range { get => m_r.Get<Vector2>(new Vector2(0f, 1f)); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's rotationOverLifetime settings: what is set through it stays on the system.</summary>
        public partial struct RotationOverLifetimeModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's shape settings: what is set through it stays on the system.</summary>
        public partial struct ShapeModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(true); set => m_r.Set(value); }
            public ParticleSystemShapeType shapeType { get => m_r.Get<ParticleSystemShapeType>(ParticleSystemShapeType.Cone); set => m_r.Set(value); }
            public float angle { get => m_r.Get<float>(25f); set => m_r.Set(value); }
            public float radius { get => m_r.Get<float>(1f); set => m_r.Set(value); }
            public float radiusThickness { get => m_r.Get<float>(1f); set => m_r.Set(value); }
            public float arc { get => m_r.Get<float>(360f); set => m_r.Set(value); }
            public Vector3 position { get => m_r.Get<Vector3>(); set => m_r.Set(value); }
            public Vector3 rotation { get => m_r.Get<Vector3>(); set => m_r.Set(value); }
            public Vector3 scale { get => m_r.Get<Vector3>(Vector3.one); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's sizeBySpeed settings: what is set through it stays on the system.</summary>
        public partial struct SizeBySpeedModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public Vector2 range { get => m_r.Get<Vector2>(new Vector2(0f, 1f)); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's sizeOverLifetime settings: what is set through it stays on the system.</summary>
        public partial struct SizeOverLifetimeModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public bool separateAxes { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve size { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's subEmitters settings: what is set through it stays on the system.</summary>
        public partial struct SubEmittersModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's textureSheetAnimation settings: what is set through it stays on the system.</summary>
        public partial struct TextureSheetAnimationModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystemAnimationMode mode { get => m_r.Get<ParticleSystemAnimationMode>(); set => m_r.Set(value); }
            public int numTilesX { get => m_r.Get<int>(1); set => m_r.Set(value); }
            public int numTilesY { get => m_r.Get<int>(1); set => m_r.Set(value); }
            public int spriteCount { get => m_r.Get<int>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve frameOverTime { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve startFrame { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public float cycleCount { get => m_r.Get<float>(1f); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's trails settings: what is set through it stays on the system.</summary>
        public partial struct TrailModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public float minVertexDistance { get => m_r.Get<float>(0.2f); set => m_r.Set(value); }
            public bool sizeAffectsWidth { get => m_r.Get<bool>(true); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve widthOverTrail { get => m_r.Get<ParticleSystem.MinMaxCurve>(new ParticleSystem.MinMaxCurve(1f)); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's trigger settings: what is set through it stays on the system.</summary>
        public partial struct TriggerModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
        }

        /// <summary>A view of the system's velocityOverLifetime settings: what is set through it stays on the system.</summary>
        public partial struct VelocityOverLifetimeModule
        {
            internal ModuleRef m_r;

            public bool enabled { get => m_r.Get<bool>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve x { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve y { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve z { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve radial { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve orbitalOffsetX { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve orbitalOffsetY { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
            public ParticleSystem.MinMaxCurve orbitalOffsetZ { get => m_r.Get<ParticleSystem.MinMaxCurve>(); set => m_r.Set(value); }
        }

        public partial struct Burst
        {
            public ParticleSystem.MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
        }

        public partial struct EmitParams
        {
            private float? m_lifetime;

            public EmitParams()
            {
            }

            public bool applyShapeToPosition { get; set; }
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }

            public float startLifetime
            {
                get => m_lifetime ?? 0f;
                set => m_lifetime = value;
            }

            internal bool HasLifetime => m_lifetime.HasValue;
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float remainingLifetime { get; set; }
        }

        /// <summary>A value given as a constant, two constants or a curve (constant and constantMax are the same value, as in Unity).</summary>
        public partial struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_mode;
            private float m_min;
            private float m_max;
            private float m_multiplier;
            private AnimationCurve m_curve;

            public MinMaxCurve(float constant)
            {
                this = default;
                m_mode = ParticleSystemCurveMode.Constant;
                m_max = constant;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                this = default;
                m_mode = ParticleSystemCurveMode.Curve;
                m_multiplier = multiplier;
                m_curve = curve;
            }

            public MinMaxCurve(float min, float max)
            {
                this = default;
                m_mode = ParticleSystemCurveMode.TwoConstants;
                m_min = min;
                m_max = max;
            }

            public static implicit operator ParticleSystem.MinMaxCurve(float constant) => new MinMaxCurve(constant);

            public ParticleSystemCurveMode mode { get => m_mode; set => m_mode = value; }
            public float constant { get => m_max; set => m_max = value; }
            public float constantMax { get => m_max; set => m_max = value; }
            public float constantMin { get => m_min; set => m_min = value; }
            public float curveMultiplier { get => m_multiplier; set => m_multiplier = value; }
            public AnimationCurve curve { get => m_curve; set => m_curve = value; }
        }

        /// <summary>A colour given as one colour, two colours or gradients (color and colorMax are the same value, as in Unity).</summary>
        public partial struct MinMaxGradient
        {
            private ParticleSystemGradientMode m_mode;
            private Color m_colorMin;
            private Color m_colorMax;
            private Gradient m_gradientMin;
            private Gradient m_gradientMax;

            public MinMaxGradient(Color color)
            {
                this = default;
                m_mode = ParticleSystemGradientMode.Color;
                m_colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this = default;
                m_mode = ParticleSystemGradientMode.TwoColors;
                m_colorMin = min;
                m_colorMax = max;
            }

            public MinMaxGradient(Gradient gradient)
            {
                this = default;
                m_mode = ParticleSystemGradientMode.Gradient;
                m_gradientMax = gradient;
            }

            public static implicit operator ParticleSystem.MinMaxGradient(Color color) => new MinMaxGradient(color);

            public ParticleSystemGradientMode mode { get => m_mode; set => m_mode = value; }
            public Color color { get => m_colorMax; set => m_colorMax = value; }
            public Color colorMax { get => m_colorMax; set => m_colorMax = value; }
            public Color colorMin { get => m_colorMin; set => m_colorMin = value; }
            public Gradient gradient { get => m_gradientMax; set => m_gradientMax = value; }
            public Gradient gradientMax { get => m_gradientMax; set => m_gradientMax = value; }
            public Gradient gradientMin { get => m_gradientMin; set => m_gradientMin = value; }
        }
    }
}
