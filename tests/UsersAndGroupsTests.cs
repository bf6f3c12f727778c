/*
 * Checks the user and group administration endpoints of the shared service. The areas covered are
 * paging, roles and capabilities, updates, deactivation, group nesting with cycle and
 * duplicate-name refusal, and member search. Users and groups made by other tests stay in the
 * service, so tests never assume fixed totals. Instead they compare against a full listing fetched
 * with pageSize=1000, or look up their own ids and unique names.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace obviLor.Tests
{
    [Collection("stack")]
    public class UsersAndGroupsTests
    {
        private readonly Stack stack;
        public UsersAndGroupsTests(Stack stack) { this.stack = stack; }

        [Fact]
        public void UsersArePagedInNameOrder()
        {
            // Together with the Admin, these two users guarantee at least three accounts, so index
            // 1 exists in both listings.
            stack.NewUser("Normal");
            stack.NewUser("Normal");
            var all = stack.Admin.Get("api/users?pageSize=1000");
            // With pageSize 1, startIndex 1 must return the second entry of the full listing and
            // report PageNum 1. That only holds if both calls sort the same way.
            var page = stack.Admin.Get("api/users?pageSize=1&startIndex=1");
            Assert.Equal((int)all["TotalNumItems"], (int)page["TotalNumItems"]);
            Assert.Equal(1, (int)page["PageNum"]);
            Assert.Equal(all["Data"][1]["Id"], page["Data"].Single()["Id"]);
        }

        [Fact]
        public void CreatedUserHasItsRolesAndCapabilities()
        {
            var (normal, id) = stack.NewUser("Normal");
            var user = stack.Admin.Get("api/users?pageSize=1000")["Data"].First(u => (string)u["Id"] == id);
            Assert.Equal(new[] { "Normal" }, user["Roles"].Select(r => (string)r));
            Assert.True((bool)user["Active"]);
            // A user with only the Normal role may not list users and gets 403.
            normal.Get("api/users", HttpStatusCode.Forbidden);
            // a user made without a roles list has none
            var name = stack.Unique("noroles") + "@example.com";
            // Roles is left out of this body entirely, and the created user comes back with an
            // empty roles list.
            var bare = stack.Admin.Post("api/users", new { Username = name, Password = "User-pass1", FirstName = "F", LastName = "L" }, HttpStatusCode.Created);
            Assert.Empty(bare["Roles"]);
        }

        [Fact]
        public void AdminUpdatesNamesAndPasswordButNotTheUserName()
        {
            var (client, id) = stack.NewUser("Normal");
            var name = (string)client.Get("api/account")["Username"];
            // The body repeats the unchanged Username. The new password must then work for a login
            // from a fresh client.
            var updated = stack.Admin.Put("api/users/update", new { Id = id, Username = name, Email = name, FirstName = "New", LastName = "Name", Password = "Admin-set1" });
            Assert.Equal("New", (string)updated["FirstName"]);
            stack.Service.NewClient().Login(name, "Admin-set1");
            // Sending a Username that differs from the stored one is refused with 400.
            stack.Admin.Put("api/users/update", new { Id = id, Username = "renamed@example.com", Email = name }, HttpStatusCode.BadRequest);
        }

        [Fact]
        public void RolesChangeButNotOnesOwn()
        {
            var (client, id) = stack.NewUser("Normal");
            // The promotion applies to the user's existing signed-in client, which can list users
            // right away.
            var user = stack.Admin.Put($"api/users/{id}/roles", new[] { "Admin" });
            Assert.Equal(new[] { "Admin" }, user["Roles"].Select(r => (string)r));
            client.Get("api/users");
            var adminId = (string)stack.Admin.Get("api/users?pageSize=1000")["Data"].First(u => (string)u["Username"] == Stack.AdminName)["Id"];
            // The Admin trying to change its own roles is refused with 500.
            stack.Admin.Put($"api/users/{adminId}/roles", new[] { "Normal" }, HttpStatusCode.InternalServerError);
        }

        [Fact]
        public void DeactivatedUserIsShutOutUntilActivated()
        {
            var (client, id) = stack.NewUser("Normal");
            var name = (string)client.Get("api/account")["Username"];
            // After deactivation, the existing session answers 401, and a new login answers 403.
            stack.Admin.Put($"api/users/{id}/deactivate", null);
            client.Get("api/account", HttpStatusCode.Unauthorized);
            stack.Service.NewClient().Post("api/account/login", new { Username = name, Password = "User-pass1" }, HttpStatusCode.Forbidden);
            // A deactivated user cannot be updated (400). Activation then restores access for the
            // same client without signing in again.
            stack.Admin.Put("api/users/update", new { Id = id, Email = name, FirstName = "X" }, HttpStatusCode.BadRequest);
            stack.Admin.Put($"api/users/{id}/activate", null);
            client.Get("api/account");
        }

        [Fact]
        public void GroupsNestWithoutCyclesOrDuplicateNames()
        {
            var (_, userId) = stack.NewUser("Normal");
            var (_, droppedId) = stack.NewUser("Normal");
            var childName = stack.Unique("child");
            // The child group starts with two users and the parent nests the child. The parent's
            // listing therefore shows the child with both users.
            var child = stack.Admin.Post("api/groups", new { Name = childName, Description = "c", ChildUsers = new[] { new { Id = userId }, new { Id = droppedId } } }, HttpStatusCode.Created);
            var parentName = stack.Unique("parent");
            var parent = stack.Admin.Post("api/groups", new { Name = parentName, Description = "p", ChildGroups = new[] { new { Id = (string)child["Id"] } } }, HttpStatusCode.Created);

            var groups = stack.Admin.Get("api/groups?pageSize=1000")["Data"];
            var listed = groups.First(g => (string)g["Name"] == parentName);
            Assert.Equal((string)child["Id"], (string)listed["ChildGroups"].Single()["Id"]);
            Assert.Equal(2, listed["ChildGroups"].Single()["ChildUsers"].Count());

            // an update renames the group and drops a user, and lists no user twice
            var renamed = stack.Unique("renamed");
            // Posting with an existing Id updates that group and still answers Created. ChildUsers
            // is replaced by the list given, so droppedId disappears.
            stack.Admin.Post("api/groups", new { Id = (string)child["Id"], Name = renamed, Description = "c", ChildUsers = new[] { new { Id = userId } } }, HttpStatusCode.Created);
            var updated = stack.Admin.Get("api/groups?pageSize=1000")["Data"].Single(g => (string)g["Id"] == (string)child["Id"]);
            Assert.Equal(renamed, (string)updated["Name"]);
            Assert.Equal(new[] { userId }, updated["ChildUsers"].Select(u => (string)u["Id"]));

            // the child may not take its parent in: a cycle
            stack.Admin.Post("api/groups", new { Id = (string)child["Id"], Name = renamed, Description = "c", ChildGroups = new[] { new { Id = (string)parent["Id"] } } }, HttpStatusCode.InternalServerError);
            // Creating a new group with the parent's existing name answers 500.
            stack.Admin.Post("api/groups", new { Name = parentName, Description = "again" }, HttpStatusCode.InternalServerError);

            // Deletion is a PUT with no body, after which the parent's name is absent from the
            // listing.
            stack.Admin.Put($"api/groups/{(string)parent["Id"]}/deleteGroup", null);
            Assert.DoesNotContain(stack.Admin.Get("api/groups?pageSize=1000")["Data"], g => (string)g["Name"] == parentName);
        }

        [Fact]
        public void GroupsArePaged()
        {
            stack.Admin.Post("api/groups", new { Name = stack.Unique("g"), Description = "" }, HttpStatusCode.Created);
            stack.Admin.Post("api/groups", new { Name = stack.Unique("g"), Description = "" }, HttpStatusCode.Created);
            var all = stack.Admin.Get("api/groups?pageSize=1000");
            // startIndex 0 and 1 with pageSize 1 must match the first and second entries of the
            // full listing. The two groups created above make index 1 exist.
            var page = stack.Admin.Get("api/groups?pageSize=1&startIndex=0");
            Assert.Equal((int)all["TotalNumItems"], (int)page["TotalNumItems"]);
            Assert.Single(page["Data"]);
            Assert.Equal(all["Data"][1]["Id"], stack.Admin.Get("api/groups?pageSize=1&startIndex=1")["Data"].Single()["Id"]);
        }

        [Fact]
        public void MembersSearchFindsGroupsAndUsers()
        {
            var name = stack.Unique("findme");
            stack.Admin.Post("api/groups", new { Name = name, Description = "" }, HttpStatusCode.Created);
            // The unique name matches only the new group, so the search returns exactly one
            // member, flagged as a group.
            var found = stack.Admin.Get($"api/members?queryParam={name}&getGroups=true&getUsers=true");
            Assert.True((bool)found.Single()["isGroup"]);
            // With groups excluded, searching "admin" must include the Admin account with isGroup
            // false.
            var users = stack.Admin.Get("api/members?queryParam=admin&getGroups=false&getUsers=true");
            Assert.Contains(users, m => (string)m["Name"] == Stack.AdminName && !(bool)m["isGroup"]);
        }
    }
}
