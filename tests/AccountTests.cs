/*
 * End-to-end checks of the account API over HTTP: registration, sign-in and sign-out, profile
 * edits, changing one's own password and the mailed reset code. Every test uses the shared Stack
 * fixture. The two tests that change a password first make their own user with stack.NewUser, so
 * the admin's password stays as the other tests in the collection expect.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace obviLor.Tests
{
    /// <summary>
    /// Tests in the xUnit collection "stack" run one after another with the other classes in that
    /// collection, and they receive the shared Stack through the constructor.
    /// </summary>
    [Collection("stack")]
    public class AccountTests
    {
        private readonly Stack stack;
        public AccountTests(Stack stack) { this.stack = stack; }

        [Fact]
        public void FirstAccountIsAdminAndASecondRegisterIsRefused()
        {
            // A page size of 1000 makes sure the admin is on the first page, whatever users other
            // tests have added.
            var users = stack.Admin.Get("api/users?pageSize=1000");
            var admin = users["Data"].First(u => (string)u["Username"] == Stack.AdminName);
            Assert.Contains("Admin", admin["Roles"].Select(r => (string)r));
            // Once an account exists, registering from a fresh anonymous client must be answered
            // with 405.
            stack.Service.NewClient().Post("api/account/register", new { Email = "second@example.com", Password = "Second-pass1" }, HttpStatusCode.MethodNotAllowed);
        }

        [Fact]
        public void SignInChecksThePasswordAndSignOutEndsTheSession()
        {
            var client = stack.Service.NewClient();
            // Not signed in, an unknown user and a wrong password all give the same 401.
            client.Get("api/account", HttpStatusCode.Unauthorized);
            client.Post("api/account/login", new { Username = "nobody@example.com", Password = "x" }, HttpStatusCode.Unauthorized);
            client.Post("api/account/login", new { Username = Stack.AdminName, Password = "wrong" }, HttpStatusCode.Unauthorized);
            client.Login(Stack.AdminName, Stack.AdminPassword);
            Assert.Equal(Stack.AdminName, (string)client.Get("api/account")["Username"]);
            // After logout, the same client asking again gets 401.
            client.Post("api/account/logout", null);
            client.Get("api/account", HttpStatusCode.Unauthorized);
        }

        [Fact]
        public void ProfileIsReadAndUpdatedButTheUserNameStays()
        {
            // NewUser gives a signed-in client with the "Normal" role; the second value is not
            // needed here.
            var (client, _) = stack.NewUser("Normal");
            var me = client.Get("api/account");
            client.Put("api/account", new { FirstName = "Ann", LastName = "Lee", Email = (string)me["Email"] });
            var after = client.Get("api/account");
            Assert.Equal("Ann", (string)after["FirstName"]);
            Assert.Equal("Lee", (string)after["LastName"]);
            // Changing the email is refused with 400. The username is the email address (see the
            // forgotPassword call below), so it cannot change this way.
            client.Put("api/account", new { FirstName = "Ann", LastName = "Lee", Email = "other@example.com" }, HttpStatusCode.BadRequest);
        }

        [Fact]
        public void OwnPasswordChangeNeedsTheOldPassword()
        {
            var (client, _) = stack.NewUser("Normal");
            var name = (string)client.Get("api/account")["Username"];
            client.Post("api/account/password", new { OldPassword = "wrong", NewPassword = "Newer-pass1" }, HttpStatusCode.BadRequest);
            // "User-pass1" is the password that NewUser's users start with.
            client.Post("api/account/password", new { OldPassword = "User-pass1", NewPassword = "Newer-pass1" });
            stack.Service.NewClient().Post("api/account/login", new { Username = name, Password = "User-pass1" }, HttpStatusCode.Unauthorized);
            stack.Service.NewClient().Login(name, "Newer-pass1");
        }

        [Fact]
        public void ForgottenPasswordMailsACodeThatResetsOnce()
        {
            var (client, _) = stack.NewUser("Normal");
            var name = (string)client.Get("api/account")["Username"];
            var anonymous = stack.Service.NewClient();
            // The username doubles as the email address.
            anonymous.Post("api/account/forgotPassword", new { Email = name });
            string code = null;
            // Polls up to 50 times, 200 ms apart, so it waits about 10 seconds for the mail before
            // the NotNull assertion fails.
            for (int i = 0; i < 50 && code == null; i++, Thread.Sleep(200))
            {
                // Removes quoted-printable soft line breaks ("=" at the end of a line), so that a
                // link split across lines is whole again.
                var mail = Regex.Replace(stack.Service.Mails, "=\r?\n", "");
                var m = Regex.Matches(mail, "code=([^&\"]+)&(amp;)?email=" + Regex.Escape(HttpUtility.UrlEncode(name)));
                // The last match is used, so the newest mail for this user wins. "=3D" is
                // quoted-printable for "=" and is restored before URL-decoding.
                if (m.Count > 0) code = HttpUtility.UrlDecode(m[m.Count - 1].Groups[1].Value.Replace("=3D", "="));
            }
            Assert.NotNull(code);
            anonymous.Post("api/account/resetPassword", new { Email = name, Code = code, Password = "Reset-pass1" });
            // A second reset with the same code gives 400.
            anonymous.Post("api/account/resetPassword", new { Email = name, Code = code, Password = "Again-pass1" }, HttpStatusCode.BadRequest);
            stack.Service.NewClient().Login(name, "Reset-pass1");
        }
    }
}
