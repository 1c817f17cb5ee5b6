/*
 * Creates one persistent object before the first scene loads, sets process-wide time, frame-rate,
 * screen-sleep and quality defaults, and writes the save whenever the app pauses, loses focus or
 * quits. Install runs automatically through the load attribute, and the static instance stops it
 * from building a second object. OnDestroy unhooks the low-memory handler only when the instance
 * being destroyed is that registered one.
 */
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Installs process-level runtime defaults before ordinary gameplay objects initialize.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class RuntimeBootstrap : MonoBehaviour
    {
        private static RuntimeBootstrap _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (_instance != null) return;

            var go = new GameObject("~RuntimeBootstrap");
            _instance = go.AddComponent<RuntimeBootstrap>();
            Object.DontDestroyOnLoad(go);

            Debug.Log($"[INFEST] INFEST-BUILD-STAMP-DEMO  product={Application.productName}  version={Application.version}  stages={VRShooter.Core.GameFlavor.TotalStages}");

            Time.timeScale = 1f;
            // Caps a frame's delta at 0.1 seconds, so after a long stall the game advances at most
            // a tenth of a second in one step.
            Time.maximumDeltaTime = 0.1f;
            Application.targetFrameRate = 60;
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            ApplyQualityPreference();
            Application.lowMemory += HandleLowMemory;
        }

        private static void ApplyQualityPreference()
        {
            // Reading Data here loads and normalises the save on first access, so the tier is
            // already within -1 up to the last quality index.
            var tier = VRShooter.Core.SaveSystem.Data.qualityTier;
            var maximum = Mathf.Max(0, QualitySettings.names.Length - 1);
            if (tier < 0)
                return; // keep the platform default

            QualitySettings.SetQualityLevel(Mathf.Clamp(tier, 0, maximum), true);
        }

        private static void HandleLowMemory()
        {
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
        }

        /// <summary>
        /// Saving on pause and on focus loss writes progress even if the process ends without
        /// OnApplicationQuit running.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused) VRShooter.Core.SaveSystem.Save();
        }

        private void OnApplicationFocus(bool focused)
        {
            if (!focused) VRShooter.Core.SaveSystem.Save();
        }

        private void OnApplicationQuit()
        {
            VRShooter.Core.SaveSystem.Save();
        }

        private void OnDestroy()
        {
            if (_instance != this) return;
            Application.lowMemory -= HandleLowMemory;
            _instance = null;
        }
    }
}
