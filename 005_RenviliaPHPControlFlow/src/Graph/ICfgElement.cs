/*
 * Graph elements expose a settable integer Tag through this contract.
 */
using Renvilia.PHP.ControlFlow.Graph;

namespace Renvilia.PHP.ControlFlow.Graph 
{
    public interface ICfgElement
    {
        int Tag { get; set; }
    }
}
