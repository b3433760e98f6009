/*
 * Supplies the rule table that the base XPathBuilder uses to turn dotted names such as
 * FirstEvent.Exception.Type into XPath over an x-monitor log. The keys name path segments, and the
 * values contain <Prev> and <0> placeholders that the base class fills in. Objects are found by
 * ID: a segment selects the object whose objectID matches an ID held by the earlier result.
 */
using System;
using System.Collections.Specialized;
using Beltarex.Intercept.SEManager.CustomHandlers.Base;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
    /// <summary>
    /// x-monitor log-specific XPath builder
    /// </summary>
    public class XMonitorXPathBuilder : XPathBuilder
    {
        /// <summary>
        /// Returns XPath expression for the exception type
        /// </summary>
        public override String ExceptionTypeXPath
        {
            // Three rules are applied in turn: FirstEvent selects event[1], Exception selects the
            // object with members whose objectID equals that event's exception, and Type takes
            // that object's type child.
            get { return TransformPathToXPath(@"FirstEvent.Exception.Type"); }
        }
        /// <summary>
        /// Constructs x-path rules collection
        /// </summary>
        /// <returns>x-path tranformtion rules</returns>
        protected override NameValueCollection CreateRules()
        {
            //does not create namespace manager
            NameValueCollection rules = new NameValueCollection();

            rules.Add("Event", "/lg:log/events/event");
            // Event[3] keeps its index: the captured digits come back as $1, giving [3].
            rules.Add(@"Event\[([0-9]+)\]", @"<Prev>[$1]");
            rules.Add("FirstEvent", "/lg:log/events/event[1]");
            rules.Add("LastEvent", "/lg:log/events/event[last()]");
            // The members test drops value objects that share the ID.
            rules.Add("Exception", "<Prev>/objects/object[members and objectID = <Prev>/exception]");
            rules.Add("Type", "<Prev>/type");
            rules.Add("Source", "<0>/objects/object[value and objectID = <Prev>/members/variable[name=\"source\"]/objectID]");
            rules.Add("Errors",@"<0>/objects/object[elements and type=""ARRAY"" and objectID = <Prev>/members/variable[name = ""errors""]/objectID]");
            // Errors[2] selects the object whose ID sits in the errors element with index "2".
            rules.Add(@"Errors\[([0-9]+)\]",
                @"<0>/objects/object[members and objectID = <Prev>/elements/element[index=""$1""]/objectID]");
            rules.Add("Number", @"<0>/objects/object[value and objectID = <Prev>/members/variable[name=""number""]/objectID]");
            rules.Add("SqlState", @"<0>/objects/object[value and objectID = <Prev>/members/variable[name=""sqlState""]/objectID]");
            rules.Add("Status", @"<0>/objects/object[value and objectID = <Prev>/members/variable[name=""status""]/objectID]");
            rules.Add("StatusCode", @"<0>/objects/object[value and objectID = <Prev>/members/variable[name=""statusCode""]/objectID]");
            rules.Add("ErrorCode", @"<0>/objects/object[value and objectID = <Prev>/members/variable[name=""errorCode""]/objectID]");
            // These two rules read the members named _message and _HResult.
            rules.Add("Message", @"<0>/objects/object[value and objectID = <Prev>/members/variable[name=""_message""]/objectID]");
            rules.Add("HResult", @"<0>/objects/object[value and objectID = <Prev>/members/variable[name=""_HResult""]/objectID]");
            rules.Add("Value", "<Prev>/value");

            return rules;
        }
    }
}
