/*
 * Keeps FTP-specific publish settings, passive mode and security mode, on top of the base FTP
 * profile. Load and Save run the base version first. Load then reads overrides from the profile
 * project, Save writes them through the storage, and CloneDataTo copies both to another FTP
 * profile.
 */
using System;
using PHP.Publish.Security;
using Microsoft.Build.Evaluation;
using System.Globalization;

namespace PHP.Publish
{
    class FtpPublishProfile : BaseFtpPublishProfile
    {
        public bool PassiveMode { get; set; }

        public FtpSecurity Security { get; set; }

        public override PublishProtocol Protocol
        {
            get
            {
                return PublishProtocol.FTP;
            }
        }

        public FtpPublishProfile()
        {
            // Load keeps this default when the stored value is empty or is not a valid bool.
            this.PassiveMode = true;
        }

        public override void Load(ProfileStorage storage)
        {
            // Base settings
            base.Load(storage);

            var project = storage.GetProfileProject(true);

            // Overridden settings
            var b = project.GetPropertyValue("FtpPassiveMode");
            bool pb;

            if (!string.IsNullOrEmpty(b))
            {
                if (bool.TryParse(b, out pb))
                {
                    this.PassiveMode = pb;
                }
            }

            b = project.GetPropertyValue("FtpSecurity");

            // A missing or unknown name fails to parse, which leaves Security at its current
            // value.
            if (Enum.TryParse(b, out FtpSecurity securityMode))
            {
                this.Security = securityMode;
            }
        }

        public override void Save(ProfileStorage storage)
        {
            // Base settings
            base.Save(storage);

            // Overridden settings
            storage.SetProperty("FtpPassiveMode", this.PassiveMode.ToString(CultureInfo.InvariantCulture), false);
            // Both values are written as text that the TryParse calls in Load read back.
            storage.SetProperty("FtpSecurity", Enum.GetName(typeof(FtpSecurity), this.Security), false);
        }

        public override void CloneDataTo(PublishProfile profile)
        {
            base.CloneDataTo(profile);
            (profile as FtpPublishProfile).Security = this.Security;
            (profile as FtpPublishProfile).PassiveMode = this.PassiveMode;
        }
    }
}
