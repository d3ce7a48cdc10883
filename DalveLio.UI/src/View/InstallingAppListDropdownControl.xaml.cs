/*
 * Code-behind for a user control whose constructor only loads the content defined in its XAML.
 */
using System.Windows.Controls;

namespace DalveLio.UI.View
{
    /// <summary>
    /// InstallingAppListDropdownControl.xaml 的交互逻辑
    /// </summary>
    public partial class InstallingAppListDropdownControl : UserControl
    {
        public InstallingAppListDropdownControl()
        {
            InitializeComponent();
        }
    }
}
