/*
 * Copies this assembly's .dll and .pdb into a fresh temporary store, starts a handler with that
 * store as RootPath, receives pdb.xml and runs UpdateEventXML with a PdbParser built from the
 * handler's PdbRootPath. The facts then read the updated XML: source file, line and local names
 * for Sample, the state marks on points the PDBs lack, and the module's pdbPath. GetXML is also
 * checked alone on text that is not XML.
 */
using System;
using System.IO;
using System.Xml;
using Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.PdbManagement;
using SEManagerHost;
using Xunit;
using Handler = Beltarex.Intercept.SEManager.CustomHandlers.XMonitor.XMonitorHandler;

namespace XMonitorHandler.Tests
{
	/// <summary>
	/// The PDB job through the stand-in PDB parser, over this assembly's own .dll and .pdb.
	/// </summary>
	public class PdbTests
	{
		/// <summary>
		/// The method that pdb.xml names, with its locals
		/// </summary>
		public static int Sample(int seed)
		{
			// The first fact looks for this exact text at the reported source line and expects the
			// locals doubled and text in this order, so editing this body breaks it.
			int doubled = seed * 2;
			string text = doubled.ToString();
			return text.Length;
		}

		private static XmlDocument UpdateFromPdbStore()
		{
			// The "N" format gives a GUID without hyphens, so each call gets its own directory,
			// and File.Copy never meets an existing target.
			string store = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(store);
			foreach (string file in new string[] { "XMonitorHandler.Tests.dll", "XMonitorHandler.Tests.pdb" })
			{
				File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(store, file));
			}
			Handler handler = Logs.Start("RootPath", store);
			// Unlike Logs.Receive, CurrentEvent is not cleared here before UpdateEventXML runs.
			string received = handler.TransformOnReceive(Logs.Read("pdb.xml"));
			return Logs.Doc(handler.UpdateEventXML(received, new PdbParser(handler.PdbRootPath)));
		}

		[Fact]
		public void UpdateEventXmlAddsSourceLineAndLocalNames()
		{
			XmlDocument doc = UpdateFromPdbStore();
			string file = Logs.PointText(doc, "Sample", "source/file");
			int line = int.Parse(Logs.PointText(doc, "Sample", "source/line"));
			XmlNodeList locals = doc.SelectNodes("//stackPoint[method='Sample']/locals/variable/name");

			// The reported line is 1-based, hence line - 1 to index the array of lines.
			Assert.Contains("int doubled = seed * 2;", File.ReadAllLines(file)[line - 1]);
			Assert.Equal(2, locals.Count);
			Assert.Equal("doubled", locals[0].InnerText);
			Assert.Equal("text", locals[1].InnerText);
			Assert.Null(doc.SelectSingleNode("//object[objectID='6012']"));
			// The module's pdbPath shows the bracketed store name, not the temporary directory the
			// file was copied from.
			Assert.Equal("[Server PDB Storage]\\XMonitorHandler.Tests.pdb", doc.SelectSingleNode("//module[name='XMonitorHandler.Tests.dll']/pdbPath").InnerText);
		}

		[Fact]
		public void UpdateEventXmlNotesWhatThePdbsLack()
		{
			XmlDocument doc = UpdateFromPdbStore();

			Assert.Equal("1", Logs.PointText(doc, "Missing", "pdbManagementState"));
			Assert.Equal("2", doc.SelectSingleNode("//stackPoint[module='Other.dll']/pdbManagementState").InnerText);
			Assert.Equal("1", doc.SelectSingleNode("//stackPoint[module='Absent.dll']/pdbManagementState").InnerText);
			// Sample, found in the copied PDB, gets no pdbManagementState element at all.
			Assert.Null(doc.SelectSingleNode("//stackPoint[method='Sample']/pdbManagementState"));
		}

		[Fact]
		public void GetXmlGivesNullForTextThatIsNotXml()
		{
			Assert.Null(new LocalPDBHandler().GetXML("not xml", new PdbParser(".")));
		}
	}
}
