using Renvilia.PHP.Nodes;
using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Threading.Tasks;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Shell.Interop;
using System.Collections.Specialized;

namespace PHP.VisualStudio.Language.Progression.FileTree
{
    /// <summary>
    /// Manages collection of items for a &lt;see cref="TSource"/&gt;.
    /// Keeps the list sorted and updates order when item changes.
    /// Invokes <see cref="INotifyCollectionChanged"/> notifications for each added/removed item.
    /// We should <c>Dispose()</c> when removed from parent.
    /// </summary>
    internal abstract class TreeItemCollection<TSource> : IAttachedCollectionSource, INotifyPropertyChanged, INotifyCollectionChanged, IEnumerable<TreeItem>, IComparer<TreeItem>, IDisposable
		where TSource : class
	{
		/// <summary>
		/// A default list means children were never requested; an empty one means they were built
		/// and there are none.
		/// </summary>
		private Renvilia.PHP.ControlFlow.Collections.ValueList<TreeItem> _items; //'default' if not initialized, empty if no items
		private bool _hasItems;

		public abstract IAttachedCollectionOwner Owner { get; }

		protected abstract INotifyPropertyChanged SourceItem { get; }

		protected abstract bool HasItemsInternal(TSource source);

		protected abstract void GetItems(TSource source, List<TreeItem> list);

		/// <summary>
		/// Called by derived class, after it is constructed, initializes this instance.
		/// </summary>
		protected void Initialize()
		{
			// Derived constructors call this last, after SourceItem can be resolved.
			this.SourceItem.PropertyChanged += HierarchyItem_PropertyChanged;
		}

		/// <summary>
		/// Called when this instance is removed from parent (e.g. project unloaded) or parent is disposed (also when removed).
		/// </summary>
		public void Dispose()
		{
			// Unsubscribes first so no further property change can trigger work on a disposed
			// collection.
			this.SourceItem.PropertyChanged -= HierarchyItem_PropertyChanged;
			this.Owner?.Remove(this);

			// tell listeners (e.g TreeViewModel) not to listen any longer
			this.CollectionChanged = null;
		}

		#region IComparer<TreeItem>

		public virtual int Compare(TreeItem x, TreeItem y)
		{
			// Case-insensitive by display text; two members whose names differ only in case
			// compare equal and are merged by the diff.
			return StringComparer.InvariantCultureIgnoreCase.Compare(x.Text, y.Text); // default sorting by name
		}

        /// <summary>
		/// Called from derived class, updates data.
		/// </summary>
		public virtual void Update(TSource node)
		{
			// HasItems is set synchronously so the expand arrow updates at once, while the list
			// itself is rebuilt later on the UI thread.
			this.HasItems = this.HasItemsInternal(node);

			this.UpdateList(node);
		}

		private void UpdateList(TSource source)
		{
			// But we have to do some heavy work in regardless of HasItems property,
			// because it might be changed in UI thread.

			// Synchronize so that when two (two calls on two diffrent tasks) UpdateList are called,
			// updating task doesn't interfere with instance's internal state.

			if (!this.HasItems && _items.Count == 0)
			{
				// nothing to do:
				return;
			}

			// Runs on a background task that then hops to the main thread, so callers on any
			// thread return immediately.
			Task.Run(async () =>
			{
				// let UI Thread access, get the 'this.HasItems' and add to tree control
				await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                lock (this)
                {
					// HasItems is read again here because it may have changed between scheduling
					// and running.
					if (this.HasItems)
					{
                        // The pooled list is returned when the scope ends, so it must not be kept
                        // past UpdateListNoLock.
                        using (Renvilia.PHP.DocComments.ObjectPool.ListPool<TreeItem>.Scoped(out var nodes))
                        {
							// Obtain items under lock to prevent concurency issues on this (update, iterate)
                            this.GetItems(source, nodes);

                            this.UpdateListNoLock(nodes);
                        }
					}
					else
					{
                        this.ClearNoLock();
                    }
                }
            });
		}

		/// <summary>
		/// Merges a sorted new list into the sorted current list, raising one Add or Remove per
		/// change so the tree keeps expanded rows that still exist.
		/// </summary>
		private void UpdateListNoLock(List<TreeItem> newitems)
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateListNoLock));

			// Sort and diff the new items with what is already here

			// Sort in place
			newitems.Sort(this);

			// Example: old [a, c], new [b, c]: a is less than b so a is removed, b is inserted at
			// 0, then c matches and is updated.
			int oi = 0; // index into old list
			for (int i = 0; i < newitems.Count; i++)
			{
				var item = newitems[i];

				// Item is new and should be added to the end // DIFF: nextitems[i] > list[oi++]
				if (oi >= _items.Count)
				{
					_items.Add(item);
					this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, oi));
					oi++;
					continue;
				}

				var diff = this.Compare(_items[oi], item);
				if (diff == 0)
				{
					// Diff in the same items
					//Update and release nextitems[i]
					_items[oi].Update(item);
					// The matching new item is only a carrier of fresh data; the old row stays in
					// the list, so the new one is disposed.
					item.Dispose();

					oi++;
				}
				else if (diff < 0)
				{   
					// Item list[oi] is no longer current and should be removed // DIFF: nextitems[i] > list[oi++]
					_items.RemoveAt(oi, out var changed);
					// Disposing detaches the removed row from events before listeners are told of
					// the removal.
					changed.Dispose();
					this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, changed, oi));

					// nextitems[i] is still greater, add it to the end
					i--;
				}
				else
				{
					// Item list[oi] is new and should be added here 
					_items.Insert(oi, item);
					this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, oi));

					oi++;
				}
			}

			// remove the rest
			while (_items.Count > oi)
			{
				// Removing from the end keeps each reported index equal to the remaining count.
				_items.RemoveAt(_items.Count - 1, out var lastremoved);
				lastremoved.Dispose();
				this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, lastremoved, _items.Count));
			}
		}

		private void ClearNoLock()
		{
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(ClearNoLock));

			if (_items.Count != 0)
			{
				_items.Clear();
				// One Reset is raised instead of a Remove per item; removed rows are not disposed
				// here.
				CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			}
		}

		private void HierarchyItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ISupportDisposalNotification.IsDisposed))
			{
				// our underlying item has been deleted and V* system wants us to dispose ourselves
				if ((this.SourceItem as ISupportDisposalNotification)?.IsDisposed == true)
				{
					// Disposes only when the source reports it is actually disposed, not on every
					// IsDisposed notification.
					this.Dispose();
				}
			}
		}

		/// <summary>
		/// Lazily initializes when asked, returns a collection of &lt;see cref="TreeItem"/&gt; instances.
		/// </summary>
		object IAttachedCollectionSource.SourceItem => this.SourceItem;

		// note, PropertyChanged and CollectionChanged is different on THREADs, use JoinableTask to synchronize, e.g. GetItems

		#endregion

		#region HasItems

		/// <summary>
		/// If has items, the Node should have '+' button to expand
		/// </summary>
		public bool HasItems
		{
			get { return _hasItems; }
			set
			{
				if (_hasItems != value)
				{
					_hasItems = value;
					this.RaisePropertyChanged(nameof(this.HasItems));
				}
			}
		}

		#endregion

		#region INotifyPropertyChanged (when IsDisposed?)

		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		#endregion

		#region IEnumerable, INotifyCollectionChanged

		public IEnumerable Items => this;

		IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

		public IEnumerator<TreeItem> GetEnumerator()
		{
			// for TreeControl, returns items in sorted order, keep items in sync

			// get items lazily		
			if (this.HasItems && _items.IsDefault)	// uninitialized, but may have
			{
				if (this is TSource source)
				{
					this.Update(source);
				}
			}

			// Update fills the list asynchronously, so this first enumeration may still be empty;
			// later additions arrive as CollectionChanged events.
			return _items.AsReadOnly().GetEnumerator();
		}

		public event NotifyCollectionChangedEventHandler CollectionChanged;

		#endregion
	}
}
