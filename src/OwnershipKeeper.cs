using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
  // The blast leaves many things in motion, and an object owned by somebody else does not send the
  // moves made here. The keeper takes ownership of the listed objects back while they are held, every
  // frame and once more late in the frame; an object another player has taken is let go.
  [DefaultExecutionOrder(-5000)]
  internal sealed class OwnershipKeeper : MonoBehaviour
  {
    private const int Most = 4000;

    /// <summary>
    /// There is one keeper at a time. Keep makes it when the first object is added, and it is gone
    /// again once its list runs empty.
    /// </summary>
    private static OwnershipKeeper s_live;

    private readonly List<Entry> m_entries = new List<Entry>(256);
    private readonly HashSet<ZDOID> m_ids = new HashSet<ZDOID>();
    private int m_held;
    private int m_turnedAway;
    private int m_takenBack;
    private int m_tookByOthers;
    private float m_longest;
    private bool m_over;

    internal static int Holding { get { return s_live != null ? s_live.m_entries.Count : 0; } }

    // called when a blast has saved its objects; the keeping lasts the hold given
    internal static void Keep(ZNetView view, float seconds)
    {
      try
      {
        // Written as a negated comparison, so a NaN hold is refused as well as zero or a negative
        // one.
        if (view == null || !view.IsValid() || !(seconds > 0f)) return;
        ZDO key = view.GetZDO();
        // Only persistent objects are held.
        if (!key.Persistent) return;
        if (s_live == null)
        {
          var host = new GameObject("WMD_OwnershipKeeper");
          s_live = host.AddComponent<OwnershipKeeper>();
        }
        s_live.Add(view, key.m_uid, seconds);
      }
      catch (Exception e)
      {
        WeaponsOfMassDestructionPlugin.Log.LogWarning("[Blast] an object could not be put on the ownership keeper's list: "
          + e.GetType().Name + ": " + e.Message);
      }
    }

    private void Add(ZNetView view, ZDOID uid, float seconds)
    {
      if (m_entries.Count >= Most)
      {
        // full: the objects found later are not held
        m_turnedAway++;
        return;
      }
      if (!m_ids.Add(uid)) return; // the same object in two lists: one hold is enough
      m_entries.Add(new Entry { View = view, Uid = uid, Until = Time.time + seconds });
      m_held++;
      if (seconds > m_longest) m_longest = seconds;
    }

    private void Update()
    {
      Hold(true);
    }

    // once more after the frame's other scripts have run
    private void LateUpdate()
    {
      Hold(false);
    }

    private void Hold(bool mayEnd)
    {
      if (m_over) return;
      try
      {
        if (ZDOMan.instance == null || ZNetScene.instance == null) { End("the world closed"); return; }
        long own = ZDOMan.GetSessionID();
        float now = Time.time;
        // Backwards, because Drop moves the last entry into the freed slot, and that entry has
        // already been seen this frame.
        for (int i = m_entries.Count - 1; i >= 0; i--)
        {
          Entry entry = m_entries[i];
          ZDO key = entry.View != null ? entry.View.GetZDO() : null;
          // An entry is dropped when its view is gone, when the view now carries a different
          // object, or when its hold has run out.
          if (key == null || key.m_uid != entry.Uid || now >= entry.Until) { Drop(i); continue; }
          if (key.IsOwner()) continue;
          if (key.HasOwner())
          {
            // somebody else has taken the object: let go
            m_tookByOthers++;
            Drop(i);
          }
          else
          {
            // An object with no owner at all is claimed for this session.
            key.SetOwner(own);
            m_takenBack++;
          }
        }
        // Only the Update pass may close the keeper; the late pass never ends it.
        if (mayEnd && m_entries.Count == 0) End(null);
      }
      catch (Exception e)
      {
        WeaponsOfMassDestructionPlugin.Log.LogError("[Blast] the ownership keeper failed and let everything go: " + e);
        End("an error");
      }
    }

    /// <summary>
    /// Swap with the last entry and remove it: constant time, but the list order is not kept.
    /// </summary>
    private void Drop(int index)
    {
      m_ids.Remove(m_entries[index].Uid);
      int last = m_entries.Count - 1;
      m_entries[index] = m_entries[last];
      m_entries.RemoveAt(last);
    }

    private void End(string why)
    {
      // The report is logged once, even when End is reached again.
      if (m_over) return;
      m_over = true;
      m_entries.Clear();
      m_ids.Clear();
      if (s_live == this) s_live = null;
      WeaponsOfMassDestructionPlugin.Log.LogInfo(FormattableString.Invariant(
        $"[Blast] keeper: held {m_held} things the blast set in motion for up to {m_longest:0} s, took ownership back {m_takenBack} times, {m_tookByOthers} went to another player, {m_turnedAway} not held (list full){(why != null ? "; ended early: " + why : "")}."));
      Destroy(gameObject);
    }

    private void OnDestroy()
    {
      // When the keeper is destroyed some other way, the static slot is cleared so the next Keep
      // makes a fresh one.
      m_over = true;
      if (s_live == this) s_live = null;
    }

    private struct Entry
    {
      public ZNetView View;
      public ZDOID Uid;
      public float Until;
    }
  }
}
