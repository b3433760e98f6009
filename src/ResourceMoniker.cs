using System;
using System.Collections;
using System.Xml;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
	/// <summary>
	/// Finds the external resources named by the client calls on the stacks of an event.
	/// </summary>
	internal class ResourceMoniker
	{
		/// <summary>
		/// Reads the externalResource members of each signature's method on the stacks of the log
		/// </summary>
		/// <param name="eventDoc">Event document</param>
		/// <param name="signatures">signature nodes of the aspects definition</param>
		/// <returns>The distinct values joined by "; "</returns>
		public static string GetExternalResources(XmlNode eventDoc, XmlNodeList signatures)
		{
			// Collects each value once, in the order first found across events and signatures.
			ArrayList resources = new ArrayList();
			foreach (XmlNode eventNode in eventDoc.FirstChild.SelectNodes("events/event"))
			{
				DataRetrieval.DataRetrieval dataRetrieval = new DataRetrieval.DataRetrieval(eventNode);
				foreach (XmlNode signature in signatures)
				{
					string name = signature.InnerText;
					int methodDot = name.LastIndexOf('.');
					// A signature needs at least two dots; "Ns.Sub.Cls.Run" splits into namespace
					// "Ns.Sub", class "Cls" and method "Run".
					int classDot = name.LastIndexOf('.', methodDot - 1);
					FunctionNodeTemplate method = new FunctionNodeTemplate(name.Substring(0, classDot),
						name.Substring(classDot + 1, methodDot - classDot - 1), name.Substring(methodDot + 1));

					// The members sit beside the signature, under the method node that owns it.
					foreach (XmlNode member in signature.ParentNode.SelectNodes("members/member[@type = 'externalResource']"))
					{
						string value = dataRetrieval.GetParameterValue(method, member.InnerText);
						// Null and empty values are skipped.
						if (value != null && value.Length > 0 && !resources.Contains(value))
						{
							resources.Add(value);
						}
					}
				}
			}
			return string.Join("; ", (string[])resources.ToArray(typeof(string)));
		}
	}
}
