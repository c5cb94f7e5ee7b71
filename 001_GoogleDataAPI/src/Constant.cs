/*
 * Shared constants for the data client: the accounts and ClientLogin endpoints, a service name,
 * and the content-type strings used for request bodies.
 */
#region Using directives

using System;

#endregion

namespace Google.DataAPI {
    internal static class Constant {
        internal static class Uris {
            public static Uri AccountsUri = new Uri("https://www.google.com/accounts/");
            public static Uri ClientLoginUri = new Uri("https://www.google.com/accounts/ClientLogin");
        }

        internal static class ServiceNames {
            public const string PicassaServiceName = "lh2";
        }


        /// <summary>
        /// MIME type strings meant for request ContentType values, such as the contentType argument
        /// of ServiceConnection.Send.
        /// </summary>
        internal static class WebContentTypes {
            public const string UrlEncoded = "application/x-www-form-urlencoded";
            public const string ApplicationAtomXml = "application/atom+xml";
            public const string ApplicationXml = "application/xml";
            public const string ImageJpeg = "image/jpeg";
        }
    }
}
