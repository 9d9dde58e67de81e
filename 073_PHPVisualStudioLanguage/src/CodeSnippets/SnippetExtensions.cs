/*
 * Converts a parsed snippet definition into a Visual Studio expansion snippet node. GetXmlSnippet
 * walks the snippet's segments in order, building Literal declarations and the code body, fills
 * both into the fixed template, loads the text into an MSXML document and returns its CodeSnippet
 * element, or null when none is found.
 */
using System.Collections.Generic;
using System.Security;
using System.Text;
using Renvilia.Text.Snippets;

namespace PHP.VisualStudio.Language.CodeSnippets
{
    /// <summary>
    /// Extension methods for snippets.
    /// </summary>
    internal static class SnippetExtensions
    {
        /// <summary>
        /// Format string where {0} receives the Literal declarations and {1} the code body, which
        /// sits inside a CDATA section.
        /// </summary>
        static string s_template
        {
            get
            {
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
    
        /// <summary>
        /// The snippet as the <c>CodeSnippet</c> element of an expansion: placeholders and variables become literals
        /// (a placeholder's text is the literal's default), numbered tab stops become empty literals and tab stop 0 the end position.
        /// </summary>
        public static MSXML.IXMLDOMNode GetXmlSnippet(this SnippetDefinition snippet)
        {
            var declarations = new StringBuilder();
            var code = new StringBuilder();
            // IDs already declared, so a repeated tab stop or variable gets one Literal but a $id$
            // reference at each occurrence.
            var declared = new HashSet<string>();
            // Numbers placeholders p1, p2, ... in order of appearance, so two placeholders with
            // the same text stay separate literals.
            int placeholders = 0;

            void Literal(string id, string defaultValue)
            {
                // Add returns false for a known ID, so the first occurrence's default is kept.
                if (declared.Add(id))
                {
                    // ID and default go into XML elements and are escaped; code text is not, since
                    // it goes into CDATA.
                    declarations.Append("<Literal><ID>").Append(SecurityElement.Escape(id)).Append("</ID><Default>")
                        .Append(SecurityElement.Escape(defaultValue ?? string.Empty)).Append("</Default></Literal>");
                }

                code.Append('$').Append(id).Append('$');
            }

            foreach (var segment in snippet)
            {
                switch (segment.Type)
                {
                    case SnippetSegment.SegmenType.Text:
                        // '$' delimits literals in expansions
                        code.Append(segment.Value.Replace("$", "$$"));
                        break;
                    case SnippetSegment.SegmenType.TabStop:
                        // Tab stop 0 marks the caret position after expansion; tab stop 2 instead
                        // becomes literal tab2 with an empty default.
                        if (segment.Value == "0")
                        {
                            code.Append("$end$");
                        }
                        else
                        {
                            Literal("tab" + segment.Value, string.Empty);
                        }
                        break;
                    case SnippetSegment.SegmenType.Placeholder:
                        Literal("p" + (++placeholders).ToString(System.Globalization.CultureInfo.InvariantCulture), segment.Value);
                        break;
                    case SnippetSegment.SegmenType.Variable:
                        // A variable's name serves as both ID and default text.
                        Literal(segment.Value, segment.Value);
                        break;
                }
            }

            var document = new MSXML.DOMDocument();
            // Splitting "]]>" across two CDATA sections keeps it from ending the section early:
            // "a]]>b" becomes "a]]]]><![CDATA[>b", which reads back as "a]]>b".
            document.loadXML(string.Format(s_template, declarations, code.ToString().Replace("]]>", "]]]]><![CDATA[>")));

            // the CodeSnippet element below CodeSnippets
            var children = document.documentElement?.childNodes;
            for (int i = 0; children != null && i < children.length; i++)
            {
                var child = children[i];
                // baseName is the local name without any namespace prefix.
                if (child.baseName == "CodeSnippet")
                {
                    return child;
                }
            }

            return null;
        }
}
}
