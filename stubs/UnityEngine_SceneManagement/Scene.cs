// Stand-in for UnityEngine.SceneManagement.Scene: the scene an object lives in; prefab assets have none.
namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal bool m_valid;

        public bool IsValid() => m_valid;
    }
}
