namespace PHP.Publish
{
    /// <summary>
    /// Settings shared by profiles that publish to an FTP server.
    /// </summary>
    abstract class BaseFtpPublishProfile : PublishProfile
    {
        /// <summary>
        /// Server URL, e.g. "ftp://host/path".
        /// </summary>
        public string PublishUrl { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Kept in the user's own file of the profile.
        /// </summary>
        public string Password { get; set; }

        public override void Load(ProfileStorage storage)
        {
            base.Load(storage);

            this.PublishUrl = storage.GetPropertyValue("publishUrl", false);
            this.UserName = storage.GetPropertyValue("UserName", false);
            this.Password = storage.GetPropertyValue("Password", true);
        }

        public override void Save(ProfileStorage storage)
        {
            base.Save(storage);

            storage.SetProperty("publishUrl", this.PublishUrl, false);
            storage.SetProperty("UserName", this.UserName, false);
            storage.SetProperty("Password", this.Password, true);
        }

        public override void CloneDataTo(PublishProfile profile)
        {
            base.CloneDataTo(profile);

            var ftp = (BaseFtpPublishProfile)profile;
            ftp.PublishUrl = this.PublishUrl;
            ftp.UserName = this.UserName;
            ftp.Password = this.Password;
        }
    }
}
