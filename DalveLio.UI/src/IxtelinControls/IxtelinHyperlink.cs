/*
 * A Hyperlink subclass whose static constructor points default-style lookup at its own type, so
 * the theme style keyed to it applies.
 */
using System.Windows;
using System.Windows.Documents;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinHyperlink : Hyperlink
    {
        static IxtelinHyperlink()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinHyperlink), new FrameworkPropertyMetadata(typeof(IxtelinHyperlink)));
        }
    }
}
