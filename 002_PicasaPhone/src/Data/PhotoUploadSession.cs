/*
 * Keeps the list of queued photo uploads and stores it in a binary layout. Save writes a count and
 * then, for each upload, the target album id, the file path and the state as an int. Load reads
 * the same fields in the same order and ignores the version it is given.
 */
using System.Collections.Generic;
using System.IO;
using PicasaPhone.Storage;

namespace PicasaPhone.Data
{
    public class PhotoUploadSession : ISerializeBinary
    {
        public List<PhotoUpload> PhotoUploads { get; set; }

        public PhotoUploadSession()
        {
            this.PhotoUploads = new List<PhotoUpload>();
        }

        #region ISerializeBinary Members

        string ISerializeBinary.FileVersion
        {
            get { return Versions.Version15; }
        }

        void ISerializeBinary.Load(string version, BinaryReader reader)
        {
            // Load appends to PhotoUploads instead of replacing it; a zero or negative count reads
            // nothing.
            int count = reader.ReadInt32();
            if (0 < count)
            {
                for (int i = 0; i < count; i++)
                {
                    PhotoUpload photoUpload = ReadPhotoUpload(reader);
                    PhotoUploads.Add(photoUpload);
                }
            }
        }

        void ISerializeBinary.Save(BinaryWriter writer)
        {
            writer.Write(PhotoUploads.Count);
            foreach (PhotoUpload photoUpload in PhotoUploads)
            {
                WritePhotoUpload(writer, photoUpload);
            }
        }
        #endregion

        private PhotoUpload ReadPhotoUpload(BinaryReader reader)
        {
            PhotoUpload photoUpload = new PhotoUpload();

            photoUpload.TargetAlbumId = reader.ReadString();
            photoUpload.Path = reader.ReadString();
            // The state is stored as its integer value, so renumbering PhotoUploadState members
            // would change how saved sessions read back.
            photoUpload.UploadState = (PhotoUploadState)reader.ReadInt32();
            return photoUpload;
        }

        private void WritePhotoUpload(BinaryWriter writer, PhotoUpload photoUpload)
        {
            // The field order here must match ReadPhotoUpload exactly, or every later upload in
            // the file is misread.
            BinaryStoreHelpers.WriteSafeString(writer, photoUpload.TargetAlbumId);
            BinaryStoreHelpers.WriteSafeString(writer, photoUpload.Path);
            writer.Write((int)photoUpload.UploadState);
        }
    }
}
