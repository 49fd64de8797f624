// Stand-in for UnityEngine.EventSystems: the pointer event data and the pointer handler interfaces.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Holds only the button; Unity's also carries position and pointer id.
    /// </summary>
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public InputButton button;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}
