/*
 * Holds a file name alongside a delegate that returns an XmlDocument.
 */
using System;
using System.Xml;

namespace PHP.VisualStudio.Language.Immutable
{
    public class DocDataInfo
    {
        public string FileName;
        public Func<XmlDocument> DocDataFactory;
    }
}
