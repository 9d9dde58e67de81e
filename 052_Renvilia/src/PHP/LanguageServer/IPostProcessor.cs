using System.Diagnostics.CodeAnalysis;

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Renvilia.PHP.LanguageServer.Protocol;
using Renvilia.LanguageServer.TextDocument;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LanguageServer.Workers;
using Renvilia.PHP.LSP;

namespace Renvilia.PHP.LanguageServer;
