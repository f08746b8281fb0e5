// Stand-in for UnityEngine.ParticleSystem: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        public ParticleSystem.CollisionModule collision { get; set; }
        public ParticleSystem.ColorBySpeedModule colorBySpeed { get; set; }
        public ParticleSystem.ColorOverLifetimeModule colorOverLifetime { get; set; }
        public ParticleSystem.CustomDataModule customData { get; set; }
        public ParticleSystem.EmissionModule emission { get; set; }
        public void Emit(ParticleSystem.EmitParams p0, int p1) { }
        public void Emit(int p0) { }
        public ParticleSystem.ExternalForcesModule externalForces { get; set; }
        public ParticleSystem.ForceOverLifetimeModule forceOverLifetime { get; set; }
        public int GetParticles(ParticleSystem.Particle[] p0) { return default; }
        public ParticleSystem.InheritVelocityModule inheritVelocity { get; set; }
        public bool isPlaying { get; set; }
        public ParticleSystem.LightsModule lights { get; set; }
        public ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; set; }
        public ParticleSystem.MainModule main { get; set; }
        public ParticleSystem.NoiseModule noise { get; set; }
        public int particleCount { get; set; }
        public void Play() { }
        public void Play(bool p0) { }
        public ParticleSystem.RotationBySpeedModule rotationBySpeed { get; set; }
        public ParticleSystem.RotationOverLifetimeModule rotationOverLifetime { get; set; }
        public void SetParticles(ParticleSystem.Particle[] p0, int p1) { }
        public ParticleSystem.ShapeModule shape { get; set; }
        public ParticleSystem.SizeBySpeedModule sizeBySpeed { get; set; }
        public ParticleSystem.SizeOverLifetimeModule sizeOverLifetime { get; set; }
        public void Stop(bool p0, ParticleSystemStopBehavior p1) { }
        public ParticleSystem.SubEmittersModule subEmitters { get; set; }
        public ParticleSystem.TextureSheetAnimationModule textureSheetAnimation { get; set; }
        public ParticleSystem.TrailModule trails { get; set; }
        public ParticleSystem.TriggerModule trigger { get; set; }
        public ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime { get; set; }
        public partial struct Burst
        {
                public ParticleSystem.MinMaxCurve count { get; set; }
                public int cycleCount { get; set; }
                public float repeatInterval { get; set; }
        }
        public partial struct CollisionModule
        {
                public bool enabled { get; set; }
        }
        public partial struct ColorBySpeedModule
        {
                public bool enabled { get; set; }
                public Vector2 range { get; set; }
        }
        public partial struct ColorOverLifetimeModule
        {
                public ParticleSystem.MinMaxGradient color { get; set; }
                public bool enabled { get; set; }
        }
        public partial struct CustomDataModule
        {
                public bool enabled { get; set; }
                public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData p0) { return default; }
                public void SetColor(ParticleSystemCustomData p0, ParticleSystem.MinMaxGradient p1) { }
                public void SetMode(ParticleSystemCustomData p0, ParticleSystemCustomDataMode p1) { }
        }
        public partial struct EmissionModule
        {
                public int burstCount { get; set; }
                public bool enabled { get; set; }
                public ParticleSystem.Burst GetBurst(int p0) { return default; }
                public ParticleSystem.MinMaxCurve rateOverDistance { get; set; }
                public ParticleSystem.MinMaxCurve rateOverTime { get; set; }
        }
        public partial struct EmitParams
        {
                public EmitParams() { }
                public bool applyShapeToPosition { get; set; }
                public Vector3 position { get; set; }
                public float rotation { get; set; }
                public Color32 startColor { get; set; }
                public float startLifetime { get; set; }
                public float startSize { get; set; }
                public Vector3 velocity { get; set; }
        }
        public partial struct ExternalForcesModule
        {
                public bool enabled { get; set; }
        }
        public partial struct ForceOverLifetimeModule
        {
                public bool enabled { get; set; }
                public ParticleSystem.MinMaxCurve x { get; set; }
                public ParticleSystem.MinMaxCurve y { get; set; }
                public ParticleSystem.MinMaxCurve z { get; set; }
        }
        public partial struct InheritVelocityModule
        {
                public bool enabled { get; set; }
        }
        public partial struct LightsModule
        {
                public bool enabled { get; set; }
                public float rangeMultiplier { get; set; }
        }
        public partial struct LimitVelocityOverLifetimeModule
        {
                public float dampen { get; set; }
                public ParticleSystem.MinMaxCurve drag { get; set; }
                public bool enabled { get; set; }
                public ParticleSystem.MinMaxCurve limit { get; set; }
                public ParticleSystem.MinMaxCurve limitX { get; set; }
                public ParticleSystem.MinMaxCurve limitY { get; set; }
                public ParticleSystem.MinMaxCurve limitZ { get; set; }
                public bool multiplyDragByParticleSize { get; set; }
                public bool multiplyDragByParticleVelocity { get; set; }
                public bool separateAxes { get; set; }
        }
        public partial struct MainModule
        {
                public ParticleSystemCullingMode cullingMode { get; set; }
                public float duration { get; set; }
                public ParticleSystem.MinMaxCurve gravityModifier { get; set; }
                public bool loop { get; set; }
                public int maxParticles { get; set; }
                public bool playOnAwake { get; set; }
                public bool prewarm { get; set; }
                public ParticleSystemScalingMode scalingMode { get; set; }
                public ParticleSystemSimulationSpace simulationSpace { get; set; }
                public float simulationSpeed { get; set; }
                public ParticleSystem.MinMaxGradient startColor { get; set; }
                public ParticleSystem.MinMaxCurve startDelay { get; set; }
                public ParticleSystem.MinMaxCurve startLifetime { get; set; }
                public bool startRotation3D { get; set; }
                public ParticleSystem.MinMaxCurve startSize { get; set; }
                public bool startSize3D { get; set; }
                public ParticleSystem.MinMaxCurve startSizeX { get; set; }
                public ParticleSystem.MinMaxCurve startSizeY { get; set; }
                public ParticleSystem.MinMaxCurve startSizeZ { get; set; }
                public ParticleSystem.MinMaxCurve startSpeed { get; set; }
                public ParticleSystemStopAction stopAction { get; set; }
        }
        public partial struct MinMaxCurve
        {
                public MinMaxCurve(float p0) { }
                public MinMaxCurve(float p0, AnimationCurve p1) { }
                public MinMaxCurve(float p0, float p1) { }
                public static implicit operator ParticleSystem.MinMaxCurve(float v) => default;
                public float constant { get; set; }
                public float constantMax { get; set; }
                public float constantMin { get; set; }
                public float curveMultiplier { get; set; }
                public ParticleSystemCurveMode mode { get; set; }
        }
        public partial struct MinMaxGradient
        {
                public MinMaxGradient(Color p0) { }
                public MinMaxGradient(Color p0, Color p1) { }
                public MinMaxGradient(Gradient p0) { }
                public static implicit operator ParticleSystem.MinMaxGradient(Color v) => default;
                public Color color { get; set; }
                public Color colorMax { get; set; }
                public Color colorMin { get; set; }
                public Gradient gradient { get; set; }
                public Gradient gradientMax { get; set; }
                public Gradient gradientMin { get; set; }
                public ParticleSystemGradientMode mode { get; set; }
        }
        public partial struct NoiseModule
        {
                public bool enabled { get; set; }
                public float frequency { get; set; }
                public bool separateAxes { get; set; }
                public ParticleSystem.MinMaxCurve strength { get; set; }
                public ParticleSystem.MinMaxCurve strengthX { get; set; }
                public ParticleSystem.MinMaxCurve strengthY { get; set; }
                public ParticleSystem.MinMaxCurve strengthZ { get; set; }
        }
        public partial struct Particle
        {
                public Vector3 axisOfRotation { get; set; }
                public Vector3 position { get; set; }
                public float remainingLifetime { get; set; }
                public float rotation { get; set; }
                public Color32 startColor { get; set; }
                public float startSize { get; set; }
                public Vector3 velocity { get; set; }
        }
        public partial struct RotationBySpeedModule
        {
                public bool enabled { get; set; }
                public Vector2 range { get; set; }
        }
        public partial struct RotationOverLifetimeModule
        {
                public bool enabled { get; set; }
        }
        public partial struct ShapeModule
        {
                public float angle { get; set; }
                public float arc { get; set; }
                public bool enabled { get; set; }
                public Vector3 position { get; set; }
                public float radius { get; set; }
                public float radiusThickness { get; set; }
                public Vector3 rotation { get; set; }
                public Vector3 scale { get; set; }
                public ParticleSystemShapeType shapeType { get; set; }
        }
        public partial struct SizeBySpeedModule
        {
                public bool enabled { get; set; }
                public Vector2 range { get; set; }
        }
        public partial struct SizeOverLifetimeModule
        {
                public bool enabled { get; set; }
                public bool separateAxes { get; set; }
                public ParticleSystem.MinMaxCurve size { get; set; }
        }
        public partial struct SubEmittersModule
        {
                public bool enabled { get; set; }
        }
        public partial struct TextureSheetAnimationModule
        {
                public float cycleCount { get; set; }
                public bool enabled { get; set; }
                public ParticleSystem.MinMaxCurve frameOverTime { get; set; }
                public ParticleSystemAnimationMode mode { get; set; }
                public int numTilesX { get; set; }
                public int numTilesY { get; set; }
                public int spriteCount { get; set; }
                public ParticleSystem.MinMaxCurve startFrame { get; set; }
        }
        public partial struct TrailModule
        {
                public bool enabled { get; set; }
                public float minVertexDistance { get; set; }
                public bool sizeAffectsWidth { get; set; }
                public ParticleSystem.MinMaxCurve widthOverTrail { get; set; }
        }
        public partial struct TriggerModule
        {
                public bool enabled { get; set; }
        }
        public partial struct VelocityOverLifetimeModule
        {
                public bool enabled { get; set; }
                public ParticleSystem.MinMaxCurve orbitalOffsetX { get; set; }
                public ParticleSystem.MinMaxCurve orbitalOffsetY { get; set; }
                public ParticleSystem.MinMaxCurve orbitalOffsetZ { get; set; }
                public ParticleSystem.MinMaxCurve radial { get; set; }
                public ParticleSystem.MinMaxCurve x { get; set; }
                public ParticleSystem.MinMaxCurve y { get; set; }
                public ParticleSystem.MinMaxCurve z { get; set; }
        }
    }
}
