using System.ComponentModel;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for "IsProgressActive" when a long-running operation starts or ends.
    /// </summary>
    public interface IProgressProvider : INotifyPropertyChanged
    {
        bool IsProgressActive { get; }
    }
}
