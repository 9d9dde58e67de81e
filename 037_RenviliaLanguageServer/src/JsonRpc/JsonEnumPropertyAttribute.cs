/*
 * Property attribute, at most one per property, carrying a string list exposed unchanged through
 * EnumValues.
 */
namespace Renvilia.LanguageServer.JsonRpc;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class JsonEnumPropertyAttribute : Attribute
{
    public JsonEnumPropertyAttribute(params string[] t)
    {
        EnumValues = t;
    }

    public string[] EnumValues { get; }
}
