/*
 * Navigates the XML of one exception event, whose node is fixed at construction and against which
 * every objects/object lookup runs. Dotted paths such as "a.b.c" are resolved from a stack point's
 * parameters through member variables, hopping from each variable to its object by objectID. Array
 * elements can be read into ObjectInfo records, unwrapping class-object wrappers. Any stack point
 * passed in must belong to the same event, or its objectIDs will not resolve.
 */
using System;
using System.Collections;
using System.Xml;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.DataRetrieval
{
	internal class DataRetrieval
	{
        private readonly XmlNode eventNode;

		public DataRetrieval( XmlNode eventNode )
		{
			this.eventNode = eventNode;
		}
        /// <summary>
        /// The first path segment names a parameter of stackPoint, and each later one names a
        /// member. Every variable is swapped for its object before the next step. For
        /// "req.Header.Id" the walk goes parameter req → object → member Header → object → member
        /// Id → object. The final object node is returned, or null as soon as a segment is not
        /// found.
        /// </summary>
        public XmlNode GetParameterObjectNode(XmlNode stackPoint, string objectName)
        {
            string[] parameterNames = objectName.Split('.');
            XmlNode objectNode = null;

            if (parameterNames.Length > 0)
            {
                string unitBasePath = string.Format("parameters/variable[name='{0}']", parameterNames[0]);
                objectNode = stackPoint.SelectSingleNode(unitBasePath);
                if (objectNode != null)
                {
                    if (objectNode.Name.Equals("variable"))
                    {
                        // The variable must have an objectID child, or InnerText throws here.
                        var variableObjectId = objectNode.SelectSingleNode("objectID").InnerText;
                        unitBasePath = string.Format("objects/object[objectID='{0}']", variableObjectId);
                        objectNode = eventNode.SelectSingleNode(unitBasePath);
                    }

                    for (int index = 1; index < parameterNames.Length && objectNode != null; index++)
                    {
                            unitBasePath = string.Format("members/variable[name='{0}']", parameterNames[index]);
                            objectNode = objectNode.SelectSingleNode(unitBasePath);
                            if (objectNode == null)
                            {
                                break;
                            }
                            if (objectNode.Name.Equals("variable"))
                            {
                                string memberObjectId = objectNode.SelectSingleNode("objectID").InnerText;
                                unitBasePath = string.Format("objects/object[objectID='{0}']", memberObjectId);
                                objectNode = eventNode.SelectSingleNode(unitBasePath);
                            }
                    }
                }
            }
   
            return objectNode;
        }

        /// <summary>
        /// Each element that has an objectID becomes an ObjectInfo with an empty name plus the type
        /// and value text of its object; elements without an objectID are skipped. Type or value is
        /// an empty string when the object or that child is absent.
        /// </summary>
        public ObjectInfo[] GetArrayListObjects(XmlNode arrayListNode)
        {
            ArrayList elementsArrayList = new ArrayList();

            foreach (XmlNode element in arrayListNode.SelectNodes("elements/element"))
            {
                XmlNode result = element;
                XmlNode objectID = element.SelectSingleNode("objectID");
                if (objectID != null)
                {
                    string objectFindPath = string.Format("objects/object[objectID='{0}']", objectID.InnerText);
                    result = eventNode.SelectSingleNode(objectFindPath);
                    // An lg:ClassObject acts as a wrapper, so one more hop follows its first
                    // member's objectID to the object that holds the type and value.
                    if (result != null && result.Attributes["xsi:type"] != null && result.Attributes["xsi:type"].Value.Equals("lg:ClassObject"))
                    {
                        // Only the first member is used, and the wrapper must have one with an
                        // objectID, or InnerText throws.
                        objectID = result.SelectSingleNode("members/variable/objectID");
                        objectFindPath = string.Format("objects/object[objectID='{0}']", objectID.InnerText);
                        result = eventNode.SelectSingleNode(objectFindPath);
                    }

                    XmlNode objectType = (result != null ? result.SelectSingleNode("type") : null);
                    string elementType = (objectType != null ? objectType.InnerText : string.Empty);

                    XmlNode objectValue = (result != null ? result.SelectSingleNode("value") : null);
                    string elementValue = (objectValue != null ? objectValue.InnerText : string.Empty);

                    ObjectInfo elementInfo = new ObjectInfo(string.Empty, elementType, elementValue);
                    elementsArrayList.Add(elementInfo);
                }
            }

            return (ObjectInfo[])elementsArrayList.ToArray(typeof(ObjectInfo));
        }

        /// <summary>
        /// Finds the parameter in eventNode's stack frame that matches the method template, then
        /// follows the rest of parameterPath one segment at a time. Returns the value text, or null
        /// when any step fails.
        /// </summary>
        public string GetParameterValue(FunctionNodeTemplate method, string parameterPath)
        {
            string[] parameterNames = parameterPath.Split('.');

            // A string[] passed to string.Format serves directly as its argument array, filling
            // {0} to {3}.
            string[] pathItems = new string[]
                {
                    method.NameSpace, method.Class, method.Method,
                    parameterNames[0]
                };

            // The parameter name goes into a double-quoted XPath literal, while the frame fields
            // use single quotes.
            string unitBasePath = string.Format("stack/stackPoint[namespace='{0}' and " +
                "class='{1}' and method='{2}']/parameters/variable[name = \"{3}\"]", pathItems);
            XmlNode itemObject = eventNode.SelectSingleNode(unitBasePath);
            bool pathExist = true;

            for (int index = 1; index < parameterNames.Length; index++)
            {
                if (itemObject == null)
                {
                    pathExist = false;
                    break;
                }

                string parameterName = parameterNames[index];
                // A variable's members are read from an inline variables child when present.
                // Otherwise its objectID leads to the object in eventNode, whose members are
                // searched.
                if (itemObject.Name.Equals("variable"))
                {
                    XmlNode objectvariables = itemObject.SelectSingleNode("variables");
                    if (objectvariables != null)
                    {
                        unitBasePath = string.Format("variables/variable[name=\"{0}\"]", parameterName);
                        itemObject = itemObject.SelectSingleNode(unitBasePath);
                    }
                    else
                    {
                        XmlNode objectId = itemObject.SelectSingleNode("objectID");
                        if (objectId != null)
                        {
                            unitBasePath = string.Format("objects/object[objectID = \"{0}\"]", objectId.InnerText);
                            itemObject = eventNode.SelectSingleNode(unitBasePath);
                            if (itemObject != null)
                            {
                                unitBasePath = string.Format("members/variable[name=\"{0}\"]", parameterName);
                                itemObject = itemObject.SelectSingleNode(unitBasePath);
                            }
                        }
                        else
                        {
                            // A variable with neither inline variables nor an objectID cannot be
                            // followed, so the path is treated as not existing.
                            pathExist = false;
                            break;
                        }
                    }
                }
                else
                {
                    unitBasePath = string.Format("members/variable[name=\"{0}\"]", parameterName);
                    itemObject = itemObject.SelectSingleNode(unitBasePath);
                }
            }

            string resultValue = null;
            if (itemObject != null)
            {
                if (pathExist)
                {
                    // If the final node has no value of its own, one more hop is made. A variable
                    // follows its own objectID, while any other node looks up a member named by
                    // the last segment. For "order.Total", a Total variable without a value leads
                    // through its objectID to that object's value.
                    XmlNode valueNode = itemObject.SelectSingleNode("value");
                    if (valueNode == null)
                    {
                        XmlNode objectId;
                        if (itemObject.Name.Equals("variable"))
                        {
                            objectId = itemObject.SelectSingleNode("objectID");
                        }
                        else
                        {
                            string lookingForObjectIdPath = string.Format("members/variable[name='{0}']/objectID",
                                parameterNames[parameterNames.Length - 1]);
                            objectId = itemObject.SelectSingleNode(lookingForObjectIdPath);
                        }
                        if (objectId != null)
                        {
                            unitBasePath = string.Format("objects/object[objectID = \"{0}\"]", objectId.InnerText);
                            itemObject = eventNode.SelectSingleNode(unitBasePath);
                            valueNode = (itemObject != null ? itemObject.SelectSingleNode("value") : null);
                        }
                    }

                    resultValue = (valueNode != null ? valueNode.InnerText : null);
                }
            }

            return resultValue;
        }
	}
}
