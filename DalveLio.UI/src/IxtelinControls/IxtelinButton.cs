using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinButton : Button
    {
        static IxtelinButton()
        {
            // Makes WPF use the default style keyed to IxtelinButton, not Button's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinButton), new FrameworkPropertyMetadata(typeof(IxtelinButton)));
        }
    }
}
