/*
 * Builds a scaled troll figure, or a stack of four, under an inactive holder, then recolours the
 * fire under the staff's 'attach' joint, joins the figure's skinned meshes to the staff's levels
 * of detail and parents the holder to 'attach'. Attach runs these steps in that order and sets a
 * note on every path it can take. A holder named WMD_StaffTroll under 'attach' marks the work as
 * done; Attach and Stands both test for it. Each recolour and level-of-detail change is recorded
 * in a Changes object, so that if anything throws, PutBack restores it and Discard removes the
 * holder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // Stands a copy of the game's own Troll prefab on the 'attach' joint of the
    // staff, scaled so that his soles stand on it and he is the height asked for.
    // The staff's fire and lights are recoloured to green gas, and his skinned
    // meshes are joined to the staff's levels of detail.
    internal static class StaffTroll
    {
        /// <summary>
        /// The holder's local position under 'attach', in the staff's units, where his soles are
        /// set; it is also reported in the note.
        /// </summary>
        private static readonly Vector3 StandAt = new Vector3(0.025f, -0.005f, 0.93f);

        /// <summary>
        /// His height in metres when times is 1; Attach multiplies it, so times 3 gives 1.5 m.
        /// </summary>
        private const float FigureHeight = 0.5f;
        /// <summary>
        /// Degrees about the attach joint's z axis. At 0 the turn is the identity, but the value is
        /// still applied and reported.
        /// </summary>
        private const float Facing = 0f;

        private const string AttachName = "attach";
        /// <summary>
        /// Prefix put on every object he brings. HolderName starts with it, so the holder keeps its
        /// name unchanged.
        /// </summary>
        private const string OwnName = "WMD_";
        private const string HolderName = "WMD_StaffTroll";

        // How much redder than blue a colour must be to count as fire.
        private const float FireMargin = 0.25f;

        /// <summary>
        /// The start colour given to fire particles. Its red is below its green, so IsFire rejects
        /// it and a tinted system is not tinted again.
        /// </summary>
        private static readonly Color GasStart = new Color(0.0f, 1.0f, 0.1f);
        /// <summary>
        /// Light colour given to fire lights; each light keeps its own alpha.
        /// </summary>
        private static readonly Color GasLight = new Color(0.55f, 1.0f, 0.35f);

        /// <summary>
        /// Undo record filled by TintFire and JoinLevels. Systems and Starts, and Lights and
        /// Colours, are parallel lists, and PutBack pairs them by index.
        /// </summary>
        private sealed class Changes
        {
            public LODGroup Levels;
            public LOD[] LevelsBefore;
            public readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
            public readonly List<ParticleSystem.MinMaxGradient> Starts = new List<ParticleSystem.MinMaxGradient>();
            public readonly List<Light> Lights = new List<Light>();
            public readonly List<Color> Colours = new List<Color>();
        }

        /// <summary>
        /// Reset at the start of every three-argument Attach; set to true only when FindTroll gives
        /// nothing.
        /// </summary>
        internal static bool TrollMissing { get; private set; }

        /// <summary>
        /// One troll at the plain 0.5 m height.
        /// </summary>
        internal static bool Attach(GameObject staffPrefab, out string note)
        {
            return Attach(staffPrefab, 1f, out note);
        }

        internal static bool Attach(GameObject staffPrefab, float times, out string note)
        {
            return Attach(staffPrefab, times, 1, out note);
        }

        // One troll, or a stack of four when two or more are asked for, each on its
        // own copy of the game's prefab so that the original is never touched.
        internal static bool Attach(GameObject staffPrefab, float times, int trolls, out string note)
        {
            // Early refusals before the lookup leave this false, so it speaks only of the troll
            // lookup.
            TrollMissing = false;

            bool stack = trolls >= 2;
            int heads = stack ? 4 : 1;
            // Times must be finite and strictly between 0.1 and 20, otherwise 1 is used. For
            // example, 3 gives 1.5 m, while 25 or NaN gives 0.5 m.
            float height = FigureHeight * (FxLocal.IsFinite(times) && times > 0.1f && times < 20f ? times : 1f);

            // Null until created, so Discard in the catch does nothing if the failure comes
            // earlier.
            GameObject holder = null;
            // Declared where the catch can reach it, so a failure puts everything back.
            Changes done = new Changes();

            try
            {
                if (staffPrefab == null)
                {
                    note = Refused("there is no staff prefab");
                    return false;
                }

                Transform attach = staffPrefab.transform.Find(AttachName);
                if (attach == null)
                {
                    note = Refused("the staff's prefab has no 'attach' child to stand him on");
                    return false;
                }

                // An existing holder counts as success, so calling again leaves a staff with a
                // single troll.
                if (attach.Find(HolderName) != null)
                {
                    note = "the staff already carries its troll";
                    return true;
                }

                // Only a prefab that is not active in the scene hierarchy is changed.
                if (staffPrefab.activeInHierarchy)
                {
                    note = Refused("the staff's prefab is a live object in the scene");
                    return false;
                }

                GameObject troll = FindTroll(out string where);
                if (troll == null)
                {
                    TrollMissing = true;
                    note = Refused("the game's 'Troll' prefab is not to be had from " + where);
                    return false;
                }

                // An empty holder to carry him, kept inactive until he is in place.
                holder = new GameObject(HolderName);
                // Set before any head is built, so everything built beneath it is inactive in the
                // hierarchy too.
                holder.SetActive(false);

                // A stack gives each head its own child of the holder; a single head
                // is built on the holder itself.
                TrollRocket.Figure first = default;
                // When any head is refused, the whole holder goes, heads already built included.
                for (int k = 0; k < heads; k++)
                {
                    Transform standOn = holder.transform;
                    if (heads > 1)
                    {
                        standOn = new GameObject("WMD_StackTroll" + k).transform;
                        standOn.SetParent(holder.transform, false);
                    }

                    if (!TrollRocket.TryFigure(troll, standOn, out TrollRocket.Figure f, out string why))
                    {
                        Discard(holder);
                        note = Refused(why);
                        return false;
                    }

                    // Only the first head's figure is kept; its Height scales the holder and sets
                    // the stack's unit.
                    if (k == 0)
                    {
                        first = f;
                    }
                }

                // Written as !(x > 0.01) so that a height of 0.01 or less is refused before it
                // divides the wanted height at the next step.
                if (!FxLocal.IsFinite(first.Height) || !(first.Height > 0.01f))
                {
                    Discard(holder);
                    note = Refused("the troll's copy has no height to scale him by");
                    return false;
                }

                // For example, a wanted height of 1.5 and a copy 3.0 tall give a scale of 0.5.
                // This is applied once to the holder at the end, so every head shrinks together,
                // and the stack offsets below are in the holder's unscaled space.
                float scale = height / first.Height;
                if (heads > 1)
                {
                    // The first copy's height relative to TrollStackRules.TrollReal, passed to
                    // Formation for each head.
                    float unit = first.Height / TrollStackRules.TrollReal;
                    for (int k = 0; k < heads; k++)
                    {
                        // Relies on the stack children being the holder's children in the order
                        // they were made.
                        Transform member = holder.transform.GetChild(k);
                        TrollStackRules.Formation(k, unit, out float side, out float forward, out float lift, out float turn);
                        // Formation's forward distance is laid along -z, and turn is in degrees
                        // about the holder's up axis.
                        member.localPosition = new Vector3(side, lift, -forward);
                        member.localRotation = Quaternion.AngleAxis(turn, Vector3.up);
                    }
                }

                // One layer for everything he brings, so the staff's own handling
                // finds him at any depth.
                int layer = StaffLayer(attach);
                // Includes the holder itself and inactive objects. Names already starting with the
                // prefix, such as the holder and the WMD_StackTroll children, are left as they
                // are, so none gets it twice.
                Transform[] set = holder.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < set.Length; i++)
                {
                    GameObject piece = set[i].gameObject;
                    piece.layer = layer;
                    if (!piece.name.StartsWith(OwnName, StringComparison.Ordinal))
                    {
                        piece.name = OwnName + piece.name;
                    }
                }

                // Collected from the holder before it is parented, so none of the staff's own
                // skinned meshes are among them.
                SkinnedMeshRenderer[] skins = holder.GetComponentsInChildren<SkinnedMeshRenderer>(true);

                // Run while the holder is still apart from 'attach', so his own particles and
                // lights are never recoloured.
                TintFire(attach, done, out int tinted, out int allSystems, out int lit, out int allLights);
                // Recorded in done, so the catch can restore the staff's levels of detail.
                int joined = JoinLevels(staffPrefab, skins, done);

                Transform stand = holder.transform;
                stand.SetParent(attach, false);
                stand.localPosition = StandAt;
                // LookRotation points the holder's +z along the joint's +x and its +y along the
                // joint's +z. Premultiplying by the Facing turn rotates about the joint's z, which
                // is his up axis.
                stand.localRotation = Quaternion.AngleAxis(Facing, Vector3.forward) *
                    Quaternion.LookRotation(Vector3.right, Vector3.forward);
                stand.localScale = Vector3.one * scale;

                // Only the holder's own active flag turns on; under the inactive prefab he stays
                // inactive in the hierarchy until the staff is.
                holder.SetActive(true);

                // The shown ratio is real height over shown height; for example, 3.0 over 1.5
                // prints 1 : 2.
                note = string.Format(
                    CultureInfo.InvariantCulture,
                    (heads > 1 ? "the staff carries a stack of " + heads + " trolls, each" : "the staff carries a troll:") +
                    " {0:F2} m from soles to fingertips (his real size {1:F2} m, shown at 1 : {2:F0})," +
                    " soles at ({3:F3}, {4:F3}, {5:F3}) in the staff's '{6}' with his face turned {7:F0} deg from its +x," +
                    " {8} skinned meshes in {9} objects on layer {10}, {11};" +
                    " fire turned to his gas: {12} of {13} particle systems start green and {14} of {15} lights are green;" +
                    " the game's '{16}' was had from {17}",
                    height,
                    first.Height,
                    first.Height / height,
                    StandAt.x,
                    StandAt.y,
                    StandAt.z,
                    AttachName,
                    Facing,
                    skins.Length,
                    set.Length,
                    layer,
                    joined > 0
                        ? "shown and hidden with the staff on the ground (in " + joined + " of its levels of detail)"
                        : "no level of detail on the staff to join",
                    tinted,
                    allSystems,
                    lit,
                    allLights,
                    "Troll",
                    where);
                return true;
            }
            catch (Exception e)
            {
                // Undo runs before Discard; the holder may already hang under 'attach' if the
                // failure came after parenting.
                PutBack(done);
                Discard(holder);
                note = Refused(e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The same marker test as in Attach; a null prefab or any exception counts as no troll.
        /// </summary>
        internal static bool Stands(GameObject staffPrefab)
        {
            try
            {
                Transform attach = staffPrefab != null ? staffPrefab.transform.Find(AttachName) : null;
                return attach != null && attach.Find(HolderName) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Refused(string why)
        {
            return "no troll on the staff's head (" + why + "): the staff is as it was";
        }

        /// <summary>
        /// The text in where only reports whether ZNetScene.instance exists and does not change the
        /// lookup. An exception from the prefab manager is turned into null, which Attach reports
        /// through TrollMissing.
        /// </summary>
        private static GameObject FindTroll(out string where)
        {
            where = ZNetScene.instance != null ? "the world's prefabs" : "the game's assets (no world is loaded yet)";
            try
            {
                return PrefabManager.Instance.GetPrefab("Troll");
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The staff's own layer, taken from its own mesh where it has one.
        private static int StaffLayer(Transform attach)
        {
            // The first MeshRenderer in the joint's subtree, inactive ones included; if there is
            // none, the joint's own layer is used.
            MeshRenderer own = attach.GetComponentInChildren<MeshRenderer>(true);
            return own != null ? own.gameObject.layer : attach.gameObject.layer;
        }

        // Recolours the staff's fire-coloured particle systems and lights to gas,
        // recording each change so that it can be put back.
        private static void TintFire(Transform attach, Changes done, out int systems, out int allSystems, out int lights, out int allLights)
        {
            systems = 0;
            lights = 0;

            ParticleSystem[] found = attach.GetComponentsInChildren<ParticleSystem>(true);
            // Totals count every component found, null ones included, while the tinted counts
            // cover only those changed.
            allSystems = found.Length;
            for (int i = 0; i < found.Length; i++)
            {
                if (found[i] == null)
                {
                    continue;
                }

                // The main module is a handle onto the system, so assigning startColor through it
                // changes the system itself.
                ParticleSystem.MainModule main = found[i].main;
                ParticleSystem.MinMaxGradient start = main.startColor;
                if (TryGas(start, out ParticleSystem.MinMaxGradient gas))
                {
                    done.Systems.Add(found[i]);
                    // The unaltered start colour is kept alongside its system for PutBack.
                    done.Starts.Add(start);
                    main.startColor = gas;
                    systems++;
                }
            }

            Light[] lamps = attach.GetComponentsInChildren<Light>(true);
            allLights = lamps.Length;
            for (int i = 0; i < lamps.Length; i++)
            {
                if (lamps[i] != null && IsFire(lamps[i].color))
                {
                    done.Lights.Add(lamps[i]);
                    done.Colours.Add(lamps[i].color);
                    lamps[i].color = new Color(GasLight.r, GasLight.g, GasLight.b, lamps[i].color.a);
                    lights++;
                }
            }
        }

        /// <summary>
        /// Copies the gradient and recolours only the colours its mode uses; RandomColor keeps its
        /// colours in the gradient field. Any other mode is left alone and reports no change.
        /// </summary>
        private static bool TryGas(ParticleSystem.MinMaxGradient fire, out ParticleSystem.MinMaxGradient gas)
        {
            gas = fire;
            bool changed = false;
            switch (fire.mode)
            {
                case ParticleSystemGradientMode.Color:
                    gas.color = Gas(fire.color, ref changed);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    gas.colorMin = Gas(fire.colorMin, ref changed);
                    gas.colorMax = Gas(fire.colorMax, ref changed);
                    break;
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    gas.gradient = Gas(fire.gradient, ref changed);
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    gas.gradientMin = Gas(fire.gradientMin, ref changed);
                    gas.gradientMax = Gas(fire.gradientMax, ref changed);
                    break;
            }

            return changed;
        }

        /// <summary>
        /// Replaces the whole colour with the gas start colour and keeps only the alpha. For
        /// example, (1, 0.4, 0, 0.8) becomes (0, 1, 0.1, 0.8).
        /// </summary>
        private static Color Gas(Color fire, ref bool changed)
        {
            if (!IsFire(fire))
            {
                return fire;
            }

            changed = true;
            return new Color(GasStart.r, GasStart.g, GasStart.b, fire.a);
        }

        /// <summary>
        /// A null gradient stays null without marking a change. When any key is fire, a new
        /// Gradient with the same mode and alpha keys is built, so the gradient stored for PutBack
        /// keeps its fire colours.
        /// </summary>
        private static Gradient Gas(Gradient fire, ref bool changed)
        {
            if (fire == null)
            {
                return null;
            }

            GradientColorKey[] keys = fire.colorKeys;
            bool any = false;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = Gas(keys[i].color, ref any);
            }

            if (!any)
            {
                return fire;
            }

            changed = true;
            Gradient gas = new Gradient { mode = fire.mode };
            gas.SetKeys(keys, fire.alphaKeys);
            return gas;
        }

        /// <summary>
        /// Red, then green, then blue must not rise, and red must beat blue by more than the
        /// margin. So (1, 0.5, 0.1) is fire with a gap of 0.9, while (0.6, 0.5, 0.4) is not, since
        /// its gap is only 0.2.
        /// </summary>
        private static bool IsFire(Color c)
        {
            return c.r >= c.g && c.g >= c.b && c.r - c.b > FireMargin;
        }

        // Adds his skinned meshes to every level of detail of the staff, so he is
        // shown and hidden with it.
        private static int JoinLevels(GameObject staffPrefab, SkinnedMeshRenderer[] skins, Changes done)
        {
            // Returns 0 and records nothing when the staff has no LODGroup, he has no skinned
            // meshes or the group has no levels.
            LODGroup levels = staffPrefab.GetComponent<LODGroup>();
            if (levels == null || skins == null || skins.Length == 0)
            {
                return 0;
            }

            LOD[] lods = levels.GetLODs();
            if (lods == null || lods.Length == 0)
            {
                return 0;
            }

            done.Levels = levels;
            // A second GetLODs call gives an untouched set to restore, while the first set is
            // edited.
            done.LevelsBefore = levels.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                Renderer[] before = lods[i].renderers ?? new Renderer[0];
                // Each level keeps its renderers and gains all his skins; for example, 2 renderers
                // and 3 skins make 5. A null renderer list counts as empty.
                Renderer[] after = new Renderer[before.Length + skins.Length];
                Array.Copy(before, after, before.Length);
                Array.Copy(skins, 0, after, before.Length, skins.Length);
                lods[i].renderers = after;
            }

            levels.SetLODs(lods);
            // The number of levels joined, which the note reports.
            return lods.Length;
        }

        private static void PutBack(Changes done)
        {
            // Each restore has its own try, so one failure does not stop the rest, and destroyed
            // components are skipped.
            for (int i = 0; i < done.Systems.Count; i++)
            {
                try
                {
                    if (done.Systems[i] != null)
                    {
                        ParticleSystem.MainModule main = done.Systems[i].main;
                        main.startColor = done.Starts[i];
                    }
                }
                catch (Exception)
                {
                }
            }

            for (int i = 0; i < done.Lights.Count; i++)
            {
                try
                {
                    if (done.Lights[i] != null)
                    {
                        done.Lights[i].color = done.Colours[i];
                    }
                }
                catch (Exception)
                {
                }
            }

            try
            {
                if (done.Levels != null && done.LevelsBefore != null)
                {
                    done.Levels.SetLODs(done.LevelsBefore);
                }
            }
            catch (Exception)
            {
            }
        }

        // The holder is switched off as well as destroyed, in case any of it has
        // already reached the scene.
        private static void Discard(GameObject holder)
        {
            try
            {
                if (holder != null)
                {
                    holder.SetActive(false);
                    // Unparented first because Destroy takes effect later, and until then the
                    // holder must not stay under the staff's joint.
                    holder.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(holder);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
