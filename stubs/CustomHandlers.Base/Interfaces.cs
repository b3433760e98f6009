// Stands in for the SE Manager's custom-handler SDK (Beltarex Intercept), which cannot be had:
// the interfaces through which the SE Manager calls a handler.
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace Beltarex.Intercept.SEManager.CustomHandlers.Base
{
	/// <summary>
	/// Returns the URL of the related server or client event.
	/// </summary>
	public delegate string HandlerCallback(string kind, string entryID);

	/// <summary>
	/// Returns the URL of a cached item.
	/// </summary>
	public delegate string CacheItemUrlCallback(string itemName);

	public interface IEventClassHandler
	{
		void Init(string eventClass, string eventClassVersion, NameValueCollection settings);
		string TransformOnReceive(string eventData);
		string TransformOnDisplay(string eventData);
		EventInfo GetEventInfo(string data, int utcOffset);
	}

	public interface IEventClassHandler2 : IEventClassHandler
	{
		XmlNode CurrentEvent { get; set; }
		string PdbRootPath { get; set; }
		EventInfoEx GetEventInfoEx(string eventData, int utcOffset);
	}

	public interface IExceptionHandler
	{
		ExceptionEventInfo GetExtentedInfo(string eventData);
	}

	public interface IEventConsolidation
	{
		string GetEventHash(string eventData);
		bool IsSimilar(string eventData1, string eventData2);
	}

	public interface IWebHandler
	{
		string GetHtml(string data);
	}

	public interface IWebHandler2 : IWebHandler
	{
		string GetHtml(string data, HandlerCallback callback);
		Hashtable GetEntryProperties(int entryCode, string eventData);
	}

	public interface IChainConsolidation
	{
		ChainEntryInfo[] GetChainEntries(string eventData, string computerName);
		bool IsPair(string clientEntryData, string serverEntryData);
	}

	public interface ICacheSupport
	{
		void EnableCache(CacheItemUrlCallback cacheItemUrlCallback);
		string GetCacheItemContentType(string itemName);
		string GetCacheItemContent(string itemName);
		void GetCacheItemContent(string itemName, TextWriter contentTextWriter);
		void GetCacheItemContent(string itemName, Stream contentStream);
	}

	public interface IExportSupport
	{
		string GetContent(string exportFormat, string eventData);
	}

	public interface IPdbSupport
	{
		string UpdateEventXML(string eventData, IPdbParser parser);
	}

	public interface IExtension
	{
		object DoAction(string action, params object[] args);
	}
}
