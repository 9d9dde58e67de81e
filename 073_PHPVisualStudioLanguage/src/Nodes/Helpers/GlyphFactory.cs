/*
 * Maps PHP declarations, semantic nodes and XML member descriptions to icons in two forms: integer
 * indices into a lazily loaded strip of 16×16 images, and Visual Studio ImageMoniker values. The
 * integer glyphs are laid out in blocks of six, where a base index is offset by a Visibility
 * value, and both GetGlyph and VisibilityGlyph rely on that layout. The INode overloads check node
 * interfaces in a fixed order, so more specific kinds such as methods and fields win over
 * functions and variables. The attribute-based overloads share one precedence for type kinds:
 * enum, then trait, then interface, otherwise class.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Microsoft.VisualStudio.Imaging.Interop;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
	/// <summary>
	/// Provides a set of glyphs for PHP nodes.
	/// </summary>
	static class GlyphFactory
	{
		#region ImageList

		/// <summary>
		/// Built on the first GetImageList call and reused afterwards; stays null until then.
		/// </summary>
		private static ImageList _imageList;

		/// <summary>
		/// Values from 186 upward lie outside the range that GetGlyph(int, ...) adjusts for
		/// visibility, so these greyed values and the other high constants below pass through it
		/// unchanged. GreyedClass and GlobalCode share the value 187.
		/// </summary>
		public const int GreyedClass = 11 * 17; //187;
		public const int GreyedPrivateMethod = 11 * 17 + 1; //188;
		public const int GreyedProtectedMethod = 11 * 17 + 2; //189;
		public const int GreyedPublicMethod = 11 * 17 + 3; //190;

		public const int Constant = 6;

		public const int Expression = 203;
		public const int GlobalCode = 11 * 17;
		public const int Library = 11 * 18 - 5;
		public const int Keyword = 206;
		public const int Snippet = 205;

		public const int Variable = 138;
		public const int Field = 42;
		public const int EnumCase = 24;

		/// <summary>
		/// Function and Method share base 72. Methods add a visibility offset, so a private method
		/// yields 76 and a protected one 75, while plain functions stay at 72.
		/// </summary>
		public const int Function = 72;
		public const int Method = 72;
		public const int OverloadedMethod = 78;

		public const int Class = 0; // 0;

		public const int Namespace = 5 * 17 + 5; // 90;

		/// <summary>
		/// Loads the bitmap resource from the assembly that defines LanguageService and splits it
		/// into 16×16 images, treating magenta pixels as transparent. Later calls return the same
		/// cached list.
		/// </summary>
		public static ImageList GetImageList()
		{
			if (_imageList == null)
			{
				var imageList = new ImageList
				{
					ImageSize = new Size(16, 16),
					TransparentColor = Color.FromArgb(255, 0, 255)
				};

				var stream = typeof(Microsoft.VisualStudio.Package.LanguageService).Assembly.GetManifestResourceStream("Resources.completionset.bmp");
				imageList.Images.AddStrip(new Bitmap(stream));
				_imageList = imageList;
			}
			return _imageList;
		}

		#endregion

		/// <summary>
		/// Offsets added to a base glyph inside its block of six; offsets 2 and 5 have no name.
		/// </summary>
		public enum Visibility
		{
			Public = 0,     // public
			Protected = 3,  // protected
			Private = 4,    // private
			Internal = 1,   // internal - used for external modules
		}

		/// <summary>
		/// Only the visibility bits are compared. Private and Protected map to their offsets, and
		/// every other combination, including no bits at all, falls to Public, so Internal is never
		/// returned here.
		/// </summary>
		static public Visibility VisibilityGlyph(PhpMemberAttributes attr)
		{
			switch (attr & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private:
					return Visibility.Private;
				case PhpMemberAttributes.Protected:
					return Visibility.Protected;
				default:
				case PhpMemberAttributes.Public:
					return Visibility.Public;
			}
		}

		/// <summary>
		/// Recovers the offset from a glyph below 186 as its remainder modulo 6; for example, 76
		/// gives 4 (Private). Glyphs from 186 up report Public. Remainders 2 and 5 come back as
		/// unnamed enum values.
		/// </summary>
		static public Visibility VisibilityGlyph(int glyph)
		{
			if (glyph < 3 * 62)
			{
				return (Visibility)(glyph % 6);
			}
			return Visibility.Public;
		}

		/// <summary>
		/// A missing attribute, or any value other than the exact lowercase "protected" or
		/// "private", yields Public.
		/// </summary>
		static public Visibility VisibilityGlyph(System.Xml.XmlAttribute visibilityattr)
		{
			if (visibilityattr != null)
			{
				switch (visibilityattr.Value)
				{
					case "protected": return Visibility.Protected;
					case "private": return Visibility.Private;
				}
			}

			return Visibility.Public;
		}

		/// <summary>
		/// An enum flag wins over trait and interface flags, and trait wins over interface. With
		/// none of the three set, the result is Class.
		/// </summary>
		static public int GetTypeGlyph(PhpMemberAttributes attr)
		{
			if ((attr & (PhpMemberAttributes.Trait | PhpMemberAttributes.Enum | PhpMemberAttributes.Interface)) != 0)
			{
				if ((attr & PhpMemberAttributes.Enum) == 0)
				{
					if ((attr & PhpMemberAttributes.Trait) == 0)
						return 48;//InterfacePublic
					else
						return 114;//TemplatePublic
				}
				else
					return 18; //EnumerationPublic
			}
			else
				return Class;//ClassPublic
		}

		/// <summary>
		/// For a glyph below 186, removes its current offset by subtracting its remainder modulo 6,
		/// then adds the new offset: 74 with Private gives 74 - 2 + 4 = 76, and Class 0 with
		/// Private gives 4. Glyphs from 186 up are returned unchanged.
		/// </summary>
		static public int GetGlyph(int glyph, PhpMemberAttributes visibilityAttr)
		{
			if (glyph < 3 * 62)
			{
				glyph = glyph - glyph % 6 + (int)VisibilityGlyph(visibilityAttr);
			}

			return glyph;
		}

		static public int GetGlyph(TypeDecl x) => GetTypeGlyph(x.MemberAttributes);

		static public int GetGlyph(FunctionDecl x) => Function;

		static public int GetGlyph(MethodDecl x) => Method + (int)VisibilityGlyph(x.Modifiers);

		static public int GetGlyph(FormalParam x) => Variable;

		static public int GetGlyph(DirectVarUse x) => Variable;

		static public int GetGlyph(FieldDeclList x) => Field + (int)VisibilityGlyph(x.Modifiers);

		/// <summary>
		/// Always uses the Public offset, so the result is 24 whatever modifiers the case carries.
		/// The ImageMoniker overload for EnumCaseDecl reads the modifiers instead.
		/// </summary>
		static public int GetGlyph(EnumCaseDecl x) => EnumCase + (int)VisibilityGlyph(PhpMemberAttributes.Public);

		static public int GetGlyph(ConstDeclList x) => Constant + (int)VisibilityGlyph(x.Modifiers);

		/// <summary>
		/// Reads the optional visibility attribute, then accepts only elements named "method" or
		/// "field"; any other name throws ArgumentException.
		/// </summary>
		static public int GetGlyph(System.Xml.XmlNode node)
		{
			var visibility = (int)VisibilityGlyph(node.Attributes["visibility"]);

			var name = node.Name;

			if (name == "method")
				return Method + visibility;

			if (name == "field")
				return Field + visibility;

			throw new ArgumentException();
		}

		/// <summary>
		/// The order of the tests matters: type nodes come first, methods before plain functions,
		/// and fields before plain variables. Namespaces are detected by a Kind bit, and anything
		/// unmatched gets Expression.
		/// </summary>
		static public int GetGlyph(INode node)
		{
			if (node is ITypeNode)
			{
				return GetTypeGlyph((ITypeNode)node);
			}

			if (node is IFunctionNode)
			{
				if (node is IMethodNode)
				{
					return Method + (int)VisibilityGlyph(((IMethodNode)node).MemberAttributes);
				}
				return Function;
			}

			if (node is IVariableNode)
			{
				if (node is IFieldNode)
				{
					return Field + (int)VisibilityGlyph(((IFieldNode)node).MemberAttributes);
				}
				return Variable;
			}

			if (node is IConstantNode)
			{
				return Constant;
			}

			if (node is IKeywordNode)
			{
				return Keyword;
			}

			if ((node.Kind & NodeKind.Namespace) != 0)
			{
				return Namespace;
			}

			return Expression;
		}

		/// <summary>
		/// An aliased type gets 120 before the class, interface or trait tests run, and a type that
		/// is none of these gets 126. A trait gets 144 here, not the 114 returned by the
		/// attribute-based GetTypeGlyph.
		/// </summary>
		static int GetTypeGlyph(ITypeNode typeNode)
		{
			if (typeNode is IAliasedNode)
			{
				return 120;
			}

			if (typeNode.IsClass)
			{
				return Class;
			}

			if (typeNode.IsInterface)
			{
				return 48;
			}

			if (typeNode.IsTrait)
			{
				return 144;
			}

			return 126;
		}

		/// <summary>
		/// Checks in the same order as the integer GetTypeGlyph for ITypeNode, with aliases tested
		/// first.
		/// </summary>
		public static ImageMoniker ImageMoniker(this ITypeNode typeNode)
		{
			if (typeNode is IAliasedNode)
			{
				return Microsoft.VisualStudio.Imaging.KnownMonikers.TypeDefinitionPublic;
			}

			if (typeNode.IsClass)
			{
				return Microsoft.VisualStudio.Imaging.KnownMonikers.ClassPublic;
			}

			if (typeNode.IsInterface)
			{
				return Microsoft.VisualStudio.Imaging.KnownMonikers.InterfacePublic;
			}

			if (typeNode.IsTrait)
			{
				return Microsoft.VisualStudio.Imaging.KnownMonikers.ValueTypePublic;
			}

			return Microsoft.VisualStudio.Imaging.KnownMonikers.TypePublic;
		}

		/// <summary>
		/// Visibility is read only for constants that are type members. Enum cases return their
		/// item moniker regardless of visibility, and non-member or public constants fall to
		/// ConstantPublic.
		/// </summary>
		public static ImageMoniker ImageMoniker(this IConstantNode constant)
		{
			if (constant is ITableTypeMember member)
			{
				if (constant is IEnumCaseNode)
				{
					return Microsoft.VisualStudio.Imaging.KnownMonikers.EnumerationItemPublic;
				}

				switch (member.MemberAttributes & PhpMemberAttributes.VisibilityMask)
				{
					case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.ConstantPrivate;
					case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.ConstantProtected;
				}
			}

			return Microsoft.VisualStudio.Imaging.KnownMonikers.ConstantPublic;
		}

		public static ImageMoniker ImageMoniker(this IFieldNode field)
		{
			switch (field.MemberAttributes & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.FieldPrivate;
				case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.FieldProtected;
				default: return Microsoft.VisualStudio.Imaging.KnownMonikers.FieldPublic;
			}
		}

		public static ImageMoniker ImageMoniker(this IMethodNode method)
		{
			switch (method.MemberAttributes & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.MethodPrivate;
				case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.MethodProtected;
				default: return Microsoft.VisualStudio.Imaging.KnownMonikers.MethodPublic;
			}
		}

		/// <summary>
		/// Follows GetGlyph(INode) but adds an exact Kind match for parameters before the GoToNext
		/// fallback. Constants are reached only when the node is not a variable.
		/// </summary>
		public static ImageMoniker ImageMoniker(this INode node)
		{
			if (node is ITypeNode typeNode)
			{
				return typeNode.ImageMoniker();
			}

			if (node is IFunctionNode)
			{
				if (node is IMethodNode methodNode)
				{
					return methodNode.ImageMoniker();
				}

				return Microsoft.VisualStudio.Imaging.KnownMonikers.MethodPublic;              
			}

			if (node is IVariableNode)
			{
				if (node is IFieldNode fieldNode)
				{
					return fieldNode.ImageMoniker();
				}

				return Microsoft.VisualStudio.Imaging.KnownMonikers.LocalVariable;
			}

			if (node is IConstantNode constantNode)
			{
				return constantNode.ImageMoniker();
			}

			if (node is IKeywordNode)
			{
				return Microsoft.VisualStudio.Imaging.KnownMonikers.IntellisenseKeyword;
			}

			if ((node.Kind & NodeKind.Namespace) != 0)
			{
				return Microsoft.VisualStudio.Imaging.KnownMonikers.NamespacePublic;
			}

			if (node.Kind == NodeKind.Parameter)
			{
				return Microsoft.VisualStudio.Imaging.KnownMonikers.Parameter;
			}

			return Microsoft.VisualStudio.Imaging.KnownMonikers.GoToNext;
		}

		/// <summary>
		/// Moniker counterpart of GetTypeGlyph(PhpMemberAttributes), with the same enum, trait,
		/// interface precedence.
		/// </summary>
		public static ImageMoniker TypeImageMoniker(PhpMemberAttributes attr)
		{
			if ((attr & (PhpMemberAttributes.Trait | PhpMemberAttributes.Enum | PhpMemberAttributes.Interface)) != 0)
			{
				if ((attr & PhpMemberAttributes.Enum) == 0)
				{
					if ((attr & PhpMemberAttributes.Trait) == 0)
						return Microsoft.VisualStudio.Imaging.KnownMonikers.InterfacePublic;
					else
						return Microsoft.VisualStudio.Imaging.KnownMonikers.TemplatePublic;
				}
				else
					return Microsoft.VisualStudio.Imaging.KnownMonikers.EnumerationPublic;
			}
			else
				return Microsoft.VisualStudio.Imaging.KnownMonikers.ClassPublic;
		}

		public static ImageMoniker ImageMoniker(this TypeDecl x) => TypeImageMoniker(x.MemberAttributes);

		public static ImageMoniker ImageMoniker(this FunctionDecl a) => Microsoft.VisualStudio.Imaging.KnownMonikers.Method;

		public static ImageMoniker ImageMoniker(this MethodDecl x)
		{
			switch (x.Modifiers & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.MethodPrivate;
				case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.MethodProtected;
				default: return Microsoft.VisualStudio.Imaging.KnownMonikers.MethodPublic;
			}
		}

		public static ImageMoniker ImageMoniker(this ConstDeclList x)
		{
			switch (x.Modifiers & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.ConstantPrivate;
				case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.ConstantProtected;
				default: return Microsoft.VisualStudio.Imaging.KnownMonikers.ConstantPublic;
			}
		}

		public static ImageMoniker ImageMoniker(this FieldDeclList x)
		{
			switch (x.Modifiers & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.FieldPrivate;
				case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.FieldProtected;
				default: return Microsoft.VisualStudio.Imaging.KnownMonikers.FieldPublic;
			}
		}

		/// <summary>
		/// Unlike GetGlyph(EnumCaseDecl), this reads the case's modifiers, so private and protected
		/// cases get their own monikers.
		/// </summary>
		public static ImageMoniker ImageMoniker(this EnumCaseDecl x)
		{
			switch (x.Modifiers & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.EnumerationItemPrivate;
				case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.EnumerationItemProtected;
				default: return Microsoft.VisualStudio.Imaging.KnownMonikers.EnumerationItemPublic;
			}
		}

		public static ImageMoniker ImageMoniker(this PropertyDecl x)
		{
			switch (x.Modifiers & PhpMemberAttributes.VisibilityMask)
			{
				case PhpMemberAttributes.Private: return Microsoft.VisualStudio.Imaging.KnownMonikers.PropertyPrivate;
				case PhpMemberAttributes.Protected: return Microsoft.VisualStudio.Imaging.KnownMonikers.PropertyProtected;
				default: return Microsoft.VisualStudio.Imaging.KnownMonikers.PropertyPublic;
			}
		}

		public static ImageMoniker ImageMoniker(this GlobalCode a) => Microsoft.VisualStudio.Imaging.KnownMonikers.PHPFile;

		/// <summary>
		/// Glyph constants.
		/// </summary>
		public static class Html
		{
			/// <summary>
			/// Glyph indices for markup items; Attribute and AttributeValue reuse the numbers of
			/// Variable and of the enum type glyph.
			/// </summary>
			public const int XmlItem = 210;
			public const int Attribute = 138;
			public const int AttributeValue = 18;
			public const int Event = 30;
		}
	}
}
