/*
 * Drives upload-progress visual states and hosts modal dialogs in an overlay grid, using two parts
 * that the frame's template must supply. A progress request that arrives before the template is
 * applied is stored in uploadingTextPending, and OnApplyTemplate shows it once the parts are
 * fetched. ShowDialog adds the dialog to the overlay, disables the current page's application bar,
 * and sends the page's back key and orientation changes to the dialog. When the dialog raises
 * Closed, the saved bar states are restored, both handlers are removed and the overlay is cleared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.ComponentModel;
using System.Linq;
using CommonLibrary;
using Microsoft.Phone.Shell;

namespace PicasaPhone
{
    /// <summary>
    /// These declarations name the four states of the single UploadingProgressStates group and the
    /// two parts that the style must supply under these exact names.
    /// </summary>
    [TemplateVisualState(Name = UploadVisibleState, GroupName = UploadingProgressStates)]
    [TemplatePart(Name = FrameOverlayPart, Type = typeof(Grid))]
    [TemplateVisualState(Name = UploadDoneState, GroupName = UploadingProgressStates)]
    [TemplateVisualState(Name = UploadStoppedState, GroupName = UploadingProgressStates)]
    [TemplateVisualState(Name = UploadFailedState, GroupName = UploadingProgressStates)]
    [TemplatePart(Name = UploadingTextPart, Type = typeof(TextBlock))]
    public class AppPhoneApplicationFrame : PhoneApplicationFrame
    {
        private const string UploadingProgressStates = "UploadingProgressStates";
        private const string UploadVisibleState = "UploadVisible";
        private const string UploadDoneState = "UploadDone";
        private const string UploadFailedState = "UploadFailed";
        private const string UploadStoppedState = "UploadStopped";
        private const string FrameOverlayPart = "FrameOverlay";
        private const string UploadingTextPart = "UploadingText";
        private const string UploadingProgressMessage = "Uploading {0} of {1}";

        /// <summary>
        /// Becomes true only after the template parts are fetched, because before that
        /// uploadingTextBlock is null and the text cannot be shown.
        /// </summary>
        private bool initialized;
        private Grid frameOverlayGrid;
        private TextBlock uploadingTextBlock;
        /// <summary>
        /// Holds only the most recent early request, since each call before the template is applied
        /// overwrites it.
        /// </summary>
        private string uploadingTextPending;

        public AppPhoneApplicationFrame()
        {
            // Makes the theme look up the style keyed to this type, which is where the overlay
            // grid and text block parts are defined.
            this.DefaultStyleKey = typeof(AppPhoneApplicationFrame);
        }

        public override void OnApplyTemplate()
        {
            // These are direct casts, so a part with the right name but a different element type
            // throws here.
            this.frameOverlayGrid = (Grid)GetTemplateChild(FrameOverlayPart);
            this.uploadingTextBlock = (TextBlock)GetTemplateChild(UploadingTextPart);

            // The pending text is replayed before initialized is set, through the private
            // overload, because the text block is already available at this point.
            if (!string.IsNullOrEmpty(this.uploadingTextPending))
            {
                this.ShowUploadProgress(this.uploadingTextPending);
                this.uploadingTextPending = null;
            }

            this.initialized = true;
            base.OnApplyTemplate();
        }

        public void ShowUploadProgress(int current, int total)
        {
            // For example, current 2 and total 5 give "Uploading 2 of 5", formatted with the
            // current UI culture.
            string text = string.Format(System.Globalization.CultureInfo.CurrentUICulture, UploadingProgressMessage, current, total);

            if (this.initialized)
            {
                this.ShowUploadProgress(text);
            }
            else
            {
                this.uploadingTextPending = text;
            }
        }

        private void ShowUploadProgress(string text)
        {
            VisualStateManager.GoToState(this, UploadVisibleState, true);
            this.uploadingTextBlock.Text = text;
        }

        /// <summary>
        /// failed takes precedence over stopped: failed true with stopped true gives UploadFailed,
        /// and both false give UploadDone.
        /// </summary>
        public void HideUploadProgress(bool failed, bool stopped)
        {
            if (failed)
            {
                VisualStateManager.GoToState(this, UploadFailedState, true);
            }
            else if (stopped)
            {
                VisualStateManager.GoToState(this, UploadStoppedState, true);
            }
            else
            {
                VisualStateManager.GoToState(this, UploadDoneState, true);
            }
        }

        public void ShowDialog(DialogControl dialog)
        {
            // Stays null when the page has no visible application bar, so the Closed handler then
            // leaves the menu alone.
            bool? previousApplicationBarState = null;
            bool[] previousApplicationBarButtonStates = null;

            // Pressing back closes the dialog and cancels the page's back navigation, so the page
            // stays where it is.
            EventHandler<CancelEventArgs> dialogPageBackKeyPressHandler = (sender, args) =>
            {
                dialog.Close();
                args.Cancel = true;
            };

            EventHandler<OrientationChangedEventArgs> dialogPageOrientationChangedHandler = (sender, args) =>
            {
                dialog.OnOrientationChanged(args.Orientation);
            };

            PhoneApplicationPage page = WpfHelpers.FindVisualChild<PhoneApplicationPage>(this);

            if (page != null)
            {
                if (page.ApplicationBar != null && page.ApplicationBar.IsVisible)
                {
                    // The state is saved before anything is disabled, so the Closed handler can
                    // put back exactly what was there.
                    previousApplicationBarState = page.ApplicationBar.IsMenuEnabled;
                    page.ApplicationBar.IsMenuEnabled = false;

                    if (page.ApplicationBar.Buttons != null && page.ApplicationBar.Buttons.Count > 0)
                    {
                        // The snapshot follows button order, and the restore writes by the same
                        // index, so the buttons must not be added or removed while the dialog is
                        // open.
                        previousApplicationBarButtonStates = page.ApplicationBar.Buttons.Cast<ApplicationBarIconButton>().Select(b => b.IsEnabled).ToArray();
                        foreach (ApplicationBarIconButton button in page.ApplicationBar.Buttons)
                        {
                            button.IsEnabled = false;
                        }
                    }
                }

                page.OrientationChanged += dialogPageOrientationChangedHandler;
                page.BackKeyPress += dialogPageBackKeyPressHandler;

                // Sends the current orientation at once, so the dialog is laid out correctly
                // before any change event fires.
                dialog.OnOrientationChanged(page.Orientation);
            }

            // The closure captures the page and both snapshots, so this one handler can restore
            // this particular dialog's changes and remove its own subscriptions.
            dialog.Closed += (sender, args) =>
            {
                if (page != null)
                {
                    if (previousApplicationBarState != null)
                    {
                        page.ApplicationBar.IsMenuEnabled = previousApplicationBarState.Value;
                    }

                    if (previousApplicationBarButtonStates != null)
                    {
                        for (int i = 0; i < previousApplicationBarButtonStates.Length; ++i)
                        {
                            ((ApplicationBarIconButton)page.ApplicationBar.Buttons[i]).IsEnabled = previousApplicationBarButtonStates[i];
                        }
                    }

                    page.OrientationChanged -= dialogPageOrientationChangedHandler;
                    page.BackKeyPress -= dialogPageBackKeyPressHandler;
                }

                // Clears every child of the overlay, not only this dialog.
                this.frameOverlayGrid.Children.Clear();
            };

            // Relies on OnApplyTemplate having already run, because frameOverlayGrid is set there.
            this.frameOverlayGrid.Children.Add(dialog);
        }
    }
}
