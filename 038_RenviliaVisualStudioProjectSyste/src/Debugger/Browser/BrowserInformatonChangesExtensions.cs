/*
 * Compares and queries browser-selection data in which SelectedItem holds several names joined by
 * a NUL character. GetChanges reports separately whether the selection string and the browser list
 * differ between two snapshots. SplitSelection breaks the selection into names and drops empty
 * pieces, and the three query methods build on it. IsSelectedBrowser matches against any entry,
 * while the other two count only entries that also appear in WebBrowsers, so other items in the
 * selection are ignored.
 */
using Microsoft.VisualStudio.Web.Application;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser
{
    static class BrowserInformatonChangesExtensions
    {
        public const string SelectionSeparator = "\0";
        /// <summary>
        /// Character-array form of SelectionSeparator, cached so each Split call reuses it; the two
        /// must hold the same character.
        /// </summary>
        readonly static char[] _selectionSeparatorArray = new char[] { '\0' };

        /// <summary>
        /// Compares both, <c>null</c> and empty instances are considered the same (thus no changes).
        /// </summary>
        public static BrowserInformatonChanges GetChanges(this IBrowserInformation newInfo, IBrowserInformation oldInfo)
        {
            BrowserInformatonChanges changes = new BrowserInformatonChanges();

            // Interfaces cannot overload ==, so this is a reference check; two nulls also land
            // here and report no changes.
            if (newInfo == oldInfo)
                return changes; // not changes, these are the same instances

            // Exactly one side is null, so both flags are set without inspecting the other side.
            if (newInfo == null || oldInfo == null)
            {
                changes.SelectionChanged = true;
                changes.WebBrowsersChanged = true;
                return changes;
            }
            Debug.Assert(newInfo != null && oldInfo != null);

            changes.SelectionChanged = !String.Equals(newInfo.SelectedItem, oldInfo.SelectedItem, StringComparison.Ordinal);
            // Browser lists are compared through AreEqual with ordinal, case-sensitive string
            // comparison.
            changes.WebBrowsersChanged = !newInfo.WebBrowsers.AreEqual(oldInfo.WebBrowsers, StringComparer.Ordinal);

            return changes;
        }

        public static bool IsSelectedBrowser(this IBrowserInformation info, string browserName)
        {
            // An empty selection short-circuits to false without splitting.
            if (string.IsNullOrEmpty(info.SelectedItem))
                return false;

            return SplitSelection(info.SelectedItem)
                .Any(s => String.Equals(s, browserName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Gets value indicating more than one browser is selected.
        /// It ignores fake item: %path of the selected item.
        /// </summary>
        public static bool ContainsMultipleWebBrowsersInSelection(this IBrowserInformation info)
        {
            int countBrowsers = 0;

            if (!string.IsNullOrEmpty(info.SelectedItem))
            {
                var selectedItems = SplitSelection(info.SelectedItem);

                // A single entry can never count more than one browser, so the scan is skipped.
                if (selectedItems.Length > 1)
                {
                    foreach (var itemName in selectedItems)
                    {
                        // Example: selection "Chrome\0Edge\0x" with WebBrowsers [Chrome, Edge]
                        // counts Chrome, then Edge, and stops at 2; "x" is never examined.
                        if (info.WebBrowsers.Any(s => String.Equals(s, itemName, StringComparison.Ordinal)))
                        {
                            countBrowsers++;

                            if (countBrowsers > 1)
                                break; // we got >1
                        }
                    }
                }
            }

            return countBrowsers > 1;
        }

        /// <summary>
        /// Gets browsers in order as they appear in <see cref="IBrowserInformation.SelectedItem"/>.
        /// </summary>
        public static List<string> GetSelectedWebBrowsers(this IBrowserInformation info)
        {
            var selected = new List<string>();

            if (!string.IsNullOrEmpty(info.SelectedItem))
            {
                var selectedItems = SplitSelection(info.SelectedItem);

                foreach (var itemName in selectedItems)
                {
                    // Selection order is kept, and a name repeated in the selection is added once
                    // per occurrence.
                    if (info.WebBrowsers.Any(s => String.Equals(s, itemName, StringComparison.Ordinal)))
                    {
                        selected.Add(itemName);
                    }
                }
            }

            return selected;
        }

        public static string[] SplitSelection(this string selectedBrowsers)
        {
            // RemoveEmptyEntries turns "\0Chrome\0\0Edge" into [Chrome, Edge], so leading or
            // doubled separators yield no empty names.
            return selectedBrowsers.Split(_selectionSeparatorArray, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    class BrowserInformatonChanges
    {
        public bool SelectionChanged { get; set; }

        public bool WebBrowsersChanged { get; set; }
    }

    
}
