// Stand-in for UnityEngine.Events: events with lists of listeners added at run time, and the
// delegates they call.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> m_Listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_Listeners.Add(call);

        public void RemoveListener(UnityAction call) => m_Listeners.Remove(call);

        public void RemoveAllListeners() => m_Listeners.Clear();

        /// <summary>Calls every listener in the order added; a listener added during the call waits for the next.</summary>
        public void Invoke()
        {
            foreach (UnityAction listener in m_Listeners.ToArray())
                listener();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);

        public void RemoveListener(UnityAction<T0> call) => m_Listeners.Remove(call);

        public void RemoveAllListeners() => m_Listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in m_Listeners.ToArray())
                listener(arg0);
        }
    }
}
