/*
 * Checks XMonitorXPathBuilder's paths on web.xml, with the prefix lg bound to the log namespace
 * they use.
 */
using System.Xml;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor;
using Xunit;

namespace XMonitorHandler.Tests
{
	public class XPathBuilderTests
	{
		[Fact]
		public void PathsGiveTheExceptionTypeAndAnIndexedErrorsNumber()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Logs.Read("web.xml"));
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("lg", "http://BeltaRex.com/Intercept/XMonitorLog");
			XMonitorXPathBuilder builder = new XMonitorXPathBuilder();

			Assert.Equal("System.Data.SqlClient.SqlException", doc.SelectSingleNode(builder.ExceptionTypeXPath, ns).InnerText);
			// A dotted member path with an indexed Errors step becomes an XPath. On web.xml it
			// reaches the value 1205.
			string number = builder.TransformPathToXPath("FirstEvent.Exception.Errors[1].Number.Value");
			Assert.Equal("1205", doc.SelectSingleNode(number, ns).InnerText);
		}
	}
}
