/*
 * Schema-backed property bags for HTML elements, attributes and attribute values. Each reads
 * string properties through the base GetValue2(int) and resolves numeric description ids through
 * the schema. SchemaAttribute falls back to its AttributeSet for properties it does not hold, and
 * takes its values from the set's case-insensitive dictionary. ElementIndex builds, under a lock
 * on the first query, a transitive base-to-derived map of scope ids and a SchemaElement for each
 * scope. ItemDescriptionLoader reads description text from an XML file on a background task and
 * returns empty descriptions until that load finishes; ElementGroup nests groups into a tree that
 * is searched depth-first.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Xml;

using Renvilia.VisualStudio.Html.Schemas;

internal static class DefaultNameTable
{
    internal static string[] TagNames = new string[] { ResourceStrings.DecodeString(233567550), ResourceStrings.DecodeString(233567195), ResourceStrings.DecodeString(233567605) };
}

/// <summary>
/// Property indexes are the AttributeProperty enum values cast to int.
/// </summary>
internal sealed class SchemaAttribute : PropertyBag, IHtmlAttribute
{
    private AttributeSet attributeSet;

    public SchemaAttribute(HtmlSchema schema) : base(ElementNameTable.ElementNames, schema)
    {
    }

    public AttributeSet GetAttributeSet()
    {
        return attributeSet;
    }

    public void SetAttributeSet(AttributeSet value)
    {
        attributeSet = value;
    }

    /// <summary>
    /// A null own value falls back to the set's value at the same index; a non-null own value, even
    /// an empty one, takes precedence.
    /// </summary>
    public override string GetValue2(int index)
    {
        string value = base.GetValue2(index);
        if (value == null && GetAttributeSet() != null)
        {
            value = GetAttributeSet().GetValue2(index);
        }
        return value;
    }

    public string Name
    {
        get
        {
            return GetPropertyValue(AttributeProperty.Name);
        }
    }

    /// <summary>
    /// The property holds a numeric description id; a missing or non-numeric value fails
    /// int.TryParse and gives ItemDescription.Empty.
    /// </summary>
    public IHtmlItemDescription Description
    {
        get
        {
            string value = GetPropertyValue(AttributeProperty.Description);
            int id;
            if (int.TryParse(value, out id))
            {
                return GetSchema().GetDescriptionById(id);
            }
            return ItemDescription.Empty;
        }
    }

    /// <summary>
    /// Builds a new list on each call, and the list is empty when no set is attached.
    /// </summary>
    public ICollection<IHtmlAttributeValue> GetValues()
    {
        IDictionary<string, SchemaAttributeValue> values = GetAttributeSet() != null ? GetAttributeSet().GetAttributes() : new Dictionary<string, SchemaAttributeValue>();
        return values.Values.ToList<IHtmlAttributeValue>();
    }

    /// <summary>
    /// The lookup ignores case because AttributeSet creates its dictionary with OrdinalIgnoreCase.
    /// The result is null when there is no set or no match.
    /// </summary>
    public IHtmlAttributeValue GetValue(string name)
    {
        SchemaAttributeValue value = null;
        IDictionary<string, SchemaAttributeValue> values = GetAttributeSet() != null ? GetAttributeSet().GetAttributes() : new Dictionary<string, SchemaAttributeValue>();
        values.TryGetValue(name, out value);
        return value;
    }

    bool IHtmlAttribute.IsExclusive()
    {
        return GetAttributeSet() != null && GetAttributeSet().GetIsExclusive();
    }

    public string GetPropertyValue(AttributeProperty property)
    {
        return GetValue2((int)property);
    }

    /// <summary>
    /// string.Equals treats two nulls as equal, so a missing property compared with null gives
    /// true.
    /// </summary>
    public bool PropertyValueEquals(AttributeProperty property, string value, bool ignoreCase = true)
    {
        StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return string.Equals(value, GetPropertyValue(property), comparison);
    }
}

internal sealed class SchemaAttributeValue : PropertyBag, IHtmlAttributeValue
{
    public SchemaAttributeValue(HtmlSchema schema) : base(StringTable.ey, schema)
    {
    }

    public string Value
    {
        get
        {
            return GetPropertyValue(AttributeValueProperty.Value);
        }
    }

    public IHtmlItemDescription Description
    {
        get
        {
            string value = GetPropertyValue(AttributeValueProperty.Description);
            int id;
            if (int.TryParse(value, out id))
            {
                return GetSchema().GetDescriptionById(id);
            }
            return ItemDescription.Empty;
        }
    }

    public string GetPropertyValue(AttributeValueProperty property)
    {
        return GetValue2((int)property);
    }

    /// <summary>
    /// string.Compare orders null before any string and treats two nulls as equal, so a null value
    /// matches only a missing property.
    /// </summary>
    public bool IsPropertyValueEqual(AttributeValueProperty property, string value, bool ignoreCase)
    {
        string current = GetValue2((int)property);
        StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return 0 == string.Compare(value, current, comparison);
    }
}

/// <summary>
/// Holds the values shared by every SchemaAttribute that points at this set, keyed by value without
/// regard to case, together with the exclusive flag that IHtmlAttribute.IsExclusive reads.
/// </summary>
internal sealed class AttributeSet : PropertyBag
{
    private IDictionary<string, SchemaAttributeValue> attributes;
    private bool isExclusive;

    internal AttributeSet(HtmlSchema schema) : base(ElementNameTable.ElementNames, schema)
    {
        SetAttributes(new Dictionary<string, SchemaAttributeValue>(StringComparer.OrdinalIgnoreCase));
    }

    internal IDictionary<string, SchemaAttributeValue> GetAttributes()
    {
        return attributes;
    }

    private void SetAttributes(IDictionary<string, SchemaAttributeValue> value)
    {
        attributes = value;
    }

    internal bool GetIsExclusive()
    {
        return isExclusive;
    }

    internal void SetIsExclusive(bool value)
    {
        isExclusive = value;
    }
}

/// <summary>
/// relations maps each base id to every id derived from it, directly or through a chain, and each
/// scope id is also added to its own set. Ids are read from scope index 30 and base ids from index
/// 29.
/// </summary>
internal sealed class ElementIndex
{
    private Dictionary<string, SchemaElement> elementsById;
    private Dictionary<string, HashSet<string>> relations;
    private HtmlSchema schema;

    internal ElementIndex(HtmlSchema schema)
    {
        this.schema = schema;
    }

    /// <summary>
    /// An unknown id gives an empty list. A scope id gives its own element plus all of its
    /// descendants.
    /// </summary>
    internal ICollection<IHtmlElement> GetElements(string id)
    {
        List<IHtmlElement> elements = new List<IHtmlElement>();
        EnsureInitialized();
        HashSet<string> related;
        if (relations.TryGetValue(id, out related))
        {
            foreach (string relatedId in related)
            {
                SchemaElement element = elementsById[relatedId];
                elements.Add(element);
            }
        }
        return elements;
    }

    /// <summary>
    /// For example, if A is the base of B and B is the base of C, then relations[A] is {B, C, A},
    /// and both HasRelation("C", "A") and HasRelation("A", "A") are true.
    /// </summary>
    internal bool HasRelation(string id, string baseId)
    {
        bool result = false;
        EnsureInitialized();
        HashSet<string> related;
        if (relations.TryGetValue(baseId, out related))
        {
            result = related.Contains(id);
        }
        return result;
    }

    /// <summary>
    /// AddSelfRelations adds to the dictionary that ExpandAll returns, so it has to run after
    /// ExpandAll.
    /// </summary>
    private void BuildRelations()
    {
        Dictionary<string, List<string>> derived = CollectDerived(schema.GetScopes().Values);
        relations = ExpandAll(derived);
        AddSelfRelations(schema.GetScopes().Values, relations);
    }

    private Dictionary<string, List<string>> CollectDerived(IEnumerable<ElementScope> scopes)
    {
        Dictionary<string, List<string>> derived = new Dictionary<string, List<string>>();
        foreach (ElementScope scope in scopes)
        {
            string id = scope.GetValue2(30);
            if (id != null)
            {
                string baseId = scope.GetValue2(29);
                if (baseId != null)
                {
                    List<string> list;
                    if (!derived.TryGetValue(baseId, out list))
                    {
                        list = new List<string>();
                        derived[baseId] = list;
                    }
                    list.Add(id);
                }
            }
        }
        return derived;
    }

    private Dictionary<string, HashSet<string>> ExpandAll(Dictionary<string, List<string>> derived)
    {
        Dictionary<string, HashSet<string>> result = new Dictionary<string, HashSet<string>>();
        foreach (KeyValuePair<string, List<string>> pair in derived)
        {
            string key = pair.Key;
            result[key] = Expand(key, derived);
        }
        return result;
    }

    /// <summary>
    /// Worklist expansion: pending grows while the loop reads it, and the HashSet removes
    /// duplicates. For example, with {A: [B], B: [C]}, Expand(A) moves from [B] to [B, C] and
    /// returns {B, C}.
    /// </summary>
    private HashSet<string> Expand(string key, Dictionary<string, List<string>> derived)
    {
        List<string> pending = new List<string>(derived[key]);
        HashSet<string> result = new HashSet<string>();
        for (int i = 0; i < pending.Count; i++)
        {
            string item = pending[i];
            List<string> children;
            if (derived.TryGetValue(item, out children))
            {
                pending.AddRange(children);
            }
            result.Add(item);
        }
        return result;
    }

    private void AddSelfRelations(IEnumerable<ElementScope> scopes, Dictionary<string, HashSet<string>> relations)
    {
        foreach (ElementScope scope in scopes)
        {
            string id = scope.GetValue2(30);
            if (id != null)
            {
                HashSet<string> related;
                if (!relations.TryGetValue(id, out related))
                {
                    related = new HashSet<string>();
                    relations[id] = related;
                }
                related.Add(id);
            }
        }
    }

    /// <summary>
    /// When index 17 holds no name, the name is taken from the id: the text before the first comma,
    /// cut after its last dot. For example, "Ns.Sub.Button, Lib" gives "Button". The name is stored
    /// in slot 4 of the element's values.
    /// </summary>
    private void BuildElements()
    {
        elementsById = new Dictionary<string, SchemaElement>(StringComparer.OrdinalIgnoreCase);
        foreach (ElementScope scope in schema.GetScopes().Values)
        {
            string id = scope.GetValue2(30);
            if (id == null)
            {
                continue;
            }
            string name = scope.GetValue2(17);
            if (name == null)
            {
                string typeName = id.Substring(0, id.IndexOf(','));
                int lastDot = typeName.LastIndexOf('.');
                name = typeName.Substring(lastDot + 1);
            }
            SchemaElement element = new SchemaElement(schema);
            element.SetScope(scope);
            element.GetValues2()[4] = name;
            elementsById[id] = element;
        }
    }

    /// <summary>
    /// The lock makes concurrent first calls build only once. elementsById serves as the "built"
    /// flag and is assigned only after BuildRelations, so relations already exist whenever the flag
    /// is set.
    /// </summary>
    private void EnsureInitialized()
    {
        lock (this)
        {
            if (elementsById == null)
            {
                BuildRelations();
                BuildElements();
            }
        }
    }
}

/// <summary>
/// loadCount stays 0 until the file load finishes, and GetDescription returns ItemDescription.Empty
/// until then; Interlocked makes the finished load visible to other threads.
/// </summary>
internal sealed class ItemDescriptionLoader
{
    private long loadCount;
    public IDictionary<int, IHtmlItemDescription> descriptions = new Dictionary<int, IHtmlItemDescription>();

    /// <summary>
    /// The description file sits in the same directory as path, with the same file name and its
    /// extension replaced. If that file does not exist, no load starts and every lookup returns
    /// Empty.
    /// </summary>
    public ItemDescriptionLoader(string path)
    {
        string directory = Path.GetDirectoryName(path);
        string fileName = Path.GetFileName(path);
        fileName = Path.ChangeExtension(fileName, ResourceStrings.DecodeString(233567025));
        string filePath = Path.Combine(directory, fileName);
        if (File.Exists(filePath))
        {
            Task.Factory.StartNew(() => LoadDescriptions(filePath));
        }
    }

    /// <summary>
    /// A preloaded dictionary starts loadCount at 1, so lookups work at once.
    /// </summary>
    public ItemDescriptionLoader(IDictionary<int, IHtmlItemDescription> descriptions)
    {
        this.descriptions = descriptions;
        loadCount = 1L;
    }

    public IHtmlItemDescription GetDescription(int id)
    {
        IHtmlItemDescription description;
        if (Interlocked.Read(ref loadCount) > 0L && descriptions.TryGetValue(id, out description))
        {
            return description;
        }
        return ItemDescription.Empty;
    }

    /// <summary>
    /// Each selected node needs an id attribute that parses as an integer. Its trimmed inner text
    /// has each run of CR, LF, tab and space collapsed into one space, so "a \r\n  b" becomes "a
    /// b", and a later duplicate id replaces the earlier one. Any exception ends the load silently
    /// and leaves loadCount at 0, which hides even the entries already parsed.
    /// </summary>
    private void LoadDescriptions(string filePath)
    {
        try
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(filePath);
            XmlNodeList nodes = document.SelectNodes(ResourceStrings.DecodeString(233567035));
            foreach (XmlNode node in nodes)
            {
                XmlAttribute idAttribute = node.Attributes[ResourceStrings.DecodeString(233567014)];
                XmlAttribute extraAttribute = node.Attributes[ResourceStrings.DecodeString(233566993)];
                if (idAttribute != null)
                {
                    string extra = string.Empty;
                    int id;
                    if (int.TryParse(idAttribute.Value, out id))
                    {
                        string text = node.InnerText.Trim();
                        StringBuilder builder = new StringBuilder();
                        // Starts as a non-whitespace character so that the first whitespace run
                        // still produces a space.
                        char previous = 'X';
                        for (int i = 0; i < text.Length; i++)
                        {
                            char c = text[i];
                            if (c == '\r' || c == '\n' || c == '\t' || c == ' ')
                            {
                                if (!char.IsWhiteSpace(previous))
                                {
                                    builder.Append(' ');
                                }
                            }
                            else
                            {
                                builder.Append(c);
                            }
                            previous = c;
                        }
                        if (extraAttribute != null && extraAttribute.Value != null)
                        {
                            extra = extraAttribute.Value;
                        }
                        descriptions[id] = new ItemDescription(builder.ToString(), extra);
                    }
                }
            }
            Interlocked.Increment(ref loadCount);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Both dictionaries ignore case. Groups nest through childGroups to form a tree.
/// </summary>
internal sealed class ElementGroup : PropertyBag
{
    private IDictionary<string, ElementGroup> childGroups;
    private IDictionary<string, SchemaElement> elements;

    internal ElementGroup(HtmlSchema schema) : base(ElementGroupNameTable.CommonNames, schema)
    {
        SetChildGroups(new Dictionary<string, ElementGroup>(StringComparer.OrdinalIgnoreCase));
        SetElements(new Dictionary<string, SchemaElement>(StringComparer.OrdinalIgnoreCase));
    }

    internal IDictionary<string, ElementGroup> GetChildGroups()
    {
        return childGroups;
    }

    private void SetChildGroups(IDictionary<string, ElementGroup> value)
    {
        childGroups = value;
    }

    internal IDictionary<string, SchemaElement> GetElements()
    {
        return elements;
    }

    private void SetElements(IDictionary<string, SchemaElement> value)
    {
        elements = value;
    }

    /// <summary>
    /// Lists this group's own elements first and then each child group's elements depth-first;
    /// duplicates across groups are kept.
    /// </summary>
    internal IList<SchemaElement> GetAllElements()
    {
        List<SchemaElement> result = new List<SchemaElement>();
        foreach (SchemaElement element in GetElements().Values)
        {
            result.Add(element);
        }
        foreach (ElementGroup group in GetChildGroups().Values)
        {
            IList<SchemaElement> groupElements = group.GetAllElements();
            result.AddRange(groupElements);
        }
        return result;
    }

    /// <summary>
    /// This group's own dictionary is checked first, then the child groups in enumeration order,
    /// and the first match wins; the result is null when nothing matches.
    /// </summary>
    internal SchemaElement FindElement(string name)
    {
        SchemaElement element = null;
        if (!GetElements().TryGetValue(name, out element))
        {
            foreach (ElementGroup group in GetChildGroups().Values)
            {
                element = group.FindElement(name);
                if (element != null)
                {
                    break;
                }
            }
        }
        return element;
    }
}

/// <summary>
/// ElementGroup passes this table to its PropertyBag base.
/// </summary>
internal static class ElementGroupNameTable
{
    internal static string[] CommonNames = new string[] { ResourceStrings.DecodeString(233567550), ResourceStrings.DecodeString(233567605) };
}

/// <summary>
/// SchemaAttribute and AttributeSet pass this table to their PropertyBag base.
/// </summary>
internal static class ElementNameTable
{
    internal static string[] ElementNames = new string[]
    {
        ResourceStrings.DecodeString(233567684), ResourceStrings.DecodeString(233567538), ResourceStrings.DecodeString(233567550),
        ResourceStrings.DecodeString(233567531), ResourceStrings.DecodeString(233567508), ResourceStrings.DecodeString(233567518),
        ResourceStrings.DecodeString(233567605), ResourceStrings.DecodeString(233567594), ResourceStrings.DecodeString(233567554),
        ResourceStrings.DecodeString(233567393), ResourceStrings.DecodeString(233567376), ResourceStrings.DecodeString(233567362),
        ResourceStrings.DecodeString(233567478), ResourceStrings.DecodeString(233567440), ResourceStrings.DecodeString(233567431),
        ResourceStrings.DecodeString(233567270), ResourceStrings.DecodeString(233567252), ResourceStrings.DecodeString(233567241),
        ResourceStrings.DecodeString(233567605), ResourceStrings.DecodeString(233567354), ResourceStrings.DecodeString(233567315),
        ResourceStrings.DecodeString(233567299), ResourceStrings.DecodeString(233568190), ResourceStrings.DecodeString(233568144),
        ResourceStrings.DecodeString(233568132), ResourceStrings.DecodeString(233568225), ResourceStrings.DecodeString(233568193),
        ResourceStrings.DecodeString(233568057), ResourceStrings.DecodeString(233568016), ResourceStrings.DecodeString(233568114),
        ResourceStrings.DecodeString(233568109), ResourceStrings.DecodeString(233568065), ResourceStrings.DecodeString(233567925),
        ResourceStrings.DecodeString(233567896)
    };
}

internal static class AttributeNameTable
{
    internal static string[] AttributeNames = new string[]
    {
        ResourceStrings.DecodeString(233567996), ResourceStrings.DecodeString(233567977), ResourceStrings.DecodeString(233567961),
        ResourceStrings.DecodeString(233567945), ResourceStrings.DecodeString(233567550), ResourceStrings.DecodeString(233567531),
        ResourceStrings.DecodeString(233567518), ResourceStrings.DecodeString(233567797), ResourceStrings.DecodeString(233567765),
        ResourceStrings.DecodeString(233567755), ResourceStrings.DecodeString(233567846), ResourceStrings.DecodeString(233567832),
        ResourceStrings.DecodeString(233566655), ResourceStrings.DecodeString(233566613), ResourceStrings.DecodeString(233567362),
        ResourceStrings.DecodeString(233567440), ResourceStrings.DecodeString(233566602), ResourceStrings.DecodeString(233567431),
        ResourceStrings.DecodeString(233566694), ResourceStrings.DecodeString(233566685), ResourceStrings.DecodeString(233566525),
        ResourceStrings.DecodeString(233566485), ResourceStrings.DecodeString(233566476), ResourceStrings.DecodeString(233566560),
        ResourceStrings.DecodeString(233566548), ResourceStrings.DecodeString(233566533), ResourceStrings.DecodeString(233566399),
        ResourceStrings.DecodeString(233567605), ResourceStrings.DecodeString(233566364), ResourceStrings.DecodeString(233566432),
        ResourceStrings.DecodeString(233566425), ResourceStrings.DecodeString(233566262), ResourceStrings.DecodeString(233566227),
        ResourceStrings.DecodeString(233566221), ResourceStrings.DecodeString(233566317), ResourceStrings.DecodeString(233567925)
    };
}
