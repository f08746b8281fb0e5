// Stand-in for Valheim's EffectList: prefabs (particles, sounds) spawned together at a point.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class EffectList
{
    public EffectList() { }
    public EffectList.EffectData[] m_effectPrefabs = new EffectList.EffectData[0];

    /// <summary>Instantiates every enabled prefab (of the variant, when one is asked) and returns the copies.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return made.ToArray();
        }
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null
                || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            GameObject copy = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (copy == null)
            {
                continue;
            }
            // Every copy takes a given parent here; in the game only effect entries marked to
            // attach are parented.
            if (baseParent != null)
            {
                copy.transform.SetParent(baseParent, true);
            }
            if (scale != 1f)
            {
                copy.transform.localScale = copy.transform.localScale * scale;
            }
            made.Add(copy);
        }
        return made.ToArray();
    }

    public partial class EffectData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public int m_variant = -1;
    }
}
