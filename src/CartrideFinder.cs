/*
 * Detects which hosting application produced an event log by trying a fixed list of detectors in
 * order. Each detector first tests stack point namespaces with its own XPath. It then falls back
 * to the base check, which looks for a module name containing one of its evidence strings.
 * FindAppType returns the AppType of the first detector that matches.
 */
using System;
using System.Collections;
using System.Xml;
using System.Text;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
	/// <summary>
	/// Simple, extensible application detector.
	/// </summary>
	class CartrideFinder
	{
		/// <summary>
		/// Order matters because FindAppType stops at the first match, so a log matching both
		/// Reporting Services and SharePoint reports "ReportService".
		/// </summary>
		private static readonly ArrayList CartridgeSet = new ArrayList();

		static CartrideFinder()
		{
			CartridgeSet.Add(new ReportingServicesCartridge());
			CartridgeSet.Add(new BizTalkCartridge());
			CartridgeSet.Add(new SharePointCartridge());
		}

		/// <summary>
		/// worker class.
		/// </summary>
		internal abstract class Cartridge
		{
			protected static StringBuilder textBuffer = new StringBuilder();
			protected internal virtual bool IsExistApplication(XmlNode eventDoc)
			{
				foreach (String evidence in Evidences)
				{
					// contains() is a substring test, and the leading "//" makes it cover every
					// module name in the whole document.
					if (eventDoc.SelectSingleNode(String.Format("//modules/module/name[contains(.,\"{0}\")]", evidence)) != null)
						return true;
				}

				return false;
			}

			protected internal abstract String AppType { get; }
			protected abstract string[] Evidences { get; }
		}

		internal class ReportingServicesCartridge : Cartridge
		{
			protected internal override bool IsExistApplication(XmlNode eventDoc)
			{
				if (eventDoc.SelectSingleNode("//stackPoint/namespace[contains(.,\"Microsoft.ReportingServices\")]") != null)
					return true;

				return base.IsExistApplication (eventDoc);
			}

			protected internal override String AppType
			{
				get { return "ReportService";}
			}
		
			protected override string[] Evidences
			{
				get { return new string[]{"ReportingServices"}; }
			}
		}

		internal class BizTalkCartridge : Cartridge
		{
			protected internal override bool IsExistApplication(XmlNode eventDoc)
			{
				if (eventDoc.SelectSingleNode("//stackPoint/namespace[contains(.,\"Microsoft.XLANGs.BizTalk\")]") != null)
					return true;
				if (eventDoc.SelectSingleNode("//stackPoint/namespace[contains(.,\"Microsoft.BizTalk\")]") != null)
					return true;

				return base.IsExistApplication (eventDoc);
			}

			protected internal override String AppType
			{
				get { return "BizTalk";}
			}
		
			protected override string[] Evidences
			{
				get { return new string[]{"Microsoft.XLANGs.BizTalk", "Microsoft.BizTalk"}; }
			}
		}

		internal class SharePointCartridge : Cartridge
		{
			protected internal override bool IsExistApplication(XmlNode eventDoc)
			{
				if (eventDoc.SelectSingleNode("//stackPoint/namespace[contains(.,\"Microsoft.Office.Server\")]") != null)
					return true;
				if (eventDoc.SelectSingleNode("//stackPoint/namespace[contains(.,\"Microsoft.SharePoint\")]") != null)
					return true;

				return base.IsExistApplication (eventDoc);
			}

			protected internal override String AppType
			{
				get { return "SharePoint";}
			}
		
			/// <summary>
			/// These module evidences differ from the namespaces tested above, so
			/// "Microsoft.Office.Excel.Server" is matched only through module names.
			/// </summary>
			protected override string[] Evidences
			{
				get { return new string[]{"Microsoft.Office.Excel.Server", "Microsoft.SharePoint"}; }
			}
		}

		public static string FindAppType(XmlNode eventDoc)
		{
			// A null document is rejected up front; a document matching no detector yields an
			// empty string.
			if (eventDoc == null)
				throw new ArgumentNullException("eventDoc", "document is null.");

			foreach (Cartridge cartridge in CartridgeSet)
			{
				if (cartridge.IsExistApplication(eventDoc))
					return cartridge.AppType;
			}

			return String.Empty;
		}

		public static String[] GetApplicationTypes()
		{
			// Names come back in CartridgeSet order: ReportService, BizTalk, SharePoint.
			String[] appTypes = new String[CartridgeSet.Count];
			var index = 0;
			foreach (Cartridge cartridge in CartridgeSet)
			{
				appTypes[index++] = cartridge.AppType;
			}
			return appTypes;
		}
	}
}
