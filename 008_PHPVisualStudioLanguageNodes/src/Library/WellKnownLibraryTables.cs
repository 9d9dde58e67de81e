/*
 * Process-wide ITables instance that resolves only functions. A simple name starting with apcu_ is
 * looked up in the apcu book from LibraryNodesProvider. Classes, constants, files, global
 * variables and all other functions return null.
 */
using System.Threading;

using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Builtin;

namespace PHP.VisualStudio.Language.Nodes.Library
{
	/// <summary>
	/// Container for all builtin libraries.
	/// </summary>
	public sealed class WellKnownLibraryTables : ITables
	{
		static ITables s_instance;
		private WellKnownLibraryTables() { }

		/// <summary>
		/// Lazily created. If two threads race, CompareExchange keeps the first instance, and the
		/// trailing ?? reads it back for the thread whose instance was installed.
		/// </summary>
		public static ITables Instance => s_instance ?? Interlocked.CompareExchange(ref s_instance, new WellKnownLibraryTables(), null) ?? s_instance;

		public int Version => 0;

		public ITableType GetClass(QualifiedName qname)
		{
			return null;
		}

		public ITableConstant GetConstant(QualifiedName qname)
		{
			return null;
		}

		public IFileInfo GetFile(string fname)
		{
			return null;
		}

		public ITableFunction GetFunction(QualifiedName qname)
		{
			ITableFunction function = null;

			if (qname.IsSimpleName && qname.Name.Value != null)
			{
				if (qname.Name.Value.StartsWith("apcu_", System.StringComparison.Ordinal))
				{
					// apcu extension functions
					if (LibraryNodesProvider.Instance.TryGetBook("apcu", out var apcu))
					{
						function = ((Renvilia.PHP.Nodes.Tables.ITables)apcu).GetFunction(qname);
					}
				}
			}

			return function;
		}

		public ITableVar GetGlobalVar(VariableName name)
		{
			return null;
		}
	}
}
