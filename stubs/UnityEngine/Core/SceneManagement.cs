// Stand-in for UnityEngine.SceneManagement: Scene, SceneHandle, SceneManager, LoadSceneMode.
// What a scene holds is built in code: SceneManager.SceneBuilders maps a scene name to an action
// that creates the scene's objects when the scene is loaded (the game's stand-in fills it; a name
// without a builder loads an empty scene). The names in SceneBuilders, in insertion order, are the
// build list (buildIndex). Loads queued by LoadScene/LoadSceneAsync run at the start of the next
// PlayerLoop.RunFrame; Awake/OnEnable of the scene's objects run after its builder has finished,
// then sceneLoaded is raised.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public readonly struct SceneHandle : IEquatable<SceneHandle>
    {
        private readonly int m_Value;

        private SceneHandle(int value) => m_Value = value;

        public static implicit operator int(SceneHandle handle) => handle.m_Value;

        public static explicit operator SceneHandle(int value) => new SceneHandle(value);

        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_Value == b.m_Value;

        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_Value != b.m_Value;

        public bool Equals(SceneHandle other) => m_Value == other.m_Value;

        public override bool Equals(object obj) => obj is SceneHandle Other && Other.m_Value == m_Value;

        public override int GetHashCode() => m_Value;

        public override string ToString() => m_Value.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) => m_Handle = handle;

        internal SceneManager.SceneData Data => SceneManager.Lookup(m_Handle);

        public SceneHandle handle => (SceneHandle)m_Handle;

        public string name
        {
            get => Data?.Name;
            set
            {
                if (Data != null)
                    Data.Name = value;
            }
        }

        /// <summary>
        /// This stub returns the bare scene name, whereas Unity returns the asset path of the scene
        /// file, for example a path under Assets that ends in .unity.
        /// </summary>
        public string path => Data?.Name ?? "";

        public int buildIndex => Data?.BuildIndex ?? -1;

        public bool isLoaded => Data?.Loaded ?? false;

        public bool isDirty => false;

        public int rootCount => IsValid() ? PlayerLoop.RootsOf(this).Count : 0;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            if (!IsValid())
                throw new ArgumentException("The scene is invalid.");
            return PlayerLoop.RootsOf(this).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;

        public bool Equals(Scene other) => m_Handle == other.m_Handle;

        public override bool Equals(object other) => other is Scene Other && Other.m_Handle == m_Handle;

        public override int GetHashCode() => m_Handle;

        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool Loaded;
        }

        /// <summary>Builds the objects of the named scene, in code, when it is loaded.</summary>
        public static readonly Dictionary<string, Action<Scene>> SceneBuilders = new Dictionary<string, Action<Scene>>();

        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<int> s_Loaded = new List<int>();
        private static readonly List<(string Name, LoadSceneMode Mode, AsyncOperation Operation)> s_Queue =
            new List<(string, LoadSceneMode, AsyncOperation)>();
        private static int s_NextHandle;
        private static int s_Active;
        private static int s_DontDestroy;
        private static int s_Building;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static event Action<Scene> sceneUnloaded;

        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData Lookup(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out SceneData Data) ? Data : null;

        private static Scene Create(string name)
        {
            int Handle = ++s_NextHandle;
            var Data = new SceneData { Handle = Handle, Name = name, BuildIndex = BuildIndexOf(name), Loaded = true };
            s_Scenes[Handle] = Data;
            return new Scene(Handle);
        }

        private static int BuildIndexOf(string name)
        {
            int Index = 0;
            foreach (string Known in SceneBuilders.Keys)
            {
                if (Known == name)
                    return Index;
                Index++;
            }
            return -1;
        }

        /// <summary>The scene that holds objects kept by Object.DontDestroyOnLoad.</summary>
        internal static Scene DontDestroyOnLoadScene
        {
            get
            {
                if (s_DontDestroy == 0)
                    s_DontDestroy = Create("DontDestroyOnLoad").m_Handle;
                return new Scene(s_DontDestroy);
            }
        }

        /// <summary>Where a new GameObject goes: the scene being built, else the active scene; no scene inside an asset scope.</summary>
        internal static Scene CreationScene()
        {
            if (PlayerLoop.CreatingAssets)
                return default;
            if (s_Building != 0)
                return new Scene(s_Building);
            return GetActiveScene();
        }

        public static int sceneCount => s_Loaded.Count;

        public static Scene GetActiveScene()
        {
            if (s_Active == 0)
            {
                Scene First = Create("");
                s_Loaded.Add(First.m_Handle);
                s_Active = First.m_Handle;
            }
            return new Scene(s_Active);
        }

        public static Scene GetSceneAt(int index)
        {
            if (index < 0 || index >= s_Loaded.Count)
                throw new ArgumentException("Invalid scene index " + index);
            return new Scene(s_Loaded[index]);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (int Handle in s_Loaded)
            {
                if (s_Scenes[Handle].Name == name)
                    return new Scene(Handle);
            }
            return default;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) =>
            s_Queue.Add((sceneName, mode, new AsyncOperation()));

        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameAt(sceneBuildIndex));

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var Operation = new AsyncOperation { progress = 0f };
            s_Queue.Add((sceneName, mode, Operation));
            return Operation;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameAt(sceneBuildIndex));

        private static string NameAt(int index)
        {
            int Position = 0;
            foreach (string Known in SceneBuilders.Keys)
            {
                if (Position++ == index)
                    return Known;
            }
            throw new ArgumentException("Scene with build index " + index + " is not in the build list.");
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded)
                return null;
            var Operation = new AsyncOperation();
            // The scene is unloaded at once and the operation is already complete when returned,
            // whereas in Unity the unload runs over later frames and isDone turns true only then.
            Unload(scene);
            Operation.Complete();
            return Operation;
        }

        /// <summary>Runs queued loads; called by PlayerLoop.RunFrame at the start of a frame.</summary>
        internal static void ProcessQueued()
        {
            if (s_Queue.Count == 0)
                return;
            var Ready = s_Queue.FindAll(q => q.Operation.allowSceneActivation);
            foreach (var Item in s_Queue)
            {
                if (!Item.Operation.allowSceneActivation)
                    Item.Operation.progress = 0.9f;
            }
            s_Queue.RemoveAll(q => q.Operation.allowSceneActivation);
            foreach (var (Name, Mode, Operation) in Ready)
            {
                Load(Name, Mode);
                Operation.Complete();
            }
        }

        private static void Unload(Scene scene)
        {
            if (!s_Loaded.Contains(scene.m_Handle))
                return;
            foreach (GameObject Root in PlayerLoop.RootsOf(scene))
                PlayerLoop.DestroyNow(Root);
            s_Loaded.Remove(scene.m_Handle);
            scene.Data.Loaded = false;
            if (s_Active == scene.m_Handle)
                s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : 0;
            sceneUnloaded?.Invoke(scene);
            s_Scenes.Remove(scene.m_Handle);
        }

        private static void Load(string name, LoadSceneMode mode)
        {
            Scene Previous = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (int Handle in s_Loaded.ToArray())
                    Unload(new Scene(Handle));
            }
            Scene Loaded = Create(name);
            s_Loaded.Add(Loaded.m_Handle);
            if (mode == LoadSceneMode.Single)
                s_Active = Loaded.m_Handle;
            int Outer = s_Building;
            s_Building = Loaded.m_Handle;
            try
            {
                using (PlayerLoop.DeferMessages())
                {
                    if (SceneBuilders.TryGetValue(name, out Action<Scene> Build))
                        Build(Loaded);
                    foreach (GameObject Root in PlayerLoop.RootsOf(Loaded))
                        PlayerLoop.Awaken(Root);
                    s_Building = Outer;
                }
            }
            finally
            {
                s_Building = Outer;
            }
            sceneLoaded?.Invoke(Loaded, mode);
            if (mode == LoadSceneMode.Single)
                activeSceneChanged?.Invoke(Previous, Loaded);
        }
    }
}
