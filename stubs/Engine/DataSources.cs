// Stand-in for the report engine's data-source drivers (IReportDataSource and the ADO, XML, JSON, OData and
// Salesforce implementations, datasets). The real drivers are proprietary and not used: these open and read the data
// when the report's ProcessData runs, so bad data or an unreachable source fails the run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using net.windward.api.util;
using net.windward.datasource;
using net.windward.utils.io;
using WindwardArrow.net.windward.arrow.schedule;
using WindwardInterfaces.net.windward.datasource;

namespace WindwardInterfaces.net.windward.api.csharp
{
    public interface IReportDataSource
    {
        /// <summary>The report variables (name to value).</summary>
        IDictionary<string, object> Map { get; set; }

        DataSourceDatasets Datasource { get; }

        /// <summary>Releases what the data source holds open.</summary>
        void Close();
    }
}

namespace WindwardInterfaces.net.windward.datasource
{
    /// <summary>A dataset of a POD: here a doclet that uses the data source.</summary>
    public class DatasetBase
    {
        internal DatasetBase()
        {
        }
    }

    /// <summary>The datasets attached to a data source.</summary>
    public class DataSourceDatasets
    {
        private DatasetBase[] Datasets { get; set; } = new DatasetBase[0];

        public void setDatasets(DatasetBase[] datasets)
        {
            Datasets = datasets ?? new DatasetBase[0];
        }
    }
}

namespace net.windward.datasource
{
    public static class DatasetFactory
    {
        /// <summary>The datasets a POD stream holds for the named data source: the doclets that use it.</summary>
        public static DatasetBase[] ReadPod(Stream pod, string dataSourceName)
        {
            return EngineFile.Load(pod).Doclets.Where(d => d.Datasources.Contains(dataSourceName))
                .Select(d => new DatasetBase()).ToArray();
        }
    }

    /// <summary>Base of the drivers: Open reads the data (called by Report.ProcessData) and throws if it is bad.</summary>
    public abstract class ReportDataSourceBase : WindwardInterfaces.net.windward.api.csharp.IReportDataSource
    {
        public IDictionary<string, object> Map { get; set; }
        public DataSourceDatasets Datasource { get; } = new DataSourceDatasets();

        /// <summary>What the driver keeps open for the report (its streams, its connection) until Close.</summary>
        protected readonly List<IDisposable> Held = new List<IDisposable>();

        internal abstract void Open();

        public void Close()
        {
            foreach (var held in Held)
                held?.Dispose();
            Held.Clear();
        }
    }
}

namespace net.windward.datasource.ado
{
    public class AdoDataSourceImpl : ReportDataSourceBase
    {
        private readonly string providerClassName;
        private readonly string connectionString;

        public AdoDataSourceImpl(string providerClassName, string connectionString)
        {
            this.providerClassName = providerClassName;
            this.connectionString = connectionString;
        }

        internal override void Open()
        {
            Held.Add(DataLoader.Connect(providerClassName, connectionString));
        }
    }
}

namespace net.windward.csharp.xml
{
    public class XmlDataSourceImpl : ReportDataSourceBase
    {
        private readonly Stream data;
        private readonly Stream schema;

        public XmlDataSourceImpl(Stream data, bool flag) : this(data, null, flag) { }

        public XmlDataSourceImpl(Stream data, Stream schema, bool flag)
        {
            this.data = data;
            this.schema = schema;
            Held.Add(data);
            Held.Add(schema);
        }

        internal override void Open()
        {
            DataLoader.ReadXml(data, schema);
        }
    }
}

namespace WindwardReportsDrivers.net.windward.datasource
{
    public class JsonDataSourceImpl : ReportDataSourceBase
    {
        public enum MODE
        {
            /// <summary>The connection string's Url names the JSON document itself.</summary>
            DIRECT
        }

        private readonly Stream data;
        private readonly Dictionary<string, string> connection;

        public JsonDataSourceImpl(Stream data)
        {
            this.data = data;
            Held.Add(data);
        }

        /// <param name="connectionString">"Url=..;Domain=..;Username=..;Password=..;"</param>
        public JsonDataSourceImpl(string connectionString, MODE mode)
        {
            connection = ConnectionStringParser.Parse(connectionString);
        }

        internal override void Open()
        {
            DataLoader.ReadJson(data ?? new MemoryStream(DataLoader.Download(connection)));
        }
    }

    public class ODataDataSourceImpl : ReportDataSourceBase
    {
        private readonly Dictionary<string, string> connection;

        /// <param name="connectionString">"Url=..;Domain=..;Username=..;Password=..;CommunicationProtocol=..;Version=..;"</param>
        public ODataDataSourceImpl(string connectionString)
        {
            connection = ConnectionStringParser.Parse(connectionString);
        }

        internal override void Open()
        {
            DataLoader.ReadAny(DataLoader.Download(connection));
        }
    }

    public class SFDataSourceImpl : ReportDataSourceBase
    {
        private readonly string username;
        private readonly string password;
        private readonly string securityToken;

        public SFDataSourceImpl(string username, string password, string securityToken, bool flag)
        {
            this.username = username;
            this.password = password;
            this.securityToken = securityToken;
        }

        internal override void Open()
        {
            SalesforceClient.Login(username, password, securityToken);
        }
    }
}
