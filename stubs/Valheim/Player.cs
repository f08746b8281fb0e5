// Stand-in for Valheim's Player: the local player's input, eitr, messages, attaching and doodad control.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs before the plug-in's scripts, so its attachment has placed the player before their own
/// LateUpdate moves him, and its controls reach a doodad before the doodad's Update.
/// </summary>
[DefaultExecutionOrder(-10)]
public partial class Player : Humanoid
{
    private const float WalkSpeed = 4f;
    private const float RunSpeed = 7f;
    private const float SneakSpeed = 1.6f;
    private const float InteractRange = 3f;
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_lastPlayerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private string m_playerName = "Tester";
    private long m_playerID;
    private float m_eitr = 100f;
    private float m_maxEitr = 100f;
    private Quaternion m_lookYaw = Quaternion.identity;
    private float m_lookPitch;
    private bool m_attached;
    private Transform m_attachPoint;
    private Transform m_attachPointCamera;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private IDoodadController m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = ++s_lastPlayerID;
        s_players.Add(this);
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
        }
        SetLookDir(transform.forward, 0f);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this))
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
        {
            if (player != null && player.m_playerID == playerID)
            {
                return player;
            }
        }
        return null;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public void SetPlayerName(string name)
    {
        m_playerName = name;
    }

    public override string GetHoverName()
    {
        return m_playerName;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    // ----- eitr

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    /// <summary>Adds (or with a negative amount takes) eitr, kept between 0 and the maximum of 100.</summary>
    public void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr);
    }

    public override bool HaveEitr(float amount)
    {
        return m_eitr >= amount;
    }

    public override void UseEitr(float amount)
    {
        AddEitr(-amount);
    }

    // ----- messages

    /// <summary>Shows the message on the local player's screen (MessageHud).</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (ReferenceEquals(this, m_localPlayer) && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool notify)
    {
        Message(type, msg, amount, icon);
    }

    // ----- looking

    public Quaternion GetLookYaw()
    {
        return m_lookYaw;
    }

    /// <summary>Sets the look and from it the yaw and the pitch (degrees, down positive); a free player turns to the yaw.</summary>
    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 0.000001f)
        {
            return;
        }
        dir = dir.normalized;
        base.SetLookDir(dir, transitionTime);
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 0.000001f)
        {
            m_lookYaw = Quaternion.LookRotation(flat.normalized, Vector3.up);
        }
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
        if (!m_attached)
        {
            transform.rotation = m_lookYaw;
        }
    }

    /// <summary>Patched by the plug-in (postfix); this stand-in plays no cutscenes of its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InCutscene()
    {
        return false;
    }

    // ----- attaching

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached)
        {
            return;
        }
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        m_attachPointCamera = cameraPos;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.useGravity = false;
            body.linearVelocity = Vector3.zero;
        }
        FollowAttachPoint();
    }

    /// <summary>Lets go: the player is put at the attach point plus the detach offset.</summary>
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.position + m_detachOffset;
        }
        m_attached = false;
        m_attachPoint = null;
        m_attachPointCamera = null;
        m_attachAnimation = "";
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.useGravity = true;
            body.linearVelocity = Vector3.zero;
        }
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public Transform GetAttachPoint()
    {
        return m_attachPoint;
    }

    public Transform GetAttachCameraPoint()
    {
        return m_attachPointCamera;
    }

    private void FollowAttachPoint()
    {
        if (m_attachPoint == null)
        {
            return;
        }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
        }
    }

    // ----- doodads

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    /// <summary>Patched by the plug-in (prefix); tells the controller that its player let go, and forgets it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        if (controller == null)
        {
            return;
        }
        m_doodadController = null;
        controller.OnUseStop(this);
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    protected override bool ReadyToAttack()
    {
        if (m_doodadController != null)
        {
            StopDoodadControl();
        }
        return m_doodadController == null;
    }

    /// <summary>Moves the player there at once (no loading screen); true.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        SetLookDir(rot * Vector3.forward, 0f);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
        }
        return true;
    }

    // ----- the frame

    /// <summary>
    /// The local player's hands: Use interacts with what he faces (or, while he steers a doodad,
    /// lets go of it through StopDoodadControl); the move keys steer the doodad, or walk him.
    /// </summary>
    protected override void Update()
    {
        base.Update();
        if (!ReferenceEquals(this, m_localPlayer) || IsDead())
        {
            return;
        }
        bool input = !InCutscene();
        Vector3 move = Vector3.zero;
        if (input)
        {
            move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
            if (move.sqrMagnitude > 1f)
            {
                move.Normalize();
            }
        }
        bool run = input && ZInput.GetButton("Run");
        bool use = input && ZInput.GetButtonDown("Use");
        if (m_doodadController != null)
        {
            if (!m_doodadController.IsValid() || use)
            {
                StopDoodadControl();
            }
            if (m_doodadController != null)
            {
                m_doodadController.ApplyControlls(move, GetLookDir(), run, false, false);
            }
            return;
        }
        if (use)
        {
            Interact();
        }
        if (!m_attached && move.sqrMagnitude > 0f)
        {
            Walk(move, run);
        }
    }

    private void LateUpdate()
    {
        if (m_attached)
        {
            if (m_attachPoint == null)
            {
                AttachStop();
            }
            else
            {
                FollowAttachPoint();
            }
        }
        if (m_eye != null)
        {
            m_eye.rotation = Quaternion.LookRotation(GetLookDir());
        }
    }

    private static float Axis(string positive, string negative)
    {
        return (ZInput.GetButton(positive) ? 1f : 0f) - (ZInput.GetButton(negative) ? 1f : 0f);
    }

    /// <summary>What the crosshair rests on within reach: the first thing a ray from the eye along the look hits, other than the player.</summary>
    public GameObject GetHoverObject()
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "item",
            "character", "character_net", "terrain", "vehicle");
        RaycastHit[] hits = Physics.RaycastAll(GetHeadPoint(), GetLookDir(), InteractRange, mask, QueryTriggerInteraction.Ignore);
        if (hits == null)
        {
            return null;
        }
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider != null && !hit.collider.transform.IsChildOf(transform))
            {
                return hit.collider.gameObject;
            }
        }
        return null;
    }

    /// <summary>Uses what the crosshair rests on, if it is an Interactable.</summary>
    private void Interact()
    {
        GameObject hover = GetHoverObject();
        Interactable target = hover != null ? hover.transform.GetComponentInParent<Interactable>() : null;
        if (target != null)
        {
            target.Interact(this, false, false);
        }
    }

    /// <summary>Walks along the look yaw, kept on the ground or the floor below.</summary>
    private void Walk(Vector3 move, bool run)
    {
        float speed = GetWalk() ? SneakSpeed : run ? RunSpeed : WalkSpeed;
        Vector3 at = transform.position + m_lookYaw * move * (speed * Time.deltaTime);
        int ground = LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "vehicle");
        if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 50f, ground, QueryTriggerInteraction.Ignore))
        {
            at.y = hit.point.y;
        }
        transform.position = at;
    }
}
