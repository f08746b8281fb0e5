using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
  /// <summary>
  /// The rocket on its way, shown on every client that draws graphics, where its
  /// <see cref="FlightPath"/> or <see cref="OrbitDrop"/> says it is. It joins the launch clock,
  /// so a client that receives the order late sees the rocket already in the air.
  /// </summary>
  public sealed class RocketFlight : MonoBehaviour
  {
    private const float RiseSeconds = 0.9f;
    private const double BreakGroundWindow = 1.0;

    // Ground break: the game's large rock-destruction dust and sound, spawned at the pad.
    private const string RiseEffect = "vfx_RockDestroyed_large";
    private const string RiseSound = "sfx_rock_destroyed";
    private const float RiseEffectFits = 6.0f;
    private const float RiseSoundFullWithin = 15.0f;
    private const float RiseSoundCarries = 90.0f;
    private const float RiseEffectLife = 8.0f;

    private const float ShudderPerLength = 0.0025f;
    private const float ShudderDegrees = 0.4f;
    private const float ShudderFade = 0.4f;
    private const float RollRate = 25.0f;
    private const float RollSpinUp = 1.5f;
    private const float MaxNoseTurnRate = 720.0f;

    // An order that starts more than MaxStartDelay seconds ahead of the clock is ignored.
    internal const double LateImpactGrace = 3.0;
    internal const double MaxStartDelay = 30.0;

    // How long past its impact time a flight may still be around before it is aborted.
    private const double OverdueSeconds = 3.0;

    // The clock: one hard reading, then every frame moves the clock by its own delta, easing
    // towards the newest reading. A reading that disagrees by more than half a second tells of a
    // pause, so the clock takes the reading instead.
    private const double ClockSnapSeconds = 0.5;
    private const double ClockEaseRate = 0.10;

    // A stack rises a quarter longer than a single rocket.
    private const float StackRiseShare = 1.25f;

    // The earliest roar for a rocket dropped from orbit.
    private const float OrbitRoarAt = 0.20f;

    // The trail a troll gun's shot leaves, in seconds.
    private const float GunTrailTimes = 0f;

    // How hard the ground shakes during the rise, on the pad and after lift-off, and how long
    // the shake takes to grow from the pad's strength to the lift-off's.
    private const float RiseSwing = 0.3f;
    private const float PadSwing = 0.4f;
    private const float LiftOffSwing = 0.7f;
    private const float LiftOffSwell = 0.3f;

    // The camera shake the engines give, fading with the distance from the nozzle.
    private const float ShakeReferenceDistance = 14f;
    private const float ShakeRange = 70.0f;
    private const float MaxSwing = 0.8f;
    private const float MinSwing = 0.005f;
    private const float RiseHertz = 6.0f;
    private const float EngineHertz = 11.0f;

    // The reach handed to GameCamera.AddShake, and the largest nudge Steer may give.
    private const float ShakeReach = 1000f;
    private const float MaxShakeNudge = 0.02f;

    private const double TwoPi = 2.0 * Math.PI;
    private const double ShakePeriod = 10.0 * TwoPi;

    private const float Tau = (float)(2.0 * Math.PI);

    private static readonly List<RocketFlight> s_live = new List<RocketFlight>();

    /// <summary>Rockets on their way on this client, its own and any other's.</summary>
    public static int InFlight
    {
      get
      {
        // Flights that are gone leave the count here, and ones long past their impact time
        // are aborted.
        for (int i = s_live.Count - 1; i >= 0; --i)
        {
          // The walk runs backwards, so RemoveAt here and the removal Abort does only shift
          // entries already visited.
          RocketFlight flight = s_live[i];
          // A destroyed Unity object compares equal to null, so a flight destroyed without
          // OnDestroy running still leaves the list.
          if (flight == null || flight.m_over)
          {
            s_live.RemoveAt(i);
            continue;
          }
          if (flight.IsOverdue(out string why))
          {
            flight.Abort(why);
          }
        }
        // The barrels of a stack that came apart fly on as flights of their own.
        return s_live.Count + StackChild.InFlight;
      }
    }
    private LaunchOrder m_order;
    private FlightPath m_path;
    private OrbitDrop m_drop;
    private bool m_orbit;
    private RocketModel m_model;
    private Plume m_plume;
    private Plume[] m_below;
    private bool m_stack;
    private double m_split;
    private TrollCam m_cam;
    private bool m_camOpen;
    private int m_camSlot = -1;
    private float m_range;
    private Vector3 m_heading = Vector3.forward;
    private float m_length;
    private float m_pitch = 90f;
    private float m_riseSeconds;
    private bool m_fromBelow;
    private bool m_visible = true;
    private double m_elapsed;
    private bool m_clockRunning;
    private double m_largestCorrection;
    private int m_clockSnaps;
    private bool m_pitchSet;
    private bool m_arrived;
    private bool m_over;
    private float m_topSpeed;
    private float m_highest = float.MinValue;
    private double m_shakePhase;
    private float m_shakeStep;
    private TrollRide m_ride;

    // The troll's voice, one head per barrel of the stack.
    private TrollMouth[] m_mouths = new TrollMouth[0];
    private Transform[] m_heads = new Transform[0];
    private double m_voiceClock = double.NaN;

    // Starts showing a launch order, timed from the order's start: the same clock the
    // destruction uses.
    public static RocketFlight Begin(LaunchOrder order)
    {
      RocketModel model = null;
      RocketFlight flight = null;
      try
      {
        // The ref parameters let the catch below clean up whatever Open had already built when it
        // threw.
        return Open(order, ref model, ref flight);
      }
      catch (Exception error)
      {
        WeaponsOfMassDestructionPlugin.Log.LogError($"[Flight] could not show the launch: {error}");
        try
        {
          // Abort destroys the flight's game object, model included. A model with no flight yet is
          // destroyed on its own. Any error here is swallowed, so Begin returns null on every
          // failure.
          if (flight != null)
          {
            flight.Abort("it failed while starting");
          }
          else if (model != null)
          {
            Destroy(model.gameObject);
          }
        }
        catch (Exception)
        {
        }
        return null;
      }
    }

    private static RocketFlight Open(LaunchOrder order, ref RocketModel model, ref RocketFlight flight)
    {
      ZNet net = ZNet.instance;
      if (net == null)
      {
        WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] launch ignored: no world is running.");
        return null;
      }
      // A dedicated server or a client without a graphics device draws nothing, so no flight is
      // made and no warning is logged.
      if (net.IsDedicated() || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
      {
        return null;
      }

      // Every number must be finite before anything spawns.
      if (!IsFinite(order.Pad) || !IsFinite(order.Target) || !IsFinite(order.StartTime)
        || !IsFinite(order.PadHold) || !IsFinite(order.FlightTime) || !IsFinite(order.Apex)
        || !IsFinite(order.BlastRadius) || !IsFinite(order.Softness) || !IsFinite(order.CoastFlame))
      {
        WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] launch ignored: the order holds a broken number (pad {order.Pad}, target {order.Target}, start {order.StartTime}, hold {order.PadHold}, flight {order.FlightTime}, apex {order.Apex}, blast {order.BlastRadius}, softness {order.Softness}, coast flame {order.CoastFlame})."));
        return null;
      }

      Vector3 displacement = order.Target - order.Pad;
      // Range and heading are horizontal only. The heights come from the pad and target y.
      displacement.y = 0f;
      float range = displacement.magnitude;
      bool orbit = order.Shot == OrbitShot.Single || order.Shot == OrbitShot.Gun;

      // A shot dropped from orbit with a troll size below one is drawn smaller.
      float barrel = RocketModel.PlannedLength(order.Scale);
      if (orbit && order.TrollSize > 0f && order.TrollSize < 1f && !float.IsInfinity(order.TrollSize))
      {
        // Only sizes between zero and one shrink the shot, never below half a metre. Example: an 8
        // m barrel at size 0.25 becomes 2 m.
        barrel = Mathf.Max(0.5f, barrel * order.TrollSize);
      }

      // A stack is as tall as its barrels together.
      float single = barrel;
      if (order.Stack)
      {
        barrel = TrollStackRules.StackLength(single);
      }
      // Flight path heights are for the rocket's middle, so pad and target are raised by half the
      // assembled length.
      float along = barrel * 0.5f;
      FlightPath path = null;
      OrbitDrop drop = null;
      double now = NetSeconds(net);
      double elapsed = now - order.StartTime;

      FlightSample first;
      if (orbit)
      {
        // The hold is clamped at zero before it is added to the flight time.
        drop = new OrbitDrop(range, order.Pad.y + along, order.Target.y + along, order.Apex,
          Mathf.Max(0f, order.PadHold) + order.FlightTime);
        first = drop.At(elapsed);
      }
      else
      {
        path = new FlightPath(range, order.Pad.y + along, order.Target.y + along,
          order.Apex, order.PadHold, order.FlightTime, order.Softness, order.CoastFlame);
        first = path.At(elapsed);
      }
      if (!IsUsable(first))
      {
        WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] launch ignored: the flight path gives a broken number {elapsed:F2} s in (range {range:F1} m, apex {order.Apex}, hold {order.PadHold}, flight {order.FlightTime})."));
        return null;
      }

      float igniteSeconds = drop != null ? drop.IgnitionTime : path.IgnitionTime;
      float liftOffTime = drop != null ? drop.LiftOffTime : path.LiftOffTime;
      float burnoutTime = drop != null ? drop.BurnoutTime : path.BurnoutTime;
      float apexTime = drop != null ? drop.ApexTime : path.ApexTime;
      float relightTime = drop != null ? drop.RelightTime : path.RelightTime;
      float peakHeight = drop != null ? drop.PeakHeight : path.PeakHeight;
      double impactTime = drop != null ? drop.ImpactTime : path.ImpactTime;

      // An order that arrives after its impact shows nothing.
      if (first.Phase == FlightPhase.Done)
      {
        // Positive: how far past impact the order arrived.
        double late = elapsed - impactTime;
        WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] order arrived {late:F2} s after impact: no rocket to show (target {Vec(order.Target)})."));
        return null;
      }
      // Negative elapsed means the launch lies in the future. More than MaxStartDelay ahead is
      // refused.
      if (elapsed < -MaxStartDelay)
      {
        WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] launch ignored: it starts {-elapsed:F1} s from now (start {order.StartTime:F2}, clock {NetSeconds(net):F2})."));
        return null;
      }

      model = order.Stack ? RocketModel.CreateStack(single) : RocketModel.CreateStyled(barrel);
      flight = model.gameObject.AddComponent<RocketFlight>();
      flight.m_order = order;
      flight.m_path = path;
      flight.m_drop = drop;
      flight.m_orbit = orbit;
      flight.m_model = model;
      flight.m_length = model.Length;
      flight.m_range = range;
      if (range > 0.01f)
      {
        flight.m_heading = displacement / range;
      }
      // The rise always ends by the time the engine lights, since both branches are capped at
      // igniteSeconds.
      float rise = Mathf.Min(BigNuke.Seconds(RiseSeconds, order.Big)
        * (order.Stack ? StackRiseShare : 1f), igniteSeconds);
      flight.m_fromBelow = order.Rise > 0f;

      // A launch from under the water rises over the order's own rise time.
      if (flight.m_fromBelow)
      {
        rise = Mathf.Min(order.Rise, igniteSeconds);
      }
      // A rise under 0.05 s counts as none.
      flight.m_riseSeconds = rise > 0.05f ? rise : 0f;
      // An order marked as a stack whose model has no members flies as one rocket.
      flight.m_stack = order.Stack && model.Members != null;
      flight.m_split = relightTime;
      // The flight joins the list before anything else can throw, so a later failure's Abort or
      // the InFlight count finds it.
      s_live.Add(flight);
      flight.m_elapsed = elapsed;
      flight.Show(first, elapsed);
      if (flight.m_stack)
      {
        flight.m_below = new Plume[3];
        // Slot i - 1 holds barrel i's plume, for barrels 1 to 3.
        int shown = Mathf.Min(3, model.Members.Length - 1);
        for (int i = 1; i <= shown; i++)
        {
          RocketModel member = model.Members[i];
          try
          {
            // FullTrailOverTheTop is set only when AttachStack succeeds. A failed plume leaves its
            // slot null, and DrivePlume skips it.
            flight.m_below[i - 1] = Plume.AttachStack(member.Nozzle, member.Length, StackTrailSeconds());
            flight.m_below[i - 1].FullTrailOverTheTop = true;
          }
          catch (Exception error)
          {
            WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] no plume for troll {i} of the stack: {error.GetType().Name}: {error.Message}");
          }
        }
      }
      else
      {
        try
        {
          flight.m_plume = Plume.Attach(model.Nozzle, model.Length,
            order.Shot == OrbitShot.Gun ? GunTrailTimes : BigNuke.Seconds(1f, order.Big));
        }
        catch (Exception error)
        {
          WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] no plume: {error.GetType().Name}: {error.Message}");
        }
      }
      flight.m_cam = TrollCam.TryBegin(model, order, out flight.m_camSlot);
      flight.FindVoices(model);
      flight.m_ride = TrollRide.Join(flight, model, order);

      WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] rocket on pad {Vec(order.Pad)} -> target {Vec(order.Target)}: range {range:F1} m, apex {order.Apex:F1} m (the middle of the {flight.m_length:F1} m rocket tops out at y={peakHeight:F1}), rises for {flight.m_riseSeconds:F2} s, engine lights at {igniteSeconds:F1} s, lift-off at {liftOffTime:F1} s, engine cut at {burnoutTime:F1} s, top at {apexTime:F1} s, relight at {relightTime:F1} s, impact at {impactTime:F1} s, softness {order.Softness:F2}, coast flame {order.CoastFlame:F2}")
        + (orbit ? Text($"; a troll dropped from the Troll Titan's orbit ({(order.Shot == OrbitShot.Gun ? "troll gun, a quarter size" : "single, from the map")})") : "")
        + (flight.m_stack ? Text($"; a stack of {model.Members.Length} trolls of {single:F1} m, {barrel:F1} m tall: they come apart at {relightTime:F1} s and land {OrbitRoarAt:F1} s apart") : "")
        + (elapsed > 0.25 ? Text($"; joined {elapsed:F2} s in") : (elapsed < -0.05 ? Text($"; appears in {-elapsed:F2} s") : "")));

      // One that is already past its split comes apart right away.
      if (flight.m_stack && elapsed >= flight.m_split)
      {
        flight.Split();
      }
      return flight;
    }

    private void Update()
    {
      if (m_over)
      {
        return;
      }
      try
      {
        Step();
      }
      catch (Exception error)
      {
        WeaponsOfMassDestructionPlugin.Log.LogError($"[Flight] the flight failed and was removed: {error}");
        Abort("an error in its update");
      }
    }

    private void OnDestroy()
    {
      s_live.Remove(this);
      EndRide(false);
      if (!m_over)
      {
        m_over = true;
        WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] rocket removed {m_elapsed:F2} s into its flight, before impact (world closed or object destroyed)."));
      }
    }

    // Reads the launch clock, records any correction it needed, and keeps the model, its plume,
    // the shake, the voice and the cameras in step.
    private void Step()
    {
      ZNet net = ZNet.instance;
      if (net == null)
      {
        Abort("the world was closed");
        return;
      }

      double measured = NetSeconds(net) - m_order.StartTime;
      if (!m_clockRunning)
      {
        m_elapsed = measured;
        m_clockRunning = true;
      }
      else
      {
        // The frame's own delta moves the clock first; a large drift snaps it, a small one is
        // eased out.
        double carried = m_elapsed + Time.deltaTime;
        // Drift is measured against the clock already moved by this frame's delta. Only the
        // remainder is corrected.
        double drift = measured - carried;
        double size = Math.Abs(drift);
        if (size > m_largestCorrection)
        {
          m_largestCorrection = size;
        }
        if (size > ClockSnapSeconds)
        {
          m_elapsed = measured;
          m_clockSnaps++;
        }
        else
        {
          // Easing is capped at a tenth of the frame time. At 60 fps that is about 1.7 ms a frame,
          // so a 100 ms drift takes about a second to work out and the clock never runs more than
          // 10% fast or slow.
          double limit = ClockEaseRate * Time.deltaTime;
          m_elapsed = carried + Math.Max(-limit, Math.Min(limit, drift));
        }
      }
      FlightSample sample = SampleAt(m_elapsed);

      // A stack comes apart at its relight.
      if (m_stack && m_elapsed >= m_split)
      {
        Split();
        return;
      }

      // The split is checked before the impact, so a stack always comes apart, and its own flight
      // never reaches Finish.
      if (sample.Phase == FlightPhase.Done)
      {
        Finish();
        return;
      }
      if (!IsUsable(sample))
      {
        Abort("the flight path gave a broken number");
        return;
      }

      Show(sample, m_elapsed);
      DrivePlume(sample);
      Shake(sample);
      Voice();

      if (m_ride != null)
      {
        // The ride gets the velocity along the nose and the seconds left until impact.
        m_ride.Follow(transform.forward * sample.Speed, (float)(PathImpactTime - m_elapsed));
      }

      // The troll camera opens once the rise is over.
      if (m_cam != null && !m_camOpen && m_elapsed >= m_riseSeconds)
      {
        m_camOpen = true;
        m_cam.Open(m_camSlot);
      }
    }

    private void Show(FlightSample sample, double elapsed)
    {
      // Before its start time the model is hidden. An order that arrives early keeps the rocket
      // invisible until the clock reaches zero.
      bool shown = elapsed >= 0;
      Transform visual = m_model.Visual;
      if (shown != m_visible && visual != null)
      {
        m_visible = shown;
        visual.gameObject.SetActive(shown);
      }

      if (shown && !m_arrived)
      {
        // m_arrived makes the burst fire once. BreakGroundWindow keeps a client that joins more
        // than a second in from seeing a burst for a rocket already gone.
        m_arrived = true;

        // The burst at the pad the moment the rocket shows: a splash for a launch from under
        // the water, the ground break otherwise. A drop from orbit has neither.
        if (elapsed < BreakGroundWindow && !m_orbit)
        {
          if (m_fromBelow)
          {
            WaterFx.Splash(m_order.Pad, Mathf.Clamp(m_length / 4f, 1f, 5f));
          }
          else
          {
            BreakGround(m_order.Pad, m_length, m_riseSeconds);
          }
        }
      }

      if (!m_pitchSet)
      {
        // The first sample already carries the ignition lean.
        m_pitch = sample.PitchDegrees;
        m_pitchSet = true;
      }
      else
      {
        // After the first sample the nose turns at most 720 degrees a second, so a clock snap
        // cannot flip it in one frame.
        m_pitch = Mathf.MoveTowards(m_pitch, sample.PitchDegrees, MaxNoseTurnRate * Time.deltaTime);
      }
      float radians = m_pitch * Mathf.Deg2Rad;
      float cos = Mathf.Cos(radians);
      float sin = Mathf.Sin(radians);
      // At 90 degrees the axis points straight up and the up vector points back against the
      // heading. At 0 the axis is the heading. Both stay unit length and at right angles, which
      // LookRotation needs.
      Vector3 axis = m_heading * cos + Vector3.up * sin;
      Vector3 up = Vector3.up * cos - m_heading * sin;

      // The sample's height is the middle of the assembled rocket; the root sits at its foot,
      // along the axis being flown.
      Vector3 midpoint = m_order.Pad + (m_order.Target - m_order.Pad) * sample.Fraction;
      midpoint.y = sample.Height;
      // The root sits half a length behind the middle along the axis, so the sample's height lands
      // on the rocket's middle.
      transform.SetPositionAndRotation(midpoint - axis * (m_length * 0.5f), Quaternion.LookRotation(axis, up));

      if (visual != null)
      {
        Pose(visual, sample, (float)elapsed);
      }

      if (sample.Phase != FlightPhase.OnPad)
      {
        m_topSpeed = Mathf.Max(m_topSpeed, sample.Speed);
        m_highest = Mathf.Max(m_highest, sample.Height);
      }
    }

    // What the body does that the trajectory does not: the rise out of the ground, the shudder
    // while the engine burns on the pad and just after lift-off, and the roll once in the air.
    private void Pose(Transform visual, FlightSample sample, float elapsed)
    {
      float depth = 0f;
      if (sample.Phase == FlightPhase.OnPad && elapsed < m_riseSeconds)
      {
        float eased = 1f - Mathf.Clamp01(elapsed / m_riseSeconds);
        // The rocket starts a full length deep and comes up quadratically. Halfway through the
        // rise it is a quarter of its length down.
        depth = m_fromBelow ? SubRules.Buried(elapsed, m_riseSeconds, m_length) : (m_length * eased * eased);
      }

      // The shudder follows the throttle on the pad and fades out after lift-off.
      float effort = 0f;
      if (sample.Phase == FlightPhase.OnPad || sample.Phase == FlightPhase.Boost)
      {
        float throttle = Mathf.Clamp01(sample.Throttle);
        effort = throttle * throttle;
        if (sample.Phase == FlightPhase.Boost)
        {
          // After lift-off the shudder falls to nothing over ShudderFade seconds.
          effort *= 1f - Mathf.Clamp01((elapsed - PathLiftOff) / ShudderFade);
        }
      }

      float lateral = 0f;
      float vertical = 0f;
      float pitchKick = 0f;
      float yawKick = 0f;
      if (effort > 0.0005f)
      {
        // Example: a 20 m rocket at full throttle jostles by 5 cm. At half throttle effort is
        // 0.25, so 1.25 cm. Each axis sums two sines of different frequencies.
        float jostle = ShudderPerLength * m_length * effort;
        float tremble = ShudderDegrees * effort;
        lateral = jostle * (0.6f * Mathf.Sin(2f * Mathf.PI * 19.0f * elapsed) + 0.4f * Mathf.Sin(2f * Mathf.PI * 31.0f * elapsed + 1.3f));
        vertical = jostle * (0.6f * Mathf.Sin(2f * Mathf.PI * 23.0f * elapsed + 0.7f) + 0.4f * Mathf.Sin(2f * Mathf.PI * 37.0f * elapsed + 2.1f));
        pitchKick = tremble * (0.6f * Mathf.Sin(2f * Mathf.PI * 17.0f * elapsed + 0.4f) + 0.4f * Mathf.Sin(2f * Mathf.PI * 29.0f * elapsed + 1.9f));
        yawKick = tremble * (0.6f * Mathf.Sin(2f * Mathf.PI * 21.0f * elapsed + 2.6f) + 0.4f * Mathf.Sin(2f * Mathf.PI * 33.0f * elapsed + 0.2f));
      }

      // A stack does not roll.
      float spin = 0f;
      float riding = elapsed - PathLiftOff;
      if (riding > 0f && !m_stack)
      {
        // The roll accelerates evenly for RollSpinUp seconds, then turns at RollRate degrees a
        // second. The two pieces meet at 1.5 s with 18.75 degrees, so the angle never jumps.
        spin = RollRate * (riding < RollSpinUp ? (riding * riding / (2f * RollSpinUp)) : (riding - RollSpinUp / 2f));
      }

      // Depth pushes the visual back along the rocket's own axis, into the pad, while the root
      // stays at the path point.
      visual.localPosition = new Vector3(lateral, vertical, -depth);
      visual.localRotation = Quaternion.Euler(pitchKick, yawKick, spin);
    }

    private void DrivePlume(FlightSample sample)
    {
      if (m_below != null)
      {
        for (int i = 0; i < m_below.Length; i++)
        {
          Plume member = m_below[i];
          if (member == null)
          {
            continue;
          }
          try
          {
            member.Drive(sample.Throttle, sample.Phase, sample.Speed);
          }
          catch (Exception error)
          {
            WeaponsOfMassDestructionPlugin.Log.LogError($"[Flight] a plume of the stack failed and was switched off: {error}");
            // The slot is cleared before Release, so a failing plume is never driven again.
            m_below[i] = null;
            try
            {
              member.Release();
            }
            catch (Exception)
            {
            }
          }
        }
      }
      if (m_plume == null)
      {
        return;
      }
      try
      {
        m_plume.Drive(sample.Throttle, sample.Phase, sample.Speed);
      }
      catch (Exception error)
      {
        WeaponsOfMassDestructionPlugin.Log.LogError($"[Flight] the plume failed and was switched off: {error}");
        ReleasePlume();
      }
    }

    // The engines' shaking, handed to the game camera: strongest near the nozzle and fading
    // with distance, scaled by the camera shake setting.
    private void Shake(FlightSample sample)
    {
      if (Time.deltaTime <= 0f || Settings.CameraShake == null || m_model.Nozzle == null)
      {
        return;
      }
      // A troll gun shot shakes nothing.
      if (m_order.Shot == OrbitShot.Gun)
      {
        return;
      }

      float factor = Settings.CameraShake.Value;
      GameCamera camera = GameCamera.instance;
      if (factor <= 0.001f || camera == null)
      {
        return;
      }

      // How hard the engine shakes: fading over the rise, following the throttle on the pad,
      // and growing to the lift-off strength in the boost.
      float elapsed = (float)m_elapsed;
      float quake = 0f;
      float rate = EngineHertz;
      if (elapsed >= 0f && elapsed < m_riseSeconds)
      {
        quake = RiseSwing * (1f - elapsed / m_riseSeconds);
        rate = RiseHertz;
      }
      if (sample.Phase == FlightPhase.OnPad)
      {
        quake = Mathf.Max(quake, PadSwing * Mathf.Clamp01(sample.Throttle));
      }
      else if (sample.Phase == FlightPhase.Boost)
      {
        quake = Mathf.Lerp(PadSwing, LiftOffSwing, Mathf.Clamp01((elapsed - PathLiftOff) / LiftOffSwell));
      }
      if (quake <= 0f)
      {
        return;
      }

      Vector3 epicentre = camera.transform.position;
      float reference = BigNuke.Shown(m_order.Scale);
      // Falloff: with a reference of 1, shown is 1.25 at the nozzle, 1 at 14 m and 0 at 70 m. It
      // is cubed below, so at 14 m a full-throttle pad gives 0.4 times the setting, and the nozzle
      // itself gives about twice that before the cap.
      float shown = (ShakeRange * reference - Vector3.Distance(m_model.Nozzle.position, epicentre)) / (4f * ShakeReferenceDistance * reference);
      if (shown <= 0f)
      {
        return;
      }
      quake = Mathf.Min(quake * shown * shown * shown * factor, MaxSwing);
      if (quake <= MinSwing)
      {
        return;
      }

      // The shake phase advances at the engine's own rate.
      m_shakePhase += TwoPi * rate * Time.deltaTime;
      // Whole turns are taken off, so the phase keeps its angle while staying small enough for
      // double precision.
      if (m_shakePhase > 1000.0 * TwoPi)
      {
        m_shakePhase -= 1000.0 * TwoPi;
      }

      // The frame step, capped so a hitch does not blow the shake up; it is only taken over
      // when it changes by more than a quarter.
      float frame = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
      // m_shakeStep starts at zero, so the first frame always takes the step. After that, a change
      // under a quarter is ignored so the step does not flicker frame to frame.
      if (Mathf.Abs(frame - m_shakeStep) > 0.25f * m_shakeStep)
      {
        m_shakeStep = frame;
      }
      float strength = (Mathf.Pow(quake, 1f / 3f) + m_shakeStep) / 0.999f;

      camera.AddShake(epicentre, ShakeReach, Steer(strength, camera.m_shakeFreq), true);
    }

    // Nudges the shake strength by the engine's shake phase once the camera's shake clock has
    // run long enough; a strength near the top is left as it is.
    private float Steer(float strength, float gameRate)
    {
      if (strength + MaxShakeNudge >= 1f)
      {
        return strength;
      }
      double rock = Time.time * gameRate;
      double less = ShakePeriod;
      // The nudge only applies once the camera's shake clock times MaxShakeNudge passes ten turns,
      // or at least one turn. Below one turn the strength goes through unchanged.
      if (!(rock * MaxShakeNudge > less))
      {
        less = TwoPi;
        if (!(rock * MaxShakeNudge > less))
        {
          return strength;
        }
      }
      // The C# remainder keeps the sign of the dividend, so a negative phase is lifted back into
      // [0, less) below.
      double phase = (m_shakePhase - rock * strength) % less;
      if (phase < 0)
      {
        phase += less;
      }
      // The result stays below strength + MaxShakeNudge, because phase is less than `less` and
      // `less` is less than rock * MaxShakeNudge. With the guard at the top, the returned strength
      // is therefore always below one.
      return strength + (float)(phase / rock);
    }

    private void Finish()
    {
      if (m_over)
      {
        return;
      }
      // m_over is set first, so the OnDestroy that Destroy triggers logs nothing more.
      m_over = true;
      s_live.Remove(this);
      ReleasePlume();
      LoseCam();
      EndRide(true);
      // The apex is measured from the higher ground plus half a length, the height the rocket's
      // middle rests at.
      float ground = Mathf.Max(m_order.Pad.y, m_order.Target.y) + m_length * 0.5f;
      WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] impact at {Vec(m_order.Target)} after {m_elapsed:F2} s (planned {PathImpactTime:F2} s; flight {m_elapsed - PathLiftOff:F2} s): range {m_range:F1} m, apex reached {(m_highest > float.MinValue ? m_highest - ground : 0f):F1} m of {m_order.Apex:F1} m, top speed {m_topSpeed:F1} m/s, blast radius {m_order.BlastRadius:F0} m, largest clock correction {m_largestCorrection * 1000.0:F1} ms, clock snaps {m_clockSnaps}"));
      Destroy(gameObject);
    }

    // The flight ended without a normal arrival. Nothing is undone: the blast does not depend
    // on this view.
    private void Abort(string why)
    {
      if (m_over)
      {
        return;
      }
      m_over = true;
      s_live.Remove(this);
      ReleasePlume();
      LoseCam();
      EndRide(false);
      WeaponsOfMassDestructionPlugin.Log.LogWarning(Text($"[Flight] the rocket's picture ended {m_elapsed:F2} s in, before it arrived: {why}. Its blast does not depend on it."));
      // Abort can be reached from OnDestroy paths and from Begin's cleanup, so the object is
      // destroyed only if it still exists.
      if (this != null)
      {
        Destroy(gameObject);
      }
    }

    // Ends a ride the flight began, telling it whether the rocket landed.
    private void EndRide(bool landed)
    {
      TrollRide ride = m_ride;
      // The field is cleared before End, so a call from OnDestroy after Finish or Abort ends
      // nothing twice.
      m_ride = null;
      if (ride != null)
      {
        ride.End(landed, m_order.Target);
      }
    }

    // Collects the head and mouth of every barrel the model carries; a troll gun shot has no
    // voice. A failure only silences this troll.
    private void FindVoices(RocketModel model)
    {
      try
      {
        List<TrollMouth> mouths = new List<TrollMouth>();
        List<Transform> heads = new List<Transform>();
        if (m_order.Shot == OrbitShot.Gun)
        {
          m_mouths = new TrollMouth[0];
          m_heads = new Transform[0];
          return;
        }
        if (model.Members != null && model.Members.Length > 0)
        {
          foreach (RocketModel member in model.Members)
          {
            if (member == null || member.Head == null)
            {
              continue;
            }
            heads.Add(member.Head);
            TrollMouth mouth = TrollMouth.Of(member);
            if (mouth != null)
            {
              mouths.Add(mouth);
            }
          }
        }
        else if (model.Head != null)
        {
          heads.Add(model.Head);
          TrollMouth mouth = TrollMouth.Of(model);
          if (mouth != null)
          {
            mouths.Add(mouth);
          }
        }
        m_mouths = mouths.ToArray();
        m_heads = heads.ToArray();
      }
      catch (Exception error)
      {
        m_mouths = new TrollMouth[0];
        m_heads = new Transform[0];
        WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] no voice for this troll: {error.GetType().Name}: {error.Message}");
      }
    }

    // The jaw follows the burn; every head roars at lift-off and, for a single rocket, at the
    // relight, and a single rocket screams on its way down. The clock is walked from the last
    // frame to this one, so no moment is skipped.
    private void Voice()
    {
      if (m_heads.Length == 0)
      {
        return;
      }
      // A drop from orbit roars no earlier than OrbitRoarAt, even if it lifts off sooner.
      float roarAt = m_orbit ? Mathf.Max(PathLiftOff, OrbitRoarAt) : PathLiftOff;
      double from = m_elapsed;
      double to = PathImpactTime;
      double jaw = TrollVoiceRules.JawDegrees(
        from, roarAt, PathRelight, to);
      foreach (TrollMouth mouth in m_mouths)
      {
        mouth.Open(jaw);
      }

      // m_voiceClock is NaN until the first call. Each call then tests the span from the last
      // frame's time to this one.
      double previous = m_voiceClock;
      m_voiceClock = from;
      bool heard = m_cam != null;
      if (TrollVoiceRules.Crossed(previous, from, roarAt)
        || (!m_stack && TrollVoiceRules.Crossed(previous, from, PathRelight)))
      {
        for (int i = 0; i < m_heads.Length; i++)
        {
          // Only the first head's cry is marked as heard, so a troll camera gets one sound, not
          // one per barrel.
          TrollVoice.Play(TrollVoice.Cry.Roar, m_heads[i], heard && i == 0);
        }
      }
      if (!m_stack && TrollVoiceRules.Crossed(previous, from, TrollVoiceRules.ScreamAt(to)))
      {
        TrollVoice.Play(TrollVoice.Cry.Scream, m_heads[0], heard);
      }
    }

    // The trail a barrel of a stack keeps, from the settings.
    private static float StackTrailSeconds()
    {
      return TrollStackRules.TrailSeconds(Settings.StackTrailSeconds != null
        ? Settings.StackTrailSeconds.Value : 60f);
    }

    private void LoseCam()
    {
      TrollCam cam = m_cam;
      m_cam = null;
      if (cam != null)
      {
        try
        {
          if (m_camSlot >= 0)
          {
            cam.Lost(m_camSlot);
          }
          else
          {
            cam.Lost();
          }
        }
        catch (Exception)
        {
        }
      }
    }

    // Hands back one barrel's camera slot, or the whole camera for a negative slot.
    private static void LoseCam(TrollCam cam, int k)
    {
      if (cam == null)
      {
        return;
      }
      try
      {
        if (k < 0)
        {
          cam.Lost();
        }
        else
        {
          cam.Lost(k);
        }
      }
      catch (Exception)
      {
      }
    }

    private void ReleasePlume()
    {
      ReleaseBelow();
      Plume plume = m_plume;
      m_plume = null;
      if (plume == null)
      {
        return;
      }
      try
      {
        plume.Release();
        // A plume still under this object is detached so it outlives it.
        if (plume != null && this != null && plume.transform.IsChildOf(transform))
        {
          // The plume is detached with its world pose kept, so its trail stays behind when this
          // object is destroyed.
          plume.transform.SetParent(null, true);
        }
      }
      catch (Exception error)
      {
        WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] the plume could not be released: {error.GetType().Name}: {error.Message}");
      }
    }

    // At the stack's relight the barrels come apart: each one is detached, takes its plume
    // along and gets a flight of its own down to its own spot; the top one lands on the target.
    private void Split()
    {
      if (m_over)
      {
        return;
      }
      // m_over stops Update from stepping this flight again. Its place in the count passes to the
      // barrels' own flights (StackChild.InFlight).
      m_over = true;
      s_live.Remove(this);
      RocketModel[] members = m_model.Members;
      // The barrels start from the path's planned split point, not from m_elapsed, so every client
      // separates them at the same place.
      FlightSample sample = m_path.At(m_split);
      float radians = sample.PitchDegrees * Mathf.Deg2Rad;
      float cos = Mathf.Cos(radians);
      float sin = Mathf.Sin(radians);
      Vector3 axis = m_heading * cos + Vector3.up * sin;
      Vector3 up = Vector3.up * cos - m_heading * sin;
      Quaternion orientation = Quaternion.LookRotation(axis, up);
      float whole = members[0] != null ? members[0].Length : m_length;
      float barrel = TrollStackRules.Metre(whole);
      float lift = (whole - m_length) * 0.5f;
      double land = m_path.ImpactTime;
      int flying = 0;

      // The camera follows the barrels from here.
      TrollCam cam = m_cam;
      m_cam = null;
      if (cam != null)
      {
        try
        {
          cam.Split();
        }
        catch (Exception)
        {
        }
      }

      for (int i = 0; i < members.Length; i++)
      {
        RocketModel member = members[i];
        if (member == null)
        {
          continue;
        }
        TrollStackRules.Formation(i, barrel, out float across, out float inward,
          out float bend, out float fraction);
        Vector3 kick = orientation
          * new Vector3(across, inward, bend)
          + axis * lift;
        Vector3 direction = m_order.SpotOf(i) - m_order.Target + Vector3.up * lift;
        Plume plume = null;
        bool owned = true;
        if (i == 0)
        {
          // The top barrel carried no plume while stacked (m_below holds barrels 1 to 3 only), so
          // it gets a new one here.
          try
          {
            plume = Plume.AttachStack(member.Nozzle, member.Length, StackTrailSeconds());
            owned = false;
          }
          catch (Exception error)
          {
            WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] no plume for the top troll of the stack: {error.GetType().Name}: {error.Message}");
          }
        }
        else if (m_below != null && i - 1 < m_below.Length)
        {
          // The handed-over plume's slot is cleared, so ReleaseBelow after the loop does not
          // release a plume a barrel's own flight now carries.
          plume = m_below[i - 1];
          m_below[i - 1] = null;
        }

        // The member is detached with its world pose kept, so it starts its own flight exactly
        // where it hung on the stack.
        member.transform.SetParent(null, true);
        if (StackChild.Begin(m_order, m_path, member, i, m_split,
          TrollStackRules.ChildImpact(i, land),
          kick, direction,
          m_heading, axis, fraction, plume, owned, cam, m_elapsed) != null)
        {
          flying++;
        }
        else
        {
          // A barrel whose flight could not start is cleaned up here, plume, model and camera slot
          // alike, since nothing else holds it.
          if (plume != null)
          {
            plume.Release();
          }
          Destroy(member.gameObject);
          // A barrel that never got its own flight is not one the camera has to wait for.
          LoseCam(cam, i);
        }
      }
      // When no barrel got a flight, the whole camera is handed back rather than slot by slot.
      if (flying == 0)
      {
        LoseCam(cam, -1);
      }
      ReleaseBelow();
      WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] the stack came apart at {m_elapsed:F2} s (planned {m_split:F2} s), its middle {sample.Height - Mathf.Max(m_order.Pad.y, m_order.Target.y):F0} m up and {m_range * sample.Fraction:F0} m along: {flying} of {members.Length} trolls on their way down, the top one to {Vec(m_order.Target)}, the others to {Vec(m_order.Spot1)}, {Vec(m_order.Spot2)} and {Vec(m_order.Spot3)}, landing {land:F2} to {TrollStackRules.ChildImpact(3, land):F2} s"));
      Destroy(gameObject);
    }

    // The plumes a stack's barrels left on this client are released with it (see ReleasePlume).
    private void ReleaseBelow()
    {
      Plume[] members = m_below;
      m_below = null;
      if (members == null)
      {
        return;
      }
      for (int i = 0; i < members.Length; i++)
      {
        Plume member = members[i];
        if (member == null)
        {
          continue;
        }
        try
        {
          member.Release();
          if (member != null && this != null && member.transform.IsChildOf(transform))
          {
            member.transform.SetParent(null, true);
          }
        }
        catch (Exception error)
        {
          WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] a plume of the stack could not be released: {error.GetType().Name}: {error.Message}");
        }
      }
    }

    // A flight that is still around more than OverdueSeconds after its impact time, or whose
    // world is gone, is overdue.
    private bool IsOverdue(out string why)
    {
      ZNet net = ZNet.instance;
      if (net == null)
      {
        why = "the world was closed";
        return true;
      }
      // This reads the raw network time, not NetSeconds. The difference is at most one fixed step,
      // small beside the three-second margin.
      double age = net.GetTimeSeconds() - m_order.StartTime - PathImpactTime;
      why = age > OverdueSeconds ? Text($"it was still there {age:F1} s after its impact time") : null;
      return why != null;
    }

    private FlightSample SampleAt(double seconds)
    {
      return m_orbit ? m_drop.At(seconds) : m_path.At(seconds);
    }

    private double PathImpactTime => m_orbit ? m_drop.ImpactTime : m_path.ImpactTime;

    private float PathLiftOff => m_orbit ? m_drop.LiftOffTime : m_path.LiftOffTime;

    private float PathRelight => m_orbit ? m_drop.RelightTime : m_path.RelightTime;

    // The network clock plus the part of this frame that lies past the last fixed step, capped
    // at one fixed step, so frames between fixed updates do not repeat the same time.
    internal static double NetSeconds(ZNet net)
    {
      // Example: with a fixed step of 0.02 s and a frame 0.013 s past the last fixed update, 0.013
      // s is added. A gap over 0.02 s adds 0.02, and a negative gap adds nothing.
      double elapsed = Time.timeAsDouble - Time.fixedTimeAsDouble;
      double whole = Time.fixedDeltaTime;
      elapsed = !(elapsed > 0) ? 0d : (elapsed > whole ? whole : elapsed);
      return net.GetTimeSeconds() + elapsed;
    }

    // The ground break at the pad as the rocket rises out of it (see RiseEffect).
    private static void BreakGround(Vector3 pad, float length, float riseSeconds)
    {
      GroundBurst(pad, length, out string dust, out string sound);
      WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Flight] rocket rises out of the ground at {Vec(pad)} over {riseSeconds:F2} s: dust={dust}, sound={sound}"));
    }

    // Spawns the game's rock-destruction dust and sound locally at the pad, stripped of
    // everything but the visuals and the sound, and stretched for a rocket taller than the
    // six metres the dust fits.
    internal static void GroundBurst(Vector3 pad, float length, out string dustShown, out string soundShown)
    {
      dustShown = "none";
      soundShown = "none";
      try
      {
        ZNetScene scene = ZNetScene.instance;
        GameObject dust = FxLocal.SpawnLocal(scene != null ? scene.GetPrefab(RiseEffect) : null, pad, Quaternion.identity, null);
        if (dust != null)
        {
          FxLocal.Strip(dust, FxLocal.Keep.Nothing);
          // Example: a 12 m rocket stretches the dust twice. Anything from 15 m up stops at 2.5,
          // and 3 m or less at 0.5.
          float stretch = Mathf.Clamp(length / RiseEffectFits, 0.5f, 2.5f);
          if (Mathf.Abs(stretch - 1f) > 0.01f)
          {
            dust.transform.localScale = Vector3.one * stretch;
            ParticleSystem[] systems = dust.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
              // A child system with Local scaling ignores its parents' scale, so it is scaled on
              // its own. The root already took the stretch above.
              if (systems[i].transform != dust.transform
                && systems[i].main.scalingMode == ParticleSystemScalingMode.Local)
              {
                systems[i].transform.localScale *= stretch;
              }
            }
          }
          UnityEngine.Object.Destroy(dust, RiseEffectLife);
          dustShown = RiseEffect;
        }

        GameObject sound = AudioMan.instance != null ? FxLocal.SpawnLocal(scene != null ? scene.GetPrefab(RiseSound) : null, pad, Quaternion.identity, null) : null;
        if (sound != null)
        {
          FxLocal.Strip(sound, FxLocal.Keep.Sound);
          ZSFX zsfx = sound.GetComponentInChildren<ZSFX>(true);
          AudioSource audioSource = zsfx != null ? zsfx.GetComponent<AudioSource>() : null;
          if (zsfx == null || audioSource == null)
          {
            // Nothing left to play.
            UnityEngine.Object.Destroy(sound);
          }
          else
          {
            // No captions and no limit on concurrent sources for this sound.
            zsfx.m_closedCaptionToken = "";
            zsfx.m_secondaryCaptionToken = "";
            zsfx.m_maxConcurrentSources = 0;
            // Doppler is off, so the burst keeps its pitch for a moving listener.
            audioSource.rolloffMode = AudioRolloffMode.Linear;
            // Full volume to fifteen metres, then a straight fall to silence at ninety.
            audioSource.minDistance = RiseSoundFullWithin;
            audioSource.maxDistance = RiseSoundCarries;
            audioSource.dopplerLevel = 0f;
            UnityEngine.Object.Destroy(sound, RiseEffectLife);
            soundShown = RiseSound;
          }
        }
      }
      catch (Exception error)
      {
        WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Flight] the ground-break effect failed: {error.GetType().Name}: {error.Message}");
      }
    }

    private static bool IsUsable(FlightSample sample)
    {
      return IsFinite(sample.Fraction) && IsFinite(sample.Height) && IsFinite(sample.PitchDegrees);
    }

    // A network number can arrive as anything; reject the broken ones before they reach a
    // position or a Quaternion.LookRotation.
    private static bool IsFinite(double value)
    {
      return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static bool IsFinite(Vector3 v)
    {
      return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
    }

    // Logs are written in the invariant culture.
    private static string Text(FormattableString text)
    {
      // Logs use the invariant culture, so numbers show a dot as the decimal mark on every locale.
      return text.ToString(CultureInfo.InvariantCulture);
    }

    private static string Vec(Vector3 v)
    {
      return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);
    }
  }
}
