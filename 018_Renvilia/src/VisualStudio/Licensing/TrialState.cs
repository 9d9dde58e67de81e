/*
 * Lists the outcomes of checking a trial: valid, not yet queried, expired, clock tampering
 * detected, or invalid and future-dated stored start and signature values.
 */
using System.Security.Cryptography;
using System.Web;

namespace Renvilia.VisualStudio.Licensing
{
    internal enum TrialState
    {
        Valid = 0,
        TrialNotQueried = 1, // we don't know about the trial, no registry date yet
        /// <summary>
        /// These aliases share the value 1, so an empty start or signature value compares equal to
        /// TrialNotQueried.
        /// </summary>
        TrialStartRegistryValueEmpty = TrialNotQueried,
        TrialSignatureRegistryValueEmpty = TrialNotQueried,
        TrialExpired = 2,
        TimeShiftHackDetected = 3,
        TimeSpeedHackDetected = 4,
        TrialStartRegistryValueInvalid = 6,
        TrialSignatureRegistryValueInvalid = 8,
        TrialStartFromFuture = 9,
    }
}
