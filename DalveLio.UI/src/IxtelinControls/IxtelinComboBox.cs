using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    /// <summary>
    /// Tells style tools that ItemContainerStyle targets IxtelinComboBoxItem rather than
    /// ComboBoxItem.
    /// </summary>
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(IxtelinComboBoxItem))]
    public class IxtelinComboBox : ComboBox
    {
        /// <inheritdoc />
        static IxtelinComboBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinComboBox),
                new FrameworkPropertyMetadata(typeof(IxtelinComboBox)));
        }
        
        /// <summary>
        /// Creates a new <see cref="IxtelinComboBoxItem"/> container.
        /// This override ensures that any new items added inside the IxtelinComboBox control
        /// will use the IxtelinComboBoxItem style for their own template.
        /// </summary>
        /// <returns>
        /// A new IxtelinComboBoxItem container to use as the item inside the items control.
        /// </returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Otherwise plain ComboBoxItem containers would be made and would get the stock item
            // style.
            return new IxtelinComboBoxItem();
        }
    }
}
