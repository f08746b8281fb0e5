// Stand-in for UnityEngine.MonoBehaviour: the base of scripts, whose messages and Invoke calls the EngineLoop runs.
namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        public bool useGUILayout { get; set; } = true;

        /// <summary>Calls the named method of this script after time game seconds.</summary>
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, 0f, false);

        /// <summary>Calls the named method after time game seconds, then every repeatRate seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate, true);

        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);

        /// <summary>No coroutines are run here, so there is nothing to stop.</summary>
        public void StopAllCoroutines()
        {
        }
    }
}
