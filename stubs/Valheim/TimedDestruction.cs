// Stand-in for Valheim's TimedDestruction: removes its object m_timeout seconds after it wakes.
using UnityEngine;
using Object = UnityEngine.Object;

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    private void Awake()
    {
        if (m_triggerOnAwake)
        {
            Trigger();
        }
    }

    public void Trigger()
    {
        Invoke("DestroyNow", m_timeout);
    }

    private void DestroyNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            if (view.IsOwner())
            {
                ObjectHealth.Remove(gameObject);
            }
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}
