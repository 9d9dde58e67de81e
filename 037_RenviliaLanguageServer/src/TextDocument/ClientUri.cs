namespace Renvilia.LanguageServer.TextDocument
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Abstract representation of URI.
    /// Implements comparing and pattern equality that match the standard URI in several ways.
    /// </summary>
    public struct ClientUri : IEquatable<ClientUri>
    {
        public ClientUri(string uri)
        {
            // let Uri parse and normalize the URI,
            // but unescape common characters (Uri.UnescapeDataString)
            if (uri.IndexOf('?') >= 0
                && System.Uri.TryCreate(uri, UriKind.Absolute, out var puri))
            {
                uri = puri.ToString();
            }
            else
            {
                // for compatibility:
                // sometimes, client can send invalid URI that contains ':' or anything that the Uri doesn't like,
                // in such cases we just unescape most common characters in the URI string:
                uri = System.Uri.UnescapeDataString(uri);
            }

            //
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
        }

        /// <summary>
        /// Text document URI. In invariant culture.
        /// </summary>
        public string Uri { get; private set; }

        /// <summary>
        /// Comparer for client URI's.
        /// </summary>
        public static StringComparer UriStringComparer => StringComparer.InvariantCultureIgnoreCase;

        /// <summary>
        /// Creates new URI by directly assigning the <see cref="Uri"/> so no parsing is done. Useful in migration stages.
        /// </summary>
        public static ClientUri CreateRaw(string uri) => new() { Uri = uri };

        /// <summary>
        /// Gets the canonical file URI without query.
        /// </summary>
        /// <param name="path">The local file path.</param>
        /// <returns>Returns <see cref="ClientUri"/>.</returns>
        public static ClientUri FromLocalPath(string path)
        {
            if (path[0] != '/') path = $"/{path}";
            return CreateRaw("file://" + path.Replace('\\', '/'));
        }

        /// <summary>
        /// Gets the original URI string.
        /// </summary>
        public override string ToString() => Uri;

        /// <summary>
        /// The default struct value has a null Uri. Of the members shown, only IsEmpty, GetHashCode
        /// and Equals handle a null Uri.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Uri);

        public bool IsUntitled => Uri.StartsWith("untitled:", StringComparison.Ordinal);

        public bool IsLocal => Uri.StartsWith("file://", StringComparison.Ordinal);

        /// <summary>
        /// Gets the local filesystem path of the URI.
        /// </summary>
        public bool TryGetLocalPath([NotNullWhen(true)] out string path)
        {
            if (Uri.StartsWith("file://", StringComparison.Ordinal))
            {
                var s = Uri.AsSpan("file://".Length);

                // A Windows drive path loses its leading slash, so "/C:/x" becomes "C:/x".
                if (s.Length > 3 && s[0] == '/' && s[2] == ':' && char.IsLetter(s[1]))
                {
                    // Windows drive
                    s = s.Slice(1);
                }

                // remove query and fragment
                var query = s.IndexOfAny('?', '#');
                // The query and fragment are cut off at the first '?' or '#'.
                s = query < 0 ? s : s.Slice(0, query);

                //
                path = s.ToString();
                return true;
            }

            //
            path = null;
            return false;
        }

        public static implicit operator ClientUri(string uri) => new ClientUri(uri);

        #region Equality

        /// <summary>
        /// Hashing uses the same case-insensitive comparer as Equals, so URIs that are equal get
        /// equal hashes.
        /// </summary>
        public override int GetHashCode() => Uri is null ? 0 : UriStringComparer.GetHashCode(Uri);

        public bool Equals(ClientUri other) => UriStringComparer.Equals(this.Uri, other.Uri);

        #endregion
    }
}
