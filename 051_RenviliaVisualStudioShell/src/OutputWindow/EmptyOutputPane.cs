namespace Renvilia.VisualStudio.Shell.OutputWindow
{
    /// <summary>
    /// Null object pattern implementation of the <see cref="IOutputPane"/> interface.
    /// </summary>
    public class EmptyOutputPane : IOutputPane
    {
        /// <summary>
        /// Returns a new instance on every access, so instances are not reference-equal; callers
        /// should not compare panes by identity.
        /// </summary>
        public static IOutputPane Instance => new EmptyOutputPane();

        /// <summary>
        /// Private so the pane is only obtained through Instance.
        /// </summary>
        private EmptyOutputPane() { }

        #region IOutputPane members

        /// <summary>
        /// The pane's display name.
        /// </summary>
        public string Name => "empty";

        /// <summary>
        /// Clears the contents of the pane.
        /// </summary>
        public void Clear() { }

        /// <summary>
        /// Forces the pane to be displayed.
        /// </summary>
        public void Show() { }

        /// <summary>
        /// Appends a line of formated test to the pane's buffer.
        /// </summary>
        /// <param name="output">The output text.</param>
        public void WriteLine(string output) { }

        #endregion
    }
}
