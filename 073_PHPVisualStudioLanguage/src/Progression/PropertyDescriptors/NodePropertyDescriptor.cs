/*
 * Read-only property-grid entry showing one GraphProperty of the selected graph node. It uses the
 * property's id as its name and places the supplied display name and description in the default
 * category. Values are read through ISelectedGraphNode.Node, and ResetValue and SetValue throw
 * NotSupportedException.
 */
using System;
using System.ComponentModel;
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Progression.PropertyDescriptors
{
	internal class NodePropertyDescriptor : PropertyDescriptor
	{
		private readonly GraphProperty _property;

		public NodePropertyDescriptor(GraphProperty property, string name, string description)
			: base(property.Id, CreateAttributes(name, description))
		{
			_property = property;
		}

		private static Attribute[] CreateAttributes(string name, string description)
		{
			// BrowsableAttribute(true) lists the entry in the grid, and CategoryAttribute.Default
			// groups it under the default category.
			return new Attribute[]
			{
						new BrowsableAttribute(true),
						CategoryAttribute.Default,
						new DisplayNameAttribute(name),
						new DescriptionAttribute(description),
			};
		}

		public override Type ComponentType
		{
			get { return GetType(); }
		}

		public override bool IsReadOnly
		{
			get { return true; }
		}

		public override Type PropertyType
		{
			get { return _property.DataType; }
		}

		public override bool CanResetValue(object component)
		{
			return false;
		}

		public override object GetValue(object component)
		{
			// Yields null when the component is not an ISelectedGraphNode, its node is not a
			// GraphObject, or the stored value is not a string.
			return ((component as ISelectedGraphNode)?.Node as GraphObject)?[_property] as string;
		}

		public override void ResetValue(object component)
		{
			throw new NotSupportedException();
		}

		public override void SetValue(object component, object value)
		{
			throw new NotSupportedException();
		}

		public override bool ShouldSerializeValue(object component)
		{
			return false;
		}
	}
}
