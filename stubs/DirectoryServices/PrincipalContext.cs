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
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4
    }

    public abstract class PrincipalException : SystemException
    {
        protected PrincipalException(string message) : base(message) { }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    /// <summary>
    /// One user or group as read from the data file.
    /// </summary>
    internal sealed class DirectoryObject
    {
        public bool IsGroup;
        public string Sid, SamAccountName, Name, DistinguishedName, UserPrincipalName,
            EmailAddress, GivenName, Surname, Description, Password;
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
        public const string DataDirVariable = "DIRECTORY_STANDIN_DIR";

        private List<DirectoryObject> objects;

        public ContextType ContextType { get; }
        public string Name { get; }
        public string Container { get; }

        public PrincipalContext(ContextType contextType, string name, string container)
        {
            ContextType = contextType;
            Name = name;
            Container = container;
            string dir = Environment.GetEnvironmentVariable(DataDirVariable);
            string path = String.IsNullOrEmpty(dir) || String.IsNullOrEmpty(name) ? name : Path.Combine(dir, name + ".xml");
            if (String.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new PrincipalServerDownException("The server could not be contacted: no directory data for '" + name + "'.");
            }
            string domain = Path.GetFileName(path);
            domain = domain.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? domain.Substring(0, domain.Length - 4) : domain;
            objects = XDocument.Load(path).Root.Elements()
                .Where(e => e.Name.LocalName == "user" || e.Name.LocalName == "group")
                .Select(e => Read(e, domain)).ToList();
        }

        private static DirectoryObject Read(XElement e, string domain)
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
            o.UserPrincipalName = Attr("userPrincipalName") ?? (o.IsGroup ? null : o.SamAccountName + "@" + domain);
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
                return String.IsNullOrEmpty(Container) ? All : All.Where(o => o.DistinguishedName != null
                    && (o.DistinguishedName.Equals(Container, StringComparison.OrdinalIgnoreCase)
                        || o.DistinguishedName.EndsWith("," + Container, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>Any object of the domain by SID, in scope or not (group members may lie outside the container).</summary>
        internal DirectoryObject BySid(string sid)
        {
            return All.FirstOrDefault(o => String.Equals(o.Sid, sid, StringComparison.OrdinalIgnoreCase));
        }

        internal DirectoryObject Find(IdentityType type, string value, bool inScope = true)
        {
            Func<DirectoryObject, string> field;
            switch (type)
            {
                case IdentityType.SamAccountName:
                    value = value?.Substring(value.IndexOf('\\') + 1);
                    field = o => o.SamAccountName; break;
                case IdentityType.Name: field = o => o.Name; break;
                case IdentityType.UserPrincipalName: field = o => o.UserPrincipalName; break;
                case IdentityType.DistinguishedName: field = o => o.DistinguishedName; break;
                case IdentityType.Sid: field = o => o.Sid; break;
                default: throw new ArgumentException("Unknown identity type.", nameof(type));
            }
            return (inScope ? InScope : All).FirstOrDefault(o => value != null && String.Equals(field(o), value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when a user with that name (sAMAccountName, DOMAIN\name or its user principal
        /// name) has exactly that password. The container does not limit who may sign in.
        /// </summary>
        public bool ValidateCredentials(string userName, string password)
        {
            if (String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(password))
            {
                return false;
            }
            DirectoryObject user = userName.Contains("@") ? Find(IdentityType.UserPrincipalName, userName, false)
                : Find(IdentityType.SamAccountName, userName, false);
            return user != null && !user.IsGroup && user.Password == password;
        }

        public void Dispose()
        {
            objects = null;
        }
    }
}
