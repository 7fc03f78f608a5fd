/*
 * Defines the API's own exception type with the three usual constructors; the translator uses it
 * to wrap database failures along with their cause.
 */
using System;

namespace Quadavan.CaseStateApi.Exceptions
{
    public class CaseStateApiException : Exception
    {
        public CaseStateApiException() : base()
        {
        }

        public CaseStateApiException(String message) : base(message)
        {
        }

        public CaseStateApiException(String message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
