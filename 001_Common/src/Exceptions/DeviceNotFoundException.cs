/*
 * Exception type that is thrown either bare or with a message.
 */
using System;

namespace Common.Exceptions
{
    public class DeviceNotFoundException : Exception
    {
        public DeviceNotFoundException()
        {
        }

        public DeviceNotFoundException(string message) : base(message)
        {
        }
    }
}
