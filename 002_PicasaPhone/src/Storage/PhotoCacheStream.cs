/*
 * Wraps a cached photo stream whose first bytes hold a length-prefixed string key, and exposes
 * only the image bytes that follow. The constructor reads the key and records where the image
 * starts. Length, Position, Seek and SetLength then shift by that offset, so callers see position
 * 0 at the first image byte. Read, Write and Flush pass straight through. Closing or disposing the
 * wrapper also closes the inner stream, so the wrapper owns it.
 */
using System.IO;
using System.Windows;
using PicasaPhone.Properties;

namespace PicasaPhone.Storage
{
    /// <summary>
    /// A helper stream for PhotoCacheManager to provide image data in a seperate stream.
    /// </summary>
    class PhotoCacheStream : Stream
    {
        private BinaryReader reader;
        private Stream internalStream;
        /// <summary>
        /// Offset in the inner stream just past the key; every reported position subtracts it.
        /// </summary>
        private long photoStartPosition;

        public string Key { get; private set; }

        public PhotoCacheStream(Stream sourceStream)
        {
            this.internalStream = sourceStream;
            this.reader = new BinaryReader(internalStream);
            // Reading the key advances the inner stream, so this must happen before
            // photoStartPosition is taken.
            this.Key = reader.ReadString();
            this.photoStartPosition = this.internalStream.Position;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.reader.Dispose();
                this.internalStream.Dispose();
            }
            base.Dispose(disposing);
        }

        public override void Close()
        {
            this.internalStream.Close();
            base.Close();
        }

        #region implement Stream
        public override bool CanRead
        {
            get { return this.internalStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return this.internalStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return this.internalStream.CanWrite; }
        }

        public override void Flush()
        {
            this.internalStream.Flush();
        }

        public override long Length
        {
            // Example: a 1000-byte inner stream whose key takes 12 bytes reports a Length of 988.
            get { return internalStream.Length - photoStartPosition; }
        }

        public override long Position
        {
            get
            {
                return internalStream.Position - photoStartPosition;
            }
            set
            {
                // Setting 0 moves the inner stream to photoStartPosition, the first image byte.
                internalStream.Position = value + photoStartPosition;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.internalStream.Read(buffer, offset, count);            
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Offsets from Current or End are the same distance in both views and pass through
            // unchanged, but the returned position is still made relative to the image.
            if (origin != SeekOrigin.Begin)
            {
                return this.internalStream.Seek(offset, origin) - photoStartPosition;
            }
            else
            {
                return this.internalStream.Seek(offset + photoStartPosition, origin) - photoStartPosition;
            }
        }

        public override void SetLength(long value)
        {
            // Adds the key's size back, so the image part ends up with the requested length.
            this.internalStream.SetLength(value + photoStartPosition);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.internalStream.Write(buffer, offset, count);
        }
        #endregion
    }
}
