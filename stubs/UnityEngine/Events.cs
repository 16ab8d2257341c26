// Stands in for Unity's events (UnityEngine.Events: UnityEvent, UnityEvent<T>, UnityAction): runtime listeners
// only, called in the order they were added; an exception thrown by one is logged and the others still run.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        readonly List<Delegate> _listeners = new List<Delegate>();

        protected void Add(Delegate listener) => _listeners.Add(listener);
        protected Delegate[] Listeners => _listeners.ToArray();
        public void RemoveAllListeners() => _listeners.Clear();

        protected static void Call(Action listener)
        {
            try { listener(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void Invoke()
        {
            foreach (Delegate listener in Listeners) Call(() => ((UnityAction)listener)());
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate listener in Listeners) Call(() => ((UnityAction<T0>)listener)(arg0));
        }
    }
}
