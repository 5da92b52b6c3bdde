// Stand-in for Unity's UnityEngine.Events: UnityAction delegates and UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> oyentes = new List<Delegate>();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => oyentes.Add(call);

        // A copy is walked, so a listener may add listeners.
        public void Invoke()
        {
            foreach (Delegate oyente in oyentes.ToArray()) ((UnityAction)oyente)();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => oyentes.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate oyente in oyentes.ToArray()) ((UnityAction<T0>)oyente)(arg0);
        }
    }
}
