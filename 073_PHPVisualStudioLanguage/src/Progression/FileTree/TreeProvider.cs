/*
 * MEF-exported provider that attaches a "Contains" child collection to PHP files in PHP projects,
 * ordered before the built-in hierarchy Contains provider. It keeps one FileTreeItemCollection per
 * file, keyed by canonical name. When a collection is created, the provider fills it from the
 * project manager's parsed info. It refreshes the collection whenever an AST or parsed-code event
 * arrives for that file path. Collections unregister themselves through
 * IAttachedCollectionOwner.Remove when they are disposed.
 */
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Ast;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Project;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Language.Progression.FileTree
{
	[Export(typeof(IAttachedCollectionSourceProvider))]
	[Name(nameof(TreeProvider))]
	[AppliesToProject("PHP")]
	[Order(Before = "Microsoft.VisualStudio.ItemsProviders.Hierarchy.Contains")]
	class TreeProvider : IAttachedCollectionSourceProvider, IAttachedCollectionOwner, IDisposable
	{
		private readonly IProjectManagerService _projects;
        /// <summary>
        /// Keys are compared ignoring case, so paths differing only in letter case share one
        /// collection.
        /// </summary>
        private readonly ConcurrentDictionary<string, IAttachedCollectionSource> _collections = new ConcurrentDictionary<string, IAttachedCollectionSource>(StringComparer.InvariantCultureIgnoreCase);

		[ImportingConstructor]
		public TreeProvider(IProjectManagerService projects)
		{
			_projects = projects;

			// These subscriptions stay active until Dispose detaches them.
			ProcessPhpQueue.Instance.OnParsedCode += OnParsedCode;
			AstProvider.AstParsed += OnAstParsed;

			QueueBaseFactory.GetOrCreateQueue<ProcessPharFileQueue>().OnComplete += PharGraphProvider_OnComplete;
		}

		public void Dispose()
		{
			ProcessPhpQueue.Instance.OnParsedCode -= OnParsedCode;
			AstProvider.AstParsed -= OnAstParsed;

			QueueBaseFactory.GetOrCreateQueue<ProcessPharFileQueue>().OnComplete -= PharGraphProvider_OnComplete;
		}

		private void OnAstParsed(object sender, GlobalCode e)
		{
			// Looks up the parsed unit's file path, which matches only when it equals a hierarchy
			// item's canonical name. Parsing a file that has no collection yet does nothing, so
			// parse events never create collections.
			if (_collections.TryGetValue(e.ContainingSourceUnit.FilePath, out var item))
			{
				if (item is FileTreeItemCollection fileItem)
				{
					// The base Update sets HasItems and schedules the list rebuild on the UI
					// thread.
					fileItem.Update(GlobalCodeNode.GetNode(e));
				}
			}
		}

		private void OnParsedCode(object sender, SourceUnit unit)
		{
			// Both parse notifications funnel into the same AST handler.
			OnAstParsed(sender, unit.Ast);
		}

		private void PharGraphProvider_OnComplete(object sender, ProcessPharFileQueue.Task e)
		{
		}

		bool IAttachedCollectionOwner.Remove(IAttachedCollectionSource collection)
		{
			// Only FileTreeItemCollection instances are tracked, so any other collection returns
			// false.
			return
				collection is FileTreeItemCollection graph
					? _collections.TryRemove(graph.CanonicalName, out var _)
					: false;
		}

		private IAttachedCollectionSource GetOrAdd(IVsHierarchyItem hierarchyItem)
		{
			// The tuple is passed as factory state instead of being captured. Under a race,
			// ConcurrentDictionary may run the factory more than once but stores only one value.
			return _collections.GetOrAdd(hierarchyItem.CanonicalName, (_path, _arg) =>
			{
				return new FileTreeItemCollection(_arg.Item1, _arg.Item2);

			}, (this, hierarchyItem));
		}

		public IAttachedCollectionSource CreateCollectionSource(object item, string relationshipName)
		{
			ThreadHelper.ThrowIfNotOnUIThread(nameof(CreateCollectionSource));

            if (relationshipName == "Contains")
			{
				if (item is IVsHierarchyItem hierarchyItem)
				{
					var identity = hierarchyItem.HierarchyIdentity;

					// Proceeds only for a physical file whose name property can be read and is a
					// string.
					if (HierarchyUtilities.IsPhysicalFile(hierarchyItem.HierarchyIdentity) &&
						identity.NestedHierarchy.GetProperty(identity.NestedItemID, (int)__VSHPROPID.VSHPROPID_Name, out var path) == VSConstants.S_OK &&
						path is string filepath)
					{
						if (SolutionHierarchy.GetInstance().IsPhpFile(filepath))
						{
                            // GetOrAdd only ever stores FileTreeItemCollection, so this cast
                            // yields a collection.
                            var src = GetOrAdd(hierarchyItem) as FileTreeItemCollection;

							// Could be null here when file is not opened
							var info = _projects.TryGetFileInfo(hierarchyItem.CanonicalName);
							if (info != null)
							{
								// When no info is available, the collection is returned empty and
								// is filled later by a parse event.
								src.Update(GlobalCodeNode.GetNode(info.Ast));
							}

							return src;
						}
					}
				}
				else if (item is TreeItem row)
				{
					// A nested row is its own child collection.
					return row;
				}
			}

			return null;
		}

		public IEnumerable<IAttachedRelationship> GetRelationships(object item)
		{
			// The Contains relationship is offered for every item.
			yield return Relationships.Contains;
		}
	}
}
