/*
 * Method attribute, at most one per method, keeping a single string privately.
 */
namespace Renvilia.LanguageServer.JsonRpc;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
public class RpcMethodAttribute : Attribute
{
    private readonly string _method;

    public RpcMethodAttribute(string t)
    {
        _method = t;
    }
}
