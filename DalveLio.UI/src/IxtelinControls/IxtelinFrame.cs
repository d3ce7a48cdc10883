/*
 * Hosts one page at a time inside a templated ContentControl and keeps a capped back/forward
 * history of page types and parameters. Navigate, Forward and Back only move CurrentHistoryEntry
 * within _historyEntries, then call NavigateToCurrentHistoryEntry. That method fades the old page
 * out, raises PageLeave, builds a fresh page for the current entry, raises PageEnter and starts a
 * fade in. Pages are never kept: a revisit recreates the page from the stored type and parameter.
 * The IsNavigating flag makes overlapping transitions return early, and nothing is shown until
 * OnApplyTemplate has found PART_ContentContainer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DalveLio.UI.IxtelinControls
{
    /// <summary>
    /// Called by ChangeCurrentPageParameter so the live page can react to a new parameter without
    /// being recreated.
    /// </summary>
    public delegate void IxtelinFrameChangePageParameterDelegate(object page, object parameter);
    /// <summary>
    /// Page factory; when it is unset, CreatePage falls back to a public parameterless constructor.
    /// </summary>
    public delegate object IxtelinFrameCreatePageDelegate(Type pageType, object parameter);

    [TemplatePart(Name = "PART_ContentContainer", Type = typeof(ContentControl))]
    public class IxtelinFrame : Control
    {
        static IxtelinFrame()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinFrame), new FrameworkPropertyMetadata(typeof(IxtelinFrame)));
            FocusableProperty.OverrideMetadata(typeof(IxtelinFrame), new FrameworkPropertyMetadata(false));
        }

        /// <summary>
        /// Null until the first Navigate, since nothing assigns it earlier.
        /// </summary>
        public IxtelinFrameHistoryEntry CurrentHistoryEntry { get; private set; }
        /// <summary>
        /// True while NavigateToCurrentHistoryEntry runs the leave animation and swaps the page.
        /// The enter fade is not awaited, so the flag clears before that fade finishes.
        /// </summary>
        public bool IsNavigating { get; private set; }

        public IxtelinFrameCreatePageDelegate? CreatePageDelegate { get; set; }

        public IxtelinFrameChangePageParameterDelegate? ChangeCurrentPageParameterDelegate { get; set; }

        public event EventHandler<IxtelinFramePageLeaveEventArgs>? PageLeave;
        public event EventHandler<IxtelinFramePageEnterEventArgs>? PageEnter;

        /// <summary>
        /// Discards any forward history past the current entry, appends the new entry, trims to the
        /// limit and shows it. Example: with entries [A,B,C] and B current (index 1), navigating to
        /// D removes the range starting at 2 with count 1 and gives [A,B,D]. Because the method is
        /// async void, callers cannot await the transition.
        /// </summary>
        public async void Navigate(Type pageType, object? parameter, IxtelinFrameTransitionDirections transitionDirection = IxtelinFrameTransitionDirections.Forward, bool isUseAnimation = true)
        {
            var historyEntry = new IxtelinFrameHistoryEntry()
            {
                PageType = pageType,
                Parameter = parameter,
            };
            var currentHistoryEntry = CurrentHistoryEntry;
            if (currentHistoryEntry != null)
            {
                var index = _historyEntries.IndexOf(currentHistoryEntry);
                // Nothing is trimmed when the current entry is already last, or when IndexOf
                // returns -1 because the entry is not in the list.
                if (index >= 0 && index < _historyEntries.Count - 1)
                {
                    _historyEntries.RemoveRange(index + 1, _historyEntries.Count - index - 1);
                }
            }
            _historyEntries.Add(historyEntry);
            // Keeps at most 20 entries by dropping the oldest; adding a 21st entry removes index
            // 0.
            if (_historyEntries.Count > HistoryEntryCountLimit)
            {
                _historyEntries.RemoveAt(0);
            }
            CurrentHistoryEntry = historyEntry;

            await NavigateToCurrentHistoryEntry(transitionDirection, isUseAnimation);
        }

        /// <summary>
        /// Steps forward only when a later entry exists, and plays the Forward transition.
        /// </summary>
        public async void Forward(bool isUseAnimation = true)
        {
            var entry = CurrentHistoryEntry;
            if (entry != null)
            {
                var index = _historyEntries.IndexOf(entry);
                if (index >= 0)
                {
                    if (_historyEntries.Count > index + 1)
                    {
                        index++;
                        entry = _historyEntries[index];
                        CurrentHistoryEntry = entry;
                        
                        await NavigateToCurrentHistoryEntry(IxtelinFrameTransitionDirections.Forward, isUseAnimation);
                    }
                }
            }
        }

        /// <summary>
        /// Steps back only when the current entry is not the first; at index 0 nothing changes.
        /// </summary>
        public async void Back(bool isUseAnimation = true)
        {
            var entry = CurrentHistoryEntry;
            if (entry != null)
            {
                var index = _historyEntries.IndexOf(entry);
                if (index > 0)
                {
                    index--;
                    entry = _historyEntries[index];
                    CurrentHistoryEntry = entry;
                    
                    await NavigateToCurrentHistoryEntry(IxtelinFrameTransitionDirections.Back, isUseAnimation);
                }
            }
        }

        /// <summary>
        /// Stores the parameter on the current entry so that Back and Forward later recreate the
        /// page with it. It also hands the parameter to the live page through the delegate, without
        /// rebuilding the page.
        /// </summary>
        public void ChangeCurrentPageParameter(object? parameter)
        {
            var currentPage = _contentContainer?.Content;
            var currentHistoryEntry = CurrentHistoryEntry;
            if (currentHistoryEntry != null)
            {
                currentHistoryEntry.Parameter = parameter;
            }
            if (currentPage != null)
            {
                ChangeCurrentPageParameterDelegate?.Invoke(currentPage, parameter);
            }
        }

        /// <summary>
        /// Single transition path shared by Navigate, Forward and Back. It returns without doing
        /// anything when there is no content container or when a transition is already running.
        /// </summary>
        protected async Task NavigateToCurrentHistoryEntry(IxtelinFrameTransitionDirections transitionDirection, bool isUseAnimation)
        {
            if (_contentContainer == null)
            {
                return;
            }
            if (IsNavigating)
            {
                return;
            }

            IsNavigating = true;
            try
            {
                var oldPage = _contentContainer.Content;
                if (oldPage != null)
                {
                    // The leave animation is awaited, so the old page has fully faded before its
                    // content is removed and PageLeave fires.
                    if (isUseAnimation)
                    {
                        Storyboard storyboard;
                        if (transitionDirection == IxtelinFrameTransitionDirections.Forward)
                        {
                            storyboard = CreatePageLeaveToLeftAnimation();
                        }
                        else
                        {
                            storyboard = CreatePageLeaveToRightAnimation();
                        }
                        await MainContentDoAnimationAsync(storyboard);
                    }
                    // Clearing the content first means PageLeave handlers see the old page already
                    // detached, and no new page exists yet.
                    _contentContainer.Content = null;
                    PageLeave?.Invoke(this, new IxtelinFramePageLeaveEventArgs(oldPage));
                }

                var entry = CurrentHistoryEntry;
                // An entry without a PageType leaves the container empty.
                if (entry != null && entry.PageType != null)
                {
                    var page = CreatePage(entry.PageType, entry.Parameter);
                    _contentContainer.Content = page;
                    PageEnter?.Invoke(this, new IxtelinFramePageEnterEventArgs(page, entry.Parameter));
                }
                // Content can still be null if the factory returned null; in that case no enter
                // animation runs.
                if (_contentContainer.Content != null)
                {
                    if (isUseAnimation)
                    {
                        Storyboard storyboard;
                        if (transitionDirection == IxtelinFrameTransitionDirections.Forward)
                        {
                            storyboard = CreatePageEnterFromRightAnimation();
                        }
                        else
                        {
                            storyboard = CreatePageEnterFromLeftAnimation();
                        }
                        // The fade in is started but not awaited, so the finally block clears
                        // IsNavigating at once and a new navigation can begin during the fade.
                        _ = MainContentDoAnimationAsync(storyboard);
                    }
                }
            }
            finally
            {
                IsNavigating = false;
            }
        }

        private object? CreatePage(Type pageType, object? parameter)
        {
            object? page;
            if (CreatePageDelegate != null)
            {
                page = CreatePageDelegate(pageType, parameter);
            }
            else
            {
                var constructor = pageType.GetConstructor(Type.EmptyTypes);
                if (constructor == null)
                {
                    throw new ApplicationException("Failed to obtain an empty parameter constructor. Type=" + pageType.FullName);
                }
                page = constructor.Invoke(new object[] { });
            }
            return page;
        }

        /// <summary>
        /// Wraps a storyboard in a task that completes on its Completed event; without a container,
        /// the task is already complete.
        /// </summary>
        private Task MainContentDoAnimationAsync(Storyboard storyboard)
        {
            if (_contentContainer == null)
            {
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource<int>();
            storyboard.Completed += (sender, e) =>
            {
                tcs.TrySetResult(0);
            };
            // The animations set only a target property, so beginning the storyboard on the
            // container makes the container itself the animated element.
            _contentContainer.BeginStoryboard(storyboard);
            return tcs.Task;
        }

        private static Storyboard CreatePageLeaveToLeftAnimation()
        {
            var storyboard = new Storyboard();

            // There is no From value, so the fade runs from the current opacity down to 0 over
            // 0.15 s.
            var opacityAnimation = new DoubleAnimation(0.0, TimeSpan.FromSeconds(0.15));
            // Path "(0)" refers to the first path parameter, which here is OpacityProperty.
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("(0)", UIElement.OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            return storyboard;
        }

        /// <summary>
        /// Same fade out as the leftward variant; the direction only decides which factory the
        /// caller picks.
        /// </summary>
        private static Storyboard CreatePageLeaveToRightAnimation()
        {
            var storyboard = new Storyboard();

            var opacityAnimation = new DoubleAnimation(0.0, TimeSpan.FromSeconds(0.15));
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("(0)", UIElement.OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            return storyboard;
        }

        private static Storyboard CreatePageEnterFromRightAnimation()
        {
            var storyboard = new Storyboard();

            // Starts explicitly at 0 and reaches 1 over 0.2 s, whatever the opacity was before.
            var opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromSeconds(0.2));
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("(0)", UIElement.OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            return storyboard;
        }

        /// <summary>
        /// Same fade in as the from-right variant, chosen for the Back direction.
        /// </summary>
        private static Storyboard CreatePageEnterFromLeftAnimation()
        {
            var storyboard = new Storyboard();

            var opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromSeconds(0.2));
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("(0)", UIElement.OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            return storyboard;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _contentContainer = GetTemplateChild("PART_ContentContainer") as ContentControl;
            if (_contentContainer != null)
            {
                _contentContainer.RenderTransform = new TranslateTransform();
            }
        }

        /// <summary>
        /// Cap on _historyEntries, enforced in Navigate.
        /// </summary>
        private const int HistoryEntryCountLimit = 20;

        /// <summary>
        /// Ordered oldest to newest; the current entry is located in it with IndexOf, which
        /// compares by reference because the entry class does not override Equals.
        /// </summary>
        private readonly List<IxtelinFrameHistoryEntry> _historyEntries = new List<IxtelinFrameHistoryEntry>();
        private ContentControl? _contentContainer;
    }

    /// <summary>
    /// One history slot; each visit rebuilds the page from these two values.
    /// </summary>
    public class IxtelinFrameHistoryEntry
    {
        public Type? PageType { get; set; }
        public object? Parameter { get; set; }
    }

    /// <summary>
    /// Carries the page that was just removed from the container.
    /// </summary>
    public class IxtelinFramePageLeaveEventArgs : EventArgs
    {
        public IxtelinFramePageLeaveEventArgs(object page)
        {
            Page = page;
        }

        public object Page { get; private set; }
    }

    /// <summary>
    /// Carries the new page and the parameter it was created with.
    /// </summary>
    public class IxtelinFramePageEnterEventArgs : EventArgs
    {
        public IxtelinFramePageEnterEventArgs(object page, object? parameter)
        {
            Page = page;
            Parameter = parameter;
        }

        public object Page { get; private set; }
        public object? Parameter { get; private set; }
    }
}
