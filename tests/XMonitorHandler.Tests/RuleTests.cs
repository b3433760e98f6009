/*
 * Each test builds a log from a file in the Logs folder, mostly by string replacement on its XML,
 * starts a handler with name/value settings and checks what GetEventInfo, GetEventInfoEx or the
 * transforms return. The replacements depend on exact text in those files: if a search string is
 * absent, the log is left as it was. Remoting and COM+ chain entries come from
 * HandlerJobTests.Chain, whose hash codes are compared across variants of one log. The validation
 * test passes raw log text, so it never goes through TransformOnReceive.
 */
using System;
using System.Xml;
using Beltarex.Intercept.SEManager;
using Xunit;
using Handler = Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler;

namespace XMonitorHandler.Tests
{
	/// <summary>
	/// The rules, branches and error paths that the jobs rest on.
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// The settings pair up as name, value. The log is received and its document released
		/// before GetEventInfoEx reads event 0.
		/// </summary>
		private static EventInfoEx Info(string log, params string[] settings)
		{
			Handler handler = Logs.Start(settings);
			return handler.GetEventInfoEx(Logs.Receive(handler, log), 0);
		}

		/// <summary>
		/// Adds one stackPoint as the last child of stack, with ID 1, module App.exe and a single
		/// parameter linked to objectID 7002. For example, ("App", "Program", "Main", "request")
		/// adds App.Program.Main taking request.
		/// </summary>
		private static string WithRoot(string ns, string cls, string method, string parameter)
		{
			return Logs.Read("minimal.xml").Replace("</stack>", "<stackPoint><ID>1</ID><namespace>" + ns + "</namespace><class>" + cls
				+ "</class><method>" + method + "</method><module>App.exe</module><iPointer>0</iPointer><parameters><variable><name>"
				+ parameter + "</name><objectID>7002</objectID></variable></parameters></stackPoint></stack>");
		}

		[Theory]
		[InlineData("App", "Worker", "Start", "ReportingServicesLibrary.dll", "ReportService")]
		[InlineData("App", "Worker", "Start", "Microsoft.BizTalk.Interop.dll", "BizTalk")]
		[InlineData("Microsoft.SharePoint.WebControls", "Part", "Render", "App.exe", "SharePoint")]
		[InlineData("System.Web.Services.Protocols", "LogicalMethodInfo", "Invoke", "App.exe", "WebService")]
		[InlineData("System.Web.UI", "Page", "ProcessRequest", "App.exe", "ASPNET")]
		[InlineData("Shop.Controllers", "HomeController", "Execute", "App.exe", "ASPNET")]
		[InlineData("System.Runtime.Remoting.Channels", "ChannelServices", "DispatchMessage", "App.exe", "Remoting")]
		[InlineData("System.EnterpriseServices", "ServicedComponentProxy", "LocalInvoke", "App.exe", "Com")]
		[InlineData("System.Windows.Forms", "Control", "OnClick", "App.exe", "WinForm")]
		[InlineData("App", "Program", "Main", "App.exe", "Executable")]
		public void ApplicationTypeComesFromCartridgeOrRoot(string ns, string cls, string method, string module, string appType)
		{
			// Only the Execute row takes a parameter named MVC Controller, and with it
			// Shop.Controllers.HomeController.Execute is expected to give ASPNET.
			string parameter = method == "Execute" ? "MVC Controller" : "request";
			// The added point holds App.exe in a module element, not a name element, so this only
			// renames other name elements equal to App.exe.
			string log = WithRoot(ns, cls, method, parameter).Replace("<name>App.exe</name>", "<name>" + module + "</name>");

			// The first two rows share the root App.Worker.Start, yet the module alone sets their
			// type. The same root namespace in App.exe with Program.Main gives Executable.
			Assert.Equal(appType, Info(log).rootNode["appType"]);
		}

		[Theory]
		[InlineData("service.xml", "", "Item not found")]
		[InlineData("minimal.xml", "", "Bad state")]
		[InlineData("minimal.xml", "<name>_message</name>", "System.InvalidOperationException")]
		public void ErrorDescriptionFollowsTheExceptionKind(string name, string messageMember, string expected)
		{
			string log = Logs.Read(name);
			if (messageMember.Length > 0)
			{
				// Renaming the _message member leaves the description as the exception's type
				// name, System.InvalidOperationException.
				log = log.Replace(messageMember, "<name>_other</name>");
			}
			Handler handler = Logs.Start();

			Assert.Equal(expected, handler.GetEventInfo(Logs.Receive(handler, log), 0).Description);
		}

		[Fact]
		public void LongTextsAreCut()
		{
			// The path value becomes "/" plus 300 characters and the message 200 characters, and
			// the members link moves from 7002 to 7003.
			string log = WithRoot("System.Web.UI", "Page", "ProcessRequest", "path")
				.Replace("<value>Bad state</value>", "<value>/" + new string('p', 300) + "</value>")
				.Replace("<value>k1</value>", "<value>" + new string('m', 200) + "</value>")
				.Replace("<objectID>7002</objectID></variable></members>", "<objectID>7003</objectID></variable></members>");
			Handler handler = Logs.Start();
			string data = Logs.Receive(handler, log);
			// Info starts a second handler, so data and info come from separate handlers.
			EventInfoEx info = Info(log);

			// GetEventInfo cuts the message to 150 characters with no trailing "...".
			Assert.Equal(new string('m', 150), handler.GetEventInfo(data, 0).Description);
			Assert.Equal(255, ((string)info.rootNode["name"]).Length);
			Assert.Equal(255, info.Description.Length);
			// GetEventInfoEx cuts the path and the message, each ending in "...", and the whole
			// description comes to exactly 255 characters.
			Assert.Contains("p... failed with System.InvalidOperationException: m", info.Description);
			Assert.EndsWith("m...", info.Description);
			Assert.True(((string)info.rootNode["description"]).Length <= 255);
		}

