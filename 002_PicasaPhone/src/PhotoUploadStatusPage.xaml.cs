/*
 * Page listing the queued photo uploads, where the user can remove, retry or cancel them. Each
 * navigation to the page makes sure App.MainViewModel has loaded its data. It then wraps that view
 * model's PhotoUploadScheduler in a new PhotoUploadStatusViewModel and sets it as the DataContext;
 * leaving the page drops it. Row buttons find their own PhotoUploadViewModel through the ListBox
 * container, and menu items act on every upload through the status view model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using PicasaPhone.ViewModels;
using System.ComponentModel;
using Microsoft.Phone.Shell;
using CommonLibrary;

namespace PicasaPhone
{
    public partial class PhotoUploadStatusPage : PhoneApplicationPage
    {
        public static readonly Uri PageUri = new Uri("/PhotoUploadStatusPage.xaml", UriKind.Relative);

        PhotoUploadStatusViewModel photoUploadStatusViewModel;

        // Constructor
        public PhotoUploadStatusPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Data is loaded first so the scheduler read below comes from loaded state.
            if (!App.MainViewModel.IsDataLoaded)
            {
                App.MainViewModel.LoadData();
            }

            // Created anew on every navigation rather than kept across visits, so each visit binds
            // to the scheduler as it is at that moment.
            photoUploadStatusViewModel = new PhotoUploadStatusViewModel(App.MainViewModel.PhotoUploadScheduler);
            DataContext = photoUploadStatusViewModel;

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Released on leaving; OnNavigatedTo builds a new one on the next visit.
            photoUploadStatusViewModel = null;
            base.OnNavigatingFrom(e);
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
        }

        #region User Actions

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            // The sender is an element within the ListBox DataTemplate,
            // find the item that is specifically being deleted
            ListBoxItem item = ((UIElement)sender).FindVisualParent<ListBoxItem>();
            // ItemFromContainer maps the row container back to its bound item. The "as" cast gives
            // null for anything that is not a PhotoUploadViewModel, and the click then does
            // nothing.
            PhotoUploadViewModel photoVM = PhotoUploadListBox.ItemContainerGenerator.ItemFromContainer(item) as PhotoUploadViewModel;
            if (photoVM != null)
            {
                photoUploadStatusViewModel.RemoveUpload(photoVM);
            }
        }

        private void ReuploadButton_Click(object sender, RoutedEventArgs e)
        {
            // The sender is an element within the ListBox DataTemplate,
            // find the item that is specifically being reuploaded
            ListBoxItem item = ((UIElement)sender).FindVisualParent<ListBoxItem>();
            PhotoUploadViewModel photoVM = PhotoUploadListBox.ItemContainerGenerator.ItemFromContainer(item) as PhotoUploadViewModel;
            if (photoVM != null)
            {
                // Retries only this row; the menu item's ReUploadAllFailed covers every failed
                // upload.
                photoUploadStatusViewModel.ReUploadFailed(photoVM);
            }
        }


        private void ApplicationBarCancelAllMenuItem_Click(object sender, EventArgs e)
        {
            photoUploadStatusViewModel.CancelAll();
        }

        private void ApplicationBarReuploadAllFailedMenuItem_Click(object sender, EventArgs e)
        {
            photoUploadStatusViewModel.ReUploadAllFailed();
        }

        #endregion

    }


}
