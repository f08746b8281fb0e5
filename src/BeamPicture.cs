/*
 * Draws and sounds one beam strike locally from a LaunchOrder. Set stores the order and derives
 * the press time, the blast radius, its ratio to the 200 m reference and the beam's length, and
 * Update does nothing before it has run. Each frame Update turns the network clock into seconds
 * since the press and drives the sounds and the beam's lines. At 3.4 s it calls Strike once to
 * build the dome, its corona, arcs, waves, sparks, rings and smoke, which later frames place from
 * the seconds since the strike. Materials and textures made here go into m_owned and are destroyed
 * with the object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;

namespace WeaponsOfMassDestruction;

/// <summary>
/// One titan's charging beam as it looks and sounds to this player, built on every peer (this
/// never goes through ZNet): the charge's sound at the mouth, the beam's shot and hum, the beam
/// itself between the mouth and the ground, the strike's flash, shake, thunder and dome, the
/// pulses that follow it, lightning bolts and rocks round about and smoke over the ground. Its
/// timing comes from RocketFlight.NetSeconds.
/// </summary>
internal sealed class BeamPicture : MonoBehaviour
{
    // The reference dome: every enlargement is a ratio to it.
    private const float MadeFor = 200f;
    /// <summary>
    /// These sizes are multiplied by m_scale before ParticleScale.ApplyAll, so a 400 m blast draws
    /// each of them twice as large as a 200 m one.
    /// </summary>
    private const float NovaSize = 4f;
    private const float RockSize = 6f;
    private const float BoltSize = 5f;

    /// <summary>
    /// The reach values are multiplied by the blast radius where they are used: with a 200 m radius
    /// the light reaches 260 m and the strike's shakes 1200 m.
    /// </summary>
    private const float DomeOpacity = 0.6f;
    private const float RingLift = 1.5f;
    private const float RingAlpha = 0.75f;
    private const float BoltEvery = 0.38f;
    private const float LightReach = 1.3f;
    private const float LightIntensity = 9f;
    private const float JoltReach = 6f;
    private const float JoltStrength = 2.2f;
    private const float WaveStrength = 1.5f;
    /// <summary>
    /// A pulse shakes at PulseJolt plus PulseJoltMore for each index (1.1, 1.3, 1.5 and on), while
    /// the finale uses FinaleJolt instead; PulseJoltMore also enlarges each pulse's rocks.
    /// </summary>
    private const float PulseJolt = 1.1f;
    private const float PulseJoltMore = 0.2f;
    private const float FinaleJolt = 2.4f;
    private const int PulseRocks = 3;
    private const float PulseRingSeconds = 1.3f;
    private const float PulseRingSpeed = 90f;
    private const float PulseBeamSwell = 0.25f;
    private const float PulseDomeFlash = 0.3f;
    private const float PulseLight = 0.6f;
    private const float FinaleFlash = 0.5f;
    /// <summary>
    /// The rumble's strength runs from RumbleFrom to RumbleTo as the dome grows and is never asked
    /// above RumbleCarrier; RumbleReach is in blast radii beyond the dome's edge.
    /// </summary>
    private const float RumbleFrom = 0.5f;
    private const float RumbleTo = 0.78f;
    private const float RumbleCarrier = 0.8f;
    private const float RumbleReach = 4f;

    // The lightning over the dome and the wave of rings past it.
    private const int ArcPoints = 18;
    /// <summary>
    /// A wave is a closed loop of RipplePoints points; the same count is the height of the textures
    /// laid across the beam and the arcs.
    /// </summary>
    private const int RipplePoints = 64;
    private const float ArcBright = 3f;
    private const float ArcLongShare = 0.55f;
    private const float ArcGroundLift = 1.8f;
    /// <summary>
    /// Render queues, lowest first: ground rings 3890 and 3891, corona 3895, dome 3900, sparks
    /// 3940, the beam's glow 3950 and core 3960, waves 3964, arcs 3966. Later queues are drawn over
    /// earlier ones, so the arcs land on top.
    /// </summary>
    private const int CoronaQueue = 3895;
    private const int SparkQueue = 3940;
    private const int RippleQueue = 3964;
    private const int ArcQueue = 3966;

    // The sparks off the dome (the rates live in BeamRules.SparkRate).
    private const float SparkGravity = 0.3f;
    /// <summary>
    /// SparkStretch and SparkLength are the renderer's velocity and length scales for stretched
    /// sparks. SparkBurstSpeed also sets the ground spokes' unit length, 1.35 radii, which the
    /// smoke and the arcs share.
    /// </summary>
    private const float SparkStretch = 0.03f;
    private const float SparkLength = 1.6f;
    private const float SparkBurstSpeed = 1.35f;
    private const float FirstSparksAfter = 0.25f;
    /// <summary>
    /// SparksAFrame caps how many sparks one frame may emit from the steady rate.
    /// </summary>
    private const int SparksAFrame = 60;
    private const float SparkMostOnScreen = 0.25f;

    // The sounds.
    private const float ChargePitch = 0.62f;
    /// <summary>
    /// Base pitches: Sound spreads each by plus or minus 4%, and pulses lower the thunder further.
    /// Each FullWithin and Carries pair goes to FxLocal.SetRolloff as that sound's near and far
    /// distances in metres.
    /// </summary>
    private const float FirePitch = 0.6f;
    private const float HumPitch = 0.46f;
    private const float ThunderPitch = 0.56f;
    private const float MouthFullWithin = 60f;
    private const float MouthCarries = 1500f;
    private const float HumFullWithin = 90f;
    private const float HumCarries = 1400f;
    private const float ThunderFullWithin = 300f;
    private const float ThunderCarries = 3000f;

    // The smoke over the ground.
    private const int SmokePuffs = 110;
    /// <summary>
    /// Puff sizes are shares of the blast radius; SmokeNearFade becomes the material's camera fade
    /// factor as 1/45.
    /// </summary>
    private const float SmokeSizeLow = 0.14f;
    private const float SmokeSizeHigh = 0.26f;
    private const float SmokeAlpha = 0.62f;
    private const float SmokeNearFade = 45f;

    private const int GroundWays = 16;                   // the ground under it, sampled beforehand: one spoke for each of these angles around it

    private LaunchOrder m_order;
    private double m_press;                              // network time of the press
    private float m_radius;                              // the dome's size on its own scale, metres (= the order's radius)
    private float m_scale;                               // that over the reference size above
    private float m_length;                              // the beam's span, metres
    /// <summary>
    /// The strike point on the ground, the order's Target; the dome, rings, sparks and smoke are
    /// all centred on it.
    /// </summary>
    private Vector3 m_ground;
    /// <summary>
    /// m_set keeps Update idle until Set has run; m_broken stops it for good after a caught fault
    /// while the object waits for its Destroy.
    /// </summary>
    private bool m_set;
    private bool m_broken;

    // The lines: a white-hot core line and the glow line round it, each with its own lips at the mouth.
    private LineRenderer m_core;
    private LineRenderer m_glow;
    private LineRenderer m_coreLips;
    private LineRenderer m_glowLips;
    /// <summary>
    /// Made lazily by Lines on the first frame the beam has width, so it stays null until then;
    /// Glare checks for that.
    /// </summary>
    private Light m_light;

    // The beam's own hum: held at the point of it nearest the listener.
    private GameObject m_hum;

    /// <summary>
    /// One-shot flags: each sound, the strike, the felt wave and the making of the lines happen at
    /// most once per picture, even when a frame lands late.
    /// </summary>
    private bool m_chargeHeard;
    private bool m_fireHeard;
    private bool m_struck;
    private bool m_waveFelt;
    private bool m_lineTried;

    /// <summary>
    /// Held single-particle effects built by Strike; each stays null when its prefab is missing or
    /// didn't strip, and every user checks for that.
    /// </summary>
    private ParticleSystem m_dome;
    private ParticleSystem m_ring;
    private ParticleSystem m_pulseRing;                  // the ground ring afresh with each pulse
    /// <summary>
    /// m_nextBolt is in seconds since the strike. m_pulses counts every pulse whose time has
    /// passed, m_pulsesShown only those drawn, and m_bolts also chooses which bolts keep their
    /// sound.
    /// </summary>
    private float m_nextBolt;
    private int m_bolts;
    private int m_rocks;
    private int m_rockBursts;
    private int m_pulses;
    private int m_pulsesShown;
    /// <summary>
    /// m_pulseRingFrom is the dome radius the latest pulse's ring starts from; m_pulseRingShown
    /// records whether it is out, so it is hidden once rather than every frame.
    /// </summary>
    private float m_pulseRingFrom;
    private bool m_pulseRingShown;

    private ParticleSystem m_corona;
    private ParticleSystem m_sparks;

    /// <summary>
    /// m_arcs is a fixed pool reused in place. m_ripplesSeen holds one bit per wave so
    /// m_ripplesShown counts each wave once, and m_sparkDue carries a fraction of a spark from
    /// frame to frame.
    /// </summary>
    private DomeArc[] m_arcs;
    private LineRenderer[] m_ripples;
    private float m_sparkDue;
    private int m_arcsShown;
    private int m_ripplesShown;
    private int m_ripplesSeen;
    private int m_sparksShown;
    /// <summary>
    /// m_overBroken stops all of Over's work after a fault; m_firstSparks marks the opening burst
    /// as done or missed.
    /// </summary>
    private bool m_overBroken;
    private bool m_firstSparks;

    // The smoke over the ground.
    private ParticleSystem m_smoke;
    /// <summary>
    /// Per-puff arrays, each SmokePuffs long and filled once in MakeSmoke. A puff's place each
    /// frame comes from its angle, depth and height share, not from the particle's own motion.
    /// </summary>
    private Material m_smokeMaterial;
    private ParticleSystem.Particle[] m_puffs;
    private float[] m_theta;
    private float[] m_depth;
    private float[] m_size;
    private float[] m_height;
    private float[] m_spin;
    private float[] m_alpha;
    private float[,] m_groundHeights;                    // [way, share]: the ground along every spoke, sampled beforehand

    /// <summary>
    /// BeamRules.DomeScale for this radius and beam length; every drawn dome size is multiplied by
    /// it.
    /// </summary>
    private float m_domeScale = 1f;
    /// <summary>
    /// Materials and textures made with new here; OnDestroy destroys them because Unity does not
    /// free them along with a GameObject.
    /// </summary>
    private readonly List<UnityEngine.Object> m_owned = new List<UnityEngine.Object>();
    /// <summary>
    /// Seconds after the strike at which the shock front reaches the listener, or -1 when no
    /// listener was found, in which case the wave's shake never fires.
    /// </summary>
    private float m_arrival = -1f;
    /// <summary>
    /// One-particle buffer shared by every Hold call, so placing held particles each frame
    /// allocates nothing.
    /// </summary>
    private readonly ParticleSystem.Particle[] m_one = new ParticleSystem.Particle[1];
    /// <summary>
    /// m_pulseRingAt and m_lightAt start far in the past: the pulse ring stays hidden before the
    /// first pulse, and Smoke reads the scene light on its first call.
    /// </summary>
    private float m_pulseRingAt = -100f;
    private readonly Random m_random = new Random();
    private readonly Vector3[] m_arcAt = new Vector3[ArcPoints];
    private readonly Vector3[] m_rippleAt = new Vector3[RipplePoints];
    private float m_lightShare = 1f;
    private float m_lightAt = -100f;
    /// <summary>
    /// Notes gathered while building, appended to the log line End writes.
    /// </summary>
    private readonly StringBuilder m_note = new StringBuilder();

    /// <summary>
    /// Seconds after the strike of the seven rock bursts. Rocks takes at most one a frame, so times
    /// already passed come out on successive frames.
    /// </summary>
    private static readonly float[] RockTimes = { 0.08f, 0.25f, 0.5f, 0.8f, 1.15f, 1.6f, 2.1f };
    private static readonly Color SmokeColour = new Color(0.78f, 0.76f, 0.72f);
    private static readonly Color SmokeLit = new Color(0.62f, 0.82f, 1f);
    /// <summary>
    /// Distances out along each ground spoke as shares of the spoke unit of 1.35 radii: with a 200
    /// m radius the samples lie at 67.5, 135, 202.5, 270 and 351 m.
    /// </summary>
    private static readonly float[] GroundShares = { 0.25f, 0.5f, 0.75f, 1f, 1.3f };

    /// <summary>A jagged arc across the dome's skin, from `From` to `To` degrees of way round it
    /// along the bearing `Azimuth`; its points' sideways straying and lift are re-rolled every
    /// beat.</summary>
    private sealed class DomeArc
    {
        /// <summary>
        /// On marks a pool entry in use. Born and Rolled are seconds since the strike, Life is in
        /// seconds, and Stray and Lift hold one value per point.
        /// </summary>
        public LineRenderer Line;
        public bool On;
        public float Born;
        public float Life;
        public float Azimuth;            // the arc's bearing, radians
        public float From;
        public float To;                    // degrees of way round the dome
        /// <summary>
        /// Reach goes with From and To to BeamRules.ArcWay, and only arcs running to 90 degrees get
        /// a Reach above zero. Width is in metres before the fade, which thins it to as little as
        /// 35%.
        /// </summary>
        public float Reach;
        public float Width;
        public float Rolled;                // time of its last re-roll
        public readonly float[] Stray = new float[ArcPoints];
        public readonly float[] Lift = new float[ArcPoints];
    }

    /// <summary>
    /// Set must run before Update does anything. The press is placed 3.4 s before the order's
    /// ImpactTime, so t = 3.4 in Update is the strike. A radius of 1 m or less, NaN or infinite
    /// falls back to 200 m, and m_scale is radius over 200, so 300 m gives 1.5.
    /// </summary>
    internal void Set(LaunchOrder order)
    {
        m_order = order;

        m_press = order.ImpactTime - 3.4f;
        m_radius = (order.BlastRadius > 1f && !float.IsInfinity(order.BlastRadius)) ? order.BlastRadius : MadeFor;
        m_scale = m_radius / MadeFor;
        m_ground = order.Target;
        m_length = Vector3.Distance(order.Pad, order.Target);
        m_domeScale = (float)BeamRules.DomeScale(m_radius, m_length);
        m_set = true;

        // The log's dome sizes are 0.45, 1 and 1.15 times the radius times m_domeScale: 90, 200
        // and 230 m for a 200 m dome at a scale of 1.
        BeamFx.Ready();
        BeamFx.Log("[Beam] shown: from " + FxLocal.Vec(order.Pad) + " to " + FxLocal.Vec(order.Target) + ", "
            + FxLocal.Num(m_length, 0) + " m, a blast of " + FxLocal.Num(m_radius, 0) + " m; it leaves his mouth "
            + FxLocal.Num(2.6f, 1) + " s after the press and hits at "
            + FxLocal.Num(3.4f, 1) + " s (in "
            + FxLocal.Num((float)(order.ImpactTime - RocketFlight.NetSeconds(ZNet.instance)), 1) + " s); it shines "
            + FxLocal.Num(BeamRules.BeamSeconds, 1) + " s (TitanBeamSeconds), its dome growing from "
            + FxLocal.Num(0.45f * m_radius * m_domeScale, 0) + " to "
            + FxLocal.Num(1f * m_radius * m_domeScale, 0) + " m in "
            + (BeamRules.PulseCount - 1) + " pulses, " + FxLocal.Num(1.15f * m_radius * m_domeScale, 0)
            + " m at its last burst"
            + (m_domeScale < 0.999f ? " (held under him: he hovers " + FxLocal.Num(m_length, 0) + " m over it)" : ""));
    }

    private void Update()
    {
        if (!m_set || m_broken) return;
        try
        {
            // Without the network or the scene the picture removes itself at once, without End's
            // log.
            ZNet net = ZNet.instance;
            if (net == null || ZNetScene.instance == null) { Destroy(gameObject); return; }
            // t is seconds since the press on RocketFlight.NetSeconds's clock. Past 36.4 s (33 s
            // after the strike), or more than 30 s before the press, the picture ends; between
            // those, negative t just waits.
            float t = (float)(RocketFlight.NetSeconds(net) - m_press);
            if (t > 33d + 3.4f || t < -30f) { End(); return; }
            if (t < 0f) return;

            // The mouth is looked up every frame rather than stored, and both the sounds and the
            // lines use this frame's value.
            Vector3 mouth = BeamFx.Mouth(m_order);
            Sounds(t, mouth);
            Lines(t, mouth);

            // Strike runs once, on the first frame at or after 3.4 s. A late frame still strikes,
            // and everything after it is timed from the seconds since 3.4, not from that frame.
            if (!m_struck && t >= 3.4f) { m_struck = true; Strike(t); }

            if (m_struck)
            {
                // Pulses runs before PulseRing, so a pulse's fresh ring start is read in the same
                // frame it is set.
                float since = t - 3.4f;
                Dome(since);
                Over(since);       // the corona, the lightning over the dome and the sparks off it (its own try)
                Ring(since);
                Pulses(since);
                PulseRing(since);
                Bolts(t, since);
                Rocks(since);
                Smoke(since);
                Glare(t, since);
                Rumble(t, since);

                // The shock wave's shake fires once, when the seconds since the strike reach
                // m_arrival, at 1.5 strength out to six radii from the ground point.
                if (!m_waveFelt && m_arrival >= 0f && since >= m_arrival)
                {
                    m_waveFelt = true;
                    FxLocal.Shake(m_ground, JoltReach * m_radius, WaveStrength);
                }
            }
        }
        catch (Exception e)
        {
            // A fault anywhere in a frame sets m_broken, so no further Update work runs before
            // Destroy takes effect at the end of the frame.
            m_broken = true;
            WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Beam] the beam's picture failed and was taken down: " + e.GetType().Name + ": " + e.Message);
            Destroy(gameObject);
        }
    }

    private void End()
    {
        // End is reached only from Update's time window; it logs the tallies, the effects setting
        // and the gathered notes, then destroys the picture.
        BeamFx.Log("[Beam] over: " + m_bolts + " lightning strike(s), " + m_rockBursts + " rock burst(s), "
            + m_pulsesShown + " of " + BeamRules.PulseCount + " pulse(s) after the strike's own burst; over its dome "
            + m_arcsShown + " arc(s) of lightning, " + m_ripplesShown + " wave(s), " + m_sparksShown + " spark(s)"
            + (m_corona != null ? ", its corona" : ", NO corona")
            + (m_overBroken ? " (taken away by a fault)" : "")
            + " (TitanBeamEffects " + FxLocal.Num(Effects(), 2) + ")"
            + (m_note.Length > 0 ? "; " + m_note : ""));

        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // Entries may already have been destroyed, which Unity's null test catches; child
        // GameObjects go with this one on their own.
        foreach (UnityEngine.Object owned in m_owned)
        {
            if (owned != null) Destroy(owned);
        }
        m_owned.Clear();
    }

    // ---------------- sounds ----------------

    private void Sounds(float t, Vector3 mouth)
    {
        // With no audio manager nothing plays, and the charge and shot flags stay unset, so either
        // can still play on a later frame that falls within its window.
        if (AudioMan.instance == null) return;

        // The charge plays only if some frame falls before 2.6 s, and its life is the time left.
        // Joining at t = 1 gives a sound that fades out after 1.6 s and is removed 3.6 s on; a
        // first frame at or after 2.6 s never hears it.
        if (!m_chargeHeard && t < 2.6f)
        {
            m_chargeHeard = true;
            float life = 2.6f - t;
            Sound(BeamFx.s_charge, "the charge's sound", mouth, ChargePitch, 1.4f, MouthFullWithin, MouthCarries, life + 2f, sfx =>
            {
                sfx.m_fadeInDuration = 0.3f;
                sfx.m_fadeOutDuration = 0.35f;
                sfx.m_fadeOutDelay = Mathf.Max(0.3f, life);
                sfx.m_fadeOutOnAwake = true;
            });
        }

        // The shot and the hum start together on the first frame from 2.6 s up to 3.6 s; a viewer
        // whose first frame comes later hears neither.
        if (!m_fireHeard && t >= 2.6f && t < 3.6f)
        {
            m_fireHeard = true;
            Sound(BeamFx.s_fire, "the beam's shot", mouth, FirePitch, 1.6f, 120f, MouthCarries, 9f, null);

            // The hum lives BeamSeconds plus 1.6 s, starts fading 0.3 s before BeamSeconds is up
            // and takes 0.9 s to fade. It is looped so it keeps sounding for that whole time.
            m_hum = Sound(BeamFx.s_hum, "the beam's hum", mouth, HumPitch, 1.1f, HumFullWithin, HumCarries,
                BeamRules.BeamSeconds + 0.6f + 1f, sfx =>
                {
                    sfx.m_fadeInDuration = 0.25f;
                    sfx.m_fadeOutDuration = 0.6f + 0.3f;
                    sfx.m_fadeOutDelay = BeamRules.BeamSeconds - 0.3f;
                    sfx.m_fadeOutOnAwake = true;
                    // Sustained once, not waited out and started again.
                    AudioSource src = sfx.GetComponent<AudioSource>();
                    if (src != null) src.loop = true;
                    sfx.m_maxConcurrentSources = -1;
                });
        }

        // The hum sits at the point of the beam nearest the listener.
        Vector3 camera;
        // The listener is projected onto the line from mouth to ground. With the ground 400 m off
        // and the listener 100 m along it, front is 0.25, then capped by the beam's front so the
        // hum is never ahead of the tip; a zero-length beam keeps the hum at the mouth.
        if (m_hum != null && FxLocal.TryGetListener(out camera))
        {
            Vector3 span = m_ground - mouth;
            float front = span.sqrMagnitude > 1e-4f
                ? Mathf.Clamp01(Vector3.Dot(camera - mouth, span) / span.sqrMagnitude)
                : 0f;
            front = Mathf.Min(front, (float)BeamRules.Front(t));  // nothing beyond the beam's front
            m_hum.transform.position = mouth + span * front;
        }
    }

    /// <summary>A sound effect cloned onto the beam: every piece other than its audio stripped,
    /// its pitch, volume and roll-off set, gone after `life`. (Returns null for a source that
    /// wasn't there.)</summary>
    private GameObject Sound(GameObject prefab, string what, Vector3 at,
        float pitch, float volume, float fullWithin, float carries, float life, Action<ZSFX> edit)
    {
        // A missing prefab is logged and gives null. So do a clone that still carries scripts
        // after FxLocal.Strip keeps only sound and any exception, so callers such as m_hum must
        // tolerate null.
        if (prefab == null) { BeamFx.Missing(what); return null; }
        try
        {
            // Inactive until stripped.
            GameObject holder = new GameObject("WMD_BeamSound");
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            holder.transform.position = at;

            GameObject heard = FxLocal.SpawnLocal(prefab, at, Quaternion.identity, holder.transform);
            if (heard == null) { Destroy(holder); return null; }

            FxLocal.Strip(heard, FxLocal.Keep.Sound);
            if (FxLocal.ScriptsLeft(heard, FxLocal.Keep.Sound) > 0) { Destroy(holder); return null; }

            // Each ZSFX gets a pitch band of plus or minus 4% round the pitch (0.62 gives 0.595 to
            // 0.645), a fixed volume, no Doppler and the given roll-off. The caller's edit runs
            // last, so it can override these.
            foreach (ZSFX heardZsfx in heard.GetComponentsInChildren<ZSFX>(true))
            {
                heardZsfx.m_minPitch = pitch * 0.96f;
                heardZsfx.m_maxPitch = pitch * 1.04f;
                heardZsfx.m_minVol = volume;
                heardZsfx.m_maxVol = volume;
                heardZsfx.m_maxConcurrentSources = 0;
                heardZsfx.m_closedCaptionToken = "";
                heardZsfx.m_secondaryCaptionToken = "";
                AudioSource src = heardZsfx.GetComponent<AudioSource>();
                if (src != null)
                {
                    src.dopplerLevel = 0f;
                    FxLocal.SetRolloff(src, fullWithin, carries);
                }
                edit?.Invoke(heardZsfx);
            }

            // The holder is activated only once every setting is in place, and it is destroyed
            // after its life, never under 1 s.
            FxLocal.Activate(holder);
            Destroy(holder, Mathf.Max(1f, life));
            return holder;
        }
        catch (Exception e)
        {
            BeamFx.Failed(what, e);
            return null;
        }
    }

    // ---------------- the beam itself ----------------

    private void Lines(float t, Vector3 mouth)
    {
        double width = BeamRules.Width(t);

        // The negated test is also true for NaN, so a NaN width hides the lines as zero does.
        // After BeamEnd the light falls by 4.5 a second, from the full 9 to 0 in 2 s.
        if (!(width > 0))
        {
            Off(m_core);
            Off(m_glow);
            Off(m_coreLips);
            Off(m_glowLips);
            // Once the beam's over its light is let down.
            if (m_light != null && t > BeamRules.BeamEnd)
                m_light.intensity = Mathf.MoveTowards(m_light.intensity, 0f, LightIntensity * Time.deltaTime * 0.5f);
            return;
        }

        // The lines are made once, on the first frame the beam has width. If the materials are
        // missing the fields stay null, and Place and Off skip them.
        if (!m_lineTried) { m_lineTried = true; MakeLines(); }

        // hit is the beam's tip: BeamRules.Front gives the share of the way from the mouth to the
        // ground it has reached.
        Vector3 hit = Vector3.LerpUnclamped(mouth, m_ground, (float)BeamRules.Front(t));
        // pulseGlow swells the stripe by up to 25%, so at a glow of 1 the stripe is 1.25 times the
        // width. shimmer multiplies two sines to wobble between 0.84 and 1.0; the core is 2.2
        // stripes wide and the glow 9.
        float pulseGlow = (float)BeamRules.PulseGlow(t - 3.4f);
        float stripe = (float)width * (1f + PulseBeamSwell * pulseGlow);
        float shimmer = 0.92f + 0.08f * Mathf.Sin(t * 61f) * Mathf.Sin(t * 17.3f);
        float coreWidth = 2.2f * stripe * shimmer;
        float haloWidth = 9f * stripe;
        // BeamRules.AtLips gives each line's width at the mouth from its full width and a factor,
        // 1.2 for the core and 2.6 for the glow.
        float lipWidth = BeamRules.AtLips(coreWidth, 1.2f);
        float haloLipWidth = BeamRules.AtLips(haloWidth, 2.6f);

        // Near the mouth only the lips are drawn; past that the lips run to a fixed distance and
        // the core and glow take the rest.
        float span = Vector3.Distance(mouth, hit);
        // With the tip 10 m out only the lips show, flaring from their width at the mouth towards
        // the line's width by BeamRules.FlareWidth. With it 100 m out the lips cover the first 26
        // m, and the core and glow run from there to the tip.
        if (span <= 26f)
        {
            Place(m_coreLips, mouth, hit, lipWidth, BeamRules.FlareWidth(span, lipWidth, coreWidth));
            Place(m_glowLips, mouth, hit, haloLipWidth, BeamRules.FlareWidth(span, haloLipWidth, haloWidth));
            Off(m_core);
            Off(m_glow);
        }
        else
        {
            Vector3 edge = Vector3.MoveTowards(mouth, hit, 26f);
            Place(m_coreLips, mouth, edge, lipWidth, coreWidth);
            Place(m_glowLips, mouth, edge, haloLipWidth, haloWidth);
            Place(m_core, edge, hit, coreWidth, coreWidth);
            Place(m_glow, edge, hit, haloWidth, haloWidth);
        }

        // One light at the hit.
        if (m_light == null)
        {
            GameObject lightGo = new GameObject("WMD_BeamLight");
            lightGo.transform.SetParent(transform, false);
            m_light = lightGo.AddComponent<Light>();
            m_light.type = LightType.Point;
            m_light.shadows = LightShadows.None;
            m_light.color = BeamFx.LightColour;
        }
        // The light sits above the hit at 8% of the radius (16 m for 200 m) and reaches 1.3 radii.
        // Its intensity is 9 times clamped stripe times (0.85 + 0.15 shimmer) times (1 + 0.6
        // pulseGlow), so at stripe 1, shimmer 1 and no pulse it is 9.
        m_light.transform.position = hit + Vector3.up * (0.08f * m_radius);
        m_light.range = LightReach * m_radius;
        m_light.intensity = LightIntensity * Mathf.Clamp01(stripe) * (0.85f + 0.15f * shimmer) * (1f + PulseLight * pulseGlow);
    }

    /// <summary>
    /// Enables the two-point line on demand and sets both ends and widths; a null line, left by
    /// missing materials, is ignored.
    /// </summary>
    private static void Place(LineRenderer line, Vector3 from, Vector3 to, float fromWidth, float toWidth)
    {
        if (line == null) return;
        if (!line.enabled) line.enabled = true;
        line.SetPosition(0, from);
        line.SetPosition(1, to);
        line.startWidth = fromWidth;
        line.endWidth = toWidth;
    }

    /// <summary>
    /// Touches only lines that are enabled, and ignores null ones.
    /// </summary>
    private static void Off(LineRenderer line)
    {
        if (line != null && line.enabled) line.enabled = false;
    }

    private void MakeLines()
    {
        // The core prefers the lighting material and the glow the shockwave one. With one missing
        // both use the other; with both missing nothing is made and the lack is logged.
        Material core = BeamFx.s_lighting != null ? BeamFx.s_lighting : BeamFx.s_shockwave;
        Material halo = BeamFx.s_shockwave != null ? BeamFx.s_shockwave : BeamFx.s_lighting;
        if (core == null) { BeamFx.Missing("material for the beam (lightningAOE's 'lighting' or 'aoe_shockwave')"); return; }

        // The glow's texture falls off more widely across the line (0.3) than the core's (0.17).
        Texture2D coreTexture = Across("WMD_BeamCore", 0.17f);
        Texture2D glowTexture = Across("WMD_BeamGlow", 0.3f);

        // Each Line call copies its material, so up to four copies end in m_owned. The glow and
        // its lips are skipped when there is no halo material.
        m_core = Line("WMD_BeamCore", core, coreTexture, BeamFx.CoreColour, core == BeamFx.s_lighting, 3960);
        m_glow = halo != null ? Line("WMD_BeamGlow", halo, glowTexture, BeamFx.GlowColour, halo == BeamFx.s_lighting, 3950) : null;
        m_coreLips = Line("WMD_BeamCoreLips", core, coreTexture, BeamFx.CoreColour, core == BeamFx.s_lighting, 3960);
        m_glowLips = halo != null ? Line("WMD_BeamGlowLips", halo, glowTexture, BeamFx.GlowColour, halo == BeamFx.s_lighting, 3950) : null;

        m_note.Append("the beam ").Append(m_core != null ? "core on '" + core.name + "'" : "NO core")
            .Append(m_glow != null ? ", glow on '" + halo.name + "'" : ", no glow");
    }

    private LineRenderer Line(string name, Material material, Texture2D texture, Color colour, bool lightning, int queue)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        LineRenderer line = go.AddComponent<LineRenderer>();

        // The material is copied, so its queue, texture and colours change only this line; the
        // copy goes into m_owned to be destroyed with the picture.
        Material mat = new Material(material);
        mat.name = name;
        m_owned.Add(mat);
        mat.renderQueue = queue;

        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);

        // A lightning material is tinted through _Color, and any other gets the colour as emission
        // with a white _TintColor. Properties the shader lacks are skipped.
        if (lightning)
        {
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", colour);
        }
        else
        {
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", colour);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f));
        }

        line.sharedMaterial = mat;
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.alignment = LineAlignment.View;
        line.textureMode = LineTextureMode.Stretch;     // the texture runs the line's whole length
        line.numCapVertices = 0;
        line.numCornerVertices = 0;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.allowOcclusionWhenDynamic = false;

        line.startColor = Color.white;
        line.endColor = Color.white;

        // Lines start hidden; Place shows them.
        line.enabled = false;
        return line;
    }

    /// <summary>The line's texture laid across it: bright over its middle, dim at both edges;
    /// `spread` sets how wide the falloff is.</summary>
    private Texture2D Across(string name, float spread)
    {
        // The texture is 4 by 64 pixels, and with stretch mode its 64 rows run across the line.
        // Each row's grey and alpha is 0.75 of a Gaussian of width spread plus 0.25 of a narrow
        // one (0.05), clamped: for the core the middle rows come to about 254 and the edge rows
        // about 3.
        Texture2D texture = new Texture2D(4, RipplePoints, TextureFormat.RGBA32, false);
        texture.name = name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        Color32[] pixels = new Color32[4 * RipplePoints];
        for (int i = 0; i < RipplePoints; i++)
        {
            float u = (i + 0.5f) / RipplePoints - 0.5f;
            float body = Mathf.Exp(-(u * u) / (2f * spread * spread));
            body = Mathf.Clamp01(RingAlpha * body + 0.25f * Mathf.Exp(-(u * u) / (2f * 0.05f * 0.05f)));
            byte value = (byte)Mathf.RoundToInt(255f * body);
            for (int k = 0; k < 4; k++) pixels[i * 4 + k] = new Color32(value, value, value, value);
        }
        texture.SetPixels32(pixels);
        // Uploaded without mipmaps, and the CPU copy is released as the texture is made no longer
        // readable.
        texture.Apply(false, true);

        m_owned.Add(texture);
        return texture;
    }

    // ---------------- the strike ----------------

    private void Strike(float t)
    {
        // The first lightning bolt is due 0.05 s after the strike; Bolts spaces the rest.
        m_nextBolt = 0.05f;
        // Missing settings give a flash strength of 1 and a shock speed of 30.
        float flashStrength = Settings.FlashStrength != null ? Settings.FlashStrength.Value : 1f;
        float flash = ImpactFlash.Show(m_ground, m_radius, flashStrength, global::Settings.ReduceFlashingLights);
        FxLocal.Shake(m_ground, JoltReach * m_radius, JoltStrength);

        float speed = Settings.ShockSpeed != null ? Settings.ShockSpeed.Value : 30f;
        Vector3 listener;
        // Without a listener the distance is NaN, which IsFinite rejects. m_arrival then stays -1,
        // so the wave's shake never fires and the blast's sound is added with no delay.
        float distance = FxLocal.TryGetListener(out listener) ? Vector3.Distance(listener, m_ground) : float.NaN;
        m_arrival = FxLocal.IsFinite(distance) ? ShockFront.Arrival(distance, m_radius, speed) : -1f;
        m_note.Append(m_note.Length > 0 ? "; " : "").Append("the strike: flash ").Append(FxLocal.Num(flash, 2));

        // Each piece is built in its own try, so a failed dome still leaves the ring, the burst
        // and the smoke; MakeOver guards its own parts.
        try { m_dome = Held(BeamFx.s_dome, "the dome (lightningAOE/shockwave)", BeamFx.DomeColour, 3900); }
        catch (Exception e) { BeamFx.Failed("dome", e); }

        MakeOver();

        try { m_ring = Held(BeamFx.s_ring, "the ground ring (lightningAOE/shockwave_plane)", Color.clear, 3890); }
        catch (Exception e) { BeamFx.Failed("ground ring", e); }

        try
        {
            // The pulses' ring is made now but hidden at once, 0.01 wide with zero alpha, until
            // the first pulse.
            m_pulseRing = Held(BeamFx.s_ring, "the pulses' ring (lightningAOE/shockwave_plane)", Color.clear, 3891);
            Hold(m_pulseRing, m_ground, 0.01f, 0f, 0f);
        }
        catch (Exception e) { BeamFx.Failed("pulses' ring", e); }

        try { Burst(NovaSize, FirePitch); }
        catch (Exception e) { BeamFx.Failed("burst", e); }

        try { MakeSmoke(); }
        catch (Exception e) { BeamFx.Failed("smoke", e); }

        if (AudioMan.instance != null)
        {
            // The thunder sits 20 m above the ground point.
            Sound(BeamFx.s_thunder, "the thunder", m_ground + Vector3.up * 20f, ThunderPitch, 1.5f, ThunderFullWithin, ThunderCarries, 9f, null);
            try
            {
                // The blast's sound is built on an inactive object that is not parented to this
                // one, so End does not cut it short. Its own timed Destroy removes it 2 s after
                // the sound's length, never under 2 s.
                GameObject boom = new GameObject("WMD_BeamBoom");
                boom.SetActive(false);
                boom.transform.position = m_ground;
                StringBuilder soundNote = new StringBuilder();
                float soundLength;
                int layers = ImpactSound.Add(boom.transform, m_ground, m_radius, Mathf.Max(0f, m_arrival), soundNote, out soundLength);
                FxLocal.Activate(boom);
                Destroy(boom, Mathf.Max(2f, soundLength + 2f));
                m_note.Append(", the blast's sound ").Append(layers).Append(" layer(s), the wave heard ")
                    .Append(FxLocal.Num(Mathf.Max(0f, m_arrival), 1)).Append(" s after it");
            }
            catch (Exception e)
            {
                BeamFx.Failed("blast's sound", e);
            }
        }
    }

    /// <summary>One particle of an effect held in place: its children and scripts stripped, a
    /// single long-lived particle that Hold() places and sizes every frame.</summary>
    private ParticleSystem Held(GameObject source, string what, Color emission, int queue)
    {
        // A missing source is logged and gives null, as does any clone that fails the checks
        // below.
        if (source == null) { BeamFx.Missing(what); return null; }

        GameObject holder = new GameObject("WMD_BeamHeld");
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);

        GameObject copy = FxLocal.SpawnLocal(source, m_ground, Quaternion.identity, holder.transform);
        if (copy == null) { Destroy(holder); return null; }
        copy.SetActive(true);

        // Children are removed with DestroyImmediate, from the last down, so the checks below see
        // only the root.
        for (int i = copy.transform.childCount - 1; i >= 0; i--)
            DestroyImmediate(copy.transform.GetChild(i).gameObject);

        FxLocal.Strip(copy, FxLocal.Keep.Nothing);
        ParticleSystem particles = copy.GetComponent<ParticleSystem>();
        ParticleSystemRenderer renderer = copy.GetComponent<ParticleSystemRenderer>();
        // Unless the root is a particle system with a renderer, a material and no scripts left
        // after stripping, the holder is dropped and null returned.
        if (particles == null || renderer == null || renderer.sharedMaterial == null || FxLocal.ScriptsLeft(copy, FxLocal.Keep.Nothing) > 0)
        {
            Destroy(holder);
            BeamFx.Missing(what + " as a particle system");
            return null;
        }
        copy.transform.localScale = Vector3.one;
        copy.transform.position = m_ground;

        Material mat = new Material(renderer.sharedMaterial);
        mat.name = "WMD_BeamHeld";
        m_owned.Add(mat);
        mat.renderQueue = queue;
        // Only a colour with alpha sets the emission, so the rings, given Color.clear, keep the
        // source material's own.
        if (emission.a > 0f && mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emission);
        renderer.sharedMaterial = mat;
        // maxParticleSize is a share of the screen; raising it keeps a dome that fills the view
        // from being clamped in size.
        renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, 10000f);
        renderer.shadowCastingMode = ShadowCastingMode.Off;

        // Cleared before reconfiguring, so none of the source's own particles remain.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = particles.main;
        main.loop = false;
        main.playOnAwake = false;
        main.startDelay = 0f;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Local;
        // One particle with a 1000 s life and no emission, shape or over-lifetime modules, so
        // nothing moves or changes it except Hold.
        main.startLifetime = 1000f;
        main.duration = 1000f;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        main.maxParticles = 1;

        ParticleSystem.EmissionModule emissionModule = particles.emission;
        emissionModule.enabled = false;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = false;
        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        size.enabled = false;
        ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
        color.enabled = false;
        ParticleSystem.RotationOverLifetimeModule rotation = particles.rotationOverLifetime;
        rotation.enabled = false;
        ParticleSystem.NoiseModule noise = particles.noise;
        noise.enabled = false;

        FxLocal.Activate(holder);
        // Played, then one particle emitted by hand, since emission is off.
        particles.Play(false);
        particles.Emit(1);
        return particles;
    }

    /// <summary>Places a held effect's one particle: position, size, alpha and spin. False when
    /// there is no particle to place.</summary>
    private bool Hold(ParticleSystem system, Vector3 at, float size, float alpha, float spin = 0f)
    {
        // If the particle is gone, one is emitted and read back, and false comes only if that
        // fails too. Each call resets the life to 1000 s and zeroes the velocity, so the particle
        // never drifts or dies while held; a size of 0.01 with zero alpha is how held pieces are
        // hidden.
        if (system == null) return false;
        if (system.GetParticles(m_one) == 0)
        {
            system.Emit(1);
            if (system.GetParticles(m_one) == 0) return false;
        }
        ParticleSystem.Particle p = m_one[0];
        p.position = at;
        p.velocity = Vector3.zero;
        p.startSize = Mathf.Max(0.01f, size);
        p.startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
        p.remainingLifetime = 1000f;
        p.axisOfRotation = Vector3.up;
        p.rotation = spin;
        m_one[0] = p;
        system.SetParticles(m_one, 1);
        return true;
    }

    // ---------------- over the dome ----------------

    private void Dome(float since)
    {
        // The size is twice the radius, since a particle's size is its diameter. The alpha is the
        // dome's fade times 0.6, rising to 0.72 at full pulse glow, and with effects at 0 the dome
        // stops spinning.
        if (m_dome == null) return;
        float alpha = (float)BeamRules.DomeAlpha(since) * (DomeOpacity + 0.12f * (float)BeamRules.PulseGlow(since));
        Hold(m_dome, m_ground, 2f * DomeNow(since), alpha, Effects() > 0f ? (float)BeamRules.DomeSpin(since) : 0f);
    }

    /// <summary>The dome's radius now: BeamRules.DomeRadius's growth on the order's own radius,
    /// on the scale a held-up beam is drawn at (BeamRules.DomeScale).</summary>
    private float DomeNow(float since)
    {
        // With BeamRules.DomeRadius at 180 m and a DomeScale of 0.5, the dome is drawn at 90 m.
        return (float)BeamRules.DomeRadius(since, m_radius) * m_domeScale;
    }

    private static float Effects()
    {
        // The TitanBeamEffects setting clamped to 0 to 2; a missing setting, a value that isn't
        // finite, or any exception gives 1.
        try
        {
            float v = Settings.TitanBeamEffects != null ? Settings.TitanBeamEffects.Value : 1f;
            return FxLocal.IsFinite(v) ? Mathf.Clamp(v, 0f, 2f) : 1f;
        }
        catch (Exception) { return 1f; }
    }

    // The corona, the lightning over the dome and the sparks off it; each made in its own try.
    private void MakeOver()
    {
        // The corona is hidden as soon as it is made. A failure while making arcs drops both the
        // arcs and the waves, so neither is drawn half-made.
        try { m_corona = Held(BeamFx.s_dome, "the dome's corona (lightningAOE/shockwave)", BeamFx.CoronaColour, CoronaQueue); Hold(m_corona, m_ground, 0.01f, 0f, 0f); }
        catch (Exception e) { BeamFx.Failed("dome's corona", e); }
        try { MakeArcs(); }
        catch (Exception e) { m_arcs = null; m_ripples = null; BeamFx.Failed("lightning over the dome", e); }
        try { m_sparks = MakeSparks(); }
        catch (Exception e) { m_sparks = null; BeamFx.Failed("sparks off the dome", e); }
    }

    private void Over(float since)
    {
        if (m_overBroken) return;
        try
        {
            float effects = Effects();
            float dome = DomeNow(since);
            if (m_corona != null)
            {
                // The corona is the dome's diameter times CoronaShare, its alpha scaled by effects
                // clamped to 1. It spins against the dome at 0.6 of its rate.
                float share = (float)BeamRules.CoronaShare(since);
                Hold(m_corona, m_ground, 2f * dome * share, (float)BeamRules.CoronaAlpha(since) * Mathf.Clamp01(effects), (float)(BeamRules.DomeSpin(since) * -0.6));
            }
            Arcs(since, dome, effects);
            Ripples(since, dome, effects);
            Sparks(since, dome, effects);
        }
        catch (Exception e)
        {
            m_overBroken = true;
            BeamFx.Failed("dome's lightning, waves and sparks", e);
            // A fault takes the whole lot away for good.
            try
            {
                // Hiding is itself guarded, so a second fault here is ignored.
                Hold(m_corona, m_ground, 0.01f, 0f, 0f);
                if (m_arcs != null) foreach (DomeArc arc in m_arcs) Off(arc.Line);
                if (m_ripples != null) foreach (LineRenderer wave in m_ripples) Off(wave);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// A uniform number in [0, 1) from the picture's own generator.
    /// </summary>
    private float Throw() { return (float)m_random.NextDouble(); }

    /// <summary>The lines over the dome: straying arcs and crawling waves, each on its own
    /// material.</summary>
    private void MakeArcs()
    {
        // A missing material is logged and leaves m_arcs and m_ripples null, which Arcs and
        // Ripples skip.
        Material source = BeamFx.s_lighting != null ? BeamFx.s_lighting : BeamFx.s_shockwave;
        if (source == null) { BeamFx.Missing("material for the lightning over the dome (lightningAOE's 'lighting' or 'aoe_shockwave')"); return; }
        bool lightning = source == BeamFx.s_lighting;

        // The arcs' strip has a narrower hot core than the waves' (0.07 against 0.05 in core
        // width, 0.2 against 0.28 in glow).
        Material arcMaterial = OverMaterial("WMD_DomeArc", source, AcrossBlue("WMD_DomeArc", 0.2f, 0.07f), lightning, ArcQueue);
        Material waveMaterial = OverMaterial("WMD_DomeWave", source, AcrossBlue("WMD_DomeWave", 0.28f, 0.05f), lightning, RippleQueue);
        // Width along each arc: a fifth at its start, full from 12% to 80% of the way, tapering to
        // nothing at its end.
        AnimationCurve width = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.12f, 1f),
            new Keyframe(0.8f, 1f), new Keyframe(1f, 0f));

        // Pools of ArcsMost arcs and RippleCount waves made up front; all the arcs share one
        // material and all the waves another.
        DomeArc[] arcs = new DomeArc[BeamRules.ArcsMost];
        for (int i = 0; i < arcs.Length; i++)
        {
            LineRenderer line = LineOn("WMD_DomeArc", arcMaterial, ArcPoints, false);
            line.widthCurve = width;
            arcs[i] = new DomeArc { Line = line };
        }
        LineRenderer[] ripples = new LineRenderer[BeamRules.RippleCount];
        for (int i = 0; i < ripples.Length; i++)
            ripples[i] = LineOn("WMD_DomeWave", waveMaterial, RipplePoints, true);

        // Both fields are set only after both pools are complete.
        m_arcs = arcs;
        m_ripples = ripples;
    }

    /// <summary>
    /// A lightning material gets a _Color of 3 in each channel; any other gets GlowColour as
    /// emission and a white _TintColor. The copy goes into m_owned.
    /// </summary>
    private Material OverMaterial(string name, Material source, Texture2D texture, bool lightning, int queue)
    {
        Material mat = new Material(source);
        mat.name = name;
        m_owned.Add(mat);
        mat.renderQueue = queue;

        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", texture);
        if (lightning)
        {
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(ArcBright, ArcBright, ArcBright, 1f));
        }
        else
        {
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", BeamFx.GlowColour);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(1f, 1f, 1f, 1f));
        }
        return mat;
    }

    /// <summary>
    /// Like Line, but with a shared material, any number of points, and an optional closed loop.
    /// </summary>
    private LineRenderer LineOn(string name, Material shared, int points, bool loop)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = shared;
        line.useWorldSpace = true;
        line.positionCount = points;
        line.loop = loop;                      // the renderer's own closing of the polyline
        line.alignment = LineAlignment.View;            // face the camera so its width is seen face-on
        line.textureMode = LineTextureMode.Stretch;     // its texture runs the line's whole length
        line.numCapVertices = 0;
        line.numCornerVertices = 0;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.allowOcclusionWhenDynamic = false;
        line.startColor = Color.white;
        line.endColor = Color.white;
        line.enabled = false;
        return line;
    }

    /// <summary>The strip laid across an arc or a wave: blue at the edges through white at its
    /// middle, a wider pale glow (`spread`) round a narrower hot core (`core`).</summary>
    private Texture2D AcrossBlue(string name, float spread, float core)
    {
        // Each row's colour runs from ArcHalo towards white where the core Gaussian peaks. Its
        // alpha is the larger of 0.85 of the wide Gaussian and the core one, times a ramp that
        // falls to zero over the outer 8% of each side.
        Texture2D texture = new Texture2D(4, RipplePoints, TextureFormat.RGBA32, false);
        texture.name = name;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        Color32[] pixels = new Color32[4 * RipplePoints];
        for (int i = 0; i < RipplePoints; i++)
        {
            float u = (i + 0.5f) / 64f - 0.5f;
            float body = Mathf.Exp(-(u * u) / (2f * spread * spread));
            float central = Mathf.Exp(-(u * u) / (2f * core * core));
            float value = Mathf.Clamp01((0.5f - Mathf.Abs(u)) / 0.08f);   // soft at the edges
            Color c = Color.Lerp(BeamFx.ArcHalo, Color.white, central);   // blue at the edges through white-hot at its middle
            c.a = Mathf.Clamp01(Mathf.Max(0.85f * body, central)) * value;
            Color32 px = c;
            for (int k = 0; k < 4; k++) pixels[i * 4 + k] = px;
        }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);

        m_owned.Add(texture);
        return texture;
    }

    private void Arcs(float since, float dome, float amount)
    {
        if (m_arcs == null) return;

        // No arcs while the dome is under 1 m; otherwise BeamRules.ArcsWanted says how many should
        // be up for this effects amount.
        int wanted = dome >= 1f ? BeamRules.ArcsWanted(since, amount) : 0;
        int on = 0;

        // Live arcs past their life, or with the dome too small or effects off, go back to the
        // pool. The rest are re-rolled every 0.05 s and laid out again every frame.
        for (int i = 0; i < m_arcs.Length; i++)
        {
            DomeArc arc = m_arcs[i];
            if (!arc.On) continue;
            float age = since - arc.Born;
            if (age < 0f || age >= arc.Life || dome < 1f || !(amount > 0f)) { arc.On = false; Off(arc.Line); continue; }
            on++;
            if (since - arc.Rolled >= 0.05f) Roll(arc, since);
            PlaceArc(arc, dome, age);
        }

        // At most two new arcs start in a frame, each taking the first free entry, so a jump in
        // the wanted count is caught up over several frames.
        for (int guard = 0; on < wanted && guard < 2; guard++)
        {
            DomeArc arc = null;
            for (int i = 0; i < m_arcs.Length; i++) if (!m_arcs[i].On) { arc = m_arcs[i]; break; }
            if (arc == null) break;

            arc.On = true;
            arc.Born = since;
            // A life of 0.12 to 0.28 s at a random bearing. 55% are long arcs from 4 to 16 degrees
            // out to 90; the rest start at 16 to 62 and run 22 to 45 further, capped at 90.
            arc.Life = Mathf.Lerp(0.12f, 0.28f, Throw());
            arc.Azimuth = Throw() * Mathf.PI * 2f;
            if (Throw() < ArcLongShare)
            {
                arc.From = Mathf.Lerp(4f, 16f, Throw());
                arc.To = 90f;
                arc.Reach = 0.3f * Throw();
            }
            else
            {
                arc.From = Mathf.Lerp(16f, 62f, Throw());
                arc.To = Mathf.Min(90f, arc.From + Mathf.Lerp(22f, 45f, Throw()));
                arc.Reach = arc.To >= 90f ? 0.15f * Throw() : 0f;
            }
            // 1.6% of the radius, plus or minus 25%: 2.4 to 4 m for a 200 m dome.
            arc.Width = 0.016f * m_radius * Mathf.Lerp(0.75f, 1.25f, Throw());

            // Rolled and placed at once, so the new arc shows this frame.
            Roll(arc, since);
            PlaceArc(arc, dome, 0f);
            on++;
            m_arcsShown++;
        }
    }

    /// <summary>Re-picks an arc's sideways straying and its lift off the skin.</summary>
    private void Roll(DomeArc arc, float since)
    {
        // held is a damped random walk: each point keeps 0.6 of the last offset plus up to 0.045
        // either way, clamped to 0.09 radians, so neighbours stray together. The sine tapers it to
        // 0.3 at both ends (i = 0 and 17) and 1 midway, and Lift sets each point 1.5% to 2.7% off
        // the skin.
        arc.Rolled = since;
        float cap = 0.09f;
        float held = 0f;
        for (int i = 0; i < ArcPoints; i++)
        {
            held = Mathf.Clamp(0.6f * held + (2f * Throw() - 1f) * 0.045f, -cap, cap);
            arc.Stray[i] = held * Mathf.Lerp(0.3f, 1f, Mathf.Sin(Mathf.PI * i / 17f));
            arc.Lift[i] = 1.015f + 0.012f * Throw();
        }
    }

    /// <summary>Lays one arc out over the dome, past the dome's edge along the ground, and fades
    /// it in and out over its life.</summary>
    private void PlaceArc(DomeArc arc, float dome, float age)
    {
        // i over 17 runs from 0 to 1 along the 18 points, and BeamRules.ArcWay turns it into reach
        // and way. A way up to 1 is on the skin; above 1 the point lies on the ground at way times
        // the dome from the centre. The stray is divided by way, floored at 0.2, so it turns the
        // bearing at most fivefold.
        float spokeUnit = Mathf.Max(1f, SparkBurstSpeed * m_radius);
        for (int i = 0; i < ArcPoints; i++)
        {
            double reach, way;
            BeamRules.ArcWay(i / 17f, arc.From, arc.To, arc.Reach, out reach, out way);
            float sway = arc.Azimuth + arc.Stray[i] / Mathf.Max(0.2f, (float)way);
            if (way <= 1d)
            {
                // Over the skin, lifted off it a little.
                BeamVec p = BeamRules.DomePoint(reach, sway);
                m_arcAt[i] = m_ground + new Vector3((float)p.X, (float)p.Y, (float)p.Z) * (dome * arc.Lift[i]);
            }
            else
            {
                // Past the dome: along the ground at its bearing.
                float pole = dome * (float)way;
                Vector3 at = m_ground + new Vector3(Mathf.Cos(sway), 0f, Mathf.Sin(sway)) * pole;
                // Ground points take FloorAt's height at their distance over the spoke unit, plus
                // 1.8 m, plus up to 0.72 m from the point's lift.
                at.y = FloorAt(sway, pole / spokeUnit) + ArcGroundLift + 60f * (arc.Lift[i] - 1.015f);
                m_arcAt[i] = at;
            }
        }
        arc.Line.SetPositions(m_arcAt);

        // The fade rises over the first 0.03 s and falls over the last 40% of the life. For a 0.2
        // s arc at age 0.16 it is 0.5, giving width 0.675 of Width and alpha 0.5.
        float fade = Mathf.Clamp01(age / 0.03f) * (1f - Mathf.Clamp01((age / Mathf.Max(0.01f, arc.Life) - 0.6f) / 0.4f));
        arc.Line.widthMultiplier = Mathf.Max(0.02f, arc.Width * (0.35f + 0.65f * fade));
        Color c = new Color(1f, 1f, 1f, fade);
        arc.Line.startColor = c;
        arc.Line.endColor = c;
        if (!arc.Line.enabled) arc.Line.enabled = true;
    }

    /// <summary>Rings climbing the dome, one after another.</summary>
    private void Ripples(float since, float dome, float amount)
    {
        if (m_ripples == null) return;
        float amplitude = Mathf.Clamp01(amount);
        for (int i = 0; i < m_ripples.Length; i++)
        {
            LineRenderer wave = m_ripples[i];
            // Each wave has its own start time. It hides when RippleAngle gives NaN, when its
            // alpha is 0.003 or less, or when the dome is under 1 m.
            float started = since - (float)BeamRules.RippleAt(i);
            double way = BeamRules.RippleAngle(started);
            float alpha = (float)BeamRules.RippleAlpha(started) * amplitude;
            if (double.IsNaN(way) || !(alpha > 0.003f) || dome < 1f) { Off(wave); continue; }

            bool outer = i == m_ripples.Length - 1;
            float radial = dome * 1.01f;     // hugging the skin
            // The angle is measured from the top: the ring's radius is the sine and its height the
            // cosine on a sphere 1% over the skin. For a 100 m dome at 60 degrees that is 87.5 m
            // round and 50.5 m up.
            double angle = way * Math.PI / 180d;
            float ringRadius = radial * (float)Math.Sin(angle);
            float height = radial * (float)Math.Cos(angle);

            for (int p = 0; p < RipplePoints; p++)
            {
                float slice = p * (Mathf.PI * 2f / RipplePoints);
                m_rippleAt[p] = new Vector3(
                    m_ground.x + Mathf.Cos(slice) * ringRadius,
                    m_ground.y + height,
                    m_ground.z + Mathf.Sin(slice) * ringRadius);
            }
            wave.SetPositions(m_rippleAt);
            // The last wave is 5.5% of the dome's radius wide and the others 3.5%, thinning to 60%
            // as alpha falls, never under 0.05 m.
            wave.widthMultiplier = Mathf.Max(0.05f, dome * (float)(outer ? 0.055 : 0.035) * (0.6f + 0.4f * alpha));
            Color c = new Color(1f, 1f, 1f, alpha);
            wave.startColor = c;
            wave.endColor = c;
            if (!wave.enabled) wave.enabled = true;
            // Each wave's bit is set the first time it shows, so the count for End's log takes
            // every wave once.
            if ((m_ripplesSeen & (1 << i)) == 0) { m_ripplesSeen |= 1 << i; m_ripplesShown++; }
        }
    }

    // ---------------- the sparks off the dome ----------------

    private ParticleSystem MakeSparks()
    {
        // Built the same way as Held, but as many short-lived stretched particles rather than one
        // held one.
        GameObject model = BeamFx.s_sparks;
        if (model == null) { BeamFx.Missing("sparks off the dome (lightningAOE/Sparcs)"); return null; }

        GameObject holder = new GameObject("WMD_BeamSparks");
        holder.SetActive(false);
        holder.transform.SetParent(transform, false);

        GameObject copy = FxLocal.SpawnLocal(model, m_ground, Quaternion.identity, holder.transform);
        if (copy == null) { Destroy(holder); return null; }
        copy.SetActive(true);

        for (int i = copy.transform.childCount - 1; i >= 0; i--)
            DestroyImmediate(copy.transform.GetChild(i).gameObject);

        FxLocal.Strip(copy, FxLocal.Keep.Nothing);
        ParticleSystem particles = copy.GetComponent<ParticleSystem>();
        ParticleSystemRenderer renderer = copy.GetComponent<ParticleSystemRenderer>();
        if (particles == null || renderer == null || renderer.sharedMaterial == null || FxLocal.ScriptsLeft(copy, FxLocal.Keep.Nothing) > 0)
        {
            Destroy(holder);
            BeamFx.Missing("sparks off the dome as a particle system");
            return null;
        }
        copy.transform.localScale = Vector3.one;
        copy.transform.SetPositionAndRotation(m_ground, Quaternion.identity);

        Material mat = new Material(renderer.sharedMaterial);
        mat.name = "WMD_BeamSparks";
        m_owned.Add(mat);
        mat.renderQueue = SparkQueue;
        if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", BeamFx.SparkColour);
        renderer.sharedMaterial = mat;

        // Sparks are stretched along their velocity; cameraVelocityScale 0 keeps the camera's own
        // motion out of the stretch.
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.velocityScale = SparkStretch;
        renderer.lengthScale = SparkLength;
        renderer.cameraVelocityScale = 0f;
        renderer.maxParticleSize = 0.25f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = particles.main;
        main.loop = false;
        main.playOnAwake = false;
        main.startDelay = 0f;
        main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Local;
        main.startLifetime = 1f;
        main.duration = 1000f;
        main.startSpeed = 0f;
        main.startSize = 1f;
        main.startColor = Color.white;
        main.gravityModifier = SparkGravity;
        // While 1400 sparks are alive, further emits are dropped by the particle system.
        main.maxParticles = 1400;

        // Every other module is switched off, so only EmitSparks' values, gravity and the two
        // over-life curves act on the sparks.
        ParticleSystem.EmissionModule emission = particles.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = false;
        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = false;
        ParticleSystem.LimitVelocityOverLifetimeModule limit = particles.limitVelocityOverLifetime;
        limit.enabled = false;
        ParticleSystem.InheritVelocityModule inherit = particles.inheritVelocity;
        inherit.enabled = false;
        ParticleSystem.ForceOverLifetimeModule force = particles.forceOverLifetime;
        force.enabled = false;
        ParticleSystem.ColorBySpeedModule colorBySpeed = particles.colorBySpeed;
        colorBySpeed.enabled = false;
        ParticleSystem.SizeBySpeedModule sizeBySpeed = particles.sizeBySpeed;
        sizeBySpeed.enabled = false;
        ParticleSystem.RotationOverLifetimeModule rotation = particles.rotationOverLifetime;
        rotation.enabled = false;
        ParticleSystem.RotationBySpeedModule rotationBySpeed = particles.rotationBySpeed;
        rotationBySpeed.enabled = false;
        ParticleSystem.ExternalForcesModule forces = particles.externalForces;
        forces.enabled = false;
        ParticleSystem.NoiseModule noise = particles.noise;
        noise.enabled = false;
        ParticleSystem.CollisionModule collision = particles.collision;
        collision.enabled = false;
        ParticleSystem.TriggerModule trigger = particles.trigger;
        trigger.enabled = false;
        ParticleSystem.SubEmittersModule subEmitters = particles.subEmitters;
        subEmitters.enabled = false;
        ParticleSystem.LightsModule lights = particles.lights;
        lights.enabled = false;
        ParticleSystem.TrailModule trails = particles.trails;
        trails.enabled = false;

        // Fade in quickly, hold, fade out; shrink to a third over the lifetime.
        Gradient flash = new Gradient();
        flash.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
        ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(flash);

        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        size.enabled = true;
        size.separateAxes = false;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

        FxLocal.Activate(holder);
        particles.Play(false);
        return particles;
    }

    private void Sparks(float since, float dome, float amount)
    {
        if (m_sparks == null || dome < 1f) return;

        // The opening burst is tried once, 0.25 s after the strike, and fires only if that frame
        // comes before 1.25 s; the flag is set either way.
        if (!m_firstSparks && since >= FirstSparksAfter)
        {
            m_firstSparks = true;
            if (since < 1.25f) SparkBurst(dome, 1f);
        }

        // The rate from BeamRules.SparkRate piles up as a fractional count.
        m_sparkDue += (float)BeamRules.SparkRate(since, amount) * Mathf.Max(0f, Time.deltaTime);
        int count = Mathf.Min(SparksAFrame, Mathf.FloorToInt(m_sparkDue));
        if (count <= 0) return;
        // The leftover is capped at 1, so a long frame builds no backlog. At 300 sparks a second,
        // a 0.016 s frame emits 4 and carries 0.8, while a 0.5 s frame emits 60 and carries 1.
        m_sparkDue = Mathf.Min(m_sparkDue - count, 1f);
        EmitSparks(count, dome, 1f);
    }

    /// <summary>A burst of sparks out off the dome, `size` times the usual.</summary>
    private void SparkBurst(float dome, float size)
    {
        // The count is 90 times size times effects, rounded and held to 0 to 600: size 1 at
        // effects 2 gives 180, launched 1.35 times the usual speed. A fault drops the sparks for
        // the rest of the picture.
        float effects = Effects();
        if (m_sparks == null || m_overBroken || dome < 1f || !(effects > 0f)) return;
        try
        {
            EmitSparks(Mathf.Clamp(Mathf.RoundToInt(90f * size * effects), 0, 600), dome, SparkBurstSpeed);
        }
        catch (Exception e)
        {
            m_sparks = null;
            BeamFx.Failed("burst of sparks", e);
        }
    }

    private void EmitSparks(int count, float dome, float speed)
    {
        // Each spark starts on the skin, in a direction from BeamRules.DomePoint with a polar
        // share from SparkPolar and a random bearing. It flies out at 0.14 to 0.42 dome radii a
        // second times speed, plus an upward kick of up to 0.22 dome radii a second, and its 0.5
        // to 1.4 s life overrides the main module's 1 s.
        ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams();
        for (int i = 0; i < count; i++)
        {
            BeamVec dir = BeamRules.DomePoint(BeamRules.SparkPolar(m_random.NextDouble(), m_random.NextDouble()), m_random.NextDouble() * Math.PI * 2d);
            Vector3 outward = new Vector3((float)dir.X, (float)dir.Y, (float)dir.Z);
            float s = Mathf.Lerp(0.14f, 0.42f, Throw()) * dome * speed;

            emit.position = m_ground + outward * dome;
            emit.velocity = outward * s + Vector3.up * (0.22f * Throw() * dome);
            emit.startSize = Mathf.Lerp(0.007f, 0.017f, Throw()) * m_radius;                // 0.7%..1.7% of the dome's radius
            emit.startLifetime = Mathf.Lerp(0.5f, 1.4f, Throw());
            emit.startColor = new Color32(255, 255, 255, 255);

            m_sparks.Emit(emit, 1);
        }
        m_sparksShown += count;
    }

    // ---------------- the pulses ----------------

    private void Pulses(float since)
    {
        // A loop, so several pulses due in one long frame are all taken. m_pulses advances past
        // late ones too, which is why the shown count can be lower.
        while (m_pulses < BeamRules.PulseCount && since >= (float)BeamRules.PulseAt(m_pulses))
        {
            int which = m_pulses++;
            // A pulse more than a second late is skipped.
            if (since - (float)BeamRules.PulseAt(which) > 1f) continue;
            // The last pulse is the finale; a failed pulse is logged and the rest still run.
            try { Pulse(which, which == BeamRules.PulseCount - 1, since); m_pulsesShown++; }
            catch (Exception e) { BeamFx.Failed("pulse", e); }
        }
    }

    /// <summary>One of the bursts after the strike: a burst at the ground, a shake, thunder,
    /// sparks off the dome, the ground ring afresh and a few rocks; the finale's with a flash.</summary>
    private void Pulse(int index, bool finale, float since)
    {
        // The burst grows with BeamRules.PulseSize times the dome scale, never under NovaSize. Its
        // pitch drops by 0.03 a pulse from 0.57, while the finale's is 0.5.
        float dome = DomeNow(since);
        Burst(NovaSize * Mathf.Max(1f, (float)BeamRules.PulseSize(index) * m_domeScale), finale ? 0.5f : 0.6f - 0.03f * (index + 1));

        // The shake grows with each pulse, 1.1 for the first and 1.5 for the third, while the
        // finale shakes at 2.4 and adds a flash at half the FlashStrength setting.
        FxLocal.Shake(m_ground, JoltReach * m_radius, finale ? FinaleJolt : PulseJolt + PulseJoltMore * index);
        if (finale)
        {
            float flash = Settings.FlashStrength != null ? Settings.FlashStrength.Value : 1f;
            ImpactFlash.Show(m_ground, m_radius, FinaleFlash * flash, global::Settings.ReduceFlashingLights);
        }

        // The thunder's pitch is 0.56 times (1 - 0.05 (index + 1)), so 0.532 for the first pulse,
        // and 0.459 at the finale, which is also louder.
        if (AudioMan.instance != null)
            Sound(BeamFx.s_thunder, "the thunder", m_ground + Vector3.up * 20f,
                ThunderPitch * (finale ? 0.82f : 1f - 0.05f * (index + 1)),
                finale ? 1.6f : 1.15f, ThunderFullWithin, ThunderCarries, 9f, null);

        SparkBurst(dome, (float)BeamRules.PulseSize(index));

        // The pulse ring restarts now from the dome's present radius.
        m_pulseRingAt = since;
        m_pulseRingFrom = dome;

        // Three rock bursts 120 degrees apart, starting at index times 0.9 rad plus up to 0.5, at
        // 97% of the dome's radius. Their size is 6 times (1 + 0.2 (index + 1)), so 7.2 for the
        // first pulse.
        float angle = index * 0.9f + (float)m_random.NextDouble() * 0.5f;
        for (int i = 0; i < PulseRocks; i++)
        {
            RockBurst(angle + i * (Mathf.PI * 2f / PulseRocks), 0.97f * dome, RockSize * (1f + PulseJoltMore * (index + 1)));
        }
    }

    /// <summary>The ground ring afresh with each pulse: out from the pulse's dome, faded in
    /// quickly and out over its life.</summary>
    private void PulseRing(float since)
    {
        if (m_pulseRing == null) return;
        float age = since - m_pulseRingAt;
        // Outside its 1.3 s window the ring is hidden once, not every frame.
        if (age < 0f || age > PulseRingSeconds)
        {
            if (m_pulseRingShown) { m_pulseRingShown = false; Hold(m_pulseRing, m_ground, 0.01f, 0f, 0f); }
            return;
        }
        // The ring grows at 90 m a second times m_scale from the pulse's dome and fades in over
        // 0.08 s, then out linearly. With a radius of 200 and a dome of 180, after 1 s it is 270 m
        // with alpha about 0.17, held 2 m up.
        float radius = m_pulseRingFrom + PulseRingSpeed * m_scale * age;
        float alpha = RingAlpha * Mathf.Clamp01(age / 0.08f) * (1f - age / PulseRingSeconds);
        m_pulseRingShown = Hold(m_pulseRing, m_ground + Vector3.up * 2f, 2f * radius, alpha, 0f);
    }

    /// <summary>The camera's rumble while the beam shines, stronger near the dome and as it
    /// grows.</summary>
    private void Rumble(float t, float since)
    {
        // Only while the beam shines, and not on a paused frame.
        if (!BeamRules.Shining(t) || Time.deltaTime <= 0f) return;
        float rumble = Settings.CameraShake != null ? Settings.CameraShake.Value : 1f;
        Vector3 camera;
        Vector3 forward;
        if (!(rumble > 0.001f) || !FxLocal.TryGetView(out camera, out forward)) return;

        // near is 1 within one radius of the ground point and falls to 0 five radii out: with a
        // 200 m radius, a camera 600 m away gives 0.5.
        float near = Mathf.Clamp01(1f - (Vector3.Distance(camera, m_ground) - m_radius) / (RumbleReach * m_radius));
        // BeamRules.DomeRadius with radius 1 gives the dome's growth share; 0.45 maps to 0 and
        // full size to 1.
        float span = Mathf.InverseLerp(0.45f, 1f, (float)BeamRules.DomeRadius(since, 1d));
        // At full growth, near 0.5 and the setting at 1, wanted is 0.78 times 0.5, or 0.39; the
        // setting counts by its cube root. Shaking is asked only above 0.05, and never above 0.8.
        float wanted = Mathf.Lerp(RumbleFrom, RumbleTo, span) * near * Mathf.Pow(rumble, 1f / 3f);
        if (wanted > 0.05f) FxLocal.ShakeTo(Mathf.Min(wanted, RumbleCarrier), RumbleCarrier, true);
    }

    private void Ring(float since)
    {
        if (m_ring == null) return;
        float speed = Settings.ShockSpeed != null ? Settings.ShockSpeed.Value : 30f;
        // ShockFront.Radius gives the front's radius from the seconds, the blast radius and the
        // speed. The alpha fades in over 0.2 s and falls to nothing as the front reaches 1.7
        // radii, 340 m for 200 m.
        float radius = ShockFront.Radius(since, m_radius, speed);
        float alpha = RingAlpha * Mathf.Clamp01(1f - radius / (1.7f * m_radius)) * Mathf.Clamp01(since / 0.2f);
        Hold(m_ring, m_ground + Vector3.up * RingLift, 2f * radius, alpha, 0f);
    }

    /// <summary>A burst at the strike (fx_goblinking_nova without its poffs and plane), scaled
    /// to the blast and pitched.</summary>
    private void Burst(float size, float pitch)
    {
        GameObject model = BeamFx.s_nova;
        if (model == null) { BeamFx.Missing("burst at the strike (fx_goblinking_nova)"); return; }

        GameObject holder;
        // Cloned keeping sound and lights, with the named children removed, and removed after 12
        // s.
        GameObject burst = Clone(model, m_ground, Quaternion.identity, FxLocal.Keep.Sound | FxLocal.Keep.Lights, 12f, out holder,
            "up_poff", "up_poff (1)", "shockwave_plane");
        if (burst == null) return;

        ParticleScale.ApplyAll(burst, size * m_scale, 1.4f);

        // The burst's sound is full within 0.6 radii and carries to 2500 m, pitched from the given
        // pitch to 10% above it.
        foreach (AudioSource src in burst.GetComponentsInChildren<AudioSource>(true))
        {
            FxLocal.SetRolloff(src, 0.6f * m_radius, 2500f);
            src.dopplerLevel = 0f;
        }
        foreach (ZSFX sfx in burst.GetComponentsInChildren<ZSFX>(true))
        {
            sfx.m_minPitch = pitch;
            sfx.m_maxPitch = pitch * 1.1f;
            sfx.m_maxConcurrentSources = 0;
        }

        FxLocal.Activate(holder);
    }

    private void Bolts(float t, float since)
    {
        // Bolts come only while the beam shines, once m_nextBolt is reached, and only with the
        // lightning prefab loaded.
        if (BeamFx.s_aoe == null || !BeamRules.Shining(t) || since < m_nextBolt) return;

        // The next bolt comes 0.266 to 0.494 s later.
        m_nextBolt = since + BoltEvery * (0.7f + 0.6f * (float)m_random.NextDouble());

        // Somewhere over the ground round the dome.
        float dome = Mathf.Max(10f, DomeNow(since));
        // A random bearing 0.2 to 1.05 dome radii out, the dome taken as at least 10 m, set on the
        // ground by GroundAt.
        float angle = (float)(m_random.NextDouble() * Math.PI * 2d);
        float reach = dome * (0.2f + 0.85f * (float)m_random.NextDouble());
        Vector3 spot = m_ground + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
        spot.y = GroundAt(spot, m_ground.y);

        // Every other bolt keeps its sound.
        bool thunders = m_bolts % 2 == 0 && AudioMan.instance != null;

        GameObject holder;
        // With the count starting at 0, the first, third and so on keep their sound, and none do
        // without an audio manager. The clone gets a random yaw, loses the named children and
        // lives 9 s.
        GameObject stroke = Clone(BeamFx.s_aoe, spot, Quaternion.Euler(0f, (float)(m_random.NextDouble() * 360d), 0f),
            thunders ? FxLocal.Keep.Sound | FxLocal.Keep.Lights : FxLocal.Keep.Lights, 9f, out holder,
            "shockwave_plane", "shockwave", "glow", "poff_ring", "vfx_RockHit (1)", "lightning");
        if (stroke == null) return;

        // Scaled to 5 times m_scale; its sound is full within half a radius, carries to 1800 m,
        // pitched 0.7 to 0.85 at volume 0.55 to 0.65.
        ParticleScale.ApplyAll(stroke, BoltSize * m_scale, 1f);

        foreach (AudioSource src in stroke.GetComponentsInChildren<AudioSource>(true))
        {
            FxLocal.SetRolloff(src, 0.5f * m_radius, 1800f);
            src.dopplerLevel = 0f;
        }
        foreach (ZSFX sfx in stroke.GetComponentsInChildren<ZSFX>(true))
        {
            sfx.m_minPitch = 0.7f;
            sfx.m_maxPitch = 0.85f;
            sfx.m_minVol = 0.55f;
            sfx.m_maxVol = 0.65f;
            sfx.m_maxConcurrentSources = 0;
        }

        FxLocal.Activate(holder);
        // Only bolts actually made are counted, so a failed clone doesn't shift which bolts
        // thunder.
        m_bolts++;
    }

    private void Rocks(float since)
    {
        if (BeamFx.s_rocks == null || m_rocks >= RockTimes.Length || since < RockTimes[m_rocks]) return;

        // Each burst turns 2.39996 rad (about 137.5 degrees) past the last, plus up to 0.6 rad at
        // random, and lands at 95% of the dome's radius.
        float angle = m_rocks * 2.39996f + (float)m_random.NextDouble() * 0.6f;

        ++m_rocks;
        RockBurst(angle, 0.95f * DomeNow(since), RockSize);
    }

    /// <summary>One clump of shards thrown up off a point on the ground round the strike.</summary>
    private void RockBurst(float angle, float off, float size)
    {
        if (BeamFx.s_rocks == null) return;
        Vector3 where = m_ground + new Vector3(Mathf.Cos(angle) * off, 0f, Mathf.Sin(angle) * off);
        where.y = GroundAt(where, m_ground.y) + 2f;      // up off the ground a touch
        // Outward along the bearing and 0.9 up, about 42 degrees above level, which the shards'
        // LookRotation faces.
        Vector3 up = new Vector3(Mathf.Cos(angle), 0.9f, Mathf.Sin(angle));  // outward and upward

        GameObject holder;
        // Nothing kept by the strip, and the clone lives 8 s.
        GameObject bunch = Clone(BeamFx.s_rocks, where, Quaternion.LookRotation(up.normalized), FxLocal.Keep.Nothing, 8f, out holder);
        if (bunch == null) return;
        ParticleScale.ApplyAll(bunch, size * m_scale, 1f);
        FxLocal.Activate(holder);
        m_rockBursts++;
    }

    /// <summary>One effect cloned under an inactive holder, minus the named children; the holder
    /// is destroyed after `life`.</summary>
    private GameObject Clone(GameObject prefab, Vector3 at, Quaternion turn, FxLocal.Keep keep, float life, out GameObject holder, params string[] without)
    {
        // A failed spawn or a clone with scripts left after stripping destroys the holder, sets it
        // to null and returns null.
        holder = new GameObject("WMD_BeamPart");
        holder.SetActive(false);                 // inactive until stripped
        holder.transform.SetParent(transform, false);
        holder.transform.SetPositionAndRotation(at, turn);

        GameObject burst = FxLocal.SpawnLocal(prefab, at, turn, holder.transform);
        if (burst == null) { Destroy(holder); holder = null; return null; }

        // For each name only the first matching descendant is removed, and the root itself is
        // never matched.
        foreach (string name in without)
            foreach (Transform child in burst.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child != burst.transform && child.name == name) { DestroyImmediate(child.gameObject); break; }
            }

        FxLocal.Strip(burst, keep);
        if (FxLocal.ScriptsLeft(burst, keep) > 0) { Destroy(holder); holder = null; return null; }

        // The holder dies after its life, never under 1 s; the caller activates it once it has
        // scaled the clone.
        Destroy(holder, Mathf.Max(1f, life));
        return burst;
    }

    private void Glare(float t, float since)
    {
        // After the beam, the light stays 8% of the radius over the ground and follows the dome's
        // fade and pulse glow, 9 at full alpha with no glow. Once at 0.01 or less it is switched
        // off.
        if (m_light == null || BeamRules.Shining(t)) return;   // Lines() drives it while the beam shines
        m_light.transform.position = m_ground + Vector3.up * (0.08f * m_radius);
        m_light.intensity = LightIntensity * (float)BeamRules.DomeAlpha(since) * (1f + PulseLight * (float)BeamRules.PulseGlow(since));
        if (!(m_light.intensity > 0.01f) && m_light.enabled) m_light.enabled = false;
    }

    // ---------------- smoke over the ground ----------------

    private void MakeSmoke()
    {
        // The smoke is spawned straight under this object without an inactive holder, stripped of
        // children and scripts, and dropped unless it is a particle system with a material.
        GameObject model = FlameSource.ClearSmoke();
        if (model == null) { BeamFx.Missing("smoke without fog (the ghost's)"); return; }

        GameObject holder = FxLocal.SpawnLocal(model, m_ground, Quaternion.identity, transform);
        if (holder == null) return;
        holder.name = "WMD_BeamSmoke";
        holder.transform.localScale = Vector3.one;

        for (int i = holder.transform.childCount - 1; i >= 0; i--) DestroyImmediate(holder.transform.GetChild(i).gameObject);
        FxLocal.Strip(holder, FxLocal.Keep.Nothing);

        ParticleSystem particles = holder.GetComponent<ParticleSystem>();
        ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
        if (particles == null || renderer == null || renderer.sharedMaterial == null) { Destroy(holder); return; }

        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // 110 puffs with 42 s lives and no motion of their own; Smoke places every one each frame.
        ParticleSystem.MainModule main = particles.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.startLifetime = 42f;
        main.duration = 42f;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        main.maxParticles = SmokePuffs;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = false;
        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = particles.sizeOverLifetime;
        sizeOverLifetime.enabled = false;
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particles.colorOverLifetime;
        colorOverLifetime.enabled = false;
        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = false;
        ParticleSystem.NoiseModule noise = particles.noise;
        noise.enabled = false;

        // Each puff keeps one random frame of the sheet.
        ParticleSystem.TextureSheetAnimationModule sheet = particles.textureSheetAnimation;
        // A sheet animation is frozen. Each puff gets a random start frame from all the frames,
        // with frames - 0.001 keeping it inside the last, and never advances; a 4 by 4 grid gives
        // 16 frames.
        if (sheet.enabled)
        {
            int frames = sheet.mode == ParticleSystemAnimationMode.Grid
                ? Math.Max(1, sheet.numTilesX * sheet.numTilesY) : Math.Max(1, sheet.spriteCount);
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
            sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, Math.Max(0f, frames - 0.001f));
            sheet.cycleCount = 1;
        }

        // Both custom-data streams are given fixed colours, white and a pale grey at 0.9 alpha,
        // the same for every puff.
        ParticleSystem.CustomDataModule customData = particles.customData;
        customData.enabled = true;
        customData.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Color);
        customData.SetMode(ParticleSystemCustomData.Custom2, ParticleSystemCustomDataMode.Color);
        customData.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(Color.white));
        customData.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(new Color(0.84f, 0.84f, 0.86f, 0.9f)));

        m_smokeMaterial = new Material(renderer.sharedMaterial);
        m_smokeMaterial.name = "WMD_BeamSmoke";
        m_owned.Add(m_smokeMaterial);

        // Each property is set only if the shader has it; the camera fade factor is 1/45.
        if (m_smokeMaterial.HasProperty("_FejdFog")) m_smokeMaterial.SetFloat("_FejdFog", 0f);
        if (m_smokeMaterial.HasProperty("_SkyMask")) m_smokeMaterial.SetFloat("_SkyMask", 0f);
        if (m_smokeMaterial.HasProperty("_CameraFadeFactor")) m_smokeMaterial.SetFloat("_CameraFadeFactor", 1f / SmokeNearFade);

        renderer.sharedMaterial = m_smokeMaterial;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        // Puffs are sorted by distance and may fill up to 0.9 of the screen.
        renderer.maxParticleSize = 0.9f;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        m_theta = new float[SmokePuffs];
        m_depth = new float[SmokePuffs];
        m_size = new float[SmokePuffs];
        m_height = new float[SmokePuffs];
        m_spin = new float[SmokePuffs];
        m_alpha = new float[SmokePuffs];
        for (int i = 0; i < SmokePuffs; i++)
        {
            // Puff i sits in its own 1/110 slice of the circle, shifted up to 0.8 of a slice. Its
            // depth is 0.55 to 1.05 of the smoke's radius, its size 14% to 26% and its height 1.5%
            // to 10.5% of the blast radius, with alpha 0.7 to 1.
            m_theta[i] = (i + 0.8f * (float)m_random.NextDouble()) / SmokePuffs * Mathf.PI * 2f;
            m_depth[i] = 0.55f + 0.5f * (float)m_random.NextDouble();   // how much of the smoke's radius it's on
            m_size[i] = Mathf.Lerp(SmokeSizeLow, SmokeSizeHigh, (float)m_random.NextDouble());
            m_height[i] = 0.015f + 0.09f * (float)m_random.NextDouble();
            m_spin[i] = (float)(m_random.NextDouble() * 360d);
            m_alpha[i] = 0.7f + 0.3f * (float)m_random.NextDouble();
        }

        // The ground along each spoke, sampled once.
        m_groundHeights = new float[GroundWays, GroundShares.Length];
        // Spokes are 22.5 degrees apart. Each height is GroundAt's, floored at 30 m, the same
        // floor FloorAt uses at the centre.
        float spokeUnit = SparkBurstSpeed * m_radius;
        for (int way = 0; way < GroundWays; way++)
        {
            float about = way * Mathf.PI * 2f / GroundWays;
            for (int share = 0; share < GroundShares.Length; share++)
            {
                Vector3 spot = m_ground + new Vector3(Mathf.Cos(about), 0f, Mathf.Sin(about)) * (GroundShares[share] * spokeUnit);
                m_groundHeights[way, share] = Mathf.Max(GroundAt(spot, m_ground.y), 30f);
            }
        }

        m_puffs = new ParticleSystem.Particle[SmokePuffs];
        holder.SetActive(true);
        particles.Play(false);
        particles.Emit(SmokePuffs);
        // Set last, so Smoke does nothing unless every step above succeeded.
        m_smoke = particles;
    }

    private void Smoke(float since)
    {
        if (m_smoke == null) return;
        // The scene's light, read once a second.
        if (since - m_lightAt > 1f) { m_lightAt = since; m_lightShare = PlumeTrail.SceneLight(); }
        // A count of 0 leaves the smoke as it is.
        int count = m_smoke.GetParticles(m_puffs);
        if (count <= 0) return;

        // The smoke's radius comes from BeamRules.SmokeRadius. Puffs fade in over 0.5 s and out
        // from 19.2 s to 32 s after the strike, and rise by 0.4% of the radius a second up to 12%,
        // reached at 30 s.
        float radius = (float)BeamRules.SmokeRadius(since, m_radius);
        float spokeUnit = SparkBurstSpeed * m_radius;
        float last = 32f;
        float inSeconds = Mathf.Clamp01(since / 0.5f);
        float fadeOut = 1f - Mathf.Clamp01((since - 0.6f * last) / (0.4f * last));
        float alpha = (float)BeamRules.DomeAlpha(since);
        float rise = Mathf.Min(0.12f, since * 0.004f) * m_radius;

        for (int i = 0; i < count && i < m_theta.Length; i++)
        {
            // Each puff sits at its depth share of the radius along its angle, on the sampled
            // floor, plus its height share and the rise times its depth.
            float localRadius = radius * m_depth[i];
            Vector3 outward = new Vector3(Mathf.Cos(m_theta[i]), 0f, Mathf.Sin(m_theta[i]));
            float floor = FloorAt(m_theta[i], localRadius / Mathf.Max(1f, spokeUnit));
            Vector3 at = new Vector3(m_ground.x, 0f, m_ground.z) + outward * localRadius;
            at.y = floor + m_height[i] * m_radius + rise * m_depth[i];

            ParticleSystem.Particle p = m_puffs[i];
            p.position = at;
            // Size grows from 0.7 to 1.2 times the puff's share over the first 6 s.
            p.startSize = m_size[i] * m_radius * (0.7f + 0.5f * Mathf.Clamp01(since / 6f));
            // The tint moves from SmokeColour, dimmed by the scene light, towards SmokeLit by 0.55
            // times the dome's alpha times (1 - depth / 2); a puff at depth 1 under a full dome
            // takes 27.5% of the lit colour.
            Color tint = Color.Lerp(SmokeColour * m_lightShare, SmokeLit, 0.55f * alpha * (1f - m_depth[i] * 0.5f));
            tint.a = Mathf.Clamp01(SmokeAlpha * m_alpha[i] * inSeconds * fadeOut);
            p.startColor = tint;
            // Spin runs at 4 times (depth - 0.8) degrees a second, so puffs inside 0.8 turn one
            // way and those outside it the other.
            p.rotation = m_spin[i] + since * 4f * (m_depth[i] - 0.8f);
            p.velocity = Vector3.zero;
            // The remaining life is kept at 37 - since seconds or more, so no puff dies before the
            // fade-out ends at 32 s.
            p.remainingLifetime = Mathf.Max(p.remainingLifetime, last + 5f - since);
            m_puffs[i] = p;
        }
        m_smoke.SetParticles(m_puffs, count);
    }

    /// <summary>The sampled ground at bearing `theta`, `share` of the way out along the spokes,
    /// blended between neighbouring samples.</summary>
    private float FloorAt(float theta, float share)
    {
        // Without samples this is the ground point's height. The bearing becomes a place between
        // two spokes (pi/16 gives 0.5, spokes 0 and 1 equally), and the share picks the two
        // distances round it: 0.6 uses 0.5 and 0.75 with seg 0.4, and beyond 1.3 the last sample
        // holds. Below 0.25 the value blends in from the centre's height, floored at 30 m.
        if (m_groundHeights == null) return m_ground.y;
        float about = Mathf.Repeat(theta / (Mathf.PI * 2f) * GroundWays, GroundWays);
        int lo = Mathf.FloorToInt(about) % GroundWays;
        int hi = (lo + 1) % GroundWays;
        float along = about - Mathf.Floor(about);
        float seg = 0f;
        int shareLo = 0;
        for (int i = 0; i < GroundShares.Length - 1; i++) if (share >= GroundShares[i]) shareLo = i;
        int shareHi = Math.Min(shareLo + 1, GroundShares.Length - 1);
        seg = shareHi > shareLo ? Mathf.Clamp01((share - GroundShares[shareLo]) / (GroundShares[shareHi] - GroundShares[shareLo])) : 0f;
        float a = Mathf.Lerp(m_groundHeights[lo, shareLo], m_groundHeights[lo, shareHi], seg);
        float b = Mathf.Lerp(m_groundHeights[hi, shareLo], m_groundHeights[hi, shareHi], seg);
        float value = Mathf.Lerp(a, b, along);
        if (share < GroundShares[0]) return Mathf.Lerp(Mathf.Max(m_ground.y, 30f), value, Mathf.Clamp01(share / GroundShares[0]));
        return value;
    }

    /// <summary>The ground's height under a point: ZoneSystem's first, the world generator's
    /// where that has none, otherwise `fallback`.</summary>
    internal static float GroundAt(Vector3 at, float fallback)
    {
        // ZoneSystem's GetGroundHeight counts only when it answers true with a finite height, and
        // the world generator's only when finite; otherwise, or on any exception, the fallback is
        // returned.
        try
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float height) && FxLocal.IsFinite(height))
                return height;

            WorldGenerator worldGen = WorldGenerator.instance;
            if (worldGen != null)
            {
                float fromNoise = worldGen.GetHeight(at.x, at.z);
                if (FxLocal.IsFinite(fromNoise)) return fromNoise;
            }
        }
        catch (Exception) { }
        return fallback;
    }
}
