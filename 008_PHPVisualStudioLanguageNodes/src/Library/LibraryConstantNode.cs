/*
 * Constant node built from manual data: name, type and value strings are interned at construction,
 * and the manual-based constructor also stores summary, URI, see-also and compatibility.
 * GenerateCode writes the stored strings back as a PHP const declaration with a docblock, GetType
 * turns the type string into a type mask, and TryGetValue parses the value text into null, a bool,
 * an int, a double or a string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Represents builtin extension class constant.
    /// </summary>
    internal class LibraryConstantNode : BaseLibraryNode, IConstantNode, ITableConstant
    {
        #region Declaration

        /// <summary>
        /// Declared type as written in the manual; null when none is given.
        /// </summary>
        readonly string _type;
        /// <summary>
        /// Source text of the value; null when undocumented.
        /// </summary>
        readonly string _value;

        readonly LibraryNodeCompatibility _compatibility;

        public LibraryConstantNode(ConstantOrProperty node, BaseNode scope)
            : this(node.Name, node.Type, node.Value, scope)
        {
            StoreSummary(node.Summary);

            StoreUri(node.Uri);

            StoreSeeAlso(node.SeeAlso);

            // Falls back to AnySingleton when no compatibility data can be built, so
            // CheckTargetPlatform skips this node.
            _compatibility = LibraryNodeCompatibility.TryCreate(node.Compatibility) ?? LibraryNodeCompatibility.AnySingleton;
        }

        /// <summary>
        /// Strings go through the enclosing library's string table; compatibility defaults to any
        /// platform, and the manual-based constructor replaces it afterwards.
        /// </summary>
        public LibraryConstantNode(string name, string type, string value, BaseNode scope)
            : base(scope)
        {
            QualifiedName = Intern(QualifiedName.Parse(name, true));
            _type = Intern(type);
            _value = Intern(value);
            _compatibility = LibraryNodeCompatibility.AnySingleton;
        }

        #endregion

        public override string Name => this.QualifiedName.ToString();

        public QualifiedName QualifiedName { get; }

        /// <summary>
        /// Inside a type the constant is a class member, otherwise a global one.
        /// </summary>
        public override NodeKind Kind => (this.Scope is ITypeNode) ? (NodeKind.ClassMember | NodeKind.Constant) : NodeKind.GlobalConstant;

        #region BaseLibraryNode

        public override void GenerateCode(List<string> lines, INode at, ref int atLine)
        {
            // docblock
            string value;
            string summary = this.Summary;
            // The docblock is written only when there is a summary or a type.
            if (summary != null || _type != null)
            {
                lines.Add("/**");

                if (summary != null)
                {
                    var summarylines = new StringReader(summary);
                    while ((value = summarylines.ReadLine()) != null)
                    {
                        lines.Add(" * " + value.Trim().Replace("*/", "*\\"));
                    }
                }

                if (this._type != null)
                {
                    var nctx = NameUtils.CreateNamingContext(this.Scope as ITypeNode);
                    lines.Add(" * @var " + Helpers.NameHelpers.ShortenNames(this._type, nctx, true, true, true, this.Scope as ITypeContext, TypeRefContext.QualifiedNameToStringType.FullyQualifiedName)); // type always contain absolute type names
                }

                lines.Add(" */");
            }

            if (at == this)
            {
                // lines.Count is the index the const line is about to take; after a three-line
                // docblock on an empty list it is 3.
                atLine = lines.Count;
            }

            value = "const " + Name + " = ";

            // An undocumented value is written as '_' followed by a comment, so the line still
            // reads as a declaration.
            value += (_value ?? "_ /* value is not documented */");
            lines.Add(value + ";");
        }

        internal override LibraryNodeCompatibility Compatibility => _compatibility;

        #endregion

        #region IConstantNode

        public string KnownType => this._type;

        public string KnownValue => this._value;

        #endregion

        #region ITableConstant

        TypeRefMask ITableConstant.GetType(ITypeRefContext ctx, ICallSiteContext binding)
        {
            // With no documented type any type is allowed.
            if (string.IsNullOrEmpty(_type))
            {
                return TypeRefMask.AnyType;
            }

            var tmask = PHPDoc.GetTypeMask(ctx, _type, null, TypeContextExtensions.Create(this.Scope as ITypeNode), binding); // the type could be a class name
            tmask.IsHint = false; // constants CAN be overwriten by any type

            return tmask;
        }

        /// <summary>
        /// Keywords are tried first, ignoring case, then int, then double in the invariant culture,
        /// then a quoted string. '2147483648' fails as int and becomes the double 2147483648.0, and
        /// '1e3' becomes 1000.0; text that fits none of these returns false.
        /// </summary>
        bool ITableConstant.TryGetValue(out object value)
        {
            if (this._value != null)
            {
                if (this._value.AsSpan().EqualsOrdinalIgnoreCase("null"))
                {
                    value = null;
                }
                else if (this._value.AsSpan().EqualsOrdinalIgnoreCase("true"))
                {
                    value = ExpressionValue.GetBoolObj(true);
                }
                else if (this._value.AsSpan().EqualsOrdinalIgnoreCase("false"))
                {
                    value = ExpressionValue.GetBoolObj(false);
                }
                else if (int.TryParse(this._value, out var lvalue))
                {
                    value = lvalue;
                }
                else if (double.TryParse(this._value, NumberStyles.Float, CultureInfo.InvariantCulture, out var dvalue))
                {
                    value = dvalue;
                }
                else if (IsStringConstant(this._value, out string svalue))
                {
                    value = svalue;
                }
                else
                {
                    value = null;
                    return false;
                }

                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Accepts text of at least two characters whose first and last characters match and are
        /// quotes, so two single quotes give the empty string.
        /// </summary>
        static bool IsStringConstant(string value, out string svalue)
        {
            if (value != null && value.Length > 1 && value[0] == value[value.Length - 1])
            {
                if (value[0] == '\'')
                {
                    // Single quotes: a pair of backslashes becomes one, and every other character
                    // stays as written.
                    svalue = value.Substring(1, value.Length - 2).Replace("\\\\", "\\");
                    return true;
                }

                // Double quotes: a backslash before n, r or t becomes a newline, carriage return
                // or tab, a backslash before a double quote or a backslash leaves just that
                // character, and other sequences stay as written.
                if (value[0] == '\"')
                {
                    // decoded in one pass, so "\\n" gives a backslash and 'n', not a line break
                    svalue = Regex.Replace(value.Substring(1, value.Length - 2), @"\\([nrt""\\])", m => m.Groups[1].Value switch
                    {
                        "n" => "\n",
                        "r" => "\r",
                        "t" => "\t",
                        var c => c,
                    });
                    return true;
                }
            }

            svalue = null;
            return false;
        }

        #endregion
    }
}
