using System;
using System.Threading.Tasks;
using DalveLio.UI.IxtelinControls;

namespace DalveLio.UI.Navigation;

/// <summary>
/// Shows dialogs in the main window's dialog frame, which the window sets as DialogFrame.
/// </summary>
public class DialogServiceWrapper : IDialogService
{
    public IxtelinDialogFrame? DialogFrame { get; set; }

    /// <summary>
    /// A dialog closed without a result of type T (e.g. by a click on the dimmed background)
    /// gives default(T), which for UserActionResult is Cancel.
    /// </summary>
    public async Task<T> ShowDialogAsync<T>(Type dialogType, object parameter)
    {
        if (DialogFrame == null)
        {
            return default;
        }
        var result = await DialogFrame.ShowDialogAsync(dialogType, parameter);
        return result is T value ? value : default;
    }
}
