/*
 * Provides a fixed set of status messages, each a localized description plus an error flag. The
 * private constructor limits it to the four shared instances below, and Empty carries an empty
 * description and, like RefreshInProgress, no error flag.
 */
namespace PHP.Project.ComposerUI
{

    internal class LastMessageProvider
    {
        private LastMessageProvider()
        {
        }

        public string Description { get; private set; }
        public bool IsError { get; private set; }

        #region Static members
        public static readonly LastMessageProvider RefreshFailed = new LastMessageProvider { Description = Resources.ComposerRepositoryLoadFailed, IsError = true };
        public static readonly LastMessageProvider RefreshInProgress = new LastMessageProvider { Description = Resources.ComposerRepositoryLoading };
        public static readonly LastMessageProvider Empty = new LastMessageProvider { Description = string.Empty };
        public static readonly LastMessageProvider PhpNotFound = new LastMessageProvider { Description = Resources.PhpNotFound, IsError = true };
        #endregion
    }
}
