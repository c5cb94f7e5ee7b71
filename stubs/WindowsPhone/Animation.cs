// Stand-in for Silverlight's System.Windows.Media.Animation: storyboards and animations that hold their values; nothing is animated (phone platform stand-in).
namespace System.Windows.Media.Animation
{
    using System.Windows.Markup;

    public enum EasingMode
    {
        EaseOut,
        EaseIn,
        EaseInOut,
    }

    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; private set; }

        public static KeyTime FromTimeSpan(TimeSpan timeSpan)
        {
            return new KeyTime { TimeSpan = timeSpan };
        }

        public static implicit operator KeyTime(TimeSpan timeSpan)
        {
            return FromTimeSpan(timeSpan);
        }
    }

    public struct RepeatBehavior
    {
        public RepeatBehavior(double count) : this()
        {
            this.Count = count;
        }

        public double Count { get; private set; }

        public bool IsForever { get; private set; }

        public static RepeatBehavior Forever
        {
            get { return new RepeatBehavior { IsForever = true }; }
        }
    }

    public interface IEasingFunction
    {
    }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }
    }

    public sealed class ExponentialEase : EasingFunctionBase
    {
    }

    public abstract class Timeline : DependencyObject
    {
        public event EventHandler Completed;

        public RepeatBehavior RepeatBehavior { get; set; } = new RepeatBehavior(1);

        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;

        internal void RaiseCompleted()
        {
            this.Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class TimelineCollection : PresentationFrameworkCollection<Timeline>
    {
    }

    /// <summary>Begin completes at once: Completed is raised through the dispatcher unless the storyboard repeats forever.</summary>
    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty =
            DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);

        public static readonly DependencyProperty TargetPropertyProperty =
            DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);

        private static readonly DependencyProperty TargetProperty =
            DependencyProperty.RegisterAttached("Target", typeof(DependencyObject), typeof(Storyboard), null);

        private int run;
        private bool running;

        public Storyboard()
        {
            this.Children = new TimelineCollection();
        }

        public TimelineCollection Children { get; private set; }

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.SetValue(TargetProperty, target);
        }

        public static void SetTargetName(Timeline element, string name)
        {
            element.SetValue(TargetNameProperty, name);
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element.SetValue(TargetPropertyProperty, path);
        }

        /// <summary>
        /// Unlike Silverlight, where Begin changes the targeted properties over the animation's
        /// duration, nothing here touches a target. Completed is queued on the dispatcher and
        /// raised on its next turn. Since run counts the calls, only the latest Begin raises it.
        /// </summary>
        public void Begin()
        {
            int thisRun = ++this.run;
            this.running = true;
            if (!this.RepeatBehavior.IsForever)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (this.run == thisRun && this.running)
                    {
                        this.running = false;
                        this.RaiseCompleted();
                    }
                });
            }
        }

        /// <summary>
        /// Silverlight's Stop also removes the values the animation applied. None are applied here,
        /// so Stop only keeps a pending Completed from being raised.
        /// </summary>
        public void Stop()
        {
            this.running = false;
        }

        /// <summary>
        /// In Silverlight, SkipToFill moves the targets to their end values. Here, like Stop, it
        /// only cancels a pending Completed.
        /// </summary>
        public void SkipToFill()
        {
            this.running = false;
        }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }

        public double? To { get; set; }
    }

    public abstract class DoubleKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }

        public double Value { get; set; }
    }

    public sealed class EasingDoubleKeyFrame : DoubleKeyFrame
    {
        public IEasingFunction EasingFunction { get; set; }
    }

    public sealed class DoubleKeyFrameCollection : PresentationFrameworkCollection<DoubleKeyFrame>
    {
    }

    [ContentProperty("KeyFrames")]
    public sealed class DoubleAnimationUsingKeyFrames : Timeline
    {
        public DoubleAnimationUsingKeyFrames()
        {
            this.KeyFrames = new DoubleKeyFrameCollection();
        }

        public DoubleKeyFrameCollection KeyFrames { get; private set; }
    }

    public abstract class ObjectKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }

        public object Value { get; set; }
    }

    public sealed class DiscreteObjectKeyFrame : ObjectKeyFrame
    {
    }

    public sealed class ObjectKeyFrameCollection : PresentationFrameworkCollection<ObjectKeyFrame>
    {
    }

    [ContentProperty("KeyFrames")]
    public sealed class ObjectAnimationUsingKeyFrames : Timeline
    {
        public ObjectAnimationUsingKeyFrames()
        {
            this.KeyFrames = new ObjectKeyFrameCollection();
        }

        public ObjectKeyFrameCollection KeyFrames { get; private set; }
    }
}
