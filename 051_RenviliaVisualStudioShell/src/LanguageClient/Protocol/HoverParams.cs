namespace Renvilia.VisualStudio.Shell.LanguageClient.Protocol
{
}
