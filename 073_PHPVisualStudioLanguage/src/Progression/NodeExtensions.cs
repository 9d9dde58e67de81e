/*
 * Maps PHP members and PHAR content to image names for graph nodes, and reads the file URI out of
 * a graph node's id. RegisterImages binds the fixed image names to known monikers once, after
 * ImageService becomes available. ResolveIconForFileName registers per-extension names lazily and
 * caches them in s_registeredIconsByExt. The ResolveIcon overloads pick a name from a member's
 * visibility bits.
 */
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Language.Intellisense;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace PHP.VisualStudio.Language.Progression
{
    internal static class NodeExtensions
    {
        /// <summary>
        /// Reads the File part of the node's nested id as a Uri. PharGraphProvider builds entry and
        /// folder ids with this part, so callers take LocalPath from it to get a path inside the
        /// PHAR.
        /// </summary>
        public static Uri GetNodeUri(this GraphNode node) => node.Id.GetNestedValueByName<Uri>(Microsoft.VisualStudio.GraphModel.Schemas.CodeGraphNodeIdName.File);

        /// <summary>
        /// Cache from extension, dot included, to registered image name. Keys compare ignoring
        /// case, so ".PHP" and ".php" share one entry, and the empty string holds files without an
        /// extension.
        /// </summary>
        static readonly ConcurrentDictionary<string /* ['.' + extension] */, string /* IMAGE NAME */> s_registeredIconsByExt = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static class Icons
        {
            const string Prefix = "Renvilia.PHP.VisualStudio."; // The Name of the Icon is the id

            public const string File = Prefix + "File";

            public const string Folder = Prefix + "Folder";

            public const string PublicMethod = Prefix + "Method.Public";

            public const string PrivateMethod = Prefix + "Method.Private";

            public const string ProtectedMethod = Prefix + "Method.Protected";

            /// <summary>
            /// Same string as PublicMethod, so plain functions use the public method image.
            /// </summary>
            public const string Function = Prefix + "Method.Public";

            /// <summary>
            /// From here on the names carry no prefix, and RegisterImages associates them as
            /// written.
            /// </summary>
            public const string Class = "Class";

            public const string Interface = "Interface";

            public const string PublicProperty = "Property.Public";

            public const string PrivateProperty = "Property.Private";

            public const string ProtectedProperty = "Property.Protected";

            public const string Constant = "Constant.Public";

            /// <summary>
            /// Set only after every association was attempted. A call made while ImageService is
            /// still null does nothing, and a later call tries again.
            /// </summary>
            static bool _registered;

            public static void RegisterImages(IGlyphService glyphService)
            {
                if (!_registered)
                {
                    var imageService = Renvilia.VisualStudio.Shell.Services.ImageService;
                    if (imageService == null)
                        return;

                    imageService.TryAssociateNameWithMoniker(File, Microsoft.VisualStudio.Imaging.KnownMonikers.TextFile);
                    imageService.TryAssociateNameWithMoniker(Folder, Microsoft.VisualStudio.Imaging.KnownMonikers.FolderOpened);

                    imageService.TryAssociateNameWithMoniker(Icons.PublicMethod, Microsoft.VisualStudio.Imaging.KnownMonikers.MethodPublic);
                    imageService.TryAssociateNameWithMoniker(Icons.PrivateMethod, Microsoft.VisualStudio.Imaging.KnownMonikers.MethodPrivate);
                    imageService.TryAssociateNameWithMoniker(Icons.ProtectedMethod, Microsoft.VisualStudio.Imaging.KnownMonikers.MethodProtected);
                    imageService.TryAssociateNameWithMoniker(Icons.PublicProperty, Microsoft.VisualStudio.Imaging.KnownMonikers.PropertyPublic);
                    imageService.TryAssociateNameWithMoniker(Icons.PrivateProperty, Microsoft.VisualStudio.Imaging.KnownMonikers.PropertyPrivate);
                    imageService.TryAssociateNameWithMoniker(Icons.ProtectedProperty, Microsoft.VisualStudio.Imaging.KnownMonikers.PropertyProtected);
                    imageService.TryAssociateNameWithMoniker(Icons.Constant, Microsoft.VisualStudio.Imaging.KnownMonikers.ConstantPublic);
                    imageService.TryAssociateNameWithMoniker(Icons.Class, Microsoft.VisualStudio.Imaging.KnownMonikers.ClassPublic);
                    imageService.TryAssociateNameWithMoniker(Icons.Interface, Microsoft.VisualStudio.Imaging.KnownMonikers.InterfacePublic);

                    _registered = true;
                }
            }

            /// <summary>
            /// Takes the visibility bits of a method. A function that is not a method, or a method
            /// whose masked bits match none of the three cases, falls back to PublicMethod.
            /// </summary>
            public static string ResolveIcon(Renvilia.PHP.Nodes.IFunctionNode f)
            {
                if (f is Renvilia.PHP.Nodes.IMethodNode mnode)
                {
                    switch (mnode.MemberAttributes & Renvilia.PHP.Syntax.PhpMemberAttributes.VisibilityModifiers)
                    {
                        case Renvilia.PHP.Syntax.PhpMemberAttributes.Private: return PrivateMethod;
                        case Renvilia.PHP.Syntax.PhpMemberAttributes.Protected: return ProtectedMethod;
                        case Renvilia.PHP.Syntax.PhpMemberAttributes.Public: return PublicMethod;
                    }
                }

                return PublicMethod;
            }

            public static string ResolveIcon(Renvilia.PHP.Nodes.IFieldNode p)
            {
                // Anything other than Private or Protected, including no visibility bits at all,
                // shows as public.
                switch (p.MemberAttributes & Renvilia.PHP.Syntax.PhpMemberAttributes.VisibilityModifiers)
                {
                    case Renvilia.PHP.Syntax.PhpMemberAttributes.Private: return PrivateProperty;
                    case Renvilia.PHP.Syntax.PhpMemberAttributes.Protected: return ProtectedProperty;
                    default: return PublicProperty;
                }
            }

            public static string ResolveIcon(Renvilia.PHP.Nodes.IConstantNode c)
            {
                return Constant;
            }

            public static string ResolveIconForFileName(string filename)
            {
                var key = Path.GetExtension(filename) ?? string.Empty;

                // The factory runs only on a cache miss, so each extension normally asks the image
                // service once. Under concurrent misses, ConcurrentDictionary may run it more than
                // once but keeps a single result. When the service is missing, the File fallback
                // is cached too and stays for that extension.
                return s_registeredIconsByExt.GetOrAdd(key, (ext) =>
                {
                    var service = Renvilia.VisualStudio.Shell.Services.ImageService;

                    if (service != null && ext.Length != 0)
                    {
                        var extensionicon = service.GetImageMonikerForFile(ext);

                        if (!Microsoft.VisualStudio.Imaging.ExtensionMethods.IsNullImage(extensionicon))
                        {
                            // For "x.inc" the key is ".inc" and the name becomes Prefix +
                            // "ByExtension.inc", which is then bound to the shell's moniker for
                            // that extension.
                            var imagename = Prefix + "ByExtension" + ext;
                            service.TryAssociateNameWithMoniker(imagename, extensionicon);

                            return imagename;
                        }
                    }

                    // Default:
                    return File; // most generic
                });
            }
        }
    }
}
