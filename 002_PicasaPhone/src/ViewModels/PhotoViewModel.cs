/*
 * Wraps one photo record for data binding and raises PropertyChanged for the display fields that
 * InitFromData copies from it. Image bytes come from PhotoCacheManager first and otherwise from an
 * HTTP download, which is cached afterwards; the cache key is the user, album, photo id and image
 * version. Image replacement, caption and geolocation edits, and comment loading and adding run
 * through AlbumListing or CommentListing asynchronously. Each completion handler hops onto the
 * root visual's dispatcher before touching state or clearing its busy flag. It then writes the
 * server's answer back to the record, persists the album's photo catalog where that applies, and
 * hands the caller null or the error.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Google.DataAPI;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;

using PicasaPhone.Data;
using PicasaPhone.Storage;


namespace PicasaPhone.ViewModels
{
	internal class LoginCompletedEventArgs : EventArgs
	{
		public LoginCompletedEventArgs (LoginSession session)
		{
			this.LoginSession = session;
		}

		public LoginSession LoginSession { get; private set; }
	}


	public class PhotoViewModel : IPhotoViewModel, INotifyPropertyChanged, IPhotoProvider
	{
		#region Constructor

		/// <summary>
		/// Only Comments is set up here. Session, album and record stay null, so Id and AlbumId
		/// return empty strings until real data arrives.
		/// </summary>
		internal PhotoViewModel ()
		{
			this.comments = new ObservableCollection<CommentViewModel> ();
		}


		/// <summary>
		/// A null image leaves every display property at its default until SetPhotoData supplies a
		/// record.
		/// </summary>
		internal PhotoViewModel (LoginSession loginSession, AlbumViewModelBase albumViewModel, PicasaPhone.Data.Photo image)
		{
			this.loginSession = loginSession;
			this.albumViewModel = albumViewModel;
			this.imageData = image;
			this.comments = new ObservableCollection<CommentViewModel> ();

			if (this.imageData != null)
				this.InitFromData ();
		}


		/// <summary>
		/// Passing null replaces the record but leaves the previous display values and comments in
		/// place.
		/// </summary>
		internal void SetPhotoData (PicasaPhone.Data.Photo newPhotoData)
		{
			this.imageData = newPhotoData;

			if (this.imageData != null)
				this.InitFromData ();
		}


		/// <summary>
		/// Comments are cleared because they belonged to the previous record. Captions are editable
		/// only when the album's UserId is exactly "default".
		/// </summary>
		private void InitFromData ()
		{
			this.Thumbnail = new ThumbnailViewModel (this.albumViewModel.UserId, this.albumViewModel.Id, this.imageData.Thumbnail);
			this.CanEditCaption = (this.albumViewModel.UserId == "default");
	 		this.Width = this.imageData.Width;
			this.Height = this.imageData.Height;
			this.TimeStamp = this.imageData.Timestamp;
			this.Caption = this.imageData.Description;
			this.Comments.Clear ();
		}
		#endregion


		#region Properties

		public event PropertyChangedEventHandler PropertyChanged;


		public String Id
		{
			get { return ((this.imageData == null) ? String.Empty : this.imageData.Id); }
		}

		internal String AlbumId
		{
			get { return ((this.imageData == null) ? String.Empty : this.imageData.AlbumId); }
		}

		/// <summary>
		/// Unlike Id and AlbumId, this and ImageVersion have no null guard, so they need a record
		/// to be set.
		/// </summary>
		internal DateTime Updated
		{
			get { return this.imageData.Updated; }
		}

		internal Int64 ImageVersion
		{
			get { return this.imageData.ImageVersion; }
		}

		internal Point? GeoLocaiton
		{
			get { return ((this.imageData == null) ? default(Point?) : this.imageData.GeoLocation); }
		}

		internal String Title
		{
			get { return ((this.imageData == null) ? null : this.imageData.Title); }
		}


		/// <summary>
		/// The setter raises HasGeoLocation rather than its own name, because that derived flag is
		/// what changes. Storing NullGeoLocaiton marks the location for removal.
		/// </summary>
		internal Point? PendingGeoLocaiton
		{
			get
			{
				return this.pendingGeoLocaiton;
			}

			set
			{
				this.pendingGeoLocaiton = value;
				this.OnPropertyChanged ("HasGeoLocation");
			}
		}

		/// <summary>
		/// A pending value takes precedence over the stored one. A record with a location but a
		/// pending NullGeoLocaiton gives false, and with no pending value the stored location
		/// decides.
		/// </summary>
		public Boolean HasGeoLocation
		{
			get
			{
				Boolean hasLoc = false;
				if (this.PendingGeoLocaiton.HasValue)
				{
					if (this.PendingGeoLocaiton.Value != Google.DataAPI.Photo.Values.NullGeoLocaiton)
						hasLoc = true;
				}
				else if (this.GeoLocaiton.HasValue)
				{
					if (this.GeoLocaiton.Value != Google.DataAPI.Photo.Values.NullGeoLocaiton)
						hasLoc = true;
				}

				return hasLoc;
			}
		}


		public Int32 ImageNumber
		{
			get { return this.imageNumber; }
			set
			{
				if (this.imageNumber != value)
				{
					this.imageNumber = value;
					this.OnPropertyChanged ("ImageNumber");
				}
			}
		}

		public Int32 TotalImageCount
		{
			get { return this.totalImageCount; }
			set
			{
				if (this.totalImageCount != value)
				{
					this.totalImageCount = value;
					this.OnPropertyChanged ("TotalImageCount");
				}
			}
		}

		public ThumbnailViewModel Thumbnail
		{
			get { return this.thumbnail; }
			set
			{
				if (this.thumbnail != value)
				{
					this.thumbnail = value;
					this.OnPropertyChanged ("Thumbnail");
				}
			}
		}

		/// <summary>
		/// Unlike the other setters, this one raises the event even when the same bitmap is
		/// assigned again.
		/// </summary>
		public BitmapImage Source
		{
			get { return this.source; }
			set
			{
				this.source = value;
				this.OnPropertyChanged ("Source");
			}
		}

		public String AlbumCaption
		{
			get
			{
				return (this.albumViewModel.GetTitle (this.AlbumId));
			}
		}

		/// <summary>
		/// Changed only after the server confirms an edit in SetCaption, or when a record is
		/// loaded.
		/// </summary>
		public String Caption
		{
			get { return this.caption; }
			private set
			{
				if (this.caption != value)
				{
					this.caption = value;
					this.OnPropertyChanged ("Caption");
				}
			}
		}

		public Boolean CanEditCaption
		{
			get { return this.canEditCaption; }
			set
			{
				if (this.canEditCaption != value)
				{
					this.canEditCaption = value;
					this.OnPropertyChanged ("CanEditCaption");
				}
			}
		}

		public Int32 Width
		{
			get { return this.width; }
			set
			{
				if (this.width != value)
				{
					this.width = value;
					this.OnPropertyChanged ("Width");
				}
			}
		}

		public Int32 Height
		{
			get { return this.height; }
			set
			{
				if (this.height != value)
				{
					this.height = value;
					this.OnPropertyChanged ("Height");
				}
			}
		}

		public DateTime TimeStamp
		{
			get { return this.timeStamp; }
			set
			{
				if (this.timeStamp != value)
				{
					this.timeStamp = value;
					this.OnPropertyChanged ("TimeStamp");
				}
			}
		}

		public Boolean IsUpdating
		{
			get { return this.isUpdating; }
			set
			{
				if (this.isUpdating != value)
				{
					this.isUpdating = value;
					this.OnPropertyChanged ("IsUpdating");
				}
			}
		}

		public Boolean IsUploading
		{
			get { return this.isUploading; }
			set
			{
				if (this.isUploading != value)
				{
					this.isUploading = value;
					this.OnPropertyChanged ("IsUploading");
				}
			}
		}

		public Boolean IsDeleting
		{
			get { return this.isDeleting; }
			set
			{
				if (this.isDeleting != value)
				{
					this.isDeleting = value;
					this.OnPropertyChanged ("IsDeleting");
				}
			}
		}

		public Boolean IsLoadingComments
		{
			get { return this.isLoadingComments; }
			private set
			{
				if (this.isLoadingComments != value)
				{
					this.isLoadingComments = value;
					this.OnPropertyChanged ("IsLoadingComments");
				}
			}
		}

		public Boolean IsAddingComment
		{
			get { return this.isAddingComment; }
			private set
			{
				if (this.isAddingComment != value)
				{
					this.isAddingComment = value;
					this.OnPropertyChanged ("IsAddingComment");
				}
			}
		}

		public ObservableCollection<CommentViewModel> Comments
		{
			get { return this.comments; }
			private set
			{
				if (this.comments != value)
				{
					this.comments = value;
					this.OnPropertyChanged ("Comments");
				}
			}
		}
		#endregion


		#region Methods

		public void GetImageStream (Action<Exception, Stream> completed)
		{
			this.GetImageStream (false, completed);
		}

		/// <summary>
		/// Originals are cached under the photo id plus "o", so both sizes can sit in the cache
		/// side by side. A cache hit calls completed synchronously on the caller's thread. A
		/// download calls it later through the dispatcher. The key parts are captured in locals
		/// before the asynchronous request starts.
		/// </summary>
		public void GetImageStream (Boolean original, Action<Exception, Stream> completed)
		{
			Stream stream;
			String albumId = this.AlbumId;
			String photoId = this.Id;
			Int64 imageVersion = this.imageData.ImageVersion;

			if (PhotoCacheManager.Instance.TryGetPhoto (this.albumViewModel.UserId, albumId, photoId + (original ? "o" : ""), imageVersion, out stream))
			{
				if (completed != null)
					completed (null, stream);

				return;
			}

			Uri uri;
			if (original)
			{
				Int32 lastSlashIndex = this.imageData.Url.LastIndexOf ('/');
				String url = this.imageData.Url.Insert (lastSlashIndex + 1, "d/");
				uri = new Uri (url);
			}
			else
				uri = new Uri (this.imageData.Url);

			Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;
			var request = System.Net.WebRequest.CreateHttp (uri);
			// Buffering loads the whole body into memory before the callback runs, so the stream
			// can be cached and then rewound below.
			request.AllowReadStreamBuffering = true;
			request.Method = "GET";

			try
			{
				request.BeginGetResponse (delegate (IAsyncResult result)
				{
					try
					{
						var response = request.EndGetResponse (result);
						var responseStream = response.GetResponseStream ();

						PhotoCacheManager.Instance.AddPhoto (this.albumViewModel.UserId, albumId, photoId + (original ? "o" : ""), imageVersion, responseStream);
						// AddPhoto consumed the stream, so it is rewound so the caller reads the
						// image from its start.
						responseStream.Seek (0, SeekOrigin.Begin);

						dispatcher.BeginInvoke (delegate ()
						{
							if (completed != null)
								completed (null, responseStream);
						});
					}
					catch (System.Net.WebException getResponseErr)
					{
						dispatcher.BeginInvoke (delegate ()
						{
							if (completed != null)
								completed (getResponseErr, null);
						});
					}
				}, null);
			}
			catch (Exception e)
			{
				dispatcher.BeginInvoke (delegate ()
				{
					if (completed != null)
						completed (e, null);
				});
			}
		}


		/// <summary>
		/// Drops the bitmap to free memory, but keeps it while an upload is in progress.
		/// </summary>
		public void RemoveMemoryFootprint ()
		{
			if (this.Source != null && !this.IsUploading)
				this.Source = null;
		}


		/// <summary>
		/// Removes both the regular and the "o" original cache entries, then the thumbnail's cache.
		/// </summary>
		internal void DeleteCache ()
		{
			PhotoCacheManager.Instance.RemovePhoto (this.albumViewModel.UserId, this.AlbumId, this.Id);
			PhotoCacheManager.Instance.RemovePhoto (this.albumViewModel.UserId, this.AlbumId, this.Id + "o");
			this.Thumbnail.DeleteCache ();
		}


		/// <summary>
		/// The stream is uploaded as the photo's new image and must be seekable, because it is
		/// rewound before each cache write and before decoding.
		/// </summary>
		public void UpdateImageStream (Stream stream, Action<Exception> completed)
		{
			this.IsUpdating = true;

			AlbumListing listing = new AlbumListing (this.loginSession);
			Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;
			listing.EditPhotoCompleted += delegate (Object sender, OperationCompletedEventArgs args)
			{
				dispatcher.BeginInvoke (delegate ()
				{
					this.IsUpdating = false;

					if (args.Error == null)
					{
						AtomPhotoEntry photoEntry = listing.Photos.FirstOrDefault ();
						if (photoEntry != null)
						{
							Int32 ix = -1;
							if (this.albumViewModel.PhotosCatalog != null)
							{
								// Photo does not override Equals, so IndexOf matches the old
								// record by reference. It must run before SetPhotoData replaces
								// imageData.
								ix = this.albumViewModel.PhotosCatalog.Photos.IndexOf (this.imageData);
							}

							PicasaPhone.Data.Photo photoData = PicasaPhone.Data.Photo.FromGooglePhoto (photoEntry);
							this.SetPhotoData (photoData);

							if (ix >= 0)
							{
								this.albumViewModel.PhotosCatalog.Photos [ix] = photoData;
								this.albumViewModel.PersistPhotosCatalog ();
							}

							// The same bytes are cached as both the regular and the "o" original
							// image, under the new ImageVersion returned by the server. Each write
							// is preceded by a rewind, and a final rewind comes before decoding.
							stream.Seek (0, SeekOrigin.Begin);
							PhotoCacheManager.Instance.AddPhoto (this.albumViewModel.UserId, this.AlbumId, this.Id, this.ImageVersion, stream);
							stream.Seek (0, SeekOrigin.Begin);
							PhotoCacheManager.Instance.AddPhoto (this.albumViewModel.UserId, this.AlbumId, this.Id + "o", this.ImageVersion, stream);
							stream.Seek (0, SeekOrigin.Begin);

							BitmapImage bitmapImage = new BitmapImage ();
							bitmapImage.SetSource (stream);
							this.Source = bitmapImage;
						}

						// Runs on every success, even when the server returns no photo entry.
						this.albumViewModel.Catalog.ForceResync ();

						if (completed != null)
							completed (null);
					}
					else
					{
						if (completed != null)
							completed (args.Error);
					}
				});
			};

			listing.EditPhoto (this.AlbumId, this.Id, stream);
		}


		public void LoadComments ()
		{
			// With a zero count the existing Comments stay untouched and no request is made.
			if (this.imageData.CommentCount == 0)
				return;

			Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;
			this.Comments.Clear ();

			CommentListing listing = new CommentListing (this.loginSession);
			listing.RefreshCompleted += delegate (Object sender, OperationCompletedEventArgs args)
			{
				dispatcher.BeginInvoke (delegate ()
				{
					// The flag is set before Refresh and cleared by the first completion. If two
					// loads overlap, only the first result to arrive is shown and the other is
					// dropped.
					if (!this.IsLoadingComments)
						return;

					this.IsLoadingComments = false;

					foreach (AtomCommentEntry commentEntry in listing.Comments)
					{
						PicasaPhone.Data.Comment comment = PicasaPhone.Data.Comment.FromGoogleComment (commentEntry);
						this.Comments.Add (new CommentViewModel (comment));
					}

					// The record's count is synced to the number of comments actually loaded.
					this.imageData.CommentCount = this.Comments.Count;
				});
			};

			this.IsLoadingComments = true;
			listing.Refresh (this.albumViewModel.UserId, this.AlbumId, this.Id);
		}


		public void AddNewComment (String comment, Action<Exception> completed)
		{
			Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;

			// The id is captured so a result arriving after SetPhotoData switched photos is
			// ignored entirely. In that case IsAddingComment and completed are left alone.
			String currentModelId = this.Id;
			CommentListing listing = new CommentListing (this.loginSession);
			listing.AddCommentCompleted += delegate (Object sender, OperationCompletedEventArgs args)
			{
				dispatcher.BeginInvoke (delegate ()
				{
					if (currentModelId == this.Id)
					{
						this.IsAddingComment = false;

						if (args.Succeeded)
						{
							AtomCommentEntry entry = listing.Comments.FirstOrDefault ();
							if (entry != null)
							{
								CommentViewModel newComment = new CommentViewModel (PicasaPhone.Data.Comment.FromGoogleComment (entry));
								this.Comments.Add (newComment);
								// Counts the comment locally, persists the catalog so the new
								// count survives, then resyncs the album catalog.
								this.imageData.CommentCount += 1;
								this.albumViewModel.PersistPhotosCatalog ();
								this.albumViewModel.Catalog.ForceResync ();
							}

							if (completed != null)
								completed (null);
						}
						else
						{
							if (completed != null)
								completed (args.Error);
						}
					}
				});
			};

			this.IsAddingComment = true;
			listing.AddComment (this.albumViewModel.UserId, this.AlbumId, this.Id, comment);
		}


		/// <summary>
		/// IsUpdating is raised before the request and lowered in the handler. Null is passed for
		/// the location so only the caption is edited.
		/// </summary>
		public void SetCaption (String newCaption, Action<Exception> completed)
		{
			Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;

			AlbumListing listing = new AlbumListing (this.loginSession);
			listing.EditPhotoCompleted += delegate (Object sender, OperationCompletedEventArgs args)
			{
				dispatcher.BeginInvoke (delegate ()
				{
					this.IsUpdating = false;

					if (args.Succeeded)
					{
						AtomPhotoEntry photoEntry = listing.Photos.FirstOrDefault ();
						if (photoEntry != null)
						{
							if (this.albumViewModel.PhotosCatalog != null)
							{
								// The catalog record is found by Id, unlike UpdateImageStream,
								// which matches by reference.
								PicasaPhone.Data.Photo photoData = this.albumViewModel.PhotosCatalog.Photos.FirstOrDefault (p => (p.Id == this.Id));
								if (photoData != null)
								{
									photoData.Updated = photoEntry.Updated;
									photoData.Description = photoEntry.Media.Description;
									this.albumViewModel.PersistPhotosCatalog ();
								}
							}

							// The caption shown is the description the server returned, not
							// newCaption as sent.
							this.Caption = photoEntry.Media.Description;
						}

						if (completed != null)
							completed (null);
					}
					else
					{
						if (completed != null)
							completed (args.Error);
					}
				});
			};

			this.IsUpdating = true;
			listing.EditPhoto (this.AlbumId, this.Id, newCaption, null);
		}


		public void SubmitPendingGeoLoccation (Action<Exception> completed)
		{
			// With nothing pending, the method returns without calling completed.
			if (!this.pendingGeoLocaiton.HasValue)
				return;

			Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;

			AlbumListing listing = new AlbumListing (this.loginSession);
			listing.EditPhotoCompleted += delegate (Object sender, OperationCompletedEventArgs args)
			{
				dispatcher.BeginInvoke (delegate ()
				{
					this.IsUpdating = false;

					if (args.Succeeded)
					{
						// Applies the pending value first, turning NullGeoLocaiton into null. A
						// returned entry then overwrites it with the server's location, update
						// time and image version.
						this.imageData.GeoLocation = (this.pendingGeoLocaiton != Google.DataAPI.Photo.Values.NullGeoLocaiton) ? this.pendingGeoLocaiton : null;

						AtomPhotoEntry photoEntry = listing.Photos.FirstOrDefault ();
						if (photoEntry != null)
						{
							this.imageData.GeoLocation = photoEntry.GeoLocation;
							this.imageData.Updated = photoEntry.Updated;
							this.imageData.ImageVersion = photoEntry.ImageVersion;

							if (this.albumViewModel.PhotosCatalog != null)
								this.albumViewModel.PersistPhotosCatalog ();
						}

						// Clearing the field directly skips the setter, so HasGeoLocation is not
						// re-raised here.
						this.pendingGeoLocaiton = null;

						if (completed != null)
							completed (null);
					}
					else
					{
						if (completed != null)
							completed (args.Error);
					}
				});
			};

			this.IsUpdating = true;
			listing.EditPhoto (this.AlbumId, this.Id, null, this.pendingGeoLocaiton);
		}


		private void OnPropertyChanged (String property)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged (this, new PropertyChangedEventArgs (property));
		}

		#endregion


		#region IPhotoProvider Interface

		Uri IPhotoProvider.PhotoUrl
		{
			get { return new Uri (this.imageData.Url); }
		}


		/// <summary>
		/// Looks up only the regular (non-"o") image for the current version. It returns null
		/// without a record, and otherwise whatever TryGetPhoto left in stream.
		/// </summary>
		Stream IPhotoProvider.GetFromCache ()
		{
			if (this.imageData != null)
			{
				Stream stream;

				PhotoCacheManager.Instance.TryGetPhoto (this.albumViewModel.UserId, this.AlbumId, this.Id, this.imageData.ImageVersion, out stream);
				return stream;
			}

			return null;
		}


		/// <summary>
		/// The stream is rewound before caching, so a caller may pass one that has already been
		/// read.
		/// </summary>
		void IPhotoProvider.AddToCache (Stream stream)
		{
			String albumId = this.AlbumId;
			String photoId = this.Id;
			Int64 imageVersion = this.imageData.ImageVersion;

			stream.Seek (0, SeekOrigin.Begin);
			PhotoCacheManager.Instance.AddPhoto (this.albumViewModel.UserId, albumId, photoId, imageVersion, stream);
		}


		Boolean IPhotoProvider.CanUpdatePhotoSource ()
		{
			return (this.canUpdatePhotoSource);
		}


		public void CanUpdatePhotoSource (Boolean value)
		{
			this.canUpdatePhotoSource = value;
		}


		/// <summary>
		/// Images pushed through the provider are ignored until CanUpdatePhotoSource(true) is
		/// called, since the flag starts false.
		/// </summary>
		void IPhotoProvider.UpdatePhotoSource (BitmapImage image)
		{
			if (this.canUpdatePhotoSource)
				this.Source = image;
		}
		#endregion


		#region Private variables

		private LoginSession loginSession;
		private AlbumViewModelBase albumViewModel;
		private PicasaPhone.Data.Photo imageData;
		private Boolean canUpdatePhotoSource;

		private Point? pendingGeoLocaiton;
		/// <summary>
		/// Starts true, so captions count as editable until InitFromData evaluates the album's
		/// UserId.
		/// </summary>
		private Boolean canEditCaption = true;
		private Int32 imageNumber;
		private Int32 totalImageCount;
		private ThumbnailViewModel thumbnail;
		private BitmapImage source;
		private String caption;
		private Int32 width;
		private Int32 height;
		private DateTime timeStamp;
		private Boolean isUpdating;
		private Boolean isUploading;
		private bool isDeleting;
		private Boolean isLoadingComments;
		private Boolean isAddingComment;
		private ObservableCollection<CommentViewModel> comments;
		#endregion

	}
}
