/*
 * Sets up each new editable view whose content is Phalanger, PHPProjection, html or htmlx by
 * passing its adapter, together with the MEF-imported signature help and completion brokers, to
 * TextViewCreationListener.Initialize.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.Editor.TextView;
using Microsoft.VisualStudio.Language.Intellisense;

namespace PHP.VisualStudio.Language.MEF
{
	[Export(typeof(IVsTextViewCreationListener))]
	[Name("PHP Editor Controller")]
	[TextViewRole(PredefinedTextViewRoles.Editable)]
	[ContentType("Phalanger")]
	[ContentType("PHPProjection")]
	[ContentType("html")]
	[ContentType("htmlx")]
	internal class PhpTextViewCreationListener : IVsTextViewCreationListener
	{
		/// <summary>
		/// Filled by MEF imports before VsTextViewCreated is called, so both brokers are set when
		/// Initialize runs.
		/// </summary>
		[Import]
		internal ISignatureHelpBroker SignatureHelpBroker { get; set; }

		[Import]
		internal ICompletionBroker CompletionBroker { get; set; }

		void IVsTextViewCreationListener.VsTextViewCreated(IVsTextView textViewAdapter)
		{
			TextViewCreationListener.Initialize(textViewAdapter, SignatureHelpBroker, CompletionBroker);
		}

	}
}
