using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinScrollViewer : ScrollViewer
    {
        static IxtelinScrollViewer()
        {
            // Its default style draws the scroll bars as IxtelinScrollBar.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinScrollViewer),
                new FrameworkPropertyMetadata(typeof(IxtelinScrollViewer)));
        }
    }
}
