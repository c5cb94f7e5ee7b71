// Stand-in for Silverlight's runtime XAML loader (Application.LoadComponent, templates, default styles).
namespace System.Windows
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Xml.Linq;
    using XamlBuild;

    internal static class XamlLoader
    {
        private const string XamlNs = XamlNames.XamlNs;
        private const BindingFlags Instance = BindingFlags.Public | BindingFlags.Instance;

        private static readonly object Unset = new object();
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        private static readonly Dictionary<Assembly, ResourceDictionary> themes = new Dictionary<Assembly, ResourceDictionary>();

        internal static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString.TrimStart('/');
            Assembly assembly = component.GetType().Assembly;
            int marker = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                string name = path.Substring(0, marker);
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name);
                path = path.Substring(marker + ";component/".Length);
            }

            XElement root = Read(assembly, path);
            if (root == null)
            {
                throw new IOException("XAML resource not found: " + resourceLocator.OriginalString);
            }

            var context = new Context(component, assembly);
            Scope(component, context.Names);
            Apply(context, component, root);
        }

        internal static DependencyObject LoadTemplate(FrameworkTemplate template)
        {
            var context = new Context(template.Component, template.Assembly);
            object root = Create(context, template.Content);
            Scope(root, context.Names);
            return root as DependencyObject;
        }

        internal static Style FindDefaultStyle(object key)
        {
            Type type = key as Type;
            if (type == null)
            {
                return null;
            }

            ResourceDictionary theme;
            lock (themes)
            {
                if (!themes.TryGetValue(type.Assembly, out theme))
                {
                    XElement root = Read(type.Assembly, "Themes/Generic.xaml");
                    if (root != null)
                    {
                        theme = new ResourceDictionary();
                        Apply(new Context(null, type.Assembly), theme, root);
                    }

                    themes[type.Assembly] = theme;
                }
            }

            return theme == null ? null : theme[type] as Style;
        }

        private static void Scope(object root, Dictionary<string, object> names)
        {
            var element = root as FrameworkElement;
            if (element != null)
            {
                element.OwnNameScope = names;
            }
        }

        private static XElement Read(Assembly assembly, string path)
        {
            string wanted = path.Replace('\\', '/');
            string name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => string.Equals(n.Replace('\\', '/'), wanted, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                return XDocument.Load(stream).Root;
            }
        }

        /// <summary>Creates the object an element declares, or null when its type is not known or cannot be made.</summary>
        private static object Create(Context context, XElement element)
        {
            // A tag whose type cannot be resolved is dropped here together with everything nested
            // in it, whereas Silverlight rejects an unknown element with a XamlParseException.
            Type type = ResolveType(element.Name, context.Assembly);
            if (type == null)
            {
                return null;
            }

            if (typeof(FrameworkTemplate).IsAssignableFrom(type))
            {
                var template = (FrameworkTemplate)Activator.CreateInstance(type);
                template.Content = element.Elements().FirstOrDefault(e => e.Name.LocalName.IndexOf('.') < 0);
                template.Component = context.Component;
                template.Assembly = context.Assembly;
                ApplyAttributes(context, template, element);
                return template;
            }

            if (type.GetConstructor(Type.EmptyTypes) == null || type == typeof(string))
            {
                object value = Convert(element.Value.Trim(), type, element);
                return value == Unset ? null : value;
            }

            object instance = Activator.CreateInstance(type);
            var named = instance as FrameworkElement;
            if (named != null)
            {
                named.XamlNameScope = context.Names;
            }

            Apply(context, instance, element);
            return instance;
        }

        private static void Apply(Context context, object target, XElement element)
        {
            ApplyAttributes(context, target, element);
            foreach (XElement child in element.Elements())
            {
                if (XamlNames.ClrNamespaces(child.Name.NamespaceName).Length == 0)
                {
                    continue;
                }

                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    object value = Create(context, child);
                    if (value != null)
                    {
                        AddContent(target, new[] { value }, new[] { child });
                    }

                    continue;
                }

                var values = new List<object>();
                var elements = new List<XElement>();
                foreach (XElement item in child.Elements())
                {
                    object value = Create(context, item);
                    if (value != null)
                    {
                        values.Add(value);
                        elements.Add(item);
                    }
                }

                string propertyName = child.Name.LocalName.Substring(dot + 1);
                Type owner = ResolveType(child.Name.Namespace + child.Name.LocalName.Substring(0, dot), context.Assembly);
                PropertyInfo property = Property(target.GetType(), propertyName);
                if (property != null && (owner == null || owner.IsInstanceOfType(target)))
                {
                    Assign(target, property, values, elements);
                }
                else if (owner != null)
                {
                    MethodInfo getter = owner.GetMethod("Get" + propertyName, BindingFlags.Public | BindingFlags.Static);
                    var list = getter == null ? null : getter.Invoke(null, new[] { target }) as IList;
                    if (list != null)
                    {
                        values.ForEach(v => list.Add(v));
                    }
                    else if (values.Count == 1 && AttachedSetter(owner, propertyName, target) != null)
                    {
                        AttachedSetter(owner, propertyName, target).Invoke(null, new[] { target, values[0] });
                    }
                }
            }
        }

        private static void ApplyAttributes(Context context, object target, XElement element)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                string ns = attribute.Name.NamespaceName;
                string name = attribute.Name.LocalName;
                if (attribute.IsNamespaceDeclaration)
                {
                    continue;
                }

                if (ns == XamlNs || (ns.Length == 0 && name == "Name"))
                {
                    if (name == "Name")
                    {
                        context.Names[attribute.Value] = target;
                        PropertyInfo nameProperty = Property(target.GetType(), "Name");
                        if (nameProperty != null && nameProperty.CanWrite && nameProperty.PropertyType == typeof(string))
                        {
                            nameProperty.SetValue(target, attribute.Value);
                        }
                    }

                    continue;
                }

                if (ns.Length != 0 && XamlNames.ClrNamespaces(ns).Length == 0)
                {
                    continue;
                }

                int dot = name.IndexOf('.');
                if (dot >= 0)
                {
                    XNamespace ownerNs = ns.Length == 0 ? element.GetDefaultNamespace() : attribute.Name.Namespace;
                    Type owner = ResolveType(ownerNs + name.Substring(0, dot), context.Assembly);
                    if (owner != null)
                    {
                        MethodInfo setter = AttachedSetter(owner, name.Substring(dot + 1), target);
                        object value = setter == null ? Unset : Value(attribute.Value, setter.GetParameters()[1].ParameterType, element);
                        if (value != Unset)
                        {
                            setter.Invoke(null, new[] { target, value });
                        }
                    }

                    continue;
                }

                EventInfo e = target.GetType().GetEvent(name, Instance);
                if (e != null)
                {
                    Wire(context.Component, target, e, attribute.Value);
                    continue;
                }

                // An attribute that names no writable property is skipped silently in this stub,
                // whereas Silverlight rejects an unknown attribute with a XamlParseException.
                PropertyInfo property = Property(target.GetType(), name);
                if (property != null && property.CanWrite)
                {
                    SetProperty(target, property, attribute.Value, element);
                }
            }
        }

        private static void SetProperty(object target, PropertyInfo property, string text, XElement element)
        {
            object value = Value(text, property.PropertyType, element);
            if (value != Unset)
            {
                property.SetValue(target, value);
            }
        }

        private static MethodInfo AttachedSetter(Type owner, string name, object target)
        {
            return owner.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
                m.Name == "Set" + name && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(target));
        }

        /// <summary>Converts an attribute's text; markup extensions ({Binding}, {StaticResource}...) are not evaluated.</summary>
        private static object Value(string text, Type type, XElement element)
        {
            return text.StartsWith("{", StringComparison.Ordinal) ? Unset : Convert(text, type, element);
        }

        /// <summary>Converts text to one of the types the views set from text, or answers Unset when it cannot.</summary>
        private static object Convert(string text, Type type, XElement element)
        {
            try
            {
                type = Nullable.GetUnderlyingType(type) ?? type;
                if (type == typeof(string) || type == typeof(object))
                {
                    return text;
                }

                if (type.IsEnum)
                {
                    return Enum.Parse(type, text, true);
                }

                if (type == typeof(double) && text == "Auto")
                {
                    return double.NaN;
                }

                if (type.IsPrimitive)
                {
                    return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }

                if (type == typeof(Uri))
                {
                    return new Uri(text, UriKind.RelativeOrAbsolute);
                }

                if (type == typeof(TimeSpan))
                {
                    return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
                }

                if (type == typeof(KeyTime))
                {
                    return KeyTime.FromTimeSpan(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
                }

                if (type == typeof(PropertyPath))
                {
                    return new PropertyPath(text);
                }

                if (type == typeof(Type))
                {
                    int colon = text.IndexOf(':');
                    XNamespace ns = colon < 0 ? element.GetDefaultNamespace() : element.GetNamespaceOfPrefix(text.Substring(0, colon));
                    return ns == null ? Unset : (object)ResolveType(ns + text.Substring(colon + 1), null) ?? Unset;
                }

                if (type == typeof(Thickness))
                {
                    double[] n = Numbers(text);
                    return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
                }

                if (type == typeof(Point))
                {
                    double[] n = Numbers(text);
                    return new Point(n[0], n[1]);
                }

                if (type == typeof(GridLength))
                {
                    return text == "Auto" ? GridLength.Auto :
                        text.EndsWith("*", StringComparison.Ordinal) ? new GridLength(text.Length == 1 ? 1 : Numbers(text.TrimEnd('*'))[0], GridUnitType.Star) :
                        new GridLength(Numbers(text)[0]);
                }

                if (type == typeof(Brush) && text == "Transparent")
                {
                    return new SolidColorBrush(Color.FromArgb(0, 255, 255, 255));
                }

                if (type == typeof(Brush) && text == "Black")
                {
                    return new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
                }

                // Any other target type answers Unset, so the attribute is left unset. Brushes
                // fall here for every color except Transparent and Black, while Silverlight's
                // parser accepts every named color and the #hex forms.
                return Unset;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException || e is IndexOutOfRangeException)
            {
                // A value that fails to parse is skipped rather than reported, unlike Silverlight,
                // which stops the load with a parse error.
                return Unset;
            }
        }

        private static double[] Numbers(string text)
        {
            return text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }

        private static void Wire(object component, object target, EventInfo e, string handler)
        {
            for (Type type = component == null ? null : component.GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    Delegate d = method.Name == handler ? Delegate.CreateDelegate(e.EventHandlerType, component, method, false) : null;
                    if (d != null)
                    {
                        e.AddEventHandler(target, d);
                        return;
                    }
                }
            }

            if (component != null)
            {
                throw new InvalidOperationException("XAML: no method " + handler + " on " + component.GetType() + " fits the event " + e.Name);
            }
        }

        /// <summary>Adds children to the [ContentProperty] of the type, or to the object itself when it is a dictionary or list.</summary>
        private static void AddContent(object target, IList<object> values, IList<XElement> elements)
        {
            PropertyInfo content = ContentProperty(target.GetType());
            if (content != null)
            {
                Assign(target, content, values, elements);
            }
            else
            {
                Add(target, values, elements);
            }
        }

        private static void Assign(object target, PropertyInfo property, IList<object> values, IList<XElement> elements)
        {
            object current = property.CanRead ? property.GetValue(target) : null;
            if (values.Count == 1 && property.CanWrite && property.PropertyType.IsInstanceOfType(values[0]) &&
                !(current is ResourceDictionary && !(values[0] is ResourceDictionary)))
            {
                property.SetValue(target, values[0]);
            }
            else if (current != null)
            {
                Add(current, values, elements);
            }
        }

        private static void Add(object collection, IList<object> values, IList<XElement> elements)
        {
            var dictionary = collection as ResourceDictionary;
            var list = collection as IList;
            for (int i = 0; i < values.Count; i++)
            {
                if (dictionary != null)
                {
                    XAttribute key = elements[i].Attribute(XName.Get("Key", XamlNs)) ?? elements[i].Attribute(XName.Get("Name", XamlNs));
                    object implicitKey = values[i] is Style ? ((Style)values[i]).TargetType : null;
                    if (key != null || implicitKey != null)
                    {
                        dictionary[key != null ? key.Value : implicitKey] = values[i];
                    }
                }
                else if (list != null)
                {
                    list.Add(values[i]);
                }
            }
        }

        private static PropertyInfo ContentProperty(Type type)
        {
            var attribute = type.GetCustomAttribute<ContentPropertyAttribute>(true);
            return attribute == null ? null : Property(type, attribute.Name);
        }

        /// <summary>The most derived public instance property of that name (a base's hidden one is passed over).</summary>
        private static PropertyInfo Property(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }

            return null;
        }

        /// <summary>Finds the CLR type of a XAML name in the stand-in, the component's assembly and its references, then anywhere loaded.</summary>
        private static Type ResolveType(XName name, Assembly home)
        {
            string[] namespaces = XamlNames.ClrNamespaces(name.NamespaceName);
            lock (types)
            {
                Type type;
                if (!types.TryGetValue(name.ToString(), out type))
                {
                    IEnumerable<Assembly> assemblies = new[] { typeof(XamlLoader).Assembly, home }.Where(a => a != null)
                        .Concat(home == null ? new Assembly[0] : home.GetReferencedAssemblies().Select(Assembly.Load))
                        .Concat(AppDomain.CurrentDomain.GetAssemblies());
                    type = namespaces.SelectMany(n => assemblies.Select(a => a.GetType(n + "." + name.LocalName))).FirstOrDefault(t => t != null);
                    if (type != null)
                    {
                        types[name.ToString()] = type;
                    }
                }

                return type;
            }
        }

        private sealed class Context
        {
            public Context(object component, Assembly assembly)
            {
                this.Component = component;
                this.Assembly = assembly;
                this.Names = new Dictionary<string, object>();
            }

            public object Component { get; private set; }

            public Assembly Assembly { get; private set; }

            public Dictionary<string, object> Names { get; private set; }
        }
    }
}
