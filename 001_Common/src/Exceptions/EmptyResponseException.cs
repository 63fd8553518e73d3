/*
 * Bare exception type; catch blocks tell it apart purely by its type.
 */
using System;

namespace Common.Exceptions
{
    public class EmptyResponseException : Exception
    {
    }
}
