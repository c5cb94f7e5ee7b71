/*
 * Copies a photo album's fields from an Atom album entry into a plain object, so the rest of the
 * app works with simple properties instead of the feed entry. The static factory reads each value
 * straight from the entry, taking the description, title and thumbnail from its media section.
 */
using System;
using Google.DataAPI.Photo.Atom;
using System.ComponentModel;
using Google.DataAPI.Photo;
using System.Windows.Threading;
using System.Windows;

namespace PicasaPhone.Data
{
    /// <summary>
    /// Wrapper class for Google.Photo.Album
    /// </summary>
    public class Album
    {
        public string Id { get; set; }
        public DateTime Updated { get; set; }
        public string Location { get; set; }
        public AccessType Access { get; set; }
        public DateTime Timestamp { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public Thumbnail Thumbnail { get; set; }
        public uint NumPhotos { get; set; }

        /// <summary>
        /// entry and entry.Media are dereferenced without checks, so both must be non-null; the
        /// thumbnail is converted through Thumbnail's own factory.
        /// </summary>
        internal static Album FromGooglePhotoAlbum(AtomAlbumEntry entry)
        {
            Album item = new Album()
            {
                Id = entry.Id,
                Updated = entry.Updated,
                Location = entry.Location,
                Access = entry.Access,
                Timestamp = entry.Timestamp,
                Description = entry.Media.Description,
                Title = entry.Media.Title,
                Thumbnail = Thumbnail.FromYahooMediaThumbnail(entry.Media.Thumbnail),
                NumPhotos = entry.NumPhotos
            };
            return item;
        }
    }
}
