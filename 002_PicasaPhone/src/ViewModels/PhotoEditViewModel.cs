using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// PhotoEditPage's view model: decodes PhotoStream into Bitmap, rotates it, and on Commit crops
    /// it and replaces PhotoStream with the result as JPEG, rewound to the start.
    /// </summary>
    public class PhotoEditViewModel : INotifyPropertyChanged, IDisposable
    {
        private const int JpegQuality = 90;

        private Stream photoStream;
        private WriteableBitmap bitmap;

        public event PropertyChangedEventHandler PropertyChanged;

        public Stream PhotoStream
        {
            get
            {
                return this.photoStream;
            }

            set
            {
                this.photoStream = value;
                WriteableBitmap decoded = null;
                if (value != null)
                {
                    BitmapImage image = new BitmapImage();
                    image.SetSource(value);
                    decoded = new WriteableBitmap(image);
                }

                this.Bitmap = decoded;
            }
        }

        /// <summary>
        /// The photo as edited so far; the view shows it stretched over the crop area.
        /// </summary>
        public WriteableBitmap Bitmap
        {
            get
            {
                return this.bitmap;
            }

            private set
            {
                this.bitmap = value;
                this.OnPropertyChanged("Bitmap");
            }
        }

        /// <summary>
        /// Turns the photo a quarter turn; clockwise moves the top left corner to the top right.
        /// </summary>
        public void Rotate(bool clockwise)
        {
            int width = this.bitmap.PixelWidth;
            int height = this.bitmap.PixelHeight;
            int[] source = this.bitmap.Pixels;
            WriteableBitmap rotated = new WriteableBitmap(height, width);
            int[] target = rotated.Pixels;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int newX = clockwise ? height - 1 - y : y;
                    int newY = clockwise ? x : width - 1 - x;
                    target[newY * height + newX] = source[y * width + x];
                }
            }

            this.Bitmap = rotated;
        }

        /// <summary>
        /// Keeps only the crop region (given in workspace units, mapped onto the bitmap's pixels)
        /// and makes the JPEG of the result the new PhotoStream.
        /// </summary>
        public void Commit(CropRegion cropRegion)
        {
            Rect crop = cropRegion.GetCropRect(this.bitmap.PixelWidth, this.bitmap.PixelHeight);
            int cropX = (int)crop.X;
            int cropY = (int)crop.Y;
            int cropWidth = (int)crop.Width;
            int cropHeight = (int)crop.Height;

            WriteableBitmap cropped = new WriteableBitmap(cropWidth, cropHeight);
            for (int y = 0; y < cropHeight; y++)
            {
                Array.Copy(this.bitmap.Pixels, (cropY + y) * this.bitmap.PixelWidth + cropX, cropped.Pixels, y * cropWidth, cropWidth);
            }

            MemoryStream stream = new MemoryStream();
            cropped.SaveJpeg(stream, cropWidth, cropHeight, 0, JpegQuality);
            stream.Seek(0, SeekOrigin.Begin);

            this.photoStream = stream;
            this.Bitmap = cropped;
        }

        public void Dispose()
        {
            if (this.photoStream != null)
            {
                this.photoStream.Dispose();
                this.photoStream = null;
            }

            this.bitmap = null;
        }

        private void OnPropertyChanged(string property)
        {
            PropertyChangedEventHandler eh = this.PropertyChanged;
            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
