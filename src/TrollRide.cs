using System;

using System.Runtime.CompilerServices;

using UnityEngine;



namespace WeaponsOfMassDestruction;



/// <summary>

/// A player, alive and sitting, on the troll's back as the rocket carries him up and into the ground.

///

/// This is the real Valheim sit on the real troll: the player is attached to a marker on the rocket, as on a boat

/// (the same <see cref="Character.AttachStart"/> and <see cref="IDoodadController"/> that nothing in this game's

/// source ever calls, and that every mod about sitting uses), and the marker is the troll's back - the pose

/// carries the marker with the particular model's spine under the marker, so the player is sitting, motionless, on

/// the troll's back as the rocket flies; he is put on the ground at ground zero, alive, at the instant of impact,

/// and turned free. No black, no fade to nothing, no players frozen invisibly in the air.

///

/// The marker: the flight is ordered with its rider, the middle of the rocket along its long axis, on the troll's

/// spine; one stands up (played, or-controlled, or host-run) on the troll as he is in the world the moment he

/// comes up, and he is taken up before the rocket is, and taken to the game's end of any story: put on the ground

/// or dead at the instant the rocket lands, or the alarm comes on and the rocket is thrown away and ground zero

/// is where it was going. What is left is nothing.

///

/// The view: the marker is nobody's body, so there is no head to ride with; this mode is the game's mode for

/// being some way from the player - it keeps track of the player's own view the way the players' spectator

/// camera does, to pick where the camera looks and the direction the player is told he is facing from (never to

/// turn the rocket: its picture is only ever the baked picture, so the aiming settles on the recorded point).

/// His position (Character.AttachStop only puts him where he was attached, at the place in the world it has in

/// his frame) is put by a LateUpdate that runs after the game's attachment has run, and his own velocity is

/// removed: there is no time to be held up, and none to be held back.

/// </summary>

public sealed class TrollRide : MonoBehaviour, IDoodadController

{

    private const string ObjectName = "WMD_TrollRide";

    private const string SitAnimation = "attach_chair";



    // how long, at most, on one game clock, to wait for the player the command gave and the flight to come before

    // this one is let go (its own object, like every wait in this mod that has one)

    private const float WaitMost = 6f;



    // the player hops straight onto the rocket, from the ground, the moment he is in the world on the way up

    // (whether someone handed him over or he stood up on his own), until the rocket has come off the ground

    private const float HopSeconds = 0.9f;

    private const float HopHeight = 6f;

    private const float HopBeforeRisen = 0.5f;



    // the rider's spot on the troll: the middle of the rocket, sat along its long axis (the back side),

    // so the player's feet are by the middle of his pelt, not at his head

    private const float BackOut = 1.2f;

    private const float AlongSpine = 0f;



    // the outside view for the ride: the troll's usual between-the-players distance

    private const float CamDistance = 16f;

    private const float CamClearance = 2f;

    private const float DropAbove = 0.6f;



    private static TrollRide? s_current;



    private Player? m_player;

    private long m_playerId;

    private RocketFlight? m_flight;

    private RocketModel? m_model;

    private Transform? m_spineA;

    private Transform? m_spineB;

    private Transform? m_camera;

    private Transform? m_heading;



    private float m_madeAt; // time.time at Hand, or -1

    private float m_riseSeconds; // the ground rise, from the order (out of the fair window makes no sense)

    private double m_startTime;

    private float m_attachedAt = -1f;

    private float m_hopAt = -1f;

    private float m_toImpact = float.NaN;

    private Vector3 m_hopFrom;

    private Vector3 m_velocity;

    private string m_how = "";

    private bool m_ended;

    private bool m_told;

    private bool m_letGo;



    /// <summary>Whether this ride is under way and belongs to this player (for the documentary's reporting).</summary>

    internal static bool Rides(Player player)

    {

        // Only the single current ride is checked.
        return s_current != null && !s_current.m_ended && player != null && ReferenceEquals(s_current.m_player, player);

    }



    /// <summary>The on-demand command: this player GETS ON THIS TROLL THE MOMENT HE IS IN THE WORLD (whether the mod handed him on or he stood up on his own) - in the world, by himself or given to host-run enemies (the command is the ride requested); the rocket waits for him, held on the ground on the troll, while the shell is cooked.</summary>

    internal static void Hand(Player? player)

