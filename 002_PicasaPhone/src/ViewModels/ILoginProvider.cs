namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Marks the view model that signs the user in.
    /// </summary>
    public interface ILoginProvider
    {
    }
}
