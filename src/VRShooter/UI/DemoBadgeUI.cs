/*
 * Adds title-screen corner labels under a given canvas at runtime. Attach creates the component as
 * a child of the canvas unless one already exists there. Awake then builds a top-left badge only
 * when GameFlavor.IsDemo is set, and a bottom-right build label in every case. Update fades the
 * badge's alpha up and down each frame whenever the badge exists.
 */
using UnityEngine;
using UnityEngine.UI;
using VRShooter.Core;

namespace VRShooter.UI
{
    /// <summary>
    /// Corner labels for the title screen: a pulsing demo badge in the top
    /// left (demo builds only) and the build number in the bottom right,
    /// shown on every build, demo and full.
    /// Self-contained: Attach creates this against a canvas at runtime, so
    /// there is no prefab or scene authoring to do.
    /// </summary>
    public sealed class DemoBadgeUI : MonoBehaviour
    {
        private Text _demoLabel;
        private Text _buildLabel;
        /// <summary>
        /// Unscaled seconds accumulated since the badge appeared; drives its pulse.
        /// </summary>
        private float _phase;

        public static DemoBadgeUI Attach(Canvas canvas)
        {
            if (canvas == null) return null;
            // Passing true also finds inactive badges, so Attach never adds a second one to the
            // same canvas. It returns null for a null canvas or when a badge already exists.
            if (canvas.GetComponentInChildren<DemoBadgeUI>(true) != null) return null;
            GameObject go = new GameObject("Badge UI", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            return go.AddComponent<DemoBadgeUI>();
        }

        private void Awake()
        {
            // In non-demo builds _demoLabel stays null, and Update checks for that to skip the
            // pulse.
            if (GameFlavor.IsDemo)
            {
                GameObject demoGo = new GameObject("Demo Badge", typeof(RectTransform));
                demoGo.transform.SetParent(transform, false);
                _demoLabel = demoGo.AddComponent<Text>();
                _demoLabel.font = ArcadeFont.Get();
                _demoLabel.fontSize = 86;
                _demoLabel.text = GameFlavor.TitleBadge;
                _demoLabel.color = Color.white;
                _demoLabel.alignment = TextAnchor.UpperLeft;
                _demoLabel.raycastTarget = false;
                _demoLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
                _demoLabel.verticalOverflow = VerticalWrapMode.Overflow;
                Outline demoOutline = demoGo.AddComponent<Outline>();
                demoOutline.effectColor = new Color(0f, 0f, 0f, 0.95f);
                demoOutline.effectDistance = new Vector2(4, -4);

                RectTransform demoRt = _demoLabel.rectTransform;
                demoRt.anchorMin = demoRt.anchorMax = new Vector2(0f, 1f);
                // Pivot and anchor both sit at the top-left corner, so the (44, -36) offset places
                // the label 44 units right of and 36 units below that corner.
                demoRt.pivot = new Vector2(0f, 1f);
                demoRt.anchoredPosition = new Vector2(44f, -36f);
                demoRt.sizeDelta = new Vector2(420f, 110f);
            }

            GameObject buildGo = new GameObject("Build Label", typeof(RectTransform));
            buildGo.transform.SetParent(transform, false);
            _buildLabel = buildGo.AddComponent<Text>();
            _buildLabel.font = ArcadeFont.Get();
            _buildLabel.fontSize = 24;
            _buildLabel.text = "Build " + 1;
            _buildLabel.color = Color.white;
            _buildLabel.alignment = TextAnchor.LowerRight;
            _buildLabel.raycastTarget = false;
            _buildLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            _buildLabel.verticalOverflow = VerticalWrapMode.Overflow;
            Outline buildOutline = buildGo.AddComponent<Outline>();
            buildOutline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            buildOutline.effectDistance = new Vector2(2, -2);

            RectTransform buildRt = _buildLabel.rectTransform;
            buildRt.anchorMin = buildRt.anchorMax = new Vector2(1f, 0f);
            // Mirrors the badge placement: pivot and anchor at the bottom-right corner, with a
            // (-44, 36) offset inset from it.
            buildRt.pivot = new Vector2(1f, 0f);
            buildRt.anchoredPosition = new Vector2(-44f, 36f);
            buildRt.sizeDelta = new Vector2(300f, 50f);
        }

        private void Update()
        {
            if (_demoLabel == null) return;
            _phase += Time.unscaledDeltaTime;
            // Alpha swings between 0.64 and 1.0, with one full cycle taking about 3.3 seconds (2π
            // / 1.9). Unscaled time keeps the badge pulsing when the time scale is zero.
            float alpha = 0.82f + Mathf.Sin(_phase * 1.9f) * 0.18f;
            _demoLabel.color = new Color(1f, 1f, 1f, alpha);
        }
    }
}
