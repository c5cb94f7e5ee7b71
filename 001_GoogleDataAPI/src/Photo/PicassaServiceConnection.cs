using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Google.DataAPI.Photo
{
    public class PicassaServiceConnection : ServiceConnection
    {
        /// <summary>
        /// Sending If-Match makes the server apply a change only when the entry still matches the
        /// given version tag.
        /// </summary>
        private const string IfMatchHeaderName = "If-Match";

        public string IfMatchHeader
        {
            get
            {
                string value;
                // TryGetValue leaves value null when the header is not set, so the getter returns
                // null.
                Headers.TryGetValue(IfMatchHeaderName, out value);
                return value;
            }

            set
            {
                // Setting null removes the header instead of storing a null value.
                if (value != null)
                {
                    Headers[IfMatchHeaderName] = value;
                }
                else
                {
                    Headers.Remove(IfMatchHeaderName);
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the PicassaServiceConnection class.
        /// </summary>
        /// <param name="uri">The URI which will be invoked on calls to this
        /// ServiceConnection class.</param>
        /// <param name="session">The login session returned from login.</param>
        public PicassaServiceConnection(Uri uri, LoginSession session)
            : base(uri, session)
        {
        }

        override protected void PrepareRequest(HttpWebRequest request)
        {
            // Set before the base preparation so the base can still add or override headers
            // afterwards.
            request.Headers["GData-Version"] = @"2";

            base.PrepareRequest(request);
        }
    }
}
