using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WeaponsOfMassDestruction;

/// <summary>Carries one summoned troll on every peer, on the game's own clock, from
/// before his appearance to after his departure, and on the summoner's peer leaves
/// the staff.</summary>
public sealed class TrollDelivery : MonoBehaviour
{
    /// <summary>How many seconds past the planned finish an order is still taken up by a
    /// peer other than the summoner's.</summary>
    const double LateGrace = 1.0;

    /// <summary>How many seconds before his planned start one is still staged for.</summary>
    const double MaxStartDelay = 30.0;

    /// <summary>How many seconds past his planned finish one is still clocked for.</summary>
    const double OverdueSeconds = 3.0;

    /// <summary>How far a new reading may be from the counted time before it is taken
    /// as a new reading rather than clock wander, in seconds.</summary>
    const double ClockSnapSeconds = 0.5;

    /// <summary>How fast a wander is taken back, as a share of real time each second.</summary>
    const double ClockEaseRate = 0.1;

    /// <summary>The farthest a peer may be from the spot and still draw him, in metres.</summary>
    const float ShownWithin = 1000f;

    /// <summary>How long into the turn the plume is still held as descent, in seconds, at
    /// most half the flame-out.</summary>
    const float DiveVoiceFade = 0.4f;

    /// <summary>Whether the flame is let flash once when it comes on.</summary>
    const bool IgnitionFlash = true;

    /// <summary>How far above the summoner's last place he is looked at when that peer is
    /// no longer here, in metres.</summary>
    const float EyeHeight = 1.6f;

    /// <summary>How far up his landing burst is let out, as a share of his length.</summary>
    const float TouchdownBurst = 0.6f;

    /// <summary>The game's own sweep: green gas, flash, light and skull.</summary>
    const string VanishEffect = "vfx_odin_despawn";

    /// <summary>How many metres of his length the sweep is sized for.</summary>
    const float VanishFits = 5f;

    /// <summary>How far the sweep is scaled up at most, as a share of the shown size.</summary>
    const float VanishMost = 3f;

    /// <summary>How long the burst is kept, in seconds.</summary>
    const float VanishLife = 4f;

    /// <summary>How many puffs the fallback burst lets out.</summary>
    const int GasPuffs = 24;

    /// <summary>How strong the burn shakes the camera.</summary>
    const float BurnShake = 0.7f;

    /// <summary>How strong the touchdown shakes the camera.</summary>
    const float TouchdownJolt = 1f;

    /// <summary>The floor of the shake's carrier, and the reach of the blasts in metres.</summary>
    const float ShakeCarrierMin = 0.6f;
    const float ShakeReference = 14f, ShakeRange = 70f;

    /// <summary>The orders waiting to be taken up, and those in the air.</summary>
    static readonly List<TrollDelivery> s_live = new List<TrollDelivery>();

    SummonOrder m_order;
    LandingPath m_path;
    RocketModel m_model;
    Plume m_plume;
    Plume[] m_extra;
    Vector3 m_from;
    Vector3 m_heading = Vector3.forward;
    Quaternion m_headFrame = Quaternion.identity;
    float m_length;
    float m_carrier;
    double m_elapsed;
    double m_largestCorrection;
    int m_clockSnaps;
    float m_topSpeed;
    bool m_mine;
    bool m_draws;
    bool m_built;
    bool m_shown;
    bool m_lit;
    bool m_touched;
    bool m_finishing;
    bool m_over;
    bool m_clockRunning;
    bool m_visible = true;
    string m_look = "none";

    /// <summary>How many deliveries are under way on this peer: past their planned end
    /// they are stopped and taken away.</summary>
    public static int UnderWay(long summoner)
    {
        int count = 0;
        // Walked from the end because End, reached through IsOverdue, removes the current entry
        // from s_live. A removal at or after i leaves the entries still to be visited where they
        // were.
        for (int i = s_live.Count - 1; i >= 0; i--)
        {
            TrollDelivery delivery = s_live[i];
            // Unity reads a destroyed component as null, so entries whose object is gone are
            // pruned here too.
            if (delivery == null || delivery.m_over) { s_live.RemoveAt(i); continue; }
            if (delivery.IsOverdue(out string overdueWhy)) { delivery.End(overdueWhy); continue; }
            // A summoner of 0 counts every delivery on this peer.
            if (summoner == 0 || delivery.m_order.Summoner == summoner) count++;
        }
        return count;
    }

