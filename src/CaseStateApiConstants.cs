/*
 * Names shared by the API: the instrumentation key setting and the client-ID header that request
 * validation requires.
 */
namespace Quadavan.CaseStateApi
{
    /// <summary>
    /// constants class
    /// </summary>
    public static class CaseStateApiConstants
    {
        public const string ApplicationInsightInstrumentationKey = "APPINSIGHTS_INSTRUMENTATIONKEY";              
        public const string X_CLIENT_ID_HEADER = "X-Client-ID";

    }
}
