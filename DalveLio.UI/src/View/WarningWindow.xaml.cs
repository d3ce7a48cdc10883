/*
 * A modal warning window whose two buttons set DialogResult, false for concelBtn and true for
 * continueBtn, and then close it, so ShowDialog returns that value.
 */
using System.Windows;

namespace DalveLio.UI.View;
/// <summary>
/// Interaction logic for WarningWindow.xaml
/// </summary>
public partial class WarningWindow : Window
{
    public WarningWindow()
    {
        InitializeComponent();
    }

    private void concelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void continueBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
