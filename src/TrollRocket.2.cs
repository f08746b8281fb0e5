// WeaponsOfMassDestructionMod/WeaponsOfMassDestructionMod/TrollRocket.cs
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponsOfMassDestruction
{
    // ---------------------------------------------------------------------------
    // The troll as the rocket itself - one full copy, standing on his feet (settings key -
    // RocketStyle Troll). The troll is the rocket.
    // ---------------------------------------------------------------------------
    public static class TrollRocket
    {
        /// <summary>
        /// Looked up by this name among the scene's prefabs, and printed in the log lines.
        /// </summary>
        public const string PrefabName = "Troll";
        /// <summary>
        /// The child tried first; VisualOf falls back to the first animator below the prefab's
        /// root.
        /// </summary>
        private const string VisualName = "Visual";

        /// <summary>
        /// Divides the usable length in TryPlannedLength: a usable length of 6 gives his measured
        /// height, 12 gives twice it.
        /// </summary>
        private const float RealSizeSetting = 6f;
        private const float SpineStraighten = 30f;              // Most the spine's ease bends any one joint
        private const float ShoulderLift = 25f;                 // Most the shoulder's ease lifts the arm
        private const float HeadBack = 40f;                     // The head tipped back, about its left-right axis
        /// <summary>
        /// Extra spin about his own up once laid along the rocket; at zero it adds nothing.
        /// </summary>
        private const float FacingTurn = 0f;
        private const float FingertipBeyond = 2f;               //   How far beyond the last finger joint a fingertip is guessed to run, in that joint's own lengths
        private const float NozzleAtPelvis = 0.83f;             //   The flame's height, as a fraction of the pelvis height
        private const float BoundsReach = 1.2f;                 //   Renderer bounds half size, as a fraction of the length

        /// <summary>
        /// The name of the head child AddFaceView creates.
        /// </summary>
        public const string FaceViewName = "WMD_FaceView";
        internal const float FaceViewDistance = 3f;             //   In front of the face, in the copy's own scale
        /// <summary>
        /// Offsets from the head joint up and ahead to the face's middle, in real-size units times
        /// the copy's scale.
        /// </summary>
        private const float FaceMiddleUp = 0.5f;
        private const float FaceMiddleAhead = 0.85f;
        /// <summary>
        /// Every per-side array uses index 0 for left and 1 for right, matching SideNames.
        /// </summary>
        private const int Sides = 2;

        /// <summary>
        /// Bone name prefixes; Measure reads Hand[0] as the left wrist and Hand[1] as the right.
        /// </summary>
        private static readonly string[] SideNames = { "Left", "Right" };

        //   The copy's skeleton, by bone
        private sealed class Rig
        {
            /// <summary>
            /// The copy's root; its up and forward are the frame for posing, measuring and the face
            /// view.
            /// </summary>
            public Transform Visual;
            /// <summary>
            /// Pelvis is not looked up by name: FindRig takes it as Spine1's parent.
            /// </summary>
            public Transform Pelvis, Spine1, Spine2,
                Head;                                           //   HeadBefore remembers the head before the pose turns it
            /// <summary>
            /// Finger1 to Finger3 are the middle finger's three joints, HandMiddle1 to HandMiddle3.
            /// </summary>
            public readonly Transform[] Shoulder = new Transform[Sides],
                Arm = new Transform[Sides],
                ForeArm = new Transform[Sides],
                Hand = new Transform[Sides],
                Finger1 = new Transform[Sides],
                Finger2 = new Transform[Sides];
            public readonly Transform[] Finger3 = new Transform[Sides];
            public Quaternion HeadBefore = Quaternion.identity;     //   Set at the head's first adjustment (Pose)
        }

        // The measurements, kept while the scene they were taken in is the current one.
        private sealed class Plan
        {
            /// <summary>
            /// The ZNetScene instance measured in; Ready compares it by reference, so a new
            /// instance means a new measurement.
            /// </summary>
            public ZNetScene MeasuredIn;
            /// <summary>
            /// Stays false when measuring failed; Ready then returns null for that scene without
            /// trying again.
            /// </summary>
            public bool Usable;
            /// <summary>
            /// Measured with the copy at the troll's own size.
            /// </summary>
            public Measures Real;
        }

        /// <summary>
        /// What TryFigure hands back: the posed copy's root, its height and how many skinned meshes
        /// it holds.
        /// </summary>
        internal struct Figure
        {
            public GameObject Troll;
            public float Height;
            public int Skins;
        }

        /// <summary>
        /// Heights run along the copy's own up from its origin; leans and FaceUp are in degrees.
        /// </summary>
        private struct Measures
        {
            /// <summary>
            /// The higher of the two guessed fingertips: the figure's full length.
            /// </summary>
            public float Top;
            public float Pelvis;
            public float HeadJoint;
            public float WristLeft;
            public float WristRight;
            public float ArmLeanLeft;
            public float ArmLeanRight;
            /// <summary>
            /// 90 minus the face's angle from up: 0 when looking level, 90 when looking straight
            /// up.
            /// </summary>
            public float FaceUp;
        }

        /// <summary>
        /// One cached plan, replaced when the scene instance changes.
        /// </summary>
        private static Plan s_plan;
        private static string s_lastProblem;             //   Once per distinct problem

        /// <summary>
        /// Gives the length the troll rocket will fly at for a length setting; false, with length
        /// left at 0, when the style is off or he cannot be measured.
        /// </summary>
        public static bool TryPlannedLength(float lengthSetting, out float length)
        {
            length = 0f;
            try
            {
                if (!Wanted()) return false;
                var plan = Ready();
                if (plan == null)
                {   //   Ready says why, once per problem
                    return false;
                }
                var r = plan.Real;
                // His real height scaled and clamped to 0.5 to 50 m, the range TryCreate also
                // clamps to: Top 5 m and a usable length of 12 give 5 × 12 / 6 = 10 m.
                length = Mathf.Clamp(r.Top * RocketModel.UsableLength(lengthSetting) / RealSizeSetting, 0.5f, 50f);
                return true;
            }
            catch (Exception e)
            {
                // Any throw becomes one logged problem and false, so the caller keeps the built-in
                // rocket.
                Problem("the troll rocket's length could not be worked out (" + e.GetType().Name + ": "
                    + e.Message + "): flying the built-in rocket");
                return false;
            }
        }

        /// <summary>
        /// Builds a rocket model with a posed troll copy inside, or returns null when the style is
        /// off or any step fails; the scale comes from Ready's real height, so Ready must succeed
        /// first.
        /// </summary>
        public static RocketModel TryCreate(float length)
        {
            RocketModel model = null;
            try
            {
                if (!Wanted()) return null;

                var plan = Ready();
                var scene = ZNetScene.instance;
                // A null scene returns null without logging anything.
                if (plan == null || scene == null) return null;     //   The problem is logged where it was found, once
                string why;
                // A fresh copy is made here; Ready's measuring copy was already destroyed.
                var visual = FindVisual(scene, out why);
                if (visual == null)
                {
                    Problem(why + ": flying the built-in rocket");
                    return null;
                }

                // The same clamp as TryPlannedLength, so a length it gave comes through unchanged.
                length = Mathf.Clamp(length, 0.5f, 50f);
                var scale = length / plan.Real.Top;                 //   His height into this rocket's lengths

                model = RocketModel.CreateEmpty(length);

                // Kept switched off until FxLocal.Activate, after posing, fitting and the face
                // view are done.
                var piece = new GameObject("WMD_RocketTroll"); piece.SetActive(false);
                piece.transform.SetParent(model.Visual, false);
                // Turns his up onto the model's forward, so his length runs along the rocket's
                // axis; FacingTurn spins him about his own up first.
                piece.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward)
                    * Quaternion.AngleAxis(FacingTurn, Vector3.up);
                // A uniform scale: a 10 m length and a real Top of 5 m give x2.
                piece.transform.localScale = Vector3.one * scale;
                piece.transform.localPosition = Vector3.zero;

                // Copy also poses him, so the measures below are of the posed, scaled figure.
                Rig rig = Copy(visual, piece.transform, out why);
                if (rig == null)
                {
                    Problem(why + ": flying the built-in rocket");
                    // The empty model is destroyed too, so a null return leaves nothing behind.
                    UnityEngine.Object.Destroy(model.gameObject);
                    return null;
                }

                // Taken again at this scale; the pose matches Ready's, so Top comes out at about
                // the length.
                var measured = Measure(rig);
                if (!Stands(measured, out why))
                {
                    Problem(why + ": flying the built-in rocket");
                    UnityEngine.Object.Destroy(model.gameObject);
                    return null;
                }
                // Bounds are sized from the rocket length; the returned count only goes into the
                // log line.
                var fitted = FitRenderers(rig.Visual, length);

                // HeadBefore is set in Pose, before any joint turns, so this needs Copy to have
                // run.
                var holdForwardLocal = Quaternion.Inverse(rig.HeadBefore);

                // The nozzle sits on the model's axis at 0.83 of the pelvis height: a pelvis 3 m
                // up puts it at 2.49 m.
                model.Nozzle.localPosition = new Vector3(0f, 0f, NozzleAtPelvis * measured.Pelvis);
                model.UseFlame(PlumeLook.TrollGas, NozzleAtPelvis * measured.Pelvis);
                model.UseHead(rig.Head, rig.Visual, holdForwardLocal * rig.Visual.forward, holdForwardLocal * rig.Visual.up);
                // The view's distance is kept for the log line.
                var faceView = AddFaceView(rig);
                // Switched on only now, with every part in place.
                FxLocal.Activate(piece);
                model.MarkBuilt();

                WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[Flight] rocket built as a troll ('{0}/{1}', {2} skinned meshes): {3:F1} m from soles to fingertips (real size {4:F1} m, shown at x{5:F2}),"
                    + " wrists {6:F1} and {7:F1} m up with the head joint at {8:F1} m, arms {9:F1} and {10:F1} deg off straight up,"
                    + " face turned up by {11:F0} deg, flame out of his behind {12:F1} m up,"
                    + " a view point {13:F1} m in front of his face",
                    PrefabName, visual.name, fitted, measured.Top, plan.Real.Top, scale, measured.WristLeft, measured.WristRight,
                    measured.HeadJoint, measured.ArmLeanLeft, measured.ArmLeanRight, measured.FaceUp, NozzleAtPelvis * measured.Pelvis,
                    faceView));
                return model;
            }
            catch (Exception e)
            {
                Problem("the troll rocket could not be built (" + e.GetType().Name + ": " + e.Message + "): flying the built-in rocket");
                try { if (model != null) UnityEngine.Object.Destroy(model.gameObject); } catch (Exception) { }   //   Half-built, which is not a rocket
                return null;
            }
        }

        // The master switch: every door reads it through here.
        private static bool Wanted()
        {
            // False when the setting does not exist, which keeps every entry point off.
            return Settings.RocketLook != null && Settings.RocketLook.Value == RocketStyle.Troll;
        }

        // ------------------------------------------------------------------------
        // Copying the troll under a switched-off parent: posed, measured and with its renderers fitted.
        // ------------------------------------------------------------------------
        internal static bool TryFigure(GameObject prefab, Transform holder, out Figure figure, out string problem)
        {
            figure = default(Figure);
            try
            {
                // The copy must go under an inactive holder; a holder that is active, by itself or
                // through a parent, is refused.
                if (holder == null || holder.gameObject.activeInHierarchy)
                {
                    problem = "the troll can only be copied under a switched-off parent";
                    return false;
                }
                // The prefab comes from the caller, so unlike TryCreate this needs no ZNetScene.
                var visual = VisualOf(prefab, out problem);
                if (visual == null) return false;

                var rig = Copy(visual, holder, out problem);
                if (rig == null) return false;

                var m = Measure(rig);
                if (!Stands(m, out problem)) return false;

                // Bounds are sized from his own measured height, not from a rocket length.
                figure.Skins = FitRenderers(rig.Visual, m.Top);
                // The copy stays under the holder; switching it on is left to the caller.
                figure.Troll = rig.Visual.gameObject;
                figure.Height = m.Top;
                return true;
            }
            catch (Exception e)
            {
                problem = "the troll could not be copied (" + e.GetType().Name + ": " + e.Message + ")";
                return false;
            }
        }

        // ------------------------------------------------------------------------
        // The copy's size and pose, once per session.
        // ------------------------------------------------------------------------
        private static Plan Ready()
        {
            var scene = ZNetScene.instance;
            if (scene == null) return null;
            // One measurement per ZNetScene instance, compared by reference.
            if (s_plan != null && ReferenceEquals(s_plan.MeasuredIn, scene))
            {   //   Same session's model: the problem was logged where it was found
                // A failed plan is cached as well, so a failure costs one attempt per scene.
                return s_plan.Usable ? s_plan : null;
            }
            var plan = new Plan { MeasuredIn = scene };
            // Stored before measuring, so a failure or throw below still marks this scene as
            // tried.
            s_plan = plan;

            GameObject piece = null;
            try
            {
                string why;
                var visual = FindVisual(scene, out why);
                if (visual == null)
                {
                    Problem(why + ": flying the built-in rocket");
                    return null;
                }

                // A throwaway inactive holder at the world origin, destroyed in finally.
                piece = new GameObject("WMD_TrollMeasure"); piece.SetActive(false);
                var rig = Copy(visual, piece.transform, out why);
                if (rig == null)
                {
                    Problem(why + ": flying the built-in rocket");
                    return null;                        //   Not retried within the session
                }
                var real = Measure(rig);
                if (!Stands(real, out why))
                {
                    Problem(why + ": flying the built-in rocket");
                    return null;
                }
                // Usable is set only after Stands has passed.
                plan.Real = real;

                plan.Usable = true;
                // Cleared so that a later problem, even one seen before, is logged again.
                s_lastProblem = null;
                WeaponsOfMassDestructionPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[Flight] troll rocket measured from '{0}/{1}': {2:F2} m from soles to fingertips at his real size (wrists {3:F2} and {4:F2} m, head joint {5:F2} m, pelvis {6:F2} m),"
                    + " arms {7:F1} and {8:F1} deg off straight up, face turned up by {9:F0} deg;"
                    + " pose: back straightened by up to {10:F0} deg, shoulders lifted {11:F0}, head back {12:F0}",
                    PrefabName, visual.name, real.Top, real.WristLeft, real.WristRight,
                    real.HeadJoint, real.Pelvis, real.ArmLeanLeft, real.ArmLeanRight, real.FaceUp,
                    SpineStraighten, ShoulderLift, HeadBack));
                return plan;
            }
            catch (Exception e)
            {
                Problem("the troll could not be measured (" + e.GetType().Name + ": " + e.Message + "): flying the built-in rocket");
                return null;
            }
            finally { if (piece != null) UnityEngine.Object.Destroy(piece); }                   //   Always: one copy alive at a time
        }
        private static GameObject FindVisual(ZNetScene scene, out string problem)
        {
            // A missing prefab passes on as null, and VisualOf reports it.
            var prefab = scene.GetPrefab(PrefabName);
            return VisualOf(prefab, out problem);
        }

        // The troll's picture: a child named Visual, else the first animator's object below the prefab.
        private static GameObject VisualOf(GameObject prefab, out string problem)
        {
            problem = null;
            if (prefab == null)
            {
                problem = "the game has no '" + PrefabName + "' prefab";
                return null;
            }
            // Transform.Find with a plain name looks only at direct children.
            var visual = prefab.transform.Find(VisualName);
            if (visual == null)
            {
                var animator = prefab.GetComponentInChildren<Animator>(true);
                // An animator on the prefab's root is not taken, as that would copy the whole
                // prefab.
                visual = animator != null && animator.transform != prefab.transform ? animator.transform : null;
            }
            if (visual == null)
            {
                problem = "the '" + PrefabName + "' prefab has no '" + VisualName + "' child to copy";
                return null;
            }
            // Inactive children count; with no skinned mesh there is nothing to draw.
            if (visual.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
            {
                problem = "'" + PrefabName + "/" + visual.name + "' holds no skinned mesh";
                return null;
            }
            return visual.gameObject;
        }

        // The copy, named, taken out of everything that plays, and posed.
        private static Rig Copy(GameObject visual, Transform holder, out string problem)
        {
            var piece = FxLocal.SpawnLocal(visual, holder.position, holder.rotation, holder);
            if (piece == null)
            {
                problem = "the troll's picture could not be cloned";
                return null;
            }
            piece.name = "WMD_Troll";
            var piecePart = piece.transform;                                        //   Local, not world: the holder may have a rotation of its own
            piecePart.localPosition = Vector3.zero;
            piecePart.localRotation = Quaternion.identity;
            // The original's world scale set as local scale: under an unscaled holder the copy has
            // its real size, and under TryCreate's scaled piece the two scales multiply.
            piecePart.localScale = visual.transform.lossyScale;

            // The two checks below confirm no script or enabled animator survived the strip.
            FxLocal.Strip(piece, FxLocal.Keep.Nothing);

            var animators = piece.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] == null) continue;
                animators[i].enabled = false;
                UnityEngine.Object.DestroyImmediate(animators[i]);
            }
            FxLocal.DropLevelsOfDetail(piece);

            // Any MonoBehaviour still on the copy, of whatever kind, fails the whole copy.
            var scripts = piece.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i] != null)
                {
                    problem = "a script (" + scripts[i].GetType().Name + ") could not be taken off the troll's copy";
                    return null;
                }
            }
            // An animator that is still present but disabled is accepted.
            var animatorsLeft = piece.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animatorsLeft.Length; i++)
            {
                if (animatorsLeft[i] != null && animatorsLeft[i].enabled) {
                    problem = "the animator could not be taken off the troll's copy";
                    return null;
                }
            }

            var visualPart = piecePart;
            // On failure, missing holds the first bone not found.
            var rig = FindRig(visualPart, out string missing);
            if (rig == null)
            {
                problem = "the troll has no bone '" + missing + "' (his skeleton is not the one of game 1.0.17)";
                return null;
            }
            // Posed where it stands; callers measure it afterwards.
            Pose(rig);
            problem = null;
            return rig;
        }

        // The troll's bones by name; the pelvis is Spine1's parent.
        private static Rig FindRig(Transform visual, out string missing)
        {
            // Inactive transforms are included; Find takes the first match in this order, so a
            // duplicate name resolves to the earliest.
            var all = visual.GetComponentsInChildren<Transform>(true);
            var rig = new Rig { Visual = visual };
            missing = null;
            if (!Find(all, "Spine1", ref rig.Spine1, ref missing)) return null;
            if (!Find(all, "Spine2", ref rig.Spine2, ref missing)) return null;
            if (!Find(all, "Head", ref rig.Head, ref missing)) return null;
            // Left is searched before right, and the first missing bone ends the search.
            for (int s = 0; s < Sides; s++)
            {
                var prefix = SideNames[s];
                if (!Find(all, prefix + "Shoulder", ref rig.Shoulder[s], ref missing)) return null;
                if (!Find(all, prefix + "Arm", ref rig.Arm[s], ref missing)) return null;
                if (!Find(all, prefix + "ForeArm", ref rig.ForeArm[s], ref missing)) return null;
                if (!Find(all, prefix + "Hand", ref rig.Hand[s], ref missing)) return null;
                if (!Find(all, prefix + "HandMiddle1", ref rig.Finger1[s], ref missing)) return null;
                if (!Find(all, prefix + "HandMiddle2", ref rig.Finger2[s], ref missing)) return null;
                if (!Find(all, prefix + "HandMiddle3", ref rig.Finger3[s], ref missing)) return null;
            }
            rig.Pelvis = rig.Spine1.parent;
            // A pelvis that is the copy's root is refused, so Spine1 must sit at least two levels
            // below it.
            if (rig.Pelvis == null || rig.Pelvis == visual)
            {
                missing = "below Spine1 (a pelvis)";
                return null;
            }
            return rig;
        }
        /// <summary>
        /// A linear search by exact name; on failure only missing is written, and found keeps its
        /// old value.
        /// </summary>
        private static bool Find(Transform[] all, string name, ref Transform found, ref string missing)
        {
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == name)
                {
                    found = all[i];
                    return true;
                }
            }
            missing = name;
            return false;
        }

        // ------------------------------------------------------------------------
        // The standing pose: spine and arms eased toward her own up, then the head tipped back.
        // ------------------------------------------------------------------------
        private static void Pose(Rig rig)
        {
            var up = rig.Visual.up;                                             // Her own up
            // Taken before any joint turns; Measure and AddFaceView use it to tell how far the
            // head has turned.
            rig.HeadBefore = rig.Head.rotation;

            // Root first: each turn carries the joints below it, so Spine2 is eased after Spine1
            // has moved it, toward where the head joint now lies.
            Pose(rig.Spine1, rig.Spine2, up, SpineStraighten);
            Pose(rig.Spine2, rig.Head, up, SpineStraighten);

            for (int s = 0; s < Sides; s++)
            {
                // The shoulder is capped at 25 degrees; arm, forearm and hand take the full turn,
                // so wrist and first finger joint end straight along up.
                Pose(rig.Shoulder[s], rig.Arm[s], up, ShoulderLift);
                Pose(rig.Arm[s], rig.ForeArm[s], up, 180f);
                Pose(rig.ForeArm[s], rig.Hand[s], up, 180f);
                Pose(rig.Hand[s], rig.Finger1[s], up, 180f);
            }

            // A world-space tilt of 40 degrees about forward × up, the axis that raises his
            // forward toward up, applied after the spine has moved the head.
            var rotation = Quaternion.AngleAxis(HeadBack, Vector3.Cross(rig.Visual.forward, up)) * rig.Head.rotation;
            rig.Head.rotation = rotation;
        }

        // One joint's ease: the bone turned so its next joint lies along up, by at most limit degrees
        // (no limit at 180).
        private static void Pose(Transform bone, Transform next, Vector3 up, float limit)
        {
            // Quaternion.FromToRotation gives the shortest turn, and RotateTowards from identity
            // caps it: a bone 70 degrees off up with limit 30 ends 40 degrees off.
            var toTip = next.position - bone.position;
            if (toTip.sqrMagnitude < 1e-12f) return;                            // No way to lean in: the bone and its tip at one point
            var turn = Quaternion.FromToRotation(toTip, up);
            if (limit < 180f) turn = Quaternion.RotateTowards(Quaternion.identity, turn, limit);
            // Applied in world space ahead of the bone's own rotation, so its children turn with
            // it.
            bone.rotation = turn * bone.rotation;
        }

        // Heights along her own up from the picture's origin, the arms' lean off it, the top
        // (the higher fingertip) and how far the face is turned up.
        private static Measures Measure(Rig rig)
        {
            var up = rig.Visual.up;
            var origin = rig.Visual.position;
            var m = default(Measures);
            // A dot product with up gives height along his own up, however the copy is turned or
            // scaled.
            m.Pelvis = Vector3.Dot(rig.Pelvis.position - origin, up);
            m.HeadJoint = Vector3.Dot(rig.Head.position - origin, up);
            m.WristLeft = Vector3.Dot(rig.Hand[0].position - origin, up);
            m.WristRight = Vector3.Dot(rig.Hand[1].position - origin, up);
            // 0 means upper arm to wrist lies straight along up; Stands wants under 5.
            m.ArmLeanLeft = Vector3.Angle(rig.Hand[0].position - rig.Arm[0].position, up);
            m.ArmLeanRight = Vector3.Angle(rig.Hand[1].position - rig.Arm[1].position, up);
            // Starting below every value, so the first side always sets it.
            m.Top = float.NegativeInfinity;
            for (int s = 0; s < Sides; s++)
            {
                var tip = rig.Finger3[s].position;
                // The fingertip is guessed as the last joint plus twice the Finger2-to-Finger3
                // length: a 0.1 m joint adds 0.2 m.
                var height = Vector3.Dot(tip - origin, up) + FingertipBeyond * (tip - rig.Finger2[s].position).magnitude;
                m.Top = Mathf.Max(m.Top, height);
            }
            // The head's turn since HeadBefore applied to the copy's forward, taking forward as
            // the way the face looked before Pose.
            var face = rig.Head.rotation * (Quaternion.Inverse(rig.HeadBefore) * rig.Visual.forward);
            // A face 50 degrees from up gives 40.
            m.FaceUp = 90f - Vector3.Angle(face, up);
            return m;
        }

        // The view point in front of her face, a child of the head looking back at it; returns its distance.
        private static float AddFaceView(Rig rig)
        {
            // The head's turn since before Pose, the same one Measure uses for the face.
            var turn = rig.Head.rotation * Quaternion.Inverse(rig.HeadBefore);
            var ahead = turn * rig.Visual.forward;
            var faceUp = turn * rig.Visual.up;
            // The y scale stands for the whole copy; the offsets below are real-size units times
            // it.
            var size = rig.Visual.lossyScale.y;
            // At x2 the face's middle is 1 up and 1.7 ahead of the head joint.
            var middle = rig.Head.position + (faceUp * FaceMiddleUp + ahead * FaceMiddleAhead) * size;
            var view = new GameObject(FaceViewName);
            // Parented first and then placed in world space, so it follows the head from here on.
            view.transform.SetParent(rig.Head, false);
            view.transform.position = middle + ahead * (FaceViewDistance * size);
            // Looks back along -ahead toward the face, with the copy's up as its up.
            view.transform.rotation = Quaternion.LookRotation(-ahead, rig.Visual.up);
            // At x2 this is 6.
            return FaceViewDistance * size;
        }

        // Whether the pose came out as a rocket: finite, upright, hands above the head, face turned up.
        private static bool Stands(Measures m, out string problem)
        {
            problem = null;
            // The head joint's height above the pelvis.
            var neck = m.HeadJoint - m.Pelvis;
            var finite = FxLocal.IsFinite(m.Top) && FxLocal.IsFinite(m.Pelvis) && FxLocal.IsFinite(m.HeadJoint)
                && FxLocal.IsFinite(m.WristLeft) && FxLocal.IsFinite(m.WristRight) && FxLocal.IsFinite(m.FaceUp);
            // Each test is written as not-greater or not-less, so a NaN, including in the arm
            // leans that the finite check skips, fails.
            if (!finite
                || !(m.Pelvis > 0.01f)
                || !(neck > 0.01f)
                || !(m.Top > m.HeadJoint)
                || !(m.WristLeft > m.HeadJoint + neck / 3f)
                || !(m.WristRight > m.HeadJoint + neck / 3f)
                || !(m.ArmLeanLeft < 5f)
                || !(m.ArmLeanRight < 5f)
                || !(m.FaceUp > 10f))
            {
                problem = string.Format(CultureInfo.InvariantCulture,
                    "the troll's pose did not come out as a rocket (top {0:F2}, wrists {1:F2} and {2:F2}, head joint {3:F2}, pelvis {4:F2},"
                    + " arms {5:F1} and {6:F1} deg off straight up, face turned up {7:F0} deg)",
                    m.Top, m.WristLeft, m.WristRight, m.HeadJoint, m.Pelvis, m.ArmLeanLeft, m.ArmLeanRight, m.FaceUp);
                return false;
            }
            return true;
        }

        // Every skinned mesh gets bounds around the whole figure and keeps updating off screen;
        // returns how many there are.
        private static int FitRenderers(Transform visual, float length)
        {
            // The figure's middle: half the length up from the root along its own up.
            var middle = visual.position + visual.up * (length * 0.5f);
            var skins = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skins.Length; i++)
            {
                var skin = skins[i];
                if (skin == null) continue;
                // Bounds are local to the root bone, or to the renderer itself when it has none.
                var root = skin.rootBone != null ? skin.rootBone : skin.transform;
                var scale = root.lossyScale;
                var largest = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                // A near-zero scale leaves that mesh's bounds as they were.
                if (largest > 1e-6f)
                {
                    // A world size of 2.4 × length turned into the root's units: length 10 at
                    // scale 2 gives a 12-unit box.
                    skin.localBounds = new Bounds(root.InverseTransformPoint(middle), Vector3.one * (2f * BoundsReach * length / largest));
                }
                skin.updateWhenOffscreen = true;
            }
            // The count includes any null entries.
            return skins.Length;
        }

        /// <summary>
        /// Logs a warning only when the text differs from the last one, so a repeated problem stays
        /// silent; Ready clears the memory on success.
        /// </summary>
        private static void Problem(string what)
        {
            if (s_lastProblem == what) return;
            s_lastProblem = what;
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Flight] " + what);
        }
    }
}
