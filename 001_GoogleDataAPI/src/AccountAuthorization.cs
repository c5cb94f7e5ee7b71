/*
 * Signs a user in by posting form fields (credentials, service name and source) to a login
 * endpoint, then turns the reply into a LoginResult that holds either a session or an error. Login
 * builds the arguments and GetUrlEncodedString joins them. ServiceConnection.SendPost sends them,
 * and its callback reads the reply body with GetArguments, a line-based key=value parser, and with
 * GetArgumentValue for defaults. On success a LoginSession is built from the Auth (or SID) value
 * and the normalized user name. A 403 reply becomes either an error code or a captcha challenge.
 * The service and source set at construction go into every request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Google.DataAPI
{
    public class AccountAuthorization
    {
        /// <summary>
        /// Sent as the service form field on every Login call. Fixed at construction.
        /// </summary>
        private string service;
        /// <summary>
        /// Sent as the source form field on every Login call.
        /// </summary>
        private string source;

        /// <summary>
        /// Protected, so outside callers get instances through the static factory or through a
        /// subclass.
        /// </summary>
        protected AccountAuthorization(string service, string source)
        {
            this.service = service;
            this.source = source;
        }

        /// <summary>
        /// Binds the Picassa service name from Constant. The source is passed through unchanged as
        /// the request's source field.
        /// </summary>
        public static AccountAuthorization GetPicassaAccountAuthorization(string source)
        {
            return new AccountAuthorization(Constant.ServiceNames.PicassaServiceName, source);
        }

        /// <summary>
        /// Parses a reply body made of newline-separated key=value lines into a case-insensitive
        /// dictionary. The key ends at the first '=', so the line "Auth=ab=c" gives key Auth and
        /// value "ab=c".
        /// </summary>
        private static Dictionary<string, string> GetArguments(string urlEncodedString)
        { 
            var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var pair in urlEncodedString.Split('\n'))
            {
                // Blank lines, such as the one after a trailing newline, are skipped.
                if (string.IsNullOrEmpty(pair))
                {
                    continue;
                }

                var index = pair.IndexOf('=');
	            // Drops lines with no '=' (index -1) and lines that start with it (index 0, which
	            // would give an empty key).
	            if (index <= 0)
	            {
		            continue;
	            }

	            var key = pair.Substring(0, index);
	            var value = pair.Substring(index + 1);
	            // Add throws ArgumentException if a key repeats in any casing, because the
	            // comparer treats "auth" and "Auth" as equal.
	            arguments.Add(key, value);
            }

            return arguments;
        }

        /// <summary>
        /// Returns defaultValue only when the key is absent. A present but empty value is returned
        /// as the empty string.
        /// </summary>
        private static string GetArgumentValue(Dictionary<string, string> arguments, string key, string defaultValue)
        {
            string value;
            if (!arguments.TryGetValue(key, out value))
            {
                value = defaultValue;
            }
            return value;
        }

        /// <summary>
        /// Writes each pair as encoded key=encoded value followed by '&amp;', then trims the final
        /// '&amp;'. The pairs a=1 and b=2 give "a=1&amp;b=2". Pair order follows the dictionary's
        /// enumeration.
        /// </summary>
        private static string GetUrlEncodedString(Dictionary<string, string> arguments)
        {
            var sb = new StringBuilder();
            foreach (var pair in arguments)
            {
                sb.AppendFormat(
                    "{0}={1}&",
                    HttpUtility.UrlEncode(pair.Key),
                    HttpUtility.UrlEncode(pair.Value));
            }

            // Guards the trim below: on an empty builder it would ask for length -1 and throw
            // ArgumentOutOfRangeException.
            if (sb.Length == 0) 
            {
                return string.Empty;
            }

            return sb.ToString(0, sb.Length - 1);
        }

        /// <summary>
        /// Starts an asynchronous login and hands the result to completed, which may be null. The
        /// token and answer from an earlier AccountAuthorizationCaptchaException can be passed back
        /// here; they are sent as logintoken and logincaptcha.
        /// </summary>
        public void Login(string userName, string password, string logintoken, string logincaptcha, Action<LoginResult> completed)
        {
            var arguments = new Dictionary<string, string>();
            arguments.Add("accountType", "HOSTED_OR_GOOGLE");
            arguments.Add("Email", userName);
            arguments.Add("Passwd", password);
            arguments.Add("service", service);
            arguments.Add("source", source);

            // Null or empty values are left out of the form rather than sent blank.
            if (!string.IsNullOrEmpty(logintoken))
            {
                arguments.Add("logintoken", logintoken);
            }

            if (!string.IsNullOrEmpty(logincaptcha))
            {
                arguments.Add("logincaptcha", logincaptcha);
            }

            var urlEncodedArguments = GetUrlEncodedString(arguments);

            var loginConnection = new ServiceConnection(Constant.Uris.ClientLoginUri);
            loginConnection.SendPost(
                Constant.WebContentTypes.UrlEncoded,
                urlEncodedArguments,
                sendResult =>
                {
                    LoginResult loginResult;
                    // Only an HTTP 403 reply has its body read for an Error code. Every other
                    // failure, including one with no HTTP response, becomes a generic exception
                    // that carries the transport message.
                    if (sendResult.Error != null)
                    {
                        var webResponse = sendResult.Error.Response as HttpWebResponse;

                        if (webResponse != null && webResponse.StatusCode == HttpStatusCode.Forbidden)
                        {
                            var httpResponseContent = webResponse.GetStringContent();
                            var responseArguments = GetArguments(httpResponseContent);
                            // A missing Error key falls back to the name of Unknown. The name is
                            // matched to the enum ignoring case.
                            var errorCode = (AccountAuthorizationErrorCode)Enum.Parse(
                                typeof(AccountAuthorizationErrorCode),
                                GetArgumentValue(responseArguments, "Error", AccountAuthorizationErrorCode.Unknown.ToString()),
                                true);

                            if (errorCode == AccountAuthorizationErrorCode.CaptchaRequired)
                            {
                                var captchaUriString = GetArgumentValue(responseArguments, "CaptchaUrl", string.Empty);
                                
                                Uri captchaUri;
                                // An absolute CaptchaUrl is used as-is. A relative one is appended
                                // to the accounts base URI, so the value "Captcha?ctoken=x" ends
                                // up under that base.
                                if (Uri.IsWellFormedUriString(captchaUriString, UriKind.Absolute))
                                {
                                    captchaUri = new Uri(captchaUriString);
                                }
                                else
                                {
                                    captchaUri = new Uri(Constant.Uris.AccountsUri.AbsoluteUri + captchaUriString);
                                }

                                var captchaException = new AccountAuthorizationCaptchaException(
                                    GetArgumentValue(responseArguments, "CaptchaToken", string.Empty),
                                    captchaUri);

                                loginResult = new LoginResult(null, captchaException);
                            }
                            else
                            {
                                var error = new AccountAuthorizationException(errorCode);
                                loginResult = new LoginResult(null, error);
                            }
                        }
                        else
                        {
                            loginResult = new LoginResult(
                                null,
                                new AccountAuthorizationException(
                                    Resources.AccountAuthorization_UnknownResponse + " " + sendResult.Error.Message));
                        }
                    }
                    else
                    {
                        var response = sendResult.WebResponse.GetStringContent();
                        var responseArguments = GetArguments(response);

                        // Auth is preferred. SID is read only when Auth is absent, not when Auth
                        // is present but empty.
                        string authKey = GetArgumentValue(responseArguments, "Auth", null);
                        if (authKey == null)
                        {
                            authKey = GetArgumentValue(responseArguments, "SID", null);
                        }

                        // A key that is empty or missing in both fields is reported as an error
                        // instead of a session.
                        if (!string.IsNullOrEmpty(authKey))
                        {
                            loginResult = new LoginResult(
                                new LoginSession(authKey, NormalizeUserName(userName)),
                                null);
                        }
                        else
                        {
                            loginResult = new LoginResult(
                                null,
                                new AccountAuthorizationException(Resources.AccountAuthorization_AuthNotFound));
                        }
                    }

                    if (completed != null)
                    {
                        completed(loginResult);
                    }
                });
        }

        private static string NormalizeUserName(string userName)
        {
            var suffixes = new string[] { "@gmail.com", "@google.com" };
            foreach (var suffix in suffixes)
            {
                if (userName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return userName.Remove(userName.Length - suffix.Length);
                }
            }

            return userName;
        }

        /// <summary>
        /// Every result that Login builds has exactly one of Session and Error set; the other is
        /// null.
        /// </summary>
        public class LoginResult
        {
            public LoginResult(LoginSession session, AccountAuthorizationException error)
            {
                this.Session = session;
                this.Error = error;
            }

            public AccountAuthorizationException Error { get; private set; }

            public LoginSession Session { get; private set; }
        }
    }
}
