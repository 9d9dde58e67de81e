/*
 * Base for table data sources: it gets the table manager for one table identifier from the
 * provider once, in the constructor. Subclasses add or remove sources through it, with the column
 * list they supply.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Shell.TableManager;

namespace PHP.VisualStudio.Language.Navigation.TableDataSource
{
    abstract class AbstractTable
    {
        readonly ITableManagerProvider _provider;

        internal ITableManager TableManager { get; }

        internal abstract IReadOnlyCollection<string> Columns { get; }

        protected AbstractTable(ITableManagerProvider provider, string tableIdentifier)
        {
            // A null provider throws before the table manager is looked up.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));

            this.TableManager = provider.GetTableManager(tableIdentifier);
        }

        protected bool RemoveTableSource(ITableDataSource source)
        {
            return this.TableManager.RemoveSource(source);
        }

        protected void AddTableSource(ITableDataSource source)
        {
            // Columns is read at each AddTableSource call, so the subclass must supply it by then.
            this.TableManager.AddSource(source, this.Columns);
        }
    }
}
