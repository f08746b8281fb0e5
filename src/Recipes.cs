/*
 * Turns each blast target into an act, then carries that act out through the game's own
 * components. Decide reads the target's kind, band and stored health and asks BlastRules for a
 * fate. Apply sends the resulting act to a handler, and each handler first tries to take ownership
 * of the networked object. When it owns the object it changes it directly; otherwise it sends an
 * ordinary damage hit. The handlers share one HitData, counters for claims, kept effects and kept
 * drops, and a yield that Leave sets down at the end, while BeginQuiet and EndQuiet are counted,
 * paired calls that hide floating damage numbers.
 */
using System;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Applies the blast's decisions. The law on what happens to an object is
    /// <see cref="BlastRules"/>; this class only arranges the engine's own calls in that order, for
    /// each claimed object, and gives pieces and creatures the treatment the game gives them itself.
    /// </summary>
    internal sealed class Recipes
    {
        /// <summary>How many acts the blast knows.</summary>
        public const int Acts = 14;

        /// <summary>Share of a throw's speed that goes up rather than outward.</summary>
        private const float UpShare = 0.35f;
        /// <summary>
        /// Outward and upward shares of throw speed for a creature's jump after a hit, with the
        /// upward part capped at JumpUpMost: a speed of 30 gives 18 outward and min(13.5, 10) = 10
        /// up.
        /// </summary>
        private const float JumpOut = 0.6f;
        private const float JumpUp = 0.45f;
        private const float JumpUpMost = 10f;

        /// <summary>Held until flung pieces have come to rest.</summary>
        internal const float LooseKeepSeconds = 12f;
        /// <summary>Held while a body slides along the ground.</summary>
        internal const float BodyKeepSeconds = 10f;
        /// <summary>Held while a creature is shoved, so its own AI does not undo the push.</summary>
        internal const float CreatureKeepSeconds = 2f;

        /// <summary>Least damage worth applying to a piece that does not break.</summary>
        private const float LeastWear = 0.5f;

        /// <summary>
        /// Nesting count of BeginQuiet calls; only the first one saves and hides, and only the last
        /// EndQuiet restores.
        /// </summary>
        private static int s_quiet;
        /// <summary>
        /// The DamageText whose distance was changed, kept so EndQuiet restores that same object
        /// rather than whatever DamageText.instance is by then.
        /// </summary>
        private static DamageText s_text;
        private static float s_textDistance;

        private readonly Vector3 m_center;
        private readonly float m_radius;
        /// <summary>
        /// One HitData reused by ObjectHit and Hit, so a returned hit is only good until the next
        /// of those calls; each use rewrites the fields it relies on so nothing carries over.
        /// </summary>
        private readonly HitData m_hit = new HitData();
        private readonly BlastYield m_yield = new BlastYield();
        private BlastSettings m_settings;
        private Vector3 m_camera;
        private bool m_haveCamera;
        /// <summary>
        /// Count of every break asked about in KeepDrops, whether its drops were kept or not;
        /// BlastRules.KeepsDrops rations on this running index.
        /// </summary>
        private int m_broken;
        /// <summary>
        /// Lets LoggedCreateFailure warn only once for this blast.
        /// </summary>
        private bool m_effectFailureLogged;

        /// <summary>How many objects the blast took over from their owner.</summary>
        public int Claimed;

        /// <summary>How many of the objects it broke apart still showed their debris.</summary>
        public int EffectsKept;

        /// <summary>How many of the objects it broke apart still let out what was inside them.</summary>
        public int DropsKept;

        /// <summary>When set, logs the blast throws do no impact damage.</summary>
        public bool CalmLogs;

        /// <summary>Effect list with nothing in it, put in place of an object's own break effect.</summary>
        internal static readonly EffectList NoEffects = new EffectList();

        public Recipes(Vector3 center, float radius, BlastSettings settings)
        {
            m_center = center;
            m_radius = radius;
            m_settings = settings;
        }

        /// <summary>Where the camera is, so breaks on its side of the centre keep their looks.</summary>
        public void SetCamera(bool known, Vector3 position)
        {
            // With known false, WantEffect treats every break as lying on the favoured side.
            m_haveCamera = known;
            m_camera = position;
        }

        /// <summary>
        /// Switches the floating damage numbers off for as long as a blast runs. Calls are counted,
        /// and the old text distance is put back when the last one ends.
        /// </summary>
        internal static void BeginQuiet()
        {
            // Post-increment: the first caller sees zero and does the work, nested callers only
            // raise the count.
            if (s_quiet++ > 0) return;
            s_text = DamageText.instance;
            // When no instance exists nothing is saved and nothing is hidden, and the matching
            // last EndQuiet then has nothing to restore.
            if (s_text != null)
            {
                s_textDistance = s_text.m_maxTextDistance;
                s_text.m_maxTextDistance = -1f;
            }
        }

        /// <summary>
        /// Ends one BeginQuiet. An unmatched call clamps the count at zero instead of letting it go
        /// negative, so a later BeginQuiet still saves and hides.
        /// </summary>
        internal static void EndQuiet()
        {
            if (s_quiet <= 0)
            {
                s_quiet = 0;
                return;
            }
            if (--s_quiet > 0) return;
            if (s_text != null) s_text.m_maxTextDistance = s_textDistance;
            // Dropping the reference makes the next first BeginQuiet read the current instance
            // afresh.
            s_text = null;
        }

        /// <summary>The act, band and figures the blast settles on for a target.</summary>
        public BlastDecision Decide(ref BlastTarget target)
        {
            // Starts as Nothing with the target's own band and distance; each branch below only
            // raises the act, and an early break leaves this default.
            BlastDecision decide = new BlastDecision { Act = BlastAct.Nothing,
                Band = target.Band, Distance = target.Distance };
            ZNetView view = target.View;
            ZDO zdo = view.GetZDO();
            PrefabInfo info = target.Info;
            // With object damage at zero or below, trees, small objects, rocks, pickables and
            // pieces are all left alone, while logs, items, bodies and creatures are still moved.
            bool damage = m_settings.ObjectDamage > 0f;
            switch (info.Kind)
            {
                case BlastKind.Tree:
                {
                    if (!damage) break;
                    if (target.Band == BlastBand.Vaporise)
                    {
                        decide.Act = BlastAct.Remove;
                        break;
                    }
                    TreeBase tree = view.GetComponent<TreeBase>();
                    // Only the Damage band weighs health against pressure; a tree in any other
                    // band does nothing.
                    if (tree == null || target.Band != BlastBand.Damage) break;
                    // Stored health falls back to the prefab's health when the ZDO holds no value
                    // for it.
                    decide.Health = zdo.GetFloat(ZDOVars.s_health, tree.m_health);
                    decide.Pressure = BlastRules.ObjectPressure(m_radius, target.Distance, m_settings.ObjectDamage);
                    BlastFate fate = BlastRules.TreeFate(decide.Pressure, decide.Health);
                    if (fate == BlastFate.Weaken) decide.Act = BlastAct.Weaken;
                    else if (fate == BlastFate.Break && tree.m_logPrefab != null && tree.m_logSpawnPoint != null)
                    {
                        // A breaking tree that burns is removed whole and marked Burnt so Remove
                        // shows its destroyed effect. A break also needs a log prefab and spawn
                        // point, or the tree is left standing.
                        if (target.Burns)
                        {
                            decide.Act = BlastAct.Remove;
                            decide.Burnt = true;
                        }
                        else decide.Act = BlastAct.Fell;
                    }
                    break;
                }
                case BlastKind.Small:
                {
                    if (!damage) break;
                    Destructible thing = view.GetComponent<Destructible>();
                    if (thing == null) break;
                    // A destructible wrapping a rock is never broken here: the vaporise band
                    // removes it, and every other band, outer ones included, marks it LeaveRock.
                    if (Protection.RockInside(thing) != null)
                    {
                        decide.Act = target.Band == BlastBand.Vaporise ? BlastAct.Remove : BlastAct.LeaveRock;
                        break;
                    }
                    if (target.Band == BlastBand.Vaporise)
                    {
                        // Objects that hold items are spilled rather than simply removed.
                        decide.Act = info.HoldsItems ? BlastAct.Spill : BlastAct.Remove;
                        break;
                    }
                    if (target.Band != BlastBand.Damage) break;
                    // The fallback health is raised by world level, as mined health is.
                    decide.Health = zdo.GetFloat(ZDOVars.s_health, WorldHealth(thing.m_health));
                    decide.Pressure = BlastRules.ObjectPressure(m_radius, target.Distance, m_settings.ObjectDamage);
                    BlastFate fate = BlastRules.SmallFate(decide.Pressure, decide.Health);
                    decide.Act = fate == BlastFate.Break ? BlastAct.Break
                        : fate == BlastFate.Weaken ? BlastAct.Weaken : BlastAct.Nothing;
                    break;
                }
                case BlastKind.Rock:
                {
                    if (!damage) break;
                    if (target.Band == BlastBand.Vaporise)
                    {
                        decide.Act = BlastAct.Remove;
                        break;
                    }
                    if (target.Band != BlastBand.Damage) break;
                    // Rocks are judged per piece, with one piece's world-scaled health and the
                    // piece count. Burst asks Remove to show the rock's destroyed effect, and a
                    // rock that is not removed stays standing whatever the pressure.
                    decide.Health = WorldHealth(info.RockPieceHealth);
                    decide.Pressure = BlastRules.ObjectPressure(m_radius, target.Distance, m_settings.ObjectDamage);
                    if (BlastRules.RockFate(info.RockPieces, decide.Health, decide.Pressure) == BlastFate.Remove)
                    {
                        decide.Act = BlastAct.Remove;
                        decide.Burst = true;
                    }
                    else decide.Act = BlastAct.LeaveRock;
                    break;
                }
                case BlastKind.Pickable:
                    // Pickables are only ever removed, and only in the vaporise band with damage
                    // on.
                    if (damage && target.Band == BlastBand.Vaporise) decide.Act = BlastAct.Remove;
                    break;
                case BlastKind.Piece:
                {
                    if (!damage) break;
                    // Pieces outside the Vaporise and Damage bands are untouched.
                    if (target.Band != BlastBand.Vaporise && target.Band != BlastBand.Damage) break;
                    WearNTear nat = view.GetComponent<WearNTear>();
                    if (nat == null) break;
                    if (info.HasPiece)
                    {
                        Piece piece = view.GetComponent<Piece>();
                        // A piece that cannot be removed is reported InUse before the band is
                        // looked at, so it survives even the Vaporise band.
                        if (piece != null && !piece.CanBeRemoved()) { decide.Act = BlastAct.InUse; break; }
                    }
                    if (target.Band == BlastBand.Vaporise)
                    {
                        decide.Act = BlastAct.RemovePiece;
                        break;
                    }
                    decide.Health = zdo.GetFloat(ZDOVars.s_health, nat.m_health);
                    decide.Pressure = BlastRules.ObjectPressure(m_radius, target.Distance, m_settings.ObjectDamage);
                    // Damage to a piece depends on its material; wear is only applied when the
                    // dealt damage reaches LeastWear, so a 0.3 hit does nothing rather than write
                    // a tiny loss.
                    decide.Dealt = BlastRules.PieceDamage(decide.Pressure, Protection.Material(nat.m_materialType));
                    BlastFate fate = BlastRules.PieceFate(StructureRule.Everything, false, false, decide.Dealt, decide.Health);
                    if (fate == BlastFate.Break) decide.Act = BlastAct.BreakPiece;
                    else if (fate == BlastFate.Weaken && decide.Dealt >= LeastWear) decide.Act = BlastAct.WearPiece;
                    break;
                }
                case BlastKind.Log:
                    // Logs are removed only in the vaporise band with damage on; otherwise band
                    // and distance are measured again from where the log is now, and it is thrown
                    // if its rigidbody can move.
                    if (target.Band == BlastBand.Vaporise && damage) decide.Act = BlastAct.Remove;
                    else
                    {
                        Locate(view.transform.position, ref decide);
                        if (decide.Band != BlastBand.None && Movable(view.GetComponent<Rigidbody>()))
                            decide.Act = BlastAct.Throw;
                    }
                    break;
                case BlastKind.Item:
                {
                    ItemDrop drop = view.GetComponent<ItemDrop>();
                    // Items that are pieces are skipped entirely.
                    if (drop == null || drop.IsPiece()) break;
                    Locate(view.transform.position, ref decide);
                    if (decide.Band != BlastBand.None && Movable(view.GetComponent<Rigidbody>()))
                        decide.Act = BlastAct.Throw;
                    break;
                }
                case BlastKind.Ragdoll:
                    // Bodies are thrown whenever they lie in a band; Throw kicks each child
                    // rigidbody separately.
                    Locate(view.transform.position, ref decide);
                    if (decide.Band != BlastBand.None) decide.Act = BlastAct.Throw;
                    break;
                case BlastKind.Creature:
                {
                    Character creature = view.GetComponent<Character>();
                    // Players, dead creatures and views without a Character are left alone.
                    if (creature == null || creature.IsPlayer() || creature.IsDead()) break;
                    Locate(creature.transform.position, ref decide);
                    if (decide.Band == BlastBand.None) break;
                    // Bosses and kinds marked HasPiece are stubborn: they still take damage, but
                    // with pressure forced to zero in the Push band they get Nothing instead of a
                    // push.
                    bool stubborn = creature.IsBoss() || info.HasPiece;
                    decide.Health = creature.GetHealth();
                    decide.Pressure = decide.Band == BlastBand.Push
                        ? 0f : BlastRules.CreatureDamage(m_radius, decide.Distance, m_settings.CreatureDamage);
                    if (decide.Pressure > 0f) decide.Act = BlastAct.Hit;
                    else if (!stubborn) decide.Act = BlastAct.Push;
                    break;
                }
            }
            return decide;
        }

        /// <summary>
        /// Whether this blast will cut this tree down; read without touching it.
        /// </summary>
        internal static bool TreeWouldFall(ZNetView view, ZDO zdo, float radius, float distance, float objectDamage)
        {
            // Written as a negated comparison so a NaN damage also answers false. Follows the
            // Damage-band tree branch of Decide, without the burning choice.
            if (!(objectDamage > 0f)) return false;
            TreeBase tree = view.GetComponent<TreeBase>();
            if (tree == null || tree.m_logPrefab == null || tree.m_logSpawnPoint == null) return false;
            float health = zdo.GetFloat(ZDOVars.s_health, tree.m_health);
            return BlastRules.TreeFate(
                BlastRules.ObjectPressure(radius, distance, objectDamage), health) == BlastFate.Break;
        }

        /// <summary>Carries out a decision on its target and tells how it went.</summary>
        public BlastOutcome Apply(ref BlastTarget target, ref BlastDecision decision, float seconds)
        {
            ZNetView view = target.View;
            // InUse and LeaveRock need no handler; each other act goes to its handler, and any act
            // not listed, Nothing included, reports Untouched.
            switch (decision.Act)
            {
                case BlastAct.InUse: return BlastOutcome.InUse;
                case BlastAct.LeaveRock: return BlastOutcome.LeftStanding;
                case BlastAct.Remove: return Remove(ref target, ref decision, seconds);
                case BlastAct.Spill: return Spill(view, target.Uid);
                case BlastAct.Fell: return Fell(ref target, ref decision, seconds);
                case BlastAct.Weaken: return Weaken(ref target, ref decision);
                case BlastAct.Break: return Break(ref target, ref decision, seconds);
                case BlastAct.RemovePiece:
                case BlastAct.BreakPiece:
                case BlastAct.WearPiece: return Piece(ref target, ref decision, seconds);
                case BlastAct.Hit: return Hit(ref target, ref decision);
                case BlastAct.Push: return Push(ref target, ref decision);
                case BlastAct.Throw:
                    return Throw(view, target.Info.Kind, target.Uid, decision.Distance)
                        ? BlastOutcome.Thrown : BlastOutcome.NotOurs;
                default: return BlastOutcome.Untouched;
            }
        }

        /// <summary>Flings a body or a loose object outward and up; false when it cannot be taken over.</summary>
        public bool Throw(ZNetView view, BlastKind kind, ZDOID uid, float distance)
        {
            // Without ownership nothing moves and Apply reports NotOurs.
            if (!Mine(view)) return false;
            Vector3 velocity = ThrowVelocity(view.transform.position, uid, distance);
            if (kind == BlastKind.Ragdoll)
            {
                // A body is kicked through every child rigidbody, and ownership is held long
                // enough for it to slide.
                Kick(view.GetComponentsInChildren<Rigidbody>(), velocity);
                OwnershipKeeper.Keep(view, BodyKeepSeconds);
                return true;
            }
            Rigidbody body = view.GetComponent<Rigidbody>();
            // A missing or kinematic body is left still, yet the call still reports true, since
            // ownership was taken.
            if (Movable(body))
            {
                // The log's impact damage is cleared before the push, so even its first landing is
                // calm.
                if (kind == BlastKind.Log) Calm(view.GetComponent<ImpactEffect>());
                body.AddForce(velocity, ForceMode.VelocityChange);
                OwnershipKeeper.Keep(view, LooseKeepSeconds);
            }
            return true;
        }

        /// <summary>
        /// When <see cref="CalmLogs"/> is set, clears the impact damage of a thrown log so it does not
        /// hurt what it lands on.
        /// </summary>
        public void Calm(ImpactEffect impact)
        {
            // Replaces the damage set with an all-zero one.
            if (CalmLogs && impact != null) impact.m_damages = default(HitData.DamageTypes);
        }

        /// <summary>Kicks a body straight up; false when it cannot be taken over.</summary>
        public bool Lift(ZNetView view, float distance)
        {
            if (!Mine(view)) return false;
            // Uses the throw speed curve but only its upward share; a zero speed skips the kick
            // but ownership is still held.
            float up = UpShare * BlastRules.ThrowSpeed(m_radius, distance);
            if (up > 0f) Kick(view.GetComponentsInChildren<Rigidbody>(), Vector3.up * up);
            OwnershipKeeper.Keep(view, BodyKeepSeconds);
            return true;
        }

        /// <summary>
        /// Removes an object whole. The effect, position and rotation are read before destruction,
        /// because the components are gone afterwards, and drops are gathered into the yield first
        /// for the same reason.
        /// </summary>
        private BlastOutcome Remove(ref BlastTarget target, ref BlastDecision decision, float seconds)
        {
            ZNetView view = target.View;
            if (!Mine(view)) return BlastOutcome.NotOurs;
            EffectList effect = null;
            Vector3 position = view.transform.position;
            // Rock bursts play unrotated; a burnt tree keeps its own rotation below.
            Quaternion rotation = Quaternion.identity;
            if (decision.Burst && WantEffect(position, seconds))
                effect = RockEffect(view, target.Info);
            else if (decision.Burnt && WantEffect(position, seconds))
            {
                TreeBase tree = view.GetComponent<TreeBase>();
                effect = tree != null ? tree.m_destroyedEffect : null;
                rotation = view.transform.rotation;
            }
            if (KeepDrops()) m_yield.Add(view, target.Info);
            Vaporise(view);
            if (effect != null)
            {
                // A failing effect does not undo the removal; only the first failure is logged.
                try { effect.Create(position, rotation, null, 1f); }
                catch (Exception e) { LoggedCreateFailure(e); }
            }
            return BlastOutcome.Vaporised;
        }

        /// <summary>
        /// Breaks a holder apart without its break effect, fragments or destroy drops; one that
        /// wraps a rock is removed whole instead. This path does not consult KeepDrops.
        /// </summary>
        private BlastOutcome Spill(ZNetView view, ZDOID uid)
        {
            Destructible thing = view.GetComponent<Destructible>();
            if (thing == null) return BlastOutcome.Untouched;
            if (!Mine(view)) return BlastOutcome.NotOurs;
            if (Protection.RockInside(thing) != null)
            {
                Vaporise(view);
                return BlastOutcome.Vaporised;
            }
            thing.m_destroyedEffect = NoEffects;
            thing.m_autoCreateFragments = false;
            Silence(view.GetComponent<DropOnDestroyed>());
            thing.Destroy(GibHit(view.transform.position, uid));
            return BlastOutcome.Vaporised;
        }

        private BlastOutcome Fell(ref BlastTarget target, ref BlastDecision decision, float seconds)
        {
            ZNetView view = target.View;
            TreeBase tree = view.GetComponent<TreeBase>();
            if (tree == null) return BlastOutcome.Untouched;
            Vector3 position = view.transform.position;
            // The hit lands 1.5 above the tree's base and points outward, scaled by TreeDirScale
            // for this radius and distance.
            HitData hit = ObjectHit(decision.Pressure, position + Vector3.up * 1.5f,
                Outward(position, target.Uid) * BlastRules.TreeDirScale(m_radius, decision.Distance));
            // Without ownership the same hit goes to the tree's Damage as an ordinary hit, and the
            // outcome is NotOurs whatever follows.
            if (!Mine(view))
            {
                tree.Damage(hit);
                return BlastOutcome.NotOurs;
            }
            // Looks are rationed: a break that loses the ration gets no destroyed effect and
            // nothing spawned on damage.
            if (!WantEffect(position, seconds))
            {
                tree.m_destroyedEffect = NoEffects;
                tree.m_spawnOnDamage = null;
            }
            // Drops are zeroed when this break is not one of those that keep them; the count is
            // taken either way.
            if (!KeepDrops()) Silence(tree.m_dropWhenDestroyed);
            tree.Damage(hit);
            // A view still valid after the hit means the tree did not fall, so it is reported as
            // weakened.
            return view.IsValid() ? BlastOutcome.Weakened : BlastOutcome.Felled;
        }

        private BlastOutcome Weaken(ref BlastTarget target, ref BlastDecision decision)
        {
            ZNetView view = target.View;
            if (!Mine(view))
            {
                Vector3 position = view.transform.position;
                // Without ownership the pressure is sent as a hit to whichever component the
                // object has.
                HitData hit = ObjectHit(decision.Pressure, position, Outward(position, target.Uid));
                if (target.Info.Kind == BlastKind.Tree)
                {
                    TreeBase tree = view.GetComponent<TreeBase>();
                    if (tree != null) tree.Damage(hit);
                }
                else
                {
                    Destructible thing = view.GetComponent<Destructible>();
                    // A destructible wrapping a rock is not hit at all.
                    if (thing != null && Protection.RockInside(thing) == null) thing.Damage(hit);
                }
                return BlastOutcome.NotOurs;
            }
            // An owned object takes the loss straight into stored health with no hit: health 80
            // and pressure 30 store 50.
            view.GetZDO().Set(ZDOVars.s_health, decision.Health - decision.Pressure);
            return BlastOutcome.Weakened;
        }

        private BlastOutcome Break(ref BlastTarget target, ref BlastDecision decision, float seconds)
        {
            ZNetView view = target.View;
            Destructible thing = view.GetComponent<Destructible>();
            if (thing == null) return BlastOutcome.Untouched;
            // Rock-wrapping destructibles are reported standing before ownership is even tried, so
            // they are never claimed.
            if (Protection.RockInside(thing) != null) return BlastOutcome.LeftStanding;
            Vector3 position = view.transform.position;
            if (!Mine(view))
            {
                thing.Damage(ObjectHit(decision.Pressure, position, Outward(position, target.Uid)));
                return BlastOutcome.NotOurs;
            }
            if (!WantEffect(position, seconds))
            {
                thing.m_destroyedEffect = NoEffects;
                thing.m_autoCreateFragments = false;
            }
            if (!KeepDrops()) Silence(view.GetComponent<DropOnDestroyed>());
            // Destroy is given a zero-damage hit only for its point and outward direction.
            thing.Destroy(GibHit(position, target.Uid));
            return BlastOutcome.Broken;
        }

        private BlastOutcome Piece(ref BlastTarget target, ref BlastDecision decision, float seconds)
        {
            ZNetView view = target.View;
            WearNTear nat = view.GetComponent<WearNTear>();
            if (nat == null) return BlastOutcome.Untouched;
            Vector3 position = view.transform.position;
            if (!Mine(view))
            {
                // RemovePiece sends 1e6 damage in place of the decided figure, since Decide sets
                // no Dealt for that act.
                float dealt = decision.Act == BlastAct.RemovePiece ? 1e6f : decision.Dealt;
                nat.Damage(ObjectHit(dealt, position, Outward(position, target.Uid)));
                return BlastOutcome.NotOurs;
            }
            switch (decision.Act)
            {
                case BlastAct.RemovePiece:
                    // Removal in the vaporise band shows no effect, makes no fragments and drops
                    // nothing of its own; what it held goes to the yield when KeepDrops allows.
                    nat.m_destroyedEffect = NoEffects;
                    nat.m_autoCreateFragments = false;
                    Silence(view.GetComponent<DropOnDestroyed>());
                    if (KeepDrops()) m_yield.Add(view, target.Info);
                    nat.Remove(true);
                    return BlastOutcome.Vaporised;
                case BlastAct.BreakPiece:
                    if (!WantEffect(position, seconds))
                    {
                        nat.m_destroyedEffect = NoEffects;
                        nat.m_autoCreateFragments = false;
                    }
                    if (KeepDrops())
                    {
                        // One more than the stored health breaks the piece through the damage
                        // path, which leaves its drops; when drops are not kept they are zeroed
                        // and the piece is removed directly.
                        nat.ApplyDamage(decision.Health + 1f);
                    }
                    else
                    {
                        Silence(view.GetComponent<DropOnDestroyed>());
                        nat.Remove(true);
                    }
                    return BlastOutcome.Broken;
                default:
                    // Wear takes the dealt damage through the damage path without breaking the
                    // piece.
                    nat.ApplyDamage(decision.Dealt);
                    return BlastOutcome.Weakened;
            }
        }

        /// <summary>
        /// Damage is sent whether or not the creature is owned; the jump and the ownership hold
        /// only follow ownership.
        /// </summary>
        private BlastOutcome Hit(ref BlastTarget target, ref BlastDecision decision)
        {
            ZNetView view = target.View;
            Character creature = view.GetComponent<Character>();
            if (creature == null || creature.IsPlayer()) return BlastOutcome.Untouched;
            Vector3 outward = Outward(creature.transform.position, target.Uid);
            bool stubborn = creature.IsBoss() || target.Info.HasPiece;
            float speed = BlastRules.ThrowSpeed(m_radius, decision.Distance);
            bool owned = Mine(view);
            // Shares m_hit with ObjectHit, so every field is set again here.
            HitData hit = m_hit;
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_damage.m_damage = decision.Pressure;
            hit.m_dir = outward;
            hit.m_point = creature.GetCenterPoint();
            // Stubborn creatures get no push force and an ordinary stagger; others get a
            // mass-based push and a hundredfold stagger.
            hit.m_pushForce = stubborn ? 0f : BlastRules.PushForce(creature.GetMass(), speed);
            hit.m_staggerMultiplier = stubborn ? 1f : 100f;
            hit.m_backstabBonus = 1f;
            hit.m_hitType = HitData.HitType.Impact;
            hit.m_toolTier = 0;
            hit.m_itemWorldLevel = WorldLevel();
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = true;
            hit.m_ignorePVP = false;
            hit.m_attacker = ZDOID.None;
            hit.m_hitCollider = null;
            hit.m_statusEffectHash = 0;
            hit.m_skill = Skills.SkillType.None;
            creature.Damage(hit);
            if (owned)
            {
                // Only a creature still alive after the hit is flung, outward and upward by
                // JumpOut and JumpUp.
                if (!stubborn && creature.GetHealth() > 0f && !creature.IsDead())
                    creature.ForceJump(outward * (JumpOut * speed)
                        + Vector3.up * Mathf.Min(JumpUp * speed, JumpUpMost), false);
                OwnershipKeeper.Keep(view, CreatureKeepSeconds);
            }
            return BlastOutcome.Hit;
        }

        private BlastOutcome Push(ref BlastTarget target, ref BlastDecision decision)
        {
            ZNetView view = target.View;
            Character creature = view.GetComponent<Character>();
            if (creature == null || creature.IsPlayer()) return BlastOutcome.Untouched;
            if (!Mine(view)) return BlastOutcome.NotOurs;
            Vector3 outward = Outward(creature.transform.position, target.Uid);
            // Push needs ownership: it staggers the creature, then pushes it outward with a force
            // from its mass and the throw speed.
            creature.Stagger(outward);
            creature.ApplyPushback(outward, BlastRules.PushForce(
                creature.GetMass(), BlastRules.ThrowSpeed(m_radius, decision.Distance)));
            OwnershipKeeper.Keep(view, CreatureKeepSeconds);
            return BlastOutcome.Pushed;
        }

        /// <summary>Takes ownership when there is one to take.</summary>
        private bool Mine(ZNetView view)
        {
            // Already owned: no claim. Owned by someone else: taken only when Orphaned. Otherwise
            // the claim is made and counted in Claimed even if it does not take, which the final
            // IsOwner reports.
            if (view.IsOwner()) return true;
            if (view.HasOwner() && !Orphaned(view)) return false;
            view.ClaimOwnership();
            Claimed++;
            return view.IsOwner();
        }

        private static bool Orphaned(ZNetView view)
        {
            ZNet net = ZNet.instance;
            // Only a server judges orphans, as objects whose owner has no connected peer; on a
            // client an owned object is never claimed.
            return net != null && net.IsServer()
                && net.GetPeer(view.GetZDO().GetOwner()) == null;
        }

        private static void Vaporise(ZNetView view)
        {
            // Destroys the object through ZNetScene rather than Unity alone.
            ZNetScene.instance.Destroy(view.gameObject);
        }

        private HitData ObjectHit(float damage, Vector3 point, Vector3 direction)
        {
            // Every field is reset, because the shared hit may still hold a creature hit's push
            // force and attacker.
            HitData hit = m_hit;
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_damage.m_damage = damage;
            hit.m_toolTier = 32767;
            hit.m_itemWorldLevel = 255;
            hit.m_hitType = HitData.HitType.CinderFire;
            hit.m_point = point;
            hit.m_dir = direction;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 1f;
            hit.m_backstabBonus = 1f;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = true;
            hit.m_ignorePVP = false;
            hit.m_attacker = ZDOID.None;
            hit.m_hitCollider = null;
            hit.m_statusEffectHash = 0;
            hit.m_skill = Skills.SkillType.None;
            return hit;
        }

        private HitData GibHit(Vector3 position, ZDOID uid)
        {
            // A zero-damage hit that only carries the point and the outward direction.
            return ObjectHit(0f, position, Outward(position, uid));
        }

        private Vector3 Outward(Vector3 position, ZDOID uid)
        {
            float dx = position.x - m_center.x;
            float dz = position.z - m_center.z;
            float distance = Mathf.Sqrt(dx * dx + dz * dz);
            // Objects more than 0.05 from the centre point straight away from it in the ground
            // plane; nearer ones take an angle from their id, so ID 725 points at 725 mod 360 = 5
            // degrees, the same way each time.
            if (distance > 0.05f) return new Vector3(dx / distance, 0f, dz / distance);
            float a = (uid.ID % 360u) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
        }

        private Vector3 ThrowVelocity(Vector3 position, ZDOID uid, float distance)
        {
            float speed = BlastRules.ThrowSpeed(m_radius, distance);
            // Speed s goes outward plus 0.35 s upward: s = 20 gives 20 outward and 7 up.
            return Outward(position, uid) * speed + Vector3.up * (UpShare * speed);
        }

        private static void Kick(Rigidbody[] bodies, Vector3 velocity)
        {
            // A null array is ignored, and kinematic or missing bodies in it are skipped.
            if (bodies == null) return;
            foreach (Rigidbody body in bodies)
                if (Movable(body)) body.AddForce(velocity, ForceMode.VelocityChange);
        }

        private static bool Movable(Rigidbody body)
        {
            return body != null && !body.isKinematic;
        }

        private void Locate(Vector3 position, ref BlastDecision decision)
        {
            // Anything higher than 3000 gets no band, so no throw or push reaches it.
            if (position.y > 3000f)
            {
                decision.Band = BlastBand.None;
                return;
            }
            // Distance is measured flat from the centre, then banded afresh for this position.
            decision.Distance = Protection.Flat(position, m_center);
            decision.Band = BlastRules.BandAt(m_radius, decision.Distance, m_settings.Clear);
        }

        /// <summary>
        /// Whether a break gets its own looks or the quiet one, rationed by
        /// <see cref="BlastSettings.EffectsPerSecond"/> so a forest of trunks does not spend the whole
        /// machine drawing fragments. When the camera is known, breaks on its side of the centre are
        /// the ones favoured.
        /// </summary>
        private bool WantEffect(Vector3 position, float seconds)
        {
            bool look = true;
            if (m_haveCamera)
            {
                // Dot product of the object's and the camera's flat offsets from the centre: with
                // camera at (10, 0), an object at (5, 3) gives 50, favoured, and one at (-4, 2)
                // gives -40, not favoured.
                float along = (position.x - m_center.x) * (m_camera.x - m_center.x)
                    + (position.z - m_center.z) * (m_camera.z - m_center.z);
                look = along >= 0f;
            }
            // Only a kept effect is counted, so the ration tracks effects actually shown.
            if (!BlastRules.KeepsEffect(EffectsKept, seconds, m_settings.EffectsPerSecond, look)) return false;
            EffectsKept++;
            return true;
        }

        /// <summary>Sets down what the blast gathered from the objects it removed.</summary>
        public string Leave()
        {
            // Hands the gathered yield to be set down around the centre and returns its report
            // text.
            return m_yield.Leave(m_center, m_radius, m_settings.Clear, m_settings.Drops);
        }

        /// <summary>Whether this breaking delivers what was inside, and counts it when it does.</summary>
        private bool KeepDrops()
        {
            // m_broken advances on every call, so each break's place in the ration is fixed by the
            // order of calls.
            bool keep = BlastRules.KeepsDrops(m_settings.Drops, m_broken++);
            if (keep) DropsKept++;
            return keep;
        }

        private static void Silence(DropTable table)
        {
            if (table == null) return;
            // Zeroes the count range and the chance so the table yields nothing.
            table.m_dropMin = 0;
            table.m_dropMax = 0;
            table.m_dropChance = 0f;
        }

        private static void Silence(DropOnDestroyed drop)
        {
            // A missing DropOnDestroyed leaves nothing to silence.
            if (drop != null) Silence(drop.m_dropWhenDestroyed);
        }

        private static EffectList RockEffect(ZNetView view, PrefabInfo info)
        {
            // Picks the destroyed effect from the component that matches the rock's shape; a shape
            // whose component is missing shows nothing.
            switch (info.Rock)
            {
                case RockShape.Fractured:
                    MineRock5 five = view.GetComponent<MineRock5>();
                    return five != null ? five.m_destroyedEffect : null;
                case RockShape.Old:
                    MineRock old = view.GetComponent<MineRock>();
                    return old != null ? old.m_destroyedEffect : null;
                default:
                    MineRock5 inside = Protection.RockInside(view.GetComponent<Destructible>());
                    return inside != null ? inside.m_destroyedEffect : null;
            }
        }

        /// <summary>A base health raised by the world level, as the game raises the health of what is mined.</summary>
        internal static float WorldHealth(float health)
        {
            Game game = Game.instance;
            if (game == null || Game.m_worldLevel <= 0) return health;
            // Adds one share of health per world level: health 100, level 2 and a multiplier of
            // 0.5 give 100 + 2 × 100 × 0.5 = 200.
            return health + Game.m_worldLevel * health * game.m_worldLevelMineHPMultiplier;
        }

        private static byte WorldLevel()
        {
            int level = Game.m_worldLevel;
            // Clamped into 0 to 255 so the cast to byte cannot wrap.
            return (byte)(level < 0 ? 0 : (level > 255 ? 255 : level));
        }

        private void LoggedCreateFailure(Exception e)
        {
            // Later failures in the same blast are passed over without a warning.
            if (m_effectFailureLogged) return;
            m_effectFailureLogged = true;
            WeaponsOfMassDestructionPlugin.Log.LogWarning(
                "[Blast] the break effect of something that was removed whole could not be shown (said once): "
                + e.GetType().Name + ": " + e.Message);
        }
    }
}
