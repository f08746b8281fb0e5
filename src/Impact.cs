/*
 * Builds a purely local explosion picture at a world point and hands its timing to an ImpactRig.
 * Detonate checks the inputs and derives a visual radius that can differ from the real blast
 * radius. It then builds an inactive parent object and clones game explosion prefabs into a
 * fireball child under a shared particle budget. It adds column and ring smoke, a halo and two
 * lights, sounds, and screen shake, packs all timings into one Plan, and only then activates the
 * object. The static recent list carries particle use from one call to the next, so detonations
 * close together share the budget. A failure in one part is caught and shows up in the single log
 * line; a failure of the whole call destroys everything built so far.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponsOfMassDestruction
{
    public static class Impact
    {
        /// <summary>
        /// Counters of what AddLayer and Dress changed. They are reported only in the log line and
        /// passed by ref, so a layer dropped for budget can undo its own silencing counts.
        /// </summary>
        private struct Tidy
        {
            /// <summary>
            /// The three copy counts go up in Dress once per distinct source material. They are not
            /// rolled back when a layer is dropped, because those copies stay in the dictionary and
            /// are owned by the rig.
            /// </summary>
            public int SmokeCopies;

            public int FireCopies;

            public int OtherCopies;

            /// <summary>
            /// Stretched smoke renderers turned into plain billboards.
            /// </summary>
            public int StreaksTamed;

            /// <summary>
            /// Systems silenced because their material name contains "blood".
            /// </summary>
            public int BlobsOff;

            /// <summary>
            /// Systems silenced because their object name contains "shockwave".
            /// </summary>
            public int DomesOff;
        }

        /// <summary>
        /// A prefab to clone plus how much to grow it per metre of visual radius. For example, 0.1
        /// at a visual radius of 40 gives a size boost of 4 and a slowdown of sqrt(4) = 2.
        /// </summary>
        private readonly struct Layer
        {
            public readonly string Prefab;
            public readonly float SizePerRadius;

            public Layer(string prefab, float sizePerRadius)
            {
                Prefab = prefab;
                SizePerRadius = sizePerRadius;
            }
        }

        /// <summary>
        /// The order matters: the first layer that places gets unlimited room, and each later one
        /// must fit in what is left of the budget.
        /// </summary>
        private static readonly Layer[] Layers = new Layer[]
        {
            new Layer("fx_siegebomb_explosion", 0.1f),
            new Layer("fx_fireball_staff_explosion", 0.10f),
            new Layer("fx_unstablelavarock_explosion", 0.055f),
        };

        /// <summary>
        /// Components above 1 are written to the halo material's _Color, where it has one.
        /// </summary>
        private static readonly Color HaloColor = new Color(2f, 1.8f, 1.5f, 1f);

        private const string HaloPrefab = "lightningAOE";
        private const string HaloChild = "glow";

        /// <summary>
        /// The halo particle starts at 10 visual radii, and its size curve begins at 6/10, so it
        /// grows from 6 to 10 radii over its life.
        /// </summary>
        private const float HaloFromRadii = 6f;
        private const float HaloToRadii = 10f;

        /// <summary>
        /// Start alpha before it is scaled by the flash setting (capped at 1.5) and the gentle
        /// factor.
        /// </summary>
        private const float HaloAlpha = 0.07f;

        private const float HaloSeconds = 2.5f;

        private const int HaloQueue = 3900;

        /// <summary>
        /// Tremor, jolt and rumble are multiplied by the per-viewer shake scale. Rumble lasts 0.86
        /// / 0.065 × groundTau seconds, about 13.2 s when groundTau is 1. There is no shake beyond
        /// 12 real radii.
        /// </summary>
        private const float ShakeTremor = 0.7f;
        private const float ShakeJolt = 2f;
        private const float ShakeRumble = 0.86f;
        private const float ShakeRumbleFade = 0.065f;
        private const float ShakeCarrierMin = 0.6f;
        private const float ShakeRangeRadii = 12f;

        /// <summary>
        /// An enlarged picture is capped at 1.3 times the viewer's distance, but never below the
        /// real radius.
        /// </summary>
        private const float ViewerRoom = 1.3f;

        private const float MaxLook = 400f;

        /// <summary>
        /// Smoke near fade is used only above a 60 m visual radius, as min(20, 0.1 × radius): 100
        /// gives 10 and 300 gives the cap of 20.
        /// </summary>
        private const float NearFadePerLook = 0.1f;
        private const float NearFadeMax = 20f;
        private const float NearFadeFrom = 60f;

        /// <summary>
        /// At most 1500 particles across every detonation of the last 8 seconds.
        /// </summary>
        private const int ParticleBudget = 1500;
        private const float BudgetWindow = 8f;

        /// <summary>
        /// The fireball starts 0.12 visual radii up and rises 2.28 visual radii × ExplosionHeight
        /// over 8 s after a 0.6 s delay. MaxSlow caps how much a layer's speed is divided.
        /// </summary>
        private const float FireballStart = 0.12f;
        private const float RiseHeight = 2.28f;
        private const float RiseSeconds = 8f;
        private const float RiseDelay = 0.6f;
        private const float MaxSlow = 4f;

        /// <summary>
        /// Caps the start size of the one kept distortion system at 1 × visual radius.
        /// </summary>
        private const float DistortionMaxPerRadius = 1f;

        /// <summary>
        /// Render queue offsets added to each copied material's own queue, so fire, then sparks,
        /// then haze are drawn later than their sources.
        /// </summary>
        private const int FireQueueStep = 2;
        private const int SparkQueueStep = 4;
        private const int HazeQueueStep = 10;
        /// <summary>
        /// Systems whose largest start size is under 0.6 are grown toward 0.6, by at most 5×. A 0.2
        /// start grows ×3; a 0.05 start grows only ×5, to 0.25.
        /// </summary>
        private const float SparkMinSize = 0.6f;
        private const float SparkMaxBoost = 5f;

        internal const float BigBillboard = 1f;

        /// <summary>
        /// Lights are created dark, and these peaks and ranges go to the rig. Ranges are clamp(8 ×
        /// radius, 30, 600) and clamp(4 × radius, 20, 600), so a 40 m picture gets 320 m and 160 m.
        /// GentleLights scales the glow peak and the halo alpha when flashing is reduced.
        /// </summary>
        private const float FlashPeak = 6f;
        private const float FlashRangePerRadius = 8f;
        private const float FlashRangeMax = 600f;
        private const float LightAboveFireball = 0.18f;
        private const float GlowPeak = 2.6f;
        private const float GlowRangePerRadius = 4f;
        private const float GlowSeconds = 4.5f;
        private const float GentleLights = 0.6f;

        /// <summary>
        /// One entry per detonation: x is its Time.time and y the particles it placed.
        /// ParticlesInUse prunes and sums them.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnityEngine.Vector2> recent = new System.Collections.Generic.List<UnityEngine.Vector2>();

        /// <summary>
        /// The single entry point. Each optional piece sits in its own try, so a missing prefab or
        /// a throwing helper leaves that piece out but keeps the rest. The outer catch handles
        /// anything else.
        /// </summary>
        public static void Detonate(UnityEngine.Vector3 point, float blastRadius)
        {
            // Declared outside the try so the catch can destroy what was already built.
            UnityEngine.GameObject go = null;
            ImpactRig rig = null;
            try
            {
                if (!FxLocal.IsFinite(point))
                {
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Impact] ignored: the impact point is not a position");
                    return;
                }

                // The real size: a non-finite or non-positive value falls back to 40, and anything
                // else is clamped to 5..2000. The picture is then capped at 200, so a blast of 800
                // draws at 200 while the shock timing and the log still use 800. Because the floor
                // is 5, radius is never zero in the divisions below.
                float source = FxLocal.IsFinite(blastRadius) && blastRadius > 0f
                    ? Mathf.Clamp(blastRadius, 5f, 2000f)
                    : 40f;
                float radius = Mathf.Min(source, 200f);
                // A null graphics device means this peer draws nothing, so no effect is built.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                {
                    WeaponsOfMassDestructionPlugin.Log?.LogInfo(
                        "[Impact] at " + FxLocal.Vec(point) + " radius=" + FxLocal.Num(radius, 1) + ": no display on this peer, nothing shown");
                    return;
                }
                if (ZNetScene.instance == null)
                {
                    WeaponsOfMassDestructionPlugin.Log?.LogInfo(
                        "[Impact] at " + FxLocal.Vec(point) + " radius=" + FxLocal.Num(radius, 1) +
                        ": no world is loaded (or it is closing), nothing shown");
                    return;
                }

                // The same timestamp is used to prune the budget and to record this detonation.
                float now = Time.time;
                bool gentle = global::Settings.ReduceFlashingLights;
                bool hasListener = FxLocal.TryGetListener(out UnityEngine.Vector3 listener);
                // With no listener, viewer is 0. That zero feeds the arrival time, and the shake
                // and hold-back checks are skipped.
                float viewer = hasListener ? UnityEngine.Vector3.Distance(listener, point) : 0f;
                float shockSpeed = Settings.ShockSpeed != null ? Settings.ShockSpeed.Value : ShockFront.DefaultSpeed;
                float arrival = ShockFront.Arrival(viewer, source, shockSpeed);
                float size = Setting(Settings.ExplosionSize, 1f, 0.25f, 6f);
                float heightSetting = Setting(Settings.ExplosionHeight, 1f, 0.25f, 4f);
                float look = radius * size;
                bool heldBack = false;
                // Unlike size and height, the flash strength is not clamped here; only a
                // non-finite value is replaced by 1.
                float flashSetting = Settings.FlashStrength != null ? Settings.FlashStrength.Value : 1f;
                if (!FxLocal.IsFinite(flashSetting))
                {
                    flashSetting = 1f;
                }

                // Only an enlarged picture with a known listener is held back. For example, radius
                // 50 at ExplosionSize 4 gives look 200; a viewer 100 m away allows max(50, 130) =
                // 130, so look becomes 130. Shrinking is never capped.
                if (hasListener && look > radius)
                {
                    float roomWanted = Mathf.Max(radius, ViewerRoom * viewer);
                    if (look > roomWanted)
                    {
                        look = roomWanted;
                        heldBack = true;
                    }
                }

                // The visual radius is clamped to 5..400. baseTau is sqrt(looke / 40), so 40 m
                // gives 1 and 160 m gives 2. groundTau uses the real radius. ringScale is
                // sqrt(looke / radius): 130 over 50 gives about 1.61.
                float looke = Mathf.Clamp(look, 5f, MaxLook);
                float baseTau = Mathf.Sqrt(looke / 40f);
                float groundTau = Mathf.Sqrt(radius / 40f);
                float ringScale = Mathf.Sqrt(looke / radius);

                // Kept inactive until rig.Setup has its plan, so no cloned particle system starts
                // before the rig is driving it.
                go = new UnityEngine.GameObject("WMD_Impact");
                go.SetActive(false);
                go.transform.SetPositionAndRotation(point, UnityEngine.Quaternion.identity);
                rig = go.AddComponent<ImpactRig>();

                var fireball = new UnityEngine.GameObject("WMD_ImpactFireball");
                fireball.transform.SetParent(go.transform, false);
                // This offset is also passed as Plan.RiseFrom, so the rise starts where the
                // fireball already sits.
                fireball.transform.localPosition = UnityEngine.Vector3.up * (FireballStart * looke);

                var log = new System.Text.StringBuilder(256);
                // Shared by all layers, so each source material is copied at most once per
                // detonation.
                var copies = new System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material>();
                var tidy = new Tidy();
                // Room goes negative when recent detonations already used more than the budget.
                int room = ParticleBudget - ParticlesInUse(now);
                int used = 0, placed = 0;
                bool hazeKept = false;
                // The floor for the layers' contribution to the lifetime.
                float longest = 4f;
                for (int y = 0; y < Layers.Length; y++)
                {
                    // While nothing has placed yet, the layer gets int.MaxValue, so one layer can
                    // still show when the budget is used up. AddLayer returns -1 when the prefab
                    // is missing, fails or does not fit.
                    int n = AddLayer(
                        fireball.transform, rig, Layers[y], looke,
                        placed == 0 ? int.MaxValue : room - used,
                        copies, ref tidy, ref hazeKept, ref longest, log);
                    if (n >= 0)
                    {
                        used += n;
                        placed++;
                    }
                }

                UnityEngine.ParticleSystem column = null;
                UnityEngine.ParticleSystem ring = null;
                string columnNote = "left out (particle budget)";
                string ringNote = "left out (particle budget)";
                try
                {
                    // The column needs at least 50 spare particles. The ring is checked afterwards
                    // against what the column left and needs 150.
                    if (room - used >= 50)
                    {
                        column = ImpactSmoke.AddColumn(
                            go.transform, rig, point, looke, baseTau, heightSetting,
                            out int n, out columnNote);
                        used += n;
                    }
                }
                catch (System.Exception e)
                {
                    // A failed column stays null, so the Plan gets no column and columnEnds is 0.
                    column = null;
                    columnNote = "none (" + e.GetType().Name + ": " + e.Message + ")";
                }
                try
                {
                    if (room - used >= 150)
                    {
                        ring = ImpactSmoke.AddRing(
                            go.transform, rig, point, radius, groundTau, ringScale,
                            out int n, out ringNote);
                        used += n;
                    }
                }
                catch (System.Exception e)
                {
                    ring = null;
                    ringNote = "none (" + e.GetType().Name + ": " + e.Message + ")";
                }

                string haloNote;
                try
                {
                    haloNote = AddHalo(fireball.transform, rig, looke, flashSetting, gentle);
                }
                catch (System.Exception e)
                {
                    haloNote = "none (" + e.GetType().Name + ": " + e.Message + ")";
                }
                // AddHalo returns text starting with "on" only on success; "off" and "none" don't
                // match. A live halo counts as its single particle.
                if (haloNote.StartsWith("on", System.StringComparison.Ordinal))
                {
                    used += 1;
                }

                float wide = Mathf.Clamp(FlashRangePerRadius * looke, 30f, FlashRangeMax);
                float near = Mathf.Clamp(GlowRangePerRadius * looke, 20f, FlashRangeMax);
                UnityEngine.Light flash = AddLight(fireball.transform, "WMD_ImpactFlashLight", looke, wide);
                UnityEngine.Light glow = AddLight(fireball.transform, "WMD_ImpactGlow", looke, near);

                // Recorded after the column, ring and halo, so they count against later
                // detonations. Sounds are not counted.
                recent.Add(new UnityEngine.Vector2(now, used));

                var sound = new System.Text.StringBuilder(160);
                int sounds = 0;
                float boomEnds = 0f;
                try
                {
                    // On a throw, sounds stays 0 and boomEnds stays 0, so the boom does not extend
                    // the lifetime.
                    sounds = ImpactSound.Add(go.transform, point, radius, arrival, sound, out boomEnds);
                }
                catch (System.Exception e)
                {
                    sound.Append(" failed (").Append(e.GetType().Name).Append(": ").Append(e.Message).Append(')');
                }

                float shakeSetting = Settings.CameraShake != null ? Settings.CameraShake.Value : 1f;
                // The shake falls off as sqrt(radius / distance), with distance floored at half a
                // radius, and is capped at 1. At radius 50 and a viewer 200 m away this gives 0.5.
                // It is zero beyond 12 radii or with no listener.
                float hit = hasListener && viewer <= ShakeRangeRadii * radius
                    ? Mathf.Min(1f, Mathf.Sqrt(radius / Mathf.Max(viewer, 0.5f * radius)))
                    : 0f;
                // The setting enters as a cube root, so 8 doubles the shake. A value of 0.001 or
                // below, or a non-finite one, turns it off.
                float scale = shakeSetting > 0.001f && FxLocal.IsFinite(shakeSetting)
                    ? hit * Mathf.Pow(shakeSetting, 1f / 3f)
                    : 0f;
                float rumble = ShakeRumble / ShakeRumbleFade * groundTau;
                float arrivalEnds = arrival + rumble;
                // The column is given 25 baseTau seconds.
                float columnEnds = column != null ? 25f * baseTau : 0f;
                // The lifetime is the latest of the layer effects, the column, the boom and the
                // end of the rumble, plus 1 s, clamped to 6..90. With baseTau 1 and the column
                // present, the column's 25 s plus 1 gives 26 s unless the boom or the rumble ends
                // later.
                var plan = new ImpactRig.Plan
                {
                    Point = point,
                    Radius = radius,
                    Tau = baseTau,
                    GroundTau = groundTau,
                    Gentle = gentle,
                    Lifetime = Mathf.Clamp(
                        Mathf.Max(Mathf.Max(longest, columnEnds), Mathf.Max(boomEnds, arrivalEnds)) + 1f,
                        6f, 90f),
                    Fireball = fireball.transform,
                    RiseFrom = FireballStart * looke,
                    RiseHeight = RiseHeight * looke * heightSetting,
                    RiseSeconds = RiseSeconds,
                    RiseDelay = RiseDelay,
                    Flash = flash,
                    FlashPeak = FlashPeak * (gentle ? 2.1428573f : 1f),
                    Glow = glow,
                    GlowPeak = GlowPeak * (gentle ? GentleLights : 1f),
                    GlowSeconds = GlowSeconds * baseTau,
                    Column = column,
                    ColumnFrom = 0.4f * baseTau,
                    ColumnUntil = 15f * baseTau,
                    Ring = ring,
                    ShockSpeed = shockSpeed,
                    RingEnd = 2f * radius,
                    RingPerSquareMetre = ImpactSmoke.RingPerSquareMetre(radius),
                    RingWidth = 0.26f * radius * ringScale,
                    RingLife = 2.1f * groundTau * ringScale,
                    RingDrift = 5f * groundTau,
                    WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
                    Arrival = arrival,
                    ShakeScale = scale,
                    Tremor = ShakeTremor,
                    Jolt = ShakeJolt,
                    RumbleFrom = ShakeRumble,
                    RumbleFadePerSecond = ShakeRumbleFade,
                    ShakeCarrier = Mathf.Max(ShakeCarrierMin, ShakeRumble * scale),
                };
                // Setup must come before Activate so the rig starts with its plan.
                rig.Setup(plan);
                FxLocal.Activate(go);
                // The screen white-out is shown separately, after activation. Its return value is
                // only reported in the log.
                float whiteOut = ImpactFlash.Show(point, looke, flashSetting, gentle);

                // Used only for the distance in the log.
                Player player = Player.m_localPlayer;
                WeaponsOfMassDestructionPlugin.Log?.LogInfo(
                    "[Impact] at " + FxLocal.Vec(point) + " radius=" + FxLocal.Num(radius, 1) +
                    (source > radius ? " (the picture's; the blast is " + FxLocal.Num(source, 1) + " m)" : "") +
                    ": looks like a blast of " + FxLocal.Num(looke, 1) + " m (x" + FxLocal.Num(looke / radius, 2) +
                    "; ExplosionSize " + FxLocal.Num(size, 2) +
                    (heldBack ? ", held back for a viewer " + FxLocal.Num(viewer, 1) + " m away" : "") +
                    "; ExplosionHeight " + FxLocal.Num(heightSetting, 2) +
                    "), effects " + placed.ToString() + "/" + Layers.Length.ToString() + " [" + log + "], " +
                    used.ToString() + " particles of " + ParticleBudget.ToString() + ", tidied [" +
                    tidy.BlobsOff + " blob system(s) off, " + tidy.StreaksTamed + " streak system(s) tamed, " +
                    tidy.DomesOff + " dome(s) off], materials copied [" + tidy.SmokeCopies + " smoke seen from afar, " +
                    tidy.FireCopies + " fire and " + tidy.OtherCopies + " other drawn after the smoke], fireball rises " +
                    FxLocal.Num(ImpactRig.Lift(3f * baseTau, plan.RiseHeight, RiseSeconds, RiseDelay, baseTau), 1) + " m in " +
                    FxLocal.Num(3f * baseTau, 1) + " s, column=" + columnNote + ", ring=" + ringNote +
                    ", halo=" + haloNote + ", white-out " + FxLocal.Num(whiteOut, 2) +
                    " (FlashStrength " + FxLocal.Num(flashSetting, 2) + "), lights " +
                    FxLocal.Num(wide, 0) + " / " + FxLocal.Num(near, 0) + " m" +
                    (gentle ? " (reduced flashing: one soft pulse)" : "") +
                    ", shock front reaches the listener (" +
                    (hasListener ? FxLocal.Num(viewer, 1) + " m" : "none found") +
                    ") after " + FxLocal.Num(arrival, 2) + " s at " + FxLocal.Num(shockSpeed, 0) +
                    " m/s, sounds " + sounds.ToString() + "/" + ImpactSound.LayerCount.ToString() + " [" +
                    sound + "], shake tremor " + FxLocal.Num(ShakeTremor * scale, 2) +
                    " then jolt " + FxLocal.Num(ShakeJolt * scale, 2) + " then rumble " +
                    FxLocal.Num(ShakeRumble * scale, 2) + " for " + FxLocal.Num(rumble, 0) +
                    " s (setting " + FxLocal.Num(shakeSetting, 2) + "), player " +
                    (player != null ? FxLocal.Num(UnityEngine.Vector3.Distance(player.transform.position, point), 1) + " m away" : "none") +
                    ", gone in " + FxLocal.Num(plan.Lifetime, 0) + " s");
            }
            catch (System.Exception e)
            {
                // Rig-owned objects are destroyed before the parent. Errors during this cleanup
                // are swallowed so Detonate never throws.
                WeaponsOfMassDestructionPlugin.Log?.LogError(
                    "[Impact] failed at " + FxLocal.Vec(point) + ": " + e);
                try
                {
                    if (rig != null)
                    {
                        rig.DestroyOwned();
                    }
                    if (go != null)
                    {
                        UnityEngine.Object.Destroy(go);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Clones one prefab under the fireball, scales it, and adjusts each particle system that
        /// will play. The radius here is the visual radius. The return value is the summed peak
        /// particle count, or -1 when nothing is kept. Haze, tidy and longest carry state across
        /// the layers of one detonation.
        /// </summary>
        private static int AddLayer(UnityEngine.Transform fireball, ImpactRig owner, Layer layer, float radius, int room,
            System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material> copies,
            ref Tidy tidy, ref bool hazeKept, ref float longest, System.Text.StringBuilder note)
        {
            if (note.Length > 0)
            {
                note.Append("; ");
            }

            // Each failure path appends its note and returns -1 before anything is added to the
            // budget.
            UnityEngine.GameObject prefab = FxLocal.FindPrefab(layer.Prefab);
            if (prefab == null)
            {
                note.Append(layer.Prefab).Append(" MISSING");
                return -1;
            }

            UnityEngine.GameObject effect = FxLocal.SpawnLocal(prefab, fireball.position, UnityEngine.Quaternion.identity, fireball);
            if (effect == null)
            {
                note.Append(layer.Prefab).Append(" could not be cloned");
                return -1;
            }

            try
            {
                FxLocal.Strip(effect, FxLocal.Keep.Nothing);
                // Size grows linearly with the visual radius, but the speed only by its square
                // root, within 1..4. At 400 m and 0.1 per metre, size is ×40 and speed ×4.
                float sizeBoost = Mathf.Max(0.1f, layer.SizePerRadius * radius);
                float speedBoost = Mathf.Clamp(Mathf.Sqrt(sizeBoost), 1f, MaxSlow);
                ParticleScale.ApplyAll(effect, sizeBoost, speedBoost);

                // Snapshots so a layer dropped for budget can undo the haze flag and the silencing
                // counts it caused.
                bool hazeBefore = hazeKept;
                Tidy tidyBefore = tidy;
                int placed = 0;
                float lasting = 0f;
                foreach (UnityEngine.ParticleSystem system in effect.GetComponentsInChildren<UnityEngine.ParticleSystem>(true))
                {
                    // Systems under any inactive object up to the effect root never play, so they
                    // are neither changed nor counted.
                    if (system == null || !WillPlay(system.transform, effect.transform))
                    {
                        continue;
                    }

                    UnityEngine.ParticleSystem.MainModule m = system.main;
                    // The systems keep simulating off screen, so a huge effect keeps its timing
                    // when the camera turns away.
                    m.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                    UnityEngine.ParticleSystemRenderer renderer = system.GetComponent<UnityEngine.ParticleSystemRenderer>();
                    UnityEngine.Material material = renderer != null ? renderer.sharedMaterial : null;
                    string name = system.gameObject.name;
                    string materialName = material != null ? material.name : "";
                    // Only the first distortion system across all layers survives. Later ones are
                    // silenced, and the kept one has its start size capped at one visual radius.
                    if (name.IndexOf("distortion", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (hazeKept)
                        {
                            Silence(system);
                            continue;
                        }
                        hazeKept = true;
                        float onboard = ParticleScale.MaxStartSize(system);
                        float big = DistortionMaxPerRadius * radius;
                        if (onboard > big && onboard > 0f)
                        {
                            ParticleScale.ScaleSize(system, big / onboard);
                        }
                    }
                    else
                    {
                        if (name.IndexOf("shockwave", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Silence(system);
                            tidy.DomesOff++;
                            continue;
                        }
                        if (materialName.IndexOf("blood", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Silence(system);
                            tidy.BlobsOff++;
                            continue;
                        }
                        // Stretched smoke with a velocity scale above 0.3 becomes a billboard,
                        // which the log counts as tamed.
                        if (renderer != null && renderer.renderMode == ParticleSystemRenderMode.Stretch &&
                            renderer.velocityScale > 0.3f && IsSmoke(material))
                        {
                            renderer.velocityScale = 0f;
                            renderer.lengthScale = 1f;
                            renderer.renderMode = ParticleSystemRenderMode.Billboard;
                            tidy.StreaksTamed++;
                        }

                        float perSpawn = ParticleScale.MaxStartSize(system);
                        if (perSpawn > 0f && perSpawn < SparkMinSize)
                        {
                            ParticleScale.ScaleSize(system, Mathf.Min(SparkMaxBoost, SparkMinSize / perSpawn));
                        }
                    }

                    // Every kept system is dressed, including the distortion one. A near fade of
                    // -1 is passed at 60 m or below.
                    Dress(renderer, owner, copies, ref tidy, radius > NearFadeFrom
                        ? Mathf.Min(NearFadeMax, NearFadePerLook * radius)
                        : -1f);
                    // An example of lasting: delay 0.5, lifetime 3 and simulation speed 0.5 give
                    // 0.5 + 3 / 0.5 = 6.5 s. The speed is floored at 0.05 to keep the division
                    // bounded.
                    placed += ParticleScale.PeakCount(system);
                    lasting = Mathf.Max(lasting, ParticleScale.Max(m.startDelay) + ParticleScale.Max(m.startLifetime) / Mathf.Max(0.05f, m.simulationSpeed));
                }

                // The layer is destroyed at once so it never plays, and only the haze flag and
                // silencing counts are restored.
                if (placed > room)
                {
                    hazeKept = hazeBefore;
                    tidy.StreaksTamed = tidyBefore.StreaksTamed;
                    tidy.BlobsOff = tidyBefore.BlobsOff;
                    tidy.DomesOff = tidyBefore.DomesOff;
                    UnityEngine.Object.DestroyImmediate(effect);
                    note.Append(layer.Prefab).Append(" left out (particle budget)");
                    return -1;
                }
                // Only a kept layer can lengthen the lifetime.
                longest = Mathf.Max(longest, lasting);
                note.Append(layer.Prefab).Append(" x").Append(FxLocal.Num(sizeBoost, 1)).Append(" slowed x").Append(FxLocal.Num(speedBoost, 1));
                return placed;
            }
            catch (System.Exception e)
            {
                // Destroyed immediately so a half-adjusted clone cannot appear when the parent is
                // activated.
                UnityEngine.Object.DestroyImmediate(effect);
                note.Append(layer.Prefab).Append(" failed (").Append(e.GetType().Name).Append(": ").Append(e.Message).Append(')');
                return -1;
            }
        }

        /// <summary>
        /// The same shader-name test Dress uses to pick the smoke copy.
        /// </summary>
        private static bool IsSmoke(UnityEngine.Material material)
        {
            return material != null && material.shader != null &&
                material.shader.name.StartsWith("Lux Lit Particles", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Gives a renderer a per-detonation copy of its material, chosen by shader family. Other
        /// shader families cache a null, keep their shared material, and are not looked up again.
        /// </summary>
        private static void Dress(UnityEngine.ParticleSystemRenderer renderer, ImpactRig owner,
            System.Collections.Generic.Dictionary<UnityEngine.Material, UnityEngine.Material> copies,
            ref Tidy tidy, float smokeNearFade)
        {
            if (renderer == null)
            {
                return;
            }

            // Unity limits particles to a fraction of the screen; a value of at least 1 lets
            // close, large particles fill the view.
            renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, 1f);

            UnityEngine.Material material = renderer.sharedMaterial;
            if (material == null || material.shader == null)
            {
                return;
            }

            if (!copies.TryGetValue(material, out UnityEngine.Material stayed))
            {
                string shaderName = material.shader.name;
                if (shaderName.StartsWith("Lux Lit Particles", System.StringComparison.Ordinal))
                {
                    // Smoke gets the near fade worked out by AddLayer.
                    stayed = FxLocal.FarSmoke(material, smokeNearFade, -1f);
                    tidy.SmokeCopies++;
                }
                else if (shaderName.StartsWith("Custom/Gradient Mapped Particle", System.StringComparison.Ordinal))
                {
                    stayed = new UnityEngine.Material(material);
                    // A higher queue draws later, so fire, sparks and haze are drawn after the
                    // queue of their source material.
                    stayed.renderQueue = material.renderQueue + FireQueueStep;
                    tidy.FireCopies++;
                }
                else if (shaderName.StartsWith("Particles/Standard Unlit", System.StringComparison.Ordinal))
                {
                    // Here haze is detected by material name, whereas AddLayer matches the
                    // system's object name.
                    bool haze = material.name.IndexOf("distortion", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    stayed = new UnityEngine.Material(material);
                    if (haze)
                    {
                        stayed.renderQueue = material.renderQueue + HazeQueueStep;
                    }
                    else
                    {
                        stayed.renderQueue = material.renderQueue + SparkQueueStep;
                    }
                    tidy.OtherCopies++;
                }

                // Cached so later systems with the same material reuse the copy, and owned by the
                // rig so it is destroyed with the effect.
                copies[material] = stayed;
                owner.Own(stayed);
            }

            if (stayed != null)
            {
                renderer.sharedMaterial = stayed;
            }
        }

        /// <summary>
        /// Returns a status text for the log. Detonate treats a leading "on" as success.
        /// </summary>
        private static string AddHalo(UnityEngine.Transform fireball, ImpactRig owner, float radius, float flashSetting, bool gentle)
        {
            // Zero or negative flash strength turns the halo off.
            if (!(flashSetting > 0.001f))
            {
                return "off (FlashStrength 0)";
            }

            UnityEngine.GameObject prefab = FxLocal.FindChild(HaloPrefab, HaloChild);
            if (prefab == null)
            {
                return "none ('lightningAOE/glow' is not in this game)";
            }

            UnityEngine.GameObject halo = FxLocal.SpawnLocal(prefab, fireball.position, UnityEngine.Quaternion.identity, fireball);
            if (halo == null)
            {
                return "none (it could not be cloned)";
            }

            try
            {
                halo.name = "WMD_ImpactHalo";
                // Active itself, but it still won't play until the inactive parent is activated.
                halo.SetActive(true);
                FxLocal.Strip(halo, FxLocal.Keep.Nothing);

                UnityEngine.ParticleSystem system = halo.GetComponent<UnityEngine.ParticleSystem>();
                UnityEngine.ParticleSystemRenderer renderer = halo.GetComponent<UnityEngine.ParticleSystemRenderer>();
                if (system == null || renderer == null || renderer.sharedMaterial == null)
                {
                    UnityEngine.Object.DestroyImmediate(halo);
                    return "none (no particle system on it)";
                }

                var material = new UnityEngine.Material(renderer.sharedMaterial);
                owner.Own(material);
                material.renderQueue = HaloQueue;
                if (material.HasProperty("_Color")) { material.SetColor("_Color", HaloColor); }
                renderer.sharedMaterial = material;
                // A limit of at least 100 screens keeps the huge halo from being clamped by screen
                // size.
                renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, 100f);

                UnityEngine.ParticleSystem.MainModule main = system.main;
                main.loop = false;
                main.playOnAwake = true;
                main.startDelay = 0f;
                main.simulationSpeed = 1f;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = HaloSeconds;
                main.startSpeed = 0f;
                // One particle, 2.5 s long, with no speed or noise: a still sphere of light that
                // only grows and fades.
                main.startSize = HaloToRadii * radius;
                main.maxParticles = 1;
                // At flash 1 the alpha is 0.07. At flash 2 the strength is capped at 1.5, giving
                // 0.105, or 0.063 with gentle on.
                float colour = Mathf.Min(1.5f, flashSetting) * (gentle ? GentleLights : 1f);
                main.startColor = new UnityEngine.Color(1f, 1f, 1f, Mathf.Clamp01(HaloAlpha * colour));

                UnityEngine.ParticleSystem.NoiseModule noise = system.noise;
                noise.enabled = false;

                var size = UnityEngine.AnimationCurve.Linear(0f, HaloFromRadii / HaloToRadii, 1f, 1f);
                UnityEngine.ParticleSystem.SizeOverLifetimeModule module = system.sizeOverLifetime;
                module.enabled = true;
                module.separateAxes = false;
                module.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f, size);

                // Sample ages in seconds, mapped to fractions of the 2.5 s life: the gentle curve
                // reaches 1.6 s (0.64), the normal one 1 s (0.4). Each sampled flash level is
                // divided by its ceiling.
                float[] ageOf = gentle
                    ? new[] { 0f, 0.1f, 0.28f, 0.6f, 1f, 1.6f }
                    : new[] { 0f, 0.03f, 0.07f, 0.17f, 0.45f, 1f };
                var keys = new UnityEngine.GradientAlphaKey[ageOf.Length + 1];
                float ceiling = gentle ? ImpactFlash.GentleTop : 1f;
                for (int i = 0; i < ageOf.Length; i++)
                {
                    keys[i] = new UnityEngine.GradientAlphaKey(
                        Mathf.Clamp01(ImpactFlash.Level(ageOf[i], gentle) / ceiling), ageOf[i] / HaloSeconds);
                }
                // A closing zero key makes 7 alpha keys, within Unity's limit of 8 per gradient.
                keys[ageOf.Length] = new UnityEngine.GradientAlphaKey(0f, 1f);
                var gradient = new UnityEngine.Gradient();
                gradient.SetKeys(
                    new[]
                    {
                        new UnityEngine.GradientColorKey(UnityEngine.Color.white, 0f),
                        new UnityEngine.GradientColorKey(UnityEngine.Color.white, 1f),
                    },
                    keys);
                UnityEngine.ParticleSystem.ColorOverLifetimeModule over = system.colorOverLifetime;
                over.enabled = true;
                over.color = new UnityEngine.ParticleSystem.MinMaxGradient(gradient);
                return "on (lightningAOE/glow, " + FxLocal.Num(HaloFromRadii * radius, 0) + " to " +
                    FxLocal.Num(HaloToRadii * radius, 0) + " m wide)";
            }
            catch (System.Exception e)
            {
                UnityEngine.Object.DestroyImmediate(halo);
                return "none (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        /// <summary>
        /// A shadowless point light 0.18 visual radii above the fireball. It starts at zero
        /// intensity, and the rig raises it toward its peak.
        /// </summary>
        private static UnityEngine.Light AddLight(UnityEngine.Transform fireball, string name, float radius, float range)
        {
            var lightObject = new UnityEngine.GameObject(name);
            lightObject.transform.SetParent(fireball, false);
            lightObject.transform.localPosition = UnityEngine.Vector3.up * (LightAboveFireball * radius);

            UnityEngine.Light light = lightObject.AddComponent<UnityEngine.Light>();
            light.type = UnityEngine.LightType.Point;
            light.shadows = UnityEngine.LightShadows.None;
            light.range = range;
            light.intensity = 0f;
            return light;
        }

        /// <summary>
        /// A null entry or a non-finite value uses the fallback, and the result is clamped: an
        /// ExplosionSize of 10 becomes 6.
        /// </summary>
        private static float Setting(ConfigEntry<float> entry, float fallback, float least, float most)
        {
            float raw = entry != null ? entry.Value : fallback;
            return Mathf.Clamp(FxLocal.IsFinite(raw) ? raw : fallback, least, most);
        }

        /// <summary>
        /// The system stays in place but emits and draws nothing. AddLayer skips it in the count
        /// and the lifetime.
        /// </summary>
        private static void Silence(UnityEngine.ParticleSystem system)
        {
            UnityEngine.ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            UnityEngine.ParticleSystemRenderer renderer = system.GetComponent<UnityEngine.ParticleSystemRenderer>();
            if (renderer != null)
            {
                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Walks up from the part through its parents, including the root. Any inactive object on
        /// the way means it won't play. A part that never reaches the root counts as playing.
        /// </summary>
        private static bool WillPlay(UnityEngine.Transform part, UnityEngine.Transform top)
        {
            while (part != null)
            {
                if (!part.gameObject.activeSelf)
                {
                    return false;
                }
                if (part == top)
                {
                    return true;
                }
                part = part.parent;
            }
            return true;
        }

        /// <summary>
        /// Drops entries older than 8 s, and any with a time later than now, then sums the rest.
        /// Entries of 800 at t = 10 and 400 at t = 15 give 1200 at t = 17, leaving room for 300; by
        /// t = 18.5 the first has expired.
        /// </summary>
        private static int ParticlesInUse(float now)
        {
            int used = 0;
            for (int i = recent.Count - 1; i >= 0; i--)
            {
                if (now - recent[i].x > BudgetWindow || now < recent[i].x)
                {
                    recent.RemoveAt(i);
                    continue;
                }
                used += Mathf.RoundToInt(recent[i].y);
            }
            return used;
        }
    }
}
