/*
 * Builds identifying hash strings for exception events held as XML. Consolidation turns the first
 * non-derived event's stack into one string (aspect, error type, then frames) and hashes it with
 * SHA-512 to Base64. ChainConsolidation supplies XPath helpers that locate a stack point, resolve
 * a named parameter through the event's objects table, and walk an object graph to collect its
 * values. WebServicesChainConsolidation looks in the main event for the SOAP server frame and a
 * SOAP client frame, and builds one ChainEntryInfo for each frame it finds, carrying a runtime
 * hash and a permanent hash. ChainConsolidation.GetFunctions joins these entries with the remoting
 * and COM+ entries.
 */
using System;
using System.Collections;
using System.Xml;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.ConsolidationNamespace;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.ConsolidationNamespace.ComPlus;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
    internal class Consolidation
    {
        /// <summary>
        /// Result is aspect + error type + one "\r\nnamespace.class.method+iPointer" line per stack
        /// point, with the frames in reverse document order. For stack points A then B the result
        /// is aspect, errorType, then the line for B, then the line for A.
        /// </summary>
        private static string GetEventString(XmlNode d, EventHTML eventView, string aspect)
        {
            // Only the first child of d is searched, and the first event whose level is not
            // 'derived' is taken as the primary or unhandled one.
            XmlNode e = d.FirstChild.SelectSingleNode("events/event[level != 'derived']");

            if (e == null)
            {
                Exception innerException = new Exception("Event has neither 'primary' nor 'unhandled' exception.");
                // The specific reason is kept as the inner exception, and the outer message
                // reports a format problem in the event data.
                throw new Exception("Event data has incorrect xml format.", innerException);
            }

            XmlNodeList stackpoints = e.SelectNodes("stack/stackPoint");
            System.Text.StringBuilder stackPointSB = new System.Text.StringBuilder();
            for (int i = 0; i < stackpoints.Count; i++)
            {
                XmlNode item = stackpoints[i];

                // namespace, class and method must be present on every stack point or InnerText
                // throws; only iPointer is optional.
                string ns_name = item.SelectSingleNode("namespace").InnerText;
                string cls_name = item.SelectSingleNode("class").InnerText;
                string mtd_name = item.SelectSingleNode("method").InnerText;
                XmlNode iptrNode = item.SelectSingleNode("iPointer");

                // Without an iPointer the frame line ends in a bare "+", so it still hashes
                // consistently.
                string iptr_stack = (iptrNode != null ? item.SelectSingleNode("iPointer").InnerText : string.Empty );
                string stackpoint = string.Format("\r\n{0}.{1}.{2}+{3}", ns_name, cls_name, mtd_name, iptr_stack);

                // Inserting at position 0 reverses the frames, so the last stack point in the
                // document comes first in the string.
                stackPointSB.Insert(0, stackpoint);
            }

            stackPointSB.Insert(0, EventHTML.GetErrorType(e));
            // Inserted after the error type, so aspect ends up at the very start of the string.
            stackPointSB.Insert(0, aspect);

            return stackPointSB.ToString();
        }
        /// <summary>
        /// The hash depends only on aspect, error type and frame text, so two events with identical
        /// stacks get the same hash.
        /// </summary>
        public static string GetEventHash(XmlNode d, EventHTML eventView, string aspect)
        {
            string eventToHash = GetEventString(d, eventView, aspect);
            string shHash;         
            // Setup SHA-512 cryptographic service to hash information.
            using (System.Security.Cryptography.HashAlgorithm hashProvider = new System.Security.Cryptography.SHA512Managed())
            {
                // Hash error string to create hash code.
                byte[] stringBytes = System.Text.UTF8Encoding.UTF8.GetBytes(eventToHash);
                // SHA-512 yields 64 bytes, which Base64-encode to an 88-character string.
                byte[] hashedValue = hashProvider.ComputeHash(stringBytes);

                // Build event hash code.
                shHash = Convert.ToBase64String(hashedValue);
            }
            
            return shHash;
        }
    }
    internal class ChainConsolidation
    {
        public const string EVENT_TYPE = "exception";


        /// <summary>
        /// Returns the first stackPoint child of mainEvent whose namespace, class and method all
        /// equal the arguments, or null. The values are placed inside single-quoted XPath literals.
        /// </summary>
        public static XmlNode GetStackpoint(XmlNode mainEvent, string ns, string cl, string mtd)
        {
            return mainEvent.SelectSingleNode("stack/stackPoint[namespace='" + ns
                + "' and class='" + cl + "' and method='" + mtd + "']");
        }
        
        /// <summary>
        /// Breadth-first walk from parameterNode over the object graph, returning the value text of
        /// each reachable object once. ARRAY objects are followed through elements/element and
        /// other objects through members/variable. Referenced objects are looked up as siblings
        /// under item.ParentNode, so every object must share that parent. Each object needs
        /// objectID and type children.
        /// </summary>
        public static ArrayList GetParameterInfo(XmlNode parameterNode)
        {
            ArrayList result = new ArrayList();
            ArrayList visitedObjects = new ArrayList();
            Queue queue = new Queue();
            queue.Enqueue(parameterNode);
            while (queue.Count != 0)
            {
                XmlNode item = (XmlNode) queue.Dequeue();
                // A reference to an objectID with no matching object enqueues null, and that entry
                // is skipped here.
                if (item == null)
                    continue;
                string objectID = item["objectID"].InnerText;
                // Objects are only checked against visited when enqueued, so one object can be
                // queued twice before it is visited. This check keeps cycles and duplicates from
                // being processed again.
                if (!visitedObjects.Contains(objectID))
                {
                    visitedObjects.Add(objectID);
                    if (item["type"].InnerText == "ARRAY")
                    foreach (XmlNode node in item.SelectNodes("elements/element"))
                    {
                        objectID = node["objectID"].InnerText;
                        if (!visitedObjects.Contains(objectID))
                        {
                            queue.Enqueue(item.ParentNode.SelectSingleNode("object[objectID='" + objectID + "']"));
                        }
                    }
                    else if (item["members"]!=null)
                        foreach (XmlNode node in item.SelectNodes("members/variable"))
                        {
                            objectID = node["objectID"].InnerText;
                            if (!visitedObjects.Contains(objectID))
                            {
                                queue.Enqueue(item.ParentNode.SelectSingleNode("object[objectID='" + objectID + "']"));
                               
                            }
                        }
                    // The value is collected whatever the object's type, and objects without a
                    // value add nothing.
                    if (item["value"] != null)
                        result.Add(item["value"].InnerText);
                }
            }
            return result;
        }

        public static int GetEntryID(XmlNode stackPoint)
        {
            // A stack point sits at event/stack/stackPoint, so two ParentNode hops reach the event
            // whose entryID is read. Int32.Parse throws if that text is not an integer.
            return Int32.Parse(stackPoint.ParentNode.ParentNode.SelectSingleNode("entryID").InnerText);
        }
        
        public static ArrayList GetFunctions(XmlNode dEvent, string computerName)
        {
            // Order of the result: web service entries first, then remoting, then COM+.
            ArrayList result = WebServicesChainConsolidation.GetFunctions(dEvent, computerName);
            result.AddRange(RemotingChainConsolidation.GetFunctions(dEvent));
            result.AddRange(new ComPlusChainConsolidation(dEvent).GetFunctions());

            return result;
        }

        /// <summary>
        /// Two lookups: the named variable under parameters gives an objectID, and that objectID
        /// selects objects/object under eventNode, whose value is returned. Any missing step,
        /// including null parameters, yields an empty string, so a missing value and an empty value
        /// look the same.
        /// </summary>
        public static string GetParameterValue(string name, XmlNode parameters, XmlNode eventNode)
        {
            string result = string.Empty;
            if (parameters != null)
            {
                XmlNode n = parameters.SelectSingleNode("variable[name='" + name + "']/objectID");
                if (n != null)
                {
                    n = eventNode.SelectSingleNode("objects/object[objectID='" + n.InnerText + "']/value");
                    if (n != null)
                        result = n.InnerText;
                }
            }
            return result;
        }

        
    }


    internal class WebServicesChainConsolidation 
    {
        /// <summary>
        /// Client frames: Invoke is looked for first, and ReadResponse is used when Invoke is not
        /// on the stack.
        /// </summary>
        private static readonly FunctionNodeTemplate clientPrimary =
            new FunctionNodeTemplate("System.Web.Services.Protocols", "SoapHttpClientProtocol", "Invoke");
        private static readonly FunctionNodeTemplate clientSecondary =
            new FunctionNodeTemplate("System.Web.Services.Protocols", "SoapHttpClientProtocol", "ReadResponse");
        /// <summary>
        /// The server side of a web service call shows up as this frame.
        /// </summary>
        private static readonly FunctionNodeTemplate server =
            new FunctionNodeTemplate("System.Web.Services.Protocols", "LogicalMethodInfo", "Invoke");

        /// <summary>
        /// At most this many elements (indexes 0 to 4) of the parameters array go into the runtime
        /// hash.
        /// </summary>
        private const int parametersCount = 5;

        /// <summary>
        /// Runtime hash over method name, parameter values and endpoint URI. Each name is tried
        /// plain, then with the "0$" prefix. Replacing "localhost" with computerName makes local
        /// calls hash like calls that name the machine.
        /// </summary>
        public static string GetRuntimeHash(XmlNode stackPoint, string computerName)
        {
            XmlNode parameters = stackPoint["parameters"];
            XmlNode eventNode = stackPoint.ParentNode.ParentNode;

            string methodName = ChainConsolidation.GetParameterValue("methodName", parameters, eventNode);
            if (methodName.Length == 0)
                methodName = ChainConsolidation.GetParameterValue("0$methodName", parameters, eventNode);

            string absoluteUri = ChainConsolidation.GetParameterValue("absoluteUri", parameters, eventNode);
            if (absoluteUri.Length == 0)
                absoluteUri = ChainConsolidation.GetParameterValue("0$absoluteUri", parameters, eventNode);
            if (absoluteUri.Length > 0)
                absoluteUri = absoluteUri.Replace("localhost", computerName);
            string allParameterInfo = AllParameterInfo(stackPoint);

            string hashingData = String.Format("{0}({2})|{1}|{3}", methodName, ChainConsolidation.EVENT_TYPE,
                                          allParameterInfo, absoluteUri);

            return RemotingChainConsolidation.GetHash(hashingData);
        }

        /// <summary>
        /// Leaves out parameters and URI, so every call of the same web method gives the same hash,
        /// such as "Add|exception".
        /// </summary>
        public static string GetPermanentHash(XmlNode stackPoint, string computerName)
        {
            XmlNode parameters = stackPoint["parameters"];
            XmlNode eventNode = stackPoint.ParentNode.ParentNode;

            string methodName = ChainConsolidation.GetParameterValue("methodName", parameters, eventNode);
            if (methodName.Length == 0)
                methodName = ChainConsolidation.GetParameterValue("0$methodName", parameters, eventNode);

            string hashingData = methodName + "|" + ChainConsolidation.EVENT_TYPE ;

            return RemotingChainConsolidation.GetHash(hashingData);
        }

        public static ArrayList GetFunctions(XmlNode dEvent, string computerName)
        {
            ArrayList result = new ArrayList();

            // Unlike Consolidation, the search uses "//" and so finds the first non-derived event
            // anywhere in the document.
            XmlNode mainEvent = dEvent.SelectSingleNode("//event[level != 'derived']");

            if (mainEvent != null)
            {
                // The result holds at most one server entry followed by at most one client entry,
                // so it can have 0, 1 or 2 items.
                XmlNode stackPoint = ChainConsolidation.GetStackpoint(mainEvent, server.NameSpace, server.Class, server.Method);
                if (stackPoint!=null)
                {
                    ChainEntryInfo function = FunctionInfo(stackPoint, computerName);
                    function.chainEntryType = ChainEntryType.Server;
                    result.Add(function);
                }

                stackPoint = ChainConsolidation.GetStackpoint(mainEvent, clientPrimary.NameSpace, clientPrimary.Class, clientPrimary.Method);
                if (stackPoint == null)
                    stackPoint = ChainConsolidation.GetStackpoint(mainEvent, clientSecondary.NameSpace, clientSecondary.Class, clientSecondary.Method);

                if (stackPoint != null)
                {
                    ChainEntryInfo function = FunctionInfo(stackPoint, computerName);
                    function.chainEntryType = ChainEntryType.Client;
                    result.Add(function);
                }
            }
            return result;
        }
        /// <summary>
        /// entryData is a fixed label. duration and entryOffset are stored as zero; the hashes come
        /// from the two hash methods above.
        /// </summary>
        public static ChainEntryInfo FunctionInfo(XmlNode stackPoint, string computerName)
        {
            ChainEntryInfo result  = new ChainEntryInfo();
            result.entryData = "WebService XMonitor";
            result.entryID = ChainConsolidation.GetEntryID(stackPoint);
            result.hashCode = GetRuntimeHash(stackPoint, computerName);
            result.chainProperties = new Hashtable();
            result.chainProperties.Add("duration", 0);
            result.chainProperties.Add("entryOffset", 0);
            string hashCodePermanent = GetPermanentHash(stackPoint, computerName);
            result.chainProperties.Add("hashCodePermanent", hashCodePermanent);
            return result;
        }

        /// <summary>
        /// Follows the stack point's "parameters" array, collects all values reachable from each
        /// element, then sorts and joins them with "|". Sorting makes the result independent of
        /// argument order: values "b" and "a" both give "a|b". An empty string results when there
        /// is no such array.
        /// </summary>
        public static string AllParameterInfo(XmlNode stackPoint)
        {
            ArrayList parameterInfo = new ArrayList();
            XmlNode parameters = stackPoint.SelectSingleNode("parameters/variable[name='parameters']/objectID");
            if (parameters != null)
            {
                XmlNode objects = stackPoint.ParentNode.ParentNode["objects"];
                XmlNode elements = objects.SelectSingleNode("object[objectID='" + parameters.InnerText + "']/elements");
                if (elements!=null)
                    for (int i = 0; i < parametersCount; i++)
                    {
                        // Elements are matched by their index value. The first missing index ends
                        // the loop, so later indexes are ignored.
                        XmlNode element = elements.SelectSingleNode("element[index='" + i + "']/objectID");
                        if (element == null)
                            break;

                        // An element whose objectID has no matching object is skipped rather than
                        // ending the loop.
                        XmlNode paramType = objects.SelectSingleNode("object[objectID='" + element.InnerText + "']");
                        if (paramType!=null)
                            // we don`t have object - parameter 
                            parameterInfo.AddRange(ChainConsolidation.GetParameterInfo(paramType));
                    }
            }

           parameterInfo.Sort();
            // The cast holds because GetParameterInfo only adds InnerText strings.
            return string.Join("|", (string[]) parameterInfo.ToArray(typeof (string)) );
        }
    }
}
