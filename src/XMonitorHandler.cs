/*
 * Turns XML error events (exception reports with events, stack points, parameter objects and
 * loaded modules) into the records, descriptions, hashes, chain entries, HTML and export text that
 * the host asks for. Nearly every entry point works on one XmlDocument held in CurrentEvent. It is
 * loaded only when none is held yet and is reused afterwards, so one instance serves one event at
 * a time. Init must run first: it configures the shared EventHTML renderer in eventView and loads
 * the embedded aspects document that the external-resource lookups read. GetEventInfoEx builds the
 * stored record, then calls ParseEventStack and SetDescription, which uses SmartCutStrings to keep
 * texts within 255 characters.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

using Beltarex.Intercept.SEManager;
using Beltarex.Intercept.SEManager.CustomHandlers.Base;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.PdbManagement;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
    /// <summary>
    /// All interfaces share one state here. A caller that switches to another event has to set
    /// CurrentEvent to null first, because the lazy loaders keep whatever document is already held.
    /// TransformOnReceive is the exception, since it reloads on every call.
    /// </summary>
    public class XMonitorHandler : IEventClassHandler2, IEventClassHandler, IEventConsolidation, IWebHandler2, IWebHandler, IExceptionHandler, IChainConsolidation, ICacheSupport, IExportSupport, IPdbSupport, IExtension
    {
        /// <summary>
        /// MIME type reported by GetCacheItemContentType for the client script item.
        /// </summary>
        private const string jsScriptType = "application/x-javascript";
        /// <summary>
        /// Cache item name that selects the client script in GetCacheItemContentType and in all
        /// three GetCacheItemContent overloads. Any other name yields empty content or writes
        /// nothing.
        /// </summary>
        public const string jsClientScript = "jsclientscript";
        /// <summary>
        /// Fallback text used wherever an event has no description, so the message column is never
        /// left empty.
        /// </summary>
        private const string UNKNOWN_ERROR_MESSAGE = "Unknown error";
        /// <summary>
        /// Event document shared by nearly every method. It is created lazily from the first event
        /// data seen and then reused.
        /// </summary>
        private XmlNode currentEvent;
        /// <summary>
        /// Formatter and renderer that Init configures. It also supplies the AliasConfig read by
        /// checkEventOnExclude.
        /// </summary>
        protected EventHTML eventView;
        /// <summary>
        /// Aspects document loaded by Init. It stays null until Init runs, so GetEventInfoEx and
        /// DoAction("getExternalResources") need Init to have been called.
        /// </summary>
        private XmlNode aspectsDefinition;
        private string pdbRootPath;

        /// <summary>
        /// Templates of namespace, class and method whose presence in the stack marks an ASP.NET
        /// request, either a WebForms page or an MVC controller. GetApplicationType reads them.
        /// </summary>
        protected readonly FunctionNodeTemplate[] webTypes = new FunctionNodeTemplate[] { 
            new FunctionNodeTemplate(@"System.Web.UI", "Page", "ProcessRequest"),
            new FunctionNodeTemplate(@"System.Web.Mvc", "ControllerBase", "Execute"),
            new FunctionNodeTemplate(@"System.Web.Mvc", "AsyncController", "BeginExecute")
        };

        /// <summary>
        /// Single templates for ASMX web service, remoting and serviced-component dispatch, each
        /// checked by GetApplicationType in its own step.
        /// </summary>
        protected readonly FunctionNodeTemplate webServiceType = new FunctionNodeTemplate(@"System.Web.Services.Protocols", "LogicalMethodInfo", "Invoke");
        protected readonly FunctionNodeTemplate remotingType = new FunctionNodeTemplate(@"System.Runtime.Remoting.Channels", "ChannelServices", "DispatchMessage");
        protected readonly FunctionNodeTemplate comType = new FunctionNodeTemplate(@"System.EnterpriseServices", "ServicedComponentProxy", "LocalInvoke");
        /// <summary>
        /// WinForms entry points. A match on any of them reports "WinForm", but only after the web,
        /// remoting and COM checks have found nothing.
        /// </summary>
        protected readonly FunctionNodeTemplate[] winFormsType = new FunctionNodeTemplate[] { 
            new FunctionNodeTemplate("System.Windows.Forms", "Control", "OnClick"),
            new FunctionNodeTemplate("System.Windows.Forms", "MenuItem", "OnClick"),
            new FunctionNodeTemplate("System.Windows.Forms", "Form", "OnLoad"),
            new FunctionNodeTemplate("System.Windows.Forms", "ToolBar", "OnButtonClick"),
            new FunctionNodeTemplate("System.Windows.Forms", "Control", "WndProc")
        };

        /// <summary>
        /// eventView is created here, before Init, so Init can set its properties and the other
        /// methods can use it even when a setting is absent.
        /// </summary>
        public XMonitorHandler()
        {
            this.eventView = new EventHTML();
        }

        #region IEventClassHandler2 Members

        /// <summary>
        /// Setting this to null makes the next lazy load parse new event data. Several methods cast
        /// it to XmlDocument, so any value assigned here must be an XmlDocument.
        /// </summary>
        public XmlNode CurrentEvent
        {
            get
            {
                return this.currentEvent;
            }
            set
            {
                this.currentEvent = value;
            }
        }

        public string PdbRootPath
        {
            get
            {
                return this.pdbRootPath;
            }
            set
            {
                this.pdbRootPath = value;
            }
        }

        /// <summary>
        /// The method initializes the XMonitor Handler
        /// </summary>
        /// <param name="eventClass">Type of Class of Monitoring Event</param>
        /// <param name="eventClassVersion">Version Of Class Of Monitoring Event</param>
        /// <param name="settings">Name Value collection of Additional settings's for XMonitor Handler</param>
        public void Init(string eventClass, string eventClassVersion, NameValueCollection settings)
        {
            // Each setting is copied only when present and non-empty, so a missing key leaves
            // eventView's existing value unchanged.
            string path = CommonTools.LoadParameter(settings, "AliasConfig");
            if (path != null && path.Length > 0)
            {
                this.eventView.AliasPath = path;
            }

            path = CommonTools.LoadParameter(settings, "pluginPath");
            if (path != null && path.Length > 0)
            {
                this.eventView.PluginPath = path;
            }

            path = CommonTools.LoadParameter(settings, "plugin64Path");
            if (path != null && path.Length > 0)
            {
                this.eventView.Plugin64Path = path;
            }

            path = CommonTools.LoadParameter(settings, "VisibleNamespaces");
            if (path != null && path.Length > 0)
            {
                this.eventView.VisibleNamespaces = path;
            }

            // RootPath is kept on this handler through PdbRootPath rather than passed to
            // eventView.
            string pdbRootPathSetting = CommonTools.LoadParameter(settings, "RootPath");
            if (pdbRootPathSetting != null && pdbRootPathSetting.Length > 0)
            {
                this.PdbRootPath = pdbRootPathSetting;
            }

            path = CommonTools.LoadParameter(settings, "pdbUploadUrl");
            if (path != null && path.Length > 0)
            {
                this.eventView.PdbUploadUrl = path;
            }

            // Unlike the other settings, these two flags are parsed whenever the key exists, even
            // when it is empty. Boolean.Parse accepts only "true" or "false", in any case, and
            // throws on anything else, which makes Init fail.
            path = CommonTools.LoadParameter(settings, "isRestrictedMode");
            if (path != null)
            {
                this.eventView.IsRestrictedMode = Boolean.Parse(path);
            }

            path = CommonTools.LoadParameter(settings, "isAdmin");
            if (path != null)
            {
                this.eventView.IsAdmin = Boolean.Parse(path);
            }

            path = CommonTools.LoadParameter(settings, "professionalLicenseLimitation");
            if (path != null && path.Length > 0) this.eventView.ProfessionalLicenseLimitation = Boolean.Parse(path);

            path = CommonTools.LoadParameter(settings, "professionalLicenseLimitationTemplate");
            if (path != null && path.Length > 0) this.eventView.ProfessionalLicenseLimitationTemplate = path;

            // The aspects document is read from an embedded resource. Its method signatures with
            // an externalResource member are selected later for the external-resource lookups.
            XmlDocument doc = new XmlDocument();
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.Aspects.xml");
            doc.Load(s);

            this.aspectsDefinition = doc;
        }

        /// <summary>
        /// Transforms the event that it could extract and store data from the event.
        /// </summary>
        /// <param name="eventData">Event to transform</param>
        /// <returns>Transformed event</returns>
        public virtual string TransformOnReceive(string eventData)
        {
            // Unlike UpdateCurrentDocument, this path reloads on every call: the held document is
            // created if missing and its content is then replaced by eventData. A receive
            // therefore always switches the instance to the new event.
            if (this.CurrentEvent == null)
            {
                this.CurrentEvent = new XmlDocument();
            }

            // A parse failure is rethrown with a message about the XML format, with the parser's
            // exception kept as InnerException.
            try
            {
                ((XmlDocument)this.CurrentEvent).LoadXml(eventData);
            }
            catch (Exception ex)
            {
                throw new System.Exception("Event data has incorrect xml format.", ex);
            }

            // The three EventHTML calls change the held document in place, so the returned
            // OuterXml, and every later call on this instance, reflects all of them.
            EventHTML.CorrectsWindowFormTitle(this.CurrentEvent);
            this.eventView.FormatXmlOnReceive(this.CurrentEvent);
            this.eventView.CorrectPrivateInformation(this.CurrentEvent);
            return this.CurrentEvent.OuterXml;
        }

        /// <summary>
        /// This method will be called each time when event is about to be displayed on grid.
        /// </summary>
        /// <param name="eventData">Event that must be transformed before display</param>
        /// <returns>Transformed event</returns>
        public virtual string TransformOnDisplay(string eventData)
        {
            // The document is loaded only when none is held. After a receive, the display formats
            // the document TransformOnReceive produced, and eventData is not read.
            if (this.CurrentEvent == null)
            {
                this.CurrentEvent = new XmlDocument();
                ((XmlDocument)this.CurrentEvent).LoadXml(eventData);
            }

            // Display formatting is written into the held document itself, so GetContent and other
            // later calls see the formatted version.
            EventHTML.FormatDateTime(this.CurrentEvent);
            this.eventView.AppendAliases(this.CurrentEvent);
            this.eventView.InsertExceptionInfo(this.CurrentEvent);
            this.eventView.DefineStyleForPoints(this.CurrentEvent);
            return this.CurrentEvent.OuterXml;
        }

        /// <summary>
        /// This method will be called when event is obtained by event service to store data in its data storage.
        /// </summary>
        /// <param name="eventData">Event for which information will be retrieved</param>
        /// <param name="utcOffset">Timezone difference between current one and utc time zone</param>
        /// <returns></returns>
        public virtual EventInfoEx GetEventInfoEx(string eventData, int utcOffset)
        {
            // The raw event text and the embedded XMonitorLog schema are passed to
            // XMLInspector.Inspect before anything is read from the event.
            XMLInspector.Inspect(Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.XMonitorLog.xsd"), eventData, "http://BeltaRex.com/Intercept/XMonitorLog");
            this.UpdateCurrentDocument(eventData);

            EventInfoEx info = new EventInfoEx();
            info.rootNode = new Hashtable();

            // The first event's description drives both the exclusion test and, further down, the
            // message column.
            XmlNode firstEvent = this.CurrentEvent.FirstChild.SelectSingleNode("events/event[position()=1]");
            string eventDescription = EventHTML.GetErrorDescription(firstEvent);
            // An excluded event returns a record holding only hasToBeSkipped=1 and name. No date,
            // type, component or description is filled in.
            if (this.checkEventOnExclude(eventDescription))
            {
                info.rootNode.Add("hasToBeSkipped", 1);
                info.rootNode.Add("name", eventDescription);
                return info;
            }

            info.EventDuration = 0;
            info.EventType = EventType.Error;
            // Event time is the date element parsed as an XML date-time and shifted back by
            // utcOffset seconds. For example, 12:00:00 with utcOffset 3600 gives 11:00:00.
            info.UtcEventDate = XmlConvert.ToDateTime(this.CurrentEvent.FirstChild.SelectSingleNode("date").InnerText).AddSeconds(-1 * utcOffset);

            XmlNode tree = this.CurrentEvent.FirstChild.SelectSingleNode("events/event[position()=1]");

            string exceptionClass;
            string exceptionMessage;

            // Only the angle brackets of the root node description are escaped before it becomes
            // the record's name.
            string failureName = this.eventView.GetRootNodeDescription(this.CurrentEvent).Replace(">", "&gt;").Replace("<", "&lt;");

            if (tree != null)
            {
                exceptionClass = EventHTML.GetErrorType(tree);

                if (exceptionClass.Length == 0)
                {
                    exceptionClass = "Not Defined";
                }

                exceptionMessage = eventDescription;
                if (exceptionMessage.Length == 0)
                {
                    exceptionMessage = UNKNOWN_ERROR_MESSAGE;
                }

                // The first event's level decides the category: "unhandled", in any case, gives
                // critical and any other level gives noncritical. The branch without a first event
                // below always uses critical.
                string level = ((XmlDocument)CurrentEvent).DocumentElement.SelectSingleNode("events/event[1]/level").InnerText;
                if (string.Compare(level, "unhandled", true, System.Globalization.CultureInfo.InvariantCulture) == 0) info.Category = "critical";
                else info.Category = "noncritical";
            }
            else
            {
                exceptionClass = "Not Defined";
                exceptionMessage = UNKNOWN_ERROR_MESSAGE;
				info.Category = "critical";
            }

            // All three texts are capped at 255 characters. A 300-character message keeps its
            // first 252 characters plus "...", which is exactly 255.
            if (exceptionClass.Length > 255)
            {
                exceptionClass = exceptionClass.Substring(0, 252) + "...";
            }
            if (exceptionMessage.Length > 255)
            {
                exceptionMessage = exceptionMessage.Substring(0, 252) + "...";
            }
            if (failureName.Length > 255)
            {
                failureName = failureName.Substring(0, 252) + "...";
            }

            info.EventCode = "0";
            info.rootNode.Add("exceptionclass", exceptionClass);

            // component and componentVersion must be read before ParseEventStack, which replaces
            // them from the stack when the version is empty or "unknown".
            info.component = this.CurrentEvent.FirstChild.SelectSingleNode("component").InnerText;
            info.componentVersion = this.CurrentEvent.FirstChild.SelectSingleNode("componentVersion").InnerText;

            // ParseEventStack stores rootfunction in rootNode. SetDescription further down needs
            // it together with name, exceptionclass, message and aspect, so these steps keep this
            // order.
            this.ParseEventStack(this.CurrentEvent, info);

            info.rootNode.Add("name", failureName);
            info.rootNode.Add("user", GetAccount(this.CurrentEvent));

            // CartrideFinder is asked first. Only when it returns an empty string does the
            // template test in GetApplicationType run.
            string appType = CartrideFinder.FindAppType(this.CurrentEvent);

            if (appType == String.Empty)
            {
                appType = GetApplicationType(this.CurrentEvent);
            }

            info.rootNode.Add("appType", appType);

            info.rootNode.Add("message", exceptionMessage);

            info.rootNode.Add("aspect", "applicationfailure");

            // Signatures of aspect methods that have an externalResource member are handed with
            // the event to ResourceMoniker, which yields the externalResources value.
            XmlNodeList funcList = this.aspectsDefinition.SelectNodes("//methods/method[members/member[@type = 'externalResource']]/signature");
            info.rootNode.Add("externalResources", ResourceMoniker.GetExternalResources(this.CurrentEvent, funcList));

            this.SetDescription(info);

            // A missing, empty, non-numeric or out-of-range skippedEvents value gives 0, because
            // all three parse exceptions are swallowed.
            XmlNode skippedEventsNode = this.CurrentEvent.FirstChild.SelectSingleNode("skippedEvents");
            int skippedEventsCount = 0;
            if (skippedEventsNode != null)
            {
                try
                {
                    skippedEventsCount = int.Parse(skippedEventsNode.InnerText);
                }
                catch (ArgumentNullException)
                {
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }

            info.rootNode.Add("skippedEvents", skippedEventsCount);

            // This default is applied after ParseEventStack, so a component left empty by either
            // the event or the stack becomes "Unknown".
            if (info.component == null || info.component.Length == 0)
            {
                info.component = "Unknown";
            }

            // A missing windowsVersion element gives an empty string. uniqueID is added only when
            // the element exists, so that key may be absent.
            XmlNode windowsVersion = ((XmlDocument)CurrentEvent).DocumentElement["windowsVersion"];
            info.rootNode.Add("windowsVersion", GetWindowsVersion(windowsVersion));

            XmlNode eventHash = ((XmlDocument)CurrentEvent).DocumentElement["uniqueID"];
            if (eventHash != null)
            {
                info.rootNode.Add("uniqueID", eventHash.InnerText);
            }

            return (info);
        }

        /// <summary>
        /// This method will be called when event will be read fromm event service, to lead functionality for grouping events by entries.
        /// </summary>
        /// <param name="eventData">Event</param>
        /// <returns>Extended info for grouping event in entries</returns>
        public ExceptionEventInfo GetExtentedInfo(string eventData)
        {
            this.UpdateCurrentDocument(eventData);
            ExceptionEventInfo extInfo = new ExceptionEventInfo();

            // The location is the first stack point styled High anywhere in the document. Without
            // one, the first stack point of the first event is used.
            XmlNode eventPoint = this.CurrentEvent.SelectSingleNode("//stackPoint[style='High']");
            if (eventPoint == null)
            {
                eventPoint = this.CurrentEvent.FirstChild.SelectSingleNode("events/event/stack/stackPoint");
            }

            // A stack point sits in stack inside event, so two parent steps reach the event that
            // carries entryID, exception and objects.
            XmlNode eventNode = eventPoint.ParentNode.ParentNode;

            // Only one location row is ever produced.
            extInfo.locationNodes = new Hashtable[1];
            extInfo.locationNodes[0] = new Hashtable();
            // entryID is parsed as int, so a non-numeric value throws.
            extInfo.locationNodes[0].Add("ENTRYID", int.Parse(eventNode.SelectSingleNode("entryID").InnerText));

            // The description is cut to 255 characters with no "..." here, unlike the
            // 252-plus-"..." rule used elsewhere in this class.
            string description = eventPoint.SelectSingleNode("description").InnerText;
            if (description.Length > 255)
            {
                description = description.Substring(0, 255);
            }

            extInfo.locationNodes[0].Add("DESCRIPTION", description);
            extInfo.locationNodes[0].Add("FUNCTIONNAME", EventHTML.SimpleMethodName(eventPoint));
            extInfo.locationNodes[0].Add("HASHCODE", "");

            // MODULENAME, LINENUMBER, EXCEPTIONMESSAGE and EXCEPTIONCLASS are added only when
            // their elements exist, so the row may lack any of those keys.
            XmlNode node = eventPoint.SelectSingleNode("source/file");
            if (node != null)
                extInfo.locationNodes[0].Add("MODULENAME", node.InnerText);
            node = eventPoint.SelectSingleNode("source/line");
            if (node != null)
                extInfo.locationNodes[0].Add("LINENUMBER", long.Parse(node.InnerText));

            // exception description
            node = eventNode.SelectSingleNode("exception/description");
            if (node != null)
                extInfo.locationNodes[0].Add("EXCEPTIONMESSAGE", node.InnerText);

            // exception type
            node = eventNode.SelectSingleNode("exception/type");
            if (node != null)
                extInfo.locationNodes[0].Add("EXCEPTIONCLASS", node.InnerText);

            return extInfo;
        }
        #endregion

        public string GetEventHash(string eventData)
        {
            // The hash is computed from the held document with aspect "applicationfailure", the
            // same aspect GetEventInfoEx writes into the record.
            this.UpdateCurrentDocument(eventData);

            return Consolidation.GetEventHash(this.CurrentEvent, this.eventView, "applicationfailure");
        }

        /// <summary>
        /// This method always returns true
        /// </summary>
        public bool IsSimilar(string eventData1, string eventData2)
        {
            return true;
        }

        public string GetHtml(string data)
        {
            this.UpdateCurrentDocument(data);

            return this.eventView.GetHtml(this.CurrentEvent, null);
        }

        public string GetHtml(string data, HandlerCallback callback)
        {
            this.UpdateCurrentDocument(data);

            return this.eventView.GetHtml(this.CurrentEvent, callback);
        }

        public ChainEntryInfo[] GetChainEntries(string eventData, string computerName)
        {
            this.UpdateCurrentDocument(eventData);

            // Entries are copied from the list into an array. Each then gets the same "account"
            // value from GetAccount, which is an empty string when no user was found.
            ArrayList chainEntries = ChainConsolidation.GetFunctions(this.CurrentEvent, computerName);
            ChainEntryInfo[] res = (ChainEntryInfo[])chainEntries.ToArray(typeof(ChainEntryInfo));

            if (chainEntries.Count > 0)
            {
                string account = GetAccount(this.CurrentEvent);
                for (int i = 0; i < chainEntries.Count; i++)
                {
                    res[i].chainProperties.Add("account", account);
                }
            }

            return res;
        }

        public bool IsPair(string clientEntryData, string serverEntryData)
        {
            int index;

            // Each string is cut from its first "|" onward, keeping the bar, and the remainders
            // are compared. A string without a bar is used whole. For example, "a|42" and "b|42"
            // pair because both give "|42", while "abc" and "x|abc" do not.
            index = clientEntryData.IndexOf("|");
            string clientPre = clientEntryData;
            if (index > -1)
            {
                clientPre = clientEntryData.Substring(clientEntryData.IndexOf("|"));
            }

            index = serverEntryData.IndexOf("|");
            string serverPre = serverEntryData;
            if (index > -1)
            {
                serverPre = serverEntryData.Substring(serverEntryData.IndexOf("|"));
            }

            return (clientPre == serverPre);
        }

        #region ICacheSupport Members

        /// <summary>
        /// This method is used to enable cache feature in XMonitor handler.
        /// </summary>
        public void EnableCache(CacheItemUrlCallback cacheItemUrlCallback)
        {
            // Turns on eventView's cache flag and stores the callback it uses for cached item
            // URLs.
            this.eventView.isEnableCache = true;
            this.eventView.CacheCallback = cacheItemUrlCallback;
        }

        /// <summary>
        /// This method returns a content type for cachaed item
        /// </summary>
        public string GetCacheItemContentType(string itemName)
        {
            // The item name must match jsClientScript exactly and case-sensitively.
            if (itemName == jsClientScript)
            {
                return jsScriptType;
            }

            return string.Empty;
        }

        /// <summary>
        /// This method returns a content (text) for cachaed item
        /// </summary>
        public string GetCacheItemContent(string itemName)
        {
            if (itemName == jsClientScript)
            {
                // This overload gets the script through eventView.LoadScript. The writer and
                // stream overloads read the embedded Script.js resource directly instead.
                return this.eventView.LoadScript();
            }

            return string.Empty;
        }

        /// <summary>
        /// This method returns a content (text) for cachaed item
        /// </summary>
        public void GetCacheItemContent(string itemName, TextWriter contentTextWriter)
        {
            if (itemName == jsClientScript)
            {
                // The whole resource is read into memory and written in one piece, and the reader
                // is closed afterwards.
                StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.Script.js"));
                contentTextWriter.Write(reader.ReadToEnd());
                reader.Close();
            }
        }

        #endregion

        #region IExportSupport Members

        public string GetContent(string exportFormat, string eventData)
        {
            // When nothing is held, TransformOnDisplay first loads and formats eventData.
            // Otherwise the held document is exported as it is and eventData is not read.
            if (this.CurrentEvent == null)
            {
                this.TransformOnDisplay(eventData);
            }

            return this.GetMailEventContent(exportFormat);
        }

        #endregion

        #region ICacheSupport Members


        public void GetCacheItemContent(string itemName, Stream contentStream)
        {
            if (itemName == jsClientScript)
            {
                StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.Script.js"));
                // The script is encoded as ASCII before writing, so any character outside ASCII is
                // written as '?'.
                byte[] content = Encoding.ASCII.GetBytes(reader.ReadToEnd());
                contentStream.Write(content, 0, content.Length);
                reader.Close();
            }
        }
        #endregion

        #region IWebHandler2 Members

        /// <summary>
        /// Method changes value of settings(WebService path and Web Sevice method) value with value for WebService
        /// which must be called when user clicks on "Go to function" option in Event Viewer
        /// </summary>
        /// <param name="entryCode">EntryCode of row where was selected option "Go to function"</param>
        /// <param name="eventData">Information about current event</param>
        /// <returns>changed settings value with values of webService path and web Service method</returns>
        public Hashtable GetEntryProperties(int entryCode, string eventData)
        {
            Hashtable entryProperties = new Hashtable();
            this.UpdateCurrentDocument(eventData);
            // The entry is the event whose entryID equals entryCode. Its stack points and its
            // objects list supply every value below.
            XmlNode currentEntry = this.CurrentEvent.SelectSingleNode("//event[entryID='" + entryCode + "']");

            // The server-side ASMX dispatch point is looked for first. The client proxy call
            // (Invoke or ReadResponse) is the fallback, and the entry is expected to hold one of
            // the two.
            XmlNode methodNameNode = currentEntry.SelectSingleNode("stack/stackPoint[namespace='System.Web.Services.Protocols' and class='LogicalMethodInfo' and method='Invoke']");

            if (methodNameNode == null)
            {
                methodNameNode = currentEntry.SelectSingleNode("stack/stackPoint[namespace='System.Web.Services.Protocols' and class='SoapHttpClientProtocol' and (method='Invoke' or method='ReadResponse')]");
            }

            string pathValue = string.Empty, pathMethod = string.Empty;

            string serviceName = string.Empty;
            // The "path" and "methodName" parameters hold object IDs whose values are in the
            // entry's objects list. If either lookup finds nothing, the value stays an empty
            // string.
            XmlNode pathNode = methodNameNode.SelectSingleNode("parameters/variable[name='path']/objectID");
            if (pathNode != null)
            {
                pathNode = currentEntry.SelectSingleNode("objects/object[objectID='" + pathNode.InnerText + "']/value");
                if (pathNode != null)
                {
                    pathValue = pathNode.InnerText;
                }
            }


            XmlNode methodNode = methodNameNode.SelectSingleNode("parameters/variable[name='methodName']/objectID");
            if (methodNode != null)
            {
                methodNode = currentEntry.SelectSingleNode("objects/object[objectID='" + methodNode.InnerText + "']/value");
                if (methodNode != null)
                {
                    pathMethod = methodNode.InnerText;
                }
            }

            // The service name is the last '/'-separated segment when it contains ".asmx", and
            // otherwise the segment before it. "/app/Orders.asmx" gives "Orders.asmx".
            // "/app/Orders.asmx/" ends in an empty segment, so its previous segment "Orders.asmx"
            // is used. "/app/Orders/Get" gives "Orders".
            if (pathValue.Length > 0)
            {
                string[] pathSlice = pathValue.Split('/');

                if (pathSlice[pathSlice.Length - 1].IndexOf(".asmx") != -1)
                {
                    serviceName = pathSlice[pathSlice.Length - 1];
                }
                else
                {
                    serviceName = pathSlice[pathSlice.Length - 2];
                }
            }

            // All three keys are always present and hold empty strings when nothing was found.
            entryProperties.Add("method", pathMethod);
            entryProperties.Add("serviceName", serviceName);
            entryProperties.Add("path", pathValue);

            return entryProperties;
        }

        #endregion

        #region IPdbSupport Members

        public string UpdateEventXML(string eventData, IPdbParser parser)
        {
            // With a parser, LocalPDBHandler updates the held document, reached through its root's
            // OwnerDocument. Either way the held document is returned, so it must have been loaded
            // by an earlier call.
            if (parser != null)
            {
                ILocalPDBHandler localPDBHandler = new LocalPDBHandler();
                localPDBHandler.UpdateXML(this.CurrentEvent.FirstChild.OwnerDocument, parser);
            }
            return this.CurrentEvent.OuterXml;
        }
        #endregion

        #region IExtension Members

        public virtual object DoAction(string action, params object[] args)
        {
            object result = null;
            // Actions are chosen by exact, case-sensitive strings. "appendAlias" and unknown
            // actions leave the result null. Event data in args[0] is parsed only when no document
            // is held yet.
            switch (action)
            {
                // troubleshootingData is looked up under the document element and passed to
                // CommonTools.GetTroubleshooting, even when it is missing and therefore null.
                case "get troubleshooting info":
                    string eventData = (string)args[0];
                    this.UpdateCurrentDocument(eventData);
                    XmlNode troubleshootingNode = ((XmlDocument)CurrentEvent).DocumentElement.SelectSingleNode("troubleshootingData");
                    result = CommonTools.GetTroubleshooting(troubleshootingNode);
                    break;
                case "dateModified to utc":
                {
                    string data = (string)args[0];
                    int clientTimeOffset = (int)args[1];
                    this.UpdateCurrentDocument(data);
                    string utcFormat = "yyyy-MM-ddTHH:mm:ss";
                    XmlDocument xmlDoc = (XmlDocument)CurrentEvent;
                    // Only non-empty module dateModified values are rewritten, in the held
                    // document itself, so the returned XML and later calls on this instance see
                    // the converted times.
                    XmlNodeList modulesTimeNode = xmlDoc.SelectNodes("//modules/module[dateModified != \"\"]/dateModified");
                    foreach (XmlNode mt in modulesTimeNode)
                    {
                        DateTime dm;
                        try
                        {
                            // Values in the sortable T-separated format are parsed invariantly.
                            // Anything else is parsed with the current culture, and the action
                            // throws if that also fails.
                            dm = DateTime.ParseExact(mt.InnerText, utcFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            dm = DateTime.Parse(mt.InnerText, System.Globalization.CultureInfo.CurrentCulture);
                        }
                        // args[1] is a number of seconds and is subtracted. For example, 14:30:00
                        // with 3600 becomes 13:30:00, written back in the T-separated format.
                        dm = dm.AddSeconds(-1 * clientTimeOffset);
                        mt.InnerText = dm.ToString(utcFormat);
                    }

                    result = xmlDoc.OuterXml;
                    break;
                }
                case "dateModified to client format":
                {
                    string clientData = (string)args[0];
                    int clientTimeOffsetInMinutes = (int)args[1];
                    this.UpdateCurrentDocument(clientData);
                    string clientFormat = "yyyy-MM-dd HH:mm:ss";
                    string utcFormat = "yyyy-MM-ddTHH:mm:ss";
                    XmlDocument xmlDoc = (XmlDocument)CurrentEvent;
                    XmlNodeList modulesTimeNode = xmlDoc.SelectNodes("//modules/module[dateModified != \"\"]/dateModified");
                    foreach (XmlNode mt in modulesTimeNode)
                    {
                        DateTime dm;
                        try
                        {
                            dm = DateTime.ParseExact(mt.InnerText, utcFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            // The fallback parse here uses the invariant culture, not the current
                            // culture used by the UTC action.
                            dm = DateTime.Parse(mt.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // args[1] here is a number of minutes and is added. For example, 13:30:00
                        // with 120 becomes 15:30:00, written with a space instead of T. The two
                        // actions therefore differ in both unit and direction.
                        dm = dm.AddMinutes(clientTimeOffsetInMinutes);
                        mt.InnerText = dm.ToString(clientFormat);
                    }
                    result = xmlDoc.OuterXml;
                    break;
                }
                case "getCartridgeNames":
                {
                    // Names come from CartrideFinder, the same finder GetEventInfoEx consults
                    // first for the application type.
                    result = CartrideFinder.GetApplicationTypes();
                    break;
                }
                case "appendAlias":
                {
                    // Missing args throw. Aliases are appended to the held document only, and the
                    // result stays null, so the change is visible only through later calls on this
                    // instance.
                    if (args == null || args.Length == 0)
                    {
                        throw new System.Exception("Event data is null or not exists.");
                    }

                    if (this.CurrentEvent == null)
                    {
                        this.CurrentEvent = new XmlDocument();
                        ((XmlDocument)this.CurrentEvent).LoadXml((String)args[0]);
                    }
                    eventView.AppendAliases(this.CurrentEvent);
                    break;
                }
                case "getExternalResources":
                {
                    if (args == null || args.Length == 0)
                    {
                        throw new System.Exception("Event data is null or not exists.");
                    }

                    if (this.CurrentEvent == null)
                    {
                        this.CurrentEvent = new XmlDocument();
                        ((XmlDocument)this.CurrentEvent).LoadXml((String)args[0]);
                    }
                    eventView.AppendAliases(this.CurrentEvent);
                    // Like GetEventInfoEx, this relies on Init having loaded aspectsDefinition.
                    // The fresh EventInfoEx only receives rootfunction from ParseEventStack; its
                    // component fields are discarded.
                    XmlNodeList funcList = this.aspectsDefinition.SelectNodes("//methods/method[members/member[@type = 'externalResource']]/signature");

                    EventInfoEx eventInfo = new EventInfoEx();
                    eventInfo.rootNode = new Hashtable();
                    this.ParseEventStack(this.CurrentEvent, eventInfo);

                    // The result has two keys: externalResources from ResourceMoniker, and
                    // rootfunction as computed for the same document.
                    ListDictionary dict = new ListDictionary();
                    dict.Add("externalResources", ResourceMoniker.GetExternalResources(this.CurrentEvent, funcList));
                    dict.Add("rootfunction", eventInfo.rootNode["rootfunction"]);

                    result = dict;
                    break;
                }

                default:
                {
                    // we do not support others yet
                    break;
                }
            }// switch

            return result;
        }

        #endregion

        /// <summary>
        /// Updates instance of XmlDocument according to XmlEventData given
        /// </summary>
        /// <param name="eventData">Event data in a xml format</param>
        private void UpdateCurrentDocument(string eventData)
        {
            // When a document is already held, the argument is not parsed at all.
            if (this.CurrentEvent == null)
            {
                this.CurrentEvent = new XmlDocument();
                ((XmlDocument)this.CurrentEvent).LoadXml(eventData);
            }
        }

        private string GetMailEventContent(string exportFormat)
        {
            StringBuilder mailContent = new StringBuilder();
            // "html", in any case, selects HTML output with an inline style block. Every other
            // format gives plain text with CRLF line ends and tab indents.
            bool isHtml = String.Compare(exportFormat, "html", true, System.Globalization.CultureInfo.InvariantCulture) == 0;
            if (isHtml)
            {
                mailContent.Append("<style>");
                mailContent.Append(".TreeVar{font: 11px arial; text-align:left; vertical-align: top;\r\n                background-color: #F9F9F9; padding: 1px 2px 1px 2px; width: 100%;border: 1px solid #c4c4c4;}");
                mailContent.Append(".MainTree{padding: 1px 1px 1px 1px; width: 100%; border: 2px solid #c4c4c4;}");
                mailContent.Append(".TreeVar .TreeNode{border-bottom: 1px solid white;padding: 1px 2px 1px 20px;border-right: 1px solid white;}");
                mailContent.Append(".TreeVar .TreeNodeHigh{border-bottom: 1px solid white;padding: 1px 2px 1px 20px;border-right: 1px solid white; color:#C00E01;}");
                mailContent.Append(".TreeVar TH{font: 11px arial;background-color: #c4c4c4;text-align: left;	border-bottom: 1px solid white;border-right: 1px solid white;padding: 1px 2px 1px 2px;}");
                mailContent.Append(".Bookmark{text-align: center;background-color: #c4c4c4;width: 150px; font: bolder 11px arial;border-right: outset 1px;border-top: outset 1px;}");
                mailContent.Append(".TreeNodeValue{text-align:left; vertical-align:top; font:11px arial; border:none;}");
                mailContent.Append(".ExceptionValue{border-bottom: 1px solid white; border-right:1px solid white; text-align:left; width:100%; font:11px arial; color:#C00E01;padding: 1px 20px 1px 10px}");
                mailContent.Append(".ExceptionType{border-bottom: 1px solid white; border-right:1px solid white; text-align:left; font: bolder 11px arial; color:#C00E01;padding: 1px 2px 1px 2px;}");
                mailContent.Append(".AssemblyName{border-bottom: 1px solid white;padding: 1px 2px 1px 20px;border-right: 1px solid white;vertical-align:top; font: bolder 11px arial;text-align: left;color:#43795B;}");
                mailContent.Append("</style>");
                mailContent.Append("<div>");
            }

            // The reported exception is the first event whose level is not 'derived'. It must
            // exist and carry exception type and description elements.
            XmlNode excRoot = this.CurrentEvent.FirstChild.SelectSingleNode("events/event[level!='derived']");
            GetHeader("Exception Info", mailContent, isHtml);
            if (isHtml)
            {
                mailContent.Append("<table cellpadding=\"0\" cellspacing=\"0\" class=\"MainTree\"><tr><td>");
                mailContent.Append("<table cellpadding=\"0\" cellspacing=\"0\" class=\"TreeVar\">");
                // In HTML mode every value taken from the event is HTML-encoded. The plain-text
                // branch writes the values raw.
                mailContent.AppendFormat("<tr><td class=\"ExceptionType\">{0}:</td><td class=\"ExceptionValue\">{1}</td></tr>", System.Web.HttpUtility.HtmlEncode(excRoot.SelectSingleNode("exception/type").InnerText), System.Web.HttpUtility.HtmlEncode(excRoot.SelectSingleNode("exception/description").InnerText));
                mailContent.Append("</table></td></tr></table><br>");
            }
            else
            {
                mailContent.AppendFormat("	{0}: {1}\r\n", excRoot.SelectSingleNode("exception/type").InnerText, excRoot.SelectSingleNode("exception/description").InnerText);
            }

            GetHeader("Exception Stack", mailContent, isHtml);
            if (isHtml)
            {
                mailContent.Append("<table cellpadding=\"0\" cellspacing=\"0\" class=\"MainTree\"><tr><td>");
                mailContent.Append("<table cellpadding=\"0\" cellspacing=\"0\" class=\"TreeVar\">");
            }

            // One row is written per stack point of the chosen event. Points styled High get the
            // TreeNodeHigh class, which the style block colours red.
            XmlNodeList points = excRoot.SelectNodes("stack/stackPoint");
            for (int i = 0; i < points.Count; i++)
            {
                if (isHtml)
                {
                    string cssClassName = "TreeNode";
                    if (points[i].SelectSingleNode("style").InnerText == "High")
                    {
                        cssClassName = "TreeNodeHigh";
                    }
                    mailContent.AppendFormat("<tr><td style=\"width:100%;\" class=\"{1}\">{0}</td></tr>", System.Web.HttpUtility.HtmlEncode(points[i].SelectSingleNode("description").InnerText), cssClassName);
                }
                else
                {
                    mailContent.Append(points[i].SelectSingleNode("description").InnerText);
                    mailContent.Append("\r\n");
                }
            }

            if (isHtml)
            {
                mailContent.Append("</table></td></tr></table><br>");
            }

            GetHeader("Modules List", mailContent, isHtml);
            if (isHtml)
            {
                mailContent.Append("<table cellpadding=\"0\" cellspacing=\"0\" class=\"MainTree\"><tr><td>");
                mailContent.Append("<table cellpadding=\"0\" cellspacing=\"0\" class=\"TreeVar\">");
                mailContent.Append("<tr><th>Name</th><th>Value</th></tr>");
            }

            // Modules come from the event root, not from the chosen event. Each module must have
            // name, version, dateModified and path elements.
            XmlNodeList modulesNode = this.CurrentEvent.FirstChild.SelectNodes("modules/module");
            for (int i = 0; i < modulesNode.Count; i++)
            {
                if (isHtml)
                {
                    // Seven non-breaking spaces indent the labels under each assembly row.
                    string spaces = "&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;";
                    mailContent.AppendFormat("<tr><td class=\"AssemblyName\">{0}, {1}</td><td style=\"width:100%;\" class=\"TreeNode\"></td></tr>", System.Web.HttpUtility.HtmlEncode(modulesNode[i].SelectSingleNode("name").InnerText), System.Web.HttpUtility.HtmlEncode(modulesNode[i].SelectSingleNode("version").InnerText));
                    mailContent.AppendFormat("<tr><td class=\"TreeNode\">{0}Date Modified:</td><td style=\"width:100%;\" class=\"TreeNode\">{1}</td></tr>", spaces, System.Web.HttpUtility.HtmlEncode(modulesNode[i].SelectSingleNode("dateModified").InnerText));
                    mailContent.AppendFormat("<tr><td class=\"TreeNode\">{0}Assembly Path:</td><td style=\"width:100%;\" class=\"TreeNode\">{1}</td></tr>", spaces, System.Web.HttpUtility.HtmlEncode(modulesNode[i].SelectSingleNode("path").InnerText));
                }
                else
                {
                    mailContent.AppendFormat("{0}, {1}\r\n", modulesNode[i].SelectSingleNode("name").InnerText, modulesNode[i].SelectSingleNode("version").InnerText);
                    mailContent.AppendFormat("	Date Modified: {0}\r\n", modulesNode[i].SelectSingleNode("dateModified").InnerText);
                    mailContent.AppendFormat("	Assembly Path: {0}\r\n", modulesNode[i].SelectSingleNode("path").InnerText);
                }
            }

            if (isHtml)
            {
                mailContent.Append("</table></td></tr></table>");
                mailContent.Append("</div>");
            }

            return mailContent.ToString();
        }

        private static void GetHeader(string title, StringBuilder sb, bool isHtml)
        {
            if (isHtml)
            {
                // In HTML the header is a one-cell table of class Bookmark with a trailing colon.
                // In plain text the title stands alone between CRLFs. Titles are not encoded, and
                // every caller here passes a fixed string.
                sb.Append("<table cellpadding=\"0\" cellspacing=\"0\">");
                sb.AppendFormat("<tr><td class=\"Bookmark\">{0}:</td><td></td></tr>", title);
                sb.Append("</table>");
            }
            else
            {
                sb.Append("\r\n");
                sb.Append(title);
                sb.Append("\r\n");
            }
        }

        private string GetApplicationType(XmlNode d)
        {
            // Checks run in a fixed order: WebService, then ASPNET, Remoting, Com and WinForm. The
            // first template for which EventHTML.GetRootNodeStackpoint returns a node decides, and
            // "Executable" is the result when none does.
            XmlNode returnedNode = EventHTML.GetRootNodeStackpoint(d, this.webServiceType.NameSpace, this.webServiceType.Class, this.webServiceType.Method);

            if (returnedNode != null)
            {
                return "WebService";
            }

            foreach (FunctionNodeTemplate webType in this.webTypes)
            {
                returnedNode = EventHTML.GetRootNodeStackpoint(d, webType.NameSpace, webType.Class, webType.Method);

                if (returnedNode != null)
                {
                    return "ASPNET";
                }
            }

            returnedNode = EventHTML.GetRootNodeStackpoint(d, this.remotingType.NameSpace, this.remotingType.Class, this.remotingType.Method);
            if (returnedNode != null)
            {
                return "Remoting";
            }

            returnedNode = EventHTML.GetRootNodeStackpoint(d, this.comType.NameSpace, this.comType.Class, this.comType.Method);
            if (returnedNode != null)
            {
                return "Com";
            }

            foreach (FunctionNodeTemplate winFormType in this.winFormsType)
            {
                returnedNode = EventHTML.GetRootNodeStackpoint(d, winFormType.NameSpace, winFormType.Class, winFormType.Method);

                if (returnedNode != null)
                {
                    return "WinForm";
                }
            }

            return "Executable";
        }

        /// <summary>
        /// Returns user identity
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        private static string GetAccount(XmlNode d)
        {
            string account = string.Empty;

            // Candidate user parameters are tried in order: WebForms page, MVC Execute, MVC
            // BeginExecute, ASMX dispatch, HTTP remoting handler. The first found wins. The two
            // MVC queries match by method name and an "MVC Controller" parameter in any namespace.
            XmlNode returnedNode = d.SelectSingleNode("//stackPoint[namespace='System.Web.UI' and class='Page' and method='ProcessRequest' and count(parameters/variable)>0 ]/parameters/variable[name='user']/objectID");

            if (returnedNode == null)
            {
                returnedNode = d.SelectSingleNode("//stackPoint[method='Execute' and parameters/variable[name='MVC Controller']]/parameters/variable[name='user']/objectID");
            }

            if (returnedNode == null)
            {
                returnedNode = d.SelectSingleNode("//stackPoint[method='BeginExecute' and parameters/variable[name='MVC Controller']]/parameters/variable[name='user']/objectID");
            }

            if (returnedNode == null)
            {
                returnedNode = d.SelectSingleNode("//stackPoint[namespace='System.Web.Services.Protocols' and class='LogicalMethodInfo' and method='Invoke' and count(parameters/variable)>0]/parameters/variable[name='user']/objectID");
            }

            if (returnedNode == null)
            {
                returnedNode = d.SelectSingleNode("//stackPoint[namespace='System.Runtime.Remoting.Channels.Http' and class='HttpRemotingHandler' and method='ProcessRequest' and count(parameters/variable)>0]/parameters/variable[name='user']/objectID");
            }

            if (returnedNode != null)
            {
                // Five parent steps climb objectID, variable, parameters, stackPoint and stack to
                // the event, so objects is that event's own object list.
                XmlNode objectsNode = returnedNode.ParentNode.ParentNode.ParentNode.ParentNode.ParentNode.SelectSingleNode("objects");

                if (objectsNode != null)
                {
                    // The user object's first member variable holds the object ID of the object
                    // that carries the account value.
                    XmlNode memberIDNode = objectsNode.SelectSingleNode("object[objectID='" + returnedNode.InnerText + "']/members/variable/objectID");

                    if (memberIDNode != null)
                    {
                        // A non-numeric member ID becomes 100000, which passes the
                        // greater-than-100 test, so the value lookup still runs. IDs of 100 or
                        // less skip it and leave the account empty.
                        long identVal;
                        try
                        {
                            identVal = long.Parse(memberIDNode.InnerText);
                        }
                        catch
                        {
                            identVal = 100000;
                        }

                        if (identVal > 100)
                        {
                            XmlNode userValue = objectsNode.SelectSingleNode("object[objectID='" + memberIDNode.InnerText + "']/value");
                            // The literal "<empty>" counts as no value, and the account stays
                            // empty.
                            if (userValue != null && userValue.InnerText != "<empty>")
                            {
                                account = userValue.InnerText;
                            }
                        }
                    }
                }
            }
            return account;
        }

        private void ParseEventStack(XmlNode node, EventInfoEx eventInfo)
        {
            int userCodeIndexStart = -1;
            int userCodeIndexEnd = -1;

            string rootFunc = this.eventView.GetRootFunctionDescription(node);

            // "//stackPoint" searches the whole document, so points from every event are included,
            // in document order.
            XmlNodeList points = node.FirstChild.SelectNodes("//stackPoint");

            if (points.Count > 0)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    // A "." is appended so the prefix tests match whole segments. "System" becomes
                    // "System." and counts as framework code, while "Systematic" becomes
                    // "Systematic." and counts as user code. An empty namespace gives "." and is
                    // excluded too.
                    string namespaceValue = points[i].SelectSingleNode("namespace").InnerText + ".";

                    if (!namespaceValue.StartsWith("System.") && namespaceValue != "." && !namespaceValue.StartsWith("Microsoft.") && !namespaceValue.StartsWith("ASP."))
                    {
                        // Start is the first user-code point and end is the last. Both stay -1
                        // when no user code is found.
                        if (userCodeIndexStart == -1)
                        {
                            userCodeIndexStart = i;
                        }

                        userCodeIndexEnd = i;
                    }
                }

                // When EventHTML gives no root function, the first user-code point is used, or the
                // first point of all when there is no user code.
                if (rootFunc == null || rootFunc.Length == 0)
                {
                    if (userCodeIndexStart != -1)
                    {
                        rootFunc = this.eventView.GetFunctionDescription(points[userCodeIndexStart], true);
                    }
                    else
                    {
                        rootFunc = this.eventView.GetFunctionDescription(points[0], true);
                    }
                }

                // The component is replaced only when the version is empty or "unknown" in any
                // case. It becomes the module of the last user-code point, or of the last point
                // overall when there is no user code.
                if (string.IsNullOrEmpty(eventInfo.componentVersion) || string.Compare(eventInfo.componentVersion, "unknown", true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                {
                    if (userCodeIndexEnd != -1)
                    {
                        XmlNode modPath = points[userCodeIndexEnd].SelectSingleNode("module");
                        if (modPath != null)
                        {
                            eventInfo.component = modPath.InnerText;
                        }
                    }
                    else
                    {
                        XmlNode modPath = points[points.Count - 1].SelectSingleNode("module");
                        if (modPath != null)
                        {
                            eventInfo.component = modPath.InnerText;
                        }
                    }

                    string moduleName = eventInfo.component;

                    // The version is taken from the module whose path equals that module text.
                    // When no module matches, componentVersion keeps its previous value.
                    XmlNode module = node.FirstChild.SelectSingleNode("modules/module[path = \"" + moduleName + "\"]");

                    if (module != null)
                    {
                        XmlNode version = module.SelectSingleNode("version");
                        if (version != null)
                        {
                            eventInfo.componentVersion = version.InnerText;
                        }
                    }
                }
            }
            else
            {
                // With no stack points at all, the root function is the fixed text "Empty call
                // stack".
                rootFunc = "Empty call stack";
            }

            // Same cap as elsewhere: 252 characters plus "...".
            if (rootFunc.Length > 255)
            {
                rootFunc = rootFunc.Substring(0, 252) + "...";
            }

            // Indexer assignment overwrites an existing rootfunction instead of throwing as
            // Hashtable.Add would.
            eventInfo.rootNode["rootfunction"] = rootFunc;
        }

        private void SetDescription(EventInfoEx eventInfo)
        {
            string aspect = eventInfo.rootNode["aspect"] as string;

            string description, shortDescription;

            string failureMessage,
                failureType;

            // For "applicationfailure", the message and class already stored and capped in
            // rootNode are reused. Other aspects recompute them from the first event, with angle
            // brackets escaped, the same defaults and the same 255 cap.
            if (aspect == "applicationfailure")
            {
                failureMessage = eventInfo.rootNode["message"] as String;
                failureType = eventInfo.rootNode["exceptionclass"] as String;
            }
            else
            {
                XmlNode topLevelEvent = this.CurrentEvent.FirstChild.SelectSingleNode("events/event[1]");

                if (topLevelEvent != null)
                {
                    failureType = EventHTML.GetErrorType(topLevelEvent);
                    if (failureType.Length == 0)
                    {
                        failureType = "Not Defined";
                    }

                    failureMessage = EventHTML.GetErrorDescription(topLevelEvent);
                    failureMessage = failureMessage.Replace(">", "&gt;").Replace("<", "&lt;");
                    if (failureMessage.Length == 0)
                    {
                        failureMessage = UNKNOWN_ERROR_MESSAGE;
                    }
                }
                else
                {
                    failureType = "Not Defined";
                    failureMessage = UNKNOWN_ERROR_MESSAGE;
                }

                if (failureType.Length > 255)
                {
                    failureType = failureType.Substring(0, 252) + "...";
                }
                if (failureMessage.Length > 255)
                {
                    failureMessage = failureMessage.Substring(0, 252) + "...";
                }
            }

            // When type and message are identical, the message is left out, giving "X failed with
            // T" instead of "X failed with T: T".
            if (failureType != failureMessage)
            {
                description = SmartCutStrings(
                    "{0} failed with {1}: {2}",
                    new string[] {eventInfo.rootNode["name"] as string, failureType, failureMessage}
                );
            }
            else
            {
                description = SmartCutStrings(
                    "{0} failed with {1}",
                    new string[] {eventInfo.rootNode["name"] as string, failureType}
                );
            }

            // The short text names the root function and exception class and goes into rootNode
            // "description". The long text goes into Description.
            shortDescription = SmartCutStrings(
                "{0} failed in {1} [{2}]",
                new string[] { eventInfo.rootNode["name"] as string, eventInfo.rootNode["rootfunction"] as string, eventInfo.rootNode["exceptionclass"] as string }
            );

            eventInfo.Description = description;
            eventInfo.rootNode["description"] = shortDescription;
        }

        private static string SmartCutStrings(string baseString, string[] strings)
        {
            string description;

            // Adding 3 per argument gives back the width of each "{n}" placeholder, so the budget
            // covers only the inserted strings and the formatted result aims at 255. "{0} failed
            // with {1}: {2}" has 24 characters, so the budget is 255-24+9=240 and the average
            // share is 80.
            int descriptionLength = 255 - baseString.Length + strings.Length * 3;
            int averLength = descriptionLength / strings.Length;
            int[] lengths = new int[strings.Length];
            int needToCut = 0; int free = 0;
            // First pass: a string within its share adds its unused room to free. A longer one is
            // marked for cutting with a tentative length of average plus one.
            for (int i = 0; i < strings.Length; i++)
            {
                lengths[i] = strings[i].Length;
                if (lengths[i] > averLength)
                {
                    lengths[i] = averLength + 1;
                    needToCut++;
                }
                else
                {
                    free += (averLength - lengths[i]);
                }
            }

            // Second pass: left to right, each marked string gets free divided by the marked
            // strings still left, using integer division. The caller's array is changed in place.
            for (int i = 0; i < strings.Length && needToCut > 0; i++)
            {
                if (lengths[i] > averLength)
                {
                    // A marked string that fits in that extra room is kept whole. Free then
                    // shrinks only by the amount it uses beyond the average.
                    if (lengths[i] + free / needToCut > strings[i].Length)
                    {
                        free -= strings[i].Length - (lengths[i] - 1);
                        lengths[i] = strings[i].Length;
                    }
                    else
                    {
                        // Otherwise it is cut and ends in "...". Example: name 20, type 30,
                        // message 200 characters gives free=60+50=110, and the message keeps
                        // 81+110-4=187 characters plus "...", which is 190. With the 15 fixed
                        // characters that makes 15+20+30+190=255.
                        strings[i] = strings[i].Substring(0, lengths[i] + free / needToCut - 4) + "...";
                        free -= free / needToCut;
                    }
                    --needToCut;
                }
            }

            description = string.Format(baseString, strings);

            return description;
        }

        private static string GetWindowsVersion(XmlNode windowsVersion)
        {
            string osVersion = string.Empty;
            if (windowsVersion != null)
            {
                // All seven attributes are read as integers and passed to
                // CommonTools.GetWindowsVersion. Without the element, an empty string is returned.
                int majorVer = Convert.ToInt32(windowsVersion.Attributes["major"].InnerText);
                int minorVer = Convert.ToInt32(windowsVersion.Attributes["minor"].InnerText);
                int prodType = Convert.ToInt32(windowsVersion.Attributes["type"].InnerText);
                int suiteMask = Convert.ToInt32(windowsVersion.Attributes["mask"].InnerText);
                int metrics = Convert.ToInt32(windowsVersion.Attributes["metrics"].InnerText);
                int spMajor = Convert.ToInt32(windowsVersion.Attributes["sp"].InnerText);
                int bitType = Convert.ToInt32(windowsVersion.Attributes["bitType"].InnerText);
                osVersion = CommonTools.GetWindowsVersion(majorVer, minorVer, prodType, suiteMask, metrics, spMajor, bitType);
            }
            return osVersion;
        }

        private bool checkEventOnExclude(string message)
        {
            bool result = false;
            // The exclusion list is the entry elements under functions/excludedEntries in
            // eventView's AliasConfig. The event is excluded when no such list exists is false;
            // with no list, nothing is excluded.
            XmlNode excludeNode = this.eventView.AliasConfig.SelectSingleNode("functions/excludedEntries");
            if (excludeNode != null)
            {
                XmlNodeList entries = excludeNode.SelectNodes("entry");
                if (entries != null)
                {
                    int count = entries.Count;
                    if (count > 0)
                    {
                        for (int i = 0; i < count && (!result); i++)
                        {
                            // Empty entries are skipped because IndexOf of an empty string returns
                            // 0, which would exclude every event.
                            if (!string.IsNullOrEmpty(entries[i].InnerText))
                            {
                                // Case-sensitive substring test. The loop stops at the first
                                // matching entry.
                                if (message.IndexOf(entries[i].InnerText) >= 0)
                                {
                                    result = true;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        public EventInfo GetEventInfo(string data, int utcOffset)
        {
            XMLInspector.Inspect(Assembly.GetExecutingAssembly().GetManifestResourceStream("XMonitorHandlerV4.Res.XMonitorLog.xsd"), data, "http://BeltaRex.com/Intercept/XMonitorLog");

            // This path parses into its own document and leaves CurrentEvent untouched.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data);

            EventInfo info = new EventInfo();

            info.EventDuration = 0;
            info.EventType = EventType.Error;
            info.UtcEventDate = XmlConvert.ToDateTime(doc.FirstChild.SelectSingleNode("date").InnerText).AddSeconds(-1 * utcOffset);
            info.EventCode = "0";
            // The description comes from the first event whose level is not 'derived'.
            info.Description = EventHTML.GetErrorDescription(doc.FirstChild.SelectSingleNode("events/event[level != 'derived']"));

            // An empty description is replaced by the error type. A null description is left as it
            // is.
            if (info.Description != null && info.Description.Length == 0)
            {
                info.Description = EventHTML.GetErrorType(doc.FirstChild.SelectSingleNode("events/event[level != 'derived']"));
            }

            return (info);
        }
    }
}
