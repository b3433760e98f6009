using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Text;
using System.Globalization;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.PdbManagement
{
    /// <summary>
    /// Fills stack points with source location, local names and a pdb state using an IPdbParser.
    /// curDocument is set by each call and used by the helpers, so one instance handles one
    /// document at a time.
    /// </summary>
    public class LocalPDBHandler : ILocalPDBHandler
    {
        private XmlDocument curDocument;
        private XmlNamespaceManager NameSpaceManager;
        public LocalPDBHandler()
        {
            NameSpaceManager = new XmlNamespaceManager(new NameTable());
            // Only the lg-prefixed module query depends on this mapping.
            NameSpaceManager.AddNamespace("lg", "http://BeltaRex.com/Intercept/XMonitorLog");
        }

        /// <summary>
        /// Create source node xml segment and attach it to the stack point node
        /// </summary>
        /// <param name="node">stack point node to attach the source node</param>
        /// <param name="sourceCode">Source code for current stack node</param>
        /// <param name="lineNum">Line number of source code</param>
        private void CreateSourceNode(XmlNode node, string sourceCode, string lineNum)
        {
            //Create source xml segment
            XmlNode sourceNode =  curDocument.CreateNode(XmlNodeType.Element, "source", node.NamespaceURI);

            // attach source node to stack point node
			node.AppendChild( sourceNode );

            // Children take the stack point's namespace URI so they match its siblings under a
            // default namespace.
            XmlNode fileNode =  curDocument.CreateNode(XmlNodeType.Element, "file",  node.NamespaceURI);
            XmlNode lineNode =  curDocument.CreateNode(XmlNodeType.Element, "line",  node.NamespaceURI);
            XmlNode codeNode =  curDocument.CreateNode(XmlNodeType.Element, "code",  node.NamespaceURI);

            fileNode.InnerText = sourceCode;
            lineNode.InnerText = lineNum;
            // An empty code element is still written so every source node has file, line and code.
            codeNode.InnerText = "";
            sourceNode.AppendChild(fileNode);
            sourceNode.AppendChild(lineNode);
            sourceNode.AppendChild(codeNode);
        }

        /// <summary>
        /// Fill locals xml segment with the variables names
        /// </summary>
        /// <param name="node">XML node contains locals segment</param>
        /// <param name="locals">Locals list</param>
        private void CreateLocalsNode(XmlNode node, IList locals)
        {
            // get names of current locals
            XmlNodeList localNames = node.SelectNodes("./locals/variable/name");
            
            //  get event node
            XmlNode eventNode =  node.ParentNode.ParentNode;

            for (int i = 0; i < localNames.Count; i++)
            {
                // A null entry removes both the variable and the object it points to by objectID.
                // locals must have at least as many entries as there are name nodes.
                if (locals[i] != null)
                {
                    localNames[i].InnerText = locals[i].ToString();
                }
                else
                {
                    //get parent object
                    XmlNode  parentNode =  localNames[i].ParentNode;

                    //get me objectId and find my xml object
                    string objectId = (parentNode.SelectSingleNode("./objectID")).InnerText;
                    // e.g. objectId 12 gives objects/object[objectID="12"], searched under the
                    // event node two levels above the stack point.
                    string nodepath = "objects/object[objectID=\"" + objectId + "\"]";
                    XmlNode  node2del = eventNode.SelectSingleNode(nodepath, NameSpaceManager);
                    
                    //remove object from main xml
                    node2del.ParentNode.RemoveChild(node2del);
                    //remove my local variable xml segment
                    localNames[i].ParentNode.ParentNode.RemoveChild(localNames[i].ParentNode);
                }
            }
        }

        /// <summary>
        /// This method checks if string is null or empty
        /// </summary>
        /// <param name="str">String to check</param>
        private bool StringIsNullOrEmpty(string str)
        {
            return str == null || (str != null && str.Length == 0);
        }

        /// <summary>
        /// This method creates information about debug records
        /// </summary>
        /// <param name="data">Exception XML data to search for references</param>
        public string GetXML(string data, IPdbParser parser)
        {
            curDocument = new XmlDocument();
            // With no resolver, external DTDs and entities named in the input are not fetched.
            curDocument.XmlResolver = null;

            // Any failure, malformed XML or otherwise, returns null, so callers must treat null as
            // failure.
            try
            {
                curDocument.LoadXml(data);

                UpdateXML(curDocument, parser);

                using (MemoryStream msdoc = new MemoryStream())
                {
                    curDocument.Save(msdoc);

                    return Encoding.UTF8.GetString(msdoc.ToArray());
                }
            }
            catch (XmlException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Changes the given document in place and makes it the target of the node helpers.
        /// </summary>
        public void UpdateXML(XmlDocument eventDoc, IPdbParser parser)
        {
            curDocument = eventDoc;
            
            //perform search for all loaded modules info including server versions
            XmlNodeList modules = curDocument.SelectNodes("/lg:log/modules//module", NameSpaceManager);
            // Only stack points of this module that have no source child are processed, so a stack
            // point that already has a source node is not given a second one.
            foreach (XmlNode node in modules)
            {
                //get module name
                string moduleName = node.SelectSingleNode("name").InnerText;

                //get modules information needed by the parser
                string moduleVersion = node.SelectSingleNode("version").InnerText;
                string moduleTimestamp = node.SelectSingleNode("dateModified").InnerText;
                string dateFormat = "yyyy-MM-ddTHH:mm:ss";
                DateTime date = DateTime.MinValue;
                // The exact format is tried first, then any invariant-culture form; if both fail
                // or the text is empty, date stays DateTime.MinValue.
                if (moduleTimestamp != "")
                {
                    try
                    {
                         date = DateTime.ParseExact(moduleTimestamp, dateFormat, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        try
                        {
                             date = DateTime.Parse(moduleTimestamp, CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                        }
                    }
                }
                //fix module version if needed
                if (moduleVersion != string.Empty)
                {
                           // Only one trailing dot is removed, e.g. 1.2.3. becomes 1.2.3.
                           if (moduleVersion[moduleVersion.Length-1].Equals('.'))
                        	    moduleVersion = moduleVersion.Remove(moduleVersion.Length-1,1);
                }

                //build search path for all stackpoints 
                string search_path = string.Format("//events/event/stack/stackPoint[count(./source)=0 and module='{0}']", moduleName);

                //search for all matching stackpoints
                XmlNodeList stackPoints = curDocument.SelectNodes(search_path, NameSpaceManager);

                //if there are stackpoints we need to update information in the XML
                if (stackPoints.Count > 0)
                {
                    // UnloadModule runs after every attempt, including a failed status or an
                    // exception.
                    try
                    {
                        // Without a version the parser is not asked and the stack points get state
                        // 2.
                        if (moduleVersion != "")
                        {
                            //load pdb file and perform load operation
                            LoadStatus status = parser.LoadModule(moduleName, moduleVersion, date);

                            //we successfully loaded pdb file
                            if (status == LoadStatus.Success)
                            {
                                // append additional information to XML
                                AppendPdbInfo(stackPoints, parser);
                                //update server PDB path
                                string pdbname = Path.GetFileNameWithoutExtension(moduleName) + ".pdb";
                                // e.g. module Foo.dll gives [Server PDB Storage]\Foo.pdb.
                                node.SelectSingleNode("pdbPath").InnerText = string.Format("[Server PDB Storage]\\{0}", pdbname);
                            }
                            else if (status == LoadStatus.PdbNotFound)
                            {                          
                                // Statuses other than Success and PdbNotFound leave the stack
                                // points unchanged.
                                CreatePdbManagementStateNode(stackPoints);
                            }
                        }
                        else
                        {
                            CreatePdbManagementStateNode(stackPoints, true);
                        } 
                    }
                    finally
                    {
                        parser.UnloadModule();
                    }
                }
            }
        }

        private void TestPeformance(IPdbParser parser)
        {
             string path = @"C:\temp\events";

            // Create a new DirectoryInfo object.
            DirectoryInfo curDir = new DirectoryInfo(path);
          
            StreamWriter writer = new StreamWriter(@"C:\temp\results.out");
            // Call the GetFiles method.

            foreach (FileInfo file in curDir.GetFiles())
            {
		 XmlDocument testDoc = new XmlDocument();
                testDoc.Load(file.FullName);
                DateTime dt = DateTime.Now;
                UpdateXML(testDoc,parser);
   		TimeSpan span = DateTime.Now.Subtract(dt);
		writer.WriteLine(string.Format("{0}:{1}", Path.GetFileNameWithoutExtension(file.Name), span.TotalMilliseconds));
            }
            writer.Close();
        }

        /// <summary>
        /// Scans through the node collection and appends information for each stack point including souce code
        /// </summary>
        /// <param name="stackPointList">Nodes collection to append the information to </param>
        /// <param name="parser">Parser used to obtain the stackpoint information from PDB</param>
        private void AppendPdbInfo(XmlNodeList stackPointList, IPdbParser parser)
        {
            foreach (XmlNode stackpoint in stackPointList)
            {
         		//stack point information
         		string ns_name = stackpoint.SelectSingleNode("./namespace").InnerText;
         		string cls_name = stackpoint.SelectSingleNode("./class").InnerText;
        		string mtd_name = stackpoint.SelectSingleNode("./method").InnerText;

        		// An empty iPointer skips the stack point entirely, so it gets neither a source
        		// node nor a state node.
        		string iptr_stack = stackpoint.SelectSingleNode("./iPointer").InnerText;

        		//strore souce file information including line number
        		string sourceFile = "";
        		// These defaults are written when GetSourceCode leaves them unchanged.
        		long line = 0;

                //Only load the stack if pointer exists...
                if (!StringIsNullOrEmpty(iptr_stack))
                {
                    //get method information
                    IPdbMethod method = parser.GetMethodFromModule(ns_name + "." + cls_name, mtd_name);

                    // The method is disposed even when parsing or the source lookup throws.
                    try
                    {
                        if (method != null)
                        {
                            // iPointer must be a decimal integer; otherwise Parse throws, and
                            // GetXML returns null.
                            long line_iptr = long.Parse(iptr_stack);

                            //get source code information
                            method.GetSourceCode(line_iptr, ref sourceFile, ref line);

                            //append source file info to stack point						                        
                            CreateSourceNode(stackpoint, sourceFile, line.ToString());

                            //get local variables information
                            IList locals = method.GetLocalVariables(line_iptr);

                            //fill variable values
                            CreateLocalsNode(stackpoint, locals);
                        }
                        else
                        {
                            // State 1 when the method is not found in the loaded pdb.
                            CreatePdbManagementStateNode(stackpoint, 1);
                        }
                    }
                    finally
                    {
                        //release method information
                        if (method != null)
                            method.Dispose();
                    }
                }
            }
         }

        private void CreatePdbManagementStateNode(XmlNodeList stackPointList, bool assemblyVersionNotCollected)
        {
            int value = 1; // Pdb management not successful

            if (assemblyVersionNotCollected)
                value = 2;    // No information about assembly version

            foreach (XmlNode stackpoint in stackPointList)
            CreatePdbManagementStateNode(stackpoint, value);
        }
        private void CreatePdbManagementStateNode(XmlNodeList stackPointList)
        {
           CreatePdbManagementStateNode(stackPointList, false);
        }

        /// <summary>
        /// Appends a pdbManagementState child to the stack point: 1 means failure, 2 means no
        /// assembly version.
        /// </summary>
        private void CreatePdbManagementStateNode(XmlNode node, int value)
        {
            

            XmlNode pdbManagementNode = curDocument.CreateNode(XmlNodeType.Element, "pdbManagementState", node.NamespaceURI);

            pdbManagementNode.InnerText = value.ToString();

            node.AppendChild(pdbManagementNode);

        }
    }
}
