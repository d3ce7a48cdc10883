/*
 * Points the menu's default style lookup at the IxtelinMenu type, so its theme style replaces the
 * stock Menu style.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinMenu : Menu
    {
        static IxtelinMenu()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinMenu),
                new FrameworkPropertyMetadata(typeof(IxtelinMenu)));
        }
    }
}
