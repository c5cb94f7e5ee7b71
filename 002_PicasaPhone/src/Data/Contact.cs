/*
 * Holds a contact's title, nickname and thumbnail URL copied from an AtomContactEntry. It also
 * supplies a comparison that sorts contacts by nickname.
 */
using System;
using Google.DataAPI.Photo.Atom;

namespace PicasaPhone.Data
{
    public class Contact
    {
        public string Title { get; set; }

        public string Nickname { get; set; }

        public string ThumbnailUrl { get; set; }

        internal static Contact FromGoogleContact(AtomContactEntry entry)
        {
            Contact contact = new Contact
            {
                Title = entry.Title,
                Nickname = entry.Nickname,
                ThumbnailUrl = entry.Thumbnail
            };
            return contact;
        }

        /// <summary>
        /// Empty nicknames sort first, and two empty ones compare as equal.
        /// </summary>
        public static int CompareByNickname(Object obj1, Object obj2)
        {
            // A non-Contact argument throws InvalidCastException; a null argument throws
            // NullReferenceException at the Nickname read below.
            Contact contact1 = (Contact)obj1;
            Contact contact2 = (Contact)obj2;
            if (String.IsNullOrEmpty(contact1.Nickname))
            {
                return String.IsNullOrEmpty(contact2.Nickname) ? 0 : -1;
            }
            if (String.IsNullOrEmpty(contact2.Nickname))
            {
                return 1;
            }
            // String.CompareTo uses current-culture ordering, so case and accents affect the
            // result.
            int r = contact1.Nickname.CompareTo(contact2.Nickname);
            return r;
        }
    }
}
