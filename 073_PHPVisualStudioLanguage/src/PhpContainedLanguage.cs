/*
 * Implements the PHP side of a contained language, where PHP code lives in a secondary buffer that
 * is projected into a host document. The constructor reads the item's path from the project item's
 * FullPath property and sets the secondary buffer's language service to PhpLanguage.
 * GetTextViewFilter hooks a shared PhpTextViewFilter for the primary buffer into the host's
 * command chain. EnumOriginalCodeBlocks lists the code blocks of the secondary buffer. The
 * event-handler and navigation members return E_NOTIMPL, IsValidID accepts every id, and OnRenamed
 * returns S_OK.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;

using ContainedLanguageRenameType = Microsoft.VisualStudio.TextManager.Interop.ContainedLanguageRenameType;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;

using VSConstants = Microsoft.VisualStudio.VSConstants;

using EnvDTE;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using PHP.VisualStudio.Language.Editor.TextView;

namespace PHP.VisualStudio.Language
{
	public partial class PhpContainedLanguage : IVsContainedLanguageCodeSupport, IVsContainedLanguage, IVsContainedCode
	{
		/// <summary>
		/// Unique member ids have the form member, separator, class full name; ClassMemberUniqueId
		/// and MemberNameFromUniqueId both depend on this single character.
		/// </summary>
		static string uniqueIdSeparator = "@";

		private string _codeBehindFile;
		private ProjectItem _projectItem;
		private string _filePath;
		private IVsHierarchy _hierarchy;

		private string CodeBehindFile
		{
			get
			{
				// The value is computed once from _filePath and then cached. An ".aspx" file gets
				// ".php" appended, for example "Default.aspx" becomes "Default.aspx.php"; any
				// other path is used as is.
				if (this._codeBehindFile == null)
				{
					if (_filePath.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
						_codeBehindFile = _filePath + ".php";
					else
						_codeBehindFile = _filePath;
				}
				return this._codeBehindFile;
			}
		}

		#region IVsContainedLanguageCodeSupport Members

		public int CreateUniqueEventName(string pszClassName, string pszObjectName, string pszNameOfEvent, out string pbstrEventHandlerName)
		{
			pbstrEventHandlerName = null;
			return VSConstants.E_NOTIMPL;
		}

		public int EnsureEventHandler(string pszClassName, string pszObjectTypeName, string pszNameOfEvent, string pszEventHandlerName, uint itemidInsertionPoint, out string pbstrUniqueMemberID, out string pbstrEventBody, TextSpan[] pSpanInsertionPoint)
		{
			pbstrUniqueMemberID = null;
			pbstrEventBody = null;
			return VSConstants.E_NOTIMPL;
		}

		private string CodeFunctionToString(CodeFunction function, CodeClass parent)
		{
			return null;
		}

		public int GetCompatibleEventHandlers(string pszClassName, string pszObjectTypeName, string pszNameOfEvent, out int pcMembers, out IntPtr ppbstrEventHandlerNames, out IntPtr ppbstrMemberIDs)
		{
			pcMembers = 0;
			ppbstrEventHandlerNames = IntPtr.Zero;
			ppbstrMemberIDs = IntPtr.Zero;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Builds a COM-style string array: each string becomes a BSTR, and the pointers are copied
		/// into one CoTaskMem block of IntPtr.Size times Length bytes, for example 24 bytes for
		/// three strings in a 64-bit process. The receiver owns the block and every BSTR in it.
		/// </summary>
		public static IntPtr StringArrayToIntPtr(string[] array)
		{
			IntPtr[] intPtrArray = new IntPtr[array.Length];
			for (int i = 0; i < array.Length; i++)
			{
				intPtrArray[i] = Marshal.StringToBSTR(array[i]);
			}

			IntPtr result = Marshal.AllocCoTaskMem(IntPtr.Size * array.Length);
			Marshal.Copy(intPtrArray, 0, result, array.Length);
			return result;
		}

		public int GetEventHandlerMemberID(string pszClassName, string pszObjectTypeName, string pszNameOfEvent, string pszEventHandlerName, out string pbstrUniqueMemberID)
		{
			pbstrUniqueMemberID = null;
			return VSConstants.E_NOTIMPL;
		}

		/// <summary>
		/// Null or empty arguments, including an empty span array, raise ArgumentNullException
		/// before the E_NOTIMPL result is reached.
		/// </summary>
		public int GetMemberNavigationPoint(string pszClassName, string pszUniqueMemberID, TextSpan[] pSpanNavPoint, out uint pItemID)
		{
			if (string.IsNullOrEmpty(pszClassName))
				throw new ArgumentNullException("pszClassName");

			if (string.IsNullOrEmpty(pszUniqueMemberID))
				throw new ArgumentNullException("pszUniqueMemberID");
	
			if (pSpanNavPoint == null || pSpanNavPoint.Length == 0)
				throw new ArgumentNullException("pSpanNavPoint");

			pItemID = 0;

			return VSConstants.E_NOTIMPL;
		}

		public int IsValidID(string bstrID, out bool pfIsValidID)
		{
            pfIsValidID = true;
			return VSConstants.S_OK;
		}

		public int OnRenamed(ContainedLanguageRenameType clrt, string bstrOldID, string bstrNewID)
		{
            return VSConstants.S_OK;
		}

		private static string ClassMemberUniqueId(CodeClass codeClass, string memberName)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", memberName, uniqueIdSeparator, codeClass.FullName);
		}

		private static string MemberNameFromUniqueId(string uniqueId)
		{
			if (string.IsNullOrEmpty(uniqueId))
			{
				return null;
			}

			int delimPosition = uniqueId.IndexOf(uniqueIdSeparator);
			if (delimPosition <= 0)
			{
				return null;
			}
			return uniqueId.Substring(0, delimPosition);
		}

		/// <summary>
		/// Any exception raised while reading the element's points yields a default TextSpan with
		/// every field zero, not an error.
		/// </summary>
		private static TextSpan CodeElementSpan(CodeFunction element)
		{
			try
			{
				return SpanFromTextPoints(element.StartPoint, element.EndPoint);
			}
			catch
			{
			}
			
			return new TextSpan();
		}

		private static TextSpan CodeElementSpan(CodeElement element)
		{
			try
			{
				return SpanFromTextPoints(element.StartPoint, element.EndPoint);
			}
			catch
			{
			}
			return new TextSpan();
		}

		/// <summary>
		/// DisplayColumn counts from 1 while TextSpan indexes count from 0, so each column is
		/// decremented but never below zero; a start column of 5 becomes index 4. A null end point
		/// gives a zero-width span at the start. Line numbers are copied unchanged.
		/// </summary>
		private static TextSpan SpanFromTextPoints(TextPoint start, TextPoint end)
		{
			TextSpan span = new TextSpan();
			span.iStartLine = start.Line;
			span.iStartIndex = start.DisplayColumn;
			TextPoint endPoint = end ?? start;
			span.iEndLine = endPoint.Line;
			span.iEndIndex = endPoint.DisplayColumn;
			if (span.iStartIndex > 0)
				span.iStartIndex--;
			if (span.iEndIndex > 0)
				span.iEndIndex--;
			return span;
		}

		#endregion
		#region IVsContainedLanguage Members

		private uint _itemId;

		public PhpContainedLanguage(IVsTextBufferCoordinator bufferCoordinator, PhpIntellisenseProvider intellisenseProject, uint itemId, IVsHierarchy pHierarchy)
		{
			ExceptionUtils.ThrowIfNull(bufferCoordinator);
			ExceptionUtils.ThrowIfNull(intellisenseProject);
			ExceptionUtils.ThrowIfNull(pHierarchy);

			_hierarchy = pHierarchy;

			object oproj;
			// The item's extension object is expected to be an EnvDTE ProjectItem; its FullPath
			// property supplies _filePath for CodeBehindFile.
			pHierarchy.GetProperty(itemId, (int)__VSHPROPID.VSHPROPID_ExtObject, out oproj);
			_projectItem = oproj as ProjectItem;

			Property fullPathProp = _projectItem.Properties.Item("FullPath");
			if (fullPathProp != null)
				_filePath = fullPathProp.Value as string;

			_bufferCoordinator = bufferCoordinator;
			_intellisenseProject = intellisenseProject;
			_itemId = itemId;

			IVsTextLines lines;
			// The secondary buffer holds the PHP code, and setting its language service id routes
			// that buffer's services to PhpLanguage.
			ErrorHandler.ThrowOnFailure(bufferCoordinator.GetSecondaryBuffer(out lines));

			Guid service;
			GetLanguageServiceID(out service);
			ErrorHandler.ThrowOnFailure(lines.SetLanguageServiceID(ref service));
		}

		#region IVsContainedLanguage Members

		public int GetColorizer(out IVsColorizer ppColorizer)
		{
			ppColorizer = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetLanguageServiceID(out Guid pguidLangService)
		{
			// The GUID of the PhpLanguage type identifies the language service that the
			// constructor assigns to the secondary buffer.
			pguidLangService = typeof(PhpLanguage).GUID;
			return VSConstants.S_OK;
		}

		public int GetTextViewFilter(IVsIntellisenseHost pISenseHost, Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget pNextCmdTarget, out IVsTextViewFilter pTextViewFilter)
		{
            // get buffer
            IVsTextLines primaryVsTextLines;
            ErrorHandler.ThrowOnFailure(_bufferCoordinator.GetPrimaryBuffer(out primaryVsTextLines));

            // get buffer
            IVsTextLines vsTextLines;
			ErrorHandler.ThrowOnFailure(_bufferCoordinator.GetSecondaryBuffer(out vsTextLines));

            // get text view filter
            var textBuffer = primaryVsTextLines.ToITextBuffer();
			// The buffer graph and the filter are built over the primary buffer. GetOrCreate is
			// keyed on that buffer's property bag, so repeated calls for one document return the
			// same filter.
			var bufferGraph = EditorParts.ComponentModel.GetService<IBufferGraphFactoryService>().CreateBufferGraph(textBuffer);
			var tvf = PhpTextViewFilter.GetOrCreate(textBuffer.Properties, bufferGraph, textBuffer);
			// Each call replaces the filter's next command target with the one the host supplies
			// now.
			tvf._next = pNextCmdTarget;

			// return
			pTextViewFilter = tvf;
			return VSConstants.S_OK;
		}

		public int Refresh(uint dwRefreshMode)
		{
			return VSConstants.S_OK;
		}

		public int SetBufferCoordinator(IVsTextBufferCoordinator pBC)
		{
			// Later calls to GetTextViewFilter and EnumOriginalCodeBlocks read buffers through the
			// coordinator stored here.
			_bufferCoordinator = pBC;
			return VSConstants.S_OK;
		}

		public int SetHost(IVsContainedLanguageHost pHost)
		{
			_languageHost = pHost;
			return VSConstants.S_OK;
		}

		public int WaitForReadyState()
		{
			return VSConstants.S_OK;
		}

		#endregion

		#endregion

		private IVsTextBufferCoordinator _bufferCoordinator;
		private PhpIntellisenseProvider _intellisenseProject;
		private IVsContainedLanguageHost _languageHost;

		#region IVsContainedLanguageCodeSupport Members

		public int EnumOriginalCodeBlocks(out IVsEnumCodeBlocks ppEnum)
		{
			IVsTextLines lines;
			ErrorHandler.ThrowOnFailure(_bufferCoordinator.GetSecondaryBuffer(out lines));
			// A new enumerator over the secondary buffer's lines is created on each call.
			ppEnum = new CodeBlocksEnumerator(lines);
			return VSConstants.S_OK;
		}

		public int HostSpansUpdated()
		{
			return VSConstants.S_OK;
		}

		#endregion
	}
}
