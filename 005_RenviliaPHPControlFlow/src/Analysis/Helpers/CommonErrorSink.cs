/*
 * Collects errors in a list so they can be replayed into another sink; it accepts every error
 * itself and copies to a target in insertion order only when that target is enabled.
 */
using System.Collections.Generic;
using Renvilia.PHP.ControlFlow.Analysis.Errors;

namespace Renvilia.PHP.ControlFlow.Analysis.Helpers
{
    internal sealed class CommonErrorSink : ICommonErrorSink
    {
        readonly List<CommonError> _list = new List<CommonError>();

        public void Clear() => _list.Clear();
        public int Count => _list.Count;

        public void CopyTo(ICommonErrorSink target)
        {
            if (target.IsEnabled)
            {
                for (int i = 0; i < _list.Count; i++)
                    target.Add(_list[i]);
            }
        }

        public bool IsEnabled => true;
        public CommonError Add(CommonError err)
        {
            _list.Add(err);
            return err;
        }
    }
}
