using System;

namespace PicasaPhone
{
    /// <summary>
    /// EventArgs of LazyItemsControl.ScrollingStateChanged event
    /// </summary>
    public class ScrollingStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Old scrolling state. true means in scrolling.
        /// </summary>
        public bool OldValue { get; private set; }
        
        /// <summary>
        /// New scrolling state. true means in scrolling.
        /// </summary>
        public bool NewValue { get; private set; }

        /// <summary>
        /// Construct a instance of ScrollingStateChangedEventArgs.
        /// </summary>
        public ScrollingStateChangedEventArgs(bool oldValue, bool newValue)
        {
            // The values come from IsScrolling's change callback, so they describe a transition
            // between the two states.
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
