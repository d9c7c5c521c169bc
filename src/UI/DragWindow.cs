/*
 * Lets a UI panel be dragged by the pointer. Drag start stores the gap between the panel's
 * anchored position and the pointer, both in the parent's local space. Each drag event then places
 * the panel at the pointer plus that gap.
 */
using BepInEx.Configuration;
using Runeskald.Content;
using Runeskald.Core;
using Runeskald.Input;
using Runeskald.Pure;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Runeskald.UI;

public sealed class DragWindow : MonoBehaviour, IBeginDragHandler, IDragHandler {
  private RectTransform _rt;
  private Vector2 _offset;
  private void Awake() => _rt = (RectTransform)transform;

  public void OnBeginDrag(PointerEventData e) {
    RectTransformUtility.ScreenPointToLocalPointInRectangle(
        (RectTransform)_rt.parent, e.position, e.pressEventCamera, out var local);
    // Keeping this gap stops the panel from snapping its anchor onto the pointer when the drag
    // starts.
    _offset = _rt.anchoredPosition - local;
  }

  public void OnDrag(PointerEventData e) {
    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
        (RectTransform)_rt.parent, e.position, e.pressEventCamera, out var local))
      _rt.anchoredPosition = local + _offset;
  }
}
