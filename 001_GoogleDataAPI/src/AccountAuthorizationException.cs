/*
 * Base exception for account login failures. It carries either a plain message or an error code
 * whose text comes from the resources.
 */
namespace Google.DataAPI {
    using System;

    public class AccountAuthorizationException : Exception {
        public AccountAuthorizationException(string message) : base(message) { }

        public AccountAuthorizationException(AccountAuthorizationErrorCode errorCode)
            : base(GetResourceMessageForErrorCode(errorCode)) {
                ErrorCode = errorCode;
        }

        /// <summary>
        /// Looks up the key "AccountAuthorization_ErrorCode_" plus the enum name, such as
        /// "AccountAuthorization_ErrorCode_CaptchaRequired". If the resource set is missing, it
        /// falls back to the Unknown text.
        /// </summary>
        private static string GetResourceMessageForErrorCode(AccountAuthorizationErrorCode errorCode) {
            string message;

            try {
                message = Resources.ResourceManager.GetString("AccountAuthorization_ErrorCode_" + errorCode);
            }
            catch (System.Resources.MissingManifestResourceException) {
                message = Resources.AccountAuthorization_ErrorCode_Unknown;
            }

            return message;
        }

        public AccountAuthorizationErrorCode ErrorCode { get; private set; }
    }
}
