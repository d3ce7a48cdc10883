/*
 * Redirects the scroll bar's default style lookup to the IxtelinScrollBar key, so a theme style
 * for that type applies.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinScrollBar : ScrollBar
    {
        static IxtelinScrollBar()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinScrollBar),
                new FrameworkPropertyMetadata(typeof(IxtelinScrollBar)));
        }
    }
}
