/*
 * Builds chain entries for a COM+ error event. GetFunctions looks for the
 * ServicedComponentProxy.LocalInvoke stack point and makes a remote entry from its
 * reqMsg.methodName. When that frame is absent and no frame is in a System. or Microsoft.
 * namespace, it uses the method of the first stack point instead. It then appends a local entry
 * taken from RealProxy.HandleReturnMessage. Every entry gets a runtime hash and a permanent hash,
 * both built from the same two templates.
 */
using System;
using System.Xml;
using System.Collections;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.DataRetrieval;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.ConsolidationNamespace.ComPlus
{
	/// <summary>
	/// Provides XMonitor ComPlus consolidation mechanism.
	/// </summary>
	class ComPlusChainConsolidation
	{
		private readonly XmlNode dEvent;
		private readonly XmlNamespaceManager nsmgr;

		private readonly FunctionNodeTemplate localInvoke = new FunctionNodeTemplate("System.EnterpriseServices", "ServicedComponentProxy", "LocalInvoke");
		private readonly FunctionNodeTemplate handleReturnMessage = new FunctionNodeTemplate("System.Runtime.Remoting.Proxies", "RealProxy", "HandleReturnMessage");

		public ComPlusChainConsolidation(XmlNode dEvent)
		{
			nsmgr = new XmlNamespaceManager(new XmlDocument().NameTable);
			nsmgr.AddNamespace("lg", "http://BeltaRex.com/Intercept/XMonitorLog");
			nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			this.dEvent = dEvent;
		}

		/// <summary>
		/// RuntimeHashTpl puts argument text inside the parentheses. With the empty evalResult used
		/// here, method "Open" gives "Open()|" plus the event type, while PermanentHashTpl gives
		/// "Open|" plus the event type.
		/// </summary>
		private const string RuntimeHashTpl = "{0}({2})|{1}";
		private const string PermanentHashTpl = "{0}|{1}";
		public ArrayList GetFunctions()
		{
			ArrayList result = new ArrayList();

			XmlNode stackPoint = GetStackPoint(localInvoke);
			if (stackPoint != null)
			{
				// Climbs from stackPoint through stack to the event, since DataRetrieval and
				// GetChainEntryInfo work on the event node.
				XmlNode node = stackPoint.ParentNode.ParentNode;
				DataRetrieval.DataRetrieval dataRetrieval = new DataRetrieval.DataRetrieval(node);

				String methodName = ExtractMethodName(dataRetrieval, localInvoke);
				// A null or empty method name adds no server entry, but client entries are still
				// appended below.
				if (methodName != null && methodName != string.Empty)
				{
					string evalResult = String.Empty;
					string runtimeHashData = String.Format(ComPlusChainConsolidation.RuntimeHashTpl, methodName, ChainConsolidation.EVENT_TYPE, evalResult);
					string permanentHashData = String.Format(ComPlusChainConsolidation.PermanentHashTpl, methodName, ChainConsolidation.EVENT_TYPE);
					ChainEntryInfo chainEntryInfo = GetChainEntryInfo(runtimeHashData, permanentHashData, node, ChainEntryType.remote);
					// Server-side entries are marked remote; the entry built from
					// HandleReturnMessage is marked local.
					result.Add(chainEntryInfo);
				}
			}
			else if (!ComPlusChainConsolidation.IsStackContainsNamespaces(dEvent, "System.", "Microsoft."))
			{
				// Correction due to B#12379.
				// ComPlus error events without local exception. In this case exception is specified 
				// in the last chain member. It is present in Remoting error event. That is why we 
				// are using Remoting (!) extraction logic. This case is abnormal (for ComPlus) but 
				// appeares for SMS 2003 Client.

				XmlNode lastExceptionPoint = dEvent.SelectSingleNode("//events/event/stack/stackPoint");
				if (lastExceptionPoint != null)
				{
					XmlNode methodNode = lastExceptionPoint.SelectSingleNode("method");
					if (methodNode != null && methodNode.InnerText != string.Empty)
					{
						string evalResult = string.Empty;
						string runtimeHashData = String.Format(ComPlusChainConsolidation.RuntimeHashTpl, methodNode.InnerText, ChainConsolidation.EVENT_TYPE, evalResult);
						string permanentHashData = String.Format(ComPlusChainConsolidation.PermanentHashTpl, methodNode.InnerText, ChainConsolidation.EVENT_TYPE);
						ChainEntryInfo chainEntryInfo = GetChainEntryInfo(runtimeHashData, permanentHashData, lastExceptionPoint.ParentNode.ParentNode, ChainEntryType.remote);
						result.Add(chainEntryInfo);
					}
				}
			}

			result.AddRange(GetClientChainEntryInfo());

			return result;
		}

		private XmlNode GetStackPoint(FunctionNodeTemplate method)
		{
			XmlNode retValue;
			
			// Correction due to B#12379 - do not use `DataRetrieval` since in specific
			// case (to be detected) events may be unmatched (have distinct `functionID`) that make
			// `DataRetrieval` impossible to get function. So using general approach anyway.

			string xPath = string.Format(@"//events/event/stack/stackPoint[namespace='{0}' and class='{1}' and method='{2}']", method.NameSpace, method.Class, method.Method);
			// SelectSingleNode returns the first match in document order across every event, or
			// null.
			retValue = dEvent.SelectSingleNode(xPath);

			return retValue;
		}

		private ArrayList GetClientChainEntryInfo()
		{
			ArrayList result = new ArrayList();

			XmlNode stackPoint = GetStackPoint(handleReturnMessage);
			if (stackPoint != null)
			{
				XmlNode node = stackPoint.ParentNode.ParentNode;
				DataRetrieval.DataRetrieval dataRetrieval = new DataRetrieval.DataRetrieval(node);

				string objectURI = dataRetrieval.GetParameterValue(handleReturnMessage, "reqMsg.objectURI");
				// A local entry is made only when reqMsg.objectURI yields null; otherwise the
				// returned list stays empty.
				if (objectURI == null)
				{
					//Extract necessary remoting parameters.
					string methodName = ExtractMethodName(dataRetrieval, handleReturnMessage);
					if (methodName != null && methodName != string.Empty)
					{
						string evalResult = string.Empty;
						string runtimeHashData = String.Format(ComPlusChainConsolidation.RuntimeHashTpl, methodName, ChainConsolidation.EVENT_TYPE, evalResult);
						string permanentHashData = String.Format(ComPlusChainConsolidation.PermanentHashTpl, methodName, ChainConsolidation.EVENT_TYPE);
						ChainEntryInfo chainEntryInfo = GetChainEntryInfo(runtimeHashData, permanentHashData, node, ChainEntryType.local);
						result.Add(chainEntryInfo);
					}
				}
			}

			return result;
		}

		private static string ExtractMethodName(DataRetrieval.DataRetrieval retrieval, FunctionNodeTemplate method)
		{
			// Reads the value named "reqMsg.methodName" through DataRetrieval for the given frame;
			// callers treat null or empty as no name.
			return retrieval.GetParameterValue(method, "reqMsg.methodName");
		}

		/// <summary>
		/// Fills a chain entry: hashCode from the runtime data, duration and entryOffset fixed at
		/// 0, and the permanent hash stored under "hashCodePermanent". eventNode must have a
		/// numeric entryID child, or the parse throws.
		/// </summary>
		private static ChainEntryInfo GetChainEntryInfo(string runtimeHashData, string permanentHashData, XmlNode eventNode, ChainEntryType entryType)
		{
			ChainEntryInfo chainEntryInfo = new ChainEntryInfo();
			chainEntryInfo.hashCode = RemotingChainConsolidation.GetHash(runtimeHashData);
			chainEntryInfo.chainEntryType = entryType;
			
			XmlNode entryIDNode = eventNode.SelectSingleNode("entryID");
			chainEntryInfo.entryID = int.Parse(entryIDNode.InnerText);

			chainEntryInfo.chainProperties = new Hashtable();
			chainEntryInfo.chainProperties.Add("duration", 0);
			chainEntryInfo.chainProperties.Add("entryOffset", 0);

			string hashCodePermanent = RemotingChainConsolidation.GetHash(permanentHashData);
			chainEntryInfo.chainProperties.Add("hashCodePermanent", hashCodePermanent);

			chainEntryInfo.entryData = "COM+ XMonitor";

			return chainEntryInfo;
		}

		/// <summary>
		/// Does event docuemnt branch match namespace1 or namespace2?
		/// </summary>
		/// <param name="dEvent">dEvent document</param>
		/// <param name="nmsName1">Biginning of namespce1</param>
		/// <param name="nmsName2">Biginning of namespce2</param>
		/// <returns></returns>
		public static bool IsStackContainsNamespaces(XmlNode dEvent, string nmsName1, string nmsName2)
		{
			// Builds its own namespace manager because a static method cannot reach the instance
			// field.
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(new XmlDocument().NameTable);
			nsmgr.AddNamespace("lg", "http://BeltaRex.com/Intercept/XMonitorLog");
			nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");

			// The path is absolute from an lg:log root in the XMonitorLog namespace, so dEvent
			// must belong to such a document. starts-with tests prefixes, so "System." matches
			// "System.Data".
			string selXpath = string.Format("/lg:log/events/event//stackPoint[starts-with(namespace, \"{0}\") or starts-with(namespace, \"{1}\")]",
				nmsName1, nmsName2);

			XmlNode node = dEvent.SelectSingleNode(selXpath, nsmgr);
			return node != null;
		}
	}
}
