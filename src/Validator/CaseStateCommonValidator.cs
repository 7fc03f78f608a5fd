/*
 * Checks an incoming HTTP request for a non-empty X-Client-ID header, returning a message naming
 * that header when it is absent or empty, and an empty string when it is present.
 */
using Microsoft.AspNetCore.Http;

namespace Quadavan.CaseStateApi.Validator
{
    /// <summary>
    ///  common validation  class for input data validation .
    /// </summary>
    public static class CaseStateCommonValidator
    {
        public const string MISSING_REQUIRED_INPUT_HEADER_STR = "Missing required input HTTP header ";

        public static string ValidateData(HttpRequest req)
        {
            if (string.IsNullOrEmpty(req.Headers[CaseStateApiConstants.X_CLIENT_ID_HEADER]))
                return MISSING_REQUIRED_INPUT_HEADER_STR + CaseStateApiConstants.X_CLIENT_ID_HEADER;

            return string.Empty;
        }

    }
}
