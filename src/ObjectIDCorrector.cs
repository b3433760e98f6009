using System;
using System.Collections.Specialized;
using System.Xml;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
	/// <summary>
	/// Corrects Object ID values to use unique and simple ID values across the XML,
	/// instead of Session. Object ID values for basic objects are excluded from
	/// correctinon
	/// </summary>
	public class ObjectIDCorrector
	{
		/// <summary>
		/// scId and scType are never cleared, so a second call on the same instance continues the
		/// numbering.
		/// </summary>
		private readonly StringCollection scId = new StringCollection();
		public StringCollection scType = new StringCollection();
		

		/// <summary>
		/// Must run after the objects pass has filled scId; references are only remapped here,
		/// never added.
		/// </summary>
		void CorrectObjectIDInList(XmlNodeList nodes)
		{
			for (int i=0;i<nodes.Count;i++)
			{
				String objID = nodes[i].InnerText;
				if (scId.Contains(objID) == false)
				{
					// A reference to an ID with no matching object becomes 0.
					nodes[i].InnerText = "0";
				}
				else
				{
					nodes[i].InnerText = Convert.ToString(scId.IndexOf(objID)+8);
				}
			}
		}

		/// <summary>
		/// In the XML the values of the Object ID are similar to the current session ID
		/// e.g. SessionID 15200000 -> ObjectID = 15200096
		/// This function converts these to simpler IDs (within a session), numbered
		/// from 8 upwards in order of first appearance
		/// e.g. the first such ObjectID -> 8
		/// </summary>
		/// <param name="doc"></param>
		public void CorrectObjectID(System.Xml.XmlNode doc)
		{

			scType.Add("STRING");
			scType.Add("ARRAY");
			scType.Add("System.Collections.ArrayList");
			scType.Add("System.Collections.Hashtable");


			// Construct the XPath string with built in objectIDs to exclude - NOTE: Strings should NOT be included!!!
			String xpathExcludeBuiltInIDs = "[text()!='0' and text()!='1' and text()!='2' and text()!='3' and text()!='4' and text()!='5' and text()!='6' and text()!='7']" ;
						
			XmlNodeList nodes = doc.SelectNodes("//objects/object/objectID"+xpathExcludeBuiltInIDs);

			for (int i=0;i<nodes.Count;i++)
			{
				String objID = nodes[i].InnerText;
				
				if (scId.Contains(objID) == false)
				{
					scId.Add(objID);
				}
				// New IDs are numbered by first appearance, offset by 8 so they start after the
				// built-in IDs 0 to 7 that the XPath filter skips; e.g. the third distinct ID
				// becomes 10.
				nodes[i].InnerText = Convert.ToString(scId.IndexOf(objID)+8);
				
				String s = nodes[i].ParentNode.SelectSingleNode("type").InnerText;
				// BOOLEAN is never recorded; any other type name is recorded once.
				if (s!="BOOLEAN" && scType.Contains(s)==false)
				{
					scType.Add(s);
				}
			}

			// Also change the variable object ID values
			nodes = doc.SelectNodes("//variable/objectID"+xpathExcludeBuiltInIDs);
			this.CorrectObjectIDInList(nodes);

			// correct the elements
			nodes = doc.SelectNodes("//element/objectID"+xpathExcludeBuiltInIDs);
			this.CorrectObjectIDInList(nodes);

			// correct the 'this or current context (when a local function is called)' for a stack point
			nodes = doc.SelectNodes("//stack/stackPoint/this"+xpathExcludeBuiltInIDs);
			this.CorrectObjectIDInList(nodes);

			// correct the exception
			nodes = doc.SelectNodes("//exception/id"+xpathExcludeBuiltInIDs);
			this.CorrectObjectIDInList(nodes);
		}
	}
}
