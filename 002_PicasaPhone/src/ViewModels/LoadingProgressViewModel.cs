/*
 * Holds a single progress message for a loading view and raises PropertyChanged when it changes.
 */
using System.ComponentModel;
namespace PicasaPhone.ViewModels
{
    public class LoadingProgressViewModel : INotifyPropertyChanged
    {
        private string progressMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The message indicating the process being performed.
        /// </summary>
        public string ProgressMessage
        {
            get
            {
                return progressMessage;
            }

            set
            {
                // Assigning the same text raises no notification.
                if (progressMessage != value)
                {
                    progressMessage = value;
                    OnPropertyChanged("ProgressMessage");
                }
            }
        }

        private void OnPropertyChanged(string property)
        {
            // With no subscribers, the new value is stored and nothing is raised.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
