namespace Renvilia.PHP.ControlFlow.Analysis.Errors
{
    /// <summary>
    /// Base error visitor for visiting errors.
    /// </summary>
    public class ErrorVisitor
    {
        /// <summary>
        /// Visit AcceptCommonError.
        /// </summary>
        /// <param name="x"></param>
        public virtual void AcceptCommonError(CommonError x)
        {

        }

        /// <summary>
        /// Visit UnknownTypeError.
        /// </summary>
        /// <param name="x"></param>
        public virtual void AcceptUnknownTypeError(UnknownTypeError x)
        {
        }

        /// <summary>
        /// Visit UnknownFunctionError.
        /// </summary>
        /// <param name="x"></param>
        public virtual void AcceptUnknownFunctionError(UnknownFunctionError x)
        {
        }

        /// <summary>
        /// Visit UnknownPropertyError.
        /// </summary>
        /// <param name="x"></param>
        public virtual void AcceptUnknownPropertyError(UnknownPropertyError x)
        {
        }

        /// <summary>
        /// Visit UnimplementedAbstractMethodsError.
        /// </summary>
        /// <param name="x"></param>
        public virtual void AcceptUnimplementedAbstractMethodsError(UnimplementedAbstractMethodsError x)
        {
        }

        /// <summary>
        /// Like the others this is an empty hook; the parameter name differs but overriders may
        /// rename it.
        /// </summary>
        public virtual void AcceptPsrClassNameMissmatch(PsrClassNameMissmatchError psrClassNameMissmatchError)
        {
        }
    }
}
