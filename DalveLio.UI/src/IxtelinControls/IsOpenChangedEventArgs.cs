using System.Windows;

namespace DalveLio.UI.IxtelinControls;

/// <summary>
/// Is Open Changed Event Arguments
/// </summary>
public class IsOpenChangedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// The source is left for RaiseEvent to fill with the raising element.
    /// </summary>
    public IsOpenChangedEventArgs(bool isOpen, RoutedEvent routedEvent)
        : base(routedEvent)
    {
        IsOpen = isOpen;
    }

    /// <summary>
    /// Use this when the reported source differs from the raising element.
    /// </summary>
    public IsOpenChangedEventArgs(bool isOpen, RoutedEvent routedEvent, object source)
        : base(routedEvent, source)
    {
        IsOpen = isOpen;
    }


    /// <summary>
    /// ToggleButton Is Open
    /// </summary>
    public bool IsOpen { get; private set; }
}
