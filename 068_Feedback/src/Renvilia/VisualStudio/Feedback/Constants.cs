/*
 * Holds the package GUID, command-set GUID and command ID for the feedback command.
 */
namespace Renvilia.VisualStudio.Feedback
{
    internal static class Constants
    {
        public const string guidFeedbackPkg = "13067D8B-1AA7-459B-8FDF-1F5DF52A2A9B";
        public const string guidFeedbackCmdSet = "F334225A-8E65-43EF-83EB-CA6F0D6A9B2F";
        public const int cmdidGiveFeedback = 0x0101;
    }
}
