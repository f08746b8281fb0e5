using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction;

/// <summary>
/// Holds the ownership of everything the blast's physics is to move for a while, so this machine
/// keeps simulating them while they fly. An object that ends up without an owner is taken back;
/// one that another player owns is let go. The list is local to this machine.
/// </summary>
[DefaultExecutionOrder(-5000)]
internal sealed class OwnershipKeeper : MonoBehaviour
{
    /// <summary>
    /// View is checked against Uid every frame, so an object reused under another id is not held by
    /// mistake.
    /// </summary>
    private struct Entry
    {
        public ZNetView View;
        public ZDOID Uid;
        public float Until;
    }

    /// <summary>At most this many held at once.</summary>
    private const int Most = 4000;

    /// <summary>The one running listener. Null once every holder has let go.</summary>
    private static OwnershipKeeper s_live;

    /// <summary>Counts for the closing log line.</summary>
    private int m_held;
    private int m_turnedAway;
    private int m_takenBack;
    private int m_tookByOthers;
    private float m_longest;
    private bool m_over;

    /// <summary>Everything the listener holds, in the order it came in.</summary>
    private readonly List<Entry> m_entries = new List<Entry>(256);

    /// <summary>The same objects by id, so asking about one is not a scan.</summary>
    private readonly HashSet<ZDOID> m_ids = new HashSet<ZDOID>();

    /// <summary>
    /// No live keeper means nothing is held, so this reads 0 rather than failing.
    /// </summary>
    internal static int Holding => s_live == null ? 0 : s_live.m_entries.Count;

    /// <summary>
    /// Keeps hold of one object, for seconds, on this machine. Only valid, persistent objects
    /// are held.
    /// </summary>
    internal static void Keep(ZNetView view, float seconds)
    {
        try
        {
            // A zero, negative or NaN duration is refused, since the negated comparison is false
            // for NaN.
            if (view == null || !view.IsValid() || !(seconds > 0f)) { return; }
            ZDO zdo = view.GetZDO();
            // Non-persistent objects are never held.
            if (!zdo.Persistent) { return; }

            // The first call creates the keeper; later calls add to it until it ends.
            if (s_live == null)
            {
                GameObject go = new GameObject("WMD_OwnershipKeeper");
                s_live = go.AddComponent<OwnershipKeeper>();
            }
            s_live.Add(view, zdo.m_uid, seconds);
        }
        catch (System.Exception e)
        {
            WeaponsOfMassDestructionPlugin.Log.LogWarning("[Blast] an object could not be put on the ownership keeper's list: " +
                e.GetType().Name + ": " + e.Message);
        }
    }

    private void Add(ZNetView view, ZDOID uid, float seconds)
    {
        // Once the list is full, new objects are counted as turned away, not held.
        if (m_entries.Count >= Most) { m_turnedAway++; return; }
        // A duplicate id keeps its first deadline; a later call never extends it.
        if (!m_ids.Add(uid)) { return; }
        m_entries.Add(new Entry { View = view, Uid = uid, Until = Time.time + seconds });
        m_held++;
        if (seconds > m_longest) { m_longest = seconds; }
    }

    /// <summary>
    /// Only Update may end the keeper, so LateUpdate still gets a chance to take ownership back in
    /// the same frame.
    /// </summary>
    private void Update() { Hold(mayEnd: true); }

    /// <summary>Takes back what the game let go of since this frame's Update.</summary>
    private void LateUpdate() { Hold(mayEnd: false); }

    private void Hold(bool mayEnd)
    {
        if (m_over) { return; }

        try
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) { End("the world closed"); return; }

            long me = ZDOMan.GetSessionID();
            float now = Time.time;

            // Last to first, so a removal does not disturb the entries not yet visited.
            for (int i = m_entries.Count - 1; i >= 0; i--)
            {
                Entry entry = m_entries[i];

                // The object went away, or its time ran out.
                ZDO zdo = entry.View?.GetZDO();
                // Expiry is checked before ownership, so an expired object is dropped even while
                // this machine owns it.
                if (zdo == null || zdo.m_uid != entry.Uid || now >= entry.Until) { Drop(i); continue; }

                if (zdo.IsOwner()) { continue; }

                // Someone else's now: let it go rather than fight that owner.
                if (zdo.HasOwner()) { m_tookByOthers++; Drop(i); continue; }

                // Unowned: take it.
                zdo.SetOwner(me);
                m_takenBack++;
            }

            if (mayEnd && m_entries.Count == 0) { End(null); }
        }
        catch (System.Exception e)
        {
            WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the ownership keeper failed and let everything go: " + e);
            End("an error");
        }
    }

    private void Drop(int index)
    {
        m_ids.Remove(m_entries[index].Uid);
        int last = m_entries.Count - 1;
        // Swap-remove: the last entry fills the hole, and since the loop runs backward that entry
        // has already been visited this pass.
        m_entries[index] = m_entries[last];
        m_entries.RemoveAt(last);
    }

    private void End(string why)
    {
        // End can be reached from Hold or an error more than once; only the first call logs and
        // destroys.
        if (m_over) { return; }
        m_over = true;
        m_entries.Clear();
        m_ids.Clear();
        // The static is cleared only when it still points at this keeper, so a newer keeper is
        // left alone.
        if (s_live == this) { s_live = null; }

        WeaponsOfMassDestructionPlugin.Log.LogInfo(System.FormattableString.Invariant(
            $"[Blast] keeper: held {m_held} things the blast set in motion for up to {m_longest:0} s, took ownership back {m_takenBack} times, {m_tookByOthers} went to another player, {m_turnedAway} not held (list full){(why != null ? "; ended early: " + why : "")}."));

        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        m_over = true;
        if (s_live == this) { s_live = null; }
    }
}
