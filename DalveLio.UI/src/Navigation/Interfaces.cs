using System;
using System.Threading.Tasks;
using System.Windows;

namespace DalveLio.UI.Navigation;

/// <summary>
/// The object passed here is the result that closes the dialog.
/// </summary>
public delegate void CloseDialogDelegate(object result);

public interface ICanCloseDialog
{
    CloseDialogDelegate CloseDialogCallback { get; set; }
}

/// <summary>
/// Page parameters and dialog parameters use separate interfaces, so a view can take either one.
/// </summary>
public interface ICanReceiveNavigationParameter
{
    object NavigationParameter { get; set; }
}

public interface ICanRecieveDialogParameter
{
    object DialogParameter { get; set; }
}

public interface IDialogService
{
    /// <summary>
    /// The dialog's result must be usable as T.
    /// </summary>
    Task<T> ShowDialogAsync<T>(Type dialogType, object parameter);
}

public interface INavigationService
{
    /// <summary>
    /// Animation is on by default; pass false to switch pages without a transition.
    /// </summary>
    void Navigate(Type pageType, object parameter, bool isUseAnimation = true);
    void Forward(bool isUseAnimation = true);
    void Back(bool isUseAnimation = true);
}

/// <summary>
/// Navigation of the main window's own frame: the splash pages and the main page.
/// </summary>
public interface ITopNavigationService : INavigationService
{
}

/// <summary>
/// Navigation of the main page's frame: the install and uninstall pages.
/// </summary>
public interface IMainNavigationService : INavigationService
{
}

public interface ITransientNotificationService
{
    /// <summary>
    /// The icon can be given as an image address or as a ready-made control.
    /// </summary>
    void Push(Uri iconUri, string content);
    void Push(UIElement iconControl, string content);
}
