namespace CommonLibrary
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Shows its content with the template SelectTemplate picks for it.
    /// </summary>
    public class DataTemplateSelector : ContentControl
    {
        public virtual DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            return null;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            this.ContentTemplate = this.SelectTemplate(newContent, this);
        }
    }
}
