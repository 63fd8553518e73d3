/*
 * Exception type that adds nothing to Exception except its own type.
 */
using System;

namespace Common.Exceptions
{
    public class FileCorruptedException : Exception
    {
    }
}
