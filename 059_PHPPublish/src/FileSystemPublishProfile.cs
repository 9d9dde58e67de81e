/*
 * Describes a file-system publish target that adds a single setting, the publish URL, to the base
 * profile. Load, Save and CloneDataTo each run the base version first and then handle the
 * "publishUrl" value.
 */
namespace PHP.Publish
{
    /// <summary>
    /// Represents publish profile for FileSystem.
    /// </summary>
    class FileSystemPublishProfile : PublishProfile
    {
        /// <summary>
        /// Gets properties for file path.
        /// </summary>
        public string PublishUrl { get; set; }

        public override PublishProtocol Protocol
        {
            get
            {
                return PublishProtocol.FileSystem;
            }
        }

        public override void Load(ProfileStorage storage)
        {
            base.Load(storage);

            // This key must match the one Save writes, so that a saved URL is read back on the
            // next Load.
            this.PublishUrl = storage.GetPropertyValue("publishUrl", false);
        }

        public override void Save(ProfileStorage storage)
        {
            base.Save(storage);

            storage.SetProperty("publishUrl", this.PublishUrl, false);
        }

        public override void CloneDataTo(PublishProfile profile)
        {
            base.CloneDataTo(profile);

            (profile as FileSystemPublishProfile).PublishUrl = this.PublishUrl;
        }
    }
}
