/*
 * Builds a mushroom cloud from a copy of the game's smoke particle system and animates it by hand.
 * TryBegin checks the setting, the shared puff budget and the smoke template, then creates a host
 * object. Build strips the copy of everything that would move its particles, emits a fixed number
 * of them once, and gives each one a Puff record from MakePuffs. Every frame LateUpdate calls
 * Place, which reads the particles back, computes each puff's position, size, tint and alpha from
 * the MushroomRules curves at the cloud's age, and writes them back. A static list of live clouds
 * shares one puff budget among clouds that overlap in time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
  // The mushroom cloud: a round cap with a rolling crown, a stem, the dust at the foot and a collar
  // ring. The puffs are copied from the game's own smoke with its fog switched off, and nothing of the
  // copied emitter is left running: positions, sizes, spins and tints are written each frame in
  // LateUpdate, in units of the blast's scale so the same curves hold wherever the detonation is.
  internal sealed class MushroomCloud : MonoBehaviour
  {
    private const string ObjectName = "WMD_MushroomCloud";
    /// <summary>
    /// The puff budget shared by all live clouds together; a new cloud is refused if fewer than
    /// LeastPuffs are left.
    /// </summary>
    private const int MostPuffs = 1600;
    private const int LeastPuffs = 150;
    private const float NearFade = 40f;
    /// <summary>
    /// The largest particle size as a fraction of the screen. MakePuffs also reuses this value as a
    /// jitter span and as a lower depth bound.
    /// </summary>
    private const float MostOnScreen = 0.9F;

    /// <summary>
    /// The metres per second of drift at full wind intensity; Wind scales it by an intensity
    /// clamped to 0..1.
    /// </summary>
    private const float WindDrift = 1.6f;

    private const float CapSizeLow = 0.38F;
    private const float CapSizeHigh = 0.56F;
    private const float CrownSizeLow = 0.4F;
    private const float CrownSizeHigh = 0.54F;
    private const float StemSizeLow = 0.18F;
    private const float StemSizeHigh = 0.26F;
    private const float BaseSizeLow = 0.26F;
    private const float BaseSizeHigh = 0.4F;
    private const float CollarSizeLow = 0.13F;
    private const float CollarSizeHigh = 0.19F;

    private const float CapAlpha = 0.78F;
    private const float StemAlpha = 0.62F;
    private const float BaseAlpha = 0.55F;
    private const float CollarAlpha = 0.5F;

    // the smoke tints; the heat is mixed in towards Fire, and Dense and Thin go into the two custom
    // data streams of the particles
    private static readonly Color CapSmoke = new Color(0.80f, 0.74f, 0.68f);
    private static readonly Color StemSmoke = new Color(0.62f, 0.56f, 0.50f);
    private static readonly Color Dust = new Color(0.64f, 0.57f, 0.48f);
    private static readonly Color Collar = new Color(0.96f, 0.96f, 0.98f);
    private static readonly Color Fire = new Color(1.00f, 0.46f, 0.12f);
    private static readonly Color Dense = new Color(1f, 1f, 1f, 1f);
    private static readonly Color Thin = new Color(0.82f, 0.82f, 0.84f, 0.9f);

    /// <summary>
    /// The clouds counted against MostPuffs; OnDestroy removes a cloud, and PuffsInUse also prunes
    /// entries Unity has destroyed.
    /// </summary>
    private static readonly List<MushroomCloud> s_live = new List<MushroomCloud>();

    private static int PuffsInUse
    {
      get
      {
        int count = 0;
        // The loop walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = s_live.Count - 1; i >= 0; i--)
        {
          if (s_live[i] == null) s_live.RemoveAt(i);
          else count += s_live[i].m_puffs != null ? s_live[i].m_puffs.Length : 0;
        }
        return count;
      }
    }

    private ParticleSystem m_system;
    private Material m_material;
    private Puff[] m_puffs;
    private ParticleSystem.Particle[] m_particles;
    private Vector3 m_point;
    private Vector3 m_wind;
    private float m_look;
    /// <summary>
    /// The time constant for the growth curves, clamped to at least 0.1 in TryBegin.
    /// </summary>
    private float m_tau;
    private float m_seconds;
    private float m_light = 1f;
    /// <summary>
    /// This starts far in the past, so the first Place reads the scene light at once.
    /// </summary>
    private float m_lightAt = -100f;
    private float m_riseFrom;
    private float m_riseHeight;
    private float m_riseSeconds;
    private float m_riseDelay;
    private float m_born;
    private bool m_broken;

    internal static bool TryBegin(Vector3 point, float look, float tau, float riseFrom,
      float riseHeight, float riseSeconds, float riseDelay, out string note)
    {
      GameObject host = null;
      try
      {
        if (Settings.MushroomCloud != null && !Settings.MushroomCloud.Value)
        {
          note = "off (MushroomCloud)";
          return false;
        }

        // Example: if other clouds hold 1500 puffs, room is 100, which is under LeastPuffs (150),
        // so no cloud is made. At 1000 puffs in use, room is 600, and the new cloud gets
        // min(MushroomRules.Puffs, 600).
        int room = MostPuffs - PuffsInUse; // shared cap across overlapping clouds
        if (room < LeastPuffs)
        {
          note = "left out (" + PuffsInUse + " puffs of other clouds in the sky)";
          return false;
        }

        GameObject template = FlameSource.ClearSmoke();
        if (template == null)
        {
          note = "none (the game's smoke without fog was not found)";
          return false;
        }

        // From here on the host exists, so each failure path destroys it before returning.
        host = new GameObject(ObjectName);
        host.transform.SetPositionAndRotation(point, Quaternion.identity);
        MushroomCloud cloud = host.AddComponent<MushroomCloud>();
        cloud.m_point = point; cloud.m_look = look;
        cloud.m_tau = Mathf.Max(0.1f, tau);
        cloud.m_seconds = MushroomRules.Seconds(Settings.CloudSeconds != null
          ? Settings.CloudSeconds.Value : MushroomRules.DefaultSeconds);
        cloud.m_riseFrom = riseFrom;
        cloud.m_riseHeight = riseHeight;
        cloud.m_riseSeconds = riseSeconds;
        cloud.m_riseDelay = riseDelay;
        cloud.m_born = Time.time;
        cloud.m_wind = Wind();
        // The count can fall below MushroomRules.Puffs; MakePuffs scales every part to fit it.
        int count = Math.Min(MushroomRules.Puffs, room);
        if (!cloud.Build(template, count, out string problem))
        {
          UnityEngine.Object.Destroy(host);
          note = "none (" + problem + ")";
          return false;
        }
        s_live.Add(cloud);
        note = "on (" + cloud.m_puffs.Length + " puffs"
          + (count < MushroomRules.Puffs ? ", fewer: other clouds are in the sky" : "")
          + ", the cap " + FxLocal.Num((float)MushroomRules.CapRadius(cloud.m_seconds, look, cloud.m_tau) * 2f, 0) + " m across in the end, hangs "
          + FxLocal.Num(cloud.m_seconds, 0) + " s, no fog, wind " + FxLocal.Num(cloud.m_wind.magnitude, 1) + " m/s)";
        return true;
      }
      catch (Exception e)
      {
        // This catch also covers throws from inside Build, so no half-built host is left in the
        // scene.
        if (host != null) UnityEngine.Object.Destroy(host);
        note = "none (" + e.GetType().Name + ": " + e.Message + ")";
        return false;
      }
    }

    private bool Build(GameObject template, int count, out string problem)
    {
      problem = null;
      GameObject puffs = FxLocal.SpawnLocal(template, m_point, Quaternion.identity, transform);
      if (puffs == null) { problem = "the game's smoke could not be copied"; return false; }
      puffs.name = ObjectName + "_puffs";
      puffs.transform.localScale = Vector3.one;
      // The children are removed immediately, not at frame end, so they are gone before Strip runs
      // and before particles are emitted.
      for (int i = puffs.transform.childCount - 1; i >= 0; i--)
        UnityEngine.Object.DestroyImmediate(puffs.transform.GetChild(i).gameObject);
      FxLocal.Strip(puffs, FxLocal.Keep.Nothing);

      ParticleSystem system = puffs.GetComponent<ParticleSystem>();
      ParticleSystemRenderer renderer = puffs.GetComponent<ParticleSystemRenderer>();
      if (system == null || renderer == null || renderer.sharedMaterial == null)
      { problem = "the copy has no particle system or material"; return false; }

      // The copy's own particles are cleared before it is reconfigured, so only the particles
      // emitted below exist.
      system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = system.main;
      main.loop = false;
      main.playOnAwake = false;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.scalingMode = ParticleSystemScalingMode.Hierarchy;
      // The lifetime and duration run 30 s past the cloud's life, so particles outlive the point
      // where LateUpdate destroys the host at m_seconds + 0.5.
      main.startLifetime = m_seconds + 30f;
      main.startSpeed = 0f;
      main.startSize3D = false;
      main.startRotation3D = false;
      main.gravityModifier = 0f;
      main.simulationSpeed = 1f;
      // maxParticles equals count, so the one Emit(count) below fills the system exactly and
      // m_particles matches it.
      main.maxParticles = count;
      main.startDelay = 0f;
      main.duration = m_seconds + 30f;

      // Emission and shape are off, so nothing new spawns after that single burst.
      var emission = system.emission; emission.enabled = false;
      var shape = system.shape; shape.enabled = false;
      Off(system);

      // every puff keeps one cell of the sheet, picked at random, instead of running through them
      var animation = system.textureSheetAnimation;
      if (animation.enabled)
      {
        int cells = animation.mode == ParticleSystemAnimationMode.Grid
          ? Math.Max(1, animation.numTilesX * animation.numTilesY) : Math.Max(1, animation.spriteCount);
        animation.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        // The start frame is a random value below the cell count, and each puff keeps it because
        // frameOverTime is 0. With a 4 x 4 grid, cells is 16 and the start frame falls in
        // 0..15.999, always a valid cell.
        animation.startFrame = new ParticleSystem.MinMaxCurve(0f, Math.Max(0f, cells - 0.001f));
        animation.cycleCount = 1;
      }

      // both custom streams carry a flat colour per particle
      var custom = system.customData;
      custom.enabled = true;
      custom.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
      custom.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Color);
      custom.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(Dense));
      custom.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(Thin));

      // The material is copied so these property changes leave the game's shared smoke material
      // untouched; OnDestroy destroys the copy.
      m_material = new Material(renderer.sharedMaterial) { name = ObjectName };
      if (m_material.HasProperty("_FejdFog"))
        m_material.SetFloat("_FejdFog", 0f);
      if (m_material.HasProperty("_SkyMask"))
        m_material.SetFloat("_SkyMask", 0f);
      if (m_material.HasProperty("_CameraFadeFactor"))
        m_material.SetFloat("_CameraFadeFactor", 1f / NearFade);
      renderer.sharedMaterial = m_material;
      renderer.sortMode = ParticleSystemSortMode.Distance;
      renderer.maxParticleSize = MostOnScreen;
      renderer.minParticleSize = 0f;
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;

      m_puffs = MakePuffs(count);
      m_particles = new ParticleSystem.Particle[count];

      puffs.SetActive(true);
      system.Play(false);
      system.Emit(count); // the puffs are written over every frame
      m_system = system;
      // Place runs once here, so the puffs are in position before the first LateUpdate.
      Place();
      return true;
    }

    // everything that moves the copied emitter's own particles, switched off
    private static void Off(ParticleSystem system)
    {
      UnityEngine.ParticleSystem.VelocityOverLifetimeModule velocityOverLifetime = system.velocityOverLifetime; velocityOverLifetime.enabled = false;
      UnityEngine.ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime = system.limitVelocityOverLifetime; limitVelocityOverLifetime.enabled = false;
      UnityEngine.ParticleSystem.InheritVelocityModule inheritVelocity = system.inheritVelocity; inheritVelocity.enabled = false;
      UnityEngine.ParticleSystem.ForceOverLifetimeModule forceOverLifetime = system.forceOverLifetime; forceOverLifetime.enabled = false;
      UnityEngine.ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime; colorOverLifetime.enabled = false;
      UnityEngine.ParticleSystem.ColorBySpeedModule colorBySpeed = system.colorBySpeed; colorBySpeed.enabled = false;
      UnityEngine.ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = system.sizeOverLifetime; sizeOverLifetime.enabled = false;
      UnityEngine.ParticleSystem.SizeBySpeedModule sizeBySpeed = system.sizeBySpeed; sizeBySpeed.enabled = false;
      UnityEngine.ParticleSystem.RotationOverLifetimeModule rotationOverLifetime = system.rotationOverLifetime; rotationOverLifetime.enabled = false;
      UnityEngine.ParticleSystem.RotationBySpeedModule rotationBySpeed = system.rotationBySpeed; rotationBySpeed.enabled = false;
      UnityEngine.ParticleSystem.ExternalForcesModule externalForces = system.externalForces; externalForces.enabled = false;
      UnityEngine.ParticleSystem.NoiseModule noise = system.noise; noise.enabled = false;
      UnityEngine.ParticleSystem.CollisionModule collision = system.collision; collision.enabled = false;
      UnityEngine.ParticleSystem.TriggerModule trigger = system.trigger; trigger.enabled = false;
      UnityEngine.ParticleSystem.SubEmittersModule subEmitters = system.subEmitters; subEmitters.enabled = false;
      UnityEngine.ParticleSystem.LightsModule lights = system.lights; lights.enabled = false;
      UnityEngine.ParticleSystem.TrailModule trails = system.trails; trails.enabled = false;
    }

    private static Puff[] MakePuffs(int count)
    {
      // Each part's count is scaled against 444, and the collar takes whatever remains. If
      // rounding overshoots count, the later loops stop at n < count and the collar gets none.
      float scale = count / 444f;
      int cap = Mathf.RoundToInt(MushroomRules.CapPuffs * scale);
      int crown = Mathf.RoundToInt(MushroomRules.CrownPuffs * scale);
      int stem = Mathf.RoundToInt(MushroomRules.StemPuffs * scale);
      int foot = Mathf.RoundToInt(MushroomRules.BasePuffs * scale);
      int collar = Math.Max(0, count - cap - crown - stem - foot);
      // The generator is seeded from the tick count, so every cloud gets a different arrangement.
      var rng = new System.Random(Environment.TickCount);
      float R(float a, float z) { return a + (float)rng.NextDouble() * (z - a); }
      var list = new Puff[count];
      int n = 0;
      // the cap spread around its ring, the crown inside it, the stem, the dust at the foot and the
      // collar ring
      for (int k = 0; k < cap && n < count; k++)
      {
        // Cap puffs get evenly spaced slots around the vertical, each pushed up to 0.8 of a slot
        // further.
        float offset = (k + R(0f, 0.8f)) / Math.Max(1, cap) * Mathf.PI * 2f;
        // k * 7 % 13 visits all 13 bands around the tube before any repeats, because 7 and 13
        // share no factor. A random part of up to 0.9 of a band is then added.
        float above = (k * 7 % 13 + R(0f, MostOnScreen)) / 13f * Mathf.PI * 2f;
        list[n++] = new Puff
        {
          Part = Part.Cap, Theta = offset, Phi = above, Depth = R(0.45f, 1f),
          Size = R(CapSizeLow, CapSizeHigh), Spin = R(-6f, 6f), Alpha = R(0.8f, 1f),
          Phase = R(0f, 360f)
        };
      }
      for (int k = 0; k < crown && n < count; k++)
        list[n++] = new Puff
        {
          Part = Part.Crown, Theta = R(0f, Mathf.PI * 2f), Depth = Mathf.Sqrt(R(0f, 1f)),
          Size = R(CrownSizeLow, CrownSizeHigh), Height = R(-0.35f, 0.85f),
          Spin = R(-4f, 4f), Alpha = R(0.75f, 1f), Phase = R(0f, 360f)
        };
      for (int k = 0; k < stem && n < count; k++)
        list[n++] = new Puff
        {
          Part = Part.Stem, Theta = R(0f, Mathf.PI * 2f), Depth = R(0.25f, 1f),
          Size = R(StemSizeLow, StemSizeHigh), Phase = (k + R(0f, 1f)) / Math.Max(1, stem),
          Spin = R(-10f, 10f), Alpha = R(0.75f, 1f)
        };
      for (int k = 0; k < foot && n < count; k++)
        list[n++] = new Puff
        {
          Part = Part.Base, Theta = (k + R(0f, 1f)) / Math.Max(1, foot) * Mathf.PI * 2f,
          Depth = R(BaseAlpha, 1.05f), Size = R(BaseSizeLow, BaseSizeHigh),
          Height = R(0.02f, 0.1f), Spin = R(-5f, 5f), Alpha = R(0.7f, 1f), Phase = R(0f, 360f)
        };
      for (int k = 0; k < collar && n < count; k++)
        list[n++] = new Puff
        {
          Part = Part.Collar, Theta = (k + R(0f, 0.6f)) / Math.Max(1, collar) * Mathf.PI * 2f,
          Depth = R(MostOnScreen, 1.1f), Size = R(CollarSizeLow, CollarSizeHigh),
          Height = R(-0.03f, 0.03f), Spin = R(-8f, 8f), Alpha = R(0.7f, 1f),
          Phase = R(0f, 360f)
        };
      // The array is only shortened when the loops filled fewer than count, so m_puffs.Length is
      // the true puff count that PuffsInUse adds up.
      if (n < count) Array.Resize(ref list, n);
      return list;
    }

    // the surface wind right now, flat and scaled by its intensity
    private static Vector3 Wind()
    {
      try
      {
        if (EnvMan.instance == null) return Vector3.zero;
        Vector3 wind = EnvMan.instance.GetWindDir();
        wind.y = 0f;
        float intensity = Mathf.Clamp01(EnvMan.instance.GetWindIntensity());
        // A calm, degenerate or non-finite wind gives zero drift. Otherwise the result has length
        // 1.6 times the intensity, at most 1.6 m/s.
        return wind.sqrMagnitude > 0.0001f && FxLocal.IsFinite(wind)
          ? wind.normalized * (WindDrift * intensity) : Vector3.zero;
      }
      catch (Exception) { return Vector3.zero; }
    }

    private void LateUpdate()
    {
      // A cloud that has failed once does nothing more while its Destroy takes effect.
      if (m_broken) return;
      try
      {
        // The cloud is taken down when the world's scene is gone, when its particle system is
        // gone, or when MushroomRules.Over reports the age past the cloud's hang time plus 0.5 s.
        if (ZNetScene.instance == null || m_system == null
          || MushroomRules.Over(Time.time - m_born, m_seconds + 0.5f))
        { Destroy(gameObject); return; }
        Place();
      }
      catch (Exception e)
      {
        // Any exception marks the cloud broken and destroys it, so the same failure is not logged
        // every frame.
        m_broken = true;
        WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Impact] the mushroom cloud failed and was taken down: "
          + e.GetType().Name + ": " + e.Message);
        Destroy(gameObject);
      }
    }

    // the scene light is read once a second
    private void Place()
    {
      float age = Time.time - m_born;
      // The light is read again only after more than a second has passed since the last read.
      if (age - m_lightAt > 1f) { m_lightAt = age; m_light = PlumeTrail.SceneLight(); }
      // The particles are read back so their other fields are kept; each frame then overwrites
      // only the fields set in the loop.
      int alive = m_system.GetParticles(m_particles);
      if (alive <= 0) return;
      float look = m_look;
      float tau = m_tau;
      float seconds = m_seconds;
      float lift = m_riseFrom + ImpactRig.Lift(age, m_riseHeight, m_riseSeconds, m_riseDelay, tau);
      float radius = (float)MushroomRules.CapRadius(age, look, tau);
      float tube = (float)MushroomRules.TubeRadius(radius);
      float roll = (float)MushroomRules.Roll(age, tau);
      float spread = (float)MushroomRules.CapGrowth(age, tau);
      float glow = (float)MushroomRules.Glow(age, tau);
      float cap = (float)MushroomRules.CapThickness(age, tau, seconds);
      float stemAlpha = (float)MushroomRules.StemThickness(age, tau, seconds);
      float baseAlpha = (float)MushroomRules.BaseThickness(age, tau, seconds);
      float collarAlpha = (float)MushroomRules.CollarThickness(age, tau);
      float topHeight = (float)MushroomRules.StemTopHeight(lift, radius);
      float baseSpread = (float)MushroomRules.BaseRadius(age, look, tau);
      // The wind drift grows linearly with age. Cap and crown take all of it, the stem takes it in
      // proportion to height, the collar takes 0.55 of it, and the base takes none.
      Vector3 shift = m_wind * age;
      Vector3 crown = m_point + Vector3.up * lift + shift;
      // The last factor grows from 0.6 at age 0 to 1 at three time constants. With tau = 2 and age
      // = 3, it is Lerp(0.6, 1, 0.5) = 0.8.
      float pieceSize = look * (0.65f + 0.35f * spread) * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(age / (3f * tau)));
      // The loop is bounded by both counts, so it stays in range even if the system reports more
      // particles than there are puffs.
      for (int i = 0; i < alive && i < m_puffs.Length; i++)
      {
        Puff puff = m_puffs[i];
        Vector3 position;
        float size, alpha;
        Color color;
        switch (puff.Part)
        {
          case Part.Cap:
            // the whole cap rolled
            float phi = puff.Phi - roll;
            MushroomRules.CapPoint(radius, phi, puff.Depth, out double rho, out double high);
            position = crown + new Vector3(Mathf.Cos(puff.Theta) * (float)rho, (float)high,
              Mathf.Sin(puff.Theta) * (float)rho);
            size = puff.Size * pieceSize;
            alpha = CapAlpha * cap * puff.Alpha;
            // Puffs deeper inside the cap glow more: depth 1 gives 0.55 and depth 0 gives 1.0. The
            // angle factor runs from 0.75 where sin(phi) is 1 to 1.25 where it is -1.
            float heat = glow * (BaseAlpha + 0.45f * (1f - puff.Depth))
              * (0.75f + 0.25f * (1f - Mathf.Sin(phi)));
            color = Mix(CapSmoke * (float)MushroomRules.Shade(phi) * m_light, heat);
            break;
          case Part.Crown:
            float spokes = puff.Depth * radius * 0.85f;
            // Crown puffs near the rim sit flatter: at depth 1 the height is scaled by 0.6, at the
            // centre by 1.
            float rizing = tube * 0.72f * puff.Height * (1f - 0.4f * puff.Depth * puff.Depth);
            position = crown + new Vector3(Mathf.Cos(puff.Theta) * spokes, rizing,
              Mathf.Sin(puff.Theta) * spokes);
            size = puff.Size * pieceSize;
            alpha = CapAlpha * cap * puff.Alpha;
            // Brightness runs from 0.55 at the lowest crown height (-0.35) to 1.0 at the highest
            // (0.85).
            color = Mix(CapSmoke * (BaseAlpha + 0.45f * Mathf.Clamp01((puff.Height + 0.35f) / 1.2f)) * m_light,
              0.5f * glow);
            break;
          case Part.Stem:
            float along = (float)MushroomRules.StemAlong(age, tau, puff.Phase);
            float height = along * topHeight;
            float near = (float)MushroomRules.StemRadius(along, look) * puff.Depth;
            // The wind shift scales from 0 at the foot to 1 at the cap's lift, so the stem leans
            // from a fixed foot. Below a lift of 1 the stem gets no shift.
            float up = lift > 1f ? Mathf.Clamp01(height / lift) : 0f;
            position = m_point + new Vector3(Mathf.Cos(puff.Theta) * near, height,
              Mathf.Sin(puff.Theta) * near) + shift * up;
            // Stem puffs are larger low down: the factor is 1.3 at the foot and 0.85 at the top.
            size = puff.Size * look * (0.85f + 0.45f * (1f - along));
            alpha = StemAlpha * stemAlpha * (float)MushroomRules.StemEnds(along) * puff.Alpha;
            // The heat tint fades from 0.8 times the glow at the foot to none at the top.
            color = Mix(StemSmoke * (0.7f + 0.3f * along) * m_light, glow * (1f - along) * 0.8f);
            break;
          case Part.Base:
            float baseReach = baseSpread * puff.Depth;
            position = m_point + new Vector3(Mathf.Cos(puff.Theta) * baseReach,
              puff.Height * look, Mathf.Sin(puff.Theta) * baseReach);
            // The base's size follows the cap growth curve run with 0.4 times the time constant,
            // so it reaches full size sooner than the cap.
            size = puff.Size * look * (BaseAlpha + 0.45f * (float)MushroomRules.CapGrowth(age, 0.4f * tau));
            alpha = BaseAlpha * baseAlpha * puff.Alpha;
            color = Dust * m_light;
            break;
          // Only collar puffs reach this branch, since Part has five values and the other four
          // have cases.
          default:
            float ringSpread = 0.5f * look * puff.Depth;
            // The collar ring sits at 0.55 of the cap's lift, plus the puff's small offset scaled
            // by look.
            float above = lift * BaseAlpha + puff.Height * look;
            position = m_point + new Vector3(Mathf.Cos(puff.Theta) * ringSpread, above,
              Mathf.Sin(puff.Theta) * ringSpread) + shift * BaseAlpha;
            size = puff.Size * look;
            alpha = 0.5f * collarAlpha * puff.Alpha;
            color = Collar * m_light;
            break;
        }
        color.a = Mathf.Clamp01(alpha);
        var p = m_particles[i];
        p.position = position;
        // The size is floored at 0.01 so no particle is written with zero or negative size.
        p.startSize = Mathf.Max(0.01f, size);
        p.startColor = color;
        p.rotation = puff.Phase + puff.Spin * age;
        // Velocity is zeroed so the particle system does not move puffs between the positions
        // written here.
        p.velocity = Vector3.zero;
        // The lifetime is only ever raised, keeping it at least 5 s past the cloud's hang time, so
        // no puff dies before the cloud is taken down.
        p.remainingLifetime = Mathf.Max(p.remainingLifetime, seconds + 5f - age);
        m_particles[i] = p;
      }
      m_system.SetParticles(m_particles, alive);
    }

    private static Color Mix(Color smoke, float heat)
    {
      // Alpha comes out as 1 here; Place replaces it with the clamped puff alpha.
      float h = Mathf.Clamp01(heat);
      return new Color(Mathf.Clamp01(Mathf.Lerp(smoke.r, Fire.r, h)),
        Mathf.Clamp01(Mathf.Lerp(smoke.g, Fire.g, h)), Mathf.Clamp01(Mathf.Lerp(smoke.b, Fire.b, h)), 1f);
    }

    private void OnDestroy()
    {
      s_live.Remove(this);
      // This destroys only the material copy made in Build; the game's original material stays.
      if (m_material != null) Destroy(m_material);
    }

    private enum Part : byte
    {
      Cap,
      Crown,
      Stem,
      Base,
      Collar
    }

    /// <summary>
    /// Puff angles are in radians, and Depth is a fraction of the reach of the puff's part. Phase
    /// is a starting rotation in degrees, except that stem puffs also use it as their fraction
    /// along the stem.
    /// </summary>
    private struct Puff
    {
      public Part Part;
      public float Theta;
      public float Phi;
      public float Depth;
      public float Size;
      public float Phase;
      public float Spin;
      public float Height;
      public float Alpha;
    }
  }
}
