/*
 * Holds one photo comment as plain settable data, filled field by field from a Google Data API
 * Atom comment entry by the internal factory method.
 */
using System;
using Google.DataAPI.Photo.Atom;

namespace PicasaPhone.Data
{
    public class Comment
    {
        internal static Comment FromGoogleComment(AtomCommentEntry entry)
        {
            // The entry's Content becomes Body; the other properties keep the entry's names.
            Comment comment = new Comment()
            {
                Id = entry.Id,
                PhotoId = entry.PhotoId,
                AuthorTitle = entry.AuthorTitle,
                Body = entry.Content,
                Published = entry.Published
            };

            return comment;
        }

        public string Id { get; set; }

        public string PhotoId { get; set; }

        public string AuthorTitle { get; set; }

        public string Body { get; set; }

        public DateTime Published { get; set; }
    }
}
