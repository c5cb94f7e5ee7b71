/*
 * Holds a list of news entries, each a comment, an album id and a thumbnail, and stores it in a
 * binary format: Save writes the entry count and then each entry, and Load reads the count and
 * appends that many entries to NewsList without clearing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PicasaPhone.Storage;

namespace PicasaPhone.Data {
  public class News {
    public Comment Comment { get; set; }
    public string AlbumId { get; set; }
    public Thumbnail Thumbnail { get; set; }
  }

  public class NewsCatalog: ISerializeBinary {
    public List<News> NewsList { get; private set; }

    public NewsCatalog() {
      NewsList = new List<News>();
    }

    string ISerializeBinary.FileVersion {
      get {
        return Versions.Version10;
      }
    }

    void ISerializeBinary.Load(string version, BinaryReader reader) {
      var count = reader.ReadInt32();
      if(count > 0) {
        for(int i = 0; i < count; ++i) {
          var news = ReadNews(reader);
          NewsList.Add(news);
        }
      }
    }

    void ISerializeBinary.Save(BinaryWriter writer) {
      writer.Write(NewsList.Count);
      foreach(var news in NewsList) {
        WriteNews(writer, news);
      }
    }

    /// <summary>
    /// Reads the fields in exactly the order WriteNews writes them; changing one side without the
    /// other misaligns every later entry in the stream.
    /// </summary>
    private News ReadNews(BinaryReader reader) {
      var news = new News {
        Comment = BinaryStoreHelpers.ReadComment(reader),
        AlbumId = reader.ReadString(),
        Thumbnail = BinaryStoreHelpers.ReadThumbnail(reader),
      };

      return news;
    }

    private void WriteNews(BinaryWriter writer, News news) {
      BinaryStoreHelpers.Write(writer, news.Comment);
      BinaryStoreHelpers.WriteSafeString(writer, news.AlbumId);
      BinaryStoreHelpers.Write(writer, news.Thumbnail);
    }
  }
}
