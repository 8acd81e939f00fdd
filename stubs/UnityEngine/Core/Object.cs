// Stand-in for UnityEngine.Object: instance ids, names, hide flags, Unity's null (a destroyed
// object compares equal to null and converts to false), Instantiate (hierarchy clone with
// serialized fields copied and references inside the copy pointing at the copy), Destroy (at the
// end of the frame, see PlayerLoop), DestroyImmediate, the Find* family and DontDestroyOnLoad.
#pragma warning disable SYSLIB0050 // [Serializable] and [NonSerialized] are how the engine marks what it copies
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    /// <summary>Marks an engine field that Instantiate does not copy (identity and hierarchy state).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotClonedAttribute : Attribute
    {
    }

    public class Object
    {
        private static int s_NextInstanceId;

        [NotCloned] internal int m_InstanceID;
        [NotCloned] internal bool m_Destroyed;
        [NotCloned] internal bool m_DestroyPending;
        internal string m_Name = "";
        internal HideFlags m_HideFlags;

        public Object()
        {
            m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextInstanceId);
        }

        public string name
        {
            get
            {
                if (this is Component Owned && Owned.m_GameObject is GameObject Holder)
                    return Holder.m_Name;
                return m_Name;
            }
            set
            {
                if (this is Component Owned && Owned.m_GameObject is GameObject Holder)
                    Holder.m_Name = value ?? "";
                else
                    m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags
        {
            get => m_HideFlags;
            set => m_HideFlags = value;
        }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object Target)
                return this == Target;
            return other == null && IsNull(this);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object Target) => ReferenceEquals(Target, null) || Target.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool XNull = IsNull(x);
            bool YNull = IsNull(y);
            if (XNull || YNull)
                return XNull && YNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        // ---- Instantiate ----

        public static Object Instantiate(Object original) => CloneRoot(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            CloneRoot(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Internal_InstantiateSingle(original, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            CloneRoot(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Internal_InstantiateSingle(original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Object Internal_InstantiateSingle(Object data, Vector3 pos, Quaternion rot) =>
            CloneRoot(data, null, true, pos, rot);

        /// <summary>Clones over the next frame; the result holds one copy once isDone.</summary>
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent) where T : Object =>
            new AsyncInstantiateOperation<T>(() => Instantiate(original, parent));

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original) where T : Object =>
            new AsyncInstantiateOperation<T>(() => Instantiate(original));

        private static Object CloneRoot(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject Source = original is GameObject Go ? Go : ((Component)original).gameObject;
                var Map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
                GameObject Copy;
                using (PlayerLoop.DeferMessages())
                {
                    Copy = ObjectCloner.CloneHierarchy(Source, Map);
                    Transform T = Copy.transform;
                    Transform SourceT = Source.transform;
                    if (parent != null)
                    {
                        T.SetParentRaw(parent);
                        if (position.HasValue)
                        {
                            T.position = position.Value;
                            T.rotation = rotation ?? SourceT.rotation;
                        }
                        else if (worldSpace)
                        {
                            T.position = SourceT.position;
                            T.rotation = SourceT.rotation;
                        }
                    }
                    else
                    {
                        Copy.MoveToScene(SceneManager.CreationScene());
                        T.localPosition = position ?? SourceT.position;
                        T.localRotation = rotation ?? SourceT.rotation;
                    }
                    Copy.m_Name = Source.m_Name + "(Clone)";
                    PlayerLoop.Awaken(Copy);
                }
                return Map[original];
            }
            Object Single = ObjectCloner.CloneSingle(original);
            Single.m_Name = original.m_Name + "(Clone)";
            return Single;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
                return;
            PlayerLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so every object is destroyed at once.
        /// Unity refuses, with an error, to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj))
                return;
            PlayerLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject Go = target as GameObject ?? (target as Component)?.gameObject;
            if (Go == null)
                return;
            Go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyOnLoadScene);
        }

        // ---- Find ----

        internal static List<T> FindAll<T>(Type type, bool includeInactive) where T : class
        {
            var Found = new List<T>();
            foreach (Object Candidate in PlayerLoop.LiveObjects())
            {
                if (!type.IsInstanceOfType(Candidate) || Candidate.m_Destroyed)
                    continue;
                GameObject Go = Candidate as GameObject ?? (Candidate as Component)?.m_GameObject;
                if (Go != null)
                {
                    if (!Go.scene.IsValid())
                        continue;
                    if (!includeInactive && !Go.activeInHierarchy)
                        continue;
                }
                else if (Candidate is not ScriptableObject)
                {
                    continue;
                }
                if (Candidate is T Typed)
                    Found.Add(Typed);
            }
            return Found;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> Found = FindAll<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID)
                Found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return Found.ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) =>
            FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            List<Object> Found = FindAll<Object>(type, findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID)
                Found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return Found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            FindFirstObjectByType<T>(findObjectsInactive);

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            List<T> Found = FindAll<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
            return Found.Count > 0 ? Found[0] : null;
        }

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            FindFirstObjectByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
    }

    /// <summary>The copying behind Instantiate.</summary>
    internal static class ObjectCloner
    {
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var Pairs = new List<(GameObject From, GameObject To)>();
            GameObject Root = CreateShells(source, null, map, Pairs);
            foreach (var (From, To) in Pairs)
            {
                for (int Index = 0; Index < From.m_Components.Count; Index++)
                {
                    Component FromC = From.m_Components[Index];
                    Component ToC = To.m_Components[Index];
                    if (FromC is ISerializationCallbackReceiver Before)
                        Before.OnBeforeSerialize();
                    CopyFields(FromC, ToC, map);
                    if (ToC is ISerializationCallbackReceiver After)
                        After.OnAfterDeserialize();
                }
            }
            return Root;
        }

        private static GameObject CreateShells(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<(GameObject, GameObject)> pairs)
        {
            var Copy = new GameObject(source.m_Name, source.transform is RectTransform);
            map[source] = Copy;
            Copy.m_Layer = source.m_Layer;
            Copy.m_Tag = source.m_Tag;
            Copy.m_ActiveSelf = source.m_ActiveSelf;
            Copy.m_HideFlags = source.m_HideFlags;
            map[source.transform] = Copy.transform;
            for (int Index = 1; Index < source.m_Components.Count; Index++)
            {
                Component FromC = source.m_Components[Index];
                if (Object.IsNull(FromC))
                    continue;
                Component ToC = (Component)CreateInstance(FromC.GetType());
                Copy.AttachComponent(ToC);
                map[FromC] = ToC;
            }
            if (parent != null)
                Copy.transform.SetParentRaw(parent);
            pairs.Add((source, Copy));
            foreach (Transform Child in source.transform.m_Children.ToArray())
            {
                if (!Object.IsNull(Child))
                    CreateShells(Child.gameObject, Copy.transform, map, pairs);
            }
            return Copy;
        }

        internal static Object CloneSingle(Object source)
        {
            var Map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            Object Copy = (Object)CreateInstance(source.GetType());
            Map[source] = Copy;
            if (source is ISerializationCallbackReceiver Before)
                Before.OnBeforeSerialize();
            CopyFields(source, Copy, Map);
            if (Copy is ISerializationCallbackReceiver After)
                After.OnAfterDeserialize();
            return Copy;
        }

        internal static object CreateInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        private static FieldInfo[] Fields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out FieldInfo[] Cached))
                    return Cached;
                var List = new List<FieldInfo>();
                for (Type Current = type; Current != null && Current != typeof(object); Current = Current.BaseType)
                {
                    bool Engine = Current.Assembly == EngineAssembly;
                    foreach (FieldInfo Field in Current.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (Engine ? Field.IsDefined(typeof(NotClonedAttribute), false) : !IsSerialized(Field))
                            continue;
                        List.Add(Field);
                    }
                }
                Cached = List.ToArray();
                FieldCache[type] = Cached;
                return Cached;
            }
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || (field.Attributes & FieldAttributes.NotSerialized) != 0)
                return false;
            if (field.IsDefined(typeof(SerializeReference), true))
                return true;
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))
                return false;
            return IsSerializableType(field.FieldType);
        }

        private static bool IsSerializableType(Type type)
        {
            // Nested collections such as int[][] or List<List<int>> pass this check in this stub,
            // so Instantiate copies them. Unity's serializer skips jagged arrays and lists of
            // lists.
            if (type.IsArray)
                return type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return IsSerializableType(type.GetGenericArguments()[0]);
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal))
                return true;
            if (type.Assembly == typeof(object).Assembly)
                return false;
            if (typeof(Object).IsAssignableFrom(type))
                return true;
            if (type.Assembly == EngineAssembly)
                return !typeof(Delegate).IsAssignableFrom(type) && !type.IsInterface;
            if (type.IsInterface || type.IsAbstract || typeof(Delegate).IsAssignableFrom(type) || type.IsGenericTypeDefinition)
                return false;
            return (type.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo Field in Fields(from.GetType()))
                Field.SetValue(to, CopyValue(Field.GetValue(from), map, depth));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // In this stub, a null field of a plain [Serializable] class type (one without
            // SerializeReference) stays null in the copy. Unity's serializer instead gives such a
            // field a new default instance.
            if (value == null)
                return null;
            if (value is Object Ref)
                return map.TryGetValue(Ref, out Object Mapped) ? Mapped : Ref;
            Type Kind = value.GetType();
            if (Kind.IsPrimitive || Kind.IsEnum || value is string || value is decimal || depth > 10)
                return value;
            if (value is Delegate || value is Type || value is MemberInfo)
                return value;
            if (value is Array Source)
            {
                var Copy = Array.CreateInstance(Kind.GetElementType(), Source.Length);
                for (int Index = 0; Index < Source.Length; Index++)
                    Copy.SetValue(CopyValue(Source.GetValue(Index), map, depth + 1), Index);
                return Copy;
            }
            if (Kind.IsGenericType)
            {
                Type Definition = Kind.GetGenericTypeDefinition();
                if (Definition == typeof(List<>) || Definition == typeof(HashSet<>))
                {
                    object Copy = Activator.CreateInstance(Kind);
                    MethodInfo Add = Kind.GetMethod("Add");
                    foreach (object Item in (IEnumerable)value)
                        Add.Invoke(Copy, new[] { CopyValue(Item, map, depth + 1) });
                    return Copy;
                }
                if (Definition == typeof(Dictionary<,>))
                {
                    var Copy = (IDictionary)Activator.CreateInstance(Kind);
                    foreach (DictionaryEntry Entry in (IDictionary)value)
                        Copy[CopyValue(Entry.Key, map, depth + 1)] = CopyValue(Entry.Value, map, depth + 1);
                    return Copy;
                }
            }
            if (Kind.IsValueType)
            {
                object Boxed = value;
                object Copy = RuntimeHelpers.GetUninitializedObject(Kind);
                foreach (FieldInfo Field in Kind.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    Field.SetValue(Copy, Kind.Assembly == EngineAssembly || Field.FieldType.IsPrimitive
                        ? CopyStructField(Field.GetValue(Boxed), map, depth)
                        : (IsSerialized(Field) ? CopyValue(Field.GetValue(Boxed), map, depth + 1) : Field.GetValue(Boxed)));
                return Copy;
            }
            if (Kind.Assembly == EngineAssembly || (Kind.Attributes & TypeAttributes.Serializable) == 0)
                return value;
            // This stub keeps the value's runtime type and copies each occurrence separately.
            // Unity differs in two ways. For a field without SerializeReference it stores the
            // value as the field's declared type, so a derived instance loses its extra data. For
            // SerializeReference fields it keeps instances that were shared within one object
            // shared in the copy.
            object Instance = CreateInstance(Kind);
            CopyFields(value, Instance, map, depth + 1);
            return Instance;
        }

        private static object CopyStructField(object value, Dictionary<Object, Object> map, int depth) =>
            value is Object || value is Array || value is ValueType ? CopyValue(value, map, depth + 1) : value;
    }
}
