/*
 * Exception type that needs a message when it is built and adds no other members.
 */
using System;

namespace Common.Exceptions
{
    public class ServerRefusedToRegisterDeviceException : Exception
    {
        public ServerRefusedToRegisterDeviceException(string message) : base(message)
        {
        }
    }
}
