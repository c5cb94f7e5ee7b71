// Stand-in for the XNA pieces the phone app uses: the dispatcher pump, the media queue, the picture library over a folder, and Guide message boxes (phone platform stand-in).
namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        /// <summary>
        /// Empty in this stub. XNA's Update pumps the framework's pending events, which a phone app
        /// must call for media and other XNA services to progress.
        /// </summary>
        public static void Update()
        {
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// This stub has no members, whereas XNA's MediaQueue exposes the active song, the song count
    /// and the active index.
    /// </summary>
    public sealed class MediaQueue
    {
    }

    public static class MediaPlayer
    {
        private static readonly MediaQueue queue = new MediaQueue();

        public static MediaQueue Queue
        {
            get { return queue; }
        }
    }

    /// <summary>The phone's pictures: the PHONE_PICTURES folder (default ./Pictures); subfolders are albums, image files pictures, a token a relative path.</summary>
    public sealed class MediaLibrary : IDisposable
    {
        internal const string SavedPicturesAlbum = "Saved Pictures";

        public MediaLibrary()
        {
            this.RootFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_PICTURES") ?? "Pictures");
        }

        internal string RootFolder { get; private set; }

        public PictureAlbum RootPictureAlbum
        {
            get { return new PictureAlbum(this, this.RootFolder); }
        }

        public Picture GetPictureFromToken(string token)
        {
            string path = Path.GetFullPath(Path.Combine(this.RootFolder, token.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(this.RootFolder, StringComparison.Ordinal) || !File.Exists(path))
            {
                throw new InvalidOperationException("No picture for token " + token);
            }

            return new Picture(path);
        }

        public Picture SavePicture(string name, Stream source)
        {
            string folder = Path.Combine(this.RootFolder, SavedPicturesAlbum);
            Directory.CreateDirectory(folder);
            string baseName = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
            string path = Path.Combine(folder, name);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(folder, baseName + " (" + i + ")" + extension);
            }

            using (FileStream file = File.Create(path))
            {
                source.CopyTo(file);
            }

            return new Picture(path);
        }

        public void Dispose()
        {
        }

        internal static bool IsPicture(string path)
        {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".jpg" || extension == ".jpeg" || extension == ".png";
        }
    }

    public sealed class PictureAlbum : IDisposable
    {
        private readonly MediaLibrary library;
        private readonly string folder;

        internal PictureAlbum(MediaLibrary library, string folder)
        {
            this.library = library;
            this.folder = folder;
        }

        public string Name
        {
            get { return this.folder == this.library.RootFolder ? string.Empty : Path.GetFileName(this.folder); }
        }

        public PictureAlbumCollection Albums
        {
            get
            {
                IEnumerable<string> folders = Directory.Exists(this.folder) ? Directory.GetDirectories(this.folder).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
                return new PictureAlbumCollection(folders.Select(f => new PictureAlbum(this.library, f)).ToList());
            }
        }

        public PictureCollection Pictures
        {
            get
            {
                IEnumerable<string> files = Directory.Exists(this.folder) ? Directory.GetFiles(this.folder).Where(MediaLibrary.IsPicture).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
                return new PictureCollection(files.Select(f => new Picture(f)).ToList());
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class Picture : IDisposable
    {
        private const int ThumbnailSize = 200;
        private readonly string path;

        internal Picture(string path)
        {
            this.path = path;
        }

        public string Name
        {
            get { return Path.GetFileName(this.path); }
        }

        public Stream GetImage()
        {
            return File.OpenRead(this.path);
        }

        /// <summary>The picture scaled to fit 200 by 200, as JPEG.</summary>
        public Stream GetThumbnail()
        {
            BitmapImage image = new BitmapImage();
            using (Stream stream = this.GetImage())
            {
                image.SetSource(stream);
            }

            double scale = Math.Min(1.0, (double)ThumbnailSize / Math.Max(image.PixelWidth, image.PixelHeight));
            MemoryStream thumbnail = new MemoryStream();
            Extensions.WriteJpeg(image, thumbnail, Math.Max(1, (int)(image.PixelWidth * scale)), Math.Max(1, (int)(image.PixelHeight * scale)), 85);
            thumbnail.Position = 0;
            return thumbnail;
        }

        public void Dispose()
        {
        }
    }

    public class MediaCollection<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal MediaCollection(List<T> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return this.items.Count; }
        }

        public T this[int index]
        {
            get { return this.items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public sealed class PictureCollection : MediaCollection<Picture>
    {
        internal PictureCollection(List<Picture> pictures) : base(pictures)
        {
        }
    }

    public sealed class PictureAlbumCollection : MediaCollection<PictureAlbum>
    {
        internal PictureAlbumCollection(List<PictureAlbum> albums) : base(albums)
        {
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;

    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert,
    }

    /// <summary>Message boxes are printed and answered, through the dispatcher, with the focused button unless a test has set the next answer.</summary>
    public static class Guide
    {
        /// <summary>The button the next message box answers, taken once; only a test's own call sets it.</summary>
        internal static int? NextAnswer { get; set; }

        /// <summary>
        /// No box is shown and nothing waits for the user: the answer is fixed at call time. XNA's
        /// own checks are not made here, such as the phone's limit of one or two buttons or a box
        /// already being visible.
        /// </summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            int answer = NextAnswer ?? focusButton;
            NextAnswer = null;
            Console.WriteLine("[Guide] {0}: {1} [{2}] -> {3}", title, text, string.Join(", ", buttons), answer);
            MessageBoxResult result = new MessageBoxResult(state, answer);
            if (callback != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => callback(result));
            }

            return result;
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return ((MessageBoxResult)result).Button;
        }

        private sealed class MessageBoxResult : IAsyncResult
        {
            public MessageBoxResult(object state, int? button)
            {
                this.AsyncState = state;
                this.Button = button;
            }

            public int? Button { get; private set; }

            public object AsyncState { get; private set; }

            public WaitHandle AsyncWaitHandle
            {
                // Each read creates a new handle that is already signaled.
                get { return new ManualResetEvent(true); }
            }

            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return true; }
            }
        }
    }
}
