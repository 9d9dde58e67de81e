using System;
using System.Collections.ObjectModel;
using System.Linq;
using PHP.Publish.Security;

namespace PHP.Publish.GUI
{
    /// <summary>
    /// The profiles of a project in the publish dialog: the selected profile's settings are edited
    /// here and written to its .pubxml by <see cref="Save"/>.
    /// </summary>
    internal sealed class PublishDialogViewModel : ObservableObject
    {
        private readonly PublishProfileManager _profileManager;
        private string _selectedProfileName;
        private string _profileName;
        private PublishProtocol _protocol;
        private string _publishUrl;
        private string _userName;
        private string _password;
        /// <summary>
        /// Passive mode is on by default, as NewProfile also sets it.
        /// </summary>
        private bool _passiveMode = true;
        private bool _explicitSecurity;

        public PublishDialogViewModel(PublishProfileManager profileManager)
        {
            _profileManager = profileManager ?? throw new ArgumentNullException(nameof(profileManager));
            foreach (var name in _profileManager.GetAllProfileNames())
            {
                ProfileNames.Add(name);
            }
        }

        public ObservableCollection<string> ProfileNames { get; } = new ObservableCollection<string>();

        public PublishProtocol[] Protocols { get; } = (PublishProtocol[])Enum.GetValues(typeof(PublishProtocol));

        /// <summary>
        /// Selecting a saved profile loads its settings.
        /// </summary>
        public string SelectedProfileName
        {
            get => _selectedProfileName;
            set
            {
                if (SetProperty(ref _selectedProfileName, value) && value != null)
                {
                    // LoadProfile returns null for a missing file or an unknown publish method,
                    // and Load then leaves every field as it was.
                    Load(_profileManager.LoadProfile(value));
                }
            }
        }

        public string ProfileName { get => _profileName; set => SetProperty(ref _profileName, value); }

        public PublishProtocol Protocol
        {
            get => _protocol;
            set
            {
                // IsFtp is derived from Protocol, so its change is raised as well.
                if (SetProperty(ref _protocol, value))
                    OnPropertyChanged(nameof(IsFtp));
            }
        }

        public bool IsFtp => Protocol == PublishProtocol.FTP;

        /// <summary>
        /// The target folder, or the ftp:// URL.
        /// </summary>
        public string PublishUrl { get => _publishUrl; set => SetProperty(ref _publishUrl, value); }

        public string UserName { get => _userName; set => SetProperty(ref _userName, value); }

        public string Password { get => _password; set => SetProperty(ref _password, value); }

        public bool PassiveMode { get => _passiveMode; set => SetProperty(ref _passiveMode, value); }

        public bool ExplicitSecurity { get => _explicitSecurity; set => SetProperty(ref _explicitSecurity, value); }

        private void Load(PublishProfile profile)
        {
            if (profile == null)
                return;

            ProfileName = profile.Name;
            Protocol = profile.Protocol;
            // Only the fields of the profile's type are set. Loading a file-system profile keeps
            // the previous UserName, Password, PassiveMode and ExplicitSecurity.
            switch (profile)
            {
                case FileSystemPublishProfile fileSystem:
                    PublishUrl = fileSystem.PublishUrl;
                    break;
                case FtpPublishProfile ftp:
                    PublishUrl = ftp.PublishUrl;
                    UserName = ftp.UserName;
                    Password = ftp.Password;
                    PassiveMode = ftp.PassiveMode;
                    ExplicitSecurity = ftp.Security == FtpSecurity.Explicit;
                    break;
            }
        }

        /// <summary>
        /// Starts a new profile with a name no other profile has ("Profile1", "Profile2", ...).
        /// </summary>
        public void NewProfile()
        {
            // The field is set directly so that no profile is loaded, but the change is still
            // raised so the selection clears.
            _selectedProfileName = null;
            OnPropertyChanged(nameof(SelectedProfileName));

            var index = 1;
            // The match ignores case. With "profile1" and "Profile2" present, the new name is
            // "Profile3".
            while (ProfileNames.Contains("Profile" + index, StringComparer.OrdinalIgnoreCase))
                index++;

            ProfileName = "Profile" + index;
            Protocol = PublishProtocol.FileSystem;
            // This chained assignment sets all three to null.
            PublishUrl = UserName = Password = null;
            PassiveMode = true;
            ExplicitSecurity = false;
        }

        /// <summary>
        /// The settings are complete enough to be saved.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace(ProfileName) && !string.IsNullOrWhiteSpace(PublishUrl)
            && ProfileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;

        /// <summary>
        /// Writes the edited profile and selects it; a profile renamed here is saved under the new
        /// name and the old one is kept.
        /// </summary>
        public void Save()
        {
            // TrySave checks CanSave first; this guards other callers.
            if (!CanSave)
                throw new InvalidOperationException("The profile needs a valid name and a target.");

            PublishProfile profile;
            if (Protocol == PublishProtocol.FTP)
            {
                profile = new FtpPublishProfile
                {
                    PublishUrl = PublishUrl,
                    UserName = UserName,
                    Password = Password,
                    PassiveMode = PassiveMode,
                    Security = ExplicitSecurity ? FtpSecurity.Explicit : FtpSecurity.None,
                };
            }
            else
            {
                // A file-system profile keeps only the URL; the FTP settings are not written.
                profile = new FileSystemPublishProfile { PublishUrl = PublishUrl };
            }

            // The trimmed name is used for the file and the list, so " Site " is saved as
            // "Site.pubxml". CanSave checked the untrimmed name.
            profile.Name = ProfileName.Trim();
            _profileManager.SaveProfile(profile);

            // The match ignores case, so saving "profile1" over "Profile1" adds no second entry.
            if (!ProfileNames.Contains(profile.Name, StringComparer.OrdinalIgnoreCase))
                ProfileNames.Add(profile.Name);

            // The field is set directly so the profile is not reloaded over the edited fields; the
            // change is still raised.
            _selectedProfileName = profile.Name;
            OnPropertyChanged(nameof(SelectedProfileName));
        }

        /// <summary>
        /// The selected saved profile, or null when none is selected.
        /// </summary>
        public PublishProfile GetCurrentProfile() => _selectedProfileName != null ? _profileManager.LoadProfile(_selectedProfileName) : null;
    }
}
