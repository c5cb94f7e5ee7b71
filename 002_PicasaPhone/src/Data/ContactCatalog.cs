/*
 * Keeps a list of contacts and stores it in binary form through ISerializeBinary. Save writes the
 * contact count and then each contact's title, nickname and thumbnail URL, and Load reads that
 * same layout back in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PicasaPhone.Storage;

namespace PicasaPhone.Data
{
	/// <summary>
	/// Represents a catalog of picasa web contacts. For each authenticated user, a single catalog is managed.
	/// </summary>
	public class ContactCatalog : ISerializeBinary
	{
		public List<Contact> Contacts { get; private set; }

		public ContactCatalog()
		{
			Contacts = new List<Contact>();
		}


		string ISerializeBinary.FileVersion
		{
            get { return Versions.Version10; }
		}

        void ISerializeBinary.Load(string version, BinaryReader reader)
        {
			// Load adds the contacts it reads to whatever the list already holds, and a count of
			// zero or less reads nothing more.
			var count = reader.ReadInt32();
			if (count > 0)
			{
				for (var i = 0; i < count; i++)
				{
					var contact = ReadContact(reader);
					Contacts.Add(contact);
				}
			}
        }

        void ISerializeBinary.Save(BinaryWriter writer)
        {
			writer.Write(Contacts.Count);
            foreach (var contact in Contacts)
            {
                WriteContact(writer, contact);
            }
        }


		private Contact ReadContact(BinaryReader reader)
		{
			// The three strings are read in the order WriteContact writes them (title, nickname,
			// thumbnail URL), so the two methods must change together.
			return new Contact()
				{
					 Title = reader.ReadString()
                    ,Nickname = reader.ReadString()
                    ,ThumbnailUrl = reader.ReadString()
				};
		}

		private void WriteContact(BinaryWriter writer, Contact contact)
		{
			BinaryStoreHelpers.WriteSafeString(writer, contact.Title);
			BinaryStoreHelpers.WriteSafeString(writer, contact.Nickname);
			BinaryStoreHelpers.WriteSafeString(writer, contact.ThumbnailUrl);
		}
	}
}