		[Theory]
		[InlineData("field", "********", "my secret here")]
		[InlineData("value", "k1", "my ### here")]
		[InlineData("all", "********", "my ### here")]
		public void HiddenRulesMaskByType(string type, string keyValue, string text)
		{
			// The rule matches "secret". Type field masks 7003 as ******** and leaves the text
			// alone, value rewrites the 7002 text only, and all does both.
			Handler handler = Logs.Start("AliasConfig", Logs.Config("<hiddenRules><hiddenRule regex=\"secret\" replacement=\"###\" type=\"" + type + "\"/></hiddenRules>"));
			XmlDocument doc = Logs.Doc(Logs.Receive(handler, Logs.Read("minimal.xml").Replace("Bad state", "my secret here")));

			Assert.Equal(keyValue, Logs.Value(doc, "7003"));
			Assert.Equal(text, Logs.Value(doc, "7002"));
		}

		[Fact]
		public void AliasesHideFunctionsAndTakeParametersAndTypes()
		{
			// The first entry hides OnLoad. In Page_Load, {0} takes the path parameter of the
			// ProcessRequest frame. In Orders.Load, this: and type:id give the class name and the
			// id parameter's type.
			string config = Logs.Config("<function name=\"System.Web.UI.Control.OnLoad\" hide=\"true\"/>"
				+ "<function name=\"Shop.Web.Default.Page_Load\" alias=\"Load of {0}\"><parameter from=\"System.Web.UI|Page|ProcessRequest\">path</parameter></function>"
				+ "<function name=\"Shop.Data.Orders.Load\" alias=\"{0} by {1}\"><parameter>this:</parameter><parameter>type:id</parameter></function>");
			XmlDocument doc = Logs.Doc(Logs.Display(Logs.Start("AliasConfig", config), Logs.Read("web.xml")));

			Assert.Null(doc.SelectSingleNode("//stackPoint[method='OnLoad']"));
			Assert.Equal("Load of /Shop/Default.aspx", Logs.PointText(doc, "Page_Load", "description"));
			Assert.Equal("Shop.Data.Orders by System.Int32", Logs.PointText(doc, "Load", "description"));
		}

		[Theory]
		[InlineData(null, "Low")]
		[InlineData("Shop;System.Web.UI", "Normal")]
		public void StylesMarkAlarmAndLowOrVisiblePoints(string visibleNamespaces, string style)
		{
			// A null VisibleNamespaces yields Low for OnLoad, and listing Shop and System.Web.UI
			// yields Normal. OnError is Alarm in both.
			XmlDocument doc = Logs.Doc(Logs.Display(Logs.Start("VisibleNamespaces", visibleNamespaces), Logs.Read("web.xml")));

			Assert.Equal("Alarm", Logs.PointText(doc, "OnError", "style"));
			Assert.Equal(style, Logs.PointText(doc, "OnLoad", "style"));
		}

		[Fact]
		public void RemotingObjectUriFallsBackToTheHandlerPath()
		{
			string log = Logs.Read("remoting.xml");
			// Only the objectURI parameter is renamed, so its object 3012 stays in the log.
			string withoutUri = log.Replace("<name>objectURI</name><objectID>3012</objectID>", "<name>other</name><objectID>3012</objectID>");

			string withUri = HandlerJobTests.Chain(log)[0].hashCode;

			Assert.Equal(withUri, HandlerJobTests.Chain(withoutUri)[0].hashCode);
			// Changing /Bank.rem changes the hash, so without objectURI the path value feeds the
			// hash.
			Assert.NotEqual(withUri, HandlerJobTests.Chain(withoutUri.Replace("<value>/Bank.rem</value>", "<value>/Vault.rem</value>"))[0].hashCode);
		}

		[Fact]
		public void ComPlusEventWithoutLocalInvokeOrSystemFramesUsesItsFirstPoint()
		{
			ChainEntryInfo[] entries = HandlerJobTests.Chain(Logs.Read("minimal.xml"));
			// In complus.xml, Post becomes Run to give the server side whose hash the minimal.xml
			// client entry must match.
			ChainEntryInfo server = HandlerJobTests.Chain(Logs.Read("complus.xml").Replace("<value>Post</value>", "<value>Run</value>"))[0];

			Assert.Single(entries);
			Assert.Equal(ChainEntryType.remote, entries[0].chainEntryType);
			Assert.Equal(701, entries[0].entryID);
			Assert.Equal("COM+ XMonitor", entries[0].entryData);
			Assert.Equal(server.hashCode, entries[0].hashCode);
			// A WebForm root with no COM+ frames gives no chain entry.
			Assert.Empty(HandlerJobTests.Chain(WithRoot("System.Web.UI", "Page", "ProcessRequest", "path")));
		}

		[Theory]
		[InlineData("lg:log", "lg:journal")]
		[InlineData("<source>WEB01</source>", "<origin>WEB01</origin>")]
		[InlineData("<level>unhandled</level>", "<level>fatal</level>")]
		public void ValidationRefusesAnotherShape(string find, string replace)
		{
			// Each row changes one thing: the namespace prefix, the source element name or the
			// level value.
			string log = Logs.Read("web.xml").Replace(find, replace);
			Handler handler = Logs.Start();

			Assert.ThrowsAny<Exception>(delegate { handler.GetEventInfoEx(log, 0); });
			Assert.ThrowsAny<Exception>(delegate { handler.GetEventInfo(log, 0); });
		}
	}
}
