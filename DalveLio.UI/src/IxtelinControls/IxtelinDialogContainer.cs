/*
 * Hosts a dialog's content in a templated control and plays scale-and-fade storyboards for opening
 * and closing, each exposed as an awaitable task. The constructor starts the control transparent
 * at 80% scale, so it stays unseen until DoShowAnimation runs. CloseAsync raises Closing, waits
 * for the shrink-and-fade, then raises Closed. DialogContent is copied into the presenter only in
 * OnApplyTemplate, so it has to be set before the template is applied. DialogResult is only stored
 * here.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DalveLio.UI.IxtelinControls
{
    [TemplatePart(Name = "PART_DialogContent", Type = typeof(ContentControl))]
    public class IxtelinDialogContainer : Control
    {
        private ContentControl? _partDialogContent;

        static IxtelinDialogContainer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinDialogContainer),
                new FrameworkPropertyMetadata(typeof(IxtelinDialogContainer)));
            // The container itself cannot take keyboard focus.
            FocusableProperty.OverrideMetadata(typeof(IxtelinDialogContainer), new FrameworkPropertyMetadata(false));
        }

        public IxtelinDialogContainer()
        {
            Opacity = 0.0;

            // The storyboards' "(0).(1)" paths animate ScaleX and ScaleY on this transform, so
            // RenderTransform has to stay a ScaleTransform.
            RenderTransform = new ScaleTransform { ScaleX = 0.8, ScaleY = 0.8 };
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public object? DialogContent { get; set; }
        public object? DialogResult { get; set; }

        public event EventHandler? Closing;
        public event EventHandler? Closed;

        public async Task DoShowAnimation()
        {
            var storyboard = CreateShowAnimation();

            await DialogContentDoAnimationAsync(storyboard);
        }

        public async Task CloseAsync()
        {
            Closing?.Invoke(this, EventArgs.Empty);

            var storyboard = CreateCloseAnimation();

            await DialogContentDoAnimationAsync(storyboard);

            Closed?.Invoke(this, EventArgs.Empty);
        }

        private Task DialogContentDoAnimationAsync(Storyboard storyboard)
        {
            var tcs = new TaskCompletionSource<int>();

            // The handler is attached before the storyboard starts, and TrySetResult completes the
            // task without throwing if Completed fires again.
            storyboard.Completed += (sender, e) => tcs.TrySetResult(0);
            // No Storyboard.Target is set, so the animations apply to this control.
            BeginStoryboard(storyboard);

            return tcs.Task;
        }

        private Storyboard CreateShowAnimation()
        {
            Storyboard storyboard = new();

            var scaleXAnimation = new DoubleAnimation(0.8, 1.0, TimeSpan.FromSeconds(0.2))
            {
                EasingFunction = new CircleEase { EasingMode = EasingMode.EaseOut }
            };
            // "(0).(1)" resolves to RenderTransform and then ScaleX on that transform.
            Storyboard.SetTargetProperty(scaleXAnimation,
                new PropertyPath("(0).(1)", RenderTransformProperty, ScaleTransform.ScaleXProperty));
            storyboard.Children.Add(scaleXAnimation);

            var scaleYAnimation = new DoubleAnimation(0.8, 1.0, TimeSpan.FromSeconds(0.2))
            {
                EasingFunction = new CircleEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTargetProperty(scaleYAnimation,
                new PropertyPath("(0).(1)", RenderTransformProperty, ScaleTransform.ScaleYProperty));
            storyboard.Children.Add(scaleYAnimation);

            // Opacity reaches 1 after 0.15 s, while the scale keeps growing until 0.2 s, so the
            // show task resolves at 0.2 s.
            var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.15));
            Storyboard.SetTargetProperty(opacityAnimation,
                new PropertyPath("(0)", OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            return storyboard;
        }

        private Storyboard CreateCloseAnimation()
        {
            Storyboard storyboard = new();

            // Closing mirrors opening with ease-in, and all three animations last 0.15 s.
            var scaleXAnimation = new DoubleAnimation(1.0, 0.8, TimeSpan.FromSeconds(0.15))
            {
                EasingFunction = new CircleEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTargetProperty(scaleXAnimation,
                new PropertyPath("(0).(1)", RenderTransformProperty, ScaleTransform.ScaleXProperty));
            storyboard.Children.Add(scaleXAnimation);

            var scaleYAnimation = new DoubleAnimation(1.0, 0.8, TimeSpan.FromSeconds(0.15))
            {
                EasingFunction = new CircleEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTargetProperty(scaleYAnimation,
                new PropertyPath("(0).(1)", RenderTransformProperty, ScaleTransform.ScaleYProperty));
            storyboard.Children.Add(scaleYAnimation);

            var opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.15));
            Storyboard.SetTargetProperty(opacityAnimation,
                new PropertyPath("(0)", OpacityProperty));
            storyboard.Children.Add(opacityAnimation);

            return storyboard;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The "as" cast leaves the field null when the template has no matching
            // ContentControl, and the content is then not placed anywhere.
            _partDialogContent = GetTemplateChild("PART_DialogContent") as ContentControl;

            if (_partDialogContent != null)
            {
                _partDialogContent.Content = DialogContent;
            }
        }
    }
}
