/*
 * Exception type whose single constructor requires a message for Exception.Message.
 */
using System;

namespace Common.Exceptions
{
    public class HttpClientRequestNotSuccessfulResponseException : Exception
    {
        public HttpClientRequestNotSuccessfulResponseException(string message) : base(message)
        {
        }
    }
}
