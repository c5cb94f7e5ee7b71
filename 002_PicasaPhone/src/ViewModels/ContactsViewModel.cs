/*
 * Loads the signed-in user's contacts into 27 groups, one per leading character, and refreshes
 * them against the service on demand. LoadContacts runs once: it takes the cached catalog when
 * ContactsCacheManager has one and otherwise fetches through GetContacts. SyncContacts always
 * fetches and swaps in new groups only when a comparison with the shown groups finds a change.
 * Both paths sort contacts by nickname, build fresh groups with GetGroups, fill them with
 * AddPeopleByName and write the catalog back to the cache. Progress, error text and the loaded and
 * synched flags are shared state that the callbacks update on completion.
 */
using System;
using System.Collections.Generic;

using Google.DataAPI;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;

using PicasaPhone.Data;
using PicasaPhone.Storage;
using PicasaPhone.ViewModels.Helpers;

using System.Windows;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Provides an MVVM-style view model to be used with the Contacts view
    /// </summary>
    public class ContactsViewModel : PageViewModel
    {
        /// <summary>
        /// One group is built per character, in this order. Index 0 is '#' and 'a' to 'z' follow,
        /// so every list from GetGroups pairs by index.
        /// </summary>
        private static readonly string GroupKeys = "#abcdefghijklmnopqrstuvwxyz";

        private ICatalog mainCatalog;
        /// <summary>
        /// Catalog behind the groups currently shown; it is replaced together with ContactGroups
        /// and written to the cache.
        /// </summary>
        private ContactCatalog contactCatalog;
        private List<ContactViewModelGroup> contactGroups;
        private bool hasContacts;

        internal ContactsViewModel(ICatalog mainCatalog)
        {
            this.mainCatalog = mainCatalog;
            // HasContacts starts true, so it turns false only after a load finds no contacts or
            // fails.
            this.HasContacts = true;
        }

        /// <summary>
        /// Set after the first LoadContacts completion, success or failure; once it is set,
        /// LoadContacts does nothing.
        /// </summary>
        public bool IsContactsLoaded { get; private set; }

        /// <summary>
        /// LoadContacts sets this true only when the catalog came from the service. SyncContacts
        /// fetches only while it is false.
        /// </summary>
        public bool IsSynched { get; private set; }

        public List<ContactViewModelGroup> ContactGroups
        {
            get
            {
                return this.contactGroups;
            }
            private set
            {
                if (this.contactGroups != value)
                {
                    this.contactGroups = value;
                    OnPropertyChanged("ContactGroups");
                }
            }
        }

        public bool HasContacts
        {
            get
            {
                return this.hasContacts;
            }

            set
            {
                if (this.hasContacts != value)
                {
                    this.hasContacts = value;
                    OnPropertyChanged("HasContacts");
                }
            }
        }

        /// <summary>
        /// Turns on progress, clears any error and asks GetContacts to try the cache first. On a
        /// cache hit the callback runs before this method returns; a network fetch calls it later
        /// on the UI dispatcher. completed is invoked after the flags are set, on success and
        /// failure alike.
        /// </summary>
        public void LoadContacts(Action completed)
        {
            if (!this.IsContactsLoaded)
            {
                this.IsProgressActive = true;
                this.ErrorMessage = null;

                LoginSession loginSession = this.LoginSession;
                ContactsCacheManager contactsCache = ContactsCacheManager.Instance;

                GetContacts(loginSession, contactsCache, delegate (Exception err, ContactCatalog newContactCatalog, bool fromCache)
                    {
                        if (err == null)
                        {
                            // Sorting before grouping keeps each group in nickname order, because
                            // AddPeopleByName appends in list order.
                            newContactCatalog.Contacts.Sort(Contact.CompareByNickname);

                            Dictionary<string, ContactViewModelGroup> groupsDictionary;
                            List<ContactViewModelGroup> newGroups = GetGroups(out groupsDictionary);
                            
                            AddPeopleByName(groupsDictionary, newContactCatalog.Contacts);
                            
                            this.contactCatalog = newContactCatalog;
                            // The catalog is written back to the cache even when it was just read
                            // from it.
                            ContactsCacheManager.Instance.UpdateContacts(this.contactCatalog);
                            this.ContactGroups = newGroups;
                            this.HasContacts = newContactCatalog.Contacts.Count > 0;
                            // A cache hit leaves IsSynched false, so a later SyncContacts call
                            // fetches from the service.
                            this.IsSynched = !fromCache;
                        }
                        else
                        {
                            // On failure ContactGroups keeps its previous value, which is null on
                            // a first load.
                            this.ErrorMessage = "Unable to load favorites at this time. Please try again later.";
                            this.IsSynched = false;
                            this.HasContacts = false;
                        }

                        this.IsProgressActive = false;
                        // Set on failure too, so a failed first load is not retried by
                        // LoadContacts; only SyncContacts fetches again.
                        this.IsContactsLoaded = true;

                        if (completed != null)
                        {
                            completed();
                        }
                    });
            }
        }

        /// <summary>
        /// Fetches with no cache and builds new groups the same way as LoadContacts. It replaces
        /// the shown groups only when a difference is found. A failed fetch sets an error message
        /// but keeps the current groups.
        /// </summary>
        public void SyncContacts()
        {
            if (!this.IsSynched)
            {
                this.IsProgressActive = true;

                LoginSession loginSession = this.LoginSession;
                GetContacts(loginSession, null, delegate (Exception err, ContactCatalog newContactCatalog, bool fromCache)
                    {
                        if (err == null)
                        {
                            newContactCatalog.Contacts.Sort(Contact.CompareByNickname);

                            Dictionary<string, ContactViewModelGroup> groupsDictionary;
                            List<ContactViewModelGroup> newGroups = GetGroups(out groupsDictionary);

                            AddPeopleByName(groupsDictionary, newContactCatalog.Contacts);

                            // With no groups loaded yet (the first load failed), the new groups
                            // are taken as an update.
                            bool catalogUpdated = this.ContactGroups == null;
                            // Both lists come from GetGroups, so index i refers to the same letter
                            // in old and new lists.
                            for (int i = 0; this.ContactGroups != null && i < this.ContactGroups.Count; i++)
                            {
                                ContactViewModelGroup origGroup = this.ContactGroups[i];
                                ContactViewModelGroup newGroup = newGroups[i];
                                // Groups empty in both lists are skipped. The rest are compared
                                // with ContactEqualityComparer, so contacts are matched by Title.
                                if (origGroup.Count > 0 || newGroup.Count > 0)
                                {
                                    CompareHelper.Compare(origGroup,
                                        newGroup,
                                        new ContactEqualityComparer(),
                                        delegate (int insertIndex, ContactViewModel insertItem)
                                        {
                                            // The insert callback only records that a change was
                                            // found.
                                            catalogUpdated = true;
                                        },
                                        delegate (int replaceIndex, ContactViewModel originalItem, ContactViewModel newItem)
                                        {
                                            // A replace counts as a change only if the thumbnail
                                            // URL differs ignoring case, or the nickname differs
                                            // exactly. For example, URLs that differ only in
                                            // letter case do not count as a change.
                                            bool photoChanged = !String.Equals(originalItem.Thumbnail.Url, newItem.Thumbnail.Url, StringComparison.OrdinalIgnoreCase);
                                            bool nameChanged = !String.Equals(originalItem.Nickname, newItem.Nickname, StringComparison.Ordinal);

                                            if (nameChanged || photoChanged)
                                            {
                                                if (photoChanged)
                                                {
                                                    // DeleteCache is called on the old thumbnail only
                                                    // when its URL changed.
                                                    originalItem.Thumbnail.DeleteCache();
                                                }

                                                catalogUpdated = true;
                                            }
                                        },
                                        delegate (int removeIndex)
                                        {
                                            // Calls DeleteCache on the contact at removeIndex in
                                            // the old group before recording the change.
                                            origGroup[removeIndex].DeleteCache();
                                            catalogUpdated = true;
                                        });
                                }
                            }

                            // Without a change the existing catalog, cache and group list are
                            // kept, so ContactGroups raises no notification.
                            if (catalogUpdated)
                            {
                                this.contactCatalog = newContactCatalog;
                                ContactsCacheManager.Instance.UpdateContacts(this.contactCatalog);
                                this.ContactGroups = newGroups;
                                this.HasContacts = newContactCatalog.Contacts.Count > 0;
                            }

                            this.ErrorMessage = null;
                        }
                        else
                        {
                            this.ErrorMessage = "Unable to update favorites at this time. Please try again later.";
                        }

                        this.IsProgressActive = false;
                    });
            }

            // Runs as soon as the fetch is started, not when it completes, and also when no fetch
            // was started. As a result, the next SyncContacts call always fetches.
            this.IsSynched = false;
        }

        /// <summary>
        /// Read on each use, so a fetch takes whatever session mainCatalog holds at that moment.
        /// </summary>
        private LoginSession LoginSession
        {
            get { return this.mainCatalog.LoginSession; }
        }

        /// <summary>
        /// Passes (error, catalog, fromCache) to completed. A non-null contactsCache that holds a
        /// catalog answers synchronously with fromCache true; otherwise a ContactListing is
        /// refreshed from the service.
        /// </summary>
        private static void GetContacts(LoginSession loginSession, ContactsCacheManager contactsCache, Action<Exception, ContactCatalog, bool> completed)
        {
            ContactCatalog recentContactCatalog;

            if (contactsCache != null && contactsCache.TryGetContacts(out recentContactCatalog))
            {
                if (completed != null)
                {
                    completed(null, recentContactCatalog, true);
                }
            }
            else
            {
                recentContactCatalog = new ContactCatalog();

                ContactListing contactListing = new ContactListing(loginSession);

                // Captured before the fetch so the RefreshCompleted handler can hand its work to
                // this dispatcher, where completed and the property changes it raises then run.
                System.Windows.Threading.Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;

                // Attached before Refresh is called, so the completion event is not missed.
                contactListing.RefreshCompleted += (sender, args) =>
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        if (args.Succeeded)
                        {
                            foreach (AtomContactEntry contact in contactListing.Contacts)
                            {
                                recentContactCatalog.Contacts.Add(Contact.FromGoogleContact(contact));
                            }

                            if (completed != null)
                            {
                                completed(null, recentContactCatalog, false);
                            }
                        }
                        else if (completed != null)
                        {
                            // On failure the catalog argument is null, so callers check err before
                            // touching it.
                            completed(args.Error, null, false);
                        }
                    });
                };

                contactListing.Refresh();
            }
        }

        /// <summary>
        /// Returns the groups as a list in GroupKeys order and, through the out parameter, the same
        /// group objects keyed by their one-character string. For example, "a" maps to the group at
        /// index 1, so adding through the dictionary also fills the list.
        /// </summary>
        private static List<ContactViewModelGroup> GetGroups(out Dictionary<string, ContactViewModelGroup> groupsDictionary)
        {
            List<ContactViewModelGroup> groups = new List<ContactViewModelGroup>();
            groupsDictionary = new Dictionary<string, ContactViewModelGroup>();

            foreach (char c in GroupKeys)
            {
                ContactViewModelGroup group = new ContactViewModelGroup(c.ToString());
                groups.Add(group);
                groupsDictionary[c.ToString()] = group;
            }

            return groups;
        }

        /// <summary>
        /// GetFirstNameKey must return one of the GroupKeys characters as a string; any other key
        /// makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        private static void AddPeopleByName(Dictionary<string, ContactViewModelGroup> groups, List<Contact> people)
        {
            foreach (Contact contact in people)
            {
                ContactViewModel personViewModel = new ContactViewModel(contact);
                groups[ContactViewModel.GetFirstNameKey(personViewModel)].Add(personViewModel);
            }
        }

        /// <summary>
        /// Matches old and new contacts in SyncContacts: two view models are equal when their Title
        /// strings are equal, and the hash is taken from Title to agree with that.
        /// </summary>
        class ContactEqualityComparer : IEqualityComparer<ContactViewModel>
        {
            public bool Equals(ContactViewModel x, ContactViewModel y)
            {
                return x.Title == y.Title;
            }

            public int GetHashCode(ContactViewModel obj)
            {
                return obj.Title.GetHashCode();
            }
        }
    }
}
