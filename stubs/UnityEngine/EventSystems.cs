// Stand-in for part of the Unity engine (UnityEngine.EventSystems), written for this project's
// tests and example: the UI base behaviour, pointer event data and the handler interfaces.
// Nothing sends pointer events by itself; a test or host calls the handlers.
namespace UnityEngine.EventSystems;

public class UIBehaviour : MonoBehaviour
{
    public virtual bool IsActive() => isActiveAndEnabled;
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

    public bool used { get; private set; }

    public void Use()
    {
        used = true;
    }
}

public class PointerEventData : BaseEventData
{
    public enum InputButton
    {
        Left,
        Right,
        Middle,
    }

    public PointerEventData(EventSystem eventSystem) : base(eventSystem)
    {
    }

    public InputButton button { get; set; }
    public Vector2 position { get; set; }
}

public interface IEventSystemHandler
{
}

public interface IPointerClickHandler : IEventSystemHandler
{
    void OnPointerClick(PointerEventData eventData);
}

public interface IPointerDownHandler : IEventSystemHandler
{
    void OnPointerDown(PointerEventData eventData);
}

public interface IPointerUpHandler : IEventSystemHandler
{
    void OnPointerUp(PointerEventData eventData);
}

public interface IPointerEnterHandler : IEventSystemHandler
{
    void OnPointerEnter(PointerEventData eventData);
}

public interface IPointerExitHandler : IEventSystemHandler
{
    void OnPointerExit(PointerEventData eventData);
}

public interface IBeginDragHandler : IEventSystemHandler
{
    void OnBeginDrag(PointerEventData eventData);
}

public interface IDragHandler : IEventSystemHandler
{
    void OnDrag(PointerEventData eventData);
}

public interface IEndDragHandler : IEventSystemHandler
{
    void OnEndDrag(PointerEventData eventData);
}
