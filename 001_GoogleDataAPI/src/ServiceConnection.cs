/*
 * Wraps one HttpWebRequest to a service address, optionally authorized by a login session. CallUri
 * issues a GET, while the Send overloads set the method and content type, write a string or stream
 * body, and then request the response. Headers are copied onto the request just before it starts,
 * and each outcome reaches the callback as a SendResult.
 */
namespace Google.DataAPI {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Windows;
    using System.Windows.Threading;
    using CommonLibrary;

    public class ServiceConnection {
        /// <summary>
        /// Created once in the constructor, so every call on this instance works on the same
        /// request object.
        /// </summary>
        private HttpWebRequest request;
        private LoginSession session;

        #region Constructors
        public ServiceConnection(Uri uri)
            : this(uri, null) { }

        public ServiceConnection(Uri uri, LoginSession session) {
            this.session = session;
            Headers = new Dictionary<string, string>();

            request = (HttpWebRequest)HttpWebRequest.Create(uri);
            // With a null session, this class adds no Authorization header.
            if (session != null) {
                session.AuthenticateRequest(request);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Read when a call starts, so entries must be added before CallUri or Send. An
        /// Authorization entry here replaces the session's value.
        /// </summary>
        public Dictionary<string, string> Headers { get; private set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Virtual so that derived connections can alter the request. It runs after the method and
        /// content type are set and before any I/O starts.
        /// </summary>
        protected virtual void PrepareRequest(HttpWebRequest request) {
            foreach (var pair in Headers) {
                request.Headers[pair.Key] = pair.Value;
            }
        }

        public void CallUri(Action<SendResult> completed) {
            request.Method = "GET";
            PrepareRequest(request);

            request.BeginGetResponse(
                (IAsyncResult responseResult) => {
                    try {
                        WebResponse response = request.EndGetResponse(responseResult);
                        if(completed!=null)
                            completed(new SendResult(response, null));
                    }
                    catch (WebException wex) {
                        if (completed != null)
                            completed(new SendResult(null, wex));
                    }
                }
                , null
            );            
        }

        public void SendPost(string contentType, string content, Action<SendResult> completed) {
            Send("POST", contentType, content, completed);
        }

        public void SendPut(string contentType, string content, Action<SendResult> completed) {
            Send("PUT", contentType, content, completed);
        }

        public void SendDelete(string contentType, string content, Action<SendResult> completed) {
            Send("DELETE", contentType, content, completed);
        }

        /// <summary>
        /// Copies from the stream's current position to its end; the caller keeps ownership, and
        /// the stream is not closed here.
        /// </summary>
        public void Send(string method, string contentType, Stream content, Action<SendResult> completed) {
            Send(method, contentType,
                (Stream outStream) => {
                    if (content != null)
                        content.CopyTo(outStream);
                },
                completed);
        }

        public void Send(string method, string contentType, string content, Action<SendResult> completed) {
            Send(method, contentType,
                (Stream outStream) => {
                    if (content != null) {
                        // StreamWriter writes UTF-8 without a byte order mark, and disposing it
                        // also closes the request stream before the outer using disposes that
                        // stream too.
                        using (var sw = new StreamWriter(outStream)) {
                            sw.Write(content);
                        }
                    }
                },
                completed);
        }

        /// <summary>
        /// Method, content type and headers must all be set before BeginGetRequestStream, because
        /// request headers cannot change once the request stream is opened.
        /// </summary>
        private void Send(string method, string contentType, Action<Stream> writeAction, Action<SendResult> completed) {
            request.Method = method;
            if (!string.IsNullOrEmpty(contentType)) {
                request.ContentType = contentType;
            }

            PrepareRequest(request);

            request.BeginGetRequestStream(delegate(IAsyncResult requestStreamResult) {
                try {
                    if (writeAction != null) {
                        // request stream contains data which 
                        // needed to be posted to service
                        using (Stream outStream = request.EndGetRequestStream(requestStreamResult)) {
                            writeAction(outStream);
                        }
                    }

                    // Code bellow receives response from service
                    request.BeginGetResponse(
                        (IAsyncResult responseResult) => {
                            try {
                                WebResponse response = request.EndGetResponse(responseResult);
                                if (completed != null)
                                    completed(new SendResult(response, null));
                            }
                            catch (WebException wex) {
                                if (completed != null)
                                    completed(new SendResult(null, wex));
                            }
                        }
                        , null
                    );
                }
                catch (WebException wex) {
                    if (completed != null)
                        completed(new SendResult(null, wex));
                }
            }
            , null
            );
        }
        #endregion

        /// <summary>
        /// Outcome of one call. The shown code passes either a response with a null error, or null
        /// with the WebException.
        /// </summary>
        public class SendResult {
            public SendResult(WebResponse response, WebException exception) {
                WebResponse = response;
                Error = exception;
            }

            public WebException Error { get; private set; }
            public WebResponse WebResponse { get; private set; }
        }
    }
}
