/*
 * Implements the publisher contract over FTP, one FtpWebRequest per remote action, each built from
 * the profile's settings and addressed by a URI below a root fixed at construction. Listing turns
 * UNIX or DOS listing lines into names with folder flags. Downloading and deleting walk folders by
 * listing each one and recursing into its entries, while uploading first creates the target folder
 * chain one segment at a time. A cancellation token aborts the request in flight. OpenAsync only
 * probes the server and CloseAsync does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using PHP.Publish.Security;

namespace PHP.Publish
{
    /// <summary>
    /// Publishes to an FTP server through <see cref="FtpWebRequest"/>; remote paths are below the profile's URL.
    /// </summary>
    class FtpPublisher : IPublisher
    {
        private readonly FtpPublishProfile _profile;
        private readonly Uri _root;

        public FtpPublisher(FtpPublishProfile profile)
        {
            _profile = profile;
            _root = new Uri(profile.PublishUrl.TrimEnd('/') + "/");
        }

        private Uri GetUri(string relativeDir, string name = "")
        {
            // Empty parts are dropped, backslashes become slashes and edge slashes are trimmed, so
            // ("\a\b\", "c.php") gives "a/b/c.php". With both parts empty the path is "" and the
            // root itself comes back.
            var path = string.Join("/", new[] { relativeDir, name }.Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Replace('\\', '/').Trim('/')));
            return new Uri(_root, path);
        }

        private FtpWebRequest CreateRequest(Uri uri, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.UsePassive = _profile.PassiveMode;
            // Only the Explicit setting turns SSL on; any other value leaves it off.
            request.EnableSsl = _profile.Security == FtpSecurity.Explicit;
            // Binary mode moves the bytes unchanged, which the byte-for-byte comparison of
            // downloaded copies depends on.
            request.UseBinary = true;
            // Without a user name no credentials are set and the request keeps its defaults.
            if (!string.IsNullOrEmpty(_profile.UserName))
            {
                request.Credentials = new NetworkCredential(_profile.UserName, _profile.Password);
            }

            return request;
        }

        private async Task<FtpWebResponse> SendAsync(Uri uri, string method, CancellationToken cancellation)
        {
            var request = CreateRequest(uri, method);
            // The registration aborts the request if the token fires while waiting. It is disposed
            // once the response arrives, so a later cancellation cannot abort a finished request.
            // The caller owns the returned response and must dispose it.
            using (cancellation.Register(request.Abort))
            {
                return (FtpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Checks the connection by listing the root folder.
        /// </summary>
        public async Task OpenAsync(CancellationToken cancellation)
        {
            // Sends a print-working-directory command and disposes the reply at once. Only success
            // matters, since a failure surfaces as an exception.
            using (await SendAsync(_root, WebRequestMethods.Ftp.PrintWorkingDirectory, cancellation).ConfigureAwait(false)) { }
        }

        public Task CloseAsync(CancellationToken cancellation) => Task.CompletedTask;

        public async Task<IEnumerable<PublishFileInfo>> ListFilesAsync(string relativeDir, CancellationToken cancellation)
        {
            var uri = GetUri(relativeDir);
            // A listing URI needs a trailing slash to name the folder itself. For the root the
            // path already ends with "/".
            if (!uri.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
            {
                uri = new Uri(uri.AbsoluteUri + "/");
            }

            var result = new List<PublishFileInfo>();
            using (var response = await SendAsync(uri, WebRequestMethods.Ftp.ListDirectoryDetails, cancellation).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Skipping "." and ".." keeps the recursive walks from looping back into the
                    // same or the parent folder.
                    if (TryParseListLine(line, out var name, out var isFolder) && name != "." && name != "..")
                    {
                        // The local path is left null; callers that download fill it in.
                        result.Add(new PublishFileInfo(null, name, isFolder));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parses a line of a UNIX ("drwxr-xr-x 1 owner group 0 Jan 1 00:00 name") or a DOS
        /// ("01-01-20 12:00AM &lt;DIR&gt; name") directory listing.
        /// </summary>
        private static bool TryParseListLine(string line, out string name, out bool isFolder)
        {
            // Limiting the split to 9 fields keeps spaces inside the name, which is the ninth
            // field. A first character of 'd', '-' or 'l' marks UNIX permissions, and links ('l')
            // are treated as files.
            var parts = line.Split(new[] { ' ' }, 9, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 9 && (line[0] == 'd' || line[0] == '-' || line[0] == 'l'))
            {
                isFolder = line[0] == 'd';
                name = parts[8];
                return true;
            }

            // DOS lines split into date, time, "<DIR>" or size, and name, with any spaces kept in
            // the fourth field.
            parts = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 4)
            {
                isFolder = parts[2] == "<DIR>";
                name = parts[3];
                return true;
            }

            name = null;
            isFolder = false;
            return false;
        }

        public async Task<bool> GetFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation)
        {
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                if (file.IsFolder)
                {
                    // For example, relativeDir "a/" and folder "b" give "a/b". An empty
                    // relativeDir gives just "b".
                    var dir = string.IsNullOrEmpty(relativeDir) ? file.Name : relativeDir.TrimEnd('/') + "/" + file.Name;
                    // The local folder is created before listing, so an empty remote folder still
                    // appears locally.
                    Directory.CreateDirectory(file.FullPath);
                    var children = (await ListFilesAsync(dir, cancellation).ConfigureAwait(false))
                        .Select(c => new PublishFileInfo(Path.Combine(file.FullPath, c.Name), c.Name, c.IsFolder));
                    // A false from a subfolder stops the walk and is passed up.
                    if (!await GetFilesAsync(dir, children.ToList(), cancellation).ConfigureAwait(false))
                    {
                        return false;
                    }
                }
                else
                {
                    // Makes sure the local parent folder exists before File.Create writes the
                    // file.
                    Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath));
                    using (var response = await SendAsync(GetUri(relativeDir, file.Name), WebRequestMethods.Ftp.DownloadFile, cancellation).ConfigureAwait(false))
                    using (var source = response.GetResponseStream())
                    using (var target = File.Create(file.FullPath))
                    {
                        await source.CopyToAsync(target, 81920, cancellation).ConfigureAwait(false);
                    }
                }
            }

            return true;
        }

        public async Task<bool> DeleteFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation)
        {
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                if (file.IsFolder)
                {
                    var dir = string.IsNullOrEmpty(relativeDir) ? file.Name : relativeDir.TrimEnd('/') + "/" + file.Name;
                    var children = await ListFilesAsync(dir, cancellation).ConfigureAwait(false);
                    // Contents are removed first because FTP servers commonly refuse to remove a
                    // folder that is not empty.
                    await DeleteFilesAsync(dir, children.ToList(), cancellation).ConfigureAwait(false);
                    using (await SendAsync(GetUri(dir), WebRequestMethods.Ftp.RemoveDirectory, cancellation).ConfigureAwait(false)) { }
                }
                else
                {
                    using (await SendAsync(GetUri(relativeDir, file.Name), WebRequestMethods.Ftp.DeleteFile, cancellation).ConfigureAwait(false)) { }
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the folder and its parents; a folder that exists already answers with an error,
        /// which is ignored.
        /// </summary>
        private async Task MakeDirectoryAsync(string relativeDir, CancellationToken cancellation)
        {
            var path = string.Empty;
            foreach (var part in relativeDir.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // For "a\b/c" the loop sends MakeDirectory for "a", then "a/b", then "a/b/c", so
                // parents exist before children.
                path = path.Length == 0 ? part : path + "/" + part;
                try
                {
                    // Only a reply of ActionNotTakenFileUnavailable is swallowed. Any other
                    // failure propagates to the caller.
                    using (await SendAsync(GetUri(path), WebRequestMethods.Ftp.MakeDirectory, cancellation).ConfigureAwait(false)) { }
                }
                catch (WebException ex) when (ex.Response is FtpWebResponse response && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                }
            }
        }

        public async Task<bool> PutFilesAsync(string relativeDir, IEnumerable<PublishFileInfo> files, CancellationToken cancellation)
        {
            // The folder chain is created once per call, before any upload.
            await MakeDirectoryAsync(relativeDir, cancellation).ConfigureAwait(false);
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                // SendAsync is not used here because the body must be written to the request
                // stream before the response is requested.
                var request = CreateRequest(GetUri(relativeDir, file.Name), WebRequestMethods.Ftp.UploadFile);
                using (cancellation.Register(request.Abort))
                {
                    using (var source = File.OpenRead(file.FullPath))
                    using (var target = await request.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        // The request stream is closed by its using block before the response is
                        // awaited, which completes the transfer.
                        await source.CopyToAsync(target, 81920, cancellation).ConfigureAwait(false);
                    }

                    // The response is awaited while the registration is still active, so
                    // cancelling can still abort a slow server acknowledgement.
                    using (await request.GetResponseAsync().ConfigureAwait(false)) { }
                }
            }

            return true;
        }
    }
}
