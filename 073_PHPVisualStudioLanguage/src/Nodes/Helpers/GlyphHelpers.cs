/*
 * Maps the numeric glyph values used by the Visual Studio language service to `ImageMoniker`s and
 * renders those monikers as WPF bitmaps. `GetImageMoniker` is a fixed lookup table, and the
 * `GetImage` overloads feed its result, or any moniker, into the shell image service. The service
 * is read from a shared shell-services accessor on every call, so callers get null while that
 * service is unavailable.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// Helper class converting VS language service glyphs values to <see cref="ImageMoniker"/>s.
    /// </summary>
    internal static class GlyphHelpers
    {
        /// <summary>
        /// Each symbol kind takes five glyph values, one per access level, as the inline names
        /// show. The internal and internal-protected levels share the `Internal` moniker.
        /// Properties reuse the field monikers, and intrinsic methods reuse the ordinary method
        /// monikers. Any value not listed, including negative ones, falls back to the plain
        /// `Method` moniker rather than failing.
        /// </summary>
        public static ImageMoniker GetImageMoniker(int glyph)
        {
            switch (glyph)
            {
                case 90: return KnownMonikers.NamespacePublic;       // IG_NAMESPACE_PUBLIC
                case 91: return KnownMonikers.NamespaceInternal;     // IG_NAMESPACE_INTERNAL
                case 92: return KnownMonikers.NamespaceInternal;     // IG_NAMESPACE_INTERNALPROTECTED
                case 93: return KnownMonikers.NamespaceProtected;    // IG_NAMESPACE_PROTECTED
                case 94: return KnownMonikers.NamespacePrivate;      // IG_NAMESPACE_PRIVATE

                case 0: return KnownMonikers.ClassPublic;            // IG_CLASS__PUBLIC
                case 1: return KnownMonikers.ClassInternal;          // IG_CLASS__INTERNAL
                case 2: return KnownMonikers.ClassInternal;          // IG_CLASS__INTERNALPROTECTED
                case 3: return KnownMonikers.ClassProtected;         // IG_CLASS__PROTECTED
                case 4: return KnownMonikers.ClassPrivate;           // IG_CLASS__PRIVATE

                case 48: return KnownMonikers.InterfacePublic;       // IG_INTERFACE_PUBLIC
                case 49: return KnownMonikers.InterfaceInternal;     // IG_INTERFACE_INTERNAL
                case 50: return KnownMonikers.InterfaceInternal;     // IG_INTERFACE_INTERNALPROTECTED
                case 51: return KnownMonikers.InterfaceProtected;    // IG_INTERFACE_PROTECTED
                case 52: return KnownMonikers.InterfacePrivate;      // IG_INTERFACE_PRIVATE

                case 72: return KnownMonikers.MethodPublic;          // IG_METHOD_PUBLIC
                case 73: return KnownMonikers.MethodInternal;        // IG_METHOD_INTERNAL
                case 74: return KnownMonikers.MethodInternal;        // IG_METHOD_INTERNALPROTECTED
                case 75: return KnownMonikers.MethodProtected;       // IG_METHOD_PROTECTED
                case 76: return KnownMonikers.MethodPrivate;         // IG_METHOD_PRIVATE

                case 78: return KnownMonikers.MethodPublic;          // IG_METHOD_INTRINSIC_PUBLIC
                case 79: return KnownMonikers.MethodInternal;        // IG_METHOD_INTRINSIC_INTERNAL
                case 80: return KnownMonikers.MethodInternal;        // IG_METHOD_INTRINSIC_INTERNALPROTECTED
                case 81: return KnownMonikers.MethodProtected;       // IG_METHOD_INTRINSIC_PROTECTED
                case 82: return KnownMonikers.MethodPrivate;         // IG_METHOD_INTRINSIC_PRIVATE

                case 42: return KnownMonikers.FieldPublic;           // IG_FIELD_PUBLIC
                case 43: return KnownMonikers.FieldInternal;         // IG_FIELD_INTERNAL
                case 44: return KnownMonikers.FieldInternal;         // IG_FIELD_INTERNALPROTECTED
                case 45: return KnownMonikers.FieldProtected;        // IG_FIELD_PROTECTED
                case 46: return KnownMonikers.FieldPrivate;          // IG_FIELD_PRIVATE

                case 138: return KnownMonikers.FieldPublic;          // IG_PROP_PUBLIC
                case 139: return KnownMonikers.FieldInternal;        // IG_PROP_INTERNAL
                case 140: return KnownMonikers.FieldInternal;        // IG_PROP_INTERNALPROTECTED
                case 141: return KnownMonikers.FieldProtected;       // IG_PROP_PROTECTED
                case 142: return KnownMonikers.FieldPrivate;         // IG_PROP_PRIVATE

                case 6: return KnownMonikers.ConstantPublic;        // IG_CONSTANT_PUBLIC
                case 7: return KnownMonikers.ConstantInternal;      // IG_CONSTANT_INTERNAL
                case 8: return KnownMonikers.ConstantInternal;      // IG_CONSTANT_INTERNALPROTECTED
                case 9: return KnownMonikers.ConstantProtected;     // IG_CONSTANT_PROTECTED
                case 10: return KnownMonikers.ConstantPrivate;      // IG_CONSTANT_PRIVATE

                case 205: return KnownMonikers.Snippet;              // T_SNIPPET
                case 206: return KnownMonikers.IntellisenseKeyword;  // T_KEYWORD
                case 193: return KnownMonikers.Library;              // IG_ASSEMBLY
                case 203: return KnownMonikers.GoToNext;             // T_NAVIGATION

                default: return KnownMonikers.Method;
            }
        }

        /// <summary>
        /// Convenience overload: the glyph is turned into a moniker first, so an unknown glyph
        /// still yields the generic method image.
        /// </summary>
        public static BitmapSource GetImage(int glyph, int size, uint background = 0)
        {
            return GetImage(GetImageMoniker(glyph), size, background);
        }

        /// <summary>
        /// Builds square image attributes of `size` by `size` logical units at a fixed 96 DPI,
        /// asking for a WPF bitmap. It returns null if the image service is missing or if the
        /// returned data is not a `BitmapSource`.
        /// </summary>
        public static BitmapSource GetImage(ImageMoniker moniker, int size = 16, uint background = 0)
        {
            // `StructSize` must hold the marshalled size of the attributes struct, which the COM
            // image service expects to be filled in.
            var attributes = new ImageAttributes
            {
                Flags = (uint)_ImageAttributesFlags.IAF_RequiredFlags | (uint)_ImageAttributesFlags.IAF_Dpi,
                ImageType = (uint)_UIImageType.IT_Bitmap,
                Format = (uint)_UIDataFormat.DF_WPF,
                LogicalHeight = size,
                LogicalWidth = size,
                Dpi = 96,
                StructSize = Marshal.SizeOf(typeof(ImageAttributes))
            };

            // Zero means no background colour. Only a non-zero value adds the background flag, so
            // the service then uses the given colour when rendering.
            if (background != 0)
            {
                attributes.Flags |= unchecked((uint)_ImageAttributesFlags.IAF_Background);
                attributes.Background = background;
            }

            var imgService = Renvilia.VisualStudio.Shell.Services.ImageService;
            if (imgService == null)
                return null;

            // `get_Data` hands back an untyped object; the `as` cast turns any other data format
            // into a null result instead of an exception.
            imgService.GetImage(moniker, attributes).get_Data(out var data);
            return data as BitmapSource;
        }
    }
}
