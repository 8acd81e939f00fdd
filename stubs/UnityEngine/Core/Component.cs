// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour (enabled state, coroutines)
// and ScriptableObject (CreateInstance).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NotCloned] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);

        public Component GetComponent(string type) => m_GameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);

        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);

        public void GetComponents(Type type, List<Component> results) => m_GameObject.GetComponents(type, results);

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t, false);

        public Component GetComponentInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentInChildren(t, includeInactive);

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);

        public Component[] GetComponentsInChildren(Type t) => m_GameObject.GetComponentsInChildren(t, false);

        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentsInChildren(t, includeInactive);

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t, false);

        public Component GetComponentInParent(Type t, bool includeInactive) => m_GameObject.GetComponentInParent(t, includeInactive);

        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);

    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (this is MonoBehaviour Behaviour && m_GameObject != null && m_GameObject.IsLive)
                {
                    if (value)
                        PlayerLoop.Activate(Behaviour);
                    else
                        PlayerLoop.Deactivate(Behaviour);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && !m_Destroyed && m_GameObject.activeInHierarchy;
    }

    /// <summary>
    /// Offers only the IEnumerator and Coroutine forms of coroutine control. Unity's MonoBehaviour
    /// also has StartCoroutine and StopCoroutine by method name, Invoke, InvokeRepeating,
    /// CancelInvoke and print, none of which exist here.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        [NotCloned] internal bool m_Awoken;
        [NotCloned] internal bool m_Started;
        [NotCloned] internal bool m_EnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(IEnumerator routine) => PlayerLoop.StopCoroutines(this, c => c.m_Root == routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                PlayerLoop.StopCoroutines(this, c => ReferenceEquals(c, routine));
        }

        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this, c => true);

    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
            PlayerLoop.Register(this);
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var Created = (ScriptableObject)ObjectCloner.CreateInstance(type);
            PlayerLoop.CallScriptableMessage(Created, "Awake");
            PlayerLoop.CallScriptableMessage(Created, "OnEnable");
            return Created;
        }

        public static ScriptableObject CreateInstance(string className)
        {
            foreach (Assembly Loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type Candidate in PlayerLoop.SafeTypes(Loaded))
                {
                    if (Candidate.Name == className && typeof(ScriptableObject).IsAssignableFrom(Candidate))
                        return CreateInstance(Candidate);
                }
            }
            // Returns null silently when no ScriptableObject type has this name; Unity also
            // returns null but logs a warning.
            return null;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
