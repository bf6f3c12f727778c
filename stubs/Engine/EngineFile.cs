// Stand-in for the report engine's template and POD (.rdlx) file reading. The real engine and its formats are
// proprietary and not used; this reads the plain XML format described in README.md (root <template> or <pod>).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using WindwardArrow.net.windward.arrow.businessintelligence;
using WindwardArrow.net.windward.arrow.datasource;
using WindwardArrow.net.windward.arrow.datasource.ado;
using WindwardArrow.net.windward.arrow.datasource.json;
using WindwardArrow.net.windward.arrow.datasource.odata;
using WindwardArrow.net.windward.arrow.datasource.salesforce;
using WindwardArrow.net.windward.arrow.datasource.udt;
using WindwardArrow.net.windward.arrow.datasource.xml;
using WindwardArrow.net.windward.arrow.tools;

namespace WindwardArrow.net.windward.arrow.schedule
{
    /// <summary>A parsed template or POD file: data sources, variables, doclets, pod guids and body text.</summary>
    internal sealed class EngineFile
    {
        internal readonly List<DataSourceProfile> DataSources = new List<DataSourceProfile>();
        internal readonly List<TemplateVariable> Variables = new List<TemplateVariable>();
        internal readonly List<UdtBodyItem> Doclets = new List<UdtBodyItem>();
        internal readonly List<string> PodGuids = new List<string>();
        internal readonly string Body;
        internal readonly string Xml;

        internal static EngineFile Load(Stream stream)
        {
            var doc = new XmlDocument();
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { CloseInput = false }))
                doc.Load(reader);
            return new EngineFile(doc);
        }

        internal static EngineFile Parse(string xml)
        {
            if (xml == null)
                throw new ArgumentNullException(nameof(xml));
            var doc = new XmlDocument();
            using (var reader = XmlReader.Create(new StringReader(xml)))
                doc.Load(reader);
            return new EngineFile(doc);
        }

        private EngineFile(XmlDocument doc)
        {
            var root = doc.DocumentElement;
            if (root.Name != "template" && root.Name != "pod")
                throw new FormatException("Not a template or POD file: the root element is <" + root.Name + ">, not <template> or <pod>.");
            Xml = doc.OuterXml;
            foreach (XmlElement e in root.SelectNodes("datasources/datasource"))
                DataSources.Add(new DataSourceProfile { Name = Required(e, "name"), DataSourceInfo = ReadInfo(e) });
            foreach (XmlElement e in root.SelectNodes("variables/variable"))
                Variables.Add(ReadVariable(e));
            foreach (XmlElement e in root.SelectNodes("doclets/doclet"))
                Doclets.Add(new UdtBodyItem(Required(e, "name"), NormalGuid(Required(e, "guid")), Names(e, "variables"), Names(e, "datasources")));
            foreach (XmlElement e in root.SelectNodes("pods/pod"))
                PodGuids.Add(NormalGuid(Required(e, "guid")));
            Body = root.SelectSingleNode("body")?.InnerText ?? "";
        }

        /// <summary>The description TemplateMetrics.TemplateDatasources gives of one data source.</summary>
        internal static Dictionary<string, string> Describe(DataSourceProfile profile)
        {
            var info = profile.DataSourceInfo;
            var map = new Dictionary<string, string> { { "full-type", info.GetType().Name } };
            switch (info)
            {
                case JsonDataSourceInfo json:
                    map["connectionString"] = json.Url;
                    break;
                case XmlDataSourceInfo xml:
                    map["url"] = xml.Url;
                    break;
            }
            return map;
        }

        private static IDataSourceInfo ReadInfo(XmlElement e)
        {
            var type = Required(e, "type").Trim().ToLowerInvariant();
            switch (type)
            {
                case "sql":
                    return new AdoDataSourceInfo { FactoryClass = Attr(e, "provider") ?? "System.Data.SqlClient", ConnectionString = Required(e, "connectionString") };
                case "xml":
                    return new XmlDataSourceInfo { Url = Required(e, "url"), SchemaUrl = Attr(e, "schemaUrl"), Credentials = Credentials(e) };
                case "json":
                    return new JsonDataSourceInfo { Url = Required(e, "url"), Credentials = Credentials(e) };
                case "odata":
                    var url = Required(e, "url");
                    var version = XmlConvert.ToInt32(Attr(e, "version") ?? "4");
                    var protocol = Attr(e, "protocol") ?? "identity";
                    return new ODataSourceInfo { Url = url, Version = version, Credentials = Credentials(e),
                        ConnectionString = "Url=" + url + ";CommunicationProtocol=" + protocol + ";Version=" + version + ";" };
                case "salesforce":
                    return new SFDataSourceInfo { username = Required(e, "username"), password = Attr(e, "password"), securityToken = Attr(e, "securityToken") };
                default:
                    throw new FormatException("Data source '" + Attr(e, "name") + "' has an unknown type '" + type + "' (sql, xml, json, odata or salesforce).");
            }
        }

        private static TemplateVariable ReadVariable(XmlElement e)
        {
            var name = Required(e, "name");
            int type;
            if (!int.TryParse(Required(e, "type"), out type) || type < 1 || type > 6)
                throw new FormatException("Variable '" + name + "' has type '" + Attr(e, "type") + "': it must be 1 to 6.");
            var required = Attr(e, "required");
            return new TemplateVariable
            {
                Name = name,
                VarType = (TemplateVarType)type,
                Required = required != null && XmlConvert.ToBoolean(required),
                DefaultValues = new List<TemplateVariableValue> { new TemplateVariableValue(Attr(e, "default") ?? "") },
                Description = Attr(e, "description"),
                Dataset = new VariableSelect { DataSource = Attr(e, "datasource"), Select = Attr(e, "select") }
            };
        }

        private static DataSourceCredentials Credentials(XmlElement e)
        {
            return new DataSourceCredentials { Username = Attr(e, "username"), Password = Attr(e, "password"), Domain = Attr(e, "domain") };
        }

        private static string Attr(XmlElement e, string name)
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : null;
        }

        private static string Required(XmlElement e, string name)
        {
            var value = Attr(e, name);
            if (string.IsNullOrWhiteSpace(value))
                throw new FormatException("<" + e.Name + "> needs a " + name + " attribute.");
            return value;
        }

        private static string[] Names(XmlElement e, string name)
        {
            return (Attr(e, name) ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        /// <summary>GUIDs are kept in their hyphenated lower-case form, which is what the project stores and joins on.</summary>
        private static string NormalGuid(string value)
        {
            Guid guid;
            return Guid.TryParse(value.Trim(), out guid) ? guid.ToString() : value.Trim();
        }
    }
}
