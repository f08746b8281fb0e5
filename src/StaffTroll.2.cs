using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    // Puts a small copy of the game's "Troll" on the 'attach' child of the
    // staff's prefab and turns the staff's fire green underneath him. Every
    // change is recorded, so a failed attach leaves the staff as it was.
    internal static class StaffTroll
    {
        // His size from soles to fingertips on the staff, his turn about the
        // staff's axis, and how far a colour's red must lie above its blue to
        // count as fire.
        private const float FigureHeight = 0.50f;
        private const float Facing = 0f;
        private const float FireMargin = 0.25f;
        private const string AttachName = "attach";
        private const string OwnName = "WMD_";
        private const string HolderName = OwnName + "StaffTroll";

        private static readonly Vector3 StandAt = new Vector3(0.025f, -0.005f, 0.93f);
        private static readonly Color GasStart = new Color(0f, 1f, 0.1f);
        private static readonly Color GasLight = new Color(0.55f, 1f, 0.35f);

        // True when the last attach failed because the game's troll prefab
        // could not be had.
        internal static bool TrollMissing { get; private set; }

        private sealed class Changes
        {
            public LODGroup Levels;
            public LOD[] LevelsBefore;
            public readonly List<ParticleSystem> Systems = new List<ParticleSystem>();
            public readonly List<ParticleSystem.MinMaxGradient> Starts =
                new List<ParticleSystem.MinMaxGradient>();
            public readonly List<Light> Lights = new List<Light>();
            public readonly List<Color> Colours = new List<Color>();
        }

        // Puts him on the staff's prefab. Finding him there already is a
        // success (safe to ask twice).
        internal static bool Attach(GameObject staffPrefab, out string note)
        {
            // Cleared on every call, so it only ever tells of the last attach.
            TrollMissing = false;
            GameObject holder = null;
            var tinted = new Changes();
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
                    note = Refused("the staff's prefab has no '" + AttachName +
                        "' child to stand him on");
                    return false;
                }
                // Checked before the live-object test, so a staff already carrying him reports
                // success even when it is live.
                if (attach.Find(HolderName) != null)
                {
                    note = "the staff already carries its troll";
                    return true;
                }
                // Only an inactive prefab is changed, never a live object in
                // the scene.
                if (staffPrefab.activeInHierarchy)
                {
                    note = Refused("the staff's prefab is a live object in the scene");
                    return false;
                }
                string from;
                GameObject figure = FindTroll(out from);
                if (figure == null)
                {
                    TrollMissing = true;
                    note = Refused("the game's 'Troll' prefab is not to be had from " + from);
                    return false;
                }
                holder = new GameObject(HolderName);
                // The holder stays inactive until he is scaled and placed, so no half-built figure
                // is ever shown or finds its way into the staff's hierarchy.
                holder.SetActive(false);
                TrollRocket.Figure copy;
                string faultBefore;
                if (!TrollRocket.TryFigure(figure, holder.transform, out copy, out faultBefore))
                {
                    Discard(holder);
                    note = Refused(faultBefore);
                    return false;
                }
                // Written so that NaN fails the test too; a height at or below 0.01 m would blow
                // the scale up past fifty times.
                if (!FxLocal.IsFinite(copy.Height) || !(copy.Height > 0.01f))
                {
                    Discard(holder);
                    note = Refused("the troll's copy has no height to scale him by");
                    return false;
                }
                // Scale is the wanted height over his copied height: a copy 3.00 m tall gives 0.50
                // / 3.00, about 0.167, which the note reports as shown at 1 : 6.
                float scale = FigureHeight / copy.Height;
                // He takes the layer of the staff's first mesh renderer, or the attach's own layer
                // when it has none, so he is drawn and culled as the staff is.
                int layer = StaffLayer(attach);
                Transform[] figureParts = holder.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < figureParts.Length; i++)
                {
                    GameObject part = figureParts[i].gameObject;
                    part.layer = layer;
                    // Every part carries the own prefix exactly once, so asking twice never gives
                    // a name like "WMD_WMD_".
                    if (!part.name.StartsWith(OwnName, StringComparison.Ordinal))
                    {
                        part.name = OwnName + part.name;
                    }
                }
                SkinnedMeshRenderer[] headSkins =
                    holder.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                int systems, allSystems, lights, allLights;
                // Fire is tinted and levels joined before he is parented, and each change is
                // recorded in tinted first, so the catch can put back whatever had been done when
                // an exception came.
                TintFire(attach, tinted, out systems, out allSystems, out lights, out allLights);
                int levels = JoinLevels(staffPrefab, headSkins, tinted);
                Transform figTf = holder.transform;
                figTf.SetParent(attach, false);
                figTf.localPosition = StandAt;
                // LookRotation turns his face to the staff's +x with his up along the staff's +z,
                // and Facing then turns him about that axis.
                figTf.localRotation = Quaternion.AngleAxis(Facing, Vector3.forward)
                    * Quaternion.LookRotation(Vector3.right, Vector3.forward);
                figTf.localScale = Vector3.one * scale;
                holder.SetActive(true);
                note = string.Format(CultureInfo.InvariantCulture,
                    "the staff carries a troll: {0:F2} m from soles to fingertips (his real size {1:F2} m, " +
                    "shown at 1 : {2:F0}), soles at ({3:F3}, {4:F3}, {5:F3}) in the staff's '{6}' with his " +
                    "face turned {7:F0} deg from its +x, {8} skinned meshes in {9} objects on layer {10}, {11}; " +
                    "fire turned to his gas: {12} of {13} particle systems start green and {14} of {15} lights " +
                    "are green; the game's '{16}' was had from {17}",
                    FigureHeight, copy.Height, copy.Height / FigureHeight,
                    StandAt.x, StandAt.y, StandAt.z, AttachName, Facing,
                    headSkins.Length, figureParts.Length, layer,
                    levels > 0 ? "shown and hidden with the staff on the ground (in " + levels +
                        " of its levels of detail)" : "no level of detail on the staff to join",
                    systems, allSystems, lights, allLights,
                    "Troll", from);
                return true;
            }
            catch (Exception e)
            {
                // Put back before the holder is discarded; both tolerate a partly filled record
                // and a null holder.
                PutBack(tinted);
                Discard(holder);
                note = Refused(e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        // Is a troll on the staff's head?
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

        // The game's "Troll" through Jotunn; `where` says where it was looked
        // for (the world's prefabs when a world is loaded, else the assets).
        private static GameObject FindTroll(out string where)
        {
            where = ZNetScene.instance != null
                ? "the world's prefabs"
                : "the game's assets (no world is loaded yet)";
            try
            {
                return PrefabManager.Instance.GetPrefab("Troll");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static int StaffLayer(Transform attach)
        {
            MeshRenderer mesh = attach.GetComponentInChildren<MeshRenderer>(true);
            return mesh != null ? mesh.gameObject.layer : attach.gameObject.layer;
        }

        // The staff's fire, turned green: every fire colour under the attach
        // (the particle systems' start colours and the lights) goes green with
        // its alpha kept, and what it was is recorded to be put back.
        private static void TintFire(Transform attach, Changes done,
            out int systems, out int allSystems, out int lights, out int allLights)
        {
            systems = 0;
            lights = 0;
            ParticleSystem[] emitters = attach.GetComponentsInChildren<ParticleSystem>(true);
            allSystems = emitters.Length;
            for (int i = 0; i < emitters.Length; i++)
            {
                ParticleSystem emitter = emitters[i];
                // A destroyed emitter compares equal to null in Unity and is skipped.
                if (emitter == null) continue;
                ParticleSystem.MainModule main = emitter.main;
                ParticleSystem.MinMaxGradient was = main.startColor;
                ParticleSystem.MinMaxGradient now;
                // An emitter with no fire colour is left as it was and not recorded, so PutBack
                // only touches what was changed.
                if (!TryGas(was, out now)) continue;
                done.Systems.Add(emitter);
                done.Starts.Add(was);
                main.startColor = now;
                systems++;
            }
            Light[] lamps = attach.GetComponentsInChildren<Light>(true);
            allLights = lamps.Length;
            for (int i = 0; i < lamps.Length; i++)
            {
                Light lamp = lamps[i];
                if (lamp == null || !IsFire(lamp.color)) continue;
                done.Lights.Add(lamp);
                done.Colours.Add(lamp.color);
                lamp.color = new Color(GasLight.r, GasLight.g, GasLight.b, lamp.color.a);
                lights++;
            }
        }

        // Every fire colour of one start setting, in each of the five
        // gradient modes: alphas and colours that are not fire are kept.
        private static bool TryGas(ParticleSystem.MinMaxGradient fire, out ParticleSystem.MinMaxGradient gas)
        {
            gas = fire;
            bool changed = false;
            // Any mode not listed leaves gas equal to fire and reports no change.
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
                // A random colour draws from the gradient, so the same gradient is turned.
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

        private static Color Gas(Color fire, ref bool changed)
        {
            if (!IsFire(fire)) return fire;
            changed = true;
            return new Color(GasStart.r, GasStart.g, GasStart.b, fire.a);
        }

        private static Gradient Gas(Gradient fire, ref bool changed)
        {
            if (fire == null) return null;
            // colorKeys hands back a copy, so keys is edited freely and the old gradient stays
            // whole for PutBack.
            GradientColorKey[] keys = fire.colorKeys;
            bool any = false;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Gas(keys[i].color, ref any);
            if (!any) return fire;
            changed = true;
            // A new gradient is built rather than the old one changed, since the recorded start
            // colour may share that gradient object.
            var turned = new Gradient { mode = fire.mode };
            turned.SetKeys(keys, fire.alphaKeys);
            return turned;
        }

        // A colour whose red leads its green and its green its blue, with the
        // red well above the blue (the margin keeps near-whites out).
        private static bool IsFire(Color c)
        {
            // Orange (1, 0.5, 0.1) counts: ordered and 0.9 above blue; a warm white (1, 0.95, 0.9)
            // differs by only 0.1 and is kept.
            return c.r >= c.g && c.g >= c.b && (c.r - c.b) > FireMargin;
        }

        // The staff's own levels of detail: his skinned renderers join every
        // level, so he is shown and culled with the staff. The levels as they
        // were are recorded to be put back.
        private static int JoinLevels(GameObject staffPrefab, SkinnedMeshRenderer[] skins, Changes done)
        {
            LODGroup group = staffPrefab.GetComponent<LODGroup>();
            if (group == null || skins == null || skins.Length == 0) return 0;
            LOD[] lods = group.GetLODs();
            if (lods == null || lods.Length == 0) return 0;
            done.Levels = group;
            // A second GetLODs is taken for the record, since the first array is edited in place
            // below.
            done.LevelsBefore = group.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                // His renderers go after the staff's own in each level; a level with no renderers
                // gets just his.
                Renderer[] was = lods[i].renderers ?? new Renderer[0];
                var now = new Renderer[was.Length + skins.Length];
                Array.Copy(was, now, was.Length);
                Array.Copy(skins, 0, now, was.Length, skins.Length);
                lods[i].renderers = now;
            }
            group.SetLODs(lods);
            return lods.Length;
        }

        private static void PutBack(Changes done)
        {
            // Starts and Colours are filled in step with Systems and Lights, so index i pairs an
            // object with its old value; each restore is tried alone so one failure does not stop
            // the rest.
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
                catch (Exception) { }
            }
            for (int i = 0; i < done.Lights.Count; i++)
            {
                try
                {
                    if (done.Lights[i] != null) done.Lights[i].color = done.Colours[i];
                }
                catch (Exception) { }
            }
            try
            {
                if (done.Levels != null && done.LevelsBefore != null) done.Levels.SetLODs(done.LevelsBefore);
            }
            catch (Exception) { }
        }

        // Switches the holder off, takes it off its parent and destroys it,
        // so no half-made troll is ever found.
        private static void Discard(GameObject holder)
        {
            try
            {
                if (holder != null)
                {
                    // Deactivated and unparented before Destroy, because Destroy only takes effect
                    // at the end of the frame and the holder would otherwise still be found by
                    // name under the attach.
                    holder.SetActive(false);
                    holder.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(holder);
                }
            }
            catch (Exception) { }
        }
    }
}
