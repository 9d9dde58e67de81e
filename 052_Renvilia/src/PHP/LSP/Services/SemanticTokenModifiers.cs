/*
 * Declares the semantic token modifiers and token types, with lowercase member names that are
 * escaped with @ where they are C# keywords. Both lists number their members consecutively from
 * zero and end with a count member. Each value can therefore index a list of the names kept in
 * declaration order.
 */
using System.Text.Json.Serialization;
using Renvilia.LanguageServer.Protocol;

namespace Renvilia.PHP.LSP.Services;

enum SemanticTokenModifiers
{
    declaration = 0,
    definition = 1,
    @readonly = 2,
    @static = 3,
    deprecated = 4,
    @abstract = 5,
    @async = 6,
    modification = 7,
    documentation = 8,
    defaultLibrary = 9,

    // count
    count = 10,
}

enum SemanticTokenTypes
{
    @namespace = 0,
    type, 
    @class,
    @enum,
    @interface,
    @struct,
    typeParameter,
    parameter,
    variable,
    property,
    enumMember,
    @event,
    function,
    method,
    macro,
    keyword,
    modifier,
    comment,
    @string,
    number,
    regexp,
    @operator,
    decorator,

    // count
    count,
}
