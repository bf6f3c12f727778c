// Stand-in for the report engine's data access (reading XML, JSON and OData documents, ADO.NET queries and the
// Salesforce SOAP API) used by its drivers and select variables. The real engine is proprietary and not used.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using net.windward.api.util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WindwardArrow.net.windward.arrow.datasource;
using WindwardArrow.net.windward.arrow.datasource.ado;
using WindwardArrow.net.windward.arrow.datasource.json;
using WindwardArrow.net.windward.arrow.datasource.odata;
using WindwardArrow.net.windward.arrow.datasource.salesforce;
using WindwardArrow.net.windward.arrow.datasource.xml;

namespace net.windward.utils.io
{
    internal static class DataLoader
    {
        /// <summary>Downloads a URL (http(s), file, ...), with network credentials when a user name is given.</summary>
        internal static byte[] Download(string url, string username, string password, string domain)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("The data source names no URL.");
            using (var client = new WebClient())
            {
                if (!string.IsNullOrEmpty(username))
                    client.Credentials = new NetworkCredential(username, password, domain ?? "");
                return client.DownloadData(url);
            }
        }

        internal static byte[] Download(Dictionary<string, string> connection)
        {
            return Download(ConnectionStringParser.Get(connection, "Url"), ConnectionStringParser.Get(connection, "Username"),
                ConnectionStringParser.Get(connection, "Password"), ConnectionStringParser.Get(connection, "Domain"));
        }

        /// <summary>Parses an XML document, validating it against the XSD schema when one is given.</summary>
        internal static XmlDocument ReadXml(Stream data, Stream schema)
        {
            var settings = new XmlReaderSettings();
            if (schema != null)
            {
                settings.Schemas.Add(null, XmlReader.Create(schema));
                settings.ValidationType = ValidationType.Schema;
            }
            var doc = new XmlDocument();
            using (var reader = XmlReader.Create(data, settings))
                doc.Load(reader);
            return doc;
        }

