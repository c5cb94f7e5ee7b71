/*
 * Holds one album's photo list and persists it through ISerializeBinary. Save writes the album id,
 * the photo count, then each photo's fields in a fixed order. Load reads them back in that same
 * order and refuses data older than Version16. ReadPhoto and WritePhoto must therefore change
 * together: adding, removing or reordering a field on one side breaks every file unless the format
 * version changes too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.DataAPI.Photo.Atom;
using PicasaPhone.Storage;
using System.Windows;

namespace PicasaPhone.Data
{
    public class PhotosCatalog : ISerializeBinary
    {
        #region ISerializeBinary

        string ISerializeBinary.FileVersion
        {
            // Reported as the version of data written by Save; Load compares incoming data against
            // this same version.
            get { return Versions.Version16; }
        }

        void ISerializeBinary.Load(string version, BinaryReader reader)
        {
            // Data from any earlier format is rejected outright rather than converted.
            if (Versions.Compare(version, Versions.Version16) < 0)
            {
                throw new NotSupportedException();
            }

            // Load appends to Photos without clearing it, so it expects a freshly constructed
            // catalog.
            this.AlbumId = reader.ReadString();

            int photosCount = reader.ReadInt32();
            // A zero or negative count reads no photos.
            if (photosCount > 0)
            {
                for (int i = 0; i < photosCount; i++)
                {
                    Photo photo = ReadPhoto(reader);
                    this.Photos.Add(photo);
                }
            }
        }

        void ISerializeBinary.Save(BinaryWriter writer)
        {
            writer.WriteSafeString(this.AlbumId);

            writer.Write(this.Photos.Count);
            foreach (Photo photo in this.Photos)
            {
                WritePhoto(writer, photo);
            }
        }

        /// <summary>
        /// Field order here must mirror WritePhoto exactly, because the binary data carries no
        /// field names.
        /// </summary>
        private Photo ReadPhoto(BinaryReader reader)
        {
            Photo photo = new Photo
            {
                Id = reader.ReadString(),
                AlbumId = reader.ReadString(),
                Width = reader.ReadInt32(),
                Height = reader.ReadInt32(),
                OrigWidth = reader.ReadInt32(),
                OrigHeight = reader.ReadInt32(),
                Updated = reader.ReadDateTime(),
                Timestamp = reader.ReadDateTime(),
                Description = reader.ReadString(),
                Title = reader.ReadString(),
                Thumbnail = reader.ReadThumbnail(),
                Url = reader.ReadString(),
                ImageVersion = reader.ReadInt64(),
                CommentCount = reader.ReadInt32(),
                GeoLocation = reader.ReadNullablePoint()
            };
            return photo;
        }

        private void WritePhoto(BinaryWriter writer, Photo photo)
        {
            // Each field is written in the exact order ReadPhoto reads it.
            writer.WriteSafeString(photo.Id);
            writer.WriteSafeString(photo.AlbumId);
            writer.Write(photo.Width);
            writer.Write(photo.Height);
            writer.Write(photo.OrigWidth);
            writer.Write(photo.OrigHeight);
            writer.Write(photo.Updated);
            writer.Write(photo.Timestamp);
            writer.WriteSafeString(photo.Description);
            writer.WriteSafeString(photo.Title);
            writer.Write(photo.Thumbnail);
            writer.WriteSafeString(photo.Url);
            writer.Write(photo.ImageVersion);
            writer.Write(photo.CommentCount);
            writer.Write(photo.GeoLocation);
        }

        #endregion

        public string AlbumId { get; set; }

        public List<Photo> Photos { get; set; }

        public PhotosCatalog()
        {
            // Created here so Load can add photos straight away, and so Save writes a count of
            // zero for an empty catalog.
            this.Photos = new List<Photo>();
        }
    }
}
