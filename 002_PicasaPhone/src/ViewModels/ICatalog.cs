using System.Collections.ObjectModel;
using Google.DataAPI;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// The signed-in user's session and own albums, shared by the view models that call the service.
    /// </summary>
    public interface ICatalog
    {
        LoginSession LoginSession { get; }

        ObservableCollection<AlbumViewModel> Albums { get; }

        void ForceResync();
    }
}
