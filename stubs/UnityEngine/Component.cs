// Stand-in for UnityEngine.Component: a part attached to a GameObject, reaching its siblings, children and parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.transform;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>The first T on this object or a parent, counting active objects only.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.m_parent)
            {
                if (!t.m_gameObject.activeInHierarchy) continue;
                T found = t.m_gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }
}
