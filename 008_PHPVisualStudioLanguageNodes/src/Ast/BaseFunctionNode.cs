/*
 * Supplies the shared type, parameter and flag logic that function-like AST nodes expose to
 * analysis tables, tooltips and serialization. Derived classes supply the signature, body, return
 * type hint, naming context and doc-type lookups through abstract members. The rest of the class
 * combines these with the phpdoc block and with code analysis. Doc-comment facts are packed into
 * one ushort: ResolveExtraFlags fills the low bits, and the no-return bits are computed lazily on
 * first read. Type resolution prefers phpdoc types, merges in the declared type hint, and falls
 * back to inferred types from routine analysis or to any type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Analysis.Helpers;
using Renvilia.PHP.ControlFlow.Collections;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.DocComments;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Manual.Model;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Common;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project;

namespace PHP.VisualStudio.Language.Nodes.Ast
{
	/// <summary>
	/// Common base node for functions, methods, lambda functions and arrow functions.
	/// </summary>
	public abstract class BaseFunctionNode : BaseAstNode, IFlowThroughBehavior, IFunctionNode, ITableFunction, ITableWithTypeArguments, INodePlatform, IFlowContextNode, ITypeContext, INodeWithThrows, INodeWithDocBlock, IHasParamsWithType, ISerializableModel<Function>
	{
		/// <summary>
		/// Bits 0-6 hold ExtraFlags and bits 7-11 hold NoReturnFlags. It stays zero until
		/// ResolveExtraFlags and the NoReturnFlags getter write to it, so flag-based members read
		/// as unset before then.
		/// </summary>
		PackedFlags _flags;

		public BaseFunctionNode(BaseAstNode scope) : base(scope)
		{ 
		}

		#region Properties

		public abstract Renvilia.PHP.Syntax.Ast.Signature GetSignature();

		protected abstract Renvilia.PHP.Syntax.Ast.IBlockStatement/*!*/Body { get; }

		public abstract Renvilia.PHP.Syntax.QualifiedName QualifiedName
		{
			get;
		}

		public abstract Renvilia.PHP.ControlFlow.Analysis.IRoutine Routine
		{
			get;
		}

		protected abstract Renvilia.PHP.Syntax.Ast.TypeRef ReturnTypeRef
		{
			get;
		}

		public abstract Renvilia.PHP.Syntax.NamingContext Naming
		{
			get;
		}

		[Flags]
		enum ExtraFlags
		{
			IsIgnored = 0x1,
			IsInternal = 0x2,
			IsDeprecated = 0x4,
			HasAssertTag = 0x8,
			HasGlobalTag = 0x10,

			IsPure = 0x20,
			IsImpure = 0x40,
			PureMask = IsPure | IsImpure,

			/// <summary>
			/// Count is the number of bits ExtraFlags uses; Mask = (1 &lt;&lt; 7) - 1 = 0x7F covers
			/// them, and the no-return bits start right after.
			/// </summary>
			Count = 7,
			Mask = (1 << Count) - 1,
		}

		[Flags]
		enum PackedFlags : ushort
		{
			ExtraFlagsOffset = 0,
			ExtraFlagsMask = (ushort)ExtraFlags.Mask << ExtraFlagsOffset,

			NoReturnFlagsOffset = ExtraFlagsOffset + ExtraFlags.Count,
			/// <summary>
			/// 0x1F &lt;&lt; 7 = 0xF80, which is bits 7 to 11, giving five bits for NoReturnFlags.
			/// </summary>
			NoReturnFlagsMask = 0x1F << NoReturnFlagsOffset,
		}

		ExtraFlags/*!*/_ExtraFlags
		{
			// The offset is zero, so masking with 0x7F is enough. The setter clears those bits
			// before OR-ing the new value, which leaves the no-return bits untouched.
			get { return (ExtraFlags)((ushort)_flags & (ushort)ExtraFlags.Mask); }
			set { _flags = (PackedFlags)(((ushort)_flags & ~(ushort)ExtraFlags.Mask) | (ushort)value); }
		}
		
		NoReturnFlags/*!*/_NoReturnFlags
		{
			// The getter shifts right by 7 and keeps five bits; for example, a stored 0x180 reads
			// back as 0x3. The setter clears bits 7-11 and writes the shifted value, so the
			// extra-flag bits survive.
			get { return (NoReturnFlags)(((ushort)_flags >> (int)PackedFlags.NoReturnFlagsOffset) & 0x1F); }
			set { _flags = (PackedFlags)(((ushort)_flags & ~(ushort)PackedFlags.NoReturnFlagsMask) | ((ushort)value << (int)PackedFlags.NoReturnFlagsOffset)); }
		}

		/// <summary>
		/// Rebuilds every extra flag from scratch from the ignore check, deprecation and phpdoc
		/// tags, and overwrites the previous set. It must run before IsPure, ExtraNodeKind,
		/// PostFlow, CheckTargetPlatform or Serialize give meaningful results, since they read
		/// these bits.
		/// </summary>
		protected void ResolveExtraFlags()
		{
			ExtraFlags flags = 0;

			var phpdoc = Element.GetPHPDoc();

			// @ignore
			if (this.IsIgnored()) flags |= ExtraFlags.IsIgnored;

			string deprecateDescription;
			// Deprecation comes from SemanticUtils rather than from this tag loop. The description
			// is dropped here and fetched again in Serialize.
			if (SemanticUtils.IsDeprecated(Element, out deprecateDescription)) flags |= ExtraFlags.IsDeprecated;

			if (phpdoc != null)
			{
				foreach (var tag in phpdoc)
				{
					if (tag is InternalTag)
					{
						flags |= ExtraFlags.IsInternal;
					}
					else if (tag is AssertTag)
					{
						flags |= ExtraFlags.HasAssertTag;
					}
					else if (tag is SelfOutTag)
					{
						// Self-out tags share the assert bit, and Serialize collects both
						// AssertTag and SelfOutTag when that bit is set.
						flags |= ExtraFlags.HasAssertTag;
					}
					else if (tag is GlobalTag)
					{
						flags |= ExtraFlags.HasGlobalTag;
					}
					else if (tag is IPureTag pureTag)
					{
						// Bits accumulate, so a block with both a pure and an impure tag sets both
						// bits, and IsPure then reports null.
						flags |= pureTag.IsPure ? ExtraFlags.IsPure : ExtraFlags.IsImpure;
					}
				}
			}

			this._ExtraFlags = flags;
		}

		protected NodeKind ExtraNodeKind
		{
			get
			{
				// Only the ignored and internal bits map to node kinds; the other flags leave kind
				// at zero.
				NodeKind kind = 0;
				var flags = this._ExtraFlags;

				if (flags != 0)
				{
					if ((flags & ExtraFlags.IsIgnored) != 0) kind |= NodeKind.Hidden;
					if ((flags & ExtraFlags.IsInternal) != 0) kind |= NodeKind.Internal;
				}

				return kind;
			}
		}

		/// <summary>
		/// Returns null without analysing when there is no routine, the routine has no body, or the
		/// node has no project. Otherwise the project's analysis may run now, and it returns null
		/// if it cannot analyse.
		/// </summary>
		LocalsTable EnsureRoutineAnalysed(ref AnalysisContext context)
		{
			var routine = this.Routine;
			if (routine == null) return null;

			// ignore native functions, they don't have analysis
			if (routine.Body == null) return null;

			var proj = Project;
			if (proj == null) return null;

			// ensures the routine is analysed,
			// returns null if the routine cannot be analysed
			return proj.Analysis.EnsureRoutineAnalysed(routine, ref context);
		}

		/// <summary>
		/// Only tags that have an identifier and are template type arguments count. The array is
		/// rebuilt on each call and is empty when there is no phpdoc.
		/// </summary>
		private TypeAliasRef/*>!*/[] CollectTypeArguments()
		{
			var templates = new ValueList<TypeAliasRef>();

			var phpdoc = this.PHPDocBlock;
			if (phpdoc != null)
			{
				foreach (var t in phpdoc.OfType<TypeAliasTag>())
				{
					if (t.Identifier.HasValue && t.IsTemplateTypeArgument)
					{
						templates.Add(TypeAliasRef.Create(t, this.Naming, this));
					}
				}
			}

			return templates.ToArray();
		}

		/// <summary>
		/// When true, a return type hint is merged with the static calling type in TryResolveType.
		/// </summary>
		protected virtual bool ReturnsStaticByTypeRef => false;

		protected ITypeContext/*!*/GetTypeContext(ICallSiteContext binding)
		{
			// A call site that is itself a type context takes precedence, so reserved names
			// resolve against the caller; otherwise this node is used.
			return binding as ITypeContext ?? this;
		}

		TypeNameAndContext IHasParamsWithType.GetParamDocType(ICallSiteContext binding, int pindex)
		{
			return this.GetParamDocType(binding, pindex);
		}

		protected abstract TypeNameAndContext GetReturnDocType(ICallSiteContext binding);

		protected abstract TypeNameAndContext GetParamDocType(ICallSiteContext binding, int pindex);

		/// <summary>
		/// Gets routine parameter by its name.
		/// </summary>
		protected bool TryGetFormalParamByName(VariableName name, out int pindex, out FormalParam fp)
		{
			// Linear scan over the signature: null entries are skipped, and the first name match
			// wins with its zero-based position.
			var formalParams = GetSignature().FormalParams;

			for (int i = 0; i < formalParams.Length; i++)
			{
				var p = formalParams[i];
				if (p != null && p.Name.Name.Equals(name))
				{
					pindex = i;
					fp = formalParams[i];
					return true;
				}
			}

			pindex = -1;
			fp = null;
			return false;
		}

		/// <summary>
		/// Gets routine parameter by its index or <c>null</c> if such parameter doesn't exist.
		/// Updates the <paramref name="index"/> to reflect index of the <see cref="FormalParam"/>
		/// </summary>
		protected bool TryGetFormalParamByIndex(ref int index, out FormalParam fp)
		{
			// Negative indexes never match; fp is null and index stays unchanged.
			if (index < 0)
			{
				fp = null;
				return false;
			}

			var formalParams = GetSignature().FormalParams;

			// ordinary parameter
			if (index < formalParams.Length)
			{
				// A null slot within range falls through to the variadic search below.
				if ((fp = formalParams[index]) != null)
					return true;
			}

			fp = null;

			// index past the declared parameters maps to the trailing variadic parameter
			if (index >= formalParams.Length - 1)
			{
				// Walks back to the last non-null parameter and stops there; index moves onto it
				// only if that parameter is variadic. Example: with (a, ...rest), index 5 becomes
				// 1 and fp is rest; with (a, b), index 5 stays 5 and the result is false.
				for (int i = formalParams.Length - 1; i >= 0; i--)
				{
					var p = formalParams[i];
					if (p != null)
					{
						if (p.IsVariadic)
						{
							index = i;
							fp = p;
						}

						break;
					}
				}
			}

			return fp != null;
		}

		/// <summary>
		/// Gets resolved <see cref="TypeRefMask"/> of given <see cref="Renvilia.PHP.Syntax.Ast.TypeRef"/> signature.
		/// </summary>
		protected bool TryResolveType(ITypeRefContext/*!*/typeCtx, ICallSiteContext binding, Renvilia.PHP.Syntax.Ast.TypeRef typeRef, out TypeRefMask resolvedType)
		{
			if (typeRef != null)
			{
				// The hint is resolved against the call-site type context, so reserved names
				// follow the binding.
				resolvedType = typeCtx.GetTypeMask(typeRef, this.GetTypeContext(binding), null);
				return true;
			}
			else
			{
				// parameter has no type hint nor type doc;
				// return ANY to allow passing of any value in AST/Helpers/SemanticUtils::TryStaticMethodEvaluation
				resolvedType = TypeRefMask.AnyType;
				// False tells the caller that there was no hint, even though the out value is
				// usable as any.
				return false;
			}
		}

		/// <summary>
		/// Gets resolved <see cref="TypeRefMask"/> of given type signature.
		/// Uses type hint and type doc in <paramref name="typeDoc"/> from the phpdoc.
		/// </summary>
		protected bool TryResolveType(ITypeRefContext/*!*/typeCtx, ICallSiteContext binding, Renvilia.PHP.Syntax.Ast.TypeRef typeRef, TypeNameAndContext typeDoc, bool isVariadic, bool isReturn, out TypeRefMask resolvedType)
		{
			// success records whether the phpdoc alone yielded a type; the type hint is then
			// merged with it below.
			bool success = false;

			resolvedType = TypeRefMask.AnyType;

			if (typeDoc.HasValue)
			{
				// static and $this resolve against the calling type and return at once, ignoring
				// the type hint entirely.
				if (typeDoc.TypeName == "static" || typeDoc.TypeName == "$this")
				{
					resolvedType = GetReservedTypeMask(typeCtx, ReservedTypeRef.ReservedType.@static, binding);
					return true;
				}
				else if (typeDoc.TypeName == "self")
				{
					// self does not return early, so a type hint can still be merged in below.
					resolvedType = GetReservedTypeMask(typeCtx, ReservedTypeRef.ReservedType.self, binding);
					success = true;
				}
				else if (typeDoc.TypeName != null && PHPDoc.TryGetKnownTypeMask(typeCtx, typeDoc.TypeName.AsSpan(), TypeRefMask.EmptyArray, out resolvedType) && resolvedType != 0)
				{
					// For a variadic parameter documented as an array, as with @param int[] on
					// ...$x, the array part is replaced by its element type. This is done because
					// the mask describes one argument. The doc text must contain '[]' or 'array'
					// for this to apply.
					if (isVariadic && !resolvedType.IsAnyType && typeCtx.IsArray(resolvedType, out var elementTypeMask)) // needs to be array type
					{
						// remove array syntax from the TypeRefMask for variable arity
						if (typeDoc.TypeName.AsSpan().IndexOf("[]".AsSpan(), StringComparison.Ordinal) >= 0 || typeDoc.TypeName.AsSpan().IndexOf("array".AsSpan(), StringComparison.Ordinal) >= 0) // we need to take it @param int[] implies @param int ...$parameter
						{
							resolvedType = typeCtx.MergeMixedAware(resolvedType & ~elementTypeMask, typeCtx.GetElementType(resolvedType));
						}
					}

					success = true;
				}
				else
				{
					// Any other doc text is parsed with the doc's own naming. The type context is
					// typeDoc.TypesContext, then typeDoc.Binding if it is a type context, then
					// this node.
					var tmask = PHPDoc.GetTypeMask(typeCtx, typeDoc.TypeName, typeDoc.Naming, typeDoc.TypesContext ?? typeDoc.Binding as ITypeContext ?? this, typeDoc.Binding);
					// Void or any from the doc counts as no information, except a void that is a
					// hint, which is kept.
					if (!tmask.IsVoidOrAnyType)
					{
						if (isVariadic && typeCtx.IsArray(tmask, out var elementTypeMask)) // needs to be array type
						{
							// remove array syntax from the TypeRefMask for variable arity
							if ((tmask & ~elementTypeMask).WithoutFlags == default && (typeDoc.TypeName.AsSpan().IndexOf("[]".AsSpan(), StringComparison.Ordinal) >= 0 || typeDoc.TypeName.AsSpan().IndexOf("array".AsSpan(), StringComparison.Ordinal) >= 0)) // we need to take it @param int[] implies @param int ...$parameter
							{
								// Applies only when the mask holds nothing but the array; an
								// element type of void becomes any.
								tmask = typeCtx.GetElementType(tmask);
								if (tmask.IsVoid) tmask = TypeRefMask.AnyType;
							}
						}

						resolvedType = tmask;
						success = true;
					}
					else if (tmask.IsVoid && tmask.IsHint)
					{
						resolvedType = tmask;
						success = true;
					}
				}
			}

			// Merge step: when both doc and hint resolved and they differ, hint types the doc does
			// not already cover are added to the doc type. Otherwise the hint result replaces the
			// doc result.
			if (TryResolveType(typeCtx, binding, typeRef, out var type))
			{
				if (success && type != resolvedType)
				{
					if (!type.IsVoidOrAnyType)
					{
						// A doc type that is void or any gives way to a concrete hint.
						if (resolvedType.IsVoidOrAnyType)
						{
							resolvedType = type;
						}
						else
						{
							// use type arguments in typeDoc
							var tctx = (TypeRefContext)typeCtx;
							// The overlap tests below compare against the doc type as expanded by
							// WithTypeArgumentsConstraints, while additions go into resolvedType.
							var newTypeArgsResolved = tctx.WithTypeArgumentsConstraints(resolvedType, true);

							var types = tctx.GetTypes(type).GetEnumerator();
							while (types.MoveNext())
							{
								// Add type only when it doesn't exist in typeDoc
								if ((newTypeArgsResolved & types.CurrentMask) == 0)
								{
									bool typeFound = false;
									var typeRefHint = types.Current;
									// A hint type that already overlaps the doc mask is skipped.
									// Of the rest, a hint array or string is dropped when the doc
									// already has some array or string, so doc int[] with hint
									// array adds nothing. A hint object is dropped when the doc
									// has an object and either the hint is a plain object or the
									// doc shares this binding.
									switch (typeRefHint.TypeCode)
									{
										case PhpDataType.Array:
											if (tctx.IsArray(newTypeArgsResolved))
												continue;
											break;
										case PhpDataType.String:
											if (tctx.IsString(newTypeArgsResolved))
												continue;
											break;
										case PhpDataType.Object:
											if ((typeRefHint.IsAnObject() || typeDoc.Binding == binding) && tctx.IsObject(newTypeArgsResolved)) // we can do this due to the other branch is resolved correctly
												continue;

											// check for inequality of objects with enricher type arguments
											foreach (var t2 in tctx.GetObjectTypes(resolvedType))
											{
												// A hint class that the doc lists with type
												// arguments, such as doc Collection<int> with hint
												// Collection, counts as already present, so the bare
												// form is not added.
												if (t2.QualifiedName == typeRefHint.QualifiedName)
												{
													typeFound = t2.TypeArguments.Length != 0;
													break;
												}
											}

											break;
									}

									// add type
									if (!typeFound)
									{
										// Example: doc int with hint int|string adds the string
										// type, giving int|string.
										resolvedType = resolvedType | types.CurrentMask;
									}
								}
							}
						}
					}
				}
				else
				{
					// Reached when there was no usable doc type or the doc type equals the hint.
					if (isReturn)
					{
						// A static return, by override or by tag, unions the calling type with the
						// declared hint, and uses the hint alone when the static mask is void or
						// any.
						if (ReturnsStaticByTypeRef || ReturnsStaticTag.Has(this.Element))
						{
							// replace static type layout with class own type layout
							resolvedType = GetReservedTypeMask(typeCtx, ReservedTypeRef.ReservedType.@static, binding);
							if (resolvedType.IsVoidOrAnyType)
							{
								resolvedType = type;
							}
							else if (!type.IsVoidOrAnyType)
							{
								resolvedType |= type;
							}

							return true;
						}
					}

					// use types from type ref hint
					resolvedType = type;
					return true;
				}
			}

			// With no type hint, the result is whatever the doc produced, or AnyType when nothing
			// did.
			return success;
		}

		/// <summary>
		/// Gets return type of the method.
		/// </summary>
		/// <param name="kind">What types to consider.</param>
		public TypeHintValue GetReturnType(TypeHintKind kind = TypeHintKind.All)
		{
			// Sources are tried in the order doc comment, type hint, inferred; the first one
			// enabled by kind that has a value is returned.
			if (kind.IsDocComment())
			{
				// TypeHintKind.DocComment
				var tag = Element.GetPHPDoc()?.GetReturn();
				if (tag != null && string.IsNullOrEmpty(tag.TypeName) == false)
				{
					return new TypeHintValue(tag.TypeName, this.Naming, this);
				}
			}

			if (kind.IsTypeHint())
			{
				// TypeHintKind.TypeHints
				if (ReturnTypeRef != null)
				{
					return new TypeHintValue(ReturnTypeRef, false, this);
				}
			}

			if ((kind & TypeHintKind.InferredFromCode) != 0)
			{
				// TypeHintKind.InferredFromCode
				if (((ITableFunction)this).ReturnsStatic)
				{
					// ReturnsStatic short-circuits inference and reports the static class name.
					return new TypeHintValue(Renvilia.PHP.Syntax.Name.StaticClassName.Value, Naming, this);
				}
				else
				{
					// Uses a fresh type context and analysis state, so this call may trigger
					// routine analysis. The mask is printed with this node's naming.
					var ctx = new TypeRefContext();
					var state = new AnalysisContext();
					var mask = GetInferredReturnType(ctx, ref state);

					string returnTypeString = ctx.ToString(mask, true, false, true, default, this.Naming, default, 3);
					return new TypeHintValue(returnTypeString, this.Naming, this);
				}
			}

			return TypeHintValue.Default;
		}

		/// <summary>
		/// The return summary substring of phpdoc for functions/methods, if any.
		/// </summary>
		public string ReturnSummary
		{
			get
			{
				// Null when there is no phpdoc or no return tag.
				var phpdoc = this.PHPDocBlock;
				if (phpdoc != null)
				{
					var tag = phpdoc.GetReturn();
					if (tag != null)
					{
						return tag.Description;
					}
				}

				return null;
			}
		}

		#endregion

		#region ITableFunction

		public string GetParameterName(int index)
		{
			FormalParam fp;
			// Goes through the variadic mapping, so an index past the end names the trailing
			// variadic parameter.
			if (TryGetFormalParamByIndex(ref index, out fp))
			{
				return fp.Name.Name.Value;
			}

			return null;
		}

		/// <summary>
		/// Gets type of the parameter with the given index.
		/// </summary>
		public TypeHintValue GetParameterType(int index, TypeHintKind kind = TypeHintKind.All)
		{
			// The index is remapped first, so the doc tag lookup below also uses the variadic
			// parameter's position.
			TryGetFormalParamByIndex(ref index, out var fp);

			if (kind.IsDocComment())
			{
				// TypeHintKind.DocComment
				var tag = AstHelpers.GetParamTag(Element.GetPHPDoc(), GetSignature().FormalParams, index);
				// A doc type of mixed is treated as absent, which lets the type hint take over.
				if (tag != null && string.IsNullOrEmpty(tag.TypeName) == false && tag.TypeName != PHPDoc.MixedTypeName)
				{
					return new TypeHintValue(tag.TypeName, Naming, this);
				}
			}

			if (kind.IsTypeHint())
			{
				// TypeHintKind.TypeHints
				if (fp != null && fp.TypeHint != null)
				{
					// A null default value marks the hinted type as nullable.
					return new TypeHintValue(fp.TypeHint, AstHelpers.IsNull(fp.InitValue), this);
				}
			}

			// fallback to any type:
			return TypeHintValue.Default;
		}

		public string GetParameterSummary(int index)
		{
			var signature = GetSignature();

			// Uses the raw index without variadic mapping, unlike the name and type lookups.
			var phpdoc = AstHelpers.GetParamTag(PHPDocBlock, signature.FormalParams, index);
			if (phpdoc != null)
			{
				return phpdoc.Description;
			}

			return null;
		}

		public string GetParameterInitValue(int index)
		{
			FormalParam fp;
			if (TryGetFormalParamByIndex(ref index, out fp))
			{
				return AstHelpers.ToString(fp.InitValue);
			}

			return null;
		}

		#endregion

		#region TypeContext

		private TypeRefMask GetReservedTypeMask(ITypeRefContext/*!*/ctx, ReservedTypeRef.ReservedType type, ICallSiteContext binding)
		{
			// parent excludes subclasses and self is the exact enclosing type. static prefers the
			// calling type and otherwise means self or any subclass. Other values give 0.
			switch (type)
			{
				case ReservedTypeRef.ReservedType.parent: return GetTypeContext(binding).GetParentTypeRef(ctx).WithoutSubClasses;
				case ReservedTypeRef.ReservedType.self: return GetTypeContext(binding).GetSelfTypeRef(ctx); // lambda must not be sub class of enclosing type
				case ReservedTypeRef.ReservedType.@static:
					if (binding != null)
					{
						var tref = binding.GetCallingTypeRef(ctx);
						if (!tref.IsVoid)
							return tref;
					}

					return GetTypeContext(binding).GetSelfTypeRef(ctx).WithSubClasses;

				default: return 0; // VOID/UNDEFINED
			}
		}

		/// <summary>
		/// Gets inferred return type from code analysis.
		/// </summary>
		private TypeRefMask GetInferredReturnType(ITypeRefContext/*!*/ctx, ref AnalysisContext/*!*/state)
		{
			// Null locals (no routine, no body, no project, or failed analysis) give AnyType.
			var locals = EnsureRoutineAnalysed(ref state);
			if (locals != null)
			{
				// get return type of the function
				var routine_returns = locals.GetResolvedResultType(this);
				// The result type is moved from the routine's own type context into ctx, so the
				// mask is valid there.
				var returnsType = ctx.AddToContext(locals.TypeRefContext, routine_returns);

				// While this element is still pending in the same analysis context, a recursive
				// query gets AnyType instead of an uninitialized mask.
				if (returnsType.IsUninitialized && state.IsPending(this.Element))
				{
					// resolving type, prevent circular analysis,
					// consider the functions as returning ANY, we will re-resolve it anyway since the type is just being resolved
					returnsType = TypeRefMask.AnyType;
				}

				return returnsType;
			}
			else
			{
				return TypeRefMask.AnyType;
			}
		}

		TypeRefMask ITableFunction.GetReturnType(ITypeRefContext/*!*/ctx, ICallSiteContext binding, ref AnalysisContext state)
		{
			TypeRefMask returnsType = default;

			// A declared or documented type wins; inference runs only when neither resolved.
			if (!(this.TryResolveType(ctx, binding, ReturnTypeRef, GetReturnDocType(binding), false, true, out returnsType)))
			{
				returnsType = GetInferredReturnType(ctx, ref state);

				// For a static-returning function called through a known type, object types in the
				// inferred mask are replaced by the calling type. Example: an inferred Foo|null
				// called on Bar becomes Bar|null, and an inferred any becomes just Bar.
				if (((ITableFunction)this).ReturnsStatic && binding != null)
				{
					var ctxBindingType = binding.GetCallingTypeRef(ctx);
					if (!ctxBindingType.IsAnyType)
					{
						ctx.IsObject(returnsType, out var objectTypes);
						returnsType = returnsType.IsVoidOrAnyType
							? ctxBindingType
							: (ctxBindingType | (returnsType & ~objectTypes));
					}
				}
			}

			return returnsType;
		}

		/// <summary>Template type arguments declared in the phpdoc of the function.</summary>
		TypeAliasRef[] ITableWithTypeArguments.TypeArguments => CollectTypeArguments();

		/// <summary>
		/// This implementation reports no static return; GetReturnType and Serialize consult it
		/// through the interface.
		/// </summary>
		bool ITableFunction.ReturnsStatic => false;

		public bool? IsPure
		{
			get
			{
				// Both bits set, as with conflicting tags, falls to default and gives null, the
				// same as no tag.
				switch (_ExtraFlags & ExtraFlags.PureMask)
				{
					case ExtraFlags.IsPure: return true;
					case ExtraFlags.IsImpure: return false;
					default: return null;
				}
			}
		}

		bool ITableFunction.ReturnsByRef => GetSignature().AliasReturn;

		NoReturnFlags ITableFunction.NoReturnFlags
		{
			get
			{
				// lazy construct of NoReturnFlags
				var flags = _NoReturnFlags;
				// Computed once and cached with the Ready bit. The first call returns flags
				// without Ready, and later calls return the stored value including it.
				if ((flags & NoReturnFlags.Ready) == 0)
				{
					var rt = this.ReturnTypeRef;
					// Order matters: a never hint or attribute wins, then a @return never tag when
					// there is no hint, then a propagated node property, which replaces rather
					// than merges. An overridable function with @return never becomes AbstractLike
					// instead of NeverReturns.
					if (SemanticUtils.NeverReturns(rt) || SemanticUtils.NeverReturns(Element.GetAttributes()))
					{
						// [NeverReturn]
						// function foo(): never {..}
						flags |= NoReturnFlags.NeverReturns;
					}
					else if (rt == null && SemanticUtils.NeverReturns(this.PHPDocBlock))
					{
						// @return never
						flags |= SemanticUtils.CanBeOverriden(this) ? NoReturnFlags.AbstractLike : NoReturnFlags.NeverReturns;
					}
					else if (NoReturnsFlagsProperty.TryGet(this.Element, out var prop))
					{
						// propagated using a NoReturnsFlag node property
						flags = prop.NoReturnFlags;
					}

					var phpdoc = this.PHPDocBlock;
					// Any @throws tag adds ThrowsException on top of whichever case applied.
					if (phpdoc?.GetElementOfType<ExceptionTag>() != null)
					{
						flags |= NoReturnFlags.ThrowsException;
					}

					this._NoReturnFlags = flags | NoReturnFlags.Ready;
				}

				return flags;
			}
		}

		public int ParamsCount => SemanticUtils.GetParamsCount(this.GetSignature());

		int ITableFunction.RequiredParamsCount => SemanticUtils.GetRequiredParamsCount(this.GetSignature());

		bool ITableFunction.TryGetParamByName(string name, out int index)
		{
			FormalParam fp;
			// Wraps the string as a variable name; the found parameter itself is discarded.
			return TryGetFormalParamByName(new VariableName(name), out index, out fp);
		}

		TypeRefMask ITableFunction.GetExpectedParamType(ITypeRefContext/*!*/ctx, int index, ICallSiteContext binding)
		{
			// fp may be null; the doc type is still looked up with the remapped index.
			TryGetFormalParamByIndex(ref index, out var fp);

			if (this.TryResolveType(ctx, binding, fp?.TypeHint, GetParamDocType(binding, index), fp?.IsVariadic ?? false, false, out var type))
			{
				// A null default widens the type with null. A type that is then only null becomes
				// any, so other arguments are not rejected.
				if (fp != null && AstHelpers.IsNull(fp.InitValue))
				{
					type |= ctx.GetNullTypeMask();
				}

				if (type.IsSingleType && ctx.IsNull(type))
				{
					// allow other arguments
					type = TypeRefMask.AnyType;
				}

				return type;
			}

			return TypeRefMask.AnyType;
		}

		public bool IsParamVariadic(int index)
		{
			var fparams = GetSignature().FormalParams;
			// No variadic mapping here: indexes outside the declared list give false.
			if (index >= 0 && index < fparams.Length)
			{
				return fparams[index]?.IsVariadic ?? false;
			}

			return false;
		}

		public bool IsParamByRef(int index)
		{
			var fparams = GetSignature().FormalParams;
			if (index >= 0 && index < fparams.Length)
			{
				return fparams[index]?.PassedByRef ?? false;
			}

			return false;
		}

		#endregion

		#region INodePlatform

		TargetPlatformResult INodePlatform.CheckTargetPlatform(ref PhpEnvironmentId currentEnvironment, out Version version, out string message)
		{
			// Non-deprecated functions report Ok without a platform check; deprecated ones go to
			// the CheckTargetPlatform call with the same arguments.
			if ((this._ExtraFlags & ExtraFlags.IsDeprecated) == 0)
			{
				version = null;
				message = null;
				return TargetPlatformResult.Ok;
			}
			else
			{
				return this.CheckTargetPlatform(ref currentEnvironment, out version, out message);
			}
		}

		#endregion

		#region INodeWithThrows

		IEnumerable<KeyValuePair<string, string>/*!*/> INodeWithThrows.Exceptions
		{
			get
			{
				// Yields each @throws tag's type name and description in tag order, or nothing
				// when there is no phpdoc; duplicates are kept.
				var phpdoc = Element.GetPHPDoc();
				if (phpdoc != null)
				{
					foreach (var item in phpdoc.OfType<ExceptionTag>())
						yield return new KeyValuePair<string, string>(item.TypeName, item.Description);
				}
			}
		}

		#endregion

		#region INodeWithDocBlock

		IDocBlock INodeWithDocBlock.DocBlock => this.PHPDocBlock;

		#endregion

		#region ITypeContext

		/// <summary>
		/// Self and parent come from the enclosing scope when it is a type node.
		/// </summary>
		TypeRefMask ITypeContext.GetSelfTypeRef(ITypeRefContext/*!*/ctx) => TypeContextExtensions.Create(this.Scope as ITypeNode).GetSelfTypeRef(ctx);

		TypeRefMask ITypeContext.GetParentTypeRef(ITypeRefContext/*!*/ctx) => TypeContextExtensions.Create(this.Scope as ITypeNode).GetParentTypeRef(ctx);

		bool ITypeContext.TryGetTypeArgument(ITypeRefContext/*!*/ctx, Name name, ICallSiteContext binding, out TypeRefMask tmask)
		{
			// check type arguments (1): @template and @param {TemplateType}
			if (TemplateTypeHelpers.TryGetTemplateVar(this.Element, name, out var t))
			{
				// Template variables declared on this function take precedence over the enclosing
				// type's. An imported alias is resolved through the project's tables, and others
				// directly in ctx.
				var talias = TypeAliasRef.Create(t.Tag, this.Naming, this);
				tmask = talias.IsImportedType
					? ctx.GetImportedTypeMask(((Renvilia.PHP.Nodes.Project.IProject)this.Project)?.Tables, talias, null)
					: ctx.GetTypeMask(talias, null);
				return true;
			}

			// delegate to inherited type context
			return TypeContextExtensions.Create(this.Scope as ITypeNode).TryGetTypeArgument(ctx, name, binding, out tmask);
		}

		#endregion

		#region IFlowContextNode

		IDocEntry IFlowContextNode.Entries => Element.GetPHPDoc()?.Entries ?? null;

		#endregion

		#region IFlowThroughBehavior

		/// <summary>
		/// Passes the global and assert bits set by ResolveExtraFlags to the shared post-flow
		/// logic.
		/// </summary>
		bool IFlowThroughBehavior.PostFlow(IRoutine/*!*/routine, LocalsState/*!*/state, ICallSiteContext binding, List<PostFlowAssertion> assertions)
			=> FlowTroughBehavior.PostFlow(this, (_ExtraFlags & ExtraFlags.HasGlobalTag) != 0, (_ExtraFlags & ExtraFlags.HasAssertTag) != 0, routine, state, binding, assertions);

		#endregion

		#region ISerializableModel

		public virtual Function Serialize()
		{
			// The summary comes from the element's own phpdoc, while the return tag comes from
			// PHPDocBlock.
			var routinePhpDoc = this.Element.GetPHPDoc();
			var phpdoc = this.PHPDocBlock;
			var returnTag = phpdoc?.GetReturn();
			var function = new Function
			{
				Name = this.Name,
				Summary = routinePhpDoc?.GetSummary().AsLocalizedString("en"),
				ReturnSummary = returnTag?.Description.AsLocalizedString("en"),
				TypeArguments = this.GetTypeArgumentsName(),
				Parameters = this.GetFunctionParametersModel(),
				SeeAlso = routinePhpDoc?.GetElementOfType<SeeTag>()?.Text,
			};

			// The deprecation text is fetched again here, and DeprecatedFrom is set to "*".
			if ((this._ExtraFlags & ExtraFlags.IsDeprecated) != 0
				&& SemanticUtils.IsDeprecated(this.Element, out string deprecationText))
			{
				function.Compatibility = new CompatibilityInfo
				{
					DeprecatedFrom = "*",
					Message = deprecationText
				};
			}

			if (this.ReturnTypeRef != null)
			{
				function.ReturnTypeHint = this.ReturnTypeRef.ToString();
			}

			// Return type priority is doc tag, then static, then never when the no-return flags
			// say the function may never return, then inference from the body. A bodyless function
			// with none of these gets no ReturnType.
			if (returnTag?.TypeName != null)
			{
				function.ReturnType = this.TranslatePHPDocTypeNames(returnTag.TypeName);
			}
			else if (((ITableFunction)this).ReturnsStatic)
			{
				function.ReturnType = Renvilia.PHP.Syntax.Name.StaticClassName.Value;
			}
			else if (((ITableFunction)this).NoReturnFlags.MayNeverReturn())
			{
				function.ReturnType = PHPDoc.NeverTypeName;
			}
			else if (this.Body != null)
			{
				var ctx = new TypeRefContext();
				var state = new AnalysisContext { Flags = AnalysisContext.ContextFlags.GetInferredType };
				// Passes no binding, so reserved types resolve against this node's own scope.
				var inferredReturnTypeMask = ((ITableFunction)this).GetReturnType(ctx, null, ref state);
				var inferredReturnType = ctx.ToString(inferredReturnTypeMask, true, false, true, default, null, default, 3);

				// handle origin traits
				if (!inferredReturnTypeMask.IsVoidOrAnyType
					&& this is MethodNode method && method.TypeNode.IsTrait)
				{
					var selfTrait = ctx.GetTypeMask(method.TypeNode.QualifiedName, this);
					if ((inferredReturnTypeMask & selfTrait) == selfTrait)
					{
						inferredReturnTypeMask &= ~selfTrait;

						if (inferredReturnTypeMask.IsVoid)// only the trait itself
						{
							inferredReturnType = Renvilia.PHP.Syntax.Name.StaticClassName.Value;
						}
						else
						{
							inferredReturnType =
								Renvilia.PHP.Syntax.Name.StaticClassName.Value
								+ PHPDoc.TypeNamesSeparatorString
								+ ctx.ToString(inferredReturnTypeMask, true, false, true, default, null, default, 3);
						}
					}
				}

				function.ReturnType = inferredReturnType;
			}

			// Collects annotation strings rather than exceptions; thrown types go into
			// function.Throws.
			var exceptions = new ValueList<string>();
			if (phpdoc != null)
			{
				foreach (var item in phpdoc.OfType<ExceptionTag>())
				{
					if (!string.IsNullOrEmpty(item.TypeName))
					{
						if (function.Throws == null)
						{
							// Created lazily with case-insensitive keys, so a repeated type name
							// keeps the last description.
							function.Throws = new Dictionary<string, LocalizedString>(StringComparer.OrdinalIgnoreCase);
						}

						function.Throws[item.TypeName] = item.Description.AsLocalizedString(LibraryNodesProvider.DefaultLanguageId);
					}
				}

				// The bit covers both assert and self-out tags, so both kinds are collected as
				// their tag text.
				if ((_ExtraFlags & ExtraFlags.HasAssertTag) != 0)
				{
					var tags = this.PHPDocBlock;
					foreach (var item in tags)
					{
						if (item is AssertTag || item is SelfOutTag)
						{
							exceptions.Add(item.ToString());
						}
					}
				}

				var ispure = this.IsPure;
				if (ispure != null)
				{
					exceptions.Add(ispure.Value ? "@pure" : "@phpstan-impure");
				}

				// Annotations stay null when the list is empty, and are never set without a
				// phpdoc.
				function.Annotations = exceptions.Count != 0 ? exceptions.ToArray() : null;
			}

			return function;
		}

		#endregion
	}
}
