// Stand-in for the engine's player loop (no such public class exists in the engine; the host drives
// this one). The host calls, once per frame:
//     UnityEngine.PlayerLoop.RunFrame(float deltaTime)
// which, in order: advances Time; loads the scenes queued by SceneManager.LoadScene/LoadSceneAsync;
// calls Start on behaviours that have not started; runs FixedUpdate (fixed steps of
// Time.fixedDeltaTime) and WaitForFixedUpdate coroutines; Update; coroutines (yield
// null, WaitForSeconds, WaitUntil/WaitWhile and other CustomYieldInstructions, nested IEnumerator,
// Coroutine, AsyncOperation) and Awaitable continuations; LateUpdate; the destroys queued by
// Object.Destroy (OnDisable, OnDestroy); RenderPipelineManager.endCameraRendering for each active and
// enabled camera (nothing is drawn); WaitForEndOfFrame coroutines.
// PlayerLoop.Quit() calls OnApplicationQuit, raises Application.quitting and destroys every object;
// PlayerLoop.QuitRequested turns true when Application.Quit is called.
// PlayerLoop.AssetScope() returns an IDisposable; GameObjects created while it is open belong to
// no scene (like prefabs loaded from a bundle): they get no messages and Find does not see them,
// and their copies made by Instantiate live in the active scene.
// Message methods (Awake, OnEnable, Start, Update, ...) are found by reflection, cached per type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly List<Object> s_All = new List<Object>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<(Object Target, float Due)> s_TimedDestroys = new List<(Object, float)>();
        private static readonly List<GameObject> s_PendingAwake = new List<GameObject>();
        private static readonly List<(int Frame, float Due, Action Resume)> s_FrameWaiters = new List<(int, float, Action)>();
        private static readonly List<Action> s_EndOfFrameWaiters = new List<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private static int s_Defer;
        private static int s_AssetScope;
        private static long s_RootCounter;
        private static float s_FixedAccumulator;
        internal static int s_Frame;
        private static readonly object s_Lock = new object();

        public static bool QuitRequested { get; internal set; }

        /// <summary>True while an AssetScope is open: new GameObjects then belong to no scene.</summary>
        internal static bool CreatingAssets => s_AssetScope > 0;

        public static IDisposable AssetScope()
        {
            s_AssetScope++;
            return new Scope(() => s_AssetScope--);
        }

        private sealed class Scope : IDisposable
        {
            private Action m_OnDispose;

            public Scope(Action onDispose) => m_OnDispose = onDispose;

            public void Dispose()
            {
                Action Run = m_OnDispose;
                m_OnDispose = null;
                Run?.Invoke();
            }
        }

        // ---- registry ----

        internal static void Register(Object item)
        {
            lock (s_Lock)
            {
                s_All.Add(item);
                if (item is MonoBehaviour Behaviour)
                    s_Behaviours.Add(Behaviour);
                if (item is GameObject Go)
                {
                    s_GameObjects.Add(Go);
                    TouchRoot(Go);
                }
            }
        }

        internal static List<Object> LiveObjects()
        {
            lock (s_Lock)
                return s_All.FindAll(Item => !Item.m_Destroyed);
        }

        internal static void TouchRoot(GameObject go)
        {
            if (go != null)
                go.m_RootStamp = ++s_RootCounter;
        }

        internal static List<GameObject> SceneRoots()
        {
            List<GameObject> Roots;
            lock (s_Lock)
                Roots = s_GameObjects.FindAll(Go => !Go.m_Destroyed && Go.transform.m_Parent == null && Go.m_Scene.IsValid());
            Roots.Sort((a, b) => a.m_RootStamp.CompareTo(b.m_RootStamp));
            return Roots;
        }

        internal static List<GameObject> RootsOf(Scene scene) => SceneRoots().FindAll(Go => Go.m_Scene == scene);

        internal static int RootIndex(GameObject go) => RootsOf(go.m_Scene).IndexOf(go);

        // ---- messages ----

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((type, name), out MethodInfo Cached))
                    return Cached;
                MethodInfo Found = null;
                for (Type Current = type; Current != null && Found == null && Current != typeof(MonoBehaviour); Current = Current.BaseType)
                {
                    foreach (MethodInfo Method in Current.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (Method.Name == name && !Method.IsGenericMethodDefinition && Method.GetParameters().Length <= 1)
                        {
                            if (Found == null || Method.GetParameters().Length == 0)
                                Found = Method;
                        }
                    }
                }
                s_Messages[(type, name)] = Found;
                return Found;
            }
        }

        private static object Call(Object target, string message)
        {
            MethodInfo Method = FindMethod(target.GetType(), message);
            if (Method == null || Method.GetParameters().Length != 0)
                return null;
            try
            {
                return Method.Invoke(target, null);
            }
            catch (TargetInvocationException Failure)
            {
                Debug.LogException(Failure.InnerException ?? Failure, target);
                return null;
            }
        }

        internal static bool Send(MonoBehaviour target, string message, object value)
        {
            MethodInfo Method = FindMethod(target.GetType(), message);
            if (Method == null)
                return false;
            try
            {
                Method.Invoke(target, Method.GetParameters().Length == 0 ? null : new[] { value });
            }
            catch (TargetInvocationException Failure)
            {
                Debug.LogException(Failure.InnerException ?? Failure, target);
            }
            return true;
        }

        internal static void CallScriptableMessage(ScriptableObject target, string message) => Call(target, message);

        /// <summary>Sends a message with one argument (a collision or collider) to every behaviour on the object.</summary>
        public static void SendToBehaviours(GameObject target, string message, object argument)
        {
            if (target == null)
                return;
            foreach (Component Item in target.Alive())
            {
                // This stub skips behaviours that are disabled. Unity still sends collision and
                // trigger messages to disabled MonoBehaviours, so they can enable themselves in
                // response.
                if (Item is MonoBehaviour Behaviour && Behaviour.m_Enabled && Behaviour.m_Awoken)
                    Send(Behaviour, message, argument);
            }
        }

        internal static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException Partial)
            {
                return Array.FindAll(Partial.Types, t => t != null);
            }
        }

        // ---- activation ----

        internal static IDisposable DeferMessages()
        {
            s_Defer++;
            return new Scope(() =>
            {
                s_Defer--;
                RunPendingMessages();
            });
        }

        internal static void RunPendingMessages()
        {
            if (s_Defer > 0)
                return;
            while (s_PendingAwake.Count > 0)
            {
                GameObject[] Pending = s_PendingAwake.ToArray();
                s_PendingAwake.Clear();
                foreach (GameObject Go in Pending)
                {
                    if (!Object.IsNull(Go) && Go.IsLive)
                        ActivateTree(Go.transform);
                }
            }
        }

        /// <summary>Awake and OnEnable for a live object tree that was built with messages deferred.</summary>
        internal static void Awaken(GameObject go)
        {
            if (s_Defer > 0)
                s_PendingAwake.Add(go);
            else if (go.IsLive)
                ActivateTree(go.transform);
        }

        internal static void Activate(Component component)
        {
            if (component is not MonoBehaviour Behaviour || Behaviour.m_Destroyed)
                return;
            if (s_Defer > 0)
            {
                s_PendingAwake.Add(Behaviour.m_GameObject);
                return;
            }
            if (!Behaviour.m_GameObject.IsLive)
                return;
            if (!Behaviour.m_Awoken)
            {
                Behaviour.m_Awoken = true;
                Call(Behaviour, "Awake");
            }
            if (Behaviour.m_Enabled && !Behaviour.m_EnableCalled && !Behaviour.m_Destroyed && Behaviour.m_GameObject.IsLive)
            {
                Behaviour.m_EnableCalled = true;
                Call(Behaviour, "OnEnable");
            }
        }

        internal static void Deactivate(MonoBehaviour behaviour)
        {
            if (!behaviour.m_EnableCalled)
                return;
            behaviour.m_EnableCalled = false;
            Call(behaviour, "OnDisable");
        }

        internal static void LiveChanged(GameObject go, bool nowLive)
        {
            if (nowLive)
                Awaken(go);
            else
                DeactivateTree(go.transform);
        }

        private static void ActivateTree(Transform node)
        {
            GameObject Go = node.m_GameObject;
            if (Go.m_Destroyed || !Go.m_ActiveSelf)
                return;
            foreach (Component Item in Go.m_Components.ToArray())
            {
                if (!Go.IsLive)
                    return;
                Activate(Item);
            }
            foreach (Transform Child in node.m_Children.ToArray())
            {
                if (Child.m_Parent == node)
                    ActivateTree(Child);
            }
        }

        private static void DeactivateTree(Transform node)
        {
            GameObject Go = node.m_GameObject;
            if (!Go.m_ActiveSelf && node != Go.transform)
                return;
            foreach (Component Item in Go.m_Components.ToArray())
            {
                if (Item is MonoBehaviour Behaviour)
                {
                    Deactivate(Behaviour);
                    StopCoroutines(Behaviour, c => true);
                }
            }
            foreach (Transform Child in node.m_Children.ToArray())
            {
                if (Child.m_GameObject.m_ActiveSelf)
                    DeactivateTree(Child);
            }
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object target, float delay)
        {
            if (delay > 0f)
            {
                s_TimedDestroys.Add((target, Time.time + delay));
                return;
            }
            if (target.m_DestroyPending)
                return;
            target.m_DestroyPending = true;
            s_DestroyQueue.Add(target);
        }

        internal static void DestroyNow(Object target)
        {
            if (target.m_Destroyed)
                return;
            switch (target)
            {
                case GameObject Go:
                    if (Go.IsLive)
                        DeactivateTree(Go.transform);
                    DestroyTree(Go.transform);
                    Go.transform.m_Parent?.m_Children.Remove(Go.transform);
                    Go.transform.m_Parent = null;
                    break;
                case Transform Root:
                    if (Root.m_GameObject != null && !Root.m_GameObject.m_Destroyed)
                        Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component Item:
                    if (Item is MonoBehaviour Behaviour)
                    {
                        Deactivate(Behaviour);
                        FinishBehaviour(Behaviour);
                    }
                    Item.m_Destroyed = true;
                    Item.m_GameObject?.m_Components.Remove(Item);
                    break;
                case ScriptableObject Asset:
                    Call(Asset, "OnDisable");
                    Call(Asset, "OnDestroy");
                    Asset.m_Destroyed = true;
                    break;
                default:
                    target.m_Destroyed = true;
                    if (target is IDisposable Owned)
                        Owned.Dispose();
                    break;
            }
        }

        private static void DestroyTree(Transform node)
        {
            GameObject Go = node.m_GameObject;
            foreach (Component Item in Go.m_Components.ToArray())
            {
                if (Item is MonoBehaviour Behaviour)
                    FinishBehaviour(Behaviour);
            }
            foreach (Transform Child in node.m_Children.ToArray())
                DestroyTree(Child);
            foreach (Component Item in Go.m_Components)
            {
                Item.m_Destroyed = true;
                if (Item is IDisposable Owned)
                    Owned.Dispose();
            }
            Go.m_Destroyed = true;
        }

        private static void FinishBehaviour(MonoBehaviour behaviour)
        {
            StopCoroutines(behaviour, c => true);
            if (behaviour.m_Awoken && !behaviour.m_Destroyed)
                Call(behaviour, "OnDestroy");
            behaviour.m_Destroyed = true;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var Started = new Coroutine(owner, routine);
            s_Coroutines.Add(Started);
            Step(Started);
            return Started;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine Running in s_Coroutines.ToArray())
            {
                if (ReferenceEquals(Running.m_Owner, owner) && !Running.m_Done && match(Running))
                    Finish(Running);
            }
        }

        private static void Finish(Coroutine routine)
        {
            routine.m_Done = true;
            routine.m_Stack.Clear();
            s_Coroutines.Remove(routine);
        }

        /// <summary>Runs a coroutine until its next yield and records what it waits for.</summary>
        private static void Step(Coroutine routine)
        {
            while (!routine.m_Done)
            {
                if (routine.m_Stack.Count == 0 || routine.m_Owner.m_Destroyed)
                {
                    Finish(routine);
                    return;
                }
                IEnumerator Top = routine.m_Stack.Peek();
                bool Moved;
                try
                {
                    Moved = Top.MoveNext();
                }
                catch (Exception Failure)
                {
                    Debug.LogException(Failure, routine.m_Owner);
                    Finish(routine);
                    return;
                }
                if (routine.m_Done)
                    return;
                if (!Moved)
                {
                    routine.m_Stack.Pop();
                    continue;
                }
                object Yielded = Top.Current;
                routine.m_Wait = Yielded;
                routine.m_WaitFrame = s_Frame;
                switch (Yielded)
                {
                    case WaitForSeconds Seconds:
                        routine.m_Due = Time.time + Seconds.m_Seconds;
                        return;
                    case Coroutine Other when !ReferenceEquals(Other, routine):
                        return;
                    case IEnumerator Nested:
                        routine.m_Wait = null;
                        routine.m_Stack.Push(Nested);
                        continue;
                    default:
                        return;
                }
            }
        }

        private enum Phase
        {
            Update,
            Fixed,
            EndOfFrame
        }

        private static bool Ready(Coroutine routine, Phase phase)
        {
            if (routine.m_Done)
                return false;
            object Wait = routine.m_Wait;
            switch (Wait)
            {
                case WaitForEndOfFrame:
                    return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate:
                    return phase == Phase.Fixed;
                default:
                    if (phase != Phase.Update || routine.m_WaitFrame >= s_Frame)
                        return false;
                    switch (Wait)
                    {
                        case WaitForSeconds:
                            return Time.time >= routine.m_Due;
                        case Coroutine Other:
                            return Other.m_Done;
                        case AsyncOperation Operation:
                            return Operation.isDone;
                        default:
                            return true;
                    }
            }
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (Coroutine Running in s_Coroutines.ToArray())
            {
                if (Running.m_Owner.m_Destroyed)
                {
                    Finish(Running);
                    continue;
                }
                if (Ready(Running, phase))
                    Step(Running);
            }
        }

        // ---- invoke ----

        // ---- awaitable ----

        internal static void AfterFrames(int frames, Action resume) => s_FrameWaiters.Add((s_Frame + frames, float.NegativeInfinity, resume));

        internal static void AfterSeconds(float seconds, Action resume) => s_FrameWaiters.Add((s_Frame + 1, Time.time + seconds, resume));

        internal static void AtEndOfFrame(Action resume) => s_EndOfFrameWaiters.Add(resume);

        private static void RunFrameWaiters()
        {
            var Due = s_FrameWaiters.FindAll(w => w.Frame <= s_Frame && w.Due <= Time.time);
            s_FrameWaiters.RemoveAll(w => w.Frame <= s_Frame && w.Due <= Time.time);
            foreach (var Waiter in Due)
                Guarded(Waiter.Resume);
        }

        private static void RunList(List<Action> waiters)
        {
            Action[] Due = waiters.ToArray();
            waiters.Clear();
            foreach (Action Resume in Due)
                Guarded(Resume);
        }

        private static void Guarded(Action resume)
        {
            try
            {
                resume();
            }
            catch (Exception Failure)
            {
                Debug.LogException(Failure);
            }
        }

        // ---- the frame ----

        private static IEnumerable<MonoBehaviour> Running()
        {
            MonoBehaviour[] Snapshot;
            lock (s_Lock)
                Snapshot = s_Behaviours.ToArray();
            foreach (MonoBehaviour Behaviour in Snapshot)
            {
                if (!Behaviour.m_Destroyed && Behaviour.m_Enabled && Behaviour.m_EnableCalled && Behaviour.m_GameObject.IsLive)
                    yield return Behaviour;
            }
        }

        private static void EnsureStarted(MonoBehaviour behaviour)
        {
            if (behaviour.m_Started)
                return;
            behaviour.m_Started = true;
            if (Call(behaviour, "Start") is IEnumerator Routine && !behaviour.m_Destroyed && behaviour.m_GameObject.activeInHierarchy)
                StartCoroutine(behaviour, Routine);
        }

        private static void RunMessage(string message)
        {
            foreach (MonoBehaviour Behaviour in Running())
            {
                if (Behaviour.m_Destroyed || !Behaviour.m_EnableCalled)
                    continue;
                EnsureStarted(Behaviour);
                if (!Behaviour.m_Destroyed && Behaviour.m_EnableCalled && FindMethod(Behaviour.GetType(), message) != null)
                    Call(Behaviour, message);
            }
        }

        public static void RunFrame(float deltaTime)
        {
            s_Frame++;
            Time.Advance(deltaTime);
            SceneManager.ProcessQueued();
            foreach (MonoBehaviour Behaviour in Running())
                EnsureStarted(Behaviour);

            s_FixedAccumulator += Time.deltaTime;
            int Steps = 0;
            // This stub caps catch-up at eight fixed steps per frame. Unity limits catch-up
            // through Time.maximumDeltaTime rather than a fixed step count.
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Steps++ < 8)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                RunMessage("FixedUpdate");
                Physics.SendTriggerMessages();
                Physics.SendCollisionMessages();
                RunCoroutines(Phase.Fixed);
                Time.EndFixedStep();
            }
            // When the cap is hit, the leftover accumulated time is dropped here instead of being
            // carried into the next frame.
            if (Steps >= 8)
                s_FixedAccumulator = 0f;

            RunMessage("Update");
            RunCoroutines(Phase.Update);
            RunFrameWaiters();
            RunMessage("LateUpdate");
            RunDestroys();
            foreach (Camera Rendered in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (Rendered.isActiveAndEnabled)
                    Guarded(() => Rendering.RenderPipelineManager.EndCameraRendering(Rendered));
            RunCoroutines(Phase.EndOfFrame);
            RunList(s_EndOfFrameWaiters);
            RunDestroys();
            Compact();
        }

        private static void RunDestroys()
        {
            foreach (var Timed in s_TimedDestroys.ToArray())
            {
                if (Timed.Due <= Time.time)
                {
                    s_TimedDestroys.Remove(Timed);
                    QueueDestroy(Timed.Target, 0f);
                }
            }
            while (s_DestroyQueue.Count > 0)
            {
                Object[] Queue = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object Target in Queue)
                    DestroyNow(Target);
            }
        }

        private static void Compact()
        {
            lock (s_Lock)
            {
                s_All.RemoveAll(Item => Item.m_Destroyed);
                s_Behaviours.RemoveAll(Item => Item.m_Destroyed);
                s_GameObjects.RemoveAll(Item => Item.m_Destroyed);
            }
        }

        /// <summary>Ends the session: OnApplicationQuit, Application.quitting, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour Behaviour in Running())
                Send(Behaviour, "OnApplicationQuit", null);
            Application.RaiseQuitting();
            foreach (GameObject Root in SceneRoots())
                DestroyNow(Root);
            foreach (Object Item in LiveObjects())
            {
                if (Item is GameObject Go && Go.transform.m_Parent == null)
                    DestroyNow(Go);
            }
            Compact();
        }
    }
}
