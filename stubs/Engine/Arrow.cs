// Stand-in for the report engine's "Arrow" layer (WindwardArrow.net.windward.arrow.*): data-source infos and profiles,
// the POD (.rdlx) reader, template variables, the auto-tag data loader and the select-variable query runner.
// The real engine is proprietary and not used here; files are read in the plain XML format described in README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kailua.net.windward.utils;
using net.windward.utils.io;
using WindwardArrow.net.windward.arrow.datasource;
using WindwardArrow.net.windward.arrow.interfaces;
using WindwardArrow.net.windward.arrow.schedule;
using WindwardArrow.net.windward.arrow.tools;

namespace WindwardArrow.net.windward.arrow.interfaces
{
    /// <summary>Describes the document a data-source profile is loaded for; the stand-in hands none (null) to callbacks.</summary>
    public interface IDocumentInfo
    {
    }
}

namespace WindwardArrow.net.windward.arrow.datasource
{
    public interface IDataSourceInfo
    {
        string FullName { get; }
    }

    public class DataSourceCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }

    public class DataSourceProfile
    {
        public string Name { get; set; }
        public IDataSourceInfo DataSourceInfo { get; set; }
    }

    public class DataSourceProfileCollection : List<DataSourceProfile>
    {
    }
}

namespace WindwardArrow.net.windward.arrow.datasource.ado
{
    public class AdoDataSourceInfo : IDataSourceInfo
    {
        public string FullName => GetType().FullName;
        public string ConnectionString { get; set; }
        public string FactoryClass { get; set; }
    }
}

namespace WindwardArrow.net.windward.arrow.datasource.json
{
    public class JsonDataSourceInfo : IDataSourceInfo
    {
        public string FullName => GetType().FullName;
        public string Url { get; set; }
        public DataSourceCredentials Credentials { get; set; } = new DataSourceCredentials();
    }
}

namespace WindwardArrow.net.windward.arrow.datasource.xml
{
    public class XmlDataSourceInfo : IDataSourceInfo
    {
        public string FullName => GetType().FullName;
        public string Url { get; set; }
        public string SchemaUrl { get; set; }
        public DataSourceCredentials Credentials { get; set; } = new DataSourceCredentials();
    }
}

namespace WindwardArrow.net.windward.arrow.datasource.odata
{
    public class ODataSourceInfo : IDataSourceInfo
    {
        public string FullName => GetType().FullName;
        public string Url { get; set; }
        public string ConnectionString { get; set; }
        public int Version { get; set; }
        public DataSourceCredentials Credentials { get; set; } = new DataSourceCredentials();
    }
}

namespace WindwardArrow.net.windward.arrow.datasource.salesforce
{
    public class SFDataSourceInfo : IDataSourceInfo
    {
        public string FullName => GetType().FullName;
        public string username { get; set; }
        public string password { get; set; }
        public string securityToken { get; set; }
    }
}

namespace WindwardArrow.net.windward.arrow.datasource.udt
{
    /// <summary>A POD (.rdlx) file: the data sources, variables (parameters) and doclets (body items) it declares.</summary>
    public class RdlxFile
    {
        public RdlxFile(FileUtils.ConnectInfo info)
        {
            EngineFile file;
            using (var stream = File.OpenRead(info.Filename))
                file = EngineFile.Load(stream);
            DataSources = file.DataSources.Select(d => new UdtDataSource(d.Name, d.DataSourceInfo)).ToArray();
            Parameters = file.Variables.Select(v => new UdtVariable(v)).ToArray();
            BodyItems = file.Doclets.ToArray();
        }

        public UdtDataSource[] DataSources { get; }
        public UdtVariable[] Parameters { get; }
        public UdtBodyItem[] BodyItems { get; }
    }

    public class UdtDataSource
    {
        internal UdtDataSource(string name, IDataSourceInfo info)
        {
            Name = name;
            Datasource = info;
        }

        public string Name { get; }
        public IDataSourceInfo Datasource { get; }
    }

    public class UdtVariable
    {
        internal UdtVariable(TemplateVar variable)
        {
            Variable = variable;
        }

        public string Name => Variable.Name;
        public TemplateVar Variable { get; }
    }

