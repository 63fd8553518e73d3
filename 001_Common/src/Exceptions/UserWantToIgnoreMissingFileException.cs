/*
 * Exception type with no members, told apart from others only by its type.
 */
using System;

namespace Common.Exceptions
{
    public class UserWantToIgnoreMissingFileException : Exception
    {
    }
}
