// Stand-in for the Unity player loop. Host is not a Unity name: the example and the tests drive
// the frames through it, and set the device it plays (paths, language, memory, keys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        internal static List<GameObject> s_Objects = new List<GameObject>();
        internal static bool s_BuildingAsset;
        static List<Coroutine> s_Coroutines = new List<Coroutine>();
        static List<Object> s_DestroyQueue = new List<Object>();
        // Keyed by the type itself: a game assembly loaded again from bytes has types of the same name.
        static Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static HashSet<KeyCode> s_KeysUp = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_PendingKeysUp = new HashSet<KeyCode>();
        internal static Stopwatch s_Clock = Stopwatch.StartNew();
        internal static int s_MainThreadId = -1;

        /// <summary>Folder of PlayerPrefs, log.txt and the installed resources.</summary>
        public static string persistentDataPath = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Firstpass");
        /// <summary>The folder that holds Resources, as the editor's Assets folder does.</summary>
        public static string dataPath = Environment.GetEnvironmentVariable("UNITY_DATA_PATH")
            ?? AppContext.BaseDirectory.TrimEnd('/', '\\');
        /// <summary>The packaged assets; null means dataPath/StreamingAssets.</summary>
        public static string streamingAssetsPath = Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS");
        public static SystemLanguage systemLanguage = SystemLanguage.English;
        public static int systemMemorySize = 4096;
        public static string deviceUniqueIdentifier = Environment.MachineName;
        public static string identifier = "com.firstpass.driver";
        public static string version = "1.0.0";
        /// <summary>Every URL passed to Application.OpenURL, in order.</summary>
        public static readonly List<string> openedURLs = new List<string>();

        public static bool quitRequested { get; internal set; }
        public static bool hasQuit { get; private set; }

        /// <summary>Makes Input.GetKeyUp report the key during the next frame.</summary>
        public static void ReleaseKey(KeyCode key)
        {
            s_PendingKeysUp.Add(key);
        }

        /// <summary>Sends OnApplicationFocus, as when the player leaves the game (false) or comes back.</summary>
        public static void SetFocus(bool focus)
        {
            foreach (Behaviour b in LiveBehaviours())
            {
                Invoke(b, "OnApplicationFocus", focus);
            }
        }

        internal static bool IsKeyUp(KeyCode key)
        {
            return s_KeysUp.Contains(key);
        }

        /// <summary>
        /// Runs one frame: Start for new behaviours, Update, coroutines, then the destroys of the
        /// frame. After Application.Quit, OnApplicationQuit is sent and false is returned.
        /// </summary>
        public static bool Step()
        {
            if (hasQuit)
            {
                return false;
            }
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            Time.BeginFrame();
            s_KeysUp = s_PendingKeysUp;
            s_PendingKeysUp = new HashSet<KeyCode>();

            // Unity's player loop also sends FixedUpdate, LateUpdate and OnGUI, but none of them
            // are sent here. A frame is only Start for behaviours not yet started, Update,
            // coroutine resumption and then the queued destroys.
            List<Behaviour> behaviours = LiveBehaviours();
            foreach (Behaviour b in behaviours)
            {
                if (!b.m_Destroyed && !b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    object result = Invoke(b, "Start");
                    if (result is IEnumerator && b is MonoBehaviour)
                    {
                        StartCoroutine((MonoBehaviour)b, (IEnumerator)result);
                    }
                }
            }
            foreach (Behaviour b in behaviours)
            {
                if (!b.m_Destroyed && b.m_Started && b.isActiveAndEnabled)
                {
                    Invoke(b, "Update");
                }
            }
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (!c.m_Done && IsReady(c))
                {
                    MoveNext(c);
                }
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
            FlushDestroys();

            if (quitRequested)
            {
                foreach (Behaviour b in LiveBehaviours())
                {
                    Invoke(b, "OnApplicationQuit");
                }
                hasQuit = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs frames until done() holds or the game quits; false when the time ran out first.
        /// </summary>
        public static bool RunUntil(Func<bool> done, float timeoutSeconds = 30f)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed.TotalSeconds > timeoutSeconds || !Step())
                {
                    return done();
                }
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>
        /// Empties the scene without messages and forgets a quit, for a fresh launch.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in s_Objects)
            {
                go.m_Destroyed = true;
                foreach (Component c in go.m_Components)
                {
                    c.m_Destroyed = true;
                }
            }
            s_Objects.Clear();
            s_Coroutines.Clear();
            s_DestroyQueue.Clear();
            s_KeysUp.Clear();
            s_PendingKeysUp.Clear();
            openedURLs.Clear();
            quitRequested = false;
            hasQuit = false;
        }

        static List<Behaviour> LiveBehaviours()
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.m_Destroyed)
                {
                    continue;
                }
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is Behaviour && !c.m_Destroyed)
                    {
                        list.Add((Behaviour)c);
                    }
                }
            }
            return list;
        }

        #region Messages

        internal static MethodInfo FindMethod(Type type, string name)
        {
            var key = (type, name);
            MethodInfo method;
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue(key, out method))
                {
                    return method;
                }
            }
            for (Type t = type; t != null && method == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name)
                    {
                        method = m;
                        break;
                    }
                }
            }
            lock (s_Methods)
            {
                s_Methods[key] = method;
            }
            return method;
        }

        internal static object SendMessage(object target, string name, params object[] args)
        {
            MethodInfo method = FindMethod(target.GetType(), name);
            if (method == null)
            {
                return null;
            }
            object[] callArgs = method.GetParameters().Length == 0 ? new object[0] : args;
            try
            {
                return method.Invoke(target, callArgs);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        static object Invoke(Behaviour b, string name, params object[] args)
        {
            return SendMessage(b, name, args);
        }

        /// <summary>
        /// Brings a behaviour's Awake and OnEnable/OnDisable in line with its enabled flag and its
        /// object's activity.
        /// </summary>
        internal static void Refresh(Behaviour b)
        {
            if (b.m_Destroyed || !b.gameObject.m_InScene)
            {
                return;
            }
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.m_Awoken)
            {
                b.m_Awoken = true;
                Invoke(b, "Awake");
            }
            bool on = active && b.enabled && !b.m_Destroyed;
            if (on != b.m_On)
            {
                b.m_On = on;
                Invoke(b, on ? "OnEnable" : "OnDisable");
            }
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is Behaviour)
                {
                    Refresh((Behaviour)c);
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                RefreshTree(child.gameObject);
            }
        }

        #endregion

        #region Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine();
            c.m_Owner = owner;
            c.m_Routine = routine;
            // The routine runs at once up to its first yield, as in Unity.
            MoveNext(c);
            if (!c.m_Done)
            {
                s_Coroutines.Add(c);
            }
            return c;
        }

        static bool IsReady(Coroutine c)
        {
            // A destroyed owner or an inactive object stops its coroutines; a disabled one does not.
            if (c.m_Owner.m_Destroyed || !c.m_Owner.gameObject.activeInHierarchy)
            {
                c.m_Done = true;
                return false;
            }
            object waiting = c.m_Waiting;
            if (waiting is WaitForSeconds)
            {
                return Time.time >= c.m_ResumeTime;
            }
            if (waiting is Coroutine)
            {
                return ((Coroutine)waiting).m_Done;
            }
            if (waiting is WWW)
            {
                return ((WWW)waiting).isDone;
            }
            return true;
        }

        static void MoveNext(Coroutine c)
        {
            bool more;
            try
            {
                more = c.m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                c.m_Done = true;
                c.m_Waiting = null;
                return;
            }
            c.m_Waiting = c.m_Routine.Current;
            if (c.m_Waiting is WaitForSeconds)
            {
                c.m_ResumeTime = Time.time + ((WaitForSeconds)c.m_Waiting).m_Seconds;
            }
        }

        #endregion

        #region Objects

        internal static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed)
            {
                return;
            }
            GameObject go = obj is Component ? ((Component)obj).gameObject : obj as GameObject;
            if (go == null || !go.m_InScene)
            {
                obj.m_Destroyed = true;
                return;
            }
            if (!s_DestroyQueue.Contains(obj))
            {
                s_DestroyQueue.Add(obj);
            }
        }

        static void FlushDestroys()
        {
            while (s_DestroyQueue.Count > 0)
            {
                Object obj = s_DestroyQueue[0];
                s_DestroyQueue.RemoveAt(0);
                if (obj is GameObject)
                {
                    DestroyNow((GameObject)obj);
                }
                else
                {
                    DestroyNow((Component)obj);
                }
            }
        }

        static void DestroyNow(Component c)
        {
            if (c.m_Destroyed)
            {
                return;
            }
            Behaviour b = c as Behaviour;
            if (b != null && b.m_On)
            {
                b.m_On = false;
                Invoke(b, "OnDisable");
            }
            if (b != null && b.m_Awoken)
            {
                Invoke(b, "OnDestroy");
            }
            c.m_Destroyed = true;
            c.gameObject.m_Components.Remove(c);
        }

        static void DestroyNow(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                DestroyNow(child.gameObject);
            }
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is Transform))
                {
                    DestroyNow(c);
                }
            }
            go.transform.m_Destroyed = true;
            go.m_Destroyed = true;
            if (go.transform.m_Parent != null)
            {
                go.transform.m_Parent.m_Children.Remove(go.transform);
            }
            s_Objects.Remove(go);
        }

        /// <summary>
        /// Copies a hierarchy into the scene. Fields holding values, strings and engine objects are
        /// copied, references into the copied hierarchy pointing at their copies; other references
        /// (events, lists) stay as each new component made them.
        /// </summary>
        internal static GameObject Clone(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, map);
                }
            }
            RefreshTree(copy);
            return copy;
        }

        static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name);
            copy.m_ActiveSelf = original.m_ActiveSelf;
            copy.hideFlags = original.hideFlags;
            map[original] = copy;
            map[original.transform] = copy.transform;
            if (parent != null)
            {
                copy.transform.m_Parent = parent;
                parent.m_Children.Add(copy.transform);
            }
            foreach (Component c in original.m_Components)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_GameObject = copy;
                copy.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in original.transform.m_Children)
            {
                CloneTree(child.gameObject, copy.transform, map);
            }
            return copy;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour)
            {
                ((Behaviour)to).m_Enabled = ((Behaviour)from).m_Enabled;
            }
            // Unity's Instantiate copies only serialized fields, including serialized lists and
            // arrays. This loop copies every declared field of the component's own types that
            // holds null, a value type, a string or an engine object, private and non-serialized
            // ones too. A list or array field keeps whatever the new instance's constructor put
            // there.
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(from);
                    if (value is Object)
                    {
                        Object mapped;
                        if (map.TryGetValue((Object)value, out mapped))
                        {
                            value = mapped;
                        }
                        f.SetValue(to, value);
                    }
                    else if (value == null || f.FieldType.IsValueType || value is string)
                    {
                        f.SetValue(to, value);
                    }
                }
            }
        }

        #endregion
    }
}
