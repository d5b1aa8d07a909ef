// Stand-in for UnityEngine.Events: an event that scripts add listeners to at run time.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_Listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in m_Listeners.ToArray())
                listener(arg0);
        }
    }
}
