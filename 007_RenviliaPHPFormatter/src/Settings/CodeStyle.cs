/*
 * Named formatting presets; Count equals the number of members declared before it, and Default is
 * an alias for PSR12.
 */
using Renvilia.PHP.Formatter.Settings.Metadata;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.Formatter.Settings
{
    public enum CodeStyle
    {
        Off,
        PHPTools,
        PSR2,
        WordPress,
        Allman,
        KaR,
        PSR12,
        Laravel,
        Drupal,
        Joomla,
        PER,
        Count,

        Default = PSR12,
    }
}
