/*
 * A menu item whose default style is keyed by its own type, and whose submenu entries are created
 * as the same type, so nested levels share that style.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    [StyleTypedProperty(Property = "ItemContainerStyle", StyleTargetType = typeof(IxtelinMenuItem))]
    public class IxtelinMenuItem : MenuItem
    {
        static IxtelinMenuItem()
        {
            // A static constructor runs once per type, before any instance exists.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinMenuItem),
                new FrameworkPropertyMetadata(typeof(IxtelinMenuItem)));
        }

        /// <summary>
        /// Submenu items get IxtelinMenuItem containers, as the ItemContainerStyle attribute declares.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new IxtelinMenuItem();
        }
    }
}
