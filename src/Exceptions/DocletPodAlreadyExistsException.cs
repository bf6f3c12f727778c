/*
 * Exception type for a doclet pod that already exists, with the standard empty, message, and
 * message-plus-inner constructors.
 */
using System;

namespace obviLor.Exceptions
{
    public class DocletPodAlreadyExistsException : Exception
    {
        public DocletPodAlreadyExistsException() {}
        public DocletPodAlreadyExistsException(string message) : base(message) {}
        public DocletPodAlreadyExistsException(string message, Exception inner) : base(message, inner) {}
    }
}
