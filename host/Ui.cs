/*
 * Creates the UI building blocks the scene builders use. Every widget is a GameObject with a
 * RectTransform, parented under the given transform, with its components added and its callbacks
 * hooked. Buttons, sliders and toggles each get a child Text named "Label" made by Label. All
 * Labels share one built-in font, loaded the first time a label needs it.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRShooter.Host
{
    /// <summary>
    /// The widgets a scene author drops into a scene, in their plainest form, wired as the
    /// inspector would wire them.
    /// </summary>
    public static class Ui
    {
        static Font _font;
        /// <summary>
        /// The font is loaded once and cached. Unity's null check also reloads it if the cached
        /// font has been destroyed.
        /// </summary>
        static Font Font => _font != null ? _font : (_font = Resources.GetBuiltinResource<Font>("Arial.ttf"));

        public static GameObject Node(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the local position, rotation and scale instead of preserving the
            // world placement. A null parent leaves the node at the scene root.
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public static Canvas Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            // An overlay canvas is drawn over the camera's view. Between overlay canvases, the
            // higher sortingOrder draws on top.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static void EventSystem()
        {
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            // Buttons, sliders and toggles receive no pointer or key events unless an EventSystem
            // with an input module is in the scene.
            go.AddComponent<StandaloneInputModule>();
        }

        public static Text Label(Transform parent, string name, string text, int size = 32)
        {
            var label = Node(parent, name).AddComponent<Text>();
            label.font = Font;
            label.fontSize = size;
            label.alignment = TextAnchor.MiddleCenter;
            label.text = text;
            return label;
        }

        public static Button Button(Transform parent, string label, UnityAction onClick, string name = null)
        {
            // The node is named after the label text unless a name is given. For example, stage
            // buttons show "1" but are named "Stage01".
            GameObject go = Node(parent, name ?? label);
            var image = go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            // Linking the Image as the target graphic lets the button tint it for its press and
            // highlight states.
            button.targetGraphic = image;
            Label(go.transform, "Label", label);
            // A null onClick gives a button that only displays.
            if (onClick != null) button.onClick.AddListener(onClick);
            return button;
        }

        public static Slider Slider(Transform parent, string name, float min, float max, UnityAction<float> onChange)
        {
            GameObject row = Node(parent, name + " Row");
            // The visible caption is the upper-cased name, so "Sfx" shows as "SFX" in a row named
            // "Sfx Row" above a slider node named "Sfx".
            Label(row.transform, "Label", name.ToUpperInvariant(), 24);
            var slider = Node(row.transform, name).AddComponent<Slider>();
            slider.minValue = min;
            slider.maxValue = max;
            slider.onValueChanged.AddListener(onChange);
            return slider;
        }

        public static Toggle Toggle(Transform parent, string label, UnityAction<bool> onChange)
        {
            GameObject go = Node(parent, label);
            var toggle = go.AddComponent<Toggle>();
            Label(go.transform, "Label", label, 24);
            toggle.onValueChanged.AddListener(onChange);
            return toggle;
        }
    }
}
