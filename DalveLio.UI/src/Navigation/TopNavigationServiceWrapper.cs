/*
 * Passes top-level page navigation to the frame the main window assigns, its MainFrame; every new
 * page enters with the forward transition, and Forward and Back hand straight to that frame.
 */
using System;
using DalveLio.UI.IxtelinControls;

namespace DalveLio.UI.Navigation;

/// <summary>
/// Calls before the main window has set Frame do nothing.
/// </summary>
public class TopNavigationServiceWrapper : ITopNavigationService
{
    public IxtelinFrame? Frame { get; set; }

    public void Navigate(Type pageType, object parameter, bool isUseAnimation = true)
    {
        Frame?.Navigate(pageType, parameter, IxtelinFrameTransitionDirections.Forward, isUseAnimation);
    }

    public void Forward(bool isUseAnimation = true)
    {
        Frame?.Forward(isUseAnimation);
    }

    public void Back(bool isUseAnimation = true)
    {
        Frame?.Back(isUseAnimation);
    }
}
