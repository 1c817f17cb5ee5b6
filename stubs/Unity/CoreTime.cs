// Stand-in of the Unity engine (plain, no renderer): Time, driven by EngineLoop (deterministic simulation time).
namespace UnityEngine
{
    public static class Time
    {
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_RealTime;
        internal static double s_FixedTime;
        internal static double s_FixedUnscaledTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static float s_SmoothDeltaTime;
        internal static float s_FixedDeltaTime = 0.02f;
        internal static float s_TimeScale = 1f;
        internal static float s_MaximumDeltaTime = 0.3333333f;
        internal static int s_CaptureFramerate;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;

        internal static void ResetState()
        {
            s_Time = s_UnscaledTime = s_RealTime = s_FixedTime = s_FixedUnscaledTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 0f;
            s_FixedDeltaTime = 0.02f;
            s_TimeScale = 1f;
            s_MaximumDeltaTime = 0.3333333f;
            s_CaptureFramerate = 0;
            s_FrameCount = 0;
            s_InFixedStep = false;
        }

        public static float time => s_InFixedStep ? (float)s_FixedTime : (float)s_Time;
        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// Simulated seconds from EngineLoop, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_RealTime;
        public static int frameCount => s_FrameCount;

        public static float fixedDeltaTime
        {
            get => s_FixedDeltaTime;
            set => s_FixedDeltaTime = value < 0.0001f ? 0.0001f : value;
        }

        public static float timeScale
        {
            get => s_TimeScale;
            set
            {
                if (value < 0f || float.IsNaN(value))
                {
                    Debug.LogError("Time.timeScale is out of range. The value cannot be negative.");
                    return;
                }
                s_TimeScale = value > 100f ? 100f : value;
            }
        }

        public static float maximumDeltaTime
        {
            get => s_MaximumDeltaTime;
            set => s_MaximumDeltaTime = value < s_FixedDeltaTime ? s_FixedDeltaTime : value;
        }

        public static int captureFramerate
        {
            get => s_CaptureFramerate;
            set => s_CaptureFramerate = value < 0 ? 0 : value;
        }
    }
}
