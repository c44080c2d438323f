// Stand-in for part of the Unity engine (UnityEngine.Events), written for this project's tests
// and example. Only listeners added from code; copies of an event start without them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

public delegate void UnityAction<T0>(T0 arg0);

[Serializable]
public abstract class UnityEventBase
{
    [NonSerialized]
    internal List<Delegate> m_Calls = new List<Delegate>();

    public void RemoveAllListeners()
    {
        m_Calls.Clear();
    }

    internal void Add(Delegate call)
    {
        if (call != null)
        {
            m_Calls.Add(call);
        }
    }

    internal void Remove(Delegate call)
    {
        m_Calls.Remove(call);
    }
}

[Serializable]
public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => Add(call);
    public void RemoveListener(UnityAction call) => Remove(call);

    // Calls the listeners present when it starts, in the order they were added.
    public void Invoke()
    {
        foreach (var call in m_Calls.ToArray())
        {
            ((UnityAction)call)();
        }
    }
}

[Serializable]
public class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => Add(call);
    public void RemoveListener(UnityAction<T0> call) => Remove(call);

    public void Invoke(T0 arg0)
    {
        foreach (var call in m_Calls.ToArray())
        {
            ((UnityAction<T0>)call)(arg0);
        }
    }
}
