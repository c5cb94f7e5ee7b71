using System;

namespace PicasaPhone.Data
{
    /// <summary>
    /// State of a queued upload, stored as Int32; single bits so a converter filter can combine them.
    /// </summary>
    [Flags]
    public enum PhotoUploadState
    {
        Pending = 1,
        PendingCheckExist = 2,
        Uploading = 4,
        Completed = 8,
        Failed = 16,
    }
}
