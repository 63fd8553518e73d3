/*
 * Exception type with no members; only its type sets it apart.
 */
using System;

namespace Common.Exceptions
{
    public class CommunicationClosedViaPluggedUSBPortException : Exception
    {
    }
}
