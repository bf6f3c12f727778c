/*
 * Exception type for a duplicate group name, built with or without a message; it adds no members.
 */
using System;
using System.Web;

namespace obviLor.Exceptions
{
    public class DuplicateGroupnameException : Exception
    {
        public DuplicateGroupnameException()
        {
        }

        public DuplicateGroupnameException(string message) : base(message)
        {
        }
    }
}
