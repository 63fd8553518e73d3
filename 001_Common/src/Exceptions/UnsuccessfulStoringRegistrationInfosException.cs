/*
 * Exception type with one constructor, which takes a message for Exception.Message.
 */
using System;

namespace Common.Exceptions
{
    public class UnsuccessfulStoringRegistrationInfosException : Exception
    {
        public UnsuccessfulStoringRegistrationInfosException(string message) : base(message)
        {
        }
    }
}
