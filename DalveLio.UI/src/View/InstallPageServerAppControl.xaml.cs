/*
 * A list-item control whose look is derived entirely from three boolean dependency properties plus
 * mouse hover. Any change to IsInstalled, IsUpdateAvailable or IsSelected, and every mouse enter
 * or leave, re-runs UpdateVisualState, which makes two independent state choices on the Root
 * element: one for the background and one for the content. Both GoToElementState calls only take
 * effect together if the background names and the content names sit in different state groups in
 * the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalveLio.UI.View
{
    public partial class InstallPageServerAppControl : UserControl
    {
        public InstallPageServerAppControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to false. WPF invokes the change callback only when the effective value really
        /// changes, so setting the same value again does not re-run UpdateVisualState.
        /// </summary>
        public static readonly DependencyProperty IsInstalledProperty = DependencyProperty.Register(
                "IsInstalled", typeof(bool), typeof(InstallPageServerAppControl), new PropertyMetadata(false, OnIsInstalledChanged));

        /// <summary>
        /// Bindings and XAML set the value through SetValue and skip this wrapper, so the state
        /// logic lives in the static callback and not in the setter.
        /// </summary>
        public bool IsInstalled
        {
            get => (bool)GetValue(IsInstalledProperty);
            set => SetValue(IsInstalledProperty, value);
        }

        /// <summary>
        /// The null-conditional cast turns any non-matching owner into a no-op instead of throwing.
        /// </summary>
        private static void OnIsInstalledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstallPageServerAppControl)?.UpdateVisualState(true);
        }

        /// <summary>
        /// This value is only read together with IsInstalled; while IsInstalled is false it changes
        /// neither the background nor the content state.
        /// </summary>
        public static readonly DependencyProperty IsUpdateAvailableProperty = DependencyProperty.Register(
            "IsUpdateAvailable", typeof(bool), typeof(InstallPageServerAppControl), new PropertyMetadata(false, OnIsUpdateAvailableChanged));

        public bool IsUpdateAvailable
        {
            get => (bool)GetValue(IsUpdateAvailableProperty);
            set => SetValue(IsUpdateAvailableProperty, value);
        }

        private static void OnIsUpdateAvailableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstallPageServerAppControl)?.UpdateVisualState(true);
        }

        /// <summary>
        /// Selection has the highest priority for the background and overrides hover and install
        /// status, but it has no effect on the content state.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            "IsSelected", typeof(bool), typeof(InstallPageServerAppControl), new PropertyMetadata(false, OnIsSelectedChanged));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as InstallPageServerAppControl)?.UpdateVisualState(true);
        }


        /// <summary>
        /// Hover is not stored anywhere, so the state is re-derived from IsMouseOver on both enter
        /// and leave.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            UpdateVisualState(true);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            UpdateVisualState(true);
        }

        /// <summary>
        /// Every caller passes true, so any transitions defined in the XAML always animate.
        /// </summary>
        private void UpdateVisualState(bool useTransitions)
        {
            // Update bg
            if (IsSelected)
            {
                VisualStateManager.GoToElementState(this.Root, "Selected", useTransitions);
            }
            else if (this.IsMouseOver)
            {
                VisualStateManager.GoToElementState(this.Root, "MouseOver", useTransitions);
            }
            else if (IsInstalled && !IsUpdateAvailable)
            {
                // NormalInstalled needs an item that is installed with no update. For example, an
                // installed item with an update, not hovered and not selected, falls through to
                // Normal and shows the UpdateAvailable content.
                VisualStateManager.GoToElementState(this.Root, "NormalInstalled", useTransitions);
            }
            else
            {
                VisualStateManager.GoToElementState(this.Root, "Normal", useTransitions);
            }

            // Update content
            if (IsInstalled)
            {
                // The content choice ignores selection and hover. For example, an item that is
                // selected, installed and has an update shows the Selected background with the
                // UpdateAvailable content.
                if (IsUpdateAvailable)
                {
                    VisualStateManager.GoToElementState(this.Root, "UpdateAvailable", useTransitions);
                }
                else
                {
                    VisualStateManager.GoToElementState(this.Root, "Installed", useTransitions);
                }
            }
            else
            {
                VisualStateManager.GoToElementState(this.Root, "NotInstalled", useTransitions);
            }
        }
    }
}
