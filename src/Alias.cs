/*
 * Resolves alias parameter values from a recorded stack point. GetParameterValue picks the stack
 * point: the given one, or the one named by ParametersFrom. It reads the leading argument name of
 * the path and finds that argument's objectID. It then either asks GetObjectType for a type name
 * or hands the path to GetVarValue, which walks class members and array elements through the
 * event's objects until it reaches a simple value.
 */
using System;
using System.Xml;
using System.Text.RegularExpressions;
using System.Globalization;
using Beltarex.Intercept.SEManager.CustomHandlers.Base.Aliasing;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.Aliasing
{
	public class Alias : CachedAlias
	{
		public Alias ( XmlNode _aliasConfig ) : base ( _aliasConfig ) {}

		private static string GetVarValue(XmlNode stackPoint, string param, string objectID)
		{
			string retVal = string.Empty;
			
			// Splits on "/", "]/" or "[", so "arr/[3]/v" becomes "arr", "", "3", "v"; element 0 is
			// the argument name.
			Regex regexp = new Regex("/|]/|\\[");
			string[] pathElems = regexp.Split(param);

			XmlNode objects = stackPoint.ParentNode.ParentNode.SelectSingleNode("objects");
			// Each pass looks up the current objectID in the event's objects. A missing object
			// ends the walk, returning the last simple value read, or empty if none.
			for(int i = 0; i < pathElems.Length; i++)
			{
				XmlNode obj = objects.SelectSingleNode("object[objectID = '" + objectID + "']");
				if (obj == null)
					break;
				
				string objType = obj.Attributes.GetNamedItem("xsi:type").InnerText;
				if (objType == "lg:SimpleObject")
				{
					retVal = EventHTML.GetNodeValue(obj.SelectSingleNode("value"));
				}
				else if (objType == "lg:ClassObject")
				{
					if (i + 1 < pathElems.Length)
					{
						XmlNode child = obj.SelectSingleNode("members/variable[name='" + pathElems[i+1] + "']/objectID");
						if (child != null)
						{
							objectID = child.InnerText;	
						}
						else
						{
							return string.Empty;
						}
					}
					else
					{
						return string.Empty;
					}
				}
				else if (objType == "lg:ArrayObject")
				{
					// The index is read two elements ahead, past the empty element left by "/[".
					// For "arr/[3]/v" at i=0, element 2 is "3", so element 3 is taken and i skips
					// the index. A non-numeric element falls back to index 0 without skipping.
					if (i + 2 < pathElems.Length)
					{
						int index = 0;
						if (IsNumber(pathElems[i + 2]))
						{
							index = int.Parse(pathElems[i + 2], CultureInfo.InvariantCulture);
							i++;
						}

						XmlNode child = obj.SelectSingleNode("elements/element[index=" + index + "]/objectID");
						if (child != null)
						{
							objectID = child.InnerText;	
						}
						else
						{
							return string.Empty;
						}
					}
					else
					{
						return string.Empty;
					}
				}
			}

			return retVal;
		}
		
		protected override string GetParameterValue ( XmlNode stackPoint , int paramNumber , AliasEntity aliasEntity )
		{
			string retValue = null;
		
			string param = aliasEntity.Parameters[paramNumber];
			XmlNode _stackPoint = stackPoint;

			// ParametersFrom holds "namespace|class|method". The search climbs four levels to the
			// log and takes the first matching stack point in any event. Fewer than three parts
			// throws, and no match returns null.
			if ( aliasEntity.ParametersFrom[paramNumber]!=null && aliasEntity.ParametersFrom[paramNumber].Length>0 )
			{
				string[] names = aliasEntity.ParametersFrom[paramNumber].Split('|');
				_stackPoint = stackPoint.ParentNode.ParentNode.ParentNode.ParentNode.SelectSingleNode( "events/event/stack/stackPoint[namespace='" + names[0] +"' and class='"+ names[1] +"' and method='"+names[2] +"']" );
			}

			if ( _stackPoint!=null )
			{
				int firstDelim = param.IndexOf("/");
				string argNum;
				if (firstDelim == -1)
				{
					argNum = param;
				}
				else
				{
					argNum = param.Substring(0, firstDelim);
				}
			
				if (argNum == "this")
				{
			
					XmlNode objectIDNode = _stackPoint.SelectSingleNode("this");
					if (objectIDNode != null)
					{
						string objectID = objectIDNode.InnerText;
						retValue = GetVarValue(_stackPoint, param, objectID);			
					}
				} 
				// A colon in the argument name asks for a type instead of a value: "this:" uses
				// the this object, otherwise the text after the first colon names the parameter.
				if (argNum == "this:")
				{
					XmlNode node = _stackPoint.SelectSingleNode("this");
					if (node != null)
					{
						string objectID = node.InnerText;
						retValue = GetObjectType(_stackPoint, objectID);			
					}
				} 
				else
					if (argNum.IndexOf(":") != -1)
				{
					string[] arglist = argNum.Split(':');
					string argName = arglist[1];
					XmlNode objectIDNode = _stackPoint.SelectSingleNode("parameters/variable[name='" + argName + "']/objectID");
					if (objectIDNode != null)
					{
						string objectID = objectIDNode.InnerText;
						retValue = GetObjectType(_stackPoint, objectID);			
					}
				}
				else
				{
					XmlNode objectIDNode = _stackPoint.SelectSingleNode("parameters/variable[name='" + argNum + "']/objectID");
					if (objectIDNode != null)
					{
						string objectID = objectIDNode.InnerText;
						retValue = GetVarValue(_stackPoint, param, objectID);			
					}
				}
			}
			return retValue;
		}
	}
}
