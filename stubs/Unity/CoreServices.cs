// Stand-in of the Unity engine (plain, no renderer): Debug, Application, Screen, QualitySettings, SystemInfo, LayerMask, Resources.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();

        /// <summary>Stand-in only: every message also goes here (tests and the host may listen).</summary>
        public static event Action<LogType, string> messageLogged;

        public static bool isDebugBuild => true;

        static void Write(LogType type, string prefix, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + text);
                Console.Out.Flush();
            }
            messageLogged?.Invoke(type, text);
        }

        public static void Log(object message) => Write(LogType.Log, "[Log] ", message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, "[Log] ", message, context);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, "[Warning] ", message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, "[Warning] ", message, context);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, "[Error] ", message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, "[Error] ", message, context);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write(LogType.Exception, "[Error] ", exception.GetType().FullName + ": " + exception.Message + "\n" + exception.StackTrace, context);
        }

        public static void Assert(bool condition)
        {
            if (!condition) Write(LogType.Assert, "[Error] ", "Assertion failed", null);
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Write(LogType.Assert, "[Error] ", message, null);
        }

        public static void Assert(bool condition, object message, Object context)
        {
            if (!condition) Write(LogType.Assert, "[Error] ", message, context);
        }

        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2,
    }

    public static class Application
    {
        internal static string s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
        internal static string s_DataPath = Path.Combine(Path.GetTempPath(), "unity-standin", "Assets");

        public delegate void LowMemoryCallback();

        public static event LowMemoryCallback lowMemory;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        public static string persistentDataPath
        {
            get
            {
                try { Directory.CreateDirectory(s_PersistentDataPath); } catch (Exception) { }
                return s_PersistentDataPath;
            }
        }

        public static string dataPath => s_DataPath;
        public static string streamingAssetsPath => Path.Combine(s_DataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "unity-standin", "cache");
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool runInBackground { get; set; } = true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string productName { get; set; } = "VRShooter";
        public static string companyName { get; set; } = "DefaultCompany";
        public static string identifier { get; set; } = "com.DefaultCompany.VRShooter";
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2022.3.0f1";
        public static string cloudProjectId => Environment.GetEnvironmentVariable("UNITY_CLOUD_PROJECT_ID") ?? "";
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        static int s_TargetFrameRate = -1;
        public static int targetFrameRate
        {
            get => s_TargetFrameRate;
            set => s_TargetFrameRate = value;
        }

        public static void Quit() => EngineLoop.Quit();
        public static void Quit(int exitCode) => EngineLoop.Quit();

        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        internal static void RaiseQuitting()
        {
            var w = wantsToQuit;
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void RaiseLowMemory()
        {
            try { lowMemory?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ResetState()
        {
            s_TargetFrameRate = -1;
        }
    }

    public enum SystemLanguage
    {
        English = 10,
        Unknown = 42,
    }

    public static class Screen
    {
        static int s_Width = 1920, s_Height = 1080;

        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = Math.Max(1, width);
            s_Height = Math.Max(1, height);
            fullScreen = fullscreen;
        }

        public static void SetResolution(int width, int height, FullScreenMode mode) => SetResolution(width, height, mode != FullScreenMode.Windowed);

        internal static void ResetState()
        {
            s_Width = 1920;
            s_Height = 1080;
            sleepTimeout = SleepTimeout.SystemSetting;
        }
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5,
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    public static class QualitySettings
    {
        static readonly string[] s_Names = { "Low", "Medium", "High" };
        static int s_Level = 2;

        public static string[] names => (string[])s_Names.Clone();

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index < 0 || index >= s_Names.Length) return;
            s_Level = index;
        }

        public static int vSyncCount { get; set; }
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 40f;

        internal static void ResetState() { s_Level = 2; }
    }

    public static class SystemInfo
    {
        public static bool supportsGyroscope => false;
        public static bool supportsAccelerometer => false;
        public static bool supportsVibration => false;
        public static bool supportsInstancing => true;
        public static bool supportsComputeShaders => false;
        public static int systemMemorySize => 8192;
        public static int graphicsMemorySize => 2048;
        public static int processorCount => Environment.ProcessorCount;
        public static string deviceModel => "PC";
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => "standin-device";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string graphicsDeviceName => "Null Device";
        public static DeviceType deviceType => DeviceType.Desktop;
        public const string unsupportedIdentifier = "n/a";
    }

    public enum DeviceType
    {
        Unknown = 0,
        Handheld = 1,
        Console = 2,
        Desktop = 3,
    }

    public struct LayerMask
    {
        int m_Mask;

        static readonly string[] s_Names = BuildNames();

        static string[] BuildNames()
        {
            var n = new string[32];
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            // The project's layers (the names src asks for).
            n[8] = "Ground";
            n[9] = "Player";
            n[10] = "Monsters";
            n[11] = "Projectiles";
            n[12] = "Laser";
            n[13] = "Mushroom";
            n[14] = "KillCam";
            n[20] = "PlayerBody1";
            n[21] = "PlayerBody2";
            n[22] = "PlayerBody3";
            n[23] = "PlayerBody4";
            return n;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m;
            m.m_Mask = intVal;
            return m;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? (s_Names[layer] ?? "") : "";

        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < 32; i++)
                if (s_Names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l != -1) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registry = new Dictionary<string, Object>(StringComparer.Ordinal);
        static readonly Dictionary<string, Object> s_Builtin = new Dictionary<string, Object>(StringComparer.Ordinal);

        static string Normalize(string path)
        {
            if (path == null) return "";
            path = path.Replace('\\', '/').Trim('/');
            return path;
        }

        /// <summary>Stand-in only: the host puts an asset at a Resources path (without extension).</summary>
        public static void Register(string path, Object asset)
        {
            path = Normalize(path);
            if (asset == null) s_Registry.Remove(path);
            else s_Registry[path] = asset;
        }

        static Object Lookup(string path, Type type)
        {
            if (!s_Registry.TryGetValue(Normalize(path), out var o) || o == null) return null;
            if (type == null || type.IsInstanceOfType(o)) return o;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        public static T Load<T>(string path) where T : Object => Lookup(path, typeof(T)) as T;
        public static Object Load(string path) => Lookup(path, null);
        public static Object Load(string path, Type systemTypeInstance) => Lookup(path, systemTypeInstance);

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string p = Normalize(path);
            foreach (var kv in s_Registry)
            {
                if (p.Length > 0 && kv.Key != p && !kv.Key.StartsWith(p + "/", StringComparison.Ordinal)) continue;
                var o = Lookup(kv.Key, typeof(T)) as T;
                if (o != null) list.Add(o);
            }
            return list.ToArray();
        }

        public static Object[] LoadAll(string path) => LoadAll<Object>(path);

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest(Load<T>(path));
        public static ResourceRequest LoadAsync(string path) => new ResourceRequest(Load(path));

        /// <summary>Built-in resources (e.g. the "Arial.ttf" font): a registered one under that name, else a fresh default instance.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var reg = Lookup(path, typeof(T)) as T;
            if (reg != null) return reg;
            if (s_Builtin.TryGetValue(typeof(T).FullName + ":" + path, out var o) && o != null) return (T)o;
            T made = null;
            try { made = (T)Activator.CreateInstance(typeof(T), true); }
            catch (Exception) { }
            if (made == null) return null;
            made.name = Path.GetFileNameWithoutExtension(path);
            s_Builtin[typeof(T).FullName + ":" + path] = made;
            return made;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            return new AsyncOperation();
        }

        public static void UnloadAsset(Object assetToUnload) { }

        internal static void ResetState()
        {
            s_Registry.Clear();
            s_Builtin.Clear();
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        readonly Object m_Asset;
        internal ResourceRequest(Object asset) { m_Asset = asset; }
        public Object asset => m_Asset;
    }
}
