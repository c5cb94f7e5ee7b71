// Stand-in for Silverlight's XAML-side types and members (resources, styles, templates, name scopes, LoadComponent).
namespace System.Windows
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Xml.Linq;

    public partial class FrameworkElement
    {
        private ResourceDictionary resources;

        /// <summary>The name scope this element roots (a loaded component, a template's content), if any.</summary>
        internal Dictionary<string, object> OwnNameScope { get; set; }

        /// <summary>The name scope the element was registered in when XAML created it.</summary>
        internal Dictionary<string, object> XamlNameScope { get; set; }

        public ResourceDictionary Resources
        {
            get { return this.resources ?? (this.resources = new ResourceDictionary()); }
            set { this.resources = value; }
        }

        /// <summary>
        /// Setting Style applies none of its setters in this stub, unlike Silverlight. Only a
        /// Template setter is ever read, and only by Control.ApplyTemplate.
        /// </summary>
        public Style Style { get; set; }

        public object FindName(string name)
        {
            object found;
            Dictionary<string, object> scope = this.OwnNameScope ?? this.XamlNameScope;
            return scope != null && scope.TryGetValue(name, out found) ? found : null;
        }
    }

    public partial class Application
    {
        private ResourceDictionary resources;
        private IList applicationLifetimeObjects;

        public ResourceDictionary Resources
        {
            get { return this.resources ?? (this.resources = new ResourceDictionary()); }
            set { this.resources = value; }
        }

        public IList ApplicationLifetimeObjects
        {
            get { return this.applicationLifetimeObjects ?? (this.applicationLifetimeObjects = new List<object>()); }
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }
    }

    /// <summary>
    /// Only an indexer is kept here. Silverlight's ResourceDictionary also has Add, Contains,
    /// Remove, Count and MergedDictionaries.
    /// </summary>
    public class ResourceDictionary : DependencyObject
    {
        private readonly Dictionary<object, object> items = new Dictionary<object, object>();

        public object this[object key]
        {
            get
            {
                object value;
                return this.items.TryGetValue(key, out value) ? value : null;
            }

            set
            {
                this.items[key] = value;
            }
        }


    }

    public abstract class SetterBase : DependencyObject
    {
    }

    public sealed class Setter : SetterBase
    {
        /// <summary>The name of the property the setter sets (the stand-in keeps no property objects for styles).</summary>
        public string Property { get; set; }

        public object Value { get; set; }
    }

    [ContentProperty("Setters")]
    public sealed class Style : DependencyObject
    {
        public Style()
        {
            this.Setters = new List<SetterBase>();
        }

        public Type TargetType { get; set; }

        public IList<SetterBase> Setters { get; private set; }
    }

    /// <summary>Keeps the template's XAML and instantiates it on demand.</summary>
    public abstract class FrameworkTemplate : DependencyObject
    {
        internal XElement Content { get; set; }

        /// <summary>The object whose XAML declared the template: handlers named in it are that object's methods.</summary>
        internal object Component { get; set; }

        internal Assembly Assembly { get; set; }

        internal DependencyObject Instantiate()
        {
            return this.Content == null ? null : XamlLoader.LoadTemplate(this);
        }
    }

    public sealed class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent()
        {
            return this.Instantiate();
        }
    }

    public sealed class ItemsPanelTemplate : FrameworkTemplate
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }

        public Type Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplateVisualStateAttribute : Attribute
    {
        public string Name { get; set; }

        public string GroupName { get; set; }
    }
}

namespace System.Windows.Controls
{
    using System.Linq;

    public partial class Control
    {
        private ControlTemplate appliedTemplate;

        public ControlTemplate Template { get; set; }

        public object DefaultStyleKey { get; set; }

        internal FrameworkElement TemplateRoot { get; private set; }

        /// <summary>Instantiates the template (own, else the style's, else the default style's) once, then calls OnApplyTemplate.</summary>
        public bool ApplyTemplate()
        {
            ControlTemplate template = this.Template ?? TemplateOf(this.Style) ?? TemplateOf(XamlLoader.FindDefaultStyle(this.DefaultStyleKey));
            if (template == null || template == this.appliedTemplate)
            {
                return false;
            }

            this.appliedTemplate = template;
            this.TemplateRoot = template.Instantiate() as FrameworkElement;
            if (this.TemplateRoot != null)
            {
                this.TemplateRoot.VisualParent = this;
            }

            this.OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate()
        {
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            return this.TemplateRoot == null ? null : this.TemplateRoot.FindName(childName) as DependencyObject;
        }

        /// <summary>A style's Template setter: the one setter applied here (no other property is styled).</summary>
        private static ControlTemplate TemplateOf(Style style)
        {
            Setter setter = style == null ? null : style.Setters.OfType<Setter>().FirstOrDefault(s => s.Property == "Template");
            return setter == null ? null : setter.Value as ControlTemplate;
        }
    }
}

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }
}
