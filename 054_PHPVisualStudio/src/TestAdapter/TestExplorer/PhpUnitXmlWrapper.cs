/*
 * Maps part of a PHPUnit XML configuration to classes that XmlSerializer can read and write. A
 * phpunit root holds a list of testsuite entries, and each testsuite holds repeated file elements
 * whose text is a file path. The properties only wrap private fields, so all mapping behavior
 * comes from the serialization attributes. A DefaultValue attribute makes the serializer leave out
 * an attribute whose value equals that default, but it does not fill the value in when reading.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    // generated xml serialization classes (PhpUnit)

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlRootAttribute("phpunit", Namespace = "", IsNullable = false)]
    public class phpUnitType
    {
        /// <summary>
        /// Null when the document has no testsuites element; when present, each entry is read from
        /// one testsuite child of that wrapping element.
        /// </summary>
        private testSuiteType[] testsuitesField;

        /// <summary>
        /// Never initialized, so it stays null when the attribute is absent, even though the
        /// property declares a default.
        /// </summary>
        private string printerClassField;

        private string printerFileField;

        /// <remarks/>
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("testsuite", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public testSuiteType[] testsuites
        {
            get { return this.testsuitesField; }
            set { this.testsuitesField = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [DefaultValueAttribute("PHPUnit_TextUI_ResultPrinter")]
        public string printerClass
        {
            get { return this.printerClassField; }
            set { this.printerClassField = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "anyURI")]
        public string printerFile
        {
            get { return this.printerFileField; }
            set { this.printerFileField = value; }
        }
    }

    /// <remarks/>
    public class testSuiteType
    {
        /// <summary>
        /// Read from file elements placed directly under testsuite, with no wrapping element; null
        /// when there are none.
        /// </summary>
        private fileFilterType[] fileField;

        private string nameField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("file", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public fileFilterType[] file
        {
            get { return this.fileField; }
            set { this.fileField = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string name
        {
            get { return this.nameField; }
            set { this.nameField = value; }
        }
    }

    /// <remarks/>
    public class fileFilterType
    {
        private string phpVersionField;

        private string phpVersionOperatorField;

        /// <summary>
        /// Holds the element's text content rather than an attribute.
        /// </summary>
        private string valueField;

        /// <summary>
        /// These match the DefaultValue attributes, so a file element without these attributes
        /// reads as 5.3.0 and &gt;=, and writing those values back leaves both attributes out.
        /// </summary>
        public fileFilterType()
        {
            this.phpVersionField = "5.3.0";
            this.phpVersionOperatorField = ">=";
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [DefaultValueAttribute("5.3.0")]
        public string phpVersion
        {
            get { return this.phpVersionField; }
            set { this.phpVersionField = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [DefaultValueAttribute(">=")]
        public string phpVersionOperator
        {
            get { return this.phpVersionOperatorField; }
            set { this.phpVersionOperatorField = value; }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute(DataType = "anyURI")]
        public string Value
        {
            get { return this.valueField; }
            set { this.valueField = value; }
        }
    }
}
