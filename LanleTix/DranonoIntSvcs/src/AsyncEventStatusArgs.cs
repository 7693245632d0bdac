using System;

namespace LanleTix
{
    /// <summary>
    /// Status details for an asynchronous event.
    /// </summary>
    public class AsyncEventStatusArgs : EventArgs
    {
        /// <summary>
        /// Defaults to false and stays false until explicitly set; no other field of these args
        /// changes with it.
        /// </summary>
        private bool _bEvtStarted;

        /// <summary>
        ///     Gets or sets a value indicating whether the event has started.
        /// </summary>
        /// <value><c>true</c> if the event started; otherwise, <c>false</c>.</value>
        public bool EventStarted
        {
            get { return _bEvtStarted; }
            set { _bEvtStarted = value; }
        }

        /// <summary>
        ///     Gets or sets the request identifier.
        /// </summary>
        /// <value>The request identifier.</value>
        public Guid RequestID { get; set; }

        /// <summary>
        ///     Gets or sets the request sequence identifier.
        /// </summary>
        /// <value>The request sequence identifier.</value>
        public int RequestSequenceID { get; set; }
    }
}
