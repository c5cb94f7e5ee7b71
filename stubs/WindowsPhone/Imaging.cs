// Stand-in for Silverlight's System.Windows.Media.Imaging and the phone's JPEG helpers: pixels decoded and encoded by StbImageSharp/StbImageWriteSharp (phone platform stand-in).
namespace System.Windows.Media.Imaging
{
    using System.IO;
    using System.Windows.Controls;
    using StbImageSharp;
    using StbImageWriteSharp;

    /// <summary>Holds the pixels as Silverlight does: one int per pixel, premultiplied ARGB.</summary>
    public abstract class BitmapSource : ImageSource
    {
        internal int[] PixelData { get; set; } = new int[0];

        public int PixelWidth { get; internal set; }

        public int PixelHeight { get; internal set; }

        /// <summary>Decodes the stream; a stream that does not decode throws.</summary>
        public void SetSource(Stream streamSource)
        {
            ImageResult image = ImageResult.FromStream(streamSource, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            this.SetPixels(image.Width, image.Height, ToArgb(image.Data));
        }

        internal void SetPixels(int width, int height, int[] pixels)
        {
            this.PixelWidth = width;
            this.PixelHeight = height;
            this.PixelData = pixels;
        }

        internal static int[] ToArgb(byte[] rgba)
        {
            int[] pixels = new int[rgba.Length / 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                int a = rgba[i * 4 + 3];
                int r = rgba[i * 4] * a / 255, g = rgba[i * 4 + 1] * a / 255, b = rgba[i * 4 + 2] * a / 255;
                pixels[i] = (a << 24) | (r << 16) | (g << 8) | b;
            }

            return pixels;
        }

        internal static byte[] ToRgba(int[] pixels)
        {
            byte[] rgba = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i], a = (p >> 24) & 255;
                rgba[i * 4 + 3] = (byte)a;
                if (a > 0)
                {
                    rgba[i * 4] = (byte)Math.Min(255, ((p >> 16) & 255) * 255 / a);
                    rgba[i * 4 + 1] = (byte)Math.Min(255, ((p >> 8) & 255) * 255 / a);
                    rgba[i * 4 + 2] = (byte)Math.Min(255, (p & 255) * 255 / a);
                }
            }

            return rgba;
        }
    }

    /// <summary>A UriSource is kept but not loaded; SetSource decodes the stream.</summary>
    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            this.UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }

    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            this.SetPixels(source.PixelWidth, source.PixelHeight, (int[])source.PixelData.Clone());
        }

        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            this.SetPixels(pixelWidth, pixelHeight, new int[pixelWidth * pixelHeight]);
        }

        public int[] Pixels
        {
            get { return this.PixelData; }
        }

        /// <summary>
        /// Does nothing here, since nothing is drawn on screen; in Silverlight it asks for the
        /// bitmap to be redrawn.
        /// </summary>
        public void Invalidate()
        {
        }

        /// <summary>Draws an Image's bitmap through the image's size and render transform, then <paramref name="transform"/>; nothing else is drawn.</summary>
        public void Render(UIElement element, Transform transform)
        {
            Image image = element as Image;
            BitmapSource source = image == null ? null : image.Source as BitmapSource;
            if (source == null || source.PixelWidth == 0 || source.PixelHeight == 0)
            {
                return;
            }

            double width = double.IsNaN(image.Width) ? source.PixelWidth : image.Width;
            double height = double.IsNaN(image.Height) ? source.PixelHeight : image.Height;
            Affine toTarget = Affine.Scale(width / source.PixelWidth, height / source.PixelHeight);
            if (image.RenderTransform != null)
            {
                Point origin = new Point(image.RenderTransformOrigin.X * width, image.RenderTransformOrigin.Y * height);
                toTarget = toTarget.Then(Affine.Translate(-origin.X, -origin.Y)).Then(image.RenderTransform.Value).Then(Affine.Translate(origin.X, origin.Y));
            }

            if (transform != null)
            {
                toTarget = toTarget.Then(transform.Value);
            }

            Affine toSource = toTarget.Invert();
            for (int y = 0; y < this.PixelHeight; y++)
            {
                for (int x = 0; x < this.PixelWidth; x++)
                {
                    Point p = toSource.Apply(new Point(x + 0.5, y + 0.5));
                    int sx = (int)Math.Floor(p.X), sy = (int)Math.Floor(p.Y);
                    if (sx >= 0 && sy >= 0 && sx < source.PixelWidth && sy < source.PixelHeight)
                    {
                        // Each target pixel takes the nearest source pixel, overwriting the old
                        // value with no alpha blending, unlike Silverlight, which blends the
                        // rendered element over the bitmap's contents.
                        this.PixelData[y * this.PixelWidth + x] = source.PixelData[sy * source.PixelWidth + sx];
                    }
                }
            }
        }
    }

    public static class Extensions
    {
        /// <summary>Encodes the bitmap, scaled to the target size, as JPEG (the orientation is not applied).</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            WriteJpeg(bitmap, targetStream, targetWidth, targetHeight, quality);
        }

        internal static void WriteJpeg(BitmapSource bitmap, Stream targetStream, int targetWidth, int targetHeight, int quality)
        {
            int[] scaled = new int[targetWidth * targetHeight];
            for (int y = 0; y < targetHeight; y++)
            {
                for (int x = 0; x < targetWidth; x++)
                {
                    int sx = Math.Min(bitmap.PixelWidth - 1, (int)((x + 0.5) * bitmap.PixelWidth / targetWidth));
                    int sy = Math.Min(bitmap.PixelHeight - 1, (int)((y + 0.5) * bitmap.PixelHeight / targetHeight));
                    scaled[y * targetWidth + x] = bitmap.PixelData[sy * bitmap.PixelWidth + sx];
                }
            }

            new ImageWriter().WriteJpg(BitmapSource.ToRgba(scaled), targetWidth, targetHeight, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, targetStream, quality);
        }
    }
}
