/*
 * Gives list items their own default style key, so WPF looks up the theme style keyed by
 * IxtelinListBoxItem.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinListBoxItem : ListBoxItem
    {
        static IxtelinListBoxItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinListBoxItem),
                new FrameworkPropertyMetadata(typeof(IxtelinListBoxItem)));
        }
    }
}
