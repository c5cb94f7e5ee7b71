using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using CommonLibrary;

namespace PicasaPhone
{
    /// <summary>
    /// Encapsulates a modal dialog box
    /// </summary>
    public class DialogControl : ContentControl
    {
        /// <summary>
        /// Occurs when the control has been opened.
        /// </summary>
        public event EventHandler Opened;

        /// <summary>
        /// Occurs when the control has been closed.
        /// </summary>
        public event EventHandler Closed;

        private bool closing;
        private Storyboard openStoryboard;
        private Storyboard closeStoryboard;
    
        public DialogControl()
        {
            // Resolves the style at construction, so the application resources must already hold
            // "DialogControlStyle"; without it the control has no template and OnApplyTemplate
            // finds no visuals.
            Style = Application.Current.Resources["DialogControlStyle"] as Style;

            // Control is initially invisible, but we don't
            // want to rely on this being set from XAML because
            // otherwise the animation sequence does not properly start
            Opacity = 0;
        }

        /// <summary>
        /// Builds up the visuals now the control has been initialized.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Both lookups rely on the template naming these parts; the storyboards below target
            // them directly.
            Border dialogBorder = WpfHelpers.FindVisualChild<Border>(this, "_dialogBorder");
            Grid dialogBackground = WpfHelpers.FindVisualChild<Grid>(this, "_dialogRootGrid");

            // Create an animation that rotates the border from horizontal edge-on to
            // fully face-on.
            DoubleAnimationUsingKeyFrames rotationAnimation = new DoubleAnimationUsingKeyFrames();
            rotationAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0), Value = 90 });
            // Ease-in keeps the flip slow at first and snaps face-on at 0.4 s, after the
            // background fade has ended at 0.15 s.
            rotationAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0.4), Value = 0, EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseIn } });
            Storyboard.SetTarget(rotationAnimation, dialogBorder);
            // The border needs a PlaneProjection set as its Projection, otherwise this property
            // path cannot resolve when the storyboard begins.
            Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath("(UIElement.Projection).(PlaneProjection.RotationX)"));

            // Create an animation that fades the background in.
            DoubleAnimationUsingKeyFrames opacityAnimation = new DoubleAnimationUsingKeyFrames();
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0), Value = 0 });
            opacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0.15), Value = 1 });
            Storyboard.SetTarget(opacityAnimation, dialogBackground);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("(UIElement.Opacity)"));

            // Store the opening animation sequence away to run later
            openStoryboard = new Storyboard();
            // Opened is raised only from this handler, so it fires after the flip finishes rather
            // than when the template is applied.
            openStoryboard.Completed += new EventHandler(OpenStateStoryboard_Completed);
            openStoryboard.Children.Add(rotationAnimation);
            openStoryboard.Children.Add(opacityAnimation);

            // Create an animation that rotates the border from fully face-on to
            // horizontal edge-on.
            DoubleAnimationUsingKeyFrames closeRotationAnimation = new DoubleAnimationUsingKeyFrames();
            closeRotationAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0), Value = 0 });
            closeRotationAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0.25), Value = 90, EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseOut } });
            Storyboard.SetTarget(closeRotationAnimation, dialogBorder);
            Storyboard.SetTargetProperty(closeRotationAnimation, new PropertyPath("(UIElement.Projection).(PlaneProjection.RotationX)"));

            // Create an animation that fades the dialog out.
            DoubleAnimationUsingKeyFrames closeOpacityAnimation = new DoubleAnimationUsingKeyFrames();
            // Holding opacity at 1 until 0.1 s keeps the background visible while the border
            // starts folding away; both close animations end at 0.25 s.
            closeOpacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0.1), Value = 1 });
            closeOpacityAnimation.KeyFrames.Add(new EasingDoubleKeyFrame() { KeyTime = TimeSpan.FromSeconds(0.25), Value = 0, EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseOut } });
            Storyboard.SetTarget(closeOpacityAnimation, dialogBackground);
            Storyboard.SetTargetProperty(closeOpacityAnimation, new PropertyPath("(UIElement.Opacity)"));

            // Store the closing animation sequence away to run later
            closeStoryboard = new Storyboard();
            closeStoryboard.Completed += new EventHandler(CloseStateStoryboard_Completed);
            closeStoryboard.Children.Add(closeRotationAnimation);
            closeStoryboard.Children.Add(closeOpacityAnimation);

            // Make the control visible and start the animation
            Opacity = 1;
            openStoryboard.Begin();

            base.OnApplyTemplate();
        }

        /// <summary>
        /// Update function that is called when the device orientation changes.
        /// </summary>
        /// <param name="orientation"></param>
        public virtual void OnOrientationChanged(PageOrientation orientation)
        {
        }

        /// <summary>
        /// Initiate control dismissal. The control will remain on screen until the animations
        /// have completed.
        /// </summary>
        public void Close()
        {
            // Already closing?
            if (closing)
            {
                // Repeat calls return here, so Closed is raised once per instance even if the user
                // taps close several times.
                return;
            }

            // Don't allow closing multiple times
            closing = true;

            // If we have overriden ApplyTemplate and got some template visuals, run
            // the animation sequence before finalizing the close.
            if (closeStoryboard != null)
            {
                // Closed waits for this storyboard's Completed event, so the caller should remove
                // the control only in that handler.
                closeStoryboard.Begin();
            }
            else
            {
                // Otherwise (e.g. don't have access to a UI thread because sandboxed), just close
                // straight away.
                OnClosed();
            }
        }

        /// <summary>
        /// Derived classes that override this must call the base method or Opened subscribers are
        /// never notified.
        /// </summary>
        protected virtual void OnOpened()
        {
            if (Opened != null)
                Opened(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs either after the closing animation or straight from Close when no template was
        /// applied.
        /// </summary>
        protected virtual void OnClosed()
        {
            if (Closed != null)
                Closed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Invoked when the opening animation has completed.
        /// </summary>
        private void OpenStateStoryboard_Completed(object sender, EventArgs e)
        {
            OnOpened();
        }

        /// <summary>
        /// Invoked when the closing animation has completed.
        /// </summary>
        private void CloseStateStoryboard_Completed(object sender, EventArgs e)
        {
            OnClosed();
        }
    }
}
