/*
 * Checks the admin settings round trip, the refusal of plain HTTP, the error bodies of the sandbox
 * endpoints, the 403 for a capability error, and request logging, all against the shared stack.
 * LicenceTests stays outside the collection: it starts its own service and checks that requests
 * fail without a license key.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace obviLor.Tests
{
    [Collection("stack")]
    public class ApiTests
    {
        private readonly Stack stack;
        public ApiTests(Stack stack) { this.stack = stack; }

        [Fact]
        public void SettingsAreReadAndChanged()
        {
            var props = stack.Admin.Get("api/admin/getConfigProps");
            // Mail goes to loopback; the port assertion further down ties it to three above the
            // service's HTTPS port.
            Assert.Equal("127.0.0.1", (string)props["Email"]["Host"]);
            // The whole settings object is posted back with just these two fields changed.
            props["ADDomain"] = "example.local";
            props["ADContainer"] = "DC=example,DC=local";
            stack.Admin.Post("api/admin/updateConfigProps", props);
            var after = stack.Admin.Get("api/admin/getConfigProps");
            Assert.Equal("example.local", (string)after["ADDomain"]);
            Assert.Equal("DC=example,DC=local", (string)after["ADContainer"]);
            Assert.Equal(stack.Service.HttpsPort + 3, (int)after["Email"]["Port"]);
            // Setting a domain and container alone leaves directory mode off.
            Assert.False((bool)after["UseAD"]);
        }

        [Fact]
        public void PlainHttpIsRefused()
        {
            // Over plain HTTP the service answers 403.
            var r = stack.Service.NewClient(https: false).Send(HttpMethod.Get, "api/account");
            Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
        }

        [Fact]
        public void SandboxShowsEachErrorPath()
        {
            var anonymous = stack.Service.NewClient();
            // Each sandbox path raises its error in a different way; each must give 500 with the
            // message somewhere in the body.
            foreach (var path in new[] { "ThrowException", "HttpResponseException", "TryCatchThrowHttpResponseException", "BetterHttpResponseException", "CreateErrorResponse", "UnhandledExceptionFilter" })
            {
                var error = anonymous.Get("api/sandbox/" + path, HttpStatusCode.InternalServerError);
                Assert.Contains("Blargh message!", error.ToString());
            }
            // an unhandled exception shows its message, not its type or stack trace
            var unhandled = anonymous.Get("api/sandbox/ThrowException", HttpStatusCode.InternalServerError);
            // The body has neither field.
            Assert.Null(unhandled["StackTrace"]);
            Assert.Null(unhandled["ExceptionType"]);
        }

        [Fact]
        public void CapabilityExceptionGivesForbiddenWithDetails()
        {
            // With AD mode off, even an empty list of ids gets 403 with the capability message.
            var error = stack.Admin.Post("api/users/addAD", new { UserIds = new string[0], IsAdmin = false }, HttpStatusCode.Forbidden);
            Assert.Contains("Cannot add AD users when AD mode is turned off.", (string)error["Message"]);
        }

        [Fact]
        public void EachCallIsLogged()
        {
            // The query string marks this call so that its line can be found in the log file.
            stack.Admin.Get("api/getPodPaths?logged=yes");
            var log = File.ReadAllText(Path.Combine(stack.Service.Root, "App_Data", "Logs", "obviLor.log"));
            Assert.Contains("GET /api/getPodPaths?logged=yes", log);
        }
    }

    /// <summary>
    /// Has no Collection attribute, so it does not use the shared Stack.
    /// </summary>
    public class LicenceTests
    {
        [Fact]
        public void WithoutAKeyEveryRequestIsRefused()
        {
            // A separate service on port 28443, disposed when the test ends.
            using var service = new Service(Path.Combine(Service.Top, "src"), 28443);
            var r = service.NewClient().Send(HttpMethod.Get, "api/account");
            // Every request fails with 500 and the message "There is no license key."
            Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
            Assert.Contains("There is no license key.", r.Content.ReadAsStringAsync().Result);
        }
    }
}
