// Stand-in of the Unity engine (plain, no renderer): Object, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextInstanceID = 1000;

        internal string m_Name = "";
        internal bool m_Destroyed;
        internal int m_InstanceID;
        HideFlags m_HideFlags;

        public Object()
        {
            m_InstanceID = s_NextInstanceID++;
        }

        public string name
        {
            get
            {
                var c = this as Component;
                if (c != null && c.m_GameObject != null) return c.m_GameObject.m_Name;
                return m_Name;
            }
            set
            {
                var c = this as Component;
                if (c != null && c.m_GameObject != null) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            var o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsNativeNull(Object o) => (object)o == null || o.m_Destroyed;

        static bool CompareBaseObjects(Object a, Object b)
        {
            bool an = IsNativeNull(a), bn = IsNativeNull(b);
            if (an && bn) return true;
            if (an || bn) return false;
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !IsNativeNull(exists);

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNativeNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object is destroyed at once; Unity
        /// logs an error and refuses to destroy a persistent asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNativeNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNativeNull(obj)) return;
            if (obj is GameObject go) GameObject.DestroyGameObjectNow(go);
            else if (obj is Component c) Component.DestroyComponentNow(c);
            else
            {
                if (obj is ScriptableObject so) so.InternalOnDestroy();
                obj.m_Destroyed = true;
                EngineLoop.UnregisterAsset(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNativeNull(target)) return;
            GameObject go = target as GameObject;
            if (go == null && target is Component c) go = c.m_GameObject;
            if (go == null) return;
            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.SetSceneRecursive(SceneManagement.SceneManager.DontDestroyOnLoadHandle);
        }

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object
            => (T)CloneUtility.Instantiate(original, null, false, false, default, default);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)CloneUtility.Instantiate(original, parent, false, false, default, default);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)CloneUtility.Instantiate(original, parent, worldPositionStays, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneUtility.Instantiate(original, null, false, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)CloneUtility.Instantiate(original, parent, false, true, position, rotation);

        // ---- find ----

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        /// <summary>
        /// Only the generic forms are given here; Unity also has FindObjectOfType(Type) and
        /// FindObjectsOfType(Type), which take the type as an argument.
        /// </summary>
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var o in EngineLoop.FindObjects(typeof(T), includeInactive)) return (T)o;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            foreach (var o in EngineLoop.FindObjects(typeof(T), includeInactive)) list.Add((T)o);
            return list.ToArray();
        }

        /// <summary>Stand-in only: every live component of type T (active and inactive, prefab assets included).</summary>
        internal static IEnumerable<T> LiveComponents<T>() where T : Component => EngineLoop.LiveComponents<T>();
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        // True while the component is "running": its GameObject is active in the hierarchy and it is enabled
        // (OnEnable / OnInternalEnable has been called and OnDisable / OnInternalDisable not yet).
        [NonSerialized] internal bool m_IsEnabledActive;
        [NonSerialized] internal int m_RegistryIndex = -1;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject != null ? m_GameObject.m_Transform : null;

        public string tag
        {
            get => m_GameObject != null ? m_GameObject.tag : "Untagged";
            set { if (m_GameObject != null) m_GameObject.tag = value; }
        }

        public bool CompareTag(string tag) => m_GameObject != null && m_GameObject.CompareTag(tag);

        // ---- hooks for built-in components (called by the core) ----
        internal virtual void OnInternalCreate() { }
        internal virtual void OnInternalEnable() { }
        internal virtual void OnInternalDisable() { }
        internal virtual void OnInternalDestroy() { }

        /// <summary>Whether the component itself is switched on (Behaviour.enabled; plain components always).</summary>
        internal virtual bool IsSelfEnabled => true;

        /// <summary>Brings the enable state in line with activeInHierarchy and IsSelfEnabled, firing the hooks.</summary>
        internal void UpdateEnabledState()
        {
            bool should = !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy && IsSelfEnabled
                && (!(this is MonoBehaviour mb) || mb.m_Awoken);
            if (should == m_IsEnabledActive) return;
            m_IsEnabledActive = should;
            if (should)
            {
                try { OnInternalEnable(); } catch (Exception e) { Debug.LogException(e, this); }
                if (this is MonoBehaviour m)
                {
                    m.ScheduleStart();
                    Messages.Call(m, Messages.Get(m.GetType()).OnEnable);
                }
            }
            else
            {
                if (this is MonoBehaviour m) Messages.Call(m, Messages.Get(m.GetType()).OnDisable);
                try { OnInternalDisable(); } catch (Exception e) { Debug.LogException(e, this); }
            }
        }

        internal static void DestroyComponentNow(Component c)
        {
            if (IsNativeNull(c)) return;
            var go = c.m_GameObject;
            if (c is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            if (c.m_IsEnabledActive)
            {
                c.m_IsEnabledActive = false;
                if (c is MonoBehaviour m) Messages.Call(m, Messages.Get(m.GetType()).OnDisable);
                try { c.OnInternalDisable(); } catch (Exception e) { Debug.LogException(e, c); }
            }
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.m_Awoken) Messages.Call(mb, Messages.Get(mb.GetType()).OnDestroy);
            }
            try { c.OnInternalDestroy(); } catch (Exception e) { Debug.LogException(e, c); }
            c.m_Destroyed = true;
            if (go != null) go.m_Components.Remove(c);
            EngineLoop.UnregisterComponent(c);
        }

        // ---- component queries ----

        public T GetComponent<T>() => m_GameObject != null ? m_GameObject.GetComponent<T>() : default;
        /// <summary>
        /// Only generic queries are given here; Unity's Component also has GetComponent(Type),
        /// GetComponent(string), TryGetComponent, GetComponentsInParent, and SendMessage and
        /// BroadcastMessage, none of which exist in this stub.
        /// </summary>
        public T[] GetComponents<T>() => m_GameObject != null ? m_GameObject.GetComponents<T>() : new T[0];
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject != null ? m_GameObject.GetComponentInChildren<T>(includeInactive) : default;
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject != null ? m_GameObject.GetComponentsInChildren<T>(includeInactive) : new T[0];
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject != null ? m_GameObject.GetComponentInParent<T>(includeInactive) : default;
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                UpdateEnabledState();
            }
        }

        internal override bool IsSelfEnabled => m_Enabled;

        public bool isActiveAndEnabled => m_IsEnabledActive && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal bool m_StartScheduled;
        [NonSerialized] internal List<Coroutine> m_Coroutines;
        [NonSerialized] internal long m_Seq;
        [NonSerialized] internal MessageSet m_Messages;

        internal MessageSet Msgs => m_Messages ?? (m_Messages = Messages.Get(GetType()));

        internal void ScheduleStart()
        {
            if (m_Started || m_StartScheduled) return;
            m_StartScheduled = true;
            EngineLoop.AddPendingStart(this);
        }

        /// <summary>
        /// Only the IEnumerator overload exists in this stub; Unity also has StartCoroutine(string)
        /// and StartCoroutine(string, object), which start a coroutine method by name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!", this);
                return null;
            }
            return CoroutineRunner.Start(this, routine);
        }

        /// <summary>
        /// Only the Coroutine overload exists here; Unity also has StopCoroutine(IEnumerator) and
        /// StopCoroutine(string).
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            if (routine.m_Owner != this) return;
            CoroutineRunner.Stop(routine);
        }

        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (var c in m_Coroutines.ToArray()) CoroutineRunner.Stop(c);
            m_Coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        [NonSerialized] internal bool m_Awoken;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Unity also has CreateInstance(string), which takes a class name; this stub accepts only
        /// a Type or the generic form.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.InternalAwake();
            return so;
        }

        internal void InternalAwake()
        {
            EngineLoop.RegisterAsset(this);
            if (m_Awoken) return;
            m_Awoken = true;
            var m = Messages.Get(GetType());
            Messages.Call(this, m.Awake);
            Messages.Call(this, m.OnEnable);
        }

        internal void InternalOnDestroy()
        {
            var m = Messages.Get(GetType());
            Messages.Call(this, m.OnDisable);
            Messages.Call(this, m.OnDestroy);
        }
    }
}
