/*
 * Wraps a PHPUnit XML configuration so that its testsuites section can be read and rewritten as
 * typed objects. Each wrapper holds a live XmlElement rather than a copy, so reading a property
 * reads the XML and setting one edits the document at once. Both constructors call init, which
 * makes sure a phpunit root and a testsuites child exist. New nodes must be built through the
 * constructors that take the config, because an element created by a different XmlDocument cannot
 * be appended to this one. Save writes the whole document, including every part of a loaded file
 * that was never touched.
 */
using System;
using System.Linq;
using System.Xml;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    public class PhpUnitConfig
    {
        #region XmlDocument XmlParserHelper

        /// <summary>
        /// Gets existing element or creates a new one.
        /// </summary>
        public XmlElement GetOrCreateDocumentElement()
        {
            // A fresh XmlDocument has no root, so one is created here on demand; every later
            // lookup therefore has a parent element.
            XmlElement doc = _xmlDoc.DocumentElement;
            if (doc == null)
            {
                doc = _xmlDoc.CreateElement("phpunit");
                _xmlDoc.AppendChild(doc);
            }

            return doc;
        }

        /// <summary>
        /// Gets existing element or creates a new one.
        /// </summary>
        public XmlElement GetOrCreateSingleNode(string name)
        {
            // The name is an XPath relative to the root, so "testsuites" finds the first direct
            // child with that name. If none exists, an empty one is appended, and later calls
            // return that same element.
            return this.DocumentElement.SelectSingleNode(name) as XmlElement ?? (XmlElement)this.DocumentElement.AppendChild(_xmlDoc.CreateElement(name));
        }

        #endregion

        /// <summary>
        /// Binds one attribute of one element to a fallback value and stores nothing itself, so two
        /// instances over the same attribute always agree.
        /// </summary>
        public class ConfigProperty
        {
            private readonly XmlElement _element;
            private readonly string _attrName;
            private readonly string _defaultValue;

            public string AttributeName => _attrName;

            internal ConfigProperty(XmlElement element, string attr, string defaultValue)
            {
                _element = element;
                _attrName = attr;
                _defaultValue = defaultValue;
            }

            public string Value
            {
                get
                {
                    // A missing attribute reads as the constructor default, e.g. "5.3.0" for
                    // phpVersion. A present one is trimmed, so " 7.4 " reads as "7.4".
                    var attr = _element.Attributes[_attrName];
                    if (attr == null) return _defaultValue;
                    return attr?.Value.Trim();
                }
                set
                {
                    // Null, empty or whitespace-only input removes the attribute, after which the
                    // getter returns the default again rather than an empty string.
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        _element.RemoveAttribute(_attrName);
                    }
                    else
                    {
                        var attr = _element.Attributes[_attrName];
                        if (attr != null)
                        {
                            // Writes only when the text differs. The value is stored as given,
                            // even though the getter trims it on reading.
                            if (attr.Value != value)
                            {
                                attr.Value = value;
                            }
                        }
                        else
                        {
                            _element.SetAttribute(_attrName, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps its element so that ConfigNodeList can append the node back into the document.
        /// </summary>
        public abstract class ConfigNode
        {
            private readonly XmlElement _element;

            internal XmlElement Element => _element;

            public ConfigNode(XmlElement element)
            {
                _element = element;
            }
        }

        /// <summary>
        /// Covers every direct child of one parent that has one tag name. T needs a public
        /// constructor taking an XmlElement, because items are built through
        /// Activator.CreateInstance.
        /// </summary>
        public class ConfigNodeList<T>
            where T: ConfigNode
        {
            private readonly XmlElement _parentElement;
            private readonly string _name;

            internal ConfigNodeList (XmlElement parentElement, string name)
            {
                _parentElement = parentElement;
                _name = name;
            }

            public T[] Items
            {
                // Each read builds new wrappers in document order and skips comments and other
                // tags. Adding to the returned array leaves the XML unchanged, but editing an
                // item's properties does change it, because the item shares the element.
                get => _parentElement.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement && node.Name == _name).Select(node => (T)Activator.CreateInstance(typeof(T), node)).ToArray();
                set
                {
                    // Matches are copied into a list first, so removing them does not change the
                    // ChildNodes collection while it is being walked.
                    var existing = _parentElement.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement && node.Name == _name).ToList();
                    foreach (var e in existing)
                    {
                        _parentElement.RemoveChild(e);
                    }
                    // Null leaves no matching children. New items go after all other children, so
                    // their place among other siblings can differ from before.
                    if (value != null)
                    {
                        foreach ( var n in value)
                            _parentElement.AppendChild(n.Element);
                    }
                }
            }
        }

        /// <summary>
        /// Its name attribute defaults to an empty string, and its file children are exposed as
        /// FileFilter items.
        /// </summary>
        public class TestSuite: ConfigNode
        {
            private readonly ConfigProperty _name;
            private readonly ConfigNodeList<FileFilter> _fileFilters;

            /// <summary>
            /// The element starts detached and enters the tree only when it is assigned through
            /// testsuites.
            /// </summary>
            public TestSuite(PhpUnitConfig config) : this(config._xmlDoc.CreateElement("testsuite"))
            {
            }

            public TestSuite(XmlElement element):base (element)
            {
                _name = new ConfigProperty(element, "name", "");
                _fileFilters = new ConfigNodeList<FileFilter>(element, "file");
            }

            public FileFilter[] Files
            {
                get => _fileFilters.Items;
                set => _fileFilters.Items = value;
            }

            public string Name
            {
                get => _name.Value;
                set => _name.Value = value;
            }
        }

        /// <summary>
        /// The text of the file element is a path. The attribute defaults are only returned on
        /// reading and are never written to the XML.
        /// </summary>
        public class FileFilter : ConfigNode
        {
            private ConfigProperty _phpVersion;
            private ConfigProperty _phpVersionOperator;

            public FileFilter(PhpUnitConfig config) : this(config._xmlDoc.CreateElement("file")) { }

            public FileFilter(XmlElement xmlElement) : base (xmlElement)
            {
                _phpVersion = new ConfigProperty(xmlElement, "phpVersion", "5.3.0");
                _phpVersionOperator = new ConfigProperty(xmlElement, "phpVersionOperator", ">=");
            }

            public string phpVersion
            {
                get => _phpVersion.Value;
                set => _phpVersion.Value = value;
            }

            public string phpVersionOperator
            {
                get => _phpVersionOperator.Value;
                set => _phpVersionOperator.Value = value;
            }

            /// <summary>
            /// Setting InnerText replaces any child content with a single text node.
            /// </summary>
            public string Value
            {
                get => Element.InnerText;
                set => Element.InnerText = value;
            }
        }

        public string FileName { get; }

        private readonly XmlDocument _xmlDoc = new XmlDocument();

        /// <summary>
        /// Goes through GetOrCreateDocumentElement on every access, so it never returns null.
        /// </summary>
        internal XmlElement DocumentElement => this.GetOrCreateDocumentElement();

        /// <summary>
        /// Loads existing configuration file.
        /// </summary>
        /// <param name="fileName"></param>
        public PhpUnitConfig(string fileName)
        {
            this.FileName = fileName;

            // With no resolver, the loader does not fetch external DTDs or entities. Load throws
            // on a missing file or malformed XML.
            _xmlDoc.XmlResolver = null;
            _xmlDoc.Load(this.FileName);

            init();
        }

        /// <summary>
        /// Initializes new configuration file.
        /// </summary>
        public PhpUnitConfig()
        {
            _xmlDoc = new XmlDocument();

            init();
        }

        void init ()
        {
            // The list keeps this parent element for its whole lifetime. In a loaded file, an
            // existing testsuites element is reused.
            _testSuites = new ConfigNodeList<TestSuite>(GetOrCreateSingleNode("testsuites"), "testsuite");
        }

        #region testsuites

        /// <summary>
        /// Gets or sets list of files where to look for tests.
        /// </summary>
        public TestSuite[] testsuites
        {
            // Assigning replaces every testsuite element under testsuites.
            get { return _testSuites.Items; }
            set { _testSuites.Items = value;}
        }

        private ConfigNodeList<TestSuite> _testSuites;

        #endregion

        /// <summary>
        /// Saves the config into the file.
        /// </summary>
        public void Save(string fileName)
        {
            // The path is free to differ from FileName, so a loaded file can be saved to a new
            // location without changing the original.
            _xmlDoc.Save(fileName);
        }
    }
}
