// Stand-in for UnityEngine.Resources: a search over every live object, prefab assets and inactive ones included.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>()
        {
            var found = new List<T>();
            foreach (Object o in Object.s_live)
            {
                if (!o.m_destroyed && o is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }
}
