/*
 * Rebuilds a schema graph from a flat sequence of primitive values, and subclasses supply how
 * ints, strings, bools and bytes are read. SchemaItemReaderBase.Read fixes the section order:
 * header, included schemas, top-level elements, element types, element groups, attribute groups
 * and attribute types. Every by-name reference met while reading is queued as an UnsatisfiedLink.
 * ConnectGraph resolves these links once all named items, including those copied from included
 * schemas, sit in the root SchemaItem's dictionaries.
 */
using System.Collections.Generic;
using System.IO;
using Renvilia.VisualStudio.Html.Schemas.Model;

namespace Renvilia.VisualStudio.Html.Schemas.Persistence
{
    internal abstract class SchemaItemReader : SchemaItemReaderBase
    {
        protected StringTable StringTable { get; set; }

        protected SchemaItemReader(string path) : base(path) { }

        protected abstract int ReadInt();
        protected abstract string ReadString();
        protected abstract bool ReadBool();
        protected abstract byte ReadByte();

		private static void CheckVersionId(string id)
		{
		}

		/// <summary>
		/// The version string is read raw, before any table exists. A flag then says whether a
		/// string table follows. The table is loaded before the schema's own attributes because
		/// ReadStringHelper uses it for every later string.
		/// </summary>
		protected override void ReadHeader()
		{
			CheckVersionId(ReadString());

			if(ReadBool())
			{
				StringTable = new StringTable();

				StringTable.Read(ReadString, ReadInt);
			}

			ReadAttributes(SchemaItem);
		}

		/// <summary>
		/// When a string table is present, each string is stored as an index read by ReadInt and
		/// looked up in the table; otherwise the text itself is read.
		/// </summary>
		private string ReadStringHelper()
		{
			var value = (string)null;

			if(StringTable != null)
			{
				var index = ReadInt();

				value = StringTable.GetString(index);
			}
			else
				value = ReadString();

			return value;
		}

		/// <summary>
		/// Each entry is the relative path of an included schema, which ReadSchemaItem loads and
		/// merges immediately.
		/// </summary>
		protected override void ReadSchemaItems()
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				var name = ReadStringHelper();