    {

        try

        {

            if (player == null) { return; }

            // Exceptions are logged and swallowed, so a ride that fails to start never stops the
            // command.
            Current(player.GetPlayerID()).TakePlayer(player);

        }

        catch (Exception e)

        {

            WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Ride] could not be begun: {e.GetType().Name}: {e.Message}");

        }

    }



    /// <summary>Done by the rocket that is riding this troll, as it flies: hand over this very ride, and say where the troll the order named is, so the flight holds the player on it until he is taken onto it (a ride clinging to a flight that is not his and one waiting for a player the flight does not know are the same stray, by another name).</summary>

    internal static TrollRide? Join(RocketFlight flight, RocketModel model, LaunchOrder order)

    {

        try

        {

            Player me = Player.m_localPlayer;

            // an order with a rider names him; one for this player and this flight finds the ride the launcher

            // made for him on this machine (not by a player list the order does not have)

            if (order.Rider == 0 || me == null || me.GetPlayerID() != order.Rider || flight == null || model == null) { return null; }

            // Current returns the ride Hand made for this player while it is open, and otherwise a
            // new ride that waits for Hand.
            TrollRide ride = Current(order.Rider);

            ride.m_flight = flight;

            ride.m_model = model;

            ride.m_startTime = order.StartTime;

            ride.m_riseSeconds = order.Rise;

            // the outside view behind the troll's back: the player rode him head to toe along his spine;

            // his back is the RIGHT hand direction of his flight (the flight's back is on the port side),

            // aimed the same way the picture flies (the bearing at the rider's own height), so I orbit to his right

            Vector3 heading = order.Target - order.Pad;

            // Only the horizontal bearing counts. A target straight above the pad gives no
            // heading, and the rotation is left as it was.
            heading.y = 0f;

            if (heading.sqrMagnitude > 0.0001f && ride.m_heading != null)

            {

                ride.m_heading.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up);

            }

            // The spine bones are searched under the visual when there is one, depth-first, and
            // the first match is taken.
            Transform? visualRide = model.Visual != null ? model.Visual : model.transform;

            ride.m_spineA = Find(visualRide, "Spine1");

            ride.m_spineB = Find(visualRide, "Spine2");

            ride.m_how = ride.m_spineA != null && ride.m_spineB != null ? "on his back between Spine1 and Spine2" : "on his back by his rocket's middle (no spine found)";

            WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Ride] the troll to {RocketLauncher.Show(order.Target)} carries this player: they hop onto him as he comes up ({ride.m_how})."));

            return ride;

        }

        catch (Exception e)

        {

            WeaponsOfMassDestructionPlugin.Log.LogWarning($"[Ride] no ride on this troll: {e.GetType().Name}: {e.Message}");

            return null;

        }

    }



    /// <summary>The ride recorded for this player (making the one, if it is not there: the NPC's own stand-up sets it first).</summary>

    private static TrollRide Current(long playerId)

    {

        // There is one ride at a time: an open ride for the same player is reused, so Hand and
        // Join meet on one object in either order.
        if (s_current != null && !s_current.m_ended && s_current.m_playerId == playerId) { return s_current; }



        // A ride for another player, or an old one, is ended and released before the new one
        // replaces it.
        if (s_current != null) { s_current.Finish("another ride took its place", false, Vector3.zero); }

        GameObject go = new GameObject(ObjectName);

        TrollRide ride = go.AddComponent<TrollRide>();

        ride.m_playerId = playerId;

        ride.m_madeAt = Time.time;

        // The camera and heading objects are separate roots, not children, so OnDestroy has to
        // remove them itself.
        GameObject cam = new GameObject("WMD_TrollRide_camera");

        ride.m_camera = cam.transform;

        ride.m_heading = new GameObject("WMD_TrollRide_heading").transform;

        s_current = ride;

        return ride;

    }



    /// <summary>The player goes onto the rocket from wherever he is: put him on its back, let the game's attachment hold him (and frozen in several ways, as the spinning model beneath him does), and turn his controller over to this mode so the usual controls do not move him.</summary>

    private void TakePlayer(Player player)

    {

        // A second Hand for the same ride is ignored, and the first player stays.
        if (m_ended || m_player != null) { return; }

        m_player = player;

        // The attach point starts where he stands, so attaching does not move him before the hop.
        transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);

        // a who-commands player is still facing the way he stood on the ground: his still flight is set to that way

        // (and his picture, and where he is told he is facing - it is not the attacker's, for a sit there is none)

        if (m_heading != null && m_flight == null)

        {

            Vector3 fw = player.transform.forward;

            fw.y = 0f;

            m_heading.rotation = fw.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(fw.normalized, Vector3.up) : Quaternion.identity;

        }

        Camera? cam = Utils.GetMainCamera();

        if (cam != null)

        {

            // The outside camera starts from the current view, and PlaceCamera moves it from then
            // on.
            m_camera!.SetPositionAndRotation(cam.transform.position, cam.transform.rotation);

        }

        // m_camera is given to the attachment as its camera transform; PlaceCamera moves that
        // object.
        player.AttachStart(transform, null, true, false, false, SitAnimation, Vector3.zero, m_camera);

        player.StartDoodadControl(this);

        m_attachedAt = Time.time;

    }



    /// <summary>Every frame, before the game's update: the rocket's own state (the rider is motionless) and its motion (for removing this player's own).</summary>

    internal void Follow(Vector3 velocity, float toImpact)

    {

        // Before Join there is no model, so nothing runs.
        if (m_ended || m_model == null) { return; }

        try

        {

            m_velocity = velocity;

            m_toImpact = toImpact;

            if (m_player == null) { return; } // between a who-commands player going and another being picked up

            // ON THE TROLL WHILE HE IS IN THE WORLD, no matter how he went up - handed on from the ground, or up of his own - until the rocket has come off it

            BackSeat(out Vector3 seat, out Quaternion turn);

            // Seconds since the order's StartTime, by RocketFlight.NetSeconds. With no ZNet this
            // stays 0, which holds the hop back unless the rise is 0.5 s or less.
            float aged = ZNet.instance != null ? (float)(RocketFlight.NetSeconds(ZNet.instance) - m_startTime) : 0f;

            // nothing is on the ground while it is rising: no player either

            float risen = Mathf.Max(0f, m_riseSeconds - HopBeforeRisen);

            if (aged < risen)

            {

                PlaceCamera();

                return;

            }

            // A negative m_hopAt means the hop has not begun; it is set once, so the start point
            // and the log line are taken a single time.
            if (m_hopAt < 0f)

            {

                m_hopAt = Time.time;

                m_hopFrom = transform.position;

                if (!m_told)

                {

                    // The message is shown only once per ride.
                    m_told = true;

                    m_player.Message(MessageHud.MessageType.Center, "To your death!");

                }

                WeaponsOfMassDestructionPlugin.Log.LogInfo(Text($"[Ride] the player hops {Vector3.Distance(m_hopFrom, seat):0.0} m onto his back."));

            }

            // Progress through the 0.9 s hop: 0.45 s in gives u = 0.5. Hop is handed the elapsed
            // seconds, not u.
            float u = (Time.time - m_hopAt) / HopSeconds;

            if (u < 1f)

            {

                float sweep;

                float rise;

                SubRules.Hop(u * HopSeconds, HopSeconds, HopHeight, out sweep, out rise);

                // The slerp starts from this frame's rotation rather than the one at the start, so
                // the turn closes faster than sweep alone would give.
                transform.SetPositionAndRotation(Vector3.Lerp(m_hopFrom, seat, sweep) + Vector3.up * rise, Quaternion.Slerp(transform.rotation, turn, sweep));

            }

            else

            {

                // After the hop he is held exactly on the seat, which follows the model every
                // frame.
                transform.SetPositionAndRotation(seat, turn);

            }

            PutPlayer();

            PlaceCamera();

        }

        catch (Exception e)

        {

            WeaponsOfMassDestructionPlugin.Log.LogError($"[Ride] failed and lets go: {e}");

            Finish("an error (above)", false, Vector3.zero);

        }

    }



    /// <summary>Until the flight is taken over, just hold him up: nothing else to turn him into a player.</summary>

    private void Update()

    {

        if (m_ended) { return; }

        try

        {

            if (ZNetScene.instance == null)

            {

                Finish("the world closed", false, Vector3.zero);

                return;

            }

            // Both the player and the flight must arrive within 6 s of this ride's making, by
            // Time.time, or the ride ends.
            if ((m_player == null || m_flight == null) && Time.time - m_madeAt > WaitMost)

            {

                Finish(m_player == null ? "no player was handed to it" : "his flight never came", false, Vector3.zero);

                return;

            }

            if (m_player != null)

            {

                // Being attached to any other point counts as being let go.
                if (m_player.IsDead() || !m_player.IsAttached() || m_player.GetAttachPoint() != transform)

                {

                    // he went to the ground (died or the game let him go): the ride is done, the rocket is not his

                    Finish(m_player.IsDead() ? "the player died on him" : "the game let go of the player", false, Vector3.zero);

                    return;

                }

            }

            // while the picture is not flying (the alarm came: it is thrown away and he is let go at the turning):

            // still put his view outside him, so it never goes on him back that the alarm came

            // (his picture DOES fly when he stands up of his own, so his head comes from it, over that)

            if (m_player != null && m_flight == null) { PlaceCamera(); }

        }

        catch (Exception e)

        {

            WeaponsOfMassDestructionPlugin.Log.LogError($"[Ride] failed and lets go: {e}");

            Finish("an error (above)", false, Vector3.zero);

        }

    }



    /// <summary>After the game's attachment has put the player where he was attached (in the troll's world, where it ended up): put him on the back of the troll exactly, with the rocket's own motion (no time to be held up, and none to be held back).</summary>

    private void LateUpdate()

    {

        // Until the hop begins, the game's attachment alone holds him at the point where he was
        // taken.
        if (m_ended || m_player == null || m_hopAt < 0f) { return; }

        PutPlayer();

    }



    /// <summary>Where the back is, and the way the player lies there, from the troll in the world: from his spine when the model has one (between the tips, so the pelt curves under him head to toe), else his length along his flight; the model's own angle and size are in it.</summary>

    private void BackSeat(out Vector3 seat, out Quaternion turn)

    {

        Transform visual = m_model!.Visual != null ? m_model.Visual : m_model.transform;

        float scale = m_model.Body != null ? m_model.Body.lossyScale.y : 1f;

        // A NaN or near-zero scale would put the seat on the spine itself, so 1 is used instead.
        if (float.IsNaN(scale) || scale <= 0.01f) { scale = 1f; }

        Vector3 toHead = visual.forward; // along his spine (his up is laid along the rocket's forward)

        Vector3 back = visual.up;

        // Between the two spine bones when both were found; otherwise halfway along the model's
        // forward axis, for example 5 m out for a Length of 10.
        Vector3 middle = m_spineA != null && m_spineB != null ? 0.5f * (m_spineA.position + m_spineB.position) : m_model.transform.position + m_model.transform.forward * (0.5f * m_model.Length);

        // Out from the spine by 1.2 m times the body's height scale: at scale 2 the seat is 2.4 m
        // from the middle. AlongSpine is 0, so that term adds nothing.
        seat = middle + back * (BackOut * scale) + toHead * (AlongSpine * scale);

        // sitting up, head first: lying on his back (face up) and level, turned to the way he is going (they ARE his)

        turn = Quaternion.LookRotation(toHead, back);

    }



    /// <summary>Put the player on the troll's back (after the game's attachment has put him where he was): velocity removed (his controller frozen too, as the canoe and the dragon levitation do).</summary>

    private void PutPlayer()

    {

        if (m_player == null) { return; }

        m_player.transform.SetPositionAndRotation(transform.position, transform.rotation);

        Rigidbody? body = m_player.GetComponent<Rigidbody>();

        if (body != null && !body.isKinematic)

        {

            // He gets the rocket's velocity rather than zero, so the physics step between frames
            // carries him along with the seat instead of leaving him behind it; kinematic bodies
            // are not touched.
            body.linearVelocity = m_velocity;

            body.angularVelocity = Vector3.zero;

        }

    }



    /// <summary>His own view, off his head. A ride where his own picture does not fly (he stood up of his own, so the mod did not time him, or the alarm came) has no head to turn with, so his view is placed outside him instead: behind the direction he is looking in.</summary>

    private void PlaceCamera()

    {

        if (m_player == null || m_camera == null) { return; }

        Vector3 look = TrollSub.LookOf(m_player);

        // With no look direction from TrollSub.LookOf, the camera falls back to the seat's
        // forward, so Normalize never works on a zero vector.
        if (look.sqrMagnitude < 0.0001f) { look = transform.forward; }

        look.Normalize();

        Vector3 him = transform.position;

        Vector3 at = him - look * CamDistance;

        // above the ground where it is, the game's own convention (he never goes there: the rocket falls with him to the ground)

        float floor = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground) && ground > floor)

        {

            floor = ground;

        }

        floor += CamClearance;

        if (at.y < floor) { at.y = floor; }

        // The camera looks at a point 4 m past the rider along the view, not at him; if that
        // direction has no length, the camera keeps its rotation.
        Vector3 toLook = him + look * 4f - at;

        m_camera.SetPositionAndRotation(at, toLook.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toLook, Vector3.up) : m_camera.rotation);

    }



    /// <summary>The ride is over and the player is put on the ground at ground zero, alive (if he is still riding): at the rocket's landing.</summary>

    internal void End(bool landed, Vector3 groundZero)

    {

        Finish(landed ? "he landed" : "his picture ended before he landed", landed, groundZero);

    }



    /// <summary>Normal again: turn the player free (his own motion reset, and the game's own attachment ended in this mod's view, the doodad control handed back to whoever had it): alive, back on his own feet, where the rocket came down when he is still riding - or off the troll where he is, when the alarm came or the rocket fell before the ride did (a dead troll still has his back: the player goes onto it, never into the world).</summary>

    private void Finish(string why, bool landed, Vector3 groundZero)

    {

        if (m_ended) { return; }

        // Set before anything else: Destroy below runs OnDestroy, which calls Finish again only
        // while m_ended is false, so this flag keeps the release and the log line to a single run.
        m_ended = true;

        Player? player = m_player;

        m_player = null;

        m_letGo = true;

        try

        {

            if (player != null)

            {

                // Only the control this ride gave is stopped; a doodad control belonging to
                // something else is left alone.
                if (ReferenceEquals(player.GetDoodadController(), this)) { player.StopDoodadControl(); }

                if (player.IsAttached() && player.GetAttachPoint() == transform)

                {

                    // Moving this object before AttachStop is what sets him down at ground zero,
                    // 0.6 m up, since he is let go where the attach point is; when landed is false
                    // he is let go wherever the seat was.
                    if (landed) { transform.position = groundZero + Vector3.up * DropAbove; }

                    player.AttachStop();

                }

                Rigidbody? body = player.GetComponent<Rigidbody>();

                if (body != null && !body.isKinematic) { body.linearVelocity = Vector3.zero; }

            }

        }

        catch (Exception e)

        {

            // the player, the world or the game may be being shut down while the ride ends: still over

            WeaponsOfMassDestructionPlugin.Log.LogInfo($"[Ride] the player was not let go cleanly (the game closing?): {e.GetType().Name}: {e.Message}");

        }

        WeaponsOfMassDestructionPlugin.Log.LogInfo($"[Ride] over: {why}{(landed ? Text($"; the player is put down at ground zero {RocketLauncher.Show(groundZero)}, in his blast") : "")}{(m_attachedAt >= 0f ? Text($"; they rode {Time.time - m_attachedAt:0.0} s") : "")}.");

        if (ReferenceEquals(s_current, this)) { s_current = null; }

        Destroy(gameObject);

    }



    /// <summary>If the object is removed without the ride ending (the game shutting down, the world unloaded): free the player.</summary>

    private void OnDestroy()

    {

        if (!m_ended)

        {

            Finish("its object was destroyed", false, Vector3.zero);

        }

        // This also runs after Finish, since Finish ends with Destroy.
        if (m_camera != null) { Destroy(m_camera.gameObject); }

        if (m_heading != null) { Destroy(m_heading.gameObject); }

        if (ReferenceEquals(s_current, this)) { s_current = null; }

    }



    // is the player that is with me picked up (the command was given to somebody else): records it (for the launcher's table)

    internal bool LetGo(Player player)

    {

        // True once the ride has let go or ended, and for any player other than this ride's own.
        return m_letGo || m_ended || !ReferenceEquals(player, m_player);

    }



    // the ride is not anything's own to turn : the game may still stop any doodad control it knows

    public void OnUseStop(Player player)

    {

    }



    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)

    {

        // the rocket's own motion decides where the player is (Follow), not his controls

    }



    // turns the player the way the troll is going (additionally): the player is told where he is facing, so his

    // torch - pointed ahead in his own game - is a torch on him coming out of the ground (nothing independent)

    public Component? GetControlledComponent()

    {

        // The heading object is what the game is told he controls, so his reported facing is the
        // flight's bearing, or his own facing if no flight had come when he was taken.
        return m_heading != null ? m_heading : this;

    }



    public Vector3 GetPosition()

    {

        return transform.position;

    }



    public bool IsValid()

    {

        // this != null uses Unity's check, so a destroyed ride reports itself invalid.
        return this != null && !m_ended && m_player != null;

    }



    // the named object under the troll (anywhere in the visual), or null

    private static Transform? Find(Transform? under, string name)

    {

        if (under == null) { return null; }

        if (under.name == name) { return under; }

        for (int i = 0; i < under.childCount; i++)

        {

            Transform? found = Find(under.GetChild(i), name);

            if (found != null) { return found; }

        }

        return null;

    }



    /// <summary>
    /// Invariant culture keeps the decimal point a dot in the log, whatever the machine's locale.
    /// </summary>
    private static string Text(System.FormattableString text) => text.ToString(System.Globalization.CultureInfo.InvariantCulture);

}
