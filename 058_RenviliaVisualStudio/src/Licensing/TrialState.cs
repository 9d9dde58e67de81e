/*
 * Lists trial license states by numeric value.
 */
namespace Renvilia.VisualStudio.Licensing
{
    /// <summary>
    /// TrialState enumeration
    /// </summary>
    internal enum TrialState
    {
        Valid = 0,
        /// <summary>
        /// TrialNotQueried, TrialStartRegistryValueEmpty and TrialSignatureRegistryValueEmpty all
        /// equal 1, so comparisons and switches cannot tell them apart.
        /// </summary>
        TrialNotQueried = 1,
        TrialExpired = 2,
        TrialStartRegistryValueEmpty = 1,
        TrialSignatureRegistryValueEmpty = 1,
        TimeShiftHackDetected = 3,
        TimeSpeedHackDetected = 4,
        TrialStartRegistryValueInvalid = 6,
        TrialSignatureRegistryValueInvalid = 8,
        TrialStartFromFuture = 9,
    }
}
