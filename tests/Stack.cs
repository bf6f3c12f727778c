using System;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace obviLor.Tests
{
    /// <summary>The service, its first account (the Admin, signed in) and the mail settings, shared by every test.</summary>
    public sealed class Stack : IDisposable
    {
        public const string AdminName = "admin@example.com";
        public const string AdminPassword = "Admin-pass1";
        public readonly Service Service = new Service();
        public readonly Client Admin;
        private int counter;

        public Stack()
        {
            Admin = Service.NewClient();
            Admin.Post("api/account/register", new { Email = AdminName, Password = AdminPassword });
            Admin.Login(AdminName, AdminPassword);
            Admin.Post("api/admin/updateConfigProps", new
            {
                ReportsDir = "~/App_Data",
                UploadsDir = "~/App_Data",
                UseAD = false,
                Email = new { Host = "127.0.0.1", Port = Service.HttpsPort + 3, FromAddress = "reports@example.com" },
            });
        }

        /// <summary>A name no other test uses.</summary>
        public string Unique(string prefix) => prefix + (++counter) + "x" + Environment.TickCount;

        /// <summary>Creates a user with the given roles and returns a client signed in as that user, and its id.</summary>
        public (Client client, string id) NewUser(params string[] roles)
        {
            var name = Unique("user") + "@example.com";
            var created = Admin.Post("api/users", new { Username = name, Password = "User-pass1", FirstName = "F", LastName = "L", Roles = roles }, System.Net.HttpStatusCode.Created);
            var client = Service.NewClient();
            client.Login(name, "User-pass1");
            return (client, (string)created["Id"]);
        }

        public void Dispose() => Service.Dispose();
    }

    [CollectionDefinition("stack")]
    public class StackCollection : ICollectionFixture<Stack> { }
}
