using System.IO;

namespace PicasaPhone.Storage
{
    /// <summary>
    /// An object StorageHelper stores as a binary file: FileVersion is written first and handed
    /// back to Load.
    /// </summary>
    public interface ISerializeBinary
    {
        string FileVersion { get; }

        void Load(string version, BinaryReader reader);

        void Save(BinaryWriter writer);
    }
}
