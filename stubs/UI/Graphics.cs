// Stand-in for Unity's UI graphics (Canvas, CanvasGroup, Graphic, Image, RawImage, Text, GraphicRaycaster; Unity engine, not rebuilt): plain holders, no drawing; raycasts test rect bounds.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        private enum RenderMode
        {
            ScreenSpaceOverlay,
            ScreenSpaceCamera,
            WorldSpace
        }

        [SerializeField] private RenderMode m_RenderMode;
        [SerializeField] private float m_ScaleFactor = 1f;

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set
            {
                m_ScaleFactor = value;
                Fit();
            }
        }

        // A root screen-space canvas covers the screen at its scale, so the world positions of its children are screen pixels.
        internal void Fit()
        {
            if (m_RenderMode == RenderMode.WorldSpace || transform.parent != null || m_ScaleFactor <= 0f)
            {
                return;
            }
            transform.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
            if (transform is RectTransform rt)
            {
                rt.sizeDelta = new Vector2(Screen.width / m_ScaleFactor, Screen.height / m_ScaleFactor);
                rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;

        public float alpha { get { return m_Alpha; } set { m_Alpha = value; } }
        internal bool interactable => m_Interactable;
        internal bool blocksRaycasts => m_BlocksRaycasts;

        internal static bool AllAllow(Transform _from, Func<CanvasGroup, bool> _allow)
        {
            for (Transform t = _from; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.components)
                {
                    if (c is CanvasGroup g && g.enabled && !_allow(g)) return false;
                }
            }
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Material m_Material;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public virtual Material material { get { return m_Material; } set { m_Material = value; } }
        public RectTransform rectTransform => transform as RectTransform;

        internal bool Contains(Vector2 _point)
        {
            RectTransform rt = rectTransform;
            if (rt == null)
            {
                return false;
            }
            Rect r = rt.rect;
            Vector3 a = rt.TransformPoint(new Vector3(r.x, r.y, 0f));
            Vector3 b = rt.TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            Vector3 c = rt.TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            Vector3 d = rt.TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
            float minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float minY = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)), maxY = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return _point.x >= minX && _point.x <= maxX && _point.y >= minY && _point.y <= maxY;
        }
    }

    public class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;

        public Sprite sprite { get { return m_Sprite; } set { m_Sprite = value; } }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
    }

    public class RawImage : Graphic
    {
        [SerializeField] private Texture m_Texture;

        public Texture texture { get { return m_Texture; } set { m_Texture = value; } }
    }

    public class Text : Graphic
    {
        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private float m_LineSpacing = 1f;

        public virtual string text { get { return m_Text; } set { m_Text = value ?? string.Empty; } }
        public Font font { get { return m_Font; } set { m_Font = value; } }

        // No font metrics here: a character is half the font size wide and a line 1.15 font sizes high; lines wrap at the rect width.
        private string[] Lines() => Regex.Replace(m_Text ?? string.Empty, "<[^>]*>", string.Empty).Split('\n');

        public virtual float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in Lines())
                {
                    longest = Math.Max(longest, line.Length);
                }
                return longest * m_FontSize * 0.5f;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                int count = 0;
                foreach (string line in Lines())
                {
                    float w = line.Length * m_FontSize * 0.5f;
                    count += width > 0f && w > width ? Mathf.CeilToInt(w / width) : 1;
                }
                return count * m_FontSize * 1.15f * m_LineSpacing;
            }
        }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        internal static readonly List<GraphicRaycaster> active = new List<GraphicRaycaster>();

        protected override void OnEnable()
        {
            active.Add(this);
        }

        protected override void OnDisable()
        {
            active.Remove(this);
        }

        // Hits are this canvas's enabled raycast-target graphics whose rect holds the point, frontmost (last in hierarchy order) first.
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled)
            {
                return;
            }
            canvas.Fit();
            Graphic[] graphics = GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic g = graphics[i];
                if (g.isActiveAndEnabled && g.raycastTarget && g.GetComponentInParent<Canvas>() == canvas && g.Contains(eventData.position)
                    && CanvasGroup.AllAllow(g.transform, c => c.blocksRaycasts))
                {
                    resultAppendList.Add(new RaycastResult { gameObject = g.gameObject });
                }
            }
        }
    }
}
