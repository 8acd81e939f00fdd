// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy (parent, children, sibling
// order, Find, enumeration) and local/world position, rotation and scale done for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        [NotCloned] internal Transform m_Parent;
        [NotCloned] internal readonly List<Transform> m_Children = new List<Transform>();

        public bool hasChanged { get; set; } = true;

        // ---- local ----

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = value.normalized; hasChanged = true; }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; hasChanged = true; }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        // ---- world ----

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 Scale = m_LocalScale;
                for (Transform Current = m_Parent; Current != null; Current = Current.m_Parent)
                    Scale = Vector3.Scale(Scale, Current.m_LocalScale);
                return Scale;
            }
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 Local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? Local : m_Parent.localToWorldMatrix * Local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position;
            rotation = this.rotation;
        }

        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = m_LocalPosition;
            localRotation = m_LocalRotation;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo) =>
            position += relativeTo == Space.World ? translation : TransformDirection(translation);

        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion Turn = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
                localRotation = m_LocalRotation * Turn;
            else
                rotation = Turn * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self)
                localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else
                rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 Direction = worldPosition - position;
            if (Direction != Vector3.zero)
                rotation = Quaternion.LookRotation(Direction, worldUp);
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform Current = this;
                while (Current.m_Parent != null)
                    Current = Current.m_Parent;
                return Current;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
                throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent)
                return;
            for (Transform Current = parent; Current != null; Current = Current.m_Parent)
            {
                if (Current == this)
                    throw new UnityException("Cannot make a transform a child of itself or its children.");
            }
            Vector3 WorldPosition = position;
            Quaternion WorldRotation = rotation;
            Vector3 WorldScale = lossyScale;
            bool Was = gameObject.IsLive;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = WorldPosition;
                rotation = WorldRotation;
                Vector3 ParentScale = parent == null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(Divide(WorldScale.x, ParentScale.x), Divide(WorldScale.y, ParentScale.y),
                    Divide(WorldScale.z, ParentScale.z));
            }
            if (Was != gameObject.IsLive)
                PlayerLoop.LiveChanged(gameObject, !Was);
        }

        private static float Divide(float a, float b) => b == 0f ? a : a / b;

        /// <summary>Moves this transform under parent (or to the scene root) without touching local values or messages.</summary>
        internal void SetParentRaw(Transform parent)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null)
            {
                parent.m_Children.Add(this);
                SetSceneRecursive(this, parent.m_GameObject.m_Scene);
            }
            else
            {
                PlayerLoop.TouchRoot(m_GameObject);
            }
            hasChanged = true;
        }

        private static void SetSceneRecursive(Transform node, SceneManagement.Scene scene)
        {
            node.m_GameObject.m_Scene = scene;
            foreach (Transform Child in node.m_Children)
                SetSceneRecursive(Child, scene);
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform Current = this; Current != null; Current = Current.m_Parent)
            {
                if (Current == parent)
                    return true;
            }
            return false;
        }

        public Transform Find(string n)
        {
            Transform Current = this;
            foreach (string Part in n.Split('/'))
            {
                if (Part.Length == 0)
                    continue;
                Transform Next = null;
                foreach (Transform Child in Current.m_Children)
                {
                    if (Child.m_GameObject.m_Name == Part)
                    {
                        Next = Child;
                        break;
                    }
                }
                if (Next == null)
                    return null;
                Current = Next;
            }
            return Current;
        }

        public int GetSiblingIndex()
        {
            if (m_Parent != null)
                return m_Parent.m_Children.IndexOf(this);
            return PlayerLoop.RootIndex(m_GameObject);
        }

        public void SetSiblingIndex(int index)
        {
            // On a root object this stub does nothing, whereas Unity reorders the root objects of
            // the scene.
            if (m_Parent == null)
                return;
            List<Transform> Siblings = m_Parent.m_Children;
            Siblings.Remove(this);
            Siblings.Insert(Math.Clamp(index, 0, Siblings.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        /// <summary>Swaps a GameObject's plain Transform for a RectTransform in place (AddComponent&lt;RectTransform&gt;).</summary>
        internal static RectTransform ReplaceWithRect(GameObject owner)
        {
            Transform Old = owner.transform;
            var Rect = new RectTransform
            {
                m_GameObject = owner,
                m_LocalPosition = Old.m_LocalPosition,
                m_LocalRotation = Old.m_LocalRotation,
                m_LocalScale = Old.m_LocalScale,
                m_Parent = Old.m_Parent
            };
            if (Old.m_Parent != null)
                Old.m_Parent.m_Children[Old.m_Parent.m_Children.IndexOf(Old)] = Rect;
            foreach (Transform Child in Old.m_Children)
            {
                Child.m_Parent = Rect;
                Rect.m_Children.Add(Child);
            }
            Old.m_Children.Clear();
            Old.m_Parent = null;
            owner.m_Components[0] = Rect;
            Old.m_Destroyed = true;
            PlayerLoop.Register(Rect);
            return Rect;
        }
    }

    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class RectTransform : Transform
    {
        internal Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_SizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public enum Edge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        private Rect ParentRect => m_Parent is RectTransform Owner ? Owner.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>Position of the pivot relative to the anchor reference point.</summary>
        public Vector2 anchoredPosition
        {
            get
            {
                Rect P = ParentRect;
                Vector2 AnchorPoint = AnchorReference(P);
                return new Vector2(m_LocalPosition.x - AnchorPoint.x, m_LocalPosition.y - AnchorPoint.y);
            }
            set
            {
                Vector2 AnchorPoint = AnchorReference(ParentRect);
                localPosition = new Vector3(value.x + AnchorPoint.x, value.y + AnchorPoint.y, m_LocalPosition.z);
            }
        }

        private Vector2 AnchorReference(Rect parentRect)
        {
            Vector2 Min = parentRect.min + Vector2.Scale(m_AnchorMin, parentRect.size);
            Vector2 Max = parentRect.min + Vector2.Scale(m_AnchorMax, parentRect.size);
            return Min + Vector2.Scale(Max - Min, m_Pivot);
        }

        public Rect rect
        {
            get
            {
                Rect P = ParentRect;
                Vector2 Size = Vector2.Scale(m_AnchorMax - m_AnchorMin, P.size) + m_SizeDelta;
                return new Rect(-m_Pivot.x * Size.x, -m_Pivot.y * Size.y, Size.x, Size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 Offset = value - offsetMin;
                m_SizeDelta -= Offset;
                anchoredPosition += Vector2.Scale(Offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 Offset = value - offsetMax;
                m_SizeDelta += Offset;
                anchoredPosition += Vector2.Scale(Offset, m_Pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect P = ParentRect;
            int Index = (int)axis;
            Vector2 Delta = m_SizeDelta;
            Delta[Index] = size - P.size[Index] * (m_AnchorMax[Index] - m_AnchorMin[Index]);
            sizeDelta = Delta;
        }

        /// <summary>
        /// This method is private in this stub, whereas RectTransform.GetLocalCorners is public in
        /// Unity.
        /// </summary>
        private void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect R = rect;
            fourCornersArray[0] = new Vector3(R.xMin, R.yMin, 0f);
            fourCornersArray[1] = new Vector3(R.xMin, R.yMax, 0f);
            fourCornersArray[2] = new Vector3(R.xMax, R.yMax, 0f);
            fourCornersArray[3] = new Vector3(R.xMax, R.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 World = localToWorldMatrix;
            for (int Index = 0; Index < 4; Index++)
                fourCornersArray[Index] = World.MultiplyPoint(fourCornersArray[Index]);
        }

    }
}
