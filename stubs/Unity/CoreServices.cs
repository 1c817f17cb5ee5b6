// Stand-in of the Unity engine (plain, no renderer): Debug, Application, Screen, QualitySettings, SystemInfo, LayerMask, Resources.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_Lock = new object();

        /// <summary>
        /// Text goes to standard output with a level prefix, unlike Unity, which sends it to its
        /// Console and log file.
        /// </summary>
        static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (s_Lock)
            {
                Console.Out.WriteLine(prefix + text);
                Console.Out.Flush();
            }
        }

        public static void Log(object message) => Write("[Log] ", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        /// <summary>
        /// The context object is ignored in this stub; in Unity it ties the message to that object
        /// in the Editor Console.
        /// </summary>
        public static void LogError(object message, Object context) => Write("[Error] ", message);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Write("[Error] ", exception.GetType().FullName + ": " + exception.Message + "\n" + exception.StackTrace);
        }
    }

    public static class Application
    {
        internal static string s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
        internal static string s_DataPath = Path.Combine(Path.GetTempPath(), "unity-standin", "Assets");

        public delegate void LowMemoryCallback();

        public static event LowMemoryCallback lowMemory;

        public static string persistentDataPath
        {
            get
            {
                // A folder under the system temp path, created on each read; Unity gives a
                // per-platform folder for the product.
                try { Directory.CreateDirectory(s_PersistentDataPath); } catch (Exception) { }
                return s_PersistentDataPath;
            }
        }

        public static string dataPath => s_DataPath;
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false in Edit mode.
        /// </summary>
        public static bool isPlaying => true;
        public static string productName { get; } = "VRShooter";
        public static string version { get; } = "1.0";
        public static string cloudProjectId => Environment.GetEnvironmentVariable("UNITY_CLOUD_PROJECT_ID") ?? "";

        static int s_TargetFrameRate = -1;
        public static int targetFrameRate
        {
            get => s_TargetFrameRate;
            set => s_TargetFrameRate = value;
        }

        public static void Quit() => EngineLoop.Quit();

        internal static void ResetState()
        {
            s_TargetFrameRate = -1;
        }
    }

    public static class Screen
    {
        static int s_Width = 1920, s_Height = 1080;

        public static int width => s_Width;
        public static int height => s_Height;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = Math.Max(1, width);
            s_Height = Math.Max(1, height);
        }

        internal static void ResetState()
        {
            s_Width = 1920;
            s_Height = 1080;
            sleepTimeout = SleepTimeout.SystemSetting;
        }
    }

    public static class QualitySettings
    {
        static readonly string[] s_Names = { "Low", "Medium", "High" };

        public static string[] names => (string[])s_Names.Clone();

        // Nothing in the stand-in depends on the level.
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always false in this stub, unlike Unity, which reports whether the device has a
        /// gyroscope.
        /// </summary>
        public static bool supportsGyroscope => false;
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

        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < 32; i++)
                if (s_Names[i] == layerName) return i;
            return -1;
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

        /// <summary>
        /// Collects synchronously and returns nothing, unlike Unity, which returns an
        /// AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() => GC.Collect();

        internal static void ResetState()
        {
            s_Registry.Clear();
            s_Builtin.Clear();
        }
    }
}
