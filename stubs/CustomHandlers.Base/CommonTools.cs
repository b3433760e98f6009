// Stands in for the SE Manager's custom-handler SDK (Beltarex Intercept), which cannot be had:
// the helpers that handlers share.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;

namespace Beltarex.Intercept.SEManager.CustomHandlers.Base
{
	public class CommonTools
	{
		/// <summary>
		/// Returns the value of a handler setting, or null when it is absent
		/// </summary>
		public static string LoadParameter(NameValueCollection settings, string name)
		{
			return settings[name];
		}

		/// <summary>
		/// Escapes text for a single-quoted JavaScript string
		/// </summary>
		public static string JSEncode(string text)
		{
			return text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
				.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
		}

		/// <summary>
		/// HTML-encodes a stack identifier such as &lt;Main&gt;b__0
		/// </summary>
		public static string EncodeIdentifier(string identifier)
		{
			return HttpUtility.HtmlEncode(identifier);
		}

		/// <summary>
		/// Drops a leading label ending in ": " from a description
		/// </summary>
		public static string RemoveRootNodePrefix(string description)
		{
			int index = description.IndexOf(": ");
			if (index > 0)
				return description.Substring(index + 2);
			return description;
		}

		/// <summary>
		/// Returns the Windows name from the OSVERSIONINFOEX fields
		/// </summary>
		public static string GetWindowsVersion(int major, int minor, int productType, int suiteMask, int metrics, int spMajor, int bitType)
		{
			bool workstation = productType == 1;
			string name;
			string version = major + "." + minor;
			switch (version)
			{
				case "5.0":
					name = "Windows 2000";
					break;
				case "5.1":
					name = "Windows XP";
					break;
				case "5.2":
					if (workstation)
						name = "Windows XP Professional x64 Edition";
					else
						name = metrics != 0 ? "Windows Server 2003 R2" : "Windows Server 2003";
					break;
				case "6.0":
					name = workstation ? "Windows Vista" : "Windows Server 2008";
					break;
				case "6.1":
					name = workstation ? "Windows 7" : "Windows Server 2008 R2";
					break;
				case "6.2":
					name = workstation ? "Windows 8" : "Windows Server 2012";
					break;
				case "6.3":
					name = workstation ? "Windows 8.1" : "Windows Server 2012 R2";
					break;
				case "10.0":
					name = workstation ? "Windows 10" : "Windows Server 2016";
					break;
				default:
					name = "Windows " + version;
					break;
			}
			if (spMajor > 0)
				name += " Service Pack " + spMajor;
			if (bitType == 64)
				name += " 64-bit";
			return name;
		}

		/// <summary>
		/// Returns the troubleshooting data as "name: value" lines
		/// </summary>
		public static string GetTroubleshooting(XmlNode node)
		{
			StringBuilder sb = new StringBuilder();
			if (node != null)
			{
				foreach (XmlNode child in node.ChildNodes)
				{
					if (child.NodeType == XmlNodeType.Element)
						sb.AppendFormat("{0}: {1}\r\n", child.Name, child.InnerText);
				}
			}
			return sb.ToString();
		}
	}

	public class XMLInspector
	{
		/// <summary>
		/// Validates the XML text against the schema; throws an Exception that names the first error
		/// </summary>
		public static void Inspect(Stream xsdStream, string data, string targetNamespace)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.Schemas.Add(targetNamespace, XmlReader.Create(xsdStream));
			settings.ValidationType = ValidationType.Schema;
			settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
			settings.ValidationEventHandler += new ValidationEventHandler(OnValidation);
			using (XmlReader reader = XmlReader.Create(new StringReader(data), settings))
			{
				while (reader.Read())
				{
				}
			}
		}

		private static void OnValidation(object sender, ValidationEventArgs e)
		{
			throw new Exception("Event data is not valid: " + e.Message, e.Exception);
		}
	}

	public class XMLTools
	{
		/// <summary>
		/// Runs the stylesheet over the node and returns the output text
		/// </summary>
		public static string XSLTransform(XmlNode xslt, XmlNode node)
		{
			XslCompiledTransform transform = new XslCompiledTransform();
			transform.Load(xslt);
			StringWriter writer = new StringWriter();
			transform.Transform(node, null, writer);
			return writer.ToString();
		}
	}
}
