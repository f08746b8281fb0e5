using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeaponsOfMassDestruction;

/// <summary>
/// The troll the game has, made into the rocket: a copy of his picture with the scripts and the animator taken
/// off, his back straightened, his arms pointed straight up along it and his head turned back, measured, and
/// sized to the rocket's length. The flame comes out at his pelvis and a view point stands in front of his face.
/// </summary>
public static class TrollRocket
{
    /// <summary>The prefab holding him. The child that holds his picture is named 'Visual'.</summary>
    public const string PrefabName = "Troll";

    /// <summary>The point in front of his face that the view of him is taken from.</summary>
    public const string FaceViewName = "WMD_FaceView";

    /// <summary>
    /// A direct child of the prefab with this name wins over the fallback of searching for an
    /// animator.
    /// </summary>
    private const string VisualName = "Visual";

    /// <summary>The length setting at which he is shown at his real size.</summary>
    private const float RealSizeSetting = 6f;

    /// <summary>How far each of his spine joints is turned at most toward straight up, in degrees.</summary>
    private const float SpineStraighten = 30f;

    /// <summary>How far each of his shoulders is turned at most toward straight up, in degrees.</summary>
    private const float ShoulderLift = 25f;
    /// <summary>
    /// Degrees the head is turned about the axis across his shoulders, applied after the back and
    /// arms are posed.
    /// </summary>
    private const float HeadBack = 40f;

    /// <summary>How far he is turned about the rocket's axis, in degrees.</summary>
    private const float FacingTurn = 0f;

    /// <summary>How far his top reaches past his last finger joint, in lengths of that finger bone.</summary>
    private const float FingertipBeyond = 2f;

    /// <summary>Where the flame comes out, as a share of his pelvis's height.</summary>
    private const float NozzleAtPelvis = 0.83f;
    /// <summary>
    /// Half the width of each skinned mesh's bounds, as a share of his height: at 6 m tall the box
    /// is 2 × 1.2 × 6 = 14.4 m on a side.
    /// </summary>
    private const float BoundsReach = 1.2f;

    /// <summary>How far in front of his face the view point stands, times his scale.</summary>
    internal const float FaceViewDistance = 3f;

    /// <summary>How far above his head joint the middle of his face is, times his scale.</summary>
    private const float FaceMiddleUp = 0.5f;

    /// <summary>How far ahead of his head joint the middle of his face is, times his scale.</summary>
    private const float FaceMiddleAhead = 0.85f;

    /// <summary>Two sides: left and right.</summary>
    private const int Sides = 2;

    /// <summary>
    /// Index 0 is left and 1 is right in every per-side array, and Measure reads Hand[0] as the
    /// left wrist.
    /// </summary>
    private static readonly string[] SideNames = { "Left", "Right" };

    /// <summary>A posed copy of the troll, with what was measured of it.</summary>
    internal struct Figure
    {
        public GameObject Troll;
        /// <summary>
        /// Measured from his soles to above his fingertips, in world units, so it includes the
        /// holder's scale.
        /// </summary>
        public float Height;
        /// <summary>
        /// The count of skinned meshes found on the copy.
        /// </summary>
        public int Skins;

        /// <summary>His head, and the directions ahead and up of it from before the pose.</summary>
        public Transform Head;

        /// <summary>
        /// Taken through the inverse of the head's rotation before the pose, so these are
        /// head-local directions. The head's current rotation times them gives where the face
        /// points now.
        /// </summary>
        public Vector3 HeadAhead;
        public Vector3 HeadUp;
    }

    /// <summary>
    /// The copy's bones paired with the prefab's, walking both hierarchies from each Visual root: the prefab's
    /// bind rotations and the posed ones.
    /// </summary>
    internal struct FigureBones
    {
        /// <summary>Every bone of the figure, in paired order.</summary>
        public Transform[] Bones;

        /// <summary>Each bone's local rotation as the prefab has it: the bind.</summary>
        public Quaternion[] Bind;

        /// <summary>Each bone's local rotation as the posed copy has it.</summary>
        public Quaternion[] Rocket;
    }

