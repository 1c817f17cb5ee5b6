using System.Collections;
using UnityEngine;

namespace VRShooter.Core
{
    /// <summary>
    /// Shared timing utilities for arcade combat feedback. Runtime only.
    /// </summary>
    public sealed class GameplayFeedback : MonoBehaviour
    {
        /// <summary>
        /// Created on first use and kept across scene loads, so hit stops survive level changes.
        /// </summary>
        private static GameplayFeedback _instance;
        private float _restoreScale = 1f;
        private Coroutine _hitStopRoutine;

        private static GameplayFeedback Instance
        {
            get
            {
                if (_instance != null) return _instance;
                var go = new GameObject("~GameplayFeedback");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<GameplayFeedback>();
                return _instance;
            }
        }

        /// <summary>
        /// Brief global time slow on a *significant* hit. Ignores re-entry
        /// when timeScale is already near zero (pause/debug menus).
        /// </summary>
        public static void HitStop(float duration, float slowScale = 0.04f)
        {
            // Zero or negative durations and an already paused or near-zero time scale are
            // ignored, so a hit never overrides a pause.
            if (duration <= 0f || Time.timeScale <= 0.001f) return;
            // Outside play mode no coroutine host is created.
            if (!Application.isPlaying) return;
            Instance.StartHitStop(duration, slowScale);
        }

        private void StartHitStop(float duration, float slowScale)
        {
            if (_hitStopRoutine == null)
            {
                // Never capture an already-hit-stopped scale on an overlapping
                // hit (shotgun volleys): that leaves Time.timeScale stuck.
                _restoreScale = Time.timeScale;
            }
            else
            {
                // An overlapping hit restarts the timer but keeps the scale captured by the first
                // hit, so the later restore returns to the pre-hit value.
                StopCoroutine(_hitStopRoutine);
            }
            // The slow scale is clamped to 0.01–0.25, so a caller cannot freeze or barely slow
            // time.
            _hitStopRoutine = StartCoroutine(
                HitStopRoutine(duration, Mathf.Clamp(slowScale, 0.01f, 0.25f)));
        }

        private IEnumerator HitStopRoutine(float duration, float scale)
        {
            // Min never speeds time up when the current scale is already lower.
            Time.timeScale = Mathf.Min(Time.timeScale, scale);
            // Realtime wait, because scaled time is crawling at this point.
            yield return new WaitForSecondsRealtime(duration);
            // If something paused the game during the hit stop, the pause is left in place instead
            // of being restored.
            if (Time.timeScale > 0.001f)
                Time.timeScale = _restoreScale;
            _hitStopRoutine = null;
        }
    }
}
