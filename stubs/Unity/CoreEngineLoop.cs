// Stand-in of the Unity engine (plain, no renderer): the frame loop the host drives, and the live object registry.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // ---- registry ----
        static readonly List<Component> s_Components = new List<Component>();
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<Object> s_Assets = new List<Object>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_BehaviourSnapshot = new MonoBehaviour[0];
        static bool s_BehavioursDirty;
        static long s_NextSeq;
        static int s_Version;
        static readonly Dictionary<Type, (int version, object list)> s_TypeCache = new Dictionary<Type, (int, object)>();

        // ---- frame state ----
        static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        static readonly List<(Object obj, double due)> s_PendingDestroy = new List<(Object, double)>();
        static bool s_InFrame;
        static bool s_InitializersRun;

        /// <summary>Set by Application.Quit (after OnApplicationQuit ran): the host stops.</summary>
        public static bool QuitRequested { get; set; }

        internal static bool InFrame => s_InFrame;

        // ================= registry =================

        internal static void RegisterGameObject(GameObject go)
        {
            go.m_RegistryIndex = s_GameObjects.Count;
            s_GameObjects.Add(go);
        }

        internal static void UnregisterGameObject(GameObject go)
        {
            int i = go.m_RegistryIndex;
            if (i < 0 || i >= s_GameObjects.Count || !ReferenceEquals(s_GameObjects[i], go)) return;
            int last = s_GameObjects.Count - 1;
            if (i != last)
            {
                s_GameObjects[i] = s_GameObjects[last];
                s_GameObjects[i].m_RegistryIndex = i;
            }
            s_GameObjects.RemoveAt(last);
            go.m_RegistryIndex = -1;
        }

        internal static void RegisterComponent(Component c)
        {
            if (c.m_RegistryIndex >= 0) return;
            c.m_RegistryIndex = s_Components.Count;
            s_Components.Add(c);
            s_Version++;
            if (c is MonoBehaviour mb)
            {
                mb.m_Seq = s_NextSeq++;
                s_Behaviours.Add(mb);
                s_BehavioursDirty = true;
            }
        }

        internal static void UnregisterComponent(Component c)
        {
            int i = c.m_RegistryIndex;
            if (i < 0 || i >= s_Components.Count || !ReferenceEquals(s_Components[i], c)) return;
            int last = s_Components.Count - 1;
            if (i != last)
            {
                s_Components[i] = s_Components[last];
                s_Components[i].m_RegistryIndex = i;
            }
            s_Components.RemoveAt(last);
            c.m_RegistryIndex = -1;
            s_Version++;
            if (c is MonoBehaviour) s_BehavioursDirty = true;
        }

        internal static void RegisterAsset(Object o)
        {
            if (!s_Assets.Contains(o)) s_Assets.Add(o);
        }

        internal static void UnregisterAsset(Object o) => s_Assets.Remove(o);

        internal static IEnumerable<GameObject> AllGameObjects()
        {
            foreach (var g in s_GameObjects.ToArray())
                if (!g.m_Destroyed) yield return g;
        }

        /// <summary>Every live component of type T, active and inactive (a snapshot: safe to change the world while iterating).</summary>
        internal static IEnumerable<T> LiveComponents<T>() where T : Component
        {
            if (s_TypeCache.TryGetValue(typeof(T), out var e) && e.version == s_Version) return (List<T>)e.list;
            var list = new List<T>();
            foreach (var c in s_Components)
                if (c is T t && !c.m_Destroyed) list.Add(t);
            s_TypeCache[typeof(T)] = (s_Version, list);
            return list;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject))
            {
                foreach (var g in s_GameObjects.ToArray())
                    if (!g.m_Destroyed && (includeInactive ? !IsPrefabPart(g) : g.activeInHierarchy)) yield return g;
                yield break;
            }
            // Asking for Object returns components and registered assets, but no GameObjects,
            // because the GameObject branch above matches only the exact GameObject type. Unity's
            // FindObjectsOfType(typeof(Object)) also returns GameObjects.
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
            {
                foreach (var c in s_Components.ToArray())
                {
                    if (c.m_Destroyed || !type.IsInstanceOfType(c) || c.m_GameObject == null) continue;
                    if (includeInactive ? IsPrefabPart(c.m_GameObject) : !c.m_GameObject.activeInHierarchy) continue;
                    yield return c;
                }
            }
            if (!typeof(Component).IsAssignableFrom(type))
            {
                foreach (var a in s_Assets.ToArray())
                    if (!a.m_Destroyed && type.IsInstanceOfType(a)) yield return a;
            }
        }

        static bool IsPrefabPart(GameObject g) => g.m_Transform.root.m_GameObject.m_IsPrefabAsset;

        internal static List<GameObject> RootsOfScene(int handle)
        {
            var list = new List<GameObject>();
            foreach (var g in s_GameObjects)
                if (!g.m_Destroyed && g.m_Transform.m_Parent == null && !g.m_IsPrefabAsset && g.m_SceneHandle == handle) list.Add(g);
            return list;
        }

        // ================= prefabs (stand-in only) =================

        /// <summary>
        /// Stand-in only: a GameObject that acts as a prefab asset. It keeps activeSelf but is never active in the
        /// hierarchy (no Awake/OnEnable/Update), belongs to no scene, survives scene loads and is not found by
        /// FindObjectsOfType. Build it like any object (AddComponent, children through SetParent) and Instantiate it.
        /// </summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name, false);
            go.m_IsPrefabAsset = true;
            go.m_SceneHandle = 0;
            return go;
        }

        /// <summary>Stand-in only: turns an existing root object into a prefab asset (it is deactivated in the scene's eyes).</summary>
        public static void MakePrefab(GameObject go)
        {
            if (go == null || go.m_Transform.m_Parent != null) return;
            bool was = go.activeInHierarchy;
            go.m_IsPrefabAsset = true;
            go.SetSceneRecursive(0);
            if (was) go.OnHierarchyActiveChanged(false);
        }

        // ================= Start / destroy / invoke bookkeeping =================

        internal static void AddPendingStart(MonoBehaviour mb) => s_PendingStart.Add(mb);

        internal static void ScheduleDestroy(Object obj, float t)
        {
            foreach (var e in s_PendingDestroy)
                if (ReferenceEquals(e.obj, obj) && e.due <= Time.s_Time + t) return;
            s_PendingDestroy.Add((obj, Time.s_Time + Math.Max(0f, t)));
        }

        static MonoBehaviour[] Behaviours()
        {
            if (s_BehavioursDirty)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed || b.m_RegistryIndex < 0);
                var arr = s_Behaviours.ToArray();
                // Behaviours with equal execution order run here in the order they were
                // registered, a fixed order that Unity does not guarantee for scripts that share
                // an execution order.
                Array.Sort(arr, (a, b) =>
                {
                    int oa = a.Msgs.ExecutionOrder, ob = b.Msgs.ExecutionOrder;
                    if (oa != ob) return oa.CompareTo(ob);
                    return a.m_Seq.CompareTo(b.m_Seq);
                });
                s_BehaviourSnapshot = arr;
                s_BehavioursDirty = false;
            }
            return s_BehaviourSnapshot;
        }

        static void RunPendingStarts()
        {
            while (s_PendingStart.Count > 0)
            {
                var batch = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                Array.Sort(batch, (a, b) =>
                {
                    int oa = a.Msgs.ExecutionOrder, ob = b.Msgs.ExecutionOrder;
                    if (oa != ob) return oa.CompareTo(ob);
                    return a.m_Seq.CompareTo(b.m_Seq);
                });
                foreach (var mb in batch)
                {
                    mb.m_StartScheduled = false;
                    if (mb.m_Destroyed || mb.m_Started) continue;
                    if (!mb.m_IsEnabledActive) continue; // rescheduled when enabled again
                    mb.m_Started = true;
                    var start = mb.Msgs.Start;
                    if (start == null) continue;
                    var result = Messages.Call(mb, start);
                    if (result is System.Collections.IEnumerator routine && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                        CoroutineRunner.Start(mb, routine);
                }
            }
        }

        // ================= the frame =================

        /// <summary>Runs one frame of deltaSeconds of (host) real time, in Unity's order.</summary>
        public static void Frame(float deltaSeconds)
        {
            if (s_InFrame) throw new InvalidOperationException("EngineLoop.Frame is not reentrant.");
            s_InFrame = true;
            try
            {
                RunInitializersIfNeeded();
                FrameCore(deltaSeconds);
            }
            finally
            {
                s_InFrame = false;
                Time.s_InFixedStep = false;
            }
        }

        static void FrameCore(float deltaSeconds)
        {
            if (deltaSeconds < 0f || float.IsNaN(deltaSeconds)) deltaSeconds = 0f;
            // --- time ---
            Time.s_FrameCount++;
            Time.s_RealTime += deltaSeconds;
            float unscaled = Time.s_CaptureFramerate > 0 ? 1f / Time.s_CaptureFramerate : deltaSeconds;
            Time.s_UnscaledDeltaTime = unscaled;
            Time.s_UnscaledTime += unscaled;
            float clamped = Math.Min(unscaled, Time.s_MaximumDeltaTime);
            float dt = clamped * Time.s_TimeScale;
            Time.s_DeltaTime = dt;
            Time.s_Time += dt;
            Time.s_SmoothDeltaTime = Time.s_FrameCount <= 1 ? dt : Time.s_SmoothDeltaTime + (dt - Time.s_SmoothDeltaTime) * 0.2f;

            // --- input ---
            try { Input.BeginFrame(); } catch (Exception e) { Debug.LogException(e); }

            // --- Start of behaviours enabled since the last frame (before their first FixedUpdate) ---
            RunPendingStarts();

            // --- fixed steps ---
            double fdt = Time.s_FixedDeltaTime;
            while (Time.s_FixedTime + fdt <= Time.s_Time + 1e-9)
            {
                Time.s_FixedTime += fdt;
                Time.s_FixedUnscaledTime += Time.s_TimeScale > 0f ? fdt / Time.s_TimeScale : fdt;
                Time.s_InFixedStep = true;
                try
                {
                    foreach (var mb in Behaviours())
                    {
                        if (!mb.m_IsEnabledActive || !mb.m_Started || mb.m_Destroyed) continue;
                        var m = mb.Msgs.FixedUpdate;
                        if (m != null) Messages.Call(mb, m);
                    }
                    try { Physics.FixedStep((float)fdt); } catch (Exception e) { Debug.LogException(e); }
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
                RunPendingStarts();
            }
            if (Time.s_TimeScale == 0f) Time.s_FixedTime = Time.s_Time;

            // --- Update ---
            RunPendingStarts();
            foreach (var mb in Behaviours())
            {
                if (!mb.m_IsEnabledActive || !mb.m_Started || mb.m_Destroyed) continue;
                var m = mb.Msgs.Update;
                if (m != null) Messages.Call(mb, m);
            }

            // --- coroutines (null, WaitForSeconds, custom yields...) ---
            CoroutineRunner.RunFramePhase();

            // --- LateUpdate ---
            foreach (var mb in Behaviours())
            {
                if (!mb.m_IsEnabledActive || !mb.m_Started || mb.m_Destroyed) continue;
                var m = mb.Msgs.LateUpdate;
                if (m != null) Messages.Call(mb, m);
            }

            // --- end of frame ---
            CoroutineRunner.RunEndOfFramePhase();
            RunPendingDestroys();
            SceneManager.ProcessPendingLoad();
        }

        static void RunPendingDestroys()
        {
            if (s_PendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < s_PendingDestroy.Count; i++)
            {
                if (s_PendingDestroy[i].due <= Time.s_Time + 1e-9)
                {
                    due.Add(s_PendingDestroy[i].obj);
                    s_PendingDestroy.RemoveAt(i);
                    i--;
                }
            }
            foreach (var o in due) Object.DestroyNow(o);
        }

        /// <summary>Runs frames of 1/fps seconds for the given simulated time (or until Quit was requested).</summary>
        public static void RunFor(float seconds, float fps = 60f)
        {
            if (fps <= 0f) fps = 60f;
            int frames = (int)Math.Ceiling(seconds * fps - 1e-6);
            float dt = 1f / fps;
            for (int i = 0; i < frames && !QuitRequested; i++) Frame(dt);
        }

        // ================= scenes =================

        /// <summary>Registers a scene builder: SceneManager.LoadScene(name) runs it (build index = registration order).</summary>
        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        // ================= RuntimeInitializeOnLoadMethod =================

        /// <summary>
        /// Calls the [RuntimeInitializeOnLoadMethod] static methods of the loaded assemblies, once (again after Reset):
        /// all but AfterSceneLoad before the first scene load, AfterSceneLoad after it.
        /// </summary>
        internal static void RunInitializersIfNeeded()
        {
            if (s_InitializersRun) return;
            s_InitializersRun = true;
            foreach (var mi in FindInitializers(false)) Messages_CallStatic(mi);
        }

        internal static void RunAfterSceneLoadInitializers()
        {
            foreach (var mi in FindInitializers(true)) Messages_CallStatic(mi);
        }

        static bool s_AfterSceneLoadRun;
        internal static bool TakeAfterSceneLoadTurn()
        {
            if (s_AfterSceneLoadRun) return false;
            s_AfterSceneLoadRun = true;
            return true;
        }

        static List<MethodInfo> FindInitializers(bool afterSceneLoad)
        {
            var list = new List<(int order, MethodInfo mi)>();
            var self = typeof(EngineLoop).Assembly;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic) continue;
                bool refs = asm == self;
                if (!refs)
                    foreach (var r in asm.GetReferencedAssemblies())
                        if (r.Name == self.GetName().Name) { refs = true; break; }
                if (!refs) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var t in types)
                {
                    foreach (var mi in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = mi.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || mi.GetParameters().Length != 0 || mi.ContainsGenericParameters) continue;
                        bool after = a.loadType == RuntimeInitializeLoadType.AfterSceneLoad;
                        if (after != afterSceneLoad) continue;
                        int order = a.loadType switch
                        {
                            RuntimeInitializeLoadType.SubsystemRegistration => 0,
                            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
                            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
                            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
                            _ => 4,
                        };
                        list.Add((order, mi));
                    }
                }
            }
            list.Sort((x, y) => x.order.CompareTo(y.order));
            return list.ConvertAll(x => x.mi);
        }

        static void Messages_CallStatic(MethodInfo mi)
        {
            try { mi.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ================= host controls =================

        /// <summary>Destroys everything (DontDestroyOnLoad and prefabs too) and resets time, input, resources and prefs.</summary>
        public static void Reset()
        {
            foreach (var g in s_GameObjects.ToArray())
                if (!g.m_Destroyed && g.m_Transform.m_Parent == null) Object.DestroyNow(g);
            foreach (var g in s_GameObjects.ToArray())
                if (!g.m_Destroyed) Object.DestroyNow(g);
            foreach (var a in s_Assets.ToArray()) a.m_Destroyed = true;
            s_Assets.Clear();
            s_Components.Clear();
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_BehaviourSnapshot = new MonoBehaviour[0];
            s_BehavioursDirty = false;
            s_TypeCache.Clear();
            s_Version++;
            s_PendingStart.Clear();
            s_PendingDestroy.Clear();
            CoroutineRunner.Clear();
            SceneManager.ResetState();
            Time.ResetState();
            try { Input.ResetState(); } catch (Exception e) { Debug.LogException(e); }
            try { Physics.ResetState(); } catch (Exception e) { Debug.LogException(e); }
            Resources.ResetState();
            PlayerPrefs.ResetState();
            Screen.ResetState();
            Application.ResetState();
            QuitRequested = false;
            s_InitializersRun = false;
            s_AfterSceneLoadRun = false;
        }

        /// <summary>What Application.Quit does: OnApplicationQuit on every behaviour, then QuitRequested.</summary>
        public static void Quit()
        {
            if (QuitRequested) return;
            foreach (var mb in Behaviours())
            {
                if (mb.m_Destroyed || !mb.m_Awoken) continue;
                var m = mb.Msgs.OnApplicationQuit;
                if (m != null) Messages.Call(mb, m);
            }
            PlayerPrefs.Save();
            QuitRequested = true;
            // Then the player unloads everything, so OnDisable/OnDestroy run as at a scene change.
            foreach (var g in s_GameObjects.ToArray())
                if (!g.m_Destroyed && g.m_Transform.m_Parent == null) Object.DestroyNow(g);
        }

        public static void SetDataPaths(string persistentDataPath, string dataPath)
        {
            Application.s_PersistentDataPath = persistentDataPath ?? "";
            Application.s_DataPath = dataPath ?? "";
            PlayerPrefs.ResetState();
        }
    }
}
