/*
 * Declares a request contract whose prediction and summary calls return strings.
 */
namespace Renvilia.LanguageServer.IPC
{
    public interface IIntelliPHPServer
    {
        string Predict(string uri, int position);
        string ComposeSummary(string uri, string code);
    }
}
