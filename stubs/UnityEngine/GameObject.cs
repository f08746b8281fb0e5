// Stand-in for UnityEngine.GameObject: a named object holding a Transform and components, active or not.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private readonly Transform m_transform;

        public GameObject(string name)
        {
            m_name = name ?? "";
            m_transform = new Transform();
            Attach(m_transform);
        }

        /// <summary>
        /// Marks a host-built prefab (set on its root) as an asset outside any scene, as Unity's
        /// prefab assets are: its scene is invalid, its scripts get no messages and the
        /// FindObjectsByType search leaves it out. Its clones are ordinary scene objects.
        /// </summary>
        public bool isPrefabAsset { get; set; }

        public Transform transform => m_transform;

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t is not null; t = t.m_parent)
                {
                    if (!t.m_gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public Scene scene => new Scene { m_valid = !m_transform.root.m_gameObject.isPrefabAsset };

        /// <summary>Active in a scene and not destroyed: the objects whose scripts run.</summary>
        internal bool InWorld => !m_destroyed && activeInHierarchy && !m_transform.root.m_gameObject.isPrefabAsset;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>().size = Vector3.one;
            }
            else
            {
                CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
                capsule.radius = 0.5f;
                capsule.height = 2f;
                capsule.direction = 1;
            }
            return go;
        }

        /// <summary>Switches the object on or off; scripts that become active for the first time get Awake.</summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (value) AwakeTree();
        }

        public T AddComponent<T>() => (T)(object)AddComponent(typeof(T));

        /// <summary>Makes a component with its parameterless constructor, attaches it, and calls Awake if the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_transform;
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is MonoBehaviour mb && InWorld) EngineLoop.Awake(mb);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T found) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return includeInactive || activeInHierarchy ? FirstInTree<T>(includeInactive) : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) AllInTree(found, includeInactive);
            return found.ToArray();
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour mb) EngineLoop.Register(mb);
        }

        /// <summary>Calls Awake on every script in the tree that is now active and has not had it yet, parents first.</summary>
        internal void AwakeTree()
        {
            if (!InWorld) return;
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_awoken && !mb.m_destroyed && InWorld) EngineLoop.Awake(mb);
            }
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.AwakeTree();
        }

        /// <summary>This object and all below it, parents first.</summary>
        internal void Collect(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in m_transform.m_children) child.m_gameObject.Collect(into);
        }

        private T FirstInTree<T>(bool includeInactive)
        {
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in m_transform.m_children)
            {
                if (!includeInactive && !child.m_gameObject.m_activeSelf) continue;
                found = child.m_gameObject.FirstInTree<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        private void AllInTree<T>(List<T> into, bool includeInactive)
        {
            foreach (Component c in m_components)
            {
                if (c is T found) into.Add(found);
            }
            foreach (Transform child in m_transform.m_children)
            {
                if (includeInactive || child.m_gameObject.m_activeSelf) child.m_gameObject.AllInTree(into, includeInactive);
            }
        }
    }
}
