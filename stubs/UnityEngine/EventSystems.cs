// Stand-in for part of the Unity engine (UnityEngine.EventSystems), written for this project's
// tests and example: the UI base behaviour, pointer event data and the handler interfaces, kept
// as empty markers. Nothing sends pointer events by itself; a test or host calls the handlers.
namespace UnityEngine.EventSystems;

public class UIBehaviour : MonoBehaviour
{
}

public class EventSystem : UIBehaviour
{
    public static EventSystem current { get; set; }
}

public class BaseEventData
{
    public BaseEventData(EventSystem eventSystem)
    {
    }
}

public class PointerEventData : BaseEventData
{
    public enum InputButton
    {
        Left,
        Right,
    }

    public PointerEventData(EventSystem eventSystem) : base(eventSystem)
    {
    }

    public InputButton button { get; set; }
}

public interface IEventSystemHandler
{
}

public interface IPointerClickHandler : IEventSystemHandler
{
}

public interface IPointerDownHandler : IEventSystemHandler
{
}

public interface IPointerUpHandler : IEventSystemHandler
{
}

public interface IPointerEnterHandler : IEventSystemHandler
{
}
