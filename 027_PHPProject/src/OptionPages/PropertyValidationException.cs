/*
 * An ArgumentException that ties a failed validation to the property key and value that caused it.
 * ValidateAndWrap runs the key's own check. On any exception it sends a telemetry event with the
 * key, the value's text and the message, then throws this type wrapping the original.
 */
using System;
using System.Collections.Generic;

namespace PHP.Project.OptionPages
{
    internal class PropertyValidationException : ArgumentException
    {
        /// <summary>
        /// The property which argument is not valid for.
        /// </summary>
        public Renvilia.PHP.Nodes.Project.IPropertyKey Property { get; set; }

        /// <summary>
        /// The invalid value.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// The base message is the inner exception's message, and the parameter name is the key
        /// string.
        /// </summary>
        public PropertyValidationException(Renvilia.PHP.Nodes.Project.IPropertyKey prop, object value, Exception inner) : base(inner?.Message, prop.Key, inner)
        {
            this.Property = prop;
            this.Value = value;
        }

        /// <summary>
        /// Built on each read from the key name and the inner exception's message, on two lines.
        /// </summary>
        public override string Message => $"Property '{Property.Key}' cannot be set.\n{InnerException.Message}";

        public static void ValidateAndWrap(Renvilia.PHP.Nodes.Project.IPropertyKey prop, object value)
        {
            try
            {
                prop.ThrowIfInvalid(value);
            }
            catch (Exception ex)
            {
                Renvilia.VisualStudio.Shell.Services.Telemetry.TrackEvent("PropertyValidationException", new Dictionary<string, string>
                {
                    ["PropertyKey"] = prop.Key,
                    ["PropertyValue"] = value?.ToString(),
                    ["Message"] = ex.Message,
                }, null);

                throw new PropertyValidationException(prop, value, ex);
            }
        }
    }
}
