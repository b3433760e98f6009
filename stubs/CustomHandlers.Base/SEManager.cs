// Stands in for the SE Manager's custom-handler SDK (Beltarex Intercept), which cannot be had:
// the event, chain and PDB types that the SE Manager exchanges with a handler.
using System;
using System.Collections;

namespace Beltarex.Intercept.SEManager
{
	public enum EventType
	{
		Error
	}

	public class EventInfo
	{
		public int EventDuration;
		public EventType EventType;
		public DateTime UtcEventDate;
		public string EventCode;
		public string Description;
	}

	public class EventInfoEx : EventInfo
	{
		public Hashtable rootNode;
		public string Category;
		public string component;
		public string componentVersion;
	}

	public class ExceptionEventInfo
	{
		public Hashtable[] locationNodes;
	}

	public enum ChainEntryType
	{
		remote,
		local,
		Server,
		Client
	}

	public class ChainEntryInfo
	{
		public string hashCode;
		public ChainEntryType chainEntryType;
		public int entryID;
		public Hashtable chainProperties;
		public string entryData;
	}

	public enum LoadStatus
	{
		Success,
		PdbNotFound
	}

	public interface IPdbMethod : IDisposable
	{
		void GetSourceCode(long iptr, ref string file, ref long line);
		IList GetLocalVariables(long iptr);
	}

	public interface IPdbParser
	{
		LoadStatus LoadModule(string moduleName, string moduleVersion, DateTime date);
		IPdbMethod GetMethodFromModule(string typeName, string methodName);
		void UnloadModule();
	}
}
