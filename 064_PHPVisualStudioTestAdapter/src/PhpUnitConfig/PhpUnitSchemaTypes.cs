using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace PHP.VisualStudio.TestAdapter.PhpUnitConfig
{
    // The element types of phpunit.xml that phpUnitType and testSuiteType refer to, after the
    // PHPUnit configuration schema.

    /// <summary>
    /// &lt;groups&gt;: the groups to run and the groups to leave out.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class groupsType
    {
        /// <remarks/>
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("group", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] include { get; set; }

        /// <remarks/>
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("group", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public string[] exclude { get; set; }
    }

    /// <summary>
    /// &lt;filter&gt;: the files code coverage leaves out (blacklist) and the files it covers (whitelist).
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class filtersType
    {
        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public filterType blacklist { get; set; }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public whiteListType whitelist { get; set; }
    }

    /// <summary>
    /// A list of directories and files, and of those to leave out.
    /// </summary>
    [XmlInclude(typeof(whiteListType))]
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class filterType
    {
        /// <remarks/>
        [XmlElement("directory", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public directoryFilterType[] directory { get; set; }

        /// <remarks/>
        [XmlElement("file", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public fileFilterType[] file { get; set; }

        /// <remarks/>
        [XmlElement("exclude", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public filterType[] exclude { get; set; }
    }

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class whiteListType : filterType
    {
        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool processUncoveredFilesFromWhitelist { get; set; } = false;

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(true)]
        public bool addUncoveredFilesFromWhitelist { get; set; } = true;
    }

    /// <summary>
    /// A directory of a test suite or filter; its files are those that start with <see cref="prefix"/> and end with <see cref="suffix"/>.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class directoryFilterType
    {
        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue("")]
        public string prefix { get; set; } = "";

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue("Test.php")]
        public string suffix { get; set; } = "Test.php";

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue("5.3.0")]
        public string phpVersion { get; set; } = "5.3.0";

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(">=")]
        public string phpVersionOperator { get; set; } = ">=";

        /// <remarks/>
        [XmlText(DataType = "anyURI")]
        public string Value { get; set; }
    }

    /// <summary>
    /// A file of a test suite or filter, used when PHP's version compares to <see cref="phpVersion"/> by <see cref="phpVersionOperator"/>.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class fileFilterType
    {
        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue("5.3.0")]
        public string phpVersion { get; set; } = "5.3.0";

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(">=")]
        public string phpVersionOperator { get; set; } = ">=";

        /// <remarks/>
        [XmlText(DataType = "anyURI")]
        public string Value { get; set; }
    }

    /// <summary>
    /// &lt;log&gt;: one result or coverage log, of <see cref="type"/> (coverage-html, coverage-clover, json, plain, tap, junit, testdox-html, testdox-text), written to <see cref="target"/>.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class loggerType
    {
        /// <remarks/>
        [XmlAttribute()]
        public string type { get; set; }

        /// <remarks/>
        [XmlAttribute(DataType = "anyURI")]
        public string target { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        public string title { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue("UTF-8")]
        public string charset { get; set; } = "UTF-8";

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(true)]
        public bool yui { get; set; } = true;

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool highlight { get; set; } = false;

        /// <remarks/>
        [XmlAttribute(DataType = "nonNegativeInteger")]
        [DefaultValue("35")]
        public string lowUpperBound { get; set; } = "35";

        /// <remarks/>
        [XmlAttribute(DataType = "nonNegativeInteger")]
        [DefaultValue("70")]
        public string highLowerBound { get; set; } = "70";

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool logIncompleteSkipped { get; set; } = false;

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool showUncoveredFiles { get; set; } = false;
    }

    /// <summary>
    /// &lt;listener&gt;: an object PHPUnit creates from <see cref="class"/>, loaded from <see cref="file"/>, with the given arguments.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class objectType
    {
        /// <remarks/>
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("array", typeof(System.Xml.XmlElement), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayItem("boolean", typeof(bool), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayItem("double", typeof(double), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayItem("integer", typeof(long), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayItem("object", typeof(objectType), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [XmlArrayItem("string", typeof(string), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public object[] arguments { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        public string @class { get; set; }

        /// <remarks/>
        [XmlAttribute(DataType = "anyURI")]
        public string file { get; set; }
    }

    /// <summary>
    /// &lt;php&gt;: the include path, ini settings, constants and global variables PHPUnit sets up before the tests.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class phpType
    {
        /// <remarks/>
        [XmlElement("includePath", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "anyURI")]
        public string[] includePath { get; set; }

        /// <remarks/>
        [XmlElement("ini", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] ini { get; set; }

        /// <remarks/>
        [XmlElement("const", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] @const { get; set; }

        /// <remarks/>
        [XmlElement("var", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] var { get; set; }

        /// <remarks/>
        [XmlElement("env", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] env { get; set; }

        /// <remarks/>
        [XmlElement("post", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] post { get; set; }

        /// <remarks/>
        [XmlElement("get", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] get { get; set; }

        /// <remarks/>
        [XmlElement("cookie", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] cookie { get; set; }

        /// <remarks/>
        [XmlElement("server", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] server { get; set; }

        /// <remarks/>
        [XmlElement("files", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] files { get; set; }

        /// <remarks/>
        [XmlElement("request", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public namedValueType[] request { get; set; }
    }

    /// <summary>
    /// A setting of &lt;php&gt;: its name and value.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class namedValueType
    {
        /// <remarks/>
        [XmlAttribute(DataType = "NMTOKEN")]
        public string name { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        public string value { get; set; }
    }

    /// <summary>
    /// &lt;selenium&gt;: the browsers Selenium tests run in.
    /// </summary>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class seleniumType
    {
        /// <remarks/>
        [XmlElement("browser", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public browserType[] browser { get; set; }
    }

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class browserType
    {
        /// <remarks/>
        [XmlAttribute()]
        public string name { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        public string browser { get; set; }

        /// <remarks/>
        [XmlAttribute(DataType = "anyURI")]
        public string host { get; set; }

        /// <remarks/>
        [XmlAttribute(DataType = "nonNegativeInteger")]
        public string port { get; set; }

        /// <remarks/>
        [XmlAttribute(DataType = "nonNegativeInteger")]
        public string timeout { get; set; }
    }
}
