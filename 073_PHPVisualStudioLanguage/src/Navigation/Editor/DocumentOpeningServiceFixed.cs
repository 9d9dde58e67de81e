/*
 * Swaps a peek presenter's private DocumentOpeningService field for a runtime-built wrapper object
 * that implements the field's declared type and forwards each call to the original object. The
 * wrapper intercepts one five-parameter OpenDocument overload. It first calls
 * FindAndLockDocumentFixed, returns its text lines when there are any, and otherwise falls through
 * to the original service. FindAndLockDocumentFixed looks up and locks a document in the running
 * document table. It hands back the document's IVsTextLines only when an editor buffer is
 * attached, and releases the lock otherwise. A presenter already patched is recognised by the
 * wrapper's type name and left alone.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Reflection;
using System.Reflection.Emit;

namespace PHP.VisualStudio.Language.Navigation.Editor
{
    public class DocumentOpeningServiceFixed
    {
        /// <summary>
        /// This name serves both as the generated type's name and as the marker checked below, so a
        /// second Fix call on the same presenter returns early.
        /// </summary>
        const string DocumentOpeningServiceFixedName = nameof(DocumentOpeningServiceFixed);

        /// <summary>
        /// Fixes DocumentPeekResultPresenter.DocumentOpeningService wrong IVsTextLines return value in System.Document.DocumentOpeningService.OpenDocument
        /// when target file is opened.
        /// </summary>
        /// <param name="presenter">A DocumentPeekResultPresenter instance.</param>
        public static void Fix(IPeekResultPresenter presenter)
        {
            // Only presenters whose runtime type has this exact name are patched; null and any
            // other presenter are returned unchanged.
            if (presenter == null ||
                presenter.GetType().Name != "DocumentPeekResultPresenter")
            {
                return;
            }

            // DeclaredOnly limits the search to fields declared on the presenter's own type, so a
            // field inherited from a base class is not found and nothing is changed.
            var fi = presenter.GetType().GetField("DocumentOpeningService",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (fi == null)
            {
                return;
            }

            var obj = fi.GetValue(presenter);
            if (obj.GetType().Name == DocumentOpeningServiceFixedName)
            {
                return;     // already fixed
            }

            // The field's declared type is both the interface the wrapper implements and the type
            // of the target it stores.
            var fieldType = fi.FieldType;
            // Each call that reaches this point defines a new run-only dynamic assembly in the
            // current AppDomain to hold the wrapper type.
            var typeBuilder = AppDomain.CurrentDomain
                .DefineDynamicAssembly(new AssemblyName("DynamicAss"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("DynamicModule")
                .DefineType(DocumentOpeningServiceFixedName, TypeAttributes.Public);
            var objFieldBuilder = typeBuilder.DefineField("_obj", fieldType, FieldAttributes.Private | FieldAttributes.InitOnly);

            // The constructor takes the original service object, which Activator passes in below,
            // and stores it in the read-only _obj field.
            var ctor0 = typeBuilder.DefineConstructor(
                MethodAttributes.Public, CallingConventions.Standard, new[] { fieldType });
            var ctor0IL = ctor0.GetILGenerator();
            ctor0IL.Emit(OpCodes.Ldarg_0);
            ctor0IL.Emit(OpCodes.Ldarg_1);
            ctor0IL.Emit(OpCodes.Stfld, objFieldBuilder);
            ctor0IL.Emit(OpCodes.Ret);

            typeBuilder.AddInterfaceImplementation(fieldType);
            // Each public method of the field's type gets a method with the same name, return type
            // and parameter types, bound to it as its implementation below.
            foreach (var pi in fieldType.GetMethods())
            {
                var parameters = pi.GetParameters();
                // The access bits Family (4) and FamANDAssem (2) combine to 6, the value of
                // Public.
                var methodBuilder = typeBuilder.DefineMethod(pi.Name,
                    MethodAttributes.Virtual | MethodAttributes.Family | MethodAttributes.FamANDAssem,
                    CallingConventions.Standard,
                    pi.ReturnType,
                    parameters.Select(p => p.ParameterType).ToArray());
                var methodIL = methodBuilder.GetILGenerator();

                // Only parameters one, three and four are compared by type; the IL below passes
                // arguments one, three, four and five to FindAndLockDocumentFixed and leaves out
                // the second.
                if (pi.Name == "OpenDocument" &&
                    parameters.Length == 5 &&
                    parameters[0].ParameterType == typeof(IVsRunningDocumentTable) &&
                    parameters[2].ParameterType == typeof(string) &&
                    parameters[3].ParameterType == typeof(_VSRDTFLAGS))
                {
                    // A local keeps the helper's result so it can be tested for null and then
                    // returned.
                    var result = methodIL.DeclareLocal(typeof(IVsTextLines));

                    // Argument indices are shifted by one because argument 0 is the wrapper
                    // itself: Ldarg_1 is the document table, Ldarg_3 the file name, 4 the lock
                    // flags and 5 the caller's out cookie reference, so the cookie lands directly
                    // in the caller's variable.
                    methodIL.Emit(OpCodes.Ldarg_1);
                    methodIL.Emit(OpCodes.Ldarg_3);
                    methodIL.Emit(OpCodes.Ldarg, (short) 4);
                    methodIL.Emit(OpCodes.Ldarg, (short) 5);
                    var findMethod = typeof(DocumentOpeningServiceFixed).GetMethod(nameof(FindAndLockDocumentFixed),
                        BindingFlags.Public | BindingFlags.Static);
                    methodIL.Emit(OpCodes.Call, findMethod);
                    methodIL.Emit(OpCodes.Stloc, result);

                    // A null result branches to the label and continues into the forwarding code
                    // below, so the original service opens the document; a non-null result is
                    // returned without calling it.
                    var faolso = methodIL.DefineLabel();
                    methodIL.Emit(OpCodes.Ldloc, result);
                    methodIL.Emit(OpCodes.Brfalse, faolso);
                    methodIL.Emit(OpCodes.Ldloc, result);
                    methodIL.Emit(OpCodes.Ret);
                    methodIL.MarkLabel(faolso);
                }
                // Forwarding for every method, including the intercepted one on its fallback path:
                // push _obj, then every argument in order, make a virtual call to the interface
                // method and return its result unchanged.
                methodIL.Emit(OpCodes.Ldarg_0);
                methodIL.Emit(OpCodes.Ldfld, objFieldBuilder);
                for (var i = 0; i < parameters.Length; i++)
                {
                    methodIL.Emit(OpCodes.Ldarg, (short) (i + 1));
                }
                methodIL.Emit(OpCodes.Callvirt, pi);
                methodIL.Emit(OpCodes.Ret);
                typeBuilder.DefineMethodOverride(methodBuilder, pi);
            }

            // CreateType finalises the type, the instance wraps the original service, and writing
            // it back into the field routes the presenter's later calls through the wrapper.
            var fixedDos = Activator.CreateInstance(typeBuilder.CreateType(), obj);
            fi.SetValue(presenter, fixedDos);
        }

        /// <summary>
        /// Returns the document's text lines with a lock held under docLockCookie, which the caller
        /// must release with the same lockType, or null; when lines are found but rejected, the
        /// lock is released and the cookie set to 0.
        /// </summary>
        public static IVsTextLines FindAndLockDocumentFixed(IVsRunningDocumentTable rdt,
            string fileName, _VSRDTFLAGS lockType, out uint docLockCookie)
        {
            IntPtr intPtr = IntPtr.Zero;
            if (ErrorHandler.Succeeded(rdt.FindAndLockDocument(
                    (uint) lockType,
                    fileName,
                    out _,
                    out _,
                    out intPtr,
                    out docLockCookie)) &&
                intPtr != IntPtr.Zero)
            {
                // The runtime wrapper holds its own COM reference, so the reference returned in
                // the raw pointer is released right away.
                object @object = Marshal.GetObjectForIUnknown(intPtr);
                Marshal.Release(intPtr);

                // The document data may be text lines itself or an object that provides them.
                var textLines = @object as IVsTextLines;
                if (textLines == null)
                {
                    // try to get IVsTextLines from IVsTextBufferProvider
                    if (@object is IVsTextBufferProvider tbp)
                    {
                        tbp.GetTextBuffer(out textLines);
                    }
                }

                // GetDocumentBuffer returns null when no editor buffer is attached to the adapter,
                // and such text lines are handled as not found.
                if (textLines == null || EditorParts.EditorAdaptersFactoryService.GetDocumentBuffer(textLines) == null)
                {
                    // The cookie is reset to 0 so callers such as ReleaseDocumentLock, which
                    // unlock only above zero, do not unlock a second time.
                    rdt.UnlockDocument((uint) lockType, docLockCookie);
                    docLockCookie = 0;
                    return null;
                }
                return textLines;
            }
            return null;
        }
    }
}
