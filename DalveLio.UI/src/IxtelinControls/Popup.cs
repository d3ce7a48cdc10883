using System.Windows;

namespace DalveLio.UI.IxtelinControls;

/// <summary>
/// Content inside a popup raises ClosePopupEvent to ask the popup around it to close; the event
/// bubbles, so the content needs no reference to the popup.
/// </summary>
public static class Popup
{
    public static readonly RoutedEvent ClosePopupEvent = EventManager.RegisterRoutedEvent(
        "ClosePopup", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Popup));
}
