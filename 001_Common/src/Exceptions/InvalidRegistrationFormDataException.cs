/*
 * Exception type constructible only with a message, which it passes to Exception.
 */
using System;

namespace Common.Exceptions
{
    public class InvalidRegistrationFormDataException : Exception
    {
        public InvalidRegistrationFormDataException(string message) : base(message)
        {
        }
    }
}
