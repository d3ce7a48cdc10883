/*
 * A dropdown row that shows install status and hover through four visual states and passes its
 * view model's close request up the element tree. In the constructor, IsAppInstalled is bound
 * one-way to IsReadyToLaunch on the current DataContext, so view-model changes drive
 * UpdateVisualState through the property callback. On Loaded the control subscribes to the view
 * model's RequestCloseParentPopup event, and on Unloaded it unsubscribes. Each request is turned
 * into a routed ClosePopupEvent raised from this control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalveLio.UI.IxtelinControls;
using DalveLio.UI.ViewModel;

namespace DalveLio.UI.View
{
	public partial class InstallingAppListDropdownItemControl : UserControl
	{
        private InstallingAppListDropdownItemViewModel _viewModel;

        public InstallingAppListDropdownItemControl()
		{
			this.InitializeComponent();

			// A binding with no Source resolves against the DataContext. OneWay means the control
			// never writes the flag back to the view model.
			var isAppInstalledBinding = new System.Windows.Data.Binding("IsReadyToLaunch");
			isAppInstalledBinding.Mode = System.Windows.Data.BindingMode.OneWay;

			this.SetBinding(IsAppInstalledProperty, isAppInstalledBinding);

            this.Loaded += InstallingAppListDropdownItemControl_Loaded;
            this.Unloaded += InstallingAppListDropdownItemControl_Unloaded;
        }

        /// <summary>
        /// Defaults to false until the binding supplies a value. The callback then fires only on a
        /// real change.
        /// </summary>
        public static DependencyProperty IsAppInstalledProperty = DependencyProperty.Register(
            nameof(IsAppInstalled), typeof(bool), typeof(InstallingAppListDropdownItemControl), new PropertyMetadata(false, OnIsAppInstalledChanged));

        public bool IsAppInstalled
        {
            get { return (bool)this.GetValue(IsAppInstalledProperty); }
            set { this.SetValue(IsAppInstalledProperty, value); }
        }

        private static void OnIsAppInstalledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstallingAppListDropdownItemControl)?.OnIsAppInstalledChanged((bool)e.OldValue, (bool)e.NewValue);
        }

        /// <summary>
        /// The old and new values are not used; the state is recomputed from the current
        /// properties.
        /// </summary>
        private void OnIsAppInstalledChanged(bool oldValue, bool newValue)
        {
            UpdateVisualState(true);
        }

        private void InstallingAppListDropdownItemControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext is captured only at Loaded, so a DataContext assigned after Loaded
            // is not subscribed until the next Loaded event.
            _viewModel = this.DataContext as InstallingAppListDropdownItemViewModel;

            // A null DataContext, or one of any other type, leaves no subscription, and close
            // requests from it are never forwarded.
            if (_viewModel != null)
            {
                _viewModel.RequestCloseParentPopup += _viewModel_RequestCloseParentPopup;
            }
        }

        /// <summary>
        /// Loaded and Unloaded can fire again when the control is re-attached, so pairing the +=
        /// and -= keeps exactly one subscription per load. It also stops the view model from
        /// holding this control through the handler.
        /// </summary>
        private void InstallingAppListDropdownItemControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.RequestCloseParentPopup -= _viewModel_RequestCloseParentPopup;
            }
        }

        private void _viewModel_RequestCloseParentPopup(object? sender, EventArgs e)
        {
            // Raising the event on this control lets any ancestor that handles ClosePopupEvent
            // react to it, without the view model holding a reference to the popup.
            var newEventArgs = new System.Windows.RoutedEventArgs(Popup.ClosePopupEvent);
            this.RaiseEvent(newEventArgs);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            UpdateVisualState(true);
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            UpdateVisualState(true);
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Installed status and hover together pick exactly one of the four states in the
        /// IxtelinStates group. These names must match the XAML.
        /// </summary>
        private void UpdateVisualState(bool useTransitions)
        {
            // For example, an item that is ready to launch and under the mouse goes to
            // InstalledMouseOver, while a hovered item that is not installed goes to MouseOver.
            if (IsAppInstalled)
            {
                if (this.IsMouseOver)
                {
                    VisualStateManager.GoToElementState(this.Root, "InstalledMouseOver", useTransitions);
                }
                else
                {
                    VisualStateManager.GoToElementState(this.Root, "Installed", useTransitions);
                }
            }
            else
            {
                if (this.IsMouseOver)
                {
                    VisualStateManager.GoToElementState(this.Root, "MouseOver", useTransitions);
                }
                else
                {
                    VisualStateManager.GoToElementState(this.Root, "Normal", useTransitions);
                }
            }
        }
    }
}
