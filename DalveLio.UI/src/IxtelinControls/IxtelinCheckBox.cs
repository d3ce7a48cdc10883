/*
 * Picks one of nine named visual states from four inputs (enabled, IsChecked as true, null or
 * false, pressed, and hover) and sends it to VisualStateManager. Every override and the
 * IsEnabledChanged handler recompute the state from the current properties, not from their event
 * arguments. The state set while the template is applied snaps into place, and each later change
 * animates.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls;

/// <summary>
/// Checkbox whose template is driven by its own "Ixtelin"-prefixed visual states. Every input or
/// check change re-picks the one state to show.
/// </summary>
public class IxtelinCheckBox : CheckBox
{
    static IxtelinCheckBox()
    {
        // Makes the theme style keyed by IxtelinCheckBox the default, so the template that defines
        // the Ixtelin states is the one applied.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinCheckBox),
            new FrameworkPropertyMetadata(typeof(IxtelinCheckBox)));
    }

    public IxtelinCheckBox()
    {
        // Subscribing in the constructor means enabling or disabling the box also re-picks the
        // state, so the template can show IxtelinDisabled.
        IsEnabledChanged += IxtelinCheckBox_IsEnabledChanged;
    }

    private void IxtelinCheckBox_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        UpdateVisualState(true);
    }

    /// <inheritdoc />
    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        // Base handling runs first, and the Ixtelin state is then chosen from the updated
        // IsPressed.
        base.OnIsPressedChanged(e);

        UpdateVisualState(true);
    }

    /// <inheritdoc />
    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseEnter(e);

        UpdateVisualState(true);
    }

    /// <inheritdoc />
    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);

        UpdateVisualState(true);
    }

    /// <inheritdoc />
    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);

        UpdateVisualState(true);
    }

    /// <inheritdoc />
    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);

        UpdateVisualState(true);
    }

    /// <inheritdoc />
    protected override void OnIndeterminate(RoutedEventArgs e)
    {
        base.OnIndeterminate(e);

        UpdateVisualState(true);
    }

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Passing false makes the first state after a template is applied appear at once instead
        // of animating from the template's initial look.
        UpdateVisualState(false);
    }

    private void UpdateVisualState(bool useTransitions)
    {
        // The checks run in priority order: disabled beats everything, then the IsChecked value,
        // then pressed beats hover; for example, a checked box that is both pressed and hovered
        // gets IxtelinCheckedPressed.
        if (!IsEnabled)
        {
            VisualStateManager.GoToState(this, "IxtelinDisabled", useTransitions);
        }
        else if (IsChecked == true)
        {
            if (IsPressed)
            {
                VisualStateManager.GoToState(this, "IxtelinCheckedPressed", useTransitions);
            }
            else if (IsMouseOver)
            {
                VisualStateManager.GoToState(this, "IxtelinCheckedMouseOver", useTransitions);
            }
            else
            {
                VisualStateManager.GoToState(this, "IxtelinCheckedNormal", useTransitions);
            }
        }
        else if (IsChecked == null)
        {
            if (IsPressed)
            {
                VisualStateManager.GoToState(this, "IxtelinIndeterminatePressed", useTransitions);
            }
            else if (IsMouseOver)
            {
                VisualStateManager.GoToState(this, "IxtelinIndeterminateMouseOver", useTransitions);
            }
            else
            {
                VisualStateManager.GoToState(this, "IxtelinIndeterminateNormal", useTransitions);
            }
        }
        else
        {
            if (IsPressed)
            {
                VisualStateManager.GoToState(this, "IxtelinPressed", useTransitions);
            }
            else if (IsMouseOver)
            {
                VisualStateManager.GoToState(this, "IxtelinMouseOver", useTransitions);
            }
            else
            {
                VisualStateManager.GoToState(this, "IxtelinNormal", useTransitions);
            }
        }
    }
}
