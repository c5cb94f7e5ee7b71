/*
 * Wraps a Comment record as a bindable view model. It copies the record's author title, body and
 * published time into properties that raise PropertyChanged when they change.
 */
using System;
using System.ComponentModel;
using CommonLibrary;
using PicasaPhone.Data;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Provides an MVVM-style view model to be used when rendering Comments
    /// </summary>
    public class CommentViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Source record, read only by the constructor and InitFromData.
        /// </summary>
        private Comment commentData;

        private string author;
        private string body;
        private DateTime date;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Leaves every property at its default: null strings and DateTime.MinValue.
        /// </summary>
        public CommentViewModel()
        {
        }

        /// <summary>
        /// A null comment is accepted and gives the same empty state as the parameterless
        /// constructor, with no notifications raised.
        /// </summary>
        public CommentViewModel(Comment commentData)
        {
            this.commentData = commentData;

            if (this.commentData != null)
            {
                InitFromData();
            }
        }

        private void InitFromData()
        {
            this.Author = this.commentData.AuthorTitle;
            this.Body = this.commentData.Body;
            // Published is converted to local time before it is stored, so Date holds the device's
            // local time rather than the stored value.
            this.Date = this.commentData.Published.ToLocalTime();
        }

        public string Author
        {
            get
            {
                return author;
            }

            set
            {
                // Each setter raises PropertyChanged only when the value differs, so assigning the
                // same value is silent.
                if (author != value)
                {
                    author = value;
                    this.OnPropertyChanged("Author");
                }
            }
        }

        public string Body
        {
            get
            {
                return body;
            }

            set
            {
                if (body != value)
                {
                    body = value;
                    this.OnPropertyChanged("Body");
                }
            }
        }

        [TypeConverter(typeof(DateTypeConverter))]
        public DateTime Date
        {
            get
            {
                return date;
            }

            set
            {
                if (date != value)
                {
                    date = value;
                    this.OnPropertyChanged("Date");
                }
            }
        }

        private void OnPropertyChanged(string property)
        {
            // The handler is copied to a local before the null check, so a subscriber removed
            // between the check and the call cannot cause a null invocation.
            PropertyChangedEventHandler eh = this.PropertyChanged;
            if (eh != null)
            {
                eh(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
