using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using Handler = Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler;

namespace XMonitorHandler.Tests
{
	/// <summary>
	/// The test logs, and a handler started as the SE Manager starts it.
	/// </summary>
	public static class Logs
	{
		public static string Read(string name)
		{
			// The logs are read from a Logs folder beside the test assembly, so they must be in
			// the build output.
			return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", name));
		}

		public static Handler Start(params string[] settings)
		{
			NameValueCollection values = new NameValueCollection();
			// Arguments are name, value pairs; a trailing name without a value is dropped.
			for (int i = 0; i + 1 < settings.Length; i += 2)
			{
				values.Add(settings[i], settings[i + 1]);
			}
			Handler handler = new Handler();
			// Uses the same event class and version the host passes to Init.
			handler.Init("XMonitor", "4", values);
			return handler;
		}

		/// <summary>
		/// The text the SE Manager stores for a log: TransformOnReceive's output, the document then released
		/// </summary>
		public static string Receive(Handler handler, string log)
		{
			string received = handler.TransformOnReceive(log);
			// Cleared as the host clears it after TransformOnReceive, so later calls start from
			// the returned text.
			handler.CurrentEvent = null;
			return received;
		}

		/// <summary>
		/// The text shown for a log: received, then TransformOnDisplay's output; the document is kept
		/// </summary>
		public static string Display(Handler handler, string log)
		{
			return handler.TransformOnDisplay(Receive(handler, log));
		}

		/// <summary>
		/// Writes an alias configuration to a file of its own and returns its path
		/// </summary>
		public static string Config(string functions)
		{
			// GetTempFileName creates a new empty file under a unique name, which is then
			// overwritten, so each configuration has its own path.
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<functions>" + functions + "</functions>");
			return path;
		}

		public static string Value(XmlNode doc, string objectID)
		{
			// The ID goes inside quotes in the XPath, so it must not contain an apostrophe. A
			// missing node ends in a NullReferenceException rather than an assert failure.
			return doc.SelectSingleNode("//object[objectID='" + objectID + "']/value").InnerText;
		}

		public static string PointText(XmlNode doc, string method, string element)
		{
			// Likewise, a method name with an apostrophe breaks the XPath, and no matching
			// stackPoint throws NullReferenceException.
			return doc.SelectSingleNode("//stackPoint[method='" + method + "']/" + element).InnerText;
		}

		public static XmlDocument Doc(string text)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(text);
			return doc;
		}
	}
}
