using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    /// <summary>
    /// Small badge beside an app's name, such as new, beta or installed.
    /// </summary>
    public class IxtelinAppLabel : Label
    {
        static IxtelinAppLabel()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinAppLabel),
                new FrameworkPropertyMetadata(typeof(IxtelinAppLabel)));
        }
    }
}
