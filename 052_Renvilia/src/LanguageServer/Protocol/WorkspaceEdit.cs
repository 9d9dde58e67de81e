/*
 * Builds and merges workspace edits, which hold a per-uri map of text edits, a list of document
 * changes and a map of change annotations. Add folds another edit into this one and skips empty
 * source collections. When this side has no collection, it adopts the other edit's collection
 * object by reference; otherwise it merges the entries. Text edits for the same uri are combined
 * by Merge, which drops duplicates.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using PHP.VisualStudio.Language.Nodes;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.LanguageServer;

namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Represents workspace edit, possibly consisting of multiple files and document changes.
    /// </summary>
    public sealed class WorkspaceEdit
    {
        /// <summary>
        /// Uri keys use the invariant-culture comparer, which is case-sensitive, so uris that
        /// differ only in case stay separate entries.
        /// </summary>
        private static System.StringComparer UriComparer => System.StringComparer.InvariantCulture;

        public WorkspaceEdit() { }

        public WorkspaceEdit(string uri, params TextEdit[] edits)
        {
            Changes = new Dictionary<string, TextEdit[]>(capacity: 1, comparer: UriComparer) { { uri, edits } };
        }

        /// <summary>
        /// The params array itself becomes DocumentChanges, and Changes stays null.
        /// </summary>
        public WorkspaceEdit(params object[] documentChanges)
        {
            Changes = null;
            DocumentChanges = documentChanges;
        }

        /// <summary>
        /// Moves parameter <paramref name="a"/> into this instance.
        /// </summary>
        public WorkspaceEdit Add(WorkspaceEdit a)
        {
            if (a != null)
            {
                if (a.Changes != null && a.Changes.Count != 0)
                {
                    if (Changes == null)
                    {
                        // The other edit's dictionary is taken over by reference, so later merges
                        // into this instance also change that dictionary.
                        Changes = a.Changes;
                    }
                    else
                    {
                        foreach (var change in a.Changes)
                        {
                            Add(change.Key, change.Value);
                        }
                    }
                }

                if (a.DocumentChanges != null && a.DocumentChanges.Count != 0)
                {
                    if (DocumentChanges == null)
                    {
                        DocumentChanges = a.DocumentChanges;
                    }
                    else
                    {
                        // A read-only or fixed-size list such as an array is copied into a growable list first.
                        if (DocumentChanges.IsReadOnly)
                            DocumentChanges = new List<object>(DocumentChanges);
                        DocumentChanges.AddRange(a.DocumentChanges);
                    }
                }

                if (a.ChangeAnnotations != null && a.ChangeAnnotations.Count != 0)
                {
                    if (ChangeAnnotations == null)
                    {
                        ChangeAnnotations = a.ChangeAnnotations;
                    }
                    else
                    {
                        foreach (var annostation in a.ChangeAnnotations)
                        {
                            // TryAdd keeps the existing annotation when both edits use the same
                            // id, and the incoming annotation is dropped.
                            ChangeAnnotations.TryAdd(annostation.Key, annostation.Value);
                        }
                    }
                }
            }

            return this;
        }

        void Add(string a, TextEdit[] b)
        {
            // Null or empty edit arrays leave Changes untouched, so no uri ends up mapped to
            // nothing.
            if (b == null || b.Length == 0)
                return;

            if (Changes == null)
                Changes = new Dictionary<string, TextEdit[]>(capacity: 1, comparer: UriComparer);

            // For a uri that is already present, the old and new arrays are merged and the result
            // replaces the entry.
            if (Changes.TryGetValue(a, out var changes))
            {
                b = Merge(changes, b);
            }

            Changes[a] = b;
        }

        static TextEdit[] Merge(TextEdit[] a, TextEdit[] b)
        {
            if (b == null || b.Length == 0)
                return a;
            if (a == null || a.Length == 0)
                return b;

            using (ListPool<TextEdit>.Scoped(out var newchanges))
            {
                newchanges.AddRange(a);
                for (var i = 0; i < b.Length; i++)
                {
                    // Array.IndexOf compares with Equals, so an edit from b that is already in a
                    // is skipped; for example, a = [e1, e2] and b = [e2, e3] give [e1, e2, e3].
                    if (System.Array.IndexOf(a, b[i]) < 0)
                    {
                        newchanges.Add(b[i]);
                    }
                }

                // If nothing new was added, the original array a is returned without a copy; for
                // example, b = [e1] against a = [e1, e2] returns a itself.
                return (newchanges.Count == a.Length) ? a : newchanges.ToArray();
            }
        }

        [JsonPropertyName("changes")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public Dictionary<string, TextEdit[]> Changes { get; set; }

        [JsonPropertyName("documentChanges")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public IList<object> DocumentChanges { get; set; }

        [JsonPropertyName("changeAnnotations")]
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public Dictionary<string, ChangeAnnotation> ChangeAnnotations { get; set; }
    }
}
