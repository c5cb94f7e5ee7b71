using System.ComponentModel;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// The PageViewModel acts as an MVVM-style view model for use with the different "pages" in the application. It has a several
    /// common pieces of functionality, including:
    /// 
    ///   * Holds a common ErrorMessage property that can be used on each page to display an error
    ///   * Holds a common IsProgressActive property that can be used to display progress on each page
    ///   * Provides some common methods for hooking up/unhooking IProgressProvider instances
    /// 
    /// </summary>
    public abstract class PageViewModel : IProgressProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// Count of registered providers currently reporting progress; each provider raising true
        /// adds one and each raising false subtracts one.
        /// </summary>
        private int progressActiveCount;
        private bool isProgressActive;

        private string errorMessage;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Indicates whether a long-running operation is in progress
        /// </summary>
        public bool IsProgressActive
        {
            get
            {
                return isProgressActive;
            }

            set
            {
                // Raising the event only on a real change keeps bindings from refreshing when the
                // value is set to what it already holds.
                if (isProgressActive != value)
                {
                    isProgressActive = value;
                    OnPropertyChanged("IsProgressActive");
                }
            }
        }

        /// <summary>
        /// Holds the current error message, or null if there is no current error message.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            set
            {
                // A null value means no error is shown; setting null clears the message on the
                // page.
                if (errorMessage != value)
                {
                    errorMessage = value;
                    OnPropertyChanged("ErrorMessage");
                }
            }
        }


        /// <summary>
        /// Simple helper method that increments and decrements a counter indicating whether any progress providers
        /// are currently active before updating the IsProgressActive property as needed.
        /// </summary>
        /// <param name="progressActive"></param>
        private void ModifyProgressActive(bool progressActive)
        {
            // The count is not clamped, so a provider that reports false without a matching true
            // pushes it below zero and hides progress for the next provider that starts.
            if (progressActive)
            {
                this.progressActiveCount++;
            }
            else
            {
                this.progressActiveCount--;
            }

            // Progress shows while at least one provider is active, e.g. two providers true then
            // one false leaves count 1 and progress on.
            this.IsProgressActive = (this.progressActiveCount > 0);
        }

        /// <summary>
        /// Registers a given IProgressProvider and updates the IsProgressActive property as needed
        /// when the progress provider indicates a change in progress
        /// </summary>
        /// <param name="progressProvider"></param>
        protected void RegisterProgressProvider(IProgressProvider progressProvider)
        {
            // Registering the same provider twice subscribes the handler twice, so each change
            // would be counted twice.
            progressProvider.PropertyChanged += new PropertyChangedEventHandler(OnProgressProviderPropertyChanged);
        }

        /// <summary>
        /// Unregisters a given IProgressProvider
        /// </summary>
        /// <param name="progressProvider"></param>
        protected void UnregisterProgressProvider(IProgressProvider progressProvider)
        {
            progressProvider.PropertyChanged -= OnProgressProviderPropertyChanged;
        }

        /// <summary>
        /// Synchronizes the IsProgressActive property for this instance whenever the underlying
        /// IProgressProvider indicates progress changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnProgressProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the IsProgressActive change matters; other property notifications from the
            // provider are ignored.
            if (e.PropertyName == "IsProgressActive")
            {
                IProgressProvider progressProvider = (IProgressProvider)sender;

                this.ModifyProgressActive(progressProvider.IsProgressActive);
            }
        }

        /// <summary>
        /// Raised on the thread that sets the property, so setters used by bindings are expected to
        /// run on the UI thread.
        /// </summary>
        protected void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
