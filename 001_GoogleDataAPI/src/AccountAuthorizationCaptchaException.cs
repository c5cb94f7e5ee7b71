/*
 * Exception raised when login needs a CAPTCHA answer; it keeps the token and the image address
 * that the caller must use to retry, under the CaptchaRequired code.
 */
namespace Google.DataAPI {
    using System;

    public class AccountAuthorizationCaptchaException : AccountAuthorizationException {
        public AccountAuthorizationCaptchaException(string captchaToken, Uri captchaUrl)
            : base(AccountAuthorizationErrorCode.CaptchaRequired) {
                CaptchaToken = captchaToken;
                CaptchaUrl = captchaUrl;
        }

        public string CaptchaToken { get; private set; }
        public Uri CaptchaUrl { get; private set; }
    }
}
