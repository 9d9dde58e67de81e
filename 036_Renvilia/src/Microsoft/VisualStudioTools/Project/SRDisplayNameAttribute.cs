/*
 * Display-name attribute for classes, properties and fields that keeps its constructor argument as
 * a key and resolves it through SR.GetString.
 */
using System;
using System.Text;

namespace Microsoft.VisualStudioTools.Project
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    internal sealed class SRDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        private string _name;

        public SRDisplayNameAttribute(string name)
        {
            _name = name;
        }

        public override string DisplayName
        {
            get
            {
                // Nothing is cached, so every read repeats the lookup.
                return SR.GetString(_name);
            }
        }
    }
}
