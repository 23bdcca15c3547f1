/*
 * Lets a slider in a scrolling list take the wheel without catching the list's scrolling. A wheel
 * event reaching a slider while the pointer is off it counts as list scrolling and is timestamped
 * in static state shared by all sliders. Over the slider, the wheel is ignored for as long as such
 * events keep arriving less than 350 ms apart.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace IxviBex.Gui.Utils;

// A slider inside a scrolling list. The wheel moves it only while the pointer
// is on it and the list has not just been scrolled, so scrolling past it does
// not catch on it. Once the wheel has been still for a moment, the next
// scroll over the slider counts again.
public sealed class ListSlider(ICoreClientAPI capi, ActionConsumable<int> onNewSliderValue, ElementBounds bounds)
    : GuiElementSlider(capi, onNewSliderValue, bounds)
{
    private const long LatchMs = 350;        // gap that ends a wheel gesture
    /// <summary>
    /// Static, so one scroll gesture anywhere blocks every ListSlider until the gap passes.
    /// </summary>
    private static long _listScrollMs;       // when a list last saw the wheel
    private static bool _listScrolled;       // whether anything did

    public override void OnMouseWheel(ICoreClientAPI api, MouseWheelEventArgs args)
    {
        long now = api.ElapsedMilliseconds;
        if (!Bounds.PointInside(api.Input.MouseX, api.Input.MouseY))
        {
            // Marks the start or continuation of a list scroll.
            _listScrollMs = now;
            _listScrolled = true;
            return;
        }

        if (_listScrolled && now - _listScrollMs < LatchMs)
        {
            // The time is refreshed on each blocked event too, so a continuous scroll stays
            // blocked until it pauses for 350 ms.
            _listScrollMs = now;
            return;
        }

        // Clearing the flag lets later events in this gesture reach the slider without waiting for
        // the gap again.
        _listScrolled = false;
        base.OnMouseWheel(api, args);
    }
}
