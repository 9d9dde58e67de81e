/*
 * Exposes the error message texts embedded as resources in this assembly. A resource manager is
 * created on first use, and each property looks up its own key through it using the optional
 * culture override.
 */
using System.Reflection;

namespace Renvilia.Twig.Parser.Errors
{
    [global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCode()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    internal class Strings
    {

        /// <summary>
        /// Created lazily by ResourceManager and reused for every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Null unless set through Culture; a null culture makes the resource manager use the
        /// current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is built only on the first access, and later calls return the cached
                // one.
                if ((resourceMan == null))
                {
#pragma warning disable SYSLIB0044 // Type or member is obsolete, ResourceManager has to be used to properly work with resources
                    // The base name must match the embedded resource's full name; otherwise
                    // lookups throw MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Renvilia.Twig.Parser.Errors.Strings", typeof(Strings).GetTypeInfo().Assembly);
#pragma warning restore SYSLIB0044 // Type or member is obsolete, ResourceManager has to be used to properly work with resources
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Each message property passes its own name as the key, and a key absent from the
        /// resources yields null rather than an exception.
        /// </summary>
        internal static string block_defined_parameters
        {
            get
            {
                return ResourceManager.GetString("block_defined_parameters", resourceCulture);
            }
        }

        /// <summary>
        /// This key is spelled the same way in the error register, and both must match the resource
        /// name exactly.
        /// </summary>
        internal static string brackets_missmatch
        {
            get
            {
                return ResourceManager.GetString("brackets_missmatch", resourceCulture);
            }
        }

        internal static string display_block_parameters
        {
            get
            {
                return ResourceManager.GetString("display_block_parameters", resourceCulture);
            }
        }

        internal static string invalid_extends_block
        {
            get
            {
                return ResourceManager.GetString("invalid_extends_block", resourceCulture);
            }
        }

        internal static string invalid_line_number
        {
            get
            {
                return ResourceManager.GetString("invalid_line_number", resourceCulture);
            }
        }

        internal static string unexpected_token
        {
            get
            {
                return ResourceManager.GetString("unexpected_token", resourceCulture);
            }
        }

        internal static string unknown_function_name
        {
            get
            {
                return ResourceManager.GetString("unknown_function_name", resourceCulture);
            }
        }

        internal static string unknown_reserved_name
        {
            get
            {
                return ResourceManager.GetString("unknown_reserved_name", resourceCulture);
            }
        }
    }
}