        internal static JToken ReadJson(Stream data)
        {
            using (var reader = new JsonTextReader(new StreamReader(data)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                if (reader.Read())
                    throw new JsonReaderException("Unexpected content after the JSON document.");
                return token;
            }
        }

        /// <summary>Reads an XML or a JSON document, telling them apart by the first character.</summary>
        internal static object ReadAny(byte[] data)
        {
            var text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (text.StartsWith("<"))
                return ReadXml(new MemoryStream(data), null);
            return ReadJson(new MemoryStream(data));
        }

        internal static DbConnection Connect(string providerClassName, string connectionString)
        {
            var connection = DbProviderFactories.GetFactory(providerClassName).CreateConnection();
            try
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>Runs a select against a data source: XPath (XML), JSONPath (JSON, OData), SQL (ADO) or SOQL (Salesforce).</summary>
        internal static List<string> Select(IDataSourceInfo info, string select, int maxRows)
        {
            switch (info)
            {
                case AdoDataSourceInfo ado:
                    return SelectSql(ado.FactoryClass, ado.ConnectionString, select, maxRows);
                case XmlDataSourceInfo xml:
                    var schema = string.IsNullOrEmpty(xml.SchemaUrl) ? null : new MemoryStream(Download(xml.SchemaUrl, xml.Credentials.Username, xml.Credentials.Password, xml.Credentials.Domain));
                    return Select(ReadXml(new MemoryStream(Download(xml.Url, xml.Credentials.Username, xml.Credentials.Password, xml.Credentials.Domain)), schema), select, maxRows);
                case JsonDataSourceInfo json:
                    return Select(ReadJson(new MemoryStream(Download(json.Url, json.Credentials.Username, json.Credentials.Password, json.Credentials.Domain))), select, maxRows);
                case ODataSourceInfo odata:
                    return Select(ReadAny(Download(odata.Url, odata.Credentials.Username, odata.Credentials.Password, odata.Credentials.Domain)), select, maxRows);
                case SFDataSourceInfo sf:
                    return SalesforceClient.Query(sf.username, sf.password, sf.securityToken, select, maxRows);
                default:
                    throw new ArgumentException("Unknown data source type: " + info?.FullName);
            }
        }

        /// <summary>The values an XPath (XmlDocument) or JSONPath (JToken) select finds in a document.</summary>
        internal static List<string> Select(object data, string select, int maxRows)
        {
            var values = new List<string>();
            if (data is XmlDocument doc)
            {
                var result = doc.CreateNavigator().Evaluate(select);
                if (result is XPathNodeIterator nodes)
                {
                    while (values.Count < maxRows && nodes.MoveNext())
                        values.Add(nodes.Current.Value);
                }
                else
                    values.Add(Convert.ToString(result, CultureInfo.InvariantCulture));
                return values;
            }
            foreach (var token in ((JToken)data).SelectTokens(select).Take(maxRows))
            {
                if (token is JValue value)
                {
                    if (value.Value != null)
                        values.Add(Convert.ToString(value.Value, CultureInfo.InvariantCulture));
                }
                else
                    values.Add(token.ToString(Newtonsoft.Json.Formatting.None));
            }
            return values;
        }

        /// <summary>The first column of the rows the SQL returns (nulls skipped).</summary>
        internal static List<string> SelectSql(string providerClassName, string connectionString, string sql, int maxRows)
        {
            var values = new List<string>();
            using (var connection = Connect(providerClassName, connectionString))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (values.Count < maxRows && reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                            values.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture));
                    }
                }
            }
            return values;
        }
    }

    /// <summary>The Salesforce partner SOAP API: login, and a SOQL query whose first selected field gives the values.</summary>
    internal static class SalesforceClient
    {
        private const string LoginUrl = "https://login.salesforce.com/services/Soap/u/48.0";
        private const string PartnerNs = "urn:partner.soap.sforce.com";
        private const string ObjectNs = "urn:sobject.partner.soap.sforce.com";

        /// <summary>Logs in and returns the server URL and session id; a refused login throws.</summary>
        internal static Tuple<string, string> Login(string username, string password, string securityToken)
        {
            var doc = Call(LoginUrl, "login", null, "<login xmlns=\"" + PartnerNs + "\"><username>" + SecurityElement.Escape(username)
                + "</username><password>" + SecurityElement.Escape(password + securityToken) + "</password></login>");
            return Tuple.Create(doc.GetElementsByTagName("serverUrl", PartnerNs)[0].InnerText, doc.GetElementsByTagName("sessionId", PartnerNs)[0].InnerText);
        }

        internal static List<string> Query(string username, string password, string securityToken, string soql, int maxRows)
        {
            var session = Login(username, password, securityToken);
            var doc = Call(session.Item1, "query", session.Item2, "<query xmlns=\"" + PartnerNs + "\"><queryString>" + SecurityElement.Escape(soql) + "</queryString></query>");
            var field = Regex.Match(soql, @"^\s*select\s+([\w.]+)", RegexOptions.IgnoreCase).Groups[1].Value.Split('.').Last();
            var values = new List<string>();
            foreach (XmlElement record in doc.GetElementsByTagName("records", PartnerNs))
            {
                var cell = record.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.NamespaceURI == ObjectNs
                    && string.Equals(e.LocalName, field, StringComparison.OrdinalIgnoreCase));
                if (cell != null && values.Count < maxRows)
                    values.Add(cell.InnerText);
            }
            return values;
        }

        private static XmlDocument Call(string url, string action, string sessionId, string body)
        {
            var header = sessionId == null ? "" : "<soapenv:Header><SessionHeader xmlns=\"" + PartnerNs + "\"><sessionId>"
                + SecurityElement.Escape(sessionId) + "</sessionId></SessionHeader></soapenv:Header>";
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=UTF-8";
                client.Headers["SOAPAction"] = action;
                var doc = new XmlDocument();
                doc.LoadXml(client.UploadString(url, "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\">"
                    + header + "<soapenv:Body>" + body + "</soapenv:Body></soapenv:Envelope>"));
                return doc;
            }
        }
    }
}