				ReadSchemaItem(name);
			}
		}

		/// <summary>
		/// Each group holds its attributes (its name at index 0), then the names of the attribute
		/// groups it references, queued as links, and then its own attribute infos.
		/// </summary>
		protected override void ReadAttributeGroups()
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				var attributeGroup = new AttributeGroup(SchemaItem);

				ReadAttributes(attributeGroup);

				var name = attributeGroup[0];

				foreach(var attributeGroupName in ReadNames())
					UnsatisifedLinks.Add(new UnsatisfiedLink(attributeGroup, attributeGroupName, LinkType.ATTRIBUTE_GROUP_REF));

				ReadAttributeInfos(attributeGroup.AttributeInfos);

				SchemaItem.AttributeGroups.Add(name, attributeGroup);
			}
		}

		/// <summary>
		/// Types are stored through the indexer, so a type whose name is already present, for
		/// example one copied from an included schema, replaces the earlier entry.
		/// </summary>
		protected override void ReadAttributeTypes()
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				var attributeType = ReadAttributeType();
				var name = attributeType[2];	// name

				SchemaItem.AttributeTypes[name] = attributeType;
			}
		}

		/// <summary>
		/// Layout: the attributes, the Exclusive flag, then the allowed values. Anonymous types
		/// nested inside an attribute use the same layout.
		/// </summary>
		private AttributeType ReadAttributeType()
		{
			var attributeType = new AttributeType(SchemaItem);

			ReadAttributes(attributeType);

			attributeType.Exclusive = ReadBool();

			ReadAttributeValueInfos(attributeType.Values);

			return attributeType;
		}

		private void ReadAttributeValueInfos(IDictionary<string, AttributeValueInfo> attrValueInfos)
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				var attrValueInfo = new AttributeValueInfo(SchemaItem);

				ReadAttributes(attrValueInfo);

				attrValueInfos.Add(attrValueInfo[0], attrValueInfo);	// value
			}
		}

		protected override void ReadElementGroups()
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				var elemGroup = new ElementGroup(SchemaItem);

				ReadAttributes(elemGroup);

				var name = elemGroup[0];

				foreach(var groupName in ReadNames())
					UnsatisifedLinks.Add(new UnsatisfiedLink(elemGroup, groupName, LinkType.ELEMENT_GROUP_REF));

				ReadElementInfos(elemGroup.ElementInfos, elemGroup);

				SchemaItem.ElementGroups.Add(name, elemGroup);
			}
		}

		protected override void ReadElementInfos(IDictionary<string, ElementInfo> elemInfos)
		{
			ReadElementInfos(elemInfos, SchemaItem);
		}

		/// <summary>
		/// Each entry opens with a flag. True means a by-name reference to a top-level element,
		/// queued against container; false means an inline element. An inline element either names
		/// its type in attribute 5, which is resolved later, or has an anonymous ElementType
		/// serialized right after its attributes.
		/// </summary>
		private void ReadElementInfos(IDictionary<string, ElementInfo> elemInfos, BaseInfo container)
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				if(ReadBool())
				{
					var elemRef = ReadStringHelper();

					UnsatisifedLinks.Add(new UnsatisfiedLink(container, elemRef, LinkType.ELEMENT_REF));
				}
				else
				{
					var elemInfo = new ElementInfo(SchemaItem);

					ReadAttributes(elemInfo);

					var typeName = elemInfo.Attributes[5];	// type

					if(typeName != null)
					{
						UnsatisifedLinks.Add(new UnsatisfiedLink(elemInfo, typeName, LinkType.ELEMENT_TYPE));
					}
					else
						elemInfo.ElementType = ReadElementType();

					var name = elemInfo.Attributes[4];	// name

					elemInfos.Add(name, elemInfo);
				}
			}
		}

		/// <summary>
		/// Layout: the attributes, the referenced element group names, the referenced attribute
		/// group names, child elements read with this type as their container, and finally the
		/// attribute infos.
		/// </summary>
		protected ElementType ReadElementType()
		{
			var elemType = new ElementType(SchemaItem);

			ReadAttributes(elemType);

			foreach (var name in ReadNames())
				UnsatisifedLinks.Add(new UnsatisfiedLink(elemType, name, LinkType.ELEMENT_GROUP_REF));

			foreach (var name in ReadNames())
				UnsatisifedLinks.Add(new UnsatisfiedLink(elemType, name, LinkType.ATTRIBUTE_GROUP_REF));

			ReadElementInfos(elemType.ElementInfos, elemType);

			ReadAttributeInfos(elemType.AttributeInfos);

			return elemType;
		}

		protected override void ReadElementTypes()
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				var elemType = ReadElementType();
				var name = elemType[4];	// name

				SchemaItem.ElementTypes[name] = elemType;
			}
		}

		/// <summary>
		/// An attribute that names its type in attribute 3 is linked later. Otherwise a flag says
		/// whether an anonymous AttributeType follows inline; when the flag is false, the attribute
		/// has no type.
		/// </summary>
		private void ReadAttributeInfos(IDictionary<string, AttributeInfo> attributeInfos)
		{
			var count = ReadInt();

			for(var j = 0; j < count; j++)
			{
				var attributeInfo = new AttributeInfo(SchemaItem);

				ReadAttributes(attributeInfo);

				var typeName = attributeInfo[3];	// type

				if(typeName != null)
				{
					UnsatisifedLinks.Add(new UnsatisfiedLink(attributeInfo, typeName, LinkType.ATTRIBUTE_TYPE));
				}
				else if(ReadBool())
				{
					attributeInfo.AttributeType = ReadAttributeType();
				}

				var name = attributeInfo[2];	// name

				attributeInfos.Add(name, attributeInfo);
			}
		}

		private IList<string> ReadNames()
		{
			var count = ReadInt();
			var names = new List<string>(count);

			for(var j = 0; j < count; j++)
			{
				var name = ReadStringHelper();

				names.Add(name);
			}

			return names;
		}

		/// <summary>
		/// The count is a single byte, so one item carries at most 255 attributes. Each attribute
		/// is a byte index followed by a string value.
		/// </summary>
		protected void ReadAttributes(BaseInfo bi)
		{
			var count = ReadByte();

			for(byte j = 0; j < count; j++)
			{
				var key = ReadByte();
				var val = ReadStringHelper();

				bi[key] = val;
			}
		}
	}

	internal abstract class SchemaItemReaderBase
	{
		protected SchemaItem SchemaItem { get; private set; }
		protected IList<UnsatisfiedLink> UnsatisifedLinks { get; private set; }

		protected SchemaItemReaderBase(string path)
		{
			SchemaItem = new SchemaItem(path);
			// Attribute 0 of the root holds its own path, and ReadSchemaItem combines included
			// paths with the directory of that path.
			SchemaItem.Attributes[0] = path;	// path

			UnsatisifedLinks = new List<UnsatisfiedLink>();
		}

		protected virtual SchemaItem Read()
		{
			ReadHeader();
			ReadSchemaItems();
			ReadElementInfos(SchemaItem.ElementInfos);
			ReadElementTypes();
			ReadElementGroups();
			ReadAttributeGroups();
			ReadAttributeTypes();
			ConnectGraph();

			return SchemaItem;
		}

        internal static SchemaItem CreateSchemaItem(string path)
        {
            var item = (SchemaItem)null;

            // Included schemas are always read from the .xsd file beside the given path through
            // the XML reader, so dir/common.bin becomes dir/common.xsd.
            var xsdPath = Path.ChangeExtension(path, ".xsd");
            if (item == null)
                item = SchemaItemXMLReader.Read(xsdPath);

            return item;
        }

		protected abstract void ReadHeader();
		protected abstract void ReadSchemaItems();
		protected abstract void ReadElementInfos(IDictionary<string, ElementInfo> elemInfos);
		protected abstract void ReadElementTypes();
		protected abstract void ReadElementGroups();
		protected abstract void ReadAttributeTypes();
		protected abstract void ReadAttributeGroups();

		protected void ReadSchemaItem(string path)
		{
			// Relative include paths are resolved against this schema's directory: sub\a.xsd
			// included from schemas\main.bin gives schemas\sub\a.xsd.
			path = Path.Combine(Path.GetDirectoryName(SchemaItem.Attributes[0]), path);

			var schemaItem = CreateSchemaItem(path);

			SchemaItem.SchemaItems.Add(schemaItem);

			// Entries are merged by key through the indexer, so a schema included later overwrites
			// an entry of the same name from an earlier one.
			CopyCollection(schemaItem.ElementInfos, SchemaItem.ElementInfos);
			CopyCollection(schemaItem.ElementTypes, SchemaItem.ElementTypes);
			CopyCollection(schemaItem.ElementGroups, SchemaItem.ElementGroups);
            CopyCollection(schemaItem.AttributeTypes, SchemaItem.AttributeTypes);
            CopyCollection(schemaItem.AttributeGroups, SchemaItem.AttributeGroups);
		}

		private void CopyCollection<T>(IDictionary<string, T> copyFrom, IDictionary<string, T> copyTo)
		{
            foreach (var pair in copyFrom)
            {
                copyTo[pair.Key] = pair.Value;
            }
		}

		/// <summary>
		/// Links are dispatched by the kind of their container. A missing element or attribute type
		/// is skipped and leaves the info untyped. Referenced elements and groups are fetched with
		/// the dictionary indexer, which under the IDictionary contract throws KeyNotFoundException
		/// when the name is absent. A container of none of these kinds is passed over.
		/// </summary>
		private void ConnectGraph()
		{
			foreach(var u in UnsatisifedLinks)
			{
				var container = u.Container;
				var name = u.Name;

				var elemInfo = container as ElementInfo;

				if(elemInfo != null)
				{
					ElementType elemType;

					if(SchemaItem.ElementTypes.TryGetValue(name, out elemType))
						elemInfo.ElementType = elemType;

					continue;
				}

				var attrInfo = container as AttributeInfo;

				if(attrInfo != null)
				{
					AttributeType attrType;

					if(name != null && SchemaItem.AttributeTypes.TryGetValue(name, out attrType))
						attrInfo.AttributeType = attrType;

					continue;
				}

				var elemGroup = container as ElementGroup;

				if(elemGroup != null)
				{
					switch(u.LinkType)
					{
						case LinkType.ELEMENT_REF:
							var referencedInfo = SchemaItem.ElementInfos[name];

							elemGroup.ElementInfos[name] = referencedInfo;
							continue;
						case LinkType.ELEMENT_GROUP_REF:
							var referencedGroup = SchemaItem.ElementGroups[name];

							elemGroup.ElementGroups[name] = referencedGroup;
							continue;
					}

					continue;
				}

				var attrGroup = container as AttributeGroup;

				if(attrGroup != null)
				{
					// Any link whose container is an attribute group is treated as an attribute
					// group reference, whatever its LinkType.
					var group = SchemaItem.AttributeGroups[name];

					attrGroup.AttributeGroups.Add(name, group);

					continue;
				}

				var ownerType = container as ElementType;

				if(ownerType != null)
				{
					switch(u.LinkType)
					{
						case LinkType.ATTRIBUTE_GROUP_REF:
							var referencedAttrGroup = SchemaItem.AttributeGroups[name];

							ownerType.AttributeGroups.Add(name, referencedAttrGroup);
							continue;
						case LinkType.ELEMENT_REF:
							var referencedInfo = SchemaItem.ElementInfos[name];

							ownerType.ElementInfos.Add(name, referencedInfo);
							continue;
						case LinkType.ELEMENT_GROUP_REF:
							var referencedGroup = SchemaItem.ElementGroups[name];

							ownerType.ElementGroups.Add(name, referencedGroup);
							continue;
					}

					continue;
				}
			}
		}
	}
}
