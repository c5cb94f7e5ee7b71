/*
 * Event data reporting whether an upload session ended with errors and whether it was stopped.
 */
using System;

namespace PicasaPhone.ViewModels
{
    public class PhotoUploadSessionCompletedEventArgs : EventArgs
    {
        public PhotoUploadSessionCompletedEventArgs(bool hasErrors, bool stopped)
        {
            this.ContainsErrors = hasErrors;
            this.Stopped = stopped;
        }

        public bool ContainsErrors { get; private set; }

        public bool Stopped { get; private set; }
    }
}
