/*
 * Holds the auth token and user id from a login, serializable as a data contract, and stamps the
 * token onto outgoing requests.
 */
namespace Google.DataAPI {
    using System.Runtime.Serialization;
    using System.Net;

    [DataContract]
    public class LoginSession {
        public LoginSession() { }

        public LoginSession(string auth, string userID) {
            Auth = auth;
            UserID = userID;
        }

        [DataMember]
        public string Auth { get; set; }

        [DataMember]
        public string UserID { get; set; }

        /// <summary>
        /// Overwrites any existing Authorization header; with Auth "abc" the header becomes
        /// "GoogleLogin auth=abc".
        /// </summary>
        public void AuthenticateRequest(HttpWebRequest request) {
            request.Headers["Authorization"] = "GoogleLogin auth=" + Auth;
        }
    }
}
