/*
 * Lists the reasons an account sign-in can fail; Unknown comes first, so it is the default value.
 */
using System;

namespace Google.DataAPI
{
    public enum AccountAuthorizationErrorCode
    {
        Unknown,
        BadAuthentication,
        NotVerified,
        TermsNotAgreed,
        CaptchaRequired,
        AccountDeleted,
        AccountDisabled,
        ServiceDisabled,
        ServiceUnavailable,
    }
}
