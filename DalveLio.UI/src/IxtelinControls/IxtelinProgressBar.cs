using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinProgressBar : ProgressBar
    {
        static IxtelinProgressBar()
        {
            // Makes WPF look up the default style keyed by IxtelinProgressBar, not ProgressBar.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinProgressBar),
                new FrameworkPropertyMetadata(typeof(IxtelinProgressBar)));
        }
    }
}
