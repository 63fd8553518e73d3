/*
 * Exception type whose only constructor takes a message and passes it on.
 */
using System;

namespace Common.Exceptions
{
    public class RegistrationDataTooLongException : Exception
    {
        public RegistrationDataTooLongException(string message) : base(message)
        {
        }
    }
}
