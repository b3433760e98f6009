using System.Xml;

namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.PdbManagement
{
	/// <summary>
	/// Specifies interface of domain pdb handler class
	/// </summary>
	public interface ILocalPDBHandler
	{
		/// <summary>
		/// Get xml from xml by pdb address
		/// </summary>
		/// <param name="data">LocalClass data</param>
		/// <param name="parser">IPdbParser implementation whos methods will be used to find xml in pdb file </param>
		/// <returns>Xml string</returns>
		/// <exception cref="PdbHandlerFunctionalException">When can't find pdb file or pdb node or xml string in pdb file</exception>
		/// <exception cref="Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.PdbManagement.Exceptions.PdbHandlerPDBStructure">When pdb file has an inappropriate structure</exception>
		/// <exception cref="PdbHandlerDataException">When has no sufficient data for constructing valid pdb address. Are thrown by IPdbParser methods</exception>
		/// <exception cref="PdbHandlerWin32Exception"> When pdb file couldnt not be opened. Are thrown by IPdbParser methods</exception>
		string GetXML(string data, IPdbParser parser);

		/// <summary>
		/// Update xml in pdb file. 
		/// </summary>
		/// <param name="eventDoc">Xml Document which has to be sent to pdb file</param>
		/// <param name="parser">IPdbParser implementation whos methods will be used to find xml in pdb file </param>
		/// <exception cref="PdbHandlerWin32Exception"> Are thrown by IPdbParser methods</exception>
		/// <exception cref="PdbHandlerFunctionalException"> Are thrown by IPdbParser methods</exception>
		/// <exception cref="PdbHandlerDataException">Are thrown by IPdbParser methods</exception>
		void UpdateXML(XmlDocument eventDoc, IPdbParser parser);
	}
}
