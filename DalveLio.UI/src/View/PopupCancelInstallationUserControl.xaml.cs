/*
 * Dialog content control that receives a dialog parameter and a close callback through the
 * navigation interfaces. It exposes two double dependency properties, InstallProgressValue and
 * UninstallProgressValue, for binding. Each property's static change callback forwards to a
 * protected virtual method that subclasses can override. On Loaded the control checks whether
 * DialogParameter is an ErrorPopupParameters and returns if it is not; the handler reads nothing
 * further from it.
 */
using System.Windows;
using System.Windows.Controls;
using DalveLio.UI.Navigation;

namespace DalveLio.UI.View
{
    /// <summary>
    /// PopupCancelInstallationUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class PopupCancelInstallationUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        public object DialogParameter { get; set; }

        public CloseDialogDelegate CloseDialogCallback { get; set; }

        public PopupCancelInstallationUserControl()
        {
            InitializeComponent();
            this.Loaded += PopupCancelInstallationUserControl_Loaded;
        }

        /// <summary>
        /// Runs when WPF loads the control, so DialogParameter must be assigned before then; null
        /// or any other parameter type makes it return at once.
        /// </summary>
        private void PopupCancelInstallationUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var param = this.DialogParameter as ErrorPopupParameters;
            if (param == null)
            {
                return;
            }
        }

        /// <summary>
        /// Registered without a default value, so it starts at 0.0, the default for double.
        /// </summary>
        public static readonly DependencyProperty InstallProgressValueProperty = DependencyProperty.Register(
            nameof(InstallProgressValue),
            typeof(double),
            typeof(PopupCancelInstallationUserControl),
            new PropertyMetadata(InstallProgressValue_Changed));

        public static readonly DependencyProperty UninstallProgressValueProperty = DependencyProperty.Register(
            nameof(UninstallProgressValue),
            typeof(double),
            typeof(PopupCancelInstallationUserControl),
            new PropertyMetadata(UninstallProgressValue_Changed));

        public double InstallProgressValue
        {
            get => (double) GetValue(InstallProgressValueProperty);
            set => SetValue(InstallProgressValueProperty, value);
        }

        public double UninstallProgressValue
        {
            get => (double) GetValue(UninstallProgressValueProperty);
            set => SetValue(UninstallProgressValueProperty, value);
        }

        private static void InstallProgressValue_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupCancelInstallationUserControl)?.OnInstallProgressValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// WPF raises no new change notification when a property is assigned the value it already
        /// holds, so this call does not re-enter the callback.
        /// </summary>
        protected virtual void OnInstallProgressValueChanged(double oldValue, double newValue)
        {
            this.InstallProgressValue = newValue;
        }

        private static void UninstallProgressValue_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupCancelInstallationUserControl)?.OnUninstallProgressValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        protected virtual void OnUninstallProgressValueChanged(double oldValue, double newValue)
        {
            this.UninstallProgressValue = newValue;
        }
    }
}
