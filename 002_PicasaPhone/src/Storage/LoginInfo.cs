/*
 * Holds a user name, a password and a save-password flag, and stores them as one binary record.
 * The ISerializeBinary members are implemented explicitly, so they are reachable only through that
 * interface.
 */
using System.IO;

using PicasaPhone.Data;

namespace PicasaPhone.Storage
{
    class LoginInfo : ISerializeBinary
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool SavePassword { get; set; }

        #region ISerializeBinary Members

        string ISerializeBinary.FileVersion
        {
            get { return Versions.Version10; }
        }

        void ISerializeBinary.Load(string version, System.IO.BinaryReader reader)
        {
            // Fields are read in the order Save writes them: two strings, then a bool. Changing
            // the order in one method means changing it in the other.
            this.UserName = reader.ReadString();
            this.Password = reader.ReadString();
            this.SavePassword = reader.ReadBoolean();
        }

        void ISerializeBinary.Save(System.IO.BinaryWriter writer)
        {
            writer.WriteSafeString(this.UserName);
            writer.WriteSafeString(this.Password);
            writer.Write(this.SavePassword);
        }

        #endregion
    }
}
