/*
 * Exception that carries the server's Retry-After header, so a caller can decide how long to wait.
 */
using System;
using System.Net.Http.Headers;

namespace CrmIntegration
{
    class TooManyRequestsException : Exception
    {
        public TooManyRequestsException(RetryConditionHeaderValue retryAfterHeader)
        {
            this.RetryAfterHeader = retryAfterHeader;
        }
        public RetryConditionHeaderValue RetryAfterHeader { get; }
    }
}
