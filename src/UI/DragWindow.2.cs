/*
 * Drags a window by any point. At drag start it records the offset between the window's anchored
 * position and the pointer in parent-local space; each drag step places the window at the pointer
 * plus that offset, so it never jumps. Pointer positions that cannot be mapped onto the parent are
 * skipped.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Runeskald.UI
{
    public sealed class DragWindow : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private RectTransform _rt;
        private Vector2 _offset;

        private void Awake()
        {
            _rt = (RectTransform)transform;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            var local = default(Vector2);
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_rt.parent, e.position, e.pressEventCamera, out local);
            _offset = _rt.anchoredPosition - local;
        }

        public void OnDrag(PointerEventData e)
        {
            var local = default(Vector2);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)_rt.parent, e.position, e.pressEventCamera, out local))
            {
                _rt.anchoredPosition = local + _offset;
            }
        }
    }
}
