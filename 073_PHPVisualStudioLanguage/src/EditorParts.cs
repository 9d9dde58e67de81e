/*
 * Exposes Visual Studio editor services as static properties, each fetched from a component model
 * the first time it is read and cached from then on. Every getter checks a field in the nested
 * cache class and, if that field is null, asks ComponentModel.GetService for the service and
 * stores the result. ComponentModel itself comes from the shell on its first read unless a caller
 * has set it before then. Because services are cached on their first read, replacing the component
 * model later does not change any service that has already been fetched. No lock guards the cache,
 * so two threads reading a service for the first time may both call GetService, and whichever
 * assignment runs last is kept.
 */
using Renvilia.VisualStudio.Composer;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell.TableManager;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Editor parts constants and variables.
    /// </summary>
    static class EditorParts
    {
        /// <summary>
        /// Every service property below resolves through this component model, so its value at the
        /// moment a service is first read decides where that service comes from.
        /// </summary>
        public static IComponentModel ComponentModel
        {
            // The null-coalescing assignment caches the shell's component model only on the first
            // read. If the shell also returns null, nothing is cached, and the next read asks the
            // shell again.
            get { return EditorPartsBase.componentModel ?? (EditorPartsBase.componentModel = Renvilia.VisualStudio.Shell.Services.ComponentModel); }
            // Setting a new model does not clear services that are already cached. Setting null
            // makes the next read fall back to the shell's model again.
            set { EditorPartsBase.componentModel = value; }
        }

        /// <summary>
        /// Editor Adapters Factory Service.
        /// </summary>
        public static IVsEditorAdaptersFactoryService EditorAdaptersFactoryService
        {
            // This property has no setter, so the cache can only be filled through GetService.
            get
            {
                if (EditorPartsBase.editorAdaptersFactoryService == null)
                {
                    // The service is requested only while the field is null. If GetService returns
                    // null, the next read repeats the request.
                    EditorPartsBase.editorAdaptersFactoryService = ComponentModel.GetService<IVsEditorAdaptersFactoryService>();
                }
                return EditorPartsBase.editorAdaptersFactoryService;
            }
        }

        /// <summary>
        /// Editor options factory service.
        /// </summary>
        public static IEditorOptionsFactoryService EditorOptionsFactoryService
        {
            get
            {
                if (EditorPartsBase.editorOptionsFactoryService == null)
                {
                    EditorPartsBase.editorOptionsFactoryService = ComponentModel.GetService<IEditorOptionsFactoryService>();
                }
                return EditorPartsBase.editorOptionsFactoryService;
            }
            // Assigning a non-null service replaces the cached one, and later reads return it
            // without asking the component model. Assigning null clears the cache, so the next
            // read fetches the service again.
            internal set { EditorPartsBase.editorOptionsFactoryService = value; }
        }

        /// <summary>
        /// Get <see cref="ITextDocumentFactoryService"/>. This service serves for text buffers operations.
        /// </summary>
        public static ITextDocumentFactoryService TextDocumentFactoryService
        {
            // This getter uses the same check, fetch and cache steps as the other editor services.
            get
            {
                if (EditorPartsBase.textDocumentFactoryService == null)
                {
                    EditorPartsBase.textDocumentFactoryService = ComponentModel.GetService<ITextDocumentFactoryService>();
                }
                return EditorPartsBase.textDocumentFactoryService;
            }
            // A replacement set here is returned from then on, no matter which component model is
            // current.
            internal set { EditorPartsBase.textDocumentFactoryService = value; }
        }

        /// <summary>
        /// Get <see cref="ITextEditorFactoryService"/>.
        /// </summary>
        public static ITextEditorFactoryService TextEditorFactoryService
        {
            get
            {
                if (EditorPartsBase.textEditorFactoryService == null)
                {
                    EditorPartsBase.textEditorFactoryService = ComponentModel.GetService<ITextEditorFactoryService>();
                }
                return EditorPartsBase.textEditorFactoryService;
            }
            // As with the other internal setters, null empties the cache and a value overrides
            // lookup.
            internal set { EditorPartsBase.textEditorFactoryService = value; }
        }

        /// <summary>
        /// Editor's content type registry service.  
        /// </summary>
        public static IContentTypeRegistryService ContentTypeRegistryService
        {
            get
            {
                // A registry fetched here stays cached even if ComponentModel is later replaced.
                if (EditorPartsBase.contentTypeRegistryService == null)
                {
                    EditorPartsBase.contentTypeRegistryService = ComponentModel.GetService<IContentTypeRegistryService>();
                }
                return EditorPartsBase.contentTypeRegistryService;
            }
            internal set { EditorPartsBase.contentTypeRegistryService = value; }
        }

        /// <summary>
        /// Editor's file extension registry service.  
        /// </summary>
        public static IFileExtensionRegistryService FileExtensionRegistryService
        {
            get
            {
                if (EditorPartsBase.fileExtensionRegistryService == null)
                {
                    // This service is fetched from ComponentModel at the time of the first read,
                    // not at the time ComponentModel was set.
                    EditorPartsBase.fileExtensionRegistryService = ComponentModel.GetService<IFileExtensionRegistryService>();
                }

                return EditorPartsBase.fileExtensionRegistryService;
            }
            internal set { EditorPartsBase.fileExtensionRegistryService = value; }
        }

        /// <summary>
        /// Editor's classification type registry service.  
        /// </summary>
        public static IClassificationTypeRegistryService ClassificationTypeRegistryService
        {
            get
            {
                if (EditorPartsBase.classificationTypeRegistryService == null)
                {
                    // If the component model has no export of this type, GetService is called
                    // again on each read until one is found.
                    EditorPartsBase.classificationTypeRegistryService = ComponentModel.GetService<IClassificationTypeRegistryService>();
                }
                return EditorPartsBase.classificationTypeRegistryService;
            }
            internal set { EditorPartsBase.classificationTypeRegistryService = value; }
        }

        /// <summary>
        /// Editor's classification format map service.  
        /// </summary>
        public static IClassificationFormatMapService ClassificationFormatMapService
        {
            get
            {
                if (EditorPartsBase.classificationFormatMapService == null)
                {
                    // This format map service is cached independently of the classification type
                    // registry above, so the two can come from different component models if
                    // ComponentModel is swapped between their first reads.
                    EditorPartsBase.classificationFormatMapService = ComponentModel.GetService<IClassificationFormatMapService>();
                }
                return EditorPartsBase.classificationFormatMapService;
            }
            internal set { EditorPartsBase.classificationFormatMapService = value; }
        }

        /// <summary>
        /// Editor's editor format map service.  
        /// </summary>
        public static IEditorFormatMapService EditorFormatMapService
        {
            get
            {
                if (EditorPartsBase.editorFormatMapService == null)
                {
                    // This follows the same lazy lookup as the classification format map service,
                    // but uses its own field.
                    EditorPartsBase.editorFormatMapService = ComponentModel.GetService<IEditorFormatMapService>();
                }
                return EditorPartsBase.editorFormatMapService;
            }
            internal set { EditorPartsBase.editorFormatMapService = value; }
        }

        /// <summary>
        /// The editor's editor operations factory service.
        /// </summary>
        public static IEditorOperationsFactoryService EditorOperationsFactoryService
        {
            get
            {
                if (EditorPartsBase.editorOperationsFactoryService == null)
                {
                    // The operations factory is resolved once and then shared by every caller of
                    // this property.
                    EditorPartsBase.editorOperationsFactoryService = ComponentModel.GetService<IEditorOperationsFactoryService>();
                }
                return EditorPartsBase.editorOperationsFactoryService;
            }
            internal set { EditorPartsBase.editorOperationsFactoryService = value; }
        }

        /// <summary>
        /// The editor's text undo history registry.
        /// </summary>
        public static ITextUndoHistoryRegistry TextUndoHistoryRegistry
        {
            get
            {
                if (EditorPartsBase.textUndoHistoryRegistry == null)
                {
                    // The undo history registry is fetched through the same lazy lookup and cached
                    // in its own field.
                    EditorPartsBase.textUndoHistoryRegistry = ComponentModel.GetService<ITextUndoHistoryRegistry>();
                }
                return EditorPartsBase.textUndoHistoryRegistry;
            }
            internal set { EditorPartsBase.textUndoHistoryRegistry = value; }
        }

        /// <summary>
        /// The editor's text buffer factory service.
        /// </summary>
        public static ITextBufferFactoryService TextBufferFactoryService
        {
            // Like EditorAdaptersFactoryService, this property has no setter, so the cached value
            // can only come from GetService.
            get
            {
                if (EditorPartsBase.textBufferFactoryService == null)
                {
                    EditorPartsBase.textBufferFactoryService = ComponentModel.GetService<ITextBufferFactoryService>();
                }
                return EditorPartsBase.textBufferFactoryService;
            }
        }

        /// <summary>
        /// The editor's text buffer undo manager provider.
        /// </summary>
        public static ITextBufferUndoManagerProvider TextBufferUndoManagerProvider
        {
            get
            {
                if (EditorPartsBase.textBufferUndoManagerProvider == null)
                {
                    // The undo manager provider is fetched on its first read and cached after
                    // that.
                    EditorPartsBase.textBufferUndoManagerProvider = ComponentModel.GetService<ITextBufferUndoManagerProvider>();
                }

                return EditorPartsBase.textBufferUndoManagerProvider;
            }
            internal set { EditorPartsBase.textBufferUndoManagerProvider = value; }
        }

        /// <summary>
        /// The editor's view tag aggregator factory service.
        /// </summary>
        public static IViewTagAggregatorFactoryService ViewTagAggregatorFactoryService
        {
            get
            {
                if (EditorPartsBase.viewTagAggregatorFactoryService == null)
                {
                    // The tag aggregator factory is fetched through the same lazy lookup as the
                    // services above.
                    EditorPartsBase.viewTagAggregatorFactoryService = ComponentModel.GetService<IViewTagAggregatorFactoryService>();
                }
                return EditorPartsBase.viewTagAggregatorFactoryService;
            }
            internal set { EditorPartsBase.viewTagAggregatorFactoryService = value; }
        }

        /// <summary>
        /// The editor's outlining manager service.
        /// </summary>
        public static IOutliningManagerService OutliningManagerService
        {
            get
            {
                if (EditorPartsBase.outliningManagerService == null)
                {
                    // The outlining manager service is looked up only while its cached field is
                    // null.
                    EditorPartsBase.outliningManagerService = ComponentModel.GetService<IOutliningManagerService>();
                }

                return EditorPartsBase.outliningManagerService;
            }
            internal set { EditorPartsBase.outliningManagerService = value; }
        }

        /// <summary>
        /// The editor's glyph factory service. Provides glyphs for icons.
        /// </summary>
        public static IGlyphService GlyphService
        {
            get
            {
                if (EditorPartsBase.glyphService == null)
                {
                    // The glyph service is cached after its first successful lookup.
                    EditorPartsBase.glyphService = ComponentModel.GetService<IGlyphService>();
                }
                return EditorPartsBase.glyphService;
            }
            internal set { EditorPartsBase.glyphService = value; }
        }

        /// <summary>
        /// The table manager provider is resolved through the same component model and cache as the
        /// editor services above.
        /// </summary>
        public static ITableManagerProvider TableManagerProvider
        {
            get
            {
                if (EditorPartsBase.tableManagerProvider == null)
                {
                    // This service is requested only when nothing is cached yet.
                    EditorPartsBase.tableManagerProvider = ComponentModel.GetService<ITableManagerProvider>();
                }
                return EditorPartsBase.tableManagerProvider;
            }
            internal set { EditorPartsBase.tableManagerProvider = value; }
        }

        /// <summary>
        /// The Composer service is not an editor service, but it is resolved the same way: through
        /// ComponentModel.GetService, with a cached field and an internal setter.
        /// </summary>
        public static IComposerService ComposerService
        {
            get
            {
                if (EditorPartsBase.composerService == null)
                {
                    // The Composer service has to be available from the same component model for
                    // this lookup to return a non-null value.
                    EditorPartsBase.composerService = ComponentModel.GetService<IComposerService>();
                }
                return EditorPartsBase.composerService;
            }
            internal set { EditorPartsBase.composerService = value; }
        }

        #region EditorPartsBase

        /// <summary>
        /// Caches specific editor parts.
        /// </summary>
        private static class EditorPartsBase
        {
            /// <summary>
            /// This field holds the component model that every lookup goes through. It stays null
            /// until ComponentModel is read or set.
            /// </summary>
            internal static IComponentModel componentModel;

            /// <summary>
            /// Each field below stays null until its property is first read or its setter is
            /// called. After that, the property returns the field unchanged.
            /// </summary>
            internal static IEditorOptionsFactoryService editorOptionsFactoryService;

            internal static ITextDocumentFactoryService textDocumentFactoryService;

            internal static ITextEditorFactoryService textEditorFactoryService;

            internal static IContentTypeRegistryService contentTypeRegistryService;

            internal static IFileExtensionRegistryService fileExtensionRegistryService;

            internal static IClassificationTypeRegistryService classificationTypeRegistryService;

            internal static IClassificationFormatMapService classificationFormatMapService;
            /// <summary>
            /// The format map, operations and undo history services are cached here on the same
            /// terms as the fields above.
            /// </summary>
            internal static IEditorFormatMapService editorFormatMapService;
            internal static IEditorOperationsFactoryService editorOperationsFactoryService;
            internal static ITextUndoHistoryRegistry textUndoHistoryRegistry;

            internal static ITextBufferUndoManagerProvider textBufferUndoManagerProvider;

            /// <summary>
            /// This field backs TextBufferFactoryService, which can only fill it through
            /// GetService.
            /// </summary>
            internal static ITextBufferFactoryService textBufferFactoryService;

            internal static IViewTagAggregatorFactoryService viewTagAggregatorFactoryService;

            internal static IOutliningManagerService outliningManagerService;

            /// <summary>
            /// This field backs EditorAdaptersFactoryService, which has no setter, so only a lookup
            /// can fill it.
            /// </summary>
            internal static IVsEditorAdaptersFactoryService editorAdaptersFactoryService;

            internal static IGlyphService glyphService;

            /// <summary>
            /// This field caches the table manager provider after its first lookup.
            /// </summary>
            internal static ITableManagerProvider tableManagerProvider;

            /// <summary>
            /// This field caches the Composer service after its first lookup or after an internal
            /// assignment.
            /// </summary>
            internal static IComposerService composerService;
        }

        #endregion
    }
}
