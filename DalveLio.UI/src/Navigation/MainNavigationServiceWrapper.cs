using System;
using DalveLio.UI.IxtelinControls;

namespace DalveLio.UI.Navigation;

/// <summary>
/// The main page sets Frame to its own frame when it is created. Calls before that do nothing.
/// </summary>
public class MainNavigationServiceWrapper : IMainNavigationService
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
