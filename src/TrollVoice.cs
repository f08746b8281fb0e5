using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// A troll figure's cries: the Troll's own alert sound for a roar, and his idle sound pitched
    /// up for a scream, played at the head and following it.
    /// </summary>
    internal static class TrollVoice
    {
        public enum Cry
        {
            Roar,
            Scream,
        }

        private const float ScreamPitch = 1.5f;
        private const float HeardVolume = 1.5f;
        private const float Life = 4f;

        /// <summary>
        /// Plays the cry at the head. A cry that is heard (the one a troll camera follows) is
        /// played louder.
        /// </summary>
        public static void Play(Cry cry, Transform head, bool heard)
        {
            if (head == null || ZNetScene.instance == null)
            {
                return;
            }
            GameObject troll = ZNetScene.instance.GetPrefab("Troll");
            BaseAI ai = troll != null ? troll.GetComponent<BaseAI>() : null;
            EffectList sound = ai == null ? null : cry == Cry.Roar ? ai.m_alertedEffects : ai.m_idleSound;
            if (sound == null || sound.m_effectPrefabs == null)
            {
                return;
            }
            foreach (EffectList.EffectData effect in sound.m_effectPrefabs)
            {
                if (effect == null || !effect.m_enabled || effect.m_prefab == null)
                {
                    continue;
                }
                GameObject clone = FxLocal.SpawnLocal(effect.m_prefab, head.position, Quaternion.identity, head);
                if (clone == null)
                {
                    continue;
                }
                foreach (ZSFX sfx in clone.GetComponentsInChildren<ZSFX>(true))
                {
                    if (cry == Cry.Scream)
                    {
                        sfx.SetPitchModifier(ScreamPitch);
                    }
                    if (heard)
                    {
                        sfx.SetVolumeModifier(HeardVolume);
                    }
                }
                Object.Destroy(clone, Life);
            }
        }
    }
}
