/*
 * Makes the theme style keyed by IxtelinComboBoxItem the default for these item containers.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinComboBoxItem : ComboBoxItem
    {
        /// <inheritdoc />
        static IxtelinComboBoxItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinComboBoxItem),
                new FrameworkPropertyMetadata(typeof(IxtelinComboBoxItem)));
        }
    }
}
