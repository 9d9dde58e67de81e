namespace Renvilia.PHP.LanguageServer.MCP.Tools;
