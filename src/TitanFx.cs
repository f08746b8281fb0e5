/*
 * Plays the titan's local sights and sounds by cloning effect prefabs that already exist in the
 * game's ZNetScene: landing dust and thumps, a troll roar, stone-door grinding, stone knocks,
 * stair dust, lift-off rumble and hover puffs. Ready resolves every prefab the first time it sees
 * a given scene and caches them in static fields, with fallbacks taken from other prefabs' effect
 * lists when a named prefab is absent. Each entry point checks Ready, finite positions and, for
 * sound, AudioMan, then calls Spawn. Spawn builds the clone under an inactive parent, strips it,
 * lets a delegate retune its ZSFX through Voice, Last, Rumble or Knock, then activates it and
 * schedules its destruction. Absent prefabs and thrown exceptions are logged once each through
 * Missing and Failed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Every effect entry point below wraps its whole body in try/catch and hands any exception to
    /// Failed, so one broken effect is skipped without stopping the others.
    /// </summary>
    internal static class TitanFx
    {
        /// <summary>
        /// With the titan facing +Z, side becomes (1,0,0), so feet land at x = -5.7 and x = +5.7,
        /// each 3.3 units ahead of the ground point.
        /// </summary>
        private const float FootSide = 5.7f;
        private const float FootAhead = 3.3f;
        private const string LandName = "fx_dragon_land";
        /// <summary>
        /// LandSize and LandSlow are the two factors given to ParticleScale.ApplyAll for each
        /// landing clone.
        /// </summary>
        private const float LandSize = 2.6f;
        private const float LandSlow = 1.6f;
        private const float LandLife = 9f;
        /// <summary>
        /// Thump and smash ranges are chosen per ZSFX at touchdown: a source whose own max pitch is
        /// below TouchdownRumblePitch (0.75) counts as heavy and gets 0.42 to 0.48, any other gets
        /// 0.55 to 0.62.
        /// </summary>
        private const float ThumpPitchLow = 0.42f;
        private const float ThumpPitchHigh = 0.48f;
        private const float SmashPitchLow = 0.55f;
        private const float SmashPitchHigh = 0.62f;
        /// <summary>
        /// Each FullWithin/Carries pair is handed to FxLocal.SetRolloff as the near and far
        /// distances for that sound.
        /// </summary>
        private const float LandFullWithin = 60f;
        private const float LandCarries = 700f;
        /// <summary>
        /// Range and strength given to FxLocal.Shake at touchdown; the stair uses its own smaller
        /// pair.
        /// </summary>
        private const float JoltRange = 220f;
        private const float JoltStrength = 1.6f;

        private const float TouchdownRumbleSeconds = 3f;
        private const float TouchdownRumbleVolume = 0.9f;
        private const float TouchdownRumblePitch = 0.75f;
        /// <summary>
        /// When this prefab is not registered, Ready takes the first usable sound from the golem's
        /// MonsterAI.m_wakeupEffects instead.
        /// </summary>
        private const string RumbleName = "sfx_stonegolem_wakeup";
        private const string GolemName = "StoneGolem";

        private const float RoarPitchLow = 0.55f;
        private const float RoarPitchHigh = 0.62f;
        private const float RoarFullWithin = 70f;
        private const float RoarCarries = 900f;
        private const float RoarLife = 8f;

        /// <summary>
        /// This door prefab's Door.m_openEffects and m_closeEffects supply the grind sounds; the
        /// prefab itself is never spawned.
        /// </summary>
        private const string DoorName = "dvergrtown_secretdoor";
        private const float GrindPitchOpenLow = 0.62f;
        private const float GrindPitchOpenHigh = 0.66f;
        private const float GrindPitchCloseLow = 0.68f;
        private const float GrindPitchCloseHigh = 0.72f;
        /// <summary>
        /// Used by Last: with seconds = 3 the fade-out starts at max(0.4, 3 - 0.7) = 2.3 s and ends
        /// near 3.0 s.
        /// </summary>
        private const float GrindFadeIn = 0.4f;
        private const float GrindFadeOut = 0.7f;
        private const float GrindFullWithin = 25f;
        private const float GrindCarries = 220f;
        private const float GrindRumbleVolume = 0.45f;
        private const float GrindRumblePitch = 0.62f;

        /// <summary>
        /// When the hammer sound is missing, Ready falls back to the grausten floor piece's
        /// m_placeEffect.
        /// </summary>
        private const string KnockName = "sfx_build_hammer_stone";
        private const string GraustenFloorName = "Piece_grausten_floor_1x1";
        private const float KnockPitchLow = 0.55f;
        private const float KnockPitchHigh = 0.62f;
        private const float FlapKnockPitchLow = 0.48f;
        private const float FlapKnockPitchHigh = 0.52f;
        private const float KnockFullWithin = 15f;
        private const float KnockCarries = 160f;
        private const float KnockLife = 4f;

        private const string StairDustName = "vfx_Place_stone_wall_4x2";
        private const float StairDustSize = 2f;
        private const float StairDustSlow = 1.3f;
        private const float StairDustLife = 5f;
        private const float StairJoltRange = 35f;
        private const float StairJoltStrength = 0.8f;

        /// <summary>
        /// Also serves as the hold time when LiftOff is passed a non-finite duration.
        /// </summary>
        private const float LiftOffRumbleAfter = 4f;
        private const float LiftOffRumbleVolume = 1f;
        private const float LiftOffRumblePitch = 0.58f;
        private const float LiftOffFullWithin = 120f;
        private const float LiftOffCarries = 1600f;

        /// <summary>
        /// Tried in order; the first name the scene knows becomes s_fart.
        /// </summary>
        private static readonly string[] FartNames = { "sfx_MudHit", "sfx_blob_jump" };
        private const float FartPitchLow = 0.42f;
        private const float FartPitchHigh = 0.50f;
        private const float FartVolume = 0.55f;
        private const float FartFullWithin = 40f;
        private const float FartCarries = 260f;
        private const float FartLife = 4f;

        /// <summary>
        /// The scene instance the cached prefabs came from; a different instance triggers a full
        /// re-lookup in Ready.
        /// </summary>
        private static ZNetScene s_scene;
        private static GameObject s_land;
        private static GameObject s_rumble;
        private static GameObject s_roar;
        private static GameObject s_grindOpen;
        private static GameObject s_grindClose;
        private static GameObject s_knock;
        private static GameObject s_stairDust;
        private static GameObject s_fart;
        /// <summary>
        /// Stays at this text until Ready first finds a scene, then holds the list of found prefab
        /// names.
        /// </summary>
        private static string s_note = "not looked for";

        internal static void Touchdown(Vector3 ground, Vector3 facing)
        {
            try
            {
                // Ready is false until a ZNetScene exists, so nothing spawns before one does.
                if (!Ready() || !FxLocal.IsFinite(ground)) return;
                Vector3 forward = Level(facing);
                // Cross(up, forward) gives the horizontal perpendicular, which is why forward is
                // flattened by Level first.
                Vector3 side = Vector3.Cross(Vector3.up, forward);
                // Only one foot rings out, so the boom is not doubled.
                bool sound = AudioMan.instance != null;
                if (s_land != null)
                {
                    // sign takes only -1 and +1, one pass per foot.
                    for (int sign = -1; sign <= 1; sign += 2)
                    {
                        // Each foot point is dropped onto the terrain height, falling back to the
                        // ground point's own y.
                        Vector3 point = OnGround(ground + side * (sign * FootSide) + forward * FootAhead, ground.y);
                        // Only the sign -1 foot keeps its sound; the other is spawned with
                        // Keep.Nothing and its delegate returns after scaling.
                        bool loud = sound && sign < 0;
                        Spawn(s_land, point, Quaternion.LookRotation(forward, Vector3.up), null, LandLife,
                            loud ? FxLocal.Keep.Sound : FxLocal.Keep.Nothing, delegate(GameObject clone)
                            {
                                ParticleScale.ApplyAll(clone, LandSize, LandSlow);
                                if (!loud) return;
                                foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
                                {
                                    // Sorts the landing prefab's own sources by their original
                                    // pitch, so low sources stay lower than the rest after
                                    // retuning.
                                    bool heavy = sfx.m_maxPitch < TouchdownRumblePitch;
                                    Voice(sfx, heavy ? ThumpPitchLow : SmashPitchLow, heavy ? ThumpPitchHigh : SmashPitchHigh,
                                        1f, LandFullWithin, LandCarries, false);
                                }
                            });
                    }
                }
                else Missing("Moder's landing (" + LandName + ")");
                // The rumble starts 2 units above ground and is only requested when audio exists;
                // the shake below runs either way.
                if (sound) Rumble(ground + Vector3.up * 2f, TouchdownRumbleSeconds,
                    TouchdownRumbleVolume, TouchdownRumblePitch, LandFullWithin, LandCarries);
                FxLocal.Shake(ground, JoltRange, JoltStrength);
            }
            catch (Exception e) { Failed("touchdown", e); }
        }

        // The troll's own alert sound (BaseAI.m_alertedEffects, else his idle
        // sound), following his head.
        internal static void Roar(Transform head)
        {
            try
            {
                // A null head, no audio or no scene skips the roar before any lookup warning.
                if (head == null || AudioMan.instance == null || !Ready()) return;
                if (s_roar == null)
                {
                    Missing("the troll's roar (the Troll's MonsterAI.m_alertedEffects)");
                    return;
                }
                // Passing head as follow reparents the holder to the head, so the roar moves with
                // it.
                Spawn(s_roar, head.position, Quaternion.identity, head, RoarLife, FxLocal.Keep.Sound,
                    delegate(GameObject clone)
                    {
                        foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
                            Voice(sfx, RoarPitchLow, RoarPitchHigh, 1f, RoarFullWithin, RoarCarries, false);
                    });
            }
            catch (Exception e) { Failed("roar", e); }
        }

        // The stone door's own open/close effects, stretched over the travel
        // time and given a rumble under them.
        internal static void Grind(Vector3 at, bool opening)
        {
            try
            {
                if (AudioMan.instance == null || !Ready() || !FxLocal.IsFinite(at)) return;
                // Travel time is never taken below 1 s; the clone lives one second longer so the
                // fade-out can finish.
                float seconds = Mathf.Max(1f, TitanRules.OpenSeconds);
                GameObject prefab = opening ? s_grindOpen : s_grindClose;
                if (prefab != null)
                    Spawn(prefab, at, Quaternion.identity, null, seconds + 1f, FxLocal.Keep.Sound,
                        delegate(GameObject clone)
                        {
                            foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
                            {
                                Voice(sfx,
                                    opening ? GrindPitchOpenLow : GrindPitchCloseLow,
                                    opening ? GrindPitchOpenHigh : GrindPitchCloseHigh,
                                    1f, GrindFullWithin, GrindCarries, true);
                                // Last turns the looping source into one that fades in and ends
                                // near the travel time.
                                Last(sfx, seconds);
                            }
                        });
                else Missing("the stone door's scrape (dvergrtown_secretdoor's Door effects)");
                // The rumble runs even when the door scrape is missing, for the same duration.
                Rumble(at, seconds, GrindRumbleVolume, GrindRumblePitch, GrindFullWithin, GrindCarries);
            }
            catch (Exception e) { Failed("grind", e); }
        }

        internal static void FlapShut(Vector3 at)
        {
            try
            {
                if (AudioMan.instance == null || !Ready() || !FxLocal.IsFinite(at)) return;
                // Delay 0: the knock sounds at once, pitched lower than the stair knock.
                Knock(at, 0f, FlapKnockPitchLow, FlapKnockPitchHigh);
            }
            catch (Exception e) { Failed("flap's knock", e); }
        }

        // Dust, a stone knock and a small jolt where a stair comes down.
        internal static void StairDown(Vector3 at)
        {
            try
            {
                // Dust needs no audio; only the knock below is skipped without AudioMan.
                if (!Ready() || !FxLocal.IsFinite(at)) return;
                if (s_stairDust != null)
                    Spawn(s_stairDust, at, Quaternion.identity, null, StairDustLife, FxLocal.Keep.Nothing,
                        delegate(GameObject clone) { ParticleScale.ApplyAll(clone, StairDustSize, StairDustSlow); });
                else Missing("the stone dust (" + StairDustName + ")");
                if (AudioMan.instance != null) Knock(at, 0f, KnockPitchLow, KnockPitchHigh);
                // A smaller, shorter-ranged jolt than touchdown's.
                FxLocal.Shake(at, StairJoltRange, StairJoltStrength);
            }
            catch (Exception e) { Failed("stair", e); }
        }

        // The rumble outlasts the lift itself by LiftOffRumbleAfter seconds.
        internal static void LiftOff(Vector3 ground, Vector3 facing, float seconds)
        {
            try
            {
                if (!Ready() || !FxLocal.IsFinite(ground)) return;
                // Durations are held between 0.5 and 20 s: 30 gives 20 and a 24 s rumble; NaN
                // gives 4 and an 8 s rumble.
                float hold = FxLocal.IsFinite(seconds) ? Mathf.Clamp(seconds, 0.5f, 20f) : LiftOffRumbleAfter;
                // TitanLiftOff.Begin receives the clamped hold and returns the text that is logged
                // below.
                string where = TitanLiftOff.Begin(ground, Level(facing), hold);
                if (AudioMan.instance != null)
                    Rumble(ground + Vector3.up * 3f, hold + LiftOffRumbleAfter, LiftOffRumbleVolume,
                        LiftOffRumblePitch, LiftOffFullWithin, LiftOffCarries);
                // Logged on every lift-off, unlike the once-only warnings.
                WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Titan] lift-off at " + FxLocal.Vec(ground)
                    + " for " + FxLocal.Num(hold, 1) + " s: " + where);
            }
            catch (Exception e) { Failed("lift-off", e); }
        }

        internal static void HoverPuff(Vector3 at, Vector3 direction)
        {
            try
            {
                if (!Ready() || !FxLocal.IsFinite(at)) return;
                // A zero-length or non-finite direction falls back to straight down.
                Vector3 away = FxLocal.IsFinite(direction) && direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.down;
                // When HoverPuffs.Emit returns false no sound is played either.
                if (!HoverPuffs.Emit(at, away)) return;
                if (AudioMan.instance != null)
                {
                    if (s_fart != null)
                        Spawn(s_fart, at, Quaternion.identity, null, FartLife, FxLocal.Keep.Sound, delegate(GameObject clone)
                        {
                            foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
                            {
                                Voice(sfx, FartPitchLow, FartPitchHigh, FartVolume, FartFullWithin, FartCarries, false);
                                // Both caption tokens are blanked on the puff's sources.
                                sfx.m_closedCaptionToken = "";
                                sfx.m_secondaryCaptionToken = "";
                            }
                        });
                    else Missing("a soft wet sound for his farts (" + string.Join(", ", FartNames) + ")");
                }
            }
            catch (Exception e) { Failed("hover puff", e); }
        }

        // ---- shared machinery ----

        internal static string Note { get { Ready(); return s_note; } }

        /// <summary>
        /// Resolves and caches every prefab for the current scene; returns true once a scene
        /// exists, even if some prefabs were not found.
        /// </summary>
        private static bool Ready()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return false;
            // Same scene as last time: the cache is kept and no log line is repeated.
            if (ReferenceEquals(scene, s_scene)) return true;
            s_scene = scene;
            s_land = scene.GetPrefab(LandName);
            s_rumble = scene.GetPrefab(RumbleName);
            if (s_rumble == null)
            {
                GameObject golem = scene.GetPrefab(GolemName);
                MonsterAI ai = golem != null ? golem.GetComponent<MonsterAI>() : null;
                s_rumble = FirstSound(ai != null ? ai.m_wakeupEffects : null);
            }
            GameObject troll = scene.GetPrefab("Troll");
            BaseAI monster = troll != null ? troll.GetComponent<BaseAI>() : null;
            s_roar = FirstSound(monster != null ? monster.m_alertedEffects : null);
            // Alerted effects first, then the idle sound when no usable alert entry exists.
            if (s_roar == null) s_roar = FirstSound(monster != null ? monster.m_idleSound : null);
            GameObject door = scene.GetPrefab(DoorName);
            Door parts = door != null ? door.GetComponent<Door>() : null;
            s_grindOpen = FirstSound(parts != null ? parts.m_openEffects : null);
            s_grindClose = FirstSound(parts != null ? parts.m_closeEffects : null);
            // A door with only open effects reuses them for closing.
            if (s_grindClose == null) s_grindClose = s_grindOpen;
            s_knock = scene.GetPrefab(KnockName);
            if (s_knock == null)
            {
                GameObject floor = scene.GetPrefab(GraustenFloorName);
                Piece piece = floor != null ? floor.GetComponent<Piece>() : null;
                s_knock = FirstSound(piece != null ? piece.m_placeEffect : null);
            }
            s_stairDust = scene.GetPrefab(StairDustName);
            // Cleared first so a prefab from an earlier scene cannot survive when no candidate is
            // found.
            s_fart = null;
            foreach (string candidate in FartNames)
            {
                s_fart = scene.GetPrefab(candidate);
                if (s_fart != null) break;
            }
            // The close sound is listed separately only when it differs from the open one.
            s_note = "landing " + Name(s_land) + ", rumble " + Name(s_rumble) + ", roar " + Name(s_roar)
                + ", grind " + Name(s_grindOpen) + (ReferenceEquals(s_grindClose, s_grindOpen) ? "" : " / " + Name(s_grindClose))
                + ", knock " + Name(s_knock) + ", stair dust " + Name(s_stairDust) + ", fart " + Name(s_fart);
            WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Titan] effects: " + s_note);
            return true;
        }

        /// <summary>
        /// Returns the first enabled entry whose prefab holds a ZSFX somewhere and no Rigidbody;
        /// null list, null entries or no match give null.
        /// </summary>
        private static GameObject FirstSound(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null) return null;
            foreach (EffectList.EffectData data in list.m_effectPrefabs)
            {
                if (data == null || !data.m_enabled || data.m_prefab == null) continue;
                if (data.m_prefab.GetComponentInChildren<ZSFX>(true) == null) continue;
                if (data.m_prefab.GetComponentInChildren<Rigidbody>(true) != null) continue;
                return data.m_prefab;
            }
            return null;
        }

        // Clones are built under an inactive parent, stripped and edited there,
        // then switched on; the parent is destroyed once the effect's life is over.
        private static GameObject Spawn(GameObject prefab, Vector3 at, Quaternion rotation, Transform follow,
            float life, FxLocal.Keep keep, Action<GameObject> edit)
        {
            GameObject parent = new GameObject("WMD_TitanFx");
            // Everything built under an inactive parent stays inactive, so the clone's components
            // do not start running until Activate after the edits.
            parent.SetActive(false);
            parent.transform.position = at;
            // worldPositionStays keeps the holder at the given point while it follows the
            // transform.
            if (follow != null) parent.transform.SetParent(follow, true);
            try
            {
                GameObject clone = FxLocal.SpawnLocal(prefab, at, rotation, parent.transform);
                if (clone == null) { UnityEngine.Object.Destroy(parent); return null; }
                FxLocal.Strip(clone, keep);
                // A clone that still has scripts after stripping is discarded whole and null is
                // returned.
                if (FxLocal.ScriptsLeft(clone, keep) > 0) { UnityEngine.Object.Destroy(parent); return null; }
                if (edit != null) edit(clone);
                FxLocal.Activate(parent);
                // Lifetimes under 0.5 s are raised to 0.5 s.
                UnityEngine.Object.Destroy(parent, Mathf.Max(0.5f, life));
                return clone;
            }
            catch (Exception) { UnityEngine.Object.Destroy(parent); throw; }
        }

        // Sets the prefab's pitch and volume range and how far it carries.
        private static void Voice(ZSFX sfx, float pitchLow, float pitchHigh, float volume,
            float fullWithin, float carries, bool loop)
        {
            if (sfx == null) return;
            AudioSource source = sfx.GetComponent<AudioSource>();
            // Min and max volume are set equal, so only pitch varies between plays.
            sfx.m_minPitch = pitchLow;
            sfx.m_maxPitch = pitchHigh;
            sfx.m_minVol = volume;
            sfx.m_maxVol = volume;
            // Loops get -1 and single shots 0.
            sfx.m_maxConcurrentSources = loop ? -1 : 0;
            if (source != null)
            {
                source.loop = loop;
                // Doppler is turned off, so the pitch set here is not shifted by movement.
                source.dopplerLevel = 0f;
                // Rolloff is only set when the ZSFX shares its object with an AudioSource.
                FxLocal.SetRolloff(source, fullWithin, carries);
            }
        }

        // A loop still has to end: fade it in, and out once the seconds are up.
        private static void Last(ZSFX sfx, float seconds)
        {
            sfx.m_fadeInDuration = GrindFadeIn;
            sfx.m_fadeOutDuration = GrindFadeOut;
            // The fade-out never begins before the fade-in ends; seconds = 1 gives max(0.4, 0.3) =
            // 0.4.
            sfx.m_fadeOutDelay = Mathf.Max(GrindFadeIn, seconds - GrindFadeOut);
            // With fade-out on awake the loop schedules its own end instead of needing a later
            // call.
            sfx.m_fadeOutOnAwake = true;
        }

        // The stone golem's wake-up rumble, looped and faded out after the given seconds.
        private static void Rumble(Vector3 at, float seconds, float volume, float pitch, float fullWithin, float carries)
        {
            // A missing rumble is reported once and skipped; callers go on with their other
            // effects.
            if (s_rumble == null) { Missing("the earth's rumble (" + RumbleName + ")"); return; }
            Spawn(s_rumble, at, Quaternion.identity, null, seconds + 1f, FxLocal.Keep.Sound,
                delegate(GameObject clone)
                {
                    foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
                    {
                        // Pitch spans only 0.04: touchdown's 0.75 gives 0.75 to 0.79.
                        Voice(sfx, pitch, pitch + 0.04f, volume, fullWithin, carries, true);
                        // Only the closed caption is blanked here; the secondary token is left as
                        // it is.
                        sfx.m_closedCaptionToken = "";
                        Last(sfx, seconds);
                    }
                });
        }

        private static void Knock(Vector3 at, float delay, float pitchLow, float pitchHigh)
        {
            if (s_knock == null) { Missing("the stone knock (" + KnockName + ")"); return; }
            // Negative delays count as 0; the clone's life is the wait plus KnockLife.
            float wait = Mathf.Max(0f, delay);
            Spawn(s_knock, at, Quaternion.identity, null, wait + KnockLife, FxLocal.Keep.Sound,
                delegate(GameObject clone)
                {
                    foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
                    {
                        Voice(sfx, pitchLow, pitchHigh, 1f, KnockFullWithin, KnockCarries, false);
                        sfx.m_closedCaptionToken = "";
                        sfx.m_secondaryCaptionToken = "";
                        // Min and max delay are equal, so the knock sounds exactly after the wait.
                        sfx.m_minDelay = wait;
                        sfx.m_maxDelay = wait;
                    }
                });
        }

        /// <summary>
        /// Flattens a facing onto the ground plane; straight up, zero or non-finite input gives
        /// Vector3.forward, so the result is always a horizontal unit vector.
        /// </summary>
        private static Vector3 Level(Vector3 facing)
        {
            facing.y = 0f;
            return facing.sqrMagnitude > 1e-6f && FxLocal.IsFinite(facing) ? facing.normalized : Vector3.forward;
        }

        private static Vector3 OnGround(Vector3 at, float fallback)
        {
            // Without a ZoneSystem, or with a non-finite height, the fallback height is used
            // instead.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : fallback;
            at.y = FxLocal.IsFinite(ground) ? ground : fallback;
            return at;
        }

        private static string Name(GameObject prefab)
        {
            return prefab != null ? "'" + prefab.name + "'" : "NONE";
        }

        /// <summary>
        /// Nothing here clears this set, so each key warns at most once while the game runs; the
        /// "missing" and "failed" prefixes keep the two kinds of key apart.
        /// </summary>
        private static readonly HashSet<string> s_warned = new HashSet<string>();
        private static void Missing(string what) { if (s_warned.Add("missing " + what)) WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Titan] no " + what + " in this game: left out"); }
        private static void Failed(string which, Exception e) { if (s_warned.Add("failed " + which)) WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Titan] the " + which + " effect failed and was left out (" + e.GetType().Name + ": " + e.Message + ")"); }
    }
}
