/*
 * Switches the service into directory mode, using the sample directory file under the stubs
 * folder. It then checks member search, adding directory users, directory sign-in, and read grants
 * to a directory group, including a nested group and a grant to a group the directory lacks.
 * Directory mode is switched off again in finally, so the other tests in the shared collection
 * still run in local mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace obviLor.Tests
{
    /// <summary>Directory mode against the sample directory of the AccountManagement stand-in.</summary>
    [Collection("stack")]
    public class DirectoryTests
    {
        /// <summary>
        /// The sample directory's accounts share this prefix. Users 1101 to 1103 and group 1201 get
        /// the final part appended.
        /// </summary>
        private const string Sid = "S-1-5-21-3623811015-3361044348-30300820-";
        private readonly Stack stack;
        public DirectoryTests(Stack stack) { this.stack = stack; }

        /// <summary>
        /// Reads the current settings and posts them back with the directory fields set.
        /// </summary>
        private void UseAD(bool on)
        {
            var props = stack.Admin.Get("api/admin/getConfigProps");
            props["UseAD"] = on;
            // ADDomain takes the path of the sample directory file instead of a domain name.
            props["ADDomain"] = Path.Combine(Service.Top, "stubs", "DirectoryServices", "example.local.xml");
            props["ADContainer"] = "";
            stack.Admin.Post("api/admin/updateConfigProps", props);
        }

        [Fact]
        public void DirectoryUsersGroupsAndSignIn()
        {
            // A local group made before switching AD on; it is used later as the grant that admits
            // no one.
            var localGroup = (string)stack.Admin.Post("api/groups", new { Name = stack.Unique("local"), Description = "" }, HttpStatusCode.Created)["Id"];
            UseAD(true);
            try
            {
                // The query "e" matches both the Engineering group and the user alice.
                var members = stack.Admin.Get("api/members?queryParam=e&getGroups=true&getUsers=true");
                Assert.Contains(members, m => (string)m["Id"] == Sid + "1201" && (bool)m["isGroup"] && (string)m["Name"] == "Engineering");
                Assert.Contains(members, m => (string)m["Id"] == Sid + "1101" && !(bool)m["isGroup"] && (string)m["Name"] == "alice");
                // While AD mode is on, creating a local user is refused with 400.
                stack.Admin.Post("api/users", new { Username = "x@example.com", Password = "X-pass1", Roles = new[] { "Normal" } }, HttpStatusCode.BadRequest);

                // Adding three directory users with IsAdmin false gives each the Normal role only,
                // with email and names taken from the directory.
                var added = stack.Admin.Post("api/users/addAD", new { UserIds = new[] { Sid + "1101", Sid + "1102", Sid + "1103" }, IsAdmin = false }, HttpStatusCode.Created);
                var alice = added.First(u => (string)u["Username"] == "alice");
                Assert.Equal("alice@example.local", (string)alice["Email"]);
                Assert.Equal("Archer", (string)alice["LastName"]);
                Assert.Equal(new[] { "Normal" }, alice["Roles"].Select(r => (string)r));

                var aliceClient = stack.Service.NewClient();
                aliceClient.Post("api/account/login", new { Username = "alice", Password = "wrong" }, HttpStatusCode.Unauthorized);
                // Directory users sign in with their directory passwords.
                aliceClient.Login("alice", "Alice-Pass1");
                var bobClient = stack.Service.NewClient();
                bobClient.Login("bob", "Bob-Pass2");
                var carolClient = stack.Service.NewClient();
                carolClient.Login("carol", "Carol-Pass3");

                // private to the Engineering group: alice directly, bob through Developers
                var id = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("ad") + ".rdlx")["Id"];
                var updated = stack.Admin.Post("api/updatePodPermissions", new
                {
                    Id = id.ToString(), isPrivate = true, isSeparate = true,
                    Permissions = new[] { new { Read = true, Group = new { Id = Sid + "1201" } } },
                });
                // Sorted, because the order of ChildUsers is not part of the check.
                Assert.Equal(new[] { "alice", "bob" }, updated["Permissions"][0]["Group"]["ChildUsers"].Select(u => (string)u["Username"]).OrderBy(n => n));
                aliceClient.Get($"api/getPodFile/{id}");
                bobClient.Get($"api/getPodFile/{id}");
                // carol is in neither group and gets 403.
                carolClient.Get($"api/getPodFile/{id}", HttpStatusCode.Forbidden);

                // a grant to a group the directory doesn't know admits no one, and the grants after it still count
                var mixed = (int)Files.Create(stack.Admin, "pod", "", stack.Unique("ad") + ".rdlx")["Id"];
                stack.Admin.Post("api/updatePodPermissions", new
                {
                    Id = mixed.ToString(), isPrivate = true, isSeparate = true,
                    Permissions = new object[] { new { Read = true, Group = new { Id = localGroup } }, new { Read = true, User = new { Id = (string)alice["Id"] } } },
                });
                // alice gets in through the second grant, even though the first grant names the
                // local group.
                aliceClient.Get($"api/getPodFile/{mixed}");
                carolClient.Get($"api/getPodFile/{mixed}", HttpStatusCode.Forbidden);

                // Directory groups are listed with their SID as Id.
                var groups = stack.Admin.Get("api/groups?pageSize=1000")["Data"];
                Assert.Contains(groups, g => (string)g["Id"] == Sid + "1201" && (string)g["Name"] == "Engineering");
            }
            finally
            {
                // Runs even when an assertion fails.
                UseAD(false);
            }
        }
    }
}
