/*
 * Forwards each output call to every wrapped Redirector in array order, so one stream of output
 * can reach several sinks at once. Dispose is passed on only to the wrapped redirectors that
 * implement IDisposable.
 */
using System.Linq;
using System;

namespace Microsoft.VisualStudioTools.Infrastructure {
    /// <summary>
    /// An object which combines multiple Redirectors.
    /// </summary>
    sealed class TeeRedirector : Redirector, IDisposable {
        private readonly Redirector[] _redirectors;

        /// <summary>
        /// The params array is kept as given, not copied. With zero redirectors, every call does
        /// nothing.
        /// </summary>
        public TeeRedirector(params Redirector[] redirectors) {
            _redirectors = redirectors;
        }

        public void Dispose() {
            foreach (var d in _redirectors.OfType<IDisposable>()) {
                d.Dispose();
            }
        }

        public override void WriteLine(string line) {
            foreach (var r in _redirectors) {
                r.WriteLine(line);
            }
        }

        public override void WriteErrorLine(string line) {
            foreach (var r in _redirectors) {
                r.WriteErrorLine(line);
            }
        }

        public override void Show() {
            foreach (var r in _redirectors) {
                r.Show();
            }
        }

        public override void ShowAndActivate() {
            foreach (var r in _redirectors) {
                r.ShowAndActivate();
            }
        }
    }
}
