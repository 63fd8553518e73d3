/*
 * Exception type with no members beyond those inherited from Exception.
 */
using System;

namespace Common.Exceptions
{
    public class MoreThanOneDeviceConnectedException : Exception
    {
    }
}
