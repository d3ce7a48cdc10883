/*
 * Shows the type and name of whichever element has keyboard focus, and moves a header between the
 * "Normal" and "Min" visual states as a scroll target scrolls. The focus handler is attached to
 * the window in the constructor and writes into CurrentFocusElementText.
 * ScrollTarget_ScrollChanged picks a header state from the scroll offset and direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalveLio.UI.View
{
    public partial class ControlDemoWindow : Window
    {
        /// <summary>
        /// Holds the last state applied, so GoToElementState runs only when the state actually
        /// changes.
        /// </summary>
        private string _scrollHeaderState = "Normal";
        
        public ControlDemoWindow()
        {
            this.InitializeComponent();
            Keyboard.AddGotKeyboardFocusHandler(this, OnKeyboardFocusChanged);
        }
        
        private void OnKeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            IInputElement focus = e.NewFocus;
            
            if (focus != null)
            {
                string focusName = (focus as FrameworkElement)?.Name;
                string typeName = focus.GetType().Name;
                
                CurrentFocusElementText.Text = GetTypeName(typeName, focusName);
            }
            else
            {
                CurrentFocusElementText.Text = null;
            }
        }
        
        private static string GetTypeName(string typeName, string focusName)
        {
            // A TextBox named "Search" gives "TextBox(Search)", and an unnamed one gives
            // "TextBox".
            return !string.IsNullOrEmpty(focusName) ? $"{typeName}({focusName})" : typeName;
        }
        
        private void ScrollTarget_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The header collapses only while scrolling down at an offset of 50 or more, and it is
            // restored only while scrolling up at 10 or less. Offsets between 10 and 50 keep the
            // current state, so the header does not flicker around one threshold.
            if (e.VerticalOffset >= 50 && e.VerticalChange > 0 && _scrollHeaderState != "Min")
            {
                _scrollHeaderState = "Min";
                VisualStateManager.GoToElementState(ScrollHeader, _scrollHeaderState, true);
            }
            else if (e.VerticalOffset <= 10 && e.VerticalChange < 0 && _scrollHeaderState != "Normal")
            {
                _scrollHeaderState = "Normal";
                VisualStateManager.GoToElementState(ScrollHeader, _scrollHeaderState, true);
            }
        }
    }
}
