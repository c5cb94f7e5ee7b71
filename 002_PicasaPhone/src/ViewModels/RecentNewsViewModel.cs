/*
 * Keeps a page's observable list of recent news items, built from the latest comments for the
 * login session. LoadNews fills the list once, preferring the recent-news cache and fetching
 * comments otherwise. SyncNews always fetches and merges the result into the existing list in
 * place, so bound views see only inserts, replacements and removals. Both go through GetNews, then
 * write the catalog to the cache and call FetchNewsImageInfo to load missing photo info before
 * clearing progress. newsCatalog keeps the catalog last taken, so FetchNewsImageInfo can save it
 * to the cache again once all image info has arrived.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using PicasaPhone.Data;
using PicasaPhone.Storage;
using PicasaPhone.ViewModels.Helpers;
using Google.DataAPI;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using System.Windows;
using System.Windows.Threading;

namespace PicasaPhone.ViewModels
{
    public class RecentNewsViewModel : PageViewModel
    {
        /// <summary>
        /// Matches news view models by Id only, so the merge treats items with equal Ids as the
        /// same entry even if their content differs.
        /// </summary>
        private class NewsEqualityComparer : IEqualityComparer<NewsViewModel>
        {
            public bool Equals(NewsViewModel x, NewsViewModel y)
            {
                return x.Id == y.Id;
            }

            public int GetHashCode(NewsViewModel obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        /// <summary>
        /// Number of recent comments requested from the server on each fetch.
        /// </summary>
        private const int RecentNewsCount = 10;
        private ICatalog mainCatalog;

        /// <summary>
        /// Null when no catalog was given; GetNews then builds its listing with a null session.
        /// </summary>
        private LoginSession LoginSession
        {
            get
            {
                if (mainCatalog == null)
                {
                    return null;
                }
                return mainCatalog.LoginSession;
            }
        }

        /// <summary>
        /// Set after the first LoadNews finishes, even on failure, and from then on LoadNews does
        /// nothing.
        /// </summary>
        public bool IsNewsLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// True only after the list has been filled or merged from the server; SyncNews skips
        /// fetching while it is true unless forced.
        /// </summary>
        public bool IsSynched
        {
            get;
            private set;
        }

        internal RecentNewsViewModel(ICatalog mainCatalog)
        {
            this.mainCatalog = mainCatalog;
            this.NewsItems = new ObservableCollection<NewsViewModel>();
        }

        public ObservableCollection<NewsViewModel> NewsItems
        {
            get;
            private set;
        }

        private NewsCatalog newsCatalog;
        /// <summary>
        /// completed runs once, either after image info for all items has been fetched or right
        /// after an error.
        /// </summary>
        internal void LoadNews(Action completed)
        {
            if (!IsNewsLoaded)
            {
                this.IsProgressActive = true;
                this.ErrorMessage = null;
                // Items are added one by one through newsRecieved, so the list is emptied first.
                this.NewsItems.Clear();

                LoginSession loginSession = this.LoginSession;

                RecentNewsCacheManager recentNewsCache = RecentNewsCacheManager.Instance;
                Action<News> newsRecieved = (news) =>
                {
                    this.NewsItems.Add(new NewsViewModel(mainCatalog, news));
                };
                Action<Exception, NewsCatalog, bool> completedCallback = (err, latestNewsCatalog, fromCache) =>
                {
                    if (err == null)
                    {
                        this.newsCatalog = latestNewsCatalog;
                        // update the cache
                        RecentNewsCacheManager.Instance.UpdateNews(this.newsCatalog);
                        Action FetchImageInfoCompleted = () =>
                        {
                            this.IsProgressActive = false;
                            // A cache hit leaves IsSynched false, so the next SyncNews call
                            // fetches from the server.
                            this.IsSynched = !fromCache;
                            this.IsNewsLoaded = true;
                            if (completed != null)
                            {
                                completed();
                            }
                        };
                        // Completion waits until every item without photo info has reported back.
                        FetchNewsImageInfo(FetchImageInfoCompleted);
                    }
                    else
                    {
                        // IsNewsLoaded is still set here, so LoadNews won't retry; with IsSynched
                        // false, SyncNews will fetch again.
                        this.ErrorMessage = "Failed to load news at this time. Please try again later.";
                        this.IsProgressActive = false;
                        this.IsSynched = false;
                        this.IsNewsLoaded = true;
                        if (completed != null)
                        {
                            completed();
                        }
                    }
                };
                GetNews(loginSession, recentNewsCache, newsRecieved, completedCallback);
            }
        }

        /// <summary>
        /// Passes no cache and no per-item callback, so GetNews always goes to the server and the
        /// list changes only through the merge below.
        /// </summary>
        internal void SyncNews(bool force)
        {
            if (force || !this.IsSynched)
            {
                this.IsProgressActive = true;

                LoginSession loginSession = this.LoginSession;

                Action<Exception, NewsCatalog, bool> completedCallback = (err, latestNewsCatalog, fromCache) =>
                {
                    bool catalogUpdated = false;
                    if (err == null)
                    {
                        // generate new collection
                        List<NewsViewModel> latestNewsCollection = new List<NewsViewModel>();
                        foreach (News news in latestNewsCatalog.NewsList)
                        {
                            latestNewsCollection.Add(new NewsViewModel(mainCatalog, news));
                        }

                        // Each callback edits NewsItems directly at the given index and sets
                        // catalogUpdated whenever the list changes.
                        CompareHelper.Compare(this.NewsItems, latestNewsCollection, new NewsEqualityComparer(), (insertIndex, insertItem) =>
                        {
                            this.NewsItems.Insert(insertIndex, insertItem);
                            catalogUpdated = true;
                        }, (replaceIndex, originalItem, newItem) =>
                        {
                            // originalItem is what stays in the list; it is written back only if a
                            // different object sits at that index.
                            if (this.NewsItems[replaceIndex] != originalItem)
                            {
                                this.NewsItems[replaceIndex] = originalItem;
                                catalogUpdated = true;
                            }

                            // for some news, to fetch additional image info
                            if (originalItem.NewsData != null)
                            {
                                // Copies the album id and thumbnail into the fresh catalog entry
                                // at the same index, so the catalog saved to the cache below keeps
                                // them.
                                latestNewsCatalog.NewsList[replaceIndex].AlbumId = originalItem.NewsData.AlbumId;
                                latestNewsCatalog.NewsList[replaceIndex].Thumbnail = originalItem.NewsData.Thumbnail;
                            }
                        }, (removeIndex) =>
                        {
                            // The item's cached data is deleted before the item leaves the list.
                            this.NewsItems[removeIndex].DeleteCache();
                            this.NewsItems.RemoveAt(removeIndex);
                            catalogUpdated = true;
                        });
                        this.ErrorMessage = null;
                        this.IsSynched = true;
                    }
                    else
                    {
                        this.ErrorMessage = "Unable to update news at this time. Please try again later.";
                    }

                    // On error catalogUpdated stays false, so the previous catalog and cache are
                    // kept, as they are when nothing changed.
                    if (catalogUpdated)
                    {
                        this.newsCatalog = latestNewsCatalog;
                        // update the cache
                        RecentNewsCacheManager.Instance.UpdateNews(this.newsCatalog);
                        Action FetchImageInfoCompleted = () =>
                        {
                            this.IsProgressActive = false;
                        };
                        FetchNewsImageInfo(FetchImageInfoCompleted);
                    }
                    else
                    {
                        this.IsProgressActive = false;
                    }
                };
                GetNews(loginSession, null, null, completedCallback);
            }
        }

        /// <summary>
        /// With a cache that yields a catalog, it replays each item and calls completed with
        /// fromCache true, all before returning. Otherwise it requests RecentNewsCount comments,
        /// and on the UI dispatcher wraps each in a News, replays them and reports fromCache false.
        /// On failure completed gets the error and a null catalog.
        /// </summary>
        private static void GetNews(LoginSession loginSession, RecentNewsCacheManager recentNewsCache, Action<News> newsRecieved, Action<Exception, NewsCatalog, bool> completed)
        {
            NewsCatalog cachedCatalog;
            if (recentNewsCache != null && recentNewsCache.TryGetNews(out cachedCatalog))
            {
                if (newsRecieved != null)
                {
                    foreach (News news in cachedCatalog.NewsList)
                    {
                        newsRecieved(news);
                    }
                }
                if (completed != null)
                {
                    completed(null, cachedCatalog, true);
                }
            }
            else
            {
                cachedCatalog = new NewsCatalog();
                CommentListing listing = new CommentListing(loginSession);
                // Both handlers post their work through this dispatcher, so the callbacks touch
                // NewsItems on the UI thread.
                Dispatcher uiDispatcher = Application.Current.RootVisual.Dispatcher;

                listing.GetRecentCommentsCompleted += delegate(object sender, OperationCompletedEventArgs args)
                {
                    if (args.Succeeded)
                    {
                        uiDispatcher.BeginInvoke(delegate()
                        {
                            foreach (AtomCommentEntry comment in listing.Comments)
                            {
                                Comment commentData = Comment.FromGoogleComment(comment);
                                News newsData = new News()
                                {
                                    Comment = commentData
                                };
                                // Each News carries only its comment at this point.
                                cachedCatalog.NewsList.Add(newsData);
                            }

                            if (newsRecieved != null)
                            {
                                foreach (News news in cachedCatalog.NewsList)
                                {
                                    newsRecieved(news);
                                }
                            }
                            if (completed != null)
                            {
                                completed(null, cachedCatalog, false);
                            }
                        });
                    }
                    else
                    {
                        uiDispatcher.BeginInvoke(delegate()
                        {
                            if (completed != null)
                            {
                                completed(args.Error, null, false);
                            }
                        });
                    }
                };
                // The handler is attached before the request starts, so a completion raised during
                // the call is not missed.
                listing.GetRecentComments(RecentNewsCount);
            }
        }

        /// <summary>
        /// Counts items whose photo info isn't loaded, starts LoadImageInfo on each, and calls
        /// completed once the last one reports back; with none pending it calls completed at once.
        /// Example: with 3 pending items the counter goes 3, 2, 1, 0, and only the third report
        /// saves the cache and completes.
        /// </summary>
        private void FetchNewsImageInfo(Action completed)
        {
            Dispatcher uiDispatcher = Application.Current.RootVisual.Dispatcher;
            int photosToFetch = 0;
            foreach (NewsViewModel news in this.NewsItems)
            {
                if (!news.IsPhotoInfoLoaded)
                {
                    photosToFetch++;
                }
            }
            if (photosToFetch == 0)
            {
                if (completed != null)
                {
                    completed();
                }
                return;
            }

            Action<Exception> onImageInfoFetched = (error) =>
            {
                // The error is ignored; a failed item still counts as done, so one failure cannot
                // stall completion.
                if (--photosToFetch == 0)
                {
                    uiDispatcher.BeginInvoke(() =>
                    {
                        // Saves newsCatalog again once every pending item has reported.
                        RecentNewsCacheManager.Instance.UpdateNews(this.newsCatalog);
                        if (completed != null)
                        {
                            completed();
                        }
                    });
                }
            };
            // All items are counted in the earlier pass before any load starts, so a load that
            // reports back at once can't bring the counter to zero early.
            foreach (NewsViewModel news in this.NewsItems)
            {
                if (!news.IsPhotoInfoLoaded)
                {
                    news.LoadImageInfo(onImageInfoFetched);
                }
            }
        }
    }
}
