/*
 * Completion arguments for asynchronous operations; Succeeded is true exactly when Error is null.
 */
namespace Google.DataAPI.Photo {
    using System;
    
    public class OperationCompletedEventArgs : EventArgs {
        public OperationCompletedEventArgs(Exception e) {
            Error = e;
        }

        public Exception Error { get; set; }

        public bool Succeeded { 
            get { return Error==null; }
        }
    }
}
