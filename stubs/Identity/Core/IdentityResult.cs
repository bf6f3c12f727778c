// Stand-in for ASP.NET Identity's IdentityResult (Microsoft.AspNet.Identity.Core is not served here).
using System.Collections.Generic;

namespace Microsoft.AspNet.Identity
{
    /// <summary>
    /// Outcome of an Identity operation: success, or the errors that made it fail.
    /// </summary>
    public class IdentityResult
    {
        private static readonly IdentityResult success = new IdentityResult(true, new string[0]);

        protected IdentityResult(bool succeeded, IEnumerable<string> errors)
        {
            Succeeded = succeeded;
            Errors = errors ?? new[] { "An unknown failure has occurred." };
        }

        public bool Succeeded { get; private set; }

        public IEnumerable<string> Errors { get; private set; }

        public static IdentityResult Success
        {
            get { return success; }
        }

        public static IdentityResult Failed(params string[] errors)
        {
            return new IdentityResult(false, errors);
        }
    }
}
