// Stands in for the SE Manager's custom-handler SDK (Beltarex Intercept), which cannot be had:
// turns a dotted path in an event log into an XPath through the rules a handler gives.
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace Beltarex.Intercept.SEManager.CustomHandlers.Base
{
	public abstract class XPathBuilder
	{
		private NameValueCollection rules;

		/// <summary>
		/// Returns XPath expression for the exception type
		/// </summary>
		public abstract String ExceptionTypeXPath { get; }

		/// <summary>
		/// Constructs the pattern → XPath rules; &lt;Prev&gt; stands for the XPath built so far,
		/// &lt;0&gt; for the XPath of the first segment and $1… for the pattern's groups
		/// </summary>
		protected abstract NameValueCollection CreateRules();

		/// <summary>
		/// Turns a dotted path such as FirstEvent.Exception.Type into an XPath
		/// </summary>
		public string TransformPathToXPath(string path)
		{
			if (rules == null)
				rules = CreateRules();

			string xpath = string.Empty;
			string first = string.Empty;
			string[] segments = path.Split('.');
			for (int i = 0; i < segments.Length; i++)
			{
				string segment = segments[i];
				int bracket = segment.IndexOf('[');
				if (bracket > 0)
					xpath = ApplyRule(segment.Substring(0, bracket), xpath, first);
				xpath = ApplyRule(segment, xpath, first);
				if (i == 0)
					first = xpath;
			}
			return xpath;
		}

		private string ApplyRule(string segment, string prev, string first)
		{
			foreach (string pattern in rules.AllKeys)
			{
				Match match = Regex.Match(segment, "^(?:" + pattern + ")$");
				if (match.Success)
					return match.Result(rules[pattern]).Replace("<Prev>", prev).Replace("<0>", first);
			}
			throw new ArgumentException("No rule for the path segment '" + segment + "'.");
		}
	}
}
