/*
 * Trace verbosity ordered for numeric comparison; Message is an alias of Messages.
 */
namespace Renvilia.LanguageServer
{
    public enum TraceOptions
    {
        Off = 0,
        Messages = 1,
        Verbose = 2,
        Message = Messages,
    }
}
