/*
 * A doc-comment token pairs its DocTokens kind with the Span it covers, and has helpers that take
 * token lists from a shared ListPool and give them back.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.DocComments.Parser
{
    public struct DocToken
    {
        public readonly DocTokens Token;
        public readonly Span Span;

        internal static List<DocToken> AllocateList()
        {
            return ListPool<DocToken>.Allocate();
        }

        internal static void FreeList(List<DocToken> obj)
        {
            ListPool<DocToken>.Free(obj);
        }

        public DocToken(DocTokens token, Span span)
        {
            Token = token;
            Span = span;
        }
    }
}
