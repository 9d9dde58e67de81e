/*
 * Three outcomes valued 0, 1, 2; default(WalkResult) is Continue.
 */
namespace Renvilia.VisualStudio.Shell
{
    public enum WalkResult
    {
        Continue,
        Skip,
        Stop
    }
}
