using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    /// <summary>
    /// Designer hint that ItemContainerStyle targets IxtelinTabItem.
    /// </summary>
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(IxtelinTabItem))]
    public class IxtelinTabControl : TabControl
    {
        static IxtelinTabControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinTabControl),
                new FrameworkPropertyMetadata(typeof(IxtelinTabControl)));
        }

        /// <summary>
        /// Tabs are wrapped in IxtelinTabItem so that its custom visual states are applied.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new IxtelinTabItem();
        }
    }
}
