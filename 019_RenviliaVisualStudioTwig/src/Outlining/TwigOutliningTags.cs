/*
 * Collects construct spans for one text snapshot, which is fixed at construction. AddConstruct
 * appends to a list, and Constructs exposes that same list rather than a copy, so readers see
 * later additions.
 */
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Twig.Outlining
{
    public class TwigOutliningTags
    {
        private ITextSnapshot _version;

        private List<Span> _constructs = new List<Span>();

        public List<Span> Constructs
        {
            get { return _constructs; }
        }

        public ITextSnapshot Version
        {
            get { return this._version; }
        }

        public TwigOutliningTags(ITextSnapshot version)
        {
            _version = version;
        }

        public void AddConstruct(Span pos)
        {
            this._constructs.Add(pos);
        }
    }
}
