using System;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The smoke behind a plume: a world-space trail of puffs that grow and fade, puffs of smoke
    /// thrown on demand, and dust and fire washed over the ground under the nozzle. The trail's
    /// emission thins out as it nears its particle cap, and beyond <see cref="FarFrom"/> metres
    /// from its start the puffs are wider and spaced further apart. Once finished, the trail
    /// lingers until its puffs are gone and then removes itself.
    /// </summary>
    public sealed class PlumeTrail : MonoBehaviour
    {
        /// <summary>
        /// Drive starts thinning emission 100 puffs below this.
        /// </summary>
        internal const int SmokeCap = 500; // Most trail puffs alive at once.
        private const float FarFrom = 120f;
        private const int FarSteps = 10;
        /// <summary>
        /// Keeps the far step within the 8 bits it has in the Drive key.
        /// </summary>
        private const int MaxFarStep = 255;
        private const float MinTrailSize = 5f;
        private const float BirthSize = 0.6f;
        private const float GrowSeconds = 2.5f; // Two-stage growth timing: by GrowSeconds it is up.
        private const float FadeInSeconds = 0.25f;
        private const float FadeOutShare = 0.3f;
        private const float SmokeDrag = 0.3f;
        private const float SmokeLift = 0.1f;

        // The three showings of the drive: boost, coast and dive.
        internal const int BoostLook = 0;
        internal const int CoastLook = 1;
        internal const int DiveLook = 2;

        // Puffs thrown on demand, apart from the trail, with real speed.
        private const int PuffCap = 40;
        private const float PuffLifeShare = 0.8f; // Out before the trail is done.
        private const float PuffThrowLow = 2f;
        private const float PuffThrowHigh = 6f;

        // On the ground.
        private const float DustRate = 16f;
        private const int DustCap = 80;
        private const float DustDrag = 0.5f;
        private const float FireRate = 45f;
        private const int FireCap = 60;
        private const float WashAboveGround = 0.4f;

        // The scene's light: the ambient brightness counted as full daylight, and the least share.
        private const float DaylightAmbient = 0.5f;
        private const float LeastSceneLight = 0.2f;

        private readonly struct Look
        {
            public readonly float Width;   // Multiplier of the trail size.
            public readonly float Spacing; // Puff spacing along the path, as a fraction of the puff size.
            public readonly float PerSecond;
            public readonly Color Dark;
            public readonly Color Light;

            public Look(float width, float spacing, float perSecond, Color dark, Color light)
            {
                Width = width;
                Spacing = spacing;
                PerSecond = perSecond;
                Dark = dark;
                Light = light;
            }
        }

        /// <summary>
        /// Boost, coast and dive: width, spacing, rate over time and colour range of the trail's puffs.
        /// </summary>
        private static readonly Look[] Looks =
        {
            new Look(0.9f, 0.42f, 12f, new Color(0.4f, 0.39f, 0.38f, 0.92f), new Color(0.56f, 0.55f, 0.54f, 0.95f)),
            new Look(0.42f, 0.45f, 0f, new Color(0.7f, 0.7f, 0.71f, 0.55f), new Color(0.82f, 0.82f, 0.82f, 0.65f)),
            new Look(0.66f, 0.42f, 0f, new Color(0.92f, 0.9f, 0.87f, 0.85f), new Color(1f, 1f, 1f, 0.92f)),
        };

        /// <summary>
        /// The colour range of the ground wash dust.
        /// </summary>
        private static readonly Color DustLight = new Color(0.66f, 0.62f, 0.55f, 0.55f);

        private static readonly Color DustDark = new Color(0.42f, 0.4f, 0.37f, 0.65f);

        private Plume owner;
        private ParticleSystem smoke;
        private ParticleSystem puff;
        private ParticleSystem dust;
        private ParticleSystem fire;
        private Material farSmoke;
        private Vector3 origin;
        private float trailSize = 6f;
        private float life = 11f;
        /// <summary>
        /// Replaced by the puff system's speed factor once it is built. It stays 1 if there is no
        /// puff system.
        /// </summary>
        private float puffThrow = 1f;
        private bool finishing;
        private float finishTime;
        private int peakAlive;
        private int puffsThrown;

        /// <summary>
        /// -1 never matches, so the first Drive always applies.
        /// </summary>
        private int appliedKey = -1;
        private int appliedLook = -1;
        private int appliedFar = -1;

        internal float Life => life;

        internal int PeakAlive => peakAlive;

        internal int PuffsThrown => puffsThrown;

        /// <summary>Periodic diagnostics: the knobs of the trail as it is running.</summary>
        internal string Describe()
        {
            string wash = dust != null && fire != null ? "dust+fire" : dust != null ? "dust" : fire != null ? "fire" : "none";
            return "smoke=" + (smoke != null
                       ? "on (hangs " + FxLocal.Num(life, 1) + " s, at most " + SmokeCap + " puffs, wider and further apart beyond "
                         + FxLocal.Num(FarFrom, 0) + " m from the pad, " + (farSmoke != null ? "own material seen from afar" : "VANILLA material: gone beyond 150 m") + ")"
                       : "none")
                + ", cut and relight puffs=" + (puff != null ? "on" : "none") + ", ground wash=" + wash;
        }

        /// <summary>
        /// Builds the trail. It hangs <paramref name="seconds"/> when that is above zero, otherwise
        /// <paramref name="times"/> times the TrailSeconds setting; its puffs grow with the distance
        /// from <paramref name="from"/>.
        /// </summary>
        internal static PlumeTrail Create(Plume owner, GameObject smokeTemplate, ParticleSystem jet, float size, float nozzleRadius,
            float times, float seconds, Vector3 from)
        {
            var host = new GameObject("WMD_PlumeTrail");
            // Built inactive so the copied systems can't start before they are reconfigured.
            host.SetActive(false);
            host.transform.SetPositionAndRotation(owner.transform.position, owner.transform.rotation);

            var trail = host.AddComponent<PlumeTrail>();
            trail.owner = owner;
            trail.origin = from;
            // A non-finite size falls back to the minimum. Any size below 5 is raised to 5.
            trail.trailSize = Mathf.Max(MinTrailSize, FxLocal.IsFinite(size) ? size : MinTrailSize);
            float setting = Settings.TrailSeconds != null ? Settings.TrailSeconds.Value : 12f;
            // A missing setting means 12 s. A non-finite one means 11 s, and anything else is held
            // to 3..30 s before it is multiplied.
            trail.life = seconds > 0f ? seconds
                : (FxLocal.IsFinite(setting) ? Mathf.Clamp(setting, 3f, 30f) : 11f) * times;

            if (smokeTemplate != null)
            {
                trail.smoke = trail.TryBuildSmoke(smokeTemplate, "WMD_TrailSmoke", size, nozzleRadius, Kind.Trail);
                trail.puff = trail.TryBuildSmoke(smokeTemplate, "WMD_TrailPuff", size, nozzleRadius, Kind.Puff);
                trail.dust = trail.TryBuildSmoke(smokeTemplate, "WMD_WashDust", size, nozzleRadius, Kind.Wash);
            }

            // The far material and the ground fire are both optional.
            try
            {
                trail.ShareFarMaterial();

                if (jet != null)
                {
                    trail.fire = trail.BuildWashFire(jet, size, nozzleRadius);
                }
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] part of the smoke trail could not be built: "
                    + e.GetType().Name + ": " + e.Message);
            }

            // With no part built there is no trail. Callers get null.
            if (trail.smoke == null && trail.puff == null && trail.dust == null && trail.fire == null)
            {
                Destroy(host);
                return null;
            }

            FxLocal.Activate(host);

            // Each system is played on its own, without its children.
            if (trail.smoke != null) { trail.smoke.Play(false); }
            if (trail.puff != null) { trail.puff.Play(false); }
            if (trail.dust != null) { trail.dust.Play(false); }
            if (trail.fire != null) { trail.fire.Play(false); }

            return trail;
        }

        internal void Drive(Vector3 position, Quaternion rotation, float throttle, float lift01, bool grounded,
            Vector3 groundPoint, Vector3 groundNormal, int look)
        {
            // After Finish, nothing moves or re-emits. Puffs left in world space fade out where
            // they are.
            if (finishing)
            {
                return;
            }

            if (smoke != null)
            {
                smoke.transform.SetPositionAndRotation(position, rotation);
            }

            // Dust and fire are moved only while grounded. Otherwise they stay where they were
            // last placed.
            if (grounded)
            {
                // Points the local forward along the ground normal, so the circle shapes lie flat
                // on the ground.
                Quaternion idle = Quaternion.FromToRotation(Vector3.forward, groundNormal);
                Vector3 at = groundPoint + groundNormal * WashAboveGround;

                if (dust != null)
                {
                    dust.transform.SetPositionAndRotation(at, idle);
                }

                if (fire != null)
                {
                    fire.transform.SetPositionAndRotation(at, idle);
                }
            }

            // An unknown look falls back to boost.
            if (look < BoostLook || look > DiveLook)
            {
                look = BoostLook;
            }

            int alive = smoke != null ? smoke.particleCount : 0;

            if (alive > peakAlive)
            {
                peakAlive = alive;
            }

            // From 400 alive the emission rate is cut, linearly, to nothing at the cap, so the
            // trail thins out instead of stopping abruptly.
            float budget = Mathf.Clamp01((SmokeCap - alive) / 100f);
            bool engineOn = throttle > 0.001f;
            int far = FarStep(position);
            // Packs everything Drive sets into one int so unchanged frames can be skipped.
            // Throttle*50 gets 6 bits, lift01*50 sits at 64 (up to 3200), budget*20 at 4096 (up to
            // 81920), then bit 17 grounded, bit 18 engine, bits 19-20 look and far from bit 21.
            // The fields only stay apart while throttle and lift01 stay within 0..1. Example:
            // throttle 0.5, lift 1, budget 1, airborne, engine on, boost, near start gives
            // 25+3200+81920+262144 = 347289.
            int key = Mathf.RoundToInt(throttle * 50f) + 64 * Mathf.RoundToInt(lift01 * 50f)
                       + 4096 * Mathf.RoundToInt(budget * 20f) + (grounded ? 1 << 17 : 0) + (engineOn ? 1 << 18 : 0)
                       + (look << 19) + (far << 21);

            // Emission is rewritten only when a rounded input moves. A throttle change under 1/50
            // never reaches the systems.
            if (key == appliedKey)
            {
                return;
            }

            appliedKey = key;

            // The wash only where the exhaust hits the ground.
            float ground = engineOn && grounded ? 1f - lift01 : 0f;

            if (smoke != null)
            {
                Look style = Looks[look];

                // Far from the start the puffs are wider, a tenth per far step, and spaced
                // further apart along the path.
                float size = style.Width * trailSize * (1f + far / 10f);

                // Size and colour are set only when look or far changes, so puffs already alive
                // keep what they were born with.
                if (look != appliedLook || far != appliedFar)
                {
                    ParticleSystem.MainModule main = smoke.main;
                    main.startSize = new ParticleSystem.MinMaxCurve(PuffLifeShare * size, size);

                    if (look != appliedLook)
                    {
                        main.startColor = new ParticleSystem.MinMaxGradient(style.Dark, style.Light);
                    }

                    appliedLook = look;
                    appliedFar = far;
                }

                float rateFactor;
                bool cool;

                if (look == BoostLook)
                {
                    // Only boost follows throttle and lift: throttle 0.5, lift 1 gives 0.65. Coast
                    // and dive have no rate over time, so they emit by distance alone.
                    rateFactor = engineOn ? (0.3f + 0.7f * throttle) * lift01 : 0f;
                    cool = engineOn && lift01 > 0.02f;
                }
                else
                {
                    rateFactor = 1f;
                    cool = true;
                }

                rateFactor *= budget;

                ParticleSystem.EmissionModule emission = smoke.emission;
                emission.rateOverTime = style.PerSecond * rateFactor;
                // Puffs per metre are one per Spacing*size, floored at 0.2 m so tiny sizes can't
                // explode the rate. Example: boost at size 5.4 emits one puff per 2.27 m, about
                // 0.44 per metre.
                emission.rateOverDistance = rateFactor / Mathf.Max(0.2f, style.Spacing * size);
                // Also off when the budget has cut the rate to nothing.
                emission.enabled = cool && rateFactor > 0.001f;
            }

            if (dust != null)
            {
                ParticleSystem.EmissionModule emission = dust.emission;
                emission.rateOverTime = DustRate * Mathf.Sqrt(Mathf.Max(0f, throttle)) * ground;
                emission.enabled = ground > 0.02f;
            }

            if (fire != null)
            {
                ParticleSystem.EmissionModule emission = fire.emission;
                emission.rateOverTime = FireRate * throttle * ground;
                emission.enabled = ground > 0.02f;
            }
        }

        /// <summary>
        /// Throws a little cloud of smoke at a point, in the given width and colour range,
        /// larger and faster the further it is from the trail's start.
        /// </summary>
        internal void Puff(Vector3 at, int count, float width, Color dark, Color light)
        {
            if (finishing || puff == null || count <= 0)
            {
                return;
            }

            puff.transform.position = at;

            // Scales with the continuous distance ratio, not the rounded far step used by the
            // trail.
            float far = FarAt(at);
            // Width is floored at SmokeLift. At 240 m from the start, size and throw speed are
            // both doubled.
            float size = Mathf.Max(SmokeLift, width) * trailSize * far;
            ParticleSystem.MainModule main = puff.main;
            main.startSize = new ParticleSystem.MinMaxCurve(0.7f * size, size);
            main.startSpeed = new ParticleSystem.MinMaxCurve(PuffThrowLow * puffThrow * far, PuffThrowHigh * puffThrow * far);
            main.startColor = new ParticleSystem.MinMaxGradient(dark, light);
            puff.Emit(count);
            puffsThrown += count;
        }

        /// <summary>
        /// How many times <see cref="FarFrom"/> metres a point lies from the trail's start, at
        /// least 1: what the thrown puffs are scaled by.
        /// </summary>
        internal float FarAt(Vector3 at)
        {
            // Example: 60 m gives 1, 360 m gives 3.
            return Mathf.Max(1f, Vector3.Distance(at, origin) / FarFrom);
        }

        /// <summary>
        /// How much light the scene has, from the game's ambient light: 1 by day, down to a fifth at
        /// night or under a dark sky. Smoke drawn in plain colours is tinted by it, so it darkens
        /// with the sky; it is meant to be read about once a second.
        /// </summary>
        internal static float SceneLight()
        {
            Color sky = RenderSettings.ambientLight;
            // The ambient colour's brightness as the eye weighs it. A non-finite one counts as day.
            float seen = 0.299f * sky.r + 0.587f * sky.g + 0.114f * sky.b;
            return FxLocal.IsFinite(seen) ? Mathf.Clamp(seen / DaylightAmbient, LeastSceneLight, 1f) : 1f;
        }

        private int FarStep(Vector3 at)
        {
            float beyond = Vector3.Distance(at, origin) / FarFrom - 1f;

            // Written as !(beyond > 0f) so a NaN distance also gives step 0. Inside FarFrom the
            // step is 0. At 180 m, beyond is 0.5, which gives step 5.
            return !(beyond > 0f) ? 0 : Mathf.Min(MaxFarStep, Mathf.RoundToInt(beyond * FarSteps));
        }

        internal void Finish()
        {
            if (finishing)
            {
                return;
            }

            finishing = true;
            finishTime = Time.time;

            if (smoke != null && smoke.particleCount > peakAlive)
            {
                peakAlive = smoke.particleCount;
            }

            SetEmission(smoke, false);
            SetEmission(dust, false);
            SetEmission(fire, false);
        }

        private void LateUpdate()
        {
            if (!finishing)
            {
                // If the owner is gone without a message, end everything anyway.
                if (owner == null)
                {
                    Finish();
                }

                return;
            }

            float since = Time.time - finishTime;

            // Removed at the latest life+1.5 s after Finish. It goes earlier once nothing is
            // alive, but the empty check waits at least 0.5 s first.
            if (since >= life + 1.5f || (since > 0.5f && Alive() == 0))
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            if (farSmoke != null)
            {
                // The material belongs to this trail. Unity does not free it with the GameObject.
                Destroy(farSmoke);
                farSmoke = null;
            }
        }

        private int Alive()
        {
            int total = 0;

            if (smoke != null) { total += smoke.particleCount; }
            if (puff != null) { total += puff.particleCount; }
            if (dust != null) { total += dust.particleCount; }
            if (fire != null) { total += fire.particleCount; }

            return total;
        }

        private static void SetEmission(ParticleSystem system, bool on)
        {
            if (system != null)
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = on;
            }
        }

        // -----------------------------------------------------------------------------------
        // Built parts
        // -----------------------------------------------------------------------------------

        /// <summary>
        /// Makes one far-smoke material from the first smoke material found and shares it among
        /// every smoke renderer that uses that same source material. It is destroyed with the trail.
        /// </summary>
        private void ShareFarMaterial()
        {
            Material vanilla = null;

            foreach (ParticleSystem system in new[] { smoke, puff, dust })
            {
                ParticleSystemRenderer renderer = system != null ? system.GetComponent<ParticleSystemRenderer>() : null;

                if (renderer == null)
                {
                    continue;
                }

                // A screen-size cap below a full screen would clip puffs that grow with the plume.
                renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, 1f);

                Material own = renderer.sharedMaterial;

                if (own == null)
                {
                    continue;
                }

                // Only the first material found becomes the source. If FarSmoke returns null, the
                // next renderer's material gets a try.
                if (farSmoke == null)
                {
                    vanilla = own;
                    farSmoke = FxLocal.FarSmoke(own, -1f, -1f);
                }

                // Only renderers on the same source material share it; any other keeps its own.
                if (farSmoke != null && own == vanilla)
                {
                    renderer.sharedMaterial = farSmoke;
                }
            }
        }

        /// <summary>
        /// A copy of a smoke particle system, stripped down and rebuilt as one of the trail's
        /// parts. Null, with a warning, when it cannot be built.
        /// </summary>
        private ParticleSystem TryBuildSmoke(GameObject template, string objectName, float size, float nozzleRadius, Kind kind)
        {
            GameObject host = null;

            try
            {
                host = FxLocal.SpawnLocal(template, transform.position, Quaternion.identity, transform);

                if (host == null)
                {
                    return null;
                }

                host.name = objectName;
                FxLocal.Strip(host, FxLocal.Keep.Nothing);

                ParticleSystem system = host.GetComponent<ParticleSystem>();

                if (system == null)
                {
                    DestroyImmediate(host);
                    return null;
                }

                BuildSmoke(system, size, nozzleRadius, kind);

                return system;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] '" + objectName + "' could not be built and is left out: " + e.GetType().Name + ": " + e.Message);

                if (host != null)
                {
                    DestroyImmediate(host);
                }
            }

            return null;
        }

        private void BuildSmoke(ParticleSystem system, float size, float nozzleRadius, Kind kind)
        {
            ParticleSystem.MainModule main = system.main;
            MakeHoldable(main);
            // World space leaves the puffs where they were emitted while the emitter moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            // No bursts: emission is driven from Drive and Puff only.
            ParticleSystem.EmissionModule emission = system.emission;
            emission.burstCount = 0;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;

            ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.separateAxes = false;
            limit.dampen = 0f;
            limit.multiplyDragByParticleSize = false;
            // Drag grows with speed, so fast particles are braked hardest.
            limit.multiplyDragByParticleVelocity = true;

            // Larger trails throw their particles faster.
            float speedScale = Mathf.Sqrt(Mathf.Max(SmokeLift, size / 6f));

            if (kind == Kind.Wash)
            {
                // A flat ring of dust thrown outwards along the ground, short-lived and slowed by drag.
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = nozzleRadius * 2f;
                shape.radiusThickness = 0.3f;
                shape.arc = 360f;
                main.startSpeed = new ParticleSystem.MinMaxCurve(4f * speedScale, 8f * speedScale);
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.35f * size, BirthSize * size);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f);
                main.startColor = new ParticleSystem.MinMaxGradient(DustDark, DustLight);
                main.maxParticles = DustCap;

                // Larger plumes give dust with less drag, so it travels further.
                limit.drag = new ParticleSystem.MinMaxCurve(0.5f / speedScale);

                return;
            }

            // Thrown puffs last 80% of the trail's life, for example 8.8 s of 11 s.
            float puffLife = kind == Kind.Puff ? PuffLifeShare * life : life;
            // The share of a lifetime that GrowSeconds covers. For an 11 s life it is 0.227, and
            // it is held to 0.05..0.9.
            float grow = Mathf.Clamp(GrowSeconds / puffLife, 0.05f, 0.9f);
            // Multiplies the start size: 52% at birth, 87% by GrowSeconds, full size at death.
            AnimationCurve unfolding = new AnimationCurve(
                new Keyframe(0f, 0.522f),
                new Keyframe(grow * 0.4f, 0.696f),
                new Keyframe(grow, 0.87f),
                new Keyframe(1f, 1f));

            for (int i = 0; i < unfolding.length; i++)
            {
                unfolding.SmoothTangents(i, 0f);
            }

            // Fast growth up to GrowSeconds, slow growth after.
            ParticleSystem.SizeOverLifetimeModule grows = system.sizeOverLifetime;
            grows.enabled = true;
            grows.separateAxes = false;
            grows.size = new ParticleSystem.MinMaxCurve(1f, unfolding);

            Gradient plain = new Gradient();
            plain.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, Mathf.Clamp(FadeInSeconds / puffLife, 0.005f, 0.2f)),
                    new GradientAlphaKey(0.9f, 0.7f),
                    new GradientAlphaKey(0f, 1f),
                });

            ParticleSystem.ColorOverLifetimeModule fades = system.colorOverLifetime;
            fades.enabled = true;
            fades.color = new ParticleSystem.MinMaxGradient(plain);

            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f * puffLife, puffLife);
            // Divides by gravity so the smoke rises at about SmokeLift m/s² whatever gravity is.
            // The floor of 1 avoids dividing by zero.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-SmokeLift / Mathf.Max(1f, Physics.gravity.magnitude));

            if (kind == Kind.Puff)
            {
                // Thrown outwards from a small sphere.
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = nozzleRadius * 2f;
                // Kept so Puff can rebuild its speeds scaled by distance.
                puffThrow = speedScale;
                main.startSpeed = new ParticleSystem.MinMaxCurve(PuffThrowLow * speedScale, PuffThrowHigh * speedScale);
                main.startSize = new ParticleSystem.MinMaxCurve(0.7f * trailSize, trailSize);
                main.startColor = new ParticleSystem.MinMaxGradient(Looks[BoostLook].Dark, Looks[BoostLook].Light);
                main.maxParticles = PuffCap;
                limit.drag = SmokeDrag;

                return;
            }

            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = nozzleRadius * 1.2f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            // Drive later overwrites these for the current look and distance.
            float size1 = Looks[BoostLook].Width * trailSize;
            main.startSize = new ParticleSystem.MinMaxCurve(PuffLifeShare * size1, size1);
            main.startColor = new ParticleSystem.MinMaxGradient(Looks[BoostLook].Dark, Looks[BoostLook].Light);
            // The budget in Drive is measured against this cap.
            main.maxParticles = SmokeCap;

            limit.drag = SmokeDrag;
        }

        /// <summary>
        /// A short-lived flame scaled to the jet's opening, sent along the ground from the spot the
        /// exhaust hit it.
        /// </summary>
        private ParticleSystem BuildWashFire(ParticleSystem jet, float size, float nozzleRadius)
        {
            GameObject host = FxLocal.SpawnLocal(jet.gameObject, transform.position, Quaternion.identity, transform);

            if (host == null)
            {
                return null;
            }

            host.name = "WMD_WashFire";
            ParticleSystem system = host.GetComponent<ParticleSystem>();

            if (system == null)
            {
                DestroyImmediate(host);
                return null;
            }

            float speedScale = Mathf.Sqrt(Mathf.Max(SmokeLift, size / 6f));

            float fireWidth = 2f * nozzleRadius;

            ParticleSystem.MainModule main = system.main;
            MakeHoldable(main);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f * speedScale, 12f * speedScale);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f * fireWidth, 1.5f * fireWidth);
            // Negative, so the flame rises.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.5f);
            main.maxParticles = FireCap;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.burstCount = 0;
            emission.rateOverTime = 0f;
            emission.rateOverDistance = 0f;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = nozzleRadius * 1.5f;
            shape.radiusThickness = 0.5f;
            shape.arc = 360f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            shape.scale = Vector3.one;

            // The flame swells to full size halfway through its life and shrinks a little after.
            AnimationCurve typical = new AnimationCurve(
                new Keyframe(0f, 0.45f),
                new Keyframe(0.5f, 1f),
                new Keyframe(1f, 0.8f));
            ParticleSystem.SizeOverLifetimeModule grow = system.sizeOverLifetime;
            grow.enabled = true;
            grow.separateAxes = false;
            grow.size = new ParticleSystem.MinMaxCurve(1f, typical);

            return system;
        }

        /// <summary>
        /// Looping with no stop action keeps each system alive while its emission is switched on
        /// and off. AlwaysSimulate keeps offscreen particles ageing, so the counts read in Drive
        /// and LateUpdate keep falling.
        /// </summary>
        private static void MakeHoldable(ParticleSystem.MainModule main)
        {
            main.loop = true;
            main.playOnAwake = false;
            main.prewarm = false;
            main.startDelay = new ParticleSystem.MinMaxCurve(0f);
            main.stopAction = ParticleSystemStopAction.None;
            main.simulationSpeed = 1f;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        }

        private enum Kind
        {
            Trail,
            Puff,
            Wash,
        }
    }
}
