/*
 * Turns one captured event log, held as an XmlDocument, into an HTML fragment with embedded
 * JavaScript. Public passes edit the XML in place: FormatXmlOnReceive reshapes arrays,
 * dictionaries and Guids, InsertExceptionInfo rewrites each exception element, AppendAliases gives
 * every stack point a description, DefineStyleForPoints adds a style, and
 * CorrectPrivateInformation masks values by configured regex rules. GetHtml then formats source
 * code, runs ObjectIDCorrector, adds service links, writes a script block with a type table and a
 * FillObjects function, and appends the XSLT-transformed body. The alias configuration and the
 * Alias built from it belong to each instance and are reloaded when AliasPath changes, while the
 * parsed XSLT sits in a static field shared by all instances. DefineStyleForPoints reads the
 * description elements that AppendAliases adds, so AppendAliases has to run first.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Xsl;

using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.Aliasing;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.ConsolidationNamespace.ComPlus;
using Beltarex.Intercept.SEManager.CustomHandlers.Base;
using Beltarex.Intercept.SEManager.CustomHandlers.Base.Aliasing;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
	/// <summary>
	/// Builds the HTML view of an event.
	/// </summary>
	public class EventHTML
	{
		//********************************************************************************
		//***                   Данные и свойства 
		protected XmlNode aliasConfig = null;
		/// <summary>
		/// Relative values are resolved against the directory of the executing assembly in
		/// LoadAliasConfig; rooted values are used as given.
		/// </summary>
		protected string aliasPath;
		private string pluginPath;
		private string plugin64Path = "";
		private string pdbUploadUrl = "";

		/// <summary>
		/// Read only when isEnableCache is true: GetHtml calls it with "jsclientscript" and writes
		/// the result as the src of an external script tag, so it must be set before GetHtml
		/// whenever caching is on.
		/// </summary>
		private CacheItemUrlCallback cacheCallback;

		/// <summary>
		/// When true, GetHtml links the client script through CacheCallback instead of inlining the
		/// embedded Script.js resource.
		/// </summary>
		public bool isEnableCache = false;
        /// <summary>
        /// Semicolon-separated namespace prefixes; a system stack point whose namespace starts with
        /// one of them is styled Normal instead of Low. Null or empty means no prefix matches.
        /// </summary>
        private string visibleNamespaces = null;

		/// <summary>
		/// This class only writes it into the page as the JavaScript boolean isRestrictedMode, as
		/// it does with isAdmin.
		/// </summary>
		private bool isRestrictedMode = false;

		private bool isAdmin = false;

		private bool professionalLicenseLimitation = false;
		/// <summary>
		/// GetHtml strips CR, tab and LF from it and escapes double quotes, so it fits on one line
		/// inside a double-quoted JavaScript string.
		/// </summary>
		private string professionalLicenseLimitationTemplate = "";

		/// <summary>
		/// Inserted unescaped between double quotes in the script block, so the value must not
		/// contain a double quote.
		/// </summary>
		public string PdbUploadUrl
		{
			get { return pdbUploadUrl;}
			set{pdbUploadUrl=value;}
		}
		public CacheItemUrlCallback CacheCallback
		{
			get { return this.cacheCallback;}
			set{this.cacheCallback=value;}
		}

		/// <summary>
		/// Loads the configuration on first read and keeps it until the AliasPath setter clears it;
		/// the result is the whole XmlDocument, so rule paths such as
		/// "functions/hiddenRules/hiddenRule" start at its root element.
		/// </summary>
		public XmlNode AliasConfig
		{
			get
			{
				if( aliasConfig == null )
					aliasConfig = LoadAliasConfig();
				return aliasConfig;
			}
		}
		/// <summary>
		/// Lookup built from AliasConfig in the constructor and rebuilt by the AliasPath setter;
		/// AppendAliases, CalcRootNode and GetFunctionDescription query it.
		/// </summary>
		private Alias _alias;

		/// <summary>
		/// Configuration file for XMonitorHandler
		/// </summary>
		public string AliasPath
		{
			get{ return aliasPath; }
			// The order matters: the new path is stored and the cached config dropped before
			// AliasConfig is read again, so the rebuilt Alias sees the file at the new path rather
			// than the old document.
			set{ aliasPath = value; aliasConfig = null; _alias = new Alias( AliasConfig ); }
		}
		/// <summary>
		/// Inserted unescaped into a single-quoted JavaScript string in GetHtml, as is
		/// Plugin64Path, so neither may contain a single quote.
		/// </summary>
		public string PluginPath
		{
			get{ return pluginPath; }
			set{ pluginPath = value; }
		}
		public string Plugin64Path
		{
			get{ return plugin64Path; }
			set{ plugin64Path = value; }
		}
        public string VisibleNamespaces
        {
            get { return visibleNamespaces; }
            set { visibleNamespaces = value; }
        }
        public bool IsRestrictedMode
        {
            get { return isRestrictedMode; }
            set { isRestrictedMode = value; }
        }

        public bool IsAdmin
        {
            get { return isAdmin; }
            set { isAdmin = value; }
        }

		public bool ProfessionalLicenseLimitation
		{
			get { return professionalLicenseLimitation; }
			set { professionalLicenseLimitation = value; }
		}

		public string ProfessionalLicenseLimitationTemplate
		{
			get { return professionalLicenseLimitationTemplate; }
			set { professionalLicenseLimitationTemplate = value; }
		}

        /// <summary>
        /// Candidate entry points for the request description; CalcRootNode is given these with
        /// BreakFirst set, so the first template in this order that has a matching stack point
        /// decides the result.
        /// </summary>
        private readonly FunctionNodeTemplate[] WebRoots = new FunctionNodeTemplate[]{
			new FunctionNodeTemplate("System.Web.UI", "Page", "ProcessRequest"), 
			new FunctionNodeTemplate("System.Web.Services.Protocols", "LogicalMethodInfo", "Invoke"), 
			new FunctionNodeTemplate("System.Runtime.Remoting.Channels", "ChannelServices", "DispatchMessage"),
            new FunctionNodeTemplate("System.Runtime.Remoting.Messaging", "StackBuilderSink", "AsyncProcessMessage"), 
			new FunctionNodeTemplate("System.Web.Mvc", "ControllerBase", "Execute"),
			new FunctionNodeTemplate("System.Web.Mvc", "AsyncController", "BeginExecute")
		};
		/// <summary>
		/// Checked before WebRoots without BreakFirst, so among all matching templates the stack
		/// point with the highest ID supplies the description.
		/// </summary>
		private readonly FunctionNodeTemplate[] DesktopRoots = new FunctionNodeTemplate[]{
			new FunctionNodeTemplate("System.Windows.Forms", "Control", "OnClick"), 
			new FunctionNodeTemplate("System.Windows.Forms", "MenuItem", "OnClick"), 
			new FunctionNodeTemplate("System.Windows.Forms", "Form", "OnLoad"), 
			new FunctionNodeTemplate("System.Windows.Forms", "ToolBar", "OnButtonClick"),
			new FunctionNodeTemplate("System.Windows.Forms", "Control", "WndProc")
		};
		/// <summary>
		/// Every stack point matching one of these gets its own serverLink child in
		/// MarkServiceNodes.
		/// </summary>
		private readonly FunctionNodeTemplate[] ServerFunctions = new FunctionNodeTemplate[]{
			 new FunctionNodeTemplate( "System.Web.Services.Protocols", "LogicalMethodInfo", "Invoke" ), 
			 new FunctionNodeTemplate( "System.Runtime.Remoting.Channels", "ChannelServices", "DispatchMessage" ),
			 new FunctionNodeTemplate( "System.EnterpriseServices", "ServicedComponentProxy", "LocalInvoke" )
		 }; 
		/// <summary>
		/// Searched by GetRootFunctionDescription; the first template in this order with a matching
		/// stack point wins.
		/// </summary>
		private readonly FunctionNodeTemplate[] ClientFunctions = new FunctionNodeTemplate[]{
			new FunctionNodeTemplate( "System.Web.Services.Protocols", "SoapHttpClientProtocol", "Invoke" ), 
			new FunctionNodeTemplate( "System.Web.Services.Protocols", "SoapHttpClientProtocol", "BeginInvoke" ),
			new FunctionNodeTemplate( "System.Runtime.Remoting.Proxies", "RealProxy", "HandleReturnMessage" )
		}; 
		/// <summary>
		/// MarkServiceNodes puts the client link on the first Invoke point and looks for
		/// ReadResponse only when no Invoke point exists.
		/// </summary>
		private readonly FunctionNodeTemplate ClientFunctionPrimary = 
			new FunctionNodeTemplate( "System.Web.Services.Protocols", "SoapHttpClientProtocol", "Invoke" );
		private readonly FunctionNodeTemplate ClientFunctionSecondary =
			new FunctionNodeTemplate( "System.Web.Services.Protocols", "SoapHttpClientProtocol", "ReadResponse" );

		/// <summary>
		/// Exact namespace.class.method names without parameters; a system stack point matching one
		/// is styled Normal rather than collapsed as Low.
		/// </summary>
		private readonly string[] interestingFunctions;

		private readonly string[] interestingTags;

		//********************************************************************************
		//***                 Класс. Инициализация
		/// <summary>
		/// Default constructor
		/// </summary>
		public EventHTML()
		{
			interestingFunctions = new string[]{
				"System.Web.UI.Page.ProcessRequest", 
				"System.Web.Mvc.ControllerBase.Execute", 
				"System.Web.Mvc.AsyncController.BeginExecute", 
				"System.Web.Services.Protocols.LogicalMethodInfo.Invoke",
				"System.Web.Services.Protocols.SoapHttpClientProtocol.ReadResponse",
				"System.Web.Services.Protocols.SoapHttpClientProtocol.Invoke", 
				"System.Runtime.Remoting.Proxies.RemotingProxy.Invoke", 
				"System.Runtime.Remoting.Proxies.RealProxy.HandleReturnMessage",
				"System.Runtime.Remoting.Channels.ChannelServices.DispatchMessage",
				"System.Runtime.Remoting.Messaging.StackBuilderSink.AsyncProcessMessage",
				"System.Windows.Forms.Control.OnClick", 
				"System.Windows.Forms.MenuItem.OnClick", 
				"System.Windows.Forms.ToolBar.OnButtonClick", 
				"System.Windows.Forms.Form.OnLoad"
			};
			interestingTags = new string[]{"namespace", "class", "method", "type", "name"};

			// Configure the alias default path
            aliasPath = "XMonitorHandlerV4.config";
			// Default for the pluginPath script variable until PluginPath is set.
			pluginPath = "www.plugins.example";

			// get the target Event and start to parse it
			_alias = new Alias( AliasConfig );
		}

		/// <summary>
		/// Reads the whole embedded client script as one string; GetHtml inlines it when
		/// isEnableCache is false.
		/// </summary>
		public string LoadScript()
		{
			StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.Script.js"));
			string res = sr.ReadToEnd();
			sr.Close();
			return res;
		}

		/// <summary>
		/// Reads another embedded script resource the same way as LoadScript.
		/// </summary>
		public string LoadOpenSourceScript()
		{
			StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.OpenSourceScript.js"));
			string res = sr.ReadToEnd();
			sr.Close();
			return res;
		}


		/// <summary>
		/// Shared cache: the first call parses the embedded Body.xslt into the static xslt field,
		/// and every later call, from any instance, returns that same document.
		/// </summary>
		private static XmlDocument LoadXSL() 
		{
			if(xslt == null) 
			{
				XmlDocument loaded = new XmlDocument();
				using (Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.Body.xslt"))
				{
					loaded.Load(strm);
				}
				// Assigned only after Load succeeds, so a failed parse leaves the cache empty and
				// the next call tries again.
				xslt = loaded;
			}
			return xslt;
		}

		/// <summary>
		/// Loads the list of aliases from the configuration file or the embedded resource
		/// </summary>
		/// <returns>Aliases in XmlNode format</returns>
		private XmlNode LoadAliasConfig()
		{
			XmlDocument doc = new XmlDocument();
            string path;

			// Example: with the default "XMonitorHandlerV4.config" the file is looked up next to
			// the executing assembly, while a rooted path is taken as is.
			if ( Path.IsPathRooted( AliasPath ) )
			{
				path = AliasPath;
			}
			else 
			{
				string thisAssemblyPath = Assembly.GetExecutingAssembly().Location;
				path = Path.GetDirectoryName( thisAssemblyPath );
				path = Path.Combine( path, AliasPath );
			}
            
            // A missing file falls back to the embedded Aliases.xml; an existing but malformed
            // file makes Load throw instead of falling back.
            if ( File.Exists( path ))
			{
				doc.Load( path );
			}
			else 
			{
				doc.Load(  
					Assembly.GetExecutingAssembly().GetManifestResourceStream( "XMonitorHandlerV4.Res.Aliases.xml" )
					);
			}

			return doc;
		}
		//********************************************************************************
		//***                       Особые методы класса
		/// <summary>
		/// Make a <script type=text/javascript> part of HTML for all ClassObjects (they contain the member values).
		/// The short description is placed in <script> container
		/// </summary>
		protected static string GetFillScript ( XmlNode data, StringCollection scTypes )
		{
			// Builds the JavaScript FillObjects function as a sequence of OD and Bl calls. Eight
			// fixed OD calls come first, and the XPath leaves out objects whose objectID is 0
			// through 7, so the loop adds one call per remaining object in document order. Each
			// call is OD(typeVar, body), where typeVar names a tN variable that GetHtml writes
			// from the same scTypes list.
			StringBuilder sb = new StringBuilder();
			// The leading // makes the search cover the whole document, not only the subtree of
			// data.FirstChild.
			XmlNodeList objectNodes = data.FirstChild.SelectNodes(
				"//object[objectID!='0' and objectID!='1' and objectID!='2' and objectID!='3' and objectID!='4' and objectID!='5' and objectID!='6' and objectID!='7']"
				); 

			sb.Append("\n\nfunction FillObjects(){");
			sb.Append("\nOD('', '');");
			// If a list of object member variables has a length = 0 then the value is empty
			sb.Append("\nOD(t0, 'No member variables are collected due to the detail level setting.');");
			// and there are more specific string names explaining the reason of empty member list
			sb.Append("\nOD(t0, 'The object has no member variables.');");
			sb.Append("\nOD(t0, 'The object members can not be retrieved due to the .NET runtime optimization.');");
			sb.Append("\nOD(t0, 'Invalid member variable definition.');");
			sb.Append("\nOD(t0, 'The class has no member variables.');");
			sb.Append("\nOD(t0, 'All member variables have a NULL value.');");
			sb.Append("\nOD(t0, 'The object members can not be retrieved.');");
            
			for( int i=0; i<objectNodes.Count; i++ )
			{
				XmlNode objectNode = objectNodes[i];
				string type = objectNode.SelectSingleNode("type").InnerText;

				// BOOLEAN objects skip the type table: a value of exactly "true" gives Bl(1) and
				// anything else, including "True", gives Bl(0).
				if (type == "BOOLEAN")
				{
					if (objectNode.SelectSingleNode("value").InnerText == "true")
						sb.Append("\nBl(1);");
					else
						sb.Append("\nBl(0);");
					continue;
				}

				// Example: if scTypes holds "" at index 0 and "System.String" at index 1, a string
				// object starts "OD(t1,".
				sb.AppendFormat("\nOD(t{0},", scTypes.IndexOf(type));

				// The xsi:type attribute picks the body writer, so every object node reaching this
				// line must carry it.
				string xsitype = objectNode.Attributes["xsi:type"].Value;

				if( xsitype == "lg:SimpleObject" )
					FillBodyForSimple(objectNode, sb);
				else if( xsitype == "lg:ArrayObject" )                            
					FillBodyForArray(objectNode, sb);
				else if( xsitype == "lg:ClassObject" )
					FillBodyForClass(objectNode, sb);

				sb.Append(");");
			}

			sb.Append("}");
			return sb.ToString();
		}

		// Utility function for previous one. Calls from it only.
		private static void FillBodyForArray( XmlNode n, StringBuilder sb )
		{
			// Writes the body for an array object. No elements gives the shared emp object; one
			// element gives scalars, e.g. new OV('12','[0]'); more give parallel arrays, e.g.
			// elements 12 and 15 with indexes [0] and [1] give new OV([12,15],['[0]','[1]']).
			// Index text is read as InnerXml and JSEncoded.
			XmlNodeList elements = n.SelectNodes("elements/element");
			int amount = elements.Count;

			if( amount == 0)
			{
				sb.Append("emp");
				return;
			}

			if( amount ==1 )
			{
				sb.AppendFormat("new OV('{0}','{1}')",				
					elements[0].SelectSingleNode("objectID").InnerText,
					CommonTools.JSEncode(elements[0].SelectSingleNode("index").InnerXml)
					);
				return;
			}

			// Index strings collect in a second builder so the ID array and the index array can be
			// written one after the other in the same element order.
			StringBuilder valAr	= new StringBuilder();
			sb.Append("new OV([");
			valAr.Append("['");
			
			for( int i=0; i<amount; i++ )
			{
				XmlNode el = elements[i];
				if( i > 0 )
				{
					sb.Append(",");
					valAr.Append("','");
				}

				sb.Append( 
					el.SelectSingleNode("objectID").InnerText 
					);
				valAr.Append(
					CommonTools.JSEncode(el.SelectSingleNode("index").InnerXml)
					);
			}
			sb.Append("],");
			sb.Append(valAr);
			sb.Append("'])");
		}
		// Utility function for 1st out of 3. Calls from it only.
		private static void FillBodyForSimple( XmlNode n, StringBuilder sb )
		{
			// Writes a simple value as a quoted literal. CDATA content is taken raw by
			// GetNodeValue, then HTML-encoded, then JavaScript-encoded, so the JavaScript escaping
			// applies to the already HTML-encoded text; a missing value element counts as empty.
			XmlNode vl = n.SelectSingleNode("value");
			string val = vl == null ? String.Empty : GetNodeValue(vl);
			// take into account all quotes and \n characters etc.
			val = HttpUtility.HtmlEncode(val);
			val = CommonTools.JSEncode(val);

			// if the value is empty "" then js object can be collapsed,
			// so we are replacing it with an invisible character 
			if( val.Length == 0 )
				sb.Append("'&#160'");
			else
				sb.AppendFormat("'{0}'",  val );
		}
		// Utility function for 1st out of 3. Calls from it only.
		private static void FillBodyForClass( XmlNode n, StringBuilder sb )
		{
			// Writes the body for a class object like FillBodyForArray, but pairs member object
			// IDs with member names, and a name equal to "Empty Object" becomes the variable n0
			// defined in GetHtml. Example: members (20, "_x") and (21, "Empty Object") give new
			// OV([20,21],['_x',n0]); a single member (20, "_x") gives new OV('20','_x').
			XmlNodeList variables = n.SelectNodes("members/variable");
			int amount = variables.Count;

			if( amount == 0)
			{
				sb.Append("emp");
				return;
			}

			if( amount ==1 )
			{
				sb.AppendFormat("new OV('{0}',",
					variables[0]["objectID"].InnerText
					);
				string name = CommonTools.JSEncode(variables[0]["name"].InnerText);
				if( name != "Empty Object" )
					sb.AppendFormat("'{0}')", name );
				else
					sb.Append( "n0)" );
				return;
			}

			if (amount > 0)
			{
				StringBuilder varNames	= new StringBuilder();
				sb.Append("new OV([");
				varNames.Append("[");
			
				for( int i=0; i<amount; i++ )
				{
					XmlNode v = variables[i];
					if( i > 0 )
					{
						sb.Append(",");
						varNames.Append(",");
					}

					sb.Append( v["objectID"].InnerText );
					string name = CommonTools.JSEncode(v["name"].InnerText);
					if( name != "Empty Object" )
						varNames.AppendFormat("'{0}'", name );
					else
						varNames.Append( "n0" );
				}
				sb.Append("],");
				sb.Append(varNames);
				sb.Append("])");
			}
		}

		//********************************************************************************
		//***                        Прочая функциональность
		/// <summary>
		/// Returns true if the stack point namespace doesn't belong to System.* or Microsoft.*
		/// otherwise false
		/// </summary>
		private static bool IsUserCodeStackPoint( XmlNode n ) 
		{
			// The appended dot makes the prefix test whole-segment: "System" becomes "System." and
			// counts as system code, "Systematic.X" becomes "Systematic.X." and counts as user
			// code, and an empty namespace becomes "." and counts as system code.
			string ns = n["namespace"].InnerText + ".";
			return !( ns.StartsWith("System.") || ns == "." || ns.StartsWith("Microsoft.") );
		}

		/// <summary>
		/// Checks whether the given function is interesting or not
		/// </summary>
		/// <param name="n">Stack point</param>
		/// <returns>true if the function is interesting, otherwise false</returns>
		private bool IsInterestingFunction( XmlNode n ) 
		{
			// Check whether the given function is interesting or not
			bool ret = false;
			// Names are compared exactly. The MVC test does not depend on i, so any Execute or
			// BeginExecute point carrying a parameter named "MVC Controller" is accepted in the
			// first iteration, whatever its namespace or class.
			string fullName = n["namespace"].InnerText + "." + n["class"].InnerText + "." + n["method"].InnerText;
			for( int i=0; i<this.interestingFunctions.Length; i++ )
			{
				if( this.interestingFunctions[i].Equals( fullName ) )
				{
                    ret = true;
					break;
				}

				//Special case for MVC pages in ASP.NET
				if( n["method"].InnerText == "Execute" ||
					n["method"].InnerText == "BeginExecute" )
				{
					if( n.SelectSingleNode( "parameters/variable[name='MVC Controller']" ) != null )
					{
						ret = true;
						break;
					}
				}
			}
            
			return ret;
		}

		/// <summary>
		/// Checks whether the namespace of the stack point is listed in VisibleNamespaces
		/// </summary>
		/// <param name="n">Stack point</param>
		/// <returns>true if the namespace is visible, otherwise false</returns>
		private bool IsVisibleNamespace( XmlNode n ) 
		{
			// If no VisibleNamespaces setting
			if (this.visibleNamespaces == null || this.visibleNamespaces==String.Empty)
				return false;

			// VisibleNamespaces config -> array
			string[] arNamespaces = this.visibleNamespaces.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			
			// Current stack point namespace
			string fullName = n["namespace"].InnerText;

			// Prefix test with plain StartsWith: "MyApp" also matches "MyAppTools", and entries
			// are not trimmed, so "A; B" yields " B" with a leading space.
			bool ret = false;

			foreach(string ns in arNamespaces)
			{
				if (fullName.StartsWith(ns))
				{
					ret = true;
					break;
				}
			}
			// return
			return ret;
		}

		/// <summary>
		/// Checks whether a function is aliased
		/// </summary>
		/// <param name="n">The XmlNode with stackpoint data</param>
		/// <returns>True if the function is aliased, otherwise false</returns>
		private static bool IsAliased( XmlNode n)
		{
			// Treats a point as aliased when the first dot-separated part of its description
			// equals neither the first part of its namespace nor the whole namespace. Example:
			// namespace "System.Web.UI" with description "System.Web.UI.Page.ProcessRequest()"
			// shares "System" and gives false; a description "Open page" gives true. The
			// description child comes from AppendAliases and must exist.
			string[] descriptionParts = n["description"].InnerText.Split('.');
			string[] namespaceParts = n["namespace"].InnerText.Split('.');

			if( (descriptionParts[0] != namespaceParts[0])
				&& (descriptionParts[0] != n["namespace"].InnerText) )
				return true;

			return false;
		}


		public void DefineStyleForPoints( XmlNode d )
		{
			// Adds a style element to every stack point under the events, in document order. The
			// first user-code point in the whole document is High and later ones Normal; a system
			// point is Alarm with no previous sibling, Normal when last, when the next listed
			// point is user code, or when it is interesting, aliased or in VisibleNamespaces, and
			// Low otherwise. Example: stack System.A, App.B, System.C, System.D gives Alarm, High,
			// Normal or Low by the later checks for C, and Normal for D.
			bool hasHighPoint = false;
			XmlNodeList stackPoints = d.FirstChild.SelectNodes("events//stackPoint");
			if (stackPoints.Count > 0)
			{
				for (int i = 0; i < stackPoints.Count; i++)
				{
					XmlNode stackPoint = stackPoints[i];
					// d must be the XmlDocument itself, since CreateElement is called on it
					// through this cast.
					XmlElement style = ( (XmlDocument) d ).CreateElement( "style" );
					stackPoint.AppendChild( style );
					bool styleFlag = IsUserCodeStackPoint(stackPoint);
					if( styleFlag )
					{
						if( !hasHighPoint )
						{
							style.InnerText = "High";
							hasHighPoint = true;
						}
						else
							style.InnerText = "Normal";
					}
					else if( stackPoint.PreviousSibling == null )
						style.InnerText = "Alarm";
					else if( stackPoint.NextSibling == null )
						style.InnerText = "Normal";
					else if( (i < stackPoints.Count -1) && ( IsUserCodeStackPoint(stackPoints[i + 1]) ) )
						style.InnerText = "Normal";
					else 
					{
						styleFlag = IsInterestingFunction(stackPoint);
						if (styleFlag)
						{
							style.InnerText = "Normal";
						}
						else
						{
							// Is there an alias for the current stackpoint?
							styleFlag = IsAliased(stackPoint);
							if (styleFlag)
							{
								// Style = Normal
								style.InnerText = "Normal";
							}
							else
							{
								// Is the namespace of the current stack point whitelisted in VisibleNamespaces?
								styleFlag = IsVisibleNamespace(stackPoint);
								// No visible namespaces at all or current namespace not whitelisted
								if (!styleFlag)
									// Style = Low - COLLAPSE BY DEFAULT
									style.InnerText =  "Low";
								else
                                    // Style = Normal - DISPLAY BY DEFAULT
									style.InnerText = "Normal";
							}
						}
					}
				}
			}
		}

		private static string GetHtmlBody( XmlNode d )
		{			
            // Encoding has to happen before the transform because it rewrites the texts the
            // stylesheet reads.
            EncodeStackNodes( d );

            return XMLTools.XSLTransform ( LoadXSL(), d );
 		}

        /// <summary>
        /// Preprocesses nodes on the stack:
        /// assures that characters &,<,>,',", are encoded properly
        /// </summary>
        /// <param name="d">Root document node</param>
        private static void EncodeStackNodes( XmlNode d )
        {
            // Expects a source element under the root element. Apostrophes are replaced with &#39;
            // before HtmlEncode runs over the whole text.
            XmlNode n = d.FirstChild.SelectSingleNode("source");
            n.InnerText = HttpUtility.HtmlEncode( n.InnerText.Replace("'", "&#39;" ) );

            // Only member names of objects inside events are touched here, and only their
            // apostrophes are replaced.
            XmlNodeList varNames = ( (XmlDocument) d ).DocumentElement.SelectNodes("//events/event/objects/object/members/variable/name");
            if (varNames != null)
            {
                int count = varNames.Count;
                for (int i = 0; i < count; i++)
                {
                    varNames[i].InnerText = varNames[i].InnerText.Replace("'", "&#39;");
                    
                }
            }

            // Method, module and namespace texts of every stack point go through EncodeIdentifier;
            // module paths and names below get the same treatment.
            XmlNodeList spMethodNames = ((XmlDocument)d).DocumentElement.SelectNodes("//stackPoint/*[local-name()='method' or local-name()='module' or local-name()='namespace']");
            if (spMethodNames != null)
            {
                int count = spMethodNames.Count;
                for (int i = 0; i < count; i++)
                {
                    spMethodNames[i].InnerText = CommonTools.EncodeIdentifier( spMethodNames[i].InnerText );
                }
            }

            XmlNodeList moduleNames = ((XmlDocument)d).DocumentElement.SelectNodes("//modules/module/*[local-name()='path' or local-name()='name']");
            if (moduleNames != null)
            {
                int count = moduleNames.Count;
                for (int i = 0; i < count; i++)
                {
                    moduleNames[i].InnerText = CommonTools.EncodeIdentifier( moduleNames[i].InnerText );
                }
            }
            
            // Example: "Open   page's <x>" becomes "Open&#160;page&#39;s&#160;&lt;x&gt;": quotes
            // and angle brackets are replaced first, then each run of spaces, even a single space,
            // becomes one &#160;.
            Regex moreThanOneSpace = new Regex(" +");
            XmlNodeList stackPointNames = ( (XmlDocument) d ).DocumentElement.SelectNodes("//stackPoint/description");
            if (stackPointNames != null)
            {
                int count = stackPointNames.Count;
                for (int i = 0; i < count; i++)
                {
                    stackPointNames[i].InnerText = stackPointNames[i].InnerText.Replace("'", "&#39;" ).Replace("<", "&lt;" ).Replace(">", "&gt;" ); 
                    stackPointNames[i].InnerText = moreThanOneSpace.Replace(stackPointNames[i].InnerText, "&#160;");
                    
                }
            }
		}

        /// <summary>
		/// Replaces markup and control characters inside identifier tags with underscores
		/// </summary>
		/// <param name="eventData">The event XML text</param>
		/// <returns>Processed event XML text</returns>
		public string ObfuscatorChecking ( string eventData )
		{
			// Works on the raw XML text before it is parsed. For each bare start tag of an
			// interesting element, every <, >, CR, tab and LF up to the first matching end tag
			// becomes '_'; CDATA sections are jumped over whole and any other tag is skipped to
			// its next '>'. Example: "<name>a<b>\n</name>" becomes "<name>a_b__</name>". The end
			// tag must be present.
			string[] startTags = new string[interestingTags.Length];
			string[] endTags = new string[interestingTags.Length];

			for( int i=0; i < interestingTags.Length; i++ )
			{    
				startTags[i] = "<" + interestingTags[i] + ">";
				endTags[i] = "</" + interestingTags[i] + ">";
			}

			string startCDataTag = "<![CDATA[";
			string endCDataTag = "]]>";

			// Replacements go into the char array while every search runs on the unchanged
			// eventData string, so a written '_' never affects where later tags are found.
			char[] eventDataInArray = eventData.ToCharArray();
			int start = 0;
			while ( start < eventData.Length )
			{
				if ( eventDataInArray[start] == '<' )
				{
					bool found = false;
					for ( int i = 0; i < this.interestingTags.Length; i++ )
					{
						// IndexOf with a count equal to the tag length finds the tag only when it
						// starts exactly at start; the strict < also rejects a tag that ends at
						// the last character of the text.
						if ( start + startTags[i].Length < eventData.Length && eventData.IndexOf( startTags[i], start, startTags[i].Length ) == start )
						{
							int end = eventData.IndexOf( endTags[i], start );
							for ( int pointer = start + startTags[i].Length; pointer < end; pointer ++ )
							{
								if ( eventDataInArray[pointer] == '<' || eventDataInArray[pointer] == '>' || 
									eventDataInArray[pointer] == '\r' || eventDataInArray[pointer] == '\t' || eventDataInArray[pointer] == '\n' ) 
								{
									eventDataInArray[pointer] = '_';
								}
							}
							found = true;
							// Scanning resumes after the end tag, so interesting tags nested
							// inside the element are not examined separately.
							start = end + endTags[i].Length;
							break;
						}
					}
					if ( !found )
					{
						if ( start + startCDataTag.Length < eventData.Length )
						{
							if ( eventData.IndexOf( startCDataTag, start, startCDataTag.Length ) == start )
								start = eventData.IndexOf( endCDataTag, start ) + endCDataTag.Length;
							else
								start = eventData.IndexOf( ">", start ) + 1;
						}
						else
							start = eventData.Length;
					}
				}
				else
					start ++;
			}
		
			return new string( eventDataInArray );
		}

		public static string GetErrorDescription( XmlNode eventNode )
		{
			// Builds a short message for the event's exception, found through the object ID held
			// in the exception element. Database exceptions of the listed types join each error's
			// message and " (source)" with ";"; an unhandled HTTP exception follows
			// _errorFormatter, _e and _message; other types use a member named message or
			// _message. Example: errors "Bad column" from source "Srv" and "Timeout" without
			// source give "Bad column (Srv);Timeout". Returns "" when there is no exception or its
			// object has no type.
			string errorDescription = string.Empty;
			XmlNode exceptionNode = eventNode.SelectSingleNode( "exception" );
			if ( exceptionNode != null )
			{
				// object ID of the exception
				string exceptionID = exceptionNode.InnerText;
				XmlNode errorTypeNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + exceptionID + "']/type" );
				if ( errorTypeNode != null )
				{
					string errorType = errorTypeNode.InnerText;
					if ( errorType == "System.Data.SqlClient.SqlException" || 
						 errorType == "System.Data.OleDb.OleDbException" || 
						 errorType == "System.Data.Odbc.OdbcException" || 
						 errorType == "Oracle.DataAccess.Client.OracleException" )
					{
						// Two of the four types name their fields with a leading underscore, so
						// the prefix is added to "message" and "source" in the lookups below.
						string specialChar = "";
						if ( errorType == "System.Data.Odbc.OdbcException" || errorType == "Oracle.DataAccess.Client.OracleException" )
							specialChar = "_";
						XmlNode errorArrayIDNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + exceptionID + "']/members/variable[name='errors']/objectID" );
						if ( errorArrayIDNode != null )
						{
							string errorArrayID = errorArrayIDNode.InnerText;
							XmlNodeList errorIDsNodes = eventNode.SelectNodes( "objects/object[objectID = '" + errorArrayID + "']/elements/element" );
							StringBuilder description = new StringBuilder();
							for ( int errorIndex = 0; errorIndex < errorIDsNodes.Count; errorIndex++ )
							{
								XmlNode errorIDNode = errorIDsNodes[errorIndex];
								string errorID = errorIDNode.SelectSingleNode( "objectID" ).InnerText;
								XmlNode errorNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + errorID + "']" );
								if ( errorNode != null )
								{
									XmlNode messageIDNode = errorNode.SelectSingleNode( "members/variable[name='" + specialChar + "message']/objectID" );
									if ( messageIDNode != null )
									{
										string messageID = messageIDNode.InnerText;
										XmlNode messageNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + messageID + "']/value" );
										if ( messageNode != null )										
											description.Append( GetNodeValue( messageNode ) );
									}

									messageIDNode = errorNode.SelectSingleNode( "members/variable[name='" + specialChar + "source']/objectID" );
									if ( messageIDNode != null )
									{
										string sourceID = messageIDNode.InnerText;
										XmlNode sourceNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + sourceID + "']/value" );
										if ( sourceNode != null)
										{
											description.Append( " (" );
											description.Append( GetNodeValue( sourceNode ) );
											description.Append( ")" );
										}
									}

									// The separator is written after every found error except the
									// last one in the list.
									if ( errorIndex != errorIDsNodes.Count - 1 )
										description.Append( ";" );
								}
							}
							errorDescription = description.ToString();
						}
					}
					else if ( errorType == "System.Web.HttpUnhandledException" )
					{
						XmlNode objectIdNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + exceptionID + "']/members/variable[name='_errorFormatter']/objectID" );
						if ( objectIdNode != null )
						{
							string objectId = objectIdNode.InnerText;
							objectIdNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + objectId + "']/members/variable[name='_e']/objectID" );
							if ( objectIdNode != null )
							{								
								objectId = objectIdNode.InnerText;
								objectIdNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + objectId + "']/members/variable[name='_message']/objectID" );
								if ( objectIdNode != null )
								{
									objectId = objectIdNode.InnerText;
									objectIdNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + objectId + "']/value" );
									if ( objectIdNode != null )
										errorDescription = GetNodeValue( objectIdNode );
								}
							}
						}
					}
					else
					{
						XmlNode messageIdNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + exceptionID + "']/members/variable[name='message' or name='_message']/objectID" );
						if ( messageIdNode != null )
						{
							string messageId = messageIdNode.InnerText;
							XmlNode messageNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + messageId + "']/value" );
							if ( messageNode != null )
							{
								errorDescription = GetNodeValue( messageNode );							
							}
						}
					}

					// The 150-character cut comes before the empty check, and an empty result
					// falls back to the type name, so the caller gets some text whenever the type
					// is known.
					if ( errorDescription.Length > 150 )
						errorDescription = errorDescription.Substring( 0, 150 );
					if( errorDescription.Equals( String.Empty ) )
						errorDescription = errorType;
				}
			}
			return errorDescription;
		}

		/// <summary>
		/// Only a CDATA first child is taken raw; for other content InnerText joins all text.
		/// Example: "&lt;value&gt;&lt;![CDATA[a&lt;b]]&gt;&lt;/value&gt;" gives "a&lt;b".
		/// </summary>
		public static string GetNodeValue( XmlNode node )
		{
			XmlNode CDataNode = node.FirstChild;
			if ( CDataNode != null )
				if ( CDataNode.NodeType == XmlNodeType.CDATA )
					return CDataNode.Value;
			return node.InnerText;
		}

		/// <summary>
		/// Returns "" when the event has no exception element or the referenced object has no type.
		/// </summary>
		public static string GetErrorType( XmlNode eventNode )
		{
			string errorType = string.Empty;
			XmlNode exceptionNode = eventNode.SelectSingleNode( "exception" );
			if ( exceptionNode != null )
			{
				XmlNode typeNode = eventNode.SelectSingleNode( "objects/object[objectID = '" + exceptionNode.InnerText + "']/type" );
				if ( typeNode != null )
					errorType = typeNode.InnerText;
			}
			return errorType;
		}

		public void InsertExceptionInfo( XmlNode d )
		{
			// Replaces the content of every exception element with id, type and a CDATA
			// description. Not repeatable on the same document: after one run the exception's
			// InnerText is the joined text of these children, no longer an object ID.
			XmlNodeList events = d.FirstChild.SelectNodes("events/event");
			for ( int i = 0; i < events.Count; i ++ )
			{
				XmlNode eventNode = events[i];
				string errorType = GetErrorType( eventNode );
				string errorDescription = GetErrorDescription( eventNode );
				// Type and description are read before RemoveAll because both follow the object ID
				// that RemoveAll deletes.
				XmlNode excNode = eventNode.SelectSingleNode( "exception" );
				if ( excNode == null )
					continue;
				XmlNode idNode = ( (XmlDocument) d ).CreateElement("id");
				idNode.InnerText = excNode.InnerText;
				XmlNode typeNode = ( (XmlDocument) d ).CreateElement("type");
				typeNode.InnerText = errorType;
				XmlNode descriptionNode = ( (XmlDocument) d ).CreateElement("description");
				XmlCDataSection CDataSection = ( (XmlDocument) d ).CreateCDataSection( errorDescription );
				descriptionNode.AppendChild( CDataSection );
				excNode.RemoveAll();
				excNode.AppendChild( idNode );
				excNode.AppendChild( typeNode );
				excNode.AppendChild( descriptionNode );
			}
		}

		/// <summary>
		/// Removes TAB characters from the beginning of every line
		/// </summary>
		/// <param name="lines">The array of lines</param>
		/// <returns>Array of trimmed strings(removed tabs) </returns>
		private static string[] TrimLeftTabs( string[] lines )
		{
			// Shifts non-blank lines left by the smallest leading indent, counting a tab and a
			// space as one character each; blank lines are left as they are, and the input array
			// is modified and returned. Example: "\t\tfoo" and "\t  bar" have indents 2 and 3,
			// giving "foo" and " bar".
			int minOffset = Int32.MaxValue;

			for ( int i = 0; i < lines.Length; i ++ )
			{
				if ( lines[i].Trim().Length > 0 )
				{
					char[] charLine = lines[i].ToCharArray();
					int offset;
					for ( offset = 0; offset < charLine.Length && ( charLine[offset] == '\t' || charLine[offset] == ' ' ); offset ++ );
					minOffset = ( offset < minOffset ) ? offset : minOffset;
				}
			}

			// MaxValue means every line is blank and 0 means some line has no indent; both leave
			// the lines unchanged.
			if ( minOffset != Int32.MaxValue && minOffset > 0)
				for ( int i = 0; i < lines.Length; i ++ )
				{
					if ( lines[i].Trim().Length > 0 )					
						lines[i] = lines[i].Substring( minOffset );						
				}

			
			return lines;
		}

		/// <summary>
		/// New structure of code section is: <code> <line>aaa<line> ... <line>bbb</line> </code>
		/// with main line -> <line main="true">ccc</line>
		/// </summary>
		/// <param name="codeSection">Code section: <code>aaa<br/>bbb<br/>ccc<br/>ddd<br/>eee<br/></code></param>
		/// <param name="lines">Array of line</param>
		private static void MarkMiddleLine( XmlNode codeSection, string[] lines )
		{			
			// Replaces the section content with one line element per non-blank line; RemoveAll
			// also drops the section's attributes.
			codeSection.RemoveAll();

			// Index 2 is the third entry of the array, counted before blank lines are dropped, so
			// if that entry is blank no line gets main="true".
			int mainLineOffset = 2;

			for ( int i = 0; i < lines.Length; i ++ )
				if ( lines[i].Trim().Length > 0 )
				{
					XmlNode codeLine = codeSection.OwnerDocument.CreateElement( "line" );
					codeLine.InnerText = lines[i];
					XmlAttribute mainAttr = codeSection.OwnerDocument.CreateAttribute( "main" );
					mainAttr.InnerText = (i == mainLineOffset) ? "true" : "false";
					codeLine.Attributes.Append( mainAttr );

					codeSection.AppendChild( codeLine );
				}											  
		}

		/// <summary>
		/// CDATA source is HTML-encoded, while other content is taken as markup through InnerXml;
		/// both are then JSEncoded and split at each &lt;br&gt;. Text after the last &lt;br&gt; is
		/// dropped, and when nothing matches the section is left unchanged. Example: "  x&lt;br&gt;
		/// y&lt;br&gt;z" gives lines "  x" and "  y", trimmed to "x" and "y".
		/// </summary>
		private static void FormatSourceCode( XmlNode codeSection )
		{
			string source;
			XmlNode codeNode = codeSection.FirstChild;
			if ( codeNode != null && codeNode.NodeType == XmlNodeType.CDATA )
			{
				source = codeNode.Value;
				source = HttpUtility.HtmlEncode( source );
			}
			else
				source = codeSection.InnerXml;

			source = CommonTools.JSEncode( source );			 
			// Without Singleline the dot stops at line breaks, so a captured line cannot span a
			// newline.
			Regex reg = new Regex(@"(.*?)<br>",RegexOptions.Multiline | RegexOptions.IgnoreCase );
			MatchCollection mc = reg.Matches( source );
			if ( mc.Count > 0 )
			{
				string[] lines = new string[mc.Count];

				for ( int i = 0; i < lines.Length; i ++ )
				{
					lines[i] = mc[i].Groups[1].Value;
				}
	
				lines = TrimLeftTabs( lines );
				
				MarkMiddleLine( codeSection, lines );
			}
		}

		protected static void ProcessSourceCodes( XmlNode d )
		{
			// Formats every code element and adds a fileRef sibling for its file, with backslashes
			// doubled and quotes removed, so "C:\src\a'b.cs" becomes "C:\\src\\ab.cs". Module
			// paths, PDB paths and names get doubled backslashes and escaped single quotes.
			// GetHtml calls this first; running it twice on the same document doubles the
			// backslashes again.
			XmlNodeList codes = d.SelectNodes("//code");
			for( int i = 0; i<codes.Count; ++i )
			{
				XmlNode code = codes[i];
				FormatSourceCode( code );

				XmlNode fileNode = code.ParentNode.SelectSingleNode( "file" );
				if( fileNode != null )
				{
					string file = fileNode.InnerText;
					file = file.Replace(@"\",@"\\").Replace("'",String.Empty).Replace("\"",String.Empty);

					XmlNode fileRef = ( (XmlDocument) d ).CreateElement( "fileRef" );
					fileRef.InnerText = file;
					code.ParentNode.AppendChild( fileRef );
				}
			}

			XmlNodeList modulePaths = d.SelectNodes("//module/*[name() = 'path' or name() = 'pdbPath' or name() = 'name']");
			for( int i = 0; i < modulePaths.Count; i++ )
			{
				modulePaths[i].InnerText = modulePaths[i].InnerText.Replace( @"\", @"\\" ).Replace( "'", @"\'" );
			}
		}		

		public static string SimpleMethodName( XmlNode stackPoint )
		{
			// An empty namespace still yields a leading dot, e.g. ".Program.Main", unlike
			// FullMethodName.
			string simpleMethodName = 
				stackPoint.SelectSingleNode( "namespace" ).InnerText + "." + 
				stackPoint.SelectSingleNode( "class" ).InnerText + "." +
				stackPoint.SelectSingleNode( "method" ).InnerText;
			return simpleMethodName;
		}

		/// <summary>
		/// Builds namespace.class.method(...) with the namespace left out when empty. A methodInfo
		/// child is used as the parameter text when present; otherwise each parameter is written as
		/// its object's type and its name, with a leading "0$" removed. Example: App.C.M with x
		/// (object of type System.Int32) and y (no object) gives "App.C.M(System.Int32 x,y)".
		/// </summary>
		public static string FullMethodName( XmlNode stackPoint )
		{
			StringBuilder fullName = new StringBuilder();

			XmlNode namespaceNode = stackPoint.SelectSingleNode( "namespace" );
			if ( namespaceNode != null && namespaceNode.InnerText != string.Empty )			 
			{
				fullName.Append( namespaceNode.InnerText );
				fullName.Append( "." );
			}
			fullName.Append( stackPoint.SelectSingleNode( "class" ).InnerText );
			fullName.Append( "." );
			fullName.Append( stackPoint.SelectSingleNode( "method" ).InnerText );
			fullName.Append( "(" );

			XmlNode methodInfoNode = stackPoint.SelectSingleNode( "methodInfo" );
			if ( methodInfoNode != null )
			{
				fullName.Append( methodInfoNode.InnerText );
			}
			else
			{
				// Objects are looked up in the grandparent of the stack point, which is the event
				// in the event/stack/stackPoint layout.
				XmlNode objectsNode = stackPoint.ParentNode.ParentNode.SelectSingleNode( "objects" );	
				XmlNodeList parameterNodes = stackPoint.SelectNodes( "parameters/variable" );
				for ( int i = 0; i < parameterNodes.Count; i++ )
				{					
					XmlNode parameterNode = parameterNodes[i];
					string parameterName = parameterNode.SelectSingleNode( "name" ).InnerText;
					if ( parameterName.StartsWith("0$") )
						parameterName = parameterName.Remove( 0, 2 );
					string varObjectID = parameterNode.SelectSingleNode( "objectID" ).InnerText;
					XmlNode typeNode = objectsNode.SelectSingleNode( "object[objectID = '" + varObjectID + "']/type" );
					if ( typeNode != null )
					{
						fullName.Append( typeNode.InnerText );
						fullName.Append( " " );
					}
					fullName.Append( parameterName );
					if ( i < parameterNodes.Count - 1 )
						fullName.Append( "," );
				}
			}

			fullName.Append( ")" );
			return fullName.ToString();
		}

		private static void HideStackPoint( XmlNode stackPoint )
		{
			// A point already detached has no parent and is left as is.
			XmlNode parentNode = stackPoint.ParentNode;
			if ( parentNode != null )	
				stackPoint.ParentNode.RemoveChild( stackPoint );
		}

		public void AppendAliases( XmlNode d )
		{
			// Gives every stack point in the document a description: the formatted alias when one
			// exists and yields non-blank text, otherwise the full method name. Points whose alias
			// says Hide are removed from the tree. The text is stored in CDATA with &, < and >
			// escaped first, so "List<int>" is stored as "List&lt;int&gt;".
			XmlNodeList stackPoints = d.SelectNodes("//stackPoint");
			for( int i = 0; i < stackPoints.Count; i++ )
			{
				XmlNode stackPoint = stackPoints[i];
				XmlElement description = ((XmlDocument)d).CreateElement( "description" );
				string fullMethodName = FullMethodName( stackPoint );

				AliasEntity alias = _alias.FindAlias( fullMethodName, stackPoint );

                if (alias.Hide)
                {
                    HideStackPoint(stackPoint);
                }
                else
                {
                    if (alias.Alias != null && alias.Alias.Length > 0)
                    {
                        string aliasResult = _alias.Format(stackPoint, alias);
                        if (aliasResult.Trim().Length > 0)
                        {
                            XmlCDataSection cdata =
                                ((XmlDocument) d).CreateCDataSection(
                                    aliasResult.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                                    );
                            description.AppendChild(cdata);
                        }
                        else
                        {
                            XmlCDataSection cdata =
                                ((XmlDocument) d).CreateCDataSection(
                                    fullMethodName.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                                    );
                            description.AppendChild(cdata);
                        }
                    }
                    else
                    {
                        XmlCDataSection cdata = ((XmlDocument) d).CreateCDataSection(
                            fullMethodName.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
                        description.AppendChild(cdata);
                    }
                }
				// Also runs for a hidden point, which then gets its description while detached
				// from the document.
				stackPoint.AppendChild( description );
			}
		}

		public static XmlNode GetRootNodeStackpoint( XmlNode d, string ns, string cl, string mtd )
		{
			// if we should get the MVC controller we'll have to get root of MVC stack as a special kind of method
			if( ns == "System.Web.Mvc" )
				return d.SelectSingleNode(
						String.Format("//stackPoint[method='{0}' and parameters/variable[name='MVC Controller']]",
						mtd));
			// Names go into the XPath literals unescaped, so they must not contain a single quote.
			// Only points with at least one parameter qualify; for System.Web.Mvc the namespace
			// and class are ignored in favour of the "MVC Controller" parameter. The first match
			// in document order is returned.
			return d.SelectSingleNode(String.Format("//stackPoint[namespace='{0}' and class='{1}' and method='{2}' and count(parameters/variable)>0]",ns, cl, mtd));
		}

		/// <summary>
		/// Returns null when none of ClientFunctions matches, discarding the fallback name
		/// CalcRootNode computes.
		/// </summary>
		public string GetRootFunctionDescription( XmlNode d )
		{
			int rootIndex = -1;
			string alias = CalcRootNode( d, ClientFunctions, ref rootIndex, true );
			if( rootIndex == -1 ) alias = null;
			return alias;
		}
		
		/// <summary>
		/// Desktop roots win when any match; only then are web roots searched, and if neither
		/// matches the fallback name from the second search is returned.
		/// </summary>
		public string GetRootNodeDescription( XmlNode d )
		{
			int rootIndex = -1;
			string alias = CalcRootNode( d, DesktopRoots, ref rootIndex, false );
			if( rootIndex == -1 )
				alias = CalcRootNode( d, WebRoots, ref rootIndex, true );
			return alias;
		}

		/// <summary>
		/// Picks a description for the entry point among the given templates. For each match whose
		/// ID exceeds the best so far, an existing description is used, else the formatted alias,
		/// else the template's functionName; a point whose alias says Hide is removed and the same
		/// template is searched again. Example with DesktopRoots: Control.OnClick at ID 3 and
		/// Form.OnLoad at ID 7 give OnLoad's text, since 7 &gt; 3. With no match, the simple name
		/// of the last child of the first event's stack is returned.
		/// </summary>
		public string CalcRootNode( XmlNode d, FunctionNodeTemplate[] roots, ref int rootIndex, bool BreakFirst )
		{
			string alias = string.Empty;
			rootIndex = -1;
			for ( int i = 0; i < roots.Length; i ++ )
			{
				XmlNode rootNode = GetRootNodeStackpoint( d, roots[i].NameSpace, roots[i].Class, roots[i].Method );
				if( rootNode != null )
				{					
						// The ID must be an invariant-culture integer, or Int32.Parse throws.
						int idRootNode = Int32.Parse( rootNode.SelectSingleNode("ID").InnerText, CultureInfo.InvariantCulture );
						if ( idRootNode > rootIndex )
						{
							string aliasResult;

							XmlNode descriptionNode = rootNode.SelectSingleNode( "description" );
							if ( descriptionNode != null )
							{
								aliasResult = descriptionNode.InnerText;
								aliasResult = CommonTools.RemoveRootNodePrefix( aliasResult );
								if (aliasResult.Trim().Length > 0)
									alias = aliasResult;
								else
									alias = roots[i].functionName;
							}
							else
							{
								alias = FullMethodName( rootNode );
								AliasEntity aliasEntity = _alias.FindAlias( alias, rootNode );
                                if (aliasEntity.Hide)
                                {
                                    HideStackPoint(rootNode);
                                    // Stepping i back retries this template after the removal, so
                                    // the next matching point is considered; continue skips the
                                    // rootIndex update for the removed point.
                                    i--;
                                    continue;
                                }
                                else
                                {
                                    if (aliasEntity.Alias != null && aliasEntity.Alias.Length > 0)
                                    {
                                        aliasResult = _alias.Format(rootNode, aliasEntity);
                                        aliasResult = CommonTools.RemoveRootNodePrefix(aliasResult);
                                        if (aliasResult.Trim().Length > 0)
                                            alias = aliasResult;
                                        else
                                            alias = roots[i].functionName;
                                    }
                                    else
                                        alias = roots[i].functionName;
                                }
							}
						}
						rootIndex = Math.Max( rootIndex, idRootNode );
						// With BreakFirst the loop ends at the first template that found a point,
						// even if a later template would match a higher ID.
						if( BreakFirst ) break;
				}
			}
			if( rootIndex == -1 )
			{
				XmlNode nodeStackPoint = d.FirstChild.SelectSingleNode( "events/event/stack" ).LastChild;
				alias = SimpleMethodName( nodeStackPoint );
			}
			return alias;
		}

		/// <summary>
		/// Prefers the existing description, then a non-blank formatted alias, then the method
		/// name; useSimpleName picks "App.C.M" over the full form with parameters. The alias Hide
		/// flag is not consulted here.
		/// </summary>
		public string GetFunctionDescription( XmlNode stackPoint, bool useSimpleName )
		{
			string functionDescription;		
			string fullMethodName = FullMethodName( stackPoint );
			string shortMethodName = SimpleMethodName( stackPoint );
			XmlNode descriptionNode = stackPoint.SelectSingleNode( "description" );
			if ( descriptionNode != null )			
			{
				functionDescription = descriptionNode.InnerText;
				functionDescription = CommonTools.RemoveRootNodePrefix( functionDescription );
				if (functionDescription.Trim().Length == 0) 
                    functionDescription = useSimpleName ? shortMethodName : fullMethodName;
			}
			else
			{
				AliasEntity aliasEntity = _alias.FindAlias( fullMethodName, stackPoint );
				if ( aliasEntity.Alias != null && aliasEntity.Alias.Length > 0 )
				{
					functionDescription = _alias.Format( stackPoint, aliasEntity );
                    functionDescription = CommonTools.RemoveRootNodePrefix(functionDescription);
                    if (functionDescription.Trim().Length == 0)
                        functionDescription = useSimpleName ? shortMethodName : fullMethodName;
				}
				else
				{
					functionDescription = useSimpleName ? shortMethodName : fullMethodName;
				}
			}
			return functionDescription;
		}

		/// <summary>
		/// After .NET v2 Microsoft changed its Forms' class InnerMembers so now it is possible to add to stack
		/// the threads whose title is an empty string. We are hiding such garbage from users here.
		/// </summary>
		/// <param name="d">The event node</param>
		public static void CorrectsWindowFormTitle( XmlNode d )
		{
			// Strip away the hidden == "true" members
			XmlNodeList WFFields = d.SelectNodes("//variable[name='hidden']");
			// Every variable named "hidden" is removed first, wherever it appears.
			int v;
			for( v=0; v< WFFields.Count; v++ )			
				WFFields[v].ParentNode.RemoveChild( WFFields[v] );

			// Window-title variables are handled in document order. Before any non-empty title is
			// seen, each members parent keeps only its latest empty-title variable; once one is
			// seen, every later empty title is removed together with the one remembered for its
			// parent. Example, one parent: empty A, empty B, titled C, empty D leave only C.
			WFFields = d.SelectNodes("//variable[name='userWindowText']");
			bool alreadyShown = false;
				// if the window title is empty then only the 1st thread should be shown - the others should be hidden
				Hashtable hashedElements = new Hashtable();
				for( v=0; v < WFFields.Count; v++ )
				{
					XmlNode objectIDNode = WFFields[v].SelectSingleNode("objectID");
					if( objectIDNode != null )
					{
						string objectID = objectIDNode.InnerText;
						objectIDNode = d.SelectSingleNode("//objects/object[objectID='" + objectID + "']");
						bool notEmpty = false;
						// A title counts as non-empty only when its object is a SimpleObject whose
						// value is neither "" nor "<null>"; class objects and missing objects
						// count as empty.
						if( objectIDNode != null && objectIDNode.Attributes.GetNamedItem("xsi:type").InnerText == "lg:SimpleObject")
						{
							objectIDNode = objectIDNode.SelectSingleNode("value");
							if( objectIDNode != null )
							{
								string val = GetNodeValue(objectIDNode);
								if( val.Length > 0 && val != "<null>" )
								{
									notEmpty = true;
									alreadyShown = true;
								}
							}
						}
						// an empty title is hidden
						if( !notEmpty )
						{
							// if a second alreadyShown window is being shown, the last one should be hidden!
							if ( hashedElements[WFFields[v].ParentNode] != null )
							{
								//in this case hide it
								XmlNode emptyTitle = (XmlNode)hashedElements[WFFields[v].ParentNode];
								hashedElements.Remove ( WFFields[v].ParentNode );
								emptyTitle.ParentNode.RemoveChild ( emptyTitle );
							}

							if( alreadyShown )
								// Old elements are removed in the previous 'if' so here there should be the newer elememnt to be hidden
								WFFields[v].ParentNode.RemoveChild( WFFields[v] );				
							else
							//hashing to be able to remove it in the future...
								hashedElements[WFFields[v].ParentNode] = WFFields[v];
						}
					}
				}
		}

		public void MarkServiceNodes( XmlNode d, HandlerCallback callback )
		{
			// For each event, adds link elements whose text comes from callback with "server" or
			// "client" and the event's entryID; an empty string adds nothing. Every matching
			// server point gets its own clone, while the client link goes on at most one SOAP
			// point and at most one remoting proxy point. Each event must have an entryID child.
			XmlNodeList events = d.SelectNodes( "//event" );
			foreach ( XmlNode eventNode in events )
			{
				string entryID = eventNode.SelectSingleNode( "entryID" ).InnerText;
				XmlNode serverNode = ( (XmlDocument) d ).CreateElement( "serverLink" );
				XmlNode clientNode = ( (XmlDocument) d ).CreateElement( "clientLink" );
			
				//Server Nodes
				for ( int i = 0; i < ServerFunctions.Length; i ++ )
				{
					XmlNodeList serverNodes = eventNode.SelectNodes(
						"stack/stackPoint[namespace='" + 
						ServerFunctions[i].NameSpace + "' and class='" +
						ServerFunctions[i].Class + "' and method='" +
						ServerFunctions[i].Method + "']" );
					for ( int j = 0; j < serverNodes.Count; j ++ )
					{
						// The callback is called once per matching point, not once per event.
						serverNode.InnerText = callback("server" ,entryID);
						if ( ! serverNode.InnerText.Equals( string.Empty ) )
							serverNodes[j].AppendChild( serverNode.CloneNode( true ) );
					}
				}

				//Client Nodes
				XmlNode clientPoint = eventNode.SelectSingleNode(
					"stack/stackPoint[namespace='" + 
					ClientFunctionPrimary.NameSpace + "' and class='" +
					ClientFunctionPrimary.Class + "' and method='" +
					ClientFunctionPrimary.Method + "']" );
				if( clientPoint == null )
				{
					clientPoint = eventNode.SelectSingleNode(
						"stack/stackPoint[namespace='" + 
						ClientFunctionSecondary.NameSpace + "' and class='" +
						ClientFunctionSecondary.Class + "' and method='" +
						ClientFunctionSecondary.Method + "']" );				
				}

				if ( clientPoint != null  )
				{					
					clientNode.InnerText = callback( "client" ,entryID);
					if ( ! clientNode.InnerText.Equals( string.Empty ) )
						clientPoint.AppendChild( clientNode.CloneNode( true ) );
				}

				// Client .NET Remoting Nodes
				clientPoint = eventNode.SelectSingleNode(
					"stack/stackPoint[namespace='System.Runtime.Remoting.Proxies' and class='RealProxy' and method='HandleReturnMessage']" );
				if ( clientPoint == null ) 
					clientPoint = eventNode.SelectSingleNode(
						"stack/stackPoint[namespace='System.Runtime.Remoting.Proxies' and class='RemotingProxy' and method='Invoke']" );

				if ( clientPoint != null  )
				{					
					clientNode.InnerText = callback( "client" ,entryID);
					if ( ! clientNode.InnerText.Equals( string.Empty ) )
						clientPoint.AppendChild( clientNode.CloneNode( true ) );
				}
			}
			// mark enterprise services(component plus) nodes
			MarkCOMPlusNodes( d, callback );			
		}

		private static void MarkCOMPlusNodes( XmlNode d, HandlerCallback callback )
		{
			//Mark static COM+ methods if the chain consolidation no longer works.
			if( !ComPlusChainConsolidation.IsStackContainsNamespaces( d, 
				"Microsoft.", "System." ) )
			{
				// Only the first event in the document is handled, and the link goes on the first
				// stack point of its stack.
				XmlNode eventNode = d.SelectSingleNode( "//event" );
				XmlNode serverNode = ( (XmlDocument) d ).CreateElement( "serverLink" );
				serverNode.InnerText = callback("server" ,eventNode.SelectSingleNode( "entryID" ).InnerText);
				if ( ! serverNode.InnerText.Equals( string.Empty ) )
					eventNode.SelectSingleNode( "stack/stackPoint" ).AppendChild( serverNode );
			}
		}

		public string GetHtml( XmlNode d, HandlerCallback callback )
		{
			// GetHtml changes d in place, so a second call on the same document repeats passes
			// such as the backslash doubling of ProcessSourceCodes.
			ProcessSourceCodes( d );

			ObjectIDCorrector objCorrector = new ObjectIDCorrector();
			// Its scType list supplies the type table written as t0, t1, ... below and the indexes
			// GetFillScript refers to.
			objCorrector.CorrectObjectID( d );

			if (callback != null)
				MarkServiceNodes( d, callback );

			StringBuilder sb = new StringBuilder();
			sb.Append("<Script Language='JavaScript'><!-- ");
			sb.AppendFormat("\nvar pluginPath = '{0}';",PluginPath);
			sb.AppendFormat("\nvar plugin64Path = '{0}';",Plugin64Path);
			sb.AppendFormat("\nvar pdbUploadUrl = \"{0}\";",PdbUploadUrl);

			// bool.ToString() gives "True" or "False", so ToLower produces the JavaScript literals
			// true and false.
			sb.AppendFormat("\nvar isRestrictedMode = {0};",this.IsRestrictedMode.ToString().ToLower());
			sb.AppendFormat("\nvar isAdmin = {0};", this.IsAdmin.ToString().ToLower());


			sb.AppendFormat("\nvar professionalLicenseLimitation = {0};",
				this.ProfessionalLicenseLimitation ? "true" : "false" );
				
			sb.AppendFormat("\nvar professionalLicenseLimitationTemplate = \"{0}\";",
				this.ProfessionalLicenseLimitationTemplate.Replace( "\r", "" ).Replace( "\t", "" ).Replace( "\n", "" ).Replace( "\"", "\\\"" ) );

			// Example: scType entries "" and "A'B" become var t0 = ''; and var t1 = 'A\'B';.
			for ( int i = 0; i < objCorrector.scType.Count; i++ )
				sb.AppendFormat ( "\nvar t{0} = '{1}';", i, objCorrector.scType[i].Replace("'","\\'") );
			// n0 and emp must be defined before FillObjects runs, because the class and array
			// bodies refer to them.
			sb.Append("\nvar n0 = 'Empty Object';");
			
			if (this.isEnableCache)
			{
				sb.Append("\n--></Script>");
				sb.Append(Environment.NewLine);
				sb.Append(Environment.NewLine);
				// The inline block is closed, the external script is linked, and a new block is
				// opened so the following emp definition and FillObjects stay inside a script
				// element.
				sb.AppendFormat("<Script Language='JavaScript' src='{0}'></Script>", this.CacheCallback("jsclientscript") );
				sb.Append(Environment.NewLine);
				sb.Append(Environment.NewLine);
				sb.Append("<Script Language='JavaScript'><!-- ");
			}
			else
			{
				sb.Append(this.LoadScript());
			}

			sb.Append("\nvar emp = new OV([],[]);");
			sb.Append( GetFillScript( d, objCorrector.scType ) );
			sb.Append ( "\n--></Script>" );
			sb.Append ( Environment.NewLine );
			sb.Append ( Environment.NewLine );
			// FillObjects runs on document load, and OpenContentForHigh after the body is invoked
			// the same way.
			sb.Append ( "<script language='JavaScript' for=document.onLoad()>FillObjects();</script>" );
			
			sb.Append ( Environment.NewLine );
			sb.Append ( Environment.NewLine );
			sb.Append ( @"<div class=""HandlersFrame"">" );
			sb.Append ( Environment.NewLine );
			// GetHtmlBody encodes the stack texts and then applies the cached XSLT.
			sb.Append ( GetHtmlBody( d ) );
			sb.Append ( @"</div>" );
			sb.Append ("<script language='JavaScript' for=document.onLoad()>OpenContentForHigh();</script>");
			sb.Append ( Environment.NewLine );
			return sb.ToString();
		}

		/// <summary>
		/// Reshapes collection objects as they arrive: array elements that wrap key/value or
		/// parameter objects become indexed entries, the head of each dictionary chain gets a flat
		/// member list, and Guid objects become simple values.
		/// </summary>
		public void FormatXmlOnReceive ( XmlNode data )
		{
			// Needed for XPath expressions with namespaces
			XmlNamespaceManager nsManager = new XmlNamespaceManager ( ( (XmlDocument) data ).NameTable );
            nsManager.AddNamespace ( "lg", "http://BeltaRex.com/Intercept/XMonitorLog" );
            // Only the xsi prefix in the XPath needs resolving; 'lg:ArrayObject' inside quotes is
            // compared as plain text.
            nsManager.AddNamespace( "xsi", "http://www.w3.org/2001/XMLSchema-instance" );
			// 1. Replace "collections" with arrays
			XmlNodeList arrayNodes = data.SelectNodes ( "//object[@xsi:type='lg:ArrayObject']", nsManager );
			for ( int i = 0; i < arrayNodes.Count; i ++ )
				FormatArray ( arrayNodes[i] );
			
			// 2. Replace dictionaries
			arrayNodes = data.SelectNodes ( "//object[type='System.Collections.Specialized.ListDictionary' or type='DictionaryNode']" );			
			// A dictionary is rewritten only when its first member is not "Empty Object", a
			// sibling object refers to it as a member or array element, and that referrer is not
			// itself a DictionaryNode; so a chain linked through next is flattened once, from its
			// first node.
			for ( int i = 0; i < arrayNodes.Count; i ++ )
			{
				XmlNode listDictionary = arrayNodes[i];
				XmlNode key = listDictionary.SelectSingleNode ( "members/variable/name" );
				if ( key != null && key.InnerText != "Empty Object" )
				{
					string dictionaryID = listDictionary.SelectSingleNode ( "objectID" ).InnerText;
					XmlNode parentNode = listDictionary.ParentNode.SelectSingleNode( "object[members/variable[objectID='" + dictionaryID + "']]" );

					if ( parentNode == null )
					{
						parentNode = listDictionary.ParentNode.SelectSingleNode( "object[elements/element[objectID='" + dictionaryID + "']]" );
					}
					if ( parentNode != null )
					{
						if ( parentNode.SelectSingleNode ( "type" ).InnerText != "DictionaryNode" )
							listDictionary.SelectSingleNode ( "members" ).InnerXml = TransformListDictionary ( listDictionary );
					}
				}
			}
			FormatGuid( data );
		}

		/// <summary>
		/// Walks a linked chain from dictNode through the member named next and returns variable
		/// elements as markup. Each node with both key and value adds
		/// &lt;variable&gt;&lt;name&gt;[key text]&lt;/name&gt;&lt;objectID&gt;value
		/// ID&lt;/objectID&gt;&lt;/variable&gt;, and a node lacking either ends the walk. Example:
		/// node 1 with key "a" and value object 11, then node 2 with key "b" and value 13, give
		/// entries [a]→11 and [b]→13 in that order.
		/// </summary>
		public static string TransformListDictionary( XmlNode dictNode )
		{
			XmlNode parentNode = dictNode.ParentNode;
			Queue nodeQueue = new Queue();
			nodeQueue.Enqueue( dictNode );
			StringBuilder sb = new StringBuilder();

			while ( nodeQueue.Count > 0 )
			{
				XmlNode currentNode = (XmlNode)nodeQueue.Dequeue();
				XmlNode keyNode = currentNode.SelectSingleNode( "members/variable[name='key']/objectID" );
				XmlNode valueNode = currentNode.SelectSingleNode( "members/variable[name='value']/objectID" );
				// next is only enqueued from a node that has both key and value, so this check
				// also stops the chain.
				if ( keyNode != null && valueNode != null )
				{
					string keyID = keyNode.InnerText;
					string valueID = valueNode.InnerText;
					XmlNode nextNode = currentNode.SelectSingleNode( "members/variable[name='next']" );
					if ( nextNode != null )
					{
						string nextID = nextNode.SelectSingleNode( "objectID" ).InnerText;
						XmlNode nextNode1 = parentNode.SelectSingleNode( "object[objectID='" + nextID + "']" );
						if ( nextNode1 != null )
						{
							nodeQueue.Enqueue( nextNode1 );
						}
					}

					// A key object without a value element adds no entry, but the walk still goes
					// on to next.
					nextNode = parentNode.SelectSingleNode( "object[objectID='" + keyID + "']/value" );
					if ( nextNode != null )
					{
						XmlElement element = dictNode.OwnerDocument.CreateElement( "variable" );
						XmlElement name = dictNode.OwnerDocument.CreateElement( "name" );
						// OuterXml escapes the key text, so the returned markup stays well formed
						// for the InnerXml assignment in FormatXmlOnReceive.
						name.InnerText = "[" + GetNodeValue( nextNode ) + "]";
						element.AppendChild( name );
						XmlElement id = dictNode.OwnerDocument.CreateElement( "objectID" );
						id.InnerText = valueID;
						element.AppendChild( id );
						sb.Append(  element.OuterXml );
					}
				}
			}
			return sb.ToString();
		}

		public void FormatArray ( XmlNode arrayNode )
		{
			// Element objects are looked up among the siblings of the array object. Entries whose
			// object's first member is named "Empty Object" are removed; other entries of the
			// listed types become pairs, hashtable-style entries by key and value and database
			// parameters by name and value.
			XmlNode parentNode = arrayNode.ParentNode;
			XmlNodeList elements = arrayNode.SelectNodes ( "elements/element" );
			for ( int j = 0; j < elements.Count; j ++ )
			{
				XmlNode element = elements[j];
				string elementID = element.SelectSingleNode ( "objectID" ).InnerText;
				XmlNode elementNode = parentNode.SelectSingleNode ( "object[objectID='" + elementID + "']" );
				if ( elementNode != null )
				{
					string elementType = elementNode.SelectSingleNode ( "type" ).InnerText;
					if ( elementType == "NameObjectEntry" ||
						 elementType == "bucket" )
					{
						XmlNode key = elementNode.SelectSingleNode ( "members/variable/name" );
						if ( key != null && key.InnerText == "Empty Object" )
							arrayNode.SelectSingleNode ( "elements" ).RemoveChild ( element );
						else
							TransformPair ( "key", "value", elementNode, element );
					}
					else if ( elementType == "System.Data.SqlClient.SqlParameter" ||
						elementType == "System.Data.OleDb.OleDbParameter" ||
						elementType == "System.Data.Odbc.OdbcParameter" ||
						elementType == "System.Data.OracleClient.OracleParameter" ||
						elementType == "Oracle.DataAccess.Client.OracleParameter" )
					{
						XmlNode key = elementNode.SelectSingleNode ( "members/variable/name" );
						if ( key != null && key.InnerText == "Empty Object" )
							arrayNode.SelectSingleNode ( "elements" ).RemoveChild ( element );
						else
							TransformPair ( "name", "value", elementNode, element );
					}
						
				}
			}
		}

		/// <summary>
		/// Rewrites one array element from its pair object: index becomes "[key text]" and objectID
		/// points at the value, and a value that is an array with exactly one element is unwrapped
		/// to that element. Example: key object with value "Id" and a value array holding only
		/// object 40 give index "[Id]" and objectID 40. A pair without a value member gets objectID
		/// "0"; one without a key member is removed from its array.
		/// </summary>
		public static void TransformPair ( string key, string val, XmlNode node, XmlNode element )
		{
			XmlNode parentNode = node.ParentNode;
			XmlNode keyNode = node.SelectSingleNode ( "members/variable[name='" + key + "']/objectID" );
			XmlNode valueNode = node.SelectSingleNode ( "members/variable[name='" + val + "']/objectID" );

			if ( keyNode != null )
				if ( valueNode != null )
				{
					string keyID = keyNode.InnerText;
					string valueID = valueNode.InnerText;
					keyNode = parentNode.SelectSingleNode ( "object[objectID='" + keyID + "']/value" );
					valueNode = parentNode.SelectSingleNode ( "object[objectID='" + valueID + "']" );

					// When the key or value object is not found, the element is left unchanged.
					if ( keyNode != null && valueNode != null)
					{
						element.SelectSingleNode ( "index" ).InnerText = "[" + GetNodeValue ( keyNode ) + "]";
						string ID = "";
						XmlNodeList elements = valueNode.SelectNodes ( "elements/element" );
						if ( elements != null && elements.Count == 1 )							
							ID = elements[0].SelectSingleNode ( "objectID" ).InnerText;
						else
							ID = valueID;
						element.SelectSingleNode ( "objectID" ).InnerText = ID;
					}
				}
				else
				{					
					string keyID = keyNode.InnerText;
					keyNode = parentNode.SelectSingleNode ( "object[objectID='" + keyID + "']/value" );
					if ( keyNode != null )
					{
						element.SelectSingleNode ( "index" ).InnerText = "[" + GetNodeValue ( keyNode ) + "]";
						element.SelectSingleNode ( "objectID" ).InnerText = "0";
					}
				}
			else
			{
				XmlNode elementsNode = element.ParentNode;
				elementsNode.RemoveChild ( element );
			}
		}

		public void FormatGuid ( XmlNode data )
		{
			// Rebuilds each System.Guid object from its eleven members _a to _k and turns it into
			// a SimpleObject whose value is the Guid wrapped in braces. A missing member reads as
			// "" and throws FormatException, and _b or _c outside the Int16 range or _d to _k
			// outside 0 to 255 throw OverflowException; either leaves the object unchanged.
			// Parsing uses the current culture.
			XmlNodeList guids = data.SelectNodes ( "//object[type='System.Guid']" );
			for ( int i = 0; i < guids.Count; i ++ )
			{
				XmlNode guid = guids[i];
				try 
				{
					Guid value = new Guid ( 
						Int32.Parse ( GetGuidValue ( guid, "_a" ) ),
						Int16.Parse ( GetGuidValue ( guid, "_b" ) ),
						Int16.Parse ( GetGuidValue ( guid, "_c" ) ),
						Byte.Parse ( GetGuidValue ( guid, "_d" ) ), 
						Byte.Parse ( GetGuidValue ( guid, "_e" ) ), 
						Byte.Parse ( GetGuidValue ( guid, "_f" ) ), 
						Byte.Parse ( GetGuidValue ( guid, "_g" ) ), 
						Byte.Parse ( GetGuidValue ( guid, "_h" ) ), 
						Byte.Parse ( GetGuidValue ( guid, "_i" ) ), 
						Byte.Parse ( GetGuidValue ( guid, "_j" ) ), 
						Byte.Parse ( GetGuidValue ( guid, "_k" ) ) );
					// The type attribute and value change only after the Guid has been built, so a
					// failed parse leaves no partial edit.
					guid.Attributes["xsi:type"].Value = "lg:SimpleObject";
					XmlElement valueElement = guid.OwnerDocument.CreateElement ( "value" );
					valueElement.InnerText = "{" + value + "}";
					guid.AppendChild ( valueElement );
					guid.RemoveChild ( guid.SelectSingleNode ( "members" ) );
				}
				catch ( FormatException )
				{
				}
				catch ( OverflowException )
				{
				}
				catch ( NullReferenceException )
				{
				}
			}
		}

		public static string GetGuidValue ( XmlNode guid, string member )
		{
			// Returns "" when the member or its object's value is missing, which the Parse calls
			// in FormatGuid reject.
			string value = string.Empty;
			XmlNode member_value = guid.SelectSingleNode ( "members/variable[name='" + member + "']/objectID" );
			if ( member_value != null )
			{
				string memberID = member_value.InnerText;
				member_value = guid.ParentNode.SelectSingleNode ( "object[objectID='" + memberID + "']/value" );
				if ( member_value != null )
					value = GetNodeValue ( member_value );
			}
			return value;
		}

		/// <summary>
		/// Replaces tick counts of DateTime and TimeSpan objects with readable text; values that
		/// fail to parse or fall out of range stay as they are.
		/// </summary>
		public static void FormatDateTime ( XmlNode d )
		{
			XmlNodeList dt = d.SelectNodes ( "//object[type='System.DateTime' or type='System.TimeSpan']" );
			for ( int i = 0; i < dt.Count; i ++ )
			{
				XmlNode val = dt[i].SelectSingleNode ( "value" );
				try 
				{
					UInt64 ticks = UInt64.Parse( val.InnerText, CultureInfo.CurrentCulture);
					Int64 normalizedTicks = ( Int64 ) ticks;
					switch ( dt[i].SelectSingleNode ( "type" ).InnerText )
					{
						case "System.DateTime":
							// The mask clears the two highest bits, keeping the low 62 bits as the
							// tick count passed to the DateTime constructor.
							normalizedTicks &= 0x3FFFFFFFFFFFFFFF;
							val.InnerText = new DateTime ( normalizedTicks ).ToString ( CultureInfo.CurrentCulture );
							break;
						case "System.TimeSpan":
							val.InnerText = new TimeSpan ( normalizedTicks ).ToString ();
							break;
					}
				}
				catch ( FormatException ) {}
				catch ( OverflowException ) {}
				catch ( ArgumentOutOfRangeException ) {}
			}
		}

		/// <summary>
		/// Masks sensitive information according to the configured hidden rules
		/// </summary>
		/// <param name="d">The XmlNode for processing</param>
		public void CorrectPrivateInformation( XmlNode d )
		{
			// Applies each hiddenRule element of the alias config in document order. A rule needs
			// a regex attribute; type "field" masks members whose name matches, "value" rewrites
			// matching text in every value, and "all" does both, while any other type does
			// nothing. Example: regex="password" type="field" turns the value of a member named
			// "_password" into "********".
			XmlNodeList hiddenRules = AliasConfig.SelectNodes ( "functions/hiddenRules/hiddenRule" );
			for ( int i = 0; i < hiddenRules.Count; i ++ )
			{
				string regex = GetAttributeValue ( hiddenRules[i], "regex" );
				string replacement = GetAttributeValue ( hiddenRules[i], "replacement" );
				string type = GetAttributeValue ( hiddenRules[i], "type" );
				if ( regex.Length > 0 )
				{
					// IgnorePatternWhitespace makes unescaped spaces in the pattern ignored and #
					// start a comment, so a literal space must be written as \s or an escaped
					// space.
					Regex regexp = new Regex( regex, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled| RegexOptions.IgnorePatternWhitespace );

					switch ( type )
					{
						case "field":
							CorrectMembersInformation ( regexp, d );
							break;
						case "value":
							CorrectValuesInformation ( regexp, replacement, d );
							break;
						case "all":
							CorrectMembersInformation ( regexp, d );
							CorrectValuesInformation ( regexp, replacement, d );
							break;
					}
				}
			}
		}

		/// <summary>
		/// Processes member variables of every object
		/// </summary>
		/// <param name="regex">Regular expression</param>
		/// <param name="d">The XmlNode for processing</param>
		private static void CorrectMembersInformation( Regex regex, XmlNode d )
		{
			// Matching is unanchored, so a pattern may match anywhere in the name. A matched
			// member whose object has a value element has that value masked; otherwise the
			// member's objectID becomes "0", detaching a complex object. Array elements are tested
			// the same way by their index text.
			XmlNodeList members = d.SelectNodes ( "//variable" );
			for ( int i = 0; i < members.Count; i ++ )
			{
				string name = members[i].SelectSingleNode( "name" ).InnerText;
				MatchCollection matches = regex.Matches ( name );
				if ( matches.Count > 0)
				{
					XmlNode objectID = members[i].SelectSingleNode( "objectID" );
					// The object is found with a document-wide search, so the first object with
					// that ID in document order is the one masked.
					XmlNode values = d.SelectSingleNode ( "//object[objectID = '" + objectID.InnerText + "']/value" );
					if ( values != null )
						values.InnerText = "********";
					else
						objectID.InnerText = "0";
				}
			}
			members = d.SelectNodes ( "//element" );
			for ( int i = 0; i < members.Count; i ++ )
			{
				string name = members[i].SelectSingleNode( "index" ).InnerText;
				MatchCollection matches = regex.Matches ( name );
				if ( matches.Count > 0)
				{
					XmlNode objectID = members[i].SelectSingleNode( "objectID" );
					XmlNode values = d.SelectSingleNode ( "//object[objectID = '" + objectID.InnerText + "']/value" );
					if ( values != null )
						values.InnerText = "********";
					else
						objectID.InnerText = "0";
				}
			}
		}

		/// <summary>
		/// Setting InnerText replaces all children, so a CDATA value becomes plain text with the
		/// same characters. Example: regex \d{4}-\d{4} with replacement "####" turns "card
		/// 1234-5678" into "card ####".
		/// </summary>
		private static void CorrectValuesInformation( Regex regex, string replacement, XmlNode d )
		{
			XmlNodeList values = d.SelectNodes ( "//value" );
			for ( int i = 0; i < values.Count; i ++ )
				values[i].InnerText = regex.Replace ( values[i].InnerText, replacement );
		}

		private static string GetAttributeValue ( XmlNode node, string attributeName )
		{
			// A missing attribute reads as "", which CorrectPrivateInformation uses to skip rules
			// without a regex.
			string value = string.Empty;
			XmlNode attribute = node.Attributes.GetNamedItem ( attributeName );
			if ( attribute != null )
				value = attribute.InnerText;
			return value;
		}
		//********************************************************************************				
		//***                Вспомогательные поля и методы
		private static XmlDocument xslt;
	}
}
