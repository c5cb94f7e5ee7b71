using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// A photo PhotoLoadScheduler loads: from the cache, or from PhotoUrl and then into the cache.
    /// </summary>
    public interface IPhotoProvider
    {
        Uri PhotoUrl { get; }

        Stream GetFromCache();

        void AddToCache(Stream stream);

        bool CanUpdatePhotoSource();

        void UpdatePhotoSource(BitmapImage image);
    }
}
