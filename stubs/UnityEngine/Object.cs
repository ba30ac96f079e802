// Stand-in for the Unity engine: Object, GameObject, Transform, Component, Behaviour,
// MonoBehaviour and ScriptableObject, with the lifecycle messages the project relies on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Only two of Unity's HideFlags members are declared here, with the same values Unity
        /// gives them; None, HideInHierarchy, NotEditable, HideAndDontSave and the rest are
        /// missing.
        /// </summary>
        HideInInspector = 2,
        DontSave = 52
    }

    public class Object
    {
        internal bool m_Destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_Destroyed;
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return this == (Object)other;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Scene objects go at the end of the frame; anything else (a material, an asset) at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Host.Destroy(obj);
        }

        /// <summary>
        /// There is one scene and it is never unloaded, so nothing needs keeping.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static Object Instantiate(Object original)
        {
            // Unity's Instantiate also accepts a component, cloning its GameObject and returning
            // the copied component, or a ScriptableObject, returning a copy. Here anything but a
            // GameObject fails this cast with an InvalidCastException.
            return Host.Clone((GameObject)original);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return m_GameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        // Whether OnEnable was the last of OnEnable/OnDisable sent.
        internal bool m_On;
        internal bool m_Awoken;
        internal bool m_Started;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled != value)
                {
                    m_Enabled = value;
                    Host.Refresh(this);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Host.StartCoroutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            MethodInfo method = Host.FindMethod(GetType(), methodName);
            if (method == null)
            {
                Debug.LogErrorFormat("Coroutine '{0}' couldn't be started!", methodName);
                return null;
            }
            object[] args = method.GetParameters().Length == 0 ? new object[0] : new object[] { value };
            return Host.StartCoroutine(this, (IEnumerator)method.Invoke(this, args));
        }

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            instance.name = string.Empty;
            Host.SendMessage(instance, "Awake");
            Host.SendMessage(instance, "OnEnable");
            return instance;
        }
    }

    public class Transform : Component
    {
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();

        /// <summary>
        /// Positions are not kept by the stand-in, so worldPositionStays changes nothing.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_Parent == parent)
            {
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
            }
            m_Parent = parent;
            if (parent != null)
            {
                parent.m_Children.Add(this);
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                Host.RefreshTree(gameObject);
            }
        }

        /// <summary>
        /// Finds a child by name, or by a path of names such as "Content/Label/Text".
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        // False for the objects Resources.Load builds: assets are not in the scene.
        internal bool m_InScene;
        Transform m_Transform;

        public GameObject(string name)
        {
            this.name = name;
            m_InScene = !Host.s_BuildingAsset;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (m_InScene)
            {
                Host.s_Objects.Add(this);
            }
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return m_InScene;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf != value)
            {
                m_ActiveSelf = value;
                Host.RefreshTree(this);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component is Behaviour)
            {
                Host.Refresh((Behaviour)component);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T && !c.m_Destroyed)
                {
                    return (T)(object)c;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in m_Components)
            {
                if (c is T && !c.m_Destroyed)
                {
                    result.Add((T)(object)c);
                }
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                child.gameObject.CollectInChildren(result, includeInactive);
            }
        }

        /// <summary>
        /// Finds an active scene object by name.
        /// </summary>
        public static GameObject Find(string name)
        {
            // Unity's GameObject.Find treats a name containing '/' as a path and walks the
            // hierarchy. Here the whole string must equal a single object's name, so a path finds
            // nothing.
            foreach (GameObject go in Host.s_Objects)
            {
                if (!go.m_Destroyed && go.name == name && go.activeInHierarchy)
                {
                    return go;
                }
            }
            return null;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal object m_Waiting;
        internal float m_ResumeTime;
        internal bool m_Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }
}
