/*
 * Code-behind for a two-button dialog. Setting DialogResult on a window opened with ShowDialog
 * closes it, and ShowDialog then returns that value.
 */
using DalveLio.Core;
using DalveLio.Core.Models;
using DalveLio.Core.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;


namespace DalveLio.Bootstrapper
{
    /// <summary>
    /// Interaction logic for WarningWindow.xaml
    /// </summary>
    public partial class WarningWindow : Window
    {
        public WarningWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This button makes ShowDialog return false.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// This button makes ShowDialog return true.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
