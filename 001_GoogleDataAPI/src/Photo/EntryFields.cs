using System;

namespace Google.DataAPI.Photo
{
    /// <summary>
    /// Not all fields are supported by the servers,
    /// so only request those which are known to function.
    /// </summary>
    [Flags]
    public enum EntryFields
    {
        /// <summary>
        /// All is zero, so it cannot be tested with HasFlag or a bitwise AND; compare for equality
        /// instead.
        /// </summary>
        All = 0,
        None = 0,
        /// <summary>
        /// The other values are single bits and may be combined, for example Id | Thumbnail gives
        /// 5.
        /// </summary>
        Id = 1,
        AlbumId = 2,
        Thumbnail = 4,
        Entry = Id | AlbumId | Thumbnail,
    }
}
