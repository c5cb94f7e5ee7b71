// Stand-in for Silverlight's VisualStateManager, visual state groups and VisualTreeHelper (phone platform stand-in).
namespace System.Windows
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;

    public class VisualStateManager : DependencyObject
    {
        public static readonly DependencyProperty VisualStateGroupsProperty =
            DependencyProperty.RegisterAttached("VisualStateGroups", typeof(IList), typeof(VisualStateManager), null);

        public static IList GetVisualStateGroups(FrameworkElement obj)
        {
            IList groups = (IList)obj.GetValue(VisualStateGroupsProperty);
            if (groups == null)
            {
                groups = new List<VisualStateGroup>();
                obj.SetValue(VisualStateGroupsProperty, groups);
            }

            return groups;
        }

        /// <summary>Looks for the state in the groups of the control's template root, or of a UserControl's content.</summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            FrameworkElement root = control.TemplateRoot;
            if (root == null)
            {
                IList<UIElement> children = control.VisualChildren;
                root = children.Count > 0 ? children[0] as FrameworkElement : null;
            }

            if (root == null)
            {
                return false;
            }

            foreach (VisualStateGroup group in GetVisualStateGroups(root))
            {
                foreach (VisualState state in group.States)
                {
                    if (state.Name == stateName)
                    {
                        // useTransitions and the group's Transitions are ignored: the old state's
                        // storyboard stops and the new one begins at once, whereas Silverlight
                        // plays a matching VisualTransition first when useTransitions is true.
                        group.GoTo(state);
                        return true;
                    }
                }
            }

            return false;
        }
    }

    [ContentProperty("States")]
    public sealed class VisualStateGroup : DependencyObject
    {
        public VisualStateGroup()
        {
            this.States = new List<VisualState>();
            this.Transitions = new List<VisualTransition>();
        }

        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanging;

        public string Name { get; set; }

        public IList States { get; private set; }

        public IList Transitions { get; private set; }

        public VisualState CurrentState { get; private set; }

        internal void GoTo(VisualState state)
        {
            VisualState old = this.CurrentState;
            if (old == state)
            {
                return;
            }

            this.CurrentStateChanging?.Invoke(this, new VisualStateChangedEventArgs(state));
            if (old != null && old.Storyboard != null)
            {
                old.Storyboard.Stop();
            }

            this.CurrentState = state;
            if (state.Storyboard != null)
            {
                state.Storyboard.Begin();
            }
        }
    }

    [ContentProperty("Storyboard")]
    public sealed class VisualState : DependencyObject
    {
        public string Name { get; set; }

        public Storyboard Storyboard { get; set; }
    }

    [ContentProperty("Storyboard")]
    public class VisualTransition : DependencyObject
    {
        public string From { get; set; }

        public string To { get; set; }

        public Storyboard Storyboard { get; set; }
    }

    public sealed class VisualStateChangedEventArgs : EventArgs
    {
        internal VisualStateChangedEventArgs(VisualState newState)
        {
            this.NewState = newState;
        }

        public VisualState NewState { get; private set; }
    }
}

namespace System.Windows.Media
{
    using System.Collections.Generic;

    /// <summary>Walks the element tree the stand-in keeps: panels, content, borders, template roots, item hosts.</summary>
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            UIElement element = reference as UIElement;
            return element == null ? 0 : element.VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            IList<UIElement> children = ((UIElement)reference).VisualChildren;
            if (childIndex < 0 || childIndex >= children.Count)
            {
                throw new ArgumentOutOfRangeException("childIndex");
            }

            UIElement child = children[childIndex];
            if (child.VisualParent == null)
            {
                child.VisualParent = reference;
            }

            return child;
        }

        public static DependencyObject GetParent(DependencyObject reference)
        {
            UIElement element = reference as UIElement;
            return element == null ? null : element.VisualParent;
        }
    }
}
