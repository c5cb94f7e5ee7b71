/*
 * Keeps the catalog of cached photo files as a most-recently-used list: a linked list with the
 * newest entry at the head, plus a dictionary from key to list node. AddEntry updates an existing
 * key, reuses the tail entry and its file when space runs out or the tail is blank, or else adds a
 * new entry named by the next file index. Removed entries are blanked and moved to the tail for
 * reuse. FlushCacheCatalog saves the catalog through StorageHelper only when it is dirty, and Load
 * also reads the older 1.0 layout.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;

namespace PicasaPhone.Storage
{
    /// <summary>
    /// Path is a file name from a counter; entries read from the 1.0 layout carry the 1.0 prefix
    /// until AddEntry reuses them.
    /// </summary>
    internal class CacheEntry
    {
        public string Key { get; set; }
        public int Size { get; set; }
        public long Version { get; set; }
        public string Path { get; set; }
    }

    internal class PhotoCacheCatalog : ISerializeBinary
    {
        private const string FileVersion_1_0 = "1.0";
        private const string FileVersion_1_2 = "1.2";

        private string cacheCatalogPath;
        /// <summary>
        /// Set by AddEntry, RemoveEntry, RemoveEntries and RaiseGeneration(string); a raise through
        /// TryGetCacheEntry and Load leave it unchanged.
        /// </summary>
        private bool dirty;

        /// <summary>
        /// Next number used as a file name; Load advances it once for each non-1.0 entry it keeps.
        /// </summary>
        public int nextFileIndex = 0;

        /// <summary>
        /// The head is the most recently used entry and the tail is the next one to be reused.
        /// </summary>
        private LinkedList<CacheEntry> entries;
        /// <summary>
        /// Only entries with a non-empty key are indexed here; blank entries live only in the list.
        /// </summary>
        private Dictionary<string, LinkedListNode<CacheEntry>> cacheNodes;

        public int SizeCapacity { get; private set; }
        public int SizeTotal { get; private set; }

        public PhotoCacheCatalog() : this (0) { }

        public PhotoCacheCatalog(int sizeCapacity)
        {
            SizeCapacity = sizeCapacity;
            SizeTotal = 0;
            entries = new LinkedList<CacheEntry>();
            cacheNodes = new Dictionary<string, LinkedListNode<CacheEntry>>();
        }

        #region Serialization
        /// <summary>
        /// Loads the catalog from the path, or starts an empty one when none can be read; a loaded
        /// catalog keeps its stored capacity, not the capacity argument.
        /// </summary>
        public static PhotoCacheCatalog GetCache(string cacheCatalogPath, int capacity)
        {
            PhotoCacheCatalog cacheCatalog;
            if (!StorageHelper.TryGet(cacheCatalogPath, out cacheCatalog))
            {
                cacheCatalog = new PhotoCacheCatalog(capacity);
            }
            // The path isn't stored in the file, so it is set after either branch for
            // FlushCacheCatalog to use.
            cacheCatalog.cacheCatalogPath = cacheCatalogPath;
            return cacheCatalog;
        }

        string ISerializeBinary.FileVersion
        {
            get { return PhotoCacheCatalog.FileVersion_1_2; }
        }

        void ISerializeBinary.Load(string version, BinaryReader reader)
        {
            // The 1.0 layout is capacity, an unused file count, then size, path and version per
            // entry, with no key.
            if (version == FileVersion_1_0)
            {
                int sizeCapacity = reader.ReadInt32();

                // skip fileCount
                reader.ReadInt32();

                SizeCapacity = sizeCapacity;

                int entriesCount = reader.ReadInt32();
                if (0 < entriesCount)
                {
                    for (int i = 0; i < entriesCount; i++)
                    {
                        CacheEntry cacheEntry = new CacheEntry();
                        cacheEntry.Size = reader.ReadInt32();
                        // Old entries get the prefix and an empty key, so they sit as blank
                        // entries that AddEntry reuses first, deleting their old file.
                        cacheEntry.Path = FileVersion_1_0 + reader.ReadString();
                        cacheEntry.Version = reader.ReadInt64();
                        cacheEntry.Key = string.Empty;

                        Add(cacheEntry);
                    }
                }
            }
            else
            {
                int sizeCapacity = reader.ReadInt32();
                SizeCapacity = sizeCapacity;

                int entriesCount = reader.ReadInt32();
                if (0 < entriesCount)
                {
                    for (int i = 0; i < entriesCount; i++)
                    {
                        CacheEntry cacheEntry = new CacheEntry();
                        cacheEntry.Key = reader.ReadString();
                        cacheEntry.Size = reader.ReadInt32();
                        cacheEntry.Path = reader.ReadString();
                        cacheEntry.Version = reader.ReadInt64();

                        Add(cacheEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Always writes the 1.2 layout, so a 1.0 catalog is upgraded on its next flush; list order
        /// is kept because Load appends in file order.
        /// </summary>
        void ISerializeBinary.Save(BinaryWriter writer)
        {
            writer.Write(SizeCapacity);
            writer.Write(entries.Count);

            foreach (CacheEntry cacheEntry in entries)
            {
                BinaryStoreHelpers.WriteSafeString(writer, cacheEntry.Key);
                writer.Write(cacheEntry.Size);
                BinaryStoreHelpers.WriteSafeString(writer, cacheEntry.Path);
                writer.Write(cacheEntry.Version);
            }
        }
        #endregion

        /// <summary>
        /// With raise set, a hit moves to the head, but the catalog isn't marked dirty.
        /// </summary>
        public bool TryGetCacheEntry(string key, bool raise, out CacheEntry entry)
        {
            LinkedListNode<CacheEntry> node;
            if (cacheNodes.TryGetValue(key, out node))
            {
                if (raise)
                {
                    RaiseGeneration(node);
                }
                entry = node.Value;
                return true;
            }
            entry = null;
            return false;
        }

        /// <summary>
        /// Used only by Load; appending in file order keeps the saved recency order.
        /// </summary>
        private void Add(CacheEntry entry)
        {
            LinkedListNode<CacheEntry> node = entries.AddLast(entry);
            if (string.Empty != entry.Key)
            {
                try
                {
                    cacheNodes.Add(entry.Key, node);
                }
                catch (System.ArgumentException)
                {
                    // A duplicate key drops the later entry and skips its size, keeping the first
                    // one read.
                    this.entries.Remove(node);
                    return;
                }
            }
            // method can be called during class construction
            if (!entry.Path.StartsWith(FileVersion_1_0))
            {
                // Example: three entries with paths 0, 1 and 2 leave nextFileIndex at 3, so the
                // next new file is named 3.
                nextFileIndex++;
            }

            SizeTotal += entry.Size;
        }

        /// <summary>
        /// Returns the entry whose Path names the file to write; a reused entry keeps its old file
        /// name unless it came from the 1.0 layout.
        /// </summary>
        public CacheEntry AddEntry(string key, int size, long version)
        {
            CacheEntry entry;
            LinkedListNode<CacheEntry> node;
            if (cacheNodes.TryGetValue(key, out node))
            {
                entry = node.Value;

                SizeTotal -= entry.Size;

                entry.Size = size;
                entry.Version = version;

                SizeTotal += size;

                RaiseGeneration(node);
            }
            else
            {
                // Reads as (list not empty and the new size overflows capacity) or tail is blank,
                // since && binds tighter than ||. Example: capacity 100, total 90, size 20 gives
                // 110 > 100, so the tail is reused; only that one entry is reused, even if the
                // total stays above capacity.
                if (entries.Last != null && SizeTotal + size > SizeCapacity || IsLastNodeEmpty())
                {
                    node = entries.Last;
                    entry = node.Value;
                    cacheNodes.Remove(entry.Key);
                    SizeTotal -= entry.Size;

                    entry.Key = key;
                    entry.Size = size;
                    entry.Version = version;

                    // The 1.0 file is deleted under its unprefixed name and the entry gets a fresh
                    // numbered path.
                    if (entry.Path.StartsWith(FileVersion_1_0))
                    {
                        StorageHelper.Delete(entry.Path.Substring(FileVersion_1_0.Length));
                        entry.Path = nextFileIndex++.ToString();
                    }

                    this.RaiseGeneration(node);
                    this.cacheNodes.Add(key, node);
                    this.SizeTotal += size;
                }
                else
                {
                    entry = new CacheEntry();
                    entry.Key = key;
                    entry.Size = size;
                    entry.Version = version;
                    entry.Path = (nextFileIndex++).ToString();

                    // New entries go to the head as the most recently used.
                    node = this.entries.AddFirst(entry);
                    this.cacheNodes.Add(key, node);

                    this.SizeTotal += size;
                }
            }
            this.dirty = true;
            return entry;
        }

        public void RemoveEntry(string key)
        {
            this.RemoveEntry(key, true);
        }

        /// <summary>
        /// With recycle, the entry is blanked and moved to the tail, keeping its path and size;
        /// without it, the entry leaves the list entirely. SizeTotal isn't changed here in either
        /// case.
        /// </summary>
        public void RemoveEntry(string key, bool recycle)
        {
            LinkedListNode<CacheEntry> node;
            if (cacheNodes.TryGetValue(key, out node))
            {
                CacheEntry entry = node.Value;
                if (recycle)
                {
                    ResetEntry(entry);
                }

                this.cacheNodes.Remove(key);

                entries.Remove(node);
                if (recycle)
                {
                    entries.AddLast(node);
                }

                this.dirty = true;
            }
        }

        /// <summary>
        /// A blank key marks an entry as free; Size and Path stay, so a later reuse subtracts the
        /// old size and writes to the old file.
        /// </summary>
        private static void ResetEntry(CacheEntry entry)
        {
            entry.Key = string.Empty;
            entry.Version = 0;
        }

        private bool IsLastNodeEmpty()
        {
            LinkedListNode<CacheEntry> node = entries.Last;
            return null != node && string.Empty == node.Value.Key;
        }

        internal void RemoveEntries(string keyPart)
        {
            LinkedListNode<CacheEntry> node = entries.First;
            while (node != null)
            {
                CacheEntry photo = node.Value;

                // Matching is by prefix up to a folder separator, for example all keys under one
                // album's id; matching entries are recycled to the tail.
                if (photo.Key.StartsWith(keyPart + Path.DirectorySeparatorChar))
                {
                    LinkedListNode<CacheEntry> matchedNode = node;
                    // Next is taken before the node moves; moved nodes are met again at the tail,
                    // but their blank key no longer matches.
                    node = node.Next;
                    this.cacheNodes.Remove(photo.Key);

                    this.entries.Remove(matchedNode);
                    ResetEntry(photo);
                    this.entries.AddLast(matchedNode);

                    this.dirty = true;
                }
                else
                {
                    node = node.Next;
                }
            }
        }

        public void RaiseGeneration(string key)
        {
            LinkedListNode<CacheEntry> node;
            if (this.cacheNodes.TryGetValue(key, out node))
            {
                RaiseGeneration(node);
                this.dirty = true;
            }
        }

        /// <summary>
        /// Moves the node to the head as the most recently used.
        /// </summary>
        private void RaiseGeneration(LinkedListNode<CacheEntry> node)
        {
            entries.Remove(node);
            entries.AddFirst(node);
        }

        /// <summary>
        /// Writes only when something changed since the last flush, to the path set by GetCache.
        /// </summary>
        public void FlushCacheCatalog()
        {
            if (this.dirty)
            {
                StorageHelper.Update(this.cacheCatalogPath, this);
                this.dirty = false;
            }
        }
    }
}
