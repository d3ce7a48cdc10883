/*
 * A text box with placeholder text and a visibility value that shows the placeholder only while
 * the box is empty. Both are dependency properties registered in the static constructor, and an
 * instance handler recomputes the visibility on each text change.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalveLio.UI.IxtelinControls
{
    public class IxtelinTextBox : TextBox
    {
        static IxtelinTextBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(IxtelinTextBox),
                new FrameworkPropertyMetadata(typeof(IxtelinTextBox)));

            // The default is null, so there is no placeholder text until one is set.
            PlaceholderProperty = DependencyProperty.Register(
                nameof(Placeholder),
                typeof(string),
                typeof(IxtelinTextBox),
                new PropertyMetadata(null, OnPlaceholderChanged));

            // The default is Visible, matching a new box whose text is empty before any change
            // fires.
            PlaceholderVisibilityProperty = DependencyProperty.Register(
                nameof(PlaceholderVisibility),
                typeof(Visibility),
                typeof(IxtelinTextBox),
                new PropertyMetadata(Visibility.Visible, OnPlaceholderVisibilityChanged));
        }

        public IxtelinTextBox()
        {
            this.TextChanged += IxtelinTextBox_TextChanged;
        }

        private void IxtelinTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null or empty text shows the placeholder and any character hides it: typing "a"
            // gives Collapsed, and deleting it gives Visible again. A value set from outside is
            // replaced on the next text change.
            PlaceholderVisibility = string.IsNullOrEmpty(Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        public string Placeholder
        {
            get { return (string)GetValue(PlaceholderProperty); }
            set { SetValue(PlaceholderProperty, value); }
        }

        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public Visibility PlaceholderVisibility
        {
            get { return (Visibility)GetValue(PlaceholderVisibilityProperty); }
            set { SetValue(PlaceholderVisibilityProperty, value); }
        }

        private static void OnPlaceholderVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        public static readonly DependencyProperty PlaceholderProperty;
        public static readonly DependencyProperty PlaceholderVisibilityProperty;
    }
}
