// Stands in for the SE Manager's custom-handler SDK (Beltarex Intercept), which cannot be had:
// the function aliases of the alias configuration, <functions><function name= alias= hide=><parameter from=>.
using System;
using System.Collections;
using System.Xml;

namespace Beltarex.Intercept.SEManager.CustomHandlers.Base.Aliasing
{
	public class AliasEntity
	{
		public string Alias;
		public bool Hide;
		public string[] Parameters = new string[0];
		public string[] ParametersFrom = new string[0];

		public AliasEntity()
		{
		}

		public AliasEntity(XmlNode function)
		{
			XmlAttribute alias = function.Attributes["alias"];
			XmlAttribute hide = function.Attributes["hide"];
			Alias = alias != null ? alias.Value : null;
			Hide = hide != null && hide.Value == "true";
			XmlNodeList parameters = function.SelectNodes("parameter");
			Parameters = new string[parameters.Count];
			ParametersFrom = new string[parameters.Count];
			for (int i = 0; i < parameters.Count; i++)
			{
				XmlAttribute from = parameters[i].Attributes["from"];
				Parameters[i] = parameters[i].InnerText;
				ParametersFrom[i] = from != null ? from.Value : null;
			}
		}
	}

	public abstract class CachedAlias
	{
		private readonly XmlNode aliasConfig;
		private readonly Hashtable cache = new Hashtable();

		protected CachedAlias(XmlNode aliasConfig)
		{
			this.aliasConfig = aliasConfig;
		}

		/// <summary>
		/// Returns the alias of the full method name, or of its part before '(';
		/// an empty entity when there is none
		/// </summary>
		public AliasEntity FindAlias(string fullMethodName, XmlNode stackPoint)
		{
			AliasEntity entity = (AliasEntity)cache[fullMethodName];
			if (entity == null)
			{
				int bracket = fullMethodName.IndexOf('(');
				string shortName = bracket >= 0 ? fullMethodName.Substring(0, bracket) : fullMethodName;
				XmlNode found = null;
				foreach (XmlNode function in aliasConfig.SelectNodes("functions/function"))
				{
					string name = function.Attributes["name"] != null ? function.Attributes["name"].Value : null;
					if (name == fullMethodName)
					{
						found = function;
						break;
					}
					if (name == shortName && found == null)
						found = function;
				}
				entity = found != null ? new AliasEntity(found) : new AliasEntity();
				cache[fullMethodName] = entity;
			}
			return entity;
		}

		/// <summary>
		/// Fills {0}, {1}… of the alias with the values of its parameters
		/// </summary>
		public string Format(XmlNode stackPoint, AliasEntity aliasEntity)
		{
			object[] values = new object[aliasEntity.Parameters.Length];
			for (int i = 0; i < values.Length; i++)
			{
				string value = GetParameterValue(stackPoint, i, aliasEntity);
				values[i] = value != null ? value : string.Empty;
			}
			return string.Format(aliasEntity.Alias, values);
		}

		protected abstract string GetParameterValue(XmlNode stackPoint, int paramNumber, AliasEntity aliasEntity);

		/// <summary>
		/// Returns the type of an object of the stack point's event
		/// </summary>
		protected static string GetObjectType(XmlNode stackPoint, string objectID)
		{
			XmlNode type = stackPoint.ParentNode.ParentNode.SelectSingleNode("objects/object[objectID='" + objectID + "']/type");
			return type != null ? type.InnerText : null;
		}

		protected static bool IsNumber(string text)
		{
			if (text == null || text.Length == 0)
				return false;
			foreach (char c in text)
			{
				if (!Char.IsDigit(c))
					return false;
			}
			return true;
		}
	}
}
