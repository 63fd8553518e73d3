/*
 * Exception type with no members, so catch blocks can single out this condition.
 */
using System;

namespace Common.Exceptions
{
    public class ActivationFileNotFoundException : Exception
    {
    }
}
