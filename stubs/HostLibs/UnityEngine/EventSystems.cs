/*
 * Stand-in for UnityEngine.EventSystems (the drag handlers and the pointer event they are handed),
 * written from the mod's calls. Nothing raises drags here; a host may build a PointerEventData and
 * call the handlers itself.
 */
namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
    }
}
