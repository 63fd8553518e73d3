/*
 * Exception type with no members, caught by its type alone.
 */
using System;

namespace Common.Exceptions
{
    public class InsufficientDiskSpaceException : Exception
    {
    }
}
