/*
 * Holds the name string "StartupObject" as a shared constant.
 */
namespace PHP.Project.Phalanger
{
    internal class Constants
    {
        public const string StartupObject = "StartupObject";
    }
}
