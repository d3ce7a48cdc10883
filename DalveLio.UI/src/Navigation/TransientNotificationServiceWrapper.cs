using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DalveLio.UI.IxtelinControls;

namespace DalveLio.UI.Navigation;

/// <summary>
/// Shows short in-window notifications (an icon and a line of text) in the panel the main window
/// sets as NotificationPanel. Each one goes away by itself after a few seconds.
/// </summary>
public class TransientNotificationServiceWrapper : ITransientNotificationService
{
    private static readonly TimeSpan NotificationDuration = TimeSpan.FromSeconds(3);

    public Panel? NotificationPanel { get; set; }

    public void Push(Uri iconUri, string content)
    {
        Push(new Image { Source = new BitmapImage(iconUri), Width = 16, Height = 16 }, content);
    }

    public void Push(UIElement iconControl, string content)
    {
        if (NotificationPanel == null)
        {
            return;
        }

        var notification = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        notification.Children.Add(iconControl);
        notification.Children.Add(new IxtelinTextBlock { Text = content, Margin = new Thickness(8, 0, 0, 0) });
        NotificationPanel.Children.Add(notification);

        var timer = new DispatcherTimer { Interval = NotificationDuration };
        timer.Tick += (sender, e) =>
        {
            timer.Stop();
            NotificationPanel.Children.Remove(notification);
        };
        timer.Start();
    }
}
