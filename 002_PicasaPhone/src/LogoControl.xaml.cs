/*
 * Logo control whose IsAnimated property starts or stops a looping storyboard taken from the
 * control's XAML visual state transitions.
 */
using System.Windows;
using System.Windows.Controls;

namespace PicasaPhone
{
    public partial class LogoControl : UserControl
    {
        System.Windows.Media.Animation.Storyboard storyBoard;

        public static readonly DependencyProperty IsAnimatedProperty =
            DependencyProperty.Register("IsAnimated", typeof(bool), typeof(LogoControl),
            new PropertyMetadata(false, IsAnimatedChanged));

        public bool IsAnimated
        {
            get { return (bool)GetValue(IsAnimatedProperty); }
            set { SetValue(IsAnimatedProperty, value); }
        }

        public LogoControl()
        {
            this.InitializeComponent();

            // Requires InitializeComponent to have run and AnimationStateGroup to define at least
            // one transition; the first transition's storyboard is reused for every toggle.
            storyBoard = ((System.Windows.VisualTransition)this.AnimationStateGroup.Transitions[0]).Storyboard;
        }

        private static void IsAnimatedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((LogoControl)sender).IsAnimatedChanged(args);
        }

        private void IsAnimatedChanged(DependencyPropertyChangedEventArgs args)
        {
            if (IsAnimated)
            {
                // Looping forever keeps the animation running until IsAnimated becomes false.
                storyBoard.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
                storyBoard.Begin();
            }
            else
            {
                // A zero repeat count plus SkipToFill jumps the storyboard to its end state
                // instead of leaving the logo mid-animation.
                storyBoard.RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(0);
                storyBoard.SkipToFill();
            }
        }
    }
}