    /// <summary>True while the troll's shape is what the rocket is wanted as.</summary>
    private static bool Wanted()
    {
        // Before the setting is bound, RocketLook is null and the troll counts as not wanted.
        return Settings.RocketLook != null
            && Settings.RocketLook.Value == RocketStyle.Troll;
    }

    /// <summary>
    /// A copy of the troll under a switched-off parent, posed and measured: the strap's figure.
    /// </summary>
    internal static bool TryFigure(GameObject prefab, Transform holder, out Figure figure, out string problem)
    {
        figure = default(Figure);
        try
        {
            // The copy must start switched off so none of its components run before they are
            // stripped.
            if (holder == null || holder.gameObject.activeInHierarchy)
            {
                problem = "the troll can only be copied under a switched-off parent";
                return false;
            }
            GameObject visual = VisualOf(prefab, out problem);
            if (visual == null) return false;

            Rig rig = Copy(visual, holder, out problem);
            if (rig == null) return false;
            Measures measured = Measure(rig);
            if (!Stands(measured, out problem)) return false;
            // The measured height is passed because this copy is not sized to a rocket length.
            int fit = FitRenderers(rig.Visual, measured.Top);

            figure.Skins = fit;
            figure.Troll = rig.Visual.gameObject;
            figure.Height = measured.Top;
            Quaternion turned = Quaternion.Inverse(rig.HeadBefore);
            figure.Head = rig.Head;
            figure.HeadAhead = turned * rig.Visual.forward;
            figure.HeadUp = turned * rig.Visual.up;
            return true;
        }
        catch (Exception e)
        {
            problem = "the troll could not be copied (" + e.GetType().Name + ": " + e.Message + ")";
            return false;
        }
    }

    /// <summary>
    /// The same copy, with its bones paired with the prefab's: each one's bind from the prefab and its posed
    /// rotation from the copy.
    /// </summary>
    internal static bool TryFigure(GameObject prefab, Transform holder, out Figure figure, out FigureBones bones,
        out string problem)
    {
        bones = default(FigureBones);
        if (!TryFigure(prefab, holder, out figure, out problem)) return false;
        try
        {
            // The same Visual root the copy was made from, so the two walks start at matching
            // roots.
            GameObject visual = VisualOf(prefab, out problem);
            if (visual == null) return false;
            List<Transform> pairedTransform = new List<Transform>();
            List<Quaternion> pairedBind = new List<Quaternion>();
            if (!PairBones(visual.transform, figure.Troll.transform, pairedTransform, pairedBind, out problem))
                return false;
            bones.Bones = pairedTransform.ToArray();
            bones.Bind = pairedBind.ToArray();
            bones.Rocket = new Quaternion[bones.Bones.Length];
            // Read after the pose, in the same index order as Bones and Bind.
            for (int i = 0; i < bones.Bones.Length; i++) bones.Rocket[i] = bones.Bones[i].localRotation;
            problem = null;
            return true;
        }
        catch (Exception e)
        {
            problem = "the troll's bones could not be read (" + e.GetType().Name + ": " + e.Message + ")";
            return false;
        }
    }

    /// <summary>
    /// Walks the prefab's troll and the copy's troll in the same child order, taking the copy's bones and the
    /// prefab's local rotations. If the child counts or names differ anywhere the copy is not a copy of the
    /// prefab's troll and the figure is not trusted.
    /// </summary>
    private static bool PairBones(Transform source, Transform copy, List<Transform> copies, List<Quaternion> bind,
        out string problem)
    {
        // Counts and names must match at every level, or the two lists could pair unrelated bones.
        // The roots themselves are compared but never added.
        if (source.childCount != copy.childCount)
        {
            problem = "the troll's copy does not have the objects of the game's troll ('" + copy.name + "': "
                + copy.childCount + " children, '" + source.name + "': " + source.childCount + ")";
            return false;
        }
        for (int i = 0; i < source.childCount; i++)
        {
            Transform one = source.GetChild(i);
            Transform two = copy.GetChild(i);
            if (one.name != two.name)
            {
                problem = "the troll's copy does not have the objects of the game's troll ('" + two.name + "' where '"
                    + one.name + "' is)";
                return false;
            }
            copies.Add(two);
            bind.Add(one.localRotation);
            // Depth first, parent before children, so copies and bind keep the same index for each
            // bone.
            if (!PairBones(one, two, copies, bind, out problem)) return false;
        }
        problem = null;
        return true;
    }

