// Stand-in for UnityEngine.EventSystems (Unity engine, not rebuilt): selection, pointer hover/click from Input over UI raycasts, EventTrigger.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        [NonSerialized] private GameObject selected;
        [NonSerialized] private bool selecting;

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
        }
        public GameObject currentSelectedGameObject => selected;

        protected override void OnEnable()
        {
            systems.Add(this);
        }

        protected override void OnDisable()
        {
            systems.Remove(this);
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelected(selected, new BaseEventData(this));
        }

        internal void SetSelected(GameObject _go, BaseEventData _data)
        {
            if (selecting || _go == selected)
            {
                return;
            }
            selecting = true;
            try
            {
                Send<IDeselectHandler>(selected, h => h.OnDeselect(_data));
                selected = _go;
                Send<ISelectHandler>(selected, h => h.OnSelect(_data));
            }
            finally
            {
                selecting = false;
            }
        }

        protected virtual void Update()
        {
            StandaloneInputModule module = GetComponent<StandaloneInputModule>();
            if (current == this && module != null && module.isActiveAndEnabled)
            {
                module.Process(this);
            }
        }

        internal static List<GameObject> Chain(GameObject _go)
        {
            List<GameObject> list = new List<GameObject>();
            for (Transform t = _go != null ? _go.transform : null; t != null; t = t.parent)
            {
                list.Add(t.gameObject);
            }
            return list;
        }

        internal static GameObject Handler<T>(GameObject _go) where T : class
        {
            foreach (GameObject g in Chain(_go))
            {
                foreach (Component c in g.components)
                {
                    if (c is T && c is MonoBehaviour m && m.isActiveAndEnabled) return g;
                }
            }
            return null;
        }

        internal static void Send<T>(GameObject _go, Action<T> _call) where T : class
        {
            if (_go == null)
            {
                return;
            }
            foreach (Component c in _go.components.ToArray())
            {
                if (c is T h && c is MonoBehaviour m && m.isActiveAndEnabled)
                {
                    try
                    {
                        _call(h);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    public class StandaloneInputModule : UIBehaviour
    {
        [NonSerialized] private GameObject hovered;
        [NonSerialized] private GameObject pressed;

        // Hover enter/exit over the topmost UI hit, selection on press, click on release over the same handler.
        internal void Process(EventSystem _system)
        {
            PointerEventData data = new PointerEventData(_system) { position = Input.mousePosition };
            List<RaycastResult> hits = new List<RaycastResult>();
            foreach (GraphicRaycaster r in GraphicRaycaster.active.ToArray())
            {
                if (r != null) r.Raycast(data, hits);
            }
            GameObject over = hits.Count > 0 ? hits[0].gameObject : null;
            if (over != hovered)
            {
                List<GameObject> before = EventSystem.Chain(hovered), after = EventSystem.Chain(over);
                hovered = over;
                foreach (GameObject g in before)
                {
                    if (!after.Contains(g)) EventSystem.Send<IPointerExitHandler>(g, h => h.OnPointerExit(data));
                }
                foreach (GameObject g in after)
                {
                    if (!before.Contains(g)) EventSystem.Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
                }
            }
            if (Input.GetMouseButtonDown(0))
            {
                GameObject sel = EventSystem.Handler<ISelectHandler>(over);
                Selectable s = sel != null ? sel.GetComponent<Selectable>() : null;
                _system.SetSelected(s != null && s.IsInteractable() ? sel : null, data);
                pressed = EventSystem.Handler<IPointerClickHandler>(over);
            }
            if (Input.GetMouseButtonUp(0))
            {
                if (pressed != null && pressed == EventSystem.Handler<IPointerClickHandler>(over))
                {
                    EventSystem.Send<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
                }
                pressed = null;
            }
        }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerClick = 4
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] private List<Entry> m_Delegates = new List<Entry>();

        public List<Entry> triggers
        {
            get { return m_Delegates ?? (m_Delegates = new List<Entry>()); }
        }

        private void Execute(EventTriggerType _id, BaseEventData _data)
        {
            foreach (Entry e in triggers.ToArray())
            {
                if (e.eventID == _id) e.callback?.Invoke(_data);
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
    }
}
