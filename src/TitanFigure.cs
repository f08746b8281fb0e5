/*
 * Builds a giant troll figure from the game's troll prefab and moves it every frame. TryBuild
 * checks the holder and prefab and has TrollRocket make and pose a copy. Make then records the
 * bones that blend between a rocket pose and a standing pose, lowers and measures the arms, and
 * places the eye, mouth and butt points. It also cuts the body and hair meshes so a belly flap and
 * eye windows can be shown or hidden. Callers set Stand, Belly, Mouth, ArmsOut, HandSpin, HeadNod,
 * MouthGlow and LookAt, and LateUpdate applies them in a fixed order. Created meshes and materials
 * are recorded in an Owned entry in a static list and destroyed with the figure or by a later
 * Purge
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponsOfMassDestruction
{
  internal sealed class TitanFigure : MonoBehaviour
  {
    /// <summary>
    /// Parallel to Outward: bone names are built as Sides[i] plus "Arm", "ForeArm" and so on, and
    /// index 0 is the left side with outward sign -1
    /// </summary>
    private static readonly string[] Sides = new[] { "Left", "Right" };
    private static readonly float[] Outward = new[] { -1f, 1f };
    private static readonly string[] EyeBones = new[] { "LeftEye", "RightEye" };
    /// <summary>
    /// Both are in the troll's own space and are turned into the world by the troll's transform in
    /// MakePoints; ButtOut is normalised there
    /// </summary>
    private static readonly Vector3 ButtAt = new Vector3(0f, 2.6f, -0.72f);
    private static readonly Vector3 ButtOut = new Vector3(0f, -0.62f, -0.78f);
    /// <summary>
    /// Every successfully built figure's Owned entry, kept here so Purge can still destroy the
    /// assets of a figure that is gone
    /// </summary>
    private static readonly List<Owned> s_owned = new List<Owned>();

    /// <summary>
    /// Degrees out from straight down for the upper arm in Make; the forearm and hand hang
    /// ForearmExtra further out, 10 degrees in all
    /// </summary>
    private const float HangOut = 6f;
    private const float ForearmExtra = 4f;

    /// <summary>
    /// These are the z parts of the hanging direction before Hanging normalises it, not angles
    /// </summary>
    private const float ArmsForward = 0.12f;
    private const float ForearmForward = 0.192f;

    private const string BodyMesh = "Body";
    private const string HairMesh = "Hair";

    /// <summary>
    /// Used both as the angle in degrees below which a bone counts as unmoved between the two
    /// poses, and as the least figure height that gets a fit scale
    /// </summary>
    private const float SamePose = 0.01f;
    private const string JawBone = "Jaw";

    // How far his jaw drops with his mouth wide open
    private const float MouthOpenDegrees = 30f;

    /// <summary>
    /// Sign of the jaw's turn about its own x axis: with MouthOpenDegrees 30 the jaw turns by -30
    /// degrees at a fully open mouth
    /// </summary>
    private const float MouthOpenSign = -1f;

    // How fast his mouth opens and shuts (full openings per second)
    private const float MouthPerSecond = 4f;

    /// <summary>
    /// InsideFits checks both the head's turn angle and its nod angle against this tolerance
    /// </summary>
    private const float HeadStraightDegrees = 0.5f;

    /// <summary>
    /// Name of the material float that InsideLit raises to 1 on copies of the body's materials
    /// </summary>
    private const string TwoSidedNormals = "_TwoSidedNormals";
    /// <summary>
    /// The HeadNod value at which the chin lifts by the gaze-down angle plus 15 degrees, because
    /// m_nodPerUnit is (gazeDown + 15) / NodFull. With the fallback gaze of 8.5 that gives about
    /// 0.336 degrees per unit: HeadNod 70 lifts 23.5 degrees and the cap of 80 lifts about 26.9
    /// </summary>
    private const float NodFull = 70f;
    private const float MaxHeadNod = 80f;

    // How far his gaze is taken to point below his front when the bones to measure it are missing
    private const float GazeDownFallback = 8.5f;

    /// <summary>
    /// These three are in the troll's own units and are multiplied by the troll's lossy y scale in
    /// MakePoints
    /// </summary>
    private const float MouthAhead = 1.01f;
    private const float MouthUp = 0.03f;
    private const float MouthDrop = 0.11f;
    /// <summary>
    /// How far past the last middle finger joint the fingertip is taken, in lengths of that last
    /// joint, by Tip
    /// </summary>
    private const float TipBeyond = 2f;
    /// <summary>
    /// Passed to PointBone when the shoulder is aimed upward, where the other arm bones get 180
    /// </summary>
    private const float ArmsOutShoulderLift = 10f;
    /// <summary>
    /// Share of the palm's twist put into the upper arm; the forearm takes the rest
    /// </summary>
    private const float TwistAtShoulder = 0.5f;

    // The light and glow in his mouth
    private const string GlowPrefab = "lightningAOE";
    /// <summary>
    /// Name of the child of the GlowPrefab object that FxLocal.FindChild looks up
    /// </summary>
    private const string GlowChild = "glow";
    private const float GlowRange = 16f;
    private const float GlowIntensity = 7f;
    private const float GlowSize = 6f;
    private const float GlowAlpha = 0.6f;
    /// <summary>
    /// Render queue set on the glow's material copy
    /// </summary>
    private const int GlowQueue = 3970;
    private static readonly Color GlowColour = new Color(0.62f, 0.86f, 1f);

    // The blur of his spinning hands: from which rate (deg/s) it shows, and at which it is full
    private const float BlurFrom = 240f;
    /// <summary>
    /// Strength ramps linearly between the two rates: 480 deg/s gives (480 - 240) / 480 = 0.5
    /// </summary>
    private const float BlurFull = 720f;

    /// <summary>
    /// Seconds a blur puff lives, times a jitter between 0.9 and 1.1
    /// </summary>
    private const float BlurLife = 0.16f;
    /// <summary>
    /// Where puffs sit along the wrist-to-fingertip vector, as fractions of it; each sweep step
    /// emits one puff per radius
    /// </summary>
    private static readonly float[] BlurRadii = new[] { 0.45f, 0.82f };
    /// <summary>
    /// Sweep steps per arm per frame, so each arm emits BlurSteps times BlurRadii.Length = 6 puffs
    /// a frame
    /// </summary>
    private const int BlurSteps = 3;
    private const float BlurSize = 0.42f;
    private const float BlurAlpha = 0.1f;
    private static readonly Color BlurColour = new Color(0.42f, 0.48f, 0.56f);
    /// <summary>
    /// The blur system's maxParticles, the most puffs alive at once
    /// </summary>
    private const int BlurMost = 600;

    /// <summary>
    /// One arm's bones, found by name in MakeArms; only arms with Upper, Fore, Hand and Finger1 are
    /// kept in m_arms
    /// </summary>
    private sealed class Arm
    {
      /// <summary>
      /// Shoulder, Finger2 and Finger3 may be null: PoseArms skips the shoulder, and Tip falls back
      /// to Finger1
      /// </summary>
      public Transform Shoulder, Upper, Fore, Hand, Finger1, Finger2, Finger3;

      // The way his palm faces, in the hand's own space
      public Vector3 PalmLocal;

      // -1 for the left arm, 1 for the right
      public float Outward;
    }

    // One skinned mesh of his, cut: its copy, the triangle lists of each look (flap shut or open, with
    // or without the eye windows), and the flap's own renderer
    private sealed class Skin
    {
      /// <summary>
      /// The troll's own renderer, whose sharedMesh Cut replaces with Copy
      /// </summary>
      public SkinnedMeshRenderer Renderer;
      /// <summary>
      /// The cut mesh, owned by the figure; Draw swaps its triangle lists in place
      /// </summary>
      public Mesh Copy;

      /// <summary>
      /// Indexed [look][submesh]: look is 1 when the flap is open plus 2 when the eye windows show,
      /// so four looks, each with one triangle list per submesh
      /// </summary>
      public int[][][] States;

      /// <summary>
      /// Parented to the hinge and enabled only while the belly is open; null when the cut found no
      /// flap pieces
      /// </summary>
      public MeshRenderer Flap;

      // The finished cut, for the log
      public string Note;
    }

    // What he owns and must destroy when he goes: his meshes and materials
    private sealed class Owned
    {
      /// <summary>
      /// Null only until the component is added; once the figure is destroyed, Unity's overloaded
      /// comparison makes it read as null, which is what Purge tests
      /// </summary>
      public TitanFigure Figure;

      /// <summary>
      /// Meshes and materials created for this figure, destroyed together by DestroyAssets
      /// </summary>
      public readonly List<UnityEngine.Object> Assets = new List<UnityEngine.Object>();
    }

    // The bones blended between the rocket pose and the standing pose
    private Transform[] m_posed = new Transform[0];
    /// <summary>
    /// m_rocket and m_standing are parallel to m_posed: entry i holds the local rotations of bone
    /// m_posed[i] in the two poses
    /// </summary>
    private Quaternion[] m_rocket = new Quaternion[0];
    private Quaternion[] m_standing = new Quaternion[0];

    /// <summary>
    /// Inverse of the look rotation built from the head's ahead and up vectors: TurnHead multiplies
    /// an aim rotation by it to get a head bone rotation, and MakePoints uses its inverse to read
    /// the head's forward
    /// </summary>
    private Quaternion m_headFrame = Quaternion.identity;

    /// <summary>
    /// The body's skin first, then the hair's if it could be cut
    /// </summary>
    private Skin[] m_skins = new Skin[0];

    /// <summary>
    /// Used only when the jaw is not among the posed bones; otherwise Pose rewrites the jaw each
    /// frame and MoveJaw reads its current rotation
    /// </summary>
    private Quaternion m_jawRest = Quaternion.identity;
    /// <summary>
    /// The head's eased turn, held in the figure's own frame; identity means straight ahead
    /// </summary>
    private Quaternion m_turn = Quaternion.identity;

    private Transform m_leftEye;
    private Transform m_rightEye;
    /// <summary>
    /// Parent of the flap meshes; OpenBelly turns it about its local x axis, which swings the flap
    /// open
    /// </summary>
    private Transform m_hinge;

    private Owned m_owned;

    // The jaw, if his rigging has one
    private Transform m_jaw;
    /// <summary>
    /// Whether the jaw is in m_posed, which decides where MoveJaw reads the jaw's rest turn
    /// </summary>
    private bool m_jawPosed;
    private float m_stand;
    private float m_belly;
    /// <summary>
    /// m_mouth is the target set by callers; m_mouthNow eases toward it in MoveJaw
    /// </summary>
    private float m_mouth;
    private float m_mouthNow;
    private bool m_eyeWindows;

    // What his head is aimed at in the world, to be turned toward
    private System.Nullable<Vector3> m_lookAt;

    // Once anything has gone wrong, the figure stops being moved
    private bool m_broken;

    // Which look the skin has been drawn as, -1 until the first draw
    private int m_drawn = -1;

    // Whether the belly was open on the last update
    private bool m_flapWasOpen;

    private float m_armsOut;
    private float m_handSpin;
    private float m_headNod;
    private float m_mouthGlow;
    /// <summary>
    /// MouthPoint's local position in head space for a shut and an open mouth, which MoveJaw blends
    /// between
    /// </summary>
    private Vector3 m_mouthShutAt;
    private Vector3 m_mouthOpenAt;
    private Light m_glowLight;
    private ParticleSystem m_glow;
    /// <summary>
    /// One-particle buffer reused by Glow to read and write the single glow particle
    /// </summary>
    private ParticleSystem.Particle[] m_glowParticle;
    private Material m_glowMaterial;
    /// <summary>
    /// MakeGlow is tried only once, whether it works or not; m_glowShown records whether the glow
    /// was on last frame so one more pass runs to turn it off
    /// </summary>
    private bool m_glowTried;
    private bool m_glowShown;

    /// <summary>
    /// Makes the figure under holder, which must be non-null and switched off in the hierarchy,
    /// from trollPrefab. On every failure it returns null with problem set and destroys the root
    /// and any assets already created; on success it returns the figure with problem null and
    /// records its assets in s_owned. Purge runs first, so assets left by destroyed figures go
    /// before new ones are made
    /// </summary>
    internal static TitanFigure TryBuild(GameObject trollPrefab, Transform holder, out string problem)
    {
      problem = null;
      GameObject root = null;
      Owned owned = new Owned();
      try
      {
        // Destroys what earlier figures that are now gone left behind
        Purge();
        if (holder == null || holder.gameObject.activeInHierarchy)
        {
          problem = "the Troll Titan can only be made under a switched-off holder";
          return null;
        }
        if (trollPrefab == null)
        {
          problem = "there is no troll to make the Troll Titan of";
          return null;
        }
        // root carries the component and is the figure's own frame; body holds the troll copy and
        // carries the scale
        root = new GameObject("WMD_Titan");
        root.transform.SetParent(holder, false);
        Transform body = new GameObject("WMD_TitanBody").transform;
        body.SetParent(root.transform, false);
        TrollRocket.Figure figure;
        TrollRocket.FigureBones bones;
        if (!TrollRocket.TryFigure(trollPrefab, body, out figure, out bones, out problem))
        {
          Abandon(root, owned);
          return null;
        }
        // Scales the troll so its measured height becomes 10.49 before TitanRules.Scale is
        // applied; heights at or below SamePose keep a fit of 1. Example: a height of 2 gives fit
        // 5.245, so body is scaled by 5.245 times TitanRules.Scale
        float fit = figure.Height > SamePose ? 10.49f / figure.Height : 1f;
        body.localScale = Vector3.one * (TitanRules.Scale * fit);
        TitanFigure titan = root.AddComponent<TitanFigure>();
        // Linked before Make runs so Abandon can unlink the figure's m_owned if Make fails, and
        // OnDestroy then leaves the assets to Abandon
        owned.Figure = titan;
        titan.m_owned = owned;
        if (!titan.Make(figure, bones, owned, out problem))
        {
          Abandon(root, owned);
          return null;
        }
        // Only a finished figure is listed; on failure Abandon has already destroyed the assets
        s_owned.Add(owned);
        return titan;
      }
      catch (Exception e)
      {
        // Any exception during the build is turned into a problem text, and whatever was made so
        // far is taken down
        problem = "the Troll Titan could not be made (" + e.GetType().Name + ": " + e.Message + ")";
        Abandon(root, owned);
        return null;
      }
    }

    // How high the top of his head is, in metres, NaN until he is built
    internal float Height { get; private set; }

    // How far he has stood up out of the rocket pose (0..1)
    internal float Stand {
      get
      {
        return m_stand;
      }
      set
      {
        // Clamp01 maps NaN to 0 and clamps infinities to the ends
        m_stand = Clamp01(value);
      }
    }

    // What to look at, or nothing to stop looking
    internal void LookAt(System.Nullable<Vector3> world)
    {
      // A target that FxLocal.IsFinite rejects clears the target, as null does
      m_lookAt = world.HasValue && FxLocal.IsFinite(world.Value) ? world : null;
    }

    // How far the flap in his belly is open (0..1)
    internal float Belly {
      get
      {
        return m_belly;
      }
      set
      {
        m_belly = Clamp01(value);
      }
    }

    // Whether his face is drawn with the eye windows
    internal bool EyeWindows {
      get
      {
        return m_eyeWindows;
      }
      set
      {
        m_eyeWindows = value;
      }
    }

    /// <summary>
    /// The head bone, set in Make from the figure or by the name "Head"
    /// </summary>
    internal Transform Head { get; private set; }

    /// <summary>
    /// A point on his axis at TrollRocket.NozzleShare of the pelvis height, with its z axis
    /// pointing down
    /// </summary>
    internal Transform Nozzle { get; private set; }

    // How far his mouth is open: 0 shut, 1 at MouthOpenDegrees
    internal float Mouth {
      get
      {
        return m_mouth;
      }
      set
      {
        m_mouth = Clamp01(value);
      }
    }

    // Whether he stands fully, looks at nothing, and his head is neither turned nor nodded
    internal bool InsideFits {
      get
      {
        // The nod is compared in degrees, HeadNod times m_nodPerUnit, so at about 0.336 degrees
        // per unit a HeadNod of up to about 1.49 still counts as straight
        return m_stand >= 1f && !m_lookAt.HasValue && Quaternion.Angle(m_turn, Quaternion.identity) <= HeadStraightDegrees && m_headNod * m_nodPerUnit <= HeadStraightDegrees;
      }
    }

    // How far his arms are held out: 0 hanging straight down, 1 straight out to his sides
    internal float ArmsOut {
      get
      {
        return m_armsOut;
      }
      set
      {
        m_armsOut = Clamp01(value);
      }
    }

    // How far his hands are spun about his arms (degrees)
    internal float HandSpin {
      get
      {
        return m_handSpin;
      }
      set
      {
        // The remainder keeps its sign: 370 becomes 10 and -370 becomes -10; NaN and infinities
        // become 0
        m_handSpin = !float.IsNaN(value) && !float.IsInfinity(value) ? value % 360f : 0f;
      }
    }

    // How far his head is nodded, up to MaxHeadNod
    internal float HeadNod {
      get
      {
        return m_headNod;
      }
      set
      {
        // NaN becomes 0; positive infinity clamps to 80 and negative infinity to 0
        m_headNod = float.IsNaN(value) ? 0f : Math.Min(MaxHeadNod, Math.Max(0f, value));
      }
    }

    // How bright the light in his mouth is (0 dark, 1 bright)
    internal float MouthGlow {
      get
      {
        return m_mouthGlow;
      }
      set
      {
        m_mouthGlow = Clamp01(value);
      }
    }

    /// <summary>
    /// Starts at the fallback gaze's rate and is replaced by MakePoints once the head has been
    /// measured
    /// </summary>
    private float m_nodPerUnit = (GazeDownFallback + 15f) / NodFull;
    private Arm[] m_arms = new Arm[0];

    // The points everything else is aimed from: between his eyes, his mouth and his behind
    internal Transform EyePoint { get; private set; }
    internal Transform MouthPoint { get; private set; }
    internal Transform ButtPoint { get; private set; }

    /// <summary>
    /// MouthPoint's local turn in head space with the mouth shut and with it open, blended by
    /// MoveJaw
    /// </summary>
    private Quaternion m_mouthShutTurn = Quaternion.identity;
    private Quaternion m_mouthOpenTurn = Quaternion.identity;
    private ParticleSystem m_blur;
    private Material m_blurMaterial;
    private bool m_blurTried;
    /// <summary>
    /// Blur measures the spin per frame against the last value; the first call only records it, so
    /// no puff comes from a jump from 0
    /// </summary>
    private float m_blurLastSpin;
    private bool m_blurSpinSeen;
    /// <summary>
    /// Fixed seed, so the blur's jitter runs through the same sequence for every built figure
    /// </summary>
    private readonly System.Random m_blurRandom = new System.Random(20261107);

    // What was built, for the log
    internal string Summary { get; private set; } = "not built";

    /// <summary>
    /// The order matters: Pose first rewrites every posed bone, including the head and arm bones,
    /// from the two stored poses. PoseArms and TurnHead then work on that fresh pose each frame
    /// instead of piling turns on last frame's result, and Draw reads the same m_belly that
    /// OpenBelly has just used
    /// </summary>
    private void LateUpdate()
    {
      if (m_broken)
      {
        return;
      }
      try
      {
        // Resets the posed bones before anything is laid on top of them
        Pose();
        PoseArms();
        TurnHead(Time.deltaTime);
        MoveJaw(Time.deltaTime);
        OpenBelly();
        Draw();
        Glow();
        Blur(Time.deltaTime);
      }
      catch (Exception e)
      {
        // Never cleared, so after one exception the figure stays as it was in the failed frame for
        // good
        m_broken = true;
        WeaponsOfMassDestructionPlugin.Log.LogWarning("[Titan] the figure stopped moving (" + e.GetType().Name + ": " + e.Message + ")");
      }
    }

    /// <summary>
    /// Destroys the figure's assets and drops its entry; after Abandon, m_owned is null and nothing
    /// is destroyed twice
    /// </summary>
    private void OnDestroy()
    {
      if (m_owned != null)
      {
        DestroyAssets(m_owned);
        s_owned.Remove(m_owned);
        m_owned = null;
      }
    }

    /// <summary>
    /// At the ends the stored quaternions are used exactly rather than through Slerp; between them,
    /// stand 0.25 gives a quarter of the way from the rocket to the standing rotation
    /// </summary>
    private void Pose()
    {
      float stand = m_stand;
      for (int i = 0; i < m_posed.Length; i++)
      {
        if (m_posed[i] != null)
        {
          m_posed[i].localRotation = stand <= 0f ? m_rocket[i] : stand >= 1f ? m_standing[i] : Quaternion.Slerp(m_rocket[i], m_standing[i], stand);
        }
      }
    }

    /// <summary>
    /// Lays the arms-out pose and the hand spin over the pose Pose has just set. Make puts every
    /// arm bone into m_posed, so each frame starts again from the hanging pose. Nothing is done
    /// while the arms hang and the hands are not spun
    /// </summary>
    private void PoseArms()
    {
      float armsOut = m_armsOut;
      bool spin = m_handSpin != 0f;
      if (armsOut <= 0f && !spin)
      {
        return;
      }
      Quaternion turn = transform.rotation;
      Vector3 ahead = turn * Vector3.forward;
      Vector3 up = turn * Vector3.up;
      for (int i = 0; i < m_arms.Length; i++)
      {
        Arm arm = m_arms[i];
        if (arm == null || arm.Upper == null || arm.Fore == null || arm.Hand == null || arm.Finger1 == null)
        {
          continue;
        }
        if (armsOut > 0f)
        {
          // The rotations before aiming are kept so a partial ArmsOut can blend back toward them
          Quaternion shoulderWas = arm.Shoulder != null ? arm.Shoulder.localRotation : Quaternion.identity;
          Quaternion upperWas = arm.Upper.localRotation;
          Quaternion foreWas = arm.Fore.localRotation;
          Quaternion handWas = arm.Hand.localRotation;
          // The figure's right axis times Outward: the left arm points to his left, the right arm
          // to his right
          Vector3 side = turn * new Vector3(arm.Outward, 0f, 0f);
          if (arm.Shoulder != null)
          {
            // The shoulder is handed to PointBone with the figure's up direction and
            // ArmsOutShoulderLift; the other bones below it get the side direction and 180
            TrollRocket.PointBone(arm.Shoulder, arm.Upper, up, ArmsOutShoulderLift);
          }
          TrollRocket.PointBone(arm.Upper, arm.Fore, side, 180f);
          TrollRocket.PointBone(arm.Fore, arm.Hand, side, 180f);
          TrollRocket.PointBone(arm.Hand, arm.Finger1, side, 180f);
          // Palm and front are both flattened onto the plane across the arm, so the twist is only
          // the turn about the arm that brings the palm to face the figure's front
          Vector3 palm = Vector3.ProjectOnPlane(arm.Hand.rotation * arm.PalmLocal, side);
          Vector3 front = Vector3.ProjectOnPlane(ahead, side);
          if (palm.sqrMagnitude > 1e-08f && front.sqrMagnitude > 1e-08f)
          {
            // The twist is split between the upper arm and the forearm by TwistAtShoulder, 0.5
            // each, both about the side axis
            float twist = Vector3.SignedAngle(palm, front, side);
            arm.Upper.rotation = Quaternion.AngleAxis(twist * TwistAtShoulder, side) * arm.Upper.rotation;
            arm.Fore.rotation = Quaternion.AngleAxis(twist * (1f - TwistAtShoulder), side) * arm.Fore.rotation;
          }
          // For ArmsOut below 1 each bone is slerped from its hanging rotation toward its aimed
          // rotation: 0.5 stops halfway
          if (armsOut < 1f)
          {
            if (arm.Shoulder != null)
            {
              arm.Shoulder.localRotation = Quaternion.Slerp(shoulderWas, arm.Shoulder.localRotation, armsOut);
            }
            arm.Upper.localRotation = Quaternion.Slerp(upperWas, arm.Upper.localRotation, armsOut);
            arm.Fore.localRotation = Quaternion.Slerp(foreWas, arm.Fore.localRotation, armsOut);
            arm.Hand.localRotation = Quaternion.Slerp(handWas, arm.Hand.localRotation, armsOut);
          }
        }
        // The spin is about the figure's forward axis and signed by Outward, so the two hands turn
        // mirrored; it runs even when the arms hang
        if (spin)
        {
          arm.Hand.rotation = Quaternion.AngleAxis(arm.Outward * m_handSpin, ahead) * arm.Hand.rotation;
        }
      }
    }

    /// <summary>
    /// Eases the head toward a wanted turn, kept in the figure's own frame in m_turn, at
    /// TitanRules.HeadTurnDegreesPerSecond, then lays any nod on top. The wanted turn is straight
    /// ahead unless a target is set, no nod is held and the target is not right at the eyes
    /// </summary>
    private void TurnHead(float seconds)
    {
      Transform head = Head;
      if (head == null)
      {
        return;
      }
      Quaternion turn = transform.rotation;
      Quaternion posed = head.rotation;
      Quaternion wanted = Quaternion.identity;
      float nod = m_headNod * m_nodPerUnit;
      // A held nod overrides looking: the wanted turn stays identity and the head turns back to
      // straight before nodding
      if (m_lookAt.HasValue && nod <= 0f)
      {
        // Aims from the midpoint of the eyes, or from the head when either eye bone is absent
        Vector3 eyes = m_leftEye != null && m_rightEye != null ? 0.5f * (m_leftEye.position + m_rightEye.position) : head.position;
        Vector3 toward = m_lookAt.Value - eyes;
        // A target within 1 cm of the eyes keeps the wanted turn straight
        if (toward.sqrMagnitude > 0.0001f)
        {
          // Direction to the target in the figure's frame: straight to his right, (1, 0, 0), gives
          // yaw 90 and pitch 0; straight up gives pitch 90
          Vector3 local = Quaternion.Inverse(turn) * toward.normalized;
          float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
          float pitch = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
          // LandingPath.HeadAim takes the yaw and pitch and hands back the ones used, which are
          // then rebuilt into a direction
          LandingPath.HeadAim(yaw, pitch, out yaw, out pitch);
          float yawRadians = yaw * Mathf.Deg2Rad;
          float pitchRadians = pitch * Mathf.Deg2Rad;
          Vector3 aim = new Vector3(Mathf.Sin(yawRadians) * Mathf.Cos(pitchRadians), Mathf.Sin(pitchRadians), Mathf.Cos(yawRadians) * Mathf.Cos(pitchRadians));
          // aimed is the head bone's world rotation when facing aim; wanted is the turn from the
          // posed head to it, carried into the figure's frame by conjugating with the figure's
          // rotation, which the head.rotation line below undoes
          Quaternion aimed = Quaternion.LookRotation(turn * aim, turn * Vector3.up) * m_headFrame;
          wanted = Quaternion.Inverse(turn) * (aimed * Quaternion.Inverse(posed)) * turn;
        }
      }
      // q and -q are the same rotation, so flipping wanted to the same hemisphere as m_turn makes
      // RotateTowards take the shorter way round
      if (Quaternion.Dot(m_turn, wanted) < 0f)
      {
        wanted = new Quaternion(-wanted.x, -wanted.y, -wanted.z, -wanted.w);
      }
      // A zero, negative, NaN or infinite frame time gives a step of 0, so the head does not move
      // that frame
      float step = TitanRules.HeadTurnDegreesPerSecond * (seconds > 0f && !float.IsInfinity(seconds) ? seconds : 0f);
      m_turn = Quaternion.RotateTowards(m_turn, wanted, step);
      // posed is re-read each frame after Pose, so the eased turn is applied to the fresh pose and
      // never adds up over frames
      head.rotation = turn * m_turn * Quaternion.Inverse(turn) * posed;
      if (nod > 0f)
      {
        // The nod lifts the chin by turning the head about the figure's right axis by minus the
        // nod angle
        head.rotation = Quaternion.AngleAxis(-nod, turn * Vector3.right) * head.rotation;
      }
    }

    /// <summary>
    /// Eases the mouth toward its target at MouthPerSecond, so a full opening from 0 to 1 takes a
    /// quarter of a second, then turns the jaw and moves MouthPoint by the smoothstep of that
    /// value. A figure without a jaw bone keeps MouthPoint where it is
    /// </summary>
    private void MoveJaw(float seconds)
    {
      if (m_jaw == null)
      {
        return;
      }
      float step = MouthPerSecond * (seconds > 0f && !float.IsInfinity(seconds) ? seconds : 0f);
      m_mouthNow = Mathf.MoveTowards(m_mouthNow, m_mouth, step);
      // A posed jaw was rewritten by Pose this frame, so its current turn is the rest; an unposed
      // jaw must use the saved rest, or each frame's opening would be added to the last
      Quaternion rest = m_jawPosed ? m_jaw.localRotation : m_jawRest;
      // Smoothstep 3t² - 2t³: 0.25 gives 0.15625, 0.5 gives 0.5 and 1 gives 1
      float open = m_mouthNow * m_mouthNow * (3f - 2f * m_mouthNow);
      m_jaw.localRotation = rest * Quaternion.AngleAxis(MouthOpenSign * MouthOpenDegrees * open, Vector3.right);
      if (MouthPoint != null)
      {
        MouthPoint.localPosition = Vector3.LerpUnclamped(m_mouthShutAt, m_mouthOpenAt, open);
        MouthPoint.localRotation = Quaternion.SlerpUnclamped(m_mouthShutTurn, m_mouthOpenTurn, open);
      }
    }

    /// <summary>
    /// Turns the hinge by Belly times TitanRules.BellyOpenDegrees about its local x axis.
    /// TitanFx.FlapShut is called once, on the frame the belly goes from open to exactly 0, and not
    /// when there is no hinge
    /// </summary>
    private void OpenBelly()
    {
      if (m_hinge != null)
      {
        m_hinge.localRotation = Quaternion.AngleAxis(m_belly * TitanRules.BellyOpenDegrees, Vector3.right);
      }
      bool open = m_belly > 0f;
      if (m_flapWasOpen && !open && m_hinge != null)
      {
        TitanFx.FlapShut(m_hinge.position);
      }
      m_flapWasOpen = open;
    }

    /// <summary>
    /// Puts each skin's triangle lists for the current look into its copy mesh, only when the look
    /// has changed; m_drawn starts at -1, so the first call always draws. Example: an open belly
    /// without eye windows is look 1, and with them look 3
    /// </summary>
    private void Draw()
    {
      bool open = m_belly > 0f;
      int look = (open ? 1 : 0) + (m_eyeWindows ? 2 : 0);
      if (look == m_drawn)
      {
        return;
      }
      m_drawn = look;
      for (int i = 0; i < m_skins.Length; i++)
      {
        Skin skin = m_skins[i];
        if (skin.Copy != null)
        {
          int[][] lists = skin.States[look];
          for (int sub = 0; sub < lists.Length; sub++)
          {
            // calculateBounds is false, so the bounds from Cut stay as they are
            skin.Copy.SetTriangles(lists[sub], sub, false);
          }
        }
        if (skin.Flap != null)
        {
          skin.Flap.enabled = open;
        }
      }
    }

    /// <summary>
    /// Finishes the figure from TrollRocket's posed copy. It resets the bones to the bind pose,
    /// hangs the arms and reads them, and keeps as posed every bone whose rocket and standing
    /// rotations differ. It places the aim points, the hinge and the nozzle, cuts the body
    /// (required) and the hair (optional), then starts him in the rocket pose. Returns false with
    /// problem set on the first thing missing
    /// </summary>
    private bool Make(TrollRocket.Figure figure, TrollRocket.FigureBones bones, Owned owned, out string problem)
    {
      problem = null;
      Transform troll = figure.Troll.transform;
      Transform[] all = troll.GetComponentsInChildren<Transform>(true);
      Transform spine = Find(all, "Spine1");
      // The pelvis is taken as the parent of the Spine1 bone
      Transform pelvis = spine != null ? spine.parent : null;
      Head = figure.Head != null ? figure.Head : Find(all, "Head");
      m_leftEye = Find(all, EyeBones[0]);
      m_rightEye = Find(all, EyeBones[1]);
      if (Head == null || pelvis == null || bones.Bones == null || bones.Bind == null || bones.Rocket == null || bones.Bind.Length != bones.Bones.Length || bones.Rocket.Length != bones.Bones.Length)
      {
        problem = "the troll's head, pelvis or bones were not handed over";
        return false;
      }
      // Without usable ahead and up vectors the head frame stays identity
      if (figure.HeadAhead.sqrMagnitude > 1e-06f && figure.HeadUp.sqrMagnitude > 1e-06f)
      {
        m_headFrame = Quaternion.Inverse(Quaternion.LookRotation(figure.HeadAhead, figure.HeadUp));
      }
      // The standing pose starts from the bind rotations; the arm lowering below changes only the
      // arm bones
      for (int i = 0; i < bones.Bones.Length; i++)
      {
        bones.Bones[i].localRotation = bones.Bind[i];
      }
      // Both arms must have all four bones or the whole figure fails; MakeArms reads the Shoulder
      // and the finger bones separately
      for (int side = 0; side < Sides.Length; side++)
      {
        Transform upper = Find(all, Sides[side] + "Arm");
        Transform fore = Find(all, Sides[side] + "ForeArm");
        Transform hand = Find(all, Sides[side] + "Hand");
        Transform finger = Find(all, Sides[side] + "HandMiddle1");
        if (upper == null || fore == null || hand == null || finger == null)
        {
          problem = "the troll has no " + Sides[side].ToLowerInvariant() + " arm to lower (Arm, ForeArm, Hand, HandMiddle1)";
          return false;
        }
        // The upper arm hangs 6 degrees out and the forearm and hand 10 degrees out, each tipped
        // slightly forward
        Vector3 upperDown = Hanging(troll, Outward[side], HangOut, ArmsForward);
        Vector3 foreDown = Hanging(troll, Outward[side], HangOut + ForearmExtra, ForearmForward);
        TrollRocket.PointBone(upper, fore, upperDown, 180f);
        TrollRocket.PointBone(fore, hand, foreDown, 180f);
        TrollRocket.PointBone(hand, finger, foreDown, 180f);
      }
      // Run after the arms are lowered, so each palm is measured in the hanging pose
      string arms = MakeArms(all);
      HashSet<Transform> armBones = new HashSet<Transform>();
      foreach (Arm arm in m_arms)
      {
        armBones.Add(arm.Upper);
        armBones.Add(arm.Fore);
        armBones.Add(arm.Hand);
        if (arm.Shoulder != null)
        {
          armBones.Add(arm.Shoulder);
        }
      }
      List<Transform> posed = new List<Transform>();
      List<Quaternion> rocket = new List<Quaternion>();
      List<Quaternion> standing = new List<Quaternion>();
      // The current rotation is the standing one. A bone is posed when it is the head or an arm
      // bone, so Pose resets it before PoseArms and TurnHead each frame, or when its rocket
      // rotation differs from its standing one by more than SamePose degrees; the rest keep their
      // standing rotation untouched
      for (int i = 0; i < bones.Bones.Length; i++)
      {
        Quaternion standingTurn = bones.Bones[i].localRotation;
        if (bones.Bones[i] == Head || armBones.Contains(bones.Bones[i]) || Quaternion.Angle(bones.Rocket[i], standingTurn) > SamePose)
        {
          posed.Add(bones.Bones[i]);
          rocket.Add(bones.Rocket[i]);
          standing.Add(standingTurn);
        }
      }
      m_posed = posed.ToArray();
      m_rocket = rocket.ToArray();
      m_standing = standing.ToArray();
      // A child of the head named Jaw wins over any other bone of that name
      m_jaw = Head.Find(JawBone) ?? Find(all, JawBone);
      if (m_jaw != null)
      {
        m_jawRest = m_jaw.localRotation;
        m_jawPosed = Array.IndexOf(m_posed, m_jaw) >= 0;
      }
      // Run while the bones still hold the standing pose; the points are parented to the head and
      // the root, so they follow when Pose later switches to the rocket pose
      string points = MakePoints(all, troll);
      Transform self = transform;
      Height = float.NaN;
      // In the figure's own frame, used to place the nozzle
      float pelvisHeight = self.InverseTransformPoint(pelvis.position).y;
      SkinnedMeshRenderer[] renderers = troll.GetComponentsInChildren<SkinnedMeshRenderer>(true);
      SkinnedMeshRenderer body = null;
      SkinnedMeshRenderer hair = null;
      // The first renderer whose mesh or object is named Body becomes the body, and the first
      // named Hair the hair; a renderer matching both names is taken as the body
      for (int i = 0; i < renderers.Length; i++)
      {
        SkinnedMeshRenderer renderer = renderers[i];
        string meshName = renderer != null && renderer.sharedMesh != null ? renderer.sharedMesh.name : null;
        if (body == null && (meshName == BodyMesh || renderer != null && renderer.name == BodyMesh))
        {
          body = renderer;
          continue;
        }
        if (hair == null && (meshName == HairMesh || renderer != null && renderer.name == HairMesh))
        {
          hair = renderer;
        }
      }
      if (body == null)
      {
        problem = "the troll has no 'Body' mesh to cut";
        return false;
      }
      m_hinge = new GameObject("WMD_TitanHinge").transform;
      m_hinge.SetParent(self, false);
      m_hinge.localPosition = new Vector3(0f, TitanRules.HingeHeight, TitanRules.HingeForward);
      Transform nozzle = new GameObject("WMD_TitanNozzle").transform;
      nozzle.SetParent(self, false);
      nozzle.localPosition = new Vector3(0f, TrollRocket.NozzleShare * pelvisHeight, 0f);
      // The nozzle's z axis points straight down, with its y axis toward his back
      nozzle.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
      Nozzle = nozzle;
      Skin bodySkin;
      TitanEye[] eyes;
      float top;
      // A failed body cut fails the figure; Height is the top of the body mesh in the figure's
      // frame
      if (!Cut(body, true, null, owned, out bodySkin, out eyes, out top, out problem))
      {
        return false;
      }
      Height = top;
      List<Skin> skins = new List<Skin> { bodySkin };
      string hairNote = "no 'Hair' mesh";
      if (hair != null)
      {
        Skin hairSkin;
        TitanEye[] hairEyes;
        float hairTop;
        string hairProblem;
        // A hair cut that fails is noted but does not stop the figure; the hair then keeps its
        // mesh
        if (Cut(hair, false, eyes, owned, out hairSkin, out hairEyes, out hairTop, out hairProblem))
        {
          skins.Add(hairSkin);
          hairNote = hairSkin.Note;
        }
        else
        {
          hairNote = "Hair NOT cut (" + hairProblem + "): his fur stays where it is when the flap opens";
        }
      }
      m_skins = skins.ToArray();
      // Resets every control, then applies them once so he starts in the rocket pose with his
      // mouth shut, the flap shut and look 0 drawn; MoveJaw(0) sets the jaw without an easing step
      m_stand = 0f;
      m_belly = 0f;
      m_mouth = m_mouthNow = 0f;
      m_eyeWindows = false;
      m_lookAt = null;
      m_turn = Quaternion.identity;
      Pose();
      MoveJaw(0f);
      OpenBelly();
      Draw();
      float scale = TitanRules.Scale;
      // The eye centres and size are reported in metres by multiplying TitanCut's unscaled values
      // back by TitanRules.Scale
      string eyeNote = eyes != null && eyes.Length == 2
        ? Text($"eyes ({eyes[0].X * scale:0.00}, {eyes[0].Y * scale:0.0}, {eyes[0].Z * scale:0.00}) and ({eyes[1].X * scale:0.00}, {eyes[1].Y * scale:0.0}, {eyes[1].Z * scale:0.00}) m, {2f * eyes[0].Radius * scale:0.00} m across")
        : "eyes not found";
      // Numbers go through Text, so the log uses the invariant culture whatever the machine's
      // locale is
      Summary = Text($"{Height:0.0} m to the top of his head ({scale:0} times the game's troll, his copy shown at x{troll.lossyScale.y:0.00}); standing: arms {HangOut:0} deg out from straight down, {m_posed.Length} bones blended to the rocket pose; ")
        + bodySkin.Note + "; " + hairNote
        + Text($"; the flap's hinge at (0, {11.4f:0.0}, {4.4f:0.0}) m, opening {TitanRules.BellyOpenDegrees:0} deg; nozzle {nozzle.localPosition.y:0.0} m up on his axis; ")
        + eyeNote
        + (m_jaw != null ? Text($"; his jaw opens {MouthOpenDegrees:0} deg") : "; NO jaw bone: his mouth does not open")
        + "; " + arms + "; " + points;
      return true;
    }

    /// <summary>
    /// Builds m_arms from the bones of each side and stores, for each kept arm, its palm direction
    /// in the hand's own space so PoseArms can read it in any pose. Arms without Upper, Fore, Hand
    /// and Finger1, or whose palm comes out zero, are left out and named in the returned text
    /// </summary>
    private string MakeArms(Transform[] all)
    {
      List<Arm> arms = new List<Arm>();
      List<string> missing = new List<string>();
      Quaternion turn = transform.rotation;
      for (int i = 0; i < Sides.Length; i++)
      {
        string side = Sides[i];
        Arm arm = new Arm
        {
          Shoulder = Find(all, side + "Shoulder"),
          Upper = Find(all, side + "Arm"),
          Fore = Find(all, side + "ForeArm"),
          Hand = Find(all, side + "Hand"),
          Finger1 = Find(all, side + "HandMiddle1"),
          Finger2 = Find(all, side + "HandMiddle2"),
          Finger3 = Find(all, side + "HandMiddle3"),
          Outward = Outward[i]
        };
        if (arm.Upper == null || arm.Fore == null || arm.Hand == null || arm.Finger1 == null)
        {
          missing.Add(side.ToLowerInvariant());
          continue;
        }
        Transform index = Find(all, side + "HandIndex1");
        Transform ring = Find(all, side + "HandRing1");
        Vector3 along = arm.Finger1.position - arm.Hand.position;
        // With index and ring knuckles the palm is the cross of the finger direction and the line
        // from index to ring; otherwise it is the cross with the figure's forward. The Outward
        // sign mirrors the result between the two hands
        Vector3 palm = index != null && ring != null
          ? -arm.Outward * Vector3.Cross(along, ring.position - index.position)
          : arm.Outward * Vector3.Cross(along, turn * Vector3.forward);
        // A zero cross, from fingers lying along the line used, gives no palm and drops the arm
        if (palm.sqrMagnitude < 1e-10f)
        {
          missing.Add(side.ToLowerInvariant() + " (its palm could not be read)");
          continue;
        }
        arm.PalmLocal = Quaternion.Inverse(arm.Hand.rotation) * palm.normalized;
        arms.Add(arm);
      }
      m_arms = arms.ToArray();
      // The reported reach is the first kept arm's wrist-to-fingertip length, as Tip measures it
      float reach = m_arms.Length != 0 ? Vector3.Distance(Tip(m_arms[0]), m_arms[0].Hand.position) : 0f;
      return Text($"arms out and hands spun: {m_arms.Length} arm(s), each hand {reach:0.0} m from wrist to fingertip (the blur's reach)")
        + (missing.Count > 0 ? ", NOT the " + string.Join(", ", missing.ToArray()) : "");
    }

    /// <summary>
    /// Measures his gaze, sets the nod rate from it, and creates EyePoint and MouthPoint under the
    /// head and ButtPoint under the root. It also stores the mouth's shut and open poses in head
    /// space for MoveJaw. Returns the log text for the points
    /// </summary>
    private string MakePoints(Transform[] all, Transform troll)
    {
      Transform head = Head;
      Quaternion turn = transform.rotation;
      Vector3 right = turn * Vector3.right;
      // A lossy y scale of about 0 is replaced by 5 for the mouth offsets
      float scale = troll.lossyScale.y > 0.0001f ? troll.lossyScale.y : 5f;
      Transform nose = Find(all, "Nose");
      Transform leftEar = Find(all, "L.Ear");
      Transform rightEar = Find(all, "R.Ear");
      // The gaze runs from the midpoint of the ears to the nose; without all three bones it is the
      // head's forward read through the head frame
      Vector3 gaze = nose != null && leftEar != null && rightEar != null
        ? nose.position - 0.5f * (leftEar.position + rightEar.position)
        : head.rotation * (Quaternion.Inverse(m_headFrame) * Vector3.forward);
      // Only the gaze's up and down tilt counts: its sideways part is removed, and a gaze that
      // vanishes becomes the figure's forward
      gaze = Vector3.ProjectOnPlane(gaze, right);
      if (gaze.sqrMagnitude < 1e-08f)
      {
        gaze = turn * Vector3.forward;
      }
      gaze.Normalize();
      Vector3 local = Quaternion.Inverse(turn) * gaze;
      // Degrees below his front: a local gaze of (0, -0.1, 1) gives about 5.7, and a gaze raised
      // above level gives a negative value
      float gazeDown = Mathf.Atan2(-local.y, local.z) * Mathf.Rad2Deg;
      // A measurement needs the Nose bone and an angle between -10 and 40; otherwise
      // GazeDownFallback is used
      bool measured = nose != null && !float.IsNaN(gazeDown) && gazeDown > -10f && gazeDown < 40f;
      if (!measured)
      {
        gazeDown = GazeDownFallback;
      }
      // Example: a gaze 10 degrees down gives (10 + 15) / 70, about 0.357 degrees of chin lift per
      // unit of HeadNod
      m_nodPerUnit = (gazeDown + 15f) / NodFull;
      // Perpendicular to both the gaze and his right, so the points' up follows the gaze's tilt
      Vector3 up = Vector3.Cross(gaze, right).normalized;
      // Without both eye bones the eye point is placed at TitanRules.EyeHeight and EyeForward in
      // the figure's frame
      Vector3 eyes = m_leftEye != null && m_rightEye != null
        ? 0.5f * (m_leftEye.position + m_rightEye.position)
        : transform.TransformPoint(new Vector3(0f, TitanRules.EyeHeight, TitanRules.EyeForward));
      EyePoint = MakePoint("WMD_TitanEyes", head, eyes, Quaternion.LookRotation(gaze, up));
      // With a troll scale of 5 the shut mouth is 5.05 along the gaze and 0.15 up from the head,
      // and the open mouth 0.55 below that, aimed 15 degrees further round his right axis
      Vector3 mouthShut = head.position + (gaze * MouthAhead + up * MouthUp) * scale;
      Vector3 mouthOpen = mouthShut - up * (MouthDrop * scale);
      Vector3 mouthOpenAhead = Quaternion.AngleAxis(15f, right) * gaze;
      MouthPoint = MakePoint("WMD_TitanMouth", head, mouthShut, Quaternion.LookRotation(gaze, up));
      // Both mouth poses are kept in head-local space so MoveJaw can blend them however the head
      // has turned
      m_mouthShutAt = MouthPoint.localPosition;
      m_mouthShutTurn = MouthPoint.localRotation;
      m_mouthOpenAt = head.InverseTransformPoint(mouthOpen);
      m_mouthOpenTurn = Quaternion.Inverse(head.rotation) * Quaternion.LookRotation(mouthOpenAhead, Vector3.Cross(mouthOpenAhead, right));
      Vector3 buttOut = troll.TransformDirection(ButtOut).normalized;
      // The butt point hangs on the root, not the head, so it does not turn with his head
      ButtPoint = MakePoint("WMD_TitanButt", transform, troll.TransformPoint(ButtAt), Quaternion.LookRotation(buttOut, Vector3.Cross(buttOut, right)));
      Vector3 eyesAt = transform.InverseTransformPoint(EyePoint.position);
      Vector3 mouthAt = transform.InverseTransformPoint(MouthPoint.position);
      Vector3 buttAt = transform.InverseTransformPoint(ButtPoint.position);
      return Text($"points: between his eyes ({eyesAt.x:0.0}, {eyesAt.y:0.0}, {eyesAt.z:0.0}), his mouth ({mouthAt.x:0.0}, {mouthAt.y:0.0}, {mouthAt.z:0.0}), his butt ({buttAt.x:0.0}, {buttAt.y:0.0}, {buttAt.z:0.0}) m; his gaze {gazeDown:0.0} deg below his front")
        + (measured ? "" : " (not measured: the Nose and ear bones were not found)")
        + Text($", so the beam's nod lifts his chin {NodFull * m_nodPerUnit:0.0} deg at HeadNod {NodFull:0}");
    }

    /// <summary>
    /// Makes a child at a world position and turn, then cancels the parent's lossy scale so the
    /// point itself is about world size 1; a near-zero parent axis keeps a local scale of 1 on that
    /// axis
    /// </summary>
    private static Transform MakePoint(string name, Transform parent, Vector3 at, Quaternion turn)
    {
      Transform point = new GameObject(name).transform;
      point.SetParent(parent, false);
      point.SetPositionAndRotation(at, turn);
      Vector3 scale = parent.lossyScale;
      point.localScale = new Vector3(scale.x > 1e-06f ? 1f / scale.x : 1f, scale.y > 1e-06f ? 1f / scale.y : 1f, scale.z > 1e-06f ? 1f / scale.z : 1f);
      return point;
    }

    /// <summary>
    /// The fingertip, extended TipBeyond lengths of the last joint past the third middle finger
    /// bone: with that joint 0.1 m long, the tip is 0.2 m past it. Without the second or third bone
    /// it is the first
    /// </summary>
    private static Vector3 Tip(Arm arm)
    {
      if (arm.Finger3 == null || arm.Finger2 == null)
      {
        return arm.Finger1.position;
      }
      return arm.Finger3.position + TipBeyond * (arm.Finger3.position - arm.Finger2.position);
    }

    /// <summary>
    /// Lights the mouth at MouthGlow, making the light on the first frame with a glow and the
    /// particle glow once through MakeGlow. Frames that are dark and were dark before are skipped,
    /// and one more pass runs after the glow drops to 0 so the light switches off and the particle
    /// fades to alpha 0
    /// </summary>
    private void Glow()
    {
      float glow = m_mouthGlow;
      if (!(glow > 0f) && !m_glowShown)
      {
        return;
      }
      m_glowShown = glow > 0f;
      try
      {
        if (m_glowLight == null && MouthPoint != null && glow > 0f)
        {
          GameObject lightObject = new GameObject("WMD_TitanMouthLight");
          lightObject.transform.SetParent(MouthPoint, false);
          m_glowLight = lightObject.AddComponent<Light>();
          m_glowLight.type = LightType.Point;
          m_glowLight.shadows = LightShadows.None;
          m_glowLight.color = GlowColour;
          m_glowLight.range = GlowRange;
        }
        if (m_glowLight != null)
        {
          m_glowLight.enabled = glow > 0f;
          // Perlin noise makes a slow flicker between 88% and 100% of the intensity: at a glow of
          // 0.5 that is about 3.08 to 3.5
          m_glowLight.intensity = GlowIntensity * glow * (0.88f + 0.12f * Mathf.PerlinNoise(Time.time * 6f, 0.37f));
        }
        if (glow > 0f && !m_glowTried)
        {
          m_glowTried = true;
          MakeGlow();
        }
        if (m_glow != null)
        {
          // The single particle is emitted once and then held: each frame it is pinned to the
          // mouth point's origin with its lifetime pushed back to 1000 seconds, so it never dies
          if (m_glowParticle == null)
          {
            m_glowParticle = new ParticleSystem.Particle[1];
          }
          int count = m_glow.GetParticles(m_glowParticle);
          if (count == 0 && glow > 0f)
          {
            m_glow.Emit(1);
            count = m_glow.GetParticles(m_glowParticle);
          }
          if (count > 0)
          {
            ParticleSystem.Particle particle = m_glowParticle[0];
            particle.position = Vector3.zero;
            particle.velocity = Vector3.zero;
            // Glow 1 gives size 6 and alpha 0.6; as the glow nears 0 the size nears 3.3 and the
            // alpha 0
            particle.startSize = GlowSize * (0.55f + 0.45f * glow);
            particle.startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(GlowAlpha * glow));
            particle.remainingLifetime = 1000f;
            m_glowParticle[0] = particle;
            m_glow.SetParticles(m_glowParticle, 1);
          }
        }
      }
      catch (Exception e)
      {
        // A failure switches the glow off for good: m_glowTried stays true so MakeGlow is not
        // tried again, and the particle object is destroyed while the light is left in place
        m_mouthGlow = 0f;
        m_glowShown = false;
        m_glowTried = true;
        if (m_glow != null)
        {
          Destroy(m_glow.gameObject);
          m_glow = null;
        }
        WeaponsOfMassDestructionPlugin.Log.LogWarning("[Titan] the glow in his mouth failed and was left out (" + e.GetType().Name + ": " + e.Message + ")");
      }
    }

    /// <summary>
    /// Copies the game's glow effect under the mouth point and turns it into a still, non-emitting
    /// one-particle system for Glow to hold. When the effect is absent, keeps scripts after
    /// stripping, or lacks a particle system, renderer or material, the copy is destroyed and only
    /// the light remains
    /// </summary>
    private void MakeGlow()
    {
      GameObject source = FxLocal.FindChild(GlowPrefab, GlowChild);
      if (source == null || MouthPoint == null)
      {
        WeaponsOfMassDestructionPlugin.Log.LogInfo("[Titan] no glow in his mouth ('lightningAOE/glow' is not in this game): only its light");
        return;
      }
      GameObject holder = new GameObject("WMD_TitanMouthGlow");
      // The holder is switched off before the copy is spawned under it, so the copy is set up
      // before FxLocal.Activate turns it on
      holder.SetActive(false);
      holder.transform.SetParent(MouthPoint, false);
      GameObject copy = FxLocal.SpawnLocal(source, MouthPoint.position, MouthPoint.rotation, holder.transform);
      if (copy == null)
      {
        Destroy(holder);
        return;
      }
      copy.SetActive(true);
      FxLocal.Strip(copy, FxLocal.Keep.Nothing);
      ParticleSystem system = copy.GetComponent<ParticleSystem>();
      ParticleSystemRenderer renderer = copy.GetComponent<ParticleSystemRenderer>();
      if (system == null || renderer == null || renderer.sharedMaterial == null || FxLocal.ScriptsLeft(copy, FxLocal.Keep.Nothing) > 0)
      {
        Destroy(holder);
        WeaponsOfMassDestructionPlugin.Log.LogInfo("[Titan] no glow in his mouth (the game's glow has no particle system): only its light");
        return;
      }
      copy.transform.localPosition = Vector3.zero;
      copy.transform.localScale = Vector3.one;
      // The material is copied and owned by the figure, so its colour and queue do not change the
      // game's shared material
      m_glowMaterial = new Material(renderer.sharedMaterial) { name = "WMD_TitanMouthGlow" };
      m_owned?.Assets.Add(m_glowMaterial);
      m_glowMaterial.renderQueue = GlowQueue;
      if (m_glowMaterial.HasProperty("_Color"))
      {
        m_glowMaterial.SetColor("_Color", GlowColour * 2f);
      }
      renderer.sharedMaterial = m_glowMaterial;
      renderer.maxParticleSize = Mathf.Max(renderer.maxParticleSize, 100f);
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      ParticleSystem.MainModule main = system.main;
      main.loop = false;
      main.playOnAwake = false;
      main.startDelay = 0f;
      main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
      main.simulationSpace = ParticleSystemSimulationSpace.Local;
      main.scalingMode = ParticleSystemScalingMode.Local;
      main.startLifetime = 1000f;
      main.duration = 1000f;
      main.startSpeed = 0f;
      main.maxParticles = 1;
      ParticleSystem.EmissionModule emission = system.emission;
      emission.enabled = false;
      ParticleSystem.NoiseModule noise = system.noise;
      noise.enabled = false;
      ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
      size.enabled = false;
      ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
      colour.enabled = false;
      FxLocal.Activate(holder);
      system.Play(false);
      // Setting m_glow last means Glow only uses a system that finished its setup
      m_glow = system;
    }

    /// <summary>
    /// Emits smoke puffs behind each hand while the spin rate is at least BlurFrom degrees per
    /// second. The rate is the shortest angle turned since the last frame over dt: 8 degrees in a
    /// 60th of a second is 480 deg/s, a strength of 0.5. The system is made once, on the first fast
    /// frame
    /// </summary>
    private void Blur(float dt)
    {
      // DeltaAngle gives the shortest signed difference, so a spin from 350 to 10 counts as +20
      // degrees
      float turned = Mathf.DeltaAngle(m_blurLastSpin, m_handSpin);
      m_blurLastSpin = m_handSpin;
      if (!m_blurSpinSeen)
      {
        m_blurSpinSeen = true;
        return;
      }
      if (!(dt > 0.0001f) || float.IsInfinity(dt) || m_arms.Length == 0)
      {
        return;
      }
      float rate = Mathf.Abs(turned) / dt;
      if (rate < BlurFrom)
      {
        return;
      }
      try
      {
        if (!m_blurTried)
        {
          m_blurTried = true;
          MakeBlur();
        }
        if (m_blur == null)
        {
          return;
        }
        float strength = Mathf.Clamp01((rate - BlurFrom) / (BlurFull - BlurFrom));
        Vector3 ahead = transform.rotation * Vector3.forward;
        ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams { applyShapeToPosition = false, velocity = Vector3.zero };
        for (int i = 0; i < m_arms.Length; i++)
        {
          Arm arm = m_arms[i];
          if (arm.Hand == null)
          {
            continue;
          }
          Vector3 wrist = arm.Hand.position;
          Vector3 hand = Tip(arm) - wrist;
          float length = hand.magnitude;
          if (!(length > 0.1f))
          {
            continue;
          }
          for (int step = 0; step < BlurSteps; step++)
          {
            // Each step takes a random point within its third of the sweep, between step/3 and
            // (step + 1)/3 of the angle turned this frame
            float back = (step + (float)m_blurRandom.NextDouble()) / BlurSteps;
            // The hand vector is turned back along the sweep, opposite to the way PoseArms spins
            // that hand, so the puffs trail behind it
            Vector3 swept = Quaternion.AngleAxis(-arm.Outward * turned * back, ahead) * hand;
            for (int r = 0; r < BlurRadii.Length; r++)
            {
              float jitter = 0.9f + 0.2f * (float)m_blurRandom.NextDouble();
              emit.position = wrist + swept * (BlurRadii[r] * jitter);
              // A 2 m hand gives puffs of about 0.84 m, at 45% and 82% of the way from wrist to
              // tip
              emit.startSize = BlurSize * length * jitter;
              emit.startLifetime = BlurLife * jitter;
              emit.rotation = (float)m_blurRandom.NextDouble() * 360f;
              Color colour = BlurColour;
              colour.a = BlurAlpha * strength;
              emit.startColor = colour;
              m_blur.Emit(emit, 1);
            }
          }
        }
      }
      catch (Exception e)
      {
        // A failure removes the blur for good, since m_blurTried is already true
        if (m_blur != null)
        {
          Destroy(m_blur.gameObject);
          m_blur = null;
        }
        WeaponsOfMassDestructionPlugin.Log.LogWarning("[Titan] the blur of his hands failed and was left out (" + e.GetType().Name + ": " + e.Message + ")");
      }
    }

    /// <summary>
    /// Copies the game's smoke, strips it and sets it to a looping, non-emitting system simulated
    /// in world space, so puffs Blur places stay where they were emitted while the hands move on.
    /// Each puff grows from 0.8 to 1.15 of its size and fades in to full alpha by a fifth of its
    /// life, then out. Without the smoke or its particle system the hands spin without blur
    /// </summary>
    private void MakeBlur()
    {
      GameObject source = FlameSource.Smoke();
      if (source == null)
      {
        WeaponsOfMassDestructionPlugin.Log.LogInfo("[Titan] no blur of his spinning hands (the game's smoke was not found): his hands spin bare");
        return;
      }
      GameObject holder = new GameObject("WMD_TitanRotorBlur");
      holder.SetActive(false);
      holder.transform.SetParent(transform, false);
      GameObject copy = FxLocal.SpawnLocal(source, transform.position, Quaternion.identity, holder.transform);
      if (copy == null)
      {
        Destroy(holder);
        return;
      }
      FxLocal.Strip(copy, FxLocal.Keep.Nothing);
      ParticleSystem system = copy.GetComponent<ParticleSystem>();
      ParticleSystemRenderer renderer = copy.GetComponent<ParticleSystemRenderer>();
      if (system == null || renderer == null || FxLocal.ScriptsLeft(copy, FxLocal.Keep.Nothing) > 0)
      {
        Destroy(holder);
        return;
      }
      copy.transform.localScale = Vector3.one;
      system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      ParticleSystem.MainModule main = system.main;
      main.loop = true;
      main.playOnAwake = false;
      main.prewarm = false;
      main.startDelay = 0f;
      main.stopAction = ParticleSystemStopAction.None;
      main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.scalingMode = ParticleSystemScalingMode.Local;
      main.gravityModifier = 0f;
      main.startSpeed = 0f;
      main.maxParticles = BlurMost;
      ParticleSystem.EmissionModule emission = system.emission;
      emission.enabled = false;
      ParticleSystem.ShapeModule shape = system.shape;
      shape.enabled = false;
      ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
      velocity.enabled = false;
      ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
      limit.enabled = false;
      ParticleSystem.NoiseModule noise = system.noise;
      noise.enabled = false;
      ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
      size.enabled = true;
      size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.8f), new Keyframe(1f, 1.15f)));
      Gradient fade = new Gradient();
      fade.SetKeys(
        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
      ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
      colour.enabled = true;
      colour.color = new ParticleSystem.MinMaxGradient(fade);
      if (renderer.sharedMaterial != null)
      {
        // The material comes from FxLocal.FarSmoke; when one is returned it is renamed, owned by
        // the figure and put on the renderer
        m_blurMaterial = FxLocal.FarSmoke(renderer.sharedMaterial, -1f, -1f);
        if (m_blurMaterial != null)
        {
          m_blurMaterial.name = "WMD_TitanRotorBlur";
          m_owned?.Assets.Add(m_blurMaterial);
          renderer.sharedMaterial = m_blurMaterial;
        }
      }
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      FxLocal.Activate(holder);
      system.Play(false);
      m_blur = system;
    }

    /// <summary>
    /// A hanging direction in the troll's frame: x is outward times sin(degrees), y is
    /// -cos(degrees) and z is forward, normalised and then turned by the troll. For the left upper
    /// arm, 6 degrees and 0.12 forward give about (-0.104, -0.995, 0.12) before normalising
    /// </summary>
    private static Vector3 Hanging(Transform troll, float outward, float degrees, float forward)
    {
      float radians = degrees * Mathf.Deg2Rad;
      return troll.rotation * new Vector3(outward * Mathf.Sin(radians), -Mathf.Cos(radians), forward).normalized;
    }

    /// <summary>
    /// Cuts one skinned mesh for the flap and eye windows. It skins the vertices into the figure's
    /// frame, hands TitanCut the points divided by TitanRules.Scale with eye labels, and builds a
    /// copy mesh with the new vertices and the four looks' triangle lists. Where the cut has flap
    /// pieces, it also builds a flap mesh on the hinge. On the body it also finds the eyes,
    /// measures the top and lights the inside; hair uses the body's eyes. Returns false with
    /// problem set when the mesh cannot be cut
    /// </summary>
    private bool Cut(SkinnedMeshRenderer renderer, bool isBody, TitanEye[] eyesGiven, Owned owned, out Skin made, out TitanEye[] eyes, out float top, out string problem)
    {
      made = null;
      eyes = eyesGiven;
      top = float.NaN;
      Mesh mesh = renderer.sharedMesh;
      Transform[] rendererBones = renderer.bones;
      if (mesh == null || !mesh.isReadable)
      {
        problem = "'" + renderer.name + "' has " + (mesh == null ? "no mesh" : "a mesh that cannot be read");
        return false;
      }
      if (mesh.blendShapeCount > 0)
      {
        problem = "'" + mesh.name + "' has blend shapes (they are not cut)";
        return false;
      }
      int count = mesh.vertexCount;
      Vector3[] vertices = mesh.vertices;
      BoneWeight[] weights = mesh.boneWeights;
      Matrix4x4[] bindposes = mesh.bindposes;
      // Each vertex needs bone weights and each bone a bind pose, since the skinning below indexes
      // them together
      if (vertices.Length != count || weights.Length != count || rendererBones == null || bindposes.Length != rendererBones.Length)
      {
        problem = "'" + mesh.name + "' has no bone weights for every vertex, or not one bind pose for every bone";
        return false;
      }
      for (int i = 0; i < rendererBones.Length; i++)
      {
        if (rendererBones[i] == null)
        {
          problem = "'" + mesh.name + "' lost a bone";
          return false;
        }
      }
      // The palette turns bind-space vertices into the figure's frame in the bones' current,
      // standing pose
      Matrix4x4[] palette = Palette(rendererBones, bindposes, transform);
      Vector3[] bind = SkinPoints(vertices, weights, palette, 4);
      float[] points = new float[3 * count];
      float scale = TitanRules.Scale;
      top = float.NegativeInfinity;
      for (int i = 0; i < count; i++)
      {
        points[3 * i] = bind[i].x / scale;
        points[3 * i + 1] = bind[i].y / scale;
        points[3 * i + 2] = bind[i].z / scale;
        // The top is kept in the figure's frame, not divided by the scale
        top = Mathf.Max(top, bind[i].y);
      }
      int[] labels = Eyeballs(weights, rendererBones);
      if (isBody)
      {
        // Only the body finds the eyes; the hair is cut against those same eyes
        eyes = TitanCut.EyesOf(points, labels, EyeBones.Length);
      }
      int subs = mesh.subMeshCount;
      int[][] triangles = new int[subs][];
      for (int sub = 0; sub < subs; sub++)
      {
        triangles[sub] = mesh.GetTriangles(sub);
      }
      TitanCutResult cut = TitanCut.Cut(points, triangles, isBody, labels, eyes);
      // A body cut with no flap pieces fails the figure; hair without flap pieces is kept
      if (isBody && cut.FlapPieces == 0)
      {
        problem = "'" + mesh.name + "' has no skin of his front in the flap's trapezoid (has a game update changed the troll?)";
        return false;
      }
      Attributes data = Attributes.Of(mesh, cut, vertices, weights);
      Mesh copy = new Mesh { name = "WMD_Titan" + mesh.name };
      owned.Assets.Add(copy);
      // Above 65535 vertices, 16-bit indices cannot reach every vertex, so 32-bit indices are used
      if (data.Count > 65535)
      {
        copy.indexFormat = IndexFormat.UInt32;
      }
      data.WriteTo(copy, null);
      copy.boneWeights = data.Weights;
      copy.bindposes = bindposes;
      copy.subMeshCount = subs;
      for (int sub = 0; sub < subs; sub++)
      {
        // The copy starts with look 0, flap shut and no eye windows
        copy.SetTriangles(cut.Triangles(sub, false, false), sub, false);
      }
      copy.RecalculateBounds();
      int[][][] states = new int[4][][];
      for (int look = 0; look < 4; look++)
      {
        states[look] = new int[subs][];
        for (int sub = 0; sub < subs; sub++)
        {
          // Bit 1 of look opens the flap and bit 2 shows the eye windows, matching the look code
          // Draw builds
          states[look][sub] = cut.Triangles(sub, (look & 1) != 0, (look & 2) != 0);
        }
      }
      int copied = 0;
      // Only the body's materials are copied for inside lighting; the renderer gets the copies
      // only when at least one was made
      Material[] materials = isBody ? InsideLit(renderer.sharedMaterials, owned, out copied) : renderer.sharedMaterials;
      if (isBody && copied > 0)
      {
        renderer.sharedMaterials = materials;
      }
      MeshRenderer flap = null;
      int laid = 0;
      if (cut.FlapPieces > 0)
      {
        // The flap is skinned with as many bones as the renderer itself uses, so it matches what
        // the renderer shows
        Vector3[] flapAt = SkinPoints(data.Vertices, data.Weights, palette, MostBones(renderer));
        Vector3[] flapNormals = data.Normals != null ? SkinDirections(data.Normals, data.Weights, palette, MostBones(renderer)) : null;
        Vector4[] flapTangents = data.Tangents != null ? SkinTangents(data.Tangents, data.Weights, palette, MostBones(renderer)) : null;
        // Hair flaps are laid flat, the body's are not
        Mesh flapMesh = FlapMesh(mesh.name, cut, data, flapAt, flapNormals, flapTangents, subs, !isBody, out laid);
        owned.Assets.Add(flapMesh);
        GameObject flapObject = new GameObject("WMD_TitanFlap" + mesh.name) { layer = renderer.gameObject.layer };
        flapObject.transform.SetParent(m_hinge, false);
        flapObject.AddComponent<MeshFilter>().sharedMesh = flapMesh;
        flap = flapObject.AddComponent<MeshRenderer>();
        flap.sharedMaterials = materials;
        flap.shadowCastingMode = renderer.shadowCastingMode;
        flap.receiveShadows = renderer.receiveShadows;
        flap.lightProbeUsage = renderer.lightProbeUsage;
        flap.reflectionProbeUsage = renderer.reflectionProbeUsage;
        // The flap stays hidden until Draw sees the belly open
        flap.enabled = false;
      }
      // The renderer's local bounds are read before the mesh swap and written back after it
      Bounds bounds = renderer.localBounds;
      renderer.sharedMesh = copy;
      renderer.localBounds = bounds;
      // Keeps the skinned mesh updating while off screen
      renderer.updateWhenOffscreen = true;
      made = new Skin { Renderer = renderer, Copy = copy, States = states, Flap = flap };
      made.Note = Text($"{mesh.name}: {CountTriangles(triangles)} triangles; the flap {cut.CrossedTriangles} of them ({cut.TakenWhole} whole, {cut.CutAcross} cut along its edge) in {cut.FlapPieces} pieces, {cut.NewVertexCount} new vertices")
        + (isBody
          ? Text($"; the eye windows {cut.Eyeballs} eyeball and {cut.Sockets} socket triangles")
          : cut.Eyeballs + cut.Sockets > 0 ? Text($"; {cut.Eyeballs + cut.Sockets} at his eyes") : "")
        + (isBody
          ? (copied > 0
            ? Text($"; its inside lit as an inside ({copied} material copy with {TwoSidedNormals} 1)")
            : "; its inside lit as the game lights it (its material has no _TwoSidedNormals to set)")
          : "")
        + (laid > 0 ? Text($"; {laid} of the flap's vertices that lay behind the line from the hinge to its top laid on it (open, they would stand up through the stair)") : "");
      problem = null;
      return true;
    }

    /// <summary>
    /// Returns the materials with each that has the TwoSidedNormals property below 0.5 (or NaN)
    /// replaced by an owned copy set to 1, counting the copies in copied; null gives null and 0
    /// </summary>
    private static Material[] InsideLit(Material[] shared, Owned owned, out int copied)
    {
      copied = 0;
      if (shared == null)
      {
        return null;
      }
      Material[] lit = new Material[shared.Length];
      for (int i = 0; i < shared.Length; i++)
      {
        Material material = shared[i];
        lit[i] = material;
        if (material != null && material.HasProperty(TwoSidedNormals) && !(material.GetFloat(TwoSidedNormals) >= 0.5f))
        {
          Material inside = new Material(material) { name = material.name + " (WMD_Titan, inside lit)" };
          owned.Assets.Add(inside);
          inside.SetFloat(TwoSidedNormals, 1f);
          lit[i] = inside;
          copied++;
        }
      }
      return lit;
    }

    /// <summary>
    /// Each entry maps a bind-space vertex through its bone's bind pose and current world transform
    /// into root's local frame
    /// </summary>
    private static Matrix4x4[] Palette(Transform[] bones, Matrix4x4[] bindposes, Transform root)
    {
      Matrix4x4 toRoot = root.worldToLocalMatrix;
      Matrix4x4[] palette = new Matrix4x4[bones.Length];
      for (int i = 0; i < bones.Length; i++)
      {
        palette[i] = toRoot * bones[i].localToWorldMatrix * bindposes[i];
      }
      return palette;
    }

    /// <summary>
    /// Sorts the four influences from heaviest to lightest, keeps the first min(4, most) that have
    /// a positive weight and an index inside the palette, and scales those to sum to 1. Example:
    /// weights 0.1, 0.6, 0.3, 0 with most 2 keep 0.6 and 0.3 as 0.667 and 0.333. Returns how many
    /// were kept, 0 when none is usable
    /// </summary>
    private static int Influences(BoneWeight w, int most, int bones, int[] index, float[] weight)
    {
      index[0] = w.boneIndex0;
      weight[0] = w.weight0;
      index[1] = w.boneIndex1;
      weight[1] = w.weight1;
      index[2] = w.boneIndex2;
      weight[2] = w.weight2;
      index[3] = w.boneIndex3;
      weight[3] = w.weight3;
      for (int i = 1; i < 4; i++)
      {
        for (int j = i; j > 0 && weight[j] > weight[j - 1]; j--)
        {
          float heavier = weight[j];
          weight[j] = weight[j - 1];
          weight[j - 1] = heavier;
          int bone = index[j];
          index[j] = index[j - 1];
          index[j - 1] = bone;
        }
      }
      int kept = 0;
      float total = 0f;
      for (int i = 0; i < Math.Min(4, most); i++)
      {
        if (weight[i] > 0f && index[i] >= 0 && index[i] < bones)
        {
          index[kept] = index[i];
          weight[kept] = weight[i];
          total += weight[i];
          kept++;
        }
      }
      for (int i = 0; i < kept; i++)
      {
        // Here total is above 0 whenever kept is, since only positive weights were added
        weight[i] /= total;
      }
      return kept;
    }

    /// <summary>
    /// Linear blend skinning of points; a vertex with no usable influence keeps its bind position
    /// </summary>
    private static Vector3[] SkinPoints(Vector3[] points, BoneWeight[] weights, Matrix4x4[] palette, int most)
    {
      Vector3[] skinned = new Vector3[points.Length];
      int[] index = new int[4];
      float[] weight = new float[4];
      for (int i = 0; i < points.Length; i++)
      {
        int count = Influences(weights[i], most, palette.Length, index, weight);
        Vector3 sum = Vector3.zero;
        for (int k = 0; k < count; k++)
        {
          sum += weight[k] * palette[index[k]].MultiplyPoint3x4(points[i]);
        }
        skinned[i] = count > 0 ? sum : points[i];
      }
      return skinned;
    }

    /// <summary>
    /// Skins directions without translation and normalises them; a vertex with no usable influence,
    /// or whose sum nearly vanishes, keeps its bind direction
    /// </summary>
    private static Vector3[] SkinDirections(Vector3[] directions, BoneWeight[] weights, Matrix4x4[] palette, int most)
    {
      Vector3[] skinned = new Vector3[directions.Length];
      int[] index = new int[4];
      float[] weight = new float[4];
      for (int i = 0; i < directions.Length; i++)
      {
        int count = Influences(weights[i], most, palette.Length, index, weight);
        Vector3 sum = Vector3.zero;
        for (int k = 0; k < count; k++)
        {
          sum += weight[k] * palette[index[k]].MultiplyVector(directions[i]);
        }
        skinned[i] = count > 0 && sum.sqrMagnitude > 1e-12f ? sum.normalized : directions[i];
      }
      return skinned;
    }

    /// <summary>
    /// Skins a tangent's direction and keeps its w, the bitangent sign, unchanged
    /// </summary>
    private static Vector4[] SkinTangents(Vector4[] tangents, BoneWeight[] weights, Matrix4x4[] palette, int most)
    {
      Vector3[] directions = new Vector3[tangents.Length];
      for (int i = 0; i < tangents.Length; i++)
      {
        directions[i] = tangents[i];
      }
      Vector3[] skinned = SkinDirections(directions, weights, palette, most);
      Vector4[] result = new Vector4[tangents.Length];
      for (int i = 0; i < tangents.Length; i++)
      {
        result[i] = new Vector4(skinned[i].x, skinned[i].y, skinned[i].z, tangents[i].w);
      }
      return result;
    }

    // How many bones the renderer skins a vertex with
    private static int MostBones(SkinnedMeshRenderer renderer)
    {
      switch (renderer.quality)
      {
        // The renderer's own setting wins; Auto falls through to the project's skin weights, and
        // any setting beyond two bones counts as 4
        case SkinQuality.Bone1:
          return 1;
        case SkinQuality.Bone2:
          return 2;
        case SkinQuality.Bone4:
          return 4;
        default:
          switch (QualitySettings.skinWeights)
          {
            case SkinWeights.OneBone:
              return 1;
            case SkinWeights.TwoBones:
              return 2;
            default:
              return 4;
          }
      }
    }

    // Which eye each vertex belongs to by its heaviest bone: 1 left, 2 right, 0 neither
    private int[] Eyeballs(BoneWeight[] weights, Transform[] bones)
    {
      // With an eye bone absent its index is -1, and since most is tested to be 0 or more, no
      // vertex gets that label
      int left = m_leftEye != null ? Array.IndexOf(bones, m_leftEye) : -1;
      int right = m_rightEye != null ? Array.IndexOf(bones, m_rightEye) : -1;
      int[] labels = new int[weights.Length];
      int[] index = new int[4];
      float[] weight = new float[4];
      for (int k = 0; k < weights.Length; k++)
      {
        // Influences sorts by weight, so index[0] is the heaviest usable bone
        int most = Influences(weights[k], 4, bones.Length, index, weight) > 0 ? index[0] : -1;
        labels[k] = most >= 0 && left == most ? 1 : most >= 0 && right == most ? 2 : 0;
      }
      return labels;
    }

    /// <summary>
    /// Builds the flap's own mesh from the cut's flap triangles. It keeps only the vertices those
    /// triangles use and renumbers them in first-use order: a list 7, 9, 7 picks vertices 7 and 9
    /// and becomes 0, 1, 0. It then writes their skinned positions, normals and tangents in the
    /// hinge's space, so turning the hinge swings the flap about it. It counts in laid the vertices
    /// moved when layFlat is set
    /// </summary>
    private Mesh FlapMesh(string name, TitanCutResult cut, Attributes data, Vector3[] at, Vector3[] normals, Vector4[] tangents, int subs, bool layFlat, out int laid)
    {
      laid = 0;
      Dictionary<int, int> renumbered = new Dictionary<int, int>();
      List<int> picked = new List<int>();
      int[][] lists = new int[subs][];
      for (int sub = 0; sub < subs; sub++)
      {
        int[] flap = cut.Flap[sub];
        lists[sub] = new int[flap.Length];
        for (int i = 0; i < flap.Length; i++)
        {
          int vertex;
          if (!renumbered.TryGetValue(flap[i], out vertex))
          {
            vertex = picked.Count;
            renumbered[flap[i]] = vertex;
            picked.Add(flap[i]);
          }
          lists[sub][i] = vertex;
        }
      }
      int[] pick = picked.ToArray();
      Mesh mesh = new Mesh { name = "WMD_TitanFlap" + name };
      if (pick.Length > 65535)
      {
        mesh.indexFormat = IndexFormat.UInt32;
      }
      // WriteTo writes every picked attribute with bind-space positions; the skinned positions,
      // and the skinned normals and tangents where present, then overwrite them
      data.WriteTo(mesh, pick);
      Transform self = transform;
      float scale = TitanRules.Scale;
      Vector3[] vertices = new Vector3[pick.Length];
      for (int i = 0; i < pick.Length; i++)
      {
        Vector3 point = at[pick[i]];
        if (layFlat)
        {
          // Compared in unscaled units: a vertex shallower than the least depth
          // TitanCut.NotBehindLine gives for its height is pushed out to that depth and counted
          float depth = point.z / scale;
          float least = TitanCut.NotBehindLine(point.y / scale, depth);
          if (least > depth)
          {
            point.z = scale * least;
            laid++;
          }
        }
        // From the figure's frame through the world into the hinge's frame
        vertices[i] = m_hinge.InverseTransformPoint(self.TransformPoint(point));
      }
      mesh.vertices = vertices;
      if (normals != null)
      {
        Vector3[] flapNormals = new Vector3[pick.Length];
        for (int i = 0; i < pick.Length; i++)
        {
          flapNormals[i] = m_hinge.InverseTransformDirection(self.TransformDirection(normals[pick[i]]));
        }
        mesh.normals = flapNormals;
      }
      if (tangents != null)
      {
        Vector4[] flapTangents = new Vector4[pick.Length];
        for (int i = 0; i < pick.Length; i++)
        {
          Vector4 tangent = tangents[pick[i]];
          Vector3 turned = m_hinge.InverseTransformDirection(self.TransformDirection(new Vector3(tangent.x, tangent.y, tangent.z)));
          flapTangents[i] = new Vector4(turned.x, turned.y, turned.z, tangent.w);
        }
        mesh.tangents = flapTangents;
      }
      mesh.subMeshCount = subs;
      for (int sub = 0; sub < subs; sub++)
      {
        mesh.SetTriangles(lists[sub], sub, false);
      }
      mesh.RecalculateBounds();
      return mesh;
    }

    /// <summary>
    /// The first transform with that exact name, in GetComponentsInChildren order; a later bone
    /// with the same name is never found
    /// </summary>
    private static Transform Find(Transform[] all, string name)
    {
      for (int i = 0; i < all.Length; i++)
      {
        if (all[i] != null && all[i].name == name)
        {
          return all[i];
        }
      }
      return null;
    }

    private static int CountTriangles(int[][] lists)
    {
      int count = 0;
      for (int i = 0; i < lists.Length; i++)
      {
        count += lists[i].Length / 3;
      }
      return count;
    }

    // Destroys what figures that are gone left behind
    private static void Purge()
    {
      // Runs backward so RemoveAt does not shift entries still to be visited
      for (int i = s_owned.Count - 1; i >= 0; i--)
      {
        if (s_owned[i].Figure == null)
        {
          DestroyAssets(s_owned[i]);
          s_owned.RemoveAt(i);
        }
      }
    }

    /// <summary>
    /// Unity's Destroy on each asset, then the list is cleared so a second call destroys nothing
    /// </summary>
    private static void DestroyAssets(Owned owned)
    {
      for (int i = 0; i < owned.Assets.Count; i++)
      {
        if (owned.Assets[i] != null)
        {
          Destroy(owned.Assets[i]);
        }
      }
      owned.Assets.Clear();
    }

    /// <summary>
    /// Unlinks the figure's m_owned first, so its OnDestroy neither destroys the assets again nor
    /// touches s_owned; any exception while tearing down is swallowed
    /// </summary>
    private static void Abandon(GameObject root, Owned owned)
    {
      try
      {
        if (owned != null)
        {
          if (owned.Figure != null)
          {
            owned.Figure.m_owned = null;
          }
          DestroyAssets(owned);
        }
        if (root != null)
        {
          Destroy(root);
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// NaN becomes 0; everything else, infinities included, is clamped to 0..1
    /// </summary>
    private static float Clamp01(float value)
    {
      if (!float.IsNaN(value))
      {
        return Math.Min(1f, Math.Max(0f, value));
      }
      return 0f;
    }

    /// <summary>
    /// Formats with the invariant culture, so decimals always use a dot in the log
    /// </summary>
    private static string Text(FormattableString text)
    {
      return text.ToString(CultureInfo.InvariantCulture);
    }

    // A mesh's vertex data, extended by the vertices the cut adds
    private sealed class Attributes
    {
      /// <summary>
      /// Original vertex count plus the vertices the cut adds
      /// </summary>
      public int Count;
      public Vector3[] Vertices;
      public Vector3[] Normals;
      public Vector4[] Tangents;
      public Color[] Colors;
      public BoneWeight[] Weights;
      /// <summary>
      /// Eight texture channels, each kept as Vector4 with its real dimension in UvSize
      /// </summary>
      public readonly List<Vector4>[] Uvs = new List<Vector4>[8];
      public readonly int[] UvSize = new int[8];

      /// <summary>
      /// Copies the mesh's bind-space data and appends one entry for each new vertex, blended from
      /// its three corners with the cut's weights. Normals and tangents are renormalised, falling
      /// back to the heaviest corner's; tangents keep that corner's w. Colours and each UV channel
      /// are carried only when their length matches the vertex count; bone weights go through
      /// BlendWeights
      /// </summary>
      public static Attributes Of(Mesh mesh, TitanCutResult cut, Vector3[] bind, BoneWeight[] weights)
      {
        int own = bind.Length;
        int added = cut.NewVertexCount;
        Attributes data = new Attributes { Count = own + added };
        data.Vertices = Extend(bind, cut, (Vector3 a, float wa, Vector3 b, float wb, Vector3 c, float wc) => a * wa + b * wb + c * wc);
        Vector3[] normals = mesh.normals;
        if (normals.Length == own)
        {
          data.Normals = Extend(normals, cut, (Vector3 a, float wa, Vector3 b, float wb, Vector3 c, float wc) =>
            Unit(a * wa + b * wb + c * wc, wa >= wb && wa >= wc ? a : wb >= wc ? b : c));
        }
        Vector4[] tangents = mesh.tangents;
        if (tangents.Length == own)
        {
          data.Tangents = Extend(tangents, cut, (Vector4 a, float wa, Vector4 b, float wb, Vector4 c, float wc) =>
          {
            Vector4 heaviest = wa >= wb && wa >= wc ? a : wb >= wc ? b : c;
            Vector3 direction = Unit((Vector3)a * wa + (Vector3)b * wb + (Vector3)c * wc, heaviest);
            return new Vector4(direction.x, direction.y, direction.z, heaviest.w);
          });
        }
        if (mesh.HasVertexAttribute(VertexAttribute.Color))
        {
          Color[] colors = mesh.colors;
          if (colors.Length == own)
          {
            data.Colors = Extend(colors, cut, (Color a, float wa, Color b, float wb, Color c, float wc) => a * wa + b * wb + c * wc);
          }
        }
        for (int channel = 0; channel < 8; channel++)
        {
          VertexAttribute attribute = VertexAttribute.TexCoord0 + channel;
          if (mesh.HasVertexAttribute(attribute))
          {
            List<Vector4> uvs = new List<Vector4>();
            mesh.GetUVs(channel, uvs);
            if (uvs.Count == own)
            {
              Vector4[] extended = Extend(uvs.ToArray(), cut, (Vector4 a, float wa, Vector4 b, float wb, Vector4 c, float wc) => a * wa + b * wb + c * wc);
              data.Uvs[channel] = new List<Vector4>(extended);
              // The stored dimension is clamped to 2..4 so WriteTo writes the channel back with a
              // matching vector type
              data.UvSize[channel] = Mathf.Clamp(mesh.GetVertexAttributeDimension(attribute), 2, 4);
            }
          }
        }
        data.Weights = new BoneWeight[own + added];
        Array.Copy(weights, data.Weights, own);
        for (int i = 0; i < added; i++)
        {
          data.Weights[own + i] = BlendWeights(weights, cut, i);
        }
        return data;
      }

      // Writes the data to the mesh, all of it or only the picked vertices
      public void WriteTo(Mesh mesh, int[] pick)
      {
        mesh.vertices = Pick(Vertices, pick);
        if (Normals != null)
        {
          mesh.normals = Pick(Normals, pick);
        }
        if (Tangents != null)
        {
          mesh.tangents = Pick(Tangents, pick);
        }
        if (Colors != null)
        {
          mesh.colors = Pick(Colors, pick);
        }
        for (int channel = 0; channel < 8; channel++)
        {
          if (Uvs[channel] == null)
          {
            continue;
          }
          Vector4[] picked = Pick(Uvs[channel].ToArray(), pick);
          switch (UvSize[channel])
          {
            case 2:
              List<Vector2> two = new List<Vector2>(picked.Length);
              foreach (Vector4 uv in picked)
              {
                two.Add(uv);
              }
              mesh.SetUVs(channel, two);
              break;
            case 3:
              List<Vector3> three = new List<Vector3>(picked.Length);
              foreach (Vector4 uv in picked)
              {
                three.Add(uv);
              }
              mesh.SetUVs(channel, three);
              break;
            default:
              mesh.SetUVs(channel, new List<Vector4>(picked));
              break;
          }
        }
      }

      /// <summary>
      /// With no pick the same array comes back, not a copy
      /// </summary>
      private static T[] Pick<T>(T[] all, int[] pick)
      {
        if (pick == null)
        {
          return all;
        }
        T[] picked = new T[pick.Length];
        for (int i = 0; i < pick.Length; i++)
        {
          picked[i] = all[pick[i]];
        }
        return picked;
      }

      /// <summary>
      /// Keeps the original entries and appends one blended entry per new vertex; NewCorners and
      /// NewWeights hold three corner indices and three weights per new vertex
      /// </summary>
      private static T[] Extend<T>(T[] own, TitanCutResult cut, Func<T, float, T, float, T, float, T> blend)
      {
        int count = own.Length;
        int added = cut.NewVertexCount;
        T[] extended = new T[count + added];
        Array.Copy(own, extended, count);
        for (int i = 0; i < added; i++)
        {
          int a = cut.NewCorners[3 * i];
          int b = cut.NewCorners[3 * i + 1];
          int c = cut.NewCorners[3 * i + 2];
          extended[count + i] = blend(own[a], cut.NewWeights[3 * i], own[b], cut.NewWeights[3 * i + 1], own[c], cut.NewWeights[3 * i + 2]);
        }
        return extended;
      }

      private static Vector3 Unit(Vector3 v, Vector3 fallback)
      {
        if (!(v.sqrMagnitude > 1e-12f))
        {
          return fallback;
        }
        return v.normalized;
      }

      /// <summary>
      /// The Vector4 fallback turns into a Vector3 and loses its w; the caller takes w from the
      /// heaviest corner itself
      /// </summary>
      private static Vector3 Unit(Vector3 v, Vector4 fallback)
      {
        if (!(v.sqrMagnitude > 1e-12f))
        {
          return fallback;
        }
        return v.normalized;
      }

      // A new vertex's bone weights: its corners' blended, the four heaviest kept
      private static BoneWeight BlendWeights(BoneWeight[] weights, TitanCutResult cut, int k)
      {
        List<int> bones = new List<int>(12);
        List<float> amounts = new List<float>(12);
        for (int corner = 0; corner < 3; corner++)
        {
          BoneWeight w = weights[cut.NewCorners[3 * k + corner]];
          float share = cut.NewWeights[3 * k + corner];
          Add(bones, amounts, w.boneIndex0, w.weight0 * share);
          Add(bones, amounts, w.boneIndex1, w.weight1 * share);
          Add(bones, amounts, w.boneIndex2, w.weight2 * share);
          Add(bones, amounts, w.boneIndex3, w.weight3 * share);
        }
        int[] order = new int[bones.Count];
        for (int i = 0; i < order.Length; i++)
        {
          order[i] = i;
        }
        Array.Sort(order, (x, y) =>
        {
          if (amounts[y].CompareTo(amounts[x]) == 0)
          {
            return bones[x].CompareTo(bones[y]);
          }
          return amounts[y].CompareTo(amounts[x]);
        });
        float total = 0f;
        for (int i = 0; i < Math.Min(4, order.Length); i++)
        {
          total += amounts[order[i]];
        }
        BoneWeight blended = default(BoneWeight);
        if (!(total > 0f))
        {
          return weights[cut.NewCorners[3 * k]];
        }
        for (int i = 0; i < Math.Min(4, order.Length); i++)
        {
          int bone = bones[order[i]];
          float amount = amounts[order[i]] / total;
          switch (i)
          {
            case 0:
              blended.boneIndex0 = bone;
              blended.weight0 = amount;
              break;
            case 1:
              blended.boneIndex1 = bone;
              blended.weight1 = amount;
              break;
            case 2:
              blended.boneIndex2 = bone;
              blended.weight2 = amount;
              break;
            default:
              blended.boneIndex3 = bone;
              blended.weight3 = amount;
              break;
          }
        }
        return blended;
      }

      /// <summary>
      /// Amounts that are zero, negative or NaN are skipped; a bone already listed has the amount
      /// added to its total
      /// </summary>
      private static void Add(List<int> bones, List<float> amounts, int bone, float amount)
      {
        if (!(amount > 0f))
        {
          return;
        }
        int at = bones.IndexOf(bone);
        if (at >= 0)
        {
          amounts[at] += amount;
          return;
        }
        bones.Add(bone);
        amounts.Add(amount);
      }
    }
  }
}