    /// <summary>Turns one bone toward the next the way the pose does.</summary>
    internal static void PointBone(Transform bone, Transform next, Vector3 up, float limit)
    {
        Point(bone, next, up, limit);
    }

    /// <summary>The share of his pelvis's height at which the flame comes out.</summary>
    internal static float NozzleShare { get { return NozzleAtPelvis; } }

    /// <summary>
    /// How long the troll rocket is for the length setting, made up from his measured height and kept between
    /// 0.5 and 50 metres. false when the troll is not wanted or cannot be measured.
    /// </summary>
    public static bool TryPlannedLength(float lengthSetting, out float length)
    {
        length = 0f;
        try
        {
            if (!Wanted()) return false;
            Plan plan = Ready();
            if (plan == null) return false;
            // The real height is scaled by the usable length over the setting that shows him at
            // real size. A 4.2 m troll with a usable length of 12 comes to 4.2 × 12 / 6 = 8.4 m,
            // clamped to 0.5–50 m.
            length = Mathf.Clamp(plan.Real.Top * RocketModel.UsableLength(lengthSetting) / RealSizeSetting, 0.5f, 50f);
            return true;
        }
        catch (Exception e)
        {
            Problem("the troll rocket's length could not be worked out (" + e.GetType().Name + ": " + e.Message + ")"
                  + ": flying the built-in rocket");
            return false;
        }
    }

