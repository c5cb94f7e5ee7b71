// Stand-in for Silverlight's dependency property system (phone platform stand-in): a value store
// that keeps each property's default and calls its PropertyChangedCallback on change.
namespace System.Windows
{
    using System.Collections.Generic;
    using System.Windows.Threading;

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback) : this(null, propertyChangedCallback) { }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            this.DefaultValue = defaultValue;
            this.PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; private set; }

        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            this.Property = property;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }
    }

    public sealed class DependencyProperty
    {
        public static readonly object UnsetValue = new object();

        private static readonly Dictionary<Type, Dictionary<string, DependencyProperty>> registered =
            new Dictionary<Type, Dictionary<string, DependencyProperty>>();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata, bool attached)
        {
            this.Name = name;
            this.PropertyType = propertyType;
            this.OwnerType = ownerType;
            this.Metadata = metadata ?? new PropertyMetadata(null);
            this.IsAttached = attached;
        }

        public string Name { get; private set; }

        public Type PropertyType { get; private set; }

        public Type OwnerType { get; private set; }

        public bool IsAttached { get; private set; }

        internal PropertyMetadata Metadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return Add(new DependencyProperty(name, propertyType, ownerType, typeMetadata, false));
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Add(new DependencyProperty(name, propertyType, ownerType, defaultMetadata, true));
        }

        /// <summary>Finds a property registered under this name by the type or one of its bases.</summary>
        internal static DependencyProperty Find(Type type, string name)
        {
            lock (registered)
            {
                for (Type t = type; t != null; t = t.BaseType)
                {
                    Dictionary<string, DependencyProperty> byName;
                    DependencyProperty dp;
                    if (registered.TryGetValue(t, out byName) && byName.TryGetValue(name, out dp))
                    {
                        return dp;
                    }
                }
            }

            return null;
        }

        internal object GetDefaultValue()
        {
            object value = this.Metadata.DefaultValue;
            if (value == null && this.PropertyType.IsValueType)
            {
                value = Activator.CreateInstance(this.PropertyType);
            }

            return value;
        }

        private static DependencyProperty Add(DependencyProperty dp)
        {
            lock (registered)
            {
                Dictionary<string, DependencyProperty> byName;
                if (!registered.TryGetValue(dp.OwnerType, out byName))
                {
                    byName = new Dictionary<string, DependencyProperty>();
                    registered[dp.OwnerType] = byName;
                }

                byName[dp.Name] = dp;
            }

            return dp;
        }
    }

    public partial class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        private List<KeyValuePair<DependencyProperty, Action<object>>> listeners;

        /// <summary>Every element shares the one UI dispatcher.</summary>
        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return this.values.TryGetValue(dp, out value) ? value : dp.GetDefaultValue();
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object value;
            return this.values.TryGetValue(dp, out value) ? value : DependencyProperty.UnsetValue;
        }

        /// <summary>
        /// There is no thread check here, so any thread may read and write. Silverlight throws
        /// UnauthorizedAccessException when a DependencyObject is used off the UI thread.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object oldValue = this.GetValue(dp);
            this.values[dp] = value;
            this.OnValueChanged(dp, oldValue, value);
        }

        /// <summary>Calls <paramref name="changed"/> with the new value each time the property changes (bindings).</summary>
        internal void AddValueListener(DependencyProperty dp, Action<object> changed)
        {
            if (this.listeners == null)
            {
                this.listeners = new List<KeyValuePair<DependencyProperty, Action<object>>>();
            }

            this.listeners.Add(new KeyValuePair<DependencyProperty, Action<object>>(dp, changed));
        }

        private void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            if (object.Equals(oldValue, newValue))
            {
                return;
            }

            if (dp.Metadata.PropertyChangedCallback != null)
            {
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, oldValue, newValue));
            }

            if (this.listeners != null)
            {
                foreach (KeyValuePair<DependencyProperty, Action<object>> listener in this.listeners.ToArray())
                {
                    if (listener.Key == dp)
                    {
                        listener.Value(newValue);
                    }
                }
            }
        }
    }

    /// <summary>The application's deployment: holds the one UI dispatcher.</summary>
    public partial class Deployment : DependencyObject
    {
        private static readonly Deployment current = new Deployment();
        private readonly Dispatcher dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return current; }
        }

        public new Dispatcher Dispatcher
        {
            get { return this.dispatcher; }
        }
    }
}
