using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

namespace PHP.Publish.RemoteExplorer
{
    /// <summary>
    /// Node of a tree shown in the remote explorer.
    /// </summary>
    internal abstract class TreeNodeModel : ObjectWithProperties
    {
        private bool _isExpanded;
        private bool _isRefreshing;

        public string Name { get; }

        public ObservableCollection<TreeNodeModel> Items { get; } = new ObservableCollection<TreeNodeModel>();

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set
            {
                if (_isRefreshing != value)
                {
                    _isRefreshing = value;
                    OnIsRefreshingChanged();
                }
            }
        }

        /// <summary>
        /// The icon of the node (<see cref="ImageSources"/>).
        /// </summary>
        public ImageSource Image => ImageSources.GetImage(this);

        /// <summary>
        /// Whether files can be dropped on the node.
        /// </summary>
        public virtual bool AllowDrop => false;

        protected TreeNodeModel(string name)
        {
            this.Name = name;
        }

        protected virtual void OnIsRefreshingChanged() => OnPropertyChanged(nameof(IsRefreshing));

        /// <summary>
        /// Has the icons of the node and of all nodes below it drawn again.
        /// </summary>
        public void RefreshImageRecursively()
        {
            OnPropertyChanged(nameof(Image));
            foreach (var item in Items)
            {
                item.RefreshImageRecursively();
            }
        }

        /// <summary>
        /// Whether both nodes stand for the same file or folder.
        /// </summary>
        private static bool IsSameNode(TreeNodeModel a, TreeNodeModel b)
            => a.GetType() == b.GetType() && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Merges <paramref name="newItems"/> into <paramref name="items"/> on the dispatcher: existing
        /// nodes that match a new one are kept (with their loaded content), the others are removed,
        /// and the remaining new nodes are inserted in the order given.
        /// </summary>
        public static async Task AddOrUpdateItems(Dispatcher dispatcher, ObservableCollection<TreeNodeModel> items, IEnumerable<TreeNodeModel> newItems)
        {
            var list = newItems.ToList();
            await dispatcher.InvokeAsync(() =>
            {
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    if (!list.Any(n => IsSameNode(n, items[i])))
                    {
                        items.RemoveAt(i);
                    }
                }

                for (int i = 0; i < list.Count; i++)
                {
                    var existing = items.FirstOrDefault(n => IsSameNode(n, list[i]));
                    if (existing == null)
                    {
                        items.Insert(Math.Min(i, items.Count), list[i]);
                    }
                    else if (items.IndexOf(existing) != i && i < items.Count)
                    {
                        items.Move(items.IndexOf(existing), i);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Placeholder child of a folder not listed yet, so the folder shows an expander.
    /// </summary>
    internal class NullTreeNodeModel : TreeNodeModel
    {
        public NullTreeNodeModel() : base(string.Empty) { }
    }

    internal class FileNodeModel : TreeNodeModel
    {
        public FileNodeModel(string name) : base(name) { }
    }

    internal class FolderNodeModel : TreeNodeModel
    {
        /// <summary>
        /// The folder starts with a <see cref="NullTreeNodeModel"/> placeholder until it is listed.
        /// </summary>
        public FolderNodeModel(string name) : base(name)
        {
            this.Items.Add(new NullTreeNodeModel());
        }
    }

    /// <summary>
    /// Node of the remote site.
    /// </summary>
    internal interface IRemoteNodeModel
    {
        string Name { get; }

        bool OpenEnabled { get; }

        double Opacity { get; }

        string DeleteCommandName { get; }
    }

    /// <summary>
    /// Root of a tree in the remote explorer.
    /// </summary>
    internal abstract class TreeModel : TreeNodeModel
    {
        /// <summary>
        /// Kind of the tree, e.g. "Remote".
        /// </summary>
        public string Kind { get; }

        public virtual string HeaderString => Name;

        public bool IsDisposed { get; protected set; }

        /// <summary>
        /// Number of files in the tree.
        /// </summary>
        public int Count => CountFiles(Items);

        /// <summary>
        /// The publish service of the loaded package.
        /// </summary>
        protected static PhpPublishService PublishService => PhpPublishPackage.Instance.PublishService;

        /// <summary>
        /// A root is shown expanded: its <see cref="TreeNodeModel.Items"/> are the top level of its tree view.
        /// </summary>
        protected TreeModel(string name, string kind) : base(name)
        {
            this.Kind = kind;
            this.IsExpanded = true;
        }

        private static int CountFiles(IEnumerable<TreeNodeModel> items)
            => items.Sum(n => n is FileNodeModel ? 1 : CountFiles(n.Items));

        public abstract Task RefreshAsync(CancellationToken cancellation = default);

        /// <summary>
        /// Removes <paramref name="node"/> wherever it is in the tree; false if it is not there.
        /// </summary>
        public bool TryRemoveTreeNode(TreeNodeModel node) => node != null && TryRemove(Items, node);

        private static bool TryRemove(ObservableCollection<TreeNodeModel> items, TreeNodeModel node)
            => items.Remove(node) || items.Any(n => TryRemove(n.Items, node));
    }
}
