/*
 * Answers which element types derive from a given type, directly or indirectly, using the base
 * links in each ElementType's slots 29 and 30. Both maps are built once, on the first query, under
 * a lock, and are never rebuilt, so later changes to the schema's types are not seen. The
 * derived-type map sends each base name to the set of all its descendants, plus the base itself
 * when it is a named type. The element map turns each name back into a new ElementInfo that is
 * handed to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Html.Schemas.Model
{
	internal sealed class DerivedTypesHelper
	{
		/// <summary>
		/// Case-insensitive map from a type's slot-30 name to the ElementInfo built for it. It also
		/// serves as the populated flag checked in EnsurePopulated.
		/// </summary>
		private Dictionary<string, ElementInfo> _qualNameToElemInfo;

		/// <summary>
		/// Case-sensitive map from a base name to every name below it, with the base itself
		/// included when it is a named type.
		/// </summary>
		private Dictionary<string, HashSet<string>> _qualNameToDerivedTypes;

		private SchemaItem schemaItem;

		internal DerivedTypesHelper(SchemaItem schemaItem)
		{
			this.schemaItem = schemaItem;
		}

		/// <summary>
		/// Every name in a set came from some type's slot 30, which PopulateDerivedElements also
		/// uses as a key, so the indexer lookup finds it. An unknown typeName gives an empty list,
		/// and a known type appears in its own result.
		/// </summary>
		internal ICollection<IHtmlElement> GetDerivedTypes(string typeName)
		{
			List<IHtmlElement> list = new List<IHtmlElement>();
			EnsurePopulated();
			HashSet<string> value = null;
			if (_qualNameToDerivedTypes.TryGetValue(typeName, out value))
			{
				foreach (string item in value)
				{
					ElementInfo elem = _qualNameToElemInfo[item];
					list.Add(elem);
				}
			}
			return list;
		}

		/// <summary>
		/// Also true when both names are the same named type, because each type is added to its own
		/// set. False for an unknown base.
		/// </summary>
		internal bool IsDerivedFrom(string qualTypeName, string baseQualTypeName)
		{
			bool result = false;
			EnsurePopulated();
			HashSet<string> value = null;
			if (_qualNameToDerivedTypes.TryGetValue(baseQualTypeName, out value))
			{
				result = value.Contains(qualTypeName);
			}
			return result;
		}

		/// <summary>
		/// Runs three passes: group names by their direct base, expand each group to all
		/// descendants, then add every named type to its own set.
		/// </summary>
		private void PopulateDerivedTypes()
		{
			Dictionary<string, List<string>> directDerivedTypes = GetDirectDerivedTypes(schemaItem.ElementTypes.Values);
			_qualNameToDerivedTypes = GetAllDerivedTypes(directDerivedTypes);
			AppendSelfToDerivedTypes(schemaItem.ElementTypes.Values, _qualNameToDerivedTypes);
		}

		private Dictionary<string, List<string>> GetDirectDerivedTypes(IEnumerable<ElementType> elementTypes)
		{
			Dictionary<string, List<string>> dictionary = new Dictionary<string, List<string>>();
			foreach (ElementType elementType in elementTypes)
			{
				// Types without a slot-30 name, or without a base in slot 29, add no edge.
				string qualTypeName = elementType[30];
				if (qualTypeName != null)
				{
					string baseQualTypeName = elementType[29];
					if (baseQualTypeName != null)
					{
						List<string> value;
						if (!dictionary.TryGetValue(baseQualTypeName, out value))
						{
							value = new List<string>();
							dictionary[baseQualTypeName] = value;
						}
						value.Add(qualTypeName);
					}
				}
			}
			return dictionary;
		}

		private Dictionary<string, HashSet<string>> GetAllDerivedTypes(Dictionary<string, List<string>> directDerivations)
		{
			Dictionary<string, HashSet<string>> dictionary = new Dictionary<string, HashSet<string>>();
			foreach (KeyValuePair<string, List<string>> directDerivation in directDerivations)
			{
				string key = directDerivation.Key;
				HashSet<string> allDerivedTypesForQualType = GetAllDerivedTypesForQualType(key, directDerivations);
				dictionary[key] = allDerivedTypesForQualType;
			}
			return dictionary;
		}

		/// <summary>
		/// Breadth-first walk: the list grows while it is iterated, so each derived type's own
		/// children are queued behind it. With edges A→B and B→C, the list for A starts as [B];
		/// reaching B appends C, giving {B, C}. The set drops repeats when two paths reach the same
		/// type.
		/// </summary>
		private HashSet<string> GetAllDerivedTypesForQualType(string curQualTypeName, Dictionary<string, List<string>> allDirectDerivedTypes)
		{
			List<string> list = new List<string>(allDirectDerivedTypes[curQualTypeName]);
			HashSet<string> hashSet = new HashSet<string>();
			for (int i = 0; i < list.Count; i++)
			{
				string derivedTypeName = list[i];
				if (allDirectDerivedTypes.TryGetValue(derivedTypeName, out List<string> value))
				{
					list.AddRange(value);
				}
				hashSet.Add(derivedTypeName);
			}
			return hashSet;
		}

		/// <summary>
		/// Creates empty sets for types that have no derived types, so every named type maps at
		/// least to itself. In the example above, C ends as {C} and A as {B, C, A}.
		/// </summary>
		private void AppendSelfToDerivedTypes(IEnumerable<ElementType> allElementTypes, Dictionary<string, HashSet<string>> qualNameToDerivedTypes)
		{
			foreach (ElementType elementType in allElementTypes)
			{
				string qualTypeName = elementType[30];
				if (qualTypeName != null)
				{
					if (!qualNameToDerivedTypes.TryGetValue(qualTypeName, out HashSet<string> value))
					{
						value = new HashSet<string>();
						qualNameToDerivedTypes[qualTypeName] = value;
					}
					value.Add(qualTypeName);
				}
			}
		}

		/// <summary>
		/// Builds a new ElementInfo for each named type. Slot 4 holds the type's slot 17, or a name
		/// derived from the qualified name when slot 17 is null.
		/// </summary>
		private void PopulateDerivedElements()
		{
			_qualNameToElemInfo = new Dictionary<string, ElementInfo>(StringComparer.OrdinalIgnoreCase);
			foreach (ElementType elementType in schemaItem.ElementTypes.Values)
			{
				string qualTypeName = elementType[30];
				if (qualTypeName == null)
				{
					continue;
				}
				string displayName = elementType[17];
				if (displayName == null)
				{
					// The fallback keeps the text before the first comma, then the part after its
					// last dot, so "Ns.Ui.Button, Lib" gives "Button". With no dot, LastIndexOf
					// returns -1 and the whole part is kept. A name with no comma makes Substring
					// receive -1 and throw.
					string typeName = qualTypeName.Substring(0, qualTypeName.IndexOf(','));
					int startIndex = typeName.LastIndexOf('.');
					displayName = typeName.Substring(startIndex + 1);
				}
				ElementInfo value = new ElementInfo(schemaItem);
				value.ElementType = elementType;
				value.Attributes[4] = displayName;
				_qualNameToElemInfo[qualTypeName] = value;
			}
		}

		/// <summary>
		/// The lock serializes the first build. The check uses _qualNameToElemInfo, which is
		/// assigned in the second step, so if the first step throws the field stays null and the
		/// next call retries.
		/// </summary>
		private void EnsurePopulated()
		{
			lock (this)
			{
				if (_qualNameToElemInfo == null)
				{
					PopulateDerivedTypes();
					PopulateDerivedElements();
				}
			}
		}
	}
}
