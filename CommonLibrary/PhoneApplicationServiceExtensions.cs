namespace CommonLibrary
{
    using System;
    using System.Windows.Navigation;
    using Microsoft.Phone.Shell;

    /// <summary>
    /// Passes one argument object per type between pages through the application state, and
    /// navigates without failing on a second navigation already under way.
    /// </summary>
    public static class PhoneApplicationServiceExtensions
    {
        public static void SetPageArgument<T>(this PhoneApplicationService service, T argument)
        {
            service.State[typeof(T).FullName] = argument;
        }

        public static T GetPageArgument<T>(this PhoneApplicationService service)
        {
            object argument;
            return service.State.TryGetValue(typeof(T).FullName, out argument) ? (T)argument : default(T);
        }

        public static bool ContainsPageArgument<T>(this PhoneApplicationService service)
        {
            return service.State.ContainsKey(typeof(T).FullName);
        }

        public static T RemovePageArgument<T>(this PhoneApplicationService service)
        {
            T argument = GetPageArgument<T>(service);
            service.State.Remove(typeof(T).FullName);
            return argument;
        }

        public static void SafeNavigate(this NavigationService navigationService, Uri source)
        {
            try
            {
                navigationService.Navigate(source);
            }
            catch (InvalidOperationException)
            {
                // A navigation is already in progress (e.g. a double tap); the first one wins.
            }
        }
    }
}
