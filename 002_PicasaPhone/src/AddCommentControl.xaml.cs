/*
 * A text box with a send button that shows grey placeholder text while it is empty and unfocused,
 * and mirrors its content into the bindable Text property. The text box Tag doubles as the
 * placeholder flag, so the placeholder is told apart from typed text by its Tag, not by its
 * content. Setting Text from outside writes into the box, and the box's change handler writes
 * typed text back into Text. A null Text brings back the placeholder. SendClicked fires only when
 * real text is shown, and TextChanged fires after each non-null change of Text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace PicasaPhone
{
    public partial class AddCommentControl : UserControl
    {
        public const string WatermarkText = "add a comment";

        public event RoutedEventHandler SendClicked;
        public event RoutedEventHandler TextChanged;

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(AddCommentControl),
            new PropertyMetadata(null, TextPropertyChanged));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// A Tag equal to WatermarkText marks placeholder mode. The setter changes the box only
        /// when the mode actually flips, so clearing the mode on a box that holds typed text leaves
        /// that text alone.
        /// </summary>
        protected bool IsShowingWatermark
        {
            get
            {
                return (string)TextBox.Tag == WatermarkText;
            }
            set
            {
                if (value)
                {
                    if (!IsShowingWatermark)
                    {
                        // Tag is set before the text so that the TextChanged handler raised by the
                        // next assignment already sees placeholder mode and does not copy "add a
                        // comment" into Text.
                        TextBox.Tag = WatermarkText;
                        TextBox.Text = WatermarkText;
                        TextBox.Foreground = (Brush)Resources["PhoneDisabledBrush"];
                    }
                }
                else
                {
                    if (IsShowingWatermark)
                    {
                        // Tag is cleared first, so the empty string written next counts as real
                        // text and reaches Text as an empty string rather than being skipped.
                        TextBox.Tag = null;
                        TextBox.Text = string.Empty;
                        TextBox.Foreground = (Brush)Resources["PhoneTextBoxForegroundBrush"];
                    }
                }
            }
        }

        public AddCommentControl()
        {
            InitializeComponent();
        }

        public void ResetText()
        {
            IsShowingWatermark = true;
        }

        private static void TextPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            AddCommentControl control = (AddCommentControl)sender;
            control.TextPropertyChanged(args);
        }

        /// <summary>
        /// Typed text comes back here through TextBox_TextChanged and is written into the box
        /// again. The inequality check in that handler ends the round trip, because the box already
        /// holds the same string.
        /// </summary>
        private void TextPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            if (Text != null)
            {
                IsShowingWatermark = false;
                TextBox.Text = Text;

                RoutedEventHandler h = TextChanged;
                if (h != null)
                {
                    h(this, new RoutedEventArgs());
                }
            }
            else
            {
                // A null Text means nothing was entered, so the placeholder is restored instead of
                // showing an empty box.
                ResetText();
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text is left untouched while the placeholder is shown. The inequality check skips
            // updates that would only echo a value just pushed in from Text.
            if (Text != TextBox.Text && !IsShowingWatermark)                
            {
                Text = TextBox.Text;
            }
            // While the placeholder is visible the box text is not empty, so the button stays
            // enabled. A click then only focuses the box (see SendButton_Click).
            SendButton.IsEnabled = TextBox.Text != string.Empty;
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {            
            IsShowingWatermark = false;
            SendButton.IsEnabled = TextBox.Text != string.Empty;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {            
            // Leaving the box empty restores the placeholder. Leaving it with typed text keeps the
            // normal colour.
            if (TextBox.Text == string.Empty)
            {
                IsShowingWatermark = true;                
            }
            else
            {
                IsShowingWatermark = false;
            }

            SendButton.IsEnabled = true;
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Focusing the box runs TextBox_GotFocus, which removes the placeholder so the user
            // can type.
            if (IsShowingWatermark)
            {
                TextBox.Focus();
            }
            else
            {
                RoutedEventHandler h = SendClicked;
                if (h != null)
                {
                    h(this, new RoutedEventArgs());
                }
            }
        }
    }
}
