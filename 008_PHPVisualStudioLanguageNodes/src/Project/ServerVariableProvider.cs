/*
 * Describes the entries of PHP's `$_SERVER` array from one fixed static table that maps each index
 * name to a type name and a description. A single shared instance implements
 * IWellKnownArrayVariableProvider. Callers can ask for the type or the description of one index,
 * or list all known indexes. Lookups use the dictionary's default comparer, so they are
 * case-sensitive: "php_self" is not found, only "PHP_SELF". The table is filled once during static
 * initialization and no member here changes it afterwards.
 */
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.Syntax;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// The entries PHP and the web server put in <c>$_SERVER</c>, with their types and descriptions.
    /// </summary>
    internal sealed class ServerVariableProvider : IWellKnownArrayVariableProvider
    {
        /// <summary>
        /// The one instance callers go through; the private constructor below keeps other code from
        /// creating more, so every caller reads the same shared table.
        /// </summary>
        public static ServerVariableProvider Instance { get; } = new ServerVariableProvider();

        // index -> (type, description)
        static readonly Dictionary<string, (string type, string description)> s_entries = new Dictionary<string, (string, string)>
        {
            { "PHP_SELF", ("string", "The filename of the currently executing script, relative to the document root.") },
            { "argv", ("array", "Array of arguments passed to the script.") },
            { "argc", ("int", "Number of command line parameters passed to the script.") },
            { "GATEWAY_INTERFACE", ("string", "What revision of the CGI specification the server is using.") },
            { "SERVER_ADDR", ("string", "The IP address of the server under which the current script is executing.") },
            { "SERVER_NAME", ("string", "The name of the server host under which the current script is executing.") },
            { "SERVER_SOFTWARE", ("string", "Server identification string, given in the headers when responding to requests.") },
            { "SERVER_PROTOCOL", ("string", "Name and revision of the information protocol via which the page was requested.") },
            { "REQUEST_METHOD", ("string", "Which request method was used to access the page; e.g. 'GET', 'HEAD', 'POST', 'PUT'.") },
            { "REQUEST_TIME", ("int", "The timestamp of the start of the request.") },
            { "REQUEST_TIME_FLOAT", ("float", "The timestamp of the start of the request, with microsecond precision.") },
            { "QUERY_STRING", ("string", "The query string, if any, via which the page was accessed.") },
            { "DOCUMENT_ROOT", ("string", "The document root directory under which the current script is executing.") },
            { "HTTP_ACCEPT", ("string", "Contents of the Accept: header from the current request.") },
            { "HTTP_ACCEPT_CHARSET", ("string", "Contents of the Accept-Charset: header from the current request.") },
            { "HTTP_ACCEPT_ENCODING", ("string", "Contents of the Accept-Encoding: header from the current request.") },
            { "HTTP_ACCEPT_LANGUAGE", ("string", "Contents of the Accept-Language: header from the current request.") },
            { "HTTP_CONNECTION", ("string", "Contents of the Connection: header from the current request.") },
            { "HTTP_HOST", ("string", "Contents of the Host: header from the current request.") },
            { "HTTP_REFERER", ("string", "The address of the page (if any) which referred the user agent to the current page.") },
            { "HTTP_USER_AGENT", ("string", "Contents of the User-Agent: header from the current request.") },
            { "HTTPS", ("string", "Set to a non-empty value if the script was queried through the HTTPS protocol.") },
            { "REMOTE_ADDR", ("string", "The IP address from which the user is viewing the current page.") },
            { "REMOTE_HOST", ("string", "The Host name from which the user is viewing the current page.") },
            { "REMOTE_PORT", ("string", "The port being used on the user's machine to communicate with the web server.") },
            { "REMOTE_USER", ("string", "The authenticated user.") },
            { "REDIRECT_REMOTE_USER", ("string", "The authenticated user if the request is internally redirected.") },
            { "SCRIPT_FILENAME", ("string", "The absolute pathname of the currently executing script.") },
            { "SERVER_ADMIN", ("string", "The value given to the SERVER_ADMIN directive in the web server configuration file.") },
            { "SERVER_PORT", ("string", "The port on the server machine being used by the web server for communication.") },
            { "SERVER_SIGNATURE", ("string", "String containing the server version and virtual host name which are added to server-generated pages, if enabled.") },
            { "PATH_TRANSLATED", ("string", "Filesystem based path to the current script.") },
            { "SCRIPT_NAME", ("string", "Contains the current script's path.") },
            { "REQUEST_URI", ("string", "The URI which was given in order to access this page; for instance, '/index.html'.") },
            { "PHP_AUTH_DIGEST", ("string", "The contents of the Authorization: header sent by the client when doing Digest HTTP authentication.") },
            { "PHP_AUTH_USER", ("string", "The username provided by the user when doing HTTP authentication.") },
            { "PHP_AUTH_PW", ("string", "The password provided by the user when doing HTTP authentication.") },
            { "AUTH_TYPE", ("string", "The authentication type when doing HTTP authentication.") },
            { "PATH_INFO", ("string", "Client-provided pathname information trailing the actual script filename but preceding the query string.") },
            { "ORIG_PATH_INFO", ("string", "Original version of 'PATH_INFO' before processed by PHP.") },
        };

        /// <summary>
        /// Private so that Instance stays the only object of this type.
        /// </summary>
        ServerVariableProvider()
        {
        }

        /// <summary>
        /// A new VariableName is built on each read; the name is given without the dollar sign, and
        /// all indexes in the table belong to this one variable.
        /// </summary>
        public VariableName VariableName => new VariableName("_SERVER");

        /// <summary>
        /// Gets the type column for an index through one dictionary lookup; for example
        /// "REQUEST_TIME" sets typename to "int" and returns true, while "REQUEST_TIME_FLOAT" gives
        /// "float".
        /// </summary>
        public bool TryGetEntryType(string index, out string typename)
        {
            // A null index makes Dictionary.TryGetValue throw ArgumentNullException, so callers
            // must pass a non-null index.
            var found = s_entries.TryGetValue(index, out var entry);
            // On a miss, entry is the default tuple, so typename comes out null and the method
            // returns false; the out value is assigned in both cases.
            typename = entry.type;
            return found;
        }

        /// <summary>
        /// Works like TryGetEntryType but reads the description column of the same table row.
        /// </summary>
        public bool TryGetEntryDescription(string index, out string description)
        {
            // The same lookup rules apply here: case-sensitive, and a null index throws.
            var found = s_entries.TryGetValue(index, out var entry);
            // On a miss the description is null, because the default tuple holds two null strings.
            description = entry.description;
            return found;
        }

        /// <summary>
        /// Exposes the dictionary's key collection directly; Dictionary does not guarantee any
        /// order for enumeration, so callers that need a stable order must sort the keys.
        /// </summary>
        public IEnumerable<string> KnownEntries => s_entries.Keys;
    }
}
