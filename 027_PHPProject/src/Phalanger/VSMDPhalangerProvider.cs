/*
 * Gives the designer the CodeDom provider of the Phalanger project service and, while it lives,
 * listens to the project's reference events. ReferenceChanged goes to the same handler as
 * ReferenceRemoved. Dispose detaches all three subscriptions and clears the project, so a second
 * Dispose does nothing.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Designer.Interfaces;
using VSLangProj;
using PHP.Project.Immutable;
using Shell = Renvilia.VisualStudio.Shell;

namespace PHP.Project.Phalanger {
    /// <summary>
    /// Provider for CodeDom and specific Reference events
    /// </summary>
    internal class VSMDPhalangerProvider : IVSMDCodeDomProvider, IDisposable {
        object/*CodeDomProvider*/ _provider;
        VSProject _vsproject;

        public VSMDPhalangerProvider(VSProject project) {

            // A null project is rejected before any service lookup or subscription.
            if (project == null) { throw new ArgumentNullException(nameof(project)); }

            _vsproject = project;

            var srv = Shell.Services.GetService<IPhalangerProjectService>();
            // The service's provider object is taken once, here, and returned unchanged by
            // CodeDomProvider.
            _provider = srv.CodeDomProvider;
            ReferencesEvents_ReferenceRemoved(null);

            _vsproject.Events.ReferencesEvents.ReferenceAdded += ReferencesEvents_ReferenceAdded;
            _vsproject.Events.ReferencesEvents.ReferenceRemoved += ReferencesEvents_ReferenceRemoved;
            _vsproject.Events.ReferencesEvents.ReferenceChanged += ReferencesEvents_ReferenceRemoved;
        }

        void ReferencesEvents_ReferenceAdded(Reference reference) {
        }

        void ReferencesEvents_ReferenceRemoved(Reference reference) {
        }

        object/*CodeDomProvider*/ IVSMDCodeDomProvider.CodeDomProvider => _provider;

        void IDisposable.Dispose() {
            if (_vsproject != null) {
                _vsproject.Events.ReferencesEvents.ReferenceAdded -= ReferencesEvents_ReferenceAdded;
                _vsproject.Events.ReferencesEvents.ReferenceRemoved -= ReferencesEvents_ReferenceRemoved;
                _vsproject.Events.ReferencesEvents.ReferenceChanged -= ReferencesEvents_ReferenceRemoved;
                _vsproject = null;
            }
        }
    }
}
