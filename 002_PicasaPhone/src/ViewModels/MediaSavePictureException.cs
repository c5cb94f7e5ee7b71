/*
 * Exception that can wrap an inner exception; the wrapping constructor passes an empty message.
 */
using System;

namespace PicasaPhone.ViewModels
{
    public class MediaSavePictureException : Exception
    {
        public MediaSavePictureException()
        {
        }

        public MediaSavePictureException(Exception innerException)
            : base(string.Empty, innerException)
        {
        }
    }
}
