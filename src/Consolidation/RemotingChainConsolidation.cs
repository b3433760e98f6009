/*
 * Turns .NET Remoting error events into chain entries. GetFunctions takes the first non-derived
 * event, makes a remote entry from the ChannelServices.DispatchMessage frame, and makes local
 * entries from the RemotingProxy.Invoke and RealProxy.HandleReturnMessage frames. FunctionInfo
 * reads the method name and object URI from the message passed to a frame, falls back to the HTTP
 * handler's path, and hashes them. GetHash is also used by the COM+ consolidation.
 */
using System;
using System.Xml;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.DataRetrieval;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.ConsolidationNamespace
{
	/// <summary>
	/// ALL Remoting consolidation logic is implemented in this class.
	/// </summary>
	class RemotingChainConsolidation
	{
		/// <summary>
		/// Client frames are checked in this order, so Invoke's entry precedes
		/// HandleReturnMessage's.
		/// </summary>
		private static readonly FunctionNodeTemplate[] Client = {
																new FunctionNodeTemplate("System.Runtime.Remoting.Proxies","RemotingProxy","Invoke"),
																new FunctionNodeTemplate("System.Runtime.Remoting.Proxies","RealProxy","HandleReturnMessage")};

		private static readonly FunctionNodeTemplate Server = new FunctionNodeTemplate("System.Runtime.Remoting.Channels","ChannelServices","DispatchMessage");
		private static readonly FunctionNodeTemplate ServerSecondary = new FunctionNodeTemplate ("System.Runtime.Remoting.Channels.Http","HttpRemotingHandler","ProcessRequest");
	
		/// <summary>
		/// Get the arguments information.
		/// </summary>
		/// <param name="stackPoint"></param>
		/// <returns></returns>
		public static string GetParametersInfo(XmlNode stackPoint)
		{
			string[] TypeNames = {
									 "System.Boolean",
									 "System.Byte",
									 "System.SByte",
									 "System.Int16",
									 "System.UInt16",
									 "System.Int32",
									 "System.UInt32",
									 "System.Int64",
									 "System.UInt64",
									 "System.Char",
									 "System.Double",
									 "System.Single",
									 "System.DateTime",
									 "System.TimeSpan",
									 "System.String",
									 "System.Guid",	 
									 "string",
									 "STRING"};

			// Only values of primitive types are retrieved/displayed.

			XmlNode theEvent = stackPoint.ParentNode.ParentNode;
			DataRetrieval.DataRetrieval dataRetrieval = new DataRetrieval.DataRetrieval(theEvent);

			// Tries the msg argument first; when it has no parameters object, both values and
			// names are read from reqMsg instead.
			XmlNode parameterValue = dataRetrieval.GetParameterObjectNode(stackPoint, "msg.parameters");
			XmlNode parametersName;		

			if (parameterValue != null)
			{
				parametersName = dataRetrieval.GetParameterObjectNode(stackPoint, "msg.parameterNames");
			}
			else
			{
				parameterValue = dataRetrieval.GetParameterObjectNode(stackPoint, "reqMsg.parameters");
				parametersName = dataRetrieval.GetParameterObjectNode(stackPoint, "reqMsg.parameterNames");
			}

			StringBuilder sb = new StringBuilder();

			if (parametersName != null)
			{
				ObjectInfo[] nameArray = dataRetrieval.GetArrayListObjects(parametersName);
				ObjectInfo[] valueArray = (parameterValue != null ? dataRetrieval.GetArrayListObjects(parameterValue) : new ObjectInfo[0]);
				// Walks the names. A value is printed only when present and of a listed type, yet
				// the comma is still added. Names a, b, c with values 1 (System.Int32), an object,
				// and "x" (System.String) give "a=1,,c=x".
				for (int i = 0, c = nameArray.Length; i < c; i++)
				{
					if (i < valueArray.Length && ((IList) TypeNames).Contains(valueArray[i].Type))
					{
						sb.Append(string.Format("{0}={1}", nameArray[i].Value, valueArray[i].Value));
					}

					if (i + 1 != c)
					{
						sb.Append(",");
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Return hash code for specified data.
		/// </summary>
		/// <param name="hashingData">Data that should be hashed.</param>
		/// <returns>hash code for specified data.</returns>
		public static string GetHash(string hashingData)
		{
			string result;
			using (HashAlgorithm hasher = new SHA512Managed())
			{
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(hashingData);
				byte[] hashBytes = hasher.ComputeHash(bytes);

				result = Convert.ToBase64String(hashBytes);
			}

			// All hashes are limited to 255 chars (255 chars are saved in the database). This operation is needed for correct XMonitor 
			//comparison functionality.
			const int hashLength = 255;
			// SHA-512 produces 64 bytes, which Base64 encodes as 88 characters.
			return result.Length >= hashLength ? result.Substring(0, hashLength) : result;
		}
	
		private static string GetMethodName(XmlNode parametersNode, XmlNode eventNode)
		{
			string methodName = string.Empty;

			if (parametersNode != null)
			{
				methodName = ChainConsolidation.GetParameterValue("methodName", parametersNode, eventNode);
			}

			return methodName;
		}

		private static string GetObjectURI(XmlNode parametersNode, XmlNode eventNode)
		{
			string objectURI = string.Empty;
		
			if (parametersNode != null)
			{
				objectURI = ChainConsolidation.GetParameterValue("objectURI", parametersNode, eventNode);

				// Keeps the text from the last slash on, slash included, so "a/b/Calc.rem" becomes
				// "/Calc.rem"; a URI without a slash is kept whole.
				if (objectURI.Length > 0)
				{
					int lastSlash = objectURI.LastIndexOf('/');
					if (lastSlash >= 0)
					{
						objectURI = objectURI.Substring(lastSlash);
					}
				}
			}	
		
			return objectURI;
		}
		
		private static string GetPath(XmlNode mainEvent) 
		{
			string path = String.Empty;
			XmlNode sp = ChainConsolidation.GetStackpoint(mainEvent, ServerSecondary.NameSpace, ServerSecondary.Class, ServerSecondary.Method);
			if (sp != null) 
			{
				// The path comes from the parameters child of the
				// HttpRemotingHandler.ProcessRequest frame, and stays empty when that frame is
				// absent.
				path = ChainConsolidation.GetParameterValue("path", sp["parameters"], mainEvent);
			}
			return path;
		}

		public static ArrayList GetFunctions(XmlNode dEvent)
		{
			ArrayList arrayList = new ArrayList();
			// Only the first event whose level is not "derived" is examined; when every event is
			// derived, the list is empty.
			XmlNode mEvent = dEvent.SelectSingleNode("//event[level != 'derived']");
			if (mEvent != null) //For CSI derived events
			{
				ChainEntryInfo info;

				//remote application
				XmlNode server = ChainConsolidation.GetStackpoint(mEvent, Server.NameSpace, Server.Class, Server.Method);
				if (server != null)
				{
					info = FunctionInfo(server);
					if (info != null)
					{
						// A null info means the frame's message had no method name, so nothing is
						// added.
						info.chainEntryType = ChainEntryType.remote;
						arrayList.Add(info);
					}
				}

				//current application
				foreach (FunctionNodeTemplate clientMethodTemplate in Client)
				{
					XmlNode client = ChainConsolidation.GetStackpoint(mEvent, clientMethodTemplate.NameSpace, clientMethodTemplate.Class, clientMethodTemplate.Method);
					if (client != null)
					{
						info = FunctionInfo(client);
						if (info != null)
						{
							info.chainEntryType = ChainEntryType.local;
							arrayList.Add(info);
						}
					}
				}
			}

			return arrayList;
		}

		public static ChainEntryInfo FunctionInfo(XmlNode stackPoint) 
		{
			//Note: ALL follow code assume that remoting event has only ONE exception.
			XmlNode mainEvent = stackPoint.ParentNode.ParentNode;
			//Constructing return value.
			ChainEntryInfo info = new ChainEntryInfo();
			info.entryData = "Remoting XMonitor";	// default data description
			info.entryID = ChainConsolidation.GetEntryID(stackPoint);

			string methodName = string.Empty;
			string objectURI = string.Empty;
			// The message argument may be named msg, reqMsg or msgData. The object lookup below
			// starts with "//", so it searches the objects of every event, not only this one.
			XmlNode messageID = stackPoint.SelectSingleNode("parameters/variable[name='msg' or name='reqMsg' or name='msgData']/objectID");
			string evalResult = string.Empty;

			if (messageID != null)
			{
				XmlNode parametersNode = stackPoint.SelectSingleNode("//objects/object[objectID = '" + 
					messageID.InnerText + "']/members");
				methodName = GetMethodName(parametersNode, mainEvent);
				// An empty method name rejects the frame. When no message argument exists,
				// methodName stays empty and the info is returned with only entryID and the
				// default entryData, without hashes.
				if (methodName == string.Empty) return null;
				objectURI = GetObjectURI(parametersNode, mainEvent);
				if (objectURI == string.Empty) 
				{
					objectURI = GetPath(mainEvent);
				}

				// parameters are not used (left empty)
				evalResult = string.Empty;

				info.entryData = evalResult;
			}

			if (methodName != string.Empty)
			{
				//Remoting hashing differs from the traditional (based on only functioName+args and objectURI)
				info.hashCode = GetHash(string.Format("{0}({2})|{1}|{3}", methodName, ChainConsolidation.EVENT_TYPE, evalResult, objectURI));

				info.chainProperties = new Hashtable();
				info.chainProperties.Add("duration",0);
				info.chainProperties.Add("entryOffset",0);

				// keeping permanent `hashCode`
				string permanentHash = string.Format("{0}|{1}", methodName, ChainConsolidation.EVENT_TYPE);
				info.chainProperties.Add("hashCodePermanent", GetHash(permanentHash));

				// Restores the description that was overwritten with the empty evalResult above.
				info.entryData = "Remoting XMonitor";
			}

			return info;
		}
	}
}
