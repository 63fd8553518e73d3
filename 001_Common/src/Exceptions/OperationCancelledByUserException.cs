/*
 * Exception type with no members; its type alone tells catch blocks what happened.
 */
using System;

namespace Common.Exceptions
{
    public class OperationCancelledByUserException : Exception
    {
    }
}
