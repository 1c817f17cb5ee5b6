// Stand-in of the Unity engine (plain, no renderer): GameObject (components, activation, tags, layers, find).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal int m_SceneHandle;
        // A prefab asset (stand-in only, see EngineLoop.CreatePrefab): never active in the hierarchy, in no scene.
        internal bool m_IsPrefabAsset;
        /// <summary>Made while a scene builder runs: not awake until the whole scene stands, as a scene file loads.</summary>
        internal bool m_Loading;
        internal int m_RegistryIndex = -1;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            Init(name, false);
            if (components != null)
                foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool rectTransform)
        {
            Init(name, rectTransform);
        }

        void Init(string name, bool rectTransform)
        {
            m_Name = name ?? "";
            m_SceneHandle = SceneManager.ActiveHandle;
            m_Loading = SceneManager.s_Building;
            EngineLoop.RegisterGameObject(this);
            var t = rectTransform ? new RectTransform() : new Transform();
            AttachComponent(t);
        }

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform tr)
            {
                m_Transform = tr;
                m_Components.Insert(0, c);
            }
            else m_Components.Add(c);
            EngineLoop.RegisterComponent(c);
            try { c.OnInternalCreate(); } catch (Exception e) { Debug.LogException(e, c); }
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_Layer = value;
            }
        }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted as a tag here, with null or empty turned into "Untagged";
            // Unity throws a UnityException when the tag is not defined in its tag list.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public bool isStatic { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                Transform t = m_Transform;
                while (t != null)
                {
                    var g = t.m_GameObject;
                    if (!g.m_ActiveSelf) return false;
                    if (t.m_Parent == null) return !g.m_IsPrefabAsset && !g.m_Loading;
                    t = t.m_Parent;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after) OnHierarchyActiveChanged(after);
        }

        /// <summary>Runs the activation (Awake/OnEnable) or deactivation (OnDisable, coroutines stopped) of this subtree.</summary>
        internal void OnHierarchyActiveChanged(bool nowActive)
        {
            if (nowActive) ActivateRecursive();
            else DeactivateRecursive();
        }

        void ActivateRecursive()
        {
            if (m_Destroyed || !activeInHierarchy) return;
            foreach (var c in m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (!activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.m_Awoken)
                {
                    mb.m_Awoken = true;
                    Messages.Call(mb, Messages.Get(mb.GetType()).Awake);
                    if (c.m_Destroyed || !activeInHierarchy) continue;
                }
                c.UpdateEnabledState();
            }
            foreach (var child in m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.ActivateRecursive();
        }

        void DeactivateRecursive()
        {
            if (m_Destroyed) return;
            foreach (var c in m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                c.UpdateEnabledState();
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var child in m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.DeactivateRecursive();
        }

        internal void SetSceneRecursive(int handle)
        {
            m_SceneHandle = handle;
            foreach (var child in m_Transform.m_Children) child.m_GameObject.SetSceneRecursive(handle);
        }

        internal void CollectHierarchy(List<GameObject> list)
        {
            list.Add(this);
            foreach (var child in m_Transform.m_Children) child.m_GameObject.CollectHierarchy(list);
        }

        internal static void DestroyGameObjectNow(GameObject go)
        {
            if (IsNativeNull(go)) return;
            var all = new List<GameObject>();
            go.CollectHierarchy(all);
            // OnDisable on everything that runs, coroutines stopped.
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c.m_IsEnabledActive)
                    {
                        c.m_IsEnabledActive = false;
                        if (c is MonoBehaviour m) Messages.Call(m, Messages.Get(m.GetType()).OnDisable);
                        try { c.OnInternalDisable(); } catch (Exception e) { Debug.LogException(e, c); }
                    }
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            // OnDestroy on everything that woke up.
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c is MonoBehaviour mb)
                    {
                        mb.StopAllCoroutines();
                        if (mb.m_Awoken) Messages.Call(mb, Messages.Get(mb.GetType()).OnDestroy);
                    }
                    try { c.OnInternalDestroy(); } catch (Exception e) { Debug.LogException(e, c); }
                }
            }
            // Detach the root from its parent, then mark and unregister everything.
            var parent = go.m_Transform.m_Parent;
            if (parent != null)
            {
                parent.m_Children.Remove(go.m_Transform);
                go.m_Transform.m_Parent = null;
            }
            foreach (var g in all)
            {
                foreach (var c in g.m_Components)
                {
                    if (c.m_Destroyed) continue;
                    c.m_Destroyed = true;
                    c.m_IsEnabledActive = false;
                    EngineLoop.UnregisterComponent(c);
                }
                g.m_Destroyed = true;
                EngineLoop.UnregisterGameObject(g);
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed)
            {
                Debug.LogError("Cannot add a component to a destroyed GameObject.");
                return null;
            }
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract
                || componentType.IsInterface || componentType.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent with type '" + componentType + "' failed: not a concrete component type.");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                Debug.LogWarning("Can't add component 'Transform' to " + m_Name + " because such a component is already added to the game object!");
                return m_Transform;
            }
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform rt) return rt;
                return ReplaceTransformWithRect();
            }
            if (DisallowsMultiple(componentType) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + m_Name + " because such a component is already added to the game object!");
                return null;
            }
            // Required components first.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                {
                    if (rt == null || GetComponent(rt) != null) continue;
                    if (rt == typeof(RectTransform)) { ReplaceTransformWithRect(); continue; }
                    if (rt.IsAbstract || rt.IsInterface)
                    {
                        Debug.LogError("Adding component failed. Add required component of type '" + rt.Name + "' to the game object '" + m_Name + "' first.");
                        return null;
                    }
                    if (AddComponent(rt) == null) return null;
                }
            }
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            AttachComponent(c);
            if (activeInHierarchy)
            {
                if (c is MonoBehaviour mb && !mb.m_Awoken)
                {
                    mb.m_Awoken = true;
                    Messages.Call(mb, Messages.Get(mb.GetType()).Awake);
                }
                c.UpdateEnabledState();
            }
            return c;
        }

        static readonly Dictionary<Type, bool> s_DisallowMultiple = new Dictionary<Type, bool>();

        static bool DisallowsMultiple(Type t)
        {
            if (s_DisallowMultiple.TryGetValue(t, out bool v)) return v;
            v = false;
            for (var b = t; b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                if (b.IsDefined(typeof(DisallowMultipleComponent), false)) { v = true; break; }
            s_DisallowMultiple[t] = v;
            return v;
        }

        RectTransform ReplaceTransformWithRect()
        {
            var old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = rt;
            }
            foreach (var ch in old.m_Children)
            {
                ch.m_Parent = rt;
                rt.m_Children.Add(ch);
            }
            old.m_Children.Clear();
            old.m_Parent = null;
            old.m_Destroyed = true;
            EngineLoop.UnregisterComponent(old);
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            EngineLoop.RegisterComponent(rt);
            rt.m_IsEnabledActive = old.m_IsEnabledActive;
            return rt;
        }

        static bool Matches(Component c, Type t) => !c.m_Destroyed && t.IsInstanceOfType(c);

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            if (type == null) return null;
            foreach (var c in m_Components)
                if (Matches(c, type)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in m_Transform.m_Children)
            {
                var g = ch.m_GameObject;
                if (!includeInactive && !g.m_ActiveSelf) continue;
                var r = g.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            if (!includeInactive && !activeInHierarchy) return;
            CollectInChildren(includeInactive, results);
        }

        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
            foreach (var ch in m_Transform.m_Children)
            {
                var g = ch.m_GameObject;
                if (!includeInactive && !g.m_ActiveSelf) continue;
                g.CollectInChildren(includeInactive, results);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                var g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                var r = g.GetComponent<T>();
                if (r != null) return r;
            }
            return default;
        }

        // ---- messages ----

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Messages.Send(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!", this);
        }

        // ---- find ----

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            bool rootOnly = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var g in EngineLoop.AllGameObjects())
            {
                if (g.m_Name != parts[parts.Length - 1] || !g.activeInHierarchy) continue;
                var t = g.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    t = t.m_Parent;
                    if (t == null || t.m_GameObject.m_Name != parts[i]) { ok = false; break; }
                }
                if (ok && rootOnly && t.m_Parent != null) ok = false;
                if (ok) return g;
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// A tag that no object carries simply gives null in this stub, unlike Unity, which throws
        /// a UnityException when the tag is not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var g in EngineLoop.AllGameObjects())
                if (g.m_Tag == tag && g.activeInHierarchy) return g;
            return null;
        }

        // ---- primitives ----

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            AddBuiltin(go, "MeshFilter");
            AddBuiltin(go, "MeshRenderer");
            PrimitiveHook?.Invoke(go, type);
            switch (type)
            {
                case PrimitiveType.Sphere: AddBuiltin(go, "SphereCollider"); break;
                case PrimitiveType.Capsule: AddBuiltin(go, "CapsuleCollider"); break;
                case PrimitiveType.Cylinder: AddBuiltin(go, "CapsuleCollider"); break;
                case PrimitiveType.Cube: AddBuiltin(go, "BoxCollider"); break;
                default: AddBuiltin(go, "MeshCollider"); break;
            }
            return go;
        }

        static void AddBuiltin(GameObject go, string typeName)
        {
            // Looked up by name: these types belong to the physics and rendering parts of the stand-in.
            var t = typeof(GameObject).Assembly.GetType("UnityEngine." + typeName);
            // A type that cannot be found is left out without any message, so a primitive may lack
            // its renderer or collider here; Unity always adds them.
            if (t != null) go.AddComponent(t);
        }

        /// <summary>Stand-in only: lets the rendering stand-in give a primitive its mesh (called once MeshFilter and MeshRenderer are on, before the collider).</summary>
        internal static Action<GameObject, PrimitiveType> PrimitiveHook;
    }
}
