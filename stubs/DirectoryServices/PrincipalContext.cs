// Stand-in for System.DirectoryServices.AccountManagement's PrincipalContext (Mono has no such assembly).
// The "domain" is a plain XML data file; README.md says how the domain name leads to it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public enum IdentityType
    {
        Sid = 4
    }

    public class PrincipalServerDownException : SystemException
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    /// <summary>
    /// One user or group as read from the data file.
    /// </summary>
    internal sealed class DirectoryObject
    {
        public bool IsGroup;
        public string Sid, SamAccountName, Name, DistinguishedName, EmailAddress, GivenName, Surname, Description, Password;
        public List<string> MemberSids = new List<string>();
    }

    /// <summary>
    /// A connection to one directory. The data file is read when the context is made, so each
    /// context sees the file as it is then. A container, when given, limits searches and identity
    /// look-ups to the objects whose distinguished name lies under it.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        /// <summary>Folder holding one "&lt;domain&gt;.xml" per domain; when unset, the domain name is the file's path.</summary>
        private const string DataDirVariable = "DIRECTORY_STANDIN_DIR";

        private List<DirectoryObject> objects;
        private readonly string container;

        public PrincipalContext(ContextType contextType, string name, string container)
        {
            this.container = container;
            string dir = Environment.GetEnvironmentVariable(DataDirVariable);
            string path = String.IsNullOrEmpty(dir) || String.IsNullOrEmpty(name) ? name : Path.Combine(dir, name + ".xml");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new PrincipalServerDownException("The server could not be contacted: no directory data for '" + name + "'.");
            }
            objects = XDocument.Load(path).Root.Elements()
                .Where(e => e.Name.LocalName == "user" || e.Name.LocalName == "group")
                .Select(Read).ToList();
        }

        private static DirectoryObject Read(XElement e)
        {
            string Attr(string n) => (string)e.Attribute(n);
            var o = new DirectoryObject
            {
                IsGroup = e.Name.LocalName == "group",
                Sid = Attr("sid"),
                SamAccountName = Attr("sAMAccountName"),
                Name = Attr("name") ?? Attr("sAMAccountName"),
                DistinguishedName = Attr("dn"),
                EmailAddress = Attr("mail"),
                GivenName = Attr("givenName"),
                Surname = Attr("sn"),
                Description = Attr("description"),
                Password = Attr("password"),
                MemberSids = e.Elements("member").Select(m => (string)m.Attribute("sid")).ToList()
            };
            return o;
        }

        private List<DirectoryObject> All
        {
            get { return objects ?? throw new ObjectDisposedException(GetType().Name); }
        }

        internal IEnumerable<DirectoryObject> InScope
        {
            get
            {
                return String.IsNullOrEmpty(container) ? All : All.Where(o => o.DistinguishedName != null
                    && (o.DistinguishedName.Equals(container, StringComparison.OrdinalIgnoreCase)
                        || o.DistinguishedName.EndsWith("," + container, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>Any object of the domain by SID, in scope or not (group members may lie outside the container).</summary>
        internal DirectoryObject BySid(string sid)
        {
            return All.FirstOrDefault(o => String.Equals(o.Sid, sid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The object with that SID within the container, or null.</summary>
        internal DirectoryObject Find(string sid)
        {
            return InScope.FirstOrDefault(o => sid != null && String.Equals(o.Sid, sid, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when a user with that sAMAccountName has exactly that password. The container does
        /// not limit who may sign in.
        /// </summary>
        public bool ValidateCredentials(string userName, string password)
        {
            if (String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(password))
            {
                return false;
            }
            DirectoryObject user = All.FirstOrDefault(o => !o.IsGroup && String.Equals(o.SamAccountName, userName, StringComparison.OrdinalIgnoreCase));
            return user != null && user.Password == password;
        }

        public void Dispose()
        {
            objects = null;
        }
    }
}
