/*
 * Builds a caption-editing dialog in code: a title, a text box and up to three buttons in one row.
 * Which buttons appear is set through Buttons, whose flags are mapped one by one to visibility.
 * Each visible button records itself in DialogResult and then closes the dialog, so callers read
 * the result after it has closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PicasaPhone
{
    /// <summary>
    /// Buttons a caption dialog offers, and the one that closed it.
    /// </summary>
    [Flags]
    public enum EditCaptionButton
    {
        /// <summary>
        /// Single bits so that Buttons can combine them; DialogResult always holds exactly one of
        /// them.
        /// </summary>
        Save = 1,
        Delete = 2,
        Cancel = 4
    }

    /// <summary>
    /// Dialog with a caption text box and the buttons that Buttons names.
    /// Closing it any other way (back key) leaves DialogResult at Cancel.
    /// </summary>
    public class EditCaptionDialog : DialogControl
    {
        private TextBlock titleTextBlock;
        private TextBox captionTextBox;
        private Button saveButton;
        private Button deleteButton;
        private Button cancelButton;
        private EditCaptionButton buttons;

        public EditCaptionDialog()
        {
            this.titleTextBlock = new TextBlock();
            this.captionTextBox = new TextBox();

            this.saveButton = new Button() { Content = "save" };
            this.saveButton.Click += OnSaveButtonClick;
            this.deleteButton = new Button() { Content = "delete" };
            this.deleteButton.Click += OnDeleteButtonClick;
            this.cancelButton = new Button() { Content = "cancel" };
            this.cancelButton.Click += OnCancelButtonClick;

            StackPanel buttonPanel = new StackPanel() { Orientation = Orientation.Horizontal };
            buttonPanel.Children.Add(this.saveButton);
            buttonPanel.Children.Add(this.deleteButton);
            buttonPanel.Children.Add(this.cancelButton);

            StackPanel panel = new StackPanel();
            panel.Children.Add(this.titleTextBlock);
            panel.Children.Add(this.captionTextBox);
            panel.Children.Add(buttonPanel);
            this.Content = panel;

            // Save and cancel are shown and delete is hidden by default; a caller that wants
            // delete sets Buttons after construction.
            this.Buttons = EditCaptionButton.Save | EditCaptionButton.Cancel;
            this.DialogResult = EditCaptionButton.Cancel;
        }

        public string Title
        {
            get { return this.titleTextBlock.Text; }
            set { this.titleTextBlock.Text = value; }
        }

        public string Text
        {
            get { return this.captionTextBox.Text; }
            set { this.captionTextBox.Text = value; }
        }

        public EditCaptionButton Buttons
        {
            get { return this.buttons; }
            set
            {
                // Each flag is tested on its own; for example, Save | Delete shows save and delete
                // and collapses cancel.
                this.buttons = value;
                this.saveButton.Visibility = (value & EditCaptionButton.Save) != 0 ? Visibility.Visible : Visibility.Collapsed;
                this.deleteButton.Visibility = (value & EditCaptionButton.Delete) != 0 ? Visibility.Visible : Visibility.Collapsed;
                this.cancelButton.Visibility = (value & EditCaptionButton.Cancel) != 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The private setter means that after construction only CloseWith changes it.
        /// </summary>
        public EditCaptionButton DialogResult { get; private set; }

        private void OnSaveButtonClick(object sender, RoutedEventArgs e)
        {
            this.CloseWith(EditCaptionButton.Save);
        }

        private void OnDeleteButtonClick(object sender, RoutedEventArgs e)
        {
            this.CloseWith(EditCaptionButton.Delete);
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e)
        {
            this.CloseWith(EditCaptionButton.Cancel);
        }

        /// <summary>
        /// The result is set before Close, so anything that reacts to the close already sees it.
        /// </summary>
        private void CloseWith(EditCaptionButton result)
        {
            this.DialogResult = result;
            this.Close();
        }
    }
}
