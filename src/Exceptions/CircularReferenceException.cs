/*
 * Exception type for circular references, optionally with a message; it adds no state or behavior.
 */
using System;
using System.Web;

namespace obviLor.Exceptions
{
    public class CircularReferenceException : Exception
    {
        public CircularReferenceException() { }
        
        public CircularReferenceException(string message) : base(message) { }
    }
}
