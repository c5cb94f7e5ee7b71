/*
 * Picks a list item template: album items get AlbumTemplate, any other MediaBrowserItem gets
 * PhotoTemplate, and objects that are not MediaBrowserItem fall through to the base selector's
 * choice.
 */
using System.Windows;
using System.Windows.Controls;
using CommonLibrary;
using PicasaPhone.ViewModels;

namespace PicasaPhone
{
    public class MediaItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate AlbumTemplate { get; set; }
        public DataTemplate PhotoTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var mediaItem = item as MediaBrowserItem;
            if (mediaItem != null)
            {
                if (mediaItem is MediaBrowserAlbumItem)
                    return AlbumTemplate;
                else
                    return PhotoTemplate;
            }
            return base.SelectTemplate(item, container);
        }
    }
}
