/*
 * Pages a horizontal strip of items one item at a time, with animated scrolling. OnApplyTemplate
 * picks up the scroll viewer, the items panel and two buttons by part name, binds the buttons to
 * two relay commands, and hooks ScrollChanged so that both commands re-query whenever the extent,
 * viewport or offset moves. A page step finds the child now shown at the viewport's left edge,
 * picks its neighbour, and animates a private HorizontalOffset dependency property whose change
 * callback passes each value on to the ScrollViewer, whose own HorizontalOffset is read-only.
 * While an animation runs, a flag makes every scroll request return without effect. Until the
 * template is applied, the parts are null and every scroll method returns early.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Input;

namespace DalveLio.UI.IxtelinControls;

[TemplatePart(Name = "PART_ItemsPanel", Type = typeof(Panel))]
[TemplatePart(Name = "PART_ScrollViewer", Type = typeof(ScrollViewer))]
[TemplatePart(Name = "PART_GoPreviousButton", Type = typeof(Button))]
[TemplatePart(Name = "PART_GoNextButton", Type = typeof(Button))]
public class IxtelinGallery : ItemsControl
{
    private Panel? _partItemsPanel;
    private ScrollViewer? _partScrollViewer;
    private Button? _partGoPreviousButton;
    private Button? _partGoNextButton;

    /// <summary>
    /// Set only around the await in the private ScrollTo, so both command actions and the public
    /// ScrollTo do nothing while a storyboard is still running.
    /// </summary>
    private bool _isScrolling;

    static IxtelinGallery()
    {
        // Private, and used only as the storyboard's target; with a default of 0, each animated
        // frame runs OnHorizontalOffsetChanged.
        HorizontalOffsetProperty = DependencyProperty.Register(
            "HorizontalOffset",
            typeof(double),
            typeof(IxtelinGallery),
            new FrameworkPropertyMetadata(
                0d,
                OnHorizontalOffsetChanged)
        );

        DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinGallery),
            new FrameworkPropertyMetadata(typeof(IxtelinGallery)));
    }

    private static void OnHorizontalOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is IxtelinGallery gallery)
        {
            // Each frame moves the real viewer; if no template has been applied, the value is
            // simply dropped.
            gallery._partScrollViewer?.ScrollToHorizontalOffset((double)e.NewValue);
        }
    }

    #region ScrollToPrevious

    private RelayCommand? _scrollToPreviousCommand;

    /// <summary>
    /// Created on first access, which OnApplyTemplate causes; until then the null-conditional
    /// NotifyCanExecuteChanged calls do nothing.
    /// </summary>
    public RelayCommand ScrollToPreviousCommand => _scrollToPreviousCommand ??=
        new RelayCommand(ScrollToPrevious, CanScrollToPrevious);

    private bool CanScrollToPrevious()
    {
        if (_partScrollViewer is not { } viewer) return false;

        var extentWidth = viewer.ExtentWidth;
        var viewportWidth = viewer.ViewportWidth;
        var horizontalOffset = viewer.HorizontalOffset;

        // Enabled only when the content overflows and the offset is not at zero; DoubleAreClose
        // also treats a rounding remnant such as 1e-15 as zero.
        return extentWidth > viewportWidth
               && horizontalOffset > 0
               && !DoubleAreClose(horizontalOffset, 0);
    }

    private void ScrollToPrevious()
    {
        if (_isScrolling) return;

        if (_partScrollViewer is not { } viewer
            || _partItemsPanel is not { } panel
            || _partItemsPanel?.Children is not { } childrens
            || childrens.Count == 0) return;

        var currentDisplayItemIndex = GetCurrentDisplayIndex();
        // -1 means no child qualified as displayed, and 0 means the first child is already shown;
        // either way there is nothing before it.
        if (currentDisplayItemIndex <= 0) return;
        ScrollTo(currentDisplayItemIndex - 1, false);
    }

    #endregion

    #region ScrollToNext

    private RelayCommand? _scrollToNextCommand;

    public RelayCommand ScrollToNextCommand => _scrollToNextCommand ??=
        new RelayCommand(ScrollToNext, CanScrollToNext);

    private bool CanScrollToNext()
    {
        if (_partScrollViewer is not { } viewer) return false;

        var extentWidth = viewer.ExtentWidth;
        var viewportWidth = viewer.ViewportWidth;
        var horizontalOffset = viewer.HorizontalOffset;
        // Clamped so a viewport wider than the extent gives 0; for example, extent 1000 and
        // viewport 400 give 600, and an offset of 600 disables the command.
        var maxOffset = Math.Max(0, extentWidth - viewportWidth);

        return extentWidth > viewportWidth
               && horizontalOffset < maxOffset
               && !DoubleAreClose(horizontalOffset, maxOffset);
    }

    private void ScrollToNext()
    {
        if (_isScrolling) return;

        if (_partScrollViewer is not { } viewer
            || _partItemsPanel is not { } panel
            || _partItemsPanel?.Children is not { } childrens
            || childrens.Count == 0) return;

        var currentDisplayItemIndex = GetCurrentDisplayIndex();
        // Stops when no displayed child was found or the displayed child is already the last one.
        if (currentDisplayItemIndex < 0 || currentDisplayItemIndex >= childrens.Count - 1) return;

        ScrollTo(currentDisplayItemIndex + 1, true);
    }

    #endregion

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _partItemsPanel = GetTemplateChild("PART_ItemsPanel") as Panel;
        _partScrollViewer = GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
        if (_partScrollViewer is { } scrollViewer)
        {
            scrollViewer.ScrollChanged += _partScrollViewer_ScrollChanged;
        }

        _partGoPreviousButton = GetTemplateChild("PART_GoPreviousButton") as Button;
        if (_partGoPreviousButton is { } goPreviousButton)
        {
            goPreviousButton.Command = ScrollToPreviousCommand;
        }

        _partGoNextButton = GetTemplateChild("PART_GoNextButton") as Button;
        if (_partGoNextButton is { } goNextButton)
        {
            goNextButton.Command = ScrollToNextCommand;
        }
    }

    /// <summary>
    /// The direction comes from comparing with the current index: with current 2, a newIndex of 5
    /// scrolls forward and 1 backward, while an equal or out-of-range index is ignored.
    /// </summary>
    public void ScrollTo(int newIndex)
    {
        if (_isScrolling) return;

        if (_partScrollViewer is not { } viewer
            || _partItemsPanel is not { } panel
            || _partItemsPanel?.Children is not { } childrens
            || childrens.Count == 0) return;

        var currentDisplayItemIndex = GetCurrentDisplayIndex();
        if (newIndex != currentDisplayItemIndex
            && newIndex >= 0
            && newIndex <= childrens.Count - 1)
        {
            ScrollTo(newIndex, newIndex > currentDisplayItemIndex);
        }
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // Enter and leave both defer to IsMouseOver, so either one picks the right state.
        UpdateVisualState(true);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        UpdateVisualState(true);
    }

    private void UpdateVisualState(bool useTransitions)
    {
        if (IsMouseOver)
        {
            VisualStateManager.GoToState(this, "MouseOver", useTransitions);
        }
        else
        {
            VisualStateManager.GoToState(this, "Normal", useTransitions);
        }
    }

    private void _partScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Extent, viewport width and offset changes re-query the commands, so a scroll by the
        // mouse wheel or the scrollbar updates the buttons too.
        if (e.ExtentWidthChange != 0 || e.ViewportWidthChange != 0 || e.HorizontalChange != 0)
        {
            _scrollToPreviousCommand?.NotifyCanExecuteChanged();
            _scrollToNextCommand?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Items that are already IxtelinGalleryItem are used as their own containers; any other item
    /// gets wrapped in a new one.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        // Only IxtelinGalleryItem instances skip wrapping; everything else goes through
        // GetContainerForItemOverride.
        return item is IxtelinGalleryItem;
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        return new IxtelinGalleryItem();
    }

    /// <summary>
    /// Returns the first child in panel order whose left edge is at or right of the viewport's
    /// left, and which either fits entirely inside the viewport or starts within 10 units of it.
    /// For example, with a viewport of 400, a child at left 5 and width 500 is chosen, while one at
    /// left -20 is skipped even if it is mostly visible.
    /// </summary>
    private int GetCurrentDisplayIndex()
    {
        if (_partScrollViewer is not { } viewer
            || _partItemsPanel?.Children is not { } childrens
            || childrens.Count == 0) return -1;

        for (var i = 0; i < childrens.Count; i++)
        {
            var child = childrens[i];
            var rect = child.TransformToAncestor(viewer).TransformBounds(new Rect(child.RenderSize));

            // && binds tighter than ||, so both alternatives require a non-negative left edge.
            if (DoubleAreBigEqual(rect.Left, 0) && DoubleAreLessEqual(rect.Right, viewer.ViewportWidth)
                || DoubleAreBigEqual(rect.Left, 0) && DoubleAreLessEqual(rect.Left, 10))
            {
                return i;
            }
        }

        return -1;
    }

    private static readonly DependencyProperty HorizontalOffsetProperty;

    private async void ScrollTo(int newIndex, bool toNext)
    {
        if (_partScrollViewer is not { } viewer
            || _partItemsPanel is not { } panel
            || _partItemsPanel?.Children is not { } childrens
            || childrens.Count == 0
            || newIndex < 0 || newIndex > childrens.Count - 1) return;

        // Forward stops once the last child's right edge is inside the viewport, and backward
        // stops once the first child's left edge is at or past the left, even if newIndex would
        // differ.
        if (toNext)
        {
            var lastChild = childrens[^1];
            var rect = lastChild.TransformToAncestor(viewer)
                .TransformBounds(new Rect(lastChild.RenderSize));
            if (DoubleAreLessEqual(rect.Right, viewer.ViewportWidth))
            {
                return;
            }
        }
        else
        {
            var firstChild = childrens[0];
            var rect = firstChild.TransformToAncestor(viewer)
                .TransformBounds(new Rect(firstChild.RenderSize));
            if (DoubleAreBigEqual(rect.Left, 0)) return;
        }

        // X is the target child's left edge relative to the viewer, so adding the current offset
        // gives the offset that aligns it at the left.
        var pointForTop = childrens[newIndex].TransformToAncestor(viewer)
            .Transform(new Point(0, 0));
        // The upper clamp keeps the end from overscrolling: offset 300 with X 250 gives 550, but
        // with X 400 it gives 700, which is clamped to 600 when the extent is 1000 and the
        // viewport 400.
        var finalOffset = Math.Min(viewer.ExtentWidth - viewer.ViewportWidth,
            viewer.HorizontalOffset + pointForTop.X);
        // When no movement is needed, no storyboard runs and _isScrolling is never set.
        if (!DoubleAreClose(viewer.HorizontalOffset, finalOffset))
        {
            // Animate
            var storyboard = new Storyboard();
            var doubleAnimation = new DoubleAnimationUsingKeyFrames();
            // Starts from where the viewer is now, which a manual scroll may have moved since the
            // last animation.
            doubleAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(viewer.HorizontalOffset, TimeSpan.Zero));
            // A quarter second toward the target, with CircleEase at its default EaseOut mode.
            var easingDoubleKeyFrame = new EasingDoubleKeyFrame(finalOffset, TimeSpan.FromSeconds(0.25))
            {
                EasingFunction = new CircleEase()
            };
            doubleAnimation.KeyFrames.Add(easingDoubleKeyFrame);
            // "(0)" refers to HorizontalOffsetProperty in the parameter list; with no explicit
            // target, BeginStoryboard on this control animates the gallery's own property.
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("(0)", HorizontalOffsetProperty));
            storyboard.Children.Add(doubleAnimation);

            // Blocks further scroll requests until the storyboard reports Completed. Button states
            // are re-queried afterwards as well, once _isScrolling is cleared.
            _isScrolling = true;
            await DoScrollAnimationAsync(storyboard);
            _isScrolling = false;

            // Update Command State
            _scrollToPreviousCommand?.NotifyCanExecuteChanged();
            _scrollToNextCommand?.NotifyCanExecuteChanged();
        }
    }

    private Task DoScrollAnimationAsync(Storyboard storyboard)
    {
        // The int result is just a signal; TrySetResult tolerates Completed being raised more than
        // once.
        var tcs = new TaskCompletionSource<int>();
        // Subscribed before BeginStoryboard, so completion cannot be missed.
        storyboard.Completed += (sender, e) => tcs.TrySetResult(default);
        BeginStoryboard(storyboard);
        return tcs.Task;
    }

    #region Double Helper

    private static bool DoubleAreLessEqual(double value1, double value2)
    {
        return value1 < value2 || DoubleAreClose(value1, value2);
    }

    private static bool DoubleAreBigEqual(double value1, double value2)
    {
        return value1 > value2 || DoubleAreClose(value1, value2);
    }

    private static bool DoubleAreClose(double value1, double value2)
    {
        // Exact equality short-circuits, which also covers equal infinities, where the subtraction
        // below would give NaN.
        if (value1 == value2) return true;

        // The tolerance scales with the magnitudes by double machine epsilon, and the +10 keeps it
        // above zero near 0: comparing 600 with 600 + 1e-13 gives eps of about 2.69e-13, so they
        // count as close.
        var eps = (Math.Abs(value1) + Math.Abs(value2) + 10) *
                  2.220446049250313E-16;
        var delta = value1 - value2;
        return -eps < delta && eps > delta;
    }

    #endregion
}

/// <summary>
/// Container for any item that is not already one; the static constructor points the default style
/// key at this type so its theme style applies.
/// </summary>
public class IxtelinGalleryItem : ContentControl
{
    static IxtelinGalleryItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinGalleryItem),
            new FrameworkPropertyMetadata(typeof(IxtelinGalleryItem)));
    }
}
