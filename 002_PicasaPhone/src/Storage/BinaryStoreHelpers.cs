/*
 * Extension methods that read and write optional values and small records with BinaryReader and
 * BinaryWriter. Every optional value is stored as a bool presence flag, followed by its payload
 * only when the flag is true. Each Read method must therefore be called in the same order as its
 * matching Write call, since a mismatch shifts every later field.
 */
using System;
using System.IO;
using System.Windows;
using PicasaPhone.Data;

namespace PicasaPhone.Storage
{
    internal static class BinaryStoreHelpers
    {
        /// <summary>
        /// Reads the presence flag, then eight bytes only when it is true; pairs with Write(long?).
        /// </summary>
        public static long? ReadNullableLong(this BinaryReader reader)
        {
            long? ret = null;
            if (reader.ReadBoolean())
                ret = reader.ReadInt64();
            return ret;
        }

        public static DateTime? ReadNullableDateTime(this BinaryReader reader)
        {
            DateTime? ret = null;
            if (reader.ReadBoolean())
                ret = new DateTime(reader.ReadInt64());
            return ret;
        }

        public static DateTime ReadDateTime(this BinaryReader reader)
        {
            // Plain DateTime has no presence flag; it is exactly eight bytes of ticks, matching
            // Write(DateTime).
            var value = new DateTime(reader.ReadInt64());
            return value;
        }

        public static Point? ReadNullablePoint(this BinaryReader reader)
        {
            Point? ret = null;

            bool hasPoint = reader.ReadBoolean();
            // Two doubles, X then Y, follow a true flag; false yields null.
            if (hasPoint)
            {
                var x = reader.ReadDouble();
                var y = reader.ReadDouble();

                ret = new Point(x, y);
            }

            return ret;
        }

        public static Thumbnail ReadThumbnail(this BinaryReader reader)
        {
            Thumbnail thumbnail = null;

            bool hasThumbnail = reader.ReadBoolean();
            // Field order Url, Width, Height must match Write(Thumbnail).
            if (hasThumbnail)
            {
                thumbnail = new Thumbnail();
                thumbnail.Url = reader.ReadString();
                thumbnail.Width = reader.ReadInt32();
                thumbnail.Height = reader.ReadInt32();
            }

            return thumbnail;
        }

        public static Comment ReadComment(this BinaryReader reader)
        {
            Comment comment = null;

            bool hasComment = reader.ReadBoolean();
            // Field order Id, PhotoId, AuthorTitle, Body, Published must match Write(Comment);
            // Published has no flag of its own.
            if (hasComment)
            {
                comment = new Comment();
                comment.Id = reader.ReadString();
                comment.PhotoId = reader.ReadString();
                comment.AuthorTitle = reader.ReadString();
                comment.Body = reader.ReadString();
                comment.Published = reader.ReadDateTime();
            }

            return comment;
        }


        public static void WriteSafeString(this BinaryWriter writer, string value)
        {
            // Null is written as an empty string, so a null field comes back as "" rather than
            // null after a round trip.
            writer.Write(value ?? string.Empty);
        }

        public static void Write(this BinaryWriter writer, long? value)
        {
            writer.Write(value.HasValue);
            if (value.HasValue)
                writer.Write(value.Value);
        }

        public static void Write(this BinaryWriter writer, DateTime? value)
        {
            writer.Write(value.HasValue);
            if (value.HasValue)
                writer.Write(value.Value.Ticks);
        }

        public static void Write(this BinaryWriter writer, DateTime value)
        {
            writer.Write(value.Ticks);
        }

        public static void Write(this BinaryWriter writer, Point? point)
        {
            writer.Write(point.HasValue);
            if (point.HasValue)
            {
                Point value = point.Value;
                writer.Write(value.X);
                writer.Write(value.Y);
            }
        }

        public static void Write(this BinaryWriter writer, Thumbnail thumbnail)
        {
            // The flag is false for a null thumbnail, and nothing else is written for it.
            writer.Write(thumbnail != null);
            if (thumbnail != null)
            {
                writer.WriteSafeString(thumbnail.Url);
                writer.Write(thumbnail.Width);
                writer.Write(thumbnail.Height);
            }
        }

        public static void Write(this BinaryWriter writer, Comment comment)
        {
            // A null comment writes just the false flag; otherwise each string goes through
            // WriteSafeString, because BinaryWriter.Write throws on a null string.
            writer.Write(comment != null);
            if (comment != null)
            {
                writer.WriteSafeString(comment.Id);
                writer.WriteSafeString(comment.PhotoId);
                writer.WriteSafeString(comment.AuthorTitle);
                writer.WriteSafeString(comment.Body);
                writer.Write(comment.Published);
            }
        }
    }
}
