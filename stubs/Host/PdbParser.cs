// Stands in for the SE Manager's PDB parser, which cannot be had: reads the portable PDBs of a
// folder (the PDB store) with System.Reflection.Metadata.
using System;
using System.Collections;
using System.IO;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Beltarex.Intercept.SEManager;

namespace SEManagerHost
{
	public class PdbParser : IPdbParser
	{
		private readonly string root;
		private PEReader peReader;
		private MetadataReaderProvider pdbProvider;
		private MetadataReader assembly;
		private MetadataReader pdb;

		public PdbParser(string root)
		{
			this.root = root != null ? root : string.Empty;
		}

		/// <summary>
		/// Success when the folder holds the assembly of that version and its .pdb
		/// </summary>
		public LoadStatus LoadModule(string moduleName, string moduleVersion, DateTime date)
		{
			UnloadModule();
			string assemblyPath = Path.Combine(root, moduleName);
			string pdbPath = Path.Combine(root, Path.GetFileNameWithoutExtension(moduleName) + ".pdb");
			if (!File.Exists(assemblyPath) || !File.Exists(pdbPath))
				return LoadStatus.PdbNotFound;

			peReader = new PEReader(File.OpenRead(assemblyPath));
			assembly = peReader.GetMetadataReader();
			if (assembly.GetAssemblyDefinition().Version.ToString() != moduleVersion)
			{
				UnloadModule();
				return LoadStatus.PdbNotFound;
			}
			pdbProvider = MetadataReaderProvider.FromPortablePdbStream(File.OpenRead(pdbPath));
			pdb = pdbProvider.GetMetadataReader();
			return LoadStatus.Success;
		}

		/// <summary>
		/// The debug information of Ns.Class's method, or null when the assembly lacks it
		/// </summary>
		public IPdbMethod GetMethodFromModule(string typeName, string methodName)
		{
			foreach (TypeDefinitionHandle typeHandle in assembly.TypeDefinitions)
			{
				TypeDefinition type = assembly.GetTypeDefinition(typeHandle);
				string ns = assembly.GetString(type.Namespace);
				string name = (ns.Length > 0 ? ns + "." : string.Empty) + assembly.GetString(type.Name);
				if (name != typeName)
					continue;
				foreach (MethodDefinitionHandle methodHandle in type.GetMethods())
				{
					if (assembly.GetString(assembly.GetMethodDefinition(methodHandle).Name) == methodName)
						return new PdbMethod(this, methodHandle);
				}
			}
			return null;
		}

		public void UnloadModule()
		{
			if (peReader != null)
				peReader.Dispose();
			if (pdbProvider != null)
				pdbProvider.Dispose();
			peReader = null;
			pdbProvider = null;
			assembly = null;
			pdb = null;
		}

		private class PdbMethod : IPdbMethod
		{
			private readonly PdbParser parser;
			private readonly MethodDefinitionHandle handle;

			public PdbMethod(PdbParser parser, MethodDefinitionHandle handle)
			{
				this.parser = parser;
				this.handle = handle;
			}

			/// <summary>
			/// The document and start line of the last visible sequence point at or before the IL offset
			/// </summary>
			public void GetSourceCode(long iptr, ref string file, ref long line)
			{
				MetadataReader pdb = parser.pdb;
				foreach (SequencePoint point in pdb.GetMethodDebugInformation(handle).GetSequencePoints())
				{
					if (!point.IsHidden && point.Offset <= iptr)
					{
						file = pdb.GetString(pdb.GetDocument(point.Document).Name);
						line = point.StartLine;
					}
				}
			}

			/// <summary>
			/// A list indexed by local slot: the names of the locals in scope at the IL offset, null for the others
			/// </summary>
			public IList GetLocalVariables(long iptr)
			{
				ArrayList locals = new ArrayList();
				int rva = parser.assembly.GetMethodDefinition(handle).RelativeVirtualAddress;
				StandaloneSignatureHandle signature = parser.peReader.GetMethodBody(rva).LocalSignature;
				if (!signature.IsNil)
				{
					BlobReader blob = parser.assembly.GetBlobReader(parser.assembly.GetStandaloneSignature(signature).Signature);
					blob.ReadSignatureHeader();
					locals.AddRange(new object[blob.ReadCompressedInteger()]);
				}

				MetadataReader pdb = parser.pdb;
				foreach (LocalScopeHandle scopeHandle in pdb.GetLocalScopes(handle))
				{
					LocalScope scope = pdb.GetLocalScope(scopeHandle);
					if (scope.StartOffset > iptr || iptr >= scope.EndOffset)
						continue;
					foreach (LocalVariableHandle variableHandle in scope.GetLocalVariables())
					{
						LocalVariable variable = pdb.GetLocalVariable(variableHandle);
						if (variable.Index < locals.Count)
							locals[variable.Index] = pdb.GetString(variable.Name);
					}
				}
				return locals;
			}

			public void Dispose()
			{
			}
		}
	}
}
