/*
 * Gives the text block its own default style key, so WPF applies the theme style keyed by
 * IxtelinTextBlock.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinTextBlock : TextBlock
    {
        static IxtelinTextBlock()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinTextBlock),
                new FrameworkPropertyMetadata(typeof(IxtelinTextBlock)));
        }
    }
}
