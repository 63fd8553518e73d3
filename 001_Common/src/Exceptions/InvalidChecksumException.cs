/*
 * Exception type that can only be built with a message text.
 */
using System;

namespace Common.Exceptions
{
    public class InvalidChecksumException : Exception
    {
        public InvalidChecksumException(string message) : base(message)
        {
        }
    }
}
