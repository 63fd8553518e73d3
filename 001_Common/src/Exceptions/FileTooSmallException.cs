/*
 * Exception type with no members; IsFileCompressedFenvabexFile throws it for arrays under ten
 * bytes.
 */
using System;

namespace Common.Exceptions
{
    public class FileTooSmallException : Exception
    {
    }
}
