// Stand-in of the Unity engine (plain, no renderer): UnityEngine.EventSystems (UIBehaviour, EventSystem, the standalone
// input module, event data, the handler interfaces the UI implements, EventTrigger).
//
// Each frame the current EventSystem's StandaloneInputModule reads the stand-in's legacy Input. The object under the
// mouse (or under the first finger while it is down) is the topmost Graphic that a GraphicRaycaster hits; it and its
// parents get pointer enter, and exit once the pointer has left them. Down, up and click go to the nearest object up
// from it that takes them, and a click only when the button comes up over the object it went down on. The arrows or
// stick send Move to the selected object (once, then repeating while held), and the Submit button sends it Submit.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    // ------------------------------------------------------------------
    // Event data
    // ------------------------------------------------------------------

    public class BaseEventData
    {
        private readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }

        /// <summary>Set by a handler that took the event.</summary>
        public bool used { get; private set; }
        public void Use() => used = true;

        public GameObject selectedObject
        {
            get => m_EventSystem != null ? m_EventSystem.currentSelectedGameObject : null;
            set { if (m_EventSystem != null) m_EventSystem.SetSelectedGameObject(value, this); }
        }
    }

    public enum MoveDirection
    {
        Left,
        Up,
        Right,
        Down,
        None
    }

    public class AxisEventData : BaseEventData
    {
        public MoveDirection moveDir { get; set; }

        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    /// <summary>One graphic under the pointer, as a raycaster reports it.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject;
        public int depth;
        public int sortingOrder;
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3
    }

    // ------------------------------------------------------------------
    // Handler interfaces
    // ------------------------------------------------------------------

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    /// <summary>Sends an event to the enabled components of an active object that take it.</summary>
    static class Handlers
    {
        static IEnumerable<T> Of<T>(GameObject go) where T : class, IEventSystemHandler
        {
            if (go == null || !go.activeInHierarchy) yield break;
            foreach (T handler in go.GetComponents<T>())
                if (!(handler is Behaviour b) || b.isActiveAndEnabled) yield return handler;
        }

        public static void Send<T>(GameObject target, Action<T> call) where T : class, IEventSystemHandler
        {
            foreach (T handler in Of<T>(target))
            {
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>The object itself or its nearest parent with an enabled component that takes T.</summary>
        public static GameObject Owner<T>(GameObject target) where T : class, IEventSystemHandler
        {
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
                foreach (T _ in Of<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    // ------------------------------------------------------------------
    // EventSystem
    // ------------------------------------------------------------------

    [DisallowMultipleComponent]
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Enabled = new List<EventSystem>();

        [NonSerialized] private GameObject m_Selected;
        [NonSerialized] private bool m_Selecting;

        /// <summary>The first EventSystem enabled of those still enabled.</summary>
        public static EventSystem current
        {
            get
            {
                s_Enabled.RemoveAll(e => e == null);
                return s_Enabled.Count > 0 ? s_Enabled[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => m_Selected;

        /// <summary>True while Deselect / Select handlers run; a selection asked for then is ignored.</summary>
        public bool alreadySelecting => m_Selecting;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData data)
        {
            if (m_Selecting || selected == m_Selected) return;
            m_Selecting = true;
            try
            {
                Handlers.Send<IDeselectHandler>(m_Selected, h => h.OnDeselect(data));
                m_Selected = selected;
                Handlers.Send<ISelectHandler>(selected, h => h.OnSelect(data));
            }
            finally
            {
                m_Selecting = false;
            }
        }

        /// <summary>The topmost graphic at the pointer over every active raycaster: the higher sorting order, then the
        /// one drawn later; null over nothing.</summary>
        internal GameObject GraphicAt(PointerEventData data)
        {
            var hits = new List<RaycastResult>();
            foreach (var r in Object.LiveComponents<BaseRaycaster>())
                if (r.IsActive()) r.Raycast(data, hits);
            RaycastResult? top = null;
            foreach (var hit in hits)
            {
                if (top is RaycastResult t && (hit.sortingOrder, hit.depth).CompareTo((t.sortingOrder, t.depth)) <= 0)
                    continue;
                top = hit;
            }
            return top?.gameObject;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Enabled.Add(this);
        }

        protected override void OnDisable()
        {
            s_Enabled.Remove(this);
            base.OnDisable();
        }

        protected virtual void Update()
        {
            if (current != this) return;
            var module = GetComponent<StandaloneInputModule>();
            if (module != null && module.IsActive()) module.Process(this);
        }
    }

    // ------------------------------------------------------------------
    // Raycasters and the input module
    // ------------------------------------------------------------------

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    [RequireComponent(typeof(EventSystem))]
    public class StandaloneInputModule : UIBehaviour
    {
        const float FirstRepeat = 0.5f;
        const float Repeat = 0.1f;

        /// <summary>What one pointer (the mouse, or the first finger) is over and has pressed.</summary>
        class Pointer
        {
            public readonly List<GameObject> over = new List<GameObject>();
            public GameObject down;
            public GameObject click;
            public Vector2 position;
        }

        [NonSerialized] private readonly Pointer m_Mouse = new Pointer();
        [NonSerialized] private readonly Pointer m_Finger = new Pointer();
        [NonSerialized] private bool m_FingerDown;
        [NonSerialized] private MoveDirection m_Held = MoveDirection.None;
        [NonSerialized] private float m_NextMove;

        internal void Process(EventSystem system)
        {
            GameObject selected = system.currentSelectedGameObject;
            if (!Move(system, selected) && selected != null && Input.GetButtonDown("Submit"))
                Handlers.Send<ISubmitHandler>(selected, h => h.OnSubmit(new BaseEventData(system)));

            if (Input.touchCount > 0)
            {
                Touch touch = Input.GetTouch(0);
                bool began = touch.phase == TouchPhase.Began;
                bool ended = touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled;
                m_Finger.position = touch.position;
                var data = Data(system, m_Finger);
                GameObject target = system.GraphicAt(data);
                if (began) { m_FingerDown = true; Hover(m_Finger, target, data); }
                Press(system, m_Finger, target, data, began, ended);
                if (ended) { m_FingerDown = false; Hover(m_Finger, null, data); }
            }
            else if (m_FingerDown)
            {
                // The finger went without an Ended phase: it is let go where it was.
                m_FingerDown = false;
                var data = Data(system, m_Finger);
                Press(system, m_Finger, system.GraphicAt(data), data, false, true);
                Hover(m_Finger, null, data);
            }
            else
            {
                m_Mouse.position = Input.mousePosition;
                var data = Data(system, m_Mouse);
                GameObject target = system.GraphicAt(data);
                Hover(m_Mouse, target, data);
                Press(system, m_Mouse, target, data, Input.GetMouseButtonDown(0), Input.GetMouseButtonUp(0));
            }
        }

        static PointerEventData Data(EventSystem system, Pointer pointer) =>
            new PointerEventData(system) { position = pointer.position };

        /// <summary>Exit to the objects the pointer is no longer over, enter to the target and those of its parents it
        /// was not over yet.</summary>
        static void Hover(Pointer pointer, GameObject target, PointerEventData data)
        {
            var now = new List<GameObject>();
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (var left in pointer.over)
                if (!now.Contains(left)) Handlers.Send<IPointerExitHandler>(left, h => h.OnPointerExit(data));
            foreach (var entered in now)
                if (!pointer.over.Contains(entered)) Handlers.Send<IPointerEnterHandler>(entered, h => h.OnPointerEnter(data));
            pointer.over.Clear();
            pointer.over.AddRange(now);
        }

        static void Press(EventSystem system, Pointer pointer, GameObject target, PointerEventData data, bool pressed, bool released)
        {
            if (pressed)
            {
                // Pressing anything but the selected object drops the selection (a Selectable then selects itself).
                if (Handlers.Owner<ISelectHandler>(target) != system.currentSelectedGameObject)
                    system.SetSelectedGameObject(null, data);
                pointer.down = Handlers.Owner<IPointerDownHandler>(target);
                pointer.click = Handlers.Owner<IPointerClickHandler>(target);
                Handlers.Send<IPointerDownHandler>(pointer.down, h => h.OnPointerDown(data));
            }
            if (released)
            {
                Handlers.Send<IPointerUpHandler>(pointer.down, h => h.OnPointerUp(data));
                if (pointer.click != null && pointer.click == Handlers.Owner<IPointerClickHandler>(target))
                    Handlers.Send<IPointerClickHandler>(pointer.click, h => h.OnPointerClick(data));
                pointer.down = null;
                pointer.click = null;
            }
        }

        /// <summary>Arrows or stick: a Move to the selected object when a direction is taken, again after FirstRepeat
        /// seconds held, then every Repeat seconds. True when a handler used it.</summary>
        bool Move(EventSystem system, GameObject selected)
        {
            var axis = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
            MoveDirection dir = axis.x == 0f && axis.y == 0f ? MoveDirection.None
                : Mathf.Abs(axis.x) > Mathf.Abs(axis.y) ? (axis.x > 0f ? MoveDirection.Right : MoveDirection.Left)
                : (axis.y > 0f ? MoveDirection.Up : MoveDirection.Down);
            float time = Time.unscaledTime;
            if (dir == MoveDirection.None || selected == null) { m_Held = MoveDirection.None; return false; }
            if (dir == m_Held && time < m_NextMove) return false;
            m_NextMove = time + (dir == m_Held ? Repeat : FirstRepeat);
            m_Held = dir;
            var data = new AxisEventData(system) { moveDir = dir };
            Handlers.Send<IMoveHandler>(selected, h => h.OnMove(data));
            return data.used;
        }
    }

    // ------------------------------------------------------------------
    // EventTrigger
    // ------------------------------------------------------------------

    /// <summary>Runs its entries' callbacks for the pointer events they name.</summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] private List<Entry> m_Delegates = new List<Entry>();

        public List<Entry> triggers => m_Delegates;

        private void Run(EventTriggerType id, BaseEventData eventData)
        {
            for (int i = 0; i < m_Delegates.Count; i++)
                if (m_Delegates[i].eventID == id) m_Delegates[i].callback.Invoke(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData) => Run(EventTriggerType.PointerEnter, eventData);
        public void OnPointerExit(PointerEventData eventData) => Run(EventTriggerType.PointerExit, eventData);
        public void OnPointerDown(PointerEventData eventData) => Run(EventTriggerType.PointerDown, eventData);
        public void OnPointerUp(PointerEventData eventData) => Run(EventTriggerType.PointerUp, eventData);
    }
}
