namespace CommonLibrary.ApplicationBar
{
    using Microsoft.Phone.Shell;

    /// <summary>
    /// Finds an application bar menu item by the x:Name it carries in XAML; its Text may change
    /// while the page runs.
    /// </summary>
    public static class ApplicationBarExtensions
    {
        public static ApplicationBarMenuItem FindMenuItem(this IApplicationBar applicationBar, string name)
        {
            foreach (object item in applicationBar.MenuItems)
            {
                ApplicationBarMenuItem menuItem = item as ApplicationBarMenuItem;
                if (menuItem != null && menuItem.Name == name)
                {
                    return menuItem;
                }
            }

            return null;
        }
    }
}
