namespace Renvilia.PHP.LanguageServer.Project;
