using System;
using System.Collections.Specialized;
using System.IO;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor;

namespace XMonitorHandler.Tests
{
	/// <summary>
	/// The test logs, and a handler started as the SE Manager starts it.
	/// </summary>
	public static class Logs
	{
		public static string Read(string name)
		{
			return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", name));
		}

		public static Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler Start(params string[] settings)
		{
			NameValueCollection values = new NameValueCollection();
			for (int i = 0; i + 1 < settings.Length; i += 2)
			{
				values.Add(settings[i], settings[i + 1]);
			}
			Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler handler = new Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler();
			handler.Init("XMonitor", "4", values);
			return handler;
		}

		/// <summary>
		/// The text the SE Manager stores for a log: TransformOnReceive's output, the document then released
		/// </summary>
		public static string Receive(Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler handler, string log)
		{
			string received = handler.TransformOnReceive(log);
			handler.CurrentEvent = null;
			return received;
		}
	}
}
