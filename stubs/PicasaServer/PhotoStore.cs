// Stand-in for the photo service's data API: albums, photos, comments and contacts in memory, sent as Atom XML.
namespace PicasaServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Microsoft.AspNetCore.Http;

    public class PhotoStore
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace GPhoto = "http://schemas.google.com/photos/2007";
        private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
        private static readonly XNamespace GeoRss = "http://www.georss.org/georss";
        private static readonly XNamespace Gml = "http://www.opengis.net/gml";
        private const string Kind = "http://schemas.google.com/g/2005#kind";

        private readonly Accounts accounts;
        /// <summary>
        /// Albums, with their photos and comments, exist only in this list and are lost when the
        /// process ends.
        /// </summary>
        private readonly List<Album> albums = new List<Album>();
        private long nextId = 1000;

        public PhotoStore(Accounts accounts)
        {
            this.accounts = accounts;
        }

        private class Album
        {
            public string Id, Title, Summary, Access, Location;
            public Account Owner;
            public long Timestamp;
            public DateTime Updated;
            public List<Photo> Photos = new List<Photo>();
        }

        private class Photo
        {
            public string Id, Title, Summary, Pos;
            public Album Album;
            public byte[] Bytes;
            public int Width, Height, Version;
            public DateTime Published, Updated;
            public List<Comment> Comments = new List<Comment>();
        }

        private class Comment
        {
            public string Id, Content;
            public Account Author;
            public Photo Photo;
            public DateTime Published;
        }

        /// <summary>Image downloads: p = a photo's bytes (content, original and thumbnail), u = a user's picture, a = an empty album's cover.</summary>
        public IResult Image(string kind, string id)
        {
            lock (this)
            {
                if (kind == "p")
                {
                    var photo = this.albums.SelectMany(a => a.Photos).FirstOrDefault(p => p.Id == id);
                    // A 'p' download returns the stored upload whatever version or s-size folder
                    // the URL carries, so thumbnails are the full-size file; the live service
                    // scales the image to the size in that folder.
                    return photo == null ? Results.NotFound() : Results.Bytes(photo.Bytes, "image/jpeg");
                }

                // User pictures and empty-album covers are 96 by 96 striped BMPs drawn from the
                // id's hash, rather than the JPEG images the live service serves.
                return kind == "u" || kind == "a" ? Results.Bytes(Accounts.Bitmap(96, 96, id.GetHashCode()), "image/bmp") : Results.NotFound();
            }
        }

        /// <summary>path: {feed|entry|media}/api/user/{user|default}[/contacts | /albumid/{a}[/photoid/{p}] | /photoid/{p}]</summary>
        public async Task<IResult> Handle(HttpContext context, string path)
        {
            var request = context.Request;
            var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var me = this.accounts.Authenticate(request);
            if (me == null)
            {
                // Any request without a valid token is refused with 401 in this stub, even a read
                // of a public album, which the live data API serves without signing in.
                return Results.StatusCode(401);
            }

            var parts = path.Split('/');
            if (parts.Length < 4 || parts[1] != "api" || parts[2] != "user")
            {
                return Results.NotFound();
            }

            var owner = parts[3] == "default" ? me : this.accounts.Find(parts[3]);
            var keys = new Dictionary<string, string>();
            for (int i = 4; i + 1 < parts.Length; i += 2)
            {
                keys[parts[i]] = parts[i + 1];
            }

            var call = new Call
            {
                Me = me,
                Base = request.Scheme + "://" + request.Host,
                Query = Uri.UnescapeDataString(request.QueryString.Value ?? string.Empty),
                Body = body.ToArray(),
            };
            lock (this)
            {
                if (owner == null)
                {
                    return Results.NotFound();
                }

                if (parts.Length > 4 && parts[4] == "contacts")
                {
                    return this.Feed(owner, owner.Id, owner.Contacts.Select(c => this.ContactEntry(call, c)));
                }

                Album album = null;
                Photo photo = null;
                string albumId, photoId;
                if (keys.TryGetValue("albumid", out albumId)
                    && (album = this.albums.FirstOrDefault(a => a.Id == albumId && a.Owner == owner && (owner == me || a.Access == "public"))) == null)
                {
                    return Results.NotFound();
                }

                if (keys.TryGetValue("photoid", out photoId)
                    && (photo = this.albums.Where(a => album == null ? a.Owner == owner : a == album).SelectMany(a => a.Photos).FirstOrDefault(p => p.Id == photoId)) == null)
                {
                    return Results.NotFound();
                }

                bool comment = parts[0] == "feed" && photo != null;
                if (request.Method != "GET" && owner != me && !comment)
                {
                    return Results.StatusCode(403);
                }

                switch (request.Method + " " + parts[0] + (photo != null ? " photo" : album != null ? " album" : string.Empty))
                {
                    case "GET feed":
                        return this.UserFeed(call, owner, request.Query["kind"]);
                    case "POST feed":
                        album = new Album { Id = this.NewId(), Owner = me, Timestamp = Millis(DateTime.UtcNow), Access = "public" };
                        this.albums.Add(album);
                        this.EditAlbum(album, call.Xml());
                        return this.Entry(this.AlbumEntry(call, album), 201);
                    case "GET entry album":
                        return this.Entry(this.AlbumEntry(call, album));
                    case "PUT entry album":
                        // PUT requests are applied without any ETag or If-Match check, where the
                        // live GData API answers a mismatched If-Match with 412 Precondition
                        // Failed.
                        this.EditAlbum(album, call.Xml());
                        return this.Entry(this.AlbumEntry(call, album));
                    case "DELETE entry album":
                        this.albums.Remove(album);
                        return Results.Ok();
                    case "GET feed album":
                        // Of the fields partial-response syntax, only entry[title='…'] is
                        // understood, and only in this feed, as an exact title filter. Any other
                        // fields value is ignored and whole entries come back, while the live API
                        // trims entries to the fields asked for.
                        var title = Regex.Match(call.Query, @"fields=entry\[title='(.*?)'\]");
                        return this.Feed(owner, album.Title, album.Photos
                            .Where(p => !title.Success || p.Title == title.Groups[1].Value)
                            .Select(p => this.PhotoEntry(call, p)));
                    case "POST feed album":
                        photo = new Photo { Id = this.NewId(), Album = album, Title = request.Headers["Slug"].ToString(), Published = DateTime.UtcNow };
                        album.Photos.Add(photo);
                        SetBytes(photo, call.Body);
                        return this.Entry(this.PhotoEntry(call, photo), 201);
                    case "GET entry photo":
                        return this.Entry(this.PhotoEntry(call, photo));
                    case "DELETE entry photo":
                        photo.Album.Photos.Remove(photo);
                        photo.Album.Updated = DateTime.UtcNow;
                        return Results.Ok();
                    case "PUT entry photo":
                        EditPhoto(photo, call.Xml());
                        return this.Entry(this.PhotoEntry(call, photo));
                    case "PUT media photo":
                        SetBytes(photo, call.Body);
                        return this.Entry(this.PhotoEntry(call, photo));
                    case "GET feed photo":
                        return this.Feed(owner, photo.Title, photo.Comments.Select(CommentEntry));
                    case "POST feed photo":
                        var added = new Comment { Id = this.NewId(), Author = me, Photo = photo, Published = DateTime.UtcNow, Content = call.Xml().Element(Atom + "content")?.Value };
                        photo.Comments.Add(added);
                        return this.Entry(CommentEntry(added), 201);
                }

                return Results.BadRequest();
            }
        }

        private IResult UserFeed(Call call, Account owner, string kind)
        {
            int max;
            // Only max-results limits a user feed; start-index is never read, and album and photo
            // feeds take no limit at all, so a client cannot page through results as it can on the
            // live service.
            if (!int.TryParse(Regex.Match(call.Query, @"max-results=(\d+)").Groups[1].Value, out max))
            {
                max = int.MaxValue;
            }

            var visible = this.albums.Where(a => a.Owner == owner && (owner == call.Me || a.Access == "public")).ToList();
            var photos = visible.SelectMany(a => a.Photos);
            switch (kind)
            {
                case "photo":
                    return this.Feed(owner, owner.Id, photos.OrderByDescending(p => p.Published).ThenByDescending(p => long.Parse(p.Id))
                        .Take(max).Select(p => this.PhotoEntry(call, p)));
                case "comment":
                    return this.Feed(owner, owner.Id, photos.SelectMany(p => p.Comments).OrderByDescending(c => c.Published)
                        .ThenByDescending(c => long.Parse(c.Id)).Take(max).Select(CommentEntry));
                default:
                    return this.Feed(owner, owner.Id, visible.Take(max).Select(a => this.AlbumEntry(call, a)));
            }
        }

        private void EditAlbum(Album album, XElement entry)
        {
            album.Title = entry.Element(Atom + "title")?.Value ?? album.Title;
            album.Summary = entry.Element(Atom + "summary")?.Value ?? album.Summary;
            album.Access = entry.Element(GPhoto + "access")?.Value ?? album.Access;
            album.Location = entry.Element(GPhoto + "location")?.Value ?? album.Location;
            var timestamp = entry.Element(GPhoto + "timestamp")?.Value;
            album.Timestamp = timestamp != null ? long.Parse(timestamp) : album.Timestamp;
            album.Updated = DateTime.UtcNow;
        }

        private static void EditPhoto(Photo photo, XElement entry)
        {
            photo.Title = entry.Element(Atom + "title")?.Value ?? photo.Title;
            photo.Summary = entry.Element(Atom + "summary")?.Value ?? photo.Summary;
            var where = entry.Element(GeoRss + "where");
            if (where != null)
            {
                var pos = where.Descendants(Gml + "pos").FirstOrDefault()?.Value.Trim();
                photo.Pos = string.IsNullOrEmpty(pos) ? null : pos;
            }

            photo.Updated = photo.Album.Updated = DateTime.UtcNow;
        }

        /// <summary>Keeps the bytes, reads the size from the JPEG's SOF header and moves the image version on.</summary>
        private static void SetBytes(Photo photo, byte[] bytes)
        {
            photo.Bytes = bytes;
            photo.Width = photo.Height = 0;
            // Only a JPEG's size is read: for a PNG, GIF or BMP upload, width and height stay 0
            // and the bytes are later served as image/jpeg, whereas the live service accepts those
            // formats as images.
            for (int i = 2; i + 8 < bytes.Length && bytes[i] == 0xFF; i += 2 + (bytes[i + 2] << 8 | bytes[i + 3]))
            {
                byte marker = bytes[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    photo.Height = bytes[i + 5] << 8 | bytes[i + 6];
                    photo.Width = bytes[i + 7] << 8 | bytes[i + 8];
                    break;
                }
            }

            photo.Version++;
            photo.Updated = photo.Album.Updated = DateTime.UtcNow;
        }

        private IResult Feed(Account owner, string title, IEnumerable<XElement> entries)
        {
            var feed = new XElement(Atom + "feed",
                Namespaces(),
                new XElement(Atom + "updated", Time(DateTime.UtcNow)),
                new XElement(Atom + "title", new XAttribute("type", "text"), title),
                new XElement(GPhoto + "user", owner.Id),
                new XElement(GPhoto + "nickname", owner.Id),
                entries);
            return Results.Content(feed.ToString(SaveOptions.DisableFormatting), "application/atom+xml; charset=utf-8");
        }

        private IResult Entry(XElement entry, int status = 200)
        {
            entry.Add(Namespaces());
            return Results.Content(entry.ToString(SaveOptions.DisableFormatting), "application/atom+xml; charset=utf-8", null, status);
        }

        private XElement AlbumEntry(Call call, Album album)
        {
            var cover = album.Photos.FirstOrDefault();
            var size = Thumb(call, cover);
            var url = cover != null ? ImageUrl(call, cover) : call.Base + "/media/a/" + album.Id + "/cover.bmp";
            var thumb = cover != null ? ImageUrl(call, cover, "s" + size[0] + "/") : url;
            return new XElement(Atom + "entry",
                new XElement(Atom + "id", call.Base + "/data/entry/api/user/" + album.Owner.Id + "/albumid/" + album.Id),
                new XElement(Atom + "updated", Time(album.Updated)),
                Category("album"),
                new XElement(Atom + "title", new XAttribute("type", "text"), album.Title),
                new XElement(Atom + "summary", new XAttribute("type", "text"), album.Summary),
                Link("alternate", call.Base + "/" + album.Owner.Id + "/" + album.Id),
                new XElement(GPhoto + "id", album.Id),
                new XElement(GPhoto + "location", album.Location),
                new XElement(GPhoto + "access", album.Access),
                new XElement(GPhoto + "timestamp", album.Timestamp),
                new XElement(GPhoto + "numphotos", album.Photos.Count),
                new XElement(GPhoto + "numphotosremaining", 1000 - album.Photos.Count),
                new XElement(GPhoto + "bytesUsed", album.Photos.Sum(p => (long)p.Bytes.Length)),
                new XElement(GPhoto + "user", album.Owner.Id),
                new XElement(GPhoto + "nickname", album.Owner.Id),
                new XElement(Media + "group",
                    new XElement(Media + "title", new XAttribute("type", "plain"), album.Title),
                    new XElement(Media + "description", new XAttribute("type", "plain"), album.Summary),
                    new XElement(Media + "credit", album.Owner.Id),
                    new XElement(Media + "keywords"),
                    new XElement(Media + "content", new XAttribute("url", url), new XAttribute("medium", "image"), new XAttribute("type", cover != null ? "image/jpeg" : "image/bmp")),
                    new XElement(Media + "thumbnail", new XAttribute("url", thumb), new XAttribute("width", size[0]), new XAttribute("height", size[1]))));
        }

        private XElement PhotoEntry(Call call, Photo photo)
        {
            var size = Thumb(call, photo);
            var url = ImageUrl(call, photo);
            // commentingEnabled is always true in these entries, while the live service lets an
            // owner turn commenting off.
            return new XElement(Atom + "entry",
                new XElement(Atom + "id", call.Base + "/data/entry/api/user/" + photo.Album.Owner.Id + "/albumid/" + photo.Album.Id + "/photoid/" + photo.Id),
                new XElement(Atom + "published", Time(photo.Published)),
                new XElement(Atom + "updated", Time(photo.Updated)),
                Category("photo"),
                new XElement(Atom + "title", new XAttribute("type", "text"), photo.Title),
                new XElement(Atom + "summary", new XAttribute("type", "text"), photo.Summary),
                new XElement(Atom + "content", new XAttribute("type", "image/jpeg"), new XAttribute("src", url)),
                Link("alternate", call.Base + "/" + photo.Album.Owner.Id + "/" + photo.Album.Id + "#" + photo.Id),
                new XElement(GPhoto + "id", photo.Id),
                new XElement(GPhoto + "albumid", photo.Album.Id),
                new XElement(GPhoto + "access", photo.Album.Access),
                new XElement(GPhoto + "width", photo.Width),
                new XElement(GPhoto + "height", photo.Height),
                new XElement(GPhoto + "size", photo.Bytes.Length),
                new XElement(GPhoto + "imageVersion", photo.Version),
                new XElement(GPhoto + "commentingEnabled", "true"),
                new XElement(GPhoto + "commentCount", photo.Comments.Count),
                new XElement(GPhoto + "timestamp", Millis(photo.Published)),
                new XElement(Media + "group",
                    new XElement(Media + "content", new XAttribute("url", url), new XAttribute("medium", "image"), new XAttribute("type", "image/jpeg"),
                        new XAttribute("width", photo.Width), new XAttribute("height", photo.Height), new XAttribute("filesize", photo.Bytes.Length)),
                    new XElement(Media + "credit", photo.Album.Owner.Id),
                    new XElement(Media + "description", new XAttribute("type", "plain"), photo.Summary),
                    new XElement(Media + "keywords"),
                    new XElement(Media + "thumbnail", new XAttribute("url", ImageUrl(call, photo, "s" + size[0] + "/")), new XAttribute("width", size[0]), new XAttribute("height", size[1])),
                    new XElement(Media + "title", new XAttribute("type", "plain"), photo.Title)),
                photo.Pos == null ? null : new XElement(GeoRss + "where", new XElement(Gml + "Point", new XElement(Gml + "pos", photo.Pos))));
        }

        private static XElement CommentEntry(Comment comment)
        {
            return new XElement(Atom + "entry",
                new XElement(Atom + "published", Time(comment.Published)),
                new XElement(Atom + "updated", Time(comment.Published)),
                Category("comment"),
                new XElement(Atom + "title", new XAttribute("type", "text"), comment.Author.Id),
                new XElement(Atom + "content", new XAttribute("type", "text"), comment.Content),
                new XElement(Atom + "author", new XElement(Atom + "name", comment.Author.Id)),
                new XElement(GPhoto + "id", comment.Id),
                new XElement(GPhoto + "photoid", comment.Photo.Id),
                new XElement(GPhoto + "albumid", comment.Photo.Album.Id));
        }

        private XElement ContactEntry(Call call, string userId)
        {
            return new XElement(Atom + "entry",
                Category("user"),
                new XElement(Atom + "title", new XAttribute("type", "text"), userId),
                new XElement(GPhoto + "user", userId),
                new XElement(GPhoto + "nickname", userId),
                new XElement(GPhoto + "thumbnail", call.Base + "/media/u/" + userId + "/picture.bmp"));
        }

        /// <summary>Thumbnail width and height for the thumbsize query (e.g. 104u, 140c) and the photo's size.</summary>
        private static int[] Thumb(Call call, Photo photo)
        {
            var match = Regex.Match(call.Query, @"thumbsize=(\d+)(c?)");
            int size = match.Success ? int.Parse(match.Groups[1].Value) : 72;
            if (photo == null || match.Groups[2].Value == "c" || photo.Width == 0 || photo.Height == 0)
            {
                return new[] { size, size };
            }

            return photo.Width >= photo.Height
                ? new[] { size, Math.Max(1, photo.Height * size / photo.Width) }
                : new[] { Math.Max(1, photo.Width * size / photo.Height), size };
        }

        /// <summary>{base}/media/p/{id}/{version}/[{folder}]{title}; the original is the same URL with d/ before the name.</summary>
        private static string ImageUrl(Call call, Photo photo, string folder = "")
        {
            return call.Base + "/media/p/" + photo.Id + "/" + photo.Version + "/" + folder + Uri.EscapeDataString(photo.Title ?? "photo.jpg");
        }

        private static object[] Namespaces()
        {
            return new object[]
            {
                new XAttribute(XNamespace.Xmlns + "gphoto", GPhoto),
                new XAttribute(XNamespace.Xmlns + "media", Media),
                new XAttribute(XNamespace.Xmlns + "georss", GeoRss),
                new XAttribute(XNamespace.Xmlns + "gml", Gml),
            };
        }

        private static XElement Category(string kind)
        {
            return new XElement(Atom + "category", new XAttribute("scheme", Kind), new XAttribute("term", "http://schemas.google.com/photos/2007#" + kind));
        }

        private static XElement Link(string rel, string href)
        {
            return new XElement(Atom + "link", new XAttribute("rel", rel), new XAttribute("type", "text/html"), new XAttribute("href", href));
        }

        private static string Time(DateTime time)
        {
            return time.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        private static long Millis(DateTime time)
        {
            return (long)(time - DateTime.UnixEpoch).TotalMilliseconds;
        }

        private string NewId()
        {
            return (this.nextId++).ToString(CultureInfo.InvariantCulture);
        }

        private class Call
        {
            public Account Me;
            public string Base, Query;
            public byte[] Body;

            public XElement Xml()
            {
                return XElement.Load(new MemoryStream(this.Body));
            }
        }
    }
}
