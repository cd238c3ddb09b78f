/*
 * Moves the stats panel with a left-button drag. Dragging is allowed only while the inventory is
 * open and no carried item, split dialog, menu, console, map, settings screen or text viewer is in
 * the way. EventSystem pointer events and the per-frame polling in UpdatePointer, called from
 * StatsHud.UpdateLayout, both lead into Begin and Finish. Initialize must run before either.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace AlroTec.UI;

public sealed class HudDragHandle : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private StatsHud? _hud;
    private Vector2 _offset;
    private bool _dragging;
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData?> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData?>("m_dragItem");

    internal void Initialize(StatsHud hud) => _hud = hud;

    internal static bool CanDrag => InventoryGui.IsVisible() && InventoryGui.instance != null && DragItem(InventoryGui.instance) == null
        && !InventoryGui.instance.m_splitDialog.IsActive && Settings.instance == null && !Menu.IsVisible() && !Console.IsVisible() && !Minimap.IsOpen()
        && (TextViewer.instance == null || !TextViewer.instance.IsVisible());

    public void OnPointerDown(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left) Begin(data.position);
    }

    public void OnBeginDrag(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left) Begin(data.position);
    }

    private void Begin(Vector2 screenPosition)
    {
        // The _dragging guard stops OnBeginDrag from redoing a start already made by
        // OnPointerDown. The offset keeps the grab point fixed: panel (16,-200) with pointer
        // (40,-190) gives (-24,-10).
        if (_dragging || !CanDrag || !_hud!.PointerToParent(screenPosition, _hud.EventCamera, out Vector2 local)) return;
        _offset = _hud.PanelPosition - local;
        _dragging = true;
    }

    public void OnDrag(PointerEventData data)
    {
        if (!_dragging) return;
        if (!CanDrag) { Finish(); return; }
        if (_hud!.PointerToParent(data.position, _hud.EventCamera, out Vector2 local)) _hud.MoveTo(local + _offset);
    }

    internal void UpdatePointer()
    {
        if (!CanDrag || !Application.isFocused) { Finish(); return; }
        Vector2 screen = ZInput.pointerPosition;
        if (!_dragging && ZInput.GetMouseButtonDown(0) && _hud!.ContainsDragPoint(screen)) Begin(screen);
        if (!_dragging) return;
        if (_hud!.PointerToParent(screen, _hud.EventCamera, out Vector2 local)) _hud.MoveTo(local + _offset);
        // Releasing the button ends the drag even when no OnEndDrag event arrives.
        if (!ZInput.GetMouseButton(0) || ZInput.GetMouseButtonUp(0)) Finish();
    }

    public void OnEndDrag(PointerEventData data) => Finish();

    internal void Finish()
    {
        // Repeated calls save only once per drag.
        if (!_dragging) return;
        _dragging = false;
        _hud!.SavePosition();
    }

    private void OnDisable() => Finish();
}
