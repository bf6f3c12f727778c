/*
 * Validates the license key held in the WindwardReports configuration section and, once it passes,
 * publishes it to the Java runtime as the wr.license system property. Check reads the raw key,
 * Base64-decodes it, passes it through cipher.decryptString and parses the result as XML. It then
 * checks the product, CPU count and version, and only after that sets the property, so a rejected
 * key is never published. Each failure is a LicenseException with its own numeric code.
 */
using java.lang;
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web.Configuration;
using System.Xml;
using WrCipher;
using Properties = java.util.Properties;
using net.windward.util;

namespace obviLor.BusinessLogic
{
	public class LicenseChecker
	{
        public const int MAJOR_VERSION = 14;

		public static void Check()
		{
			var license = ReadLicense();
			if (string.IsNullOrWhiteSpace(license))
			{
				throw new LicenseException(1, "There is no license key.");	// no key tag
			}

			// LoadLicenseXml must succeed before CheckLicense can run, and SetJavaLicenseProperty
			// is reached only if no check threw.
			CheckLicense(LoadLicenseXml(license));
			SetJavaLicenseProperty(license);
		}

		private static void CheckLicense(XmlDocument license)
		{
			var node = license.SelectSingleNode("/windward/license/key[@ex-product='javelin']");
			if (null == node)
			{
				throw new LicenseException(2, "The license is for different product.");
			}

			// if there is a CPU attribute, it is number of CPU's allowed. If not, no limit.
			node = license.SelectSingleNode("/windward/license/key/@numCPUs");
			if (null != node)
			{
				var num = System.Environment.ProcessorCount;
				// Example: numCPUs of 4 on an 8-processor machine throws code 17. A value that is
				// not an integer fails int.Parse with a FormatException instead.
				if (int.Parse(node.Value) < num)
				{
					throw new LicenseException(17, "The license does not support the number of CPU's for the installation machine. Liscense is for " + int.Parse(node.Value)
						+ " and this machine has " + num + ".");
				}
			}

			// if there is a version element, the product's major version must not be later than it.
			node = license.SelectSingleNode("/windward/license/version");
			if (null != node)
			{
				var ver = node.FirstChild.Value;
				var arVer = ver.Split('.');
				// Only the part before the first dot counts. "13.2" gives 13, which is below
				// MAJOR_VERSION 14 and throws code 11, while "15.0" passes.
				var majorVersion = int.Parse(arVer[0]);
				if (majorVersion < MAJOR_VERSION) // check major version
				{
				    throw new LicenseException(11, "This product is a later version that the license supports.");
				}
			}
		}

		private static XmlDocument LoadLicenseXml(string license)
		{
			try
			{
				var doc = new XmlDocument();
				var ar = System.Convert.FromBase64String(license);
				var licenseXml = cipher.decryptString(ar);
				var unicode = new UTF8Encoding();
				
				doc.Load(new System.IO.MemoryStream(unicode.GetBytes(licenseXml)));

				return doc;
			}
			catch (System.Exception)
			{
				// Bad Base64, a decryption failure and unparsable XML are all reported as the same
				// code 7.
				throw new LicenseException(7, "The xml in the license file was malformed.");
			}
		}

		private static void SetJavaLicenseProperty(string license)
		{
			var prop = java.lang.System.getProperties();
			prop.put("wr.license", license);
			java.lang.System.setProperties(prop);
		}

		private static string ReadLicense()
		{
			var obj = WebConfigurationManager.GetSection("WindwardReports");
			NameValueCollection map = null;
			if (null != obj)
			{
				map = (NameValueCollection) (obj);
			}
			if (map == null)
				return null;
			return map["license"];
		}
	}
}
