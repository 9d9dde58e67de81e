/*
 * Hooks Smarty tags into the HTML editor by reporting each Smarty artifact in the HTML tree as a
 * Razor statement code range, so positions inside one resolve to the "Smarty Templates" content
 * type. The artifact collection is built with a SmartyCodeArtifactProcessor bound to the
 * document's project, followed by the processors imported for the buffer's content type. After
 * Init, the handler watches CSS and JavaScript projection buffers as they are created. Whenever
 * CSS mappings change, it cuts Smarty artifacts out of them by blanking the projected text and
 * splitting the affected mappings around each artifact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell.Services;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Shared.Editor;

namespace Renvilia.VisualStudio.Editor.Smarty
{
	public class SmartyContentTypeHandler : HtmlContentTypeHandler, IRazorContentTypeHandler
	{
		// Smarty processor
		private SmartyCodeArtifactProcessor _processor;

		// Project Service
		private IProjectManagerService _service;

		// Project
		private IProject _project;

		/// <summary>
		/// Add and remove discard their handlers, so subscribers are never called when ranges
		/// change.
		/// </summary>
		public event EventHandler<CodeRangesChangedEventArgs> RangesChanged
		{
			add { }
			remove { }
		}

		public IRazorCodeGenerator RazorCodeGenerator
		{
			get { return null; }
		}

		/// <summary>
		/// EdgeExclusive keeps text typed right at either edge of the artifact outside the tracked
		/// span.
		/// </summary>
		private ITrackingSpan TrackingSpan(IArtifact artifact)
		{
			return EditorTree.TextSnapshot.CreateTrackingSpan(((ITextRange)artifact).Start, ((ITextRange)artifact).Length, SpanTrackingMode.EdgeExclusive);
		}

		private Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor.RazorRange ArtifactToRazorRange(IArtifact a)
		{
			return new RazorRange(
				a.TreatAs,
				((ITextRange)a).Start,
				((ITextRange)a).Length,
				a.ContentInclusion,
				RazorSpanType.Code,
				TrackingSpan(a),
				RazorBlockType.Statement);
		}

		/// <summary>
		/// The ranges are recomputed from the current artifact collection on every enumeration, so
		/// they reflect the tree at the moment they are read.
		/// </summary>
		public IEnumerable<Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor.RazorRange> CurrentRanges
		{
			get
			{
				return EditorTree.ArtifactCollection.Where(SmartyArtifact.IsSmartyArtifact).Select(ArtifactToRazorRange);
			}
		}

		public bool IsReady
		{
			get { return true; }
		}
		
		public SmartyContentTypeHandler(IProjectManagerService _service)
		{
			// Store service
			this._service = _service;

			// Track usage
			Telemetry.TrackEvent("Smarty.Content");
		}

		protected override void CreateBlockHandlers()
		{
			base.CreateBlockHandlers();
		}

		public override ArtifactCollection CreateArtifactCollection()
		{
			// The processor list is stored as a singleton in the buffer's property bag, so the
			// lambda runs once per buffer and later calls reuse the same list. The Smarty
			// processor comes first and is built with whatever _project holds at that moment.
			return new SmartyCodeArtifactCollection(EditorTree.TextBuffer.Properties.GetOrCreateSingletonProperty<List<IArtifactProcessor>>(() =>
			{
				var processors = ComponentLocatorForContentType<IArtifactProcessorProvider, IComponentContentTypes>.ImportMany(EditorTree.TextBuffer.ContentType).Select(t => t.Value.GetProcessor());
				var ret = new List<IArtifactProcessor>() { _processor ?? (_processor = new SmartyCodeArtifactProcessor(_project)) };

				ret.AddRange(processors);
				return ret;
			}));
		}

		public override void Init(Microsoft.WebTools.Languages.Html.Editor.Tree.HtmlEditorTree editorTree)
		{
			base.Init(editorTree);

			// Obtain project
			ITextDocument document;

			EditorTree.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out document);
			// document stays null when the buffer has no ITextDocument property, and the project
			// lookup receives that value as is.
			_project = _service.TryGetProjectFromObject(document);

			// Observe any created buffer
			ProjectionBufferManager.LanguageBufferCreated += ProjectionBufferManager_LanguageBufferCreated;
		}

		private void ProjectionBufferManager_LanguageBufferCreated(object sender, ProjectionBufferCreatedEventArgs e)
		{
			// Do not process any other type of content
			if (e.ContentType.IsOfType("css") || e.ContentType.IsOfType("JavaScript"))
			{
				e.ProjectionBuffer.MappingsChanged += ProjectionBuffer_MappingsChanged;
			}
		}

		private void ProjectionBuffer_MappingsChanged(object sender, MappingsChangedEventArgs e)
		{
			// An empty mapping set has nothing to cut, so FixMappings is not run for it.
			if (e.Mappings.Count == 0)
			{
				return;
			}

			FixMappings((LanguageProjectionBuffer)sender);
		}

		public override IContentType GetContentTypeOfLocation(int bufferPosition)
		{
			var tree = EditorTree;

			// Inner language (if inside a Smarty block)
			foreach (var art in tree.ArtifactCollection)
			{
				// This is a linear scan over all artifacts, and the first Smarty artifact
				// containing the position decides. Otherwise the HTML handler picks the content
				// type.
				if (art is SmartyArtifact && art.Contains(bufferPosition))
				{
					return ContentTypeManager.GetContentType("Smarty Templates");
				}
			}

			return base.GetContentTypeOfLocation(bufferPosition);
		}

		public override ICommandTarget GetCommandTargetOverrideOfLocation(ITextView textView, int bufferPosition)
		{
			return base.GetCommandTargetOverrideOfLocation(textView, bufferPosition);
		}
        
        public override ITextRange GetEnclosingBlock(int position)
		{
			return base.GetEnclosingBlock(position);
		}

		private void UpdateMappings(ProjectionBufferManager projectionBufferManager)
		{
			foreach (var item in base.ProjectionBufferManager.LanguageBuffers)
			{
				FixMappings(item);
			}
		}

		/// <summary>
		/// Works on copies of the mappings and of the projected text, and writes both back only if
		/// some mapping overlapped a Smarty artifact. Only CSS buffers are rewritten; for any other
		/// content type changed stays false and the buffer is left untouched.
		/// </summary>
		private void FixMappings(LanguageProjectionBuffer item)
		{
			var mappings = new List<ProjectionMapping>(item.Mappings);
			var text = item.IProjectionBuffer.CurrentSnapshot.GetText();

			bool changed = false;

			if (item.IProjectionBuffer.ContentType.IsOfType("css"))
			{
				foreach (var artifact in EditorTree.ArtifactCollection)
				{
					if (artifact is SmartyArtifact)
					{
						// i advances only when a mapping is kept, because a removed mapping's slot
						// is taken by the next one. The pieces appended after a split lie outside
						// the artifact, so later passes step over them.
						for (int i = 0; i < mappings.Count; )
						{
							var map = mappings[i];

							// A mapping is hit if its source range holds the artifact's first or
							// last character.
							if (map.SourceRange.Contains(artifact.Start) ||
								(artifact.Length > 0 && map.SourceRange.Contains(artifact.End - 1)))
							{
								changed = true;

								// localStart is negative when the artifact begins before the
								// mapping, and Math.Max then clamps cStart to the mapping's
								// projection start. Example: a mapping with source 100, projection
								// 10 and length 50, and an artifact at 110 with length 6. That
								// gives localStart 10, cStart 20, cEnd 26, and six replaced
								// characters.
								int localStart = artifact.Start - map.SourceStart;

								int cStart = map.ProjectionStart + Math.Max(0, localStart);
								int cEnd = Math.Min(map.ProjectionRange.End, map.ProjectionStart + localStart + artifact.Length);

								// Length is kept equal to the replaced region. For example, a 6 character
								// artifact becomes the 2 asterisk comment opener, two asterisks
								// and the closer; artifacts shorter than 4 become spaces.
								int cLength = cEnd - cStart;
								string replacement = (cLength >= 4) ? "/*" + new string('*', cLength - 4) + "*/" : new string(' ', cLength);
								// Remove plus Substring keeps the text length unchanged, so the
								// projection offsets of the other mappings stay valid.
								text = text.Remove(cStart) + replacement + text.Substring(cEnd);

								mappings.RemoveAt(i);

								// The leading piece maps the text before the artifact; in the
								// example it is source 100 to projection 10, length 10.
								if (localStart > 0)
								{
									mappings.Add(new ProjectionMapping(map.SourceStart, map.ProjectionStart, localStart, AdditionalContentInclusion.BeforeMainContent));
								}

								// The trailing piece resumes at the artifact's end with the same
								// source-to-projection offset; in the example it is source 116 at
								// projection 26, length 34.
								if (map.ProjectionRange.End - cEnd > 0)
								{
									mappings.Add(new ProjectionMapping(artifact.End, map.ProjectionStart + artifact.End - map.SourceStart, map.ProjectionRange.End - cEnd, map.TrailingInclusion));
								}
							}
							else
							{
								i++;
							}
						}
					}
				}
			}

			if (changed)
			{
				item.SetTextAndMappings(text, mappings.ToArray());
			}
		}
	}

}
