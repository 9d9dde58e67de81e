/*
 * Lists the property names recognised on schema attributes, attribute values, elements and schema
 * files, and defines SchemaFileInfo, a fixed record of one schema file's path, name (passed in as
 * a URI), friendly name and flags. The arrays are read by position as well as by content: the
 * schema reader in this document reaches properties through hard-coded numeric indexes that match
 * positions in these arrays. Any insertion or reordering here must therefore be kept in step with
 * those indexes, or the reader will pick up the wrong property.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renvilia.VisualStudio.Html.Schemas
{
    internal static class AttributePropertyNames
    {
        /// <summary>
        /// Position 2 is "name" and position 3 is "type", the same indexes the reader uses to key
        /// attribute infos and attribute types and to find an attribute's named type.
        /// </summary>
        internal static string[] PropertyNames = new string[]
        {
            "default",
            "fixed",
            "name",
            "type",
            "use",
            "vs:contenttype",
            "vs:nonbrowseable",
            "vs:associatedform",
            "vs:associatedcontrolid",
            "vs:builder",
            "vs:category",
            "vs:deprecated",
            "vs:deprecatedintool",
            "vs:description",
            "vs:disallowedonmobilepages",
            "vs:flag",
            "vs:inputtype",
            "vs:isculture",
            "vs:nonbrowseable",
            "vs:nonfilterable",
            "vs:omtype",
            "vs:preferredextensions",
            "vs:readonly",
            "vs:renametype",
            "vs:requiredattribute",
            "vs:requiredattributevalue",
            "vs:requiredparent",
            "vs:serverattribute",
            "vs:serverlanguageextensions",
            "vs:serverlanguages",
            "vs:standalone",
            "vs:mapstoname",
            "vs:requiredprojectcapabilities",
            "vs:datawincontrol"
        };
    }

    internal static class AttributeValuePropertyNames
    {
        /// <summary>
        /// Position 0, "value", is the index the reader uses to key each allowed value of an
        /// attribute type.
        /// </summary>
        internal static string[] PropertyNames = new string[]
        {
            "value",
            "vs:description",
            "vs:nonbrowseable",
            "vs:requiredattribute"      // used by AriaRolesValidationEngine
        };
    }

    internal static class ElementPropertyNames
    {
        /// <summary>
        /// Positions 4 ("name") and 5 ("type") are the indexes the reader uses to key element infos
        /// and element types and to decide whether an element names its type or carries one inline.
        /// </summary>
        internal static string[] PropertyNames = new string[]
        {
            "form",
            "maxOccurs",
            "minOccurs",
            "mixed",
            "name",
            "type",
            "vs:contenttype",
            "vs:additionalchildcontent",
            "vs:anyattribute",
            "vs:childrenderivedfrom",
            "vs:clientom",
            "vs:containsproppersistedastext",
            "vs:contentmodel",
            "vs:custompersist",
            "vs:deprecated",
            "vs:description",
            "vs:disallowedancestor",
            "vs:disallowedonmobilepages",
            "vs:displayname",
            "vs:excludefromcollections",
            "vs:htmlequivalent",
            "vs:implicitclosure",
            "vs:islicensed",
            "vs:isproperty",
            "vs:isxml",
            "vs:itemplatederived",
            "vs:noambientcontentmodel",
            "vs:nonbrowseable",
            "vs:overrideaddparsedsubobject",
            "vs:parsechildren",
            "vs:qualifiedbasetypename",
            "vs:qualifiedtypename",
            "vs:requiredancestor",
            "vs:singletemplateinstance",
            "vs:tagkey",
            "vs:requiredprojectcapabilities",
        };
    }

    /// <summary>
    /// Describes one schema file; every property has a private setter, so values are fixed once a
    /// constructor has run.
    /// </summary>
    internal class SchemaFileInfo : IHtmlSchemaFile
    {
        public string File { get; private set; }

        public string Name { get; private set; }

        public string FriendlyName { get; private set; }

        public bool IsMobile { get; private set; }

        public bool IsNonBrowseable { get; private set; }

        public bool IsSupplemental { get; private set; }

        /// <summary>
        /// Copies all six properties from another IHtmlSchemaFile into a new instance.
        /// </summary>
        public SchemaFileInfo(IHtmlSchemaFile fileInfo)
            : this(fileInfo.File, fileInfo.Name, fileInfo.FriendlyName, fileInfo.IsMobile, fileInfo.IsNonBrowseable, fileInfo.IsSupplemental)
        { }

        /// <summary>
        /// Shorthand for a schema with an empty friendly name that is not mobile and not
        /// supplemental but is marked non-browseable.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Does not call overridable methods")]
        public SchemaFileInfo(string filePath, string uri)
            : this(filePath, uri, string.Empty, false, true, false)
        { }

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "Does not call overridable methods")]
        public SchemaFileInfo(string filePath, string uri, string friendlyName, bool isMobile, bool isNonBrowseable, bool isSupplemental)
        {
            File = filePath;
            Name = uri;
            FriendlyName = friendlyName;
            IsMobile = isMobile;
            IsNonBrowseable = isNonBrowseable;
            IsSupplemental = isSupplemental;
        }
    }

    internal static class SchemaItemPropertyNames
    {
        /// <summary>
        /// Position 0, "path", matches the index where the reader stores a schema's own file path
        /// and later reads it back to resolve included schemas.
        /// </summary>
        internal static string[] PropertyNames = new string[]
        {
            "path",
            "targetnamespace",
            "version",
            "vs:clientom",
            "vs:cssschema",
            "vs:customattrprefix",
            "vs:defaultns",
            "vs:friendlyname",
            "vs:generatedcontrolsschema",
            "vs:htmlflavor",
            "vs:icon",
            "vs:isaspschema",
            "vs:ishtmlschema",
            "vs:ismobile",
            "vs:isserverschema",
            "vs:issupplemental",
            "vs:multiplescriptlanguages",
            "vs:nonbrowseable",
            "vs:succinctfriendlyname",
            "vs:xhtmlvalidation",
            "xmlns",
            "xmlns:svg",
            "xmlns:vs",
            "xmlns:xsd"
        };
    }
}