    /// <summary>A doclet of a POD file, with the names of the variables and data sources it uses.</summary>
    public class UdtBodyItem
    {
        internal UdtBodyItem(string name, string guid, string[] variables, string[] datasources)
        {
            Name = name;
            UdtGuid = guid;
            Variables = variables;
            Datasources = datasources;
        }

        public string Name { get; }
        public string UdtGuid { get; }
        public string[] Variables { get; }
        public string[] Datasources { get; }
    }
}

namespace WindwardArrow.net.windward.arrow.tools
{
    /// <summary>The variable types; their numbers are what the project stores (1 currency ... 6 text).</summary>
    public enum TemplateVarType
    {
        Currency = 1,
        Date = 2,
        Integer = 3,
        Number = 4,
        Select = 5,
        Text = 6
    }

    public class TemplateVar
    {
        public string Name { get; set; }
        public TemplateVarType VarType { get; set; }
        public bool Required { get; set; }
        public IList<TemplateVariableValue> DefaultValues { get; set; } = new List<TemplateVariableValue>();
        public string Description { get; set; }
    }

    public class TemplateVariableValue
    {
        public TemplateVariableValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    /// <summary>Called for each data-source profile as it loads; returns the profile to use (null drops it).</summary>
    public delegate DataSourceProfile ProfileCallback(string filename, DataSourceProfile profile, Exception ex, IDocumentInfo docinfo);

    public class DocGlobal
    {
        internal DocGlobal(TemplateVar[] templateVars, DataSourceProfileCollection allDataSources)
        {
            TemplateVars = templateVars;
            AllDataSources = allDataSources;
        }

        public TemplateVar[] TemplateVars { get; }
        public DataSourceProfileCollection AllDataSources { get; }
    }

    public static class DocumentDataBuffer
    {
        /// <summary>
        /// Reads a template's auto-tag data (TemplateMetrics.AutoTagData) into its data-source profiles and variables.
        /// haveFields is set when the template declares any. The last two arguments are not used by the stand-in.
        /// </summary>
        public static DocGlobal LoadProfiles(string autoTagData, string templateName, ref bool haveFields, ProfileCallback onProfile,
            object documentInfo, object options)
        {
            var file = EngineFile.Parse(autoTagData);
            var all = new DataSourceProfileCollection();
            foreach (var profile in file.DataSources)
            {
                var used = onProfile == null ? profile : onProfile(templateName, profile, null, null);
                if (used != null)
                    all.Add(used);
            }
            haveFields = file.Variables.Count > 0 || all.Count > 0;
            return new DocGlobal(file.Variables.ToArray<TemplateVar>(), all);
        }
    }
}

namespace WindwardArrow.net.windward.arrow.businessintelligence
{
    public class TemplateVariable : TemplateVar
    {
        public VariableSelect Dataset { get; set; } = new VariableSelect();
    }

    /// <summary>A select variable's query: the data source it runs against and the select (XPath, JSONPath or SQL).</summary>
    public class VariableSelect
    {
        public string DataSource { get; set; }
        public string Select { get; set; }
    }

    public class VariableValuePair
    {
        public VariableValuePair(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public static class SelectResultsUtilities
    {
        /// <summary>
        /// Runs the variable's select against its data source (named by the variable, or the only one there is) and
        /// returns at most maxRows values found. A variable without a select has no values.
        /// </summary>
        public static List<VariableValuePair> GetSelectedData(DataSourceProfileCollection sources, IEnumerable<TemplateVar> allVars,
            TemplateVar variable, string select, int maxRows, bool flag, object options)
        {
            var result = new List<VariableValuePair>();
            if (string.IsNullOrWhiteSpace(select))
                return result;
            var dsName = (variable as TemplateVariable)?.Dataset?.DataSource;
            var profiles = (sources ?? new DataSourceProfileCollection()).Where(p => p?.DataSourceInfo != null).ToList();
            var profile = dsName != null ? profiles.FirstOrDefault(p => p.Name == dsName) : profiles.Count == 1 ? profiles[0] : null;
            if (profile == null)
                throw new ArgumentException("Variable '" + variable?.Name + "': no data source " + (dsName == null ? "is named" : "'" + dsName + "' is declared") + " for its select.");
            foreach (var value in DataLoader.Select(profile.DataSourceInfo, select, maxRows))
                result.Add(new VariableValuePair(value));
            return result;
        }
    }
}
