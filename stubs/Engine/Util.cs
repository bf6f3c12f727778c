// Stand-in for the report engine's utility types the project calls: net.windward.util (StringUtils, LicenseException),
// the licence cipher (WrCipher.cipher), the Java system properties (java.lang.System, java.util.Properties) and
// Kailua's FileUtils (CONNECT_MODE, ConnectInfo). The real engine is proprietary and not used here.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace net.windward.api.util
{
    /// <summary>Parses "Key=Value;Key=Value;" connection strings (keys compare case-insensitively).</summary>
    internal static class ConnectionStringParser
    {
        internal static Dictionary<string, string> Parse(string connectionString)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (connectionString == null)
                return map;
            foreach (var part in connectionString.Split(';'))
            {
                var eq = part.IndexOf('=');
                if (eq > 0)
                    map[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            return map;
        }

        internal static string Get(Dictionary<string, string> map, string key)
        {
            string value;
            return map.TryGetValue(key, out value) ? value : null;
        }
    }
}

namespace net.windward.util
{
    public static class StringUtils
    {
        /// <summary>The value of one "name=value;" entry of the connection string, or null if it has none.</summary>
        public static string getConnectionStringProperty(string connectionString, string name)
        {
            return api.util.ConnectionStringParser.Get(api.util.ConnectionStringParser.Parse(connectionString), name);
        }
    }

    public class LicenseException : Exception
    {
        public LicenseException(int code, string message) : base(message)
        {
        }
    }
}

namespace WrCipher
{
    public static class cipher
    {
        /// <summary>
        /// The stand-in has no licence cipher and no key is made for it, so every key is refused and the licence
        /// check stays in force.
        /// </summary>
        public static string decryptString(byte[] data)
        {
            throw new CryptographicException("The licence key cannot be decrypted (" + (data == null ? 0 : data.Length)
                + " bytes): the report engine stand-in accepts no licence key.");
        }
    }
}

namespace java.util
{
    public class Properties
    {
        private readonly Dictionary<object, object> values = new Dictionary<object, object>();

        /// <summary>Sets a property and returns its previous value (null if it had none).</summary>
        public object put(object key, object value)
        {
            object old;
            values.TryGetValue(key, out old);
            values[key] = value;
            return old;
        }
    }
}

namespace java.lang
{
    public static class System
    {
        private static java.util.Properties properties = new java.util.Properties();

        public static java.util.Properties getProperties()
        {
            return properties;
        }

        public static void setProperties(java.util.Properties props)
        {
            properties = props ?? new java.util.Properties();
        }
    }
}

namespace Kailua.net.windward.utils
{
    public static class FileUtils
    {
        public enum CONNECT_MODE
        {
            Identity,
            SsoBasic,
            UserCredentials,
            WindowsAuth
        }

        /// <summary>Names the file a reader such as RdlxFile opens.</summary>
        public class ConnectInfo
        {
            public ConnectInfo(string filename)
            {
                Filename = filename;
            }

            public string Filename { get; }
        }
    }
}
