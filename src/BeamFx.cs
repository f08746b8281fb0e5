using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeaponsOfMassDestruction
{
    // The Caelum battery's beam and its build-up: the game's own effects, found by name, the
    // beam's picture placed at the target, and the figure's nod and mouth glow while it charges.
    // A cue that is missing is left out once with its name in the log.
    internal static class BeamFx
    {
        // Further away than this from the viewer, nothing is drawn.
        private const float SeenWithin = 5000f;
        // How far from the pad the Caelum's mouth may be before the beam is drawn from the pad instead.
        private const float FollowWithin = 300f;
        // The staff's lightning and its parts, found by name.
        private const string AoeName = "lightningAOE";
        private const string AoeDome = "shockwave";
        private const string AoeRing = "shockwave_plane";
        private const string AoeBolt = "Lighting";
        private const string AoeSparks = "Sparcs";
        // The burst, the rocks and the sounds.
        private const string NovaName = "fx_goblinking_nova";
        private const string RocksName = "vfx_RockDestroyed_large";
        private const string HumName = "fx_Lightning";
        private const string ChargeName = "sfx_StaffLightning_charge";
        private const string ChargeName2 = "sfx_staff_lightning_charge";
        private const string FireName = "sfx_staff_lightning_fire";
        private const string FireName2 = "sfx_StaffLightning_fire";
        private const string ThunderName = "sfx_staffthunderblood_thunder";

        // What was found, read again whenever the scene changes.
        internal static GameObject s_aoe, s_dome, s_ring, s_sparks, s_nova, s_rocks, s_hum,
            s_charge, s_fire, s_thunder;
        internal static Material s_lighting, s_shockwave;
        private static ZNetScene s_scene;

        // --------------------------------------------------------------
        // THE PICTURE

        // Put the beam where the round is: from the recorded pad to the recorded point. A
        // dedicated server never draws, nor an empty graphics device.
        internal static void Begin(LaunchOrder order)
        {
            try
            {
                if (ZNetScene.instance == null || ZNet.instance == null)
                {
                    return;
                }
                if (ZNet.instance.IsDedicated() ||
                    SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                {
                    return;
                }
                // Read on every beam, so a changed setting applies to the next one.
                ReadLength();
                if (!FxLocal.IsFinite(order.Pad) || !FxLocal.IsFinite(order.Target))
                {
                    // Read, and reported: a beam with no place to be is the silent dud.
                    Log("[Beam] not shown: the order's points are no numbers");
                    return;
                }
                Vector3 here, aimed;
                // The round is skipped only when the view is known and both ends are past
                // SeenWithin; with no view it is still drawn.
                if (FxLocal.TryGetView(out here, out aimed) &&
                    Vector3.Distance(here, order.Target) > SeenWithin &&
                    Vector3.Distance(here, order.Pad) > SeenWithin)
                {
                    Log("[Beam] not shown here: " +
                        FxLocal.Num(Vector3.Distance(here, order.Target), 0) + " m away");
                    return;
                }
                // The holder sits at the target; BeamPicture gets the pad and the rest from the
                // order.
                GameObject holder = new GameObject("WMD_Beam");
                holder.transform.position = order.Target;
                holder.AddComponent<BeamPicture>().Set(order);
            }
            catch (Exception e)
            {
                Failed("beam", e);
            }
        }

        // --------------------------------------------------------------
        // THE BUILD-UP

        // The Caelum's head nod, mouth and glow, run by the figure's own BeamCharge.
        internal static void Charge(TitanFigure figure, double startNet)
        {
            try
            {
                if (figure == null)
                {
                    return;
                }
                // An existing BeamCharge is reused, so a second charge restarts the pose rather
                // than running two at once.
                BeamCharge old = figure.GetComponent<BeamCharge>();
                if (old == null)
                {
                    old = figure.gameObject.AddComponent<BeamCharge>();
                }
                old.Begin(figure, startNet);
                // Kept so Mouth and Figure can tell whether a later beam belongs to this charge.
                s_figure = figure;
                s_chargeStart = startNet;
                Log("[Beam] the charge: his head nods (HeadNod " +
                    FxLocal.Num(70f, 0) + "), his mouth opens and glows; the beam leaves it " +
                    FxLocal.Num(2.6f, 1) + " s after the press and meets the ground at " +
                    FxLocal.Num(3.4f, 1) + " s; he is back to straight at " +
                    FxLocal.Num((float)BeamRules.ChargeDone, 1) + " s");
            }
            catch (Exception e)
            {
                Failed("charge", e);
            }
        }

        internal static bool Charging
        {
            // True only while the figure still holds a BeamCharge, which removes itself when the
            // charge ends or fails.
            get { return s_figure != null && s_figure.GetComponent<BeamCharge>() != null; }
        }

        // The beam's length of life from the settings, 8 s when they cannot be read.
        internal static void ReadLength()
        {
            try
            {
                // A missing setting gives the 8 s default.
                BeamRules.BeamSeconds = Settings.TitanBeamSeconds != null ? Settings.TitanBeamSeconds.Value : BeamRules.DefaultBeamSeconds;
            }
            catch (Exception)
            {
                BeamRules.BeamSeconds = BeamRules.DefaultBeamSeconds;
            }
        }

        // The staff's effects, found once per scene. The dome, the ring and the sparks inside the
        // lightning are the parts read by name; the Lighting bolts give the core material.
        internal static bool Ready()
        {
            ZNetScene sc = ZNetScene.instance;
            if (sc == null)
            {
                return false;
            }
            // A scene instance already searched returns at once; a new one makes every effect
            // below be looked up again, and any not found stays null.
            if (sc == s_scene)
            {
                return true;
            }
            s_scene = sc;
            s_aoe = sc.GetPrefab(AoeName);
            s_dome = Child(s_aoe, AoeDome);
            s_ring = Child(s_aoe, AoeRing);
            s_sparks = Child(s_aoe, AoeSparks);
            GameObject lighting = Child(s_aoe, AoeBolt);
            ParticleSystemRenderer lr = lighting != null
                ? lighting.GetComponent<ParticleSystemRenderer>() : null;
            // The trail material is preferred, with the renderer's own material when there is no
            // trail.
            s_lighting = lr != null
                ? (lr.trailMaterial != null ? lr.trailMaterial : lr.sharedMaterial) : null;
            ParticleSystemRenderer dr = s_dome != null ? s_dome.GetComponent<ParticleSystemRenderer>() : null;
            s_shockwave = dr != null ? dr.sharedMaterial : null;
            s_nova = sc.GetPrefab(NovaName);
            s_rocks = sc.GetPrefab(RocksName);
            GameObject hum = sc.GetPrefab(HumName);
            ZSFX hs = hum != null ? hum.GetComponentInChildren<ZSFX>(true) : null;
            s_hum = hs != null ? hs.gameObject : null;
            // Two spellings are tried, and the first one found wins.
            s_charge = sc.GetPrefab(ChargeName) ?? sc.GetPrefab(ChargeName2);
            s_fire = sc.GetPrefab(FireName) ?? sc.GetPrefab(FireName2);
            s_thunder = sc.GetPrefab(ThunderName);
            s_note = "dome " + Name(s_dome) + ", ground ring " + Name(s_ring) + ", core " +
                Name(s_lighting) + ", glow " + Name(s_shockwave) + ", burst " + Name(s_nova) +
                ", rocks " + Name(s_rocks) + ", lightning " + Name(s_aoe) + ", hum " + Name(s_hum) +
                ", charge " + Name(s_charge) + ", shot " + Name(s_fire) + ", thunder " +
                Name(s_thunder) + ", sparks " + Name(s_sparks);
            Log("[Beam] effects: " + s_note);
            return true;
        }

        // The Caelum's mouth, if it is this round's charging figure and near the pad; otherwise
        // the pad itself.
        internal static Vector3 Mouth(LaunchOrder order)
        {
            try
            {
                // Only the very battery's figure, and only if it is still this round's battery's.
                TitanFigure mine = s_figure;
                if (mine != null && mine.MouthPoint != null &&
                    Math.Abs(order.ImpactTime - 3.4f - s_chargeStart) < 1.0)
                {
                    Vector3 point = mine.MouthPoint.position;
                    // A mouth further than FollowWithin from the pad, or not a number, falls back
                    // to the pad.
                    if (FxLocal.IsFinite(point) && Vector3.Distance(point, order.Pad) < FollowWithin)
                    {
                        return point;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Also reached after any throw above, so a beam always has a start point.
            return order.Pad;
        }

        // The battery's figure, if its charge is what this beam belongs to.
        internal static TitanFigure Figure(LaunchOrder order)
        {
            TitanFigure mine = s_figure;
            // The same 3.4 s and 1 s match as in Mouth, so both name the same figure for a round.
            if (mine != null &&
                Math.Abs(order.ImpactTime - 3.4f - s_chargeStart) < 1.0)
            {
                return mine;
            }
            return null;
        }

        // --------------------------------------------------------------

        private static GameObject Child(GameObject prefab, string name)
        {
            if (prefab == null)
            {
                return null;
            }
            Transform t = prefab.transform.Find(name);
            if (t == null)
            {
                // Find only follows a direct path, so the whole tree, inactive parts too, is
                // searched and the first match by name is taken.
                foreach (Transform sub in prefab.GetComponentsInChildren<Transform>(true))
                {
                    if (sub != null && sub.name == name)
                    {
                        t = sub;
                        break;
                    }
                }
            }
            return t != null ? t.gameObject : null;
        }

        private static string Name(UnityEngine.Object thing)
        {
            return thing != null ? "'" + thing.name + "'" : "NONE";
        }

        internal static void Log(string line)
        {
            WeaponsOfMassDestructionPlugin.Log?.LogInfo(line);
        }

        internal static void Missing(string what)
        {
            // The set is static and never cleared, so each name is warned of once per run, not
            // once per scene.
            if (s_warned.Add("missing " + what))
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Beam] no " + what + " in this game: left out");
            }
        }

        // Told once and then left out, so a bug that throws on every beam does not drown the log.
        internal static void Failed(string which, Exception e)
        {
            if (s_warned.Add("failed " + which))
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Beam] the " + which +
                    " failed and was left out (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        private static TitanFigure s_figure;

        // What was found above, by name.
        private static string s_note = "not looked for";
        private static readonly HashSet<string> s_warned = new HashSet<string>();
        private static double s_chargeStart = double.NegativeInfinity;

        // --- How the beam is coloured.
        internal static readonly Color CoreColour = new Color(0.78f, 0.92f, 1.0f) * 7f;
        internal static readonly Color GlowColour = new Color(0.32f, 0.62f, 1.0f) * 2.6f;
        internal static readonly Color DomeColour = new Color(1.25f, 1.6f, 2.1f) * 1.4f;
        internal static readonly Color LightColour = new Color(0.62f, 0.85f, 1f);
        internal static readonly Color CoronaColour = new Color(0.1f, 0.42f, 2.2f);
        internal static readonly Color ArcHalo = new Color(0.12f, 0.42f, 1f);
        internal static readonly Color SparkColour = new Color(0.55f, 1f, 2.2f) * 1.6f;
    }

    // --------------------------------------------------------------
    // The build-up. The Caelum nods, his mouth opens and glows, and at the end of the charge
    // he is put back to normal.
    internal sealed class BeamCharge : MonoBehaviour
    {
        private TitanFigure m_figure;
        private double m_start;
        private bool m_broken;

        internal void Begin(TitanFigure figure, double startNet)
        {
            m_figure = figure;
            m_start = startNet;
            m_broken = false;
            enabled = true;
            // The first pose is set now, without waiting for the next Update.
            Step();
        }

        private void Update()
        {
            Step();
        }

        private void Step()
        {
            // After a throw no step runs again, even though Destroy only takes effect at the end
            // of the frame.
            if (m_broken)
            {
                return;
            }
            try
            {
                ZNet zn = ZNet.instance;
                if (m_figure == null || zn == null)
                {
                    Destroy(this);
                    return;
                }
                double age = RocketFlight.NetSeconds(zn) - m_start;
                // An age more than 5 s below zero ends the charge, as the press is then far ahead
                // of the clock.
                if (age >= BeamRules.ChargeDone || age < -5.0)
                {
                    // The figure is put straight before the component goes, so he never stays
                    // mid-nod.
                    Rest();
                    Destroy(this);
                    return;
                }
                // The head leads, the mouth opens and lights.
                m_figure.HeadNod = BeamRules.Nod(age);
                m_figure.Mouth = BeamRules.Mouth(age);
                m_figure.MouthGlow = BeamRules.Glow(age);
            }
            catch (Exception e)
            {
                // A throw ends the charge: the figure is put back and the failure reported once.
                m_broken = true;
                Rest();
                BeamFx.Failed("charge's run", e);
                Destroy(this);
            }
        }

        private void Rest()
        {
            if (m_figure != null)
            {
                m_figure.HeadNod = 0f;
                m_figure.Mouth = 0f;
                m_figure.MouthGlow = 0f;
            }
        }
    }
}
