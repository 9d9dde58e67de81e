/*
 * Adapts an error description from the control-flow analysis library into the error-info type of
 * the PHP errors library. It copies the id and format string, and translates the severity between
 * the two libraries' enums. Every value is fixed at construction, and the overrides only return
 * the stored fields.
 */
using System;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Errors;

namespace PHP.VisualStudio.Language.Ast
{
    class CustomErrorInfo : Renvilia.PHP.Errors.ErrorInfo
    {
        private readonly string _formatstring;

        private readonly int _id;

        private readonly Renvilia.PHP.Errors.ErrorSeverity _severity;

		public CustomErrorInfo(int id, string format, Renvilia.PHP.Errors.ErrorSeverity severity)
		{
			this._id = id;
            this._formatstring = format;
            this._severity = severity;
		}

        public CustomErrorInfo(Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorInfo err)
            :this (err.Id, err.FormatString, Convert(err.Severity))
        {

        }

        /// <summary>
        /// Maps each analysis severity to the errors severity of the same name. Information, and
        /// any value not listed, falls back to Information instead of throwing.
        /// </summary>
        private static Renvilia.PHP.Errors.ErrorSeverity Convert(Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity severity)
        {
            switch (severity)
            {
                case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Error:
                    return Renvilia.PHP.Errors.ErrorSeverity.Error;
                case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.FatalError:
                    return Renvilia.PHP.Errors.ErrorSeverity.FatalError;
                case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Warning:
                    return Renvilia.PHP.Errors.ErrorSeverity.Warning;
                case Renvilia.PHP.ControlFlow.Analysis.Errors.ErrorSeverity.Information:
                default:
                    return Renvilia.PHP.Errors.ErrorSeverity.Information;
            }
        }

        public override string FormatString { get { return _formatstring; } }

        public override int Id { get { return _id; } }

        public override Renvilia.PHP.Errors.ErrorSeverity Severity { get { return _severity; } }
    }
}
