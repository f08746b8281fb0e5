// Stand-in for UnityEngine.Joint: a physics joint (no joints are simulated here).
namespace UnityEngine
{
    public partial class Joint : Component
    {
    }
}
