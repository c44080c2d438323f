// Stand-in for part of the Unity engine (UnityEngine.Events), written for this project's tests
// and example. Only listeners added from code; copies of an event start without them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

[Serializable]
public abstract class UnityEventBase
{
    [NonSerialized]
    internal List<Delegate> m_Calls = new List<Delegate>();

    internal void Add(Delegate call)
    {
        if (call != null)
        {
            m_Calls.Add(call);
        }
    }
}

[Serializable]
public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => Add(call);

    // Calls the listeners present when it starts, in the order they were added.
    public void Invoke()
    {
        foreach (var call in m_Calls.ToArray())
        {
            ((UnityAction)call)();
        }
    }
}
