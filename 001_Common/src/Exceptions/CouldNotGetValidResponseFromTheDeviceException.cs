/*
 * Exception type without members; it differs from others only by type.
 */
using System;

namespace Common.Exceptions
{
    public class CouldNotGetValidResponseFromTheDeviceException : Exception
    {
    }
}
