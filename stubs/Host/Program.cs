// Stands in for the Beltarex Intercept SE Manager, which cannot be had: creates the XMonitor handler,
// calls Init with name=value settings and runs one of its jobs on a log file as the SE Manager would:
// TransformOnReceive first, as on arrival; then the job on the received text, through the SDK interfaces.
//   dotnet run --project stubs/Host -- <job> <log.xml> [argument…] [name=value…]
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Beltarex.Intercept.SEManager;
using Beltarex.Intercept.SEManager.CustomHandlers.Base;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor;

namespace SEManagerHost
{
	public class Program
	{
		private const string Usage = "usage: <job> <log.xml> [argument...] [name=value...]\n"
			+ "jobs: receive, display, info [utcOffset], basic [utcOffset], location, hash, similar <other.xml>,\n"
			+ "      html [cached], script, chain [computerName], pair <clientEntryData> <serverEntryData>,\n"
			+ "      export html|text, entry <entryID>, pdb, action \"<name>\" [offset], xpath <path>";

		public static int Main(string[] args)
		{
			NameValueCollection settings = new NameValueCollection();
			ArrayList arguments = new ArrayList();
			foreach (string arg in args)
			{
				Match setting = Regex.Match(arg, "^([A-Za-z0-9]+)=(.*)$");
				if (setting.Success)
					settings.Add(setting.Groups[1].Value, setting.Groups[2].Value);
				else
					arguments.Add(arg);
			}
			if (arguments.Count < 2)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			try
			{
				XMonitorHandler handler = new XMonitorHandler();
				handler.Init("XMonitor", "4", settings);
				Console.WriteLine(Format(Run(handler, (string[])arguments.ToArray(typeof(string)))));
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.InnerException != null ? ex.Message + " " + ex.InnerException.Message : ex.Message);
				return 1;
			}
		}

		private static object Run(XMonitorHandler handler, string[] args)
		{
			string job = args[0];
			if (job == "pair")
				return ((IChainConsolidation)handler).IsPair(args[1], args[2]);

			string log = File.ReadAllText(args[1]);
			string argument = args.Length > 2 ? args[2] : null;
			if (job == "xpath")
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(log);
				XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("lg", "http://BeltaRex.com/Intercept/XMonitorLog");
				string xpath = new XMonitorXPathBuilder().TransformPathToXPath(argument);
				XmlNode node = doc.SelectSingleNode(xpath, ns);
				return xpath + Environment.NewLine + (node != null ? node.InnerText : "(no node)");
			}

			IEventClassHandler2 eventHandler = handler;
			string data = eventHandler.TransformOnReceive(log);
			if (job == "receive")
				return data;
			if (job == "pdb")
				return ((IPdbSupport)handler).UpdateEventXML(data, new PdbParser(handler.PdbRootPath));

			eventHandler.CurrentEvent = null;
			if (job == "display" || job == "location" || job == "html")
				data = eventHandler.TransformOnDisplay(data);
			int offset = 0;
			if (argument != null && (job == "info" || job == "basic" || job == "entry"))
				offset = ParseInt(argument);

			switch (job)
			{
				case "display":
					return data;
				case "info":
					return eventHandler.GetEventInfoEx(data, offset);
				case "basic":
					return eventHandler.GetEventInfo(data, offset);
				case "location":
					return ((IExceptionHandler)handler).GetExtentedInfo(data).locationNodes;
				case "hash":
					return ((IEventConsolidation)handler).GetEventHash(data);
				case "similar":
					return ((IEventConsolidation)handler).IsSimilar(data, File.ReadAllText(argument));
				case "html":
					if (argument == "cached")
						((ICacheSupport)handler).EnableCache(new CacheItemUrlCallback(CacheUrl));
					return ((IWebHandler2)handler).GetHtml(data, new HandlerCallback(EventUrl));
				case "script":
					ICacheSupport cache = handler;
					return "content type = " + cache.GetCacheItemContentType(XMonitorHandler.jsClientScript)
						+ Environment.NewLine + cache.GetCacheItemContent(XMonitorHandler.jsClientScript);
				case "chain":
					return ((IChainConsolidation)handler).GetChainEntries(data, argument != null ? argument : Environment.MachineName);
				case "export":
					return ((IExportSupport)handler).GetContent(argument, data);
				case "entry":
					return ((IWebHandler2)handler).GetEntryProperties(offset, data);
				case "action":
					object result = args.Length > 3
						? ((IExtension)handler).DoAction(argument, data, ParseInt(args[3]))
						: ((IExtension)handler).DoAction(argument, data);
					return argument == "appendAlias" ? eventHandler.CurrentEvent.OuterXml : result;
			}
			throw new ArgumentException("unknown job '" + job + "'\n" + Usage);
		}

		private static int ParseInt(string text)
		{
			return int.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
		}

		private static string EventUrl(string kind, string entryID)
		{
			return kind + ".html?entry=" + entryID;
		}

		private static string CacheUrl(string itemName)
		{
			return "cache/" + itemName;
		}

		/// <summary>
		/// A string as it is, a structure one "name = value" line per field or entry
		/// </summary>
		private static string Format(object value)
		{
			StringWriter text = new StringWriter();
			if (value is string || value == null)
				return (string)value;
			if (value is IDictionary)
			{
				ArrayList keys = new ArrayList(((IDictionary)value).Keys);
				keys.Sort();
				foreach (object key in keys)
					text.WriteLine("{0} = {1}", key, ((IDictionary)value)[key]);
			}
			else if (value is IEnumerable)
			{
				foreach (object item in (IEnumerable)value)
					text.WriteLine(Format(item));
			}
			else if (value is EventInfo || value is ChainEntryInfo)
			{
				foreach (System.Reflection.FieldInfo field in value.GetType().GetFields())
				{
					object fieldValue = field.GetValue(value);
					if (fieldValue is IDictionary)
						text.WriteLine(Format(fieldValue));
					else
						text.WriteLine("{0} = {1}", field.Name, fieldValue);
				}
			}
			else
				return value.ToString();
			return text.ToString().TrimEnd();
		}
	}
}
