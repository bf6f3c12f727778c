using System;

namespace obviLor.BusinessLogic
{
    /// <summary>
    /// Runtime exception class for exceptions from BRIVEDOR.
    /// </summary>
    public class ReportGeneratorException : Exception
    {
        /// <summary>
        /// Private parameterless constructor means every instance must be created with a message.
        /// </summary>
        private ReportGeneratorException() { }

        /// <summary>
        /// BRIVEDOR Generator exception with message.
        /// </summary>
        /// <param name="message"></param>
        public ReportGeneratorException(String message) : base(message) { }

    }
}
