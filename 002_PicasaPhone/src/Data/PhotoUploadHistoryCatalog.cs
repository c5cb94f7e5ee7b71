/*
 * Keeps a set of upload history entries, keyed by file path and compared without regard to case,
 * and stores it in a binary stream. A dictionary that maps each item to itself serves as the set,
 * and the nested comparer defines equality. Save writes an Int32 count followed by one path per
 * item. Load reads that same layout back into the existing set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PicasaPhone.Storage;

namespace PicasaPhone.Data
{
    public class PhotoUploadHistoryCatalog : ISerializeBinary
    {
        private Dictionary<UploadHistoryItem, UploadHistoryItem> uploadHistoryItems;

        public PhotoUploadHistoryCatalog()
        {
            // With this comparer, "Photo.JPG" and "photo.jpg" are the same key.
            uploadHistoryItems = new Dictionary<UploadHistoryItem, UploadHistoryItem>(new UploadHistoryItemComparer());
        }

        public bool ContainsItem(UploadHistoryItem item)
        {
            return uploadHistoryItems.ContainsKey(item);
        }

        public void AddItem(UploadHistoryItem item)
        {
            // Dictionary.Add throws ArgumentException when an equal path is already present, so
            // check ContainsItem before adding a path that may be there.
            uploadHistoryItems.Add(item, item);
        }

        #region ISerializeBinary Members

        public string FileVersion
        {
            get { return Versions.Version15; }
        }

        public void Load(string version, System.IO.BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // A zero or negative count reads no items.
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    Data.UploadHistoryItem item = ReadUploadHistoryItem(reader);
                    // The indexer is used instead of Add, so a path repeated in the stream
                    // overwrites the earlier entry instead of throwing. Loaded items also merge
                    // with any already held.
                    uploadHistoryItems[item] = item;
                }
            }
        }

        public void Save(System.IO.BinaryWriter writer)
        {
            writer.Write(uploadHistoryItems.Count);
            foreach (var kv in uploadHistoryItems)
            {
                WriteUploadHistoryItem(writer, kv.Key);
            }
        }

        private UploadHistoryItem ReadUploadHistoryItem(System.IO.BinaryReader reader)
        {
            // Each record holds the path alone, in the same layout that WriteUploadHistoryItem
            // writes.
            return new UploadHistoryItem()
            {
                Path = reader.ReadString(),
            };
        }

        private void WriteUploadHistoryItem(System.IO.BinaryWriter writer, UploadHistoryItem item)
        {
            writer.WriteSafeString(item.Path);
        }

        #endregion

        private class UploadHistoryItemComparer : IEqualityComparer<UploadHistoryItem>
        {
            #region IEqualityComparer<UploadHistoryItem> Members

            public bool Equals(Data.UploadHistoryItem x, Data.UploadHistoryItem y)
            {
                return string.Equals(x.Path, y.Path, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(UploadHistoryItem obj)
            {
                // Lower-casing before hashing gives paths that differ only in case the same hash,
                // which Equals requires because it treats them as equal.
                return obj.Path.ToLowerInvariant().GetHashCode();
            }

            #endregion
        }
    }
}
