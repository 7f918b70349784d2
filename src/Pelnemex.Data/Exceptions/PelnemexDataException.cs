/*
 * Base for this library's exceptions. It derives from ApplicationException, and its two
 * constructors differ only in wrapping an inner exception.
 */
using System;

namespace Pelnemex.Data.Exceptions
{
    public class PelnemexDataException : ApplicationException
    {
        public PelnemexDataException(string message)
            : base(message)
        {
        }

        public PelnemexDataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
