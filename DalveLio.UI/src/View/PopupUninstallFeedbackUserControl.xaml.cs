using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DalveLio.Core.Models;
using DalveLio.UI.Navigation;
using DalveLio.UI.ViewModel;

namespace DalveLio.UI.View
{
    /// <summary>
    /// Asks why the apps of the dialog parameter (a List&lt;IxtelinServerApp&gt;, or null) are
    /// uninstalled. Continue caches the answer for the hub's uninstall event and closes with
    /// Continue; Cancel closes with Cancel.
    /// </summary>
    public partial class PopupUninstallFeedbackUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        private readonly UninstallFeedbackViewModel uninstallFeedbackViewModel;

        public object DialogParameter { get; set; }

        public CloseDialogDelegate CloseDialogCallback { get; set; }

        public PopupUninstallFeedbackUserControl(UninstallFeedbackViewModel uninstallFeedbackViewModel)
        {
            InitializeComponent();

            DataContext = uninstallFeedbackViewModel;
            this.uninstallFeedbackViewModel = uninstallFeedbackViewModel;
            this.Loaded += PopupUninstallFeedbackUserControl_Loaded;
        }

        /// <summary>
        /// DialogParameter is set after the constructor, before Loaded.
        /// </summary>
        private void PopupUninstallFeedbackUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            uninstallFeedbackViewModel.Start(DialogParameter as List<IxtelinServerApp>);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            uninstallFeedbackViewModel.SaveUninstallReason();
            CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }
    }
}
