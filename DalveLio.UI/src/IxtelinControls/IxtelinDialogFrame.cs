/*
 * Shows stacked modal dialogs inside a templated panel and hands back each dialog's result through
 * an awaitable call. ShowDialogAsync builds the content, either with a delegate or a parameterless
 * constructor, wraps it in an IxtelinDialogContainer and adds it to PART_DialogsPanel. It then
 * waits on a task that the container's Closed event completes. CloseDialogAsync and the click-area
 * handler close a dialog by finding its container and calling CloseAsync. The shared background
 * and click area fade in when the first dialog opens and fade out when the last one closes, so
 * OnApplyTemplate must run before any dialog can be shown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DalveLio.UI.IxtelinControls
{
    /// <summary>
    /// Factory that turns a dialog type and its parameter into the content object; when it is set
    /// on the frame, it replaces parameterless-constructor creation.
    /// </summary>
    public delegate object IxtelinDialogFrameCreateDialogContentDelegate(Type dialogType, object parameter);

    [TemplatePart(Name = "PART_DialogsPanel", Type = typeof(Panel))]
    [TemplatePart(Name = "PART_CloseDialogClickArea", Type = typeof(Button))]
    [TemplatePart(Name = "PART_Background", Type = typeof(UIElement))]
    public class IxtelinDialogFrame : Control
    {
        static IxtelinDialogFrame()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinDialogFrame), new FrameworkPropertyMetadata(typeof(IxtelinDialogFrame)));
            // The frame itself is not focusable by default.
            FocusableProperty.OverrideMetadata(typeof(IxtelinDialogFrame), new FrameworkPropertyMetadata(false));
        }

        /// <summary>
        /// When null, CreateDialogContent falls back to the dialog type's public parameterless
        /// constructor.
        /// </summary>
        public IxtelinDialogFrameCreateDialogContentDelegate? CreateDialogContentDelegate { get; set; }

        public event EventHandler<IxtelinDialogFrameDialogLoadedEventArgs>? DialogLoaded;
        public event EventHandler<IxtelinDialogFrameDialogClosedEventArgs>? DialogClosed;

        /// <summary>
        /// Completes only after the dialog closes and returns the container's DialogResult; returns
        /// null at once when no PART_DialogsPanel was found.
        /// </summary>
        public async Task<object?> ShowDialogAsync(Type dialogType, object? parameter)
        {
            if (_partDialogsPanel == null)
            {
                return null;
            }

            // Completed by the Closed handler below; awaiting it keeps this method suspended for
            // as long as the dialog is open.
            var closeTCS = new TaskCompletionSource<int>();
            var dialogContent = CreateDialogContent(dialogType, parameter);
            var dialogContainer = new IxtelinDialogContainer();
            dialogContainer.DialogContent = dialogContent;
            dialogContainer.Closing += (sender, e) =>
            {
                // While the closing container is still in the panel, a count of 1 means it is the
                // last open dialog, so the click area is hidden and the background fades out.
                if (_partDialogsPanel.Children.Count == 1)
                {
                    if (_partCloseDialogClickArea != null)
                    {
                        _partCloseDialogClickArea.Visibility = Visibility.Collapsed;
                    }
                    if (_partBackground != null)
                    {
                        // Opacity fades to 0 over 0.15 s while a key frame at 0.15 s collapses
                        // Visibility, so the background stays visible exactly as long as the fade
                        // runs.
                        _partBackground.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, TimeSpan.FromSeconds(0.15)));
                        var discreteObjectKeyFrame = new DiscreteObjectKeyFrame(Visibility.Collapsed, TimeSpan.FromSeconds(0.15));
                        var objectAnimationUsingKeyFrames = new ObjectAnimationUsingKeyFrames();
                        objectAnimationUsingKeyFrames.KeyFrames.Add(discreteObjectKeyFrame);
                        _partBackground.BeginAnimation(UIElement.VisibilityProperty, objectAnimationUsingKeyFrames);
                    }
                }
            };
            // Removes the container from the panel and releases the awaiting ShowDialogAsync.
            dialogContainer.Closed += (sender, e) =>
            {
                if (_partDialogsPanel != null)
                {
                    _partDialogsPanel.Children.Remove(dialogContainer);
                }
                // Checking the status prevents a second Closed raise from calling SetResult on a
                // completed source, which would throw.
                if (closeTCS.Task.Status != TaskStatus.RanToCompletion)
                {
                    closeTCS.SetResult(0);
                }
            };
            _partDialogsPanel.Children.Add(dialogContainer);

            // Raised once the container is in the panel but before the show animation is awaited.
            DialogLoaded?.Invoke(this, new IxtelinDialogFrameDialogLoadedEventArgs(dialogContent, parameter));

            // Only the first dialog shows the click area and fades the background in; later
            // dialogs stack over a background that is already visible.
            if (_partDialogsPanel.Children.Count == 1)
            {
                if (_partCloseDialogClickArea != null)
                {
                    _partCloseDialogClickArea.Visibility = Visibility.Visible;
                }
                if (_partBackground != null)
                {
                    _partBackground.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1.0, TimeSpan.FromSeconds(0.15)));
                    // A key frame at time zero makes the background visible immediately, so the
                    // 0.15 s opacity fade can be seen.
                    var discreteObjectKeyFrame = new DiscreteObjectKeyFrame(Visibility.Visible, TimeSpan.FromSeconds(0.0));
                    var objectAnimationUsingKeyFrames = new ObjectAnimationUsingKeyFrames();
                    objectAnimationUsingKeyFrames.KeyFrames.Add(discreteObjectKeyFrame);
                    _partBackground.BeginAnimation(UIElement.VisibilityProperty, objectAnimationUsingKeyFrames);
                }
            }

            await dialogContainer.DoShowAnimation();
            await closeTCS.Task;
            // DialogClosed fires only after the close task has completed, which means the
            // container has already been removed from the panel.
            DialogClosed?.Invoke(this, new IxtelinDialogFrameDialogClosedEventArgs(dialogContent, dialogContainer.DialogResult));

            return dialogContainer.DialogResult;
        }

        /// <summary>
        /// Finds the container whose DialogContent is the same object as the one given, by
        /// reference comparison. It stores the result on that container and closes it. Unknown
        /// content, or a missing panel, does nothing.
        /// </summary>
        public async Task CloseDialogAsync(object dialogContent, object? dialogResult)
        {
            if (_partDialogsPanel == null)
            {
                return;
            }
            IxtelinDialogContainer? dialogContainer = null;
            foreach (var x in _partDialogsPanel.Children)
            {
                var c = x as IxtelinDialogContainer;
                if (c != null && c.DialogContent == dialogContent)
                {
                    dialogContainer = c;
                    break;
                }
            }
            if (dialogContainer != null)
            {
                dialogContainer.DialogResult = dialogResult;
                await dialogContainer.CloseAsync();
            }
        }

        /// <summary>
        /// The delegate takes priority when it is set. Otherwise the type needs a public
        /// parameterless constructor, or an ApplicationException naming the type is thrown.
        /// </summary>
        private object? CreateDialogContent(Type dialogType, object? parameter)
        {
            object? dialogContent;
            if (CreateDialogContentDelegate != null)
            {
                dialogContent = CreateDialogContentDelegate(dialogType, parameter);
            }
            else
            {
                var constructor = dialogType.GetConstructor(Type.EmptyTypes);
                if (constructor == null)
                {
                    throw new ApplicationException("Failed to obtain an empty parameter constructor. Type=" + dialogType.FullName);
                }
                dialogContent = constructor.Invoke(new object[] { });
            }
            return dialogContent;
        }

        /// <summary>
        /// Caches the template parts, wires the click area and starts both the click area and the
        /// background hidden, with the background at opacity 0.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _partDialogsPanel = GetTemplateChild("PART_DialogsPanel") as Panel;
            _partCloseDialogClickArea = GetTemplateChild("PART_CloseDialogClickArea") as Button;
            if (_partCloseDialogClickArea != null)
            {
                _partCloseDialogClickArea.Visibility = Visibility.Collapsed;
                _partCloseDialogClickArea.Click += _partCloseDialogClickArea_Click;
            }
            _partBackground = GetTemplateChild("PART_Background") as UIElement;
            if (_partBackground != null)
            {
                _partBackground.Opacity = 0.0;
                _partBackground.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clicking the area closes only the topmost dialog, which is the last child added to the
        /// panel.
        /// </summary>
        private async void _partCloseDialogClickArea_Click(object sender, RoutedEventArgs e)
        {
            var children = _partDialogsPanel?.Children;
            if (children != null && children.Count > 0)
            {
                var dialogContainer = children[children.Count - 1] as IxtelinDialogContainer;
                if (dialogContainer != null)
                {
                    await dialogContainer.CloseAsync();
                }
            }
        }

        /// <summary>
        /// These stay null until OnApplyTemplate runs, or when the template lacks the named part.
        /// </summary>
        private Panel? _partDialogsPanel;
        private Button? _partCloseDialogClickArea;
        private UIElement? _partBackground;
    }

    /// <summary>
    /// Carries the newly created content and the parameter that was passed to ShowDialogAsync.
    /// </summary>
    public class IxtelinDialogFrameDialogLoadedEventArgs : EventArgs
    {
        public IxtelinDialogFrameDialogLoadedEventArgs(object dialogContent, object? parameter)
        {
            DialogContent = dialogContent;
            Parameter = parameter;
        }

        public object DialogContent { get; private set; }

        public object? Parameter { get; private set; }
    }

    /// <summary>
    /// Carries the content and the container's DialogResult after the dialog has closed.
    /// </summary>
    public class IxtelinDialogFrameDialogClosedEventArgs : EventArgs
    {
        public IxtelinDialogFrameDialogClosedEventArgs(object dialogContent, object? dialogResult)
        {
            DialogContent = dialogContent;
            DialogResult = dialogResult;
        }

        public object DialogContent { get; private set; }
        public object? DialogResult { get; set; }
    }
}
