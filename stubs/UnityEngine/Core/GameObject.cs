// Stand-in for UnityEngine.GameObject: component list (the Transform first), active state with
// OnEnable/OnDisable, AddComponent (Awake and OnEnable on a live object), GetComponent(s) in self,
// children and parents, layer, tag, scene and Find.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NotCloned] internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        [NotCloned] internal Scene m_Scene;
        [NotCloned] internal long m_RootStamp;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components ?? Type.EmptyTypes, typeof(RectTransform)) >= 0)
        {
            if (components == null)
                return;
            foreach (Type Kind in components)
            {
                if (Kind != typeof(Transform) && Kind != typeof(RectTransform))
                    AddComponent(Kind);
            }
        }

        internal GameObject(string name, bool rectTransform)
        {
            m_Name = name ?? "";
            Transform Root = rectTransform ? new RectTransform() : new Transform();
            Root.m_GameObject = this;
            m_Components.Add(Root);
            m_Scene = SceneManager.CreationScene();
            PlayerLoop.Register(this);
            PlayerLoop.Register(Root);
        }

        public Transform transform => m_Components.Count > 0 ? (Transform)m_Components[0] : null;

        public GameObject gameObject => this;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform Current = transform; Current != null; Current = Current.m_Parent)
                {
                    if (!Current.m_GameObject.m_ActiveSelf)
                        return false;
                }
                return true;
            }
        }

        /// <summary>Active in the hierarchy and in a loaded scene: only such objects receive messages.</summary>
        internal bool IsLive => !m_Destroyed && m_Scene.IsValid() && activeInHierarchy;

        public bool isStatic { get; set; }

        public int layer
        {
            get => m_Layer;
            // Any int is stored here, including values outside 0 to 31, unlike Unity, which
            // rejects a layer outside that range with an error and leaves the layer unchanged.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted here and null becomes Untagged, unlike Unity, which throws
            // when the tag is not defined in the project's tag settings.
            set => m_Tag = value ?? "Untagged";
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public Scene scene => m_Scene;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
                return;
            bool Was = IsLive;
            m_ActiveSelf = value;
            if (Was != IsLive)
                PlayerLoop.LiveChanged(this, !Was);
        }

        internal void MoveToScene(Scene target)
        {
            bool Was = IsLive;
            SetSceneRecursive(transform, target);
            if (Was != IsLive)
                PlayerLoop.LiveChanged(this, !Was);
        }

        private static void SetSceneRecursive(Transform node, Scene target)
        {
            node.m_GameObject.m_Scene = target;
            foreach (Transform Child in node.m_Children)
                SetSceneRecursive(Child, target);
        }

        // ---- components ----

        internal void AttachComponent(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
            PlayerLoop.Register(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
                return transform;
            if (componentType == typeof(RectTransform))
                return transform is RectTransform Existing ? Existing : Transform.ReplaceWithRect(this);
            foreach (RequireComponent Need in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type Required in new[] { Need.m_Type0, Need.m_Type1, Need.m_Type2 })
                {
                    if (Required != null && GetComponent(Required) == null)
                        AddComponent(Required);
                }
            }
            // DisallowMultipleComponent is not checked, so a second copy of such a component is
            // always added, unlike Unity, which refuses it and returns null.
            var Created = (Component)ObjectCloner.CreateInstance(componentType);
            AttachComponent(Created);
            if (IsLive)
                PlayerLoop.Activate(Created);
            return Created;
        }

        internal IEnumerable<Component> Alive()
        {
            foreach (Component Item in m_Components.ToArray())
            {
                if (!Item.m_Destroyed)
                    yield return Item;
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component Item in m_Components)
            {
                if (!Item.m_Destroyed && Item is T Typed)
                    return Typed;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component Item in m_Components)
            {
                if (!Item.m_Destroyed && type.IsInstanceOfType(Item))
                    return Item;
            }
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component Item in m_Components)
            {
                if (!Item.m_Destroyed && Item.GetType().Name == type)
                    return Item;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var Found = new List<T>();
            GetComponents(Found);
            return Found.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component Item in m_Components)
            {
                if (!Item.m_Destroyed && Item is T Typed)
                    results.Add(Typed);
            }
        }

        public Component[] GetComponents(Type type)
        {
            var Found = new List<Component>();
            foreach (Component Item in m_Components)
            {
                if (!Item.m_Destroyed && type.IsInstanceOfType(Item))
                    Found.Add(Item);
            }
            return Found.ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        internal static void CollectInChildren(Transform node, Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            GameObject Go = node.m_GameObject;
            if (Go.m_Destroyed || (!includeInactive && !Go.activeInHierarchy))
                return;
            foreach (Component Item in Go.m_Components)
            {
                if (!Item.m_Destroyed && type.IsInstanceOfType(Item))
                {
                    into.Add(Item);
                    if (firstOnly)
                        return;
                }
            }
            foreach (Transform Child in node.m_Children.ToArray())
            {
                CollectInChildren(Child, type, includeInactive, into, firstOnly);
                if (firstOnly && into.Count > 0)
                    return;
            }
        }

        internal static void CollectInParent(Transform node, Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            for (Transform Current = node; Current != null; Current = Current.m_Parent)
            {
                GameObject Go = Current.m_GameObject;
                if (!includeInactive && !Go.activeInHierarchy)
                    continue;
                foreach (Component Item in Go.m_Components)
                {
                    if (!Item.m_Destroyed && type.IsInstanceOfType(Item))
                    {
                        into.Add(Item);
                        if (firstOnly)
                            return;
                    }
                }
            }
        }

        internal static T[] Cast<T>(List<Component> found)
        {
            var Result = new T[found.Count];
            for (int Index = 0; Index < found.Count; Index++)
                Result[Index] = (T)(object)found[Index];
            return Result;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var Found = new List<Component>();
            CollectInChildren(transform, typeof(T), includeInactive, Found, true);
            return Found.Count > 0 ? (T)(object)Found[0] : default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var Found = new List<Component>();
            CollectInChildren(transform, type, includeInactive, Found, true);
            return Found.Count > 0 ? Found[0] : null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var Found = new List<Component>();
            CollectInChildren(transform, typeof(T), includeInactive, Found, false);
            return Cast<T>(Found);
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var Found = new List<Component>();
            CollectInChildren(transform, type, includeInactive, Found, false);
            return Found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            var Found = new List<Component>();
            CollectInParent(transform, typeof(T), includeInactive, Found, true);
            return Found.Count > 0 ? (T)(object)Found[0] : default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            var Found = new List<Component>();
            CollectInParent(transform, type, includeInactive, Found, true);
            return Found.Count > 0 ? Found[0] : null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var Found = new List<Component>();
            CollectInParent(transform, typeof(T), includeInactive, Found, false);
            return Cast<T>(Found);
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInParent<T>(includeInactive));
        }

        // ---- messages ----

        // ---- find ----

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string[] Path = name.TrimStart('/').Split('/');
            foreach (GameObject Root in PlayerLoop.SceneRoots())
            {
                if (!Root.activeInHierarchy || Root.m_Name != Path[0])
                    continue;
                Transform Found = Path.Length == 1 ? Root.transform : Root.transform.Find(string.Join("/", Path, 1, Path.Length - 1));
                if (Found != null && Found.gameObject.activeInHierarchy)
                    return Found.gameObject;
            }
            if (Path.Length == 1 && !name.StartsWith("/"))
            {
                foreach (GameObject Candidate in Object.FindAll<GameObject>(typeof(GameObject), false))
                {
                    if (Candidate.m_Name == name)
                        return Candidate;
                }
            }
            return null;
        }

    }

}
