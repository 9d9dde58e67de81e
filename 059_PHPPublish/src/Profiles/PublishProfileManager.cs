/*
 * Finds, loads and saves the publish profiles kept as "*.pubxml" files in the project's "Build
 * Scripts" folder, and makes the publisher that matches a loaded profile. LoadProfile reads
 * "WebPublishMethod" through a ProfileStorage to pick the profile type, then lets that type read
 * its own settings. SaveProfile goes the other way: the profile sets its properties before the
 * storage writes its files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PHP.Publish
{
    /// <summary>
    /// Publish profiles of one project: the "*.pubxml" files in the project's "Build Scripts" folder.
    /// </summary>
    class PublishProfileManager
    {
        private const string ProfileExtension = ".pubxml";

        public IPhpPublishableProject Project { get; }

        public string ProfilesFolder => Path.Combine(Project.ProjectFolder, "Build Scripts");

        public PublishProfileManager(IPhpPublishableProject project)
        {
            this.Project = project ?? throw new ArgumentNullException(nameof(project));
        }

        public IEnumerable<string> GetAllProfileNames()
        {
            // Names are file names without extension, sorted ordinally ignoring case, so "beta"
            // comes before "Prod". With no folder the list is empty rather than an error.
            return Directory.Exists(ProfilesFolder)
                ? Directory.GetFiles(ProfilesFolder, "*" + ProfileExtension).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }

        public IEnumerable<PublishProfile> LoadAllProfiles()
        {
            // Profiles whose method is not known load as null and are dropped, so there can be
            // fewer profiles than names.
            return GetAllProfileNames().Select(LoadProfile).Where(p => p != null).ToList();
        }

        /// <summary>
        /// Loads the named profile; null if there is no such profile or its "WebPublishMethod" is not known.
        /// </summary>
        public PublishProfile LoadProfile(string name)
        {
            var path = Path.Combine(ProfilesFolder, name + ProfileExtension);
            if (!File.Exists(path))
            {
                return null;
            }

            var storage = new ProfileStorage(path);
            PublishProfile profile;
            // Parsing ignores case, so "ftp" gives FTP. A missing property gives null and falls to
            // the default, and a number such as "7" parses but matches no case; both return null.
            switch (Enum.TryParse(storage.GetPropertyValue("WebPublishMethod", false), true, out PublishProtocol protocol) ? protocol : (PublishProtocol?)null)
            {
                case PublishProtocol.FileSystem: profile = new FileSystemPublishProfile(); break;
                case PublishProtocol.FTP: profile = new FtpPublishProfile(); break;
                default: return null;
            }

            profile.Load(storage);
            return profile;
        }

        public void SaveProfile(PublishProfile profile)
        {
            var storage = new ProfileStorage(Path.Combine(ProfilesFolder, profile.Name + ProfileExtension));
            profile.Save(storage);
            storage.Save();
        }

        /// <summary>
        /// Creates the publisher of the profile's protocol; the caller opens and closes it.
        /// </summary>
        public IPublisher CreatePublisher(PublishProfile profile, PublishLogger logger)
        {
            switch (profile)
            {
                case FileSystemPublishProfile fileSystem: return new FileSystemPublisher(fileSystem);
                case FtpPublishProfile ftp: return new FtpPublisher(ftp);
                default: throw new NotSupportedException(profile.Protocol.ToString());
            }
        }
    }
}
