namespace CommonLibrary
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    /// <summary>
    /// Walks the visual tree and finds visual state groups; callers use these as static calls or
    /// extensions.
    /// </summary>
    public static class WpfHelpers
    {
        private static int notificationCount;

        public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            return FindVisualChild<T>(parent, null);
        }

        /// <summary>
        /// The first descendant of type T (with the given name, if one is given), depth first.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject parent, string name) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T;
                if (found != null && (name == null || (child is FrameworkElement && ((FrameworkElement)child).Name == name)))
                {
                    return found;
                }

                found = FindVisualChild<T>(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The nearest ancestor of type T, not counting the element itself.
        /// </summary>
        public static T FindVisualParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            return (T)parent;
        }

        public static DependencyObject GetVisualChild(this DependencyObject parent, int index)
        {
            return VisualTreeHelper.GetChild(parent, index);
        }

        /// <summary>
        /// The descendants of type T in depth-first order: all of them when deep, else only the
        /// direct children.
        /// </summary>
        public static IEnumerable<T> GetVisualDescendents<T>(this DependencyObject parent, bool deep) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                {
                    yield return (T)child;
                }

                if (deep)
                {
                    foreach (T descendent in GetVisualDescendents<T>(child, true))
                    {
                        yield return descendent;
                    }
                }
            }
        }

        public static VisualStateGroup GetVisualStateGroup(this FrameworkElement element, string groupName)
        {
            foreach (VisualStateGroup group in VisualStateManager.GetVisualStateGroups(element))
            {
                if (group.Name == groupName)
                {
                    return group;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls back when the element's named property changes: an attached property with that
        /// callback is bound to it.
        /// </summary>
        public static void RegisterForNotification(string propertyName, FrameworkElement element, PropertyChangedCallback callback)
        {
            notificationCount++;
            DependencyProperty property = DependencyProperty.RegisterAttached(
                "Notification" + notificationCount + propertyName,
                typeof(object),
                typeof(WpfHelpers),
                new PropertyMetadata(callback));
            element.SetBinding(property, new Binding(propertyName) { Source = element });
        }
    }
}
