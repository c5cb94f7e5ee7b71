/*
 * Reads, writes and deletes the cached contact catalog at one fixed path in the application's
 * isolated storage, through a single lazily created instance. TryGetContacts and UpdateContacts
 * hand that path to StorageHelper, while DeleteCache removes the file directly.
 */
using System.IO.IsolatedStorage;
using PicasaPhone.Data;
using System.Device.Location;

namespace PicasaPhone.Storage
{
    internal class ContactsCacheManager
    {
        private const string ContactsFile = @"default\contacts.bin";

        private static ContactsCacheManager instance;

        public static ContactsCacheManager Instance
        {
            get
            {
                // Created on first access to Instance; the constructor is private, so this is the
                // only way to get one.
                if (instance == null)
                {
                    instance = new ContactsCacheManager();
                }
                return instance;
            }
        }

        private ContactsCacheManager()
        {
        }

        public void DeleteCache()
        {
            string path = ContactsFile;
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A missing file is skipped, so calling DeleteCache twice does nothing the second
                // time.
                if (isoStore.FileExists(path))
                {
                    isoStore.DeleteFile(path);
                }
            }
        }

        public bool TryGetContacts(out ContactCatalog contacts)
        {
            string path = ContactsFile;
            // Returns StorageHelper's answer; contacts holds whatever it sets through the out
            // parameter.
            return StorageHelper.TryGet<ContactCatalog>(path, out contacts);
        }

        public void UpdateContacts(ContactCatalog contacts)
        {
            string path = ContactsFile;
            StorageHelper.Update<ContactCatalog>(path, contacts);
        }
    }
}
