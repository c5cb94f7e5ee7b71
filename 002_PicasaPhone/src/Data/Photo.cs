/*
 * Builds the app's own photo record from a Google photo Atom entry. FromGooglePhoto copies each
 * field in one object initializer. Width and Height come from the entry's media content, while
 * OrigWidth and OrigHeight come from the entry's own dimensions, narrowed to Int32. The media
 * thumbnail is converted through Thumbnail.FromYahooMediaThumbnail.
 */
using System;
using System.Windows;
using Google.DataAPI;
using Google.DataAPI.Photo.Atom;


namespace PicasaPhone.Data
{
	public class Photo
	{
		public String Id { get; set; }
		public String AlbumId { get; set; }

		public Int32 Width { get; set; }
		public Int32 Height { get; set; }
		public Int32 OrigWidth { get; set; }
		public Int32 OrigHeight { get; set; }

		public DateTime Updated { get; set; }
		public DateTime Timestamp { get; set; }
		public String Description { get; set; }
		public String Title { get; set; }
		public Thumbnail Thumbnail { get; set; }
		public String Url { get; set; }
		public Int64 ImageVersion { get; set; }
		public Int32 CommentCount { get; set; }
		public Point? GeoLocation { get; set; }

		/// <summary>
		/// Every field is read straight from the entry, so the entry and its Media and
		/// Media.Content parts must all be present, or construction fails.
		/// </summary>
		internal static Photo FromGooglePhoto (AtomPhotoEntry entry)
		{
			Photo photo = new Photo ()
			{
				Id = entry.Id,
				AlbumId = entry.AlbumId,

				Width = entry.Media.Content.Width,
				Height = entry.Media.Content.Height,
				OrigWidth = (Int32) entry.Width,
				OrigHeight = (Int32) entry.Height,

				Updated = entry.Updated,
				Url = entry.Media.Content.Url,
				Timestamp = entry.Timestamp,
				Description = entry.Media.Description,
				Title = entry.Media.Title,
				Thumbnail = Thumbnail.FromYahooMediaThumbnail (entry.Media.Thumbnail),
				ImageVersion = entry.ImageVersion,
				CommentCount = (Int32) entry.CommentCount,
				GeoLocation = entry.GeoLocation
			};

			return (photo);
		}
	}
}
