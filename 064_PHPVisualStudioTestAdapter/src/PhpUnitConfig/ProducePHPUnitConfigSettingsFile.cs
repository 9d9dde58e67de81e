using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics;

namespace PHP.VisualStudio.TestAdapter.PhpUnitConfig
{
    /// <summary>
    ///phpUnitType
    /// </summary>
    [Serializable()]
    [XmlRoot("phpunit", Namespace = "", IsNullable = false)]
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    public class phpUnitType
    {

        private testSuiteType[] testsuitesField;
        private groupsType groupsField;
        private filtersType filterField;
        private loggerType[] loggingField;
        private objectType[] listenersField;
        private phpType phpField;
        private seleniumType seleniumField;
        private bool backupGlobalsField;
        private bool backupStaticAttributesField;
        private string bootstrapField;
        private bool cacheTokensField;
        private bool cacheTokensFieldSpecified;
        private bool colorsField;
        private bool convertErrorsToExceptionsField;
        private bool convertNoticesToExceptionsField;
        private bool convertWarningsToExceptionsField;
        private bool forceCoversAnnotationField;
        private bool mapTestClassNameToCoveredClassNameField;
        private string printerClassField;
        private string printerFileField;
        private bool processIsolationField;
        private bool stopOnErrorField;
        private bool stopOnFailureField;
        private bool stopOnIncompleteField;
        private bool stopOnSkippedField;
        private bool strictField;
        private string testSuiteLoaderClassField;
        private string testSuiteLoaderFileField;
        private string timeoutForSmallTestsField;
        private string timeoutForMediumTestsField;
        private string timeoutForLargeTestsField;
        private bool verboseField;

        public phpUnitType()
        {
            this.backupGlobalsField = true;
            this.backupStaticAttributesField = false;
            this.colorsField = false;
            this.convertErrorsToExceptionsField = true;
            this.convertNoticesToExceptionsField = true;
            this.convertWarningsToExceptionsField = true;
            this.forceCoversAnnotationField = false;
            this.mapTestClassNameToCoveredClassNameField = false;
            this.printerClassField = "PHPUnit_TextUI_ResultPrinter";
            this.processIsolationField = false;
            this.stopOnErrorField = false;
            this.stopOnFailureField = false;
            this.stopOnIncompleteField = false;
            this.stopOnSkippedField = false;
            this.strictField = false;
            this.testSuiteLoaderClassField = "PHPUnit_Runner_StandardTestSuiteLoader";
            this.timeoutForSmallTestsField = "1";
            this.timeoutForMediumTestsField = "10";
            this.timeoutForLargeTestsField = "60";
            this.verboseField = false;
        }

        /// <remarks/>
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("testsuite", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public testSuiteType[] testsuites
        {
            get
            {
                return this.testsuitesField;
            }
            set
            {
                this.testsuitesField = value;
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public groupsType groups
        {
            get
            {
                return this.groupsField;
            }
            set
            {
                this.groupsField = value;
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public filtersType filter
        {
            get
            {
                return this.filterField;
            }
            set
            {
                this.filterField = value;
            }
        }

        /// <remarks/>
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("log", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public loggerType[] logging
        {
            get
            {
                return this.loggingField;
            }
            set
            {
                this.loggingField = value;
            }
        }

        /// <remarks/>
        [XmlArray(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [XmlArrayItem("listener", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        public objectType[] listeners
        {
            get
            {
                return this.listenersField;
            }
            set
            {
                this.listenersField = value;
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public phpType php
        {
            get
            {
                return this.phpField;
            }
            set
            {
                this.phpField = value;
            }
        }

        /// <remarks/>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public seleniumType selenium
        {
            get
            {
                return this.seleniumField;
            }
            set
            {
                this.seleniumField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(true)]
        public bool backupGlobals
        {
            get
            {
                return this.backupGlobalsField;
            }
            set
            {
                this.backupGlobalsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool backupStaticAttributes
        {
            get
            {
                return this.backupStaticAttributesField;
            }
            set
            {
                this.backupStaticAttributesField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute(DataType = "anyURI")]
        public string bootstrap
        {
            get
            {
                return this.bootstrapField;
            }
            set
            {
                this.bootstrapField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        public bool cacheTokens
        {
            get
            {
                return this.cacheTokensField;
            }
            set
            {
                this.cacheTokensField = value;
            }
        }

        /// <remarks/>
        [XmlIgnore()]
        public bool cacheTokensSpecified
        {
            get
            {
                return this.cacheTokensFieldSpecified;
            }
            set
            {
                this.cacheTokensFieldSpecified = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool colors
        {
            get
            {
                return this.colorsField;
            }
            set
            {
                this.colorsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(true)]
        public bool convertErrorsToExceptions
        {
            get
            {
                return this.convertErrorsToExceptionsField;
            }
            set
            {
                this.convertErrorsToExceptionsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(true)]
        public bool convertNoticesToExceptions
        {
            get
            {
                return this.convertNoticesToExceptionsField;
            }
            set
            {
                this.convertNoticesToExceptionsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(true)]
        public bool convertWarningsToExceptions
        {
            get
            {
                return this.convertWarningsToExceptionsField;
            }
            set
            {
                this.convertWarningsToExceptionsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool forceCoversAnnotation
        {
            get
            {
                return this.forceCoversAnnotationField;
            }
            set
            {
                this.forceCoversAnnotationField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool mapTestClassNameToCoveredClassName
        {
            get
            {
                return this.mapTestClassNameToCoveredClassNameField;
            }
            set
            {
                this.mapTestClassNameToCoveredClassNameField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue("PHPUnit_TextUI_ResultPrinter")]
        public string printerClass
        {
            get
            {
                return this.printerClassField;
            }
            set
            {
                this.printerClassField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute(DataType = "anyURI")]
        public string printerFile
        {
            get
            {
                return this.printerFileField;
            }
            set
            {
                this.printerFileField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool processIsolation
        {
            get
            {
                return this.processIsolationField;
            }
            set
            {
                this.processIsolationField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool stopOnError
        {
            get
            {
                return this.stopOnErrorField;
            }
            set
            {
                this.stopOnErrorField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool stopOnFailure
        {
            get
            {
                return this.stopOnFailureField;
            }
            set
            {
                this.stopOnFailureField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool stopOnIncomplete
        {
            get
            {
                return this.stopOnIncompleteField;
            }
            set
            {
                this.stopOnIncompleteField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool stopOnSkipped
        {
            get
            {
                return this.stopOnSkippedField;
            }
            set
            {
                this.stopOnSkippedField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool strict
        {
            get
            {
                return this.strictField;
            }
            set
            {
                this.strictField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue("PHPUnit_Runner_StandardTestSuiteLoader")]
        public string testSuiteLoaderClass
        {
            get
            {
                return this.testSuiteLoaderClassField;
            }
            set
            {
                this.testSuiteLoaderClassField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute(DataType = "anyURI")]
        public string testSuiteLoaderFile
        {
            get
            {
                return this.testSuiteLoaderFileField;
            }
            set
            {
                this.testSuiteLoaderFileField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute(DataType = "integer")]
        [DefaultValue("1")]
        public string timeoutForSmallTests
        {
            get
            {
                return this.timeoutForSmallTestsField;
            }
            set
            {
                this.timeoutForSmallTestsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute(DataType = "integer")]
        [DefaultValue("10")]
        public string timeoutForMediumTests
        {
            get
            {
                return this.timeoutForMediumTestsField;
            }
            set
            {
                this.timeoutForMediumTestsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute(DataType = "integer")]
        [DefaultValue("60")]
        public string timeoutForLargeTests
        {
            get
            {
                return this.timeoutForLargeTestsField;
            }
            set
            {
                this.timeoutForLargeTestsField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool verbose
        {
            get
            {
                return this.verboseField;
            }
            set
            {
                this.verboseField = value;
            }
        }
    }

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class testSuiteType
    {

        private directoryFilterType[] directoryField;
        private fileFilterType[] fileField;
        private string[] excludeField;
        private string nameField;

        /// <remarks/>
        [XmlElement("directory", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public directoryFilterType[] directory
        {
            get
            {
                return this.directoryField;
            }
            set
            {
                this.directoryField = value;
            }
        }

        /// <remarks/>
        [XmlElement("file", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public fileFilterType[] file
        {
            get
            {
                return this.fileField;
            }
            set
            {
                this.fileField = value;
            }
        }

        /// <remarks/>
        [XmlElement("exclude", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "anyURI")]
        public string[] exclude
        {
            get
            {
                return this.excludeField;
            }
            set
            {
                this.excludeField = value;
            }
        }

        /// <remarks/>
        [XmlAttribute()]
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
    }
}