    /// <summary>Takes one order up on this peer. Everything here is local: no call leaves
    /// the peer.</summary>
    public static TrollDelivery Begin(SummonOrder order)
    {
        try
        {
            ZNet world = ZNet.instance;
            if (world == null)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning("[Summon] delivery ignored: no world is running.");
                return null;
            }

            // A peer that neither summoned him nor has a graphics device has nothing to do.
            Player local = Player.m_localPlayer;
            // A summoner of 0 is never this peer's, so no staff is left for it.
            bool mine = local != null && order.Summoner != 0 && local.GetPlayerID() == order.Summoner;
            bool graphics = !world.IsDedicated() && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (!mine && !graphics) return null;

            double now = RocketFlight.NetSeconds(world);

            // A late order is nothing to show to any peer but the summoner's.
            if (!mine && now - order.EndTime > LateGrace)
            {
                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text(
                    $"[Summon] the order came {now - order.EndTime:F2} s after the delivery was over: nothing to show."));
                return null;
            }

            // An order that starts too far ahead is refused.
            if (order.StartTime - now > MaxStartDelay)
            {
                WeaponsOfMassDestructionPlugin.Log.LogWarning(Text(
                    $"[Summon] delivery ignored: it starts {order.StartTime - now:F1} s from now (start {order.StartTime:F2}, clock {now:F2})."));
                return null;
            }

            // A heading with nothing to it would have no approach: taken as ahead.
            Vector3 bearing = order.Heading;
            bearing.y = 0f;

            // Only a peer within sight of the spot draws him.
            bool near = local == null || Flat(((Component)local).transform.position - order.Spot) <= ShownWithin;

            GameObject holder = new GameObject("WMD_Delivery");
            TrollDelivery delivery = holder.AddComponent<TrollDelivery>();
            delivery.m_order = order;
            delivery.m_mine = mine;
            delivery.m_draws = graphics && near;
            delivery.m_heading = bearing.sqrMagnitude > 1e-6f ? bearing.normalized : Vector3.forward;
            // A negative entry distance is held at 0, which puts the entry point on the spot.
            delivery.m_from = order.Spot - delivery.m_heading * Mathf.Max(0f, order.EntryDistance);