    /// <summary>
    /// The rocket with the troll's picture, or null when he cannot be made into one — the built-in rocket flies
    /// then.
    /// </summary>
    public static RocketModel TryCreate(float length)
    {
        RocketModel rocket = null;
        try
        {
            if (!Wanted()) return null;
            Plan plan = Ready();
            ZNetScene scene = ZNetScene.instance;
            // Ready runs first, so a measuring problem is logged even when no scene exists.
            if (plan == null || scene == null) return null;

            GameObject visual = FindVisual(scene, out string problem);
            if (visual == null)
            {
                Problem(problem + ": flying the built-in rocket");
                return null;
            }

            // Clamped again because any length may be passed in. With 8.4 m and a real top of 4.2
            // m, the scale is 2.
            length = Mathf.Clamp(length, 0.5f, 50f);
            float scale = length / plan.Real.Top;
            rocket = RocketModel.CreateEmpty(length);

            // switched off for as long as the rig is being made, woken by Activate
            GameObject holder = new GameObject("WMD_RocketTroll");
            holder.SetActive(false);
            holder.transform.SetParent(rocket.Visual, false);
            // His up is laid along the rocket's local forward (z), the axis the nozzle is placed
            // on below. FacingTurn is applied about his own up first.
            holder.transform.localRotation =
                Quaternion.FromToRotation(Vector3.up, Vector3.forward)
                * Quaternion.AngleAxis(FacingTurn, Vector3.up);
            // The scale is set before the copy is made, so the measures, the bounds and the nozzle
            // come out in the rocket's size.
            holder.transform.localScale = Vector3.one * scale;
            holder.transform.localPosition = Vector3.zero;

            Rig rig = Copy(visual, holder.transform, out problem);
            if (rig == null)
            {
                Problem(problem + ": flying the built-in rocket");
                // The whole rocket is destroyed so no half-built one is left; the holder goes with
                // it as its child.
                UnityEngine.Object.Destroy(rocket.gameObject);
                return null;
            }
            Measures measured = Measure(rig);
            if (!Stands(measured, out problem))
            {
                Problem(problem + ": flying the built-in rocket");
                UnityEngine.Object.Destroy(rocket.gameObject);
                return null;
            }
            // The copy is already scaled, so the rocket length is its height here.
            int fit = FitRenderers(rig.Visual, length);

            // The flame comes out at his pelvis.
            float nozzle = NozzleAtPelvis * measured.Pelvis;
            rocket.Nozzle.localPosition = new Vector3(0f, 0f, nozzle);
            rocket.UseFlame(PlumeLook.TrollGas, nozzle);

            Quaternion turned = Quaternion.Inverse(rig.HeadBefore);
            rocket.UseHead(rig.Head, rig.Visual, turned * rig.Visual.forward, turned * rig.Visual.up);
            float eyeOver = AddFaceView(rig);

            // Woken only after the pose, bounds, nozzle and view point are all in place.
            FxLocal.Activate(holder);
            rocket.MarkBuilt();
            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[Flight] rocket built as a troll ('{0}/{1}', {2} skinned meshes): {3:F1} m"
                + " from soles to fingertips (real size {4:F1} m, shown at x{5:F2}), wrists {6:F1} and {7:F1} m up"
                + " with the head joint at {8:F1} m, arms {9:F1} and {10:F1} deg off straight up, face turned up by"
                + " {11:F0} deg, flame out of his behind {12:F1} m up, a view point {13:F1} m in front of his face",
                PrefabName, visual.name, fit, measured.Top, plan.Real.Top, scale, measured.WristLeft,
                measured.WristRight, measured.HeadJoint, measured.ArmLeanLeft, measured.ArmLeanRight,
                measured.FaceUp, nozzle, eyeOver));
            return rocket;
        }
        catch (Exception e)
        {
            Problem("the troll rocket could not be built (" + e.GetType().Name + ": " + e.Message
                  + "): flying the built-in rocket");
            // Cleanup may throw as well; that is swallowed so null is still returned.
            try
            {
                if (rocket != null) UnityEngine.Object.Destroy(rocket.gameObject);
            }
            catch (Exception)
            {
            }
            return null;
        }
    }

    private static Plan s_plan;
    private static string s_lastProblem;

    /// <summary>
    /// How long the troll stands, from his own skeleton: a copy measured in the pose, and cached against the
    /// scene that owns the prefab. null when he could not be measured as a rocket.
    /// </summary>
    private static Plan Ready()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return null;
        // The cache is keyed on the scene instance by reference, so a new ZNetScene measures him
        // again.
        if (s_plan != null && ReferenceEquals(s_plan.MeasuredIn, scene))
            return s_plan.Usable ? s_plan : null;

        Plan plan = new Plan { MeasuredIn = scene };
        // Stored before measuring, so a failure stays cached with Usable false and is not retried
        // until the scene changes.
        s_plan = plan;

        GameObject spawned = null;
        try
        {
            GameObject visual = FindVisual(scene, out string problem);
            if (visual == null)
            {
                Problem(problem + ": flying the built-in rocket");
                return null;
            }

            // A copy in his own frame and his own posture, measured and thrown away — the same measurement
            // the build itself makes, under a switched-off holder.
            spawned = new GameObject("WMD_TrollMeasure");
            // No scale on this holder, so the measures come out at his real size.
            spawned.SetActive(false);
            Rig rig = Copy(visual, spawned.transform, out problem);
            if (rig == null) { Problem(problem + ": flying the built-in rocket"); return null; }
            Measures measure = Measure(rig);
            if (!Stands(measure, out problem)) { Problem(problem + ": flying the built-in rocket"); return null; }

            plan.Real = measure;
            plan.Usable = true;
            // Cleared so a later warning that repeats an earlier one is logged again.
            s_lastProblem = null;
            WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[Flight] troll rocket measured from '{0}/{1}': {2:F2} m from soles to fingertips at his real size"
                + " (wrists {3:F2} and {4:F2} m, head joint {5:F2} m, pelvis {6:F2} m), arms {7:F1} and {8:F1} deg"
                + " off straight up, face turned up by {9:F0} deg; pose: back straightened by up to {10:F0} deg,"
                + " shoulders lifted {11:F0}, head back {12:F0}",
                PrefabName, visual.name, measure.Top, measure.WristLeft, measure.WristRight, measure.HeadJoint,
                measure.Pelvis, measure.ArmLeanLeft, measure.ArmLeanRight, measure.FaceUp,
                SpineStraighten, ShoulderLift, HeadBack));
            return plan;
        }
        catch (Exception e)
        {
            Problem("the troll could not be measured (" + e.GetType().Name + ": " + e.Message
                  + "): flying the built-in rocket");
            return null;
        }
        finally
        {
            // Destroy only takes effect later in the frame. The copy sits under a switched-off
            // object until then, so it is never drawn.
            if (spawned != null) UnityEngine.Object.Destroy(spawned);
        }
    }

    /// <summary>
    /// The picture's visual: the child named 'Visual' when the prefab has one, the child carrying an animator
    /// otherwise, or none.
    /// </summary>
    private static GameObject FindVisual(ZNetScene scene, out string problem)
    {
        return VisualOf(scene.GetPrefab(PrefabName), out problem);
    }

    /// <summary>
    /// The same, from a given prefab.
    /// </summary>
    private static GameObject VisualOf(GameObject prefab, out string problem)
    {
        problem = null;
        if (prefab == null) { problem = "the game has no 'Troll' prefab"; return null; }

        Transform named = prefab.transform.Find(VisualName);
        if (named == null)
        {
            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            // An animator on the prefab root itself does not count, because the copy must be a
            // child.
            named = animator != null && animator.transform != prefab.transform ? animator.transform : null;
        }
        if (named == null) { problem = "the 'Troll' prefab has no 'Visual' child to copy"; return null; }
        // The copy is useless without a skinned mesh, since the pose works by moving the bones
        // that skin it.
        if (named.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
        {
            problem = "'Troll/" + named.name + "' holds no skinned mesh";
            return null;
        }
        return named.gameObject;
    }

    private sealed class Rig
    {
        public Transform Visual;
        public Transform Pelvis;
        public Transform Spine1;
        public Transform Spine2;
        public Transform Head;
        public readonly Transform[] Shoulder = new Transform[Sides];
        public readonly Transform[] Arm = new Transform[Sides];
        public readonly Transform[] ForeArm = new Transform[Sides];
        public readonly Transform[] Hand = new Transform[Sides];
        public readonly Transform[] Finger1 = new Transform[Sides];
        public readonly Transform[] Finger2 = new Transform[Sides];
        public readonly Transform[] Finger3 = new Transform[Sides];
        /// <summary>
        /// The head's world rotation from before the pose, so the face direction can be recovered
        /// after it.
        /// </summary>
        public Quaternion HeadBefore = Quaternion.identity;
    }

    /// <summary>
    /// A copy of his picture under the holder, with its scripts, animators and levels of detail taken off, and
    /// posed.
    /// </summary>
    private static Rig Copy(GameObject visual, Transform holder, out string problem)
    {
        GameObject spawned = FxLocal.SpawnLocal(visual, holder.position, holder.rotation, holder);
        if (spawned == null) { problem = "the troll's picture could not be cloned"; return null; }
        spawned.name = "WMD_Troll";
        Transform copy = spawned.transform;
        copy.localPosition = Vector3.zero;
        copy.localRotation = Quaternion.identity;
        // The world scale of the prefab's visual is kept, relative to the holder.
        copy.localScale = visual.transform.lossyScale;

        FxLocal.Strip(spawned, FxLocal.Keep.Nothing);

        // the animators are switched off and taken off at once, so none of them poses the bones again
        Animator[] animators = spawned.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            if (animators[i] != null)
            {
                animators[i].enabled = false;
                // DestroyImmediate is used because Destroy would leave the animator in place until
                // later in the frame, past the checks and the pose below.
                UnityEngine.Object.DestroyImmediate(animators[i]);
            }
        }
        FxLocal.DropLevelsOfDetail(spawned);

        // Any script still present after stripping fails the copy, rather than leaving running
        // code on the rocket.
        MonoBehaviour[] parts = spawned.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i] != null)
            {
                problem = "a script (" + parts[i].GetType().Name + ") could not be taken off the troll's copy";
                return null;
            }
        }
        // Destroyed components compare equal to null, so only an animator that survived and is
        // still enabled fails here.
        animators = spawned.GetComponentsInChildren<Animator>(true);
        for (int i = 0; i < animators.Length; i++)
        {
            if (animators[i] != null && animators[i].enabled)
            {
                problem = "the animator could not be taken off the troll's copy";
                return null;
            }
        }

        Rig rig = FindRig(copy, out string missing);
        if (rig == null) { problem = "the troll has no bone '" + missing + "' (his skeleton is not the one of game 1.0.17)"; return null; }
        Pose(rig);

        problem = null;
        return rig;
    }

    /// <summary>
    /// The bones the pose and the measure work through, from the troll's own skeleton; the pelvis is the parent
    /// of Spine1. null with the name of the first bone missing when one is not there.
    /// </summary>
    private static Rig FindRig(Transform visual, out string missing)
    {
        // Inactive bones are included, and for each name the first match in hierarchy order is
        // used.
        Transform[] all = visual.GetComponentsInChildren<Transform>(true);
        Rig rig = new Rig { Visual = visual };
        missing = null;
        if (!Find(all, "Spine1", ref rig.Spine1, ref missing)
         || !Find(all, "Spine2", ref rig.Spine2, ref missing)
         || !Find(all, "Head", ref rig.Head, ref missing)) return null;

        for (int side = 0; side < Sides; side++)
        {
            string prefix = SideNames[side];
            if (!Find(all, prefix + "Shoulder", ref rig.Shoulder[side], ref missing)
             || !Find(all, prefix + "Arm", ref rig.Arm[side], ref missing)
             || !Find(all, prefix + "ForeArm", ref rig.ForeArm[side], ref missing)
             || !Find(all, prefix + "Hand", ref rig.Hand[side], ref missing)
             || !Find(all, prefix + "HandMiddle1", ref rig.Finger1[side], ref missing)
             || !Find(all, prefix + "HandMiddle2", ref rig.Finger2[side], ref missing)
             || !Find(all, prefix + "HandMiddle3", ref rig.Finger3[side], ref missing)) return null;
        }
        rig.Pelvis = rig.Spine1.parent;
        // The pelvis must be a bone of its own, not the copy's root.
        if (rig.Pelvis == null || rig.Pelvis == visual) { missing = "below Spine1 (a pelvis)"; return null; }
        return rig;
    }

    private static bool Find(Transform[] all, string name, ref Transform found, ref string missing)
    {
        for (int i = 0; i < all.Length; i++)
            if (all[i] != null && all[i].name == name) { found = all[i]; return true; }
        missing = name;
        return false;
    }

    /// <summary>
    /// The pose, bone by bone, each joint turned to point at the joint past it along his up: the back's joints
    /// within a limit, the shoulders within theirs, the arms, forearms and hands outright; then the head is
    /// turned back.
    /// </summary>
    private static void Pose(Rig rig)
    {
        Vector3 up = rig.Visual.up;
        // Recorded before anything turns, since turning the spine moves and turns the head.
        rig.HeadBefore = rig.Head.rotation;
        // Parents are turned before children, so each child's position is read after its parent
        // has moved.
        Point(rig.Spine1, rig.Spine2, up, SpineStraighten);
        Point(rig.Spine2, rig.Head, up, SpineStraighten);

        for (int side = 0; side < Sides; side++)
        {
            Point(rig.Shoulder[side], rig.Arm[side], up, ShoulderLift);
            Point(rig.Arm[side], rig.ForeArm[side], up, 180f);
            Point(rig.ForeArm[side], rig.Hand[side], up, 180f);
            Point(rig.Hand[side], rig.Finger1[side], up, 180f);
        }

        // This is the axis across his shoulders, built from his forward and up.
        Vector3 side2 = Vector3.Cross(rig.Visual.forward, up);
        rig.Head.rotation = Quaternion.AngleAxis(HeadBack, side2) * rig.Head.rotation;
    }

    /// <summary>
    /// Turns one bone by at most <paramref name="limit"/> degrees so that the line to the next joint points
    /// along <paramref name="up"/>. A limit of 180 or more points exactly.
    /// </summary>
    private static void Point(Transform bone, Transform next, Vector3 up, float limit)
    {
        Vector3 along = next.position - bone.position;
        // A bone of zero length has no direction, so it is left alone.
        if (along.sqrMagnitude < 1e-12f) return;
        Quaternion turn = Quaternion.FromToRotation(along, up);
        // The turn is capped at the limit. A bone 50° off with a limit of 30 turns 30° and stays
        // 20° off.
        if (limit < 180f) turn = Quaternion.RotateTowards(Quaternion.identity, turn, limit);
        // The turn is in world space, so it is applied on the left of the world rotation.
        bone.rotation = turn * bone.rotation;
    }

    /// <summary>
    /// Puts the view point in front of his face, under his head: the middle of his face ahead of and above his
    /// head joint, and the point further ahead of that, looking back at him. Returns how far in front it stands.
    /// </summary>
    private static float AddFaceView(Rig rig)
    {
        // The head's turn since before the pose. Applied to his forward and up, it gives where his
        // face and crown now point.
        Quaternion turned = rig.Head.rotation * Quaternion.Inverse(rig.HeadBefore);
        Vector3 ahead = turned * rig.Visual.forward;
        Vector3 faceUp = turned * rig.Visual.up;
        // His world scale on y. At a scale of 2, the view point stands 3 × 2 = 6 m ahead of the
        // face's middle.
        float size = rig.Visual.lossyScale.y;
        Vector3 centre = rig.Head.position + (faceUp * FaceMiddleUp + ahead * FaceMiddleAhead) * size;

        GameObject view = new GameObject(FaceViewName);
        view.transform.SetParent(rig.Head, false);
        view.transform.position = centre + ahead * (FaceViewDistance * size);
        // It looks back at his face, keeping his body's up as up.
        view.transform.rotation = Quaternion.LookRotation(-ahead, rig.Visual.up);
        return FaceViewDistance * size;
    }

    /// <summary>
    /// The measures of his pose, taken along his up from his own position.
    /// </summary>
    private struct Measures
    {
        /// <summary>How high the very top of his fingertips is.</summary>
        public float Top;

        /// <summary>How high his pelvis is.</summary>
        public float Pelvis;

        /// <summary>How high his head joint is.</summary>
        public float HeadJoint;

        /// <summary>How high his left and right wrists are.</summary>
        public float WristLeft;
        public float WristRight;

        /// <summary>How far his arms are off straight up, in degrees.</summary>
        public float ArmLeanLeft;
        public float ArmLeanRight;

        /// <summary>
        /// How far up his face is turned off level, in degrees.
        /// </summary>
        public float FaceUp;
    }

    private static Measures Measure(Rig rig)
    {
        Vector3 up = rig.Visual.up;
        Vector3 at = rig.Visual.position;
        Measures m;
        m.Pelvis = Vector3.Dot(rig.Pelvis.position - at, up);
        m.HeadJoint = Vector3.Dot(rig.Head.position - at, up);
        m.WristLeft = Vector3.Dot(rig.Hand[0].position - at, up);
        m.WristRight = Vector3.Dot(rig.Hand[1].position - at, up);
        m.ArmLeanLeft = Vector3.Angle(rig.Hand[0].position - rig.Arm[0].position, up);
        m.ArmLeanRight = Vector3.Angle(rig.Hand[1].position - rig.Arm[1].position, up);
        // Starting at negative infinity lets the first side always set the top, so the result is
        // the higher of the two.
        m.Top = float.NegativeInfinity;
        for (int side = 0; side < Sides; side++)
        {
            Vector3 tip = rig.Finger3[side].position;
            // The tip is extended by twice its last bone: a 0.1 m bone raises the top by 0.2 m.
            float beyond = FingertipBeyond * (tip - rig.Finger2[side].position).magnitude;
            m.Top = Mathf.Max(m.Top, Vector3.Dot(tip - at, up) + beyond);
        }
        Vector3 turned = rig.Head.rotation * (Quaternion.Inverse(rig.HeadBefore) * rig.Visual.forward);
        // 0 means level, 90 means straight up, and a negative value means the face points down.
        m.FaceUp = 90f - Vector3.Angle(turned, up);
        return m;
    }

    /// <summary>
    /// Whether the pose came out as a rocket: finite measures, the pelvis above the soles, the head above the
    /// pelvis, the top above the head, the wrists a third of his back's length above the head, both arms within
    /// 5 degrees of straight up and the face turned up by more than 10.
    /// </summary>
    private static bool Stands(Measures m, out string problem)
    {
        problem = null;
        // The length of his back, from pelvis to head joint. With a pelvis at 1 m and a head at 2
        // m, the wrists must be above 2.33 m.
        float standing = m.HeadJoint - m.Pelvis;
        // Written as !(a > b), so a NaN fails every test; the arm angles are covered by the same
        // form.
        if (!(FxLocal.IsFinite(m.Top) && FxLocal.IsFinite(m.Pelvis) && FxLocal.IsFinite(m.HeadJoint)
            && FxLocal.IsFinite(m.WristLeft) && FxLocal.IsFinite(m.WristRight) && FxLocal.IsFinite(m.FaceUp))
         || !(m.Pelvis > 0.01f) || !(standing > 0.01f) || !(m.Top > m.HeadJoint)
         || !(m.WristLeft > m.HeadJoint + standing / 3f) || !(m.WristRight > m.HeadJoint + standing / 3f)
         || !(m.ArmLeanLeft < 5f) || !(m.ArmLeanRight < 5f) || !(m.FaceUp > 10f))
        {
            problem = string.Format(CultureInfo.InvariantCulture,
                "the troll's pose did not come out as a rocket (top {0:F2}, wrists {1:F2} and {2:F2}, head joint"
                + " {3:F2}, pelvis {4:F2}, arms {5:F1} and {6:F1} deg off straight up, face turned up {7:F0} deg)",
                m.Top, m.WristLeft, m.WristRight, m.HeadJoint, m.Pelvis, m.ArmLeanLeft, m.ArmLeanRight, m.FaceUp);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Gives every skinned mesh of him bounds around the middle of his <paramref name="height"/>, as wide and
    /// as deep as twice the reach, and has them drawn while off-screen. Returns how many skinned meshes he has.
    /// </summary>
    private static int FitRenderers(Transform visual, float height)
    {
        // The middle point in world space, converted below into each root bone's frame.
        Vector3 middle = visual.position + visual.up * (height * 0.5f);
        SkinnedMeshRenderer[] skins = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skins.Length; i++)
        {
            SkinnedMeshRenderer skin = skins[i];
            if (skin == null) continue;
            Transform root = skin.rootBone != null ? skin.rootBone : skin.transform;
            Vector3 s = root.lossyScale;
            // The largest axis of the root bone's scale, so the box is never smaller than wanted
            // on any axis.
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            // Read in the root bone's own frame, so the bound holds under a scaled holder too.
            if (scale > 1e-6f) skin.localBounds = new Bounds(
                root.InverseTransformPoint(middle), Vector3.one * ((BoundsReach * 2f) * height / scale));
            skin.updateWhenOffscreen = true;
        }
        return skins.Length;
    }

    /// <summary>
    /// The measures of him for a scene: <c>MeasuredIn</c> is the scene the prefab belongs to, and
    /// <c>Usable</c> is false when the pose did not come out as a rocket.
    /// </summary>
    private sealed class Plan
    {
        public ZNetScene MeasuredIn;
        public bool Usable;
        public Measures Real;
    }

    private static void Problem(string what)
    {
        // Only a warning that repeats the one just logged is skipped. Any other warning in between
        // lets it show again.
        if (s_lastProblem == what) return;
        s_lastProblem = what;
        WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] " + what);
    }
}
