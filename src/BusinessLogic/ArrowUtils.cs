/*
 * Turns a datasource description object into a Datasource model by testing its concrete type in a
 * fixed order: ADO, JSON, XML, OData, then Salesforce. The first match wins; it copies that kind's
 * connection fields and adds a type string. Any other type ends in an ArgumentException naming
 * dsi.FullName.
 */
using obviLor.Models;
using WindwardArrow.net.windward.arrow.datasource;
using WindwardArrow.net.windward.arrow.datasource.ado;
using WindwardArrow.net.windward.arrow.datasource.json;
using WindwardArrow.net.windward.arrow.datasource.odata;
using WindwardArrow.net.windward.arrow.datasource.salesforce;
using WindwardArrow.net.windward.arrow.datasource.xml;

namespace obviLor.BusinessLogic
{
	public static class ArrowUtils
	{
		/// <summary>
		/// These type strings are the keys that ReportGenerator.DatasourceBuilderMap dispatches on,
		/// so changing one breaks the generator's lookup for that kind of source.
		/// </summary>
		private const string ADO_TYPE = "sql";
		private const string JSON_TYPE = "json";
		private const string XML_TYPE = "xml";
		private const string SF_TYPE = "salesforce";
		private const string ODATA_TYPE = "odata";

		public static Datasource DSInfoToDatasource(string name, IDataSourceInfo dsi)
		{
			var datasource = new Datasource();
			var adoDSI = dsi as AdoDataSourceInfo;
			ODataSourceInfo odataDSI;
			SFDataSourceInfo sfDSI;
			
			if (null != adoDSI)
			{
				return new Datasource { Name = name, ConnectionString = adoDSI.ConnectionString, Type = ADO_TYPE, ClassName = adoDSI.FactoryClass };
			}

			var jsonDSI = dsi as JsonDataSourceInfo;
			if (null != jsonDSI)
			{
				return new Datasource { Name = name, Uri = jsonDSI.Url, Type = JSON_TYPE,
					Username = jsonDSI.Credentials.Username, Password = jsonDSI.Credentials.Password, Domain = jsonDSI.Credentials.Domain };
			}

			var xmlDSI = dsi as XmlDataSourceInfo;
			if (null != xmlDSI)
			{
				return new Datasource { Name = name, Uri = xmlDSI.Url, Type = XML_TYPE,
					Username = xmlDSI.Credentials.Username, Password = xmlDSI.Credentials.Password, Domain = xmlDSI.Credentials.Domain, SchemaUri = xmlDSI.SchemaUrl };
			}

			odataDSI = dsi as ODataSourceInfo;
			if (null != odataDSI)
			{
				// OData keeps no protocol field of its own, so the protocol is pulled out of its
				// connection string by the CommunicationProtocol key. The version is stored as
				// text, and ReportGenerator parses it back.
				return new Datasource { Name = name, Uri = odataDSI.Url, Type = ODATA_TYPE,
					Username = odataDSI.Credentials.Username, Password = odataDSI.Credentials.Password, Domain = odataDSI.Credentials.Domain,
					ODataProtocol = net.windward.util.StringUtils.getConnectionStringProperty(odataDSI.ConnectionString, "CommunicationProtocol"), ODataVersion = odataDSI.Version.ToString() };
			}
			
			sfDSI = dsi as SFDataSourceInfo;
			if (null != sfDSI)
				return new Datasource
				       {
					       Name = name, Type = SF_TYPE, Uri = sfDSI.username, Username = sfDSI.username, Password = sfDSI.password, SalesforceToken = sfDSI.securityToken
				       };

			throw new System.ArgumentException("cannot determine type of datasource: " + dsi.FullName);
		}
	}
}
