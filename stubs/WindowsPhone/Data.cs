// Stand-in for Silverlight's System.Windows.Data: value converters, and one-way bindings between dependency properties made in code (phone platform stand-in).
namespace System.Windows.Data
{
    using System.Globalization;
    using System.Reflection;

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class Binding
    {
        public Binding(string path)
        {
            this.Path = new PropertyPath(path);
        }

        public PropertyPath Path { get; set; }

        public object Source { get; set; }
    }

    /// <summary>Copies a DependencyObject source's dependency property to the target, now and on each change.</summary>
    public sealed class BindingExpression
    {
        private readonly Binding binding;
        private readonly DependencyObject target;
        private readonly DependencyProperty targetProperty;
        private readonly DependencyObject source;
        private readonly DependencyProperty sourceProperty;

        internal BindingExpression(Binding binding, DependencyObject target, DependencyProperty targetProperty, DependencyObject source, DependencyProperty sourceProperty)
        {
            this.binding = binding;
            this.target = target;
            this.targetProperty = targetProperty;
            this.source = source;
            this.sourceProperty = sourceProperty;
        }

        public void UpdateSource()
        {
            object value = this.target.GetValue(this.targetProperty);
            if (this.sourceProperty != null)
            {
                this.source.SetValue(this.sourceProperty, value);
            }
            else if (this.binding.Source != null && this.binding.Path != null)
            {
                PropertyInfo property = this.binding.Source.GetType().GetProperty(this.binding.Path.Path);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(this.binding.Source, value);
                }
            }
        }

        internal void Attach()
        {
            // Without a source dependency property, the target is left unset and never updated.
            // Silverlight would read the path from a plain object source and follow its
            // INotifyPropertyChanged.
            if (this.sourceProperty == null)
            {
                return;
            }

            this.target.SetValue(this.targetProperty, this.source.GetValue(this.sourceProperty));
            this.source.AddValueListener(this.sourceProperty, value => this.target.SetValue(this.targetProperty, value));
        }
    }
}
