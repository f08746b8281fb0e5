// Stand-in for Valheim's MonsterAI: a monster's brain; only its wake-up effect list is kept.

public partial class MonsterAI : BaseAI
{
    public EffectList m_wakeupEffects = new EffectList();
}
