namespace PHP.Publish
{
    /// <summary>
    /// Settings of one publish target; subclasses add the settings of their <see cref="Protocol"/>.
    /// </summary>
    abstract class PublishProfile
    {
        /// <summary>
        /// Profile name (the profile file name without extension).
        /// </summary>
        public string Name { get; set; }

        public abstract PublishProtocol Protocol { get; }

        public virtual void Load(ProfileStorage storage)
        {
            this.Name = storage.ProfileName;
        }

        public virtual void Save(ProfileStorage storage)
        {
            storage.SetProperty("WebPublishMethod", this.Protocol.ToString(), false);
        }

        public virtual void CloneDataTo(PublishProfile profile)
        {
            profile.Name = this.Name;
        }
    }
}
