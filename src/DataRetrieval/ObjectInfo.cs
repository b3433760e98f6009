using System;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.DataRetrieval
{
	/// <summary>
	/// Name, type and value of a retrieved object.
	/// </summary>
	class ObjectInfo
	{
		private string _name;
		private string _type;
		private string _value;
	
		/// <summary>
		/// Values are stored as given, and null is kept. The object cannot be changed after
		/// construction.
		/// </summary>
		public ObjectInfo(string name, string type, string value)
		{
			_name = name;
			_type = type;
			_value = value;
		}

		public string Name {
			get {return _name;}
		}
		public string Type {
			get {return _type;}
		}
		public string Value {
			get {return _value;}
		}
	}
}
