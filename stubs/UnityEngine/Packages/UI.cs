// Stand-in for UnityEngine.UI: graphics (with their vertex lists rebuilt through the mesh effects
// on the same object), images, selectables with navigation, buttons, sliders, scrollbars, scroll
// views, layout groups, layout elements, content size fitters and 2D rect masks. Layout and
// drawing are not computed; the components hold the settings the code reads and writes.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    /// <summary>The vertices and triangles of one graphic while it is being built.</summary>
    public class VertexHelper : IDisposable
    {
        internal readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        internal readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Vertices.Count;

        public int currentIndexCount => m_Indices.Count;

        public void AddVert(UIVertex v) => m_Vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];

        public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;

        public void Clear()
        {
            m_Vertices.Clear();
            m_Indices.Clear();
        }

        public void Dispose() => Clear();
    }

    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    /// <summary>
    /// A drawable UI element. Its vertex list is a quad over its rect in its colour, passed
    /// through the mesh modifiers on its object whenever its vertices are marked dirty.
    /// </summary>
    public abstract class Graphic : UIBehaviour
    {
        internal Color m_Color = Color.white;
        internal Material m_Material;
        [NotCloned] internal readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        [NotCloned] internal readonly List<int> m_Indices = new List<int>();
        [NotCloned] private readonly List<UnityAction> m_OnDirtyLayout = new List<UnityAction>();

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color.Equals(value))
                    return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public virtual Material material
        {
            // A null material stays null here, where Unity's Graphic returns its default material
            // instead.
            get => m_Material;
            set => m_Material = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        public void RegisterDirtyLayoutCallback(UnityAction action) => m_OnDirtyLayout.Add(action);

        public void UnregisterDirtyLayoutCallback(UnityAction action) => m_OnDirtyLayout.Remove(action);

        public virtual void SetLayoutDirty()
        {
            // Only the registered callbacks run here; Unity also marks the layout for a rebuild
            // through LayoutRebuilder.
            foreach (UnityAction action in m_OnDirtyLayout.ToArray())
                action();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive())
                return;
            // The mesh is rebuilt at once on each call, where Unity only marks it and rebuilds it
            // during the next canvas update. Only BaseMeshEffect components are asked to modify
            // it, while Unity asks every IMeshModifier on the object.
            var helper = new VertexHelper();
            OnPopulateMesh(helper);
            foreach (BaseMeshEffect modifier in GetComponents<BaseMeshEffect>())
                modifier.ModifyMesh(helper);
            m_Vertices.Clear();
            m_Vertices.AddRange(helper.m_Vertices);
            m_Indices.Clear();
            m_Indices.AddRange(helper.m_Indices);
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
        }

        /// <summary>A quad over the rect (or a point at the pivot without a RectTransform).</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = rectTransform ? rectTransform.rect : default;
            var colour = new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(m_Color.r * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(m_Color.g * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(m_Color.b * 255f), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(m_Color.a * 255f), 0, 255));
            vh.AddVert(new UIVertex { position = new Vector3(rect.xMin, rect.yMin), color = colour, uv0 = new Vector4(0f, 0f, 0f, 0f) });
            vh.AddVert(new UIVertex { position = new Vector3(rect.xMin, rect.yMax), color = colour, uv0 = new Vector4(0f, 1f, 0f, 0f) });
            vh.AddVert(new UIVertex { position = new Vector3(rect.xMax, rect.yMax), color = colour, uv0 = new Vector4(1f, 1f, 0f, 0f) });
            vh.AddVert(new UIVertex { position = new Vector3(rect.xMax, rect.yMin), color = colour, uv0 = new Vector4(1f, 0f, 0f, 0f) });
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Image keeps Graphic's plain quad whatever its sprite, while Unity's Image builds its
        /// mesh from the sprite.
        /// </summary>
        private Sprite m_Sprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value)
                    return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public bool preserveAspect { get; set; }
    }

    /// <summary>Changes the vertices of the graphic on its object.</summary>
    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        public Graphic graphic => GetComponent<Graphic>();

        public abstract void ModifyMesh(VertexHelper vh);

        protected override void OnEnable()
        {
            base.OnEnable();
            if (graphic)
                graphic.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            if (graphic)
                graphic.SetVerticesDirty();
            base.OnDisable();
        }
    }

    /// <summary>Where moving the selection goes from a selectable.</summary>
    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        /// <summary>Listeners are added at run time, so a copy of the button starts with none.</summary>
        [field: NotCloned]
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_Value;

        /// <summary>
        /// Changing either end here leaves value as it is. Unity's Slider clamps the value again
        /// and calls onValueChanged if the value moves.
        /// </summary>
        public float minValue { get; set; }

        public float maxValue { get; set; } = 1f;

        /// <summary>Kept between the ends; a change calls the listeners, as dragging the handle does.</summary>
        public float value
        {
            get => m_Value;
            set
            {
                value = Mathf.Clamp(value, minValue, maxValue);
                if (m_Value == value)
                    return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }

        [field: NotCloned]
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3
        }

        public RectTransform handleRect { get; set; }

        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Unrestricted = 0,
            Elastic = 1,
            Clamped = 2
        }

        public enum ScrollbarVisibility
        {
            Permanent = 0,
            AutoHide = 1,
            AutoHideAndExpandViewport = 2
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>
        /// Where the view sits over the content's height: 0 at the bottom, 1 at the top (and 0
        /// while the content fits). Setting it moves the content.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get
            {
                // Unlike Unity's ScrollRect, which compares the content's bounds with the view's,
                // this reads content.anchoredPosition.y against the hidden height and clamps the
                // result to 0..1. For example, with content 1000 high in a 400 viewport, 600 is
                // hidden, and y = 150 gives 1 - 150/600 = 0.75.
                float hidden = HiddenHeight();
                if (hidden <= 0f)
                    return content && viewport && content.anchoredPosition.y > 0.001f ? 1f : 0f;
                return Mathf.Clamp01(1f - content.anchoredPosition.y / hidden);
            }
            set
            {
                if (!content)
                    return;
                float hidden = Mathf.Max(HiddenHeight(), 0f);
                Vector2 position = content.anchoredPosition;
                // With the same sizes, setting 0.25 puts y at (1 - 0.25) * 600 = 450.
                position.y = (1f - Mathf.Clamp01(value)) * hidden;
                content.anchoredPosition = position;
            }
        }

        /// <summary>How much of the content's height the viewport cannot show.</summary>
        private float HiddenHeight()
        {
            if (!content)
                return 0f;
            RectTransform view = viewport ? viewport : transform as RectTransform;
            return content.rect.height - (view ? view.rect.height : 0f);
        }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2
        }

        public FitMode verticalFit { get; set; }
    }

    public class RectMask2D : UIBehaviour
    {
    }
}
