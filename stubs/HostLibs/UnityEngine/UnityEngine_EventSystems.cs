// Stand-in skeleton for UnityEngine.EventSystems.
using UnityEngine;
namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler { }
    public interface IDragHandler { }
    public class PointerEventData { }
}