            // The start is planned once, by the owner, and every peer reads
            // its own state count from it: nothing is added between peers.
            delivery.m_elapsed = now - order.StartTime;
            s_live.Add(delivery);
            return delivery;
        }
        catch (Exception error)
        {
            WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the delivery could not be taken up: {error}");
            return null;
        }
    }

    void Update()
    {
        if (m_over) return;
        try { Step(); }
        catch (Exception error)
        {
            if (m_draws)
            {
                // A failed build or a bad frame loses the picture and nothing else:
                // the delivery still runs to its moment and leaves its staff.
                WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the picture of the delivery failed and was taken down: {error}");
                m_draws = false;
                m_look = "failed";
                DropPicture();
            }
            else
            {
                // With no picture to fall back on the delivery itself has failed: it is ended.
                WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the delivery failed and was ended: {error}");
                End($"an error in its update");
            }
        }
    }

    void OnDestroy()
    {
        // This is also reached after End, which has already set m_over, so the early-removal line
        // is written only for a destroy that did not go through End.
        s_live.Remove(this);
        if (!m_over)
        {
            m_over = true;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text(
                $"[Summon] the delivery was removed {m_elapsed:F2} s in, before it was over (world closed or object destroyed){(m_mine ? ": no staff was left" : "")}."));
        }

        DropPicture();
    }

    void Step()
    {
        ZNet world = ZNet.instance;
        if (world == null) { End("the world was closed"); return; }

        double elapsed = RocketFlight.NetSeconds(world) - m_order.StartTime;

        // The picture rides the game's clock rather than its own rate, eased as it
        // reads (see <see cref="ClockEaseRate"/>): a jump beyond
        // <see cref="ClockSnapSeconds"/> is taken whole.
        if (!m_clockRunning)
        {
            // The first frame takes the game's clock as it stands, so a peer that joins late
            // starts at the right point of the flight.
            m_elapsed = elapsed;
            m_clockRunning = true;
        }
        else
        {
            // The expected reading is the last one moved on by this frame's real time. Only the
            // gap between that and the game's clock is corrected.
            double expected = m_elapsed + Time.deltaTime;
            double drift = elapsed - expected;
            double wander = Math.Abs(drift);
            if (wander > m_largestCorrection) m_largestCorrection = wander;
            // Past 0.5 s the gap is taken whole. Eased at 10%, a 0.6 s gap would take 6 s of real
            // time to close.
            if (wander > ClockSnapSeconds)
            {
                m_elapsed = elapsed;
                m_clockSnaps++;
            }
            else
            {
                // The correction is capped at the step it would otherwise take in a
                // single frame, so the difference between two readings is closed over as
                // many frames as it takes rather than taken on one.
                double maxStep = ClockEaseRate * Time.deltaTime;
                m_elapsed = expected + Math.Max(-maxStep, Math.Min(maxStep, drift));
            }
        }
        bool justBuilt = false;
        // Built on the first Step rather than in Begin because the path needs the built length.
        // m_built is set before Build, so a throw inside it is not retried every frame.
        if (!m_built)
        {
            m_built = true;
            justBuilt = true;
            Build();
        }

        LandingSample sample = m_path.At(m_elapsed);
        // A non-finite sample throws into Update. That drops the picture, or ends the delivery
        // where nothing is drawn.
        if (!IsUsable(sample)) throw new InvalidOperationException(
            "the landing path gave a broken number " + m_elapsed.ToString("F2", CultureInfo.InvariantCulture) + " s in");
        if (m_shown && m_model != null)
        {
            Show(sample);

            // On the frame the picture is built the plume is held off, and the rumble
            // starts a frame later.
            DrivePlume(justBuilt ? default : sample, justBuilt);
            if (!justBuilt) Rumble(sample);
        }
        // Top speed counts only flight frames, not staging or the end.
        if (m_elapsed >= 0 && sample.Phase != LandingPhase.Done)
            m_topSpeed = Mathf.Max(m_topSpeed, sample.Speed);

        // Taken once: m_touched keeps a later frame of Stand or Done from bursting and shaking
        // again.
        if (!m_touched && sample.Phase >= LandingPhase.Stand)
        {
            m_touched = true;
            Touchdown(sample.Phase == LandingPhase.Stand);
        }

        if (sample.Phase == LandingPhase.Done) Finish();
    }

    /// <summary>Measures the model, writes the path for the length that came out, and
    /// builds the picture with its plumes where it is drawn.</summary>
    void Build()
    {
        m_length = m_order.Stack ? RocketModel.PlannedStackLength() : RocketModel.PlannedLength(m_order.Scale);
        m_path = PathFor(m_length);

        // A peer whose clock is already past the path's end builds no picture. The path is still
        // written for the staff and the logs.
        if (m_draws && m_elapsed < m_path.EndTime)
        {
            try
            {
                // One troll has one root and one body; a stack of trolls has one of
                // each per troll, held to the chain's length measured once the members
                // have been built.
                m_model = m_order.Stack ? RocketModel.CreateStack(RocketModel.PlannedLength()) : RocketModel.CreateStyled(m_length);

                // The path was planned from the expected length, which the built
                // model's measurement replaces.
                if (Math.Abs(m_model.Length - m_length) > 0.001f)
                {
                    // The path is rewritten from the built length, so his middle stands at Spot.y
                    // plus half of what was actually built.
                    m_length = m_model.Length;
                    m_path = PathFor(m_length);
                }

                // The head's own frame, so the aim below sets where it points in the
                // body's own.
                if (m_model.Head != null) m_headFrame =
                    Quaternion.Inverse(Quaternion.LookRotation(m_model.HeadAhead, m_model.HeadUp));
                // The path is sampled past its end, which puts the model in its final pose before
                // the plumes are attached to its nozzles.
                Place(m_path.At(double.MaxValue));
                try
                {
                    // A stack's own plumes, each written from its member's own measured
                    // nozzle and length.
                    RocketModel[] members = m_model.Members;
                    // A stack of more than three gets plumes on members 1 to 3: the first through
                    // m_plume, the other two through m_extra. Member 0 gets none.
                    if (members != null && members.Length > 3)
                    {
                        m_plume = Plume.Attach(members[1].Nozzle, members[1].Length, 1f);
                        m_extra = new Plume[2];
                        for (int i = 2; i <= 3; i++) m_extra[i - 2] = Plume.Attach(members[i].Nozzle, members[i].Length, 1f);
                    }
                    else
                    {
                        m_plume = Plume.Attach(m_model.Nozzle, m_model.Length, BigNuke.Seconds(1f, m_order.Big));
                    }
                }
                catch (Exception oops)
                {
                    // Without a plume the model is still shown.
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Summon] no plume: " + oops.GetType().Name + ": " + oops.Message);
                }
                m_shown = true;

                m_look = m_model.Members != null ? $"a stack of {m_model.Members.Length} trolls" :
                    m_model.Head != null ? "a troll" :
                    m_model.HasBody ? "a rocket (no head to turn)" : "a flame without a body";
                m_look += Text($" of {m_length:F1} m")
                        + (m_plume != null ? "" : ", NO plume");
                float setting = Settings.CameraShake != null ? Settings.CameraShake.Value : 1f;
                // The carrier never drops under 0.6. With the preference at 1 it is 0.7. At 0.125
                // the cube root is 0.5, which gives 0.35, so 0.6 is used.
                m_carrier = Mathf.Max(ShakeCarrierMin, BurnShake * Mathf.Pow(Mathf.Max(0f, setting), 1f / 3f));
            }
            catch (Exception oops)
            {
                // A failed picture keeps the delivery as far as the timing goes.
                WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the troll could not be shown: {oops}");
                m_draws = false;
                m_look = "failed";
                DropPicture();
            }
        }
        else if (!m_draws && m_look == "none")
        {
            m_look = "none (" + (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                        ? "this peer draws nothing" : "too far away to see") + ")";
        }

        WeaponsOfMassDestructionPlugin.Log.LogInfo(Text(
            $"[Summon] the troll is on his way to {Vec(m_order.Spot)}: he appears {m_path.Distance:F0} m out and {m_path.EntryHeight:F0} m up at {m_path.EntrySpeed:F1} m/s, diving {m_path.DiveDegrees:F0} deg; flame out and the turn at {m_path.TurnTime:F1} s ({m_path.FlipRange:F0} m out, {m_path.FlipHeight:F0} m up, {m_path.FlipSpeed:F1} m/s); relight at {m_path.BurnTime:F1} s ({m_path.BurnRange:F0} m out, {m_path.BurnHeight:F0} m up, leaning back {m_path.LeanDegrees:F0} deg); touchdown at {m_path.TouchdownTime:F1} s at {m_path.TouchdownSink:F1} m/s; gone at {m_path.EndTime:F1} s; picture={m_look}, made in this object's own first frame; the staff is {(m_mine ? "this peer's to leave" : "another peer's to leave")}")
            + (m_elapsed > 0.25 ? Text($"; joined {m_elapsed:F2} s in") : m_elapsed < -0.02 ? Text($"; he appears in {-m_elapsed:F2} s") : ""));
    }

    /// <summary>The path this picture is seen on, over the spot the staff will have been
    /// left at. One formula on every peer, so the staff and the picture agree about the
    /// time.</summary>
    LandingPath PathFor(float length)
    {
        // The third value puts his middle half his length over the spot, where Place sets the root
        // and Vanish lets the sweep out when he stands.
        return new LandingPath(
            m_order.EntryDistance, m_order.EntryHeight, m_order.Spot.y + length * 0.5f,
            m_order.Approach, m_order.Turn, m_order.Burn, m_order.Stand);
    }

    /// <summary>Writes one sample onto the model.</summary>
    void Show(LandingSample sample)
    {
        bool flight = m_elapsed >= 0;
        Transform visual = m_model.Visual;
        // Only on a change: forcing it every frame would wake the mesh.
        if (flight != m_visible && visual != null) { m_visible = flight; visual.gameObject.SetActive(flight); }

        Place(sample);

        // Before the flight starts nothing turns.
        TurnHead(flight ? sample.Look : 0f);
    }

    /// <summary>Puts the root so the nose is where the sample says.</summary>
    void Place(LandingSample sample)
    {
        float forward = sample.NoseForward;
        float up = sample.NoseUp;

        // The nose points the way the sample's own pitch leans.
        Vector3 nose = m_heading * forward + Vector3.up * up;
        // headUp is the nose turned a quarter up in the same vertical plane, so it stays at right
        // angles to nose. Forward 1 and up 0 give world up. Forward 0 and up 1 give minus the
        // heading.
        Vector3 headUp = Vector3.up * forward - m_heading * up;

        // Along the straight from the entry point to the spot, at the sample's height.
        Vector3 middle = m_from + (m_order.Spot - m_from) * sample.Fraction;
        middle.y = sample.Height;

        ((Component)m_model).transform.SetPositionAndRotation(
            middle - nose * (m_length * 0.5f), Quaternion.LookRotation(nose, headUp));
    }

    /// <summary>Turns the head towards the aim, at the turn's own pace.</summary>
    void TurnHead(float look)
    {
        Transform head = m_model.Head;
        Transform body = m_model.Body;
        if (head == null || body == null) return;

        // Written with ! so a NaN look also falls back to the rest pose.
        if (!(look > 0f)) { head.localRotation = m_model.HeadPosed; return; }

        // The resting pose of the head in world space.
        Transform parent = head.parent;
        Quaternion uprightHead = (parent != null ? parent.rotation : Quaternion.identity) * m_model.HeadPosed;
        Vector3 toPeer = LookedAt() - head.position;
        // Under 0.1 m the direction to the peer has no meaning, so the head rests.
        if (toPeer.sqrMagnitude < 0.01f) { head.rotation = uprightHead; return; }

        Quaternion frame = body.rotation;
        // The aim is taken in the body's frame, so a yaw and pitch of 0 mean straight along his
        // body.
        Vector3 aim = Quaternion.Inverse(frame) * toPeer.normalized;
        float yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
        float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
        LandingPath.HeadAim(yaw, pitch, out yaw, out pitch);

        float ny = yaw * Mathf.Deg2Rad, np = pitch * Mathf.Deg2Rad;
        Vector3 local = new Vector3(Mathf.Sin(ny) * Mathf.Cos(np), Mathf.Sin(np), Mathf.Cos(ny) * Mathf.Cos(np));
        // m_headFrame undoes the head bone's own forward and up, so the bone's face, not its local
        // z, is what points at the peer.
        Quaternion glance = Quaternion.LookRotation(frame * local, frame * Vector3.up) * m_headFrame;

        // The turn swings in between the resting pose and the glance.
        head.rotation = Quaternion.Slerp(uprightHead, glance, Mathf.Clamp01(look));
    }

    /// <summary>What the troll is looking round at: the summoner's own head, or where
    /// that peer stood when the order was made if the peer is no longer here.</summary>
    Vector3 LookedAt()
    {
        // A fresh lookup every frame rather than a held character.
        Player live = m_order.Summoner != 0 ? Player.GetPlayer(m_order.Summoner) : null;
        return live != null ? live.GetHeadPoint() : m_order.SummonerAt + Vector3.up * EyeHeight;
    }

    /// <summary>Drives the plume for this frame. <paramref name="off"/> holds it on the pad
    /// with no throttle.</summary>
    void DrivePlume(LandingSample sample, bool off = false)
    {
        if (m_plume == null) return;

        // The plume stays in descent up to 0.4 s into the turn, but never past half the gap to the
        // relight. With the turn at 5 s and the burn at 5.6 s it ends at 5.3 s.
        FlightPhase plumePhase;
        float throttle = sample.Throttle;
        // Before the start, or on the frame the picture was built, the plume sits on the pad with
        // no throttle.
        if (off || m_elapsed < 0) { plumePhase = FlightPhase.OnPad; throttle = 0f; }
        else if (sample.Phase == LandingPhase.Approach ||
                 sample.Phase == LandingPhase.Turn && m_elapsed < m_path.TurnTime +
                     Mathf.Min(DiveVoiceFade, 0.5f * (m_path.BurnTime - m_path.TurnTime)))
            plumePhase = FlightPhase.Descent;
        else if (sample.Phase == LandingPhase.Burn && !m_lit)
        {
            // The first frame of the burn is still held as descent, so the relight
            // comes on an edge.
            m_lit = true;
            plumePhase = FlightPhase.Descent;
        }
        else plumePhase = sample.Phase >= LandingPhase.Stand ? FlightPhase.OnPad : FlightPhase.Boost;

        try
        {
            m_plume.Drive(throttle, plumePhase, sample.Speed);

            // Every other plume of a stack gets the same drive.
            if (m_extra != null)
                for (int i = 0; i < m_extra.Length; i++)
                    if (m_extra[i] != null) m_extra[i].Drive(throttle, plumePhase, sample.Speed);
        }
        catch (Exception oops)
        {
            // Once per delivery, not once a frame under a broken build.
            WeaponsOfMassDestructionPlugin.Log.LogError($"[Summon] the plume failed and was switched off: {oops}");
            ReleasePlume();
        }
    }

    /// <summary>The camera shake the burn gives the audience in range.</summary>
    void Rumble(LandingSample sample)
    {
        // Only a frame that moves time shakes, and only from the burn on while the throttle is
        // over 1%.
        if (Time.deltaTime > 0f && sample.Throttle > 0.01f && sample.Phase >= LandingPhase.Burn)
        {
            // The throttle goes in as a cube root: 0.125 gives 0.5, so 0.35 before the distance
            // scale.
            float imparted = BurnShake * Mathf.Pow(Mathf.Clamp01(sample.Throttle), 1f / 3f)
                           * ShakeScale();
            // The strength is capped at m_carrier.
            if (imparted > 0.02f) FxLocal.ShakeTo(Mathf.Min(imparted, m_carrier), m_carrier, true);
        }
    }

    /// <summary>How strongly the rocket shakes the camera now: nothing out of reach or with
    /// shaking turned off, and at most 1.2 right at hand, scaled by the preference.</summary>
    float ShakeScale()
    {
        float setting = Settings.CameraShake != null ? Settings.CameraShake.Value : 1f;
        GameCamera camera = GameCamera.instance;
        // Written with ! so a NaN preference also counts as off.
        if (!(setting > 0.001f) || camera == null || m_model == null || m_model.Nozzle == null) return 0f;

        // By the size the picture is shown at.
        float size = BigNuke.Shown(m_order.Scale);
        float reach = ShakeRange * size;
        float distance = Vector3.Distance(m_model.Nozzle.position, ((Component)camera).transform.position);
        // At size 1 the reach is 70 m and strength is (70 − d) / 56. That gives 1.25 at the
        // nozzle, capped to 1.2, 1.0 at 14 m, and nothing from 70 m on.
        float strength = (reach - distance) / (4f * ShakeReference * size);
        if (!(strength > 0f)) return 0f;
        strength = Mathf.Min(strength, 1.2f);
        // The preference goes in as a cube root: 0.5 gives about 0.79.
        return strength * Mathf.Pow(setting, 1f / 3f);
    }

    /// <summary>The touchdown burst and blow, only where the picture is shown and the
    /// touchdown was <paramref name="seen"/>.</summary>
    void Touchdown(bool seen)
    {
        string ground = "none", sound = "none";
        if (m_shown && seen)
        {
            // The touchdown burst comes out from the spot, up by a share of his length.
            RocketFlight.GroundBurst(m_order.Spot, m_length * TouchdownBurst, out ground, out sound);

            // The blow of his landing: the shake scales with his size.
            float imparted = TouchdownJolt * ShakeScale();
            if (imparted > 0.02f) FxLocal.ShakeTo(imparted, 0f, false);
        }

        WeaponsOfMassDestructionPlugin.Log.LogInfo(Text(
            $"[Summon] touchdown at {Vec(m_order.Spot)} after {m_elapsed:F2} s (planned {m_path.TouchdownTime:F2} s) at {m_path.TouchdownSink:F1} m/s: dust={ground}, sound={sound}, top speed {m_topSpeed:F1} m/s, largest clock correction {m_largestCorrection * 1000.0:F1} ms, clock snaps {m_clockSnaps}, picture={m_look}"));
    }

    /// <summary>The departure: he vanishes where the picture is shown, the summoner's peer
    /// leaves the staff, and the delivery is ended.</summary>
    void Finish()
    {
        // Only one departure per delivery.
        if (m_over || m_finishing) return;
        m_finishing = true;

        string vanish = "none";
        string goneWith = "another peer's to leave";
        try
        {
            if (m_shown && m_model != null)
                vanish = Vanish(m_order.Spot + Vector3.up * (m_length * 0.5f));

            if (m_mine)
            {
                Player summoner = Player.GetPlayer(m_order.Summoner);
                Vector3 standFrom = (summoner != null ? ((Component)summoner).transform.position : m_order.SummonerAt) - m_order.Spot;
                // Standing within 0.3 m of the spot gives no side to face, so the staff is faced
                // back along his approach.
                if (Flat(standFrom) < 0.3f) standFrom = -m_heading;
                if (!DroppedStaff.StandNew(m_order.Spot, standFrom, m_order.Big, out goneWith))
                {
                    // A staff that was not left is forgotten, so the next summon is not
                    // refused against it.
                    Summon.ForgetLast(summoner);
                    goneWith = "NOT LEFT: " + goneWith;
                }
            }
        }
        finally
        {
            // Ended in finally, so a throw from the vanish or the staff still ends the delivery.
            // atItsEnd keeps End from warning or forgetting the order, and the throw then goes on
            // to Update.
            End(null, true);
        }

        WeaponsOfMassDestructionPlugin.Log.LogInfo(Text(
            $"[Summon] delivery over at {Vec(m_order.Spot)} after {m_elapsed:F2} s (planned {m_path.EndTime:F2} s): he vanished with {vanish}; the staff: {goneWith}"));
    }

    /// <summary>Lets the game's own vanishing sweep out where the staff is left. When that
    /// sweep is not to be had, a puff of green gas is let out from the plume's smoke
    /// instead.</summary>
    string Vanish(Vector3 middle)
    {
        try
        {
            // The game tells an effect by its prefab name.
            ZNetScene scene = ZNetScene.instance;
            GameObject burst = FxLocal.SpawnLocal(scene != null ? scene.GetPrefab(VanishEffect) : null, middle, Quaternion.identity, null);
            if (burst != null)
            {
                FxLocal.Strip(burst, FxLocal.Keep.Nothing);

                // Every part is gathered at the middle, and the whole is scaled to his length.
                foreach (UnityEngine.Transform part in burst.GetComponentsInChildren<UnityEngine.Transform>(true))
                    if (part != burst.transform) part.localPosition = Vector3.zero;
                // A 10 m troll grows the sweep by 10 / 5 = 2. Under 5 m it stays at 1, and it
                // never grows past three times the shown size.
                float grow = Mathf.Clamp(m_length / VanishFits, 1f, VanishMost * BigNuke.Shown(m_order.Scale));
                int systems = ParticleScale.ApplyAll(burst, grow, 1f);
                Destroy(burst, VanishLife);
                return Text($"{VanishEffect} (Odin's own; {systems} particle systems, x{grow:F1})");
            }

            // Without the game's own sweep: a puff of green gas from the plume's smoke,
            // let out once in world space.
            GameObject smoke = FxLocal.SpawnLocal(FlameSource.Smoke(), middle, Quaternion.identity, null);
            ParticleSystem gas = smoke != null ? smoke.GetComponent<ParticleSystem>() : null;
            if (gas == null)
            {
                if (smoke != null) Destroy(smoke);
                return "nothing (the game has neither 'vfx_odin_despawn' nor the plume's smoke)";
            }
            FxLocal.Strip(smoke, FxLocal.Keep.Nothing);
            // Cleared first so nothing the prefab has already let out shows with the puff.
            gas.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = gas.main;
            main.loop = false;
            main.playOnAwake = false;
            // World space: the burst stands where it was let out.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f * m_length, 0.6f * m_length);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f * m_length, 0.6f * m_length);
            main.startColor = new ParticleSystem.MinMaxGradient(GasPuffDark, GasPuffLight);
            var emission = gas.emission;
            // Emission is off, so the puffs from Emit below are all there is.
            emission.enabled = false;
            var shape = gas.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f * m_length;
            gas.Emit(GasPuffs);
            Destroy(smoke, VanishLife);
            return "a puff of his gas (the game has no 'vfx_odin_despawn')";
        }
        catch (Exception error)
        {
            return "nothing (" + error.GetType().Name + ": " + error.Message + ")";
        }
    }

    static readonly Color GasPuffDark = new Color(0.3f, 0.62f, 0.22f, 0.85f);
    static readonly Color GasPuffLight = new Color(0.55f, 1f, 0.35f, 0.9f);

    /// <summary>Takes his picture down, and this delivery along with it.</summary>
    void End(string why = null, bool atItsEnd = false)
    {
        // m_over is set before anything else, so a second End, or the OnDestroy that the Destroy
        // below brings, returns early instead of logging the delivery as removed before it was
        // over.
        if (m_over) return;
        m_over = true;
        s_live.Remove(this);
        DropPicture();

        // Anything but reaching the order's end names why it did not.
        if (!atItsEnd)
        {
            WeaponsOfMassDestructionPlugin.Log.LogWarning(Text(
                $"[Summon] the delivery ended {m_elapsed:F2} s in, before it was over: {why}{(m_mine ? ". No staff was left" : "")}."));

            // The summoner's order is forgotten, so another can be made.
            if (m_mine) Summon.ForgetLast(Player.m_localPlayer);
        }

        // Unity reads a destroyed component as null, so no second Destroy is asked for.
        if (this != null) Destroy(gameObject);
    }

    /// <summary>Takes the picture down, and the plumes along with it: they are released
    /// before the model goes.</summary>
    void DropPicture()
    {
        // This has to run while m_model is still set: ReleasePlume detaches a plume only if it
        // sits under the model, and with the field already cleared that check is skipped and
        // destroying the model takes the plume along.
        ReleasePlume();
        RocketModel model = m_model;
        m_model = null;
        m_shown = false;
        if (model != null) Destroy(((Component)model).gameObject);
    }

    /// <summary>Takes the plumes down and forgets them, so they cannot be released twice.</summary>
    void ReleasePlume()
    {
        Plume[] extra = m_extra;
        m_extra = null;
        if (extra != null)
        {
            foreach (Plume part in extra)
            {
                if (part == null) continue;
                try
                {
                    part.Release();
                    // Checked again after Release, which may have destroyed the plume.
                    if (part != null && m_model != null && ((Component)part).transform.IsChildOf(((Component)m_model).transform))
                        ((Component)part).transform.SetParent(null);
                }
                catch (Exception error)
                {
                    WeaponsOfMassDestructionPlugin.Log.LogWarning(
                        "[Summon] a plume of the stack could not be released: " + error.GetType().Name + ": " + error.Message);
                }
            }
        }

        Plume plume = m_plume;
        m_plume = null;
        if (plume == null) return;

        try
        {
            plume.Release();

            // A plume still under the model is detached, so dropping the model does
            // not take it along.
            if (plume != null && m_model != null && ((Component)plume).transform.IsChildOf(((Component)m_model).transform))
                ((Component)plume).transform.SetParent(null);
        }
        catch (Exception error)
        {
            WeaponsOfMassDestructionPlugin.Log.LogWarning(
                "[Summon] the plume could not be released: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>Whether this delivery is to be stopped: the world is gone, or it is still
    /// there well after its planned end.</summary>
    bool IsOverdue(out string why)
    {
        ZNet world = ZNet.instance;
        if (world == null) { why = "the world was closed"; return true; }

        double gone = world.GetTimeSeconds() - m_order.EndTime;
        why = gone > OverdueSeconds
            ? Text($"it was still there {gone:F1} s after its end") : null;
        return why != null;
    }

    /// <summary>False for a result carrying no number to count with or point at.</summary>
    static bool IsUsable(LandingSample sample) =>
        FxLocal.IsFinite(sample.Fraction) && FxLocal.IsFinite(sample.Height)
        && FxLocal.IsFinite(sample.NoseForward) && FxLocal.IsFinite(sample.NoseUp);

    /// <summary>The length of an offset on the ground plane.</summary>
    static float Flat(Vector3 offset)
    {
        offset.y = 0f;
        return offset.magnitude;
    }

    /// <summary>Formats a line the same on every machine.</summary>
    static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    static string Vec(Vector3 v) =>
        string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", v.x, v.y, v.z);
}
