// Stand-in for Valheim's Skills: only the skill names a hit carries.
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None
    }
}
