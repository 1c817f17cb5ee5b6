// Stand-in of the Unity engine (plain, no renderer): scenes, loaded through builders the host registers.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    /// <summary>
    /// Only name and equality are given here; Unity's Scene also has buildIndex, path, isLoaded,
    /// rootCount, IsValid, GetRootGameObjects and the == and != operators, none of which exist in
    /// this stub.
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneManager.SceneData Data => SceneManager.GetData(m_Handle);

        public string name => Data?.Name;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    /// <summary>
    /// Unity's SceneManager also has LoadScene by build index, LoadSceneAsync, UnloadSceneAsync,
    /// SetActiveScene, GetSceneByName and sceneCount; this stub has only the string-named loads and
    /// GetActiveScene.
    /// </summary>
    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public string Name;
            public int BuildIndex;
            public int Handle;
            public bool Loaded;
        }

        internal const int DontDestroyOnLoadHandle = 1;
        const int FirstSceneHandle = 2;

        static readonly List<(string name, Action build)> s_Builders = new List<(string, Action)>();
        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static int s_NextHandle = FirstSceneHandle;
        static int s_ActiveHandle;
        static string s_PendingLoad;
        static LoadSceneMode s_PendingMode;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            ResetState();
        }

        internal static int ActiveHandle => s_ActiveHandle;

        internal static SceneData GetData(int handle) => s_Scenes.TryGetValue(handle, out var d) ? d : null;

        internal static void ResetState()
        {
            s_Scenes.Clear();
            s_Scenes[DontDestroyOnLoadHandle] = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1, Handle = DontDestroyOnLoadHandle, Loaded = true };
            // Before any load, objects go to an untitled scene (as in a fresh player before its first scene).
            s_NextHandle = FirstSceneHandle;
            var first = new SceneData { Name = "", BuildIndex = -1, Handle = s_NextHandle++, Loaded = true };
            s_Scenes[first.Handle] = first;
            s_ActiveHandle = first.Handle;
            s_PendingLoad = null;
            s_Loading = false;
        }

        internal static void Register(string name, Action build)
        {
            for (int i = 0; i < s_Builders.Count; i++)
            {
                if (s_Builders[i].name == name)
                {
                    s_Builders[i] = (name, build);
                    return;
                }
            }
            s_Builders.Add((name, build));
        }

        public static Scene GetActiveScene() => new Scene(s_ActiveHandle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (BuilderIndex(sceneName) < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
                return;
            }
            // Unity completes LoadScene in the next frame, never during the call; this stub builds
            // the scene at once when called outside a frame, so the new objects already exist when
            // LoadScene returns.
            s_PendingLoad = sceneName;
            s_PendingMode = mode;
            // Outside a frame (host start-up) the load happens right away; inside one, at the end of the frame.
            if (!EngineLoop.InFrame && !s_Loading)
                while (s_PendingLoad != null) ProcessPendingLoad();
        }

        static int BuilderIndex(string name)
        {
            if (name == null) return -1;
            for (int i = 0; i < s_Builders.Count; i++)
                if (s_Builders[i].name == name) return i;
            // Unity also accepts a scene path.
            string shortName = System.IO.Path.GetFileNameWithoutExtension(name);
            for (int i = 0; i < s_Builders.Count; i++)
                if (s_Builders[i].name == shortName) return i;
            return -1;
        }

        internal static void ProcessPendingLoad()
        {
            if (s_PendingLoad == null) return;
            string n = s_PendingLoad;
            var mode = s_PendingMode;
            s_PendingLoad = null;
            DoLoad(n, mode);
        }

        static bool s_Loading;

        static void DoLoad(string sceneName, LoadSceneMode mode)
        {
            s_Loading = true;
            try { DoLoadCore(sceneName, mode); }
            finally { s_Loading = false; }
        }

        static void DoLoadCore(string sceneName, LoadSceneMode mode)
        {
            int index = BuilderIndex(sceneName);
            if (index < 0) return;
            var (name, build) = s_Builders[index];

            if (mode == LoadSceneMode.Single)
            {
                // Unload every loaded scene but DontDestroyOnLoad: its roots are destroyed (OnDisable, OnDestroy).
                var unloaded = new List<SceneData>();
                foreach (var s in new List<SceneData>(s_Scenes.Values))
                {
                    if (s.Handle == DontDestroyOnLoadHandle || !s.Loaded) continue;
                    foreach (var root in EngineLoop.RootsOfScene(s.Handle)) Object.DestroyNow(root);
                    s.Loaded = false;
                    unloaded.Add(s);
                    s_Scenes.Remove(s.Handle);
                }
                foreach (var s in unloaded)
                {
                    try { sceneUnloaded?.Invoke(new Scene(s.Handle)); } catch (Exception e) { Debug.LogException(e); }
                }
            }

            var data = new SceneData { Name = name, BuildIndex = index, Handle = s_NextHandle++, Loaded = true };
            s_Scenes[data.Handle] = data;
            var previous = s_ActiveHandle;
            if (mode == LoadSceneMode.Single || GetData(s_ActiveHandle) == null) s_ActiveHandle = data.Handle;

            // The builder's objects are created in the new scene (Awake/OnEnable as they are made, Start next frame).
            int saved = s_ActiveHandle;
            s_ActiveHandle = data.Handle;
            // The first load runs the BeforeSceneLoad initializers; what they create lands in this scene.
            EngineLoop.RunInitializersIfNeeded();
            // As a scene file loads, every object and its inspector wiring stands before the first Awake.
            var made = new List<GameObject>();
            s_Building = true;
            try { build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally { s_Building = false; }
            foreach (var g in EngineLoop.AllGameObjects()) if (g.m_Loading) { g.m_Loading = false; made.Add(g); }
            foreach (var g in made)
                if (!g.m_Destroyed && g.m_Transform.m_Parent == null && g.activeInHierarchy) g.OnHierarchyActiveChanged(true);
            s_ActiveHandle = mode == LoadSceneMode.Single ? data.Handle : saved;

            if (previous != s_ActiveHandle)
            {
                try { activeSceneChanged?.Invoke(new Scene(previous), new Scene(s_ActiveHandle)); } catch (Exception e) { Debug.LogException(e); }
            }
            try { sceneLoaded?.Invoke(new Scene(data.Handle), mode); } catch (Exception e) { Debug.LogException(e); }
            if (EngineLoop.TakeAfterSceneLoadTurn()) EngineLoop.RunAfterSceneLoadInitializers();
        }

        internal static bool s_Building;
    }
}
