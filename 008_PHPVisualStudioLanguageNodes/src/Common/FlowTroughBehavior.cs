using System;
using System.Collections.Generic;
using Renvilia.PHP.Ast.DocBlock;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.ControlFlow.Analysis;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.ControlFlow.TypeRef;
using Renvilia.PHP.DocComments.Tags;
using Renvilia.PHP.Nodes.TypeRef;

namespace PHP.VisualStudio.Language.Nodes.Common
{
	/// <summary>
	/// Defines the flow behavior for pass-through nodes that perform processing on flow state after the content is processed. 
	/// </summary>
	internal static class FlowTroughBehavior
	{
		/// <summary>
		/// Performs the post-flow operation to make type assertions after the context node has been processed.
		/// </summary>
		public static bool PostFlow(IFlowContextNode node, bool hasGlobalTag, bool hasAssertTag, IRoutine routine, LocalsState state, ICallSiteContext binding, List<PostFlowAssertion> assertions)
		{
			bool any = false;

			// Global tags only apply when the routine is the global code; inside a function the
			// same tag produces no assertion.
			if (hasGlobalTag && RoutineHelpers.IsGlobal(routine))
			{
				// var alias is assigned by a global variable from a global context
				// eg. `/** @var GlobalVar $v */ $v = GLOBALS["v"];`
				for (var p = node.Entries; p != null; p = p.Next)
				{
					if (p is not GlobalTag t)
						continue;

					var variable = t.Variable;
					// A tag without a variable or without a type name is skipped and does not set
					// the result flag.
					if (variable.HasValue && t.TypeName != null)
					{
						// more global $variable; /** @var Context $variable */
						assertions.Add(new PostFlowAssertion
						{
							LocalVariable = variable.Name,
							NewType = state.Table.TypeRefContext
								.GetTypeMask(t.TypeName.AsSpan(), node.Naming, node, binding)
						});
						any = true;
					}
				}
			}


			if (hasAssertTag)
			{
				// mixed $variable
				// MODIFY the current variable type based on the PHPDOC @assert tag
				// @assert !int $variable
				// @assert !true $variable
				// @assert string $variable

				for (var p = node.Entries; p != null; p = p.Next)
				{
					if (p is not AssertTag t /* includes IfTrueTag and IfFalseTag */)
						continue;

					var text = t.TypeName.AsSpan();
					if (text.IsEmpty) continue;

					bool isNegation = false;
					// A leading '!' marks a negated assertion, e.g. "!int" asserts int against the
					// variable with IsNegation set. It is stripped before the type text is parsed.
					if (text[0] == '!') { isNegation = true; text = text.Slice(1); }
					// The length check is needed because a bare "!" leaves an empty span after
					// slicing.
					if (text.Length > 0 && text[0] == '=') { text = text.Slice(1); } // =instanceof

					// var variable
					assertions.Add(new PostFlowAssertion
					{
						CallSiteParameterName = t.Variable.Name,
						NewType = state.Table.TypeRefContext.GetTypeMask(
							text,
							node.Naming, 
							node,  // ORIGINAL
							binding),
						Condition = t.IsIfTrue ? PostFlowAssertion.NewTypeCondition.IfTrue
							: t.IsIfFalse ? PostFlowAssertion.NewTypeCondition.IfFalse
							: PostFlowAssertion.NewTypeCondition.Always,
						IsNegation = isNegation
					});
				}

				// Self-out tags are only read when the assert flag is set; they assert a new type
				// for $this that always applies after the call.
				for (var p = node.Entries; p != null; p = p.Next)
				{
					if (p is not SelfOutTag t)
						continue;  // @psalm-self-out

					if (string.IsNullOrEmpty(t.TypeName) == false)
					{
						// @psalm-self-out TYPE
						assertions.Add(new PostFlowAssertion
						{
							CallSiteParameterName = Renvilia.PHP.Syntax.VariableName.ThisVariableName,
							NewType = state.Table.TypeRefContext
								.GetTypeMask(
									t.TypeName.AsSpan(),
									node.Naming,
									node,  // ORIGINAL
									binding),
							Condition = PostFlowAssertion.NewTypeCondition.Always,
						});
					}
				}

				// This is set whenever the assert flag is on, even if no assertion was added.
				any = true;
			}

			// The returned value reports that tags were processed, not that the list grew.
			return any;
		}
	}
}
