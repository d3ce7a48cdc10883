using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    /// <summary>
    /// Designer hint that ItemContainerStyle targets IxtelinListBoxItem, matching the containers
    /// created below.
    /// </summary>
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(IxtelinListBoxItem))]
    public class IxtelinListBox : ListBox
    {
        static IxtelinListBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinListBox),
                new FrameworkPropertyMetadata(typeof(IxtelinListBox)));
        }

        /// <summary>
        /// Each item gets an IxtelinListBoxItem so that its own default style applies.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new IxtelinListBoxItem();
        }
    }
}
