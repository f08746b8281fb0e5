// Stand-in for UnityEngine.Object: the base of every engine object, with a live registry, Unity's null after Destroy, and Instantiate that clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        /// <summary>Every object made, in the order made; destroyed ones are swept out now and then.</summary>
        internal static readonly List<Object> s_live = new List<Object>();
        private static int s_dead;
        private static int s_nextId;
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_deepStructs = new Dictionary<Type, bool>();

        private int m_instanceId;
        internal string m_name = "";
        internal bool m_destroyed;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            m_instanceId = ++s_nextId;
            s_live.Add(this);
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>The object's name; a component shares the name of its GameObject.</summary>
        public string name
        {
            get => this is Component c && c.m_gameObject is not null ? c.m_gameObject.m_name : m_name;
            set
            {
                if (this is Component c && c.m_gameObject is not null) c.m_gameObject.m_name = value;
                else m_name = value;
            }
        }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;

        public override int GetHashCode() => m_instanceId;

        /// <summary>Unity's comparison: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.m_destroyed;
            if (b is null) return a.m_destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object exists) => exists is not null && !exists.m_destroyed;

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object at the end of the frame in which t game seconds have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj) EngineLoop.Doom(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive when a new scene
        /// is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Live objects of type T in the world: on active GameObjects, prefab assets left out.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode)
        {
            // sortMode is ignored here, and results always come in creation order, unlike Unity,
            // which sorts by instance ID when asked.
            var found = new List<T>();
            foreach (Object o in s_live)
            {
                if (o.m_destroyed || o is not T t) continue;
                GameObject g = o as GameObject ?? (o as Component)?.m_gameObject;
                if (g is null || g.InWorld) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) => (T)(object)Clone((Object)(object)original, null, false, false, default, default);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) =>
            (T)(object)Clone((Object)(object)original, parent, instantiateInWorldSpace, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) =>
            (T)(object)Clone((Object)(object)original, null, true, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) =>
            (T)(object)Clone((Object)(object)original, parent, true, true, position, rotation);

        /// <summary>
        /// Destroys an object at once: OnDestroy on its awoken scripts (a GameObject's whole tree
        /// first), then every part is marked destroyed and the tree leaves its parent.
        /// </summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                var tree = new List<GameObject>();
                go.Collect(tree);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) EngineLoop.Send(mb, "OnDestroy");
                    }
                }
                go.transform.Attach(null);
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.m_components) c.MarkDestroyed();
                    g.MarkDestroyed();
                }
            }
            else if (obj is Component component)
            {
                // A Transform is silently kept in this stub, unlike Unity, which logs an error
                // when asked to destroy a Transform.
                if (component is Transform) return;
                if (component is MonoBehaviour mb && mb.m_awoken) EngineLoop.Send(mb, "OnDestroy");
                component.m_gameObject?.m_components.Remove(component);
                component.MarkDestroyed();
            }
            else
            {
                obj.MarkDestroyed();
            }
        }

        private void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            if (this is MonoBehaviour mb) EngineLoop.Forget(mb);
            if (++s_dead > 1024 && s_dead > s_live.Count / 2)
            {
                s_live.RemoveAll(o => o.m_destroyed);
                s_dead = 0;
            }
        }

        /// <summary>
        /// Clones an object. A GameObject (or a component's GameObject) is copied with its whole
        /// tree, each component field by field, references inside the tree pointing to the copies;
        /// then the copy is placed and its active scripts get Awake.
        /// </summary>
        private static Object Clone(Object original, Transform parent, bool worldSpace, bool posed, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original as GameObject ?? (original as Component)?.m_gameObject;
            if (source is null)
            {
                Object copy = Make(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.m_name = original.m_name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                return copy;
            }
            var components = new List<Component>();
            GameObject root = Shell(source, map, components);
            root.m_name = source.m_name + "(Clone)";
            foreach (Component c in components) CopyFields(c, map[c], map);
            Transform to = root.transform, from = source.transform;
            to.Attach(parent);
            if (posed)
            {
                to.SetPositionAndRotation(position, rotation);
            }
            else if (parent is null || worldSpace)
            {
                to.SetPositionAndRotation(from.position, from.rotation);
            }
            root.AwakeTree();
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<object, object> map, List<Component> components)
        {
            var copy = new GameObject(source.m_name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.m_activeSelf = source.m_activeSelf;
            Transform from = source.transform, to = copy.transform;
            map[source] = copy;
            map[from] = to;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                var made = (Component)Make(c.GetType());
                copy.Attach(made);
                map[c] = made;
                components.Add(c);
            }
            foreach (Transform child in from.m_children) Shell(child.gameObject, map, components).transform.Attach(to);
            return copy;
        }

        private static Object Make(Type type)
        {
            try
            {
                return (Object)Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                var made = (Object)RuntimeHelpers.GetUninitializedObject(type);
                made.Register();
                return made;
            }
        }

        /// <summary>
        /// The fields that a clone copies: every instance field of the type and its bases, except
        /// the engine's own bookkeeping and fields marked [NonSerialized].
        /// </summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // This copies private fields without [SerializeField], and Dictionary or other
                    // types Unity cannot serialize, unlike Unity's Instantiate, which copies only
                    // serialized fields and leaves the others at their initial values.
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false)) list.Add(f);
                }
            }
            return s_fields[type] = list.ToArray();
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static bool IsSystem(Type type) => type.Namespace == "System" || (type.Namespace?.StartsWith("System.", StringComparison.Ordinal) ?? false);

        /// <summary>Whether a struct holds references that a clone must copy or point to the copies.</summary>
        private static bool IsDeepStruct(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || IsSystem(type)) return false;
            if (s_deepStructs.TryGetValue(type, out bool deep)) return deep;
            s_deepStructs[type] = false;
            foreach (FieldInfo f in FieldsOf(type))
            {
                Type ft = f.FieldType;
                if (ft.IsValueType ? IsDeepStruct(ft) : ft != typeof(string)) deep = true;
            }
            return s_deepStructs[type] = deep;
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            // Delegates and objects outside the tree keep the same reference, and plain class
            // instances are deep-copied even without [Serializable]; in Unity, delegates and
            // unserializable classes are not copied at all.
            if (value is null || value is string || value is Delegate) return value;
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsValueType)
            {
                if (!IsDeepStruct(type)) return value;
                object box = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, box, map);
                return box;
            }
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                Type element = type.GetElementType();
                if (array.Rank == 1 && !(element.IsValueType ? !IsDeepStruct(element) : element == typeof(string)))
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var source = (IList)value;
                var list = (IList)Activator.CreateInstance(type, source.Count);
                map[value] = list;
                foreach (object item in source) list.Add(CopyValue(item, map));
                return list;
            }
            if (IsSystem(type)) return value;
            object deep = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = deep;
            CopyFields(value, deep, map);
            return deep;
        }
    }
}
