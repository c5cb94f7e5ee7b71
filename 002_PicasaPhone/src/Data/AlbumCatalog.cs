/*
 * Stores a user's album list as a versioned binary record through the ISerializeBinary interface.
 * Save writes the album count and then each album field by field, and Load reads the same layout
 * back in the same order, appending to Albums. Load refuses any version that compares lower than
 * Version15 before it reads a byte. ReadAlbum and WriteAlbum must list the fields in identical
 * order and types, because the stream carries no field names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Google.DataAPI.Photo.Atom;
using PicasaPhone.Storage;

namespace PicasaPhone.Data
{
    public class AlbumCatalog : ISerializeBinary 
    {
        /// <summary>
        /// Load adds to this list without clearing it, so loading into a catalog that already holds
        /// albums appends to them.
        /// </summary>
        public List<Album> Albums { get; set; }

        public AlbumCatalog()
        {
            this.Albums = new List<Album>();
        }

        #region Implementation of ISerializeBinary

        /// <summary>
        /// Reports Version15 as the layout version, the same constant Load checks incoming data
        /// against.
        /// </summary>
        string ISerializeBinary.FileVersion
        {
            get { return Versions.Version15; }
        }

        void ISerializeBinary.Load(string version, BinaryReader reader)
        {
            // no backward compatibility to 1.4
            if (Versions.Compare(version, Versions.Version15) < 0)
                throw new NotSupportedException();

            int albumCount = reader.ReadInt32();
            // A count of zero or less skips the loop and leaves Albums unchanged.
            if (albumCount > 0)
            {
                for (int i = 0; i < albumCount; i++)
                {
                    Album album = this.ReadAlbum(reader);
                    this.Albums.Add(album);
                }
            }
        }

        void ISerializeBinary.Save(BinaryWriter writer)
        {
            // The count goes first so Load knows how many albums to read.
            writer.Write(this.Albums.Count);
            foreach (Album album in this.Albums)
            {
                this.WriteAlbum(writer, album);
            }
        }

        #endregion

        private Album ReadAlbum(BinaryReader reader)
        {
            // The field order here is the file layout: Id, Updated, Location, Access as an int,
            // Timestamp, Description, Title, Thumbnail, NumPhotos as a uint. It must mirror
            // WriteAlbum exactly, or every later field is read misaligned.
            return new Album
                       {
                           Id = reader.ReadString(),
                           Updated = BinaryStoreHelpers.ReadDateTime(reader),
                           Location = reader.ReadString(),
                           Access = (AccessType) reader.ReadInt32(),
                           Timestamp = BinaryStoreHelpers.ReadDateTime(reader),
                           Description = reader.ReadString(),
                           Title = reader.ReadString(),
                           Thumbnail = BinaryStoreHelpers.ReadThumbnail(reader),
                           NumPhotos = reader.ReadUInt32()
                       };
        }

        private void WriteAlbum(BinaryWriter writer, Album album)
        {
            // Each write pairs with the read at the same position in ReadAlbum; Access is cast to
            // int and NumPhotos stays a uint to match ReadInt32 and ReadUInt32.
            BinaryStoreHelpers.WriteSafeString(writer, album.Id);
            BinaryStoreHelpers.Write(writer, album.Updated);
            BinaryStoreHelpers.WriteSafeString(writer, album.Location);
            writer.Write((int) album.Access);
            BinaryStoreHelpers.Write(writer, album.Timestamp);
            BinaryStoreHelpers.WriteSafeString(writer, album.Description);
            BinaryStoreHelpers.WriteSafeString(writer, album.Title);
            BinaryStoreHelpers.Write(writer, album.Thumbnail);
            writer.Write(album.NumPhotos);
        }
    }
}
