/*
 * Edits an album's title, description, date and access type, all held in an Arguments object read
 * from PhoneApplicationService page-argument storage. On each navigation to the page, the
 * arguments are wrapped in the nested view model and set as DataContext. Bindings therefore write
 * user edits straight into that same Arguments instance. The Done button is enabled only while the
 * title is non-empty. In trial mode, Done offers a purchase instead of leaving. A plain Done
 * returns with the argument still stored so the catalog page can act on it, while Cancel and the
 * back key remove it before leaving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Google.DataAPI.Photo.Atom;
using CommonLibrary;

namespace PicasaPhone
{
    public partial class AlbumPropertiesPage : PhoneApplicationPage
    {
        /// <summary>
        /// Other pages navigate here with this URI after storing an Arguments object as the page
        /// argument.
        /// </summary>
        public static readonly Uri PageUri = new Uri("/AlbumPropertiesPage.xaml", UriKind.Relative);

        /// <summary>
        /// Null when no page argument was stored; VerifyInputs then keeps Done disabled.
        /// </summary>
        private Arguments arguments;
        private ApplicationBarIconButton applicationBarDoneButton;

        public AlbumPropertiesPage()
        {
            InitializeComponent();

            // The Done button is found by position, so it must stay the first application-bar
            // button declared in the XAML.
            applicationBarDoneButton = (ApplicationBarIconButton) this.ApplicationBar.Buttons[0];
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Re-read on every navigation to the page, so the view model always wraps the instance
            // currently in storage.
            arguments = Microsoft.Phone.Shell.PhoneApplicationService.Current.GetPageArgument<Arguments>();
            if (arguments != null)
            {
                // The view model holds the same Arguments object rather than a copy, so every
                // binding write changes what the catalog page will later read.
                DataContext = new AlbumPropertiesViewModel(arguments);

                // Sets the initial Done state; for example, a new album arrives with a null title,
                // so Done starts disabled.
                VerifyInputs();
            }

            base.OnNavigatedTo(e);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            if (this.AlbumVisibilityPicker.ListPickerMode == ListPickerMode.Expanded)
            {
                // The ListPicker is open, so allow the user to close it without leaving the app.
                this.AlbumVisibilityPicker.ListPickerMode = ListPickerMode.Normal;
                e.Cancel = true;
            }
            else
            {
                // Removing the argument before going back means the catalog page finds no
                // AlbumPropertiesPage.Arguments and adds nothing.
                Cancel();
                base.OnBackKeyPress(e);
            }
        }

        private void ApplicationBarCheck_Click(object sender, EventArgs e)
        {
            // Trial users stay on the page with their edits and the argument still stored.
            if (TrialHelper.IsTrial())
            {
                string message;
                if (arguments.IsAddAlbum)
                {
                    message = "Add album is only available in the paid version. Would you like to buy it?";
                }
                else
                {
                    message = "Edit album is only available in the paid version. Would you like to buy it?";
                }
                TrialHelper.Buy(message);
            }
            else
            {
                // Leaving the argument in storage is what commits the edit: after its albums load,
                // CatalogPage removes it and passes it to AddAlbum.
                this.NavigationService.GoBack();
            }
        }

        private void ApplicationBarCancel_Click(object sender, EventArgs e)
        {
            Cancel();

            this.NavigationService.GoBack();
        }

        private void Cancel()
        {
            Microsoft.Phone.Shell.PhoneApplicationService.Current.RemovePageArgument<Arguments>();
        }

        private void OnListPickerSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // Scroll to the bottom of the page so it is fully visible.
            OuterScrollViewer.ScrollToVerticalOffset(double.MaxValue);
        }

        /// <summary>
        /// Exposes Arguments to XAML bindings; setters write through to the wrapped object and
        /// raise PropertyChanged only on a real change.
        /// </summary>
        public class AlbumPropertiesViewModel : INotifyPropertyChanged
        {
            private Arguments data;
            /// <summary>
            /// Built lazily on first read and then reused, so the picker always gets the same list
            /// instance.
            /// </summary>
            private List<AccessType> accessTypes;

            public event PropertyChangedEventHandler PropertyChanged;

            public AlbumPropertiesViewModel(Arguments data)
            {
                this.data = data;
            }

            public string PageTitle
            {
                get
                {
                    // The header depends only on IsAddAlbum, which the view model never changes,
                    // so it raises no change notification.
                    return data.IsAddAlbum ? "new album" : "edit album";
                }
            }

            public string Title
            {
                get
                {
                    return data.Title;
                }
                set
                {
                    // The equality check skips the notification when a two-way binding writes back
                    // the value it just read.
                    if (data.Title != value)
                    {
                        data.Title = value;
                        this.OnPropertyChanged("Title");
                    }
                }
            }

            public string Description
            {
                get
                {
                    return data.Description;
                }
                set
                {
                    if (data.Description != value)
                    {
                        data.Description = value;
                        this.OnPropertyChanged("Description");
                    }
                }
            }

            public DateTime Date
            {
                get
                {
                    return data.Date;
                }
                set
                {
                    if (data.Date != value)
                    {
                        data.Date = value;
                        this.OnPropertyChanged("Date");
                    }
                }
            }

            public List<AccessType> AccessTypes
            {
                get
                {
                    if (this.accessTypes == null)
                    {
                        // The list order is the order the picker shows: Public, Private,
                        // Protected.
                        accessTypes = new List<AccessType>() { AccessType.Public, AccessType.Private, AccessType.Protected };
                    }
                    return this.accessTypes;
                }
            }

            public AccessType AccessType
            {
                get
                {
                    return data.AccessType;
                }
                set
                {
                    if (data.AccessType != value)
                    {
                        data.AccessType = value;
                        this.OnPropertyChanged("AccessType");
                    }
                }
            }

            protected void OnPropertyChanged(string property)
            {
                // With no subscribers the event is null, so it is raised only when a binding has
                // attached.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(property));
                }
            }
        }
        /// <summary>
        /// Empty handler; nothing runs when the page loads.
        /// </summary>
        private void AlbumPropertiesPage_Loaded(object sender, RoutedEventArgs args)
        {
        }

        #region Page arguments
        /// <summary>
        /// Serves as both input and result: the caller fills it, the page edits it in place, and
        /// the caller reads it back.
        /// </summary>
        public class Arguments
        {
            public bool IsAddAlbum { get; set; }
            public String Title { get; set; }
            public String Description { get; set; }
            public DateTime Date { get; set; }
            public AccessType AccessType { get; set; }
        }
        #endregion

        // Force data binding on text boxes to update on every keystroke instead of on text lost focus.
        private void OnTextBoxTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs args)
        {
            TextBox textBox = (TextBox)sender;
            BindingExpression bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
            if (bindingExpression != null)
            {
                // Pushes the current text into the view model now, so arguments.Title is already
                // up to date when VerifyInputs reads it.
                bindingExpression.UpdateSource();
            }
            // Re-evaluated on every keystroke, so clearing the title disables Done at once.
            VerifyInputs();
        }

        private void VerifyInputs()
        {
            // Only the title is required; description may be empty. Without arguments there is
            // nothing to save.
            applicationBarDoneButton.IsEnabled = arguments != null && !String.IsNullOrEmpty(arguments.Title);
        }
    }
}
