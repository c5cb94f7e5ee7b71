/*
 * Shows the contact list from the shared contacts view model and queues each contact's thumbnail
 * for loading once the contact groups are available. On each navigation to the page it creates a
 * new load scheduler, subscribes to the view model and defers loading and syncing of contacts to
 * the dispatcher. Navigating away stops the scheduler, unsubscribes and sets a flag that makes
 * pending callbacks return. Picking a contact opens the catalog page for that user, or in trial
 * mode offers to buy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using CommonLibrary;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PicasaPhone.ViewModels;
using System.Collections.Specialized;

namespace PicasaPhone {
  public partial class FriendsPage :PhoneApplicationPage {
    public static readonly Uri PageUri = new Uri("/FriendsPage.xaml", UriKind.Relative);


    /// <summary>
    /// Set on leaving and cleared on arriving; the deferred and load-completion callbacks check it
    /// so they do no work once the page is no longer shown.
    /// </summary>
    private bool navigatedAway = false;
    private ContactsViewModel friendsViewModel;
    private PhotoLoadScheduler thumbnailLoadScheduler;

    public FriendsPage() {
      InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e) {
      navigatedAway = false;

      thumbnailLoadScheduler = new PhotoLoadScheduler(8);

      // The view model is fetched once and reused on later visits to this page instance.
      if(friendsViewModel == null) {
        friendsViewModel = App.MainViewModel.ContactsViewModel;
      }
      friendsViewModel.PropertyChanged += OnFriendsViewModelPropertyChanged;

      DataContext = friendsViewModel;
      // Deferred so loading starts after navigation handling returns; if the user has already left
      // when it runs, nothing is loaded or synced.
      Dispatcher.BeginInvoke(() => {
        if(navigatedAway) {
          return;
        }

        if(!friendsViewModel.IsContactsLoaded) {
          friendsViewModel.LoadContacts(() => {
            if(navigatedAway) {
              return;
            }

            if(!friendsViewModel.IsSynched) {
              friendsViewModel.SyncContacts();
            }
          });
        }
        else {
          // Contacts are already loaded, so thumbnails for every contact in every group are queued
          // here directly.
          if(friendsViewModel.ContactGroups != null) {
            FetchThumbnails(friendsViewModel.ContactGroups.SelectMany(group => group).
              Select(f => f.Thumbnail));
          }
          if(!friendsViewModel.IsSynched) {
            friendsViewModel.SyncContacts();
          }
        }
      });
      base.OnNavigatedTo(e);
    }

    void OnFriendsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) {
      // Queues thumbnails for all contacts whenever the view model reports ContactGroups changed
      // to a non-null value.
      if(args.PropertyName == "ContactGroups" && friendsViewModel.ContactGroups != null) {
        FetchThumbnails(friendsViewModel.ContactGroups.SelectMany(group => group).
          Select(f => f.Thumbnail));
      }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) {
      navigatedAway = true;

      // there may not be an outstanding action
      if(thumbnailLoadScheduler != null) {
        thumbnailLoadScheduler.Stop();
        thumbnailLoadScheduler = null;
      }

      if(friendsViewModel != null) {
        friendsViewModel.PropertyChanged -= OnFriendsViewModelPropertyChanged;
      }

      base.OnNavigatedFrom(e);
    }

    private void OnFriendGroupCollectionChanged(object sender, NotifyCollectionChangedEventArgs args) {
      if(args.Action ==NotifyCollectionChangedAction.Add || args.Action==NotifyCollectionChangedAction.Replace) {
        FetchThumbnails(args.NewItems.Cast<ContactViewModel>().Select(i => i.Thumbnail));
      }
    }

    /// <summary>
    /// Only thumbnails whose source is not yet loaded are queued, so repeated calls skip images
    /// already present.
    /// </summary>
    private void  FetchThumbnails(IEnumerable<ThumbnailViewModel> thumbnails) {
      foreach(var thumbnail in thumbnails) {
        if(!thumbnail.IsSourceLoaded()) {
          thumbnailLoadScheduler.QueueJob(thumbnail, 0);
        }
      }
    }

    private void FriendsLongListSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // In trial a picked contact gets the buy prompt; the cleared selection's event, with no item,
      // goes on to the null check below and asks nothing.
      if(TrialHelper.IsTrial() && FriendsLongListSelector.SelectedItem != null) {
        TrialHelper.Buy("View people album is only available in the paid version. Would you like to buy it?");
        FriendsLongListSelector.SelectedItem = null;
        return;
      }

      var contact = (ContactViewModel)FriendsLongListSelector.SelectedItem;
      if(contact != null) {
        var arguments = new CatalogPage.Arguments() {
          Title = contact.Nickname,
          UserId = contact.Title,
        };
        PhoneApplicationService.Current.SetPageArgument(arguments);
        NavigationService.SafeNavigate(CatalogPage.PageUri);
      }

      // Clearing the selection lets a later tap on the same contact raise SelectionChanged again.
      FriendsLongListSelector.SelectedItem = null;
    }
  }
}
