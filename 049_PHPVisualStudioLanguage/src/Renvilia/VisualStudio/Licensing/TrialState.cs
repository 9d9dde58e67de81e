namespace Renvilia.VisualStudio.Licensing
{
    /// <summary>
    /// Several members share numeric values: both empty-registry states equal TrialNotQueried (1),
    /// so they cannot be told apart after conversion to a number or on a switch.
    /// </summary>
    internal enum TrialState
    {
        /// <summary>
        /// Trial is in valid state. Features are enabled.
        /// </summary>
        Valid,

        /// <summary>
        /// Trial is queried.
        /// </summary>
        TrialNotQueried,

        /// <summary>
        /// Trial shouldn't be valid.
        /// Prompt user to register.
        /// </summary>
        TrialExpired,

        /// <summary>
        /// The Trial Start Date registry key value is empty.
        /// Start a new Trial.
        /// </summary>
        TrialStartRegistryValueEmpty = TrialNotQueried,

        /// <summary>
        /// The signature attached with the Trial Start Date is empty.
        /// Start a new Trial.
        /// </summary>
        TrialSignatureRegistryValueEmpty = TrialNotQueried,

        /// <summary>
        /// The Trial is expired and the user is shifting the machine clock to obtain a new Trial.
        /// Prompt user to register.
        /// Log the attempt.
        /// </summary>
        TimeShiftHackDetected = 3,

        /// <summary>
        /// The Trial is expired and the user is modifying the Trial Last Run Date backwards, 
        /// or modifying the sarted date forwards very quickly to get multiple Trials.
        /// Prompt user to register.
        /// </summary>
        TimeSpeedHackDetected = 4,

        /// <summary>
        /// The trial start is in the future.
        /// Prompt user to register. Log the attempt.
        /// </summary>
        TrialStartFromFuture = 9,

        /// <summary>
        /// The Trial Start Date registry key value does not contain a valid date or it has been tempered with.
        /// Prompt user to register.
        /// </summary>
        TrialStartRegistryValueInvalid = 6,

        /// <summary>
        /// The signature attached with the Trial Start Date is invalid.
        /// Prompt user to register.
        /// Log the attempt.
        /// </summary>
        TrialSignatureRegistryValueInvalid = 8,
    }
}
