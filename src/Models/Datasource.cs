/*
 * Connection settings for one data source, by Type, ClassName and address, with credentials,
 * service-specific values and optional inline data and schema bytes; the static Purify clears the
 * secrets of a whole list in place.
 */
using System.Collections.Generic;
using obviLor.BusinessLogic;

namespace obviLor.Models
{
    public class Datasource
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string ClassName { get; set; }
        public string ConnectionString { get; set; }
        public string Uri { get; set; }
        public string SchemaUri { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string ODataVersion { get; set; }
        public string ODataProtocol { get; set; }
        public string SalesforceToken { get; set; }
        public byte[] Data { get; set; }
        public byte[] SchemaData { get; set; }

        /// <summary>
        /// Hides the passwords of the given data sources, in their connection strings too.
        /// </summary>
        public static void Purify(IEnumerable<Datasource> datasources)
        {
            // A null list is allowed and left as is, so callers can pass unset Datasources
            // properties straight in.
            if (datasources == null)
                return;
            // Each object is changed in place, so every list holding the same instances sees the
            // result; elements must not be null.
            foreach (Datasource ds in datasources)
            {
                ConnectionStringUtil.ObfuscateConnectionString(ds);
                ds.Password = null;
            }
        }
    }
}
