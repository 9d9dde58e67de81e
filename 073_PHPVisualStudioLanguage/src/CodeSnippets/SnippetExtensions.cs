namespace PHP.VisualStudio.Language.CodeSnippets
{
    /// <summary>
    /// Extension methods for snippets.
    /// </summary>
    internal static class SnippetExtensions
    {
        /// <summary>
        /// Placeholders {0} and {1} suggest string.Format use, where literal braces would need
        /// doubling.
        /// </summary>
        static string s_template
        {
            get
            {
                // {1} sits inside CDATA, so code containing "]]>" would end the section early.
                return
@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<CodeSnippets  xmlns=""http://schemas.microsoft.com/VisualStudio/2005/CodeSnippet"">

    <CodeSnippet Format=""1.0.0"">
		<Header>
            <Author>CONTOSO</Author>
            <Title></Title>
            <Shortcut></Shortcut>
            <Description></Description>
			<SnippetTypes><SnippetType>Expansion</SnippetType></SnippetTypes>
		</Header>
		<Snippet>
			<Declarations>{0}</Declarations>
			<Code Language=""php""><![CDATA[{1}]]></Code>
		</Snippet>
	</CodeSnippet>

</CodeSnippets>";
            }
        }
    }
}
