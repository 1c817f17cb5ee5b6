// Stand-in of the Unity engine (plain, no renderer): UnityEngine.UI widgets as data with their events
// (Graphic, Text, Image, Outline, Selectable with arrow-key navigation, Button, Slider, Toggle, InputField, CanvasScaler,
// GraphicRaycaster).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    // ------------------------------------------------------------------
    // Graphics
    // ------------------------------------------------------------------

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        // AddComponent gives the object a RectTransform first (RequireComponent).
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        [SerializeField] private float m_LineSpacing = 1f;
        [SerializeField] protected string m_Text = string.Empty;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? string.Empty;
        }

        public Font font
        {
            get => m_Font;
            set => m_Font = value;
        }

        public int fontSize
        {
            get => m_FontSize;
            set => m_FontSize = value;
        }

        public FontStyle fontStyle
        {
            get => m_FontStyle;
            set => m_FontStyle = value;
        }

        public TextAnchor alignment
        {
            get => m_Alignment;
            set => m_Alignment = value;
        }

        public bool supportRichText
        {
            get => m_RichText;
            set => m_RichText = value;
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get => m_HorizontalOverflow;
            set => m_HorizontalOverflow = value;
        }

        public VerticalWrapMode verticalOverflow
        {
            get => m_VerticalOverflow;
            set => m_VerticalOverflow = value;
        }

        public float lineSpacing
        {
            get => m_LineSpacing;
            set => m_LineSpacing = value;
        }
    }

    public class Image : Graphic
    {
        /// <summary>
        /// Only Simple and Filled are declared, so Filled is 1 here, while Unity's Image.Type has
        /// Sliced and Tiled between them and gives Filled the value 3; FillMethod and
        /// OriginHorizontal hold one member each.
        /// </summary>
        public enum Type
        {
            Simple,
            Filled
        }

        public enum FillMethod
        {
            Horizontal
        }

        public enum OriginHorizontal { Left }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private FillMethod m_FillMethod;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private int m_FillOrigin;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        public Type type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public FillMethod fillMethod
        {
            get => m_FillMethod;
            set => m_FillMethod = value;
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public int fillOrigin
        {
            get => m_FillOrigin;
            set => m_FillOrigin = value;
        }
    }

    // ------------------------------------------------------------------
    // Mesh effects
    // ------------------------------------------------------------------

    public class Outline : UIBehaviour
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor
        {
            get => m_EffectColor;
            set => m_EffectColor = value;
        }

        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            set => m_EffectDistance = value;
        }
    }

    // ------------------------------------------------------------------
    // Selectables
    // ------------------------------------------------------------------

    /// <summary>Tints a selectable is given (kept, not drawn).</summary>
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
    }

    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, ISelectHandler
    {
        private static readonly List<Selectable> s_Selectables = new List<Selectable>();

        [SerializeField] private bool m_Interactable = true;

        public ColorBlock colors { get; set; }

        public Graphic targetGraphic { get; set; }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject
                    && !EventSystem.current.alreadySelecting)
                    EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>Interactable, and no enabled CanvasGroup on it or above says otherwise.</summary>
        public bool IsInteractable()
        {
            if (!m_Interactable) return false;
            // Every enabled CanvasGroup up to the root counts here, where Unity stops the walk at
            // a group with ignoreParentGroups set.
            for (Transform t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Selectables.Contains(this)) s_Selectables.Add(this);
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            base.OnDisable();
        }

        /// <summary>
        /// Where an arrow key leads: of the other active, interactable selectables lying ahead in that direction, the
        /// one whose offset v gives the largest dot(dir, v) / |v|² (near and straight ahead beats far or off to a side).
        /// </summary>
        Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Selectable best = null;
            float bestScore = float.NegativeInfinity;
            foreach (Selectable other in s_Selectables)
            {
                if (other == null || other == this || !other.IsInteractable() || !other.IsActive()) continue;
                // Offsets run between transform positions and navigation modes are not checked,
                // where Unity measures from this rect's edge to the other's centre and skips
                // selectables whose navigation is None.
                Vector3 offset = other.transform.position - transform.position;
                float ahead = Vector3.Dot(dir, offset);
                if (ahead <= 0f) continue;
                float score = ahead / offset.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = other; }
            }
            return best;
        }

        public void OnMove(AxisEventData eventData)
        {
            Vector3 dir;
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: dir = Vector3.left; break;
                case MoveDirection.Right: dir = Vector3.right; break;
                case MoveDirection.Up: dir = Vector3.up; break;
                case MoveDirection.Down: dir = Vector3.down; break;
                default: return;
            }
            Selectable next = FindSelectable(transform.rotation * dir);
            if (next == null) return;
            eventData.selectedObject = next.gameObject;
            eventData.Use();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Any pointer button selects here; Unity's Selectable returns unless the left button
            // went down.
            if (IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get
            {
                if (m_OnClick == null) m_OnClick = new ButtonClickedEvent();
                return m_OnClick;
            }
            set => m_OnClick = value;
        }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        /// <summary>
        /// Any button's click presses it here; Unity's Button ignores all but left clicks.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => Press();

        public void OnSubmit(BaseEventData eventData) => Press();
    }

    /// <summary>
    /// No drag or pointer handling is given and arrow keys reach Selectable.OnMove, so the value
    /// changes only from code, unlike Unity's Slider, which is dragged and stepped by keys along
    /// its axis.
    /// </summary>
    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        // A new range clamps the value into it.
        public float minValue
        {
            get => m_MinValue;
            set
            {
                m_MinValue = value;
                Set(m_Value);
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                m_MaxValue = value;
                Set(m_Value);
            }
        }

        public float value
        {
            get => m_Value;
            set => Set(value);
        }

        public SliderEvent onValueChanged => m_OnValueChanged;

        void Set(float input)
        {
            float clamped = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == clamped) return;
            m_Value = clamped;
            onValueChanged.Invoke(clamped);
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        [SerializeField] private bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged?.Invoke(m_IsOn);
            }
        }

        void Flip()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }

        /// <summary>
        /// Any pointer button flips it and no ToggleGroup exists here; Unity's Toggle takes only
        /// left clicks and turns off the others of its group.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => Flip();

        public void OnSubmit(BaseEventData eventData) => Flip();
    }

    /// <summary>
    /// The legacy text field. Selecting, clicking or submitting on it starts an edit from the next frame; while it
    /// lasts, the characters typed (Input.inputString) are added, up to characterLimit. Deselecting or disabling the
    /// field ends the edit, and so does Escape, which puts back the text the edit began with; the end fires onEndEdit.
    /// </summary>
    public class InputField : Selectable, IDeselectHandler, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = "";
        [NonSerialized] private bool m_Editing;
        [NonSerialized] private bool m_EditNextFrame;
        [NonSerialized] private string m_TextBefore = "";

        public Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        /// <summary>At most characterLimit characters when that is above 0.</summary>
        public int characterLimit { get; set; }

        public SubmitEvent onEndEdit { get; } = new SubmitEvent();

        public string text
        {
            get => m_Text;
            set
            {
                m_Text = value ?? "";
                if (characterLimit > 0 && m_Text.Length > characterLimit) m_Text = m_Text.Substring(0, characterLimit);
            }
        }

        void EditNextFrame()
        {
            if (IsActive() && IsInteractable() && !m_Editing) m_EditNextFrame = true;
        }

        void EndEdit(bool restore)
        {
            if (!m_Editing) return;
            m_Editing = false;
            if (restore) text = m_TextBefore;
            onEndEdit.Invoke(m_Text);
        }

        protected override void OnDisable()
        {
            EndEdit(false);
            base.OnDisable();
        }

        void LateUpdate()
        {
            if (m_EditNextFrame)
            {
                m_EditNextFrame = false;
                m_Editing = true;
                m_TextBefore = m_Text;
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
                return;
            }
            if (!m_Editing) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                EndEdit(true);
                return;
            }
            // Control characters are dropped, so Backspace deletes nothing and Return does not end
            // the edit, unlike Unity's single-line InputField; characters only ever go on the end.
            foreach (char c in Input.inputString)
                if (!char.IsControl(c) && (characterLimit <= 0 || m_Text.Length < characterLimit)) text = m_Text + c;
        }

        public override void OnSelect(BaseEventData eventData) => EditNextFrame();

        public void OnDeselect(BaseEventData eventData) => EndEdit(false);

        public void OnPointerClick(PointerEventData eventData) => EditNextFrame();

        public void OnSubmit(BaseEventData eventData) => EditNextFrame();
    }

    // ------------------------------------------------------------------
    // Canvas helpers
    // ------------------------------------------------------------------

    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        [SerializeField] private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        [SerializeField] private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] private float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set => m_UiScaleMode = value; }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }

        /// <summary>
        /// The canvas scale at the current Screen size: 1 at constant pixel size; with the screen size, the screen's
        /// width and height over the reference ones, weighed together as w^(1-m) * h^m for m = matchWidthOrHeight.
        /// </summary>
        internal float ScaleFactor()
        {
            // Constant pixel size gives 1 here, where Unity uses the scaler's scaleFactor, and
            // Unity's Expand, Shrink and constant physical size options are absent.
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = Screen.width / m_ReferenceResolution.x, h = Screen.height / m_ReferenceResolution.y;
            return Mathf.Pow(w, 1f - m_MatchWidthOrHeight) * Mathf.Pow(h, m_MatchWidthOrHeight);
        }
    }

    /// <summary>Hits the graphics of its canvas under the pointer that take raycasts, ordered by the canvas's sorting order and their place in the hierarchy.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            Canvas.RefreshLayout(canvas);
            // Graphics under a nested canvas are taken too, where Unity's raycaster leaves them to
            // that canvas's own raycaster.
            var graphics = canvas.GetComponentsInChildren<Graphic>();
            for (int i = 0; i < graphics.Length; i++)
            {
                var g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || GroupBlocks(g.transform)
                    || !RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    depth = i,
                    sortingOrder = canvas.rootCanvas.sortingOrder
                });
            }
        }

        /// <summary>Whether an enabled CanvasGroup on t or above lets no raycasts through.</summary>
        static bool GroupBlocks(Transform t)
        {
            // A group with ignoreParentGroups does not end this walk, as it does in Unity.
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.blocksRaycasts) return true;
            return false;
        }
    }
}
