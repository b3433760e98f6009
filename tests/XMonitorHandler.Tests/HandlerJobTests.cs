/*
 * Runs the XMonitor handler through its jobs with the logs of the test folder, mostly by taking a
 * handler from Logs.Start, passing a log from Logs.Read through Logs.Receive, and also through
 * Logs.Display where the job works on displayed data, and then asserting on the returned text,
 * hashtables or info objects. Several tests edit a log by plain string replacement and check which
 * results change and which stay the same. Where one handler runs several jobs on the same data,
 * CurrentEvent is set to null between them.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Beltarex.Intercept.SEManager;
using Beltarex.Intercept.SEManager.CustomHandlers.Base;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor;
using Xunit;
using Handler = Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler;

namespace XMonitorHandler.Tests
{
	/// <summary>
	/// One test for each job of the handler, called as the SE Manager calls it.
	/// </summary>
	public class HandlerJobTests
	{
		/// <summary>
		/// The exception message expected from web.xml has two parts split by ';'. The
		/// excluded-entry test matches its second part, Deadlock.
		/// </summary>
		private const string SqlMessage = "Timeout expired (SQL01);Deadlock";
		/// <summary>
		/// Used as the replacement for the opening &lt;events&gt; tag, so it reopens that tag
		/// itself and puts an extra event with level derived, entryID 100 and an empty stack and
		/// object list ahead of the log's own events. The tests that use it expect the same
		/// exception type or chain hash as without it.
		/// </summary>
		private const string DerivedFirst = "<events><event><entryID>100</entryID><level>derived</level><stack></stack><objects></objects></event>";

		/// <summary>
		/// Builds links such as server.html?entry=201, which the server-link assertion in the HTML
		/// test looks for.
		/// </summary>
		private static string EventUrl(string kind, string entryID)
		{
			return kind + ".html?entry=" + entryID;
		}

		/// <summary>
		/// With this callback the page is expected to reference the client script as
		/// src='cache/jsclientscript' rather than embed it.
		/// </summary>
		private static string CacheUrl(string itemName)
		{
			return "cache/" + itemName;
		}

		/// <summary>
		/// Uses a new handler for each log and WEB01 as the computer name, so entries from
		/// different logs never come from one shared handler.
		/// </summary>
		public static ChainEntryInfo[] Chain(string log)
		{
			Handler handler = Logs.Start();
			return handler.GetChainEntries(Logs.Receive(handler, log), "WEB01");
		}

		/// <summary>
		/// A fresh handler per call means two hashes compared in one test come from independent
		/// handlers and not from one handler's earlier state.
		/// </summary>
		private static string Hash(string log)
		{
			Handler handler = Logs.Start();
			return handler.GetEventHash(Logs.Receive(handler, log));
		}

		[Fact]
		public void InitSettingsReachTheHandler()
		{
			// The alias fills {0} from parameter id. With the value 42 from web.xml, the expected
			// link text is "Orders of 42", with each space written as &#160;.
			string config = Logs.Config("<function name=\"Shop.Data.Orders.Load\" alias=\"Orders of {0}\"><parameter>id</parameter></function>");
			// Logs.Start takes setting names and values in alternating pairs. Here RootPath is
			// expected to come back as PdbRootPath and the other settings to appear as script
			// variables in the page.
			Handler handler = Logs.Start("AliasConfig", config, "pluginPath", "/viewer", "isAdmin", "true", "RootPath", "/pdbs",
				"professionalLicenseLimitation", "true", "professionalLicenseLimitationTemplate", "Professional only");

			string html = handler.GetHtml(Logs.Display(handler, Logs.Read("web.xml")));

			Assert.Contains(">Orders&#160;of&#160;42</a>", html);
			Assert.Contains("var pluginPath = '/viewer';", html);
			Assert.Contains("var isAdmin = true;", html);
			Assert.Contains("var professionalLicenseLimitation = true;", html);
			Assert.Contains("var professionalLicenseLimitationTemplate = \"Professional only\";", html);
			Assert.Equal("/pdbs", handler.PdbRootPath);
		}

		[Fact]
		public void TransformOnReceivePreparesTheObjects()
		{
			XmlDocument doc = Logs.Doc(Logs.Receive(Logs.Start(), Logs.Read("desktop.xml")));

			// Expects object 5020 to lose its userWindowText variable while 5010 keeps it, and no
			// variable named hidden to remain anywhere.
			Assert.Null(doc.SelectSingleNode("//object[objectID='5020']/members/variable[name='userWindowText']"));
			Assert.NotNull(doc.SelectSingleNode("//object[objectID='5010']/members/variable[name='userWindowText']"));
			Assert.Null(doc.SelectSingleNode("//variable[name='hidden']"));
			// The [color] and [size] members of object 5031 are expected to point at objects 5033
			// and 5036.
			Assert.Equal("5033", doc.SelectSingleNode("//object[objectID='5031']/members/variable[name='[color]']/objectID").InnerText);
			Assert.Equal("5036", doc.SelectSingleNode("//object[objectID='5031']/members/variable[name='[size]']/objectID").InnerText);
			Assert.Equal("{00000001-0002-0003-0405-060708090a0b}", Logs.Value(doc, "5014"));
			Assert.Equal("********", Logs.Value(doc, "5013"));
		}

		[Fact]
		public void TransformOnDisplayDescribesThePoints()
		{
			XmlDocument doc = Logs.Doc(Logs.Display(Logs.Start(), Logs.Read("web.xml")));

			// The value of object 1012 is expected as this tick count formatted in the current
			// culture, so the check holds whatever the machine's culture is.
			Assert.Equal(new DateTime(638680000000000000).ToString(CultureInfo.CurrentCulture), Logs.Value(doc, "1012"));
			Assert.Equal("Page: /Shop/Default.aspx", Logs.PointText(doc, "ProcessRequest", "description"));
			Assert.Equal("Shop.Data.Orders.Load(System.Int32 id)", Logs.PointText(doc, "Load", "description"));
			Assert.Equal("1001", doc.SelectSingleNode("//exception/id").InnerText);
			Assert.Equal("System.Data.SqlClient.SqlException", doc.SelectSingleNode("//exception/type").InnerText);
			Assert.Equal(SqlMessage, doc.SelectSingleNode("//exception/description").InnerText);
			// The exception point Load is expected to be styled High and its caller Page_Load
			// Normal.
			Assert.Equal("High", Logs.PointText(doc, "Load", "style"));
			Assert.Equal("Normal", Logs.PointText(doc, "Page_Load", "style"));
			// Putting a derived event first must not change which exception the display reports.
			doc = Logs.Doc(Logs.Display(Logs.Start(), Logs.Read("web.xml").Replace("<events>", DerivedFirst)));
			Assert.Equal("System.Data.SqlClient.SqlException", doc.SelectSingleNode("//exception/type").InnerText);
		}

		[Fact]
		public void GetEventInfoExDescribesTheEvent()
		{
			Handler handler = Logs.Start();
			EventInfoEx info = handler.GetEventInfoEx(Logs.Receive(handler, Logs.Read("web.xml")), 0);

			Assert.Equal("critical", info.Category);
			Assert.Equal("System.Data.SqlClient.SqlException", info.rootNode["exceptionclass"]);
			Assert.Equal(SqlMessage, info.rootNode["message"]);
			Assert.Equal("/Shop/Default.aspx", info.rootNode["name"]);
			Assert.Equal("System.Web.Services.Protocols.SoapHttpClientProtocol.Invoke", info.rootNode["rootfunction"]);
			Assert.Equal("ASPNET", info.rootNode["appType"]);
			Assert.Equal("SHOP\\alice", info.rootNode["user"]);
			Assert.Equal("http://localhost/Stock/Stock.asmx", info.rootNode["externalResources"]);
			Assert.Equal("Windows Server 2008 R2 Service Pack 1 64-bit", info.rootNode["windowsVersion"]);
			// Assert.Equal with an object compares boxed values, so skippedEvents must be stored
			// as an int 2, not as a string or a long. The same holds for hasToBeSkipped and
			// ENTRYID below.
			Assert.Equal(2, info.rootNode["skippedEvents"]);
			Assert.Equal("Shop.Web.dll", info.component);
			Assert.Equal("1.2.0.0", info.componentVersion);
			// Description joins the page name and the exception type with its message, while
			// rootNode's description names the root function and puts the type in brackets.
			Assert.Equal("/Shop/Default.aspx failed with System.Data.SqlClient.SqlException: " + SqlMessage, info.Description);
			Assert.Equal("/Shop/Default.aspx failed in System.Web.Services.Protocols.SoapHttpClientProtocol.Invoke [System.Data.SqlClient.SqlException]", info.rootNode["description"]);
			// Moving the variable from object 3022 to the missing object 3099 leaves no resource
			// value. ResourceMoniker skips null and empty values, and joining an empty list gives
			// "".
			string remoting = Logs.Read("remoting.xml").Replace("<objectID>3022</objectID></variable>", "<objectID>3099</objectID></variable>");
			Assert.Equal("", handler.GetEventInfoEx(Logs.Receive(handler, remoting), 0).rootNode["externalResources"]);
		}

		[Fact]
		public void GetEventInfoExSkipsAnExcludedEntry()
		{
			// An excluded entry of Deadlock matches the second part of the SQL message, so the
			// event is expected to be marked with hasToBeSkipped = 1.
			Handler handler = Logs.Start("AliasConfig", Logs.Config("<excludedEntries><entry>Deadlock</entry></excludedEntries>"));
			EventInfoEx info = handler.GetEventInfoEx(Logs.Receive(handler, Logs.Read("web.xml")), 0);

			Assert.Equal(1, info.rootNode["hasToBeSkipped"]);
		}

		[Fact]
		public void GetEventInfoGivesTheDescriptionAndUtcDate()
		{
			Handler handler = Logs.Start();
			// The utcOffset of 3600 is applied to the log's local date to give the expected UTC
			// date.
			EventInfo info = handler.GetEventInfo(Logs.Receive(handler, Logs.Read("web.xml")), 3600);

			Assert.Equal(new DateTime(2026, 11, 30, 13, 5, 0), info.UtcEventDate);
			Assert.Equal(SqlMessage, info.Description);
		}

		[Fact]
		public void GetExtentedInfoLocatesTheHighPoint()
		{
			Handler handler = Logs.Start();
			// Reads only the first location node, which is expected to be the High point, entry
			// 101.
			Hashtable location = handler.GetExtentedInfo(Logs.Display(handler, Logs.Read("web.xml"))).locationNodes[0];

			Assert.Equal(101, location["ENTRYID"]);
			Assert.Equal("Shop.Data.Orders.Load", location["FUNCTIONNAME"]);
			Assert.Equal("Shop.Data.Orders.Load(System.Int32 id)", location["DESCRIPTION"]);
			Assert.Equal("System.Data.SqlClient.SqlException", location["EXCEPTIONCLASS"]);
			Assert.Equal(SqlMessage, location["EXCEPTIONMESSAGE"]);
		}

		[Fact]
		public void GetEventHashFollowsTheStackNotTheData()
		{
			string log = Logs.Read("web.xml");
			string hash = Hash(log);

			// Changing a variable value from 42 to 43 keeps the hash, but changing an instruction
			// pointer from 12 to 13 changes it, so the hash depends on stack positions and not on
			// data values.
			Assert.Equal(hash, Hash(log.Replace("<value>42</value>", "<value>43</value>")));
			Assert.NotEqual(hash, Hash(log.Replace("<iPointer>12</iPointer>", "<iPointer>13</iPointer>")));
		}

		[Fact]
		public void GetHtmlShowsTheEventWithTheServerLink()
		{
			Handler handler = Logs.Start();
			string html = handler.GetHtml(Logs.Display(handler, Logs.Read("service.xml")), new HandlerCallback(EventUrl));

			Assert.Contains(">System.Web.HttpUnhandledException:</td><td class=\"ExceptionValue\">Item not found<", html);
			Assert.Contains(">Web&#160;Service:&#160;GetStock</a>", html);
			Assert.Contains(">Stock.Services.StockService.GetStock(STRING&#160;item)</a>", html);
			// Expects the script call OD(t0,'A-7') to be rendered in the page for the object.
			Assert.Contains("OD(t0,'A-7');", html);
			Assert.Contains("href=\"server.html?entry=201\"", html);
			Assert.Contains("class=\"Details High\"", html);
			Assert.Contains("OpenContentForHigh();", html);
			// In the page text each backslash of the path is doubled, as in a JavaScript string
			// literal.
			Assert.Contains("W('C:\\\\Stock\\\\bin\\\\Stock.dll')", html);
		}

		[Fact]
		public void GetChainEntriesGivesServerAndClientEntries()
		{
			ChainEntryInfo server = Chain(Logs.Read("service.xml"))[0];
			ChainEntryInfo client = Chain(Logs.Read("web.xml"))[0];
			ChainEntryInfo[] remoting = Chain(Logs.Read("remoting.xml"));
			ChainEntryInfo complus = Chain(Logs.Read("complus.xml"))[0];

			Assert.Equal(ChainEntryType.Server, server.chainEntryType);
			Assert.Equal(201, server.entryID);
			Assert.Equal("STOCK\\svc", server.chainProperties["account"]);
			Assert.Equal(ChainEntryType.Client, client.chainEntryType);
			Assert.Equal(101, client.entryID);
			Assert.Equal("SHOP\\alice", client.chainProperties["account"]);
			// The client call in web.xml and the service in service.xml are expected to share
			// hashCodePermanent but not hashCode.
			Assert.Equal(server.chainProperties["hashCodePermanent"], client.chainProperties["hashCodePermanent"]);
			Assert.NotEqual(server.hashCode, client.hashCode);

			// remoting.xml is expected to give a remote entry followed by a local one, with entry
			// 301 carrying the entryData text "Remoting XMonitor".
			Assert.Equal(ChainEntryType.remote, remoting[0].chainEntryType);
			Assert.Equal(ChainEntryType.local, remoting[1].chainEntryType);
			Assert.Equal(301, remoting[1].entryID);
			Assert.Equal("Remoting XMonitor", remoting[1].entryData);
			Assert.Equal(ChainEntryType.remote, complus.chainEntryType);
			Assert.Equal(401, complus.entryID);
			Assert.Equal("COM+ XMonitor", complus.entryData);
			// The COM+ entry is expected to have an empty account and to share hashCodePermanent
			// with the local remoting entry.
			Assert.Equal("", complus.chainProperties["account"]);
			Assert.Equal(remoting[1].chainProperties["hashCodePermanent"], complus.chainProperties["hashCodePermanent"]);

			string service = Logs.Read("service.xml");
			// The hashCode must not change when a derived event comes first, and must not change
			// when an array element at index 1 pointing at 2002 is added while _e is repointed
			// from 2003 to 2099.
			Assert.Equal(server.hashCode, Chain(service.Replace("<events>", DerivedFirst))[0].hashCode);
			Assert.Equal(remoting[1].hashCode, Chain(Logs.Read("remoting.xml").Replace("<events>", DerivedFirst))[1].hashCode);
			Assert.Equal(server.hashCode, Chain(service.Replace("<objectID>2010</objectID></element>", "<objectID>2010</objectID></element><element><index>1</index><objectID>2002</objectID></element>")
				.Replace("<name>_e</name><objectID>2003</objectID>", "<name>_e</name><objectID>2099</objectID>"))[0].hashCode);
		}

		[Fact]
		public void IsPairComparesWhatFollowsTheFirstBar()
		{
			Handler handler = Logs.Start();

			// Both sides read GetStock|x after their first bar, so they pair. GetStock and
			// GetPrice differ, so those do not, even though both sides are client.
			Assert.True(handler.IsPair("client|GetStock|x", "server|GetStock|x"));
			Assert.False(handler.IsPair("client|GetStock", "client|GetPrice"));
		}

		[Fact]
		public void CacheServesTheScriptThePageReferences()
		{
			Handler handler = Logs.Start();
			handler.EnableCache(new CacheItemUrlCallback(CacheUrl));
			// The null callback means no link URLs are supplied, and the cache enabled just above
			// is what should make the page reference the script instead of containing it.
			string html = handler.GetHtml(Logs.Display(handler, Logs.Read("web.xml")), null);
			string script = handler.GetCacheItemContent(Handler.jsClientScript);
			StringWriter writer = new StringWriter();
			handler.GetCacheItemContent(Handler.jsClientScript, writer);
			MemoryStream stream = new MemoryStream();
			handler.GetCacheItemContent(Handler.jsClientScript, stream);

			Assert.Contains("src='cache/jsclientscript'", html);
			Assert.DoesNotContain("function OD(", html);
			Assert.Equal("application/x-javascript", handler.GetCacheItemContentType(Handler.jsClientScript));
			Assert.Contains("function OD(", script);
			Assert.Equal(script, writer.ToString());
			// The stream overload is decoded as ASCII, so this check expects the script to hold
			// only ASCII characters.
			Assert.Equal(script, Encoding.ASCII.GetString(stream.ToArray()));
		}

		[Fact]
		public void GetContentExportsHtmlAndText()
		{
			Handler handler = Logs.Start();
			string data = Logs.Receive(handler, Logs.Read("web.xml"));
			string text = handler.GetContent("text", data);
			// Cleared so that the HTML export does not start from what the text export left in
			// CurrentEvent.
			handler.CurrentEvent = null;
			string html = handler.GetContent("html", data);

			Assert.Contains("System.Data.SqlClient.SqlException: " + SqlMessage + "\r\n", text);
			Assert.Contains("\r\nPage: /Shop/Default.aspx\r\n", text);
			Assert.Contains("Assembly Path: C:\\Shop\\bin\\Shop.dll", text);
			Assert.Contains("<td class=\"ExceptionType\">System.Data.SqlClient.SqlException:</td>", html);
			Assert.Contains("class=\"TreeNodeHigh\">Shop.Data.Orders.Load(System.Int32 id)</td>", html);
			// The HTML export is expected to show the assembly as its file name and version,
			// Shop.dll, 1.2.0.0.
			Assert.Contains("<td class=\"AssemblyName\">Shop.dll, 1.2.0.0</td>", html);
		}

		[Fact]
		public void GetEntryPropertiesGivesTheWebService()
		{
			Handler handler = Logs.Start();
			// Entry 201 is the server entry of service.xml, and its properties are expected to
			// describe the GetStock web method of Stock.asmx.
			Hashtable properties = handler.GetEntryProperties(201, Logs.Receive(handler, Logs.Read("service.xml")));

			Assert.Equal("GetStock", properties["method"]);
			Assert.Equal("Stock.asmx", properties["serviceName"]);
			Assert.Equal("/Stock/Stock.asmx", properties["path"]);
		}

		[Fact]
		public void DoActionRunsEachAction()
		{
			Handler handler = Logs.Start();
			string data = Logs.Receive(handler, Logs.Read("web.xml"));

			Assert.Equal("agent: 4.2\r\nmode: full\r\n", handler.DoAction("get troubleshooting info", data));
			handler.CurrentEvent = null;
			// The same dateModified is converted with an offset of 3600 to UTC and with an offset
			// of 60 to client format, giving 09:00:00 and 11:00:00 respectively.
			Assert.Contains("<dateModified>2026-11-01T09:00:00</dateModified>", (string)handler.DoAction("dateModified to utc", data, 3600));
			handler.CurrentEvent = null;
			Assert.Contains("<dateModified>2026-11-01 11:00:00</dateModified>", (string)handler.DoAction("dateModified to client format", data, 60));
			// getCartridgeNames needs no event data and is expected to return the three names in
			// this order.
			Assert.Equal(new string[] { "ReportService", "BizTalk", "SharePoint" }, handler.DoAction("getCartridgeNames"));
			handler.CurrentEvent = null;
			// appendAlias returns nothing checked here. The test instead reads the aliased
			// description from CurrentEvent, which the handler is expected to fill.
			handler.DoAction("appendAlias", data);
			Assert.Equal("Page: /Shop/Default.aspx", Logs.PointText(handler.CurrentEvent, "ProcessRequest", "description"));
			handler.CurrentEvent = null;
			IDictionary resources = (IDictionary)handler.DoAction("getExternalResources", data);
			Assert.Equal("http://localhost/Stock/Stock.asmx", resources["externalResources"]);
			// Unlike rootNode's rootfunction in the event info, this value is expected to include
			// the parameter list.
			Assert.Equal("System.Web.Services.Protocols.SoapHttpClientProtocol.Invoke(STRING methodName,STRING absoluteUri)", resources["rootfunction"]);
		}

		[Fact]
		public void ObfuscatorCheckingCleansIdentifierTags()
		{
			string data = "<method>a<b>\tc\n</method><![CDATA[<x>\t]]><value>\t</value>";

			// Inside method, each of <, >, tab and newline becomes one underscore, turning
			// a<b>\tc\n into a_b__c_. The CDATA section and the value element are expected to stay
			// unchanged.
			Assert.Equal("<method>a_b__c_</method><![CDATA[<x>\t]]><value>\t</value>", new EventHTML().ObfuscatorChecking(data));
		}

		[Fact]
		public void LoadOpenSourceScriptGivesOpenSource()
		{
			Assert.Contains("function OpenSource(file, line)", new EventHTML().LoadOpenSourceScript());
		}
	}
}
