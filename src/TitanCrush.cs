using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// What a Titan landing crushes around the spot.
    ///
    /// It takes the trees, rocks, and loose pieces of the world near the spot,
    /// and it leaves what the player made, warded ground and anything holding
    /// items alone. The policy is one place so it stays honest about what counts
    /// as the world's.
    /// </summary>
    internal static class TitanCrush
    {
        /// <summary>A handful of effect bursts where far more fell: tens at once is more than the game can afford to show.</summary>
        private const int MostEffects = 16;
        internal enum Verdict
        {
            /// <summary>Not a solid thing in the world: a creature, an item, a piece of ragdoll.</summary>
            Ignore,
            /// <summary>The world's own (trees, rocks, small loose pieces): cleared.</summary>
            Crush,
            /// <summary>Made by a player, protected, or not reachable: never touched.</summary>
            Refuse
        }

        /// <summary>
        /// What this collider means for a wide landing, by its prefab's own nature.
        /// The view is looked up here so a caller never needs one for a verdict, and
        /// the name comes back for the log's tally either way.
        /// </summary>
        internal static Verdict Judge(Collider collider, out ZNetView view, out string name)
        {
            // The outputs are set first, so every return leaves them defined.
            view = null;
            name = "something";
            if (collider == null)
                return Verdict.Ignore;

            view = collider.GetComponentInParent<ZNetView>();
            GameObject go = view != null
                ? view.gameObject
                : collider.transform.root.gameObject;
            name = Protection.PrefabName(go.name);

            // Not a live view: there is no way to destroy it from here.
            if (view == null || !view.IsValid())
            {
                // A view that is not live is never handed back, even with the Refuse.
                view = null;
                return Verdict.Refuse;
            }

            PrefabInfo info = Protection.Classify(go);

            // Player-built pieces are refused before the kind is looked at, so Piece below only
            // ever means a piece not placed by a player.
            Piece piece = go.GetComponent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer())
                return Verdict.Refuse;

            // Valuables and containers are never crushed.
            if (info.Keepsake != null || info.HoldsItems)
                return Verdict.Refuse;

            // Any kind not listed is refused, so a new kind stays untouched until it is added
            // here.
            switch (info.Kind)
            {
                case BlastKind.Creature:
                case BlastKind.Item:
                case BlastKind.Ragdoll:
                    return Verdict.Ignore;
                case BlastKind.Tree:
                case BlastKind.Log:
                case BlastKind.Small:
                case BlastKind.Rock:
                case BlastKind.Pickable:
                case BlastKind.Piece:
                case BlastKind.Scenery:
                    // Warded ground is left alone
                    if (!PrivateArea.CheckAccess(go.transform.position, 0f, false, false))
                        return Verdict.Refuse;
                    return Verdict.Crush;
                default:
                    return Verdict.Refuse;
            }
        }

        /// <summary>
        /// Takes down what the caller has already judged, each once: ownership is
        /// claimed first, then the object is destroyed through the scene. Returns
        /// how many went, and a tally of the most common kinds in
        /// <paramref name="what"/>.
        /// </summary>
        internal static int Crush(IEnumerable<ZNetView> views, out string what)
        {
            what = "nothing";
            // Without a scene nothing can be destroyed, so nothing is counted.
            if (views == null || ZNetScene.instance == null)
                return 0;

            int cleared = 0;
            int effects = 0;
            HashSet<ZNetView> seen = new HashSet<ZNetView>();
            Dictionary<string, int> tally = new Dictionary<string, int>();

            foreach (ZNetView view in views)
            {
                if (view == null)
                    continue;
                // Two colliders on one prefab overlap the same sphere: once is enough.
                if (!seen.Add(view))
                    continue;
                // Already gone or no longer live.
                if (!view.IsValid())
                    continue;

                GameObject go = view.gameObject;
                try
                {
                    string name = Protection.PrefabName(go.name);

                    // Before the destroy. A burst per tree is too many effects, so
                    // it is capped: the first few sell the moment.
                    EffectList destructionFx = effects < MostEffects
                        ? BreakEffect(go)
                        : null;
                    // The count only rises when an effect was made, so objects without one do not
                    // use up the cap of 16.
                    if (destructionFx != null)
                    {
                        destructionFx.Create(go.transform.position, go.transform.rotation);
                        effects++;
                    }

                    // Ownership is claimed before the scene destroy, in that order.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                    // Counted only once the destroy has returned. A throw above leaves both the
                    // count and the tally unchanged.
                    cleared++;
                    int count;
                    tally[name] = tally.TryGetValue(name, out count) ? count + 1 : 1;
                }
                catch (System.Exception)
                {
                    // One thing that refuses to go must not cost the rest of the clearing
                }
            }

            if (tally.Count > 0)
                what = string.Join(", ", tally
                    .OrderByDescending(p => p.Value)
                    .ThenBy(p => p.Key, System.StringComparer.Ordinal)
                    .Take(6)
                    .Select(p => p.Value + " " + p.Key)
                    .ToArray()) + (tally.Count > 6 ? " and " + (tally.Count - 6) + " more kind(s)" : "");

            return cleared;
        }

        /// <summary>
        /// The effect a thing makes when it is destroyed, taken from its own
        /// component: trees, logs, rocks, destructibles and building pieces. Null
        /// where it has none of these.
        /// </summary>
        private static EffectList BreakEffect(GameObject go)
        {
            // Checked in this order, and the first component found supplies the effect.
            TreeBase tree = go.GetComponent<TreeBase>();
            if (tree != null)
                return tree.m_destroyedEffect;

            TreeLog log = go.GetComponent<TreeLog>();
            if (log != null)
                return log.m_destroyedEffect;

            MineRock5 rock5 = go.GetComponent<MineRock5>();
            if (rock5 != null)
                return rock5.m_destroyedEffect;

            MineRock rock = go.GetComponent<MineRock>();
            if (rock != null)
                return rock.m_destroyedEffect;

            Destructible destructible = go.GetComponent<Destructible>();
            if (destructible != null)
                return destructible.m_destroyedEffect;

            WearNTear wearNTear = go.GetComponent<WearNTear>();
            if (wearNTear != null)
                return wearNTear.m_destroyedEffect;

            return null;
        }
    }
}
