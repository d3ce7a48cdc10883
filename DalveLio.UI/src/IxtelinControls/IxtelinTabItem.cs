/*
 * A tab item that drives its template through four custom visual states, chosen from enablement,
 * selection and mouse hover. A change to any of these inputs, and each template application,
 * reruns one state picker, so the shown state follows the current values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinTabItem : TabItem
    {
        static IxtelinTabItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinTabItem),
                new FrameworkPropertyMetadata(typeof(IxtelinTabItem)));
        }

        public IxtelinTabItem()
        {
            // Subscribing per instance lets a tab that is disabled or re-enabled switch its state
            // at once.
            this.IsEnabledChanged += IxtelinTabItem_IsEnabledChanged;
        }

        private void IxtelinTabItem_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateVisualState(true);
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            UpdateVisualState(true);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            UpdateVisualState(true);
        }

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

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Template application skips transitions, so a freshly built tab appears directly in
            // its state instead of animating into it.
            UpdateVisualState(false);
        }

        /// <summary>
        /// The checks run in priority order: a disabled tab shows IxtelinDisabled even when
        /// selected, and a selected tab ignores hover. For example, a tab that is enabled, selected
        /// and hovered gets IxtelinSelected.
        /// </summary>
        private void UpdateVisualState(bool useTransitions)
        {
            if (!this.IsEnabled)
            {
                VisualStateManager.GoToState(this, "IxtelinDisabled", useTransitions);
                return;
            }

            if (IsSelected)
            {
                VisualStateManager.GoToState(this, "IxtelinSelected", useTransitions);
                return;
            }

            if (this.IsMouseOver)
            {
                VisualStateManager.GoToState(this, "IxtelinMouseOver", useTransitions);
                return;
            }

            VisualStateManager.GoToState(this, "IxtelinNormal", useTransitions);
        }
    }
}
