/*
 * Reads a whole response body as text; the using block disposes the reader and the response
 * stream.
 */
namespace Google.DataAPI {
    using System.Net;
    using System.IO;

    internal static class WebResponseExtensions {
        public static string GetStringContent(this WebResponse response) {
            using (var sr = new StreamReader(response.GetResponseStream())) {
                return sr.ReadToEnd();
            }
        }
    }
}
